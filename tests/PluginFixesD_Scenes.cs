/*
 * Covers scene and encounter hooks for object identity, object lifetime, coop stat timing, the
 * return to the menu, and a dialogue that must finish. Put places a component's object in a chosen
 * scene and InScene temporarily switches the active scene, so each hook sees the scene state it
 * checks. Hooks that take ref arguments or return a bool are called with object arrays and checked
 * for the values written back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using NodeCanvas.BehaviourTrees;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>Scene and encounter fixes, each called behind its game-hash gate.</summary>
    public class PluginFixesD_Scenes
    {
        /// <summary>
        /// Shell Horror characters are recognised by this name prefix; a spawned copy adds a suffix
        /// such as _2.
        /// </summary>
        const string Horror = "ElattLurker_ShellHorror_NIxgJCDhDE2HlcU1YhW0Ww";
        static readonly ManualLogSource Log = new ManualLogSource("FixesD");

        /// <summary>
        /// Assigns the new object's scene directly, so a hook that compares scenes sees the one the
        /// test chose.
        /// </summary>
        static T Put<T>(string name, Scene scene) where T : Component
        {
            var c = new GameObject(name).AddComponent<T>();
            c.gameObject.scene = scene;
            return c;
        }

        /// <summary>
        /// The handle is derived from the name length plus 900, so it stays clear of the fixed
        /// handles 4, -1 and 1905 used in this file. The earlier active scene is restored even when
        /// body throws.
        /// </summary>
        static void InScene(string name, Action body)
        {
            var old = SceneManager.GetActiveScene();
            SceneManager.SetActiveScene(new Scene { name = name, isLoaded = true, handle = name.Length + 900 });
            try { body(); } finally { SceneManager.SetActiveScene(old); }
        }

        [Fact]
        public void CommutatorCopiesGetTheirOwnUidBeforeRegistration()
        {
            var c = Put<InteractionActivatorCommutator>("Commutator (3)", new Scene { name = "Abrassar_Dungeon4", handle = 4 });
            // The arguments are the commutator, its UID by reference, and whether it is already
            // registered.
            object[] free = { c, new UID("_Commutator"), false }, registered = { c, new UID("_Commutator"), true };
            Fix.Call("AbrassarCommutatorIdentityFix", "AssignUniqueId", free);
            Fix.Call("AbrassarCommutatorIdentityFix", "AssignUniqueId", registered);
            // The unregistered copy named "Commutator (3)" in Abrassar_Dungeon4 gets the scene
            // name, _Commutator and the number in parentheses: Abrassar_Dungeon4_Commutator_3.
            Assert.Equal("Abrassar_Dungeon4_Commutator_3", (string)(UID)free[1]);
            // An already registered commutator keeps its UID.
            Assert.Equal("_Commutator", (string)(UID)registered[1]);
        }

        [Fact]
        public void ShellHorrorMovesFromDontDestroyOnLoadIntoTheDungeon()
        {
            var persistent = new Scene { name = "DontDestroyOnLoad", isLoaded = true, handle = -1 };
            var spawned = Put<Character>(Horror + "_2", persistent);
            // The X suffix does not match the spawned-copy pattern, so this character must be left
            // in the persistent scene.
            var other = Put<Character>(Horror + "X", persistent);
            Fix.With("AbrassarShellHorrorLifetimeFix", () => InScene("Abrassar_Dungeon4", () =>
            {
                Fix.Call("AbrassarShellHorrorLifetimeFix", "OwnEncounterInScene", spawned);
                Fix.Call("AbrassarShellHorrorLifetimeFix", "OwnEncounterInScene", other);
                Assert.Equal(SceneManager.GetActiveScene(), spawned.gameObject.scene);
            }), ("log", Log));
            Assert.Equal(persistent, other.gameObject.scene);
        }

        [Fact]
        public void ShellHorrorCoopStatsWaitForItsCharacter()
        {
            var apply = AccessTools.Method(typeof(CharacterStats), "ApplyCoopStats");
            var delayed = AccessTools.Field(typeof(CharacterStats), "m_delayedApplyCoopStats");
            // The hook receives the ApplyCoopStats method and the delay flag field it rewrites and
            // sets.
            Fix.With("ShellHorrorCoopStatsFix", () => GuardAndDefer(apply, delayed), ("apply", apply), ("delayed", delayed), ("log", Log));
        }

        static void GuardAndDefer(MethodInfo apply, FieldInfo delayed)
        {
            // The transpiler needs this generator to define the labels for its new branches.
            var il = new DynamicMethod("m", null, new[] { typeof(CharacterStats) }).GetILGenerator();
            List<CodeInstruction> Guard(params OpCode[] tail) => Il.Run("ShellHorrorCoopStatsFix", "GuardApplyCall",
                new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, apply) }.Concat(tail.Select(o => new CodeInstruction(o))), il);

            // A call to ApplyCoopStats followed by ret is the shape the transpiler accepts.
            var code = Guard(OpCodes.Ret);
            // Expected: ldarg.0, dup, call ShouldApply, brtrue.s A, pop, br.s B, A: call
            // ApplyCoopStats, B: ret. The stats are duplicated so that one copy is left for the
            // apply call; on false the spare copy is popped and the call is skipped.
            Assert.Equal(new[] { OpCodes.Ldarg_0, OpCodes.Dup, OpCodes.Call, OpCodes.Brtrue_S, OpCodes.Pop, OpCodes.Br_S, OpCodes.Call, OpCodes.Ret }, code.Select(i => i.opcode));
            Assert.Equal("ShouldApply", ((MethodInfo)code[2].operand).Name);
            // Each branch must point at the label on its target, the apply call and the ret
            // respectively.
            Assert.Equal(new[] { (Label)code[3].operand }, code[6].labels);
            Assert.Equal(new[] { (Label)code[5].operand }, code[7].labels);
            // An extra instruction between the call and ret breaks the pattern, so the transpiler
            // throws.
            Assert.Throws<InvalidOperationException>(() => Guard(OpCodes.Nop, OpCodes.Ret));

            var character = new GameObject(Horror).AddComponent<Character>();
            var stats = character.gameObject.AddComponent<CharacterStats>();
            // While the Shell Horror character has no inventory and has not finished start-up,
            // applying is refused and the delayed flag is set so the stats are tried again later.
            Assert.False((bool)Fix.Call("ShellHorrorCoopStatsFix", "ShouldApply", stats));
            Assert.True((bool)delayed.GetValue(stats));
            var inventory = character.Inventory = character.gameObject.AddComponent<CharacterInventory>();
            inventory.Equipment = character.gameObject.AddComponent<CharacterEquipment>();
            inventory.SkillKnowledge = character.gameObject.AddComponent<CharacterSkillKnowledge>();
            character.IsStartInitDone = true;
            // Once inventory, equipment, skill knowledge and IsStartInitDone are all present, the
            // stats apply.
            Assert.True((bool)Fix.Call("ShellHorrorCoopStatsFix", "ShouldApply", stats));
        }

        /// <summary>
        /// A routine that takes two steps, so there is a running state to observe between them.
        /// </summary>
        static IEnumerator Two() { yield return 1; yield return 2; }

        [Fact]
        public void ReturnToMenuStopsTheLeftScenesTreesUntilTheRoutineEndsOrANewWorldLoads()
        {
            // ReturningToMenu is private and static, so it is read through reflection.
            bool Returning() => (bool)Fix.Type("SceneExitFix").GetProperty("ReturningToMenu", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // TrackReturn receives the routine by reference and replaces it with a wrapper, which
            // is read back from the array.
            IEnumerator Wrap() { var a = new object[] { Two() }; Fix.Call("SceneExitFix", "TrackReturn", a); return (IEnumerator)a[0]; }

            var first = Wrap();
            // Wrapping alone does not mark a return; only the first MoveNext does.
            Assert.False(Returning());
            Assert.True(first.MoveNext());
            Assert.True(Returning());
            // Leaving Berg stops the trees that run there; a tree in another scene keeps running.
            InScene("Berg", () =>
            {
                // One tree lives in the active Berg scene and one in another loaded scene, handle
                // 1905.
                var trees = new[] { SceneManager.GetActiveScene(), new Scene { name = "Other", isLoaded = true, handle = 1905 } }.Select(scene => Put<BehaviourTreeOwner>("tree", scene)).ToArray();
                foreach (var tree in trees) { tree.graph = ScriptableObject.CreateInstance<DialogueTreeExt>(); tree.graph.isRunning = true; }
                Fix.Call("SceneExitFix", "BeforeClearCharacters");
                Assert.Equal(new[] { false, true }, trees.Select(tree => tree.isRunning));
                foreach (var tree in trees) UnityEngine.Object.Destroy(tree.gameObject);
            });
            // Draining the wrapper to its end clears the flag, and a finished wrapper stays
            // finished.
            while (first.MoveNext()) { }
            Assert.False(Returning());
            Assert.False(first.MoveNext());

            var abandoned = Wrap();
            abandoned.MoveNext();
            // Loading a new world clears the flag even while the old routine is still unfinished.
            Fix.Call("SceneExitFix", "NewWorldLoad");
            Assert.False(Returning());
            while (abandoned.MoveNext()) { }
            // After the abandoned routine has drained, a new return still sets the flag.
            var next = Wrap();
            next.MoveNext();
            Assert.True(Returning());
            ((IDisposable)next).Dispose();
            Assert.False(Returning());
        }

        sealed class Wire : Connection { }

        /// <summary>
        /// Registers the wire on both ends so the graph can be walked in either direction.
        /// </summary>
        static void Link(Node from, Node to)
        {
            var wire = new Wire { targetNode = to };
            from.outConnections.Add(wire);
            to.inConnections.Add(wire);
        }

        [Fact]
        public void FootprintDialogueEndsWithSuccessAtItsTerminalNode()
        {
            var prime = new ConditionNode();
            var quest = new ActionNode { action = new SendQuestEvent { QuestEventRef = new QuestEventReference { EventUID = "Ec3rzMnmxkKGFuPC1bkr7Q" } } };
            var statement = new StatementNodeExt { statement = new Statement { meta = "Clue_HK_HeroPeace_02" } };
            var terminal = new ConditionNode();
            // Both routes end at terminal: directly from prime, or through the quest event and the
            // statement.
            Link(prime, quest); Link(prime, terminal); Link(quest, statement); Link(statement, terminal);
            var graph = ScriptableObject.CreateInstance<DialogueTreeExt>();
            graph.name = "DialogueTree DialogueTreeExt";
            graph.allNodes = new List<Node> { prime, quest, statement, terminal };
            graph.primeNode = prime;
            graph.isRunning = true;
            // The hook reaches the tree through the node's graph.
            terminal.graph = graph;

            // Each array is the node and its status by reference, both starting as Running.
            object[] elsewhere = { terminal, Status.Running }, here = { terminal, Status.Running };
            Fix.With("HeroicPeacemakerFootprintsFix", () =>
            {
                // Outside Abrassar the hook returns true, which lets the original code run, and
                // the dialogue keeps running.
                InScene("Other", () => Assert.True((bool)Fix.Call("HeroicPeacemakerFootprintsFix", "FinishFootprintClue", elsewhere)));
                Assert.True(graph.isRunning);
                // In Abrassar the hook returns false, sets the status to Success and stops the
                // dialogue.
                InScene("Abrassar", () => Assert.False((bool)Fix.Call("HeroicPeacemakerFootprintsFix", "FinishFootprintClue", here)));
            }, ("log", Log));
            Assert.Equal(Status.Success, here[1]);
            Assert.False(graph.isRunning);
        }
    }
}
