// Stand-in for NodeCanvas (shipped inside the game): graphs, nodes, tasks, dialogue trees and behaviour trees.
using System.Collections.Generic;
using UnityEngine;

namespace NodeCanvas.Framework
{
    public enum Status { Failure = 0, Success = 1, Running = 2, Resting = 3, Error = 4, Optional = 5 }

    public interface IBlackboard { T GetValue<T>(string name); }

    public abstract class Task { public IBlackboard blackboard { get; set; } }
    public abstract class ActionTask : Task { }
    public abstract class ConditionTask : Task { }

    public abstract class Graph : ScriptableObject
    {
        public List<Node> allNodes { get; set; } = new List<Node>();
        public Node primeNode { get; set; }
        public bool isRunning { get; set; }
        public bool isPaused { get; set; }
        public void Stop(bool success) { isRunning = false; }
    }

    public abstract class Node
    {
        public Graph graph { get; set; }
        public List<Connection> inConnections { get; set; } = new List<Connection>();
        public List<Connection> outConnections { get; set; } = new List<Connection>();
    }

    public abstract class Connection { public Node targetNode { get; set; } }

    public abstract class GraphOwner : MonoBehaviour
    {
        public Graph graph { get; set; }
        public bool isRunning { get { return graph && graph.isRunning; } }
        public bool isPaused { get { return graph && graph.isPaused; } }
    }
}

namespace NodeCanvas.DialogueTrees
{
    using NodeCanvas.Framework;

    public class ConditionNode : Node
    {
        public ConditionTask condition { get; set; }
        protected Status OnExecute(Component agent, IBlackboard bb) { return Status.Failure; }
    }
    public class ActionNode : Node { public ActionTask action { get; set; } }
    public class Statement { public string meta { get; set; } }
    public class DialogueTreeExt : Graph { }
    public class StatementNodeExt : Node { public Statement statement { get; set; } }
    public class DialogueTreeController : GraphOwner { }
}

namespace NodeCanvas.Tasks.Actions
{
    public class SendQuestEvent : NodeCanvas.Framework.ActionTask { public QuestEventReference QuestEventRef { get; set; } }
}

namespace NodeCanvas.BehaviourTrees
{
    public class BehaviourTreeOwner : NodeCanvas.Framework.GraphOwner { public void StopBehaviour(bool success) { if (graph) graph.Stop(success); } }
}
