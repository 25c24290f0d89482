using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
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
                game.File("plugins/x.old/Mark.xml", content);
                game.File("plugins/other/Frayed.xml", content);
                game.File("plugins/Brightvale-Warlock_Skill_Tree/Shroud of Despair.xml", content);
                var state = Path.Combine(game.Path, "state");
                var log = new List<string>();

                var result = RepairEngine.Run(Path.Combine(game.Path, "plugins"), state, false, log.Add);

                Assert.Single(log, line => line.StartsWith("SKIPPED UNRECOGNIZED FILE warlock-aura-mana-description | Brightvale-Warlock_Skill_Tree"));
                Assert.Equal(1, result.Unknown);
                Assert.Equal(KnownRepairs.Create().Length - 1, result.Absent);
                Assert.Contains("ABSENT mark-appearance (optional target not installed)", log);
                Assert.Contains("ABSENT warlock-frayed-description (optional target not installed)", log);
                Assert.False(Directory.Exists(state));
            }
        }

        [Fact]
        public void RunThrowsWithoutPluginsFolder()
        {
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
            var input = Encoding.Latin1.GetBytes(xml);
            Assert.Throws(error, () => RepairEngine.RepairXml(input, before, after));
            Assert.Equal(Encoding.Latin1.GetBytes(xml), input);
        }
    }
}
