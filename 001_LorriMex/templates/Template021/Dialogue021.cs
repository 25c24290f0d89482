using NodeCanvas.Framework;
using SideLoader;

namespace AetherialInjected
{
    /// <summary>
    /// Copied into SideLoader by Repairs021.SideLoader (TemplateInjector016: static members only,
    /// no nested types, overloads, generic methods or constants).
    /// </summary>
    public static class Dialogue021
    {
        /// <summary>
        /// Takes the place of Support.ConnectTrainer. The trainer's graph gets the "gInstigator"
        /// Character variable that the game's dialogue tasks read, as Repairs021.BankDialogue gives
        /// the bank's graph; then, for a trainer that has a skill tree, the nodes are connected.
        /// </summary>
        public static Connection ConnectTrainer(Graph graph, Node source, Node target, int sourceIndex, int targetIndex, SL_SkillTree skillTree)
        {
            graph.localBlackboard.AddVariable("gInstigator", typeof(Character));
            if (skillTree == null) return null;
            return graph.ConnectNodes(source, target, sourceIndex, targetIndex);
        }
    }
}
