/*
 * Applies only when an assembly named GrenadeExplodeOnImpact is loaded from a file whose SHA-256
 * matches SupportedMod. A postfix on ShootProjectile.PerformShootProjectile marks physic
 * projectiles thrown from certain Throwable item IDs. Marking clears OnlyExplodeOnLayers, raises
 * the remaining lifetime to at least MaximumFlightSeconds and records the projectile in
 * ImpactGrenades. A prefix on Projectile.Explode checks that table: for a marked projectile called
 * without a collider, it stops the shoot and travel sounds and calls EndLife instead of exploding.
 * Any other Explode call runs unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes {
    internal static class GrenadeImpactLaunchFix {
        private const string Owner = "Torletra.AetherialEndeavorsFixes.GrenadeImpactLaunch";
        private const string SupportedMod =
            "12fba2517b3fcc1fb631900d00ffbc2fcada042d36376e9d40e54c7807278308";
        /// <summary>
        /// Lower bound for the remaining flight time: a Lifespan of 5 becomes 60, while a Lifespan
        /// of 90 stays 90.
        /// </summary>
        private const float MaximumFlightSeconds = 60f;
        /// <summary>
        /// Keys are held weakly, so tracking a projectile does not keep it alive; the stored value
        /// is only the shared marker.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, object> ImpactGrenades =
            new ConditionalWeakTable<Projectile, object>();
        private static readonly object ImpactMarker = new object();
        private static FieldInfo remainingLifetime;
        private static Action<Projectile> endLife;

        internal static void Install(string managed, ManualLogSource log) {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony(Owner);
            try {
                // SingleOrDefault throws when more than one loaded assembly matches; that
                // exception is caught below and logged. Assemblies without a file on disk fail
                // File.Exists and are ignored.
                Assembly mod = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetName().Name == "GrenadeExplodeOnImpact" &&
                        File.Exists(a.Location));
                if (mod == null) return;
                string digest;
                // The hash becomes lowercase hex without dashes, for example bytes 0x1A 0x2B give
                // "1a2b", matching the form of SupportedMod.
                using (FileStream file = File.OpenRead(mod.Location))
                using (SHA256 sha = SHA256.Create())
                    digest = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                // Overhaul feature merges may embed this code in another assembly.
                if (digest != SupportedMod) return;

                MethodInfo arm = AccessTools.DeclaredMethod(typeof(ShootProjectile), "PerformShootProjectile",
                    new[] { typeof(Character), typeof(Vector3), typeof(Vector3), typeof(float), typeof(string) });
                FieldInfo lastProjectile = AccessTools.DeclaredField(typeof(ShootProjectile), "m_lastShotProjectile");
                MethodInfo explode = AccessTools.DeclaredMethod(typeof(Projectile), "Explode",
                    new[] { typeof(Collider), typeof(Vector3), typeof(Vector3), typeof(bool) });
                MethodInfo endProjectileLife = AccessTools.DeclaredMethod(typeof(Projectile), "EndLife", Type.EmptyTypes);
                remainingLifetime = AccessTools.DeclaredField(typeof(Projectile), "m_currentLifespan");
                // Field types are checked as well, because ArmGrenade sets a float into
                // m_currentLifespan and both patches rely on Projectile-typed members.
                if (arm == null || lastProjectile == null || lastProjectile.FieldType != typeof(Projectile) ||
                    explode == null || endProjectileLife == null || remainingLifetime == null ||
                    remainingLifetime.FieldType != typeof(float))
                    throw new InvalidOperationException("Grenade projectile launch layout changed.");
                // Binds the instance method EndLife as an open delegate whose first parameter is
                // the projectile; this throws into the catch if the signature differs.
                endLife = (Action<Projectile>)Delegate.CreateDelegate(typeof(Action<Projectile>), endProjectileLife);
                harmony.Patch(explode,
                    prefix: new HarmonyMethod(typeof(GrenadeImpactLaunchFix), nameof(SkipAirburst)));
                harmony.Patch(arm,
                    postfix: new HarmonyMethod(typeof(GrenadeImpactLaunchFix), nameof(ArmGrenade)));
                log.LogInfo("Grenade Explode on Impact launch compatibility ready.");
            } catch (Exception exception) {
                harmony.UnpatchSelf();
                log.LogWarning("Grenade Explode on Impact launch compatibility could not start. " + exception);
            }
        }

        /// <summary>
        /// ___m_lastShotProjectile is read after the original method has run, so it holds the
        /// projectile just fired.
        /// </summary>
        private static void ArmGrenade(ShootProjectile __instance, Projectile ___m_lastShotProjectile) {
            var projectile = ___m_lastShotProjectile as PhysicProjectile;
            if (!projectile) return;
            var source = __instance.GetComponentInParent<Throwable>();
            if (!source) return;
            int sourceId = source.ItemID;
            // For example, 4600040 qualifies (in range and divisible by 10), 4600045 does not, and
            // 4600090 is outside the range.
            bool preparedGrenadeSeries = sourceId >= 4600000 && sourceId <= 4600080 && sourceId % 10 == 0;
            if (!preparedGrenadeSeries && sourceId != -37069) return;
            projectile.OnlyExplodeOnLayers = false;
            // Bounded backstop if an impact missed both the preparation script
            // and the engine's authored collision detonation.
            remainingLifetime.SetValue(projectile, Mathf.Max(projectile.Lifespan, MaximumFlightSeconds));
            // ConditionalWeakTable.Add throws on an existing key, so the lookup keeps re-marking
            // the same projectile harmless.
            if (!ImpactGrenades.TryGetValue(projectile, out _))
                ImpactGrenades.Add(projectile, ImpactMarker);
        }

        /// <summary>
        /// __0 is the collider argument; returning true runs Explode, returning false skips it.
        /// </summary>
        private static bool SkipAirburst(Projectile __instance, Collider __0,
            SoundPlayer ___m_shootSound, SoundPlayer ___m_travelSound) {
            // Calls with a collider, or for any unmarked projectile, go through unchanged.
            if (__0 || !ImpactGrenades.TryGetValue(__instance, out _)) return true;
            if (___m_shootSound) ___m_shootSound.Stop(false);
            if (___m_travelSound) ___m_travelSound.Stop(false);
            // Ends the projectile directly, so the skipped Explode produces no detonation.
            endLife(__instance);
            return false;
        }
    }
}
