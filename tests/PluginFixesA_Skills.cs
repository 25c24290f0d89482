/*
 * Exercises skill fixes by building only the Unity objects each fix reads. Each test calls the fix
 * method by class and method name through Fix.Call, then asserts on its return value or on by-ref
 * values written back into the argument array. Gates kept in the fixes' static fields are switched
 * with Statics inside using blocks, so both sides of a gate are seen in one test.
 */
using System.Linq;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginFixesA_Skills
    {
        /// <summary>
        /// Each call makes a new GameObject, so repeated names become separate siblings rather than
        /// one shared child. A null parent fails Unity's bool check and leaves the object at scene
        /// root; SetParent with false keeps the local position rather than the world one.
        /// </summary>
        static T Child<T>(Component parent, string name) where T : Component
        {
            var go = new GameObject(name);
            if (parent) go.transform.SetParent(parent.transform, false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Gives the character a status manager holding one effect whose IdentifierName is name, or
        /// an empty manager when name is null. Only the identifier is filled because the Rage check
        /// below compares names.
        /// </summary>
        static Character WithStatus(string name)
        {
            var character = new GameObject("c").AddComponent<Character>();
            character.StatusEffectMngr = character.gameObject.AddComponent<StatusEffectManager>();
            if (name != null) character.StatusEffectMngr.AddStatusEffect(new StatusEffect { IdentifierName = name }, null);
            return character;
        }

        [Fact]
        public void BladefallRageBoonAcceptsAmplifiedRage()
        {
            var skill = new GameObject("Bladefall").AddComponent<Skill>();
            skill.ItemID = -1008;
            var condition = Child<HasStatusEffectEffectCondition>(skill, "AdditionalActivationConditions");
            condition.StatusEffect = new StatusEffectSelector { StatusEffect = new StatusEffect { IdentifierName = "Rage", AmplifiedStatus = new StatusEffect { IdentifierName = "Rage Amplified" } } };
            // args[2] is the by-ref result and starts false, so a true there means the fix set it.
            bool Check(Character target) { var args = new object[] { condition, target, false }; Fix.Call("BladefallBoonFix", "AfterStatusCheck", args); return (bool)args[2]; }

            Assert.True(Check(WithStatus("Rage Amplified")));
            // 'Rage Amp' is not the full amplified identifier. It fails with classfixesRage off
            // and passes once the gate is on. It fails again when the skill's ItemID goes from
            // -1008 to 1, so the relaxed match is tied to that one skill.
            using (var statics = new Statics().Set("BladefallBoonFix", "classfixesRage", false))
            {
                Assert.False(Check(WithStatus("Rage Amp")));
                statics.Set("BladefallBoonFix", "classfixesRage", true);
                Assert.True(Check(WithStatus("Rage Amp")));
                skill.ItemID = 1;
                Assert.False(Check(WithStatus("Rage Amp")));
            }
        }

        [Fact]
        public void BladefallFireBlastsDealBothHandsDamage()
        {
            var skill = new GameObject("Bladefall").AddComponent<MeleeSkill>();
            skill.ItemID = -1008;
            var damages = Enumerable.Range(0, 9).Select(_ =>
            {
                var shoot = Child<ShootBlast>(skill, "NormalFire");
                // The blast is not parented under the skill, so the fix can reach it only through
                // the BaseBlast reference.
                shoot.BaseBlast = Child<Blast>(null, "BaseBlast");
                var damage = shoot.BaseBlast.gameObject.AddComponent<WeaponDamage>();
                damage.OverrideDType = DamageType.Types.Fire; damage.WeaponDamageMult = 1.2f; damage.WeaponKnockbackMult = 1.4f; damage.Knockback = 150f; damage.ForceOnlyLeftHand = true;
                return damage;
            }).ToArray();
            // TryRepair returns how many damages it cleared: 9 on the first pass, 0 when nothing
            // is left to repair.
            int Repair() => (int)Fix.Call("BladefallDamageSourceFix", "TryRepair", skill);

            Assert.Equal(9, Repair());
            Assert.All(damages, d => Assert.False(d.ForceOnlyLeftHand));
            Assert.Equal(0, Repair());
            // With one of nine set back, the set is mixed: -1 is returned and damages[4] keeps its
            // flag, as the count of 1 shows.
            damages[4].ForceOnlyLeftHand = true;
            Assert.Equal(-1, Repair());
            Assert.Equal(1, damages.Count(d => d.ForceOnlyLeftHand));
        }

        [Fact]
        public void RoaringFlamesShieldInfusionNeedsAShield()
        {
            var owner = new GameObject("owner").AddComponent<Character>();
            // The imbue targets its owner's off-hand, and the fix reads that owner's
            // LeftHandWeapon, which starts null.
            var imbue = new ImbueWeapon { ImbuedEffect = new ImbueEffectPreset { PresetID = 696 }, AffectSlot = Weapon.WeaponSlot.OffHand, ParentItem = new Item { ItemID = -1004 }, OwnerCharacter = owner };
            // Returns the prefix's own return value, then the by-ref result args[1]; the slot
            // starts true, so a false there was written by the fix.
            object[] Check() { var args = new object[] { imbue, true }; return new[] { Fix.Call("ReportedInfusionFixes", "BeforeShieldInfusion", args), args[1] }; }

            using (var statics = new Statics().Set("ReportedInfusionFixes", "shield", true))
            {
                // With the shield gate on and no left-hand weapon, the prefix skips the original
                // and reports false. A left-hand weapon of type 100 lets both through, and with
                // the gate off the empty hand passes too.
                Assert.Equal(new object[] { false, false }, Check());
                owner.LeftHandWeapon = new Weapon { Type = (Weapon.WeaponType)100 };
                Assert.Equal(new object[] { true, true }, Check());
                owner.LeftHandWeapon = null;
                statics.Set("ReportedInfusionFixes", "shield", false);
                Assert.Equal(new object[] { true, true }, Check());
            }
        }

        [Fact]
        public void DivineFlameAndDoomChecksPassForAWeaponImbuedWithTheirPreset()
        {
            ImbueEffectPreset Preset(int id) { var preset = Fix.New<ImbueEffectPreset>(); preset.PresetID = id; return preset; }
            var wielder = Fix.New<Character>();
            var weapon = wielder.CurrentWeapon = Fix.New<Weapon>();
            weapon.Imbued = true;
            // Builds a fresh skill with the condition as a child named name, so the fix sees both
            // the skill's ItemID and the condition's name; args[2] is the postfix's by-ref result.
            bool Check(int skillId, string name, int[] presets)
            {
                var skill = Fix.New<Skill>();
                skill.ItemID = skillId;
                var condition = Fix.New<ImbueEffectORCondition>(name);
                condition.transform.SetParent(skill.transform, false);
                condition.ImbueEffectPresets = presets.Select(Preset).ToArray();
                var args = new object[] { condition, wielder, false };
                Fix.Call("ReportedInfusionFixes", "AfterImbueCheck", args);
                return (bool)args[2];
            }
            // The prefab manager singleton is replaced so the presets registered below exist only
            // for this test; finally puts the previous one back.
            var previous = ResourcesPrefabManager.Instance;
            ResourcesPrefabManager.Instance = new ResourcesPrefabManager();
            using (new Statics().Set("ReportedInfusionFixes", "divine", true).Set("ReportedInfusionFixes", "doom", true))
            try
            {
                // Each row gives the skill ID, the condition's child name, the presets the
                // condition lists and the preset the weapon gets. The listed presets never include
                // the weapon's, so a true result can only come from the fix.
                foreach (var (skill, name, presets, imbue) in new[] { (8200310, "NormalFire", new[] { 217, 203, 202 }, 273), (8100510, "NormalBolt", new[] { 219, 207, 206 }, 270) })
                {
                    // Registered first so GetEffectPreset returns this instance for the weapon;
                    // until it is added, the weapon is imbued yet the check is false.
                    ResourcesPrefabManager.Instance.EffectPresets[imbue] = Preset(imbue);
                    Assert.False(Check(skill, name, presets));
                    weapon.ImbuePresets.Add((ImbueEffectPreset)ResourcesPrefabManager.Instance.GetEffectPreset(imbue));
                    Assert.True(Check(skill, name, presets));
                }
            }
            finally { ResourcesPrefabManager.Instance = previous; }
        }

        [Fact]
        public void FrozenVanguardAvatarGetsItsInventoryIconInTheSkillTree()
        {
            PluginStart.Ensure();
            var skill = new GameObject("Avatar of Ice").AddComponent<Skill>();
            skill.ItemID = -19015;
            // m_itemIcon is private to Item, so the inventory icon is set by reflection.
            AccessTools.Field(typeof(Item), "m_itemIcon").SetValue(skill, new Sprite { name = "icon" });
            using (var log = new LogCapture())
            {
                // A pack with another name leaves no log line, while the FrostWarrior pack logs
                // the match exactly once, so the fix is keyed on the pack name.
                new SL_Item().ApplyIconsFromFolder(new SLPack { Name = "Other" }, "Items", skill);
                Assert.Empty(log.Lines);
                new SL_Item().ApplyIconsFromFolder(new SLPack { Name = "FrostWarrior" }, "Items", skill);
                Assert.Single(log.Lines, l => l.Contains("Frozen Vanguard: matched Avatar of Ice's trainer icon to its inventory icon."));
            }
        }

        [Fact]
        public void ClonedCharacterKeepsItsComponentWithoutTheAwakePostfix()
        {
            var clone = new GameObject("clone", typeof(Merchant)).AddComponent<Character>();
            var fresh = new GameObject("fresh").AddComponent<Character>();
            using (new Statics().Set("ClonedCharacterComponentFix", "variables", typeof(Merchant)))
            {
                // The clone already carries a Merchant, the type given to variables. AddVariables
                // returns false for it and true for the fresh character, while AddAttributes,
                // checked after the block, returns true for the clone.
                Assert.False((bool)Fix.Call("ClonedCharacterComponentFix", "AddVariables", clone));
                Assert.True((bool)Fix.Call("ClonedCharacterComponentFix", "AddVariables", fresh));
            }
            Assert.True((bool)Fix.Call("ClonedCharacterComponentFix", "AddAttributes", clone));
        }

        [Fact]
        public void InfusionEmitterIsBoundToTheWeaponBody()
        {
            // instance and source are two separate trees of the same shape: an fx root with one
            // emitter named Sparks.
            Transform Tree() { var root = new GameObject("fx").transform; Child<ParticleSystem>(root, "Sparks"); return root; }
            var instance = Tree(); var source = Tree();
            // Particle modules are views onto their system, so setting the copied struct changes
            // the emitter; the same holds for shape below, which is read back after each Bind.
            var donor = source.GetComponentInChildren<ParticleSystem>().shape; donor.shapeType = ParticleSystemShapeType.MeshRenderer;
            var emitter = instance.GetComponentInChildren<ParticleSystem>();
            var shape = emitter.shape;
            // The instance emitter starts bound to an unrelated renderer and playing, so the
            // assertion shows Bind replaces the binding without stopping playback.
            shape.shapeType = ParticleSystemShapeType.MeshRenderer; shape.meshRenderer = Child<MeshRenderer>(null, "old");
            emitter.Play(false);

            var mesh = Child<MeshRenderer>(null, "mesh");
            Fix.Call("InfusionParticleBindingFix", "Bind", instance, source, mesh);
            Assert.Equal((ParticleSystemShapeType.MeshRenderer, mesh, (SkinnedMeshRenderer)null, true), (shape.shapeType, shape.meshRenderer, shape.skinnedMeshRenderer, emitter.isPlaying));

            // Binding a skinned renderer switches the shape type and clears the plain mesh
            // renderer, so only one renderer is bound at a time.
            var skinned = Child<SkinnedMeshRenderer>(null, "skinned");
            Fix.Call("InfusionParticleBindingFix", "Bind", instance, source, skinned);
            Assert.Equal((ParticleSystemShapeType.SkinnedMeshRenderer, (MeshRenderer)null, skinned), (shape.shapeType, shape.meshRenderer, shape.skinnedMeshRenderer));
        }
    }
}
