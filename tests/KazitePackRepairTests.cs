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
        const string Block = "                <SL_Effect xsi:type=\"SL_AddStatusEffectBuildUp\">\r\n                  <Delay>0</Delay>\r\n" +
            "                  <SyncType>OwnerSync</SyncType>\r\n                  <OverrideCategory>None</OverrideCategory>\r\n" +
            "                  <StatusEffect />\r\n                  <Buildup>0</Buildup>\r\n                  <BuildUpMultiplier>1</BuildUpMultiplier>\r\n" +
            "                  <BypassCounter>false</BypassCounter>\r\n                  <AffectController>false</AffectController>\r\n                </SL_Effect>\r\n";
        const string Xsi = "<E xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">";

        static readonly Type Kazite = typeof(RepairEngine).Assembly.GetType("LorriMex.KazitePackRepair");

        static MethodInfo Private(string name) { return Kazite.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static); }

        [Theory]
        [InlineData("RepairTrainer", "<T><SkillID>100001</SkillID><SkillID>-</SkillID>100005<x>2</x>\r\n              <y>2</y></T>",
                    "<T><SkillID>-77787</SkillID><SkillID>-100005</SkillID><x>3</x>\r\n              <y>1</y></T>")]
        [InlineData("RepairPoisonRecipe", "<R><Results />\r\n<ItemQty>\r\n      <ItemID>-100009</ItemID>\r\n      <Quantity>5</Quantity>\r\n    </ItemQty></R>",
                    "<R><Results>\r\n    <ItemQty>\r\n      <ItemID>-100009</ItemID>\r\n      <Quantity>5</Quantity>\r\n    </ItemQty>\r\n  </Results></R>")]
        [InlineData("RepairDispersion", Xsi + "<A/>\r\n" + Block + "<B/></E>", Xsi + "<A/>\r\n<B/></E>")]
        public void TransformGivesTheRepairedText(string transform, string input, string expected)
        {
            var output = (byte[])Private(transform).Invoke(null, new object[] { Encoding.UTF8.GetBytes(input) });
            Assert.Equal(expected, Encoding.UTF8.GetString(output));
        }

        [Fact]
        public void RunLeavesEverythingAloneWhenTheManifestDiffers()
        {
            using (var game = new TempFolder())
            using (var log = new LogCapture())
            {
                var trainer = Encoding.UTF8.GetBytes("<T><SkillID>100001</SkillID><SkillID>-</SkillID>100005<x>2</x>\r\n              <y>2</y></T>");
                var package = "plugins/modauthor-KaziteBlademaster/";
                var files = new[] { game.File(package + "manifest.json", Encoding.UTF8.GetBytes("{}")),
                    game.File(package + "Amba Tukam.xml", trainer), game.File(package + "SideLoader/Characters/Amba Tukam.xml", trainer) };
                var state = Path.Combine(game.Path, "state");

                Private("Run").Invoke(null, new object[] { Path.Combine(game.Path, "plugins"), state, new ManualLogSource("test") });

                Assert.Equal(trainer, File.ReadAllBytes(files[1]));
                Assert.Equal(trainer, File.ReadAllBytes(files[2]));
                Assert.Equal(3, Directory.GetFiles(game.Path, "*", SearchOption.AllDirectories).Length);
                Assert.Empty(log.Lines);
            }
        }
    }
}
