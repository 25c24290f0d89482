/*
 * Keeps, per CharacterStats, the pair of stat stacks added while the back-slot item has
 * enchantment EnchantmentId. Refresh checks the back slot, leaves an existing pair alone when the
 * same two stats are passed, and otherwise stops the old pair before possibly adding a new one.
 * The table holds CharacterStats weakly, so a record does not keep a stats object alive.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    // Applies Thief concealment bonuses while an item carrying the
    // enchantment is equipped in the back slot.
    public static class ThiefEquipment
    {
        public const int EnchantmentId = -30442;
        /// <summary>
        /// Remembers which Stat objects received the stacks, so a change of target can be detected
        /// and the right stats recomputed on removal.
        /// </summary>
        private sealed class State
        {
            public Stat DetectStat, VisualStat;
            public StatStack Detect, Visual;
        }
        private static readonly ConditionalWeakTable<CharacterStats, State> states =
            new ConditionalWeakTable<CharacterStats, State>();

        public static void Refresh(CharacterStats stats, Character character,
                                   Stat detect, Stat visual)
        {
            if (stats == null) return;
            bool equipped = false;
            if (character != null && character.Inventory != null &&
                character.Inventory.Equipment != null)
            {
                Equipment back = character.Inventory.Equipment.GetEquippedItem(
                    global::EquipmentSlot.EquipmentSlotIDs.Back) as Equipment;
                equipped = back != null && back.ActiveEnchantmentIDs != null &&
                    back.ActiveEnchantmentIDs.Contains(EnchantmentId);
            }

            State current;
            if (states.TryGetValue(stats, out current))
            {
                // The record is torn down when the item is gone or either stat object differs;
                // identical inputs keep the existing stacks, so repeated calls add nothing.
                if (!equipped || detect != current.DetectStat ||
                    visual != current.VisualStat)
                {
                    Stop(current);
                    states.Remove(stats);
                    current = null;
                }
                else return;
            }
            // Null stats give no bonus even when equipped; any earlier record was already removed
            // above.
            if (!equipped || detect == null || visual == null) return;

            current = new State { DetectStat = detect, VisualStat = visual };
            try
            {
                current.Detect = detect.AddStack(new StatStack(
                    "AetherialFixes.Thief.Detect", -1f, -12f), false);
                current.Visual = visual.AddStack(new StatStack(
                    "AetherialFixes.Thief.Visual", -1f, -12f), false);
                // If either stack fails to attach, the catch stops whichever did attach and
                // rethrows, and no record is stored.
                if (current.Detect == null || current.Visual == null)
                    throw new System.InvalidOperationException(
                        "Could not attach Thief stat bonuses.");
                detect.Update();
                visual.Update();
                // Stored only after both updates succeed, so the table never holds a partly
                // attached record.
                states.Add(stats, current);
            }
            catch { Stop(current); throw; }
        }

        private static void Stop(State state)
        {
            if (state.Detect != null) state.Detect.Stop();
            if (state.Visual != null) state.Visual.Stop();
            // Stats are recomputed after their stacks stop so the bonus no longer counts.
            if (state.DetectStat != null) state.DetectStat.Update();
            if (state.VisualStat != null) state.VisualStat.Update();
        }
    }
}
