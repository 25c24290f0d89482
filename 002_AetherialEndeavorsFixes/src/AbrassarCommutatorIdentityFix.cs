using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine.SceneManagement;

namespace AetherialEndeavorsFixes {
  // The commutators in Abrassar_Dungeon4 share the "_Commutator" UID, so their
  // states collide. Assign stable IDs to the later copies before the engine
  // registers the shared one.
  internal static class AbrassarCommutatorIdentityFix {
    internal static void Install(string managed, ManualLogSource log) {
      if (!DonorSceneFixes.SupportedGame(managed)) return;
      var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.AbrassarCommutatorIdentity");
      try {
        var register = AccessTools.DeclaredMethod(typeof(EventActivator), "RegisterUID", Type.EmptyTypes);
        var uid = AccessTools.DeclaredField(typeof(EventActivator), "m_uid");
        var registered = AccessTools.DeclaredField(typeof(EventActivator), "m_uidRegistered");
        // A changed layout throws, so registration stays unpatched.
        if (register == null || uid == null || uid.FieldType != typeof(UID) || registered == null || registered.FieldType != typeof(bool))
          throw new InvalidOperationException("Interaction registration layout changed.");
        harmony.Patch(register, prefix: new HarmonyMethod(typeof(AbrassarCommutatorIdentityFix), nameof(AssignUniqueId)));
        log.LogInfo("Abrassar dungeon switch identity repair ready.");
      } catch (Exception e) { harmony.UnpatchSelf(); log.LogWarning("Abrassar dungeon switch identity repair could not start. " + e); }
    }
    // Keep the first commutator on the engine's authored UID; only its later,
    // otherwise colliding siblings receive stable disambiguating IDs.
    static void AssignUniqueId(EventActivator __instance, ref UID ___m_uid, bool ___m_uidRegistered) {
      // This applies only before registration, only to the shared UID, and only to commutators in
      // this scene.
      if (!___m_uidRegistered && (string)___m_uid == "_Commutator" && __instance is InteractionActivatorCommutator
          && __instance.gameObject.scene.name == "Abrassar_Dungeon4")
        switch (__instance.name) {
          case "Commutator (2)": ___m_uid = new UID("Abrassar_Dungeon4_Commutator_2"); break;
          case "Commutator (3)": ___m_uid = new UID("Abrassar_Dungeon4_Commutator_3"); break;
          case "Commutator (4)": ___m_uid = new UID("Abrassar_Dungeon4_Commutator_4"); break;
        }
    }
  }
}
