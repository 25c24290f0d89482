/*
 * Adds two alias strings to the Vigil entry built in the static constructor of
 * Champions_of_Elatt.SceneFXLibrary. It first finds the "VigilCorruption (1)" string and checks
 * the nine instructions that follow it against an exact pattern. That pattern is the
 * "AntiqueField" donor scene, a one-element string array holding "VigilCorruption", and a Known
 * constructor call. Any difference stops the patch through Require before the body is changed.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LorriMex
{
    internal static class Repairs020
    {
        internal static void ChampionsVigil(ModuleDefinition module)
        {
            TypeDefinition library = module.Types.Single(type => type.FullName == "Champions_of_Elatt.SceneFXLibrary");
            MethodDefinition staticConstructor = library.Methods.Single(method => method.Name == ".cctor");
            Mono.Collections.Generic.Collection<Instruction> instructions = staticConstructor.Body.Instructions;
            Instruction alias = instructions.Single(instruction => instruction.OpCode == OpCodes.Ldstr
                 && (string)instruction.Operand == "VigilCorruption (1)");
            // Every offset below is counted from this ldstr. If fewer than eight instructions
            // follow it, the indexing throws.
            int index = instructions.IndexOf(alias);
            AssemblyRepairs.Require(instructions[index + 1].OpCode == OpCodes.Ldstr
                 && (string)instructions[index + 1].Operand == "AntiqueField", "Vigil donor scene differs");
            // Also keeps a second run from applying, because after one run this length constant is
            // 3, not 1.
            AssemblyRepairs.Require(instructions[index + 2].OpCode == OpCodes.Ldc_I4_1
                 && instructions[index + 3].OpCode == OpCodes.Newarr, "Vigil alias allocation differs");
            AssemblyRepairs.Require(instructions[index + 4].OpCode == OpCodes.Dup
                 && instructions[index + 5].OpCode == OpCodes.Ldc_I4_0
                 && instructions[index + 6].OpCode == OpCodes.Ldstr
                 && (string)instructions[index + 6].Operand == "VigilCorruption"
                 && instructions[index + 7].OpCode == OpCodes.Stelem_Ref, "Vigil original alias differs");
            Instruction constructor = instructions[index + 8];
            AssemblyRepairs.Require(constructor.OpCode == OpCodes.Newobj && ((MethodReference)constructor.Operand)
                .DeclaringType.FullName == "Champions_of_Elatt.SceneFXLibrary/Known", "Vigil constructor differs");

            // Enlarges the array from 1 to 3 elements, so that indexes 1 and 2 are free for the
            // two aliases stored below.
            instructions[index + 2].OpCode = OpCodes.Ldc_I4_3;
            ILProcessor processor = staticConstructor.Body.GetILProcessor();
            string[] aliases = { "Particle System (VigilCorruption) (1)", "Particle System (VigilCorruption)" };
            for (int offset = 0; offset < aliases.Length; offset++)
            {
                // Each group of four instructions duplicates the array reference, stores one alias
                // at offset + 1 and leaves the array on the stack for the next group. Before
                // newobj runs, the array is therefore {"VigilCorruption", "Particle System
                // (VigilCorruption) (1)", "Particle System (VigilCorruption)"}.
                processor.InsertBefore(constructor, Instruction.Create(OpCodes.Dup));
                processor.InsertBefore(constructor, Instruction.Create(OpCodes.Ldc_I4, offset + 1));
                processor.InsertBefore(constructor, Instruction.Create(OpCodes.Ldstr, aliases[offset]));
                processor.InsertBefore(constructor, Instruction.Create(OpCodes.Stelem_Ref));
            }
        }
    }
}
