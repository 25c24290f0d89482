/*
 * Calls each combat fix's hook methods directly, in the order their patches would fire, and
 * asserts the state they leave behind. Paired Before and After hooks share state through the last
 * element of an object array: reflection writes an out value back into that slot, and the test
 * passes it on to the matching After call. Static switches the fixes read are set inside try
 * blocks and reset in finally, so other tests start from defaults. These include the master-client
 * flag, the split-screen instance and the grenade fix's injected accessors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The AI, animation, grenade, status-data, Devour Soul and co-op overlay fixes, behind their gates.</summary>
    public class PluginFixesB_Combat
    {
        [Fact]
        public void EngagementWaitsForAnEnabledControllerOnTheMaster()
        {
            // Wrapping the call keeps each assertion a plain yes or no on whether this character
            // may engage.
            Func<Character, bool> engage = target => (bool)Fix.Call("AiHostilityTrackingFix", "HasCombatController", target);
            var ai = Fix.New<Character>();
            ai.IsAI = true;
            var controller = ai.gameObject.AddComponent<CharacterAI>();
            ai.CharacterControl = controller;
            // The controller starts disabled, which does not matter away from the master client,
            // so the first check on the AI still passes.
            controller.enabled = false;
            // A null character gets false rather than an exception.
            Assert.False(engage(null));
            Assert.True(engage(ai));
            // The controller's enabled flag is consulted only on the master client: the same AI is
            // refused while the controller is off and accepted once it is switched on.
            PhotonNetwork.isMasterClient = true;
            try
            {
                Assert.False(engage(ai));
                controller.enabled = true;
                Assert.True(engage(ai));
            }
            finally { PhotonNetwork.isMasterClient = false; }
        }

        [Fact]
        public void RepeatedGunClipCopyKeepsEachEventOnce()
        {
            var clip = new AnimationClip();
            // Each call makes a new event with the same time and function, so a copy matches first
            // by content but not by reference.
            Func<AnimationEvent> shot = () => new AnimationEvent { time = 0.2f, functionName = "Cast" };
            var reload = new AnimationEvent { time = 0.8f, functionName = "Reload" };
            var first = shot();
            clip.events = new[] { first };
            // Registering the clip under these names is what makes BeforeCopy take a snapshot for
            // it; the unregistered clip below gets none.
            Fix.Call("AnimationEventCopyFix", "RegisterClip", "classfixesmas", "pistolshot", "pistolshot", clip);
            var args = new object[] { clip, null };
            Fix.Call("AnimationEventCopyFix", "BeforeCopy", args);
            // Simulates the copy: the Cast event is repeated at the same time and a new Reload
            // event is added.
            clip.events = new[] { first, shot(), reload };
            Fix.Call("AnimationEventCopyFix", "AfterCopy", clip, args[1]);
            // AfterCopy drops the repeated Cast and keeps the original instance ahead of the new
            // Reload, so each event appears once even when the copy runs again.
            Assert.Equal(new[] { first, reload }, clip.events);

            var other = new AnimationClip { events = new[] { first } };
            args = new object[] { other, null };
            Fix.Call("AnimationEventCopyFix", "BeforeCopy", args);
            // With no snapshot, AfterCopy would be handed null and would have nothing to compare
            // against.
            Assert.Null(args[1]);
        }

        [Fact]
        public void ImpactGrenadeGetsALongFlightAndEndsQuietlyOnAirburst()
        {
            var ended = new List<Projectile>();
            // The fix reads and writes the private lifespan countdown through this injected field,
            // and it ends projectiles through the delegate below, which here only records them.
            Fix.Set("GrenadeImpactLaunchFix", "remainingLifetime", typeof(Projectile).GetField("m_currentLifespan", BindingFlags.Instance | BindingFlags.NonPublic));
            Fix.Set("GrenadeImpactLaunchFix", "endLife", (Action<Projectile>)ended.Add);
            try
            {
                var shooter = Fix.New<Throwable>();
                shooter.ItemID = 4600010;
                var projectile = Fix.New<PhysicProjectile>();
                // ArmGrenade overwrites both values: the layer restriction is cleared so any
                // impact detonates, and the countdown is set to 60 whatever Lifespan says.
                projectile.Lifespan = 5;
                projectile.OnlyExplodeOnLayers = true;
                Fix.Call("GrenadeImpactLaunchFix", "ArmGrenade", shooter.gameObject.AddComponent<ShootProjectile>(), projectile);
                Assert.False(projectile.OnlyExplodeOnLayers);
                Assert.Equal(60f, typeof(Projectile).GetField("m_currentLifespan", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(projectile));

                // The armed projectile gets false and is ended through endLife; the never-armed
                // one below gets true and is left alone, so ended holds exactly one projectile.
                Assert.False((bool)Fix.Call("GrenadeImpactLaunchFix", "SkipAirburst", projectile, null, null, null));
                Assert.True((bool)Fix.Call("GrenadeImpactLaunchFix", "SkipAirburst", Fix.New<PhysicProjectile>(), null, null, null));
                Assert.Equal(new Projectile[] { projectile }, ended);
            }
            finally { Fix.Set("GrenadeImpactLaunchFix", "remainingLifetime", null); Fix.Set("GrenadeImpactLaunchFix", "endLife", null); }
        }

        [Fact]
        public void EmptyQuickDrawStackIsRefilledFromItsCurrentData()
        {
            var status = Fix.New<Disease>("-35459_QuickDraw");
            status.IdentifierName = "QuickDraw";
            var signature = ScriptableObject.CreateInstance<EffectSignature>();
            signature.name = "SIGNATURE_QuickDraw";
            // The signature and the data both hold four entries, so a refill has one data entry
            // per effect.
            signature.Effects = Enumerable.Range(0, 4).Select(i => (Effect)Fix.New<AddStatusEffect>()).ToList();
            var data = Enumerable.Range(0, 4).Select(i => new StatusData.EffectData { Data = new[] { "x" + i } }).ToArray();
            status.StatusData = new StatusData { EffectsData = data, EffectSignature = signature };
            // Four null slots make up the empty stack that TryRepair must fill.
            Fix.SetField(status, "m_totalData", new StatusData.EffectData[4]);
            // The incoming data carries no entries, as an empty stack would pass on.
            var incoming = new StatusData { EffectsData = new StatusData.EffectData[0], EffectSignature = signature };

            // TryRepair fills the incoming data from the status's current StatusData, in order x0
            // to x3.
            Assert.True((bool)Fix.Call("QuickDrawStatusDataFix", "TryRepair", status, incoming));
            Assert.Equal(new[] { "x0", "x1", "x2", "x3" }, incoming.EffectsData.Select(d => d.Data.Single()));
            // The Data arrays are copied, so later edits to the incoming data leave the status's
            // own entries untouched.
            Assert.NotSame(data[0].Data, incoming.EffectsData[0].Data);
            // When EffectsData is left unset on the incoming data, TryRepair reports false.
            Assert.False((bool)Fix.Call("QuickDrawStatusDataFix", "TryRepair", status, new StatusData { EffectSignature = signature }));
        }

        /// <summary>
        /// Builds a character with stats at the given health and a status manager, the parts the
        /// Devour Soul test reads and writes.
        /// </summary>
        static Character Fighter(float health)
        {
            var character = Fix.New<Character>();
            character.Stats = character.gameObject.AddComponent<CharacterStats>();
            character.Stats.CurrentHealth = health;
            character.StatusEffectMngr = character.gameObject.AddComponent<StatusEffectManager>();
            return character;
        }

        [Fact]
        public void DevourSoulFrayedKillRefundsHalfThePaidManaOncePerCast()
        {
            var caster = Fighter(100);
            caster.IsLocalPlayer = true;
            caster.Stats.CurrentMana = 100;
            var skill = Fix.New<Skill>();
            skill.ItemID = 12347654;
            skill.OwnerCharacter = caster;
            var paying = new object[] { skill, null };
            // Mana reads 100 before payment and 70 after, so the recorded cost is 30.
            Fix.Call("WarlockDevourSoulMana", "BeforePayment", paying);
            caster.Stats.CurrentMana = 70;
            Fix.Call("WarlockDevourSoulMana", "AfterPayment", paying);
            var blast = Fix.New<ShootBlast>();
            blast.SourceSynchronizer = skill;
            blast.SourceCharacter = caster;
            var outer = new object[] { blast, null };
            // BeforeBlast's state, held in outer[1], spans every hit of this cast until AfterBlast
            // receives it.
            Fix.Call("WarlockDevourSoulMana", "BeforeBlast", outer);

            var weapon = Fix.New<WeaponDamage>("AEF_DevourSoulFrayedNormal");
            weapon.SourceCharacter = caster;
            var target = Fighter(10);
            // The target carries a status named Frayed that the caster applied.
            target.StatusEffectMngr.AddStatusEffect(new GameObject("Frayed").AddComponent<StatusEffect>(), caster).IdentifierName = "Frayed";
            var hit = new object[] { weapon, target, null };
            Fix.Call("WarlockDevourSoulMana", "BeforeHit", hit);
            // Dropping health to zero between BeforeHit and AfterHit makes this hit a kill.
            target.Stats.CurrentHealth = 0;
            // The refund comes from the paid mana, not from the 50 damage: half of 30 is 15, which
            // takes mana from 70 to 85.
            Fix.Call("WarlockDevourSoulMana", "AfterHit", target, hit[2], new DamageList { TotalDamage = 50 });
            target.Stats.CurrentHealth = 10;
            // A second hit in the same cast, on a target that is alive again, gets no state back
            // because this cast's refund is already spent, as the null in hit[2] confirms.
            Fix.Call("WarlockDevourSoulMana", "BeforeHit", hit);
            Fix.Call("WarlockDevourSoulMana", "AfterBlast", outer[1]);

            Assert.Equal(85f, caster.Stats.CurrentMana);
            Assert.Null(hit[2]);
        }

        [Fact]
        public void DevourSoulLabelShowsTheResolvedDamageDuringItsHit()
        {
            var target = Fix.New<Character>();
            var resolved = new DamageList();
            var hit = new object[] { Fix.New<WeaponDamage>("AEF_DevourSoulFrayedNormal"), target, null };
            // StartHit puts its state in hit[2], and EndHit later takes that state back to close
            // the hit.
            Fix.Call("DevourSoulDamageLabelFix", "StartHit", hit);
            Fix.Call("DevourSoulDamageLabelFix", "SaveHitDamage", target, resolved);
            // Each call hands in a new DamageList and a character; the hook may swap the list in
            // args[0] for the saved one.
            Func<Character, object> label = who => { var args = new object[] { new DamageList(), who }; Fix.Call("DevourSoulDamageLabelFix", "UseResolvedDamage", args); return args[0]; };
            // During the hit, the saved list replaces the new one only for the hit's target;
            // another character keeps its own list.
            Assert.Same(resolved, label(target));
            Assert.NotSame(resolved, label(Fix.New<Character>()));
            Fix.Call("DevourSoulDamageLabelFix", "EndHit", hit[2]);
            // After EndHit the saved list is no longer substituted, even for the same target.
            Assert.NotSame(resolved, label(target));
        }

        [Fact]
        public void SecondPlayerHudMovesToItsDisplayOnlyInHorizontalSplit()
        {
            var root = Fix.New<Canvas>("HUD");
            var view = new GameObject("label").transform;
            view.SetParent(root.transform, true);
            // Without a split-screen manager, tracking the label leaves it under the shared HUD
            // root.
            var overlay = (Component)Fix.Call("SecondaryPlayerOverlay", "For", root, false);
            Action update = () => overlay.GetType().GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(overlay, null);
            overlay.GetType().GetMethod("Track", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(overlay, new object[] { view, true });
            Assert.Same(root.transform, view.parent);

            // There are two local players, and the second renders to display 1.
            var split = SplitScreenManager.Instance = Fix.New<SplitScreenManager>();
            var camera = Fix.New<Camera>();
            camera.targetDisplay = 1;
            split.LocalPlayers.AddRange(new[] { new SplitPlayer(), new SplitPlayer { CameraScript = camera } });
            try
            {
                // LateUpdate moves the tracked label onto a canvas named for player 2, on that
                // player's camera display.
                update();
                Assert.Equal("HUD - Player 2", view.parent.name);
                Assert.Equal(1, view.parent.GetComponent<Canvas>().targetDisplay);
                // The canvas follows the camera to display 2 on the next LateUpdate.
                camera.targetDisplay = 2;
                update();
                Assert.Equal(2, view.parent.GetComponent<Canvas>().targetDisplay);
                // Once the second player is gone, the label returns to the shared root.
                split.LocalPlayers.RemoveAt(1);
                update();
                Assert.Same(root.transform, view.parent);
            }
            finally { SplitScreenManager.Instance = null; }
        }
    }
}
