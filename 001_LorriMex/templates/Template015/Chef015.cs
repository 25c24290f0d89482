using System;
using System.Collections.Generic;
using SideLoader;
using UnityEngine;

namespace AetherialInjected
{
    /// <summary>
    /// Copied into SideLoader by Repairs015.SideLoader (TemplateInjector015: static members only,
    /// no nested types, overloads, generic methods or constants). Repairs016 renames the two chef
    /// pack names below, so each stays a single literal.
    /// </summary>
    public static class Chef015
    {
        /// <summary>
        /// Takes the place of textures.TryGetValue(name, out texture) in SL_SkillTree.CreateSchool,
        /// with the tree last. A tree from one of the two chef packs also finds its school textures
        /// in either chef pack.
        /// </summary>
        public static bool Texture(Dictionary<string, Texture2D> textures, string name, out Texture2D texture, SL_SkillTree tree)
        {
            if (textures.TryGetValue(name, out texture)) return true;
            string[] chefPacks = { "Ironpetal-Ironpetal_Cooking_Master", "quietfern-Cooking_Master" };
            if (tree == null || Array.IndexOf(chefPacks, tree.SLPackName) < 0) return false;
            foreach (var packName in chefPacks)
            {
                var pack = SL.GetSLPack(packName);
                if (pack != null && pack.Texture2D.TryGetValue(name, out texture)) return true;
            }
            return false;
        }
    }
}
