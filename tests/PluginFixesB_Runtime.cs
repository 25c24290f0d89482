/*
 * Checks one patch of RuntimePlugin and the neighbouring trainer, status, recipe and spawn fixes,
 * either by driving real game or SideLoader calls or by calling fix hooks directly, and then reads
 * back what changed. PluginStart.Ensure is called first wherever a test goes through game methods.
 * Shared state is changed only inside try blocks and restored in finally. This covers the repair
 * switch, the effect preset table, the prefab manager instance and the active scene.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SideLoader;
using SideLoader.SLPacks;
using SideLoader.SLPacks.Categories;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>RuntimePlugin's Thief patch and the fixes of BergTrainerIdentityFix.cs.</summary>
    public class PluginFixesB_Runtime
    {
        [Fact]
        public void ThiefBackItemAddsOneConcealmentStackPerStatUntilRemoved()
        {
            PluginStart.Ensure();
            var character = Fix.New<Character>();
            var back = Fix.New<Equipment>();
            var slot = Fix.New<EquipmentSlot>();
            slot.EquippedItem = back;
            character.Inventory = Fix.New<CharacterInventory>();
            character.Inventory.Equipment = Fix.New<CharacterEquipment>();
            character.Inventory.Equipment.EquipmentSlots = new[] { slot };
            var stats = Fix.New<CharacterStats>();
            Fix.SetField(stats, "m_character", character);
            // The detectability stat is private, so its stacks are read through reflection.
            var detect = (Stat)typeof(CharacterStats).GetField("m_detectability", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(stats);
            back.ActiveEnchantmentIDs.Add(-30442);
            // The Thief patch acts only while this switch is on.
            Fix.Set("RuntimePlugin", "enabledRepair", true);
            try
            {
                stats.UpdateEquipmentStats();
                // Two updates in a row still leave a single stack, so repeated updates do not add
                // stacks.
                stats.UpdateEquipmentStats();
                var stack = Assert.Single(detect.Stacks);
                // The stack is identified by its source ID and carries value -12 and lifespan -1.
                Assert.Equal(("AetherialFixes.Thief.Detect", -12f, -1f), (stack.SourceID, stack.Value, stack.Lifespan));
                // Once the enchantment is gone, the next update stops the stack rather than
                // removing it.
                back.ActiveEnchantmentIDs.Clear();
                stats.UpdateEquipmentStats();
                Assert.True(detect.Stacks[0].Stopped);
            }
            finally { Fix.Set("RuntimePlugin", "enabledRepair", false); }
        }

        [Fact]
        public void BergTrainerCloneInteractionsTakeIdentitiesFromTheirOwner()
        {
            var npc = Fix.New<Character>("UNPC_Laura");
            npc.UID = new UID("C1");
            // The clone's name ends in (Clone) and sits under the character, whose UID C1 becomes
            // the suffix.
            var template = new GameObject("TrainerTemplate(Clone)").transform;
            template.SetParent(npc.transform, false);
            var trigger = Fix.New<InteractionTriggerBase>("InteractionAccessPoint");
            var activator = Fix.New<InteractionActivator>("InteractionActivatorSettings");
            var settings = new GameObject("NPC").transform;
            settings.SetParent(template, false);
            // The trigger sits directly under the template and the activator one level deeper, so
            // the owner must be found from either depth.
            trigger.transform.SetParent(template, false);
            activator.transform.SetParent(settings, false);
            trigger.gameObject.scene = activator.gameObject.scene = new Scene { name = "Berg" };
            Fix.SetField(trigger, "m_UID", new UID("UrimpMbJyEy52m_H6q4g_w"));
            Fix.SetField(activator, "m_uid", new UID("oxpWPvh4NEO20S_f-DxovQ"));

            Fix.Call("BergTrainerIdentityFix", "AssignTrigger", trigger);
            Fix.Call("BergTrainerIdentityFix", "AssignActivator", activator);

            // The preset UIDs are replaced by names built from the owner's UID.
            Assert.Equal("AEF.Trainer.Trigger.C1", trigger.Uid.Value);
            Assert.Equal("AEF.Trainer.Activator.C1", activator.UID.Value);
        }

        [Fact]
        public void DisintegrateFallbackIsRegisteredOnceItsIdIsFree()
        {
            PluginStart.Ensure();
            var packs = new List<SLPack> { new SLPack { Name = "curseddiseases" } };
            var category = new StatusCategory();
            using (var log = new LogCapture())
            {
                // With the ID free, loading the pack registers exactly one status template, with
                // this ID and identifier.
                SLPackManager.LoadPackCategory(packs, category);
                var status = Assert.Single(category.Internal_AllCurrentTemplates);
                Assert.Equal(-23032, status.NewStatusID);
                Assert.Equal("Disintegrate", status.StatusIdentifier);

                // Occupying the ID in the preset table makes the next load skip the template and
                // log a warning; the finally block removes the entry again.
                References.RPM_EFFECT_PRESETS.Add(-23032, null);
                try { SLPackManager.LoadPackCategory(packs, category = new StatusCategory()); }
                finally { References.RPM_EFFECT_PRESETS.Remove(-23032); }
                Assert.Empty(category.Internal_AllCurrentTemplates);
                Assert.Contains(log.Lines, line => line.Contains("found another effect using ID -23032"));
            }
        }

        [Fact]
        public void ElementalArmoryMistRecipeBecomesEmberAndSkipsWithoutItsFirearm()
        {
            PluginStart.Ensure();
            var recipe = new SL_Recipe
            {
                SerializedSLPackName = "feykat-ElementalArmoryStormcancerAddon", SerializedFilename = "Ember Handgun TO Pistol Recipe",
                UID = "Mist Handgun TO Pistol Recipe", StationType = Recipe.CraftingType.Survival,
                Ingredients = { new SL_Recipe.Ingredient { Ingredient_ItemID = -70150 }, new SL_Recipe.Ingredient { Ingredient_ItemID = 6500090 } },
                Results = { new SL_Recipe.ItemQty { ItemID = -70110, Quantity = 1 } },
            };
            // Applying rewrites the recipe. The UID takes the file's name, ingredient -70150
            // becomes -70152 with a matching selector value, and the result -70110 becomes -70112,
            // while 6500090 stays.
            recipe.Internal_ApplyRecipe();
            Assert.Equal("Ember Handgun TO Pistol Recipe", recipe.UID);
            Assert.Equal(new int?[] { -70152, 6500090 }, recipe.Ingredients.Select(i => i.Ingredient_ItemID));
            Assert.Equal("-70152", recipe.Ingredients[0].SelectorValue);
            Assert.Equal(-70112, recipe.Results[0].ItemID);

            // With this manager instance set, the lookup of -70152 fails, and the recipe is
            // skipped with a warning naming that ID instead of being applied.
            ResourcesPrefabManager.Instance = new ResourcesPrefabManager();
            using (var log = new LogCapture())
            {
                try { recipe.Internal_ApplyRecipe(); }
                finally { ResourcesPrefabManager.Instance = null; }
                Assert.Contains(log.Lines, line => line.Contains("Optional Elemental Armory recipe skipped: Ember Handgun TO Pistol Recipe requires item -70152."));
            }
        }

        [Fact]
        public void MonsoonLoreWalkerIsReusedUntilItsSceneUnloads()
        {
            var before = SceneManager.GetActiveScene();
            var monsoon = new Scene { name = "Monsoon", isLoaded = true, handle = 9191 };
            var spawner = new SL_Character { UID = "iggy.trainer.lorewalker.monsoon" };
            var trainer = Fix.New<Character>();
            // The active scene is the one the spawn calls run in and the one ClearTrainer later
            // receives.
            SceneManager.SetActiveScene(monsoon);
            try
            {
                var args = new object[] { spawner, null, null };
                // With nothing remembered, ReuseTrainer returns true so the spawn goes ahead, and
                // it leaves its state in args[2].
                Assert.True((bool)Fix.Call("MonsoonLoreWalkerSpawnFix", "ReuseTrainer", args));
                Fix.Call("MonsoonLoreWalkerSpawnFix", "RememberTrainer", trainer, args[2]);
                // The remembered trainer is now handed back through args[1] and the spawn is
                // skipped.
                Assert.False((bool)Fix.Call("MonsoonLoreWalkerSpawnFix", "ReuseTrainer", args));
                Assert.Same(trainer, args[1]);
                // Clearing for the unloaded scene forgets the trainer, so the next spawn runs
                // again.
                Fix.Call("MonsoonLoreWalkerSpawnFix", "ClearTrainer", monsoon);
                Assert.True((bool)Fix.Call("MonsoonLoreWalkerSpawnFix", "ReuseTrainer", args));
            }
            finally { SceneManager.SetActiveScene(before); }
        }
    }
}
