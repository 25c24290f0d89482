/*
 * Adds two optional Harmony patches to the game's imbue checks. Each patch is enabled only when
 * the related content files under the plugins folder match known SHA-256 digests. Install checks
 * the game build, those files and the loaded SideLoader assembly, then sets the shield, divine and
 * doom flags and applies the patches. On any exception it unpatches and clears every flag. The
 * shield prefix can veto an off-hand imbue trigger, and the postfix can turn a failed main-hand
 * imbue OR-condition into a pass by testing the current weapon for one substitute preset.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace AetherialEndeavorsFixes
{
    internal static class ReportedInfusionFixes
    {
        /// <summary>
        /// Only Install sets these flags. While a flag is false, the patch method tied to it
        /// returns without changing the game's result.
        /// </summary>
        private static bool shield, divine, doom;
        private static string Hash(string path)
        {
            using FileStream f = File.OpenRead(path); using SHA256 s = SHA256.Create();
            // Produces lowercase hex with the dashes removed, the same form as the digests passed
            // to Verified.
            return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }
        private static bool Verified(string plugins, string name, string hash, ManualLogSource log)
        {
            // Materializing the array runs the lazy Find search here, so its I/O errors surface
            // inside Install's try.
            string[] files = Find(plugins, name).ToArray();
            if (files.Length == 0) return false;
            // Passes only for exactly one copy with a matching digest. Two copies in different
            // subfolders fail with a warning even if both match, while no copy at all fails
            // silently.
            if (files.Length == 1 && Hash(files[0]) == hash) return true;
            log.LogWarning("Infusion compatibility skipped for unrecognized or duplicate " + name + ".");
            return false;
        }
        internal static void Install(string plugins, string managed, ManualLogSource log)
        {
            Harmony harmony = null;
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) throw new InvalidOperationException("Unsupported game build.");
                // The shield restriction needs both files to verify; the && skips the second check
                // when the first fails.
                shield = Verified(plugins, "-1004_Roaring Flames.xml", "eac13b7f06d21cbcfc51c12b15a9d88731cbe4352e6e8db4f5663f2a43214a8d", log) && Verified(plugins, "214_ShieldAbsorbFire.xml", "c545bacfe66a760e71c8cfcb882bee8f908515aaeebd557ca04045c8c17af702", log);
                divine = Verified(plugins, "CrusadersEquipment.dll", "2c09aa923037b1702fd08b442465f3e2265e50f4d8fb5b33f5edc1117d925922", log);
                doom = Verified(plugins, "Crusader.dll", "dc4f1dedbc77f5dbb6a72c855e5af5510e2c68516d2d58c1cebaece9c20243cb", log);
                // With nothing to enable, the SideLoader check and the Harmony instance are
                // skipped entirely.
                if (!shield && !divine && !doom) return;
                // SingleOrDefault throws if two loaded assemblies share this name, and that
                // exception lands in the catch below.
                Assembly side = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                // An absent SideLoader yields an empty digest that matches neither accepted value,
                // so Install throws.
                string sideHash = side == null ? "" : Hash(side.Location);
                if (sideHash != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052" && sideHash != "d56a937169c353096818b9a73c8c2aecce65eb2c4eb291dd79d4b717494c14ec") throw new InvalidOperationException("Unsupported SideLoader build.");
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.ReportedInfusions");
                if (shield) harmony.Patch(AccessTools.Method(typeof(ImbueWeapon), "TryTriggerConditions"), prefix: new HarmonyMethod(typeof(ReportedInfusionFixes), nameof(BeforeShieldInfusion)));
                if (divine || doom) harmony.Patch(AccessTools.Method(typeof(ImbueEffectORCondition), "CheckIsValid", new[] { typeof(Character) }), postfix: new HarmonyMethod(typeof(ReportedInfusionFixes), nameof(AfterImbueCheck)));
                log.LogInfo("Infusion compatibility ready: Roaring Flames shield restriction=" + shield + ", Divine Flame dispatch=" + divine + ", Infuse Doom Dispersion=" + doom + ".");
            }
            catch (Exception exception)
            {
                // Removes any patch already applied before the failure. Clearing the flags keeps
                // any leftover patch methods inert.
                if (harmony != null) harmony.UnpatchSelf();
                shield = divine = doom = false;
                log.LogWarning("Reported infusion compatibility inactive; original behavior retained. " + exception);
            }
        }
        /// <summary>
        /// Returning true runs the original TryTriggerConditions; returning false with __result set
        /// to false skips it, so the trigger fails. The veto applies only when all of these hold: a
        /// preset 696 imbue on the off-hand slot, parent item -1004, and an owner whose left-hand
        /// weapon is missing or not of type 100.
        /// </summary>
        private static bool BeforeShieldInfusion(ImbueWeapon __instance, ref bool __result)
        {
            if (!shield || !__instance || !__instance.ImbuedEffect || __instance.ImbuedEffect.PresetID != 696 || __instance.AffectSlot != Weapon.WeaponSlot.OffHand) return true;
            Item item = __instance.ParentItem; if (!item || item.ItemID != -1004) return true;
            Character owner = __instance.OwnerCharacter; if (owner && owner.LeftHandWeapon && owner.LeftHandWeapon.Type == (Weapon.WeaponType)100) return true;
            __result = false; return false;
        }
        private static bool Matches(ImbueEffectORCondition condition, string name, params int[] expected)
        {
            // Compares as sets. With expected 217, 203, 202, presets ordered 202, 217, 203 match,
            // but 217, 217, 203 fail because 202 is absent despite the equal length. Any null
            // entry also fails.
            return condition.name == name && condition.ImbueEffectPresets != null && condition.ImbueEffectPresets.Length == expected.Length && condition.ImbueEffectPresets.All(p => p && expected.Contains(p.PresetID)) && expected.All(id => condition.ImbueEffectPresets.Any(p => p && p.PresetID == id));
        }
        private static void AfterImbueCheck(ImbueEffectORCondition __instance, Character __0, ref bool __result)
        {
            // Only rescues failures. A true result, an inverted or any-imbue condition, or a slot
            // other than main hand is left unchanged.
            if (__result || !__instance || !__0 || __instance.Invert || __instance.AnyImbue || __instance.WeaponToCheck != Weapon.WeaponSlot.MainHand) return;
            // Takes the nearest Skill on this object or its parents, inactive ones included.
            Skill skill = __instance.GetComponentsInParent<Skill>(true).FirstOrDefault();
            if (!skill || (skill.ItemID != 8200310 && skill.ItemID != 8100510)) return;
            int presetId;
            // NormalFire applies to either skill ID, NormalBolt only to 8100510. Each maps to one
            // preset ID to test instead.
            if (divine && Matches(__instance, "NormalFire", 217, 203, 202)) presetId = 273;
            else if (doom && skill.ItemID == 8100510 && Matches(__instance, "NormalBolt", 219, 207, 206)) presetId = 270;
            else return;
            Weapon weapon = __0.CurrentWeapon;
            if (!weapon || !weapon.Imbued || ResourcesPrefabManager.Instance == null) return;
            // The result becomes whether the imbued current weapon carries that preset. If the
            // preset is not found, the result stays false.
            if (ResourcesPrefabManager.Instance.GetEffectPreset(presetId) is ImbueEffectPreset preset && preset) __result = weapon.HasImbuePreset(preset);
        }
        private static IEnumerable<string> Find(string directory, string name)
        {
            string[] files, dirs;
            // The search ends at once when the root itself is a reparse point. A yield return
            // cannot sit inside a try with a catch, so the listings are gathered into arrays
            // first. A directory vanishing meanwhile ends the search quietly; other I/O errors
            // propagate to the caller.
            try { if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) yield break; files = Directory.GetFiles(directory, name); dirs = Directory.GetDirectories(directory); }
            catch (DirectoryNotFoundException) { yield break; } catch (FileNotFoundException) { yield break; }
            foreach (string file in files)
            {
                // A file removed after the listing is skipped.
                FileAttributes a; try { a = File.GetAttributes(file); } catch (FileNotFoundException) { continue; } catch (DirectoryNotFoundException) { continue; }
                if ((a & FileAttributes.ReparsePoint) == 0) yield return file;
            }
            foreach (string child in dirs)
            {
                // Subfolders ending in .disabled or .old, in any letter case, are not searched.
                if (child.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) || child.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string file in Find(child, name)) yield return file;
            }
        }
    }
}
