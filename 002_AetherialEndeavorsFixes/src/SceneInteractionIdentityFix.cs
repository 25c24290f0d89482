/*
 * Replaces the UIDs of three interaction objects in two scenes with fixed identifiers just before
 * they register. Install looks up RegisterUID on EventActivator and InteractionTriggerBase, checks
 * the UID and registered-flag fields that each prefix binds, and prefixes both methods. Each
 * prefix does nothing once the instance is registered. Otherwise it rewrites the UID field only
 * when the current value, the instance type, the scene name and the full transform path all match.
 * The original RegisterUID then runs with the new value. AtPath supplies the exact path match.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AetherialEndeavorsFixes
{
    internal static class SceneInteractionIdentityFix
    {
        private const string MenuScene = "MainMenu_Empty";
        private const string MenuBoat = "_TitleScreenLoader/StartScreen_DEFED_B(Clone)/mdl_env_titleScreenDLC_B/Assets" +
            "/Vista/prf_env_calderaTowerBoatA/GetAwayFromBoat";
        private const string Quarters = "AntiqueField_Dungeon1";
        private const string OutsideCommutator = "Environment/AreaSwitches/commutator-Outside";

        internal static void Install(string managed, ManualLogSource log)
        {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.SceneInteractionIdentity");
            try
            {
                // The UID field name differs in case between the two types, so each is passed
                // explicitly. The prefixes bind them as ___m_uid and ___m_UID.
                var activator = RegisterMethod(typeof(EventActivator), "m_uid");
                var trigger = RegisterMethod(typeof(InteractionTriggerBase), "m_UID");
                harmony.Patch(activator, prefix: new HarmonyMethod(typeof(SceneInteractionIdentityFix), nameof(AssignActivator)));
                harmony.Patch(trigger, prefix: new HarmonyMethod(typeof(SceneInteractionIdentityFix), nameof(AssignTrigger)));
                log.LogInfo("Abandoned Living Quarters and title-screen interaction identity repairs ready.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Scene interaction identity repair could not start. " + ex);
            }
        }

        private static MethodInfo RegisterMethod(Type owner, string uidField)
        {
            // Both methods require this exact reset-then-assign contract. Refuse ambiguity after vanilla changes.
            var method = AccessTools.DeclaredMethod(owner, "RegisterUID", Type.EmptyTypes);
            var uid = AccessTools.DeclaredField(owner, uidField);
            var registered = AccessTools.DeclaredField(owner, "m_uidRegistered");
            if (method == null || uid == null || uid.FieldType != typeof(UID) || registered == null ||
                registered.FieldType != typeof(bool)) throw new InvalidOperationException("Interaction registration layout changed for " + owner.Name + ".");
            return method;
        }

        // UID.Path exact-matches instances, so each donor repair is sequence-gated by its exact transform suffix.
        private static bool AtPath(Transform node, string path)
        {
            // Walks upward: the last path segment is matched against node, the one before it
            // against node's parent, and so on.
            var segmentEnd = path.Length;
            while (node && segmentEnd > 0)
            {
                // Returns -1 for the first segment, which makes separator + 1 equal 0, the start
                // of the string.
                var separator = path.LastIndexOf('/', segmentEnd - 1);
                var length = segmentEnd - separator - 1;
                var name = node.name;
                if (length != name.Length ||
                    string.CompareOrdinal(path, separator + 1, name, 0, length) != 0) return false;
                node = node.parent;
                // Trace for "A/B" on B under a root A: segmentEnd 3 and separator 1 compare "B";
                // then segmentEnd 1 and separator -1 compare "A"; node becomes null and segmentEnd
                // 0.
                segmentEnd = Math.Max(0, separator);
            }
            // True only when every segment matched and nothing lies above the first one, so the
            // path must start at a scene root. An extra parent or a leftover segment fails.
            return segmentEnd == 0 && !node;
        }

        private static void AssignActivator(EventActivator __instance, ref UID ___m_uid, bool ___m_uidRegistered)
        {
            // Once registered, the field no longer feeds registration, so it is left untouched.
            if (___m_uidRegistered) return;
            var path = (string)___m_uid;
            // Each branch pairs one original UID with a type and an exact scene location. Any
            // other activator carrying the same UID keeps it.
            if (path == "9RppgJPQi0ixa7LjQY-zBQ" && __instance is InteractionActivator)
            {
                var scene = __instance.gameObject.scene;
                // The menu path is composed from MenuBoat plus the approach dialogue suffix, so
                // both boat repairs share one prefix string.
                if (scene.name == MenuScene && AtPath(__instance.transform,
                    MenuBoat + "/DialogueTemplate_Approach/NPC/InteractionActivatorSettings"))
                    ___m_uid = new UID("AEF.TitleBoat.Approach");
            }
            else if (path == "FE9CP5U1KUWWpGQ2qL1dsA" && __instance is InteractionActivatorCommutator)
            {
                var scene = __instance.gameObject.scene;
                if (scene.name == Quarters && AtPath(__instance.transform, OutsideCommutator))
                    ___m_uid = new UID("AEF.Quarters.Outside.Commutator");
            }
            else if (path == "tJyI_BrrB0id94tW5hT8vA" && __instance is InteractionActivator)
            {
                if (__instance.gameObject.scene.name == Quarters &&
                    AtPath(__instance.transform, OutsideCommutator + "/activator"))
                    ___m_uid = new UID("AEF.Quarters.Outside.Activator");
            }
        }

        private static void AssignTrigger(InteractionTriggerBase __instance, ref UID ___m_UID, bool ___m_uidRegistered)
        {
            // The access point may carry either of two names, so its own name is checked here and
            // the path is matched from its parent.
            if (___m_uidRegistered || (string)___m_UID != "qPhVyxvhgkGEWKlV8fT7ww" ||
                __instance.gameObject.scene.name != MenuScene ||
                (__instance.name != "InteractionAccessPoint" && __instance.name != "InteractionAccessPoint_qPhVy")) return;
            // This prefix returns nothing, so the original RegisterUID always runs afterwards and
            // reads the rewritten field.
            if (AtPath(__instance.transform.parent,
                MenuBoat + "/DialogueTemplate_Leave")) ___m_UID = new UID("AEF.TitleBoat.Leave");
        }
    }
}
