/*
 * Copies one named type from the embedded Template015.dll assembly into a target module,
 * rebuilding its fields, method signatures, bodies and exception handlers against the target's
 * imports. A name-to-scope table is built from the target's existing type references and
 * definitions. A final pass walks every type the copy mentions and repoints its scope through that
 * table, so that the copy does not depend on Template015. Once repointed, the target's references
 * to Template015 are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LorriMex
{
    public static class TemplateInjector015
    {
        private static void Require(bool value, string message) => AssemblyRepairs.Require(value, message);

        /// <summary>
        /// Returns the new type, already added to target.Types. The resource must contain exactly
        /// one type with that full name, or Single throws.
        /// </summary>
        public static TypeDefinition Inject(ModuleDefinition target, string typeName)
        {
            // Several references can share a full name; only the first one's scope is kept for
            // each name.
            var known = target.GetTypeReferences()
                .GroupBy(t => t.FullName)
                .ToDictionary(g => g.Key, g => g.First().Scope);
            // Types defined in the target, nested ones included, override any reference entry so
            // they resolve to the module itself.
            foreach (var t in Types(target.Types))
                known[t.FullName] = target;
            // A known AddStatusEffect also makes AddStatusEffectRandom resolve to the same scope.
            if (known.ContainsKey("AddStatusEffect"))
                known["AddStatusEffectRandom"] = known["AddStatusEffect"];

            using (var resource = typeof(TemplateInjector015).Assembly.GetManifestResourceStream("Template015.dll"))
            using (var assembly = AssemblyDefinition.ReadAssembly(resource))
            {
                var source = assembly.MainModule.Types.Single(t => t.FullName == typeName);
                // The base type is always Object in the target, whatever the source type derives
                // from.
                var copy = new TypeDefinition(source.Namespace, source.Name, source.Attributes, target.TypeSystem.Object);
                target.Types.Add(copy);
                // Registering the copy lets references inside the cloned bodies that name this
                // type resolve to the target.
                known[copy.FullName] = target;
                foreach (var field in source.Fields)
                    copy.Fields.Add(new FieldDefinition(field.Name, field.Attributes, target.ImportReference(field.FieldType)));
                foreach (var method in source.Methods)
                {
                    var clone = new MethodDefinition(method.Name, method.Attributes, target.ImportReference(method.ReturnType));
                    foreach (var p in method.Parameters)
                        clone.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes, target.ImportReference(p.ParameterType)));
                    copy.Methods.Add(clone);
                }
                foreach (var oldMethod in source.Methods)
                {
                    // Copies are matched by name alone, so the source type's methods need distinct
                    // names or Single throws.
                    var newMethod = copy.Methods.Single(x => x.Name == oldMethod.Name);
                    newMethod.Body = new MethodBody(newMethod) { InitLocals = oldMethod.Body.InitLocals, MaxStackSize = oldMethod.Body.MaxStackSize };
                    var variablesMap = new Dictionary<VariableDefinition, VariableDefinition>();
                    foreach (var v in oldMethod.Body.Variables)
                    {
                        var nv = new VariableDefinition(target.ImportReference(v.VariableType));
                        variablesMap[v] = nv;
                        newMethod.Body.Variables.Add(nv);
                    }
                    var ins = new Dictionary<Instruction, Instruction>();
                    foreach (var oldIns in oldMethod.Body.Instructions)
                    {
                        // Every instruction is created before any operand is set, because a branch
                        // or switch may point at a later instruction that must already have its
                        // clone.
                        var n = Instruction.Create(OpCodes.Nop);
                        n.OpCode = oldIns.OpCode;
                        ins[oldIns] = n;
                        newMethod.Body.Instructions.Add(n);
                    }
                    foreach (var oldIns in oldMethod.Body.Instructions)
                    {
                        object operand = oldIns.Operand;
                        // Local and parameter operands are mapped onto the clone's own objects;
                        // member and type operands are imported into the target.
                        if (operand is Instruction o) operand = ins[o];
                        else if (operand is Instruction[] o2) operand = o2.Select(x => ins[x]).ToArray();
                        else if (operand is VariableDefinition v) operand = variablesMap[v];
                        else if (operand is ParameterDefinition p) operand = newMethod.Parameters[p.Index];
                        else if (operand is MethodReference m) operand = target.ImportReference(m);
                        else if (operand is FieldReference f) operand = target.ImportReference(f);
                        else if (operand is TypeReference tr) operand = target.ImportReference(tr);
                        ins[oldIns].Operand = operand;
                    }
                    foreach (var h in oldMethod.Body.ExceptionHandlers)
                        newMethod.Body.ExceptionHandlers.Add(new ExceptionHandler(h.HandlerType) { TryStart = ins[h.TryStart], TryEnd = h.TryEnd == null ? null : ins[h.TryEnd], HandlerStart = ins[h.HandlerStart], HandlerEnd = h.HandlerEnd == null ? null : ins[h.HandlerEnd], FilterStart = h.FilterStart == null ? null : ins[h.FilterStart], CatchType = h.CatchType == null ? null : target.ImportReference(h.CatchType) });
                }
                Action<TypeReference> map = null;
                // Recursive, so the delegate is declared before it is assigned.
                map = t =>
                {
                    // Generic parameters and type definitions carry no scope to rewrite.
                    if (t == null || t is GenericParameter || t is TypeDefinition) return;
                    if (t is GenericInstanceType g) foreach (var a in g.GenericArguments) map(a);
                    // Arrays, by-ref, pointer and generic instance types take their scope from the
                    // element type, so only that is fixed. Generic arguments were handled above.
                    if (t is TypeSpecification s) { map(s.ElementType); return; }
                    if (t.DeclaringType != null) map(t.DeclaringType);
                    // A name missing from the table is reported through Require only if it still
                    // points at Template015.
                    if (known.TryGetValue(t.FullName, out var scope)) t.Scope = scope;
                    else Require(t.Scope.Name != "Template015", "Unknown injected type " + t.FullName);
                };
                foreach (var field in copy.Fields) map(field.FieldType);
                foreach (var method in copy.Methods)
                {
                    map(method.ReturnType);
                    foreach (var p in method.Parameters) map(p.ParameterType);
                    foreach (var v in method.Body.Variables) map(v.VariableType);
                    foreach (var i in method.Body.Instructions)
                    {
                        if (i.Operand is MethodReference m) { map(m.DeclaringType); map(m.ReturnType); foreach (var p in m.Parameters) map(p.ParameterType); }
                        if (i.Operand is FieldReference f) { map(f.DeclaringType); map(f.FieldType); }
                        if (i.Operand is TypeReference type) map(type);
                    }
                }
                // ToArray takes a snapshot so that removing entries does not change the collection
                // being enumerated.
                foreach (var r in target.AssemblyReferences.Where(r => r.Name == "Template015").ToArray()) target.AssemblyReferences.Remove(r);
                return copy;
            }
        }

        /// <summary>
        /// Depth-first, parents before children. A type A holding nested B, which holds C, yields
        /// A, B, C.
        /// </summary>
        private static IEnumerable<TypeDefinition> Types(IEnumerable<TypeDefinition> ts)
        {
            foreach (var t in ts)
            {
                yield return t;
                foreach (var n in Types(t.NestedTypes)) yield return n;
            }
        }
    }
}
