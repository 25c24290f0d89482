using System;
using System.Collections.Generic;
using System.IO;

namespace AetherialInjected
{
    /// <summary>
    /// Copied into SideLoader by Repairs019.SideLoader (TemplateInjector016: static members only,
    /// no nested types, overloads, generic methods or constants).
    /// </summary>
    public static class Loader019
    {
        /// <summary>
        /// Takes the place of Loader016.TextureFiles(folder): the ".png" files, and none for a
        /// folder that does not exist.
        /// </summary>
        public static string[] TextureFiles(string folder)
        {
            var files = new List<string>();
            if (!Directory.Exists(folder)) return files.ToArray();
            foreach (var file in Directory.GetFiles(folder))
                if (file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) files.Add(file);
            return files.ToArray();
        }
    }
}
