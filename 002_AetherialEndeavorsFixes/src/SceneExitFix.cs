/*
 * Tracks whether a return-to-menu restart is in progress, and during it stops running or paused
 * behaviour trees in the active scene before the game clears all characters. Install patches three
 * game methods. The restart coroutine is wrapped in ReturnRoutine, which raises returnDepth while
 * it runs. The ClearAllCharacters prefix reads that depth. Each BaseLoadLevel call starts a new
 * epoch and zeroes the depth, so a wrapper left over from an earlier load can finish without
 * pulling the count below zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using NodeCanvas.BehaviourTrees;
using UnityEngine.SceneManagement;

namespace AetherialEndeavorsFixes {
    internal static class SceneExitFix {
        private static ManualLogSource log;
        private static int returnDepth, returnEpoch;
        internal static bool ReturningToMenu { get { return returnDepth > 0; } }

        internal static void Install(string managed, ManualLogSource logger) {
            Harmony harmony = null;
            try {
                if (!DonorSceneFixes.SupportedGame(managed)) return;
                log = logger;
                var finalizeRestart = typeof(NetworkLevelLoader).GetMethod("FinalizeRestart",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var clear = typeof(CharacterManager).GetMethod("ClearAllCharacters", Type.EmptyTypes);
                var baseLoadLevel = typeof(NetworkLevelLoader).GetMethod("BaseLoadLevel",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null, new[] { typeof(int), typeof(float), typeof(bool) }, null);
                // All three targets must resolve. The restart method must also return IEnumerator,
                // because TrackReturn replaces that enumerator with a wrapper.
                if (finalizeRestart == null || finalizeRestart.ReturnType != typeof(IEnumerator) || clear == null || baseLoadLevel == null)
                    throw new InvalidOperationException("Scene exit API differs from the verified game build.");
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.SceneExit");
                harmony.Patch(finalizeRestart, postfix: new HarmonyMethod(typeof(SceneExitFix), "TrackReturn"));
                harmony.Patch(clear, prefix: new HarmonyMethod(typeof(SceneExitFix), "BeforeClearCharacters"));
                harmony.Patch(baseLoadLevel, prefix: new HarmonyMethod(typeof(SceneExitFix), "NewWorldLoad"));
                logger.LogInfo("Scene exit guards ready: stop departing NPC behavior before character destruction; track the complete return-to-menu audio transition.");
            } catch (Exception e) { if (harmony != null) harmony.UnpatchSelf(); logger.LogWarning("Scene exit guards inactive; original cleanup retained. " + e.ToString()); }
        }

        /// <summary>
        /// Swapping __result in this postfix means the caller drives ReturnRoutine rather than the
        /// original enumerator. A null result is left untouched.
        /// </summary>
        private static void TrackReturn(ref IEnumerator __result) {
            if (__result != null) __result = new ReturnRoutine(__result);
        }

        /// <summary>
        /// Example: a wrapper entered in epoch 3 leaves depth at 1. A load then sets epoch 4 and
        /// depth 0. When that wrapper finishes, its epoch no longer matches, so depth stays 0
        /// instead of becoming -1.
        /// </summary>
        private static void NewWorldLoad() { returnEpoch++; returnDepth = 0; }

        private static void BeforeClearCharacters() {
            if (!ReturningToMenu) return;
            Scene scene = SceneManager.GetActiveScene();
            // Only objects in the current valid, loaded scene are touched, and the name check
            // keeps the DontDestroyOnLoad scene out.
            if (!scene.IsValid() || !scene.isLoaded || scene.name == "DontDestroyOnLoad") return;
            int stopped = 0;
            var owners = UnityEngine.Object.FindObjectsOfType<BehaviourTreeOwner>();
            foreach (var owner in owners) {
                if (owner == null || owner.gameObject.scene != scene) continue;
                // Trees that are neither running nor paused are skipped, so the logged count
                // covers only trees actually stopped.
                if (!owner.isRunning && !owner.isPaused) continue;
                // A failure on one owner is logged and the loop goes on with the rest. The game's
                // own clearing runs after this prefix either way.
                try { owner.StopBehaviour(true); stopped++; }
                catch (Exception e) { if (log != null) log.LogWarning("NPC behavior cleanup failed for " + owner.name + "; original destruction continues. " + e); }
            }
            if (log != null && stopped > 0) log.LogInfo("Stopped " + stopped + " departing NPC behavior tree(s) before character cleanup in " + scene.name + ".");
        }

        /// <summary>
        /// Single-use wrapper whose Reset throws. Finish is idempotent, so exhaustion, an exception
        /// from the original and Dispose together lower the depth at most once.
        /// </summary>
        internal sealed class ReturnRoutine : IEnumerator, IDisposable {
            private readonly IEnumerator original;
            private bool entered, finished, disposed;
            private int epoch;
            internal ReturnRoutine(IEnumerator original) { this.original = original; }
            public object Current { get { return original.Current; } }
            public bool MoveNext() {
                if (finished) return false;
                // The depth rises on the first MoveNext rather than at construction, so a wrapped
                // routine that is never started never counts as a return in progress. The epoch
                // captured here decides whether Finish may lower the depth later.
                if (!entered) { entered = true; epoch = returnEpoch; returnDepth++; }
                // An exception from the original still ends tracking before it is rethrown to the
                // caller.
                try { if (original.MoveNext()) return true; Finish(); return false; }
                catch { Finish(); throw; }
            }
            public void Reset() { throw new NotSupportedException(); }
            private void Finish() { if (finished) return; finished = true; if (entered && epoch == returnEpoch) returnDepth--; }
            public void Dispose() { if (disposed) return; disposed = true; try { var disposable = original as IDisposable; if (disposable != null) disposable.Dispose(); } finally { Finish(); } }
        }
    }
}
