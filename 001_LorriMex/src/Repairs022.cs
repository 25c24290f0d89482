/*
 * Rewrites the compiled Shinobi cooldown Prefix so it first checks that the skill argument and its
 * owner character still exist as Unity objects. When either check fails, control jumps to the
 * existing fallback that returns true. Before changing anything, each step checks the exact
 * signature and instruction layout, and Require stops the repair if anything differs.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LorriMex;

internal static class Repairs022
{
    internal static void ShinobiCooldownOwner(ModuleDefinition module)
    {
        var type = module.GetTypes().Single(t =>
            t.FullName == "Shinobi.ShinobiNinjutsuManager/Skill_InCooldown");
        var method = type.Methods.Single(m => m.Name == "Prefix");
        // Argument 0 is the by-ref bool result and argument 1 is the Skill, so every Ldarg_1 below
        // loads the skill.
        AssemblyRepairs.Require(method.IsStatic &&
            method.ReturnType.FullName == "System.Boolean" &&
            method.Parameters.Count == 2 &&
            method.Parameters[0].ParameterType.FullName == "System.Boolean&" &&
            method.Parameters[1].ParameterType.FullName == "Skill" &&
            method.HasBody && method.Body.ExceptionHandlers.Count == 0,
            "Unexpected Shinobi cooldown patch signature.");

        var instructions = method.Body.Instructions;
        var owner = instructions[1].Operand as MethodReference;
        var isLocalPlayer = instructions[2].Operand as MethodReference;
        AssemblyRepairs.Require(
            instructions[0].OpCode == OpCodes.Ldarg_1 &&
            instructions[1].OpCode == OpCodes.Callvirt && owner != null &&
            owner.FullName == "Character EffectSynchronizer::get_OwnerCharacter()" &&
            instructions[2].OpCode == OpCodes.Callvirt && isLocalPlayer != null &&
            isLocalPlayer.FullName == "System.Boolean Character::get_IsLocalPlayer()" &&
            instructions[3].OpCode == OpCodes.Brfalse,
            "Unexpected Shinobi cooldown owner check.");
        // The body ends by loading true and returning it. The original Brfalse at index 3 already
        // targets that load, so the new guard reuses it as its failure exit.
        var fallback = instructions[instructions.Count - 2];
        AssemblyRepairs.Require(fallback.OpCode == OpCodes.Ldc_I4_1 &&
            instructions.Last().OpCode == OpCodes.Ret &&
            instructions[3].Operand == fallback,
            "Unexpected Shinobi native-cooldown fallback.");

        // This reuses the body's own reference to Unity's implicit bool conversion, which is false
        // for null or destroyed objects. Single throws if the body calls it zero times or more
        // than once.
        var toBool = instructions.Select(i => i.Operand as MethodReference).Single(m =>
            m != null && m.FullName == "System.Boolean UnityEngine.Object::op_Implicit(UnityEngine.Object)");
        var processor = method.Body.GetILProcessor();
        var insertionPoint = instructions[0];
        var guard = new[]
        {
            Instruction.Create(OpCodes.Ldarg_1),
            Instruction.Create(OpCodes.Call, toBool),
            Instruction.Create(OpCodes.Brfalse, fallback),
            Instruction.Create(OpCodes.Ldarg_1),
            Instruction.Create(OpCodes.Callvirt, owner),
            Instruction.Create(OpCodes.Call, toBool),
            Instruction.Create(OpCodes.Brfalse, fallback)
        };
        // Inserting each instruction before the old first instruction keeps the guard in array
        // order, ahead of the original check.
        foreach (var instruction in guard)
            processor.InsertBefore(insertionPoint, instruction);
        // This runs after insertion because the added instructions lengthen the body, which can
        // push existing short-form branch targets out of range.
        AssemblyRepairs.WidenBranches(method);
    }
}
