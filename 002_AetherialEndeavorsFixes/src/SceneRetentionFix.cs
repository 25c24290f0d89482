/*
 * Ties scene resources that would otherwise outlive their owners to those owners, so they are
 * destroyed with them. Install checks the game build and the AI ownership field, then applies four
 * Harmony patches, and unpatches all of them if any step throws. A transpiler on
 * AISCombatMelee.Init reports each positioning instance it stores, and OwnPositioning files it in
 * an OwnedAIPositioning component on the owning CharacterAI. CharacterAI.OnDestroy releases that
 * component. Detached map marker label holders are recorded in OwnedMapMarkerLabel after
 * AppliedPos and destroyed when MapDisplay.Clear runs or when the marker itself is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class SceneRetentionFix
    {
        private const string Owner = "Torletra.AetherialEndeavorsFixes.SceneRetention";
        /// <summary>
        /// Read by OwnPositioning to find the CharacterAI behind a combat state; Install refuses to
        /// patch unless it exists and is typed CharacterAI.
        /// </summary>
        private static readonly FieldInfo StateOwner = AccessTools.Field(typeof(AIState), "m_characterAI");

        internal static void Install(string managed, ManualLogSource log)
        {
            var harmony = new Harmony(Owner);
            // Clearing this Harmony id first means calling Install again replaces the earlier
            // patches instead of stacking duplicates.
            harmony.UnpatchSelf();
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) throw new InvalidOperationException("Unsupported native game build.");
                if (StateOwner == null || StateOwner.FieldType != typeof(CharacterAI))
                    throw new InvalidOperationException("AI ownership field changed.");
                harmony.Patch(AccessTools.Method(typeof(AISCombatMelee), "Init", new[] { typeof(CharacterAI) }),
                    transpiler: new HarmonyMethod(typeof(SceneRetentionFix), nameof(TrackNativeFactories)));
                harmony.Patch(AccessTools.Method(typeof(CharacterAI), "OnDestroy"),
                    prefix: new HarmonyMethod(typeof(SceneRetentionFix), nameof(ReleaseDestroyedAI)));
                harmony.Patch(AccessTools.Method(typeof(MapMarkerSimpleDisplay), "AppliedPos"),
                    postfix: new HarmonyMethod(typeof(SceneRetentionFix), nameof(TrackMapLabel)));
                harmony.Patch(AccessTools.Method(typeof(MapDisplay), "Clear"),
                    prefix: new HarmonyMethod(typeof(SceneRetentionFix), nameof(ReleaseStaticLabels)));
                log.LogInfo("Scene resource lifetime repairs ready: release owned AI positioning instances and detached map labels when their owners are destroyed.");
            }
            catch (Exception exception)
            {
                // Harmony runs the transpiler inside Patch, so its layout check also lands here,
                // and any patches already applied are removed.
                harmony.UnpatchSelf();
                log.LogWarning("Scene resource lifetime repairs inactive; original behavior retained. " + exception);
            }
        }

        /// <summary>
        /// Expects exactly two stores to m_positioningModule: the first must come right after
        /// CreateInstance&lt;AIPositioning&gt;(), the second after CreateInstance(Type) followed by
        /// isinst AIPositioning. After each store it inserts this, this.m_positioningModule and a
        /// call to OwnPositioning, which leaves the stack as it was.
        /// </summary>
        private static IEnumerable<CodeInstruction> TrackNativeFactories(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var field = AccessTools.Field(typeof(AISCombatMelee), "m_positioningModule");
            var stores = code.Select((c, i) => new { c, i })
                .Where(x => x.c.opcode == OpCodes.Stfld && Equals(x.c.operand, field))
                .Select(x => x.i)
                .ToArray();
            var createGeneric = AccessTools.GetDeclaredMethods(typeof(ScriptableObject))
                .Single(m => m.Name == "CreateInstance" && m.IsGenericMethodDefinition)
                .MakeGenericMethod(typeof(AIPositioning));
            var createByType = AccessTools.Method(typeof(ScriptableObject), "CreateInstance", new[] { typeof(Type) });
            if (field == null || field.FieldType != typeof(AIPositioning) || stores.Length != 2 ||
                !code[stores[0] - 1].Calls(createGeneric) ||
                code[stores[1] - 1].opcode != OpCodes.Isinst || !Equals(code[stores[1] - 1].operand, typeof(AIPositioning)) ||
                !code[stores[1] - 2].Calls(createByType))
                throw new InvalidOperationException("Native positioning factory layout changed.");
            // Inserting at the later index first keeps the earlier index valid; with stores at 10
            // and 20, code goes in after 20, then after 10.
            foreach (var index in stores.Reverse())
                code.InsertRange(index + 1, new[] {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, field),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SceneRetentionFix), nameof(OwnPositioning)))
                });
            return code;
        }

        private static void OwnPositioning(AISCombatMelee state, AIPositioning instance)
        {
            // Returns early when the just-stored instance is the same object that
            // state.PositioningModule returns.
            if (!state || !instance || ReferenceEquals(instance, state.PositioningModule)) return;
            var owner = StateOwner.GetValue(state) as CharacterAI;
            if (!owner) return;
            // Only a tracker whose Owner is this AI is reused; a released tracker has a null
            // Owner, so a fresh one is added.
            var tracker = owner.GetComponents<OwnedAIPositioning>().FirstOrDefault(x => ReferenceEquals(x.Owner, owner));
            if (!tracker)
            {
                tracker = owner.gameObject.AddComponent<OwnedAIPositioning>();
                tracker.Owner = owner;
            }
            // Keyed by the state's instance ID, so when the same state stores a second instance,
            // Bind destroys the first.
            tracker.Bind(state.GetInstanceID(), instance);
        }

        /// <summary>
        /// Prefix, so the positioning instances are destroyed before the native OnDestroy body
        /// runs.
        /// </summary>
        private static void ReleaseDestroyedAI(CharacterAI __instance)
        {
            if (!__instance) return;
            foreach (var tracker in __instance.GetComponents<OwnedAIPositioning>())
                if (ReferenceEquals(tracker.Owner, __instance)) tracker.Release();
        }

        private static void TrackMapLabel(MapMarkerSimpleDisplay __instance)
        {
            // Adopts the holder only when it sits directly under the map's marker text holder,
            // contains this marker's TextHolder, is not the marker's own transform and has the
            // marker's name.
            if (!__instance || !__instance.SeperateHolder || !__instance.TextHolder || !MapDisplay.Instance) return;
            var holder = __instance.SeperateHolder;
            if (holder.parent != MapDisplay.Instance.MarkerTextHolder ||
                __instance.TextHolder.transform.parent != holder || holder == __instance.transform || holder.name != __instance.name) return;
            var tracker = __instance.GetComponent<OwnedMapMarkerLabel>();
            if (!tracker) tracker = __instance.gameObject.AddComponent<OwnedMapMarkerLabel>();
            tracker.Bind(holder);
        }

        /// <summary>
        /// Harmony fills this parameter from MapDisplay's private static marker list, and as a
        /// prefix it destroys their label holders before Clear runs.
        /// </summary>
        private static void ReleaseStaticLabels(List<MapMarkerSimpleDisplay> ___m_staticMarkers)
        {
            foreach (var marker in ___m_staticMarkers)
                if (marker)
                {
                    var label = marker.GetComponent<OwnedMapMarkerLabel>();
                    if (label) label.Release();
                }
        }
    }

    /// <summary>
    /// Lives on the AI's GameObject and maps each combat state's instance ID to the positioning
    /// instance it owns.
    /// </summary>
    internal sealed class OwnedAIPositioning : MonoBehaviour
    {
        internal CharacterAI Owner;
        private readonly Dictionary<int, AIPositioning> instances = new Dictionary<int, AIPositioning>();

        internal void Bind(int stateID, AIPositioning value)
        {
            AIPositioning old;
            // Rebinding the same object keeps it alive; only a different, still-live predecessor
            // is destroyed.
            if (instances.TryGetValue(stateID, out old) && old && !ReferenceEquals(old, value)) Destroy(old);
            instances[stateID] = value;
        }

        internal void Release()
        {
            foreach (var item in instances.Values) if (item) Destroy(item);
            instances.Clear();
            // Clearing Owner stops OwnPositioning and ReleaseDestroyedAI from matching this
            // tracker again.
            Owner = null;
        }

        /// <summary>
        /// Also frees the instances when the component or its GameObject is destroyed; a second
        /// Release finds the dictionary empty.
        /// </summary>
        private void OnDestroy() { Release(); }
    }

    internal sealed class OwnedMapMarkerLabel : MonoBehaviour
    {
        private RectTransform holder;

        internal void Bind(RectTransform value)
        {
            if (holder && !ReferenceEquals(holder, value)) Destroy(holder.gameObject);
            holder = value;
        }

        private void OnDestroy() { Release(); }

        internal void Release()
        {
            // The field is cleared before Destroy, so a later Release or OnDestroy finds nothing
            // left to destroy twice.
            var value = holder;
            holder = null;
            if (value) Destroy(value.gameObject);
        }
    }
}
