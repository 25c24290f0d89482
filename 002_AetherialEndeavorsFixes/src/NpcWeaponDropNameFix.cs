/*
 * Rewrites the single public Apply method of a DTAppend type in a separately loaded assembly. Its
 * two reads of Character.Name and its one read of ItemStats.m_item are routed through helpers
 * here. Install checks the assembly's SHA-256 digest and the game build, caches the m_nameLocKey
 * and m_item fields, validates Apply's signature and then patches. Any exception undoes every
 * patch under Owner. DropMatchName gives a non-player character whose localization key is
 * Golem_Basic2 a fixed English name and leaves every other character on Character.Name.
 * DropCheckItem falls back to the Item component when the cached field is empty.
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
    // NPC Weapons replaces the visible drop name with space variants to distinguish identical
    // Champion and Guardian fights. The module also skips its stock drop whenever an equipped or
    // additional item has that display name. Retain the generated name on the screen, but make
    // both internal comparisons use the character's stable, non-localized boss identity.
    internal static class NpcWeaponDropNameFix
    {
        const string Owner = "Torletra.AetherialEndeavorsFixes.NpcWeaponDropNames";
        /// <summary>
        /// Set by Install before patching, because DropMatchName reads it on every call once the
        /// rewritten Apply can run.
        /// </summary>
        static FieldInfo nameKey;
        /// <summary>
        /// Set by Install before patching, for the same reason; DropCheckItem reads it on every
        /// call.
        /// </summary>
        static FieldInfo itemCache;

        /// <summary>
        /// Returns the lowercase, dash-free hex SHA-256 of the file at path, in the format of the
        /// digests compared in Install.
        /// </summary>
        static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                using (SHA256 hash = SHA256.Create())
                    return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static void Install(string managed, ManualLogSource logger)
        {
            var harmony = new Harmony(Owner);
            harmony.UnpatchSelf();
            try
            {
                Assembly module = AppDomain.CurrentDomain.GetAssemblies()
                    .SingleOrDefault(a => a.GetName().Name == "JohBenjiNPCWeapons");
                // Without the assembly there is nothing to patch, and Install returns without
                // logging.
                if (module == null) return;
                string hash = Hash(module.Location);
                if ((hash != "964c953253bf2e1e59f9d2008fcdd6c0ef4ba1dbbdf5bc534e579af2064b1550"
                     && hash != "4190af76a11be867e8e9a1ffd184b936b87ed18fc134452ea33fc60cccac5193")
                    || !DonorSceneFixes.SupportedGame(managed))
                    throw new InvalidOperationException("NPC Weapons or game build differs from the verified build.");

                nameKey = AccessTools.Field(typeof(Character), "m_nameLocKey");
                itemCache = AccessTools.Field(typeof(ItemStats), "m_item");
                // These type checks make the later casts of the reflected values in DropMatchName
                // and DropCheckItem hold.
                if (nameKey == null || nameKey.FieldType != typeof(string))
                    throw new InvalidOperationException("Native character localization key is unavailable.");
                if (itemCache == null || itemCache.FieldType != typeof(Item))
                    throw new InvalidOperationException("Native item cache is unavailable.");
                Type append = module.GetType("JohBenjiNPCWeapons.DTAppend", true);
                MethodInfo[] applies = append.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name == "Apply").ToArray();
                // Exactly one public instance Apply, returning void and taking one parameter, is
                // accepted. Overloads or a changed signature abort setup.
                if (applies.Length != 1 || applies[0].ReturnType != typeof(void) ||
                    applies[0].GetParameters().Length != 1)
                    throw new InvalidOperationException("Unexpected NPC Weapons drop matcher signature.");

                harmony.Patch(applies[0], transpiler: new HarmonyMethod(
                    typeof(NpcWeaponDropNameFix), "Transpile"));
                logger.LogInfo(
                    "NPC Weapons localized Guardian drops ready: stable boss identity used for internal drop matching.");
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                logger.LogWarning(
                    "NPC Weapons localized Guardian drops inactive; original behavior retained. " + ex);
            }
        }

        static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            MethodInfo getter = AccessTools.PropertyGetter(typeof(Character), "Name");
            MethodInfo replacement = AccessTools.Method(
                typeof(NpcWeaponDropNameFix), "DropMatchName", new Type[] { typeof(Character) });
            FieldInfo statsItem = AccessTools.Field(typeof(ItemStats), "m_item");
            MethodInfo cachedCheckItem = AccessTools.Method(
                typeof(NpcWeaponDropNameFix), "DropCheckItem", new Type[] { typeof(ItemStats) });
            // The counts check the method's layout. Any other number throws, the Patch call fails,
            // and Install unpatches, so Apply stays unmodified.
            if (code.Count(c => c.Calls(getter)) != 2)
                throw new InvalidOperationException("Expected exactly two display-name reads in the verified NPC Weapons drop matcher.");
            if (code.Count(c => c.opcode == OpCodes.Ldfld && Equals(c.operand, statsItem)) != 1)
                throw new InvalidOperationException("Expected one cached item read in the verified NPC Weapons duplicate check.");
            foreach (CodeInstruction instruction in code)
            {
                // The getter and DropMatchName both take the character from the stack and push a
                // string, so swapping the target keeps the stack balanced.
                if (instruction.Calls(getter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                else if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, statsItem))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = cachedCheckItem;
                }
            }
            return code;
        }

        static string DropMatchName(Character character)
        {
            // Player-owned characters, those with OwnerPlayerSys set, keep their display name even
            // when they share this key.
            if (character && character.OwnerPlayerSys == null
                && (string)nameKey.GetValue(character) == "Golem_Basic2")
                return "Guardian of the Compass";
            return character.Name;
        }

        static Item DropCheckItem(ItemStats stats)
        {
            Item item = (Item)itemCache.GetValue(stats);
            // A null or destroyed cached item falls through to GetComponent on the stats' own
            // GameObject.
            return item ? item : stats.GetComponent<Item>();
        }
    }

}
