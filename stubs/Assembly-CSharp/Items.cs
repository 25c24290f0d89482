// Stand-in for the game's items: Item and its kinds, containers, visuals, recipes and the prefab manager.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Item, container and prefab classes made of settable properties and mostly empty methods.
/// ItemContainer keeps its items in a list and hands out copies and type-filtered lists of it, and
/// ResourcesPrefabManager answers lookups from public dictionaries that callers fill, giving null
/// for any missing key.
/// </summary>
public class EffectSynchronizer : MonoBehaviour
{
    public enum EffectCategories { Normal = 0, Activation = 1, Hit = 2 }
    public void SynchronizeEffects(EffectCategories category) { }
}

public class Item : EffectSynchronizer
{
    Sprite m_itemIcon;
    public int ItemID { get; set; }
    public Character OwnerCharacter { get; set; }
    public bool IsPendingDestroy { get; set; }
    public bool IsBeingTaken { get; set; }
    public ItemVisual CurrentVisual { get; set; }
    public void CastInterrupted() { }
    public void UpdateParentChange(bool _updateNewParent) { }
}

public class Equipment : Item { public List<int> ActiveEnchantmentIDs { get; } = new List<int>(); }

public class Bag : Equipment { public ItemContainer Container { get; set; } }

public class Weapon : Equipment
{
    public enum WeaponType { Sword_1H = 0, Bow = 200 }
    public enum WeaponSlot { MainHand = 0, OffHand = 1 }
    public WeaponType Type;
    public bool SpecialIsZoom { get; set; }
    public bool Imbued { get; set; }
    public List<ImbueEffectPreset> ImbuePresets { get; } = new List<ImbueEffectPreset>();
    public bool HasImbuePreset(ImbueEffectPreset preset) { return ImbuePresets.Contains(preset); }
}

public class DualMeleeWeapon : Weapon { }

public class Throwable : Item { }

public enum WaterType { Clean = 0, Salt = 1, Pond = 2, Profane = 3 }

public class WaterContainer : Item
{
    public WaterType ContainedWater { get; set; }
    public int RemainingUse { get; set; }
    public bool IsEmpty { get { return RemainingUse <= 0; } }
    public void OnUse(Character character) { }
    public void Empty() { RemainingUse = 0; }
    public void Fill(WaterType water) { ContainedWater = water; }
}

public class Skill : Item
{
    public Sprite SkillTreeIcon { get; set; }
    public bool ConsumeResources() { return true; }
}

public class MeleeSkill : Skill { }

public class LevelAttackSkill : Skill { }

public interface ICurrencyHolder { int ContainedSilver { get; } }

public class ItemContainer : MonoBehaviour, ICurrencyHolder
{
    public enum SpecialContainerTypes { None = -1, Stash = 0 }
    int m_changeVersion;
    public List<Item> Items { get; } = new List<Item>();
    public SpecialContainerTypes SpecialType { get; set; } = SpecialContainerTypes.None;
    public Character OwnerCharacter { get; set; }
    public int ContainedSilver { get; set; }
    public List<T> GetItemOfType<T>() { return Items.FindAll(i => i is T).ConvertAll(i => (T)(object)i); }
    public List<Item> GetContainedItems() { return new List<Item>(Items); }
    public void UpdateVersion() { m_changeVersion++; }
    public bool TryMoveCurrency(ICurrencyHolder _from, int _quantity) { return false; }
}

public class ItemStats : MonoBehaviour { Item m_item; }

public class ItemManager : MonoBehaviour
{
    public void PutBackVisual(int itemID, ItemVisual visual) { }
    public static Transform InstantiateVisuals(Item item) { return null; }
    public static Transform InstantiateSpecialVisuals(Item item) { return null; }
}

public class ItemVisual : MonoBehaviour
{
    public int ItemID { get; set; }
    public Item LinkedItem { get; set; }
    public bool IsLinkedToItem(Item item) { return LinkedItem == item; }
    public void AddImbueFX(ImbueStack stack, Weapon weapon) { }
    public void SetTransformParent(Transform parent) { transform.SetParent(parent, false); }
}

public class ItemLanternVisual : ItemVisual { public Light LanternLight { get; set; } }

public class VisualSlot : MonoBehaviour
{
    Item m_currentItem;
    public ItemVisual CurrentVisual { get; set; }
    public void PositionVisuals() { }
    public void PutBackVisuals() { }
}

public class WeaponTrail : MonoBehaviour
{
    Mesh mesh;
    void UpdateTrail() { }
}

public class ImbueStack
{
    public ImbueEffectPreset ImbuedEffectPrefab { get; set; }
    public Transform ImbueFX { get; set; }
    public Transform FXDuplicate { get; set; }
}

public class EffectPreset : MonoBehaviour { public int PresetID { get; set; } }

public class ImbueEffectPreset : EffectPreset { public Transform ImbueFX { get; set; } }

public class Enchantment : EffectPreset { }

public class Recipe : ScriptableObject
{
    public enum CraftingType { Survival = 0, Cooking = 1, Alchemy = 2 }
    public string UID { get; set; }
}

public class RecipeIngredient { public enum ActionTypes { AddSpecificIngredient = 0, AddGenericIngredient = 1 } }

public class EnchantmentRecipe : ScriptableObject { }

public class RecipeManager
{
    Dictionary<string, Recipe> m_recipes = new Dictionary<string, Recipe>();
    public static RecipeManager Instance { get; set; }
}

/// <summary>The prefabs that the game's loading (or a test) registered, looked up by identifier.</summary>
public class ResourcesPrefabManager
{
    public static ResourcesPrefabManager Instance { get; set; }
    public readonly Dictionary<string, StatusEffect> StatusEffectPrefabs = new Dictionary<string, StatusEffect>();
    public readonly Dictionary<int, Item> ItemPrefabs = new Dictionary<int, Item>();
    public readonly Dictionary<int, EffectPreset> EffectPresets = new Dictionary<int, EffectPreset>();
    public StatusEffect GetStatusEffectPrefab(string identifier) { StatusEffect found; return identifier != null && StatusEffectPrefabs.TryGetValue(identifier, out found) ? found : null; }
    public Item GetItemPrefab(int itemID) { Item found; return ItemPrefabs.TryGetValue(itemID, out found) ? found : null; }
    public EffectPreset GetEffectPreset(int presetID) { EffectPreset found; return EffectPresets.TryGetValue(presetID, out found) ? found : null; }
}
