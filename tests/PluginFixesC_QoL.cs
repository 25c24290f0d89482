/*
 * Exercises the quality-of-life fixes. Four transpilers are fed short instruction lists, their
 * rewritten call sites are checked, and the helpers they splice in are then invoked with null or
 * destroyed objects. The scene, lantern and donor guards are called directly. Most fixes log a
 * problem only once, guarded by a static reported flag that the test resets first, so each test
 * counts matching log lines to prove that rule. Static members set for a test are cleared at its
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The fixes of QoLFixes.cs, each called behind its game gate.</summary>
    public class PluginFixesC_QoL
    {
        /// <summary>
        /// One log source is shared by every fix these tests hand a log to.
        /// </summary>
        static readonly ManualLogSource Log = new ManualLogSource("qol");

        /// <summary>
        /// Runs a fix's Transpile method over the given instructions and returns the rewritten
        /// list.
        /// </summary>
        static List<CodeInstruction> Transpile(string fix, params CodeInstruction[] code)
        { return Il.Run(fix, "Transpile", code.ToList()); }

        [Fact]
        public void DonorSearchSkipsDisabledFoldersAndWarnsOnUnknownCopies()
        {
            PluginStart.Ensure();
            using (var plugins = new TempFolder())
            using (var log = new LogCapture())
            {
                // Two files share one name: the one under a folder ending in .disabled is not
                // considered, and the single-byte content of the other is not recognized.
                plugins.File("a/Outward_Champions_of_Elatt.dll", new byte[] { 1 });
                plugins.File("b.disabled/Outward_Champions_of_Elatt.dll", new byte[] { 2 });
                // No supported copy is found, and exactly one warning is written.
                Assert.False((bool)Fix.Call("DonorSceneFixes", "FindSupported", plugins.Path));
                Assert.Single(log.Lines, l => l.Contains("Champions DLL not recognized"));
            }
        }

        [Fact]
        public void SceneGuardsSkipOrphanedShadowAndLateAmbienceOnlyWhenEnabled()
        {
            PluginStart.Ensure();
            // The effect's sun reference is set and marked initialized, so destroying the sun
            // leaves the effect orphaned.
            var effect = new GameObject("fx").AddComponent<SEScreenSpaceShadows>();
            var sun = new GameObject("sun").AddComponent<Light>();
            AccessTools.Field(typeof(SEScreenSpaceShadows), "sun").SetValue(effect, sun);
            AccessTools.Field(typeof(SEScreenSpaceShadows), "sunInitialized").SetValue(effect, true);
            var ambience = new GameObject("amb").AddComponent<AmbienceSound>();
            Action render = () => AccessTools.Method(typeof(SEScreenSpaceShadows), "OnPreRender").Invoke(effect, null);
            Action loaded = () => AccessTools.Method(typeof(AmbienceSound), "OnSoundLoaded").Invoke(ambience, null);
            using (var log = new LogCapture())
            {
                Fix.Set("DonorSceneFixes", "Enabled", true); Fix.Set("DonorSceneFixes", "reportedAudio", false);
                try
                {
                    // With live objects, both calls go through and the effect stays enabled.
                    render(); loaded();
                    Assert.True(effect.enabled);
                    UnityEngine.Object.Destroy(sun); UnityEngine.Object.Destroy(ambience);
                    // With the fix switched off, the destroyed objects are not guarded, and the
                    // effect is still enabled afterwards.
                    Fix.Set("DonorSceneFixes", "Enabled", false);
                    render(); loaded();
                    Assert.True(effect.enabled);
                    Fix.Set("DonorSceneFixes", "Enabled", true);
                    // Switched on again, the orphaned effect is disabled and the late ambience
                    // callback discarded; the second callback adds no second log line.
                    render(); loaded(); loaded();
                }
                finally { Fix.Set("DonorSceneFixes", "Enabled", false); }
                Assert.False(effect.enabled);
                Assert.Single(log.Lines, l => l.Contains("disabled an orphaned shadow effect"));
                Assert.Single(log.Lines, l => l.Contains("discarded a late ambience callback"));
            }
        }

        /// <summary>
        /// Mimics a routine object with an owner field, which the fix reads through the injected
        /// field info.
        /// </summary>
        class LanternRoutine { public ItemLanternVisual owner; }

        [Fact]
        public void LanternRoutineEndsOnceItsVisualIsDestroyed()
        {
            Fix.Set("LanternLifetimeFix", "ownerField", typeof(LanternRoutine).GetField("owner"));
            Fix.Set("LanternLifetimeFix", "log", Log); Fix.Set("LanternLifetimeFix", "reported", false);
            var routine = new LanternRoutine { owner = new GameObject("l").AddComponent<ItemLanternVisual>() };
            var prefix = Fix.Type("LanternLifetimeFix").GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic);
            var args = new object[] { routine, true };
            using (var log = new LogCapture())
            {
                // While the visual lives, the prefix lets the routine run.
                Assert.True((bool)prefix.Invoke(null, args));
                UnityEngine.Object.Destroy(routine.owner);
                // Once the visual is destroyed, the prefix returns false and sets the routine's
                // result in args[1] to false, so the routine ends.
                Assert.False((bool)prefix.Invoke(null, args));
                Assert.False((bool)args[1]);
                // A further call after the stop adds no second log line.
                prefix.Invoke(null, args);
                Assert.Single(log.Lines, l => l.Contains("Stopped a delayed lantern effect"));
            }
            Fix.Set("LanternLifetimeFix", "ownerField", null); Fix.Set("LanternLifetimeFix", "log", null);
        }

        [Fact]
        public void BasicInteractionCallsCheckTheInteractionFirst()
        {
            var simple = typeof(IInteraction).GetMethod("Activate", new[] { typeof(Character) });
            var toggle = typeof(IInteraction).GetMethod("Activate", new[] { typeof(Character), typeof(int) });
            // There are two call sites: the plain Activate on an interaction and the overload with
            // an extra int.
            var code = Transpile("BasicInteractionLifetimeFix", new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Callvirt, simple),
                new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Callvirt, toggle), new CodeInstruction(OpCodes.Ret));
            // Each callvirt becomes a static call that takes the interaction as an extra first
            // parameter: two parameters for the plain overload and three for the other.
            Assert.Equal(new[] { typeof(IInteraction), typeof(Character) }, ((MethodInfo)code[1].operand).GetParameters().Select(p => p.ParameterType));
            Assert.Equal(3, ((MethodInfo)code[3].operand).GetParameters().Length);
            Assert.All(new[] { code[1], code[3] }, c => Assert.Equal(OpCodes.Call, c.opcode));
            // A list with the plain call twice and no matching pair is rejected by the transpiler.
            Assert.Throws<InvalidOperationException>(() => Transpile("BasicInteractionLifetimeFix",
                new CodeInstruction(OpCodes.Callvirt, simple), new CodeInstruction(OpCodes.Callvirt, simple), new CodeInstruction(OpCodes.Callvirt, toggle)));

            Fix.Set("BasicInteractionLifetimeFix", "log", Log); Fix.Set("BasicInteractionLifetimeFix", "reported", false);
            // Invoking the int overload's replacement with a null interaction logs one rejection
            // instead of calling through.
            using (var log = new LogCapture())
            {
                ((MethodInfo)code[3].operand).Invoke(null, new object[] { null, null, 1 });
                Assert.Single(log.Lines, l => l.Contains("Rejected a basic interaction request"));
            }
            Fix.Set("BasicInteractionLifetimeFix", "log", null);
        }

        [Fact]
        public void GatheringNotificationIsSkippedWithoutUi()
        {
            var show = typeof(CharacterUI).GetMethod("ShowInfoNotification");
            var code = Transpile("GatheringNotificationFix", new CodeInstruction(OpCodes.Ldnull), new CodeInstruction(OpCodes.Ldstr, "m"),
                new CodeInstruction(OpCodes.Callvirt, show), new CodeInstruction(OpCodes.Ret));
            // The instance call becomes a static call to NotifyIfPresent with the same arguments.
            Assert.Equal(OpCodes.Call, code[2].opcode);
            Assert.Equal("NotifyIfPresent", ((MethodInfo)code[2].operand).Name);
            // A body without the notification call makes the transpiler throw.
            Assert.Throws<InvalidOperationException>(() => Transpile("GatheringNotificationFix", new CodeInstruction(OpCodes.Ret)));

            Fix.Set("GatheringNotificationFix", "log", Log); Fix.Set("GatheringNotificationFix", "reported", false);
            using (var log = new LogCapture())
            {
                // With no UI, the notification is skipped and the skip is logged.
                Fix.Call("GatheringNotificationFix", "NotifyIfPresent", null, "m");
                Assert.Single(log.Lines, l => l.Contains("Skipped a gathering notification"));
            }
            Fix.Set("GatheringNotificationFix", "log", null);
        }

        [Fact]
        public void TrainerCloneGetsIdsFromItsCharacter()
        {
            var load = typeof(Resources).GetMethod("Load").MakeGenericMethod(typeof(GameObject));
            var clone = new Func<GameObject, GameObject>(UnityEngine.Object.Instantiate).Method;
            // run builds a body with the given number of template-path loads ahead of Load,
            // Instantiate and a store to local 0.
            Func<int, List<CodeInstruction>> run = paths => Transpile("TrainerIdentityFix", Enumerable.Repeat(new CodeInstruction(OpCodes.Ldstr, "editor/templates/TrainerTemplate"), paths)
                .Concat(new[] { new CodeInstruction(OpCodes.Call, load), new CodeInstruction(OpCodes.Call, clone), new CodeInstruction(OpCodes.Stloc_0), new CodeInstruction(OpCodes.Ret) }).ToArray());
            var code = run(1);
            // After the store, the clone in local 0 and argument 1 are passed to Assign before the
            // return.
            Assert.Equal(new[] { OpCodes.Ldloc_0, OpCodes.Ldarg_1, OpCodes.Call, OpCodes.Ret }, code.Skip(4).Select(c => c.opcode));
            Assert.Equal("Assign", ((MethodInfo)code[6].operand).Name);
            // Two template-path strings make the transpiler throw rather than pick one.
            Assert.Throws<InvalidOperationException>(() => run(2));

            var trainer = new GameObject("trainer");
            var activator = new GameObject("a").AddComponent<InteractionActivator>();
            var trigger = new GameObject("t").AddComponent<InteractionTriggerBase>();
            activator.transform.SetParent(trainer.transform, false); trigger.transform.SetParent(trainer.transform, false);
            // Both components start with preset UIDs, which Assign replaces.
            AccessTools.Field(typeof(EventActivator), "m_uid").SetValue(activator, new UID("oxpWPvh4NEO20S_f-DxovQ"));
            AccessTools.Field(typeof(InteractionTriggerBase), "m_UID").SetValue(trigger, new UID("UrimpMbJyEy52m_H6q4g_w"));
            var character = new GameObject("c").AddComponent<Character>();
            character.UID = new UID("abc");
            // Assign finds the activator and the trigger under the clone and names both from the
            // character's UID abc.
            Fix.Call("TrainerIdentityFix", "Assign", trainer, character);
            Assert.Equal("AEF.Trainer.Activator.abc", activator.UID.Value);
            Assert.Equal("AEF.Trainer.Trigger.abc", trigger.Uid.Value);
        }
    }
}
