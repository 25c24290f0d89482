/*
 * Moves a spawned Shell Horror out of the persistent scene and into the active dungeon scene, so
 * the encounter's lifetime follows that scene. Install patches only when the donor assembly is
 * loaded exactly once and its file hash matches one of two accepted builds. It then attaches
 * OwnEncounterInScene as a postfix to the spawner's BuildOne, which inspects every Character that
 * method returns. Any lookup or patching failure unpatches this Harmony instance and logs a
 * warning instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AetherialEndeavorsFixes
{
    internal static class AbrassarShellHorrorLifetimeFix
    {
        private const string Area = "Abrassar_Dungeon4";
        /// <summary>
        /// Matched either exactly or as a prefix followed by an underscore, so Name + "_2" also
        /// qualifies but a longer name without the underscore does not.
        /// </summary>
        private const string Name = "ElattLurker_ShellHorror_NIxgJCDhDE2HlcU1YhW0Ww";
        private static ManualLogSource log;

        internal static void Install(string managed, ManualLogSource logger)
        {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.AbrassarShellHorrorLifetime");
            try
            {
                // Do not reference the donor API directly: at most one supported build is loaded.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a =>
                    a.GetName().Name == "Outward_Champions_of_Elatt" && File.Exists(a.Location));
                // With no donor loaded, or on a hash mismatch below, this returns quietly with
                // nothing patched. SingleOrDefault instead throws when two matching assemblies are
                // loaded, and that lands in the catch.
                if (assembly == null) return;
                using (var stream = File.OpenRead(assembly.Location))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Formats the hash as 64 lowercase hex characters without dashes, the form of
                    // the two literals it is compared against.
                    var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (hash != "f65129f3a639a3f439d4e7c17b90a91b8a61553e1d0dafa4896c5d89b3584dd8" &&
                        hash != "2a50e742d0eee9aeec686ac768b3ca1ea2828376477d7e9dd83e84739a03d895")
                        return;
                }
                var spawner = assembly.GetType("Champions_of_Elatt.NPCs.RitualEnemySpawner", true);
                var spawn = AccessTools.DeclaredMethod(spawner, "BuildOne",
                    new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(int[]),
                        typeof(Vector3), typeof(Vector3), typeof(bool) });
                // The postfix binds __result as a Character, so the return type is checked before
                // patching rather than failing later.
                if (spawn == null || spawn.ReturnType != typeof(Character)) throw new MissingMethodException(spawner.FullName, "BuildOne");
                // Set before patching, so the postfix never runs with a null logger.
                log = logger;
                harmony.Patch(spawn, postfix: new HarmonyMethod(typeof(AbrassarShellHorrorLifetimeFix), nameof(OwnEncounterInScene)));
                logger.LogInfo("Abrassar Shell Horror scene ownership repair ready.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                logger.LogWarning("Abrassar Shell Horror scene ownership repair could not start. " + ex);
            }
        }

        private static void OwnEncounterInScene(Character __result)
        {
            var scene = SceneManager.GetActiveScene();
            // Unity moves only root objects between scenes, hence the parent check. The
            // DontDestroyOnLoad test leaves alone characters already placed in a regular scene,
            // and the scene checks keep the move out of other areas and half-loaded scenes.
            if (!__result || scene.name != Area || !scene.isLoaded || __result.transform.parent ||
                __result.gameObject.scene.name != "DontDestroyOnLoad" ||
                (__result.name != Name && !__result.name.StartsWith(Name + "_", StringComparison.Ordinal))) return;
            SceneManager.MoveGameObjectToScene(__result.gameObject, scene);
            log.LogDebug("Moved the Abrassar Shell Horror from its persistent donor into the encounter scene.");
        }
    }
}
