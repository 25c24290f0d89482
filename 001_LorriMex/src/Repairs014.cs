/*
 * Patches two SideLoader types inside a loaded module by adding private helper methods written in
 * IL and wiring calls to them into existing methods. SideLoader runs both patches, and each
 * returns early if its helper already exists, so a module that is already patched is left
 * unchanged. One patch gates recipe application on two item prefabs being present. The other
 * replaces a fixed listener error message with one naming the status effect behind the failing
 * delegate. Lookups use Single and First, so a missing or duplicated target member throws rather
 * than being skipped.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using System;
using System.Linq;

namespace LorriMex
{
    public static class Repairs014
    {
        public static void SideLoader(ModuleDefinition module)
        {
            OptionalShadowRecipes(module);
            LateApplyContext(module);
        }

        static void OptionalShadowRecipes(ModuleDefinition module)
        {
            var type = module.Types.Single(t => t.FullName == "SideLoader.SL_Recipe");
            if (type.Methods.Any(m => m.Name == "Aetherial_OptionalRecipeReady")) return;

            var apply = type.Methods.Single(m => m.Name == "Internal_ApplyRecipe");
            var uidField = type.Fields.Single(f => f.Name == "UID");
            // The getter, prefab lookup and logger are taken from calls Internal_ApplyRecipe
            // already makes, so no new imports are needed for them.
            var refs = apply.Body.Instructions.Select(i => i.Operand as MethodReference).Where(m => m != null).ToArray();
            var instanceGetter = refs.First(m => m.DeclaringType.FullName == "ResourcesPrefabManager" && m.Name == "get_Instance");
            // The Int32 first-parameter test picks the overload that takes an item ID.
            var getPrefab = refs.First(m => m.Name == "GetItemPrefab" && m.Parameters[0].ParameterType.FullName == "System.Int32");
            // This is taken from the module's member references, so the module must already use
            // UnityEngine.Object's implicit bool conversion somewhere.
            var objectImplicit = module.GetMemberReferences().OfType<MethodReference>().First(m => m.DeclaringType.FullName == "UnityEngine.Object" && m.Name == "op_Implicit");
            var log = refs.First(m => m.DeclaringType.FullName == "SideLoader.SL" && m.Name == "Log");

            var ready = new MethodDefinition("Aetherial_OptionalRecipeReady", MethodAttributes.Private, module.TypeSystem.Boolean);
            type.Methods.Add(ready);
            var il = ready.Body.GetILProcessor();
            var transform = Instruction.Create(OpCodes.Call, instanceGetter);
            var ready1 = Instruction.Create(OpCodes.Ldc_I4_1);
            var skip = Instruction.Create(OpCodes.Ldstr, "Aetherial Endeavors: optional Shadow conversion skipped because its required items are not installed.");
            // A UID matching either string branches to the prefab checks, while any other UID
            // falls through to the jump that returns true.
            foreach (var recipeUid in new[] { "!Shadow-daggerTOknife-custom Recipe", "!Shadow-knifeTOdagger-custom Recipe" })
            {
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldfld, uidField); il.Emit(OpCodes.Ldstr, recipeUid);
                il.Emit(OpCodes.Call, module.ImportReference(typeof(string).GetMethod("op_Equality", new[] { typeof(string), typeof(string) })));
                il.Emit(OpCodes.Brtrue, transform);
            }
            il.Emit(OpCodes.Br, ready1);
            il.Append(transform);
            // The Instance pushed at transform is consumed here; a null or destroyed prefab
            // converts to false and jumps to skip.
            il.Emit(OpCodes.Ldc_I4, -23076); il.Emit(OpCodes.Callvirt, getPrefab); il.Emit(OpCodes.Call, objectImplicit); il.Emit(OpCodes.Brfalse, skip);
            // Instance is loaded again because the first lookup consumed it.
            il.Emit(OpCodes.Call, instanceGetter); il.Emit(OpCodes.Ldc_I4, -23848); il.Emit(OpCodes.Callvirt, getPrefab); il.Emit(OpCodes.Call, objectImplicit); il.Emit(OpCodes.Brfalse, skip);
            // The non-matching path and the path where both prefabs are found both reach ready1
            // and return true.
            il.Append(ready1);
            il.Emit(OpCodes.Ret);
            // skip loads the message that SL.Log receives, then the helper returns false.
            il.Append(skip);
            il.Emit(OpCodes.Call, log);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);

            var first = apply.Body.Instructions[0];
            var applyIl = apply.Body.GetILProcessor();
            // Each InsertBefore lands directly before the original first instruction, so the four
            // end up in this order: when the helper returns false, the method returns before
            // running its original body.
            foreach (var instruction in new[] { Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Call, ready), Instruction.Create(OpCodes.Brtrue, first), Instruction.Create(OpCodes.Ret) })
                applyIl.InsertBefore(first, instruction);
            AssemblyRepairs.WidenBranches(apply);
        }

        static void LateApplyContext(ModuleDefinition module)
        {
            var type = module.Types.Single(t => t.FullName == "SideLoader.SLPacks.SLPackManager");
            if (type.Methods.Any(m => m.Name == "Aetherial_LateApplyContext")) return;
            var invoke = type.Methods.Single(m => m.Name == "InvokeLateApplyListener");
            var status = module.Types.Single(t => t.FullName == "SideLoader.SL_StatusEffect");

            var method = new MethodDefinition("Aetherial_LateApplyContext", MethodAttributes.Private | MethodAttributes.Static, module.TypeSystem.String);
            // The parameter takes the exact type of InvokeLateApplyListener's first parameter, so
            // the call inserted below matches it.
            method.Parameters.Add(new ParameterDefinition("listener", ParameterAttributes.None, invoke.Parameters[0].ParameterType));
            method.Body.InitLocals = true;
            var local = new VariableDefinition(status);
            method.Body.Variables.Add(local);
            type.Methods.Add(method);
            var il = method.Body.GetILProcessor();
            var fallback = Instruction.Create(OpCodes.Ldstr, "Exception invoking OnLateApply listener!");
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Brfalse, fallback);
            // Delegate.Target is the listener's instance; isinst yields null unless that instance
            // is an SL_StatusEffect, and a null sends control to fallback.
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(Delegate).GetProperty("Target").GetGetMethod()));
            il.Emit(OpCodes.Isinst, status); il.Emit(OpCodes.Stloc, local);
            il.Emit(OpCodes.Ldloc, local); il.Emit(OpCodes.Brfalse, fallback);
            il.Emit(OpCodes.Ldc_I4, 6); il.Emit(OpCodes.Newarr, module.TypeSystem.String);
            // These are parallel arrays: a null in values means that slot reads the same-index
            // field from the status effect. For example, StatusIdentifier Burn,
            // TargetStatusIdentifier Fire and ReferenceFamilyUID F1 give "Exception applying
            // status 'Burn', source 'Fire', family: F1".
            string[] fields = { null, "StatusIdentifier", null, "TargetStatusIdentifier", null, "ReferenceFamilyUID" };
            string[] values = { "Exception applying status '", null, "', source '", null, "', family: ", null };
            for (var i = 0; i < values.Length; i++)
            {
                il.Emit(OpCodes.Dup); il.Emit(OpCodes.Ldc_I4, i);
                if (values[i] != null) il.Emit(OpCodes.Ldstr, values[i]);
                else { il.Emit(OpCodes.Ldloc, local); il.Emit(OpCodes.Ldfld, status.Fields.Single(f => f.Name == fields[i])); }
                il.Emit(OpCodes.Stelem_Ref);
            }
            il.Emit(OpCodes.Call, module.ImportReference(typeof(string).GetMethod("Concat", new[] { typeof(string[]) })));
            il.Emit(OpCodes.Ret);
            // fallback returns the original generic message when the listener is null or its
            // target is not a status effect.
            il.Append(fallback); il.Emit(OpCodes.Ret);

            var item = invoke.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == "Exception invoking OnLateApply listener!");
            // The ldstr is rewritten in place instead of being removed, so any branch targeting it
            // still lands here. It now loads the listener argument, and the inserted call turns
            // that into the message string.
            item.OpCode = OpCodes.Ldarg_0; item.Operand = null;
            invoke.Body.GetILProcessor().InsertAfter(item, Instruction.Create(OpCodes.Call, method));
            AssemblyRepairs.WidenBranches(invoke);
        }
    }
}
