/*
 * Adds a prefix to ShopMenu.DelayedFocus that lets the method run only while OpenMerchant is set,
 * and skips it otherwise. As in the other installers, DonorSceneFixes.SupportedGame must accept
 * the managed argument, and a setup error removes this Harmony id's patches and logs a warning.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace AetherialEndeavorsFixes {
    internal static class ShopFocusLifetimeFix {
        internal static void Install(string managed, ManualLogSource log) {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.ShopFocusLifetime");
            try {
                MethodInfo method = AccessTools.DeclaredMethod(typeof(ShopMenu), "DelayedFocus", Type.EmptyTypes);
                if (method == null) throw new MissingMethodException("ShopMenu", "DelayedFocus");
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(ShopFocusLifetimeFix), nameof(HasOpenMerchant)));
                log.LogInfo("Shop quick-close focus repair ready.");
            } catch (Exception exception) {
                harmony.UnpatchSelf();
                log.LogWarning("Shop quick-close focus repair could not start. " + exception);
            }
        }

        /// <summary>
        /// The returned value becomes the prefix's result: true runs DelayedFocus, false skips it
        /// for this call only.
        /// </summary>
        private static bool HasOpenMerchant(ShopMenu __instance) {
            // The delayed Unity callback owns this component while it is
            // closing. Skipping push-focus after OpenMerchant is cleared
            // preserves Outward's state restore without raising NullReferenceException.
            return __instance.OpenMerchant;
        }
    }
}
