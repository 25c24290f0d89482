/*
 * Works only when SideLoader.SL is present. It reflects on SideLoader's drop table types and
 * prefixes SL_DropTableAddition.GenerateItems. The prefix skips generation for exactly one shape
 * of addition: identifier "ItemSource-EngineerOrsten", the two listed selector targets, a single
 * added table equal to OldTable, and OldTable absent from the registered tables. Every other
 * addition generates normally. The field handles are set in Install and read by the prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes {
    internal static class OrstenStockFix {
        private const string OldTable = "EngineerOrnsten-custom";
        private static FieldInfo identifier;
        private static FieldInfo selectors;
        private static FieldInfo additions;
        private static FieldInfo registeredTables;

        internal static void Install(ManualLogSource log) {
            Type loader = AccessTools.TypeByName("SideLoader.SL");
            if (loader == null) return;
            Harmony harmony = new Harmony("Torletra.AetherialEndeavorsFixes.OrstenStock");
            try {
                Assembly assembly = loader.Assembly;
                // Passing true makes a missing type throw, sending setup into the catch.
                Type addition = assembly.GetType("SideLoader.SL_DropTableAddition", true);
                identifier = AccessTools.DeclaredField(assembly.GetType("SideLoader.SL_ItemSource", true), "IdentifierName");
                selectors = AccessTools.DeclaredField(addition, "SelectorTargets");
                additions = AccessTools.DeclaredField(addition, "DropTableUIDsToAdd");
                registeredTables = AccessTools.DeclaredField(assembly.GetType("SideLoader.SL_DropTable", true), "s_registeredTables");
                MethodInfo generate = AccessTools.DeclaredMethod(addition, "GenerateItems", new[] { typeof(Transform) });
                if (identifier == null || selectors == null || additions == null || registeredTables == null || generate == null)
                    throw new MissingMemberException("Unexpected SideLoader drop table layout.");
                harmony.Patch(generate, prefix: new HarmonyMethod(typeof(OrstenStockFix), "HasStockTable"));
                log.LogInfo("Engineer Orsten obsolete NPC Weapons stock link repair ready.");
            } catch (Exception e) {
                harmony.UnpatchSelf();
                log.LogWarning("Engineer Orsten stock link repair could not start. " + e);
            }
        }

        /// <summary>
        /// Returning true lets GenerateItems run; it returns false only when every condition of the
        /// obsolete-link pattern holds.
        /// </summary>
        private static bool HasStockTable(object __instance) {
            // A null IdentifierName casts to null, fails the comparison and lets generation run.
            if ((string)identifier.GetValue(__instance) != "ItemSource-EngineerOrsten") return true;
            var targets = selectors.GetValue(__instance) as List<string>;
            var added = additions.GetValue(__instance) as List<string>;
            // The registry is static, hence GetValue(null); a null or non-IDictionary value makes
            // the check below return true.
            var tables = registeredTables.GetValue(null) as IDictionary;
            // For example, both target UIDs present, added equal to [OldTable], and a registry
            // without OldTable make every term false, so generation is skipped; registering
            // OldTable makes the last term true and generation runs.
            return targets == null || targets.Count != 2 ||
                !targets.Contains("8OdZ4OF9JUOaQOIAG4fZGw") ||
                !targets.Contains("J8OmsJUfxEys5t5wxYSXeA") ||
                added == null || added.Count != 1 || added[0] != OldTable ||
                tables == null || tables.Contains(OldTable);
        }
    }
}
