/*
 * Covers the co-op hooks for split-screen item ownership, recipe sharing from the host, and the
 * lantern pose of a remote player. Each test assigns the hook class's private static fields
 * through Fix.With or Statics, calls a hook directly or through a live Harmony patch, and then
 * checks the visible outcome. Those outcomes are which postfix body runs, which instructions a
 * transpiler emits, which flask each player ends up with in the quick slot, which network events
 * are raised, and how a lantern's rotation is restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Co-op fixes (split-screen ownership, shared recipes, remote lantern), each called behind its gate.</summary>
    public class PluginFixesD_Coop
    {
        /// <summary>In place of the Enchantments Viewer's static RefreshDetails postfix.</summary>
        public static class ViewerPatch
        {
            public static int Runs;
            /// <summary>
            /// NoInlining keeps the call going through the method body, where Harmony places the
            /// prefix; an inlined call would bypass it.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)] public static void Postfix(ItemDetailsDisplay __instance) { Runs++; }
        }

        /// <summary>In place of the viewer's section manager.</summary>
        public class ViewerSections
        {
            /// <summary>
            /// The getters of Instance and DictionaryDisplaySections are handed to the hook as
            /// viewerInstance and viewerSections, which it uses to check whether a display is
            /// registered.
            /// </summary>
            public static ViewerSections Instance { get; } = new ViewerSections();
            public Dictionary<ItemDetailsDisplay, object> DictionaryDisplaySections { get; } = new Dictionary<ItemDetailsDisplay, object>();
        }

        [Fact]
        public void ViewerDetailsRunOnlyForARegisteredDisplayWithAnItem()
        {
            // This private field is given to the hook as viewerItem so it can read which item the
            // details panel shows.
            var itemDisplay = AccessTools.Field(typeof(ItemDetailsDisplay), "itemDisplay");
            var details = new GameObject("details").AddComponent<ItemDetailsDisplay>();
            details.LocalCharacter = new GameObject("player").AddComponent<Character>();
            var shown = new GameObject("shown").AddComponent<ItemDisplay>();
            shown.RefItem = new GameObject("item").AddComponent<Item>();
            itemDisplay.SetValue(details, shown);
            // Only the presence of the key matters to the hook, so the value can be null.
            ViewerSections.Instance.DictionaryDisplaySections[details] = null;
            var harmony = new Harmony("Tests.FixesD.Viewer");
            Fix.With("LocalCoopOwnership", () =>
            {
                // The hook becomes a Harmony prefix on Postfix. A bool prefix that returns false
                // makes Harmony skip the original body, which is how a call gets counted or not.
                harmony.Patch(AccessTools.Method(typeof(ViewerPatch), "Postfix"), prefix: new HarmonyMethod(Fix.Type("LocalCoopOwnership"), "AllowViewerDetails"));
                // The registered display that has an item runs the body once; the null display is
                // stopped. Unpatching in finally restores the plain method for any later caller.
                try { ViewerPatch.Postfix(details); ViewerPatch.Postfix(null); }
                finally { harmony.UnpatchSelf(); }
            }, ("viewerItem", itemDisplay), ("viewerInstance", AccessTools.PropertyGetter(typeof(ViewerSections), "Instance")),
                ("viewerSections", AccessTools.PropertyGetter(typeof(ViewerSections), "DictionaryDisplaySections")));
            Assert.Equal(1, ViewerPatch.Runs);
        }

        /// <summary>
        /// Gives the transpiler an original method with an (Item, out string) signature. Because
        /// the method is an instance method, ldarg.1 is the item.
        /// </summary>
        void Tooltip(Item item, out string text) { text = null; }

        [Fact]
        public void TooltipLambdasAskForTheViewingOrOwningPlayer()
        {
            // The lookup call carries a label, so the test can check that the label moves onto the
            // first inserted instruction and does not stay on the replaced one.
            var lookup = new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(typeof(CharacterManager), "GetFirstLocalCharacter"));
            lookup.labels.Add(default(Label));
            List<CodeInstruction> Rewrite(params CodeInstruction[] code) => Il.Run("LocalCoopOwnership", "UseTooltipViewer",
                code, GetType().GetMethod("Tooltip", BindingFlags.NonPublic | BindingFlags.Instance));
            // The input is CharacterManager.Instance, GetFirstLocalCharacter, UID, pop, ldnull,
            // ldnull, the faction dictionary indexer, ret. After rewriting, index 1 must load the
            // item, and the character lookup, the UID read and the indexer become the three static
            // helper calls in that order.
            var result = Rewrite(new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(CharacterManager), "Instance")), lookup,
                new CodeInstruction(OpCodes.Callvirt, AccessTools.PropertyGetter(typeof(Character), "UID")), new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Ldnull), new CodeInstruction(OpCodes.Ldnull),
                new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(typeof(Dictionary<string, Character.Factions>), "get_Item")), new CodeInstruction(OpCodes.Ret));
            Assert.Equal(OpCodes.Ldarg_1, result[1].opcode);
            Assert.Equal(new[] { default(Label) }, result[1].labels);
            Assert.Empty(result[2].labels);
            Assert.Equal(new[] { "DescriptionCharacter", "DescriptionUid", "FactionOrNone" },
                result.Skip(2).Where(i => i.opcode == OpCodes.Call).Select(i => ((MethodInfo)i.operand).Name));
            // A lone ret lacks the lookup pattern, so the transpiler throws.
            Assert.Throws<InvalidOperationException>(() => Rewrite(new CodeInstruction(OpCodes.Ret)));

            var manager = new GameObject("characters").AddComponent<CharacterManager>();
            // Registers a character flagged as a local player under its uid in the manager's
            // Characters table.
            Character Local(string uid) { var c = new GameObject(uid).AddComponent<Character>(); c.IsLocalPlayer = true; manager.Characters.Add(uid, c); return c; }
            var first = Local("first");
            var item = new GameObject("relic").AddComponent<Item>();
            item.OwnerCharacter = Local("second");
            // An item's own owner is preferred even though another local player was registered
            // first.
            Assert.Same(item.OwnerCharacter, Fix.Call("LocalCoopOwnership", "DescriptionCharacter", manager, item));
            // With no item, the first registered local character is used.
            Assert.Same(first, Fix.Call("LocalCoopOwnership", "DescriptionCharacter", manager, null));
        }

        [Fact]
        public void FlaskPassedToAnotherLocalPlayerLeavesEachTheirBestOwnWaterInTheQuickSlot()
        {
            // Each player gets a pouch and exactly one quick slot, so ActiveItem of that slot
            // shows which flask was chosen.
            Character Player(out QuickSlot slot)
            {
                var player = Fix.New<Character>();
                player.IsLocalPlayer = true;
                player.Inventory = Fix.New<CharacterInventory>();
                player.Inventory.Pouch = Fix.New<ItemContainer>();
                player.QuickSlotMngr = Fix.New<CharacterQuickSlotManager>();
                Fix.SetField(player.QuickSlotMngr, "m_quickSlots", new[] { slot = Fix.New<QuickSlot>() });
                return player;
            }
            WaterContainer Flask(Character owner, WaterType water, int uses)
            {
                var flask = Fix.New<WaterContainer>();
                flask.OwnerCharacter = owner; flask.ContainedWater = water; flask.RemainingUse = uses;
                owner.Inventory.Pouch.Items.Add(flask);
                return flask;
            }
            // Giver holds Clean 2 (quick-slotted) and Pond 3; taker holds Salt 9 (quick-slotted)
            // and Clean 1.
            var giver = Player(out var given);
            var taker = Player(out var taken);
            var moved = Flask(giver, WaterType.Clean, 2);
            var left = Flask(giver, WaterType.Pond, 3);
            taken.ActiveItem = Flask(taker, WaterType.Salt, 9);
            Flask(taker, WaterType.Clean, 1);
            given.ActiveItem = moved;

            var capture = new object[] { moved, null };
            Fix.Call("LocalCoopOwnership", "CaptureWaterOwner", capture);
            giver.Inventory.Pouch.Items.Remove(moved);
            taker.Inventory.Pouch.Items.Add(moved);
            moved.OwnerCharacter = taker;
            Fix.Call("LocalCoopOwnership", "ReslotAfterTransfer", moved, true, capture[1]);
            // Clean beats Salt with more uses; of two Clean flasks the one with more uses wins.
            Assert.Equal(new Item[] { left, moved }, new[] { given.ActiveItem, taken.ActiveItem });
        }

        [Fact]
        public void HostSendsAJoiningGuestItsRecipesInBatchesThenCompletes()
        {
            // These are the host-in-room conditions for sending. Because PhotonNetwork state is
            // static, it and the recorded events are reset in finally so no other test inherits
            // them.
            PhotonNetwork.isMasterClient = PhotonNetwork.inRoom = true;
            PhotonNetwork.RaisedEvents.Clear();
            try
            {
                var knowledge = new GameObject("host").AddComponent<CharacterRecipeKnowledge>();
                // With 150 recipes the split into batches is visible.
                for (var i = 0; i < 150; i++) knowledge.LearnRecipe(new Recipe { UID = "recipe" + i });
                // The 5 is the joining player's actor number, and it reappears as the only target
                // actor.
                Assert.True((bool)Fix.Call("SharedRecipeCoop", "SendHostRecipes", 5, new List<CharacterRecipeKnowledge> { knowledge }));
                var sent = PhotonNetwork.RaisedEvents;
                // Every event uses code 182, is addressed to actor 5 alone and uses the Others
                // receiver group.
                Assert.All(sent, e => Assert.Equal(new object[] { (byte)182, new[] { 5 }, ReceiverGroup.Others },
                    new[] { e[0], ((RaiseEventOptions)e[2]).TargetActors, ((RaiseEventOptions)e[2]).Receivers }));
                var payloads = sent.Select(e => (object[])e[1]).ToList();
                // Payload slot 1 is the message kind: 3 for each batch and 4 once to mark
                // completion.
                Assert.Equal(new byte[] { 3, 3, 3, 4 }, payloads.Select(p => (byte)p[1]));
                // Batches hold at most 64 UIDs: 150 = 64 + 64 + 22, followed by an empty
                // completion message.
                Assert.Equal(new[] { 64, 64, 22, 0 }, payloads.Select(p => ((string[])p[2]).Length));
                // Comparing the sorted lists proves every learned UID is sent exactly once, none
                // lost or duplicated.
                Assert.Equal(knowledge.GetLearnedItemUIDs().OrderBy(id => id), payloads.SelectMany(p => (string[])p[2]).OrderBy(id => id));
            }
            finally
            {
                PhotonNetwork.isMasterClient = PhotonNetwork.inRoom = false;
                PhotonNetwork.RaisedEvents.Clear();
            }
        }

        [Fact]
        public void RemotePlayersExplorerLanternIsPosedUntilReparentedThenRestored()
        {
            var slot = new GameObject("slot").AddComponent<VisualSlot>();
            // The slot hangs under a Character that is never marked as the local player, so it
            // counts as remote.
            slot.transform.SetParent(new GameObject("remote").AddComponent<Character>().transform, false);
            var lantern = new GameObject("lantern").AddComponent<ItemLanternVisual>();
            lantern.LanternLight = new GameObject("light").AddComponent<Light>();
            lantern.LanternLight.transform.SetParent(lantern.transform, false);
            slot.CurrentVisual = lantern;
            var item = new GameObject("item").AddComponent<Item>();
            item.ItemID = 5100000;

            // Mounting the lantern onto the remote slot attaches an enabled pose component to the
            // lantern.
            Fix.Call("RemoteExplorerLanternPose", "AfterMount", slot, item);
            var pose = (Behaviour)lantern.GetComponent(Fix.Type("RemoteExplorerLanternPose"));
            Assert.True(pose.enabled);
            // As after a correction in LateUpdate: disabling the pose puts the mounted rotation back.
            lantern.transform.SetParent(slot.transform, false);
            // A 60° turn about z, since the half-angle 30° gives sin 0.5 and cos 0.8660254.
            var bent = new Quaternion(0, 0, 0.5f, 0.8660254f);
            // Sets up the state left after a pose adjustment: the mounted rotation was identity
            // and the current rotation still equals the adjusted one.
            Fix.SetField(pose, "original", Quaternion.identity);
            Fix.SetField(pose, "adjusted", lantern.transform.localRotation = bent);
            Fix.SetField(pose, "adjustedThisPose", true);
            // Before reparenting, the pose is switched off and the saved mounted rotation is
            // written back over bent.
            Fix.Call("RemoteExplorerLanternPose", "BeforeReparent", lantern);
            Assert.False(pose.enabled);
            Assert.Equal(Quaternion.identity, lantern.transform.localRotation);
            // Inputs 0.65, 0.45 and 0.25 give 0, 0.5 and 1, points on a straight ramp that rises
            // as the input falls. Rounding to five places absorbs float error.
            Assert.Equal(new[] { 0f, 0.5f, 1f }, new[] { 0.65f, 0.45f, 0.25f }.Select(a => (float)Math.Round((float)Fix.Call("RemoteExplorerLanternPose", "CorrectionWeight", a), 5)));
        }
    }
}
