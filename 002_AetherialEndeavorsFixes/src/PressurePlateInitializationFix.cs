/*
 * Uses a transpiler on DeployableTrap.ProcessFirstUpdate to find the one place that sets
 * m_detectCollider.enabled to true. It redirects that setter call to EnableIfPresent, which
 * ignores a null or destroyed collider. The instructions before the call still push the collider
 * and the value 1, so they now become EnableIfPresent's two arguments. If the pattern is not found
 * exactly once, patching throws; the patches are then removed and a warning is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes {
    internal static class PressurePlateInitializationFix {
        internal static void Install(string managed, ManualLogSource log) {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.PressurePlateInitialization");
            try {
                MethodInfo method = AccessTools.DeclaredMethod(typeof(DeployableTrap), "ProcessFirstUpdate", Type.EmptyTypes);
                if (method == null) throw new MissingMethodException(typeof(DeployableTrap).FullName, "ProcessFirstUpdate");
                harmony.Patch(method,
                    transpiler: new HarmonyMethod(typeof(PressurePlateInitializationFix), nameof(GuardDetector)));
                log.LogInfo("Pressure plate first-update repair ready.");
            } catch (Exception exception) {
                harmony.UnpatchSelf();
                log.LogWarning("Pressure plate first-update repair could not start. " + exception);
            }
        }

        private static IEnumerable<CodeInstruction> GuardDetector(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo detector = AccessTools.DeclaredField(typeof(DeployableTrap), "m_detectCollider");
            MethodInfo setter = AccessTools.PropertySetter(typeof(Collider), "enabled");
            // The trap always fetches this direct component. Older optional
            // plugins can remove it from event-sequence triggers while leaving
            // the generic prefab script in place, so make the component
            // optional rather than turning a missing reference into a crash.
            int assignment = code.Select((instruction, index) => index)
                .Single(index => index >= 2 && code[index].Calls(setter) &&
                    code[index - 1].opcode == OpCodes.Ldc_I4_1 &&
                    code[index - 2].LoadsField(detector));
            // Only opcode and operand change, so labels on the call stay valid, and the static
            // method consumes the same two stack values the instance setter did.
            code[assignment].opcode = OpCodes.Call;
            code[assignment].operand = AccessTools.DeclaredMethod(typeof(PressurePlateInitializationFix),
                nameof(EnableIfPresent));
            return code;
        }

        /// <summary>
        /// Unity's boolean test on a Collider is false for null and for destroyed objects, so such
        /// detectors are left alone.
        /// </summary>
        private static void EnableIfPresent(Collider detector, bool enabled) {
            if (detector) detector.enabled = enabled;
        }
    }
}
