/*
 * Tests RepairEngine.Run over a plugins folder and RepairEngine.RepairXml on raw bytes. Run
 * matches files against the KnownRepairs catalogue, passes over .old folders and reports unmatched
 * content. In a real run it writes a backup, a journal line and the repaired file, and only when
 * the output hash is the expected one. To test content of its own, RunWith adds one rule to the
 * catalogue for a single call by patching KnownRepairs.Create with Harmony.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using HarmonyLib;
using LorriMex;
using Xunit;

namespace Tests
{
    public class RepairEngineTests
    {
        [Fact]
        public void RunSkipsOldFoldersAndOtherPackagesFiles()
        {
            using (var game = new TempFolder())
            {
                var content = Encoding.UTF8.GetBytes("<a/>");
                // Under a folder ending in .old the file is ignored, so mark-appearance is still
                // counted absent.
                game.File("plugins/x.old/Mark.xml", content);
                // The name of a known target in another package's folder is not matched either, so
                // that rule stays absent too.
                game.File("plugins/other/Frayed.xml", content);
                // The right folder and file name but unknown content: this is the single
                // unrecognized file.
                game.File("plugins/Brightvale-Warlock_Skill_Tree/Shroud of Despair.xml", content);
                var state = Path.Combine(game.Path, "state");
                var log = new List<string>();

                var result = RepairEngine.Run(Path.Combine(game.Path, "plugins"), state, false, log.Add);

                Assert.Single(log, line => line.StartsWith("SKIPPED UNRECOGNIZED FILE warlock-aura-mana-description | Brightvale-Warlock_Skill_Tree"));
                Assert.Equal(1, result.Unknown);
                // Every catalogue rule except the one whose file was found unrecognized counts as
                // absent.
                Assert.Equal(KnownRepairs.Create().Length - 1, result.Absent);
                Assert.Contains("ABSENT mark-appearance (optional target not installed)", log);
                Assert.Contains("ABSENT warlock-frayed-description (optional target not installed)", log);
                // Nothing was repaired, so the state folder must not even be created.
                Assert.False(Directory.Exists(state));
            }
        }

        [Fact]
        public void RunRepairsARecognisedFileOnceWithItsBackupAndJournalLine()
        {
            using (var game = new TempFolder())
            {
                var before = Encoding.UTF8.GetBytes("<a><old/></a>");
                var after = Encoding.UTF8.GetBytes("<a><new/></a>");
                var file = game.File("plugins/pack/Probe.xml", before);
                var state = Path.Combine(game.Path, "state");
                var relative = Path.Combine("pack", "Probe.xml");
                var rule = Rule(before, after);

                // A dry run logs what it would repair but leaves the file as it was and creates no
                // state folder.
                Assert.Contains("WOULD REPAIR test-rule | " + relative, RunWith(rule, game, true));
                Assert.Equal(before, File.ReadAllBytes(file));
                Assert.False(Directory.Exists(state));

                Assert.Contains("REPAIRED test-rule | " + relative, RunWith(rule, game, false));
                Assert.Equal(after, File.ReadAllBytes(file));
                // The backup is named by the original hash and holds the untouched bytes.
                Assert.Equal(before, File.ReadAllBytes(Path.Combine(state, rule.OriginalHash + ".original")));
                // The journal line holds the rule id, both hashes and the relative path in Base64,
                // separated by tabs and ending in a newline; Base64 keeps the path free of tabs
                // and newlines that would break the line.
                Assert.Equal("test-rule\t" + rule.OriginalHash + "\t" + rule.RepairedHash + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(relative)) + "\n",
                    File.ReadAllText(Path.Combine(state, "repairs.tsv")));

                // A third run recognises the repaired hash and reports the file as already fixed,
                // and the file keeps its repaired bytes.
                Assert.Contains("ALREADY FIXED test-rule | " + relative, RunWith(rule, game, false));
                Assert.Equal(after, File.ReadAllBytes(file));
            }
        }

        [Fact]
        public void RunTouchesNothingWhenTheOutputHashDiffers()
        {
            using (var game = new TempFolder())
            {
                var before = Encoding.UTF8.GetBytes("<a><old/></a>");
                var file = game.File("plugins/pack/Probe.xml", before);

                // The rule expects <other/>, but its transform writes <new/>, so the output hash
                // check fails before anything is written: the file is unchanged and no state
                // folder exists.
                var log = RunWith(Rule(before, Encoding.UTF8.GetBytes("<a><other/></a>")), game, false);

                Assert.Contains("FAILED test-rule | InvalidOperationException: Repair output hash did not match the tested build.", log);
                Assert.Equal(before, File.ReadAllBytes(file));
                Assert.False(Directory.Exists(Path.Combine(game.Path, "state")));
            }
        }

        /// <summary>The test's own rule: it recognises input and expects output, replacing &lt;old/&gt; with &lt;new/&gt;.</summary>
        static RepairRule Rule(byte[] input, byte[] output)
        {
            return new RepairRule { Id = "test-rule", FileName = "Probe.xml", OriginalHash = RepairEngine.Hash(input), RepairedHash = RepairEngine.Hash(output),
                Transform = bytes => RepairEngine.RepairXml(bytes, "<old/>", "<new/>") };
        }

        /// <summary>
        /// The rule that AddRule appends; it is set only while RunWith runs, and it is static
        /// because the Harmony postfix that reads it is a static method.
        /// </summary>
        static RepairRule extra;

        /// <summary>
        /// As a Harmony postfix on KnownRepairs.Create, it receives the returned array by ref in
        /// __result and replaces it with a copy that ends in the extra rule.
        /// </summary>
        static void AddRule(ref RepairRule[] __result) { if (extra != null) __result = __result.Concat(new[] { extra }).ToArray(); }

        /// <summary>Runs the engine on the game's plugins with the rule added to the catalogue while it runs; returns the log.</summary>
        static List<string> RunWith(RepairRule rule, TempFolder game, bool dryRun)
        {
            var harmony = new Harmony("Tests.RepairEngine.Rule");
            var log = new List<string>();
            extra = rule;
            try
            {
                // The patch is applied inside try so the finally always clears the rule and
                // removes the patch, leaving later tests the plain catalogue even when Run throws.
                harmony.Patch(AccessTools.Method(typeof(KnownRepairs), "Create"), postfix: new HarmonyMethod(typeof(RepairEngineTests), nameof(AddRule)));
                RepairEngine.Run(Path.Combine(game.Path, "plugins"), Path.Combine(game.Path, "state"), dryRun, log.Add);
            }
            finally { extra = null; harmony.UnpatchAll(harmony.Id); }
            return log;
        }

        [Fact]
        public void RunThrowsWithoutPluginsFolder()
        {
            // A missing plugins folder makes Run throw DirectoryNotFoundException instead of
            // reporting every rule absent.
            using (var game = new TempFolder())
                Assert.Throws<DirectoryNotFoundException>(() => RepairEngine.Run(Path.Combine(game.Path, "plugins"), game.Path, false, _ => { }));
        }

        // Latin-1 bytes: ASCII stays as is, and 'é' becomes a lone 0xE9, which is invalid UTF-8.
        [Theory]
        [InlineData("<a><b/></a>", "<c/>", "<d/>", typeof(InvalidOperationException))]
        [InlineData("<a><b/><b/></a>", "<b/>", "<c/>", typeof(InvalidOperationException))]
        [InlineData("<a>é<b/></a>", "<b/>", "<c/>", typeof(DecoderFallbackException))]
        [InlineData("<a><b/></a>", "<b/>", "<c>", typeof(XmlException))]
        public void RepairXmlThrowsAndLeavesTheInput(string xml, string before, string after, Type error)
        {
            // Text to replace that is absent, or present twice, throws InvalidOperationException;
            // the lone 0xE9 byte makes the strict UTF-8 decoding throw; and a replacement that
            // leaves an unclosed element fails the XML parse.
            var input = Encoding.Latin1.GetBytes(xml);
            Assert.Throws(error, () => RepairEngine.RepairXml(input, before, after));
            // The input is compared with a fresh encoding of the same text, so a failed RepairXml
            // must not have changed the caller's array.
            Assert.Equal(Encoding.Latin1.GetBytes(xml), input);
        }
    }
}
