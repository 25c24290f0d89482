/*
 * Guards the overload of StatusEffectManager.AddStatusEffect that takes a status name and string
 * data against a lookup that yields no status. Install transpiles that overload so its single call
 * to the instance overload goes through AddResolvedStatus, which returns null instead of passing
 * on a missing status. If the transpiler does not find exactly one such call, patching throws and
 * the catch unpatches and logs the error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace AetherialEndeavorsFixes
{
    internal static class SerializedStatusLookupFix
    {
        internal static void Install(string managed, ManualLogSource log)
        {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            Harmony harmony = new Harmony(
                "Torletra.AetherialEndeavorsFixes.SerializedStatusLookup");
            try
            {
                MethodInfo stringOverload = AccessTools.DeclaredMethod(
                    typeof(StatusEffectManager), "AddStatusEffect",
                    new[] { typeof(string), typeof(string[]) });
                harmony.Patch(stringOverload, transpiler: new HarmonyMethod(typeof(SerializedStatusLookupFix),
                    "GuardResolvedStatus"));
                log.LogInfo("Serialized status lookup guard ready for saves and network status data.");
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Serialized status lookup guard is inactive. " + error.Message);
            }
        }


        /// <summary>
        /// Has the same stack shape as the instance call it replaces: the manager that was the
        /// receiver becomes the first argument.
        /// </summary>
        private static StatusEffect AddResolvedStatus(StatusEffectManager manager,
            StatusEffect status, Character dealer, string[] data)
        {
            if (!status) return null;
            // Keep the supplied data but avoid a null-status dereference.
            return manager.AddStatusEffect(status, dealer, data);
        }

        // Redirect only the string overload body. The direct overload already
        // receives a resolved instance and must keep Outward's exact behavior.
        private static IEnumerable<CodeInstruction> GuardResolvedStatus(
            IEnumerable<CodeInstruction> code)
        {
            MethodInfo original = AccessTools.DeclaredMethod(typeof(StatusEffectManager),
                "AddStatusEffect", new[] { typeof(StatusEffect), typeof(Character), typeof(string[]) });
            MethodInfo guarded = AccessTools.DeclaredMethod(typeof(SerializedStatusLookupFix),
                "AddResolvedStatus");
            int replaced = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(original))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = guarded;
                    replaced++;
                }
                yield return instruction;
            }
            // Exactly one call is expected. Zero or several means the game method differs from the
            // supported form, so the patch is refused.
            if (replaced != 1) throw new InvalidOperationException(
                "Unexpected serialized status lookup.");
        }
    }
}
