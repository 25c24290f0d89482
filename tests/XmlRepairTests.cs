/*
 * Tests each XML repair rule by running its Transform on small handcrafted documents and checking
 * the exact result. Apply looks up a rule by id from KnownRepairs.Create() and carries the text
 * through UTF-8 bytes both ways. Most tests expect the input back with only the targeted values
 * changed. The last test parses the output and checks it by comparing joined text content.
 */
using System.Linq;
using System.Text;
using System.Xml;
using LorriMex;
using Xunit;

namespace Tests
{
    /// <summary>Each XML transform path, through its rule's own Transform on crafted XML.</summary>
    public class XmlRepairTests
    {
        /// <summary>
        /// Declares the xsi prefix so xsi:nil and xsi:type attributes are well formed, which
        /// LoadXml needs when the transformed skill is parsed.
        /// </summary>
        const string Xsi = "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"";
        /// <summary>
        /// Placed between some elements so inputs carry a CRLF line break plus ten spaces of
        /// indentation instead of compact XML.
        /// </summary>
        const string Nl = "\r\n          ";

        /// <summary>
        /// Single throws unless exactly one rule has the id. GetBytes adds no BOM of its own, so
        /// only a BOM written in the string reaches the rule.
        /// </summary>
        static string Apply(string id, string xml)
        {
            var rule = KnownRepairs.Create().Single(r => r.Id == id);
            return Encoding.UTF8.GetString(rule.Transform(Encoding.UTF8.GetBytes(xml)));
        }

        [Fact]
        public void TextRuleReplacesItsSiteAndKeepsTheBom()
        {
            Assert.Equal("\uFEFF<Item><SkinIndex>2</SkinIndex></Item>", Apply("mark-appearance", "\uFEFF<Item><SkinIndex>3</SkinIndex></Item>"));
        }

        [Fact]
        public void FreezeMakesTheSpeedModifierAndKeepsFreezeForOtherBuilds()
        {
            var xml = "<S><TargetStatusIdentifier>Freeze</TargetStatusIdentifier><Stat_Tag>Speed</Stat_Tag>" + Nl +
                      "<AffectQuantity>-25</AffectQuantity>" + Nl + "<IsModifier>false</IsModifier></S>";
            // Only IsModifier changes, from false to true; the tag, stat, quantity and whitespace
            // must come back unchanged.
            Assert.Equal(xml.Replace(">false<", ">true<"), Apply("freeze-template", xml));
        }

        [Fact]
        public void MassaAlbaRenamesDespiritedOnlyForOtherBuilds()
        {
            var xml = "<S><StatusEffect>Despirited</StatusEffect><StatusEffect />" +
                      "<CleanseType>StatusSpecific</CleanseType>" + Nl + "<SelectorValue>Despirited</SelectorValue>" +
                      "<StatusSelectorType>StatusSpecific</StatusSelectorType>" + Nl + "<SelectorValue>Despirited</SelectorValue></S>";
            // All three Despirited values become Dispirited, and the empty StatusEffect element
            // must stay as it was.
            Assert.Equal(xml.Replace("Despirited", "Dispirited"), Apply("massa-alba-status-selectors", xml));
        }

        [Fact]
        public void BombSigilRaisesOnlyTheSigilProjectileCategory()
        {
            // The SIGIL transform's layout up to SyncType is written out exactly, including its
            // six- and eight-space indents.
            var site = "<TransformName>Effects SIGIL</TransformName>\r\n      <Position xsi:nil=\"true\" />\r\n      " +
                       "<Rotation xsi:nil=\"true\" />\r\n      <Scale xsi:nil=\"true\" />\r\n      <Effects>\r\n        " +
                       "<SL_Effect xsi:type=\"SL_ShootProjectile\">" + Nl + "<Delay>0</Delay>" + Nl + "<SyncType>OwnerSync</SyncType>" + Nl;
            var xml = "<I " + Xsi + "><T>" + site + "<OverrideCategory>None</OverrideCategory></SL_Effect></Effects></T>" +
                      "<OverrideCategory>None</OverrideCategory></I>";
            var expected = "<I " + Xsi + "><T>" + site + "<OverrideCategory>Normal</OverrideCategory></SL_Effect></Effects></T>" +
                           "<OverrideCategory>None</OverrideCategory></I>";
            Assert.Equal(expected, Apply("alchemist-bomb-sigil-4600010", xml));
        }

        [Fact]
        public void DevourSoulGetsThreeDamageTiersBeforeFrayed()
        {
            // The {0} slot receives each projectile's inner effect through string.Format.
            const string projectile = "<ProjectileEffects><SL_EffectTransform><Effects>{0}</Effects></SL_EffectTransform></ProjectileEffects>";
            var xml = "<Skill " + Xsi + "><Description>Old</Description><EffectTransforms><SL_EffectTransform><TransformName>Effects</TransformName>" +
                "<Effects><SL_Effect><BlastEffects><SL_EffectTransform><Effects>" +
                "<SL_Effect><Damage><SL_Damage><Damage>10</Damage></SL_Damage></Damage></SL_Effect>" +
                "<SL_Effect>" + string.Format(projectile, "<SL_Effect><AffectQuantityAI>5</AffectQuantityAI></SL_Effect>") + "</SL_Effect></Effects>" +
                "<ChildEffects><SL_EffectTransform><TransformName>Frayed</TransformName><EffectConditions>" +
                "<SL_EffectCondition xsi:type=\"SL_HasStatusEffectEffectCondition\"><Invert>false</Invert><CheckOwner>false</CheckOwner>" +
                "<SelectorValue>Frayed</SelectorValue></SL_EffectCondition></EffectConditions><Effects><SL_Effect><Kill>1</Kill></SL_Effect>" +
                "<SL_Effect>" + string.Format(projectile, "<SL_Effect><AffectType>Mark</AffectType></SL_Effect>") + "</SL_Effect></Effects>" +
                "</SL_EffectTransform></ChildEffects></SL_EffectTransform></BlastEffects></SL_Effect></Effects></SL_EffectTransform></EffectTransforms></Skill>";
            var doc = new XmlDocument();
            doc.LoadXml(Apply("warlock-devour-soul-damage-tiers", xml));
            var hit = doc.SelectSingleNode("//BlastEffects/SL_EffectTransform");
            // The original texts 10 and 5 are gone, so the blast's own Effects hold just the
            // single text 0.
            Assert.Equal("0", Texts(hit["Effects"]));
            // Three tiers precede the existing Frayed transform. It keeps its name and condition,
            // but its Kill 1 and Mark texts no longer appear.
            Assert.Equal(new[] {
                "AEF_DevourSoulBaseNormal true false Frayed 20",
                "AEF_DevourSoulFrayedNormal false false Frayed true true DespairAura 60",
                "AEF_DevourSoulAuraNormal false false Frayed false true DespairAura 120",
                "Frayed false false Frayed" }, hit["ChildEffects"].ChildNodes.Cast<XmlNode>().Select(Texts));
            Assert.EndsWith("or 120 if your Aura of Despair is active. Killing a Frayed enemy with this skill refunds half the mana spent on the cast, up to 20 mana.",
                doc.DocumentElement["Description"].InnerText);
        }

        /// <summary>
        /// Joins the values of all descendant text nodes with spaces, in document order. LoadXml
        /// drops whitespace-only nodes by default, so none appear.
        /// </summary>
        static string Texts(XmlNode node) { return string.Join(" ", node.SelectNodes(".//text()").Cast<XmlNode>().Select(t => t.Value)); }
    }
}
