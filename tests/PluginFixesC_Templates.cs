/*
 * Builds small SideLoader templates in memory and runs each template repair of
 * PluginFixesC_Templates on them. A matching template must be changed and reported true once, then
 * reported false on a second pass. Gates are opened by filling a fix's supported set or its type
 * fields, and each test clears them again in finally so other tests find the fixes closed.
 */
using System.Collections.Generic;
using System.IO;
using SideLoader;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The SideLoader template repairs (Avatar, Warlock, trainer trees), each called behind its hash gates.</summary>
    public class PluginFixesC_Templates
    {
        /// <summary>
        /// Skill template with one "Passive" transform holding the given effects; name may be null.
        /// </summary>
        static SL_Skill Skill(int id, int target, string name, params SL_Effect[] effects)
        { return new SL_Skill { New_ItemID = id, Target_ItemID = target, Name = name, EffectTransforms = new[] { new SL_EffectTransform { TransformName = "Passive", Effects = effects } } }; }

        /// <summary>
        /// Skill row with the given index and a fresh list of slots.
        /// </summary>
        static SL_SkillRow Row(int index, params SL_SkillSlot[] slots) { return new SL_SkillRow { RowIndex = index, Slots = new List<SL_SkillSlot>(slots) }; }

        /// <summary>
        /// TryRepair stays false until -84009 is in the supported set. Then it fills the empty
        /// AmplifiedEffect with the status name plus " Amplified", and returns false on the next
        /// pass.
        /// </summary>
        [Fact]
        public void AvatarBoonGetsItsAmplifiedReference()
        {
            // Shared set read from the fix; the finally clears it so the gate is closed again.
            var supported = (HashSet<int>)Fix.Get("AvatarBoonReferenceFix", "supported");
            var boon = new SL_AddBoonEffect { StatusEffect = "Mist", AmplifiedEffect = "" };
            var skill = Skill(-84009, 8200033, null, boon);
            Assert.False((bool)Fix.Call("AvatarBoonReferenceFix", "TryRepair", skill));
            supported.Add(-84009);
            try
            {
                Assert.True((bool)Fix.Call("AvatarBoonReferenceFix", "TryRepair", skill));
                Assert.Equal("Mist Amplified", boon.AmplifiedEffect);
                Assert.False((bool)Fix.Call("AvatarBoonReferenceFix", "TryRepair", skill));
            }
            finally { supported.Clear(); }
        }

        /// <summary>
        /// AfterMarternPoisonCheck turns a failed "Poisoned" condition into a pass for a target
        /// carrying Plague, but only when the owning skill's ItemID is -84018.
        /// </summary>
        [Fact]
        public void TortureSkillAcceptsAPoisonVariant()
        {
            var skill = new GameObject("torture").AddComponent<Skill>();
            var condition = new GameObject("condition").AddComponent<StatusEffectCondition>();
            // Parenting ties the condition to the skill whose ItemID decides the outcome.
            condition.transform.SetParent(skill.transform, false);
            condition.StatusEffectPrefab = new GameObject("p").AddComponent<StatusEffect>();
            condition.StatusEffectPrefab.IdentifierName = "Poisoned";
            var target = new GameObject("t").AddComponent<Character>();
            target.StatusEffectMngr = target.gameObject.AddComponent<StatusEffectManager>();
            var plague = new GameObject("s").AddComponent<StatusEffect>();
            plague.IdentifierName = "Plague";
            target.StatusEffectMngr.AddStatusEffect(plague, null);
            var after = Fix.Type("AvatarBoonReferenceFix").GetMethod("AfterMarternPoisonCheck", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // The third argument is the ref result, starting at false and read back after Invoke.
            System.Func<bool> check = () => { var args = new object[] { condition, target, false }; after.Invoke(null, args); return (bool)args[2]; };
            Assert.False(check());
            skill.ItemID = -84018;
            Assert.True(check());
        }

        /// <summary>
        /// TryRepair empties the Tags of the Detectability stat tagged only "None", leaving the
        /// second stat alone; a second pass returns false.
        /// </summary>
        [Fact]
        public void FeatherweightLosesOnlyItsNoneTag()
        {
            var stat = new SL_AffectStat { Stat_Tag = "Detectability", AffectQuantity = -10, IsModifier = true, Duration = -1, Tags = new[] { "None" } };
            var skill = Skill(-84025, 8205190, "Federleicht", stat, new SL_AffectStat { Stat_Tag = "VisualDetectability" });
            Fix.Set("FeatherweightTagFix", "skillType", typeof(SL_Skill));
            try
            {
                Assert.True((bool)Fix.Call("FeatherweightTagFix", "TryRepair", skill));
                Assert.Empty(stat.Tags);
                Assert.False((bool)Fix.Call("FeatherweightTagFix", "TryRepair", skill));
            }
            finally { Fix.Set("FeatherweightTagFix", "skillType", null); }
        }

        /// <summary>
        /// TryRepair makes the Impact stat of +5 a modifier, and returns false once it already is
        /// one.
        /// </summary>
        [Fact]
        public void EarthNationImpactBecomesAModifier()
        {
            var stat = new SL_AffectStat { Stat_Tag = "Impact", AffectQuantity = 5, Duration = -1 };
            var skill = Skill(-84007, 8202000, "Training bei der Erdnation", stat);
            Fix.Set("AvatarEarthnationImpactFix", "skillType", typeof(SL_Skill)); Fix.Set("AvatarEarthnationImpactFix", "affectStatType", typeof(SL_AffectStat));
            try
            {
                Assert.True((bool)Fix.Call("AvatarEarthnationImpactFix", "TryRepair", skill));
                Assert.True(stat.IsModifier);
                Assert.False((bool)Fix.Call("AvatarEarthnationImpactFix", "TryRepair", skill));
            }
            finally { Fix.Set("AvatarEarthnationImpactFix", "skillType", null); Fix.Set("AvatarEarthnationImpactFix", "affectStatType", null); }
        }

        /// <summary>
        /// The breakthrough at row 3, column 2 requires slot (2,2), but row 2 is empty, so the
        /// requirement is reset to zero; a second pass finds nothing.
        /// </summary>
        [Fact]
        public void AangBreakthroughDropsItsAbsentPrerequisite()
        {
            var slot = new SL_SkillSlot { ColumnIndex = 2, SkillID = -84013, Breakthrough = true, SilverCost = 500, RequiredSkillSlot = new Vector2(2, 2) };
            var tree = new SL_SkillTree { UID = "Elemental.Master", Name = "Herr der Elemente", SkillRows = { Row(2), Row(3, slot) } };
            Assert.True((bool)Fix.Call("AvatarPrerequisiteCleanup", "TryRepair", tree));
            Assert.Equal(Vector2.zero, slot.RequiredSkillSlot);
            Assert.False((bool)Fix.Call("AvatarPrerequisiteCleanup", "TryRepair", tree));
        }

        /// <summary>
        /// While the pack holds its WarlockIcon texture, TryFallback does nothing. Once the pack's
        /// textures are cleared, it builds a sigil named AEFWarlockPackageSigil from the icon file,
        /// with a texture marked DontUnloadUnusedAsset.
        /// </summary>
        [Fact]
        public void WarlockTreeTakesThePackageIconWhenItsPackLacksTheSigil()
        {
            var pack = SL.Packs["warlock"] = new SLPack { Name = "warlock" };
            var tree = new SL_SkillTree { UID = "Warlocktree", Name = "Warlock", SigilIconName = "WarlockIcon", SLPackName = "warlock" };
            using (var folder = new TempFolder())
            {
                Fix.Set("WarlockSigilFallback", "treeType", typeof(SL_SkillTree));
                Fix.Set("WarlockSigilFallback", "getPack", typeof(SL).GetMethod("GetSLPack"));
                // The icon field gets a file written into the temporary folder.
                Fix.Set("WarlockSigilFallback", "icon", folder.File("icon.png", new byte[] { 137, 80 }));
                try
                {
                    pack.Texture2D["WarlockIcon"] = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    Assert.False((bool)Fix.Call("WarlockSigilFallback", "TryFallback", tree));
                    pack.Texture2D.Clear();
                    Assert.True((bool)Fix.Call("WarlockSigilFallback", "TryFallback", tree));
                    Assert.Equal("AEFWarlockPackageSigil", tree.Sigil.name);
                    Assert.Equal(HideFlags.DontUnloadUnusedAsset, tree.Sigil.texture.hideFlags);
                }
                finally { foreach (var f in new[] { "treeType", "getPack", "icon", "fallback" }) Fix.Set("WarlockSigilFallback", f, null); SL.Packs.Remove("warlock"); }
            }
        }

        /// <summary>
        /// Correct returns how many slots it changed. The gateway's requirement (1,2) is cleared,
        /// and both row-3 slots are redirected from (2,0) to the gateway at (2,2), giving 3; a
        /// second run changes 0.
        /// </summary>
        [Fact]
        public void IceMageRowsPointAtTheirGateway()
        {
            var gateway = new SL_SkillSlot { ColumnIndex = 2, SkillID = -56004, Breakthrough = true, RequiredSkillSlot = new Vector2(1, 2) };
            var right = new SL_SkillSlot { ColumnIndex = 3, SkillID = -56006, RequiredSkillSlot = new Vector2(2, 0) };
            var left = new SL_SkillSlot { ColumnIndex = 1, SkillID = -56007, RequiredSkillSlot = new Vector2(2, 0) };
            var tree = new SL_SkillTree { SkillRows = { Row(2, gateway), Row(3, right, left) } };
            Assert.Equal(3, Fix.Call("TrainerPrerequisiteFix", "Correct", tree, "ice"));
            Assert.Equal(Vector2.zero, gateway.RequiredSkillSlot);
            Assert.Equal(new[] { new Vector2(2, 2), new Vector2(2, 2) }, new[] { right.RequiredSkillSlot, left.RequiredSkillSlot });
            Assert.Equal(0, Fix.Call("TrainerPrerequisiteFix", "Correct", tree, "ice"));
        }
    }
}
