/*
 * Copies one type out of a DLL embedded as a resource in this assembly into a target module, then
 * points every type reference in the copy back at the target or the assemblies it already
 * references. Inject first collects which scope each known type name lives in. It then rebuilds
 * the template type's fields, method signatures and bodies with references imported into the
 * target. A final pass rewrites the scopes of those references and drops the target's reference to
 * the template assembly.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorriMex;

public static class TemplateInjector016
{
    /// <summary>
    /// Thin wrapper so the scope check below reads in one line; failure handling is whatever
    /// AssemblyRepairs.Require does.
    /// </summary>
    private static void Require(bool value, string message)
    {
        AssemblyRepairs.Require(value, message);
    }

    public static TypeDefinition Inject(ModuleDefinition target, string typeName, string resource)
    {
        // Maps a full type name to the scope the target already uses for it; when several
        // references share a name, the first one's scope wins.
        Dictionary<string, IMetadataScope> known = target.GetTypeReferences()
            .GroupBy(t => t.FullName)
            .ToDictionary(g => g.Key, g => g.First().Scope);

        // Types defined in the target, nested ones included, override any reference entry so they
        // resolve to the target itself.
        foreach (TypeDefinition existing in Types(target.Types))
        {
            known[existing.FullName] = target;
        }

        // Makes references to AddStatusEffectRandom resolve to the same scope as AddStatusEffect,
        // and only when the latter is known.
        if (known.ContainsKey("AddStatusEffect"))
        {
            known["AddStatusEffectRandom"] = known["AddStatusEffect"];
        }

        using Stream template = typeof(TemplateInjector016).Assembly.GetManifestResourceStream(resource + ".dll");
        using AssemblyDefinition templateAssembly = AssemblyDefinition.ReadAssembly(template);
        // Single throws unless exactly one template type has this full name.
        TypeDefinition oldType = templateAssembly.MainModule.Types.Single(t => t.FullName == typeName);
        // The base type is always object; the template's base type and interfaces are not carried
        // over.
        TypeDefinition type = new(oldType.Namespace, oldType.Name, oldType.Attributes, target.TypeSystem.Object);
        target.Types.Add(type);
        // Registers the new type so references to it in copied code are pointed at the target.
        known[type.FullName] = target;

        foreach (FieldDefinition old in oldType.Fields)
        {
            type.Fields.Add(new FieldDefinition(old.Name, old.Attributes, target.ImportReference(old.FieldType)));
        }

        // Signatures are all created before any body is copied.
        foreach (MethodDefinition old in oldType.Methods)
        {
            MethodDefinition method = new(old.Name, old.Attributes, target.ImportReference(old.ReturnType));
            foreach (ParameterDefinition parameter in old.Parameters)
            {
                method.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, target.ImportReference(parameter.ParameterType)));
            }

            type.Methods.Add(method);
        }

        foreach (MethodDefinition oldMethod in oldType.Methods)
        {
            // Matching by name alone means a template type with overloaded methods makes Single
            // throw.
            MethodDefinition method = type.Methods.Single(x => x.Name == oldMethod.Name);
            method.Body = new MethodBody(method) { InitLocals = oldMethod.Body.InitLocals, MaxStackSize = oldMethod.Body.MaxStackSize };
            Dictionary<VariableDefinition, VariableDefinition> variables = new();
            foreach (VariableDefinition variable in oldMethod.Body.Variables)
            {
                VariableDefinition copy = new(target.ImportReference(variable.VariableType));
                variables[variable] = copy;
                method.Body.Variables.Add(copy);
            }

            Dictionary<Instruction, Instruction> instructions = new();
            foreach (Instruction instruction in oldMethod.Body.Instructions)
            {
                // Created as a nop because operands are set in a second pass, once every copy
                // exists and forward jump targets can be looked up.
                Instruction copy = Instruction.Create(OpCodes.Nop);
                copy.OpCode = instruction.OpCode;
                instructions[instruction] = copy;
                method.Body.Instructions.Add(copy);
            }

            foreach (Instruction instruction in oldMethod.Body.Instructions)
            {
                object operand = instruction.Operand;
                if (operand is Instruction jump) operand = instructions[jump];
                else if (operand is Instruction[] jumps) operand = jumps.Select(x => instructions[x]).ToArray();
                else if (operand is VariableDefinition variable) operand = variables[variable];
                else if (operand is ParameterDefinition parameter) operand = method.Parameters[parameter.Index];
                else if (operand is MethodReference methodReference) operand = target.ImportReference(methodReference);
                else if (operand is FieldReference fieldReference) operand = target.ImportReference(fieldReference);
                else if (operand is TypeReference typeReference) operand = target.ImportReference(typeReference);
                instructions[instruction].Operand = operand;
            }

            foreach (ExceptionHandler handler in oldMethod.Body.ExceptionHandlers)
            {
                // Handler boundaries are remapped to the copied instructions; a null end or filter
                // stays null.
                method.Body.ExceptionHandlers.Add(new ExceptionHandler(handler.HandlerType)
                {
                    TryStart = instructions[handler.TryStart],
                    TryEnd = handler.TryEnd == null ? null : instructions[handler.TryEnd],
                    HandlerStart = instructions[handler.HandlerStart],
                    HandlerEnd = handler.HandlerEnd == null ? null : instructions[handler.HandlerEnd],
                    FilterStart = handler.FilterStart == null ? null : instructions[handler.FilterStart],
                    CatchType = handler.CatchType == null ? null : target.ImportReference(handler.CatchType),
                });
            }
        }

        // Recursive so generic arguments, element types and declaring types are all visited before
        // the reference itself. Type definitions and generic parameters need no scope.
        Action<TypeReference> map = null;
        map = t =>
        {
            if (t == null || t is GenericParameter || t is TypeDefinition) return;
            if (t is GenericInstanceType generic)
            {
                foreach (TypeReference argument in generic.GenericArguments) map(argument);
            }

            if (t is TypeSpecification specification)
            {
                // Arrays, by-refs and generic instances take their scope from the element type, so
                // only that is rewritten.
                map(specification.ElementType);
                return;
            }

            if (t.DeclaringType != null) map(t.DeclaringType);
            if (known.TryGetValue(t.FullName, out IMetadataScope scope))
            {
                t.Scope = scope;
            }
            else
            {
                // A name the target doesn't know must not still point at the template assembly, or
                // the module would reference a DLL that only exists as a resource.
                Require(t.Scope.Name != resource, "Unknown injected type " + t.FullName);
            }
        };
        // Walks every place a copied type can appear: field types, signatures, locals and
        // instruction operands.
        foreach (FieldDefinition field in type.Fields) map(field.FieldType);
        foreach (MethodDefinition method in type.Methods)
        {
            map(method.ReturnType);
            foreach (ParameterDefinition parameter in method.Parameters) map(parameter.ParameterType);
            foreach (VariableDefinition variable in method.Body.Variables) map(variable.VariableType);
            foreach (Instruction instruction in method.Body.Instructions)
            {
                if (instruction.Operand is MethodReference methodReference)
                {
                    map(methodReference.DeclaringType);
                    map(methodReference.ReturnType);
                    foreach (ParameterDefinition parameter in methodReference.Parameters) map(parameter.ParameterType);
                }
                if (instruction.Operand is FieldReference fieldReference)
                {
                    map(fieldReference.DeclaringType);
                    map(fieldReference.FieldType);
                }
                if (instruction.Operand is TypeReference typeReference) map(typeReference);
            }
        }

        // After rescoping, the import-created reference to the template assembly is removed;
        // ToArray avoids modifying the collection while enumerating it.
        foreach (AssemblyNameReference reference in target.AssemblyReferences.Where(r => r.Name == resource).ToArray())
        {
            target.AssemblyReferences.Remove(reference);
        }

        return type;
    }

    /// <summary>
    /// Pre-order walk: each type is yielded before its nested types, recursively.
    /// </summary>
    private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> types)
    {
        foreach (TypeDefinition type in types)
        {
            yield return type;
            foreach (TypeDefinition nested in Types(type.NestedTypes)) yield return nested;
        }
    }
}
