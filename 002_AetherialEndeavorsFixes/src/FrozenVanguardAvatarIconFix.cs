/*
 * Finds the loaded SideLoader assembly and resolves the members it needs by reflection:
 * SL_Item.ApplyIconsFromFolder, CustomItemVisuals.SetSpriteLink, SLPack.Name and Item.m_itemIcon.
 * It then adds a postfix to the icon loader. Install stores these members in static fields, and
 * the postfix reads them later. After icons are applied to the AvatarOfIce skill from the pack
 * named "FrostWarrior", the postfix calls SetSpriteLink. It does this only when the inventory
 * sprite is named "icon" and differs from SkillTreeIcon, which makes the two sprites match.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes {
    internal static class FrozenVanguardAvatarIconFix {
        private const int AvatarOfIce = -19015;
        private static PropertyInfo packName;
        private static FieldInfo itemIcon;
        private static Action<Item, Sprite, bool> setSpriteLink;
        private static ManualLogSource log;

        internal static void Install(ManualLogSource logger) {
            // Only the first assembly named SideLoader is examined, and the method returns after
            // it whether or not patching worked; with none loaded nothing happens.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if (assembly.GetName().Name != "SideLoader") continue;
                Type packType = assembly.GetType("SideLoader.SLPack");
                Type itemType = assembly.GetType("SideLoader.SL_Item");
                Type visualType = assembly.GetType("SideLoader.CustomItemVisuals");
                // Missing types or members end setup silently, without a log entry; only delegate
                // creation and patching failures reach the warning.
                if (packType == null || itemType == null || visualType == null)
                    return;
                MethodInfo icons = AccessTools.DeclaredMethod(itemType, "ApplyIconsFromFolder",
                    new[] { packType, typeof(string), typeof(Item) });
                MethodInfo setter = AccessTools.DeclaredMethod(visualType, "SetSpriteLink",
                    new[] { typeof(Item), typeof(Sprite), typeof(bool) });
                packName = packType.GetProperty("Name");
                itemIcon = AccessTools.DeclaredField(typeof(Item), "m_itemIcon");
                if (icons == null || setter == null || packName == null || itemIcon == null)
                    return;
                try {
                    // CreateDelegate succeeds only if SetSpriteLink is static with exactly this
                    // signature; otherwise it throws into the catch below.
                    setSpriteLink = (Action<Item, Sprite, bool>)Delegate.CreateDelegate(
                        typeof(Action<Item, Sprite, bool>), setter);
                    // Assigned before patching, because the postfix logs through this field.
                    log = logger;
                    var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.FrozenVanguardAvatarIcon");
                    harmony.Patch(icons,
                        postfix: new HarmonyMethod(typeof(FrozenVanguardAvatarIconFix),
                            "AfterApplyIcons"));
                } catch (Exception e) {
                    logger.LogWarning("Frozen Vanguard trainer icon repair could not be installed. " + e);
                }
                return;
            }
        }

        /// <summary>
        /// Harmony binds __0 to the pack (first argument) and __2 to the item (third argument); the
        /// folder string is not used.
        /// </summary>
        private static void AfterApplyIcons(object __0, Item __2) {
            var skill = __2 as Skill;
            if (!skill || skill.ItemID != AvatarOfIce ||
                !Equals(packName.GetValue(__0, null), "FrostWarrior"))
                return;
            var inventoryIcon = (Sprite)itemIcon.GetValue(skill);
            // Once SkillTreeIcon already holds the inventory sprite, later calls return here, so
            // the link is set only when the two differ.
            if (!inventoryIcon || inventoryIcon.name != "icon" ||
                skill.SkillTreeIcon == inventoryIcon)
                return;
            setSpriteLink(skill, inventoryIcon, true);
            log.LogInfo("Frozen Vanguard: matched Avatar of Ice's trainer icon to its inventory icon.");
        }
    }
}
