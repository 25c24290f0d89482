/*
 * Tests the split-audio, texture-slot, tag, skill tree, clone expiry and on-hit fixes. Rewrite
 * fixes get lists built by Calls, which repeats one call a chosen number of times. Each test shows
 * a site count that is accepted and one that throws InvalidOperationException, then invokes the
 * substituted static method taken from the result. Hooks set on the fixes with Fix.Set are cleared
 * to null in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using SideLoader;
using UnityEngine;
using Xunit;
using static Tests.Il;

namespace Tests
{
    /// <summary>The fixes of ChampionsSplitAudioPoolFix.cs and ChampionsTextureSlotFix.cs, behind their gates.</summary>
    public class PluginFixesB_Champions
    {
        /// <summary>
        /// Every site is a Callvirt, even for static methods, and the list ends with ret, so count
        /// sites give count + 1 instructions.
        /// </summary>
        static List<CodeInstruction> Calls(MethodInfo method, int count) { return Enumerable.Range(0, count).Select(i => new CodeInstruction(OpCodes.Callvirt, method)).Append(new CodeInstruction(OpCodes.Ret)).ToList(); }

        /// <summary>
        /// Sets the private m_split flag by reflection and keys each given source by its listener
        /// index, from 0 upward.
        /// </summary>
        static SplitableSoundSource Sound(bool split, params AudioSource[] perListener)
        {
            var sound = Fix.New<SplitableSoundSource>();
            Fix.SetField(sound, "m_split", split);
            for (int i = 0; i < perListener.Length; i++) sound.RealSoundsPerListener.Add(i, perListener[i]);
            return sound;
        }

        static AudioSource Source(bool clip) { var source = Fix.New<AudioSource>(); source.clip = clip ? new AudioClip() : null; return source; }

        [Fact]
        public void SplitSoundIsJudgedByItsPreparedListenerSource()
        {
            // isSplit is given a delegate that reads m_split.
            var split = typeof(SplitableSoundSource).GetField("m_split", BindingFlags.Instance | BindingFlags.NonPublic);
            Fix.Set("ChampionsSplitAudioPoolFix", "isSplit", (Func<SplitableSoundSource, bool>)(s => (bool)split.GetValue(s)));
            try
            {
                // The generic GetComponent<AudioSource>() instantiation, the lookup the fix
                // replaces.
                var lookup = AccessTools.Method(typeof(Component), "GetComponent", Type.EmptyTypes, new[] { typeof(AudioSource) });
                var code = Run("ChampionsSplitAudioPoolFix", "UsePlaybackSource", Calls(lookup, 1));
                // The lookup site becomes a static call, whose target is invoked directly with the
                // sound as its only argument; two lookup sites are rejected.
                Assert.Equal(OpCodes.Call, code[0].opcode);
                var playback = (MethodInfo)code[0].operand;
                Func<SplitableSoundSource, object> play = sound => playback.Invoke(null, new object[] { sound });

                var first = Source(true);
                // A split sound whose two sources both have clips yields listener 0's source. A
                // second source without a clip makes the result null, and an unsplit sound falls
                // back to its own AudioSource.
                Assert.Same(first, play(Sound(true, first, Source(true))));
                Assert.Null(play(Sound(true, first, Source(false))));
                var plain = Sound(false, first);
                var own = plain.gameObject.AddComponent<AudioSource>();
                Assert.Same(own, play(plain));
                Assert.Throws<InvalidOperationException>(() => Run("ChampionsSplitAudioPoolFix", "UsePlaybackSource", Calls(lookup, 2)));
            }
            finally { Fix.Set("ChampionsSplitAudioPoolFix", "isSplit", null); }
        }

        [Fact]
        public void ForgottenSplitSoundReleasesOnlyDetachedSourcesAndGuestLeavingEndsSplitAudio()
        {
            var manager = Fix.New<GlobalAudioManager>();
            var detached = Source(true);
            var sound = Sound(true, detached);
            // attached sits on the sound's own GameObject at listener 1, while detached lives on a
            // separate one at listener 0.
            var attached = sound.gameObject.AddComponent<AudioSource>();
            sound.RealSoundsPerListener.Add(1, attached);
            var instances = typeof(GlobalAudioManager).GetField("m_soundInstances", BindingFlags.Instance | BindingFlags.NonPublic);
            ((DictionaryExt<GlobalAudioManager.Sounds, List<SplitableSoundSource>>)instances.GetValue(manager)).Add(GlobalAudioManager.Sounds.None, new List<SplitableSoundSource> { sound });
            var split = typeof(SplitableSoundSource).GetField("m_split", BindingFlags.Instance | BindingFlags.NonPublic);
            Fix.Set("ChampionsSplitAudioPoolFix", "isSplit", (Func<SplitableSoundSource, bool>)(s => (bool)split.GetValue(s)));
            // The fix is handed the same private instance field that now holds the sound under
            // Sounds.None.
            Fix.Set("ChampionsSplitAudioPoolFix", "instances", instances);
            var screens = Fix.New<SplitScreenManager>();
            screens.LocalPlayers.AddRange(new[] { new SplitPlayer(), new SplitPlayer { RewiredID = 1 } });
            Global.AudioManager = manager;
            manager.SplitActive = true;
            try
            {
                Fix.Call("ChampionsSplitAudioPoolFix", "ReleaseDetachedSources", manager, GlobalAudioManager.Sounds.None);
                // A destroyed Unity object converts to false, so these show the detached source
                // was destroyed and the attached one kept.
                Assert.False(detached);
                Assert.True(attached);
                // The second local player leaving turns split audio off.
                Fix.Call("ChampionsSplitAudioPoolFix", "EndGuestAudio", screens, screens.LocalPlayers[1]);
                Assert.False(manager.SplitActive);
            }
            finally
            {
                Global.AudioManager = null;
                Fix.Set("ChampionsSplitAudioPoolFix", "isSplit", null);
                Fix.Set("ChampionsSplitAudioPoolFix", "instances", null);
            }
        }

        [Fact]
        public void EquivalentTagIsReusedUnlessItsDeclaredUidDiffers()
        {
            PluginStart.Ensure();
            // A fresh name per run, so no earlier tag can match it.
            var name = "Tag" + Guid.NewGuid().ToString("N");
            TagSourceManager.Instance = Fix.New<TagSourceManager>();
            try
            {
                new SL_TagDefinition { TagName = name }.CreateTag();
                var made = CustomTags.GetTag(name, false);
                new SL_TagDefinition { TagName = name }.CreateTag();
                // Creating the same name again returns the existing tag; after a create with a
                // different OptionalTagUID, the tag found under the name carries u2.
                Assert.Same(made, CustomTags.GetTag(name, false));
                new SL_TagDefinition { TagName = name, OptionalTagUID = "u2" }.CreateTag();
                Assert.Equal("u2", CustomTags.GetTag(name, false).UID.Value);
            }
            finally { TagSourceManager.Instance = null; }
        }

        [Fact]
        public void KaziteTreeGetsTheSpellbladeSigilOfTheCharacterProgression()
        {
            PluginStart.Ensure();
            var progression = new GameObject("CharacterProgression");
            var school = new GameObject("school").AddComponent<SkillSchool>();
            school.transform.SetParent(progression.transform, false);
            school.SchoolSigil = new Sprite { name = "tex_men_treeLogoSpellblade" };
            var tree = new SL_SkillTree { UID = "KaziteBlademaster", SigilIconName = "tex_men_treeLogoSpellblade" };
            // The progression prefab is served from this resource path so CreateSchool can find
            // the school whose sigil has the given name; the entry is removed in finally even if
            // CreateSchool throws.
            Resources.Assets["_characters/CharacterProgression"] = progression;
            try { tree.CreateSchool(); }
            finally { Resources.Assets.Remove("_characters/CharacterProgression"); }
            // The tree gets the very sprite instance held by the school.
            Assert.Same(school.SchoolSigil, tree.Sigil);
        }

        [Fact]
        public void ShinobiCloneExpiryDamagesOnlyLivingClones()
        {
            var damaged = new List<Character>();
            Fix.Set("BunshinLifetimeFix", "nativeDamage", AccessTools.Method(typeof(Character), "ReceiveDamage"));
            Fix.Set("BunshinLifetimeFix", "damageCall", (Action<Character, float, Vector3, bool>)((c, d, h, s) => damaged.Add(c)));
            try
            {
                // The third argument is the number of ReceiveDamage sites expected: both sites
                // become static calls, and asking for 1 when there are 2 throws.
                var code = Run("BunshinLifetimeFix", "Replace", Calls(AccessTools.Method(typeof(Character), "ReceiveDamage"), 2), 2);
                var expire = (MethodInfo)code[1].operand;
                Assert.All(code.Take(2), i => Assert.Equal(OpCodes.Call, i.opcode));
                var dead = Fix.New<Character>();
                dead.IsDead = true;
                var living = Fix.New<Character>();
                // Both clones share one PhotonView so they differ only in IsDead; only the living
                // one reaches damageCall.
                dead.photonView = living.photonView = Fix.New<PhotonView>();
                foreach (var clone in new[] { dead, living }) expire.Invoke(null, new object[] { clone, 1f, Vector3.zero, false });
                Assert.Equal(new[] { living }, damaged);
                Assert.Throws<InvalidOperationException>(() => Run("BunshinLifetimeFix", "Replace", Calls(AccessTools.Method(typeof(Character), "ReceiveDamage"), 2), 1));
            }
            finally { Fix.Set("BunshinLifetimeFix", "nativeDamage", null); Fix.Set("BunshinLifetimeFix", "damageCall", null); }
        }

        /// <summary>Stands in for the extended effects' ParentEffect, whose Apply the OnHit guard redirects.</summary>
        class ParentEffect { public void Apply(EffectSynchronizer.EffectCategories[] categories, Character actor, Vector3 position, Vector3 direction) { } }

        [Fact]
        public void OnHitApplicationWithoutActorIsSkippedAlone()
        {
            var applied = new List<Character>();
            var native = AccessTools.Method(typeof(ParentEffect), "Apply");
            Fix.Set("OnHitActorLifetimeFix", "nativeApply", native);
            Fix.Set("OnHitActorLifetimeFix", "apply", (Action<object, EffectSynchronizer.EffectCategories[], Character, Vector3, Vector3>)((e, c, a, p, d) => applied.Add(a)));
            try
            {
                // All three Apply sites become ApplyToActor; two sites throw, so exactly three are
                // expected.
                var code = Run("OnHitActorLifetimeFix", "Transpile", Calls(native, 3));
                Assert.All(code.Take(3), i => Assert.Equal("ApplyToActor", ((MethodInfo)i.operand).Name));
                var actor = Fix.New<Character>();
                // A null actor skips only that application, and the one with an actor still
                // reaches apply.
                foreach (var who in new[] { null, actor }) ((MethodInfo)code[0].operand).Invoke(null, new object[] { new ParentEffect(), null, who, Vector3.zero, Vector3.zero });
                Assert.Equal(new[] { actor }, applied);
                Assert.Throws<InvalidOperationException>(() => Run("OnHitActorLifetimeFix", "Transpile", Calls(native, 2)));
            }
            finally { Fix.Set("OnHitActorLifetimeFix", "nativeApply", null); Fix.Set("OnHitActorLifetimeFix", "apply", null); }
        }

        [Fact]
        public void TextureReloadTreatsMissingEquipmentSlotsAsEmpty()
        {
            var getter = AccessTools.Method(typeof(CharacterEquipment), "GetEquippedItem");
            var code = Run("ChampionsTextureSlotFix", "Transpile", Calls(getter, 1));
            // The replacement getter is static and takes the equipment and the slot ID.
            var existing = (MethodInfo)code[0].operand;
            var equipment = Fix.New<CharacterEquipment>();
            var back = Fix.New<EquipmentSlot>();
            back.EquippedItem = Fix.New<Equipment>();
            // Only the back slot exists: the chest gives null instead of failing, the back gives
            // its item, and two getter sites throw.
            equipment.EquipmentSlots = new[] { back };
            Assert.Null(existing.Invoke(null, new object[] { equipment, EquipmentSlot.EquipmentSlotIDs.Chest }));
            Assert.Same(back.EquippedItem, existing.Invoke(null, new object[] { equipment, EquipmentSlot.EquipmentSlotIDs.Back }));
            Assert.Throws<InvalidOperationException>(() => Run("ChampionsTextureSlotFix", "Transpile", Calls(getter, 2)));
        }
    }
}
