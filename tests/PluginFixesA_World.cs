/*
 * Tests fixes for projectiles, traps, AI navigation, equipped visuals, scene identities, the
 * shared stash, split-screen damage labels and navigation diagnostics. Rewrite fixes get a
 * hand-built instruction list, and the test asserts which static call replaced the original site
 * and that an unexpected shape throws InvalidOperationException. Their helper methods are then
 * called directly through Fix.Call. Singletons such as CharacterManager.Instance and
 * SplitScreenManager.Instance are swapped for a test and restored in finally blocks. Path builds
 * named transform chains in a named scene because several fixes match on scene and hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.Il;

namespace Tests
{
    public class PluginFixesA_World
    {
        /// <summary>
        /// Builds a chain with one GameObject per name, each in a scene of the given name with
        /// handle 1, and returns the deepest transform, or null when no names are given. The first
        /// SetParent(null) leaves the root at scene level.
        /// </summary>
        static Transform Path(string scene, params string[] names)
        {
            Transform node = null;
            foreach (var name in names) { var go = new GameObject(name) { scene = new Scene { name = scene, handle = 1 } }; go.transform.SetParent(node, false); node = go.transform; }
            return node;
        }

        /// <summary>
        /// Casts the operand, so it works only on instructions whose operand is a MethodInfo.
        /// </summary>
        static string Name(CodeInstruction call) { return ((MethodInfo)call.operand).Name; }

        [Fact]
        public void HomingShotAtAnUnlockableTargetLaunchesWithoutOne()
        {
            // locked has a LockingPoint, bare does not, and gone is never registered.
            var manager = new GameObject("characters").AddComponent<CharacterManager>();
            var locked = new GameObject("locked").AddComponent<Character>();
            locked.LockingPoint = locked.gameObject.AddComponent<LockingPoint>();
            manager.Characters.Add("locked", locked);
            manager.Characters.Add("bare", new GameObject("bare").AddComponent<Character>());
            var shot = new RaycastProjectile { Homing = true };
            // args[1] is the target UID passed by reference, which the fix may blank in place.
            string Validate(string uid) { var args = new object[] { shot, uid }; Fix.Call("HomingProjectileTargetFix", "ValidateTargets", args); return (string)args[1]; }

            var previous = CharacterManager.Instance;
            CharacterManager.Instance = manager;
            try
            {
                // Unknown and unlockable targets are cleared to an empty UID while the lockable
                // one is kept; a multi-target shot keeps even the unknown UID.
                Assert.Equal(new[] { "", "", "locked" }, new[] { "gone", "bare", "locked" }.Select(Validate));
                shot.MultiTarget = true;
                Assert.Equal("gone", Validate("gone"));
            }
            finally { CharacterManager.Instance = previous; }
        }

        [Fact]
        public void PressurePlateWithoutDetectorStartsUp()
        {
            // The detector-enable site: load the private collider, push true, call the
            // Collider.enabled setter.
            var code = Run("PressurePlateInitializationFix", "GuardDetector", new List<CodeInstruction> { I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, AccessTools.Field(typeof(DeployableTrap), "m_detectCollider")),
                I(OpCodes.Ldc_I4_1), I(OpCodes.Callvirt, AccessTools.PropertySetter(typeof(Collider), "enabled")), I(OpCodes.Ret) });
            // The setter at index 3 becomes a static EnableIfPresent taking the same two stack
            // values. Running the rewrite again on its own output throws.
            Assert.Equal((OpCodes.Call, "EnableIfPresent"), (code[3].opcode, Name(code[3])));
            Assert.Throws<InvalidOperationException>(() => Run("PressurePlateInitializationFix", "GuardDetector", code));

            // A null collider must not throw; a real one gets the passed value.
            Fix.Call("PressurePlateInitializationFix", "EnableIfPresent", null, true);
            var detector = new GameObject("plate").AddComponent<Collider>();
            Fix.Call("PressurePlateInitializationFix", "EnableIfPresent", detector, false);
            Assert.False(detector.enabled);
        }

        [Fact]
        public void JadeLichMerchantStopsRetryingItsAgent()
        {
            // Each call builds new instruction objects, so two copies can be concatenated without
            // sharing instances.
            CodeInstruction[] Enable() => new[] { I(OpCodes.Ldarg_0), I(OpCodes.Ldfld, AccessTools.Field(typeof(CharacterAI), "m_navMeshAgent")), I(OpCodes.Ldc_I4_1), I(OpCodes.Callvirt, AccessTools.PropertySetter(typeof(Behaviour), "enabled")) };
            var code = Run("JadeLichNavigationRetryFix", "Rewrite", Enable().ToList());
            Assert.Equal((OpCodes.Call, "SetGroundedAgent"), (code[3].opcode, Name(code[3])));
            // The rewrite accepts exactly one site; two sites give an exception whose message
            // carries the count.
            Assert.Equal("Unexpected grounded navigation enable sites: 2", Assert.Throws<InvalidOperationException>(() => Run("JadeLichNavigationRetryFix", "Rewrite", Enable().Concat(Enable()).ToList())).Message);

            // The lich gets a specific scene, hierarchy path, name and UID; renaming it later
            // shows the name is part of the match.
            var lich = Path("Hallowed_Dungeon4_Interior", "AISquadManagerStructure", "_Statics", "LichJade_1").gameObject;
            var character = lich.AddComponent<Character>();
            character.UID = new UID("8sjFFBPMvkuJcrcyIYs-KA");
            var ai = lich.AddComponent<CharacterAI>();
            var agent = lich.AddComponent<NavMeshAgent>();
            agent.enabled = false;
            CharacterAI cleared = null;
            // clearMovement records which AI the fix clears, reported is reset to false, and log
            // receives its own source.
            using (var log = new LogCapture())
            using (new Statics().Set("JadeLichNavigationRetryFix", "clearMovement", (Action<CharacterAI>)(a => cleared = a))
                .Set("JadeLichNavigationRetryFix", "reported", false).Set("JadeLichNavigationRetryFix", "log", new ManualLogSource("t")))
            {
                // For the matched lich the enable is refused: the agent stays off, its AI's
                // movement is cleared and one warning is logged.
                Fix.Call("JadeLichNavigationRetryFix", "SetGroundedAgent", agent, true);
                Assert.False(agent.enabled);
                Assert.Same(ai, cleared);
                Assert.Single(log.Lines, l => l.Contains("Jade Lich merchant has no nearby matching navigation surface"));
                lich.name = "Other";
                // Under another name the same call simply enables the agent.
                Fix.Call("JadeLichNavigationRetryFix", "SetGroundedAgent", agent, true);
                Assert.True(agent.enabled);
            }
        }

        [Fact]
        public void RunicCleanupSparesOtherItemsAndTheCurrentOffHand()
        {
            var visual = new GameObject("visual").AddComponent<ItemVisual>();
            // The pool-origin component is found by type name, and its SourceItemID is set by
            // reflection.
            var origin = visual.gameObject.AddComponent(Fix.Type("VisualPoolOrigin"));
            origin.GetType().GetField("SourceItemID").SetValue(origin, -2525260);
            var renderer = new GameObject("model").AddComponent<MeshRenderer>();
            renderer.transform.SetParent(visual.transform, false);
            object[] Classify() { var args = new object[] { renderer, true }; return new[] { Fix.Call("RunicChakramVisibilityFix", "ProtectEquippedVisual", args), args[1] }; }

            // Before the visual's ItemID is set, the renderer is left to the original. Once it
            // shows item 5, the prefix skips the original and writes false into the flag, which
            // starts true.
            Assert.Equal(new object[] { true, true }, Classify());
            visual.ItemID = 5;
            Assert.Equal(new object[] { false, false }, Classify());

            var owner = new GameObject("owner").AddComponent<Character>();
            visual.transform.SetParent(owner.transform, false);
            // Under an owner whose off-hand is something else the visual is protected; once it is
            // the owner's current left-hand visual it is not.
            Assert.True((bool)Fix.Call("RunicChakramVisibilityFix", "ProtectReplacementVisual", visual));
            owner.LeftHandEquipment = new Equipment { ItemID = 5, CurrentVisual = visual };
            Assert.False((bool)Fix.Call("RunicChakramVisibilityFix", "ProtectReplacementVisual", visual));
        }

        [Fact]
        public void QuartersCommutatorGetsItsOwnIdentity()
        {
            var commutator = Path("AntiqueField_Dungeon1", "Environment", "AreaSwitches", "commutator-Outside").gameObject.AddComponent<InteractionActivatorCommutator>();
            string Assign(bool registered) { var args = new object[] { commutator, new UID("FE9CP5U1KUWWpGQ2qL1dsA"), registered }; Fix.Call("SceneInteractionIdentityFix", "AssignActivator", args); return ((UID)args[1]).Value; }

            // An already registered activator keeps its UID; an unregistered one at this exact
            // path gets the fixed quarters identity.
            Assert.Equal("FE9CP5U1KUWWpGQ2qL1dsA", Assign(true));
            Assert.Equal("AEF.Quarters.Outside.Commutator", Assign(false));
            // Moving the root under Extra changes the hierarchy path while the scene name stays
            // the same. The UID is then no longer replaced, so the match depends on the full path.
            commutator.transform.root.SetParent(Path("AntiqueField_Dungeon1", "Extra"), false);
            Assert.Equal("FE9CP5U1KUWWpGQ2qL1dsA", Assign(false));
        }

        [Fact]
        public void HostStashRefusesSilverItCannotCoverAndTakeAllWhileAnItemIsBeingTaken()
        {
            var stash = new GameObject("stash").AddComponent<ItemContainer>();
            stash.SpecialType = ItemContainer.SpecialContainerTypes.Stash;
            var host = new GameObject("host").AddComponent<Character>();
            // The host is the local player and owns the stash, and the test registers it in the
            // manager that becomes CharacterManager.Instance.
            host.IsLocalPlayer = true; host.Stash = stash;
            var manager = new GameObject("characters").AddComponent<CharacterManager>();
            manager.Characters.Add("host", host);
            var pouch = new GameObject("pouch").AddComponent<ItemContainer>();
            pouch.ContainedSilver = 50;
            // Both helpers return the prefix result and then its by-ref allow flag, which starts
            // true.
            bool[] Move(ItemContainer to, ICurrencyHolder from, int quantity) { var args = new object[] { to, from, quantity, true }; return new[] { (bool)Fix.Call("SharedStashCompatibility", "CheckCurrency", args), (bool)args[3] }; }
            bool[] TakeAll() { var args = new object[] { stash, true }; return new[] { (bool)Fix.Call("SharedStashCompatibility", "CheckTakeAll", args), (bool)args[1] }; }
            var item = new GameObject("item").AddComponent<Item>();
            item.transform.SetParent(stash.transform, false);
            stash.Items.Add(item);

            var previous = CharacterManager.Instance;
            CharacterManager.Instance = manager;
            try
            {
                // The pouch holds 50 silver, so moving 51 into the host stash is refused and 50 is
                // allowed. A zero move from the stash into itself is refused, while another
                // container accepts 51.
                Assert.Equal(new[] { false, false }, Move(stash, pouch, 51));
                Assert.Equal(new[] { true, true }, Move(stash, pouch, 50));
                Assert.Equal(new[] { false, false }, Move(stash, stash, 0));
                Assert.Equal(new[] { true, true }, Move(new GameObject("bag").AddComponent<ItemContainer>(), pouch, 51));
                // Take all passes until the stash's one item is marked as being taken.
                Assert.Equal(new[] { true, true }, TakeAll());
                item.IsBeingTaken = true;
                Assert.Equal(new[] { false, false }, TakeAll());
            }
            finally { CharacterManager.Instance = previous; }
        }

        /// <summary>
        /// A real static field for the IL below to load, the same field given to damageLabels.
        /// </summary>
        static class Labels { public static List<RectTransform> LabelHolders = new List<RectTransform>(); }

        [Fact]
        public void SecondPlayerDamageLabelsAreCappedAndProjected()
        {
            // Loads the holder count and later sets a Transform position, the two sites the
            // rewrite works on.
            var code = new List<CodeInstruction> { I(OpCodes.Ldsfld, typeof(Labels).GetField("LabelHolders")), I(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(List<RectTransform>), "Count")),
                I(OpCodes.Stloc_0), I(OpCodes.Ldloc_1), I(OpCodes.Ldloc_2), I(OpCodes.Callvirt, AccessTools.PropertySetter(typeof(Transform), "position")), I(OpCodes.Ret) };
            var previous = SplitScreenManager.Instance;
            using (new Statics().Set("LocalCoopOverlays", "damageLabels", typeof(Labels).GetField("LabelHolders")))
            try
            {
                var result = Run("LocalCoopOverlays", "LimitDamageLabels", code.ToList());
                // ldarg.1 and the PlayerLabelEnd call are inserted after Count, so the position
                // setter moves from index 5 to 7, where it is now SetScreenPosition. With only the
                // first two instructions, the rewrite throws.
                Assert.Equal((OpCodes.Ldarg_1, OpCodes.Call, "PlayerLabelEnd"), (result[2].opcode, result[3].opcode, Name(result[3])));
                Assert.Equal((OpCodes.Call, "SetScreenPosition"), (result[7].opcode, Name(result[7])));
                Assert.Throws<InvalidOperationException>(() => Run("LocalCoopOverlays", "LimitDamageLabels", code.Take(2).ToList()));

                SplitScreenManager.Instance = new GameObject("split").AddComponent<SplitScreenManager>();
                SplitScreenManager.Instance.LocalPlayers.Add(new SplitPlayer());
                // With one local player PlayerLabelEnd returns the full count of 50; with two,
                // player 0 ends at 32 and player 1 keeps 50.
                Assert.Equal(50, Fix.Call("LocalCoopOverlays", "PlayerLabelEnd", 50, 0));
                SplitScreenManager.Instance.LocalPlayers.Add(new SplitPlayer());
                Assert.Equal(new object[] { 32, 50 }, new[] { Fix.Call("LocalCoopOverlays", "PlayerLabelEnd", 50, 0), Fix.Call("LocalCoopOverlays", "PlayerLabelEnd", 50, 1) });

                // A canvas plane edge-on to the camera misses the projection, and the label keeps its screen point.
                var hud = Fix.New<Canvas>("HUD");
                hud.renderMode = RenderMode.ScreenSpaceCamera;
                hud.worldCamera = Fix.New<Camera>();
                var plane = new GameObject("plane", typeof(RectTransform)).transform;
                plane.SetParent(hud.transform, false);
                // (0, sin 45°, 0, cos 45°) turns the plane 90° about Y.
                plane.rotation = new Quaternion(0, 0.70710678f, 0, 0.70710678f);
                var label = new GameObject("label").transform;
                label.SetParent(plane, false);
                Fix.Call("LocalCoopOverlays", "SetScreenPosition", label, new Vector3(5, 7, 0));
                Assert.Equal(new Vector3(5, 7, 0), label.position);
            }
            finally { SplitScreenManager.Instance = previous; }
        }

        [Fact]
        public void NavigationDiagnosticsReportsAgentsOffTheMesh()
        {
            PluginStart.Ensure();
            // Ensure starts the plugin, which must have created exactly one diagnostics component,
            // or Single throws.
            var diagnostics = UnityEngine.Object.FindObjectsOfType<AetherialEndeavorsFixes.NavigationDiagnostics>().Single();
            var agent = new GameObject("A") { scene = new Scene { name = "S", handle = 2 } }.AddComponent<NavMeshAgent>();
            agent.transform.SetParent(new GameObject("P").transform, false);
            agent.transform.position = new Vector3(1, 2, 3);
            // Update is private, so it is invoked by reflection on that instance.
            void Call(string method, params object[] args) { typeof(AetherialEndeavorsFixes.NavigationDiagnostics).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(diagnostics, args); }
            var clock = Time.realtimeSinceStartup;
            using (var log = new LogCapture())
            try
            {
                // Raised as Unity's own logging raises it: the start's OnEnable subscribed the diagnostics.
                var raise = (Application.LogCallback)typeof(Application).GetField("logMessageReceived", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                // The second argument is the stack trace: the warnings carry T and U, and the
                // origin line is expected to end with the first, T.
                for (int i = 0; i < 2; i++) raise("Failed to create agent because it is not close enough to the NavMesh", i == 0 ? "T" : "U", LogType.Warning);
                // The first Update gives the early report. Moving the clock on by 10 seconds lets
                // the second Update give the later still-off check; both count 2 warnings.
                Call("Update");
                Time.realtimeSinceStartup += 10f;
                Call("Update");
                Assert.Contains(log.Lines, l => l.EndsWith("Navigation warning origin: T"));
                Assert.Contains(log.Lines, l => l.Contains("Early navigation candidate: S / P/A at 1.00, 2.00, 3.00 is off the NavMesh on the next update."));
                Assert.Contains(log.Lines, l => l.Contains("Early navigation check after 2 placement warnings: "));
                Assert.Contains(log.Lines, l => l.Contains("Navigation check: S / P/A at 1.00, 2.00, 3.00 is still off the NavMesh."));
                Assert.Contains(log.Lines, l => l.Contains("] Navigation check after 2 placement warnings: "));
            }
            finally { UnityEngine.Object.Destroy(agent.gameObject); Time.realtimeSinceStartup = clock; }
        }
    }
}
