/*
 * Patches the loaded SideLoader module in place, once per module, with the presence of the
 * injected Loader017 type serving as the marker. It first copies Template017 into the module as a
 * new type, then retargets two existing calls to that type's static methods and adds a new early
 * exit to CustomTags.GetTag. Every lookup uses Single, so a missing or duplicated type, method or
 * call throws before any later edit is made.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace LorriMex
{
    public static class Repairs017
    {
        public static void SideLoader(ModuleDefinition module)
        {
            // A second run finds the injected type and returns, so no call is redirected twice and
            // no tag check is inserted twice.
            if (module.Types.Any(t => t.FullName == "AetherialInjected.Loader017")) { return; }
            TypeDefinition loader = TemplateInjector016.Inject(module, "AetherialInjected.Loader017", "Template017");

            MethodDefinition category = module.Types.Single(t => t.FullName == "SideLoader.SLPacks.Categories.AssetBundleCategory").Methods.Single(m => m.Name == "LoadContent");
            Instruction bundle = category.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "LoadAssetBundle");
            // Becomes a static call, so Bundle must accept exactly the values the original
            // LoadAssetBundle call left on the stack and return a matching value.
            bundle.OpCode = OpCodes.Call;
            bundle.Operand = loader.Methods.Single(m => m.Name == "Bundle");

            MethodDefinition effect = module.Types.Single(t => t.FullName == "SideLoader.SL_StatusEffect").Methods.Single(m => m.Name == "Internal_DoesTargetExist");
            Instruction probe = effect.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "GetStatusEffectPrefab");
            probe.OpCode = OpCodes.Call;
            probe.Operand = loader.Methods.Single(m => m.Name == "Probe");

            MethodDefinition tags = module.Types.Single(t => t.FullName == "SideLoader.CustomTags").Methods.Single(m => m.Name == "GetTag");
            Instruction crossbow = tags.Body.Instructions.Single(i => i.Operand is MethodReference && ((MethodReference)i.Operand).Name == "CrossbowTag");
            Instruction next = crossbow.Next;
            // Expects the instruction right after the CrossbowTag call to be a branch; its target
            // is taken as the code that runs when the crossbow check does not return.
            Instruction returnTarget = (Instruction)next.Operand;
            // Takes the method's last local as the slot that DivineTag fills through its
            // by-reference argument.
            VariableDefinition result = tags.Body.Variables.Last();
            ILProcessor ilProcessor = tags.Body.GetILProcessor();
            Instruction divineStart = Instruction.Create(OpCodes.Ldarg_0);
            ilProcessor.InsertBefore(returnTarget, divineStart);
            // Points the crossbow branch at the new block instead of its old target. The block is
            // ldarg.0, then a call to DivineTag(arg0, ref result), then a return of result if that
            // call yields true, and otherwise a fall through to the old target.
            next.Operand = divineStart;
            foreach (Instruction insert in new[]
            {
                Instruction.Create(OpCodes.Ldloca, result),
                Instruction.Create(OpCodes.Call, loader.Methods.Single(m => m.Name == "DivineTag")),
                Instruction.Create(OpCodes.Brfalse, returnTarget),
                Instruction.Create(OpCodes.Ldloc, result),
                Instruction.Create(OpCodes.Ret)
            })
            {
                ilProcessor.InsertBefore(returnTarget, insert);
            }
            // Runs after every insertion, once the body has grown and branch distances have moved.
            AssemblyRepairs.WidenBranches(tags);
        }
    }
}
