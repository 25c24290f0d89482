/*
 * Installs a Harmony transpiler into the texture-reload material collector of a separately loaded
 * assembly so that its equipment lookups pass through a bounds check. Install verifies the
 * assembly's SHA-256 digest and the game build, then finds the nested CollectMaterials iterator
 * and rewrites its MoveNext. Transpile swaps the single GetEquippedItem call for ExistingSlotItem,
 * which returns null for any slot index outside the character's EquipmentSlots array. If setup
 * fails at any step, every patch under Owner is removed and the target runs unmodified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx.Logging;

namespace AetherialEndeavorsFixes
{
    // Champions queries equipment slots while collecting materials for texture reload, and may
    // ask for slots the character does not have. Treat absent slots as empty.
    internal static class ChampionsTextureSlotFix
    {
        /// <summary>
        /// Harmony ID. UnpatchSelf removes only patches registered under this ID, so a repeated
        /// Install replaces the earlier patch instead of stacking a second one.
        /// </summary>
        const string Owner = "Torletra.AetherialEndeavorsFixes.ChampionsTextureSlots";
        internal static void Install(string managed, ManualLogSource logger)
        {
            var harmony = new Harmony(Owner);
            harmony.UnpatchSelf();
            try
            {
                Assembly champions = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetName().Name == "Outward_Champions_of_Elatt");
                // No matching assembly means nothing to patch, and Install returns without
                // logging.
                if (champions == null) return;
                // The digest is lowercase hex without dashes, to match the listed values. A
                // different file or an unsupported game build throws into the catch below.
                string hash;
                using (FileStream stream = File.OpenRead(champions.Location))
                    using (SHA256 digest = SHA256.Create())
                        hash = BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if ((hash != "4b5af7dc5458cab64738a096d4fbff5f652830aa2a8f577c2b795567e03b0f32"
                     && hash != "f65129f3a639a3f439d4e7c17b90a91b8a61553e1d0dafa4896c5d89b3584dd8"
                     && hash != "2a50e742d0eee9aeec686ac768b3ca1ea2828376477d7e9dd83e84739a03d895")
                    || !DonorSceneFixes.SupportedGame(managed))
                    throw new InvalidOperationException("Unsupported Champions or native game build.");

                Type hotReload = champions.GetType("Champions_of_Elatt.TextureHotReload", true);
                // Single throws when no nested type, or more than one, starts with this prefix,
                // and that also ends in the catch.
                Type enumerator = hotReload.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                    .Single(t => t.Name.StartsWith("<CollectMaterials>", StringComparison.Ordinal));
                harmony.Patch(AccessTools.Method(enumerator, "MoveNext"),
                    transpiler: new HarmonyMethod(typeof(ChampionsTextureSlotFix), "Transpile"));
                logger.LogInfo("Champions texture reload slot guard ready: only existing equipment slots are queried.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                logger.LogWarning("Champions texture reload slot guard inactive; original behavior retained. " + ex);
            }
        }

        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            MethodInfo getter = AccessTools.Method(
                typeof(CharacterEquipment), "GetEquippedItem", new Type[] { typeof(EquipmentSlot.EquipmentSlotIDs) });
            // Exactly one lookup is accepted. An exception here makes the Patch call fail, so
            // Install unpatches and logs the warning.
            if (code.Count(c => c.Calls(getter)) != 1)
                throw new InvalidOperationException("Unexpected Champions material collection equipment lookup.");
            foreach (CodeInstruction instruction in code)
                if (instruction.Calls(getter)) { instruction.opcode = OpCodes.Call; instruction.operand =
                    AccessTools.Method(typeof(ChampionsTextureSlotFix), "ExistingSlotItem"); }
            return code;
        }

        static Item ExistingSlotItem(CharacterEquipment equipment, EquipmentSlot.EquipmentSlotIDs slot)
        {
            // Unity's bool conversion also treats a destroyed component as missing.
            if (!equipment) return null;
            EquipmentSlot[] slots = equipment.EquipmentSlots;
            // The enum value is the array index. With three slots, ID 5 gives null instead of
            // reaching GetEquippedItem.
            int index = (int)slot;
            return slots == null || index < 0 || index >= slots.Length ? null : equipment.GetEquippedItem(slot);
        }
    }

}
