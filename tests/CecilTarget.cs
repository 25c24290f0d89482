using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using FieldAttributes = Mono.Cecil.FieldAttributes;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using TypeAttributes = Mono.Cecil.TypeAttributes;

namespace Tests
{
    /// <summary>Builds the small target assemblies of the repair tests with Mono.Cecil.</summary>
    static class CecilTarget
    {
        /// <summary>
        /// Shared empty parameter list; Method only reads it.
        /// </summary>
        public static readonly TypeReference[] None = new TypeReference[0];

        public static ModuleDefinition NewModule(string name) => ModuleDefinition.CreateModule(name, ModuleKind.Dll);

        /// <summary>A public class (nested in outer when given) with a constructor that calls its base's.</summary>
        public static TypeDefinition Class(ModuleDefinition m, string fullName, TypeReference baseType = null, TypeDefinition outer = null)
        {
            // Splits at the last dot, so "A.B.C" gives namespace "A.B" and name "C"; a nested
            // type, or a name with no dot (dot is -1), gets an empty namespace.
            int dot = fullName.LastIndexOf('.');
            var type = new TypeDefinition(outer == null && dot > 0 ? fullName.Substring(0, dot) : "", fullName.Substring(dot + 1),
                outer == null ? TypeAttributes.Public : TypeAttributes.NestedPublic, baseType ?? m.TypeSystem.Object);
            if (outer == null) m.Types.Add(type); else outer.NestedTypes.Add(type);
            // Every class gets a public constructor calling its base's parameterless one, for
            // which Call builds the reference.
            Method(type, ".ctor", null, false, None, I(OpCodes.Ldarg_0), I(OpCodes.Call, Call(type.BaseType, ".ctor", m.TypeSystem.Void, true)), I(OpCodes.Ret));
            return type;
        }

        public static FieldDefinition Field(TypeDefinition type, string name, TypeReference fieldType, bool isStatic = false)
        {
            var field = new FieldDefinition(name, FieldAttributes.Public | (isStatic ? FieldAttributes.Static : 0), fieldType);
            type.Fields.Add(field);
            return field;
        }

        /// <summary>A public method (void when returns is null; a special name when it starts with a dot) with the code of <see cref="Emit"/>.</summary>
        public static MethodDefinition Method(TypeDefinition type, string name, TypeReference returns, bool isStatic, TypeReference[] parameters, params object[] code)
        {
            // Names starting with a dot, such as ".ctor", get SpecialName and RTSpecialName.
            var special = name.StartsWith(".") ? MethodAttributes.SpecialName | MethodAttributes.RTSpecialName : 0;
            var method = new MethodDefinition(name, MethodAttributes.Public | special | (isStatic ? MethodAttributes.Static : 0), returns ?? type.Module.TypeSystem.Void);
            foreach (var parameter in parameters) method.Parameters.Add(new ParameterDefinition(parameter));
            type.Methods.Add(method);
            return Emit(method, code);
        }

        /// <summary>Appends instructions, or opcodes each followed by its operand (short ldarg/ldloc forms need none).</summary>
        public static MethodDefinition Emit(MethodDefinition method, params object[] code)
        {
            // Items are either ready Instructions or bare OpCodes; an opcode with an operand type
            // other than InlineNone consumes the next item as its operand, so (Ldc_R4, 0.5f) makes
            // one instruction, and any other item makes the OpCode cast throw.
            for (var i = 0; i < code.Length; i++)
            {
                var instruction = code[i] as Instruction;
                if (instruction == null)
                {
                    instruction = I((OpCode)code[i]);
                    if (instruction.OpCode.OperandType != OperandType.InlineNone) instruction.Operand = code[++i];
                }
                method.Body.Instructions.Add(instruction);
            }
            return method;
        }

        public static Instruction I(OpCode code, object operand = null)
        {
            // Cecil's Create checks the operand against the opcode, so a Nop is made and both are
            // then overwritten, allowing any opcode and operand pair.
            var instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = code;
            instruction.Operand = operand;
            return instruction;
        }

        public static VariableDefinition Local(MethodDefinition method, TypeReference type)
        {
            // Locals are appended, so a local's slot index is the order of Local calls, which
            // Stloc_1 and Ldloc_0 in the tests depend on.
            var local = new VariableDefinition(type);
            method.Body.Variables.Add(local);
            return local;
        }

        /// <summary>A type of another assembly, referenced by name only.</summary>
        public static TypeReference Ref(ModuleDefinition module, string assembly, string fullName)
        {
            // Reuses an existing reference with the same assembly name, else adds one with version
            // 0.0, so repeated Refs share one scope.
            var scope = module.AssemblyReferences.FirstOrDefault(a => a.Name == assembly);
            if (scope == null) module.AssemblyReferences.Add(scope = new AssemblyNameReference(assembly, new Version(0, 0)));
            // With no dot the namespace is empty, as for "ItemInteraction".
            int dot = fullName.LastIndexOf('.');
            return new TypeReference(dot < 0 ? "" : fullName.Substring(0, dot), fullName.Substring(dot + 1), module, scope);
        }

        public static MethodReference Call(TypeReference declaring, string name, TypeReference returns, bool hasThis, params TypeReference[] parameters)
        {
            // Only a reference: nothing checks that the declaring type has such a method, which is
            // how the tests call methods that do not exist.
            var method = new MethodReference(name, returns, declaring) { HasThis = hasThis };
            foreach (var parameter in parameters) method.Parameters.Add(new ParameterDefinition(parameter));
            return method;
        }

        public static TypeReference R(this ModuleDefinition m, Type type) => m.ImportReference(type);

        /// <summary>
        /// The parameter types must match exactly for GetMethod to pick an overload.
        /// </summary>
        public static MethodReference R(this ModuleDefinition m, Type type, string name, params Type[] parameters) => m.ImportReference(type.GetMethod(name, parameters));

        public static byte[] Bytes(ModuleDefinition m)
        {
            // Writes the module into memory and returns its bytes, ready for Assembly.Load or a
            // repair.
            using (var stream = new MemoryStream()) { m.Write(stream); return stream.ToArray(); }
        }

        public static ModuleDefinition Read(byte[] bytes) => ModuleDefinition.ReadModule(new MemoryStream(bytes));
    }
}
