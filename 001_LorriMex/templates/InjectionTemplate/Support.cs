using System;
using System.Collections.Generic;
using System.IO;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace AetherialInjected
{
    /// <summary>
    /// Copied into SideLoader by ExtraRepairs.InjectSupport, which rewrites five calls to these
    /// methods. Each takes the place of the call it replaces, on the same stack. The injector copies
    /// only fields, methods, bodies and exception handlers, so this type keeps to static members,
    /// with no nested types (no lambdas), overloads, generic methods or constants.
    /// </summary>
    public static class Support
    {
        static Dictionary<string, AssetBundle> bundles;

        /// <summary>
        /// Directory.GetDirectories(path) without the folders set aside as ".old" or ".disabled",
        /// which the preloader does not scan either.
        /// </summary>
        public static string[] PackDirectories(string path)
        {
            var packs = new List<string>();
            foreach (var directory in Directory.GetDirectories(path))
                if (!directory.EndsWith(".old", StringComparison.OrdinalIgnoreCase) && !directory.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
                    packs.Add(directory);
            return packs.ToArray();
        }

        /// <summary>
        /// The pack name of a folder: its name without a mod manager's "Author-" prefix, in lower
        /// case, so "quietfern-Cooking_Master" and "Cooking_Master" both give "cooking_master".
        /// </summary>
        public static string PackFolderName(string path)
        {
            var name = Path.GetFileName(path);
            return name.Substring(name.IndexOf('-') + 1).ToLowerInvariant();
        }

        /// <summary>
        /// graph.ConnectNodes(source, target, sourceIndex, targetIndex) for a trainer that has a
        /// skill tree. A trainer without one gets no connection (null).
        /// </summary>
        public static Connection ConnectTrainer(Graph graph, Node source, Node target, int sourceIndex, int targetIndex, SL_SkillTree skillTree)
        {
            if (skillTree == null) return null;
            return graph.ConnectNodes(source, target, sourceIndex, targetIndex);
        }

        /// <summary>
        /// AssetBundle.LoadFromFile(path), once per file: a second load of the same file gets the
        /// bundle already loaded.
        /// </summary>
        public static AssetBundle LoadScrollBundle(string path)
        {
            if (bundles == null) bundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
            var full = Path.GetFullPath(path);
            AssetBundle bundle;
            if (!bundles.TryGetValue(full, out bundle) || !bundle)
                bundles[full] = bundle = AssetBundle.LoadFromFile(path);
            return bundle;
        }

        /// <summary>
        /// textures[name], or an empty list for a material with no textures of its own.
        /// </summary>
        public static List<Texture2D> MaterialTextures(Dictionary<string, List<Texture2D>> textures, string name)
        {
            List<Texture2D> list;
            return textures.TryGetValue(name, out list) ? list : new List<Texture2D>();
        }
    }
}
