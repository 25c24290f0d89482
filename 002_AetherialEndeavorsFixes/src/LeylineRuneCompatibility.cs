/*
 * Restores the Ley Lines Blessing and LeyLinesHeir effect groups on the Fal rune item when a Fal
 * template applies without them. Install activates only if both Fal definitions and the SideLoader
 * assembly match fixed SHA-256 hashes and every reflected member has the expected shape. It then
 * keeps the support pack's XML text in donorXml and postfixes SL_Item.OnLateApply. AfterTemplate
 * hands each applied template and its item to Restore, which builds only the groups the item lacks
 * from ReadGroups and removes its own additions if any step fails.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace AetherialEndeavorsFixes {
  internal static class LeylineRuneCompatibility {
    const int Fal = 8100240;
    const string SupportOwner = "RuneModder-Supportive_Rune_Sage_EN";
    static readonly string[] Names = new[] { "Ley Lines Blessing", "LeyLinesHeir" };
    static Type skillType;
    static FieldInfo target, newId, owner, effects;
    static MethodInfo serializer, apply;
    /// <summary>
    /// EditBehaviours.NONE, checked to equal 0, passed to ApplyToTransform when building a group.
    /// </summary>
    static object append;
    /// <summary>
    /// Stays null while inactive, and Restore then does nothing.
    /// </summary>
    static string donorXml;
    static ManualLogSource log;
    static string Hash(string path) {
      using (var s = File.OpenRead(path))
      using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }
    internal static void Install(string plugins, string managed, ManualLogSource logger) {
      var support = Path.Combine(plugins, SupportOwner + "/SideLoader/Items/8100240_Rune_ Fal/8100240_Rune_ Fal.xml");
      var legacy = Path.Combine(plugins, "FixModder-Classfixes_Part_2/SideLoader/Items/8100240_Rune_ Fal/8100240_Rune_ Fal.xml");
      if (!File.Exists(support) || !File.Exists(legacy)) return;
      var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.LeylineRune");
      try {
        // Verified build hashes for the one supported version of both Rune Sage
        // and Classfixes; otherwise their native wrapper remains untouched.
        if (!DonorSceneFixes.SupportedGame(managed) || Hash(support) != "332850a2d4d82f2c9140760d1264b9505c0c6743f9236e6e38a03917b3441394"
            || Hash(legacy) != "7257735f09a27a707cd0c79e8fc437dd4687d9773719ad48674ebf012612f3f8") throw new InvalidOperationException("Unsupported Supportive Rune Sage or Classfixes Fal definition.");
        var sl = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
        if (sl == null || Hash(sl.Location) != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052")
          throw new InvalidOperationException("Unsupported SideLoader build.");
        skillType = sl.GetType("SideLoader.SL_AttackSkill", true);
        var itemType = sl.GetType("SideLoader.SL_Item", true); var effType = sl.GetType("SideLoader.SL_EffectTransform", true);
        var editType = sl.GetType("SideLoader.EditBehaviours", true);
        target = itemType.GetField("Target_ItemID"); newId = itemType.GetField("New_ItemID"); owner = itemType.GetField("SLPackName");
        effects = itemType.GetField("EffectTransforms");
        serializer = sl.GetType("SideLoader.Serializer", true).GetMethod("GetXmlSerializer", new[] { typeof(Type) });
        apply = effType.GetMethod("ApplyToTransform", new[] { typeof(Transform), editType });
        // The non-public OnLateApply(object[]) declared on SL_Item itself; the postfix reads its
        // argument array as __0.
        var late = itemType.GetMethod("OnLateApply", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(object[]) }, null);
        if (target == null || target.FieldType != typeof(int) || newId == null || newId.FieldType != typeof(int) || owner == null || owner.FieldType != typeof(string)
            || effects == null || effects.FieldType != effType.MakeArrayType() || serializer == null || apply == null || apply.ReturnType != typeof(Transform)
            || late == null || late.ReturnType != typeof(void)) throw new InvalidOperationException("Rune loader API differs from the verified build.");
        append = Enum.Parse(editType, "NONE"); if (Convert.ToInt32(append) != 0) throw new InvalidOperationException("Unexpected append behavior.");
        donorXml = File.ReadAllText(support); log = logger;
        harmony.Patch(late, postfix: new HarmonyMethod(typeof(LeylineRuneCompatibility), "AfterTemplate"));
        logger.LogInfo("Ley Lines Blessing compatibility ready: retain the two support combo groups alongside Classfixes Fal.");
      } catch (Exception e) {
        // Besides unpatching, clearing donorXml keeps Restore inert.
        donorXml = null; harmony.UnpatchSelf();
        logger.LogWarning("Ley Lines Blessing compatibility inactive; original rune definitions retained. " + e);
      }
    }
    /// <summary>
    /// Deserializes a fresh template on each call, so the returned group objects are new; DTDs are
    /// prohibited and no resolver is used. Results follow the order of Names, and Single throws if
    /// a name is missing or repeated in the donor.
    /// </summary>
    static object[] ReadGroups() {
      var serializer = (XmlSerializer)LeylineRuneCompatibility.serializer.Invoke(null, new object[] { skillType });
      object instance; using (var reader = XmlReader.Create(new StringReader(donorXml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) instance = serializer.Deserialize(reader);
      if (instance == null || instance.GetType() != skillType || (int)target.GetValue(instance) != Fal || (int)newId.GetValue(instance) != Fal)
        throw new InvalidOperationException("Unexpected Fal donor template.");
      var all = ((Array)effects.GetValue(instance)).Cast<object>().ToArray();
      return Names.Select(n => all.Single(g => (string)g.GetType().GetField("TransformName").GetValue(g) == n)).ToArray();
    }
    /// <summary>
    /// Counts only direct children with exactly this name; deeper descendants are ignored.
    /// </summary>
    static Transform[] Children(Transform t, string name) => Enumerable.Range(0, t.childCount).Select(t.GetChild).Where(c => c.name == name).ToArray();
    internal static bool Restore(object template, Item item) {
      if (donorXml == null || template == null || template.GetType() != skillType || item == null || item.ItemID != Fal || (int)target.GetValue(template) != Fal || (int)newId.GetValue(template) != Fal) return false;
      var pack = (string)owner.GetValue(template); if (pack != SupportOwner && pack != "classfixesmos") return false;
      // old[i] holds the existing children for Names[i]. For example, Blessing present and Heir
      // absent gives counts one and zero, so only Heir is built.
      var old = Names.Select(n => Children(item.transform, n)).ToArray();
      // Duplicates throw before anything changes, and when both groups already exist there is
      // nothing to restore.
      if (old.Any(g => g.Length > 1)) throw new InvalidOperationException("Ambiguous existing support groups; no groups replaced."); if (old.All(g => g.Length == 1)) return false;
      var groups = ReadGroups();
      // Each created group must be a direct child with the expected name and the only one of that
      // name. On any failure the catch destroys only the children not in old, removing this call's
      // additions and keeping earlier groups, then rethrows.
      try { for (int i = 0; i < Names.Length; i++) if (old[i].Length == 0) {
        var created = (Transform)apply.Invoke(groups[i], new object[] { item.transform, append });
        if (created == null || created.parent != item.transform || created.name != Names[i] || Children(item.transform, Names[i]).Length != 1) throw new InvalidOperationException("Support group creation failed.");
      } } catch { for (int i = 0; i < Names.Length; i++) foreach (var c in Children(item.transform, Names[i]).Where(c => !old[i].Contains(c))) UnityEngine.Object.DestroyImmediate(c.gameObject); throw; }
      return true;
    }
    /// <summary>
    /// __0 is OnLateApply's argument array. A first element that is not an Item becomes null and
    /// Restore declines. Errors are logged rather than rethrown so the template's apply still
    /// completes.
    /// </summary>
    static void AfterTemplate(object __instance, object[] __0) {
      if (__0 == null || __0.Length == 0) return;
      try { if (Restore(__instance, __0[0] as Item)) log.LogInfo("Restored Ley Lines Blessing and Heir groups after Classfixes Fal; existing rune effects retained."); }
      catch (Exception e) { log.LogError("Ley Lines Blessing compatibility failed; pre-existing groups retained. " + e); }
    }
  }
}
