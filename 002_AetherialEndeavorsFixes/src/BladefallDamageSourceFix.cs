/*
 * Clears ForceOnlyLeftHand on the nine fire-explosion WeaponDamage effects of the -1008 melee
 * skill while SideLoader applies its template. Install checks the fixed definition path, its
 * SHA-256, the game build and one SideLoader build. It resolves SL_MeleeSkill and the two ID
 * fields of SL_Item by reflection, then postfixes SL_Item.OnLateApply. The postfix passes only the
 * template that maps item 8100020 to -1008 to TryRepair. The static reflected members and logger
 * must be set before that postfix runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    // Only the nine NormalFire/BaseBlast shapes are repaired; no amount,
    // criticality, hit, force, cost, cast, audio or visual values change.
    internal static class BladefallDamageSourceFix
    {
        static Type templateType;
        static FieldInfo target, newId;
        static ManualLogSource log;
        /// <summary>
        /// Limits the shape-mismatch warning to a single log entry for the life of the process.
        /// </summary>
        static bool warned;

        static string Hash(string file)
        {
            using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.BladefallDamageSource");
            // Removes any patches left under this Harmony ID, so a repeated Install does not stack
            // a second postfix.
            harmony.UnpatchSelf();
            try
            {
                var path = Path.Combine(plugins, "KnightAuthor-DragonKnight/SideLoader/Items/-1008_Bladefall/-1008_Bladefall.xml");
                if (!File.Exists(path)) return;
                if (Hash(path) != "dca07df90bef5f618b452cd960716628d494044b58014994d9dde70363dc8e54" || !DonorSceneFixes.SupportedGame(managed))
                    throw new InvalidOperationException("Unsupported Bladefall definition or game build.");
                var loader = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                if (loader == null || Hash(loader.Location) != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052")
                    throw new InvalidOperationException("Unsupported SideLoader build.");
                templateType = loader.GetType("SideLoader.SL_MeleeSkill", true);
                var item = loader.GetType("SideLoader.SL_Item", true);
                target = item.GetField("Target_ItemID");
                newId = item.GetField("New_ItemID");
                var apply = item.GetMethod("OnLateApply", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(object[]) }, null);
                if (target == null || target.FieldType != typeof(int) || newId == null || newId.FieldType != typeof(int) || apply == null)
                    throw new InvalidOperationException("Unexpected SideLoader melee template API.");
                log = logger;
                harmony.Patch(apply, postfix: new HarmonyMethod(typeof(BladefallDamageSourceFix), "AfterTemplate"));
                logger.LogInfo("Bladefall weapon damage source repair ready.");
            }
            catch (Exception ex) { harmony.UnpatchSelf(); logger.LogWarning("Bladefall damage source repair inactive; original template retained. " + ex); }
        }

        /// <summary>
        /// Returns how many effects changed: 0 when all nine already allow either hand, and -1
        /// whenever the skill's shape is not the expected one. Nothing is written unless every
        /// check passes. A mix of set and cleared ForceOnlyLeftHand flags counts as an unknown
        /// shape, so the flags change all together or not at all.
        /// </summary>
        internal static int TryRepair(Item skill)
        {
            if (skill == null || skill.GetType() != typeof(MeleeSkill) || skill.ItemID != -1008) return -1;
            var fires = skill.GetComponentsInChildren<ShootBlast>(true).Where(s => s.name == "NormalFire").ToArray();
            if (fires.Length != 9 || fires.Any(s => s.BaseBlast == null)) return -1;
            var groups = fires.Select(s => s.BaseBlast.GetComponentsInChildren<WeaponDamage>(true)).ToArray();
            if (groups.Any(g => g.Length != 1)) return -1;
            // Distinct catches two blasts sharing one WeaponDamage, which would leave fewer than
            // nine definitions and fail the next check.
            var definitions = groups.Select(g => g[0]).Distinct().ToArray();
            if (definitions.Length != 9 || definitions.Any(e => e.OverrideDType != DamageType.Types.Fire || e.WeaponDamageMult != 1.2f || e.WeaponKnockbackMult != 1.4f || e.Knockback != 150f)) return -1;
            if (definitions.All(e => !e.ForceOnlyLeftHand)) return 0;
            if (definitions.Any(e => !e.ForceOnlyLeftHand)) return -1;
            foreach (var def in definitions) def.ForceOnlyLeftHand = false;
            return definitions.Length;
        }

        static void AfterTemplate(object __instance, object[] __0)
        {
            if (__instance == null || __instance.GetType() != templateType || __0 == null || __0.Length == 0 || (int)target.GetValue(__instance) != 8100020 || (int)newId.GetValue(__instance) != -1008) return;
            // The cast yields null when __0[0] is not an Item, and TryRepair then returns -1.
            var item = __0[0] as Item;
            int changed = TryRepair(item);
            if (changed > 0) log.LogInfo("Bladefall: corrected the weapon source on nine fire explosions.");
            else if (changed < 0 && !warned) { warned = true; log.LogWarning("Bladefall damage source shape differs from the verified template; no effects changed."); }
        }
    }
}
