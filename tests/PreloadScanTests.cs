/*
 * Runs the preloader on a temporary game folder that holds two SideLoader.dll files whose bytes
 * match no known build. It checks that only the copy outside the .disabled folder is reported as
 * unrecognized, that rules without a target are reported absent, and that the summary repeats both
 * counts. It also checks that neither file's bytes change.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class PreloadScanTests
    {
        [Fact]
        public void InitializeSkipsUnknownFilesAndReportsAbsentRules()
        {
            using (var game = new TempFolder())
            using (var log = new LogCapture())
            {
                Example.Loader.SetPaths(game.Path);
                var unknown = Encoding.UTF8.GetBytes("not the tested SideLoader");
                var visible = game.File("BepInEx/plugins/sinai-dev-SideLoader/SideLoader.dll", unknown);
                // This copy sits under a folder ending in .disabled and must be passed over
                // entirely, which is why exactly one unrecognized line is expected.
                var hidden = game.File("BepInEx/plugins/x.disabled/sinai-dev-SideLoader/SideLoader.dll", unknown);

                LorriMex.Preloader.Initialize();

                Assert.Single(log.Lines, line => line.Contains("SKIPPED UNRECOGNIZED FILE"));
                Assert.Contains(log.Lines, line => line.Contains("SKIPPED UNRECOGNIZED FILE sideloader-content | " + Path.Combine("sinai-dev-SideLoader", "SideLoader.dll")));
                int absent = log.Lines.Count(line => line.Contains("] ABSENT "));
                Assert.True(absent > 0);
                // The summary's absent count must equal the number of ABSENT lines counted above.
                Assert.Contains(log.Lines, line => line.Contains("SUMMARY") && line.Contains("unrecognized=1") && line.Contains("absent=" + absent));
                Assert.Equal(unknown, File.ReadAllBytes(visible));
                Assert.Equal(unknown, File.ReadAllBytes(hidden));
            }
        }
    }
}
