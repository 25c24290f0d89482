// Stand-in for NodeCanvas (shipped inside the game): graphs, nodes, tasks, dialogue trees and behaviour trees.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NodeCanvas.Framework
{
    /// <summary>
    /// Graph, node and blackboard types that hold plain state: ConnectNodes inserts one shared
    /// Connection into both nodes' lists, and a Blackboard returns the type's default for a missing
    /// or wrongly typed variable.
    /// </summary>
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
        public Blackboard localBlackboard { get; } = new Blackboard();

        /// <summary>Connects source to target at the given connection indices (-1: at the end).</summary>
        public Connection ConnectNodes(Node source, Node target, int sourceIndex, int targetIndex)
        {
            var connection = new Connection { sourceNode = source, targetNode = target };
            source.outConnections.Insert(sourceIndex < 0 ? source.outConnections.Count : sourceIndex, connection);
            target.inConnections.Insert(targetIndex < 0 ? target.inConnections.Count : targetIndex, connection);
            return connection;
        }
    }

    public class Variable { public string name; public Type varType; public object value; }

    public class Blackboard : IBlackboard
    {
        public Dictionary<string, Variable> variables { get; } = new Dictionary<string, Variable>();
        public Variable AddVariable(string name, Type type) { return variables[name] = new Variable { name = name, varType = type }; }
        public T GetValue<T>(string name) { Variable variable; return variables.TryGetValue(name, out variable) && variable.value is T ? (T)variable.value : default(T); }
    }

    public abstract class Node
    {
        public Graph graph { get; set; }
        public List<Connection> inConnections { get; set; } = new List<Connection>();
        public List<Connection> outConnections { get; set; } = new List<Connection>();
    }

    public class Connection { public Node sourceNode { get; set; } public Node targetNode { get; set; } }

    public abstract class GraphOwner : MonoBehaviour
    {
        public enum EnableAction { EnableBehaviour = 0, DoNothing = 1 }
        public EnableAction enableAction;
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
