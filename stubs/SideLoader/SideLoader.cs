// Stand-in for the SideLoader mod: the plugin, its packs, references, serializer, debug console and animations, and the templates (statuses, effects, conditions, recipes, characters, trainers, items, tags, skill trees, drop tables) with the members this package uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BepInEx;
using SideLoader.SLPacks;
using UnityEngine;

namespace SideLoader
{
    [BepInPlugin("com.sinai.SideLoader", "SideLoader", "1.0.0")]
    public class SL : BaseUnityPlugin
    {
        public static event Action OnGameplayResumedAfterLoading;
        public static event Action BeforePacksLoaded;
        public static bool PacksLoaded { get; private set; }
        public static readonly Dictionary<string, SLPack> Packs = new Dictionary<string, SLPack>();
        public static SLPack GetSLPack(string name) { SLPack pack; return name != null && Packs.TryGetValue(name, out pack) ? pack : null; }
        /// <summary>
        /// This stub writes nothing, whereas SideLoader's own SL.LogWarning writes the message to
        /// its log.
        /// </summary>
        public static void LogWarning(string message) { }

        /// <summary>Loads the packs once every plugin has started: tells BeforePacksLoaded, then marks them loaded.</summary>
        void Start() { BeforePacksLoaded?.Invoke(); PacksLoaded = true; }
    }

    public class SLPack
    {
        public string Name { get; set; }
        public Dictionary<string, Texture2D> Texture2D = new Dictionary<string, Texture2D>();
        public Dictionary<string, AssetBundle> AssetBundles = new Dictionary<string, AssetBundle>();
        public AssetBundle LoadAssetBundle(string path) { return AssetBundle.LoadFromFile(path); }
    }

    public static class References
    {
        public static readonly Dictionary<string, StatusEffect> RPM_STATUS_EFFECTS = new Dictionary<string, StatusEffect>();
        public static readonly Dictionary<int, EffectPreset> RPM_EFFECT_PRESETS = new Dictionary<int, EffectPreset>();
    }

    public enum EditBehaviours { NONE = 0, Override = 1, OverrideMergeAdd = 2, Destroy = 3 }

    /// <summary>A template loaded from a pack's file.</summary>
    public abstract class ContentTemplate
    {
        public string SerializedSLPackName { get; set; }
        public string SerializedFilename { get; set; }
    }

    public class SL_StatusEffect : ContentTemplate
    {
        public string TargetStatusIdentifier, StatusIdentifier, Name, Description, AmplifiedStatusIdentifier;
        public int NewStatusID;
        public float? Lifespan, RefreshRate, BuildupRecoverySpeed, DelayedDestroyTime;
        public bool? Purgeable, IgnoreBarrier, IgnoreBuildupIfApplied, RemoveRequiredStatus, NormalizeDamageDisplay, DisplayedInHUD, IsHidden, IsMalusEffect, PlayFXOnActivation, PlaySpecialFXOnStop;
        public int? Priority;
        public StatusEffect.ActionsOnHit? ActionOnHit;
        public StatusEffect.FamilyModes? FamilyMode;
        public SL_StatusEffectFamily BindFamily;
        public StatusEffect.FXInstantiationTypes? VFXInstantiationType;
        public GlobalAudioManager.Sounds? SpecialSFX;
        public EditBehaviours EffectBehaviour;
        public SL_EffectTransform[] Effects;
    }

    public class SL_StatusEffectFamily
    {
        public string UID, Name;
        public StatusEffectFamily.StackBehaviors StackBehaviour;
        public int MaxStackCount;
        public StatusEffectFamily.LengthTypes LengthType;
    }

    public class SL_EffectTransform
    {
        public string TransformName;
        public SL_Effect[] Effects;
        public SL_EffectCondition[] EffectConditions;
        /// <summary>Adds a child named TransformName under the parent.</summary>
        public Transform ApplyToTransform(Transform parent, EditBehaviours behaviour) { var t = new GameObject(TransformName).transform; t.SetParent(parent, false); return t; }
    }

    public abstract class SL_Effect
    {
        public enum EffectCategories { None = 0, Normal = 1, Hit = 2 }
        public Effect.SyncTypes SyncType;
        public EffectCategories OverrideCategory;
    }

    public class SL_AffectHealthParentOwner : SL_Effect { }

    /// <summary>XML readers of the templates, one per type, knowing every effect and condition type.</summary>
    public static class Serializer
    {
        /// <summary>The template, effect and condition types that the readers know; a plugin may register more by setting a new array.</summary>
        public static Type[] SLTypes { get; set; } = typeof(Serializer).Assembly.GetTypes().Where(t => !t.IsAbstract &&
            (typeof(SL_Item).IsAssignableFrom(t) || typeof(SL_Effect).IsAssignableFrom(t) || typeof(SL_EffectCondition).IsAssignableFrom(t))).ToArray();
        static readonly Dictionary<Type, XmlSerializer> xmlCache = new Dictionary<Type, XmlSerializer>();
        public static XmlSerializer GetXmlSerializer(Type type)
        {
            XmlSerializer serializer;
            if (!xmlCache.TryGetValue(type, out serializer)) xmlCache[type] = serializer = new XmlSerializer(type, SLTypes);
            return serializer;
        }
    }

    public class SL_PunctualDamage : SL_Effect { public List<SL_Damage> Damage, Damages_AI; }

    public class SL_PunctualDamageAoE : SL_PunctualDamage { public float Radius; }

    public class SL_AddStatusEffect : SL_Effect
    {
        public string StatusEffect;
        public bool AffectController;
    }

    public class SL_ShootBlast : SL_Effect
    {
        public enum BlastPrefabs { HiddenBonusDamageBlast_Trap = 0 }
        public enum CastPositionType { Local = 0 }
        public enum TargetTypes { Enemies = 0 }
        public BlastPrefabs BaseBlast;
        public CastPositionType CastPosition;
        public Vector3 LocalPositionAdd;
        public TargetTypes TargetType;
        public string TransformName;
        public float Radius, RefreshTime, BlastLifespan, DelayFirstShoot;
        public int InstantiatedAmount, MaxHitTargetCount;
        public bool NoAim, AffectHitTargetCenter, HitOnShoot, IgnoreShooter, IgnoreStop, DontPlayHitSound;
        public SL_EffectTransform[] BlastEffects;
    }

    public class SL_ShootProjectile : SL_Effect
    {
        public string BaseProjectile;
        public SL_EffectTransform[] ProjectileEffects;
    }

    public class SL_PlayVFX : SL_Effect
    {
        public enum VFXPrefabs { TormentBlast_NormalScorch_VfxScorch = 0 }
        /// <summary>The visual prefabs that the game loaded (or a test put in).</summary>
        public static readonly Dictionary<VFXPrefabs, GameObject> VfxSystems = new Dictionary<VFXPrefabs, GameObject>();
        public static GameObject GetVfxSystem(VFXPrefabs prefab) { GameObject found; return VfxSystems.TryGetValue(prefab, out found) ? found : null; }
    }

    public abstract class SL_EffectCondition { public bool CheckOwner; }

    public class SL_HasStatusLevelCondition : SL_EffectCondition { public int CompareLevel; }

    public class SL_Damage
    {
        public float Damage;
        public DamageType.Types Type;
    }

    public class SL_Recipe : ContentTemplate
    {
        public class Ingredient
        {
            public RecipeIngredient.ActionTypes Type;
            public int? Ingredient_ItemID;
            public string SelectorValue;
        }
        public class ItemQty
        {
            public int ItemID;
            public int Quantity;
        }
        public string UID;
        public Recipe.CraftingType StationType;
        public List<Ingredient> Ingredients = new List<Ingredient>();
        public List<ItemQty> Results = new List<ItemQty>();
        /// <summary>
        /// The body is empty here, whereas SideLoader's own method registers the recipe with the
        /// game.
        /// </summary>
        public void Internal_ApplyRecipe() { }
    }

    public class SL_Character
    {
        public string UID;
        /// <summary>
        /// This stub spawns nothing and always returns null, whereas SideLoader's Spawn creates the
        /// character at the given position.
        /// </summary>
        public Character Spawn(Vector3 position, Vector3 rotation, string characterUID, string extraRpcData) { return null; }
    }

    public class SL_CharacterTrainer
    {
        /// <summary>Puts a copy of the trainer template (a registered resource) on the character.</summary>
        public void ApplyToCharacter(Character character, bool fromSave)
        {
            GameObject trainer = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("editor/templates/TrainerTemplate"));
            trainer.transform.SetParent(character.transform, false);
        }
    }

    public class SL_Item
    {
        /// <summary>
        /// No icons are loaded in this stub, whereas SideLoader's method reads them from the pack
        /// folder and sets them on the item.
        /// </summary>
        public void ApplyIconsFromFolder(SLPack pack, string folder, Item item) { }
        public int Target_ItemID, New_ItemID;
        public string SLPackName, Name;
        public EditBehaviours EffectBehaviour;
        public SL_EffectTransform[] EffectTransforms;

        /// <summary>Applies the template to the item prefab registered under New_ItemID: adds its effect groups, then calls OnLateApply with the item.</summary>
        public void ApplyActualTemplate()
        {
            Item item = ResourcesPrefabManager.Instance == null ? null : ResourcesPrefabManager.Instance.GetItemPrefab(New_ItemID);
            if (!item) return;
            foreach (SL_EffectTransform group in EffectTransforms ?? new SL_EffectTransform[0]) group.ApplyToTransform(item.transform, EffectBehaviour);
            OnLateApply(new object[] { item });
        }

        /// <summary>Runs after the template is applied; args[0] is the item.</summary>
        protected virtual void OnLateApply(object[] args) { }
    }

    public class SL_Skill : SL_Item { public float Cooldown, ManaCost; }

    public class SL_AttackSkill : SL_Skill { }

    public class SL_MeleeSkill : SL_AttackSkill { }

    public class SL_LevelAttackSkill : SL_AttackSkill { }

    /// <summary>Animation clips from the packs' asset bundles, and the copying of their events.</summary>
    public static class CustomAnimations
    {
        public static AnimationClip GetClipFromSLPack(string packName, string bundleName, string clipName)
        {
            SLPack pack = SL.GetSLPack(packName);
            AssetBundle bundle;
            return pack != null && bundleName != null && pack.AssetBundles.TryGetValue(bundleName, out bundle) && bundle ? bundle.LoadAsset<AnimationClip>(clipName) : null;
        }

        /// <summary>Adds the source clip's events to the target clip's.</summary>
        public static void CopyAnimationEvents(AnimationClip source, AnimationClip target)
        {
            target.events = (target.events ?? new AnimationEvent[0]).Concat(source.events ?? new AnimationEvent[0]).ToArray();
        }
    }

    public static class CustomItemVisuals
    {
        /// <summary>
        /// Nothing is set in this stub, whereas SideLoader's method links the sprite to the item's
        /// icon.
        /// </summary>
        public static void SetSpriteLink(Item item, Sprite sprite, bool skillTree) { }
    }

    /// <summary>The tags that SL_TagDefinition.CreateTag made, by name.</summary>
    public static class CustomTags
    {
        internal static readonly Dictionary<string, Tag> Created = new Dictionary<string, Tag>();
        /// <summary>
        /// The logging flag is ignored here, whereas SideLoader's GetTag logs a warning for an
        /// unknown tag when it is true.
        /// </summary>
        public static Tag GetTag(string name, bool logging) { Tag found; return name != null && Created.TryGetValue(name, out found) ? found : Tag.None; }
    }

    public class SL_TagDefinition
    {
        public string TagName, OptionalTagUID;
        public void CreateTag() { CustomTags.Created[TagName] = new Tag { TagName = TagName, UID = new UID(string.IsNullOrEmpty(OptionalTagUID) ? Guid.NewGuid().ToString("N") : OptionalTagUID) }; }
    }

    public class SL_SkillTree
    {
        public string UID, Name, SigilIconName, SLPackName;
        public Sprite Sigil;
        public List<SL_SkillRow> SkillRows = new List<SL_SkillRow>();
        /// <summary>
        /// CreateSchool and ApplyRows have empty bodies here, whereas SideLoader's build the skill
        /// tree's school and its rows of slots.
        /// </summary>
        public void CreateSchool() { }
        public void ApplyRows(int index) { }
    }

    public class SL_AddBoonEffect : SL_AddStatusEffect { public string AmplifiedEffect; }

    public class SL_AffectStat : SL_Effect
    {
        public string Stat_Tag;
        public float AffectQuantity, Duration;
        public bool IsModifier;
        public string[] Tags;
    }

    public class SL_SkillRow
    {
        public int RowIndex;
        public List<SL_SkillSlot> Slots = new List<SL_SkillSlot>();
    }

    public class SL_SkillSlot
    {
        public int ColumnIndex, SkillID, SilverCost;
        public bool Breakthrough;
        public Vector2 RequiredSkillSlot;
    }

    public class SL_ItemSource { public string IdentifierName; }

    public class SL_DropTableAddition : SL_ItemSource
    {
        public List<string> SelectorTargets = new List<string>();
        public List<string> DropTableUIDsToAdd = new List<string>();
        public void GenerateItems(Transform container) { }
    }

    public class SL_DropTable { public static readonly Dictionary<string, SL_DropTable> s_registeredTables = new Dictionary<string, SL_DropTable>(); }
}

namespace SideLoader.SLPacks
{
    public abstract class SLPackCategory { }

    /// <summary>
    /// Nothing is loaded in this stub, whereas SideLoader's manager loads that category's content
    /// from each pack.
    /// </summary>
    public static class SLPackManager { public static void LoadPackCategory(List<SLPack> packs, SLPackCategory category) { } }
}

namespace SideLoader.SLPacks.Categories
{
    public class StatusCategory : SLPackCategory
    {
        public List<SL_StatusEffect> Internal_AllCurrentTemplates = new List<SL_StatusEffect>();
        /// <summary>
        /// Nothing is applied in this stub, whereas SideLoader's category builds the status effect
        /// from the template.
        /// </summary>
        public void ApplyTemplate(SL_StatusEffect template) { }
    }

    public class Texture2DCategory : SLPackCategory
    {
        /// <summary>
        /// No file is read and nothing is cached here, whereas SideLoader's method loads the
        /// texture from the file into the cache.
        /// </summary>
        public void LoadTexture(SLPack pack, Dictionary<string, Texture2D> cache, string directory, string filePath, bool addGlobal) { }
    }
}

namespace SideLoader.UI.Modules
{
    /// <summary>The debug console: its input field shows the messages logged before it was built, newest first.</summary>
    public class DebugConsole
    {
        public static List<string> s_preInitMessages = new List<string>();
        public UnityEngine.UI.InputField input;

        public DebugConsole(GameObject parent)
        {
            ConstructUI(parent);
            string text = "";
            for (int i = s_preInitMessages.Count - 1; i >= 0; i--) text += (text.Length == 0 ? "" : "\r\n") + s_preInitMessages[i];
            input.text = text;
        }

        void ConstructUI(GameObject parent)
        {
            input = new GameObject("input").AddComponent<UnityEngine.UI.InputField>();
            input.transform.SetParent(parent.transform, false);
        }
    }
}
