/*
 * Keeps a minimap plugin's static SideLoader scene handler from running on, or staying attached
 * to, a destroyed minimap. The first Install hands the plugin id, a hash and the second Install to
 * LocalCoopOwnership.InstallPlugin. The second Install resolves the SideLoader event and the
 * minimap's handler into static fields, then patches Init and the handler. Init gains a
 * MinimapSubscription component whose OnDestroy unsubscribes the handler. The handler prefix skips
 * the call and unsubscribes when Unity reports the minimap destroyed.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    // Removes the minimap's SideLoader scene handler once its MonoBehaviour
    // is destroyed, and skips the handler for a destroyed minimap.
    internal static class MinimapSceneLifetimeFix
    {
        /// <summary>
        /// Both fields must be set before Unsubscribe runs. They are assigned and validated before
        /// either patch is applied.
        /// </summary>
        static EventInfo gameplayResumed;
        static MethodInfo onSceneLoaded;

        internal static void Install(string managed, ManualLogSource log)
        {
            if (!DonorSceneFixes.SupportedGame(managed))
            {
                return;
            }

            LocalCoopOwnership.InstallPlugin("com.mapmaker.outward.minimap",
                "52c66fb91deb2ac34e7bf22ce493fc45662263b4396ca0fa96374511994a566d", Install, log);
        }

        static void Install(Assembly assembly, Harmony harmony)
        {
            Type minimapScript = assembly.GetType("Minimap.MinimapScript", true);
            Type sideLoader = AccessTools.TypeByName("SideLoader.SL");
            gameplayResumed = sideLoader == null ? null : sideLoader.GetEvent("OnGameplayResumedAfterLoading",
                BindingFlags.Public | BindingFlags.Static);
            onSceneLoaded = AccessTools.DeclaredMethod(minimapScript, "SL_OnSceneLoaded", Type.EmptyTypes);
            // The handler must be a void method with no parameters, because it is later bound as a
            // delegate of the event's handler type.
            if (gameplayResumed == null || onSceneLoaded == null || onSceneLoaded.ReturnType != typeof(void))
            {
                throw new InvalidOperationException("Minimap scene hook changed.");
            }

            MethodInfo init = AccessTools.DeclaredMethod(minimapScript, "Init", new[] { typeof(Character) });
            harmony.Patch(init, new HarmonyMethod(typeof(MinimapSceneLifetimeFix), "Attach"));
            harmony.Patch(onSceneLoaded, new HarmonyMethod(typeof(MinimapSceneLifetimeFix), "MapStillExists"));
        }

        static void Attach(MonoBehaviour __instance)
        {
            // Checks Owner as well as the component type, so a repeated Init adds nothing, while a
            // second minimap on the same GameObject still gets its own subscription.
            foreach (MinimapSubscription subscription in __instance.GetComponents<MinimapSubscription>())
            {
                if (ReferenceEquals(subscription.Owner, __instance))
                {
                    return;
                }
            }

            MinimapSubscription lifetime = __instance.gameObject.AddComponent<MinimapSubscription>();
            lifetime.Owner = __instance;
        }

        static bool MapStillExists(MonoBehaviour __instance)
        {
            // Unity's boolean test is false for a destroyed object even though the C# reference is
            // still live; returning false skips the original handler.
            if (__instance)
            {
                return true;
            }
            Unsubscribe(__instance);
            return false;
        }

        internal static void Unsubscribe(MonoBehaviour map)
        {
            // Only a true null is skipped, so destroyed minimaps can still be unsubscribed.
            if (ReferenceEquals(map, null))
            {
                return;
            }
            // A delegate with the same target and method compares equal to the one the minimap
            // subscribed, so removing it from the static event (null target) detaches that
            // minimap's handler.
            Delegate handler = Delegate.CreateDelegate(gameplayResumed.EventHandlerType, map, onSceneLoaded);
            gameplayResumed.RemoveEventHandler(null, handler);
        }
    }

    internal sealed class MinimapSubscription : MonoBehaviour
    {
        internal MonoBehaviour Owner;

        void OnDestroy()
        {
            MinimapSceneLifetimeFix.Unsubscribe(Owner);
            Owner = null;
        }
    }
}
