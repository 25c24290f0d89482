/*
 * Loads as a BepInEx plugin that installs the mod's game fixes, logs a few diagnostics and passes
 * detectability stats to a thief equipment refresh. Awake stores the logger for the nested Harmony
 * patch classes, checks for a supported thief definition, initializes donor scene fixes and
 * applies every attributed patch in the assembly. It then calls a long list of installers; Start
 * calls a second list once Unity starts the component. The two diagnostic patches here only log,
 * never alter the patched call, and cap how often they repeat a message. The equipment patch acts
 * only while the thief definition check stands.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace AetherialEndeavorsFixes
{
    /// <summary>
    /// Soft dependencies make BepInEx load these plugins first when they are present, without
    /// requiring them.
    /// </summary>
    [BepInPlugin("Torletra.AetherialEndeavorsFixes.Runtime", "Aetherial Endeavors Fixes Runtime", "0.1.45")]
    [BepInDependency("Elatt.Champions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.merofos.outward.runicarsenal", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("modifamorphic.outward.transmorphic", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.spencer4792.bankofaurai", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("bluedom.sharedrecipes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("johbenji.npcweapons", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zenethian.holdtoaimbows", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class RuntimePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// True only when a thief definition with the expected digest was found and Awake's patch
        /// setup did not throw.
        /// </summary>
        private static bool enabledRepair;
        /// <summary>
        /// Static so the nested patch classes can log; they return early while it is still null.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// Sets a flag read elsewhere once the application starts quitting.
        /// </summary>
        private void OnApplicationQuit() { AudioTransitionDiagnostics.Quitting = true; }
        /// <summary>
        /// The empty Type array selects the parameterless SpellCast overload.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SpellCast), new Type[] { })]
        private static class CastingContext
        {
            private static string scene;
            private static readonly HashSet<string> seen = new HashSet<string>();
            // Harmony injects the private fields by name through the triple-underscore parameters.
            // The prefix returns void, so the original cast always runs.
            private static void Prefix(Character __instance, UnityEngine.GameObject ___m_castingEventReceiver, Skill ___m_lastUsedSkill)
            {
                // Logs only when the casting event receiver is missing.
                if (___m_castingEventReceiver || !__instance || log == null) return;
                try
                {
                    // A scene change empties the set, so each scene starts with fresh messages.
                    string current = SceneManagerHelper.ActiveSceneName; if (current != scene) { scene = current; seen.Clear(); }
                    string skill = ___m_lastUsedSkill ? ___m_lastUsedSkill.ItemID + " / " + ___m_lastUsedSkill.name : "none";
                    string key = __instance.GetInstanceID() + " / " + skill;
                    // Logs at most once per pair of actor instance and skill, and at most 24 pairs
                    // per scene. One actor casting the same skill three times logs once, and a
                    // 25th distinct pair is dropped until the scene changes.
                    if (seen.Count >= 24 || !seen.Add(key)) return;
                    log.LogInfo("Casting diagnostic: scene=" + current + ", actor=" + __instance.name + ", last skill=" + skill + ", position=" + __instance.transform.position + ". Animation has no casting receiver; no cast was changed or replayed.");
                }
                catch (Exception exception) { log.LogWarning("Casting diagnostic failed: " + exception); }
            }
        }
        /// <summary>
        /// Postfix on the string overload of GetStatusEffectPrefab; __0 is its argument and
        /// __result the returned prefab.
        /// </summary>
        [HarmonyPatch(typeof(ResourcesPrefabManager), nameof(ResourcesPrefabManager.GetStatusEffectPrefab), new[] { typeof(string) })]
        private static class StatusLookupContext
        {
            private static readonly HashSet<string> seen = new HashSet<string>();
            private static void Postfix(string __0, StatusEffect __result)
            {
                // A found status, non-null and not destroyed, needs no report.
                if (__result || log == null) return;
                // Only these seven identifiers are reported; other missing lookups stay silent.
                if (__0 != "Infuse Blood" && __0 != "Infuse Light" && __0 != "alchemicalExpansion-lifeRegeneration" && __0 != "alchemicalExpansion-manaRegeneration" && __0 != "alchemicalExpansion-unstableFlameEffect" && __0 != "alchemicalExpansion-SpeedUp25" && __0 != "CallElements") return;
                try
                {
                    // This set is never cleared, so each identifier is reported at most once per
                    // run.
                    if (!seen.Add(__0)) return;
                    // Skipping one frame leaves the postfix itself out, so the trace starts at the
                    // calling chain.
                    log.LogInfo("Status lookup diagnostic: " + __0 + " was not registered when requested. Caller: " + new System.Diagnostics.StackTrace(1, false));
                }
                catch (Exception exception) { log.LogWarning("Status lookup diagnostic failed: " + exception); }
            }
        }
        /// <summary>
        /// Unity calls Start after Awake, so these installers run after the patching and installers
        /// in Awake.
        /// </summary>
        private void Start()
        {
            SynchronizedNpcThreadFix.Install(BepInEx.Paths.ManagedPath, Logger);
            MonsoonLoreWalkerSpawnFix.Install(Logger);
            SharedRecipeCoop.Install(this, Logger);
            RemoteExplorerLanternPose.Install(BepInEx.Paths.ManagedPath, Logger);
            SpellslingerHitFix.Install(BepInEx.Paths.ManagedPath, Logger);
            InfusionParticleBindingFix.Install(BepInEx.Paths.ManagedPath, Logger);
            ReportedBergGuards.Install(BepInEx.Paths.ManagedPath, Logger);
            OnHitActorLifetimeFix.Install(BepInEx.Paths.ManagedPath, Logger);
            LocalCoopOwnership.Install(BepInEx.Paths.ManagedPath, Logger);
            LocalCoopOverlays.Install(BepInEx.Paths.ManagedPath, Logger);
            CrusaderTrainerFactionFix.Install(BepInEx.Paths.ManagedPath, Logger);
            MinimapSceneLifetimeFix.Install(BepInEx.Paths.ManagedPath, Logger);
            SharedStashCompatibility.Install(BepInEx.Paths.ManagedPath, Logger);
        }
        [HarmonyPatch(typeof(CharacterStats), nameof(CharacterStats.UpdateEquipmentStats))]
        private static class EquipmentRefresh
        {
            /// <summary>
            /// Harmony injects the owning character and two private Stat fields, which are passed
            /// on so Refresh works on them after the game recomputes equipment stats.
            /// </summary>
            private static void Postfix(CharacterStats __instance, Character ___m_character,
                Stat ___m_detectability, Stat ___m_visualDetectability)
            {
                // Read on every equipment update, so clearing the flag in Awake's catch disables
                // the patch even if it was already applied.
                if (!enabledRepair) return;
                try
                {
                    ThiefEquipment.Refresh(__instance, ___m_character, ___m_detectability,
                        ___m_visualDetectability);
                }
                catch (Exception exception)
                {
                    // Swallowed after logging, so the exception does not reach the caller of
                    // UpdateEquipmentStats.
                    log.LogError("Thief equipment update failed: " + exception);
                }
            }
        }
        private void Awake()
        {
            // Set first so the patches applied below can log.
            log = Logger;
            Logger.LogInfo("Running fixes runtime " + typeof(RuntimePlugin).Assembly.GetName().Version);
            // Added before the try, so the navigation diagnostics exist even if patching fails.
            gameObject.AddComponent<NavigationDiagnostics>().Log = Logger;
            try
            {
                // A failure here or in the next two calls skips PatchAll, leaving the nested
                // patches unapplied, and the catch turns the equipment fix off.
                enabledRepair = HasSupportedThief(Paths.PluginPath);
                DonorSceneFixes.Initialize(Paths.PluginPath, Paths.ManagedPath, Logger);
                JadeLichNavigationRetryFix.Install(Paths.ManagedPath, Logger);
                // Applies every HarmonyPatch-attributed class in this assembly, including the
                // three nested here.
                new Harmony("Torletra.AetherialEndeavorsFixes.Runtime").PatchAll(typeof(RuntimePlugin).Assembly);
                Logger.LogInfo(enabledRepair ? "Thief equipment fix ready." : "Thief equipment fix inactive: supported repaired definition not found.");
            }
            catch (Exception exception)
            {
                enabledRepair = false;
                Logger.LogError("Runtime patches could not start: " + exception);
            }
            // These installers sit outside the try and run whether or not the patches above
            // started.
            LanternLifetimeFix.Install(Paths.ManagedPath, Logger);
            TrainerIdentityFix.Install(Paths.ManagedPath, Logger);
            BergTrainerIdentityFix.Install(Paths.ManagedPath, Logger);
            MendicantsCompatibility.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            RunicBarrierCompatibility.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            LeylineRuneCompatibility.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            AudioTransitionDiagnostics.Install(Paths.ManagedPath, Logger);
            BunshinLifetimeFix.Install(Paths.ManagedPath, Logger);
            ChampionsAudioLifetimeFix.Install(Paths.ManagedPath, Logger);
            ChampionsSplitAudioPoolFix.Install(Paths.ManagedPath, Logger);
            ReportedStartupDataFix.Install(Logger);
            GatheringNotificationFix.Install(Paths.ManagedPath, Logger);
            BasicInteractionLifetimeFix.Install(Paths.ManagedPath, Logger);
            QuickSlotLoadFix.Install(Paths.ManagedPath, Logger);
            SerializedStatusLookupFix.Install(Paths.ManagedPath, Logger);
            JoinSynchronizationFix.Install(Paths.ManagedPath, Logger);
            HomingProjectileTargetFix.Install(Paths.ManagedPath, Logger);
            SceneExitFix.Install(Paths.ManagedPath, Logger);
            DefeatScenarioStateFix.Install(Paths.ManagedPath, Logger);
            EffectTypeRegistrationFix.Install(Paths.ManagedPath, Logger);
            AbrassarCommutatorIdentityFix.Install(Paths.ManagedPath, Logger);
            ShellHorrorCoopStatsFix.Install(Paths.ManagedPath, Logger);
            AbrassarShellHorrorLifetimeFix.Install(Paths.ManagedPath, Logger);
            SceneInteractionIdentityFix.Install(Paths.ManagedPath, Logger);
            ClonedCharacterComponentFix.Install(Logger);
            HeroicPeacemakerFootprintsFix.Install(Paths.ManagedPath, Logger);
            GrenadeImpactLaunchFix.Install(Paths.ManagedPath, Logger);
            PressurePlateInitializationFix.Install(Paths.ManagedPath, Logger);
            AiHostilityTrackingFix.Install(Paths.ManagedPath, Logger);
            SaveSnapshotPathFix.Install(Paths.ManagedPath, Logger);
            OrstenStockFix.Install(Logger);
            ShopFocusLifetimeFix.Install(Paths.ManagedPath, Logger);
            FrozenVanguardAvatarIconFix.Install(Logger);
            TrainerPrerequisiteFix.Install(Paths.PluginPath, Logger);
            ReportedInfusionFixes.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            MassaAlbaCompatibility.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            DisintegrateCompatibility.Install(Logger);
            ElementalArmoryRecipeCompatibility.Install(Logger);
            ReportedRecipeCompatibility.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            TransmorphicVisualPoolFix.Install(Paths.ManagedPath, Logger);
            RunicChakramVisibilityFix.Install(Paths.ManagedPath, Logger);
            NpcWeaponDropNameFix.Install(Paths.ManagedPath, Logger);
            ChampionsTextureSlotFix.Install(Paths.ManagedPath, Logger);
            ReportedRuntimeLifetimeFixes.Install(Paths.ManagedPath, Logger);
            SceneRetentionFix.Install(Paths.ManagedPath, Logger);
            SplitScreenCompatibility.Install(Paths.ManagedPath, Logger);
            BladefallBoonFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            AvatarPrerequisiteCleanup.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            AvatarEarthnationImpactFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            FeatherweightTagFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            WarlockSigilFallback.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            AvatarBoonReferenceFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            WarlockProtectionFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            WarlockDevourSoulMana.Install(Paths.ManagedPath, Logger);
            NinjutsuAttackFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            BladefallDamageSourceFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            GoldenVowBoonFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            AnimationEventCopyFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            StatusActivationVisualFix.Install(Paths.ManagedPath, Logger);
            ImpactResistanceCap.Install(Paths.ManagedPath, Logger);
            SpellbindVisualOwnershipFix.Install(Paths.ManagedPath, Logger);
            JinxVisualFix.Install(Logger);
            QuickDrawStatusDataFix.Install(Paths.PluginPath, Paths.ManagedPath, Logger);
            // Added last and given the plugin's configuration.
            gameObject.AddComponent<StartupOptimizer>().Initialize(Logger, Config);
        }
        private static bool HasSupportedThief(string directory)
        {
            foreach (string file in Directory.GetFiles(directory, "-30442_ Thief.xml"))
            {
                // Reparse-point files are ignored. The first other file with the expected digest
                // ends the whole search with true.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                using (FileStream stream = File.OpenRead(file))
                using (SHA256 hash = SHA256.Create())
                    if (BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() ==
                        "42652e4c9a5f3acaea53852bda2e519de7647caeae1620192a3bc82a43c4c4a8") return true;
            }
            // Recurses into subfolders except those ending .disabled or .old and reparse points;
            // the starting folder's own attributes are not checked. I/O exceptions are not caught
            // here and reach Awake's catch.
            foreach (string child in Directory.GetDirectories(directory))
                if (!child.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) &&
                    !child.EndsWith(".old", StringComparison.OrdinalIgnoreCase) &&
                    (File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0 && HasSupportedThief(child)) return true;
            // Reached only when no searched folder in the tree holds a matching file.
            return false;
        }
    }
}
