/*
 * Makes three optional plugins act for the correct local player in split-screen co-op:
 * water-container quick-slot reslotting, an item-details enchantment panel, and class skill
 * tooltips. Install only patches a plugin that is loaded and whose DLL matches a pinned SHA-256
 * digest, using a per-plugin Harmony id that is unpatched if any step throws. The water repair
 * disables the plugin's own reslot routine and calls Reslot after container use, parent changes
 * and level load. Tooltip repairs share a thread-static viewer, set around
 * ItemDetailsDisplay.GetTemporaryDesc and read by transpiled skill description methods.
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
using UnityEngine.UI;

namespace AetherialEndeavorsFixes
{
    internal static class LocalCoopOwnership
    {
        /// <summary>
        /// Count of WaterType values. FindWater subtracts a water type's integer value from it, so
        /// lower-numbered types score higher.
        /// </summary>
        private static readonly int waterTypeCount = Enum.GetValues(typeof(WaterType)).Length;
        /// <summary>
        /// Cached per enum type T as the member named None, which FactionOrNone returns on a failed
        /// lookup. Initialising it throws if T has no such member.
        /// </summary>
        private static class NoFaction<T>
        {
            internal static readonly T Value = (T)Enum.Parse(typeof(T), "None");
        }
        private const string WaterId = "com.outward.urbanvibes.waterreslotting";
        private const string ViewerId = "gymmed.outward_enchantments_viewer";
        /// <summary>
        /// Expected SHA-256 hex digests of the supported plugin DLLs. InstallPlugin compares them
        /// without regard to case.
        /// </summary>
        private const string WaterHash = "94686a33e4c78b7f372b495c8cbb0ee964971f434c5ca875d84face1f3433a23";
        private const string ViewerHash = "6bb2a0085e1e83ecfb53ec4da142aa2f6daeea84da76ed16cb2cae1595f95b61";
        private const string CrusaderHash = "dc4f1dedbc77f5dbb6a72c855e5af5510e2c68516d2d58c1cebaece9c20243cb";
        private const string JuggernautHash = "348fd6f3c910239796e0a85d0b9a7c6ef78646c3a7e355fda76eaa99d9830fae";
        /// <summary>
        /// Reflection handles set by InstallViewer and read by the viewer hooks. They stay null if
        /// that install never ran.
        /// </summary>
        private static FieldInfo viewerItem;
        private static MethodInfo viewerInstance, viewerSections, createSection;
        /// <summary>
        /// The character whose item details are being built, set only while GetTemporaryDesc runs.
        /// It is ThreadStatic, so it is per thread. The prefix saves the outer value and the
        /// finalizer restores it, so nested calls unwind correctly.
        /// </summary>
        [ThreadStatic] private static Character tooltipViewer;

        internal static void Install(string managed, ManualLogSource log)
        {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            InstallPlugin(WaterId, WaterHash, InstallWater, log);
            InstallPlugin(ViewerId, ViewerHash, InstallViewer, log);
            // InstallPlugin runs for both class plugins, and |= keeps the flag true if either
            // succeeded. The shared GetTemporaryDesc hook is then installed once, and only when
            // some tooltip transpiler is active.
            bool tooltips = InstallPlugin("com.ehaugw.crusaderclass", CrusaderHash,
                (a, h) => InstallTooltips(a, h, "Crusader", "BlessedDeterminationSpell",
                    "ChannelDivinitySpell", "Judgement"), log);
            tooltips |= InstallPlugin("com.ehaugw.juggernautclass", JuggernautHash,
                (a, h) => InstallTooltips(a, h, "Juggernaut", "HordeBreakerSpell", "RuthlessSpell",
                    "UnyieldingSpell", "VengefulSpell", "WarCrySpell"), log);
            if (tooltips)
            {
                Harmony tooltipHarmony = new Harmony(
                    "Torletra.AetherialEndeavorsFixes.TooltipPlayer");
                // RestoreViewer is registered as a finalizer, so tooltipViewer is restored even
                // when GetTemporaryDesc throws.
                tooltipHarmony.Patch(
                    AccessTools.DeclaredMethod(typeof(ItemDetailsDisplay), "GetTemporaryDesc"),
                    Hook("RememberViewer"), null, null, Hook("RestoreViewer"), null);
            }
        }

        /// <summary>
        /// Returns false without patching when the GUID is not registered or its instance is gone.
        /// A digest mismatch or a failed install lands in the catch, which removes every patch made
        /// under this Harmony id so no partial install remains.
        /// </summary>
        internal static bool InstallPlugin(string guid, string hash, Action<Assembly, Harmony> install,
            ManualLogSource log)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || !info.Instance)
                return false;
            Harmony harmony = new Harmony("Torletra.AetherialEndeavorsFixes.LocalCoop." + guid);
            try
            {
                using (FileStream file = File.OpenRead(info.Location))
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter yields dash-separated hex pairs. Removing the dashes gives
                    // plain hex that can be compared with the pinned digest.
                    string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                    if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Unsupported installed DLL.");
                }
                // The assembly is taken from the live plugin instance, so lookups by type name
                // resolve against the loaded copy.
                install(info.Instance.GetType().Assembly, harmony);
                log.LogInfo("Local co-op repair ready for " + guid + ".");
                return true;
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Local co-op repair inactive for " + guid + ": " + ex.Message);
                return false;
            }
        }

        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(LocalCoopOwnership), name);
        }

        private static void InstallWater(Assembly assembly, Harmony harmony)
        {
            Type type = assembly.GetType("WaterReslotting.WaterReslotting", true);
            MethodInfo disable = AccessTools.DeclaredMethod(type, "ReslotWaterContainer");
            // Returning false from this prefix skips the plugin's reslot routine entirely, and
            // Reslot takes over its job.
            harmony.Patch(disable, prefix: Hook("UseOwnerInstead"));
            string[] sources = { "OnUse", "Empty", "Fill" };
            for (int i = 0; i < sources.Length; i++)
            {
                string source = sources[i];
                harmony.Patch(AccessTools.DeclaredMethod(
                    typeof(WaterContainer), source), postfix: Hook("ReslotWaterOwner"));
            }
            // The prefix records the owner before the parent change, and the postfix reslots both
            // the new and the previous owner. A container moving between players can leave either
            // one with a stale slot.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Item), "UpdateParentChange",
                new Type[] { typeof(bool) }), prefix: Hook("CaptureWaterOwner"),
                postfix: Hook("ReslotAfterTransfer"));
            // After loading, each local split-screen player's slots are checked once.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(CharacterManager),
                "OnAllPlayersDoneLoading"), postfix: Hook("ReslotLocalPlayers"));
        }

        private static bool UseOwnerInstead() { return false; }

        private static void ReslotWaterOwner(WaterContainer __instance)
        {
            if (__instance) Reslot(__instance.OwnerCharacter);
        }

        private static void CaptureWaterOwner(Item __instance, out Character __state)
        {
            __state = __instance is WaterContainer ? __instance.OwnerCharacter : null;
        }

        private static void ReslotAfterTransfer(Item __instance, bool _updateNewParent,
            Character __state)
        {
            // Skips the work when the new parent was not applied, the item is not a water
            // container, or it is being destroyed.
            if (!_updateNewParent || !(__instance is WaterContainer) || __instance.IsPendingDestroy)
                return;
            Character owner = __instance.OwnerCharacter;
            Reslot(owner);
            // __state may be null or non-local. Reslot ignores such characters.
            if (__state != owner) Reslot(__state);
        }

        private static void ReslotLocalPlayers()
        {
            if (!SplitScreenManager.Instance) return;
            foreach (SplitPlayer player in SplitScreenManager.Instance.LocalPlayers)
                Reslot(player.AssignedCharacter);
        }

        /// <summary>
        /// Scans quick slots in order and acts on the first slot whose water container is not owned
        /// by this character, has no uses left, or holds pond, profane or salt water. It picks the
        /// best-scoring owned container from the pouch and the equipped bag and assigns it to that
        /// slot. It returns after that first slot whether or not a replacement was found, so at
        /// most one slot changes per call.
        /// </summary>
        private static void Reslot(Character character)
        {
            if (!character || !character.IsLocalPlayer || !character.Inventory ||
                !character.QuickSlotMngr) return;
            CharacterQuickSlotManager quickSlots = character.QuickSlotMngr;
            CharacterInventory inventory = character.Inventory;
            for (int i = 0; i < quickSlots.QuickSlotCount; i++)
            {
                QuickSlot current = quickSlots.GetQuickSlot(i);
                WaterContainer held = current ? current.ActiveItem as WaterContainer : null;
                if (!held) continue;
                WaterType heldWater = held.ContainedWater;
                if (held.OwnerCharacter == character && held.RemainingUse > 0 &&
                    heldWater != WaterType.Pond && heldWater != WaterType.Profane &&
                    heldWater != WaterType.Salt) continue;

                WaterContainer best = null;
                // Shared by both searches, so a bag container has to beat the best pouch score to
                // be chosen.
                int score = 0;
                FindWater(inventory.Pouch, character, ref best, ref score);
                if (inventory.EquippedBag)
                    FindWater(inventory.EquippedBag.Container, character, ref best, ref score);
                // If nothing qualifies, or the best is already in the slot, the slot is left
                // unchanged.
                if (!best || best == held) return;
                quickSlots.SetQuickSlot(i, best, true);
                return;
            }
        }

        private static void FindWater(ItemContainer container, Character owner,
            ref WaterContainer best, ref int score)
        {
            if (!container) return;
            foreach (WaterContainer candidate in container.GetItemOfType<WaterContainer>())
            {
                if (!candidate || candidate.OwnerCharacter != owner || candidate.IsEmpty)
                    continue;
                // Example with six water types: type 0 with 3 uses scores (6-0)*10+3=63, while
                // type 1 with 5 uses scores 55. Water type dominates, and remaining uses decide
                // between containers of the same type while uses stay below 10.
                int candidateScore = (waterTypeCount - (int)candidate.ContainedWater) * 10 +
                    candidate.RemainingUse;
                // The comparison is strict, so the earlier candidate wins on equal scores and the
                // pouch wins ties over the bag.
                if (candidateScore <= score) continue;
                best = candidate;
                score = candidateScore;
            }
        }

        /// <summary>
        /// Resolves the manager's members by name, then patches the game's RefreshDetails and the
        /// plugin's own RefreshDetails postfix. Missing types throw here, inside InstallPlugin's
        /// catch.
        /// </summary>
        private static void InstallViewer(Assembly assembly, Harmony harmony)
        {
            Type manager = assembly.GetType(
                "OutwardEnchantmentsViewer.Managers.ItemDisplayManager", true);
            viewerItem = AccessTools.DeclaredField(typeof(ItemDetailsDisplay), "itemDisplay");
            viewerInstance = AccessTools.PropertyGetter(manager, "Instance");
            viewerSections = AccessTools.PropertyGetter(manager, "DictionaryDisplaySections");
            createSection = AccessTools.DeclaredMethod(manager, "TryCreateSection");
            Type plugin = assembly.GetType("OutwardEnchantmentsViewer.OutwardEnchantmentsViewer", true);
            Type patch = plugin.GetNestedType("ItemDetailsDisplay_RefreshDetailsPatch",
                BindingFlags.Public);
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDetailsDisplay), "RefreshDetails"),
                prefix: Hook("EnsureViewerPanel"));
            // A prefix on the plugin's postfix. When it returns false, the plugin's postfix body
            // is skipped.
            harmony.Patch(AccessTools.DeclaredMethod(patch, "Postfix"),
                prefix: Hook("AllowViewerDetails"));
        }

        /// <summary>
        /// Lets the plugin's postfix run only when the display has a local character, shows an item
        /// with a referenced item, and already has a section registered with the manager. __0 is
        /// that postfix's first argument.
        /// </summary>
        private static bool AllowViewerDetails(ItemDetailsDisplay __0)
        {
            if (!__0 || !__0.LocalCharacter) return false;
            ItemDisplay item = (ItemDisplay)viewerItem.GetValue(__0);
            if (!item || !item.RefItem) return false;
            object manager = viewerInstance.Invoke(null, null);
            System.Collections.IDictionary sections =
                (System.Collections.IDictionary)viewerSections.Invoke(manager, null);
            return sections.Contains(__0);
        }

        /// <summary>
        /// Before the game refreshes details, this registers a viewer section for the display if
        /// the manager has none yet. It needs the expected stats hierarchy, a Separator and a Text
        /// on the description label. It then removes panels under the older names and calls
        /// TryCreateSection.
        /// </summary>
        private static void EnsureViewerPanel(ItemDetailsDisplay __instance)
        {
            if (!__instance || !__instance.LocalCharacter || !__instance.HasInfo) return;
            object manager = viewerInstance.Invoke(null, null);
            System.Collections.IDictionary sections =
                (System.Collections.IDictionary)viewerSections.Invoke(manager, null);
            if (sections.Contains(__instance)) return;
            Transform content = __instance.transform.Find(
                "ItemDetails/" + "Stats/Scroll View/Viewport/Content");
            if (!content || !content.Find("Separator")) return;
            Transform source = content.Find("Description/lblDescription");
            if (!source || !source.GetComponent<Text>()) return;
            string[] legacyNames = {
                "gymmed-Separator", "gymmed-Description",
                "gymmed-Disabled-Description", "gymmed-Row"
            };
            for (int i = 0; i < legacyNames.Length; i++)
            {
                Transform panel = content.Find(legacyNames[i]);
                if (!panel) continue;
                // Destroy is deferred to the end of the frame, so the panel is deactivated first
                // to hide it at once.
                panel.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(panel.gameObject);
            }
            createSection.Invoke(manager, new object[] { __instance });
        }

        /// <summary>
        /// Stores the previous viewer in __state, then marks this display's local character as the
        /// one the tooltip describes.
        /// </summary>
        private static void RememberViewer(ItemDetailsDisplay __instance, out Character __state)
        {
            __state = tooltipViewer;
            tooltipViewer = __instance.LocalCharacter;
        }

        private static void RestoreViewer(Character __state) { tooltipViewer = __state; }

        /// <summary>
        /// For each named skill class, finds the one method in its nested types whose name begins
        /// with &lt;Init&gt;, returns void and takes (Item, ref string), then transpiles it. Single
        /// throws when there are zero or several matches, which aborts the install for that plugin.
        /// </summary>
        private static void InstallTooltips(Assembly assembly, Harmony harmony, string ns,
            params string[] classes)
        {
            foreach (string name in classes)
            {
                Type type = assembly.GetType(ns + "." + name, true);
                MethodInfo get = type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                    .SelectMany(child => child.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.Static))
                    .Single(m => m.Name.StartsWith("<Init>") && m.ReturnType == typeof(void) &&
                        m.GetParameters().Select(p => p.ParameterType).SequenceEqual(
                            new[] { typeof(Item), typeof(string).MakeByRefType() }));
                harmony.Patch(get, transpiler: Hook("UseTooltipViewer"));
            }
        }

        /// <summary>
        /// Replaces GetFirstLocalCharacter in tooltip code. It prefers the character viewing the
        /// details, then the item's local owner, then the game's first local character. manager is
        /// the receiver the original call would have used.
        /// </summary>
        private static Character DescriptionCharacter(CharacterManager manager, Item item)
        {
            if (tooltipViewer && tooltipViewer.IsLocalPlayer) return tooltipViewer;
            if (item && item.OwnerCharacter && item.OwnerCharacter.IsLocalPlayer)
                return item.OwnerCharacter;
            return manager ? manager.GetFirstLocalCharacter() : null;
        }

        /// <summary>
        /// Replaces Character.UID getter calls, so a null character gives a default UID instead of
        /// a null dereference.
        /// </summary>
        private static UID DescriptionUid(Character character)
        {
            return character ? character.UID : default(UID);
        }

        /// <summary>
        /// Replaces string-keyed dictionary indexers that return an enum. A null dictionary, a null
        /// key or a missing key gives the enum's None member instead of throwing.
        /// </summary>
        private static T FactionOrNone<T>(Dictionary<string, T> factions, string uid)
        {
            T faction;
            return factions != null && uid != null && factions.TryGetValue(uid, out faction)
                ? faction : NoFaction<T>.Value;
        }

        /// <summary>
        /// Each GetFirstLocalCharacter call keeps its manager on the stack, gets the Item argument
        /// pushed after it, and becomes DescriptionCharacter(manager, item). UID getters and
        /// matching indexers become static helper calls with the same stack shape, because the
        /// receiver turns into the first argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseTooltipViewer(
            IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
        {
            MethodInfo first = AccessTools.DeclaredMethod(typeof(CharacterManager), "GetFirstLocalCharacter");
            MethodInfo uid = AccessTools.PropertyGetter(typeof(Character), "UID");
            int replaced = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(first))
                {
                    CodeInstruction load = new CodeInstruction(
                        __originalMethod.IsStatic ? OpCodes.Ldarg_0 : OpCodes.Ldarg_1);
                    // Labels and exception blocks move to the inserted load, so jumps that
                    // targeted the call now run the load first.
                    load.labels.AddRange(instruction.labels);
                    load.blocks.AddRange(instruction.blocks);
                    instruction.labels.Clear();
                    instruction.blocks.Clear();
                    yield return load;
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.DeclaredMethod(typeof(LocalCoopOwnership),
                        "DescriptionCharacter");
                    replaced++;
                }
                if (instruction.Calls(uid))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.DeclaredMethod(
                        typeof(LocalCoopOwnership), "DescriptionUid");
                }
                if (instruction.operand is MethodInfo index &&
                    index.Name == "get_Item" && index.DeclaringType.IsGenericType &&
                    index.DeclaringType.GetGenericTypeDefinition() == typeof(Dictionary<,>) &&
                    index.DeclaringType.GetGenericArguments()[0] == typeof(string) &&
                    index.ReturnType.IsEnum)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.DeclaredMethod(
                        typeof(LocalCoopOwnership), "FactionOrNone")
                        .MakeGenericMethod(index.ReturnType);
                }
                yield return instruction;
            }
            // Throwing when no call matched makes InstallPlugin undo the patches, so no tooltip is
            // left still showing the first player.
            if (replaced == 0) throw new InvalidOperationException(
                "Player lookup changed in " + __originalMethod.Name);
        }
    }
}
