/*
 * Guards two third-party recipe paths at load time, each only when a loaded assembly's SHA-256
 * matches a known value. For Alchemist brews, the SideLoader assembly is hashed and the plugins
 * tree is searched for four recipe XML files. Each file found exactly once with its expected hash
 * puts its UID and expected output ID into missingBrews, and a Harmony prefix on
 * SL_Recipe.Internal_ApplyRecipe then skips those recipes whose output item has no prefab. For
 * Transmorphic, a transpiler rewrites GetPlaceholderResult so that a null tag selector becomes
 * Tag.None. Each half patches under its own Harmony ID and removes its patches on any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class ReportedRecipeCompatibility
    {
        /// <summary>
        /// Set by Install before anything else, so both installers and the later BeforeRecipe
        /// prefix can log.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// Maps a UID to its expected output item ID, and holds only brews whose file passed the
        /// hash check; BeforeRecipe lets every other recipe through.
        /// </summary>
        private static readonly Dictionary<string, int> missingBrews = new Dictionary<string, int>();
        /// <summary>
        /// Holds UIDs already logged as skipped, so each skip is reported once even when the recipe
        /// is applied repeatedly; HashSet.Add returns false for repeats.
        /// </summary>
        private static readonly HashSet<string> reportedBrews = new HashSet<string>();
        /// <summary>
        /// names, uids, results and hashes are parallel arrays: index i of each describes the same
        /// brew, so their order must stay aligned.
        /// </summary>
        private static readonly string[] names = { "RecipeBrewLightning.xml", "RecipeBrewPrime.xml", "RecipeBrewRunic.xml", "RecipeBrewSummoning.xml" };
        private static readonly string[] uids = { "Schnabeldoktor.BrewLightning", "Schnabeldoktor.BrewPrime", "Schnabeldoktor.BrewRunic", "Schnabeldoktor.BrewConjuration" };
        private static readonly int[] results = { -37053, -37055, -37054, -37052 };
        private static readonly string[] hashes =
        {
            "7fb49100b877a56a72a5a276da3a99d5fee56de02ef1f5857ab4cbae3d26cf22", "f90f4eab86f42a6e14f3d44d7672444c8b939e1a35129322c76fe269bf8775e7",
            "6105da90fdf3f81ef8c06050cac6f18b1f361b277d038c08450175122b52a356", "fa023fb8b54ab8c43117140317144c8d3884688cb740af1a82489468d9286305"
        };

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters with no separators, the form
        /// the hash constants use; BitConverter's dash-separated uppercase output is stripped and
        /// lowered.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream file = File.OpenRead(path))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Runs the Alchemist part before the Transmorphic part, and each catches its own
        /// exceptions, so a failure in one does not stop the other. Nothing is installed when
        /// SupportedGame rejects the managed folder.
        /// </summary>
        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            log = logger;
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            InstallAlchemist(plugins);
            InstallTransmorphic();
        }

        private static void InstallAlchemist(string plugins)
        {
            Harmony harmony = null;
            try
            {
                // SingleOrDefault throws if two assemblies share the name, which lands in the
                // catch and leaves registration unchanged.
                Assembly sideloader = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                if (sideloader == null) return;
                string sideHash = Hash(sideloader.Location);
                // Only the two listed SideLoader builds are accepted; any other build returns
                // silently before any patch is made.
                if (sideHash != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052" && sideHash != "d56a937169c353096818b9a73c8c2aecce65eb2c4eb291dd79d4b717494c14ec") return;

                for (int i = 0; i < names.Length; i++)
                {
                    // Find is lazy, so ToArray runs the full recursive search before the count is
                    // checked.
                    string[] files = Find(plugins, names[i]).ToArray();
                    // A brew is recorded only when exactly one copy exists and its hash matches;
                    // zero copies or duplicate copies leave that brew unguarded.
                    if (files.Length == 1 && Hash(files[0]) == hashes[i]) missingBrews.Add(uids[i], results[i]);
                }
                if (missingBrews.Count == 0) return;

                // GetType with throwOnError true raises an exception if the type is absent, which
                // sends control to the catch.
                Type template = sideloader.GetType("SideLoader.SL_Recipe", true);
                if (template.GetField("UID").FieldType != typeof(string) || template.GetField("Results") == null)
                    throw new InvalidOperationException("Unsupported recipe template fields.");

                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.AlchemistRecipes");
                // The prefix receives the SL_Recipe instance as __instance, and returning false
                // from it skips applying that recipe.
                harmony.Patch(AccessTools.Method(template, "Internal_ApplyRecipe"), prefix: new HarmonyMethod(typeof(ReportedRecipeCompatibility), "BeforeRecipe"));
                log.LogInfo("Alchemist recipe compatibility ready for " + missingBrews.Count + " verified obsolete brew definitions.");
            }
            catch (Exception ex)
            {
                // harmony is still null when the failure came before it was created, hence the
                // null-conditional.
                harmony?.UnpatchSelf();
                // Clearing the map makes any prefix that stayed attached return true for every
                // recipe.
                missingBrews.Clear();
                log.LogWarning("Alchemist recipe compatibility inactive; original registration retained. " + ex);
            }
        }

        /// <summary>
        /// Reads a public instance field by name from the value's runtime type, so SL_Recipe
        /// objects are read without this class referencing their type.
        /// </summary>
        private static object Field(object value, string name) => value.GetType().GetField(name).GetValue(value);

        /// <summary>
        /// Returns true to let the recipe apply normally and false to skip it. Example: a recipe
        /// whose UID maps to -37053 is skipped when its Results list holds exactly one entry, that
        /// entry has ItemID -37053 and Quantity 1, and GetItemPrefab(-37053) finds nothing. If any
        /// of these conditions fails, the recipe applies.
        /// </summary>
        private static bool BeforeRecipe(object __instance)
        {
            string uid = Field(__instance, "UID") as string;
            int result;
            if (uid == null || !missingBrews.TryGetValue(uid, out result)) return true;
            var recipeResults = Field(__instance, "Results") as System.Collections.IList;
            // Equals(object, object) compares the boxed field values with the expected ints, so
            // both the value and its boxed type must match.
            if (recipeResults == null || recipeResults.Count != 1 || recipeResults[0] == null || !Equals(Field(recipeResults[0], "ItemID"), result) || !Equals(Field(recipeResults[0], "Quantity"), 1)) return true;

            // A recipe is skipped only once the prefab manager exists and reports no prefab for
            // the output ID; before the manager exists, the recipe applies as usual.
            if (ResourcesPrefabManager.Instance == null || ResourcesPrefabManager.Instance.GetItemPrefab(result)) return true;
            if (reportedBrews.Add(uid)) log.LogInfo("Skipped obsolete Alchemist recipe " + uid + ": its output item " + result + " is not installed.");
            return false;
        }

        private static void InstallTransmorphic()
        {
            Harmony harmony = null;
            try
            {
                Assembly transmorphic = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "ModifAmorphic.Outward.Transmorphic");
                if (transmorphic == null) return;
                // An unrecognized Transmorphic build is logged as a warning before returning,
                // whereas an unrecognized SideLoader build returns silently.
                if (Hash(transmorphic.Location) != "9e90798c31b31e8481d56d6eaaa8f0f148c09e76522796442520df3164be55ef")
                {
                    log.LogWarning("Transmorphic recipe compatibility inactive: unrecognized DLL.");
                    return;
                }
                Type target = transmorphic.GetType("ModifAmorphic.Outward.Transmorphic.Enchanting.Results.EnchantPrefabs", true);
                MethodInfo original = AccessTools.Method(target, "GetPlaceholderResult");
                // The method must be static and take exactly (EnchantmentRecipe, Enchantment) in
                // that order; anything else leaves it unpatched through the catch.
                if (original == null || !original.IsStatic || !original.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(EnchantmentRecipe), typeof(Enchantment) }))
                    throw new InvalidOperationException("Unsupported enchantment placeholder API.");

                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.TransmorphicRecipes");
                // NullSafeTags rewrites the method body once, at patch time.
                harmony.Patch(original, transpiler: new HarmonyMethod(typeof(ReportedRecipeCompatibility), "NullSafeTags"));
                log.LogInfo("Transmorphic enchantment compatibility ready: specific trinkets with no ingredient-tag selector retain the author's fallback.");
            }
            catch (Exception ex)
            {
                harmony?.UnpatchSelf();
                log.LogWarning("Transmorphic recipe compatibility inactive; original behavior retained. " + ex);
            }
        }

        /// <summary>
        /// Replaces the UidSelector&lt;Tag&gt; to Tag conversion: a null selector yields Tag.None,
        /// and any other selector goes through the cast. ReferenceEquals tests the reference
        /// directly, without any operator the type declares.
        /// </summary>
        private static Tag ResolveTag(UidSelector<Tag> selector) => ReferenceEquals(selector, null) ? Tag.None : (Tag)selector;

        private static IEnumerable<CodeInstruction> NullSafeTags(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            // Picks the single public static op_Implicit that returns Tag; Single throws if there
            // are none or several.
            MethodInfo original = typeof(UidSelector<Tag>).GetMethods(BindingFlags.Public | BindingFlags.Static).Single(m => m.Name == "op_Implicit" && m.ReturnType == typeof(Tag));
            // The body must contain exactly four such calls; any other count throws, so Patch
            // fails and InstallTransmorphic's catch leaves the method unchanged.
            if (code.Count(i => i.Calls(original)) != 4) throw new InvalidOperationException("Expected four trinket tag conversions.");
            MethodInfo replacement = AccessTools.Method(typeof(ReportedRecipeCompatibility), "ResolveTag");
            // Each matching instruction is retargeted in place. ResolveTag takes the same argument
            // and returns the same type, so the stack stays balanced, and labels attached to the
            // instruction are kept.
            foreach (CodeInstruction instruction in code) if (instruction.Calls(original)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; }
            return code;
        }

        /// <summary>
        /// Recursively yields files matching name under directory, depth first. It skips reparse
        /// points, such as symbolic links, whether folders or files, and skips any subfolder whose
        /// name ends in .disabled or .old in any letter case.
        /// </summary>
        private static IEnumerable<string> Find(string directory, string name)
        {
            // Because this is an iterator, this check runs on the first enumeration rather than at
            // the call.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) yield break;
            string[] files = Directory.GetFiles(directory, name);
            for (int i = 0; i < files.Length; i++)
            {
                string file = files[i];
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) yield return file;
            }

            string[] folders = Directory.GetDirectories(directory);
            for (int f = 0; f < folders.Length; f++)
            {
                string folder = folders[f];
                if (folder.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
                    || folder.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string file in Find(folder, name)) yield return file;
            }
        }
    }
}
