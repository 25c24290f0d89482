/*
 * Installs Harmony patches that adjust four behaviours in the game and in SideLoader content.
 * Trainer interaction components still holding a stock UID get a per-character UID. A fallback
 * Disintegrate status is added when certain packs load without one. One mislabelled pack recipe is
 * corrected, and pack recipes needing unloaded firearm items are skipped. One trainer's spawn is
 * reused within the Monsoon scene. Each Install must run before the patched methods fire; each
 * returns quietly when its target is absent and logs a warning if patching fails.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AetherialEndeavorsFixes
{
    /// <summary>
    /// Replaces the shared stock UIDs on cloned trainer interaction components with UIDs derived
    /// from the owning character, so each NPC built from the template registers its own.
    /// </summary>
    internal static class BergTrainerIdentityFix
    {
        /// <summary>
        /// Only components still carrying these stock UIDs are renamed; any other UID is left
        /// alone.
        /// </summary>
        private const string StockActivator = "oxpWPvh4NEO20S_f-DxovQ", StockTrigger = "UrimpMbJyEy52m_H6q4g_w";
        /// <summary>
        /// Private fields read and written by reflection; Install checks their types before any
        /// patch is made.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ActivatorUid = AccessTools.Field(typeof(EventActivator), "m_uid"), ActivatorRegistered = AccessTools.Field(typeof(EventActivator), "m_uidRegistered"), TriggerUid = AccessTools.Field(typeof(InteractionTriggerBase), "m_UID"), TriggerRegistered = AccessTools.Field(typeof(InteractionTriggerBase), "m_uidRegistered");
        internal static void Install(string managed, ManualLogSource log)
        {
            if (!DonorSceneFixes.SupportedGame(managed)) return;
            Harmony harmony = new Harmony("Torletra.AetherialEndeavorsFixes.BergTrainerIdentity");
            try
            {
                // A missing or retyped field throws into the catch. That catch also unpatches, so
                // if the second patch fails the first is removed and both prefixes are installed
                // together or not at all.
                if (ActivatorUid == null || ActivatorUid.FieldType != typeof(UID) || TriggerUid == null || TriggerUid.FieldType != typeof(UID) || ActivatorRegistered == null || ActivatorRegistered.FieldType != typeof(bool) || TriggerRegistered == null || TriggerRegistered.FieldType != typeof(bool))
                    throw new InvalidOperationException("Trainer interaction registration fields changed.");
                // Prefixes run before RegisterUID, so the new UID is already in the field when the
                // original registers it.
                harmony.Patch(AccessTools.DeclaredMethod(typeof(EventActivator), "RegisterUID", Type.EmptyTypes), new HarmonyMethod(typeof(BergTrainerIdentityFix), "AssignActivator"));
                harmony.Patch(AccessTools.DeclaredMethod(typeof(InteractionTriggerBase), "RegisterUID", Type.EmptyTypes), new HarmonyMethod(typeof(BergTrainerIdentityFix), "AssignTrigger"));
                log.LogInfo("Berg trainer identity fix ready for Laura and the Juggernaut.");
            }
            catch (Exception e) { harmony.UnpatchSelf(); log.LogWarning("Berg trainer identity fix could not start. " + e); }
        }
        /// <summary>
        /// Yields the owner only for a TrainerTemplate clone in the Berg scene whose parent is the
        /// NPC, whose hierarchy root has one of two names, and whose Character has a non-null UID;
        /// null makes callers leave the UID untouched.
        /// </summary>
        private static Character TemplateOwner(Component interaction, Transform template)
        {
            if (!template || template.name != "TrainerTemplate(Clone)" || interaction.gameObject.scene.name != "Berg") return null;
            Transform npc = template.parent;
            if (!npc) return null;
            string root = npc.root.name;
            if (root != "UNPC_Laura" && root != "UNPC_The Juggernaut") return null;
            Character owner = npc.GetComponent<Character>();
            return owner && !owner.UID.IsNull ? owner : null;
        }
        private static void AssignActivator(EventActivator __instance)
        {
            // The registered check stops a later RegisterUID call from changing a UID that has
            // already been registered.
            if (!(__instance is InteractionActivator) || __instance.name != "InteractionActivatorSettings" || (string)__instance.UID != StockActivator || (bool)ActivatorRegistered.GetValue(__instance)) return;
            // Expected hierarchy is template, then NPC, then this settings object, so the template
            // is the grandparent.
            Transform settings = __instance.transform.parent;
            if (!settings || settings.name != "NPC") return;
            Character owner = TemplateOwner(__instance, settings.parent);
            // An owner UID of "abc" gives "AEF.Trainer.Activator.abc"; the Activator and Trigger
            // prefixes keep one owner's two components from colliding.
            if (owner) ActivatorUid.SetValue(__instance, new UID("AEF.Trainer.Activator." + owner.UID));
        }
        private static void AssignTrigger(InteractionTriggerBase __instance)
        {
            if (__instance.name != "InteractionAccessPoint" || (string)__instance.Uid != StockTrigger || (bool)TriggerRegistered.GetValue(__instance)) return;
            // The access point sits directly under the template, so its parent is the template.
            Character owner = TemplateOwner(__instance, __instance.transform.parent);
            if (owner) TriggerUid.SetValue(__instance, new UID("AEF.Trainer.Trigger." + owner.UID));
        }
    }
    internal static class DisintegrateCompatibility
    {
        /// <summary>
        /// StatusId becomes the new status ID and is checked against existing presets first.
        /// </summary>
        private const string StatusName = "Disintegrate"; private const int StatusId = -23032; private static ManualLogSource log;
        internal static void Install(ManualLogSource logger)
        {
            // Without SideLoader loaded, returns with no warning.
            Type type = AccessTools.TypeByName("SideLoader.SLPacks.SLPackManager"); if (type == null) return;
            try
            {
                log = logger; var patched = AccessTools.DeclaredMethod(type, "LoadPackCategory"); if (patched == null) throw new MissingMethodException(type.FullName, "LoadPackCategory");
                // Postfix on each LoadPackCategory call; __0 is the pack list and __1 the
                // category, bound by position.
                new Harmony("Torletra.AetherialEndeavorsFixes.Disintegrate").Patch(patched, null, new HarmonyMethod(typeof(DisintegrateCompatibility), "SupplyMissingStatus"));
            }
            catch (Exception e) { logger.LogWarning("Disintegrate compatibility could not start. " + e); }
        }
        private static void SupplyMissingStatus(List<SideLoader.SLPack> __0, SideLoader.SLPacks.SLPackCategory __1)
        {
            // Acts only for the status category, only when no Disintegrate status exists yet, and
            // only when one of two named packs is among those being loaded.
            var category = __1 as SideLoader.SLPacks.Categories.StatusCategory; if (category == null || SideLoader.References.RPM_STATUS_EFFECTS.ContainsKey(StatusName) || !__0.Any(pack => pack.Name == "weaponryandenchantments_additions" || pack.Name == "curseddiseases")) return;
            // On an ID collision it warns and adds nothing rather than overwriting the other
            // effect.
            if (SideLoader.References.RPM_EFFECT_PRESETS.ContainsKey(StatusId)) { log.LogWarning("Disintegrate compatibility found another effect using ID " + StatusId + "."); return; }
            // The template is applied and then added to the category's template list; an exception
            // leaves only a warning.
            try { var status = CreateStatus(); category.ApplyTemplate(status); category.Internal_AllCurrentTemplates.Add(status); log.LogInfo("Registered fallback Disintegrate for the weapon hit effects."); }
            catch (Exception e) { log.LogWarning("Could not register fallback Disintegrate. " + e); }
        }

        /// <summary>
        /// Clones Burning with a 20-second lifespan and one-second refresh. Each tick deals 2
        /// ethereal damage, or 3 in the AI list, so twenty ticks give roughly 40 or 60. The family
        /// stacks in parallel with no count limit.
        /// </summary>
        private static SideLoader.SL_StatusEffect CreateStatus()
        {
            return new SideLoader.SL_StatusEffect
            {
                TargetStatusIdentifier = "Burning", NewStatusID = StatusId, StatusIdentifier = StatusName, Name = StatusName,
                Description = "Take Ethereal Damage every second.", Lifespan = 20f, RefreshRate = 1f, Purgeable = true, Priority = 1,
                IgnoreBarrier = true, BuildupRecoverySpeed = 3f, IgnoreBuildupIfApplied = false, AmplifiedStatusIdentifier = "",
                RemoveRequiredStatus = false, NormalizeDamageDisplay = false, DisplayedInHUD = true, IsHidden = false, IsMalusEffect = true,
                DelayedDestroyTime = 0, ActionOnHit = StatusEffect.ActionsOnHit.NONE, FamilyMode = StatusEffect.FamilyModes.NONE,
                BindFamily = new SideLoader.SL_StatusEffectFamily { UID = StatusName, Name = StatusName, StackBehaviour = StatusEffectFamily.StackBehaviors.PARALLEL, MaxStackCount = -1, LengthType = StatusEffectFamily.LengthTypes.INDIVIDUAL },
                PlayFXOnActivation = false, VFXInstantiationType = StatusEffect.FXInstantiationTypes.CHARACTER_ORIGIN, SpecialSFX = GlobalAudioManager.Sounds.None, PlaySpecialFXOnStop = false,
                EffectBehaviour = SideLoader.EditBehaviours.OverrideMergeAdd,
                Effects = new[] { new SideLoader.SL_EffectTransform { TransformName = "Effects", Effects = new SideLoader.SL_Effect[] {
                    new SideLoader.SL_PunctualDamage { SyncType = Effect.SyncTypes.LocalOnly, Damage = new System.Collections.Generic.List<SideLoader.SL_Damage> { new SideLoader.SL_Damage { Damage = 2f, Type = DamageType.Types.Ethereal } }, Damages_AI = new System.Collections.Generic.List<SideLoader.SL_Damage> { new SideLoader.SL_Damage { Damage = 3f, Type = DamageType.Types.Ethereal } } } } } }
            };
        }
    }
    /// <summary>
    /// Runs before SideLoader applies a recipe: corrects one mismatched recipe from one pack and
    /// skips pack recipes that need firearm items with no prefab.
    /// </summary>
    internal static class ElementalArmoryRecipeCompatibility
    {
        private const string Pack = "feykat-ElementalArmoryStormcancerAddon", EmberReverseRecipe = "Ember Handgun TO Pistol Recipe", MistReverseRecipe = "Mist Handgun TO Pistol Recipe";
        /// <summary>
        /// Getter delegates built by Install; BeforeRecipe calls them on every recipe.
        /// </summary>
        private static Func<object, string> packName, fileName; private static ManualLogSource log;
        internal static void Install(ManualLogSource logger)
        {
            Type type = AccessTools.TypeByName("SideLoader.SL_Recipe"); if (type == null) return;
            try
            {
                // Both getters are resolved before patching, so a missing property throws into the
                // catch and no patch is made.
                packName = TemplateProperty(type, "SerializedSLPackName"); fileName = TemplateProperty(type, "SerializedFilename");
                var method = AccessTools.DeclaredMethod(type, "Internal_ApplyRecipe", Type.EmptyTypes); if (method == null) throw new MissingMethodException(type.FullName, "Internal_ApplyRecipe");
                log = logger; new Harmony("Torletra.AetherialEndeavorsFixes.ElementalArmoryRecipes").Patch(method, new HarmonyMethod(typeof(ElementalArmoryRecipeCompatibility), "BeforeRecipe"));
            }
            catch (Exception e) { logger.LogWarning("Elemental Armory recipe compatibility could not start. " + e); }
        }
        private static Func<object, string> TemplateProperty(Type recipe, string name)
        {
            // The properties are looked up on the recipe type's base type; a missing or non-string
            // getter throws.
            var getter = AccessTools.DeclaredPropertyGetter(recipe.BaseType, name); if (getter == null || getter.ReturnType != typeof(string)) throw new MissingMemberException(recipe.BaseType.FullName, name);
            return template => (string)getter.Invoke(template, null);
        }
        /// <summary>
        /// Matches -35099 or the two ten-ID ranges; for example -70152 falls in -70159..-70150.
        /// </summary>
        private static bool IsClassfixesFirearm(int id) { return id == -35099 || (id >= -70159 && id <= -70150) || (id >= -70199 && id <= -70190); }
        /// <summary>
        /// Prefers Ingredient_ItemID, then parses SelectorValue with invariant culture, so "-70152"
        /// gives -70152. Null, non-specific or unparsable ingredients give 0, meaning no item.
        /// </summary>
        private static int SpecificIngredientId(SideLoader.SL_Recipe.Ingredient ingredient)
        {
            if (ingredient == null || ingredient.Type != RecipeIngredient.ActionTypes.AddSpecificIngredient) return 0;
            if (ingredient.Ingredient_ItemID.HasValue) return ingredient.Ingredient_ItemID.Value;
            int id; return int.TryParse(ingredient.SelectorValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id) ? id : 0;
        }
        private static bool BeforeRecipe(SideLoader.SL_Recipe __instance)
        {
            // Returning true lets the original apply the recipe; only Survival recipes from Pack
            // with exactly one non-null result go further.
            if (__instance.StationType != Recipe.CraftingType.Survival || packName(__instance) != Pack || __instance.Ingredients == null || __instance.Results == null || __instance.Results.Count != 1 || __instance.Results[0] == null) return true;
            var result = __instance.Results[0];
            // Matches a recipe whose UID is the Mist name but whose file is the Ember file, with
            // exactly these ingredients and result.
            if (__instance.UID == MistReverseRecipe && fileName(__instance) == EmberReverseRecipe && result.ItemID == -70110 && result.Quantity == 1 && __instance.Ingredients.Count == 2 && SpecificIngredientId(__instance.Ingredients[0]) == -70150 && SpecificIngredientId(__instance.Ingredients[1]) == 6500090)
            {
                // Writes both the ItemID and SelectorValue so either read path sees -70152, and
                // retargets the result to -70112.
                __instance.UID = EmberReverseRecipe; __instance.Ingredients[0].Ingredient_ItemID = -70152; __instance.Ingredients[0].SelectorValue = "-70152"; result.ItemID = -70112;
            }
            // Without the prefab manager nothing can be checked, so the recipe is applied as is.
            var prefabs = ResourcesPrefabManager.Instance; if (prefabs == null) return true;
            // Checks the result first, then the first ingredient in the ranges with no prefab.
            // FirstOrDefault's 0 means none, e.g. a result of -70112 with no prefab makes
            // requiredFirearm -70112.
            int requiredFirearm = IsClassfixesFirearm(result.ItemID) && !prefabs.GetItemPrefab(result.ItemID) ? result.ItemID : __instance.Ingredients.Select(SpecificIngredientId).FirstOrDefault(id => IsClassfixesFirearm(id) && !prefabs.GetItemPrefab(id));
            // Returning false skips Internal_ApplyRecipe for this recipe.
            if (requiredFirearm == 0) return true; log.LogDebug("Optional Elemental Armory recipe skipped: " + __instance.UID + " requires item " + requiredFirearm + "."); return false;
        }
    }
    /// <summary>
    /// Returns the already spawned character instead of spawning a second one when one trainer UID
    /// is spawned again in the Monsoon scene.
    /// </summary>
    internal static class MonsoonLoreWalkerSpawnFix
    {
        /// <summary>
        /// SupportedAssembly is a SHA-256 hex digest compared in Install; any other build of that
        /// assembly leaves Spawn unpatched.
        /// </summary>
        private const string Trainer = "iggy.trainer.lorewalker.monsoon", SupportedAssembly = "aecfd8b2e133b35023a0960bf3226337e43d8562a73a05ac3769730c483670de";
        /// <summary>
        /// Shared by the prefix, postfix and scene-unload handler.
        /// </summary>
        private static Character spawnedTrainer; private static Scene trainerScene;
        internal static void Install(ManualLogSource log)
        {
            try
            {
                // SingleOrDefault throws if two assemblies share the name; the catch turns that
                // into a warning.
                var trainerSet = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(candidate => candidate.GetName().Name == "TrainersOfAurai");
                if (trainerSet == null) return;
                using (var stream = File.OpenRead(trainerSet.Location))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Formats the digest as lowercase hex without dashes to match the constant's
                    // form.
                    string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (hash != SupportedAssembly) return;
                }
                var type = typeof(SideLoader.SL_Character); var patched = AccessTools.DeclaredMethod(type, "Spawn", new[] { typeof(Vector3), typeof(Vector3), typeof(string), typeof(string) });
                if (patched == null || patched.IsStatic || patched.ReturnType != typeof(Character)) throw new MissingMethodException(type.FullName, "Spawn");
                new Harmony("Torletra.AetherialEndeavorsFixes.MonsoonLoreWalker").Patch(patched, new HarmonyMethod(typeof(MonsoonLoreWalkerSpawnFix), "ReuseTrainer"), new HarmonyMethod(typeof(MonsoonLoreWalkerSpawnFix), "RememberTrainer"));
                // ClearTrainer drops the cached character when its scene unloads, so a later visit
                // spawns fresh.
                SceneManager.sceneUnloaded += ClearTrainer; log.LogInfo("Monsoon Lore-Walker Proboina spawn repair ready.");
            }
            catch (Exception e) { log.LogWarning("Monsoon Lore-Walker Proboina spawn repair could not start. " + e); }
        }
        private static bool ReuseTrainer(SideLoader.SL_Character __instance, ref Character __result, out Scene __state)
        {
            // __state stays default unless this is the trainer in the loaded Monsoon scene; the
            // postfix ignores default.
            __state = default(Scene); if (__instance.UID != Trainer) return true; Scene current = SceneManager.GetActiveScene(); if (current.name != "Monsoon" || !current.isLoaded) return true;
            // Same scene and a live cached character: skip Spawn and hand back the cached one.
            if (spawnedTrainer && trainerScene == current) { __result = spawnedTrainer; return false; }
            __state = current; return true;
        }
        /// <summary>
        /// Harmony still runs the postfix when the prefix skipped Spawn, but __state is default
        /// then, so the cache is not overwritten.
        /// </summary>
        private static void RememberTrainer(Character __result, Scene __state) { if (!__result || !__state.IsValid() || !__state.isLoaded) return; spawnedTrainer = __result; trainerScene = __state; }
        /// <summary>
        /// Unloads of other scenes leave the cache intact.
        /// </summary>
        private static void ClearTrainer(Scene scene) { if (scene != trainerScene) return; spawnedTrainer = null; trainerScene = default(Scene); }
    }
}
