/*
 * Patches the trainer NPC of another installed class plugin so that looking up a character's
 * faction no longer needs that character to be in the plugin's synchronized faction table. Install
 * hands LocalCoopOwnership.InstallPlugin the plugin id, a hash and a callback. That callback
 * stores the plugin's faction enum type in the static field `faction` and then patches
 * KlausNPC.SetupClientSide with the ReplaceLookup transpiler. The transpiler reads `faction` to
 * build its types, so the field must be set before the patch is applied. The rewritten method
 * calls ResolveFaction, which uses the table entry when there is one and otherwise reads the local
 * split-screen character's quest knowledge.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class CrusaderTrainerFactionFix
    {
        /// <summary>
        /// Closed enum type read by ReplaceLookup; it stays null until the plugin callback runs.
        /// </summary>
        static Type faction;

        internal static void Install(string managed, ManualLogSource log)
        {
            if (!DonorSceneFixes.SupportedGame(managed))
            {
                return;
            }

            LocalCoopOwnership.InstallPlugin("com.ehaugw.crusaderclass",
                "dc4f1dedbc77f5dbb6a72c855e5af5510e2c68516d2d58c1cebaece9c20243cb", (assembly, harmony) =>
            {
                faction = assembly.GetType("Crusader.FactionSelector+CrusaderFaction", true);
                if (!faction.IsEnum)
                {
                    throw new InvalidOperationException("Crusader faction type changed.");
                }
                MethodInfo target = AccessTools.DeclaredMethod(assembly.GetType("Crusader.KlausNPC", true),
                    "SetupClientSide");
                harmony.Patch(target, null, null, new HarmonyMethod(typeof(CrusaderTrainerFactionFix),
                    "ReplaceLookup"));
                log.LogInfo("Klaus's trainer now resolves an unsynchronized local faction from the character's quest knowledge.");
            }, log);
        }

        /// <summary>
        /// Takes the same arguments the dictionary indexer took (the dictionary, then the key), so
        /// the call can replace it without any change to the stack. A missing key returns a faction
        /// instead of throwing KeyNotFoundException.
        /// </summary>
        static T ResolveFaction<T>(Dictionary<string, T> factions, string uid) where T : struct
        {
            T found;
            if (uid != null && factions != null && factions.TryGetValue(uid, out found))
            {
                return found;
            }

            SplitScreenManager split = SplitScreenManager.Instance;
            if (split && uid != null)
            {
                foreach (SplitPlayer player in split.LocalPlayers)
                {
                    Character character = player.AssignedCharacter;
                    // Only the local player whose character UID matches is checked; any player
                    // without a character or inventory is skipped.
                    if (!character || character.UID.Value != uid || !character.Inventory ||
                        !character.Inventory.QuestKnowledge)
                    {
                        continue;
                    }
                    CharacterQuestKnowledge knowledge = character.Inventory.QuestKnowledge;
                    // Checks run in a fixed order, so a character that has learned several of
                    // these items gets the first match; for example, learning both 7011304 and
                    // 7011101 gives HeroicKingdom.
                    if (knowledge.IsItemLearned(7011201))
                    {
                        return Factions<T>.BlueChamber;
                    }
                    if (knowledge.IsItemLearned(7011304))
                    {
                        return Factions<T>.HeroicKingdom;
                    }
                    if (knowledge.IsItemLearned(7011101))
                    {
                        return Factions<T>.HolyMission;
                    }
                    // A matching character with none of the items stops the search and falls
                    // through to None.
                    break;
                }
            }

            return Factions<T>.None;
        }

        /// <summary>
        /// Each closed type parses its four values once, on first access. Enum.Parse throws if the
        /// enum lacks one of these names.
        /// </summary>
        static class Factions<T> where T : struct
        {
            static T Parse(string name)
            {
                return (T)Enum.Parse(typeof(T), name);
            }
            internal static readonly T BlueChamber = Parse("BlueChamber");
            internal static readonly T HeroicKingdom = Parse("HeroicKingdom");
            internal static readonly T HolyMission = Parse("HolyMission");
            internal static readonly T None = Parse("None");
        }

        /// <summary>
        /// Replaces the call to Dictionary&lt;string, faction&gt;'s indexer getter with a static
        /// call to ResolveFaction closed over the same enum. The opcode becomes Call because the
        /// replacement is static.
        /// </summary>
        static IEnumerable<CodeInstruction> ReplaceLookup(IEnumerable<CodeInstruction> code)
        {
            Type dictionary = typeof(Dictionary<,>).MakeGenericType(typeof(string), faction);
            MethodInfo indexGet = AccessTools.PropertyGetter(dictionary, "Item");
            MethodInfo resolve = AccessTools.DeclaredMethod(typeof(CrusaderTrainerFactionFix), "ResolveFaction")
                .MakeGenericMethod(faction);
            int replaced = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(indexGet))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = resolve;
                    replaced++;
                }
                yield return instruction;
            }
            // Runs only after every instruction has been yielded. If there are zero matches or
            // more than one, Harmony's enumeration throws, so the patch is not applied in an
            // unexpected shape.
            if (replaced != 1)
            {
                throw new InvalidOperationException("Klaus's faction lookup changed.");
            }
        }
    }
}
