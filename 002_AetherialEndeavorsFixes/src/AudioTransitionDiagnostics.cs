/*
 * Rewrites one diagnostic call inside the Champions audio guard's destroy prefix so that losing
 * the global audio manager during scene loading or application exit is logged as information,
 * while any other loss still goes to LogError. Install finds the single loaded assembly that
 * defines the guard's OnDestroyPatch type, checks that file's SHA-256 against two accepted values
 * and checks the Prefix signature, then attaches Transpile through Harmony. Transpile swaps the
 * LogError call that follows the MissingManager string load for a static call to Report, which
 * receives the same logger and message already on the stack. Report uses the Quitting flag, the
 * menu-return flag and the level loader's loading state to choose the log level.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;

namespace AetherialEndeavorsFixes
{
    // The audio guard logs even when Unity destroys the manager because it
    // has left its scene or the game has quit. Exactly one diagnostic
    // call is redirected; unexpected manager loss remains an error.
    internal static class AudioTransitionDiagnostics
    {
        /// <summary>
        /// Must match the guard's literal exactly, because Transpile compares each ldstr operand to
        /// this constant with ordinal string equality; any wording difference leaves zero matches
        /// and aborts the patch.
        /// </summary>
        internal const string MissingManager =
            "[Audio] The manager in Global.AudioManager is being destroyed and no other living one exists. Sound will fail until a scene brings one.";
        /// <summary>
        /// Report treats true as teardown whatever the level loader reports.
        /// </summary>
        internal static bool Quitting;

        /// <summary>
        /// Example: quitting false, loader present, not loading gives false, so the manager loss
        /// stays an error.
        /// </summary>
        internal static bool ExpectedTeardown(bool quitting, bool loaderExists,
                                              bool inLoading)
        {
            return quitting || (loaderExists && inLoading);
        }

        internal static void Install(string managed, ManualLogSource logger)
        {
            Harmony harmony = null;

            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) return;

                // Reflection names nested types with '+', hence the Replace; SingleOrDefault
                // throws if more than one loaded assembly defines the type, and the catch turns
                // that into a warning.
                Assembly champions = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetType(
                        "Champions_of_Elatt.NPCs.AudioManagerGuard/OnDestroyPatch"
                            .Replace('/', '+')) != null);
                // Without the guard assembly there is nothing to rewrite, so this returns without
                // logging.
                if (champions == null) return;

                string hash;
                // Hashes the assembly file on disk, formatted as lowercase hex without dashes so
                // it compares directly with the accepted constants.
                using (FileStream stream = File.OpenRead(champions.Location))
                using (SHA256 sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(stream))
                        .Replace("-", "").ToLowerInvariant();
                if (hash != "2a50e742d0eee9aeec686ac768b3ca1ea2828376477d7e9dd83e84739a03d895" &&
                    hash != "f65129f3a639a3f439d4e7c17b90a91b8a61553e1d0dafa4896c5d89b3584dd8")
                    throw new InvalidOperationException(
                        "Unsupported Champions audio diagnostic build.");

                const BindingFlags Access = BindingFlags.NonPublic |
                    BindingFlags.Static;
                Type guard = champions.GetType(
                    "Champions_of_Elatt.NPCs.AudioManagerGuard+OnDestroyPatch",
                    true);
                // The prefix must be a non-public static method taking exactly one
                // GlobalAudioManager and returning void; otherwise installation stops before any
                // Harmony instance exists.
                MethodInfo prefix = guard.GetMethod("Prefix", Access, null,
                    new[] { typeof(GlobalAudioManager) }, null);
                if (prefix == null || prefix.ReturnType != typeof(void))
                    throw new InvalidOperationException(
                        "Audio teardown diagnostic API differs from the tested build.");

                harmony = new Harmony(
                    "Torletra.AetherialEndeavorsFixes.AudioTransitionDiagnostics");
                // If Transpile throws, Patch fails and the catch below removes whatever this
                // Harmony id has applied.
                harmony.Patch(prefix, transpiler: new HarmonyMethod(
                    typeof(AudioTransitionDiagnostics).GetMethod(
                        nameof(Transpile), Access)));
                logger.LogInfo("Audio teardown diagnostics ready: loading and application exit are informational; unexpected manager loss remains an error.");
            }
            catch (Exception caught)
            {
                // harmony is still null when the failure came before patching, so there is nothing
                // to undo; a cleanup failure is logged separately so the original error is still
                // reported.
                if (harmony != null)
                {
                    try { harmony.UnpatchSelf(); }
                    catch (Exception cleanup) { logger.LogWarning("Audio diagnostic hook cleanup failed: " + cleanup); }
                }
                logger.LogWarning("Audio teardown diagnostic correction could not start; original diagnostics retained. " + caught);
            }
        }

        private static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo original = typeof(ManualLogSource).GetMethod(
                nameof(ManualLogSource.LogError), new[] { typeof(object) });
            MethodInfo replacement = typeof(AudioTransitionDiagnostics).GetMethod(
                nameof(Report), BindingFlags.NonPublic | BindingFlags.Static);
            int replacements = 0;

            // Starts at 1 so each call can be checked against the instruction just before it: a
            // load of MissingManager followed by a call to LogError(object).
            for (int i = 1; i < code.Count; i++)
                if (code[i - 1].opcode == OpCodes.Ldstr &&
                    (string)code[i - 1].operand == MissingManager &&
                    code[i].Calls(original))
                {
                    // The logger instance and the message are already on the stack, and Report
                    // takes (ManualLogSource, object), so a plain static call can replace the
                    // instance call without other IL changes.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = replacement;
                    replacements++;
                }

            // Zero or several matches throw, so Harmony rejects the patch instead of redirecting
            // an unknown set of calls.
            if (replacements != 1)
                throw new InvalidOperationException(
                    "Expected exactly one supported missing-manager diagnostic.");
            return code;
        }

        private static void Report(ManualLogSource logger, object message)
        {
            // Taken first so that, if reading the loader throws into the empty catch, a quit still
            // counts as teardown.
            bool teardown = Quitting;
            try
            {
                NetworkLevelLoader loader = NetworkLevelLoader.Instance;
                // Example: not quitting but SceneExitFix.ReturningToMenu true gives teardown even
                // with no loader; neither flag set, loader present but not loading, gives an
                // error.
                teardown = ExpectedTeardown(
                    teardown || SceneExitFix.ReturningToMenu, loader != null,
                    loader != null && loader.InLoading);
            }
            catch { }
            if (teardown)
                logger.LogInfo("[Audio] Audio manager released during loading or application exit; the next scene supplies its own manager.");
            else
                logger.LogError(message);
        }
    }
}
