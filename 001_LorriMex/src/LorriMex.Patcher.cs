/*
 * Rewrites specific mod data files in the plugins folder at preloader startup, but only when a
 * file's SHA-256 matches a known build. Initialize first runs a pass for one package. That pass
 * either patches the package's SideLoader folder in place or rebuilds the folder from a verified
 * mod-manager cache copy. It then runs RepairEngine over every file whose name matches a rule from
 * KnownRepairs. Each repair is a text substitution that must hit exactly one site and leave
 * well-formed XML, and any output whose hash differs from the expected one is rejected. Originals
 * are backed up by hash under the BepInEx cache, a tab-separated journal records which backup
 * restores each repaired path, writes go through a temp-then-replace step, and reparse-point files
 * and directories are refused or skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;

namespace LorriMex
{
    /// <summary>Explicit, hash-gated repairs loaded by BepInEx before mods enter the game.</summary>
    public static class Preloader
    {
        /// <summary>
        /// Shared by both passes: KazitePackRepair logs through it directly, while RepairEngine's
        /// messages reach it through the prefix-routing delegate in Initialize.
        /// </summary>
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Aetherial Endeavors Fixes");

        /// <summary>No assembly rewriting is used by this package.</summary>
        public static IEnumerable<string> TargetDLLs { get { return new string[0]; } }

        /// <summary>
        /// Left empty because TargetDLLs names no assemblies, so the preloader has nothing to hand
        /// it; all work happens in Initialize.
        /// </summary>
        public static void Patch(Mono.Cecil.AssemblyDefinition assembly) { }

        /// <summary>
        /// The package pass runs first, inside its own try, so its failure only logs a warning and
        /// the rule-driven scan still runs. A folder it restores is in place before RepairEngine
        /// scans the plugins tree.
        /// </summary>
        public static void Initialize()
        {
            Log.LogInfo("Aetherial Endeavors Fixes 0.1.45: checking supported files before mod loading.");
            try
            {
                AssemblyRepairs.ReferenceDirectories = new[] { BepInEx.Paths.ManagedPath, Path.Combine(BepInEx.Paths.BepInExRootPath, "core") };
                // Resolves to <BepInEx root>/cache/LorriMex, which holds hashed backups and the
                // journal; neither pass creates it until a write is needed.
                var state = Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "cache"), RepairEngine.StateFolder);
                try { KazitePackRepair.Run(BepInEx.Paths.PluginPath, state, Log); }
                catch (Exception exception) { Log.LogWarning("KaziteBlademaster repair could not complete. " + exception); }
                // Routes engine messages by prefix: FAILED lines become errors, SKIPPED
                // UNRECOGNIZED FILE lines become warnings, and REPAIRED, ALREADY FIXED, ABSENT and
                // SUMMARY lines stay informational.
                RepairEngine.Run(BepInEx.Paths.PluginPath, state, false, delegate(string message) {
                    if (message.StartsWith("FAILED")) Log.LogError(message);
                    else if (message.StartsWith("SKIPPED")) Log.LogWarning(message);
                    else Log.LogInfo(message);
                });
            }
            catch (Exception exception) { Log.LogError("Repair scan failed; see README for recovery. " + exception); }
        }
    }

    public sealed class RepairRule
    {
        /// <summary>
        /// OriginalHash is the supported unrepaired input and RepairedHash the output Transform
        /// must produce from it. PackageDirectory, if set, is a plugins-relative folder outside of
        /// which unrecognized files are ignored silently.
        /// </summary>
        public string Id, FileName, OriginalHash, RepairedHash, PackageDirectory;
        /// <summary>
        /// Extra input hashes accepted for repair; their output must still equal RepairedHash.
        /// </summary>
        public string[] UpgradeHashes = new string[0];
        /// <summary>
        /// Input hashes that already count as correct and are left untouched.
        /// </summary>
        public string[] CompatibleHashes = new string[0];
        /// <summary>
        /// Maps an input hash to its own expected output hash; a match overrides both OriginalHash
        /// and RepairedHash for that file, and any value here also counts as already repaired.
        /// </summary>
        public Dictionary<string, string> UpgradeOutputHashes;
        public Func<byte[], byte[]> Transform;
    }

    public sealed class RepairResult
    {
        /// <summary>
        /// Applied, AlreadyFixed, Unknown and Failed count files, while Absent counts rules; files
        /// skipped by the PackageDirectory filter are counted nowhere.
        /// </summary>
        public int Applied, AlreadyFixed, Unknown, Failed, Absent;
    }

    /// <summary>Deterministic byte-exact repairs. Every original is hash verified before modification.</summary>
    public static class RepairEngine
    {
        public const string StateFolder = "LorriMex";

        /// <summary>
        /// Produces 64 lowercase hex characters, the same form as the hash constants and the
        /// journal check that validates backup names.
        /// </summary>
        public static string Hash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The decoder throws on invalid UTF-8, so non-text input fails here. A leading BOM
        /// survives as U+FEFF and is re-encoded, so bytes outside the edited site round-trip
        /// unchanged.
        /// </summary>
        public static byte[] RepairXml(byte[] input, string before, string after)
        {
            var text = new UTF8Encoding(false, true).GetString(input);
            var at = text.IndexOf(before, StringComparison.Ordinal);
            // Finds the first occurrence and then searches after its end; a second hit or no hit
            // fails the requirement, so an ambiguous or already-edited file is never changed.
            AssemblyRepairs.Require(at >= 0 && text.IndexOf(before, at + before.Length, StringComparison.Ordinal) < 0, "Expected exactly one XML correction site.");
            var output = Encoding.UTF8.GetBytes(text.Substring(0, at) + after + text.Substring(at + before.Length));
            // The edited text is fully parsed and discarded, so a substitution that breaks
            // well-formedness throws. DTDs are prohibited and no resolver is set, so parsing never
            // loads external content.
            var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
            using (var stream = new MemoryStream(output)) using (var reader = System.Xml.XmlReader.Create(stream, settings)) while (reader.Read()) { }
            return output;
        }

        /// <summary>
        /// When the input hash equals the one constant, the Freeze-to-Chill swap runs first. Every
        /// input then gets IsModifier flipped, so two input builds yield different outputs, and the
        /// CRLF and ten-space indentation must match exactly.
        /// </summary>
        public static byte[] RepairFreeze(byte[] input)
        {
            if (Hash(input) == "c2133db2ebc8c894db78b7b3feb3151b2538ba82b8e8bdd5bd61850ba7b6470f")
                input = RepairXml(input, "<TargetStatusIdentifier>Freeze</TargetStatusIdentifier>", "<TargetStatusIdentifier>Chill</TargetStatusIdentifier>");
            return RepairXml(input, "<Stat_Tag>Speed</Stat_Tag>\r\n          <AffectQuantity>-25</AffectQuantity>\r\n          <IsModifier>false</IsModifier>",
                                      "<Stat_Tag>Speed</Stat_Tag>\r\n          <AffectQuantity>-25</AffectQuantity>\r\n          <IsModifier>true</IsModifier>");
        }

        /// <summary>
        /// Checks the path itself and every ancestor up to the root. Components that do not exist
        /// yet are skipped, so a state folder not yet created passes as long as its existing
        /// ancestors are not links.
        /// </summary>
        internal static bool HasLinkInPath(string fullPath)
        {
            var directory = new DirectoryInfo(fullPath);
            while (directory != null) { if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) return true; directory = directory.Parent; }
            return false;
        }

        /// <summary>
        /// The temp file sits in the target's directory so Replace or Move stays on one volume.
        /// CreateNew refuses an existing name, and Flush(true) pushes bytes to disk before the
        /// swap. The finally block removes the temp only if the swap did not consume it.
        /// </summary>
        internal static void WriteAtomic(string target, byte[] bytes)
        {
            var temporary = Path.Combine(Path.GetDirectoryName(target), ".vcp-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (File.Exists(target)) File.Replace(temporary, target, null); else File.Move(temporary, target);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Classifies each candidate file against each rule, verifies the transformed bytes, then
        /// writes the backup, the journal and the target in that order. With dryRun set it hashes
        /// and transforms but creates and writes nothing.
        /// </summary>
        public static RepairResult Run(string pluginsDirectory, string stateDirectory, bool dryRun, Action<string> log)
        {
            var result = new RepairResult();
            // Trailing separators are trimmed so the prefix built below has exactly one;
            // "C:\g\plugins\" becomes "C:\g\plugins" and then "C:\g\plugins\".
            var plugins = Path.GetFullPath(pluginsDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var state = Path.GetFullPath(stateDirectory);
            if (!Directory.Exists(plugins)) throw new DirectoryNotFoundException(plugins);
            if (HasLinkInPath(plugins) || HasLinkInPath(state)) throw new IOException("Linked profile/state directories are not supported by this repair package.");
            var pluginsPrefix = plugins + Path.DirectorySeparatorChar;
            var journal = Path.Combine(state, "repairs.tsv");
            if (File.Exists(journal) && (File.GetAttributes(journal) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked repair journal is not supported.");
            // The whole journal is held in memory, edited per repair and rewritten in full, so
            // lines from earlier runs are kept unless superseded.
            var history = File.Exists(journal) ? File.ReadAllLines(journal).ToList() : new List<string>();
            var rules = KnownRepairs.Create();
            var fileNames = new HashSet<string>(rules.Select(r => r.FileName), StringComparer.OrdinalIgnoreCase);
            // The tree is walked once and filtered by file name, case-insensitively; link files
            // and folders ending in .old or .disabled are never seen.
            var files = SafeFiles(plugins).Where(f => fileNames.Contains(Path.GetFileName(f))).ToArray();
            // Since files is already filtered to rule names, this finds SideLoader.dll folders
            // only if some rule targets that file name.
            AssemblyRepairs.ProfileReferenceDirectories = files.Where(f => string.Equals(Path.GetFileName(f), "SideLoader.dll", StringComparison.OrdinalIgnoreCase))
                                                               .Select(Path.GetDirectoryName).Distinct().ToArray();
            foreach (var rule in rules)
            {
                var matches = files.Where(f => string.Equals(Path.GetFileName(f), rule.FileName, StringComparison.OrdinalIgnoreCase)).ToArray();
                var found = false;
                foreach (var file in matches)
                {
                    try
                    {
                        var full = Path.GetFullPath(file);
                        // Re-resolves each path and requires it to lie under the plugins prefix
                        // before anything is read or written.
                        if (!full.StartsWith(pluginsPrefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("Target escaped the plugins directory.");
                        var relative = full.Substring(pluginsPrefix.Length);
                        var original = File.ReadAllBytes(full);
                        var originalHash = Hash(original);
                        string upgradedTo = null;
                        var endpointKnown = rule.UpgradeOutputHashes != null && rule.UpgradeOutputHashes.TryGetValue(originalHash, out upgradedTo);
                        var targetHash = endpointKnown ? upgradedTo : rule.RepairedHash;
                        // Priority is applied below: repaired beats compatible, which beats
                        // recognized. A hash that is a key of UpgradeOutputHashes takes that key's
                        // value as the target instead of RepairedHash.
                        var recognized = endpointKnown || originalHash == rule.OriginalHash || rule.UpgradeHashes.Contains(originalHash);
                        var repaired = originalHash == rule.RepairedHash || (rule.UpgradeOutputHashes != null && rule.UpgradeOutputHashes.ContainsValue(originalHash));
                        var compatible = repaired || rule.CompatibleHashes.Contains(originalHash);
                        // A same-named unrecognized file outside the rule's package folder is
                        // skipped without setting found, so it neither counts nor logs.
                        if (rule.PackageDirectory != null && !recognized && !compatible && !relative.StartsWith(rule.PackageDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                        found = true;
                        if (repaired) { result.AlreadyFixed++; log("ALREADY FIXED " + rule.Id + " | " + relative); continue; }
                        if (compatible) { result.AlreadyFixed++; log("NO REPAIR NEEDED " + rule.Id + " | " + relative + " | verified alternative definition"); continue; }
                        if (!recognized) { result.Unknown++; log("SKIPPED UNRECOGNIZED FILE " + rule.Id + " | " + relative + " | SHA256 " + originalHash); continue; }
                        var repairedBytes = rule.Transform(original);
                        var repairedHash = Hash(repairedBytes);
                        // A transform that succeeds but yields an unexpected hash throws, so the
                        // file is counted as failed and nothing is written.
                        if (repairedHash != targetHash) throw new InvalidOperationException("Repair output hash did not match the tested build.");
                        if (dryRun) { log("WOULD REPAIR " + rule.Id + " | " + relative); continue; }
                        Directory.CreateDirectory(state);
                        // Backups are named by content hash, so identical originals share one
                        // file; an existing backup is reused only if it is not a link and still
                        // hashes to its name.
                        var backup = Path.Combine(state, originalHash + ".original");
                        if (File.Exists(backup))
                        {
                            if ((File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0 || Hash(File.ReadAllBytes(backup)) != originalHash)
                                throw new IOException("Backup is linked or failed its hash check.");
                        }
                        else WriteAtomic(backup, original);
                        // Base64 keeps tabs or newlines in the relative path from breaking the
                        // tab-separated journal format.
                        var encodedPath = Convert.ToBase64String(Encoding.UTF8.GetBytes(relative));
                        // Each repeated run stores its verified restoration source. Restoring the
                        // first hash after several repairs would leave an intermediate file behind.
                        var restorationHash = originalHash;
                        // Older entries for this path are merged if their recorded output equals
                        // the current file or the new output and their backup verifies. For
                        // example, an entry A→B with the file now at B and new output C removes
                        // that entry, and the journal then records A→C. The i-- keeps the index in
                        // step after RemoveAt, and entries whose backup fails verification stay.
                        for (var i = 0; i < history.Count; i++)
                        {
                            var old = history[i].Split('\t');
                            if (old.Length != 4 || old[3] != encodedPath || (old[2] != originalHash && old[2] != repairedHash)) continue;
                            var oldBackup = Path.Combine(state, old[1] + ".original");
                            // Requiring 64 lowercase hex characters keeps the journal field from
                            // naming anything but a hash-named file inside the state folder.
                            if (old[1].Length != 64 || !old[1].All(c => "0123456789abcdef".Contains(c)) ||
                                !File.Exists(oldBackup) || (File.GetAttributes(oldBackup) & FileAttributes.ReparsePoint) != 0 ||
                                Hash(File.ReadAllBytes(oldBackup)) != old[1]) continue;
                            // The first verified older source wins, except that one equal to the
                            // rule's OriginalHash replaces any earlier choice.
                            if (restorationHash == originalHash || old[1] == rule.OriginalHash) restorationHash = old[1];
                            history.RemoveAt(i--);
                        }
                        var line = rule.Id + "\t" + restorationHash + "\t" + repairedHash + "\t" + encodedPath;
                        // The repaired file and the journal that names it are one logical write.
                        // Advance to the next verified generation before publishing its endpoint.
                        if (!history.Contains(line)) { history.Add(line); WriteAtomic(journal, new UTF8Encoding(false).GetBytes(string.Join("\n", history.ToArray()) + "\n")); }
                        // Re-hashes the target after the backup and journal writes, so a file
                        // changed in between aborts before it is overwritten.
                        if (Hash(File.ReadAllBytes(full)) != originalHash) throw new IOException("Target changed during repair.");
                        WriteAtomic(full, repairedBytes);
                        result.Applied++; log("REPAIRED " + rule.Id + " | " + relative);
                    }
                    catch (Exception exception) { found = true; result.Failed++; log("FAILED " + rule.Id + " | " + exception.GetType().Name + ": " + exception.Message); }
                }
                // Stays false only when no file had the rule's name or every match was skipped by
                // the package-folder filter.
                if (!found) { result.Absent++; log("ABSENT " + rule.Id + " (optional target not installed)"); }
            }
            log(string.Format("SUMMARY repaired={0} alreadyFixed={1} unrecognized={2} failed={3} absent={4}", result.Applied, result.AlreadyFixed, result.Unknown, result.Failed, result.Absent));
            return result;
        }

        /// <summary>
        /// Yields lazily and depth-first, files before subfolders; staging folders are named with a
        /// .disabled suffix so this walk, and the engine scan, skip them.
        /// </summary>
        internal static IEnumerable<string> SafeFiles(string directory)
        {
            foreach (var file in Directory.GetFiles(directory))
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) yield return file;
            foreach (var child in Directory.GetDirectories(directory))
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0 &&
                    !child.EndsWith(".old", StringComparison.OrdinalIgnoreCase) &&
                    !child.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
                    foreach (var file in SafeFiles(child)) yield return file;
        }
    }

    /// <summary>
    /// Acts only on a package whose manifest matches one hash. If its SideLoader folder exists,
    /// four files are patched in place with per-file backups. If the folder is missing and the
    /// trainer XML sits at the package root, a verified cached copy is staged, repaired and moved
    /// into place.
    /// </summary>
    static class KazitePackRepair
    {
        const string PackageName = "modauthor-KaziteBlademaster";
        const string ManifestHash = "708cf7bbca8a195ad6704053a12dfbe7c1c2a7fa65a1ce82453870696045e1e8";
        /// <summary>
        /// Compared with TreeHash output, so relative paths and file contents must both match the
        /// cached tree.
        /// </summary>
        const string OriginalTreeHash = "d13c63ebebac98702ada4ecab2b278ebc2908fa9ab3183ce47f39b2666411ef7";
        const string Trainer = "Amba Tukam.xml";
        const string TrainerHash = "04d5d21995ccc9d69a3137dd477ad0fcb9a27ebdad9e78de89b1bbd8a25edac3";
        const string PoisonRecipeHash = "c78d72a713b08beb1b097401fe384470f64c0a349dbe7e8bb588895a745ecf86";
        const string PoisonScrollHash = "527f0ced2dca01419bc53e58ceedfd4c087faccc3f6328084d63eeded1b70669";
        const string DispersionHash = "4947605e8f78e4d6e14d7df98dac597a643ce6565adaefbe74dbabea0fbfd1d7";

        internal static void Run(string plugins, string state, ManualLogSource log)
        {
            var package = Path.Combine(plugins, PackageName);
            var manifest = Path.Combine(package, "manifest.json");
            // A missing or changed manifest, or any link along the package path, makes the whole
            // pass do nothing.
            if (!Matches(manifest, ManifestHash) || RepairEngine.HasLinkInPath(package)) return;
            var live = Path.Combine(package, "SideLoader");
            // Patches the live folder with backups kept in a package-named folder under the state
            // directory, then returns without touching the cache.
            if (Directory.Exists(live)) { RepairFiles(live, Path.Combine(state, PackageName + "-1.2.3"), log); return; }
            // The trainer file at the package root, with its unrepaired hash, marks a flattened
            // install; anything else is left alone.
            if (!Matches(Path.Combine(package, Trainer), TrainerHash)) return;
            var cached = FindCachedTree(plugins);
            if (cached == null) { log.LogWarning("KaziteBlademaster 1.2.3 is flattened, and its original SideLoader folders are missing from the mod-manager cache."); return; }
            // The random suffix avoids collisions, and the .disabled ending hides a half-built
            // copy from the plugins scan.
            var staging = Path.Combine(package, ".ae-kazite-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".disabled");
            Directory.CreateDirectory(staging);
            try
            {
                foreach (var file in RepairEngine.SafeFiles(cached))
                {
                    var destination = Path.Combine(staging, Relative(cached, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.Copy(file, destination);
                }
                // Re-hashes the staged copy, since the cache was verified earlier and could differ
                // by the time it was copied.
                if (TreeHash(staging) != OriginalTreeHash) throw new IOException("The cached KaziteBlademaster folder changed during the copy.");
                // A null backup root skips backups here, since the unmodified originals remain in
                // the cache.
                RepairFiles(staging, null, log);
                // Fails if the live folder appeared meanwhile; the finally block then deletes the
                // staging copy, and after a successful move there is nothing left to delete.
                Directory.Move(staging, live);
                log.LogInfo("Restored KaziteBlademaster 1.2.3 SideLoader folders from the original local cache.");
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        }

        static bool Matches(string file, string expected)
        {
            // Returns false rather than throwing for a missing or linked file.
            return File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0 && RepairEngine.Hash(File.ReadAllBytes(file)) == expected;
        }

        /// <summary>
        /// Assumes file lies under root; strips root plus one separator and uses '/' so tree hashes
        /// match across separator styles.
        /// </summary>
        static string Relative(string root, string file) { return file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'); }

        /// <summary>
        /// Hashes one line per file, "relative\tsha256\n", sorted ordinally; for a.xml and b/c.xml
        /// the material is "a.xml\t&lt;h1&gt;\nb/c.xml\t&lt;h2&gt;\n". Linked files and .old or
        /// .disabled folders are left out.
        /// </summary>
        static string TreeHash(string root)
        {
            var material = string.Concat(RepairEngine.SafeFiles(root).OrderBy(file => Relative(root, file), StringComparer.Ordinal)
                .Select(file => Relative(root, file) + "\t" + RepairEngine.Hash(File.ReadAllBytes(file)) + "\n"));
            return RepairEngine.Hash(Encoding.UTF8.GetBytes(material));
        }

        /// <summary>
        /// With plugins at &lt;profile&gt;/BepInEx/plugins, root is the profile and manager its
        /// parent. The cache beside that parent is tried when manager is named "profiles", then a
        /// fixed folder under roaming application data.
        /// </summary>
        static string FindCachedTree(string plugins)
        {
            var root = Directory.GetParent(plugins).Parent; // profile, profiles
            var manager = root == null ? null : root.Parent;
            if (manager != null && manager.Parent != null && string.Equals(manager.Name, "profiles", StringComparison.OrdinalIgnoreCase))
            {
                var localCandidate = CachedTree(Path.Combine(manager.Parent.FullName, "cache"));
                if (localCandidate != null) return localCandidate;
            }
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var local = Path.Combine(appData, "r2modmanPlus-local", "OutwardDe", "cache");
            return CachedTree(local);
        }

        static string CachedTree(string cache)
        {
            // A cache entry counts only if its version folder has the matching manifest and its
            // SideLoader tree hashes to the original; otherwise null.
            var package = Path.Combine(cache, PackageName, "1.2.3");
            var tree = Path.Combine(package, "SideLoader");
            if (!Directory.Exists(tree) || RepairEngine.HasLinkInPath(tree) ||
                !Matches(Path.Combine(package, "manifest.json"), ManifestHash) ||
                TreeHash(tree) != OriginalTreeHash) return null;
            return tree;
        }

        /// <summary>
        /// Each file is handled independently; one whose hash no longer matches, such as an
        /// already-repaired file, is skipped, so repeated runs change nothing.
        /// </summary>
        static void RepairFiles(string root, string backupRoot, ManualLogSource log)
        {
            if (RepairEngine.HasLinkInPath(root)) return;
            Replace(root, backupRoot, "Characters/Amba Tukam.xml", TrainerHash, RepairTrainer, log);
            Replace(root, backupRoot, "Recipes/Untitled Recipe_2.xml", PoisonRecipeHash, RepairPoisonRecipe, log);
            Replace(root, backupRoot, "Items/-100008 poison kunai recipe/-100008_Crafting_ poison Kunai.xml",
                    PoisonScrollHash, bytes => RepairEngine.RepairXml(bytes, "<RecipeUID>ToxKunai</RecipeUID>", "<RecipeUID>Kunaitox</RecipeUID>"), log);
            Replace(root, backupRoot, "Items/-100005 smashing dispersion/-77782 smashing dispersion.xml",
                    DispersionHash, RepairDispersion, log);
        }

        static void Replace(string root, string backupRoot, string relative, string hash,
                            Func<byte[], byte[]> transform, ManualLogSource log)
        {
            var target = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            // Skips silently when the hash differs or a link is present. Later mismatches throw
            // instead, aborting the pass, and for a staged restore the whole copy is discarded.
            if (!Matches(target, hash) || RepairEngine.HasLinkInPath(Path.GetDirectoryName(target))) return;
            var original = File.ReadAllBytes(target);
            if (RepairEngine.Hash(original) != hash) throw new IOException("KaziteBlademaster file changed during repair: " + relative);
            var repaired = transform(original);
            if (backupRoot != null)
            {
                var backup = Path.Combine(backupRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                if (RepairEngine.HasLinkInPath(Path.GetDirectoryName(backup))) throw new IOException("KaziteBlademaster backup path contains a link.");
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                // A first-run backup is written once; on later runs an existing backup must still
                // hold the original hash.
                if (!File.Exists(backup)) RepairEngine.WriteAtomic(backup, original);
                else if (!Matches(backup, hash)) throw new IOException("KaziteBlademaster backup changed: " + relative);
            }
            // Checks the target again just before replacing it, so a change made during the backup
            // write aborts the replacement.
            if (!Matches(target, hash)) throw new IOException("KaziteBlademaster file changed before replacement: " + relative);
            RepairEngine.WriteAtomic(target, repaired);
            log.LogInfo("Repaired KaziteBlademaster " + relative + ".");
        }

        static byte[] RepairTrainer(byte[] original)
        {
            // Three substitutions run in order, each needing exactly one site. The second moves
            // text that sits outside its SkillID element into it, and the third rewrites an x/y
            // pair including its CRLF indentation.
            var once = RepairEngine.RepairXml(original, "<SkillID>100001</SkillID>", "<SkillID>-77787</SkillID>");
            once = RepairEngine.RepairXml(once, "<SkillID>-</SkillID>100005", "<SkillID>-100005</SkillID>");
            return RepairEngine.RepairXml(once, "<x>2</x>\r\n              <y>2</y>", "<x>3</x>\r\n              <y>1</y>");
        }

        static byte[] RepairPoisonRecipe(byte[] original)
        {
            // Turns a self-closed empty Results element and the stray ItemQty after it into a
            // Results element that contains that ItemQty.
            return RepairEngine.RepairXml(original, "<Results />\r\n<ItemQty>\r\n      <ItemID>-100009</ItemID>\r\n      <Quantity>5</Quantity>\r\n    </ItemQty>",
                    "<Results>\r\n    <ItemQty>\r\n      <ItemID>-100009</ItemID>\r\n      <Quantity>5</Quantity>\r\n    </ItemQty>\r\n  </Results>");
        }

        static byte[] RepairDispersion(byte[] original)
        {
            // Describes one status build-up effect with an empty StatusEffect and zero buildup. It
            // must appear exactly once with this exact indentation and CRLF endings, and it is
            // removed outright, with RepairXml confirming the remaining XML still parses.
            var empty = "                <SL_Effect xsi:type=\"SL_AddStatusEffectBuildUp\">\r\n" +
                        "                  <Delay>0</Delay>\r\n                  <SyncType>OwnerSync</SyncType>\r\n" +
                        "                  <OverrideCategory>None</OverrideCategory>\r\n                  <StatusEffect />\r\n" +
                        "                  <Buildup>0</Buildup>\r\n                  <BuildUpMultiplier>1</BuildUpMultiplier>\r\n" +
                        "                  <BypassCounter>false</BypassCounter>\r\n                  <AffectController>false</AffectController>\r\n" +
                        "                </SL_Effect>\r\n";
            return RepairEngine.RepairXml(original, empty, "");
        }
    }
}
