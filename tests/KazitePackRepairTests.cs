/*
 * Checks the repairs of a SideLoader content pack by calling the private static members of
 * LorriMex.KazitePackRepair through reflection. The theory feeds each byte-to-byte transform a
 * small XML text and compares the exact UTF-8 result, line breaks and indentation included. The
 * fact drives Replace against a temporary game folder. The first call writes the repaired file and
 * keeps the original bytes as a backup, and a second call changes nothing. A backup that no longer
 * holds those bytes makes Replace throw before it touches the target.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using LorriMex;
using Xunit;

namespace Tests
{
    /// <summary>KaziteBlademaster: its gate is the manifest's hash, so the transforms are called behind it.</summary>
    public class KazitePackRepairTests
    {
        /// <summary>
        /// The exact CRLF-indented effect element that RepairDispersion must cut, trailing line
        /// break included, so the expected output joins "&lt;A/&gt;\r\n" directly to "&lt;B/&gt;".
        /// </summary>
        const string Block = "                <SL_Effect xsi:type=\"SL_AddStatusEffectBuildUp\">\r\n                  <Delay>0</Delay>\r\n" +
            "                  <SyncType>OwnerSync</SyncType>\r\n                  <OverrideCategory>None</OverrideCategory>\r\n" +
            "                  <StatusEffect />\r\n                  <Buildup>0</Buildup>\r\n                  <BuildUpMultiplier>1</BuildUpMultiplier>\r\n" +
            "                  <BypassCounter>false</BypassCounter>\r\n                  <AffectController>false</AffectController>\r\n                </SL_Effect>\r\n";
        const string Trainer = "<T><SkillID>100001</SkillID><SkillID>-</SkillID>100005<x>2</x>\r\n              <y>2</y></T>";
        const string TrainerRepaired = "<T><SkillID>-77787</SkillID><SkillID>-100005</SkillID><x>3</x>\r\n              <y>1</y></T>";
        /// <summary>
        /// Declares the xsi prefix that the block's xsi:type attribute uses; the repaired text
        /// keeps this opening tag unchanged.
        /// </summary>
        const string Xsi = "<E xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">";

        /// <summary>
        /// Looked up by name in the assembly that defines RepairEngine; GetType returns null if the
        /// name is absent, and every test here would then fail inside Private.
        /// </summary>
        static readonly Type Kazite = typeof(RepairEngine).Assembly.GetType("LorriMex.KazitePackRepair");

        /// <summary>
        /// Finds only non-public static members; a wrong name yields null, and the following Invoke
        /// or CreateDelegate then throws.
        /// </summary>
        static MethodInfo Private(string name) { return Kazite.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static); }

        [Theory]
        [InlineData("RepairTrainer", Trainer, TrainerRepaired)]
        [InlineData("RepairPoisonRecipe", "<R><Results />\r\n<ItemQty>\r\n      <ItemID>-100009</ItemID>\r\n      <Quantity>5</Quantity>\r\n    </ItemQty></R>",
                    "<R><Results>\r\n    <ItemQty>\r\n      <ItemID>-100009</ItemID>\r\n      <Quantity>5</Quantity>\r\n    </ItemQty>\r\n  </Results></R>")]
        [InlineData("RepairDispersion", Xsi + "<A/>\r\n" + Block + "<B/></E>", Xsi + "<A/>\r\n<B/></E>")]
        public void TransformGivesTheRepairedText(string transform, string input, string expected)
        {
            // Each transform takes and returns whole file bytes, so the input is encoded as UTF-8
            // and the result is decoded the same way before the exact comparison.
            var output = (byte[])Private(transform).Invoke(null, new object[] { Encoding.UTF8.GetBytes(input) });
            Assert.Equal(expected, Encoding.UTF8.GetString(output));
        }

        [Fact]
        public void ReplaceRepairsInPlaceOnceAndRefusesAnAlteredBackup()
        {
            using (var game = new TempFolder())
            using (var log = new LogCapture())
            {
                var trainer = Encoding.UTF8.GetBytes(Trainer);
                var target = game.File("plugins/modauthor-KaziteBlademaster/SideLoader/Characters/Amba Tukam.xml", trainer);
                var backups = Path.Combine(game.Path, "state", "modauthor-KaziteBlademaster-1.2.3");
                var backup = Path.Combine(backups, "Characters", "Amba Tukam.xml");
                // CreateDelegate requires the transform's signature to be exactly byte[] to
                // byte[], the delegate type Replace receives it as.
                var transform = Private("RepairTrainer").CreateDelegate(typeof(Func<byte[], byte[]>));
                // Arguments: the pack's SideLoader folder, the versioned backup folder, the
                // forward-slash relative path, the hash of the unrepaired bytes, the transform and
                // a log source.
                Action replace = () => Private("Replace").Invoke(null, new object[] { Path.Combine(game.Path, "plugins/modauthor-KaziteBlademaster/SideLoader"),
                    backups, "Characters/Amba Tukam.xml", RepairEngine.Hash(trainer), transform, new ManualLogSource("test") });

                replace();
                // The second call must leave the repaired file as it is and log nothing more,
                // which the single log line below checks.
                replace();

                Assert.Equal(TrainerRepaired, File.ReadAllText(target));
                Assert.Equal(trainer, File.ReadAllBytes(backup));
                Assert.Single(log.Lines, line => line.Contains("Repaired KaziteBlademaster Characters/Amba Tukam.xml."));
                // Put the original bytes back and alter the backup, so the backup no longer holds
                // the bytes the hash names.
                File.WriteAllBytes(target, trainer);
                File.WriteAllText(backup, "<T/>");
                // Invoke wraps the thrown IOException in TargetInvocationException, so the inner
                // exception carries the message.
                var refused = Assert.Throws<TargetInvocationException>(replace).InnerException;
                Assert.Equal("KaziteBlademaster backup changed: Characters/Amba Tukam.xml", Assert.IsType<IOException>(refused).Message);
                // The refusal comes before any write: the target still holds the original bytes.
                Assert.Equal(trainer, File.ReadAllBytes(target));
            }
        }
    }
}
