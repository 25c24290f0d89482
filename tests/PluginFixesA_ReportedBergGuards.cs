/*
 * Tests guard fixes for a missing debug status, a missing merchant, the Massa Alba status exchange
 * and the Champions audio manager search. Each transpiler check rewrites one specific call into a
 * call to a static fix method that takes the original receiver as its first argument, and throws
 * when that call is absent. The remaining checks call those fix methods directly, with their
 * static log, flags and thread set through Statics. The audio test clears the fix's shared manager
 * list in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Tests.Il;

namespace Tests
{
    public class PluginFixesA_ReportedBergGuards
    {
        [Fact]
        public void ReportedBergGuardsSkipMissingStatusAndMerchant()
        {
            // The exact overload the transpiler looks for: AddStatusEffect(StatusEffect,
            // Character).
            var add = AccessTools.Method(typeof(StatusEffectManager), "AddStatusEffect", new[] { typeof(StatusEffect), typeof(Character) });
            var code = Run("ReportedBergGuards", "DebugStatus", new List<CodeInstruction> { I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, typeof(FixesATestHolder).GetField("TestStatusEffect")),
                I(OpCodes.Ldnull), I(OpCodes.Callvirt, add), I(OpCodes.Pop), I(OpCodes.Ret) });
            // The virtual call at index 3 becomes a static call to AddDebugStatus, which receives
            // the manager as its first argument.
            Assert.Equal((OpCodes.Call, "AddDebugStatus"), (code[3].opcode, ((System.Reflection.MethodInfo)code[3].operand).Name));
            Assert.Throws<InvalidOperationException>(() => Run("ReportedBergGuards", "DebugStatus", new List<CodeInstruction> { I(OpCodes.Callvirt, add), I(OpCodes.Ret) }));

            var manager = new StatusEffectManager();
            var status = new StatusEffect { IdentifierName = "Test" };
            using (var log = new LogCapture())
            using (new Statics().Set("ReportedBergGuards", "log", new ManualLogSource("t")).Set("ReportedBergGuards", "reportedDebug", false))
            {
                // A null status is skipped and returns null; with reportedDebug reset beforehand,
                // two calls produce one log line.
                Assert.Null(Fix.Call("ReportedBergGuards", "AddDebugStatus", manager, null, null));
                Assert.Null(Fix.Call("ReportedBergGuards", "AddDebugStatus", manager, null, null));
                Assert.Single(log.Lines, l => l.Contains("Debug test-status shortcut had no assigned test status"));
                Assert.Null(manager.GetStatusEffectOfName("Test"));
                // A real status is passed through to the manager and returned.
                Assert.Same(status, Fix.Call("ReportedBergGuards", "AddDebugStatus", manager, status, null));
                Assert.Same(status, manager.GetStatusEffectOfName("Test"));
            }

            // The closed generic GetComponentInChildren<Merchant>() with no parameters, the call
            // the ranger transpiler expects.
            var lookup = I(OpCodes.Callvirt, AccessTools.Method(typeof(Component), "GetComponentInChildren", Type.EmptyTypes, new[] { typeof(Merchant) }));
            code = Run("ReportedBergGuards", "RangerMerchant", new List<CodeInstruction> { I(OpCodes.Ldarg_0), lookup, I(OpCodes.Ret) });
            // The lookup becomes a static HermitMerchant call that takes the component as its
            // argument.
            Assert.Equal((OpCodes.Call, "HermitMerchant"), (code[1].opcode, ((System.Reflection.MethodInfo)code[1].operand).Name));
            Assert.Throws<InvalidOperationException>(() => Run("ReportedBergGuards", "RangerMerchant", new List<CodeInstruction> { I(OpCodes.Ret) }));
            // A null component yields null instead of throwing.
            Assert.Null(Fix.Call("ReportedBergGuards", "HermitMerchant", (Component)null));
            var hermit = new GameObject("Hermit").transform;
            var merchant = new GameObject("Shop", typeof(Merchant)).GetComponent<Merchant>();
            // The Merchant sits on a child of hermit, so the search must reach children.
            merchant.transform.SetParent(hermit, false);
            Assert.Same(merchant, Fix.Call("ReportedBergGuards", "HermitMerchant", hermit));
        }

        [Fact]
        public void MassaAlbaKeepsEnergizedWhenDispiritedIsMissing()
        {
            var item = new GameObject("Massa Alba").AddComponent<Item>();
            item.ItemID = -37015;
            // Child object whose remove and add components make up the exchange; the add has no
            // status yet.
            var exchange = new GameObject("Energized to Despirited");
            exchange.transform.SetParent(item.transform, false);
            var remove = exchange.AddComponent<RemoveStatusEffect>();
            remove.StatusEffect = new StatusEffect { IdentifierName = "Energized" };
            var add = exchange.AddComponent<AddStatusEffect>();
            int Protect() => (int)Fix.Call("MassaAlbaCompatibility", "Protect", item);

            // First call: the add has no status, so the remove of Energized is disabled and 1 is
            // returned.
            Assert.Equal(1, Protect());
            Assert.False(remove.enabled);
            // The second call finds the remove already disabled and returns 0.
            Assert.Equal(0, Protect());
            remove.enabled = true;
            // Once the add has a status, Protect returns 0 and leaves the remove enabled.
            add.Status = new StatusEffect();
            Assert.Equal(0, Protect());
            Assert.True(remove.enabled);
            item.ItemID = 1;
            // Any other item ID gives -1 without looking at the exchange.
            Assert.Equal(-1, Protect());
        }

        [Fact]
        public void ChampionsAudioSearchUsesTrackedManagers()
        {
            // The closed FindObjectsOfType<GlobalAudioManager> call that the transpiler replaces
            // with Snapshot.
            var search = AccessTools.Method(typeof(UnityEngine.Object), "FindObjectsOfType").MakeGenericMethod(typeof(GlobalAudioManager));
            var code = Run("ChampionsAudioLifetimeFix", "Transpile", new List<CodeInstruction> { I(OpCodes.Call, search), I(OpCodes.Stloc_0), I(OpCodes.Ret) });
            Assert.Equal("Snapshot", ((System.Reflection.MethodInfo)code[0].operand).Name);
            // The same generic method closed over another type is not a match, so the transpiler
            // throws with the message below.
            var other = I(OpCodes.Call, search.GetGenericMethodDefinition().MakeGenericMethod(typeof(Merchant)));
            Assert.Equal("Expected one exact Champions audio search.", Assert.Throws<InvalidOperationException>(() => Run("ChampionsAudioLifetimeFix", "Transpile", new List<CodeInstruction> { other })).Message);

            // The fix's static list is shared with every other caller, so finally clears it.
            var managers = (List<GlobalAudioManager>)Fix.Get("ChampionsAudioLifetimeFix", "managers");
            // mainThread is set to the test's own thread id while the block runs.
            using (new Statics().Set("ChampionsAudioLifetimeFix", "mainThread", Environment.CurrentManagedThreadId))
            try
            {
                var kept = new GameObject("kept").AddComponent<GlobalAudioManager>();
                var unsaved = new GameObject("unsaved").AddComponent<GlobalAudioManager>();
                unsaved.hideFlags = HideFlags.DontSave;
                var inactive = new GameObject("inactive").AddComponent<GlobalAudioManager>();
                inactive.gameObject.SetActive(false);
                // kept is registered twice, with a DontSave manager and an inactive manager in
                // between.
                foreach (var m in new[] { kept, unsaved, inactive, kept }) Fix.Call("ChampionsAudioLifetimeFix", "AwakePostfix", m);
                // Snapshot returns kept once, leaving out the DontSave and inactive managers.
                Assert.Equal(new[] { kept }, (GlobalAudioManager[])Fix.Call("ChampionsAudioLifetimeFix", "Snapshot"));
                Fix.Call("ChampionsAudioLifetimeFix", "DestroyPrefix", kept);
                Assert.Empty((GlobalAudioManager[])Fix.Call("ChampionsAudioLifetimeFix", "Snapshot"));
                // Snapshot is empty yet two entries remain, so DestroyPrefix removed kept while
                // the DontSave and inactive managers stay in the list and are filtered only when
                // Snapshot runs.
                Assert.Equal(2, managers.Count);
            }
            finally { managers.Clear(); }
        }
    }

    /// <summary>
    /// Gives the DebugStatus test a real field for its ldfld.
    /// </summary>
    class FixesATestHolder { public StatusEffect TestStatusEffect; }
}
