/*
 * Guards item and currency transfers involving the host's stash, and handles an older stash plugin
 * that is loaded alongside. Install runs only if that plugin or the host-only stash plugin is
 * present and the game passes DonorSceneFixes.SupportedGame. It then adds Harmony prefixes that
 * veto moves whose source, target or items changed. It also adds a transpiler that routes the
 * quantity dialog through ShowMoveDialog, which rechecks state on confirm. A postfix bumps the
 * stash change version an extra step. Finally it detaches the old plugin's load callback, and any
 * failure removes every patch made under PatchId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;

namespace AetherialEndeavorsFixes
{
    internal static class SharedStashCompatibility
    {
        private const string LegacyPlugin = "com.sinai.sharedstashes";
        /// <summary>
        /// RemoveClassicCallback acts only when the plugin file's SHA-256 equals this digest,
        /// compared ignoring case.
        /// </summary>
        private const string LegacyHash = "daaa7ab45046a6c3dbccc98f214d11a6d21ca0c7b266e3bd2569ba01541a79ea";
        private const string PatchId = "Torletra.AetherialEndeavorsFixes.SharedStash";

        internal static void Install(string managed, ManualLogSource log)
        {
            // plugin stays null when only the host-only stash plugin is loaded;
            // RemoveClassicCallback then returns at once.
            PluginInfo plugin; Chainloader.PluginInfos.TryGetValue(LegacyPlugin, out plugin);
            if (plugin == null && !Chainloader.PluginInfos.ContainsKey("Akiroth.HostOnlyStash")) return;
            Harmony harmony = new Harmony(PatchId);
            try
            {
                if (!DonorSceneFixes.SupportedGame(managed)) return;
                Type[] owners = { typeof(ItemDisplay), typeof(ItemGroupDisplay) };
                // TryTakeItem gets the dialog transpiler only on ItemGroupDisplay, while
                // TryMoveTo(ItemContainer) gets it on both types.
                foreach (Type owner in owners)
                {
                    Patch(harmony, owner, "TryTakeItem", new Type[0], "CheckTake", owner == typeof(ItemGroupDisplay) ? "BindMoveDialog" : null);
                    Patch(harmony, owner, "TryMoveTo", new[] { typeof(ItemContainer) }, "CheckMove", "BindMoveDialog");
                    Patch(harmony, owner, "OnConfirmMoveStackTo", new[] { typeof(int), typeof(ItemContainer) }, "CheckStackMove");
                }
                Patch(harmony, typeof(ItemGroupDisplay), "TryMoveTo", new[] { typeof(ItemContainer), typeof(int) }, "CheckMove");
                Patch(harmony, typeof(ItemGroupDisplay), "OnConfirmTakeItems", new[] { typeof(int) }, "CheckTake");
                Patch(harmony, typeof(CharacterInventory), "TakeAllContent", new[] { typeof(ItemContainer), typeof(bool) }, "CheckTakeAll");
                Patch(harmony, typeof(ItemContainer), "TryMoveCurrency", new[] { typeof(ICurrencyHolder), typeof(int) }, "CheckCurrency");
                // The ___m_changeVersion parameter lets the postfix write the container's private
                // field.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemContainer), "UpdateVersion"), postfix: new HarmonyMethod(typeof(SharedStashCompatibility), nameof(PublishStashVersion)));
                // Runs after all patches, so a throw here also unpatches them in the catch.
                RemoveClassicCallback(plugin, log);
                log.LogInfo("Shared stash refresh and transfer validation ready.");
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Shared Stashes compatibility could not start. " + error);
            }
        }

        private static void RemoveClassicCallback(PluginInfo plugin, ManualLogSource log)
        {
            if (plugin == null || !plugin.Instance) return;
            using (FileStream stream = File.OpenRead(plugin.Location))
            using (SHA256 hash = SHA256.Create())
                if (!BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").Equals(LegacyHash, StringComparison.OrdinalIgnoreCase)) return;
            // The handler is rebuilt from the plugin's method and removed from SideLoader.SL's
            // static event; either lookup missing throws, which undoes every patch.
            MethodInfo method = AccessTools.DeclaredMethod(plugin.Instance.GetType(), "SL_OnGameplayResumedAfterLoading");
            Type type = AccessTools.TypeByName("SideLoader.SL");
            EventInfo classic = type == null ? null : type.GetEvent("OnGameplayResumedAfterLoading");
            if (method == null || classic == null) throw new InvalidOperationException("The legacy Shared Stashes callback could not be located.");
            classic.RemoveEventHandler(null, Delegate.CreateDelegate(classic.EventHandlerType, method));
            log.LogInfo("Shared Stashes 1.0 compatibility ready: using the native Definitive Edition stash.");
        }

        /// <summary>
        /// DeclaredMethod ignores inherited members, so the overload must be declared on type
        /// itself. The transpiler runs inside harmony.Patch, so its exceptions surface here.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string target, Type[] args, string prefix, string transpiler = null)
        {
            MethodInfo method = AccessTools.DeclaredMethod(type, target, args);
            if (method == null) throw new MissingMethodException(type.FullName, target);
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(SharedStashCompatibility), prefix), transpiler: transpiler == null ? null : new HarmonyMethod(typeof(SharedStashCompatibility), transpiler));
        }

        /// <summary>
        /// Returning false from a prefix skips the original; a take has no target container, hence
        /// null.
        /// </summary>
        private static bool CheckTake(ItemDisplay __instance) { return CanMove(__instance, null); }
        private static bool CheckMove(ItemDisplay __instance, ItemContainer __0) { return CanMove(__instance, __0); }
        /// <summary>
        /// OnConfirmMoveStackTo takes the container as its second argument, so the prefix reads
        /// __1.
        /// </summary>
        private static bool CheckStackMove(ItemDisplay __instance, ItemContainer __1) { return CanMove(__instance, __1); }
        /// <summary>
        /// For the host stash, take-all is refused with false if any contained item is destroyed,
        /// being taken, or no longer parented to the container.
        /// </summary>
        private static bool CheckTakeAll(ItemContainer _container, ref bool __result)
        {
            if (!IsHostStash(_container) || _container.GetContainedItems().All(delegate(Item item) { return StillIn(item, _container); })) return true;
            __result = false; return false;
        }
        /// <summary>
        /// When the host stash is either side, a transfer runs only from a different, non-null
        /// holder and within its silver. Example: with 50 silver held, quantities 0 to 50 pass,
        /// while 60 or -1 return false.
        /// </summary>
        private static bool CheckCurrency(ItemContainer __instance, ICurrencyHolder _from, int _quantity, ref bool __result)
        {
            if (!IsHostStash(__instance) && !IsHostStash(_from as ItemContainer)) return true;
            if (_from != null && !ReferenceEquals(_from, __instance) && _quantity >= 0 && _quantity <= _from.ContainedSilver) return true;
            __result = false; return false;
        }
        /// <summary>
        /// The host stash's version rises by one more than UpdateVersion alone gives.
        /// </summary>
        private static void PublishStashVersion(ItemContainer __instance, ref int ___m_changeVersion)
        {
            if (IsHostStash(__instance)) ___m_changeVersion++;
        }
        private static bool IsHostStash(ItemContainer container)
        {
            // A non-master client in a room never counts as holding the host stash.
            if (!container || container.SpecialType != ItemContainer.SpecialContainerTypes.Stash || PhotonNetwork.isNonMasterClientInRoom || !CharacterManager.Instance) return false;
            Character host = CharacterManager.Instance.GetWorldHostCharacter();
            return host && host.Stash == container;
        }

        private static bool StillIn(Item item, ItemContainer source)
        {
            return item && !item.IsPendingDestroy && !item.IsBeingTaken && item.transform.parent == source.transform;
        }
        /// <summary>
        /// Moves not touching the open shared stash pass. Otherwise they are refused when the
        /// source is unknown, equals the target, or is another character's non-stash container.
        /// They also fail unless the item, or every item of a non-empty group, still sits in the
        /// source.
        /// </summary>
        private static bool CanMove(ItemDisplay display, ItemContainer target)
        {
            ItemContainer stash = OpenSharedStash(display);
            if (!stash) return true;
            ContainerDisplay owner = display.ParentDisplay as ContainerDisplay;
            ItemContainer source = owner ? owner.ReferencedContainer : null;
            if (source != stash && target != stash) return true;
            if (!source || source == target || (source != stash && source.OwnerCharacter != display.LocalCharacter)) return false;
            ItemGroupDisplay group = display as ItemGroupDisplay;
            if (!group) return StillIn(display.RefItem, source);
            return group.GrouppedItems.Count > 0 && group.GrouppedItems.All(delegate(Item item) { return StillIn(item, source); });
        }
        private static ItemContainer OpenSharedStash(ItemDisplay display)
        {
            Character character = display.LocalCharacter;
            // The host stash is returned only when the local player's stash menu is showing the
            // host's stash.
            if (!character || !character.IsLocalPlayer || !character.CharacterUI || !character.CharacterUI.GetIsMenuDisplayed(CharacterUI.MenuScreens.Stash) || PhotonNetwork.isNonMasterClientInRoom || !CharacterManager.Instance) return null;
            Character host = CharacterManager.Instance.GetWorldHostCharacter();
            return host && character.CharacterUI.StashPanel.Stash == host.Stash ? host.Stash : null;
        }
        private static void ShowMoveDialog(SliderMessagePanel panel, string text, int min, int max, float start, UnityAction<int> accept, UnityAction cancel, ItemDisplay display)
        {
            ItemContainer stash = OpenSharedStash(display); Item item = display.RefItem;
            // With no shared stash or no item, the native dialog shows unchanged.
            if (!stash || !item) { panel.Show(text, min, max, start, accept, cancel); return; }
            Transform parent = item.transform.parent; ItemGroupDisplay group = display as ItemGroupDisplay;
            // Snapshot of the group's members and the item's parent, checked again when the
            // quantity is confirmed.
            HashSet<Item> originalGroup = group ? new HashSet<Item>(group.GrouppedItems) : null;
            panel.Show(text, min, max, start, delegate(int qty)
            {
                // accept runs only if the display, its item, the item's parent, the open stash and
                // the group membership are unchanged; otherwise confirming does nothing and cancel
                // is passed through as given.
                if (display && item && display.RefItem == item && item.transform.parent == parent && OpenSharedStash(display) == stash
                    && (!group || (group.GrouppedItems.Count == originalGroup.Count && group.GrouppedItems.All(originalGroup.Contains)))) accept(qty);
            }, cancel);
        }
        /// <summary>
        /// Replaces each call to SliderMessagePanel.Show with ShowMoveDialog. Its parameters match
        /// Show's receiver and arguments plus one extra ItemDisplay, so the stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> BindMoveDialog(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo show = AccessTools.DeclaredMethod(typeof(SliderMessagePanel), "Show", new[] { typeof(string), typeof(int), typeof(int), typeof(float), typeof(UnityAction<int>), typeof(UnityAction) });
            MethodInfo replacement = AccessTools.DeclaredMethod(typeof(SharedStashCompatibility), "ShowMoveDialog");
            int calls = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(show)) { yield return instruction; continue; }
                calls++;
                // Ldarg_0 pushes the ItemDisplay instance as the extra argument; the original
                // labels and blocks move onto it so jumps and exception regions that pointed at
                // the call still land here.
                yield return new CodeInstruction(OpCodes.Ldarg_0) { labels = instruction.labels, blocks = instruction.blocks };
                yield return new CodeInstruction(OpCodes.Call, replacement);
            }
            // Throwing when the method has other than exactly one call makes harmony.Patch fail,
            // and Install then unpatches.
            if (calls != 1) throw new InvalidOperationException("Unexpected native stash move dialog.");
        }
    }
}
