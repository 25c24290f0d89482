/*
 * Stops two optional plugins from adding their character component again when their Awake postfix
 * runs on a Character that already carries it. For each plugin, Protect finds its assembly,
 * requires an exact SHA-256 of the file, and resolves the component type and the plugin's static
 * void Postfix(Character); it then installs a prefix on that postfix. The resolved type is kept in
 * a static field that the matching prefix reads. A null type, from an absent, mismatched or
 * failing plugin, makes the prefix let the postfix run. Each plugin gets its own Harmony ID, so a
 * failure unpatches only that plugin's prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class ClonedCharacterComponentFix
    {
        /// <summary>
        /// Assigned only after Protect returns, so until then the prefix sees null and lets the
        /// plugin's postfix run.
        /// </summary>
        private static Type variables;
        private static Type attributes;

        internal static void Install(ManualLogSource log)
        {
            variables = Protect("TrainersOfAurai", "aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de",
                "Plugin+CharacterAwakePatch", "AuraiUtility.PlayerVariableComponent", nameof(AddVariables), log);
            attributes = Protect("CustomAttributes", "485fcf14e423ab05c9fcb903518ec7e9d2183feaf9c4afaa626848d2a2e9dc75",
                "CustomAttributes.CustomAttributesBase+CharacterAwakePatch", "CustomAttributes.CustomAttributeComponent",
                nameof(AddAttributes), log);
        }

        private static Type Protect(string assemblyName, string expectedHash, string patchName,
            string componentName, string guard, ManualLogSource log)
        {
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.ClonedCharacterComponent." + assemblyName);
            try
            {
                // Do not reference either plugin directly: Harmony's Character.Awake bind resolves all loaded plugins.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a =>
                    a.GetName().Name == assemblyName && File.Exists(a.Location));
                // Returning null leaves the plugin unpatched and its prefix permissive.
                if (assembly == null) return null;
                string hash;
                using (var stream = File.OpenRead(assembly.Location))
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (hash != expectedHash) return null;
                var component = assembly.GetType(componentName, true);
                var postfix = AccessTools.DeclaredMethod(assembly.GetType(patchName, true), "Postfix", new[] { typeof(Character) });
                // The prefix calls GetComponent with this type, so it must derive from Component.
                // The postfix must have exactly the static void shape the prefix is written
                // against.
                if (!typeof(Component).IsAssignableFrom(component) || postfix == null || !postfix.IsStatic ||
                    postfix.ReturnType != typeof(void)) throw new InvalidOperationException("Character component attachment changed.");
                // guard is the name of the prefix method in this class, passed with nameof from
                // Install.
                harmony.Patch(postfix, prefix: new HarmonyMethod(typeof(ClonedCharacterComponentFix), guard));
                log.LogInfo("Character component cloning repair ready for " + assemblyName + ".");
                return component;
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Character component cloning repair could not start for " + assemblyName + ". " + ex);
                return null;
            }
        }

        // Stop the mutator only around the duplicate-key crash. Do not delete the existing component every Awake.
        private static bool AddVariables(Character __0)
        {
            // __0 binds the postfix's first argument by position. Returning false skips the
            // plugin's postfix. A null or destroyed character, an unresolved type or a missing
            // component returns true, so the component is still added the first time.
            return !__0 || variables == null || !__0.GetComponent(variables);
        }

        private static bool AddAttributes(Character __0)
        {
            // Same rule as AddVariables, applied to the second plugin's component type.
            return !__0 || attributes == null || !__0.GetComponent(attributes);
        }
    }
}
