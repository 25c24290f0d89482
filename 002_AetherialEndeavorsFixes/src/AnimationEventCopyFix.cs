/*
 * Stops repeated SideLoader event copies from stacking duplicate events onto a fixed set of gun
 * animation clips. Install first checks that exactly one enabled pack with the matching manifest
 * exists, and that its files, the game and the SideLoader assembly all hash to known values. Only
 * then does it patch two SideLoader methods. The clip-loading postfix marks qualifying clips in a
 * weak table. The copy prefix snapshots a marked clip's events into Harmony state, and the copy
 * postfix merges that snapshot with the result, writing back only when duplicates were dropped.
 * Any setup failure removes every patch and clears the marks.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    // For exact gun clip names and donor versions, add only exactly equal events
    // that are absent from the destination clip.
    internal static class AnimationEventCopyFix
    {
        /// <summary>
        /// Harmony id. UnpatchSelf removes only the patches registered under it, so Install can run
        /// again without stacking patches.
        /// </summary>
        private const string Owner = "Torletra.AetherialEndeavorsFixes.AnimationEventCopy";
        private static ManualLogSource log;
        /// <summary>
        /// Limits the merge-failure warning in AfterCopy to one per process, because nothing resets
        /// it.
        /// </summary>
        private static bool warned;
        /// <summary>
        /// Marks clips that were loaded from the verified pack under a listed name. Keys are weak,
        /// so a mark does not keep a clip alive, and the value only signals presence. The field is
        /// not readonly because a setup failure replaces the table.
        /// </summary>
        private static ConditionalWeakTable<AnimationClip, object> targets =
            new ConditionalWeakTable<AnimationClip, object>();
        /// <summary>
        /// Names are compared ordinally. A clip is marked only when the requested bundle name and
        /// the clip name are equal and both are one of these.
        /// </summary>
        private static readonly HashSet<string> clips = new HashSet<string>(new[] {
            "pistolshot", "handgunshot", "musketshot", "musketshotfix",
            "dualshot", "reloadpistol", "reloadhandgun" }, StringComparer.Ordinal);

        /// <summary>
        /// Walks depth-first and yields every directory whose manifest.txt, once trimmed, holds the
        /// expected pack name. A matching directory is still searched below, so a nested copy shows
        /// up as a second pack and makes Install fail.
        /// </summary>
        private static IEnumerable<string> PackDirectories(string root)
        {
            // Links are never followed, and each child re-enters this check through recursion.
            if (!Directory.Exists(root) ||
                (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                yield break;
            string manifest = Path.Combine(root, "manifest.txt");
            if (File.Exists(manifest) && (File.GetAttributes(manifest) &
                FileAttributes.ReparsePoint) == 0 && File.ReadAllText(manifest).Trim() ==
                "classfixesmas")
                yield return root;
            foreach (string child in Directory.GetDirectories(root))
            {
                // Folders ending in these suffixes, in any case, are treated as switched off
                // together with everything below them.
                if (child.EndsWith(".disabled",
                    StringComparison.OrdinalIgnoreCase) || child.EndsWith(".old",
                    StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string pack in PackDirectories(child)) yield return pack;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the file's bytes as 64 lowercase hex characters, the form every
        /// stored digest is compared in.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns true only when every entry of the known table exists under the pack, is not a
        /// link, and hashes to its stored digest. The first miss returns false.
        /// </summary>
        private static bool SupportedFiles(string directory)
        {
            foreach (KeyValuePair<string, string> expected in AnimationEventKnown.Files)
            {
                // Table keys use forward slashes and are converted to this platform's separator.
                string path = Path.Combine(directory, expected.Key.Replace(
                    '/', Path.DirectorySeparatorChar));
                if (!File.Exists(path) || (File.GetAttributes(path) &
                    FileAttributes.ReparsePoint) != 0 || Hash(path) != expected.Value)
                    return false;
                // Verify that nothing from this file up to the exact discovered
                // pack root is a link.
                for (string cursor = Path.GetDirectoryName(path); cursor.Length >=
                    directory.Length; cursor = Path.GetDirectoryName(cursor))
                {
                    // The walk climbs one parent at a time and stops right after checking the pack
                    // folder itself, or once the path becomes shorter than it. For
                    // AssetBundles/dualshot it checks the AssetBundles folder and then the pack
                    // root.
                    if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                        return false;
                    if (cursor == directory) break;
                }
            }
            return true;
        }

        /// <summary>
        /// Earlier patches are removed first. Any later exception, including file, hash or
        /// reflection errors, ends in the catch below.
        /// </summary>
        internal static void Install(string plugins, string managed, ManualLogSource logger)
        {
            Harmony harmony = new Harmony(Owner);
            harmony.UnpatchSelf();
            log = logger;
            try
            {
                // Require exactly one enabled Classfixes pack.
                string[] packs = PackDirectories(plugins).ToArray();
                // With no pack, SideLoader is left untouched and no warning is logged.
                if (packs.Length == 0)
                    return;
                // Two or more packs, any mismatched file, or an unsupported game all abort setup.
                if (packs.Length != 1 || !SupportedFiles(packs[0]) ||
                    !DonorSceneFixes.SupportedGame(managed))
                    throw new InvalidOperationException(
                        "Classfixes gun definitions, animation assets or game differ from the verified build.");

                // SingleOrDefault throws when two loaded assemblies share this name, and the catch
                // turns that into the inactive warning.
                Assembly side = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(assembly => assembly.GetName().Name == "SideLoader");
                if (side == null || Hash(side.Location) !=
                    "5da977a019f2158e9217a0e86c4be05a039ea0cd1a1ba6a78a759aa2931d9052")
                    throw new InvalidOperationException("Unsupported SideLoader build.");
                // Passing throwOnError true makes a missing type throw instead of returning null.
                Type type = side.GetType("SideLoader.CustomAnimations", true);
                MethodInfo loader = AccessTools.Method(type,
                    "GetClipFromSLPack", new Type[] { typeof(string), typeof(string), typeof(string) });
                MethodInfo copier = AccessTools.Method(type,
                    "CopyAnimationEvents", new Type[] { typeof(AnimationClip), typeof(AnimationClip) });
                // The lookups already fixed the parameter types. The return types are checked here
                // so the loader postfix's AnimationClip __result and the void copier match.
                if (loader == null || loader.ReturnType != typeof(AnimationClip) ||
                    copier == null || copier.ReturnType != typeof(void))
                    throw new InvalidOperationException("Unsupported animation-copy API.");

                // The loader gets a postfix that marks clips, and the copier gets a prefix and
                // postfix pair that share __state.
                harmony.Patch(loader, postfix: new HarmonyMethod(
                    typeof(AnimationEventCopyFix), nameof(RegisterClip)));
                harmony.Patch(copier, prefix: new HarmonyMethod(
                    typeof(AnimationEventCopyFix), nameof(BeforeCopy)), postfix: new HarmonyMethod(
                    typeof(AnimationEventCopyFix), nameof(AfterCopy)));
                logger.LogInfo("Classfixes gun animation fix ready: repeated shared-clip event copies no longer multiply casts.");
            }
            catch (Exception exception)
            {
                // Undoes any patch applied before the failure and drops marks left from an earlier
                // run.
                harmony.UnpatchSelf();
                targets = new ConditionalWeakTable<AnimationClip, object>();
                logger.LogWarning("Gun animation compatibility inactive; original event copying retained. "
                    + exception);
            }
        }

        /// <summary>
        /// Harmony binds __0 to __2 to the loader's three string arguments by position, and
        /// __result to the clip it returned.
        /// </summary>
        private static void RegisterClip(string __0, string __1, string __2, AnimationClip __result)
        {
            // Do not retain each per-user pack root. The exact clip name and file
            // verification above are sufficient scope for this shared Classfixes asset.
            if (__0 == "classfixesmas" && __1 == __2 && clips.Contains(__1) && __result != null)
                targets.GetValue(__result, delegate { return new object(); });
        }

        private static void BeforeCopy(AnimationClip __1, out AnimationEvent[] __state)
        {
            // A null state tells AfterCopy to do nothing, which is the outcome for every unmarked
            // clip.
            __state = null;
            object unused;
            // __1 is the copier's second clip argument, whose events are compared before and after
            // the call.
            if (__1 != null && targets.TryGetValue(__1, out unused))
                __state = __1.events;
        }

        private static bool Same(AnimationEvent a, AnimationEvent b)
        {
            // Compares field by field. Floats use Equals, so NaN matches NaN, and the object
            // reference uses Unity's == operator. A null event never matches anything.
            return a != null && b != null && a.time.Equals(b.time) &&
                a.functionName == b.functionName && a.intParameter == b.intParameter &&
                a.floatParameter.Equals(b.floatParameter) && a.stringParameter ==
                b.stringParameter && a.objectReferenceParameter ==
                b.objectReferenceParameter && a.messageOptions == b.messageOptions;
        }

        // Preserve every event already present, then append only exactly equal copy
        // events that are absent. Keeping the original relative order prevents a
        // otherwise identical event-per-frame clip from changing casting order.
        internal static AnimationEvent[] MergeCopies(AnimationEvent[] before, AnimationEvent[] after)
        {
            // Missing arrays, a shorter list or null entries mean the copy did something other
            // than append, so after is returned and AfterCopy writes nothing.
            if (before == null || after == null || after.Length < before.Length)
                return after;
            if (before.Any(delegate(AnimationEvent e){ return e == null; }) ||
                after.Any(delegate(AnimationEvent e){ return e == null; }))
                return after;

            // Keep the copy untouched when any destination event went missing.
            foreach (AnimationEvent prior in before)
                if (after.Count(delegate(AnimationEvent e){ return Same(e, prior); }) <
                    before.Count(delegate(AnimationEvent e){ return Same(e, prior); }))
                    return after;

            List<AnimationEvent> merged = new List<AnimationEvent>();
            for (int n = 0; n < after.Length; n++)
            {
                int originalMatches = before.Count(delegate(AnimationEvent e){
                    return Same(e, after[n]); });
                int afterMatches = after.Count(delegate(AnimationEvent e){
                    return Same(e, after[n]); });
                // Keeps as many copies as the clip already had, or as many as the copy added
                // beyond that, whichever is larger. For before [A] and after [A, A], A needs
                // max(1, 1) = 1, so merged is [A]. For before [A] and after [A, B], A needs 1 and
                // B needs max(0, 1) = 1, so nothing is dropped.
                int required = Math.Max(originalMatches, afterMatches - originalMatches);
                // The earliest copies in after are kept and the later surplus ones are skipped, so
                // merged keeps after's relative order.
                if (merged.Count(delegate(AnimationEvent e){ return Same(e, after[n]); })
                    < required)
                    merged.Add(after[n]);
            }
            // Merged is an ordered subset of after, so an equal length means nothing was dropped
            // and the original array is returned.
            return merged.Count == after.Length ? after : merged.ToArray();
        }

        private static void AfterCopy(AnimationClip __1, AnimationEvent[] __state)
        {
            if (__state == null || __1 == null)
                return;
            try
            {
                // Reads the events again now that the copy has run.
                AnimationEvent[] after = __1.events;
                AnimationEvent[] merged = MergeCopies(__state, after);
                // Writes back only when merging removed something, so an unchanged clip is never
                // assigned.
                if (merged.Length != after.Length)
                    __1.events = merged;
            }
            catch (Exception exception)
            {
                // Any exception leaves whatever the copy produced in place, and only the first one
                // is logged.
                if (!warned && log != null)
                {
                    warned = true;
                    log.LogWarning("Animation event copy retained after validation failure: " + exception);
                }
            }
        }
    }
}
