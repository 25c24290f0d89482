/*
 * Makes a pooled item visual return to the queue of the item it was built for while a separately
 * loaded assembly's prefix on ItemManager.PutBackVisual is in place. Install checks the SHA-256
 * digests of that assembly and of the game's Assembly-CSharp.dll, finds the owners of the foreign
 * PutBackVisualItemIDFix prefix, adds postfixes to the two static visual factories, and adds its
 * own PutBackVisual prefix ordered after those owners. RememberSource tags each created visual
 * with its item's ItemID on a VisualPoolOrigin component, and BeforeReturn rewrites the ID
 * argument from that tag. Visuals without the tag pass through unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    // Transmorphic re-uses a retextured item's pooled visual when its source item is equipped.
    // Preserve the source item identity so the native pool returns to the matching queue. Stock
    // and unrecognised visuals retain the unmodified recycling path.
    internal static class TransmorphicVisualPoolFix
    {
        const string Owner = "Torletra.AetherialEndeavorsFixes.TransmorphicVisualPool";
        /// <summary>
        /// Returns the lowercase, dash-free hex SHA-256 of the file at path, in the format of the
        /// two digests in Install.
        /// </summary>
        static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                using (SHA256 hash = SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static void Install(string managed, ManualLogSource log)
        {
            var harmony = new Harmony(Owner);
            harmony.UnpatchSelf();
            try
            {
                Assembly transmorphic = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetName().Name == "ModifAmorphic.Outward.Transmorphic");
                // Without the assembly there is nothing to pair with, and Install returns without
                // logging.
                if (transmorphic == null) return;
                if (Hash(transmorphic.Location) !=
                        "9e90798c31b31e8481d56d6eaaa8f0f148c09e76522796442520df3164be55ef"
                    || Hash(Path.Combine(managed, "Assembly-CSharp.dll")) !=
                        "01acb2e4bf1026868f021233bbd923f50a4d971e24582412879cca955f7adfa7")
                    throw new InvalidOperationException("Unrecognized Transmorphic or game assembly.");

                Type itemManagerPatches = transmorphic.GetType(
                    "ModifAmorphic.Outward.Modules.Items.Patches.ItemManagerPatches", true);
                MethodInfo foreign = AccessTools.Method(itemManagerPatches, "PutBackVisualItemIDFix");
                MethodInfo put = AccessTools.Method(
                    typeof(ItemManager), "PutBackVisual", new Type[] { typeof(int), typeof(ItemVisual) });
                Patches recorded = Harmony.GetPatchInfo(put);
                // With no patch info the list is empty, and setup throws below.
                string[] owners = recorded == null ? new string[0] : recorded.Prefixes
                    .Where(p => p.PatchMethod == foreign)
                    .Select(p => p.owner).Distinct().ToArray();
                // The owners found here become the after list of the prefix, so it is ordered
                // behind the foreign prefix.
                if (owners.Length == 0)
                    throw new InvalidOperationException("Expected Transmorphic visual-return patch is not registered.");

                foreach (string factoryName in new[] { "InstantiateVisuals", "InstantiateSpecialVisuals" })
                {
                    MethodInfo factory = AccessTools.Method(
                        typeof(ItemManager), factoryName, new Type[] { typeof(Item) });
                    // Each factory must be static, take one Item and return a Transform. A
                    // mismatch in the second throws after the first is patched, and the catch
                    // removes that patch too.
                    if (factory == null || !factory.IsStatic || factory.ReturnType != typeof(Transform))
                        throw new InvalidOperationException("Unexpected native visual factory: " + factoryName);
                    harmony.Patch(factory, postfix: new HarmonyMethod(typeof(TransmorphicVisualPoolFix),
                        "RememberSource"));
                }

                // Keep the foreign patch's return value so its compatibility handling still runs.
                harmony.Patch(put, prefix: new HarmonyMethod(
                    typeof(TransmorphicVisualPoolFix), "BeforeReturn") { priority = Priority.Last, after = owners });
                log.LogInfo("Transmorphic visual pool compatibility ready: retextured models retain their source item identity.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Transmorphic visual pool compatibility inactive; original recycling retained. " + ex);
            }
        }

        static void RememberSource(Item __0, Transform __result)
        {
            // Only objects carrying an ItemVisual are tagged, since those are what PutBackVisual
            // receives.
            if (!__0 || __result == null || !__result.GetComponent<ItemVisual>()) return;
            VisualPoolOrigin origin = __result.GetComponent<VisualPoolOrigin>();
            // An existing tag is reused, so a recycled visual keeps one component whose ID is
            // overwritten by its latest item.
            if (!origin) origin = __result.gameObject.AddComponent<VisualPoolOrigin>();
            origin.SourceItemID = __0.ItemID;
        }

        /// <summary>
        /// This prefix runs after the foreign owners' prefixes, so its write is the value
        /// PutBackVisual sees. A visual built for item 100 goes back under 100 even if an earlier
        /// prefix set the argument to 200.
        /// </summary>
        static void BeforeReturn(ref int __0, ItemVisual __1)
        {
            if (!__1) return;
            VisualPoolOrigin origin = __1.GetComponent<VisualPoolOrigin>();
            if (origin) __0 = origin.SourceItemID;
        }
    }

}
