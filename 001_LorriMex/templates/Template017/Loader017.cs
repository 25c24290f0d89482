using System;
using SideLoader;
using UnityEngine;

namespace AetherialInjected
{
    /// <summary>
    /// Copied into SideLoader by Repairs017.SideLoader (TemplateInjector016: static members only,
    /// no nested types, overloads, generic methods or constants).
    /// </summary>
    public static class Loader017
    {
        static Tag divine;

        /// <summary>
        /// Takes the place of pack.LoadAssetBundle(path) in AssetBundleCategory.LoadContent. A
        /// bundle that fails to load is logged and gives null, and the category goes on.
        /// </summary>
        public static AssetBundle Bundle(SLPack pack, string path)
        {
            try
            {
                return pack.LoadAssetBundle(path);
            }
            catch (Exception error)
            {
                SL.LogWarning("Could not load asset bundle " + path + ": " + error);
                return null;
            }
        }

        /// <summary>
        /// Takes the place of manager.GetStatusEffectPrefab(identifier) in
        /// SL_StatusEffect.Internal_DoesTargetExist: no manager yet, or no identifier, finds
        /// nothing.
        /// </summary>
        public static StatusEffect Probe(ResourcesPrefabManager manager, string identifier)
        {
            if (manager == null || string.IsNullOrEmpty(identifier)) return null;
            return manager.GetStatusEffectPrefab(identifier);
        }

        /// <summary>
        /// Called by CustomTags.GetTag(name) when neither a tag nor the crossbow fallback has that
        /// name: "Divine" gets one tag of that name, made once.
        /// </summary>
        public static bool DivineTag(string name, out Tag tag)
        {
            tag = null;
            if (name != "Divine") return false;
            if (divine == null) divine = new Tag { TagName = name };
            tag = divine;
            return true;
        }
    }
}
