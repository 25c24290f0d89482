/*
 * Adds three Harmony guards to game methods: a transpiler on StatusEffectManager's
 * DelayedStatusActivation iterator, a postfix on VFXFadeLight.FadeRoutine and a prefix on
 * WeaponTrail.UpdateTrail. Install checks the game build and caches two StatusEffectManager fields
 * before patching, because the transpiler's layout check and PendingStillRegistered both read
 * them. The rewritten iterator ends early once its status is no longer the instance registered
 * under its UID. The fade enumerator is wrapped so it stops when its light is gone, and a trail
 * update is skipped unless a mesh can be found. Any setup failure removes all three patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    // Three narrow lifetime guards for newly surfaced identical reports: vanilla fade routines can
    // outlive their light under recycling or scene churn; Throw Low can leave a momentarily
    // registered status pending after its downfall and effect object have been disposed; and
    // recycled weapon-trail components may reach initialization without a mesh.
    internal static class ReportedRuntimeLifetimeFixes
    {
        const string Owner = "Torletra.AetherialEndeavorsFixes.ReportedRuntimeLifetime";
        /// <summary>
        /// Read by PendingStatus to validate the iterator's Alive check, and by
        /// PendingStillRegistered.
        /// </summary>
        static FieldInfo characterField;
        static FieldInfo statusesField;

        internal static void Install(string managed, ManualLogSource logger)
        {
            var harmony = new Harmony(Owner);
            harmony.UnpatchSelf();
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) throw new InvalidOperationException("Unsupported native game build.");
                characterField = AccessTools.Field(typeof(StatusEffectManager), "m_character");
                statusesField = AccessTools.Field(typeof(StatusEffectManager), "m_statuses");
                // These type checks make the casts in PendingStillRegistered hold.
                if (characterField == null || characterField.FieldType != typeof(Character)
                    || statusesField == null || statusesField.FieldType != typeof(DictionaryExt<UID, StatusEffect>))
                    throw new InvalidOperationException("Native pending-status fields differ from the verified build.");
                Type pending = typeof(StatusEffectManager).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                    .Single(t => t.Name.StartsWith("<DelayedStatusActivation>", StringComparison.Ordinal));
                harmony.Patch(AccessTools.Method(pending, "MoveNext"),
                    transpiler: new HarmonyMethod(typeof(ReportedRuntimeLifetimeFixes), "PendingStatus"));
                harmony.Patch(AccessTools.Method(typeof(VFXFadeLight), "FadeRoutine"),
                    postfix: new HarmonyMethod(typeof(ReportedRuntimeLifetimeFixes), "GuardFade"));
                harmony.Patch(AccessTools.Method(typeof(WeaponTrail), "UpdateTrail"),
                    prefix: new HarmonyMethod(typeof(ReportedRuntimeLifetimeFixes), "EnsureTrailMesh"));
                logger.LogInfo("Reported runtime lifetime guards ready: missing fade lights, removed pending statuses, and uninitialized weapon trail meshes.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                logger.LogWarning("Reported runtime lifetime guards inactive; original behavior retained. " + ex);
            }
        }

        /// <summary>
        /// __0 is FadeRoutine's first argument. Its returned enumerator is replaced by a wrapper
        /// that drives it, so the caller iterates the wrapper.
        /// </summary>
        static void GuardFade(Light __0, ref IEnumerator __result)
        {
            __result = FadeWhileAlive(__0, __result);
        }

        /// <summary>
        /// Returning false skips UpdateTrail. ___mesh binds the instance's private mesh field by
        /// reference, so an assignment stays on the component.
        /// </summary>
        static bool EnsureTrailMesh(WeaponTrail __instance, ref Mesh ___mesh)
        {
            if (!__instance) return false;
            if (___mesh) return true;
            MeshFilter filter = __instance.GetComponent<MeshFilter>();
            if (!filter) return false;
            // Unity's MeshFilter.mesh returns the filter's own mesh instance. If that is still
            // missing, this update is skipped and the next call tries again.
            ___mesh = filter.mesh;
            return ___mesh;
        }

        static IEnumerator FadeWhileAlive(Light light, IEnumerator original)
        {
            // The light is tested before each MoveNext, so a destroyed light stops the inner
            // routine from advancing. The finally block disposes the inner enumerator whether the
            // wrapper finishes or is disposed early.
            try
            {
                while (light && original.MoveNext()) yield return original.Current;
            }
            finally
            {
                (original as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// True only when the manager and status exist, the manager's character has Stats, and the
        /// UID still maps to this exact instance. A different status object under the same UID
        /// gives false.
        /// </summary>
        static bool PendingStillRegistered(StatusEffectManager manager, StatusEffect status)
        {
            if (!manager || !status) return false;
            Character character = (Character)characterField.GetValue(manager);
            if (!character || !character.Stats) return false;
            var statuses = (DictionaryExt<UID, StatusEffect>)statusesField.GetValue(manager);
            StatusEffect registered;
            return statuses != null && statuses.TryGetValue(status.UID, out registered) && registered == status;
        }

        static IEnumerable<CodeInstruction> PendingStatus(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
        {
            var code = instructions.ToList();
            FieldInfo callback = AccessTools.Field(typeof(StatusEffectManager), "onStatusActivated");
            FieldInfo status = AccessTools.Field(__originalMethod.DeclaringType, "_status");
            MethodInfo alive = AccessTools.PropertyGetter(typeof(Character), "Alive");
            // One instruction before the ldfld of onStatusActivated, which is checked below to be
            // ldloc.1, the local holding the manager.
            int callbackLoad = code.FindIndex(c => c.opcode == OpCodes.Ldfld && Equals(c.operand, callback)) - 1;
            // Two instructions before the Alive call, at the start of the ldloc.1, ldfld
            // m_character, call get_Alive sequence.
            int aliveCall = code.FindIndex(c => c.Calls(alive)) - 2;
            // The layout must match exactly: one of each lookup, the Alive sequence after the
            // callback load, a final ldc.i4.0 and ret that returns false, and no exception blocks,
            // so a jump to the end leaves no protected region.
            if (status == null || status.FieldType != typeof(StatusEffect) || callbackLoad < 0 || aliveCall <= callbackLoad
                || code[callbackLoad].opcode != OpCodes.Ldloc_1 || code[aliveCall].opcode != OpCodes.Ldloc_1
                || code[aliveCall + 1].opcode != OpCodes.Ldfld || !Equals(code[aliveCall + 1].operand, characterField)
                || code.Count(c => c.Calls(alive)) != 1 || code.Count(c => c.opcode == OpCodes.Ldfld && Equals(c.operand, callback)) != 1
                || code[code.Count - 2].opcode != OpCodes.Ldc_I4_0 || code.Last().opcode != OpCodes.Ret || code.Any(c => c.blocks.Count != 0))
                throw new InvalidOperationException("Pending status iterator differs from the verified layout.");
            // abort sits on the final ldc.i4.0, so a failed check ends the iterator as if it had
            // finished.
            Label abort = generator.DefineLabel();
            code[code.Count - 2].labels.Add(abort);
            // The later index is handled first, so inserting there does not shift the earlier one.
            foreach (int insertAt in new int[] { aliveCall, callbackLoad })
            {
                var load = new CodeInstruction(OpCodes.Ldloc_1);
                // Labels move to the new first instruction, so branches that targeted this point
                // also pass through the guard.
                load.labels.AddRange(code[insertAt].labels);
                code[insertAt].labels.Clear();
                code.InsertRange(insertAt, new CodeInstruction[]
                {
                    load,
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, status),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ReportedRuntimeLifetimeFixes), "PendingStillRegistered")),
                    new CodeInstruction(OpCodes.Brfalse, abort)
                });
            }
            return code;
        }
    }

}
