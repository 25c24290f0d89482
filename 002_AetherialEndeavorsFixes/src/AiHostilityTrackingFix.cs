/*
 * Adds a Harmony prefix to Character.AddCombatEngagement, provided DonorSceneFixes.SupportedGame
 * accepts the managed argument. The prefix skips the engagement when the engaged character is null
 * or destroyed. On the master client it also skips it when an AI character lacks an active,
 * enabled CharacterAI controller. Any setup error removes this Harmony id's patches and is logged
 * as a warning.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes {
    internal static class AiHostilityTrackingFix {
        internal static void Install(string managed, ManualLogSource log) {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.AiHostility");
            try {
                MethodInfo method = AccessTools.DeclaredMethod(typeof(Character),
                    "AddCombatEngagement", new[] { typeof(Character) });
                if (method == null)
                    throw new MissingMethodException(typeof(Character).FullName, "AddCombatEngagement");
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(AiHostilityTrackingFix), "HasCombatController"));
                log.LogInfo("Enemy AI hostility initialization repair ready.");
            } catch (Exception exception) {
                // Removes whatever this Harmony id already patched, so a failed install leaves
                // AddCombatEngagement unchanged.
                harmony.UnpatchSelf();
                log.LogWarning("Enemy AI hostility initialization repair could not start. " + exception);
            }
        }

        /// <summary>
        /// Harmony binds __0 to the first argument, the engaged character; returning false skips
        /// the original method.
        /// </summary>
        private static bool HasCombatController(Character __0) {
            if (!__0) return false;
            // AIReactor/AIAlert can register damage before CharacterAI.Init
            // builds the AI state table.
            if (!PhotonNetwork.isMasterClient || !__0.IsAI) return true;
            var ai = __0.CharacterControl as CharacterAI;
            // A controller that is not a CharacterAI fails the cast and yields false, which also
            // skips the engagement.
            return ai && ai.isActiveAndEnabled;
        }
    }
}
