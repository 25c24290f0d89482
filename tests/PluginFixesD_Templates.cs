/*
 * Covers the hooks that adjust SideLoader templates, item conditions and recipes before they
 * apply. Template checks build SL_ objects or XML in memory, hand the hook the reflected fields
 * and serializer it reads through Fix.With or Statics, and then inspect the edited template, the
 * item's transforms or the log. Most hooks must do their work once and then report that there is
 * nothing left to do, and a merge that fails must leave its template exactly as it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml.Linq;
using System.Xml.Serialization;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Fixes of SideLoader templates, item conditions and recipes, each called behind its hash gates.</summary>
    public class PluginFixesD_Templates
    {
        static readonly ManualLogSource Log = new ManualLogSource("FixesD");

        [Fact]
        public void WarlockProtectionBonusIsRetaggedOnce()
        {
            // The Protection stat is the second of five effects in the skill's Passive group.
            var stat = new SL_AffectStat { Stat_Tag = "Protection", AffectQuantity = 3f, Duration = -1f };
            var skill = new SL_Skill
            {
                New_ItemID = 1278, Target_ItemID = 8205100, Name = "Unholy Resilience",
                EffectTransforms = new[] { new SL_EffectTransform { TransformName = "Passive",
                    Effects = new SL_Effect[] { new SL_AffectStat(), stat, new SL_AffectStat(), new SL_AffectStat(), new SL_AffectHealthParentOwner() } } }
            };
            var repaired = new List<object>();
            // The hook is called twice on the same skill to check that a second call makes no
            // change.
            Fix.With("WarlockProtectionFix", () => repaired.AddRange(new[] { Fix.Call("WarlockProtectionFix", "TryRepair", skill), Fix.Call("WarlockProtectionFix", "TryRepair", skill) }),
                ("skillType", typeof(SL_Skill)));
            // The first call retags and returns true; the second finds the tag already changed and
            // returns false.
            Assert.Equal(new object[] { true, false }, repaired);
            Assert.Equal("DamageProtection", stat.Stat_Tag);
        }

        [Fact]
        public void FalRuneGetsOnlyItsMissingSupportGroup()
        {
            const int Fal = 8100240;
            var xml = new StringWriter();
            // The donor XML holds both support groups, and the hook reads it through donorXml.
            new XmlSerializer(typeof(SL_AttackSkill)).Serialize(xml, new SL_AttackSkill { Target_ItemID = Fal, New_ItemID = Fal,
                EffectTransforms = new[] { new SL_EffectTransform { TransformName = "Ley Lines Blessing" }, new SL_EffectTransform { TransformName = "LeyLinesHeir" } } });
            var item = new GameObject("Fal").AddComponent<Item>();
            item.ItemID = Fal;
            // The item already has one of the two groups, so only the other should be added.
            var kept = new GameObject("Ley Lines Blessing").transform;
            kept.SetParent(item.transform, false);
            var template = new SL_AttackSkill { Target_ItemID = Fal, New_ItemID = Fal, SLPackName = "classfixesmos" };
            Fix.With("LeylineRuneCompatibility", () =>
            {
                // Only LeyLinesHeir is created, after the existing child, and the existing
                // transform object is kept at index 0.
                Assert.True((bool)Fix.Call("LeylineRuneCompatibility", "Restore", template, item));
                Assert.Equal(new[] { "Ley Lines Blessing", "LeyLinesHeir" }, Enumerable.Range(0, item.transform.childCount).Select(i => item.transform.GetChild(i).name));
                Assert.Same(kept, item.transform.GetChild(0));
                // With both groups present, a second call finds nothing to restore.
                Assert.False((bool)Fix.Call("LeylineRuneCompatibility", "Restore", template, item));
            }, ("skillType", typeof(SL_AttackSkill)), ("target", typeof(SL_Item).GetField("Target_ItemID")), ("newId", typeof(SL_Item).GetField("New_ItemID")),
                ("owner", typeof(SL_Item).GetField("SLPackName")), ("effects", typeof(SL_Item).GetField("EffectTransforms")),
                ("serializer", typeof(Serializer).GetMethod("GetXmlSerializer")), ("apply", typeof(SL_EffectTransform).GetMethod("ApplyToTransform")),
                ("append", EditBehaviours.NONE), ("donorXml", xml.ToString()));
        }

        /// <summary>
        /// The xsi namespace is declared so that the xsi:type attributes written by Jinx and the Ki
        /// cost condition can be read.
        /// </summary>
        static string Skill(string body) => "<SL_AttackSkill xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><Target_ItemID>8201000</Target_ItemID>" + body + "</SL_AttackSkill>";
        static string Group(string name, string inner = "") => "<SL_EffectTransform><TransformName>" + name + "</TransformName>" + inner + "</SL_EffectTransform>";
        static string Jinx(string effects) => "<Effects><SL_Effect xsi:type='SL_ShootProjectile'><BaseProjectile>JinxProjectile</BaseProjectile><ProjectileEffects>" + effects + "</ProjectileEffects></SL_Effect></Effects>";

        [Fact]
        public void JinxDefinitionsMergeOntoClassfixesAndKiCostGoesToTheOwner()
        {
            // The source template: an Effects group whose jinx projectile holds HitEffectsKi with
            // condition K, and a NormalKiCost group whose status check has CheckOwner false.
            var mendicants = Skill("<EffectTransforms>" + Group("Effects", Jinx(Group("HitEffectsKi", "<EffectConditions><K/></EffectConditions>")))
                + Group("NormalKiCost", "<EffectConditions><SL_EffectCondition xsi:type='SL_HasStatusLevelCondition'><CheckOwner>false</CheckOwner></SL_EffectCondition></EffectConditions>") + "</EffectTransforms>");
            // The source of the Blood content that ends up in the blood spear jinx.
            var npc = Skill("<EffectTransforms>" + Group("Effects", "<Blood/>") + "</EffectTransforms>");
            // The base template: Destroy behaviour, a NormalEffects group with condition C, and an
            // empty jinx projectile.
            var classfixes = Skill("<EffectBehaviour>Destroy</EffectBehaviour><EffectTransforms>" + Group("NormalEffects", "<EffectConditions><C/></EffectConditions>")
                + Group("Effects", Jinx("")) + "</EffectTransforms>");

            var merged = (string)Fix.Call("MendicantsJinxMerge", "Build", mendicants, npc, classfixes);
            var doc = XDocument.Parse(merged);
            XElement Named(string name) => doc.Descendants("TransformName").Single(e => e.Value == name).Parent;
            // The Ki jinx gets the source condition K followed by the base condition C.
            Assert.Equal(new[] { "K", "C" }, Named("NormalAetherialKiJinx").Element("EffectConditions").Elements().Select(e => e.Name.LocalName));
            // The merged Ki cost checks the owner's status rather than the target's.
            Assert.Equal("true", Named("NormalAetherialKiCost").Descendants("CheckOwner").Single().Value);
            Assert.NotNull(Named("NormalAetherialBloodSpearJinx").Element("Blood"));
            // Exactly one projectile remains in the merged document, and it holds only
            // HitEffectsKi.
            Assert.Equal("HitEffectsKi", doc.Descendants("ProjectileEffects").Single().Descendants("TransformName").Single().Value);
            // Building onto an already merged template throws, so the merge cannot be applied
            // twice.
            Assert.Throws<InvalidOperationException>(() => Fix.Call("MendicantsJinxMerge", "Build", mendicants, npc, merged));

            SL_AttackSkill Template() => new SL_AttackSkill { Target_ItemID = 8201000, SLPackName = "classfixesmes", EffectTransforms = new[] { new SL_EffectTransform() } };
            var applied = Template(); var unread = Template(); var kept = unread.EffectTransforms;
            // Statics holds the hook's fields only inside this block, and LogCapture collects its
            // log lines.
            using (var log = new LogCapture())
            using (var statics = new Statics().Set("MendicantsCompatibility", "costRoutingReady", true).Set("MendicantsCompatibility", "log", Log)
                .Set("MendicantsCompatibility", "skillType", typeof(SL_AttackSkill)).Set("MendicantsCompatibility", "target", typeof(SL_Item).GetField("Target_ItemID"))
                .Set("MendicantsCompatibility", "pack", typeof(SL_Item).GetField("SLPackName")).Set("MendicantsCompatibility", "getSerializer", typeof(Serializer).GetMethod("GetXmlSerializer"))
                .Set("MendicantsCompatibility", "fields", new[] { "EffectBehaviour", "EffectTransforms" }.Select(typeof(SL_AttackSkill).GetField).ToArray()).Set("MendicantsCompatibility", "merged", merged))
            {
                Fix.Call("MendicantsCompatibility", "BeforeTemplate", applied);
                // Removing the projectile type attribute makes the stored merged XML unreadable,
                // so the next template hits the failure path.
                statics.Set("MendicantsCompatibility", "merged", classfixes.Replace(" xsi:type='SL_ShootProjectile'", ""));
                Fix.Call("MendicantsCompatibility", "BeforeTemplate", unread);
                Assert.Single(log.Lines, l => l.Contains("Mendicants Jinx merge failed; original template retained."));
            }
            // The merged template's Destroy behaviour and its five transforms were copied onto the
            // first template.
            Assert.Equal(EditBehaviours.Destroy, applied.EffectBehaviour);
            Assert.True(applied.EffectTransforms.Single(t => t.TransformName == "NormalAetherialKiCost").EffectConditions.Single().CheckOwner);
            Assert.Equal(5, applied.EffectTransforms.Length);
            // After the failed merge the second template keeps its default behaviour and the very
            // same transforms array.
            Assert.Equal(EditBehaviours.NONE, unread.EffectBehaviour);
            Assert.Same(kept, unread.EffectTransforms);

            var cost = new GameObject("NormalAetherialKiCost").AddComponent<ReduceStatusLevel>();
            cost.OwnerCharacter = new GameObject("owner").AddComponent<Character>();
            var args = new object[] { cost, new GameObject("target").AddComponent<Character>() };
            // The hook needs costRoutingReady, and it acts on an effect named
            // NormalAetherialKiCost.
            Fix.With("MendicantsCompatibility", () => Fix.Call("MendicantsCompatibility", "BeforeKiCost", args), ("costRoutingReady", true));
            // The target argument is replaced with the effect's owner, so the Ki cost is taken
            // from the owner.
            Assert.Same(cost.OwnerCharacter, args[1]);
        }

        [Fact]
        public void GoldenVowDisciplineAcceptsTheAmplifiedStatus()
        {
            var skill = new GameObject("Golden Vow").AddComponent<Skill>();
            skill.ItemID = -30206;
            var conditions = new GameObject("AdditionalActivationConditions").transform;
            conditions.SetParent(skill.transform, false);
            var condition = new GameObject("Discipline").AddComponent<HasStatusEffectEffectCondition>();
            condition.transform.SetParent(conditions, false);
            var amplified = new GameObject("amp").AddComponent<StatusEffect>();
            amplified.IdentifierName = "Amplified Discipline";
            var discipline = new GameObject("d").AddComponent<StatusEffect>();
            discipline.IdentifierName = "Discipline";
            // The character holds only the amplified form of the status, which a plain status
            // check would not find.
            discipline.AmplifiedStatus = amplified;
            condition.StatusEffect = new StatusEffectSelector { Type = StatusEffectSelector.Types.Selector, StatusEffect = discipline };
            var character = new GameObject("c").AddComponent<Character>();
            character.StatusEffectMngr = character.gameObject.AddComponent<StatusEffectManager>();
            character.StatusEffectMngr.AddStatusEffect(amplified, null);

            // Each array is the condition, the character, and the result by reference, starting as
            // false.
            object[] held = { condition, character, false };
            Fix.Call("GoldenVowBoonFix", "AfterStatusCheck", held);
            conditions.name = "Other";
            object[] elsewhere = { condition, character, false };
            Fix.Call("GoldenVowBoonFix", "AfterStatusCheck", elsewhere);
            // The amplified status is accepted under the activation conditions but not once their
            // parent is renamed.
            Assert.Equal(new object[] { true, false }, new[] { held[2], elsewhere[2] });
        }

        [Fact]
        public void ObsoleteBrewIsSkippedAndNullTagSelectorsResolveToNone()
        {
            // The test adds an entry to this shared static dictionary and removes it again in
            // finally.
            var brews = (Dictionary<string, int>)Fix.Get("ReportedRecipeCompatibility", "missingBrews");
            var prefabs = ResourcesPrefabManager.Instance;
            brews["Schnabeldoktor.BrewPrime"] = -37055;
            // An empty prefab manager means item -37055 cannot be resolved, which makes the recipe
            // count as obsolete.
            ResourcesPrefabManager.Instance = new ResourcesPrefabManager();
            SL_Recipe Brew(int quantity) => new SL_Recipe { UID = "Schnabeldoktor.BrewPrime", Results = { new SL_Recipe.ItemQty { ItemID = -37055, Quantity = quantity } } };
            try
            {
                using (var log = new LogCapture())
                    Fix.With("ReportedRecipeCompatibility", () =>
                    {
                        // A single-result recipe is skipped and logged, while the same UID with
                        // quantity 2 is let through.
                        Assert.False((bool)Fix.Call("ReportedRecipeCompatibility", "BeforeRecipe", Brew(1)));
                        Assert.True((bool)Fix.Call("ReportedRecipeCompatibility", "BeforeRecipe", Brew(2)));
                        Assert.Contains(log.Lines, l => l.Contains("Skipped obsolete Alchemist recipe Schnabeldoktor.BrewPrime"));
                    }, ("log", Log));
            }
            finally { brews.Remove("Schnabeldoktor.BrewPrime"); ResourcesPrefabManager.Instance = prefabs; }

            var convert = typeof(UidSelector<Tag>).GetMethod("op_Implicit");
            // Each read converts a selector to a Tag through the implicit operator.
            IEnumerable<CodeInstruction> Reads(int n) => Enumerable.Range(0, n).SelectMany(_ => new[] {
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, convert), new CodeInstruction(OpCodes.Pop) });
            var code = (IEnumerable<CodeInstruction>)Fix.Call("ReportedRecipeCompatibility", "NullSafeTags", Reads(4));
            // All four implicit conversions are replaced by ResolveTag calls.
            Assert.Equal(4, code.Count(i => i.opcode == OpCodes.Call && ((MethodInfo)i.operand).Name == "ResolveTag"));
            // Three conversions do not match the expected count, so the transpiler throws.
            Assert.Throws<InvalidOperationException>(() => Fix.Call("ReportedRecipeCompatibility", "NullSafeTags", Reads(3)));
            // A null selector resolves to Tag.None instead of failing.
            Assert.Same(Tag.None, Fix.Call("ReportedRecipeCompatibility", "ResolveTag", new object[] { null }));
        }
    }
}
