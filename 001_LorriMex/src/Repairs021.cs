/*
 * Edits IL in Mono.Cecil modules in place through three independent entry points, each taking a
 * ModuleDefinition. SideLoader injects a template type once and points one ConnectTrainer call at
 * it. BankDialogue sets a controller field after AddComponent, seeds a blackboard variable at the
 * start of BuildGraph, and turns part of OnActivate into a jump. BankPlacement blanks a config
 * binding and a hotkey branch, rewrites Load and changes one prompt string. Each step finds its
 * target with Single and checks nearby opcodes through AssemblyRepairs.Require before changing
 * anything.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace LorriMex;

internal static class Repairs021
{
    internal static void SideLoader(ModuleDefinition module)
    {
        // The injected type marks the module as already patched. A second run returns here instead
        // of adding a duplicate type and then failing in Single, because the retargeted call would
        // no longer match.
        if (module.Types.Any(t => t.FullName == "AetherialInjected.Dialogue021"))
            return;
        var dialogue = TemplateInjector016.Inject(module, "AetherialInjected.Dialogue021", "Template021");
        var applyToCharacter = module.Types.Single(t => t.FullName == "SideLoader.SL_CharacterTrainer").Methods.Single(m => m.Name == "ApplyToCharacter");
        var connectTrainer = applyToCharacter.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).FullName == "NodeCanvas.Framework.Connection AetherialInjected.Support::ConnectTrainer(NodeCanvas.Framework.Graph,NodeCanvas.Framework.Node,NodeCanvas.Framework.Node,System.Int32,System.Int32,SideLoader.SL_SkillTree)");
        // Only the operand changes and the arguments on the stack stay as they are, so the
        // injected ConnectTrainer needs the same parameters and return type.
        connectTrainer.Operand = dialogue.Methods.Single(m => m.Name == "ConnectTrainer");
    }
    internal static void BankDialogue(ModuleDefinition module)
    {
        var bank = module.Types.Single(t => t.FullName == "BankOfAurai.BankDialogue");
        var attach = bank.Methods.Single(m => m.Name == "Attach");
        var add = attach.Body.Instructions.Single(i => i.Operand is GenericInstanceMethod && ((MethodReference)i.Operand).Name == "AddComponent" && ((GenericInstanceMethod)i.Operand).GenericArguments[0].FullName == "NodeCanvas.DialogueTrees.DialogueTreeController");
        // Resolving the generic argument gives the module that defines the NodeCanvas types, and
        // the later type lookups search that module.
        var controller = ((GenericInstanceMethod)add.Operand).GenericArguments[0].Resolve();
        var controllerModule = controller.Module;
        var graphOwner = controllerModule.Types.Single(t => t.FullName == "NodeCanvas.Framework.GraphOwner");
        var enableAction = graphOwner.Fields.Single(f => f.Name == "enableAction");
        var doNothing = enableAction.FieldType.Resolve().Fields.Single(f => f.Name == "DoNothing");
        // The inserted ldc.i4.1 stores the raw value 1, so DoNothing must equal 1 for the field to
        // mean DoNothing.
        AssemblyRepairs.Require(enableAction.IsPublic && Convert.ToInt32(doNothing.Constant) == 1, "Unexpected controller enable action");
        // The AddComponent result goes straight into local 1. The dup, ldc.i4.1 and stfld sequence
        // takes [ctrl] to [ctrl, ctrl, 1] and back to [ctrl], so the stloc.1 still finds the
        // controller.
        AssemblyRepairs.Require(add.Next.OpCode == OpCodes.Stloc_1, "Unexpected bank controller setup");
        var at = attach.Body.GetILProcessor();
        var previous = add;
        // Moving previous forward after each insert keeps the three instructions in array order.
        foreach (var next in new[]{ Instruction.Create(OpCodes.Dup), Instruction.Create(OpCodes.Ldc_I4_1), Instruction.Create(OpCodes.Stfld, module.ImportReference(enableAction)) })
        {
            at.InsertAfter(previous, next);
            previous = next;
        }
        AssemblyRepairs.WidenBranches(attach);
        var build = module.Types.Single(t => t.FullName == "BankOfAurai.BankDialogue").Methods.Single(m => m.Name == "BuildGraph");
        var graph = controllerModule.Types.Single(t => t.FullName == "NodeCanvas.Framework.Graph");
        var localBlackboard = graph.Methods.Single(m => m.Name == "get_localBlackboard");
        var blackboard = localBlackboard.ReturnType.Resolve();
        // This picks the non-generic AddVariable(name, Type) overload.
        var addVariable = blackboard.Methods.Single(m => m.Name == "AddVariable" && !m.HasGenericParameters && m.Parameters.Count == 2 && m.Parameters[1].ParameterType.FullName == "System.Type");
        AssemblyRepairs.Require(localBlackboard.IsPublic && addVariable.IsPublic, "Blackboard API is not public");
        var character = controllerModule.Types.Single(t => t.FullName == "Character");
        var il = build.Body.GetILProcessor();
        // Each InsertBefore on the same anchor lands after the ones already inserted, so the block
        // runs in array order. Branches that target the old first instruction still target it and
        // skip the block.
        var anchor = build.Body.Instructions[0];
        // The stack goes this, then the blackboard, then the name, then the Type from ldtoken plus
        // GetTypeFromHandle, then the AddVariable result, which pop discards.
        foreach (var next in new[]{ Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Call, module.ImportReference(localBlackboard)), Instruction.Create(OpCodes.Ldstr, "gInstigator"), Instruction.Create(OpCodes.Ldtoken, module.ImportReference(character)), Instruction.Create(OpCodes.Call, module.ImportReference(typeof(Type).GetMethod("GetTypeFromHandle"))), Instruction.Create(OpCodes.Callvirt, module.ImportReference(addVariable)), Instruction.Create(OpCodes.Pop) })
            il.InsertBefore(anchor, next);
        AssemblyRepairs.WidenBranches(build);
        var onActivate = module.Types.Single(t => t.FullName == "BankOfAurai.BankTalkInteraction").Methods.Single(m => m.Name == "OnActivate");
        var starts = onActivate.Body.Instructions.Where(i => i.Operand is MethodReference && ((MethodReference)i.Operand).DeclaringType.FullName == "DialogueStarter" && ((MethodReference)i.Operand).Name == "StartDialogue").ToArray();
        // The patch assumes exactly three StartDialogue calls, and it uses only the first one.
        AssemblyRepairs.Require(starts.Length == 3, "Unexpected bank conversation sequence");
        var firstAfterStart = starts[0].Next;
        var greeting = onActivate.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).FullName == "System.Void BankOfAurai.BankAudio::PlayGreetingBark(UnityEngine.GameObject,Character)");
        // The greeting call takes three pushes, so its sequence starts three instructions back
        // with ldarg.0.
        var greetingBegin = greeting.Previous.Previous.Previous;
        AssemblyRepairs.Require(greetingBegin.OpCode == OpCodes.Ldarg_0 && firstAfterStart.Next.OpCode == OpCodes.Ldfld && ((MemberReference)firstAfterStart.Next.Operand).Name == "m_warmed", "Unexpected bank restart boundary");
        // Instructions are turned into nops rather than removed, so branches that point into this
        // range still have valid targets.
        for (var c = firstAfterStart; c != greetingBegin; c = c.Next)
        {
            c.OpCode = OpCodes.Nop; c.Operand = null;
        }
        // After the first StartDialogue the code jumps straight to the greeting, skipping the
        // m_warmed check.
        firstAfterStart.OpCode = OpCodes.Br;
        firstAfterStart.Operand = greetingBegin;
        AssemblyRepairs.WidenBranches(onActivate);
    }
    internal static void BankPlacement(ModuleDefinition module)
    {
        var placement = module.Types.Single(t => t.FullName == "BankOfAurai.BankOfAuraiPlugin");
        var init = placement.Methods.Single(m => m.Name == "Init");
        var store = init.Body.Instructions.Single(i => i.OpCode == OpCodes.Stsfld && ((FieldReference)i.Operand).Name == "PlacementKey");
        var start = store;
        // The binding that ends in the PlacementKey store is expected to span ten instructions, so
        // the walk goes back nine.
        for (var c = 0; c < 9; c++)
            start = start.Previous;
        AssemblyRepairs.Require(start.OpCode == OpCodes.Ldarg_0 && start.Next.Next.Next.Operand as string == "PlaceBankSpotKey", "Unexpected banker placement config binding");
        // This blanks start through the store itself, because the end bound store.Next is
        // exclusive.
        ClearInstructions(start, store.Next);
        var update = placement.Methods.Single(m => m.Name == "Update");
        var load = update.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldsfld && ((FieldReference)i.Operand).Name == "PlacementKey");
        // The fifth instruction after the load is the hotkey branch, and its target must be the
        // leave that exits the block.
        var exitTarget = load.Next.Next.Next.Next.Next.Operand as Instruction;
        AssemblyRepairs.Require(exitTarget != null && exitTarget.OpCode == OpCodes.Leave, "Unexpected banker placement hotkey branch");
        ClearInstructions(load, exitTarget);
        // The load becomes a jump to the leave, so Update never reads PlacementKey.
        load.OpCode = OpCodes.Br;
        load.Operand = exitTarget;
        var spots = module.Types.Single(t => t.FullName == "BankOfAurai.BankSpots");
        var loadSpots = spots.Methods.Single(m => m.Name == "Load");
        var field = spots.Fields.Single(f => f.Name == "s_spots");
        var clear = loadSpots.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "Clear");
        // The Clear reference is taken before the body is replaced, because the old instructions
        // are discarded with it.
        var spotClear = (MethodReference)clear.Operand;
        var defaults = spots.Methods.Single(m => m.Name == "ApplyDefaults");
        // The new body has no locals or handlers. Load now empties s_spots and calls
        // ApplyDefaults.
        loadSpots.Body = new MethodBody(loadSpots);
        var at = loadSpots.Body.GetILProcessor();
        at.Emit(OpCodes.Ldsfld, field);
        at.Emit(OpCodes.Callvirt, spotClear);
        at.Emit(OpCodes.Call, defaults);
        at.Emit(OpCodes.Ret);
        var lookPrompt = module.Types.Single(t => t.FullName == "BankOfAurai.BankBody").Methods.Single(m => m.Name == "CopyNearestLook");
        var missing = lookPrompt.Body.Instructions.Single(i => i.Operand as string == "No bank spot in this scene yet (F6 to place one).");
        missing.Operand = "No bank branch in this area.";
    }
    private static void ClearInstructions(Instruction start, Instruction end)
    {
        for (var c = start; c != end; c = c.Next)
        {
            c.OpCode = OpCodes.Nop; c.Operand = null;
        }
    }
}
