/*
 * Adapts two optional plugins, an aiming plugin and a bank plugin, to local split-screen play. For
 * each one that is loaded, InstallFor requires the DLL's SHA-256 to match an accepted digest, then
 * runs a plugin-specific installer under its own Harmony id, and unpatches only that id if
 * anything fails. The aim installer swaps the plugin's prefix and postfix for a transpiler on
 * LocalCharacterControl.UpdateWeapon, which routes the aim check through ShouldToggleAim with
 * per-player input. The bank installer sends two task methods' character lookup to the task's own
 * instigator and gates the talk interaction with a prefix. Static fields are filled by the
 * installers and read later by the patched code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class SplitScreenCompatibility
    {
        private const string AimPlugin = "zenethian.holdtoaimbows";
        private const string BankPlugin = "com.spencer4792.bankofaurai";
        /// <summary>
        /// Accepted SHA-256 digests in hex, compared without regard to case.
        /// </summary>
        private const string AimHash = "d6cd2d6ef7408c69d9ce7fc4c77ed2310e327dc504f7dbf52a01f8d52e992e26";
        private const string BankHash = "c66fed85b1eb3d64dab255c949cf4604de02e33bb64c619e11dac31c9bfb8c88";
        private const string BankWithoutPlacementHash = "f3137ef623fad0d893cd52d6999fddf5f14aa50bd188278286ff68743094f924";
        private const string UpgradedBankWithoutPlacementHash = "89782f63918feeacd93917d4f524781cc18268ec53d04b2bb6d48bfbc37d6398";
        /// <summary>
        /// Filled by InstallAim and InstallBank before their patches apply, then read by the
        /// patched methods.
        /// </summary>
        private static Dictionary<int, RewiredInputs> playerInputs;
        private static string aimAction;
        private static MethodInfo firstLocalBankCharacter;

        internal static void Install(string managed, ManualLogSource log)
        {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            InstallFor(AimPlugin, InstallAim, log, AimHash);
            InstallFor(BankPlugin, InstallBank, log, BankHash, BankWithoutPlacementHash, UpgradedBankWithoutPlacementHash);
        }

        private static void InstallFor(string guid, Action<Assembly, Harmony> patch, ManualLogSource log, params string[] expectedHashes)
        {
            PluginInfo info;
            // Skipped silently when the plugin is absent or has no live instance.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out info) || !info.Instance) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.SplitScreen." + guid);
            try
            {
                using (var file = File.OpenRead(info.Location))
                using (var sha = SHA256.Create())
                {
                    // BitConverter yields dash-separated hex pairs, and removing the dashes gives
                    // the plain 64-character digest.
                    var hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                    if (!expectedHashes.Contains(hash, StringComparer.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Unsupported installed DLL.");
                }
                patch(info.Instance.GetType().Assembly, harmony);
                log.LogInfo("Local co-op compatibility ready for " + guid + ".");
            }
            catch (Exception exception)
            {
                // Only this plugin's Harmony id is unpatched, so one plugin failing leaves the
                // other's setup untouched.
                harmony.UnpatchSelf();
                log.LogWarning("Local co-op compatibility inactive for " + guid + ": " + exception.Message);
            }
        }

        private static void InstallAim(Assembly assembly, Harmony harmony)
        {
            var aim = AccessTools.Method(typeof(ControlsInput), "Aim", new[] { typeof(int) });
            var weapon = AccessTools.Method(typeof(LocalCharacterControl), "UpdateWeapon");
            var owner = assembly.GetType("HoldToAimBows.HoldToAimBows", true);
            var oldPrefix = AccessTools.Method(owner.GetNestedType("ControlsInput_Aim", BindingFlags.NonPublic), "Patch");
            var oldPostfix = AccessTools.Method(owner.GetNestedType("LocalCharacterControl_UpdateWeapon", BindingFlags.NonPublic), "Patch");
            var inputPatch = Harmony.GetPatchInfo(aim);
            var weaponPatch = Harmony.GetPatchInfo(weapon);
            // The install goes ahead only when the plugin's exact prefix and postfix are present
            // under its own GUID.
            if (!inputPatch.Prefixes.Any(p => p.owner == AimPlugin && p.PatchMethod == oldPrefix) ||
                !weaponPatch.Postfixes.Any(p => p.owner == AimPlugin && p.PatchMethod == oldPostfix))
                throw new InvalidOperationException("Original aim patches were not found.");
            playerInputs = (Dictionary<int, RewiredInputs>)AccessTools.Field(typeof(ControlsInput), "m_playerInputManager").GetValue(null);
            if (playerInputs == null) throw new InvalidOperationException("Native player input table is unavailable.");
            aimAction = ControlsInput.GetGameplayActionName(ControlsInput.GameplayActions.Aim);
            // The new transpiler goes on before the plugin's patches come off; if Patch throws,
            // the plugin's own behaviour stays in place.
            harmony.Patch(weapon, transpiler: new HarmonyMethod(typeof(SplitScreenCompatibility), nameof(UseCharacterAim)));
            // A Harmony instance with the plugin's id can remove just those two patch methods.
            var plugin = new Harmony(AimPlugin);
            plugin.Unpatch(aim, oldPrefix);
            plugin.Unpatch(weapon, oldPostfix);
        }

        /// <summary>
        /// Single throws unless UpdateWeapon calls Aim exactly once. Loading this.m_character
        /// before the call adds a second argument after playerId, and the call is then retargeted
        /// to ShouldToggleAim. The call's labels and exception blocks move to the inserted load, so
        /// jumps that reached the call now run the load too.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseCharacterAim(IEnumerable<CodeInstruction> code)
        {
            var instructions = code.ToList();
            var aim = AccessTools.Method(typeof(ControlsInput), "Aim", new[] { typeof(int) });
            var target = instructions.Single(i => i.Calls(aim));
            var field = AccessTools.Field(typeof(LocalCharacterControl), "m_character");
            if (field == null || field.FieldType != typeof(Character)) throw new InvalidOperationException("Native character field changed.");
            var loadThis = new CodeInstruction(OpCodes.Ldarg_0);
            loadThis.labels.AddRange(target.labels);
            loadThis.blocks.AddRange(target.blocks);
            target.labels.Clear();
            target.blocks.Clear();
            instructions.InsertRange(instructions.IndexOf(target), new[] {
                loadThis,
                new CodeInstruction(OpCodes.Ldfld, field)
            });
            target.operand = AccessTools.Method(typeof(SplitScreenCompatibility), nameof(ShouldToggleAim));
            return instructions;
        }

        /// <summary>
        /// Uses native Aim when there is no character, zoom weapon or camera. Otherwise it returns
        /// true when the held aim button and the camera's zoom mode disagree: held while not
        /// zoomed, or released while zoomed, toggles; matching states return false. A missing or
        /// uninitialized input entry also gives false.
        /// </summary>
        private static bool ShouldToggleAim(int playerId, Character character)
        {
            if (!character || !character.CurrentWeapon || !character.CurrentWeapon.SpecialIsZoom || !character.CharacterCamera)
                return ControlsInput.Aim(playerId);
            RewiredInputs inputs;
            return playerInputs.TryGetValue(playerId, out inputs) && inputs && inputs.Initialized &&
                inputs.GetButton(aimAction) != character.CharacterCamera.InZoomMode;
        }

        private static void InstallBank(Assembly assembly, Harmony harmony)
        {
            // Stored before patching because Harmony runs UseBankCustomer during Patch, and it
            // searches for this method.
            firstLocalBankCharacter = AccessTools.Method(assembly.GetType("BankOfAurai.BankDialogue", true), "LocalCharacter");
            if (firstLocalBankCharacter == null || firstLocalBankCharacter.ReturnType != typeof(Character))
                throw new InvalidOperationException("Bank character lookup changed.");
            foreach (var owner in new[] { "RefreshVarsTask", "BankOpTask" })
            {
                var type = assembly.GetType("BankOfAurai." + owner, true);
                harmony.Patch(AccessTools.DeclaredMethod(type, "OnExecute"),
                    transpiler: new HarmonyMethod(typeof(SplitScreenCompatibility), nameof(UseBankCustomer)));
            }
            {
                var type = assembly.GetType("BankOfAurai.BankTalkInteraction", true);
                harmony.Patch(AccessTools.DeclaredMethod(type, "OnActivate"), prefix: new HarmonyMethod(
                    typeof(SplitScreenCompatibility), nameof(AllowBankConversation)));
            }
        }

        /// <summary>
        /// Single throws unless the method calls LocalCharacter exactly once. The task (this) is
        /// loaded ahead of that call, which is retargeted to BankCustomer, and labels and blocks
        /// move to the load as in UseCharacterAim.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseBankCustomer(IEnumerable<CodeInstruction> code)
        {
            var instructions = code.ToList();
            var fallback = instructions.Single(i => i.Calls(firstLocalBankCharacter));
            var load = new CodeInstruction(OpCodes.Ldarg_0);
            load.labels.AddRange(fallback.labels);
            load.blocks.AddRange(fallback.blocks);
            fallback.labels.Clear();
            fallback.blocks.Clear();
            instructions.Insert(instructions.IndexOf(fallback), load);
            fallback.operand = AccessTools.Method(typeof(SplitScreenCompatibility), nameof(BankCustomer));
            return instructions;
        }

        private static Character BankCustomer(NodeCanvas.Framework.Task task)
        {
            // Uses the blackboard's "gInstigator" value; with no blackboard the requester is null.
            var requester = task.blackboard == null ? null : task.blackboard.GetValue<Character>("gInstigator");
            // Returns null unless the requester is a local player with an inventory.
            return requester && requester.IsLocalPlayer && requester.Inventory ? requester : null;
        }

        /// <summary>
        /// Bool prefix: returning false skips OnActivate. It runs only for a local player when the
        /// dialogue graph exists and is neither running nor paused. Harmony fills both parameters
        /// from the interaction's fields.
        /// </summary>
        private static bool AllowBankConversation(DialogueTreeController ___Controller, Character ___m_lastCharacter)
        {
            var graph = ___Controller ? ___Controller.graph : null;
            return ___m_lastCharacter && ___m_lastCharacter.IsLocalPlayer && graph && !graph.isRunning && !graph.isPaused;
        }
    }
}
