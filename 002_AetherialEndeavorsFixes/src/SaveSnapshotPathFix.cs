/*
 * Applies a transpiler to CharacterSaveInstanceHolder.PrepareInstance. It locates the
 * DateTime.ToString(TimestampFormat) call whose result is stored in SaveInstance.InstancePath and
 * redirects it to NextTimestamp, passing the holder along. NextTimestamp reads the holder's
 * current save instance through the reflected field. It returns a timestamp later than that
 * instance's path when the two fall in the same second, and skips any value already used as a
 * folder under the character's save directory. Without a current instance or SaveID, or while a
 * demo is active, it formats the plain time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;

namespace AetherialEndeavorsFixes {
    internal static class SaveSnapshotPathFix {
        private const string TimestampFormat = "yyyyMMddHHmmss";
        /// <summary>
        /// Set in Install before patching; NextTimestamp reads it on every save.
        /// </summary>
        private static FieldInfo current;

        internal static void Install(string managed, ManualLogSource log) {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.SaveSnapshotPath");
            try {
                current = AccessTools.DeclaredField(typeof(CharacterSaveInstanceHolder),
                    "m_currentSaveInstance");
                if (current == null || current.FieldType != typeof(SaveInstance))
                    throw new MissingFieldException("CharacterSaveInstanceHolder", "m_currentSaveInstance");
                MethodInfo prepare = AccessTools.DeclaredMethod(typeof(CharacterSaveInstanceHolder),
                    "PrepareInstance", new[] { typeof(bool), typeof(bool) });
                if (prepare == null)
                    throw new MissingMethodException("CharacterSaveInstanceHolder", "PrepareInstance");
                harmony.Patch(prepare,
                    transpiler: new HarmonyMethod(typeof(SaveSnapshotPathFix), "UseUniqueTimestamp"));
                log.LogInfo("Rapid-save snapshot path repair ready.");
            } catch (Exception e) {
                harmony.UnpatchSelf();
                log.LogWarning("Rapid-save snapshot path repair could not start. " + e);
            }
        }

        private static IEnumerable<CodeInstruction> UseUniqueTimestamp(
            IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo format = AccessTools.DeclaredMethod(typeof(DateTime), "ToString",
                new[] { typeof(string) });
            FieldInfo path = AccessTools.DeclaredField(typeof(SaveInstance), "InstancePath");
            // Matches the sequence: format string load, ToString call, store into InstancePath;
            // Single throws unless exactly one such sequence exists.
            int assignment = code.Select((instruction, index) => index)
                .Single(index => index > 0 && index + 1 < code.Count
                    && code[index].Calls(format)
                    && Equals(code[index - 1].operand, TimestampFormat)
                    && code[index + 1].opcode == OpCodes.Stfld
                    && Equals(code[index + 1].operand, path));
            // The Ldarg_0 inserted before the call would be bypassed by a branch or block boundary
            // attached to the call, leaving the stack one argument short.
            if (code[assignment].labels.Count != 0 || code[assignment].blocks.Count != 0)
                throw new InvalidOperationException("Unexpected save timestamp assignment layout.");
            // The original instance call on a DateTime takes the struct's address plus the format
            // string; NextTimestamp's ref DateTime and string parameters take those same stack
            // values.
            code[assignment].opcode = OpCodes.Call;
            code[assignment].operand = AccessTools.DeclaredMethod(typeof(SaveSnapshotPathFix), nameof(NextTimestamp));
            // Inserted directly before the call, so the holder (this of PrepareInstance) becomes
            // the last argument.
            code.Insert(assignment, new CodeInstruction(OpCodes.Ldarg_0));
            return code;
        }

        /// <summary>
        /// now is taken by ref only to match the address already on the stack; it is read, never
        /// changed.
        /// </summary>
        private static string NextTimestamp(ref DateTime now, string format,
            CharacterSaveInstanceHolder holder) {
            var currentInstance = (SaveInstance)current.GetValue(holder);
            if (currentInstance == null || string.IsNullOrEmpty(currentInstance.SaveID) || DemoManager.DemoIsActive)
                return now.ToString(format);
            DateTime timestamp = now;
            DateTime existing;
            // The live timestamp has whole-second resolution, so an equal value
            // can replace the save being deleted.
            if (DateTime.TryParseExact(currentInstance.InstancePath, format, CultureInfo.CurrentCulture,
                DateTimeStyles.None, out existing) &&
                existing >= now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)))
                timestamp = existing.AddSeconds(1);
            // Looks only under this character's save folder, Save_ followed by the SaveID, in
            // SaveManager's save path.
            string charactersPath = Path.Combine(SaveManager.GetSavePath(), "Save_" + currentInstance.SaveID);
            string candidate = timestamp.ToString(format);
            // Advances one second at a time until no folder has that name; for example, if
            // 10:00:06 exists, 10:00:07 is tried next.
            while (Directory.Exists(Path.Combine(charactersPath, candidate))) {
                timestamp = timestamp.AddSeconds(1);
                candidate = timestamp.ToString(format);
            }
            return candidate;
        }
    }
}
