/*
 * Checks that PluginStart.Ensure installs every fix and applies the Harmony patch classes. It then
 * checks that the casting and status-lookup diagnostics log each distinct case once. Each test
 * calls Ensure, so it can run more than once in a process, and the first test needs its returned
 * lines whichever test runs first. Patch ownership is read back through Harmony.GetPatchInfo,
 * without running the patched methods.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginStartTests
    {
        /// <summary>
        /// GetPatchInfo gives null for a method nobody has patched, so the fallback turns that into
        /// an empty array and the ownership checks fail as assertions instead of throwing.
        /// </summary>
        static string[] Owners(MethodBase method) { return Harmony.GetPatchInfo(method)?.Owners.ToArray() ?? new string[0]; }

        [Fact]
        public void StartRunsEveryInstallAndAppliesThePatchClasses()
        {
            // Ensure returns the startup lines, and the checks below only look for substrings, so
            // any prefix on a line does not affect them.
            var lines = PluginStart.Ensure();

            Assert.Contains(lines, line => line.Contains("Running fixes runtime 0.1.45"));
            // Fixes that do not apply in this process are expected to report themselves as
            // inactive or not started, and these lines must still appear.
            Assert.Contains(lines, line => line.Contains("Thief equipment fix inactive"));
            Assert.Contains(lines, line => line.Contains("Startup optimization inactive"));
            Assert.Contains(lines, line => line.Contains("Synchronized NPC thread fix could not start"));
            Assert.Contains(lines, line => line.Contains("Reported Berg guards inactive"));
            Assert.Contains(lines, line => line.Contains("Engineer Orsten obsolete NPC Weapons stock link repair ready."));
            Assert.Contains(lines, line => line.Contains("Kazite skill-tree icon, equivalent SideLoader tags and duplicate Last Stand texture repairs ready."));
            // No line may carry the error prefix, so an inactive or unstarted fix counts as a
            // normal outcome.
            Assert.DoesNotContain(lines, line => line.StartsWith("[Error:"));

            // These five game methods must be patched under the shared runtime id, while each of
            // the three SideLoader methods below carries the id of its own patch class.
            var runtime = "Torletra.AetherialEndeavorsFixes.Runtime";
            foreach (var method in new MethodBase[] {
                AccessTools.Method(typeof(Character), "SpellCast"), AccessTools.Method(typeof(ResourcesPrefabManager), "GetStatusEffectPrefab"),
                AccessTools.Method(typeof(CharacterStats), "UpdateEquipmentStats"), AccessTools.Method(typeof(SEScreenSpaceShadows), "OnPreRender"),
                AccessTools.Method(typeof(AmbienceSound), "OnSoundLoaded") })
                Assert.Contains(runtime, Owners(method));
            Assert.Contains("Torletra.AetherialEndeavorsFixes.Disintegrate", Owners(AccessTools.Method(typeof(SideLoader.SLPacks.SLPackManager), "LoadPackCategory")));
            Assert.Contains("Torletra.AetherialEndeavorsFixes.ElementalArmoryRecipes", Owners(AccessTools.Method(typeof(SideLoader.SL_Recipe), "Internal_ApplyRecipe")));
            Assert.Contains("Torletra.AetherialEndeavorsFixes.FrozenVanguardAvatarIcon", Owners(AccessTools.Method(typeof(SideLoader.SL_Item), "ApplyIconsFromFolder")));
        }

        [Fact]
        public void DiagnosticsReportEachCaseOnce()
        {
            PluginStart.Ensure();
            // Two distinct casters: A casts twice to show that a repeat from one actor is dropped,
            // and B casts once to show that another actor is still reported.
            var first = new GameObject("Caster A").AddComponent<Character>();
            var second = new GameObject("Caster B").AddComponent<Character>();
            var prefabs = new ResourcesPrefabManager();
            // Only lines logged inside this block are captured, so the output of Ensure above does
            // not enter the counts.
            using (var log = new LogCapture())
            {
                first.SpellCast(); first.SpellCast(); second.SpellCast();
                // A new ResourcesPrefabManager has nothing registered, so the lookup returns null
                // and logs; the identical second lookup must not log again.
                Assert.Null(prefabs.GetStatusEffectPrefab("Infuse Blood"));
                prefabs.GetStatusEffectPrefab("Infuse Blood");

                // Each casting line is cut to the text after "actor=" up to the next comma, so a
                // line holding "actor=Caster A," yields "Caster A"; the expected sequence means
                // one line per caster, in call order.
                Assert.Equal(new[] { "Caster A", "Caster B" }, log.Lines.Where(line => line.Contains("Casting diagnostic: ")).Select(line => line.Split("actor=")[1].Split(',')[0]));
                Assert.Single(log.Lines, line => line.Contains("Status lookup diagnostic: Infuse Blood was not registered when requested."));
            }
        }
    }
}
