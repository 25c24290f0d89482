/*
 * Exercises the runtime fixes of group c one at a time. Transpilers are fed short hand-built
 * instruction lists, and their output is checked opcode by opcode. Prefix- and postfix-style
 * helpers are invoked by reflection with an argument array, so a ref parameter can be read back
 * from that array afterwards. Several tests set statics of a fix or of game singletons and put
 * them back in finally blocks, because those statics are shared with every other test. When a
 * transpiler cannot find the instruction it anchors on, the tests expect an
 * InvalidOperationException rather than an unchanged method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>The runtime fixes of group c, each called behind its gate, or through the plugin start where it has none.</summary>
    public class PluginFixesC_Runtime
    {
        /// <summary>
        /// Shared source named "runtime", which is why captured lines read "[Error:runtime] ..." in
        /// the audio test.
        /// </summary>
        static readonly ManualLogSource Log = new ManualLogSource("runtime");
        /// <summary>
        /// Lets the tests reach private or public static members of fix types and of SL.
        /// </summary>
        const BindingFlags Any = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Lets each test write its input instructions inline as params; they are turned into a
        /// list before being passed on with the fix and transpiler names.
        /// </summary>
        static List<CodeInstruction> Run(string fix, string transpiler, params CodeInstruction[] code)
        { return Il.Run(fix, transpiler, code.ToList()); }

        /// <summary>
        /// The transpiler swaps the LogError call that follows the missing-manager message for a
        /// call to Report, and throws when that message is absent. Report logs at error level
        /// normally, but only an informational "[Audio] Audio manager released" line while Quitting
        /// is set.
        /// </summary>
        [Fact]
        public void AudioManagerLossIsInformationalOnlyWhileQuitting()
        {
            var error = typeof(ManualLogSource).GetMethod("LogError");
            // Input is load-null, the message string, then callvirt LogError; the third
            // instruction (index 2) is the one expected to become a call to Report.
            var code = Run("AudioTransitionDiagnostics", "Transpile", new CodeInstruction(OpCodes.Ldnull),
                new CodeInstruction(OpCodes.Ldstr, Fix.Get("AudioTransitionDiagnostics", "MissingManager")), new CodeInstruction(OpCodes.Callvirt, error));
            Assert.Equal(OpCodes.Call, code[2].opcode);
            Assert.Equal("Report", ((MethodInfo)code[2].operand).Name);
            // A lone LogError with no message string before it must not be matched, so the
            // transpiler throws instead of leaving the method unchanged.
            Assert.Throws<InvalidOperationException>(() => Run("AudioTransitionDiagnostics", "Transpile", new CodeInstruction(OpCodes.Callvirt, error)));
            using (var log = new LogCapture())
            {
                Fix.Call("AudioTransitionDiagnostics", "Report", Log, "lost");
                // Quitting is a shared static; the finally clears it again so later tests see the
                // normal error path.
                Fix.Set("AudioTransitionDiagnostics", "Quitting", true);
                try { Fix.Call("AudioTransitionDiagnostics", "Report", Log, "lost"); }
                finally { Fix.Set("AudioTransitionDiagnostics", "Quitting", false); }
                // Exactly two lines, in call order: the first at error level, the second
                // downgraded to info while quitting.
                Assert.Collection(log.Lines, l => Assert.Equal("[Error:runtime] lost", l), l => Assert.StartsWith("[Info:runtime] [Audio] Audio manager released", l));
            }
        }

        [Fact]
        public void DefeatTableSkipsAContainerOfAnotherSceneWhileLoading()
        {
            // Scene A (handle 1) is made active below, so only the container placed in it should
            // receive the cached data.
            var first = new Scene { handle = 1, isLoaded = true, name = "A" };
            var manager = new GameObject("m").AddComponent<DefeatScenariosManager>();
            var here = new GameObject("here").AddComponent<DefeatScenariosContainer>();
            var there = new GameObject("there").AddComponent<DefeatScenariosContainer>();
            here.gameObject.scene = first; there.gameObject.scene = new Scene { handle = 2, isLoaded = true, name = "B" };
            // The private field keeps its spelling from the game type; it points the manager at
            // the container in scene A.
            AccessTools.Field(typeof(DefeatScenariosManager), "m_scerariosContainer").SetValue(manager, here);
            Fix.Set("DefeatScenarioStateFix", "log", Log);
            SceneManager.SetActiveScene(first);
            // InLoading set to true is the state this test covers; the finally resets the loader,
            // the active scene and the fix's log.
            NetworkLevelLoader.Instance = new GameObject("loader").AddComponent<NetworkLevelLoader>();
            NetworkLevelLoader.Instance.InLoading = true;
            try
            {
                // Stores "a|b" against the manager, for ApplyCachedData to hand to a matching
                // container.
                Fix.Call("DefeatScenarioStateFix", "RememberArea", manager, "a|b");
                Fix.Call("DefeatScenarioStateFix", "ApplyCachedData", there, "a|b", manager);
                Fix.Call("DefeatScenarioStateFix", "ApplyCachedData", here, "a|b", manager);
                // The container in scene B is skipped during loading, so it stays without data,
                // while the one in the active scene gets "a|b".
                Assert.Null(there.LoadedData);
                Assert.Equal("a|b", here.LoadedData);
            }
            finally { NetworkLevelLoader.Instance = null; SceneManager.SetActiveScene(default(Scene)); Fix.Set("DefeatScenarioStateFix", "log", null); }
        }

        /// <summary>
        /// Minimal component carrying a handler with the method name the fix is given, so the test
        /// can register it on the SL event itself.
        /// </summary>
        public class Map : MonoBehaviour { public void SL_OnSceneLoaded() { } }

        /// <summary>
        /// Attach adds one MinimapSubscription however often it runs. Once the map is destroyed,
        /// MapStillExists returns false and also removes the map's handler from
        /// OnGameplayResumedAfterLoading.
        /// </summary>
        [Fact]
        public void DestroyedMinimapIsSkippedAndUnsubscribed()
        {
            var resumed = typeof(SideLoader.SL).GetEvent("OnGameplayResumedAfterLoading");
            var map = new GameObject("map").AddComponent<Map>();
            Fix.Set("MinimapSceneLifetimeFix", "gameplayResumed", resumed);
            Fix.Set("MinimapSceneLifetimeFix", "onSceneLoaded", typeof(Map).GetMethod("SL_OnSceneLoaded"));
            // Called twice on purpose, to show that the second attach adds no second subscription.
            Fix.Call("MinimapSceneLifetimeFix", "Attach", map); Fix.Call("MinimapSceneLifetimeFix", "Attach", map);
            Assert.Single(map.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "MinimapSubscription");
            resumed.AddEventHandler(null, new Action(map.SL_OnSceneLoaded));
            Assert.True((bool)Fix.Call("MinimapSceneLifetimeFix", "MapStillExists", map));
            // The event's backing field is read directly: a non-null value means a handler is
            // still registered.
            Assert.NotNull(typeof(SideLoader.SL).GetField(resumed.Name, Any).GetValue(null));
            UnityEngine.Object.Destroy(map);
            Assert.False((bool)Fix.Call("MinimapSceneLifetimeFix", "MapStillExists", map));
            // Only the MapStillExists call ran after the destroy, so it alone cleared the event's
            // only handler.
            Assert.Null(typeof(SideLoader.SL).GetField(resumed.Name, Any).GetValue(null));
            Fix.Set("MinimapSceneLifetimeFix", "gameplayResumed", null); Fix.Set("MinimapSceneLifetimeFix", "onSceneLoaded", null);
        }

        /// <summary>
        /// BeforeBlastHits lowers the requested hit count to the number of gathered hitboxes, but
        /// only for a blast whose source skill has ItemID -2141; blasts of other skills keep the 10
        /// they asked for.
        /// </summary>
        [Fact]
        public void FireballBurnBlastHitsNoMoreThanItGathered()
        {
            var skill = new GameObject("s").AddComponent<LevelAttackSkill>();
            var parent = new GameObject("Hit").AddComponent<ShootBlast>();
            var blast = new GameObject("b").AddComponent<Blast>();
            blast.SourceSynchronizer = skill; blast.ParentEffect = parent; blast.Radius = 8; blast.MaxHitTargetCount = 10;
            // Three entries, so a capped result is 3.
            var hits = new List<Hitbox> { null, null, null };
            // The third argument is a ref count: after Invoke, args[2] holds what the method wrote
            // back. Example: 10 requested and 3 gathered gives 3 once the ID matches.
            Func<int> count = () => { var args = new object[] { blast, hits, 10 }; Fix.Type("NinjutsuAttackFix").GetMethod("BeforeBlastHits", Any).Invoke(null, args); return (int)args[2]; };
            Assert.Equal(10, count());
            skill.ItemID = -2141;
            Assert.Equal(3, count());
        }

        /// <summary>
        /// Builds a named effect transform holding the given effects.
        /// </summary>
        static SideLoader.SL_EffectTransform Group(string name, params SideLoader.SL_Effect[] effects) { return new SideLoader.SL_EffectTransform { TransformName = name, Effects = effects }; }

        /// <summary>
        /// Builds a Ninjutsu template with an "Other" group, a Chidori group holding one punctual
        /// damage of the given category, and a level-5 Fireball whose projectile carries a
        /// radius-10 AoE damage and a radius-8 Burn blast of category Hit. Passing Hit or Normal
        /// for the Chidori damage gives one template the fix accepts and one it rejects.
        /// </summary>
        static SideLoader.SL_LevelAttackSkill Ninjutsu(SideLoader.SL_Effect.EffectCategories chidori)
        {
            var burn = new SideLoader.SL_ShootBlast { Radius = 8, BlastEffects = new[] { Group("Burn", new SideLoader.SL_AddStatusEffect { StatusEffect = "Burning", OverrideCategory = SideLoader.SL_Effect.EffectCategories.Hit }) } };
            var fire = Group("NormalCast5_Fireball", new SideLoader.SL_ShootProjectile { ProjectileEffects = new[] { Group("Ball", new SideLoader.SL_PunctualDamageAoE { Radius = 10 }, burn) } });
            fire.EffectConditions = new[] { new SideLoader.SL_HasStatusLevelCondition { CompareLevel = 5 } };
            return new SideLoader.SL_LevelAttackSkill { New_ItemID = -2141, Target_ItemID = 8205422,
                EffectTransforms = new[] { Group("Other"), Group("NormalCast1_Chidori", new SideLoader.SL_PunctualDamage { OverrideCategory = chidori }), fire } };
        }

        /// <summary>
        /// TryRepair rewrites a matching template once, returning true and then false. It throws
        /// for a template whose Chidori damage is not of category Hit, and leaves that template's
        /// transforms untouched.
        /// </summary>
        [Fact]
        public void NinjutsuGetsChidoriContactAndFireballImpactDamageOnce()
        {
            // The prefab singleton is swapped for a fresh one and restored in finally, since the
            // trap prefab below is added to it.
            var prefabs = ResourcesPrefabManager.Instance;
            ResourcesPrefabManager.Instance = new ResourcesPrefabManager();
            // Trap blast with radius 3 and cast offset (0,1,1), parented under item prefab
            // 8100020; the new contact blast is expected to copy both values.
            var trap = Fix.New<ShootBlast>("trap");
            trap.BaseBlast = Fix.New<Blast>(); trap.BaseBlast.Radius = 3; trap.LocalCastPositionAdd = new Vector3(0, 1, 1);
            trap.transform.SetParent((ResourcesPrefabManager.Instance.ItemPrefabs[8100020] = Fix.New<Item>()).transform, false);
            var skill = Ninjutsu(SideLoader.SL_Effect.EffectCategories.Hit);
            var other = Ninjutsu(SideLoader.SL_Effect.EffectCategories.Normal);
            var kept = other.EffectTransforms;
            try
            {
                // Runs the body with the listed SideLoader types placed in the fix's named fields.
                Fix.With("NinjutsuAttackFix", () =>
                {
                    // The second call returns false because the template is already repaired.
                    Assert.Equal(new object[] { true, false }, new[] { Fix.Call("NinjutsuAttackFix", "TryRepair", skill), Fix.Call("NinjutsuAttackFix", "TryRepair", skill) });
                    Assert.Throws<InvalidOperationException>(() => Fix.Call("NinjutsuAttackFix", "TryRepair", other));
                }, ("templateType", typeof(SideLoader.SL_LevelAttackSkill)), ("transformType", typeof(SideLoader.SL_EffectTransform)), ("blastType", typeof(SideLoader.SL_ShootBlast)));
            }
            finally { ResourcesPrefabManager.Instance = prefabs; }
            // The rejected template still holds the very same array, not a partly rewritten copy.
            Assert.Same(kept, other.EffectTransforms);
            Assert.Equal(new[] { "Other", "NormalCast1_Chidori", "NormalCast5_Fireball" }, skill.EffectTransforms.Select(t => t.TransformName));
            // The Chidori group now holds a single contact blast, named AEFNinjutsuContact, with
            // the trap's radius and offset and a level-1 condition.
            var contact = (SideLoader.SL_ShootBlast)skill.EffectTransforms[1].Effects.Single();
            Assert.Equal(new object[] { "AEFNinjutsuContact", 3f, new Vector3(0, 1, 1), 1 }, new object[] { contact.TransformName, contact.Radius, contact.LocalPositionAdd, ((SideLoader.SL_HasStatusLevelCondition)skill.EffectTransforms[1].EffectConditions.Single()).CompareLevel });
            // Damage inside the contact blast is Normal, even though the template's Chidori damage
            // was Hit.
            Assert.Equal(SideLoader.SL_Effect.EffectCategories.Normal, contact.BlastEffects.Single().Effects.OfType<SideLoader.SL_PunctualDamage>().Single().OverrideCategory);
            // The Fireball projectile effects are now two shoot blasts: radius 10 wrapping the
            // punctual damage, and radius 8 carrying Burning.
            var impact = ((SideLoader.SL_ShootProjectile)skill.EffectTransforms[2].Effects.Single()).ProjectileEffects.Single().Effects.Cast<SideLoader.SL_ShootBlast>().ToArray();
            Assert.Equal(new[] { 10f, 8f }, impact.Select(b => b.Radius));
            Assert.IsType<SideLoader.SL_PunctualDamage>(impact[0].BlastEffects.Single().Effects.Single());
            var burning = (SideLoader.SL_AddStatusEffect)impact[1].BlastEffects.Single().Effects.Single();
            // The Burn blast hits on shoot, and its status category changes from Hit to Normal.
            Assert.True(impact[1].HitOnShoot);
            Assert.Equal(SideLoader.SL_Effect.EffectCategories.Normal, burning.OverrideCategory);
        }

        /// <summary>
        /// Plugin start reports the Orsten repair ready, and HasStockTable turns true only once the
        /// UID the addition adds is registered with SL_DropTable.
        /// </summary>
        [Fact]
        public void OrstenSourceSkipsItsUnregisteredTableOnly()
        {
            Assert.Contains(PluginStart.Ensure(), l => l.Contains("Engineer Orsten obsolete NPC Weapons stock link repair ready."));
            var addition = new SideLoader.SL_DropTableAddition { IdentifierName = "ItemSource-EngineerOrsten",
                SelectorTargets = { "8OdZ4OF9JUOaQOIAG4fZGw", "J8OmsJUfxEys5t5wxYSXeA" }, DropTableUIDsToAdd = { "EngineerOrnsten-custom" } };
            Assert.False((bool)Fix.Call("OrstenStockFix", "HasStockTable", addition));
            // s_registeredTables is static, so the entry is removed again in finally.
            SideLoader.SL_DropTable.s_registeredTables["EngineerOrnsten-custom"] = new SideLoader.SL_DropTable();
            try { Assert.True((bool)Fix.Call("OrstenStockFix", "HasStockTable", addition)); }
            finally { SideLoader.SL_DropTable.s_registeredTables.Remove("EngineerOrnsten-custom"); }
        }

        /// <summary>
        /// PendingStatus puts a PendingStillRegistered guard before the onStatusActivated load and
        /// before the Alive call. Each guard branches to the method's false-return tail when the
        /// pending status is gone.
        /// </summary>
        [Fact]
        public void PendingStatusIsCheckedBeforeCallbackAndAliveTest()
        {
            var character = AccessTools.Field(typeof(StatusEffectManager), "m_character");
            Fix.Set("ReportedRuntimeLifetimeFixes", "characterField", character);
            // The transpiler gets the instructions, an IL generator for new labels, and the
            // MoveNext of the nested DelayedStatusActivation enumerator type. Passing true puts
            // ldc.i4.0 before ret; passing false puts a nop there.
            Func<bool, List<CodeInstruction>> run = tail => Il.Run("ReportedRuntimeLifetimeFixes", "PendingStatus", new[] {
                new CodeInstruction(OpCodes.Ldloc_1), new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(StatusEffectManager), "onStatusActivated")), new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Ldloc_1), new CodeInstruction(OpCodes.Ldfld, character), new CodeInstruction(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(Character), "Alive")),
                new CodeInstruction(OpCodes.Pop), new CodeInstruction(tail ? OpCodes.Ldc_I4_0 : OpCodes.Nop), new CodeInstruction(OpCodes.Ret) }.ToList(),
                new DynamicMethod("d", typeof(void), null).GetILGenerator(),
                AccessTools.Method(typeof(StatusEffectManager).GetNestedTypes(BindingFlags.NonPublic).Single(t => t.Name.StartsWith("<DelayedStatusActivation>")), "MoveNext"));
            var code = run(true);
            // Nine input instructions plus two guards of five instructions each gives 19. The
            // guards land at 0 and 8, and the old ldc.i4.0 moves from index 7 to 17.
            Assert.Equal(19, code.Count);
            foreach (int at in new[] { 0, 8 })
            {
                // Each guard loads the state local and the iterator, then reads the character
                // field and calls the check. On false it branches, then resumes with the original
                // ldloc_1.
                Assert.Equal(new[] { OpCodes.Ldloc_1, OpCodes.Ldarg_0, OpCodes.Ldfld, OpCodes.Call, OpCodes.Brfalse, OpCodes.Ldloc_1 }, code.Skip(at).Take(6).Select(c => c.opcode));
                Assert.Equal("PendingStillRegistered", ((MethodInfo)code[at + 3].operand).Name);
                // Both branches target the label placed on the ldc.i4.0 at index 17, so a stale
                // status makes MoveNext return false.
                Assert.Equal(code[17].labels.Single(), code[at + 4].operand);
            }
            // Without the ldc.i4.0 before ret there is no false-return target, and the transpiler
            // throws.
            Assert.Throws<InvalidOperationException>(() => run(false));
            Fix.Set("ReportedRuntimeLifetimeFixes", "characterField", null);
        }

        /// <summary>
        /// GuardFade replaces the fade enumerator, passed by ref, with one that stops once its
        /// light is destroyed, although the inner sequence still has four steps left.
        /// </summary>
        [Fact]
        public void FadeStopsWhenItsLightIsGone()
        {
            var light = new GameObject("light").AddComponent<Light>();
            // Five null steps, so only the guard can end the sequence after the first step.
            IEnumerator fade = Enumerable.Repeat<object>(null, 5).GetEnumerator();
            var args = new object[] { light, fade };
            Fix.Type("ReportedRuntimeLifetimeFixes").GetMethod("GuardFade", Any).Invoke(null, args);
            var guarded = (IEnumerator)args[1];
            Assert.True(guarded.MoveNext());
            UnityEngine.Object.Destroy(light);
            Assert.False(guarded.MoveNext());
        }

        /// <summary>
        /// HasOpenMerchant is false with no merchant and true with a live one. It turns false again
        /// after the merchant is destroyed, although the field still refers to it.
        /// </summary>
        [Fact]
        public void ShopFocusRunsOnlyWithAnOpenMerchant()
        {
            var shop = new GameObject("shop").AddComponent<ShopMenu>();
            Assert.False((bool)Fix.Call("ShopFocusLifetimeFix", "HasOpenMerchant", shop));
            shop.OpenMerchant = new GameObject("merchant").AddComponent<Merchant>();
            Assert.True((bool)Fix.Call("ShopFocusLifetimeFix", "HasOpenMerchant", shop));
            UnityEngine.Object.Destroy(shop.OpenMerchant);
            Assert.False((bool)Fix.Call("ShopFocusLifetimeFix", "HasOpenMerchant", shop));
        }

        /// <summary>
        /// UseCharacterAim replaces the call to ControlsInput.Aim with ldarg_0, ldfld m_character
        /// and a call to ShouldToggleAim. The call's label moves onto the first new instruction, so
        /// branches into the old call still land on the new sequence.
        /// </summary>
        [Fact]
        public void AimCallTakesThePlayersCharacter()
        {
            var aim = AccessTools.Method(typeof(ControlsInput), "Aim");
            var call = new CodeInstruction(OpCodes.Call, aim);
            // A label on the original call, to check that it ends up on the inserted ldarg_0 and
            // not on the new call.
            call.labels.Add(default(Label));
            var code = Run("SplitScreenCompatibility", "UseCharacterAim", new CodeInstruction(OpCodes.Ldc_I4_0), call, new CodeInstruction(OpCodes.Ret));
            Assert.Equal(new[] { OpCodes.Ldc_I4_0, OpCodes.Ldarg_0, OpCodes.Ldfld, OpCodes.Call, OpCodes.Ret }, code.Select(c => c.opcode));
            Assert.Single(code[1].labels);
            Assert.Empty(code[3].labels);
            Assert.Equal(AccessTools.Field(typeof(LocalCharacterControl), "m_character"), code[2].operand);
            Assert.Equal("ShouldToggleAim", ((MethodInfo)code[3].operand).Name);
            // Two Aim calls make the transpiler throw: it accepts exactly one.
            Assert.Throws<InvalidOperationException>(() => Run("SplitScreenCompatibility", "UseCharacterAim", new CodeInstruction(OpCodes.Call, aim), new CodeInstruction(OpCodes.Call, aim)));
        }

        /// <summary>
        /// AllowBankConversation is true for a local player while the bank's dialogue graph is
        /// idle, and false once the graph is running.
        /// </summary>
        [Fact]
        public void BankConversationStartsOnlyForAnIdleLocalPlayer()
        {
            var controller = new GameObject("bank").AddComponent<NodeCanvas.DialogueTrees.DialogueTreeController>();
            controller.graph = ScriptableObject.CreateInstance<NodeCanvas.DialogueTrees.DialogueTreeExt>();
            var player = new GameObject("p").AddComponent<Character>();
            player.IsLocalPlayer = true;
            Assert.True((bool)Fix.Call("SplitScreenCompatibility", "AllowBankConversation", controller, player));
            controller.graph.isRunning = true;
            Assert.False((bool)Fix.Call("SplitScreenCompatibility", "AllowBankConversation", controller, player));
        }

        /// <summary>
        /// RememberSource marks a visual with its item's ID. BeforeReturn then rewrites the ref
        /// item-ID argument from 999 to 5100 for the marked visual only; the unmarked one keeps
        /// 999.
        /// </summary>
        [Fact]
        public void ReturnedVisualGoesBackToItsSourceItemsPool()
        {
            var item = new GameObject("item").AddComponent<Item>();
            item.ItemID = 5100;
            var visual = new GameObject("visual").AddComponent<ItemVisual>();
            var other = new GameObject("other").AddComponent<ItemVisual>();
            Fix.Call("TransmorphicVisualPoolFix", "RememberSource", item, visual.transform);
            var before = Fix.Type("TransmorphicVisualPoolFix").GetMethod("BeforeReturn", Any);
            var marked = new object[] { 999, visual }; var unmarked = new object[] { 999, other };
            before.Invoke(null, marked); before.Invoke(null, unmarked);
            Assert.Equal(5100, marked[0]);
            Assert.Equal(999, unmarked[0]);
        }

        /// <summary>
        /// Local enum whose type goes into the fix's faction field, so the resolver is closed over
        /// it.
        /// </summary>
        enum TestFaction { None, BlueChamber, HeroicKingdom, HolyMission }

        /// <summary>
        /// ReplaceLookup turns the dictionary indexer callvirt into a call to a generic resolver
        /// closed over the faction type, and throws when no such indexer call exists. The resolver
        /// returns the stored faction for a known UID, HeroicKingdom for a local player whose quest
        /// knowledge holds 7011304, and None otherwise.
        /// </summary>
        [Fact]
        public void KlausResolvesAMissingFactionFromQuestKnowledge()
        {
            Fix.Set("CrusaderTrainerFactionFix", "faction", typeof(TestFaction));
            var lookup = AccessTools.PropertyGetter(typeof(Dictionary<string, TestFaction>), "Item");
            var code = Run("CrusaderTrainerFactionFix", "ReplaceLookup", new CodeInstruction(OpCodes.Callvirt, lookup));
            Assert.Equal(OpCodes.Call, code[0].opcode);
            var resolve = (MethodInfo)code[0].operand;
            Assert.Equal(new[] { typeof(TestFaction) }, resolve.GetGenericArguments());
            Assert.Throws<InvalidOperationException>(() => Run("CrusaderTrainerFactionFix", "ReplaceLookup", new CodeInstruction(OpCodes.Ret)));

            var character = new GameObject("p2").AddComponent<Character>();
            character.UID = new UID("p2");
            character.Inventory = new GameObject("inv").AddComponent<CharacterInventory>();
            character.Inventory.QuestKnowledge = new GameObject("q").AddComponent<CharacterQuestKnowledge>();
            character.Inventory.QuestKnowledge.LearnedItemIDs.Add(7011304);
            // p2 is absent from the dictionary and known only as a split-screen local player; the
            // singleton is cleared in finally.
            SplitScreenManager.Instance = new GameObject("split").AddComponent<SplitScreenManager>();
            SplitScreenManager.Instance.LocalPlayers.Add(new SplitPlayer { AssignedCharacter = character });
            try
            {
                var factions = new Dictionary<string, TestFaction> { { "p1", TestFaction.BlueChamber } };
                // p1 comes from the dictionary, p2 from its learned ID 7011304, and zz matches
                // nothing, so it yields None instead of throwing like the indexer.
                Assert.Equal(new object[] { TestFaction.BlueChamber, TestFaction.HeroicKingdom, TestFaction.None },
                    new[] { "p1", "p2", "zz" }.Select(uid => resolve.Invoke(null, new object[] { factions, uid })));
            }
            finally { SplitScreenManager.Instance = null; Fix.Set("CrusaderTrainerFactionFix", "faction", null); }
        }

        /// <summary>
        /// Initialize logs nothing while Startup/Enabled is false. When enabled, it logs that
        /// optimization is inactive for an unrecognized SideLoader build. ConsoleConstructor is
        /// then checked for setting the console text from the pre-init messages through
        /// ConsoleStartupText.Build.
        /// </summary>
        [Fact]
        public void StartupOptimizerFollowsItsConfigEntryAndRewritesTheConsoleText()
        {
            PluginStart.Ensure();
            var config = new ConfigFile("test.cfg");
            var optimizer = new GameObject("o").AddComponent<AetherialEndeavorsFixes.StartupOptimizer>();
            using (var log = new LogCapture())
            {
                // Bind hands back the same entry for the same section and key, so setting Value
                // flips the gate between the two Initialize calls.
                config.Bind("Startup", "Enabled", true, "").Value = false;
                optimizer.Initialize(Log, config);
                Assert.Empty(log.Lines);
                config.Bind("Startup", "Enabled", true, "").Value = true;
                optimizer.Initialize(Log, config);
                Assert.Contains(log.Lines, l => l.Contains("Startup optimization inactive: unrecognized SideLoader build"));
            }

            var console = typeof(SideLoader.UI.Modules.DebugConsole);
            var ui = AccessTools.Method(console, "ConstructUI");
            var start = new CodeInstruction(OpCodes.Ldstr, "");
            start.labels.Add(default(Label));
            // Input stores an empty string in local 0, loads the pre-init message list and
            // discards it, then sets the input field's text from local 0.
            var code = Run("StartupOptimizer", "ConsoleConstructor", new CodeInstruction(OpCodes.Call, ui), new CodeInstruction(OpCodes.Nop), start,
                new CodeInstruction(OpCodes.Stloc_0), new CodeInstruction(OpCodes.Ldsfld, AccessTools.Field(console, "s_preInitMessages")),
                new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(console, "input")),
                new CodeInstruction(OpCodes.Ldloc_0), new CodeInstruction(OpCodes.Callvirt, AccessTools.PropertySetter(typeof(UnityEngine.UI.InputField), "text")));
            // The ldstr and pop are gone, and the message list now goes to Build, whose result
            // fills local 0; the ldsfld takes over the ldstr's label.
            Assert.Equal(new[] { OpCodes.Call, OpCodes.Nop, OpCodes.Ldsfld, OpCodes.Call, OpCodes.Stloc_0, OpCodes.Ldarg_0, OpCodes.Ldfld, OpCodes.Ldloc_0, OpCodes.Callvirt }, code.Select(c => c.opcode));
            Assert.Single(code[2].labels);
            Assert.Equal(typeof(AetherialEndeavorsFixes.ConsoleStartupText).GetMethod("Build"), code[3].operand);
            // Messages are joined newest first with CRLF: ["a","b"] gives "b\r\na".
            Assert.Equal("b\r\na", AetherialEndeavorsFixes.ConsoleStartupText.Build(new List<string> { "a", "b" }));
            // One 12000-character message comes back as 10000 characters, so the text is capped at
            // that length.
            Assert.Equal(10000, AetherialEndeavorsFixes.ConsoleStartupText.Build(new List<string> { new string('x', 12000) }).Length);
        }

        /// <summary>
        /// Warmup fills the serializer cache for each registered type, but leaves an entry that was
        /// already there. CheckRegisteredTypes withdraws only the entries Warmup created, and only
        /// once the registered type array is replaced.
        /// </summary>
        [Fact]
        public void StartupWarmupPreparesAReaderPerTypeAndWithdrawsItsOwnWhenTypesChange()
        {
            PluginStart.Ensure();
            var optimizer = Fix.New<AetherialEndeavorsFixes.StartupOptimizer>();
            // xmlCache is SideLoader's static serializer cache, keyed by type; the finally removes
            // the test's entries.
            var cache = (Dictionary<Type, System.Xml.Serialization.XmlSerializer>)typeof(SideLoader.Serializer).GetField("xmlCache", Any).GetValue(null);
            var registered = SideLoader.Serializer.SLTypes;
            var types = new[] { typeof(SideLoader.SL_ShootBlast), typeof(SideLoader.SL_PunctualDamageAoE) };
            // The optimizer's private fields are set directly rather than through Initialize,
            // which would stop at the unrecognized build.
            Fix.SetField(optimizer, "Logger", Log); Fix.SetField(optimizer, "serializerType", typeof(SideLoader.Serializer));
            Fix.SetField(optimizer, "enabledSetting", new ConfigFile("warm.cfg").Bind("Startup", "Enabled", true, ""));
            Fix.SetField(optimizer, "currentTypes", new Func<Type[]>(() => SideLoader.Serializer.SLTypes));
            using (new Statics().Set("StartupOptimizer", "active", optimizer))
                try
                {
                    SideLoader.Serializer.SLTypes = types;
                    // Created before Warmup runs, so this entry is not the optimizer's own and
                    // must survive the checks.
                    var own = SideLoader.Serializer.GetXmlSerializer(types[1]);
                    AccessTools.Method(optimizer.GetType(), "Warmup").Invoke(optimizer, null);
                    Assert.NotNull(cache[types[0]]);
                    Assert.Same(own, cache[types[1]]);
                    // Same array instance as during Warmup, so nothing is withdrawn.
                    Fix.Call("StartupOptimizer", "CheckRegisteredTypes");
                    Assert.True(cache.ContainsKey(types[0]));
                    // A new array with the same types still counts as a change.
                    SideLoader.Serializer.SLTypes = types.ToArray();
                    Fix.Call("StartupOptimizer", "CheckRegisteredTypes");
                    // Warmup's entry for types[0] is gone, while the entry made earlier stays the
                    // same instance.
                    Assert.False(cache.ContainsKey(types[0]));
                    Assert.Same(own, cache[types[1]]);
                }
                finally { SideLoader.Serializer.SLTypes = registered; foreach (var t in types) cache.Remove(t); }
        }
    }
}
