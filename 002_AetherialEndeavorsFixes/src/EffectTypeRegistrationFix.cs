/*
 * Prefixes the Effect.EffectType getter so that a null m_effectType is replaced with a new
 * EffectTypeSelector before the getter body runs. The field type and getter are verified first;
 * any failure unpatches and logs a warning.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;

namespace AetherialEndeavorsFixes {
  // Engine effects without a serialized selector leave this field null, so
  // restore an empty selector before the property is read.
  internal static class EffectTypeRegistrationFix {
    internal static void Install(string managed, ManualLogSource log) {
      if (!DonorSceneFixes.SupportedGame(managed)) return;
      var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.EffectTypeRegistration");
      try {
        var selector = AccessTools.DeclaredField(typeof(Effect), "m_effectType");
        var getter = AccessTools.PropertyGetter(typeof(Effect), nameof(Effect.EffectType));
        if (selector == null || selector.FieldType != typeof(EffectTypeSelector) || getter == null)
          throw new InvalidOperationException("Effect type selector layout changed.");
        harmony.Patch(getter, prefix: new HarmonyMethod(typeof(EffectTypeRegistrationFix), nameof(RestoreSelector)));
        log.LogInfo("Effect type registration repair ready for effects without a serialized selector.");
      } catch (Exception e) { harmony.UnpatchSelf(); log.LogWarning("Effect type registration repair could not start. " + e); }
    }
    /// <summary>
    /// The ___ parameter writes straight into the field, so the replacement persists and later
    /// reads skip the allocation.
    /// </summary>
    static void RestoreSelector(ref EffectTypeSelector ___m_effectType) { if (___m_effectType == null) ___m_effectType = new EffectTypeSelector(); }
  }
}
