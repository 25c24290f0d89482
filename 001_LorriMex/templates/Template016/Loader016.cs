using System;
using System.Collections.Generic;
using System.IO;

namespace AetherialInjected
{
    /// <summary>
    /// Copied into SideLoader by Repairs016.SideLoader (TemplateInjector016: static members only,
    /// no nested types, overloads, generic methods or constants).
    /// </summary>
    public static class Loader016
    {
        static Tag crossbow;

        /// <summary>
        /// Takes the place of type.Name.Substring(3, type.Name.Length - 3) in
        /// Serializer.GetGameType: the "SL_" prefix is cut only where the name has it.
        /// </summary>
        public static string GameTypeName(Type type)
        {
            var name = type.Name;
            return name.StartsWith("SL_", StringComparison.Ordinal) ? name.Substring(3) : name;
        }

        /// <summary>
        /// Takes the place of Directory.GetFiles(folder) in SL_Item.GetTexturesFromFolder: only
        /// the ".png" files, the texture files that SideLoader reads.
        /// </summary>
        public static string[] TextureFiles(string folder)
        {
            var files = new List<string>();
            foreach (var file in Directory.GetFiles(folder))
                if (file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) files.Add(file);
            return files.ToArray();
        }

        /// <summary>
        /// Called by CustomTags.GetTag(name) when no tag has that name: "Crossbow" gets one tag of
        /// that name, made once.
        /// </summary>
        public static bool CrossbowTag(string name, out Tag tag)
        {
            tag = null;
            if (name != "Crossbow") return false;
            if (crossbow == null) crossbow = new Tag { TagName = name };
            tag = crossbow;
            return true;
        }
    }
}
