/*
 * Delays the native co-op stat calculation for the Shell Horror until its character, inventory,
 * equipment and skill knowledge are ready. A transpiler on CharacterStats.OnEnable and Update
 * wraps the single ApplyCoopStats call in each method with a check by ShouldApply. Every other
 * object passes that check at once. When the check fails, ShouldApply sets the native
 * delayed-apply flag and the call is skipped. A weak table records which stats objects are
 * currently deferred, only so that each deferral and resumption is logged once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;

namespace AetherialEndeavorsFixes
{
    internal static class ShellHorrorCoopStatsFix
    {
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so an entry does not keep a discarded stats
        /// object alive. The value is only a marker.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterStats, object> Deferred = new ConditionalWeakTable<CharacterStats, object>();
        /// <summary>
        /// Resolved in Install before either Patch call, because the transpiler uses it to locate
        /// the call.
        /// </summary>
        private static MethodInfo apply;
        private static FieldInfo delayed;
        private static ManualLogSource log;

        internal static void Install(string managed, ManualLogSource logger)
        {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            log = logger;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.ShellHorrorCoopStats");
            try
            {
                apply = AccessTools.DeclaredMethod(typeof(CharacterStats), "ApplyCoopStats", Type.EmptyTypes);
                delayed = AccessTools.DeclaredField(typeof(CharacterStats), "m_delayedApplyCoopStats");
                if (apply == null || delayed == null || delayed.FieldType != typeof(bool))
                    throw new InvalidOperationException("The native co-op stats retry layout changed.");
                var guard = new HarmonyMethod(typeof(ShellHorrorCoopStatsFix), nameof(GuardApplyCall));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(CharacterStats), "OnEnable", Type.EmptyTypes), transpiler: guard);
                harmony.Patch(AccessTools.DeclaredMethod(typeof(CharacterStats), "Update", Type.EmptyTypes), transpiler: guard);
                logger.LogInfo("Shell Horror co-op stats initialization repair ready.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                logger.LogWarning("Shell Horror co-op stats initialization repair could not start. " + ex);
            }
        }

        private static IEnumerable<CodeInstruction> GuardApplyCall(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = instructions.ToList();
            // Single throws on zero or several calls, which makes Patch fail and Install unpatch
            // everything.
            var call = code.Single(instruction => instruction.Calls(apply));
            var index = code.IndexOf(call);
            // Update has a bridge local after the statement, so only the statement's final return shape is safe.
            if (index == 0 || code[index - 1].opcode != OpCodes.Ldarg_0 || index + 1 >= code.Count ||
                code[index + 1].opcode != OpCodes.Ret || call.blocks.Count != 0)
                throw new InvalidOperationException("The native co-op stats call has moved.");

            var applyLabel = generator.DefineLabel();
            var finishLabel = generator.DefineLabel();
            var duplicate = new CodeInstruction(OpCodes.Dup);
            // Branches that targeted the call now land on dup, which still finds this on the
            // stack, as the call did.
            duplicate.labels.AddRange(call.labels);
            call.labels.Clear();
            call.labels.Add(applyLabel);
            code[index + 1].labels.Add(finishLabel);
            // Resulting sequence: ldarg.0; dup; call ShouldApply; brtrue applyLabel; pop; br
            // finishLabel; applyLabel: call ApplyCoopStats; finishLabel: ret. The dup keeps this
            // for the real call, and pop discards it when skipping, so the stack is empty at ret
            // on both paths.
            code.InsertRange(index, new[] {
                duplicate,
                new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(ShellHorrorCoopStatsFix), nameof(ShouldApply))),
                new CodeInstruction(OpCodes.Brtrue_S, applyLabel),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Br_S, finishLabel)
            });
            return code;
        }

        private static bool ShouldApply(CharacterStats stats)
        {
            // Exact GameObject name match; every other stats object keeps its native behaviour.
            if (stats.name != "ElattLurker_ShellHorror_NIxgJCDhDE2HlcU1YhW0Ww") return true;
            var character = stats.GetComponent<Character>();
            var inventory = character ? character.Inventory : null;
            // Unity's bool conversion treats null and destroyed objects alike, so any missing
            // piece defers the call.
            if (character && character.IsStartInitDone && inventory && inventory.Equipment && inventory.SkillKnowledge)
            {
                // Remove returns true only if this stats object was deferred, so the resume
                // message prints once per deferral.
                if (Deferred.Remove(stats)) log.LogDebug("Shell Horror resumed the native co-op stat calculation after initialization.");
                return true;
            }
            // Adding every deferred cast to a global list would retain the unloaded Abrassar monster.
            object unused;
            if (!Deferred.TryGetValue(stats, out unused))
            {
                Deferred.Add(stats, new object());
                log.LogDebug("Shell Horror deferred co-op stat calculation until its equipment and skill knowledge initialize.");
            }
            // The flag is set on every skipped call, so the calculation is handed to the native
            // delayed path rather than dropped.
            delayed.SetValue(stats, true);
            return false;
        }
    }
}
