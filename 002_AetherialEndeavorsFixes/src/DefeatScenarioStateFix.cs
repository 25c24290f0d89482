/*
 * Keeps a defeat-scenario table saved for one area from being applied to another area's container
 * while a scene loads. A postfix on the manager's LoadSaveData records which loaded scene the save
 * string belongs to. A transpiler on ContainerReady routes its single LoadEventSaveData call
 * through ApplyCachedData, which compares the container's scene with that record before allowing
 * the native load. Without a record every call passes straight through.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace AetherialEndeavorsFixes {
  internal static class DefeatScenarioStateFix {
    static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(DefeatScenariosManager), "m_scerariosContainer");
    static readonly FieldInfo DefeatTravel = AccessTools.Field(typeof(DefeatScenariosManager), "m_loadedSceneForDefeat");
    static readonly FieldInfo EventTable = AccessTools.Field(typeof(DefeatScenariosContainer), "m_eventChances");
    static readonly FieldInfo EventChances = AccessTools.Field(typeof(RandomTable), "m_chances");
    static readonly MethodInfo NativeApply = AccessTools.Method(typeof(DefeatScenariosContainer), "LoadEventSaveData", new[] { typeof(string) });
    /// <summary>
    /// Weak keys let a destroyed manager and its record be collected together.
    /// </summary>
    static readonly ConditionalWeakTable<DefeatScenariosManager, SavedArea> SavedAreas = new ConditionalWeakTable<DefeatScenariosManager, SavedArea>();
    static ManualLogSource log;
    sealed class SavedArea { internal int Handle; internal string Name, Data; }
    internal static void Install(string managed, ManualLogSource logger) {
      if (!DonorSceneFixes.SupportedGame(managed)) return;
      if (CurrentContainer == null || DefeatTravel == null || EventTable == null || EventChances == null || NativeApply == null) {
        logger.LogWarning("Defeat scenario state fix inactive: native table layout changed.");
        return;
      }
      log = logger;
      var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.DefeatScenarioState");
      try {
        harmony.Patch(AccessTools.Method(typeof(DefeatScenariosManager), "LoadSaveData", new[] { typeof(string) }), postfix: new HarmonyMethod(typeof(DefeatScenarioStateFix), nameof(RememberArea)));
        harmony.Patch(AccessTools.Method(typeof(DefeatScenariosManager), "ContainerReady", new[] { typeof(DefeatScenariosContainer) }), transpiler: new HarmonyMethod(typeof(DefeatScenarioStateFix), nameof(RouteCachedData)));
        logger.LogInfo("Defeat scenario state fix ready: saved tables follow their area.");
      } catch (Exception e) { harmony.UnpatchSelf(); logger.LogWarning("Defeat scenario state fix could not start. " + e); }
    }
    /// <summary>
    /// The old record is dropped first, so a new or empty save never leaves stale data to match.
    /// Data is recorded only while the current container sits in the active, loaded scene.
    /// </summary>
    static void RememberArea(DefeatScenariosManager __instance, string __0) {
      SavedAreas.Remove(__instance);
      if (string.IsNullOrEmpty(__0)) return;
      var scene = SceneManager.GetActiveScene(); var container = CurrentContainer.GetValue(__instance) as DefeatScenariosContainer;
      if (!scene.IsValid() || !scene.isLoaded || container == null || container.gameObject.scene != scene) return;
      SavedAreas.Add(__instance, new SavedArea { Handle = scene.handle, Name = scene.name, Data = __0 });
    }
    static IEnumerable<CodeInstruction> RouteCachedData(IEnumerable<CodeInstruction> input) {
      var code = input.ToList();
      // Single throws when the call is absent or repeated, which Install's catch turns into
      // unpatching.
      var native = code.Single(instruction => instruction.Calls(NativeApply));
      // ContainerReady is an instance method, so argument 0 is the manager. Pushing it after the
      // container and data already on the stack matches ApplyCachedData's parameter order. Labels
      // and exception blocks move to this new instruction so branches that targeted the call now
      // land on the push.
      var getManager = new CodeInstruction(OpCodes.Ldarg_0);
      getManager.labels.AddRange(native.labels); getManager.blocks.AddRange(native.blocks);
      native.labels.Clear(); native.blocks.Clear();
      code.Insert(code.IndexOf(native), getManager);
      native.opcode = OpCodes.Call;
      native.operand = AccessTools.Method(typeof(DefeatScenarioStateFix), nameof(ApplyCachedData));
      return code;
    }
    static void ApplyCachedData(DefeatScenariosContainer container, string data, DefeatScenariosManager manager) {
      var loader = NetworkLevelLoader.Instance;
      // Wait for the current scene's local loader instead of briefly applying a
      // neighboring container that already exists during scene activation.
      if (container != null && loader != null && loader.InLoading && SavedAreas.TryGetValue(manager, out var saved) && ReferenceEquals(saved.Data, data)) {
        var current = container.gameObject.scene; var defeat = (bool)DefeatTravel.GetValue(manager);
        // Outside defeat travel any other scene is skipped. After a defeat only a mismatched table
        // is skipped, e.g. data "a|b|c" (3 slots) against a 4-entry chance list.
        if (current.IsValid() && current.handle != saved.Handle && (!defeat || HasDifferentSlotCount(container, data))) {
          log.LogDebug("Skipped stale defeat scenario table from " + saved.Name + " while entering " + current.name + " (after defeat: " + defeat + ").");
          return;
        }
      }
      container.LoadEventSaveData(data);
    }
    static bool HasDifferentSlotCount(DefeatScenariosContainer container, string data) {
      var table = EventTable.GetValue(container); var chances = table == null ? null : EventChances.GetValue(table) as IList;
      if (chances == null || string.IsNullOrEmpty(data)) return false;
      // Slots are the '|' separators plus one. A missing table or empty data counts as matching,
      // so that data is applied.
      int slots = 1; foreach (var c in data) if (c == '|') slots++;
      return slots != chances.Count;
    }
  }
}
