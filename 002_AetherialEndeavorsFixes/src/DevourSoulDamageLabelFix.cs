/*
 * Makes the damage label for Devour Soul hits show the damage that the hit actually produced. A
 * prefix on WeaponDamage.DealHit(Character) starts a Hit record when the weapon damage object has
 * one of three names and the target is alive. A postfix saves the DamageList that DealHit returns.
 * A prefix on the label type's AddDamageLabel then swaps in that list for the same target. A
 * finalizer restores the previous record, so nested hits and exceptions leave `current` as it was.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    // Capture the damage a Devour Soul hit resolves to and make the damage
    // label patch display that value.
    internal static class DevourSoulDamageLabelFix
    {
        sealed class Hit
        {
            internal Character Target;
            internal DamageList Damage;
        }

        /// <summary>
        /// Each thread has its own current hit; null means no tracked hit is in progress.
        /// </summary>
        [ThreadStatic]
        static Hit current;

        internal static void Install(Type damageLabels, Harmony harmony)
        {
            // Priority.First puts this postfix ahead of other DealHit postfixes, so the saved
            // damage is available to any label call those postfixes make.
            HarmonyMethod save = new HarmonyMethod(typeof(DevourSoulDamageLabelFix), "SaveHitDamage")
            {
                priority = Priority.First
            };
            harmony.Patch(AccessTools.DeclaredMethod(typeof(WeaponDamage), "DealHit", new[] { typeof(Character) }),
                new HarmonyMethod(typeof(DevourSoulDamageLabelFix), "StartHit"), save, null,
                new HarmonyMethod(typeof(DevourSoulDamageLabelFix), "EndHit"));
            harmony.Patch(AccessTools.DeclaredMethod(damageLabels, "AddDamageLabel"),
                new HarmonyMethod(typeof(DevourSoulDamageLabelFix), "UseResolvedDamage"));
        }

        static void StartHit(WeaponDamage __instance, Character __0, out Hit __state)
        {
            // The outer hit is kept in __state and returned by EndHit; clearing it means an
            // untracked nested hit cannot reuse the outer record.
            __state = current;
            current = null;
            if (!__0 || !__0.Alive)
            {
                return;
            }
            switch (__instance.name)
            {
                case "AEF_DevourSoulBaseNormal":
                case "AEF_DevourSoulFrayedNormal":
                case "AEF_DevourSoulAuraNormal":
                    current = new Hit { Target = __0 };
                    break;
            }
        }

        static void SaveHitDamage(Character __0, DamageList __result)
        {
            if (current != null && current.Target == __0)
            {
                current.Damage = __result;
            }
        }

        /// <summary>
        /// Argument 2 must be the same character the tracked hit targeted. Labels for other
        /// characters, or labels created before the damage was saved, keep their original list.
        /// </summary>
        static void UseResolvedDamage(ref DamageList __0, Character __2)
        {
            if (current != null && current.Target == __2 && current.Damage != null)
            {
                __0 = current.Damage;
            }
        }

        static void EndHit(Hit __state)
        {
            current = __state;
        }
    }
}
