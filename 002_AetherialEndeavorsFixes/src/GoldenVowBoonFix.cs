/*
 * Lets one Golden Vow item's Discipline requirement also accept an amplified Discipline status.
 * Install looks for exactly one verified definition file, checks the game and SideLoader builds,
 * and records whether a verified Discipline Amp definition is present before postfixing the game's
 * status-effect condition check. The postfix acts only after the original check failed and only
 * for the exact condition inside item -30206. It then tries the native amplified status and, when
 * the recorded flag allows, the status named Discipline Amp. A failure at any setup step removes
 * the patch and clears the flag.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace AetherialEndeavorsFixes
{
    internal static class GoldenVowBoonFix
    {
        /// <summary>
        /// Harmony id. Unpatching by it first keeps a second Install from patching the check twice.
        /// </summary>
        private const string Owner = "Torletra.AetherialEndeavorsFixes.GoldenVowBoon";
        private const string DefinitionHash =
            "6cd44d4b494d115ad8ef8d5c047bcaa8e656187ea359983195a4d01c5c8e8f7f";
        private const string ClassfixesDisciplineHash =
            "bea2140a9a34152d896d3f53a2e78768065ffd8295b161b5baacc3e324cb0da1";
        /// <summary>
        /// Set during Install and read by every AfterStatusCheck call. It is false unless exactly
        /// one matching Discipline Amp file was found.
        /// </summary>
        private static bool classfixesDiscipline;

        private static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
        }

        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            Harmony harmony = new Harmony(Owner);
            harmony.UnpatchSelf();
            classfixesDiscipline = false;
            try
            {
                string[] definitions = Candidates(
                    plugins, "-30206_ Golden Vow.xml").ToArray();
                // With no definition file, the game stays unpatched and nothing is logged.
                if (definitions.Length == 0)
                    return;
                if (definitions.Length != 1 ||
                    Hash(definitions[0]) != DefinitionHash ||
                    !DonorSceneFixes.SupportedGame(managed))
                    throw new InvalidOperationException(
                        "Golden Vow definition or game build differs from the verified build.");

                string[] disciplines = Candidates(plugins, "Discipline Amp.xml").ToArray();
                // A missing, duplicated or differing Discipline Amp file does not abort setup. It
                // only turns off the name-based fallback.
                classfixesDiscipline = disciplines.Length == 1 &&
                    Hash(disciplines[0]) == ClassfixesDisciplineHash;

                // SingleOrDefault throws if two assemblies share this name, and the catch below
                // handles that.
                Assembly side = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(assembly => assembly.GetName().Name == "SideLoader");
                string sideHash = side == null ? "" : Hash(side.Location);
                // Accepts two SideLoader builds, unlike the single build the animation fix allows.
                if (sideHash != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052" &&
                    sideHash != "d56a937169c353096818b9a73c8c2aecce65eb2c4eb291dd79d4b717494c14ec")
                    throw new InvalidOperationException("Unsupported SideLoader build.");

                // This filter only adds the two accepted statuses for
                // exactly one exact-age requirement inside item -30206.
                harmony.Patch(AccessTools.Method(typeof(HasStatusEffectEffectCondition),
                    "CheckIsValid", new Type[] { typeof(Character) }), postfix:
                    new HarmonyMethod(typeof(GoldenVowBoonFix), nameof(AfterStatusCheck)));
                logger.LogInfo(
                    "Golden Vow boon compatibility ready: native amplified Discipline supported; verified Classfixes Discipline Amp=" +
                    classfixesDiscipline + ".");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                classfixesDiscipline = false;
                logger.LogWarning("Golden Vow boon compatibility inactive; original requirements retained. " + ex);
            }
        }

        private static void AfterStatusCheck(HasStatusEffectEffectCondition __instance,
            Character __0, ref bool __result)
        {
            // Leaves passing checks and every unrelated, inverted or owner-checking condition
            // unchanged. Only a failed check on a condition object named Discipline with age 0
            // continues.
            if (__result || __instance == null || __0 == null || __instance.Inverse ||
                __instance.Invert || __instance.CheckOwner || __instance.name != "Discipline" ||
                __instance.DiseaseAge != 0f)
                return;
            // The condition must sit directly under a child named AdditionalActivationConditions,
            // which must itself be a direct child of the skill.
            var parent = __instance.transform.parent;
            if (parent == null || parent.name != "AdditionalActivationConditions")
                return;
            // Passing true also searches inactive objects.
            Skill skill = __instance.GetComponentsInParent<Skill>(true).FirstOrDefault();
            if (skill == null || skill.ItemID != -30206 || parent.parent != skill.transform)
                return;
            StatusEffectSelector selector = __instance.StatusEffect;
            if (selector == null || selector.Type != StatusEffectSelector.Types.Selector ||
                selector.StatusEffect == null || selector.StatusEffect.IdentifierName != "Discipline" ||
                __0.StatusEffectMngr == null)
                return;

            // Prefer the native Amplified Discipline status.
            StatusEffect native = selector.StatusEffect.AmplifiedStatus;
            // Uses the same age the condition asks for, which is 0 at this point.
            if (native != null)
                __result = __0.StatusEffectMngr.HasStatusOfAge(native, __instance.DiseaseAge);
            // Falls back to the status name only when the verified Discipline Amp definition was
            // found during Install.
            if (!__result && classfixesDiscipline)
                __result = __0.StatusEffectMngr.HasStatusOfAge("Discipline Amp", __instance.DiseaseAge);
        }

        /// <summary>
        /// Lists, depth-first, every file named exactly fileName under directory. Linked files and
        /// folders are skipped, as are folders ending in .disabled or .old.
        /// </summary>
        private static IEnumerable<string> Candidates(string directory, string fileName)
        {
            string[] files = new string[0];
            string[] folders = new string[0];
            // The listings are read into arrays inside this try because C# forbids yield return in
            // a try block that has catch clauses. Only not-found errors are swallowed; other
            // errors reach Install's catch and leave the fix inactive.
            try
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    yield break;
                files = Directory.GetFiles(directory, fileName);
                folders = Directory.GetDirectories(directory);
            }
            catch (DirectoryNotFoundException) { yield break; }
            catch (FileNotFoundException) { yield break; }
            foreach (string path in files)
            {
                FileAttributes attributes;
                // A file deleted between the listing and this check is skipped instead of failing
                // the scan.
                try { attributes = File.GetAttributes(path); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.ReparsePoint) == 0)
                    yield return path;
            }
            foreach (string folder in folders)
            {
                if (folder.EndsWith(".disabled",
                    StringComparison.OrdinalIgnoreCase) || folder.EndsWith(".old",
                    StringComparison.OrdinalIgnoreCase))
                    continue;
                foreach (string path in Candidates(folder, fileName)) yield return path;
            }
        }
    }
}
