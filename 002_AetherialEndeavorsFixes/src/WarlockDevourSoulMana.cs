/*
 * Refunds mana to the local caster of Devour Soul when its blast kills a Frayed target. The
 * ConsumeResources hooks measure the mana spent and key a PaidCast to the skill in a weak table.
 * CastInterrupted and each new payment discard that entry. When the skill's blast activates, the
 * entry moves into a thread-static slot for the length of the activation. DealHit hooks then check
 * the named hit on a living Frayed target and grant the refund if the hit killed it.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;

namespace AetherialEndeavorsFixes
{
    // Tops up at most 20 mana once after a Frayed proc that kills.
    internal static class WarlockDevourSoulMana
    {
        private const int DevourSoulId = 12347654;
        private const float MaximumRefund = 20f;
        /// <summary>
        /// Refunded ensures one refund per paid cast, even when an AoE kills several targets.
        /// </summary>
        private sealed class PaidCast { internal Character Caster; internal float Spent; internal bool Refunded; }
        /// <summary>
        /// Weak keys let entries disappear along with a skill object that is no longer referenced.
        /// </summary>
        private static readonly ConditionalWeakTable<Skill, PaidCast> pendingCasts =
            new ConditionalWeakTable<Skill, PaidCast>();
        [ThreadStatic] private static PaidCast activeBlast;
        internal static void Install(string managedDirectory, ManualLogSource log)
        {
            if (!DonorSceneFixes.SupportedGame(managedDirectory)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.DevourSoulMana");
            try
            {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Skill), "ConsumeResources"),
                    prefix: Hook(nameof(BeforePayment)), postfix: Hook(nameof(AfterPayment)));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(Item), "CastInterrupted"),
                    prefix: Hook(nameof(ClearInterruptedCast)));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(ShootBlast), "ActivateLocally"),
                    prefix: Hook(nameof(BeforeBlast)), finalizer: Hook(nameof(AfterBlast)));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(WeaponDamage), "DealHit", new[] { typeof(Character) }),
                    prefix: Hook(nameof(BeforeHit)), postfix: Hook(nameof(AfterHit)));
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                log.LogWarning("Could not install Warlock's Devour Soul Frayed killing-blow mana reward. " + exception);
            }
        }
        private static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(WarlockDevourSoulMana), name); }
        /// <summary>
        /// NaN marks "not tracked": another skill, no caster, or a caster who is not the local
        /// player. Removing first also lets the Add in AfterPayment succeed on a recast.
        /// </summary>
        private static void BeforePayment(Skill __instance, out float __state)
        {
            __state = float.NaN;
            if (__instance.ItemID != DevourSoulId) return;
            pendingCasts.Remove(__instance);
            var caster = __instance.OwnerCharacter;
            if (caster && caster.IsLocalPlayer) __state = caster.Stats.CurrentMana;
        }
        private static void AfterPayment(Skill __instance, float __state)
        {
            if (float.IsNaN(__state)) return;
            var caster = __instance.OwnerCharacter;
            if (!caster) return;
            // Spent is the mana before the payment minus the mana after it. A cast that costs
            // nothing is not recorded.
            float spent = __state - caster.Stats.CurrentMana;
            if (spent > 0f) pendingCasts.Add(__instance, new PaidCast { Caster = caster, Spent = spent });
        }
        private static void ClearInterruptedCast(Item __instance)
        { if (__instance is Skill skill && skill && skill.ItemID == DevourSoulId) pendingCasts.Remove(skill); }
        private static void BeforeBlast(ShootBlast __instance, out PaidCast __state)
        {
            // Saves the outer blast's slot so a nested activation does not lose it. The pending
            // entry is removed so only one blast can use a payment.
            __state = activeBlast; activeBlast = null;
            if (__instance.SourceSynchronizer is Skill skill && skill && skill.ItemID == DevourSoulId &&
                pendingCasts.TryGetValue(skill, out var paid))
            { pendingCasts.Remove(skill); if (paid.Caster == __instance.SourceCharacter) activeBlast = paid; }
        }
        /// <summary>
        /// As a finalizer this runs even when the activation throws, so the outer slot is always
        /// restored.
        /// </summary>
        private static void AfterBlast(PaidCast __state) { activeBlast = __state; }
        private static void BeforeHit(WeaponDamage __instance, Character __0, out PaidCast __state)
        {
            __state = null;
            var paid = activeBlast;
            // Target/AoE only; never self.
            if (paid == null || paid.Refunded || !paid.Caster || paid.Caster != __instance.SourceCharacter ||
                !__0 || __0 == paid.Caster || !__0.Alive || __0.IsUndyingDead) return;
            if (__instance.name != "AEF_DevourSoulFrayedNormal" && __instance.name != "AEF_DevourSoulAuraNormal") return;
            if (__0.StatusEffectMngr && __0.StatusEffectMngr.GetStatusEffectOfName("Frayed") != null) __state = paid;
        }
        private static void AfterHit(Character __0, PaidCast __state, DamageList __result)
        {
            if (__state == null || __state.Refunded || !__state.Caster || !__0 || __0.Stats.CurrentHealth > 0f ||
                __result == null || !(__result.TotalDamage > 0f)) return;
            __state.Refunded = true;
            // Half the spent mana, capped at 20. For example, 30 spent refunds 15, and 50 spent
            // refunds 20.
            __state.Caster.Stats.RestaureMana(null, Math.Min(MaximumRefund, __state.Spent * .5f));
        }
    }
}
