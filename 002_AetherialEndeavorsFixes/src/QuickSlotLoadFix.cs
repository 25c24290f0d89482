/*
 * Rewrites the game's quick-slot load coroutine so that a saved slot index outside the manager's
 * current slot array yields null instead of reaching GetQuickSlot. Install checks the reflected
 * slot field and the coroutine's MoveNext, then patches. Transpile points the single GetQuickSlot
 * call at AvailableSlot. AvailableSlot reads the private slot array through the field Install
 * stored, so Install must succeed before the patched coroutine runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;

namespace AetherialEndeavorsFixes {
    internal static class QuickSlotLoadFix {
        private static FieldInfo slots;
        private static ManualLogSource log;

        internal static void Install(string managed, ManualLogSource logger) {
            Harmony harmony = null;
            try {
                if (!DonorSceneFixes.SupportedGame(managed)) { logger.LogWarning("Quick-slot loading fix inactive: unsupported game build."); return; }
                // Both lookups are checked together below. Any mismatch throws into the catch
                // before a Harmony instance exists, so no patch is applied.
                slots = typeof(CharacterQuickSlotManager).GetField("m_quickSlots", BindingFlags.Instance | BindingFlags.NonPublic);
                var coroutine = typeof(Character).GetNestedType("<ApplyQuickSlotsCoroutine>d__595", BindingFlags.NonPublic);
                var next = coroutine == null ? null : coroutine.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic);
                if (slots == null || slots.FieldType != typeof(QuickSlot[]) || next == null || next.ReturnType != typeof(bool))
                    throw new InvalidOperationException("Quick-slot save-loading layout differs from the tested build.");
                log = logger;
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.QuickSlotLoad");
                harmony.Patch(next, transpiler: new HarmonyMethod(typeof(QuickSlotLoadFix).GetMethod("Transpile", BindingFlags.Static | BindingFlags.NonPublic)));
                logger.LogInfo("Quick-slot loading fix ready: unavailable saved slots are skipped; valid slots and saved data are retained.");
            } catch (Exception e) { if (harmony != null) harmony.UnpatchSelf(); logger.LogWarning("Quick-slot loading fix could not start; original loader retained. " + e); }
        }

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions) {
            var code = instructions.ToList();
            var get = typeof(CharacterQuickSlotManager).GetMethod("GetQuickSlot", new [] { typeof(int) });
            // Exactly one matching call site is required. Zero or several means the coroutine does
            // not have the shape this rewrite expects, and the throw propagates out of Patch into
            // Install's catch.
            var sites = code.Where(i => i.opcode == OpCodes.Callvirt && Equals(i.operand, get)).ToArray();
            if (get == null || sites.Length != 1) throw new InvalidOperationException("Quick-slot load call differs from the tested build.");
            // The static replacement takes the manager and the index in the same stack order the
            // instance call consumed, so no other instruction changes. Unlike callvirt, it does
            // not throw on a null instance, and AvailableSlot checks for that itself.
            sites[0].opcode = OpCodes.Call; sites[0].operand = typeof(QuickSlotLoadFix).GetMethod("AvailableSlot", BindingFlags.Static | BindingFlags.NonPublic);
            return code;
        }

        private static QuickSlot AvailableSlot(CharacterQuickSlotManager manager, int index) {
            if (!manager) return null;
            var quickSlots = slots.GetValue(manager) as QuickSlot[];
            // In-range indexes go through the original accessor, so valid slots resolve exactly as
            // before.
            if (quickSlots != null && index >= 0 && index < quickSlots.Length) return manager.GetQuickSlot(index);
            // The key pairs the index with the slot count, so index 11 against 8 slots gives
            // "11/8". Count is checked before Add, which caps reporting at 16 distinct keys, and a
            // repeated key is never logged twice.
            string key = index + "/" + (quickSlots == null ? "uninitialized" : quickSlots.Length.ToString());
            if (log != null && reported.Count < 16 && reported.Add(key)) log.LogWarning("Skipped unavailable saved quick-slot index " + index + " (current count " + (quickSlots == null ? "uninitialized" : quickSlots.Length.ToString()) + "). Other assignments continue; the saved record was not edited.");
            return null;
        }

        private static readonly HashSet<string> reported = new HashSet<string>();
    }
}
