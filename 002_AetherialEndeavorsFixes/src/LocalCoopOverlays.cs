/*
 * Adapts several third-party HUD and lighting plugins to two-player local split screen through
 * Harmony patches that are applied by reflection. Install runs one installer per plugin. Each
 * installer resolves the plugin's private types and fields into the static FieldInfo handles
 * below, then attaches prefixes, postfixes and transpilers. Every hook reads through those
 * handles, so a hook only works after its installer has filled them. The second player's damage
 * labels, status timers, target health and attribute text are registered with
 * SecondaryPlayerOverlay and repositioned through that player's camera. Visibility checks are
 * mapped into each camera's own viewport.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace AetherialEndeavorsFixes
{
    internal static class LocalCoopOverlays
    {
        /// <summary>
        /// Size of each player's block in the damage label list. Player 0 owns indices 0 to 31 and
        /// player 1 owns 32 to 63.
        /// </summary>
        private const int LabelsPerPlayer = 32;
        /// <summary>
        /// Harmony ID of the Frost Bullet plugin. It is used both to install that plugin's patch
        /// and as a "before" constraint so that PreparePlayerTimers runs ahead of its prefix.
        /// </summary>
        private const string FrostBullet = "com.example.combathudpatch";
        /// <summary>
        /// Reflection handles resolved by the Install* methods. Every hook dereferences them
        /// without null checks, so they must be set before the patched methods run.
        /// </summary>
        private static FieldInfo hudCanvas, damageLabels, damageLabelRect, targetSplit;
        private static FieldInfo timerViews, timerRect, statusPanels, statusTimersEnabled;
        private static FieldInfo statusIcons, iconImage, targetPlayer, targetHealth;
        private static FieldInfo attributeCanvas;
        /// <summary>
        /// Static IsCameraInInterior method of the lighting plugin, bound once in InstallLumen.
        /// </summary>
        private static Func<Camera, bool> isInterior;
        private static FieldInfo lumenEnabled;

        internal static void Install(string managed, ManualLogSource log)
        {
            // The Frost Bullet install depends on the combat HUD result because its transpiler
            // compares against timerViews.DeclaringType, which only InstallCombatHud sets. The
            // other two plugins install independently.
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            bool combat = LocalCoopOwnership.InstallPlugin(
                "com.example.combathud",
                "665339c04d07a4f8da1ea659c184e63ac03830e93a3cd8a1fc4d910c2d6e7448",
                InstallCombatHud,
                log);
            if (combat) LocalCoopOwnership.InstallPlugin(FrostBullet,
                "eddc7a8264a933a4b8e5003298d111db76691ed9325da42dd53ac6756fc4f068",
                InstallFrostBullet,
                log);
            LocalCoopOwnership.InstallPlugin(
                "com.example.customattributes",
                "485fcf14e423ab05c9fcb903518ec7e9d2183feaf9c4afaa626848d2a2e9dc75",
                InstallAttributeText,
                log);
            LocalCoopOwnership.InstallPlugin(
                "com.example.outward.ue5overhaul",
                "bdb5e85bd11002cc4721031f1e24cf2ed1b576553cbab6a17ef9cd66dfe16c30",
                InstallLumen,
                log);
        }

        /// <summary>
        /// Wraps a private static method of this class, looked up by name, as a Harmony patch
        /// method. A misspelled name is not caught by the compiler.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(LocalCoopOverlays), name);
        }

        /// <summary>
        /// The true arguments to GetType make a missing type throw instead of returning null. Field
        /// handles are captured before any patch is applied, so the hooks never see them unset.
        /// </summary>
        private static void InstallCombatHud(Assembly assembly, Harmony harmony)
        {
            Type combat = assembly.GetType("CombatHUD.CombatHUD", true);
            Type labels = assembly.GetType("CombatHUD.DamageLabels", true);
            Type players = assembly.GetType("CombatHUD.PlayersManager", true);
            Type target = assembly.GetType("CombatHUD.TargetManager", true);

            hudCanvas = AccessTools.DeclaredField(combat, "HUDCanvas");
            damageLabels = AccessTools.DeclaredField(labels, "LabelHolders");
            // Element type of the LabelHolders list, read from its first generic argument.
            damageLabelRect = AccessTools.DeclaredField(
                damageLabels.FieldType.GetGenericArguments()[0],
                "rectTransform");
            targetSplit = AccessTools.DeclaredField(target, "SplitID");
            targetPlayer = AccessTools.DeclaredField(target, "LinkedCharacter");
            targetHealth = AccessTools.DeclaredField(target, "targetHealthText");
            timerViews = AccessTools.DeclaredField(players, "statusTimerViews");
            statusPanels = AccessTools.DeclaredField(players, "statusPanels");
            statusTimersEnabled = AccessTools.DeclaredField(
                assembly.GetType("CombatHUD.HUDConfig", true),
                "Player_StatusTimers");
            statusIcons = AccessTools.DeclaredField(typeof(StatusEffectPanel), "m_statusIcons");
            iconImage = AccessTools.DeclaredField(typeof(StatusEffectIcon), "m_icon");
            // timerViews is a dictionary whose value is a list. Generic argument 1 is that list
            // type, and its argument 0 is the view element type.
            timerRect = AccessTools.DeclaredField(
                timerViews.FieldType.GetGenericArguments()[1].GetGenericArguments()[0],
                "rectTransform");

            harmony.Patch(AccessTools.DeclaredMethod(combat, "Setup"), null, Hook("TrackHud"));
            harmony.Patch(AccessTools.DeclaredMethod(players, "AddNewView"), null, Hook("TrackTimer"));
            // The prefix runs first and ahead of Frost Bullet's prefix, so any panel it stores in
            // statusPanels is already in place when that prefix executes. A false return skips the
            // original UpdatePlayerStatuses.
            HarmonyMethod prepare = Hook("PreparePlayerTimers");
            prepare.priority = Priority.First;
            prepare.before = new[] { FrostBullet };
            harmony.Patch(
                AccessTools.DeclaredMethod(players, "UpdatePlayerStatuses"),
                prepare,
                Hook("PlacePlayerTimers"));
            harmony.Patch(
                AccessTools.DeclaredMethod(labels, "IsScreenPosVisible"),
                Hook("UseCameraViewport"));
            harmony.Patch(
                AccessTools.DeclaredMethod(labels, "UpdatePlayer"),
                transpiler: Hook("LimitDamageLabels"));
            harmony.Patch(
                AccessTools.DeclaredMethod(target, "SetView"),
                transpiler: Hook("ProjectPosition"));
            harmony.Patch(
                AccessTools.DeclaredMethod(target, "UpdateTargetHUD"),
                null,
                Hook("PlaceTargetHealth"));
            harmony.Patch(
                AccessTools.DeclaredMethod(target, "Update"),
                Hook("RefreshTargetOwner"));
            DevourSoulDamageLabelFix.Install(labels, harmony);
        }

        private static void TrackHud()
        {
            // Postfix on Setup. Registers everything already created for split 1 with the overlay
            // of the HUD's root canvas.
            GameObject canvas = (GameObject)hudCanvas.GetValue(null);
            Canvas root = canvas ? canvas.GetComponent<Canvas>() : null;
            if (!root) return;

            SecondaryPlayerOverlay overlay = SecondaryPlayerOverlay.For(root, true);
            IList labels = (IList)damageLabels.GetValue(null);
            // Starting at LabelsPerPlayer selects only the second player's labels. With 64 labels,
            // indices 32 to 63 are tracked.
            for (int i = LabelsPerPlayer; i < labels.Count; i++)
                overlay.Track((RectTransform)damageLabelRect.GetValue(labels[i]), true);

            // The search includes inactive objects so that targets hidden at setup time are
            // tracked too. Only the TargetManager with SplitID 1 is registered.
            foreach (Component target in root.GetComponentsInChildren(
                targetSplit.DeclaringType,
                true))
            {
                if ((int)targetSplit.GetValue(target) == 1) overlay.Track(target.transform, false);
            }
        }

        private static void TrackTimer(Component __instance, int playerID)
        {
            // Postfix on AddNewView. AddNewView appends to the player's list, so the last element
            // is the view just created. Only player 1's views need the overlay.
            if (playerID != 1) return;
            IList views = (IList)((IDictionary)timerViews.GetValue(__instance))[playerID];
            Canvas canvas = ((GameObject)hudCanvas.GetValue(null)).GetComponent<Canvas>();
            SecondaryPlayerOverlay.For(canvas, true).Track(
                (RectTransform)timerRect.GetValue(views[views.Count - 1]),
                true);
        }

        private static void InstallFrostBullet(Assembly assembly, Harmony harmony)
        {
            Type patch = assembly.GetType(
                "CombatHUDPatch.CombatHUDPatch+PlayersManager_UpdatePlayerStatuses",
                true);
            harmony.Patch(
                AccessTools.DeclaredMethod(patch, "Prefix"),
                transpiler: Hook("FindTimerFactoryOnPlayersManager"));
        }

        private static IEnumerable<CodeInstruction> FindTimerFactoryOnPlayersManager(
            IEnumerable<CodeInstruction> instructions)
        {
            // Transpiler on Frost Bullet's prefix. It matches the sequence typeof(PlayersManager),
            // then .GetType(), then the string "AddNewView".
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo getType = AccessTools.DeclaredMethod(
                typeof(Type),
                "GetType",
                Type.EmptyTypes);
            MethodInfo getTypeFromHandle = AccessTools.DeclaredMethod(
                typeof(Type),
                "GetTypeFromHandle");
            int found = 0;

            // Starting at 2 and stopping before the last instruction keeps i-2 and i+1 in range.
            for (int i = 2; i + 1 < code.Count; i++) {
                if (Equals(code[i - 2].operand, timerViews.DeclaringType)
                    && code[i - 1].Calls(getTypeFromHandle)
                    && code[i].Calls(getType)
                    && code[i + 1].opcode == OpCodes.Ldstr
                    && Equals(code[i + 1].operand, "AddNewView"))
                {
                    // Replacing the call with a nop leaves the typeof result on the stack. Without
                    // it, "AddNewView" would be looked up on the runtime type of the Type object
                    // instead of on PlayersManager.
                    code[i].opcode = OpCodes.Nop;
                    code[i].operand = null;
                    found++;
                }
            }
            // Exactly one match is required. Zero or several matches abort the patch rather than
            // rewriting unknown IL.
            if (found != 1) throw new InvalidOperationException(
                "Frost Bullet timer factory lookup changed.");
            return code;
        }

        private static Character PlayerFor(int splitID)
        {
            // Returns null when there is no manager or the split ID is outside LocalPlayers.
            SplitScreenManager manager = SplitScreenManager.Instance;
            return manager && splitID >= 0 && splitID < manager.LocalPlayers.Count
                ? manager.LocalPlayers[splitID].AssignedCharacter
                : null;
        }

        private static bool PreparePlayerTimers(Component __instance, int splitID)
        {
            // Prefix on UpdatePlayerStatuses. It lets the original run only when timers are
            // enabled and a status panel under the player's own CharacterUI can be found.
            var enabled = (BepInEx.Configuration.ConfigEntry<bool>)statusTimersEnabled.GetValue(null);
            Character character = PlayerFor(splitID);
            CharacterUI characterUI = character ? character.CharacterUI : null;
            if (enabled.Value && characterUI)
            {
                IDictionary panels = (IDictionary)statusPanels.GetValue(__instance);
                string uid = character.UID.Value;
                // Through the non-generic IDictionary indexer, a missing uid gives null, and `as`
                // turns a wrong type into null as well.
                StatusEffectPanel panel = panels[uid] as StatusEffectPanel;
                if (!panel
                    || !panel.transform.IsChildOf(characterUI.transform))
                {
                    // A cached panel that is missing or belongs to another character's UI is
                    // replaced with the first panel under this character's UI, including inactive
                    // ones, and written back.
                    panel = characterUI.GetComponentInChildren<StatusEffectPanel>(true);
                    if (panel) panels[uid] = panel;
                }
                if (panel) return true;
            }

            // When the original is skipped, this player's timer views would stay where they were,
            // so every active view is hidden instead. A missing list gives null and is skipped.
            IList views = ((IDictionary)timerViews.GetValue(__instance))[splitID] as IList;
            if (views != null) foreach (object view in views)
            {
                RectTransform rect = (RectTransform)timerRect.GetValue(view);
                if (rect && rect.gameObject.activeSelf) rect.gameObject.SetActive(false);
            }
            return false;
        }

        private static void PlacePlayerTimers(Component __instance, int splitID)
        {
            // Postfix on UpdatePlayerStatuses. It only acts for split 1 while the secondary HUD is
            // active, moving timers over the icons of that player's panel.
            if (splitID != 1 || !SecondaryPlayerOverlay.SecondaryHud()) return;
            Character character = PlayerFor(splitID);
            if (!character) return;
            StatusEffectPanel panel = ((IDictionary)statusPanels.GetValue(__instance))[
                character.UID.Value]
                as StatusEffectPanel;
            if (!panel) return;
            IList views = (IList)((IDictionary)timerViews.GetValue(__instance))[splitID];
            IDictionary statusIconsOnPanel = (IDictionary)statusIcons.GetValue(panel);
            int used = 0;
            // Timer views are handed out in icon order. Each active icon consumes the next view,
            // even when that view is inactive and then skipped. The loop stops when views run out.
            foreach (StatusEffectIcon icon in statusIconsOnPanel.Values)
            {
                if (!icon || !icon.gameObject.activeSelf) continue;
                if (used >= views.Count) break;
                RectTransform rect = (RectTransform)timerRect.GetValue(views[used++]);
                if (!rect || !rect.gameObject.activeSelf) continue;
                Graphic graphic = (Graphic)iconImage.GetValue(icon);
                if (!graphic || !graphic.canvas) continue;
                Canvas canvas = graphic.canvas.rootCanvas;
                Vector2 point = RectTransformUtility.WorldToScreenPoint(
                    SecondaryPlayerOverlay.CanvasCamera(canvas),
                    graphic.rectTransform.position);
                // Lifts the timer 25 pixels at 1080-pixel height, scaled to the canvas. A
                // 540-pixel-high canvas adds 12.5.
                point.y += 25f * canvas.pixelRect.height / 1080f;
                SetScreenPosition(rect, point);
            }
        }

        private static void RefreshTargetOwner(Component __instance)
        {
            // Prefix on Update. It keeps LinkedCharacter equal to the character of the manager's
            // split slot, writing only when the two differ.
            Character owner = PlayerFor((int)targetSplit.GetValue(__instance));
            if (!ReferenceEquals(targetPlayer.GetValue(__instance), owner)) targetPlayer.SetValue(__instance, owner);
        }

        private static void PlaceTargetHealth(Component __instance, Character target)
        {
            // Postfix on UpdateTargetHUD. For split 1 it places the health text above the target's
            // bar position, as seen through the owning player's camera.
            if ((int)targetSplit.GetValue(__instance) != 1 || !SecondaryPlayerOverlay.SecondaryHud()) return;
            Character owner = PlayerFor(1);
            Text text = (Text)targetHealth.GetValue(__instance);
            if (!owner || !owner.CharacterCamera || !text || !text.gameObject.activeSelf) return;
            Camera camera = owner.CharacterCamera.CameraScript;
            if (!camera) return;

            Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, target.UIBarPosition);
            // Offset of 10 pixels at 1080-pixel height. A camera 540 pixels high gives 5.
            point.y += 10f * camera.pixelHeight / 1080f;
            SetScreenPosition(text.rectTransform, point);
        }

        /// <summary>
        /// Replaces the Transform.position setter in patched IL. Its (Transform, Vector3)
        /// parameters match the instance and value already on the stack.
        /// </summary>
        private static void SetScreenPosition(Transform view, Vector3 point)
        {
            if (SecondaryPlayerOverlay.SecondaryHud())
            {
                Canvas canvas = view.GetComponentInParent<Canvas>();
                RectTransform parent = view.parent as RectTransform;
                Camera camera = canvas && parent
                    ? SecondaryPlayerOverlay.CanvasCamera(canvas.rootCanvas)
                    : null;
                // On the second player's HUD the screen point is converted into the parent's plane
                // through the canvas camera. Without a parent or camera, or when the projection
                // misses the plane, the point is assigned as is.
                Vector3 world;
                if (parent && camera && RectTransformUtility
                    .ScreenPointToWorldPointInRectangle(
                        parent,
                        point,
                        camera,
                        out world))
                {
                    view.position = world;
                    return;
                }
            }
            view.position = point;
        }

        private static int PlayerLabelEnd(int count, int splitID)
        {
            // With exactly two local players, caps the label loop at the end of the player's own
            // block. For 64 labels, split 0 gives 32 and split 1 gives 64. Otherwise the count
            // passes through unchanged.
            if (SplitScreenManager.Instance.LocalPlayerCount != 2) return count;
            return Math.Min(count, (splitID + 1) * LabelsPerPlayer);
        }

        private static void InstallAttributeText(Assembly assembly, Harmony harmony)
        {
            Type manager = assembly.GetType("CustomAttributes.TextDisplayManager", true);
            attributeCanvas = AccessTools.DeclaredField(manager, "Canvas");
            // A postfix on BorrowOrCreateTexts registers the created text. The shared viewport
            // prefix replaces the plugin's own visibility test.
            harmony.Patch(
                AccessTools.DeclaredMethod(manager, "BorrowOrCreateTexts"),
                null,
                Hook("TrackAttributeText"));
            harmony.Patch(
                AccessTools.DeclaredMethod(manager, "IsScreenPosVisible"),
                Hook("UseCameraViewport"));
        }

        private static void TrackAttributeText(Text[] __result)
        {
            Canvas canvas = (Canvas)attributeCanvas.GetValue(null);
            // Only the second element of the returned array is tracked, and only when it exists
            // and is non-null.
            if (canvas && __result.Length > 1 && __result[1])
                SecondaryPlayerOverlay.For(canvas, false).Track(__result[1].transform, true);
        }

        private static bool UseCameraViewport(
            ref Vector3 screenPos,
            int splitID,
            ref bool __result)
        {
            SplitScreenManager manager = SplitScreenManager.Instance;
            // Outside two-player split screen the original visibility test runs unchanged.
            if (!manager || manager.LocalPlayerCount != 2) return true;

            Camera camera = manager.LocalPlayers[splitID].CameraScript;
            // screenPos is treated as viewport coordinates. It counts as visible only in front of
            // the camera with x and y in the 0 to 1 range.
            __result = camera && screenPos.z > 0f
                && screenPos.x >= 0f && screenPos.x <= 1f
                && screenPos.y >= 0f && screenPos.y <= 1f;
            if (__result)
            {
                Rect rect = camera.pixelRect;
                // Converts viewport coordinates to pixels inside that camera's rectangle. With
                // rect x 960 and width 960, a viewport x of 0.5 becomes 1440.
                screenPos.x = rect.x + rect.width * screenPos.x;
                screenPos.y = rect.y + rect.height * screenPos.y;
            }
            // Returning false skips the original, so __result is the only answer the caller gets.
            return false;
        }

        private static void InstallLumen(Assembly assembly, Harmony harmony)
        {
            Type engine = assembly.GetType(
                "OutwardUE5Overhaul.Pipeline.LumenGIEngine",
                true);
            MethodInfo apply = AccessTools.DeclaredMethod(engine, "ApplyAtmosphereGI");
            lumenEnabled = AccessTools.DeclaredField(
                apply.GetParameters()[0].ParameterType,
                "EnableLumenGI");
            // CreateDelegate without a target binds only a static method, and it throws during
            // install if the signature does not match Func<Camera, bool>.
            isInterior = (Func<Camera, bool>)Delegate.CreateDelegate(
                typeof(Func<Camera, bool>),
                AccessTools.DeclaredMethod(engine, "IsCameraInInterior"));
            harmony.Patch(
                apply,
                transpiler: Hook("UseSharedAmbientWhenNeeded"));
        }

        private static bool AllowSharedLumen(bool enabled)
        {
            if (!enabled) return false;
            SplitScreenManager manager = SplitScreenManager.Instance;
            if (!manager || manager.LocalPlayerCount != 2) return true;
            Camera first = manager.LocalPlayers[0].CameraScript;
            Camera second = manager.LocalPlayers[1].CameraScript;
            // With two players, the shared setting stays on when either camera is missing or when
            // both agree on being indoors. One camera inside and one outside turns it off.
            return !(first && second)
                || isInterior(first) == isInterior(second);
        }

        private static IEnumerable<CodeInstruction> ProjectPosition(
            IEnumerable<CodeInstruction> code)
        {
            // Redirects the single Transform.position assignment to SetScreenPosition. The opcode
            // becomes call because the target is static.
            MethodInfo setPosition = AccessTools.PropertySetter(typeof(Transform), "position");
            int found = 0;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.Calls(setPosition))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.DeclaredMethod(
                        typeof(LocalCoopOverlays),
                        "SetScreenPosition");
                    found++;
                }
                yield return instruction;
            }
            // The iterator is lazy, so this check runs only once Harmony has read every
            // instruction. Any count other than one aborts the patch.
            if (found != 1) throw new InvalidOperationException(
                "Combat HUD projected position changed.");
        }

        private static IEnumerable<CodeInstruction> LimitDamageLabels(
            IEnumerable<CodeInstruction> code)
        {
            MethodInfo getCount = AccessTools.PropertyGetter(
                damageLabels.FieldType,
                "Count");
            MethodInfo limit = AccessTools.DeclaredMethod(
                typeof(LocalCoopOverlays),
                "PlayerLabelEnd");
            int patched = 0;
            // Reuses ProjectPosition, so UpdatePlayer's position assignment is redirected as well,
            // and its own one-match check applies too.
            foreach (CodeInstruction inst in ProjectPosition(code))
            {
                yield return inst;
                if (inst.Calls(getCount)) {
                    // Right after the Count read, argument 1 is pushed and PlayerLabelEnd replaces
                    // the count with the player's capped end, which shortens the loop bound.
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Call, limit);
                    patched++;
                }
            }
            if (patched != 1) throw new InvalidOperationException(
                "Combat HUD damage label loop changed.");
        }

        private static IEnumerable<CodeInstruction> UseSharedAmbientWhenNeeded(
            IEnumerable<CodeInstruction> code)
        {
            MethodInfo allow = AccessTools.DeclaredMethod(
                typeof(LocalCoopOverlays),
                "AllowSharedLumen");
            int patched = 0;
            foreach (CodeInstruction inst in code)
            {
                yield return inst;
                // Inserted right after the EnableLumenGI value is loaded, AllowSharedLumen
                // consumes that bool and leaves its filtered result in its place.
                if (inst.LoadsField(lumenEnabled, false))
                {
                    yield return new CodeInstruction(OpCodes.Call, allow);
                    patched++;
                }
            }
            if (patched != 1) throw new InvalidOperationException(
                "UE5 atmosphere setting changed.");
        }
    }
}
