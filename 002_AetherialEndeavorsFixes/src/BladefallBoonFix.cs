/*
 * Lets the amplified form of Rage also satisfy one Rage condition on the -1008 skill. Install
 * checks the Bladefall definition, the game build and the SideLoader assembly by SHA-256. It
 * records whether a matching Rage Amp definition exists, then postfixes
 * HasStatusEffectEffectCondition.CheckIsValid. The postfix reads that flag and can only turn a
 * false result into true. Any failure during Install removes the patch and keeps the original
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;

namespace AetherialEndeavorsFixes
{
    // Verified Bladefall originally used a native Rage boon whose condition requires literal
    // Rage instead of Rage or its amplified form. Compatibility Rage Amp installations need
    // the condition to follow amplification; the plain native form remains satisfied.
    internal static class BladefallBoonFix
    {
        /// <summary>
        /// SHA-256 of the only accepted -1008_Bladefall.xml, compared in the lowercase hex form
        /// that Hash produces.
        /// </summary>
        const string DefinitionHash = "dca07df90bef5f618b452cd960716628d494044b58014994d9dde70363dc8e54";
        const string ClassfixesRageHash = "b9bb44d3a5b860bfea75b419c6d4788379ff245efd93be831a567c613adb3e54";
        /// <summary>
        /// Set by Install and read on every AfterStatusCheck call; when true, the postfix also
        /// accepts a status named Rage Amp.
        /// </summary>
        static bool classfixesRage;

        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex digits, with BitConverter's dashes removed, so
        /// it matches the constants.
        /// </summary>
        static string Hash(string path) { using (var file = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }

        static IEnumerable<string> Definitions(string directory)
        {
            return Candidates(directory, "-1008_Bladefall.xml");
        }

        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            Harmony harmony = null;
            try
            {
                var found = Definitions(plugins).ToArray();
                // With no Bladefall definition there is nothing to adjust, so Install returns
                // without a warning.
                if (found.Length == 0) return;
                // Two copies, a changed file or an unsupported game build all reach the catch
                // below, which logs a warning.
                if (found.Length != 1 || Hash(found[0]) != DefinitionHash || !DonorSceneFixes.SupportedGame(managed)) throw new InvalidOperationException("Bladefall definition or game build differs from the verified build.");
                var rage = Candidates(plugins, "Rage Amp.xml").ToArray();
                classfixesRage = rage.Length == 1 && Hash(rage[0]) == ClassfixesRageHash;
                var loader = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                var loaderHash = loader == null ? "" : Hash(loader.Location);
                if (loaderHash != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052" && loaderHash != "d56a937169c353096818b9a73c8c2aecce65eb2c4eb291dd79d4b717494c14ec")
                    throw new InvalidOperationException("Unsupported SideLoader build.");
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.BladefallBoon");
                harmony.Patch(AccessTools.Method(typeof(HasStatusEffectEffectCondition), "CheckIsValid", new[] { typeof(Character) }),
                    postfix: new HarmonyMethod(typeof(BladefallBoonFix), nameof(AfterStatusCheck)));
                logger.LogInfo("Bladefall boon compatibility ready: native amplified Rage supported; verified Classfixes Rage Amp=" + classfixesRage + ".");
            }
            catch (Exception ex) { if (harmony != null) harmony.UnpatchSelf(); logger.LogWarning("Bladefall boon compatibility inactive; original requirements retained. " + ex); }
        }

        /// <summary>
        /// Harmony postfix: __0 is the character being checked and __result the original verdict.
        /// It returns early for a result that is already true, for inverted or owner checks, for a
        /// nonzero DiseaseAge, or for any condition not named AdditionalActivationConditions.
        /// </summary>
        static void AfterStatusCheck(HasStatusEffectEffectCondition __instance, Character __0, ref bool __result)
        {
            if (__result || __instance == null || __0 == null || __instance.Inverse || __instance.Invert ||
                __instance.CheckOwner || __instance.name != "AdditionalActivationConditions" || __instance.DiseaseAge != 0f) return;
            var selector = __instance.StatusEffect;
            if (selector == null || selector.Type != StatusEffectSelector.Types.Status || selector.StatusEffect == null ||
                selector.StatusEffect.IdentifierName != "Rage") return;
            // Require the exact runtime owner, not merely a file with Bladefall's numeric item ID;
            // only this condition's explicit Rage alternatives change.
            var owner = __instance.GetComponentsInParent<Skill>(true).FirstOrDefault();
            if (owner == null || owner.ItemID != -1008) return;
            var amplified = selector.StatusEffect.AmplifiedStatus;
            if (amplified != null && __0.StatusEffectMngr != null) __result = __0.StatusEffectMngr.HasStatusOfAge(amplified, __instance.DiseaseAge);
            // Tried only after the amplified lookup failed, and only when Install verified the
            // Rage Amp file.
            if (!__result && classfixesRage && __0.StatusEffectMngr != null) __result = __0.StatusEffectMngr.HasStatusOfAge("Rage Amp", __instance.DiseaseAge);
        }

        /// <summary>
        /// Lazily walks directory and its subfolders, yielding files named fileName that are not
        /// reparse points. It does not enter reparse-point folders, and it skips subfolders ending
        /// in .disabled or .old, so parked copies are not counted. A folder or file that disappears
        /// during the walk is skipped instead of throwing.
        /// </summary>
        static IEnumerable<string> Candidates(string directory, string fileName)
        {
            string[] files, children;
            try
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) yield break;
                files = Directory.GetFiles(directory, fileName);
                children = Directory.GetDirectories(directory);
            }
            catch (DirectoryNotFoundException) { yield break; } catch (FileNotFoundException) { yield break; }
            foreach (var first in files) { FileAttributes attr; try { attr = File.GetAttributes(first); } catch (FileNotFoundException) { continue; } catch (DirectoryNotFoundException) { continue; } if ((attr & FileAttributes.ReparsePoint) == 0) yield return first; }
            foreach (var child in children)
            {
                if (child.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) || child.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var item in Candidates(child, fileName)) yield return item;
            }
        }

    }
}
