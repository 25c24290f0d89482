/*
 * Removes the HarmonyLib.HarmonyPatch attribute from two nested types of SharedRecipes.Plugin,
 * changing the Cecil module in place.
 */
using System.Linq;
using Mono.Cecil;

namespace LorriMex;

internal static class SharedRecipeSyncRepair
{
    internal static void Apply(ModuleDefinition module)
    {
        TypeDefinition plugin = module.GetType("SharedRecipes.Plugin");
        foreach (string name in new[]
        {
            "NetworkLEvelLoader_UnPauseGameplay",
            "CharacterRecipeKnowledge_LearnRecipe"
        })
        {
            // Single throws unless exactly one match exists, so a changed layout stops the repair
            // instead of skipping a type.
            TypeDefinition type = plugin.NestedTypes.Single(type => type.Name == name);
            CustomAttribute attribute = type.CustomAttributes.Single(
                a => a.AttributeType.FullName == "HarmonyLib.HarmonyPatch");
            type.CustomAttributes.Remove(attribute);
        }
    }
}
