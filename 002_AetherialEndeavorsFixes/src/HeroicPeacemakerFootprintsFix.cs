/*
 * Ends one specific event dialogue in the Abrassar scene at its terminal node. A prefix on
 * ConditionNode.OnExecute runs for every condition node but takes over only when the node, its
 * graph and the graph's four nodes match an exact shape. In that shape, a prime condition node
 * branches to a quest-event action and to this node, and the action leads through the footprint
 * clue statement to this node. On a match the prefix reports Success and stops the graph. On any
 * mismatch it returns true, so the original OnExecute runs unchanged.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AetherialEndeavorsFixes
{
    internal static class HeroicPeacemakerFootprintsFix
    {
        private const string Footprints = "Clue_HK_HeroPeace_02";
        private const string FootprintsSeen = "Ec3rzMnmxkKGFuPC1bkr7Q";
        private static ManualLogSource log;

        internal static void Install(string managed, ManualLogSource logger)
        {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            log = logger;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.HeroicPeacemakerFootprints");
            try
            {
                var onExecute = AccessTools.DeclaredMethod(typeof(ConditionNode), "OnExecute",
                    new[] { typeof(Component), typeof(IBlackboard) });
                // The prefix writes __result as a Status, so the return type is verified before
                // patching.
                if (onExecute == null || onExecute.ReturnType != typeof(Status))
                    throw new MissingMethodException(typeof(ConditionNode).FullName, "OnExecute");
                harmony.Patch(onExecute, prefix: new HarmonyMethod(typeof(HeroicPeacemakerFootprintsFix), nameof(FinishFootprintClue)));
                log.LogInfo("Heroic Peacemaker footprint dialogue ending repair ready.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Heroic Peacemaker footprint dialogue ending repair could not start. " + ex);
            }
        }

        // The donor's Abrassar statement has no marker, so require the exact event-dialogue blackboard and graph.
        private static bool FinishFootprintClue(ConditionNode __instance, ref Status __result)
        {
            // Cheap checks come first: the node must be terminal, have no condition and have
            // exactly two inbound links, from the prime node and from the statement.
            if (SceneManager.GetActiveScene().name != "Abrassar" || __instance.outConnections.Count != 0 ||
                __instance.condition != null || __instance.inConnections.Count != 2) return true;
            var graph = __instance.graph as DialogueTreeExt;
            // Position matters: allNodes[0] must be the prime node and allNodes[3] this instance,
            // so a graph with reordered nodes is left alone.
            if (!graph || graph.name != "DialogueTree DialogueTreeExt" || graph.allNodes.Count != 4 ||
                !(graph.allNodes[0] is ConditionNode) || !ReferenceEquals(graph.primeNode, graph.allNodes[0]) ||
                !ReferenceEquals(graph.allNodes[3], __instance)) return true;
            var quest = graph.allNodes[1] as ActionNode;
            var statement = graph.allNodes[2] as StatementNodeExt;
            var send = quest == null ? null : quest.action as SendQuestEvent;
            // The quest action must send the expected event, and the statement must carry the
            // footprint clue meta. The four LeadsTo checks pin each connection to its index.
            if (statement == null || statement.statement == null || statement.statement.meta != Footprints ||
                send == null || send.QuestEventRef == null || send.QuestEventRef.EventUID != FootprintsSeen ||
                graph.primeNode.outConnections.Count != 2 ||
                !LeadsTo(graph.primeNode, 0, quest) || !LeadsTo(graph.primeNode, 1, __instance) ||
                !LeadsTo(quest, 0, statement) || !LeadsTo(statement, 0, __instance)) return true;

            // Returning false skips the original OnExecute, so this __result is what the caller
            // receives. The graph is stopped with true passed as its argument.
            __result = Status.Success;
            graph.Stop(true);
            log.LogDebug("Completed the Heroic Peacemaker footprint clue at its terminal node.");
            return false;
        }

        private static bool LeadsTo(Node source, int index, Node destination)
        {
            // The bounds check runs first, so a missing connection at index yields false instead
            // of an out-of-range error. For example, with two connections on the prime node, index
            // 1 compares outConnections[1].targetNode with destination.
            return source.outConnections.Count > index && ReferenceEquals(source.outConnections[index].targetNode, destination);
        }
    }
}
