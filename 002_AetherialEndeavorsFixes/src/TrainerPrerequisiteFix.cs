/*
 * Corrects outdated RequiredSkillSlot coordinates in up to four skill trees just before SideLoader
 * builds their rows. Install requires one of two accepted SideLoader builds. It then sets one flag
 * per tree from a SHA-256 match on a definition file or on a loaded assembly, and patches nothing
 * if no flag is set. BeforeRows, a prefix on SL_SkillTree.ApplyRows, identifies the tree by Name
 * and UID and calls Correct only for a tree whose flag is set.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class TrainerPrerequisiteFix
    {
        /// <summary>
        /// Written by Install and read on every BeforeRows call; each flag enables correction of
        /// one tree.
        /// </summary>
        static bool ice, fire, crusader, martial;
        static ManualLogSource log;

        static string Hash(string path) { using (var file = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Searches every subfolder; one file with the right name and hash is enough, whatever
        /// other copies exist.
        /// </summary>
        static bool FileMatches(string plugins, string name, string hash) { return Directory.GetFiles(plugins, name, SearchOption.AllDirectories).Any(p => Hash(p) == hash); }
        /// <summary>
        /// SingleOrDefault throws if two loaded assemblies share the name, and Install's catch
        /// turns that into the inactive warning.
        /// </summary>
        static bool AssemblyMatches(string name, string hash) { var a = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == name); return a != null && Hash(a.Location) == hash; }

        internal static void Install(string plugins, ManualLogSource logger)
        {
            Harmony harmony = null;
            try
            {
                var loader = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(a => a.GetName().Name == "SideLoader");
                if (loader == null) return;
                var loaderHash = Hash(loader.Location);
                if (loaderHash != "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052" && loaderHash != "d56a937169c353096818b9a73c8c2aecce65eb2c4eb291dd79d4b717494c14ec") return;
                ice = FileMatches(plugins, "Mark.xml", "46ff99565271c5d644cab3dcf1b5b7e6a9d04dbc994e79f6175b72ed1ab60adc");
                fire = FileMatches(plugins, "Ralph.xml", "d269f533fcefcd91c4c4418ac7c2ffd83c64bd71b18a2e048f1dc24dfd730ed3");
                crusader = AssemblyMatches("Crusader", "dc4f1dedbc77f5dbb6a72c855e5af5510e2c68516d2d58c1cebaece9c20243cb");
                martial = AssemblyMatches("MartialArtist", "b015adfd33eff9416ee7eebcf1aed88c070d88b6bf62fa6b3286051a140a2521");
                if (!ice && !fire && !crusader && !martial) return;
                log = logger;
                var method = loader.GetType("SideLoader.SL_SkillTree", true).GetMethod("ApplyRows", new[] { typeof(int) });
                if (method == null) throw new InvalidOperationException("Skill-tree API differs from the verified build.");
                harmony = new Harmony("Torletra.AetherialEndeavorsFixes.TrainerPrerequisites");
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(TrainerPrerequisiteFix), "BeforeRows"));
                logger.LogInfo("Trainer prerequisite corrections ready: Ice Mage=" + ice + ", Fire Mage=" + fire +
                    ", Crusader=" + crusader + ", Martial Artist=" + martial + ". Other definitions are unchanged.");
            }
            catch (Exception ex) { if (harmony != null) harmony.UnpatchSelf(); logger.LogWarning("Trainer prerequisite corrections inactive; original definitions retained. " + ex); }
        }

        /// <summary>
        /// Returns null for a null object or a missing public field, so chained reads through an
        /// absent slot simply yield null.
        /// </summary>
        static object Read(object value, string name)
        {
            if (value == null) return null;
            var f = value.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            return f == null ? null : f.GetValue(value);
        }
        static int Id(object slot) { var v = Read(slot, "SkillID"); return v is int i ? i : 0; }

        /// <summary>
        /// Compares boxed values with Equals, so only int-typed index fields can match; returns
        /// null when no such row or slot exists.
        /// </summary>
        static object Find(object tree, int rowIndex, int column)
        {
            var rows = Read(tree, "SkillRows") as IEnumerable;
            if (rows == null) return null;
            foreach (var row in rows)
            {
                if (!Equals(Read(row, "RowIndex"), rowIndex)) continue;
                var slots = Read(row, "Slots") as IEnumerable;
                if (slots == null) continue;
                foreach (var slot in slots) if (Equals(Read(slot, "ColumnIndex"), column)) return slot;
            }
            return null;
        }

        /// <summary>
        /// Returns 1 after writing after, or 0 when the slot is null, its SkillID differs from a
        /// nonzero id, or the current value is not exactly before. An id of 0 skips the ID check.
        /// Because the old value must match, calling it again on the same tree changes nothing.
        /// </summary>
        static int Change(object slot, int id, Vector2 before, Vector2 after)
        {
            if (slot == null || (id != 0 && Id(slot) != id)) return 0;
            var f = slot.GetType().GetField("RequiredSkillSlot", BindingFlags.Public | BindingFlags.Instance);
            if (f == null || f.FieldType != typeof(Vector2) || !((Vector2)f.GetValue(slot)).Equals(before)) return 0;
            f.SetValue(slot, after);
            return 1;
        }

        /// <summary>
        /// Returns the number of slots rewritten; requirements are (row, column) vectors. For ice
        /// and fire, the row-3 slots in columns 3 and 1 move from (2,0) to (2,2), which is the
        /// gateway checked first.
        /// </summary>
        internal static int Correct(object tree, string kind)
        {
            int changed = 0;
            if (kind == "ice" || kind == "fire")
            {
                bool isIce = kind == "ice";
                var gateway = Find(tree, 2, 2);
                if (Id(gateway) != (isIce ? -56004 : -56005) || !Equals(Read(gateway, "Breakthrough"), true)) return 0;
                // Remove only the obsolete vertical stem of the isolated row-2 pillar.
                if (isIce && Find(tree, 1, 2) == null)
                    changed += Change(gateway, -56004, new Vector2(1f, 2f), Vector2.zero);
                changed += Change(Find(tree, 3, 3), isIce ? -56006 : -56021, new Vector2(2f, 0f), new Vector2(2f, 2f));
                changed += Change(Find(tree, 3, 1), isIce ? -56007 : -56020, new Vector2(2f, 0f), new Vector2(2f, 2f));
            }
            else if (kind == "crusader" && Find(tree, 1, 2) == null)
                changed += Change(Find(tree, 2, 1), 2502026, new Vector2(1f, 2f), Vector2.zero);
            else if (kind == "martial" && Find(tree, 3, 2) == null)
            {
                var choice = Find(tree, 2, 2); var first = Read(choice, "Choice1"); var second = Read(choice, "Choice2");
                // Both branch options must hold the expected IDs before the choice slot and its
                // two options lose their (3,2) requirement.
                if (Id(first) != 2502033 || Id(second) != 2502032) return 0;
                // RowIndex 2/ColumnIndex 2 is the branch choice and has no skill ID.
                changed += Change(choice, 0, new Vector2(3f, 2f), Vector2.zero);
                changed += Change(first, 2502033, new Vector2(3f, 2f), Vector2.zero);
                changed += Change(second, 2502032, new Vector2(3f, 2f), Vector2.zero);
            }
            return changed;
        }

        /// <summary>
        /// Harmony prefix; the catch keeps any reflection error from stopping ApplyRows, which then
        /// runs with whatever changes were already made.
        /// </summary>
        static void BeforeRows(object __instance)
        {
            try
            {
                var name = Read(__instance, "Name") as string;
                var uid = Read(__instance, "UID") as string;
                string kind = null;
                if (ice && name == "MageIce" && uid == "com.treeauthor.imtree") kind = "ice";
                else if (fire && name == "FireMage" && uid == "com.treeauthor.firetree") kind = "fire";
                else if (crusader && name == "Crusader" && uid == "Crusader") kind = "crusader";
                else if (martial && name == "Martial Artist" && uid == "Martial Artist") kind = "martial";
                if (kind == null) return;
                // Runs on every ApplyRows call for a matching tree; once corrected, Change returns
                // 0, so later calls log nothing.
                int changed = Correct(__instance, kind);
                if (changed > 0 && log != null) log.LogInfo("Corrected " + changed + " invalid prerequisite coordinate(s) in " + name + "; skills, costs and breakthrough flags are unchanged.");
            }
            catch (Exception ex) { if (log != null) log.LogWarning("Trainer prerequisite check could not finish; original tree construction continues. " + ex); }
        }
    }
}
