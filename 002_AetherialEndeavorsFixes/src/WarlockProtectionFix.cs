/*
 * Repairs the Unholy Resilience skill template (item 1278) so its authored +3 protection bonus
 * changes the stat tagged DamageProtection. Install runs only if the XML definition and the
 * SideLoader assembly match fixed SHA-256 digests. Then it patches SL_Item.OnLateApply with a
 * prefix that hands each applied template to TryRepair. TryRepair returns false for anything
 * outside the exact expected shape, so other items and an already rewritten template stay
 * unchanged.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AetherialEndeavorsFixes
{
    internal static class WarlockProtectionFix
    {
        private static ManualLogSource log;
        private static Type skillType;
        /// <summary>
        /// Same lower-case, dash-free SHA-256 hex form as the expected digests below.
        /// </summary>
        private static string Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            string path = Path.Combine(plugins,
                "Brightvale-Warlock_Skill_Tree/SideLoader/Items/Unholy Resilience/Unholy Resilience.xml");
            // With no definition file, no Harmony instance is created and nothing is patched.
            if (!File.Exists(path)) return;
            const string expected = "77e4474636f846579ffc25ecd9e6a5e41277fa56b0b29323240c2ddcfc99a1eb";
            const string expectedSideLoader = "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052";
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.WarlockProtection");
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed) || Hash(path) != expected)
                    throw new InvalidOperationException("Unsupported Warlock definition or game.");
                // SingleOrDefault returns null when SideLoader is not loaded, but throws if two
                // assemblies have that name. Either case ends in the catch below.
                var sideLoader = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                if (sideLoader == null || Hash(sideLoader.Location) != expectedSideLoader) throw new InvalidOperationException("Unsupported SideLoader build.");
                skillType = sideLoader.GetType("SideLoader.SL_Skill", true);
                log = logger;
                harmony.Patch(AccessTools.DeclaredMethod(sideLoader.GetType("SideLoader.SL_Item", true), "OnLateApply"),
                    prefix: new HarmonyMethod(typeof(WarlockProtectionFix), "BeforeApply"));
                log.LogInfo("Warlock Unholy Resilience protection repair ready.");
            }
            catch (Exception exception)
            { harmony.UnpatchSelf(); logger.LogWarning("Warlock protection repair inactive; original definition retained. " + exception); }
        }
        private static object Get(object instance, string name)
        { return instance.GetType().GetField(name).GetValue(instance); }
        /// <summary>
        /// Casts the field to Array, so a field of any other type throws InvalidCastException.
        /// </summary>
        private static object[] Values(object instance, string name)
        { return ((Array)Get(instance, name)).Cast<object>().ToArray(); }
        internal static bool TryRepair(object template)
        {
            // The exact runtime type, both IDs and the name must all match before anything is read
            // further.
            if (template == null || template.GetType() != skillType || (int)Get(template, "New_ItemID") != 1278 ||
                (int)Get(template, "Target_ItemID") != 8205100 || (string)Get(template, "Name") != "Unholy Resilience") return false;
            var transforms = Values(template, "EffectTransforms");
            if (transforms.Length != 1 || (string)Get(transforms[0], "TransformName") != "Passive") return false;
            var effects = Values(transforms[0], "Effects");
            // Requires five effects: four SL_AffectStat, then SL_AffectHealthParentOwner. The
            // second one is the protection stat.
            if (effects.Length != 5 || effects.Take(4).Any(e => e.GetType().FullName != "SideLoader.SL_AffectStat") ||
                effects[4].GetType().FullName != "SideLoader.SL_AffectHealthParentOwner") return false;
            var stat = effects[1];
            // Bind the authored protection bonus of 3 to the game's own
            // damage-protection stat.
            if ((string)Get(stat, "Stat_Tag") != "Protection" || (float)Get(stat, "AffectQuantity") != 3f ||
                (bool)Get(stat, "IsModifier") || (float)Get(stat, "Duration") != -1f) return false;
            // After this change Stat_Tag no longer reads "Protection", so a later OnLateApply on
            // this template fails the check above and returns false.
            stat.GetType().GetField("Stat_Tag").SetValue(stat, "DamageProtection");
            return true;
        }
        private static void BeforeApply(object __instance)
        {
            // Unlike the Ninjutsu repair, this logs every exception, not just the first.
            try { if (TryRepair(__instance)) log.LogInfo("Warlock Unholy Resilience: bound the protection bonus to the native damage-protection stat."); }
            catch (Exception exception) { log.LogWarning("Warlock protection template differed from the verified definition. " + exception); }
        }
    }
}
