/*
 * Adds two runtime Harmony patch sets; each installs only after its checks pass and removes its
 * patches on failure. RunicChakramVisibilityFix verifies the RunicArsenal assembly's SHA-256 and
 * then prefixes its renderer classifier and its visual cleanup. A character's current left-hand
 * model, when it is not the runic chakram, is then neither classified as the chakram nor hidden.
 * JadeLichNavigationRetryFix transpiles CharacterAI.Update and routes its single NavMeshAgent
 * enable site through SetGroundedAgent. For one specific merchant standing away from any
 * navigation surface, that method clears movement data instead of enabling the agent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace AetherialEndeavorsFixes
{
    internal static class RunicChakramVisibilityFix
    {
        /// <summary>
        /// Harmony ID for this patch set; UnpatchSelf removes only the patches registered under it.
        /// </summary>
        private const string Owner = "Torletra.AetherialEndeavorsFixes.RunicChakramVisibility";
        private const string SupportedRunicArsenal = "a922fe8c8c922598ab50c0925415d01c94b1eaf0906e5ed9598ec32ed8593be7";
        /// <summary>
        /// Item ID of the runic chakram, compared against the visual, origin and equipment IDs.
        /// </summary>
        private const int RunicChakram = -2525260;

        internal static void Install(string managed, ManualLogSource log)
        {
            Harmony harmony = new Harmony(Owner);
            try
            {
                // This return is inside the try, so the harmony instance stays unused and nothing
                // is patched.
                if (!DonorSceneFixes.SupportedGame(managed)) return;
                Assembly arsenal = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetName().Name == "RunicArsenal");
                if (arsenal == null) return;
                string hash;
                // Computes the hash inline, in the same lowercase hex form as
                // SupportedRunicArsenal.
                using (FileStream source = File.OpenRead(arsenal.Location))
                using (SHA256 sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
                if (hash != SupportedRunicArsenal)
                {
                    log.LogWarning("Runic chakram visibility compatibility inactive: unsupported Runic Arsenal file.");
                    return;
                }

                // Both methods are looked up by name and exact parameter types; AccessTools.Method
                // returns null when a method is absent, which is checked below.
                MethodInfo classifier = AccessTools.Method(
                    arsenal.GetType("RunicArsenal.RunicArsenalPlugin", true),
                    "IsRunicChakramRenderer", new[] { typeof(UnityEngine.Renderer) });
                MethodInfo cleanup = AccessTools.Method(
                    arsenal.GetType("RunicArsenal.RunicArsenalPlugin", true),
                    "SafeHideVisual", new[] { typeof(ItemVisual) });
                // The prefixes rely on these signatures: a bool result they can override and a
                // void cleanup they can skip.
                if (classifier == null || !classifier.IsStatic || classifier.ReturnType != typeof(bool))
                    throw new InvalidOperationException("Unexpected Runic Arsenal renderer classifier.");
                if (cleanup == null || !cleanup.IsStatic || cleanup.ReturnType != typeof(void))
                    throw new InvalidOperationException("Unexpected Runic Arsenal visual cleanup.");

                harmony.Patch(classifier, prefix: new HarmonyMethod(
                    typeof(RunicChakramVisibilityFix), "ProtectEquippedVisual"));
                harmony.Patch(cleanup, prefix: new HarmonyMethod(
                    typeof(RunicChakramVisibilityFix), "ProtectReplacementVisual"));
                log.LogInfo("Runic chakram visibility compatibility ready: cleanup preserves the current non-runic off-hand model.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Runic chakram visibility compatibility inactive; original cleanup retained. " + ex);
            }
        }

        /// <summary>
        /// __0 binds to the classifier's first argument, the renderer. Setting __result to false
        /// and returning false declares the renderer not part of the chakram and skips the
        /// classifier. That happens when the renderer's ItemVisual carries another item's ID, or
        /// carries ID 0 without a VisualPoolOrigin naming the chakram, or when the renderer lies
        /// under the current non-runic left-hand visual.
        /// </summary>
        private static bool ProtectEquippedVisual(UnityEngine.Renderer __0, ref bool __result)
        {
            if (!__0) return true;
            ItemVisual visual = __0.GetComponentInParent<ItemVisual>();
            VisualPoolOrigin origin = visual ? visual.GetComponent<VisualPoolOrigin>() : null;
            // Example: ItemID 0 with an origin whose SourceItemID is -2525260 counts as the
            // chakram's visual and is not attributed elsewhere, whereas ItemID 0 with no origin is
            // attributed elsewhere.
            bool attributed = visual && visual.ItemID != RunicChakram
                && (visual.ItemID != 0 || !origin || origin.SourceItemID != RunicChakram);
            if (!attributed && !IsCurrentNonRunicVisual(__0.transform)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Skips SafeHideVisual by returning false only when the visual belongs to the character's
        /// current non-runic left-hand model; a null visual or any other visual lets SafeHideVisual
        /// run.
        /// </summary>
        private static bool ProtectReplacementVisual(ItemVisual __0)
        {
            return !__0 || !IsCurrentNonRunicVisual(__0.transform);
        }

        /// <summary>
        /// Returns true only if the transform is inside the CurrentVisual of its character's
        /// left-hand equipment and that equipment is not the runic chakram. No character, an empty
        /// left hand, or the chakram in hand gives false.
        /// </summary>
        private static bool IsCurrentNonRunicVisual(Transform transform)
        {
            Character character = transform.GetComponentInParent<Character>();
            if (!character) return false;
            Equipment left = character.LeftHandEquipment;
            if (!left || left.ItemID == RunicChakram) return false;
            ItemVisual current = left.CurrentVisual;
            return current && transform.IsChildOf(current.transform);
        }
    }

    internal static class JadeLichNavigationRetryFix
    {
        private const string Owner = "Torletra.AetherialEndeavorsFixes.JadeLichNavigationRetry";
        private const string Scene = "Hallowed_Dungeon4_Interior";
        private const string UID = "8sjFFBPMvkuJcrcyIYs-KA";
        private static ManualLogSource log;
        /// <summary>
        /// Limits the skip message to one log line per process.
        /// </summary>
        private static bool reported;
        /// <summary>
        /// Open-instance delegate to CharacterAI.ClearMovementData, built once so that each call
        /// avoids reflection.
        /// </summary>
        private static Action<CharacterAI> clearMovement;

        /// <summary>
        /// log is assigned before the game check so that SetGroundedAgent can log, and
        /// SetGroundedAgent still tests it for null. A missing ClearMovementData makes
        /// CreateDelegate throw before any patch is made.
        /// </summary>
        internal static void Install(string managed, ManualLogSource logger)
        {
            log = logger;
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            Harmony harmony = new Harmony(Owner);
            try
            {
                clearMovement = (Action<CharacterAI>)Delegate.CreateDelegate(typeof(Action<CharacterAI>),
                     AccessTools.Method(typeof(CharacterAI), "ClearMovementData"));
                harmony.Patch(AccessTools.Method(typeof(CharacterAI), "Update"),
                    transpiler: new HarmonyMethod(typeof(JadeLichNavigationRetryFix), "Rewrite"));
                log.LogInfo("Jade Lich merchant navigation retry guard ready.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Jade Lich navigation retry guard inactive; original behavior retained. " + ex);
            }
        }

        private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> result = new List<CodeInstruction>(input);
            MethodInfo setter = AccessTools.PropertySetter(typeof(Behaviour), "enabled");
            FieldInfo agent = AccessTools.Field(typeof(CharacterAI), "m_navMeshAgent");
            int hooks = 0;
            // Looks for the three-instruction pattern of loading m_navMeshAgent, pushing the
            // constant 1 and calling the Behaviour.enabled setter; starting at 2 keeps i - 2 in
            // range. Only the short ldc.i4.1 form of the constant matches.
            for (int i = 2; i < result.Count; i++)
            {
                if (!result[i].Calls(setter) || result[i - 1].opcode != OpCodes.Ldc_I4_1
                    || !result[i - 2].LoadsField(agent)) continue;
                // The static SetGroundedAgent(NavMeshAgent, bool) consumes the same two stack
                // values the instance setter did, so only the call target changes.
                result[i].opcode = OpCodes.Call;
                result[i].operand = AccessTools.Method(typeof(JadeLichNavigationRetryFix), "SetGroundedAgent");
                hooks++;
            }
            // Refuse to install if the game ever changes this intentionally narrow site.
            if (hooks != 1) throw new InvalidOperationException("Unexpected grounded navigation enable sites: " + hooks);
            return result;
        }

        /// <summary>
        /// Identifies one merchant by scene, object name prefix, living state, exact UID and
        /// faction, plus a parent named _Statics and a root named AISquadManagerStructure; all of
        /// these must hold.
        /// </summary>
        private static bool MatchesMerchant(NavMeshAgent agent)
        {
            if (!agent || agent.gameObject.scene.name != Scene || !agent.name.StartsWith("LichJade_", StringComparison.Ordinal)) return false;
            Character character = agent.GetComponent<Character>();
            return character && character.Alive && character.UID.ToString() == UID
                && character.Faction == Character.Factions.Narcomancers
                && agent.transform.parent && agent.transform.parent.name == "_Statics"
                && agent.transform.root.name == "AISquadManagerStructure";
        }

        private static bool HasSurface(NavMeshAgent agent)
        {
            NavMeshHit sample;
            NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            // The search radius is twice the agent height but at least 2: a height of 1.8 gives
            // 3.6, and a height of 0.5 gives 2. The filter limits hits to the agent's own type and
            // areas.
            return NavMesh.SamplePosition(agent.transform.position, out sample, Mathf.Max(2.0f, agent.height * 2.0f), filter);
        }

        // Only the known merchant without a nearby navigation surface skips the
        // failed agent enable and has its movement data cleared instead.
        private static void SetGroundedAgent(NavMeshAgent agent, bool enabled)
        {
            // Short-circuiting runs MatchesMerchant and the NavMesh query only for calls that
            // would turn a disabled agent on.
            if (enabled && agent && !agent.enabled && MatchesMerchant(agent) && !agent.isOnNavMesh && !HasSurface(agent))
            {
                clearMovement.Invoke(agent.GetComponent<CharacterAI>());
                if (!reported && log != null)
                {
                    reported = true;
                    log.LogInfo("Jade Lich merchant has no nearby matching navigation surface; deferred its failed grounded-agent enable retry.");
                }
            }
            else agent.enabled = enabled;
        }
    }
}
