/*
 * Feeds three transpilers short hand-built instruction lists and checks the rewritten sequence
 * position by position. It then takes the helper methods they spliced in from the new operands and
 * invokes them by reflection. Each helper reads game state through static members of its fix,
 * which the test sets and clears in finally blocks. The scene-retention test patches a real Init
 * with Harmony and unpatches afterwards. The Runic Barrier tests drive the generic refresh
 * directly and then run the SideLoader template hook with the members it reads supplied.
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
using Xunit;
using static Tests.Il;

namespace Tests
{
    /// <summary>The join, quick-slot, save-path, scene-retention and Runic Barrier fixes, behind their gates.</summary>
    public class PluginFixesB_Engine
    {
        [Fact]
        public void JoinTimeoutClockSitesReadRealTime()
        {
            // A dynamic type provides a real FieldInfo with this exact name, to be used as the
            // Stfld and Ldfld operand.
            var state = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("JoinState"), AssemblyBuilderAccess.Run).DefineDynamicModule("JoinState").DefineType("State");
            state.DefineField("<requestTime>5__4", typeof(float), FieldAttributes.Public);
            var stamp = state.CreateType().GetField("<requestTime>5__4");
            var time = AccessTools.PropertyGetter(typeof(Time), "time");
            // The start site stamps Time.time into the field; the check site subtracts the stamp
            // from Time.time again and compares the result with 30.
            var start = new[] { I(OpCodes.Ldarg_0), I(OpCodes.Call, time), I(OpCodes.Stfld, stamp) };
            var check = new[] { I(OpCodes.Call, time), I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, stamp), I(OpCodes.Sub), I(OpCodes.Ldc_R4, 30f), I(OpCodes.Clt) };

            var code = Run("JoinSynchronizationFix", "Transpile", start.Concat(check).ToList());
            // Only the two clock reads carry MethodInfo operands, at positions 1 and 3. Both now
            // call realtimeSinceStartup, which keeps counting regardless of Time.timeScale.
            Assert.Equal(new[] { 1, 3 }, Enumerable.Range(0, code.Count).Where(i => code[i].operand is MethodInfo));
            Assert.All(new[] { code[1], code[3] }, i => Assert.Equal(AccessTools.PropertyGetter(typeof(Time), "realtimeSinceStartup"), i.operand));
            // With the check site missing, the transpiler throws instead of rewriting only one of
            // the two reads.
            Assert.Throws<InvalidOperationException>(() => Run("JoinSynchronizationFix", "Transpile", start.ToList()));
        }

        [Fact]
        public void SavedQuickSlotOutsideTheArrayIsSkippedWithOneWarning()
        {
            var get = AccessTools.Method(typeof(CharacterQuickSlotManager), "GetQuickSlot");
            // The GetQuickSlot call is replaced by a static method that takes the manager and the
            // index, fetched here from the rewritten operand.
            var code = Run("QuickSlotLoadFix", "Transpile", new List<CodeInstruction> { I(OpCodes.Callvirt, get) });
            var available = (MethodInfo)code[0].operand;
            var manager = Fix.New<CharacterQuickSlotManager>();
            var slots = new[] { Fix.New<QuickSlot>(), Fix.New<QuickSlot>(), Fix.New<QuickSlot>() };
            Fix.SetField(manager, "m_quickSlots", slots);
            // The replacement reads the private slot array through this injected field.
            Fix.Set("QuickSlotLoadFix", "slots", typeof(CharacterQuickSlotManager).GetField("m_quickSlots", BindingFlags.Instance | BindingFlags.NonPublic));
            Fix.Set("QuickSlotLoadFix", "log", new ManualLogSource("B"));
            try
            {
                using (var log = new LogCapture())
                {
                    // Index 5 against three slots returns null on both calls, but only a single
                    // warning is logged.
                    Assert.Null(available.Invoke(null, new object[] { manager, 5 }));
                    Assert.Null(available.Invoke(null, new object[] { manager, 5 }));
                    Assert.Single(log.Lines, line => line.Contains("Skipped unavailable saved quick-slot index 5 (current count 3)"));
                }
                // An in-range index returns the stored slot itself.
                Assert.Same(slots[1], available.Invoke(null, new object[] { manager, 1 }));
                // Index 3, equal to the length, is already out of range and gives null.
                Assert.Null(available.Invoke(null, new object[] { manager, slots.Length }));
            }
            finally { Fix.Set("QuickSlotLoadFix", "slots", null); Fix.Set("QuickSlotLoadFix", "log", null); }
        }

        [Fact]
        public void RapidSaveStampSkipsTheCurrentAndExistingSnapshots()
        {
            var format = AccessTools.Method(typeof(DateTime), "ToString", new[] { typeof(string) });
            var path = AccessTools.Field(typeof(SaveInstance), "InstancePath");
            // Mirrors a stamp assignment in which InstancePath is set to the current time,
            // formatted to the second.
            var code = Run("SaveSnapshotPathFix", "UseUniqueTimestamp", new List<CodeInstruction> {
                I(OpCodes.Ldarg_0), I(OpCodes.Ldloca_S, 0), I(OpCodes.Ldstr, "yyyyMMddHHmmss"), I(OpCodes.Call, format), I(OpCodes.Stfld, path), I(OpCodes.Ret) });
            // The transpiler inserts Ldarg_0 before the formatting call, so the replacement
            // receives the holder as a third argument after the time and the format.
            Assert.Equal(OpCodes.Ldarg_0, code[3].opcode);
            var next = (MethodInfo)code[4].operand;

            // A random save ID gives this run its own folder under the save path.
            var id = Guid.NewGuid().ToString("N");
            var holder = new CharacterSaveInstanceHolder();
            // The current save already holds the stamp for the given second, and the folder
            // created below takes the next second.
            Fix.SetField(holder, "m_currentSaveInstance", new SaveInstance { SaveID = id, InstancePath = "20240101101507" });
            Fix.Set("SaveSnapshotPathFix", "current", AccessTools.Field(typeof(CharacterSaveInstanceHolder), "m_currentSaveInstance"));
            var saves = Path.Combine(SaveManager.GetSavePath(), "Save_" + id);
            Directory.CreateDirectory(Path.Combine(saves, "20240101101508"));
            // The given time formats to second 07, which the current save has taken, and 08 exists
            // as a folder, so the first free stamp is 09.
            try { Assert.Equal("20240101101509", next.Invoke(null, new object[] { new DateTime(2024, 1, 1, 10, 15, 7, 400), "yyyyMMddHHmmss", holder })); }
            finally { Directory.Delete(saves, true); Fix.Set("SaveSnapshotPathFix", "current", null); }
        }

        [Fact]
        public void PositioningMadeByCombatInitIsDestroyedWithItsAI()
        {
            var harmony = new Harmony("Tests.FixesB.Positioning");
            // The transpiler lets modules created inside Init be recorded against the AI that owns
            // the state.
            harmony.Patch(AccessTools.Method(typeof(AISCombatMelee), "Init"), transpiler: new HarmonyMethod(Fix.Type("SceneRetentionFix"), "TrackNativeFactories"));
            var ai = Fix.New<CharacterAI>();
            var configured = ScriptableObject.CreateInstance<AIPositioning>();
            try
            {
                // Init stores a new module, or one of the configured module's type: each goes with the AI,
                // and the configured module, handed in as well, is left alone.
                var made = new[] { null, configured }.Select(module =>
                {
                    var state = Fix.New<AISCombatMelee>();
                    Fix.SetField(state, "m_characterAI", ai);
                    state.PositioningModule = module;
                    state.Init(ai);
                    Fix.Call("SceneRetentionFix", "OwnPositioning", state, module);
                    return (AIPositioning)AccessTools.Field(typeof(AISCombatMelee), "m_positioningModule").GetValue(state);
                }).ToArray();
                // Releasing the AI destroys the modules recorded for it. Unity's bool conversion
                // then reads false for both created modules and true for the configured one.
                Fix.Call("SceneRetentionFix", "ReleaseDestroyedAI", ai);
                Assert.Equal(new[] { false, false, true }, made.Append(configured).Select(m => (bool)m));
            }
            finally { harmony.UnpatchSelf(); }
        }

        [Fact]
        public void RunicBarrierRefreshKeepsOneGroupAndRollsBackAFailedOne()
        {
            // The refresh is closed over string, so groups can be plain names held in a list.
            var refresh = Fix.Type("RunicBarrierEffects").GetMethod("Refresh", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(typeof(string));
            var owned = new List<string> { "old1", "old2" };
            Func<string[]> groups = () => owned.ToArray();
            Action<string> remove = group => owned.Remove(group);
            // Refresh takes a snapshot of the existing groups, creates the new one and then
            // removes the old ones. This leaves only new in the list and returns it.
            Assert.Equal("new", refresh.Invoke(null, new object[] { groups, (Func<string>)(() => { owned.Add("new"); return "new"; }), remove }));
            Assert.Equal(new[] { "new" }, owned);

            // Creation adds a half-built group and then throws.
            Func<string> fail = () => { owned.Add("half"); throw new InvalidOperationException(); };
            // Reflection wraps the rethrown error in TargetInvocationException.
            var error = Assert.Throws<TargetInvocationException>(() => refresh.Invoke(null, new object[] { groups, fail, remove }));
            Assert.IsType<InvalidOperationException>(error.InnerException);
            // The half-built group is removed and the previous group kept, so old groups are
            // dropped only after creation succeeds.
            Assert.Equal(new[] { "new" }, owned);

            var xml = "<SL_AttackSkill><Target_ItemID>8100220</Target_ItemID><New_ItemID>8100220</New_ItemID><EffectTransforms><SL_EffectTransform><TransformName>{0}</TransformName></SL_EffectTransform></EffectTransforms></SL_AttackSkill>";
            // A definition whose effect transform is named RunicBarrier passes, and any other name
            // throws.
            Fix.Call("RunicBarrierCompatibility", "ValidateDefinition", string.Format(xml, "RunicBarrier"));
            Assert.Throws<InvalidOperationException>(() => Fix.Call("RunicBarrierCompatibility", "ValidateDefinition", string.Format(xml, "Other")));
        }

        [Fact]
        public void ShimEndsWithOneFreshRunicBarrierGroup()
        {
            const int Shim = 8100220;
            var item = Fix.New<Item>("Shim");
            item.ItemID = Shim;
            // Two existing barrier groups sit alongside an unrelated child that must survive.
            var old = new[] { "RunicBarrier", "RunicBarrier", "Rune" }.Select(n => new GameObject(n).transform).ToArray();
            foreach (var t in old) t.SetParent(item.transform, false);
            var template = new SideLoader.SL_AttackSkill { Target_ItemID = Shim, New_ItemID = Shim, SLPackName = "classfixesmos" };
            var slItem = typeof(SideLoader.SL_Item);
            // AfterTemplate runs with the definition, the SideLoader fields and methods, and the
            // log supplied in this list.
            Fix.With("RunicBarrierCompatibility", () => Fix.Call("RunicBarrierCompatibility", "AfterTemplate", template, new object[] { item }),
                ("definition", "<SL_AttackSkill><Target_ItemID>8100220</Target_ItemID><New_ItemID>8100220</New_ItemID><EffectTransforms><SL_EffectTransform><TransformName>RunicBarrier</TransformName></SL_EffectTransform></EffectTransforms></SL_AttackSkill>"),
                ("skillType", typeof(SideLoader.SL_AttackSkill)), ("target", slItem.GetField("Target_ItemID")), ("newId", slItem.GetField("New_ItemID")), ("owner", slItem.GetField("SLPackName")),
                ("effects", slItem.GetField("EffectTransforms")), ("getSerializer", typeof(SideLoader.Serializer).GetMethod("GetXmlSerializer")),
                ("applyGroup", typeof(SideLoader.SL_EffectTransform).GetMethod("ApplyToTransform")), ("none", SideLoader.EditBehaviours.NONE), ("log", new ManualLogSource("rb")));
            // The filter drops children that are already destroyed, whose Unity bool reads false.
            var children = Enumerable.Range(0, item.transform.childCount).Select(item.transform.GetChild).Where(c => c).ToArray();
            Assert.Equal(new[] { "Rune", "RunicBarrier" }, children.Select(c => c.name));
            // The one remaining barrier is a new object, not either of the old ones.
            Assert.DoesNotContain(children[1], old);
        }
    }
}
