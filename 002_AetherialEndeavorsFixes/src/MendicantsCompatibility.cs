/*
 * Merges three supported skill definitions for item 8201000 into one SideLoader attack-skill
 * template, then swaps that template into each matching template just before SideLoader applies
 * it. Install searches the plugins tree for files named 8201000_Jinx.xml and matches each one by
 * SHA-256. It checks the game and SideLoader builds, builds the merged XML once, resolves the
 * reflection handles and then patches two methods. BeforeTemplate deserializes the merged XML on
 * every call and copies its serializable fields over the incoming template, restoring the old
 * values if anything fails. BeforeKiCost sends the renamed cost transform's character argument to
 * the effect's owner instead. Both prefixes do nothing until Install reaches its final step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using BepInEx.Logging;
using HarmonyLib;
namespace AetherialEndeavorsFixes
{
    /// <summary>
    /// The order of JinxHashes matters: a file's index here picks its slot in Install's xml array,
    /// and Build takes those slots as mendicants, npc and classfixes in that order.
    /// </summary>
    internal static class MendicantsKnown
    {
        internal const string SideLoaderHash = "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052";
        internal static readonly string[] JinxHashes = { "e839f0a39a67bde69a656ede7fe37cf6b0738405e2fc337f8e6ef79e361e8cc3", "03561ea09272dc2ed38693fd0282a9485f586b202e673482d63f3a2fe65f05a3", "521af44c7299e70d492b371627e202c6804d9227916daf681d03617d80505d4f" };
    }
    internal static class MendicantsJinxMerge
    {
        /// <summary>
        /// A document that carries a DTD throws instead of loading, and with no resolver no
        /// external resource is fetched while parsing.
        /// </summary>
        internal static XmlDocument Read(string xml)
        {
            XmlDocument d = new XmlDocument { XmlResolver = null };
            using (XmlReader r = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) d.Load(r);
            return d;
        }
        /// <summary>
        /// Every lookup in Build goes through here, so zero or several matches for any path abort
        /// the whole merge with an exception, which Install turns into an inactive feature.
        /// </summary>
        private static XmlElement One(XmlNode parent, string xpath)
        {
            XmlNodeList n = parent.SelectNodes(xpath);
            if (n.Count != 1) throw new InvalidOperationException("Expected exactly one Jinx node: " + xpath);
            return (XmlElement)n[0];
        }
        /// <summary>
        /// ImportNode makes a deep copy that belongs to doc; appending a node owned by another
        /// document directly would throw.
        /// </summary>
        private static void Append(XmlDocument doc, XmlNode parent, XmlNode source) { parent.AppendChild(doc.ImportNode(source, true)); }
        /// <summary>
        /// The classfixes document c is the base and is changed in place; the other two documents
        /// only donate copies, and the returned string is c's root element with three new
        /// transforms and one nested copy added.
        /// </summary>
        internal static string Build(string mendicants, string npc, string classfixes)
        {
            XmlDocument m = Read(mendicants), n = Read(npc), c = Read(classfixes);
            // Each input must be an SL_AttackSkill root whose single Target_ItemID is 8201000.
            foreach (XmlDocument x in new[] { m, n, c })
                if (x.DocumentElement.Name != "SL_AttackSkill" || One(x.DocumentElement, "Target_ItemID").InnerText != "8201000") throw new InvalidOperationException("Unexpected skill definition.");
            if (One(c.DocumentElement, "EffectBehaviour").InnerText != "Destroy") throw new InvalidOperationException("Unexpected Classfixes Jinx behavior.");

            XmlElement result = c.DocumentElement, transforms = One(result, "EffectTransforms");
            XmlElement normal = One(transforms, "SL_EffectTransform[TransformName='NormalEffects']");
            // This is the ProjectileEffects node under the base's JinxProjectile effect; the
            // donor's Ki hit transform is nested here further down.
            XmlElement projectile = One(transforms, "SL_EffectTransform[TransformName='Effects']/Effects/SL_Effect[BaseProjectile='JinxProjectile']/ProjectileEffects");
            XmlElement npcKi = One(m.DocumentElement, "EffectTransforms/SL_EffectTransform[TransformName='Effects']/Effects/SL_Effect[BaseProjectile='JinxProjectile']/ProjectileEffects/SL_EffectTransform[TransformName='HitEffectsKi']");
            XmlElement npcCost = One(m.DocumentElement, "EffectTransforms/SL_EffectTransform[TransformName='NormalKiCost']");
            XmlElement npcBlood = One(n.DocumentElement, "EffectTransforms/SL_EffectTransform[TransformName='Effects']");
            // This rejects a base that already holds any name this method adds or reads, so
            // running the merge twice on the same input cannot duplicate transforms.
            if (result.SelectNodes(".//TransformName[text()='HitEffectsKi' or text()='NormalKiCost' or text()='NormalAetherialKiCost' or text()='NormalAetherialBloodSpearJinx' or text()='NormalAetherialKiJinx']").Count != 0) throw new InvalidOperationException("Compatibility effects already present in input.");

            // The imported copy gets a new name, and the base NormalEffects conditions are
            // appended after its own, so it carries both sets. Only element children are copied,
            // which skips comments and whitespace nodes.
            XmlElement ki = (XmlElement)c.ImportNode(npcKi, true);
            One(ki, "TransformName").InnerText = "NormalAetherialKiJinx";
            XmlElement conditions = One(ki, "EffectConditions");
            foreach (XmlNode child in One(normal, "EffectConditions").ChildNodes)
                if (child is XmlElement) Append(c, conditions, child);
            transforms.AppendChild(ki);
            // A second copy of the donor Ki transform, keeping its original HitEffectsKi name,
            // goes inside the base projectile's effects.
            Append(c, projectile, npcKi);

            XmlElement cost = (XmlElement)c.ImportNode(npcCost, true);
            // BeforeKiCost matches this exact name at runtime, so the two strings must stay
            // identical.
            One(cost, "TransformName").InnerText = "NormalAetherialKiCost";
            // The path must resolve to exactly one CheckOwner under a single condition, or One
            // throws.
            One(cost, "EffectConditions/SL_EffectCondition/CheckOwner").InnerText = "true";
            transforms.AppendChild(cost);

            // The blood transform comes from the npc document and is copied unchanged apart from
            // its name.
            XmlElement blood = (XmlElement)c.ImportNode(npcBlood, true);
            One(blood, "TransformName").InnerText = "NormalAetherialBloodSpearJinx";
            transforms.AppendChild(blood);
            return c.OuterXml;
        }
    }
    internal static class MendicantsCompatibility
    {
        private static ManualLogSource log;
        private static Type skillType;
        private static MethodInfo getSerializer;
        /// <summary>
        /// These are SL_Item's Target_ItemID and SLPackName fields; BeforeTemplate reads them on
        /// every template to pick the matching ones.
        /// </summary>
        private static FieldInfo target, pack;
        /// <summary>
        /// These are the template fields copied from the merged donor. The set is fixed once in
        /// Install.
        /// </summary>
        private static FieldInfo[] fields;
        private static string merged;
        private static bool costRoutingReady;
        /// <summary>
        /// This holds pack names that have already been logged, so each owner produces one merge
        /// message.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();
        private static readonly string[] owners = { "ModderA-Mendicants", "ModderB-npcweapons", "classfixesmes" };
        /// <summary>
        /// This is true only after Install has completed every step; the catch clears both parts.
        /// </summary>
        internal static bool MergedJinxReady { get { return costRoutingReady && merged != null; } }
        /// <summary>
        /// The result is lowercase hex with no dashes, the same 64-character form as the stored
        /// constants.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// The search is lazy and recursive. It skips reparse points for both directories and
        /// files, and it skips any subdirectory whose name ends in .disabled or .old, ignoring
        /// case.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> Definitions(string directory)
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) yield break;
            foreach (string file in Directory.GetFiles(directory, "8201000_Jinx.xml"))
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) yield return file;
            foreach (string child in Directory.GetDirectories(directory))
            {
                if (child.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) || child.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string nested in Definitions(child)) yield return nested;
            }
        }
        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            log = logger; Harmony harmony = null;
            try
            {
                string[] xml = new string[3];
                foreach (string file in Definitions(plugins))
                {
                    // Files with an unknown hash are ignored; a match gives the slot in xml.
                    int h = Array.IndexOf(MendicantsKnown.JinxHashes, Hash(file));
                    if (h >= 0)
                    {
                        // If two files match the same hash, the feature stays off instead of
                        // picking one.
                        if (xml[h] != null) { logger.LogWarning("Mendicants Jinx compatibility inactive: duplicate supported definitions."); return; }
                        xml[h] = File.ReadAllText(file);
                    }
                }
                if (xml.Any(s => s == null)) { logger.LogInfo("Mendicants Jinx compatibility inactive: the supported Mendicants, NPC Weapons and Classfixes Part 3 definitions are not all installed."); return; }
                if (!DonorSceneFixes.SupportedGame(managed)) { logger.LogWarning("Mendicants Jinx compatibility inactive: unsupported game build."); return; }
                // SingleOrDefault throws when two assemblies share that name; the catch below
                // handles that.
                Assembly sl = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                if (sl == null || Hash(sl.Location) != MendicantsKnown.SideLoaderHash) { logger.LogWarning("Mendicants Jinx compatibility inactive: unsupported SideLoader build."); return; }
                // The merge is built before any reflection or patching, so a structural mismatch
                // stops the feature before anything is patched.
                merged = MendicantsJinxMerge.Build(xml[0], xml[1], xml[2]);

                skillType = sl.GetType("SideLoader.SL_AttackSkill", true); Type item = sl.GetType("SideLoader.SL_Item", true);
                target = item.GetField("Target_ItemID"); pack = item.GetField("SLPackName");
                getSerializer = sl.GetType("SideLoader.Serializer", true).GetMethod("GetXmlSerializer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(Type) }, null);
                MethodInfo apply = item.GetMethod("ApplyActualTemplate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (apply == null || apply.ReturnType != typeof(void) || target == null || target.FieldType != typeof(int) || pack == null || pack.FieldType != typeof(string) || getSerializer == null) throw new InvalidOperationException("SideLoader template API differs from the tested build.");
                // Read-only, NonSerialized and XmlIgnore fields are left out, as are SLPackName
                // and SubfolderName, so each template keeps its own pack identity. BeforeTemplate
                // needs that identity to tell owners apart.
                fields = skillType.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsInitOnly && !f.IsNotSerialized && !f.IsDefined(typeof(XmlIgnoreAttribute), true) && f.Name != "SLPackName" && f.Name != "SubfolderName").ToArray();
                string[] required = { "Target_ItemID", "New_ItemID", "EffectBehaviour", "EffectTransforms", "Cooldown", "ManaCost" };
                foreach (string name in required) if (!fields.Any(f => f.Name == name)) throw new InvalidOperationException("Required template field missing: " + name);

                // The match requires the overload declared on ReduceStatusLevel that takes
                // (Character, object[]).
                MethodInfo original = typeof(ReduceStatusLevel).GetMethod("ActivateLocally", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new[] { typeof(Character), typeof(object[]) }, null);
                if (original == null) throw new InvalidOperationException("Ki cost method differs from the tested build.");
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.MendicantsJinx");
                harmony.Patch(original, new HarmonyMethod(typeof(MendicantsCompatibility).GetMethod("BeforeKiCost", BindingFlags.Static | BindingFlags.NonPublic)));
                harmony.Patch(apply, new HarmonyMethod(typeof(MendicantsCompatibility).GetMethod("BeforeTemplate", BindingFlags.Static | BindingFlags.NonPublic)));
                // This flag is set last so both prefixes stay inert if any earlier step throws.
                costRoutingReady = true;
                logger.LogInfo("Mendicants Jinx compatibility enabled; waiting for all three skill templates. In-game and co-op testing required.");
            }
            catch (Exception e) { merged = null; costRoutingReady = false; if (harmony != null) harmony.UnpatchSelf(); logger.LogWarning("Mendicants Jinx compatibility could not start; other fixes remain active. " + e); }
        }
        /// <summary>
        /// This is a Harmony prefix. Assigning __0 by ref replaces the character the original
        /// method receives, so the renamed cost transform reduces the owner's status level. The
        /// `!__instance` test treats a destroyed Unity object as missing.
        /// </summary>
        private static void BeforeKiCost(ReduceStatusLevel __instance, ref Character __0)
        {
            if (!costRoutingReady || !__instance || __instance.name != "NormalAetherialKiCost") return;
            __0 = __instance.OwnerCharacter;
        }
        /// <summary>
        /// This is a prefix on ApplyActualTemplate. The exact type comparison means subclasses of
        /// SL_AttackSkill pass through untouched.
        /// </summary>
        private static void BeforeTemplate(object __instance)
        {
            if (!costRoutingReady || merged == null || __instance == null || __instance.GetType() != skillType) return;
            object[] old = null;
            try
            {
                // The int cast is sound because Install checked that the field type is int.
                if ((int)target.GetValue(__instance) != 8201000) return;
                string owner = (string)pack.GetValue(__instance);
                if (!owners.Contains(owner)) return;
                // A new donor is deserialized on every call so that templates never share one
                // object graph through copied references.
                XmlSerializer serializer = (XmlSerializer)getSerializer.Invoke(null, new object[] { skillType });
                object donor;
                using (XmlReader r = XmlReader.Create(new StringReader(merged), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) donor = serializer.Deserialize(r);
                if (donor == null || donor.GetType() != skillType) throw new InvalidOperationException("Unexpected merged template type.");
                object[] values = fields.Select(f => f.GetValue(donor)).ToArray();
                // The old values are captured only after the donor loaded. If deserialization
                // fails, old stays null and nothing is restored; if a SetValue fails partway, all
                // fields are put back.
                old = fields.Select(f => f.GetValue(__instance)).ToArray();
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(__instance, values[i]);
                // HashSet.Add returns false for an owner seen before, and the summary message
                // appears when the third distinct owner is merged.
                if (reported.Add(owner))
                {
                    log.LogInfo("Merged Jinx definition for " + owner + "; no additional base hex projectile added.");
                    if (reported.Count == owners.Length) log.LogInfo("All three Jinx templates merged: Mendicants, NPC Weapons and Classfixes Part 3.");
                }
            }
            catch (Exception e)
            {
                if (old != null) for (int i = 0; i < fields.Length; i++) fields[i].SetValue(__instance, old[i]);
                log.LogError("Mendicants Jinx merge failed; original template retained. " + e);
            }
        }
    }
}
