/*
 * Adds a prefix to RaycastProjectile.Shoot that checks the sixth argument, a target UID, for
 * single-target homing projectiles. The UID is replaced with an empty string when CharacterManager
 * is missing, when no character matches it, or when that character has no LockingPoint. Shoot then
 * runs with the adjusted argument. Non-homing, multi-target and empty-target shots are left alone.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes {
    internal static class HomingProjectileTargetFix {
        internal static void Install(string managed, ManualLogSource log) {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.HomingProjectileTarget");
            try {
                MethodInfo shoot = AccessTools.DeclaredMethod(typeof(RaycastProjectile), "Shoot",
                    new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(Character), typeof(string) });
                if (shoot == null) throw new MissingMethodException(typeof(RaycastProjectile).FullName, "Shoot");
                harmony.Patch(shoot,
                    prefix: new HarmonyMethod(typeof(HomingProjectileTargetFix), "ValidateTargets"));
                log.LogInfo("Homing projectile launch target repair ready.");
            } catch (Exception exception) {
                harmony.UnpatchSelf();
                log.LogWarning("Homing projectile launch target repair could not start. " + exception);
            }
        }

        /// <summary>
        /// __5 is a ref to the sixth argument, so assigning it changes what the original Shoot
        /// receives; this void prefix never skips the method.
        /// </summary>
        private static void ValidateTargets(RaycastProjectile __instance, ref string __5) {
            if (!__instance.Homing || __instance.MultiTarget || string.IsNullOrEmpty(__5)) return;
            CharacterManager manager = CharacterManager.Instance;
            // A missing CharacterManager is treated the same as an unknown UID.
            Character target = manager ? manager.GetCharacter(__5) : null;
            if (!target || !target.LockingPoint) __5 = string.Empty;
        }
    }
}
