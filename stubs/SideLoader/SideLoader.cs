// Stand-in for the SideLoader mod: the plugin, its packs, references and the templates (statuses, effects, recipes, characters, items, tags, skill trees, drop tables) with the members this package uses.
using System;
using System.Collections.Generic;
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
        public static readonly Dictionary<string, SLPack> Packs = new Dictionary<string, SLPack>();
        public static SLPack GetSLPack(string name) { SLPack pack; return name != null && Packs.TryGetValue(name, out pack) ? pack : null; }
        public static void LogWarning(string message) { }
    }

    public class SLPack
    {
        public string Name { get; set; }
        public Dictionary<string, Texture2D> Texture2D = new Dictionary<string, Texture2D>();
        public AssetBundle LoadAssetBundle(string path) { return AssetBundle.LoadFromFile(path); }
    }

    public static class References
    {
        public static readonly Dictionary<string, StatusEffect> RPM_STATUS_EFFECTS = new Dictionary<string, StatusEffect>();
        public static readonly Dictionary<int, EffectPreset> RPM_EFFECT_PRESETS = new Dictionary<int, EffectPreset>();
    }

    public enum EditBehaviours { NONE = 0, Override = 1, OverrideMergeAdd = 2 }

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
        /// <summary>Adds a child named TransformName under the parent.</summary>
        public Transform ApplyToTransform(Transform parent, EditBehaviours behaviour) { var t = new GameObject(TransformName).transform; t.SetParent(parent, false); return t; }
    }

    public abstract class SL_Effect { public Effect.SyncTypes SyncType; }

    public class SL_AffectHealthParentOwner : SL_Effect { }

    public static class Serializer { public static XmlSerializer GetXmlSerializer(Type type) { return new XmlSerializer(type); } }

    public class SL_PunctualDamage : SL_Effect { public List<SL_Damage> Damage, Damages_AI; }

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
        public void Internal_ApplyRecipe() { }
    }

    public class SL_Character
    {
        public string UID;
        public Character Spawn(Vector3 position, Vector3 rotation, string characterUID, string extraRpcData) { return null; }
    }

    public class SL_Item
    {
        public void ApplyIconsFromFolder(SLPack pack, string folder, Item item) { }
        public int Target_ItemID, New_ItemID;
        public string SLPackName, Name;
        public SL_EffectTransform[] EffectTransforms;
    }

    public class SL_Skill : SL_Item { }

    public class SL_AttackSkill : SL_Skill { }

    public static class CustomItemVisuals
    {
        public static void SetSpriteLink(Item item, Sprite sprite, bool skillTree) { }
    }

    /// <summary>The tags that SL_TagDefinition.CreateTag made, by name.</summary>
    public static class CustomTags
    {
        internal static readonly Dictionary<string, Tag> Created = new Dictionary<string, Tag>();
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
        public void CreateSchool() { }
    }

    public class SL_AddBoonEffect : SL_Effect { public string StatusEffect, AmplifiedEffect; }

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

    public static class SLPackManager { public static void LoadPackCategory(List<SLPack> packs, SLPackCategory category) { } }
}

namespace SideLoader.SLPacks.Categories
{
    public class StatusCategory : SLPackCategory
    {
        public List<SL_StatusEffect> Internal_AllCurrentTemplates = new List<SL_StatusEffect>();
        public void ApplyTemplate(SL_StatusEffect template) { }
    }

    public class Texture2DCategory : SLPackCategory
    {
        public void LoadTexture(SLPack pack, Dictionary<string, Texture2D> cache, string directory, string filePath, bool addGlobal) { }
    }
}
