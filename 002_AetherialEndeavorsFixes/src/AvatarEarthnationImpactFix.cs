/*
 * Turns the single +5 Impact stat in one side-loaded skill template from a flat value into a
 * modifier. Install patches only when the definition file and the loaded SideLoader assembly both
 * match the SHA-256 constants. It then caches the loader's skill and stat types in static fields
 * and prefixes SL_Item.OnLateApply, so BeforeApply sees each template just before it applies, and
 * TryRepair rewrites only an exact match.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace AetherialEndeavorsFixes {
  internal static class AvatarEarthnationImpactFix {
    const int SkillId = -84007;
    const string DefinitionHash = "e80e144663483f897b885fe058613a02e8f1ca81dd511e527d94ed7d9d187c50";
    const string SideLoaderHash = "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052";
    static ManualLogSource log;
    static Type skillType, affectStatType;

    internal static void Install(string plugins, string managed, ManualLogSource logger) {
      var definition = Path.Combine(plugins, "Example_Author-Avatar_SKilltrees_DE/SideLoader/Items/-84007_Earthnation_DE/-84007_Earthnation_DE.xml");
      if (!File.Exists(definition)) return;
      var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.AvatarEarthnationImpact");
      try {
        // A mismatched definition returns quietly without patching, while the checks below throw
        // so the catch logs a warning and unpatches.
        if (Hash(definition) != DefinitionHash) return; // Do not patch superseded content or loader behavior.
        if (!DonorSceneFixes.SupportedGame(managed)) throw new InvalidOperationException("Unsupported game.");
        var sideLoader = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
        if (sideLoader == null || Hash(sideLoader.Location) != SideLoaderHash) throw new InvalidOperationException("Unsupported SideLoader build.");
        skillType = sideLoader.GetType("SideLoader.SL_Skill", true);
        affectStatType = sideLoader.GetType("SideLoader.SL_AffectStat", true);
        var target = AccessTools.DeclaredMethod(sideLoader.GetType("SideLoader.SL_Item", true), "OnLateApply");
        log = logger;
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(AvatarEarthnationImpactFix), nameof(BeforeApply)));
      } catch (Exception e) {
        harmony.UnpatchSelf();
        logger.LogWarning("Avatar Earth Nation impact repair inactive. " + e);
      }
    }
    /// <summary>
    /// SHA-256 of the file bytes as 64 lowercase hex digits without dashes, the format of the
    /// constants above.
    /// </summary>
    static string Hash(string path) { using (var s = File.OpenRead(path))using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Reads a public field by name on the runtime type; a missing field makes GetValue throw,
    /// which BeforeApply catches.
    /// </summary>
    static object Get(object instance, string field) => instance.GetType().GetField(field).GetValue(instance);
    /// <summary>
    /// Every check must pass or nothing is touched: exactly SL_Skill (not a subclass), both item
    /// IDs, the name, one group called Passive, and exactly one Impact stat of 5 that is not a
    /// modifier, lasts -1 and has no tags. Once IsModifier is set the template fails that check, so
    /// a repeat call returns false.
    /// </summary>
    internal static bool TryRepair(object template) {
      if (template == null || template.GetType() != skillType || (int)Get(template, "New_ItemID") != SkillId || (int)Get(template, "Target_ItemID") != 8202000 || (string)Get(template, "Name") != "Training bei der Erdnation") return false;
      var groups = Get(template, "EffectTransforms") as Array; if (groups == null || groups.Length != 1) return false;
      var group = groups.GetValue(0); if (group == null || (string)Get(group, "TransformName") != "Passive") return false;
      var effects = Get(group, "Effects") as Array; if (effects == null) return false;
      var impact = effects.Cast<object>().Where(effect => effect != null && effect.GetType() == affectStatType && (string)Get(effect, "Stat_Tag") == "Impact").ToArray();
      if (impact.Length != 1 || (float)Get(impact[0], "AffectQuantity") != 5f || (bool)Get(impact[0], "IsModifier") || (float)Get(impact[0], "Duration") != -1f) return false;
      var tags = Get(impact[0], "Tags") as string[]; if (tags != null && tags.Length != 0) return false;
      affectStatType.GetField("IsModifier").SetValue(impact[0], true);
      return true;
    }
    /// <summary>
    /// As a prefix this sets the flag before the template applies; any failure is logged and the
    /// original apply still runs.
    /// </summary>
    static void BeforeApply(object __instance) {
      try { if (TryRepair(__instance)) log.LogInfo("Avatar Earth Nation training: restored the +5% impact modifier."); }
      catch (Exception e) { log.LogWarning("Avatar Earth Nation training could not be adjusted. " + e); }
    }
  }
}
