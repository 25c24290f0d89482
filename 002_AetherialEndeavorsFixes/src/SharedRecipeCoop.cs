/*
 * Recipes that a local player learns are shared with the other local players and broadcast over
 * Photon to the rest of the room. This only happens when the SharedRecipes plugin is loaded and
 * both of its named nested patch types lack a HarmonyPatch attribute. Incoming IDs collect in a
 * shared pending set. A single coroutine polls until gameplay is ready, then applies those IDs,
 * sends batched recipe lists from the master client to guests who asked, and on a guest repeats
 * its request until the host's completion message arrives. Room and host state reset whenever the
 * room or master changes. A separate component tilts remote players' Explorer Lantern visuals so
 * the light hangs downward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace AetherialEndeavorsFixes
{
    internal static class SharedRecipeCoop
    {
        internal const string PluginId = "bluedom.sharedrecipes";
        /// <summary>
        /// Every message uses this one event code. The kind byte in the payload tells the messages
        /// apart.
        /// </summary>
        private const byte EventCode = 182;
        /// <summary>
        /// The payload's first element must equal this string, otherwise OnEvent ignores the
        /// message.
        /// </summary>
        private const string Protocol = "Torletra.SharedRecipes/1";
        /// <summary>
        /// Message kinds: Learned carries newly learned IDs, a guest sends RequestHost with an
        /// empty list, and the master answers with HostRecipes batches followed by an empty
        /// HostComplete.
        /// </summary>
        private const byte Learned = 1;
        private const byte RequestHost = 2;
        private const byte HostRecipes = 3;
        private const byte HostComplete = 4;
        /// <summary>
        /// OnEvent drops any batch longer than this, so senders must split their lists. For
        /// example, 150 IDs go out as 64, 64 and 22.
        /// </summary>
        private const int BatchSize = 64;
        /// <summary>
        /// When pending holds this many IDs, further received IDs are dropped without notice.
        /// </summary>
        private const int MaxQueuedRecipes = 8192;
        private static MonoBehaviour runner;
        private static BepInEx.Logging.ManualLogSource log;
        private static FieldInfo ownerField;
        private static FieldInfo loadedField;
        private static FieldInfo definitionsField;
        /// <summary>
        /// Set by RefreshRoom. It is null outside a room and in offline mode, and hostId is 0
        /// whenever there is no room or master.
        /// </summary>
        private static Room room;
        private static int hostId;
        private static bool hostComplete;
        /// <summary>
        /// True while LearnLocally calls LearnRecipe, so BeforeLearn does not treat those calls as
        /// new learning to broadcast.
        /// </summary>
        private static bool applying;
        /// <summary>
        /// Stops a second Synchronize coroutine from starting while one is already polling.
        /// </summary>
        private static bool pumping;
        /// <summary>
        /// Realtime after which a guest may send RequestHost again. A value of 0 allows an
        /// immediate request.
        /// </summary>
        private static float nextHostRequest;

        internal static void Install(MonoBehaviour component, BepInEx.Logging.ManualLogSource logger)
        {
            BepInEx.PluginInfo info;
            // Returns without patching anything if the plugin is absent, is not exactly
            // SharedRecipes.Plugin from the SharedRecipes assembly, or has unexpected nested patch
            // types.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginId, out info) ||
                !info.Instance)
                return;
            var pluginType = info.Instance.GetType();
            if (pluginType.FullName != "SharedRecipes.Plugin" ||
                pluginType.Assembly.GetName().Name != "SharedRecipes")
                return;
            var patches = pluginType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .Where(type => type.Name == "NetworkLEvelLoader_UnPauseGameplay" ||
                    type.Name == "CharacterRecipeKnowledge_LearnRecipe")
                .ToArray();
            // Both named nested types must exist, and neither may carry a HarmonyPatch attribute.
            if (patches.Length != 2 || patches.Any(type => type.IsDefined(typeof(HarmonyPatch), false)))
                return;

            // UnpatchSelf in the catch removes any patches applied before a later lookup or patch
            // threw.
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.SharedRecipes");
            try
            {
                runner = component;
                log = logger;
                ownerField = AccessTools.DeclaredField(typeof(CharacterKnowledge), "m_character");
                loadedField = AccessTools.DeclaredField(typeof(CharacterRecipeKnowledge), "m_recipeLoaded");
                definitionsField = AccessTools.DeclaredField(typeof(RecipeManager), "m_recipes");
                if (ownerField == null || loadedField == null || definitionsField == null)
                    throw new MissingFieldException("Recipe knowledge fields");
                var learn = AccessTools.DeclaredMethod(typeof(CharacterRecipeKnowledge), "LearnRecipe", new[] { typeof(Recipe) });
                var load = AccessTools.DeclaredMethod(typeof(CharacterRecipeKnowledge), "LoadRecipe", Type.EmptyTypes);
                var unpause = AccessTools.DeclaredMethod(typeof(NetworkLevelLoader), "UnPauseGameplay", new[] { typeof(string) });
                var joined = AccessTools.DeclaredMethod(typeof(NetworkLevelLoader), "OnPhotonPlayerConnected", new[] { typeof(PhotonPlayer) });
                if (learn == null || load == null || unpause == null || joined == null)
                    throw new MissingMethodException("Recipe synchronization callbacks");
                // The learn prefix and postfix share a bool through __state. Loading recipes,
                // unpausing gameplay and a player connecting each start a sync pass.
                harmony.Patch(learn, Patch("BeforeLearn"), Patch("AfterLearn"), null, null, null);
                harmony.Patch(load, null, Patch("ScheduleSync"), null, null, null);
                harmony.Patch(unpause, null, Patch("ScheduleSync"), null, null, null);
                harmony.Patch(joined, null, Patch("ScheduleSync"), null, null, null);
                PhotonNetwork.OnEventCall += OnEvent;
                log.LogInfo("Shared Recipes ready for online and local co-op. Joining players receive the host's known recipes.");
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                logger.LogWarning("Shared Recipes synchronization could not initialize. " + error);
            }
        }

        private static HarmonyMethod Patch(string name)
        {
            return new HarmonyMethod(typeof(SharedRecipeCoop), name);
        }

        /// <summary>
        /// Flags the call for sharing only if the recipe is not yet known and the call does not
        /// come from LearnLocally. The knowledge must be loaded and belong to an initialized local
        /// player. Harmony passes the first argument as __0.
        /// </summary>
        private static void BeforeLearn(CharacterRecipeKnowledge __instance, Recipe __0, out bool __state)
        {
            __state = false;
            if (applying || !__0 || !GameplayReady() ||
                !(bool)loadedField.GetValue(__instance))
                return;
            var owner = ownerField.GetValue(__instance) as Character;
            if (owner && owner.IsLocalPlayer && owner.Initialized)
                __state = !__instance.IsRecipeLearned(__0.UID);
        }

        private static void AfterLearn(CharacterRecipeKnowledge __instance, Recipe __0, bool __state)
        {
            // Shares only when the prefix flagged the call and the recipe really became learned.
            if (!__state || !__instance.IsRecipeLearned(__0.UID)) return;
            var id = __0.UID;
            if (!ValidId(id)) return;
            try
            {
                RefreshRoom();
                // Copies the recipe to the other local players. The learner is skipped because
                // LearnLocally ignores players who already know it.
                LearnLocally(LocalKnowledge(), new[] { id });
                if (room != null) Send(Learned, new[] { id });
            }
            catch (Exception error)
            {
                log.LogWarning("Could not share the newly learned recipe. " + error);
            }
        }

        /// <summary>
        /// IDs received from other players, waiting to be applied. The set removes duplicate IDs.
        /// </summary>
        private static readonly HashSet<string> pending = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Actor numbers of guests that asked this master client for its recipe list.
        /// </summary>
        private static readonly HashSet<int> waitingGuests = new HashSet<int>();

        private static void OnEvent(byte code, object payload, int sender)
        {
            // Accepts only a three-element object array holding the protocol string, a kind byte
            // and a string array of at most BatchSize entries.
            if (code != EventCode) return;
            var message = payload as object[];
            if (message == null || message.Length != 3 || message[0] as string != Protocol ||
                !(message[1] is byte)) return;
            var ids = message[2] as string[];
            if (ids == null || ids.Length > BatchSize) return;
            // Refreshed first, so a changed room or host clears stale state before the sender is
            // checked.
            RefreshRoom();
            if (room == null || !OtherPlayer(sender)) return;
            var kind = (byte)message[1];
            // The master handles only empty requests. A guest accepts HostRecipes and HostComplete
            // only from the current host, while Learned is taken from any other player. Unmatched
            // messages return before scheduling.
            if (kind == RequestHost && PhotonNetwork.isMasterClient && ids.Length == 0)
                waitingGuests.Add(sender);
            else if (kind == Learned ||
                (kind == HostRecipes && !PhotonNetwork.isMasterClient && sender == hostId))
            {
                // Invalid IDs and IDs past the queue cap are dropped.
                foreach (var id in ids)
                    if (pending.Count < MaxQueuedRecipes && ValidId(id)) pending.Add(id);
            }
            else if (kind == HostComplete && !PhotonNetwork.isMasterClient &&
                sender == hostId && ids.Length == 0)
                hostComplete = true;
            else
                return;
            ScheduleSync();
        }

        /// <summary>
        /// Offline mode counts as being in no room. A new room clears queued IDs and waiting
        /// guests. A new master clears hostComplete and the request timer, so the new host is asked
        /// right away.
        /// </summary>
        private static void RefreshRoom()
        {
            var current = PhotonNetwork.inRoom && !PhotonNetwork.offlineMode ? PhotonNetwork.room : null;
            var master = current != null && PhotonNetwork.masterClient != null ?
                PhotonNetwork.masterClient.ID : 0;
            if (!ReferenceEquals(current, room))
            {
                pending.Clear();
                waitingGuests.Clear();
                room = current;
                hostComplete = false;
                nextHostRequest = 0;
            }
            if (master == hostId) return;
            hostId = master;
            hostComplete = false;
            nextHostRequest = 0;
        }

        /// <summary>
        /// Checks that the actor is a non-local entry in the current player list. This filters out
        /// the local player and players who have left.
        /// </summary>
        private static bool OtherPlayer(int actor)
        {
            return PhotonNetwork.playerList.Any(player =>
                player != null && !player.IsLocal && player.ID == actor);
        }

        /// <summary>
        /// While a coroutine is already running, calls here do nothing. That coroutine's later
        /// polls pick up newly queued work.
        /// </summary>
        private static void ScheduleSync()
        {
            if (pumping) return;
            pumping = true;
            runner.StartCoroutine(Synchronize());
        }

        /// <summary>
        /// Returns true when there is nothing more to wait for and false to keep polling. If an
        /// exception occurs, it is logged and true is returned, which stops the loop.
        /// </summary>
        private static bool SyncReadyPlayers()
        {
            try
            {
                RefreshRoom();
                if (!GameplayReady()) return false;
                var local = LocalKnowledge();
                // No loaded local knowledge yet, so the loop keeps polling.
                if (local.Count == 0) return false;
                // With several local players, each learns the union of all their recipes.
                if (local.Count > 1) LearnLocally(local, AllRecipes(local));
                if (room == null) return true;
                // Pending IDs with no matching recipe definition are discarded by LearnLocally and
                // then cleared along with the rest.
                LearnLocally(local, pending);
                pending.Clear();
                foreach (var guest in waitingGuests.ToArray())
                    if (!OtherPlayer(guest) || SendHostRecipes(guest, local))
                        waitingGuests.Remove(guest);
                if (PhotonNetwork.isMasterClient) return waitingGuests.Count == 0;
                if (hostComplete) return true;
                // A guest without HostComplete repeats RequestHost to the current host at most
                // every 2 seconds.
                if (hostId > 0 && Time.realtimeSinceStartup >= nextHostRequest)
                {
                    Send(RequestHost, new string[0], hostId);
                    nextHostRequest = Time.realtimeSinceStartup + 2;
                }
                return false;
            }
            catch (Exception error)
            {
                log.LogWarning("Shared Recipes synchronization failed. " + error);
                return true;
            }
        }

        /// <summary>
        /// Returns true when this guest needs nothing more. A non-master returns true so the guest
        /// is dropped from the waiting list. The union of local recipes is sent in slices; for
        /// example, 130 IDs become batches of 64, 64 and 2, then an empty HostComplete. After a
        /// failed send the whole list is sent again on a later poll, and repeats collapse in the
        /// receiver's pending set.
        /// </summary>
        private static bool SendHostRecipes(int guest, List<CharacterRecipeKnowledge> local)
        {
            if (!PhotonNetwork.isMasterClient) return true;
            var recipes = AllRecipes(local).ToArray();
            for (var offset = 0; offset < recipes.Length; offset += BatchSize)
            {
                var batch = new string[Math.Min(BatchSize, recipes.Length - offset)];
                Array.Copy(recipes, offset, batch, 0, batch.Length);
                if (!Send(HostRecipes, batch, guest)) return false;
            }
            return Send(HostComplete, new string[0], guest);
        }

        /// <summary>
        /// Sends a reliable event to all other players, or only to the target actor when target is
        /// nonzero, and returns RaiseEvent's result.
        /// </summary>
        private static bool Send(byte kind, string[] ids, int target = 0)
        {
            var options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            if (target != 0) options.TargetActors = new[] { target };
            return PhotonNetwork.RaiseEvent(EventCode,
                new object[] { Protocol, kind, ids }, true, options);
        }

        /// <summary>
        /// Waits one frame, then calls SyncReadyPlayers every half second of real time. The
        /// deadline is checked after each wait, so it gives up after about 40 polls across 20
        /// seconds. The finally block clears pumping so a later ScheduleSync can start a new run.
        /// </summary>
        private static IEnumerator Synchronize()
        {
            try
            {
                yield return null;
                var deadline = Time.realtimeSinceStartup + 20;
                while (true)
                {
                    if (SyncReadyPlayers()) break;
                    yield return new WaitForSecondsRealtime(0.5f);
                    if (Time.realtimeSinceStartup >= deadline) break;
                }
            }
            finally
            {
                pumping = false;
            }
        }

        /// <summary>
        /// Level loading must be finished and the character and recipe managers must exist before
        /// characters or recipe definitions are read.
        /// </summary>
        private static bool GameplayReady()
        {
            return NetworkLevelLoader.Instance &&
                NetworkLevelLoader.Instance.IsOverallLoadingDone &&
                !NetworkLevelLoader.Instance.IsGameplayLoading &&
                CharacterManager.Instance && RecipeManager.Instance != null;
        }

        /// <summary>
        /// Collects, without repeats, the recipe knowledge of each initialized local player whose
        /// inventory exists and whose recipes have finished loading.
        /// </summary>
        private static List<CharacterRecipeKnowledge> LocalKnowledge()
        {
            var result = new List<CharacterRecipeKnowledge>();
            foreach (string uid in CharacterManager.Instance.PlayerCharacters.Values)
            {
                Character character = CharacterManager.Instance.GetCharacter(uid);
                if (!character || !character.IsLocalPlayer || !character.Initialized ||
                    !character.Inventory) continue;
                CharacterRecipeKnowledge knowledge = character.Inventory.RecipeKnowledge;
                if (knowledge && (bool)loadedField.GetValue(knowledge) &&
                    !result.Contains(knowledge)) result.Add(knowledge);
            }
            return result;
        }

        /// <summary>
        /// Union of learned recipe UIDs across the given players, skipping invalid IDs.
        /// </summary>
        private static HashSet<string> AllRecipes(List<CharacterRecipeKnowledge> players)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var knowledge in players)
                foreach (var id in knowledge.GetLearnedItemUIDs())
                    if (ValidId(id)) result.Add(id);
            return result;
        }

        /// <summary>
        /// Resolves each ID through the recipe manager's private dictionary and skips unknown or
        /// destroyed recipes. Each local player who lacks the recipe learns it. The finally block
        /// clears applying even on an early return or an exception.
        /// </summary>
        private static void LearnLocally(List<CharacterRecipeKnowledge> local,
            IEnumerable<string> ids)
        {
            applying = true;
            try
            {
                var definitions = (Dictionary<string, Recipe>)definitionsField.GetValue(RecipeManager.Instance);
                if (definitions == null) return;
                foreach (var id in ids)
                {
                    Recipe recipe;
                    if (!definitions.TryGetValue(id, out recipe) || !recipe) continue;
                    foreach (var knowledge in local)
                        if (!knowledge.IsRecipeLearned(id)) knowledge.LearnRecipe(recipe);
                }
            }
            finally
            {
                applying = false;
            }
        }

        /// <summary>
        /// Non-empty and at most 128 characters. This bounds the IDs that received messages can
        /// queue.
        /// </summary>
        private static bool ValidId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.Length <= 128;
        }
    }

    /// <summary>
    /// Added to a remote player's Explorer Lantern visual. Each late update it rotates the visual
    /// so the light sits below its pivot.
    /// </summary>
    internal sealed class RemoteExplorerLanternPose : MonoBehaviour
    {
        private const int ExplorerLanternId = 5100000;
        private Character holder;
        private Item item;
        private ItemLanternVisual lantern;
        private Transform socket;
        /// <summary>
        /// original is the local rotation before correction, and adjusted is the local rotation
        /// this component last wrote. adjustedThisPose records whether the current rotation is that
        /// write.
        /// </summary>
        private Quaternion original;
        private Quaternion adjusted;
        private bool adjustedThisPose;

        internal static void Install(string managed, BepInEx.Logging.ManualLogSource logger)
        {
            // Does nothing unless DonorSceneFixes.SupportedGame accepts the managed path. If any
            // lookup or patch fails, the partial patch set is removed.
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            var harmony = new Harmony("Torletra.AetherialEndeavorsFixes.RemoteExplorerLanternPose");
            try
            {
                var mount = AccessTools.DeclaredMethod(typeof(VisualSlot), "PositionVisuals", Type.EmptyTypes);
                var release = AccessTools.DeclaredMethod(typeof(VisualSlot), "PutBackVisuals", Type.EmptyTypes);
                var parent = AccessTools.DeclaredMethod(typeof(ItemVisual), "SetTransformParent", new[] { typeof(Transform) });
                if (mount == null || release == null || parent == null)
                    throw new MissingMethodException("Explorer Lantern visual attachment");
                harmony.Patch(mount, null, new HarmonyMethod(typeof(RemoteExplorerLanternPose), "AfterMount"), null, null, null);
                harmony.Patch(release, new HarmonyMethod(typeof(RemoteExplorerLanternPose), "BeforeRelease"), null, null, null, null);
                harmony.Patch(parent, new HarmonyMethod(typeof(RemoteExplorerLanternPose), "BeforeReparent"), null, null, null, null);
                logger.LogInfo("Remote Explorer Lantern presentation repair ready.");
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                logger.LogWarning("Remote Explorer Lantern presentation repair could not start. " + error);
            }
        }

        /// <summary>
        /// Runs after the slot positions its visuals. It acts only for the Explorer Lantern when
        /// its light is a child of the visual and the holder is a human character who is not the
        /// local player. An existing component is reused, and its state is reset and re-enabled.
        /// </summary>
        private static void AfterMount(VisualSlot __instance, Item ___m_currentItem)
        {
            if (!___m_currentItem || ___m_currentItem.ItemID != ExplorerLanternId) return;
            var visual = __instance.CurrentVisual as ItemLanternVisual;
            if (!visual || !visual.LanternLight ||
                !visual.LanternLight.transform.IsChildOf(visual.transform)) return;
            Character character = __instance.GetComponentInParent<Character>();
            if (!character || character.IsAI || character.IsLocalPlayer) return;
            RemoteExplorerLanternPose pose = visual.GetComponent<RemoteExplorerLanternPose>();
            if (!pose) pose = visual.gameObject.AddComponent<RemoteExplorerLanternPose>();
            pose.holder = character;
            pose.item = ___m_currentItem;
            pose.lantern = visual;
            pose.socket = __instance.transform;
            pose.adjustedThisPose = false;
            pose.enabled = true;
        }

        /// <summary>
        /// Disables the pose before the visual is put back, through the same path as reparenting.
        /// </summary>
        private static void BeforeRelease(VisualSlot __instance)
        {
            ItemVisual visual = __instance.CurrentVisual;
            if (visual) BeforeReparent(visual);
        }

        /// <summary>
        /// Disabling triggers OnDisable, which restores the rotation while the visual is still
        /// under the socket. RestorePose requires that parent to restore anything.
        /// </summary>
        private static void BeforeReparent(ItemVisual __instance)
        {
            if (!(__instance is ItemLanternVisual)) return;
            var pose = __instance.GetComponent<RemoteExplorerLanternPose>();
            if (pose) pose.enabled = false;
        }

        private void LateUpdate()
        {
            // Disables itself if any reference is lost or the visual is no longer parented to the
            // socket.
            if (!holder || !item || !socket || !lantern || transform.parent != socket)
            {
                enabled = false;
                return;
            }
            // Outside an online room, or when the holder is not walking with that lantern in the
            // left hand, it restores the base rotation instead of correcting.
            if (!PhotonNetwork.inRoom || PhotonNetwork.offlineMode || !holder.OwnerPlayerSys ||
                holder.IsLocalPlayer || holder.LeftHandEquipment != item ||
                !holder.InLocomotion || holder.LocomotionCast || holder.Blocking ||
                holder.LanternIKOff || !lantern.LanternLight)
            {
                RestorePose();
                return;
            }
            // Light position in the visual's own space, giving the direction from the pivot to the
            // light.
            var local = transform.InverseTransformPoint(lantern.LanternLight.transform.position);
            // Within 0.05 units of the pivot the direction is unreliable, so no correction is
            // applied.
            if (local.sqrMagnitude < 0.0025f) { RestorePose(); return; }
            // If the rotation no longer matches the last write (by more than 0.1 degrees),
            // something else set it, and it becomes the new base. Otherwise the stored base is
            // kept so corrections do not stack frame after frame.
            if (!adjustedThisPose || Quaternion.Angle(transform.localRotation, adjusted) > 0.1f)
                original = transform.localRotation;
            // World rotation the visual would have with the base local rotation. This holds
            // because its parent is the socket.
            var mounted = socket.rotation * original;
            var wick = mounted * local.normalized;
            // Dot product with down: 1 means the light hangs straight below the pivot.
            var weight = CorrectionWeight(Vector3.Dot(wick, Vector3.down));
            if (weight <= 0) { RestorePose(); return; }
            // Rotates the light direction onto straight down, then blends from the uncorrected
            // rotation by the weight.
            var corrected = Quaternion.FromToRotation(wick, Vector3.down) * mounted;
            transform.rotation = Quaternion.Slerp(mounted, corrected, weight);
            adjusted = transform.localRotation;
            adjustedThisPose = true;
        }

        /// <summary>
        /// Linear weight: 0 at an alignment of 0.65 or more and 1 at 0.25 or less. For example,
        /// 0.45 gives (0.65 − 0.45) / 0.4 = 0.5, a half correction. An alignment of −1 clamps to 1.
        /// </summary>
        internal static float CorrectionWeight(float downAlignment)
        {
            return Mathf.Clamp01((0.65f - downAlignment) / (0.65f - 0.25f));
        }

        private void OnDisable()
        {
            RestorePose();
        }

        /// <summary>
        /// Puts back the base rotation only if the visual is still under the socket and still holds
        /// this component's last write within 0.1 degrees, so rotations set by other code are left
        /// alone. The flag is cleared in every case.
        /// </summary>
        private void RestorePose()
        {
            if (adjustedThisPose && socket && transform.parent == socket &&
                Quaternion.Angle(transform.localRotation, adjusted) <= 0.1f)
                transform.localRotation = original;
            adjustedThisPose = false;
        }
    }
}
