// Stand-in for the game's characters: Character, its stats, inventory, equipment, quick slots, UI, camera, controls and AI, and their managers.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Character types made of settable properties and empty methods, plus a few working bodies:
/// CharacterManager finds characters through a DictionaryExt and returns the first local player as
/// world host, recipe knowledge keeps learned UIDs without duplicates, TakeAllContent reparents a
/// container's items into the pouch and empties the container, and Aim reads held button names from
/// a static per-player map.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Factions { Narcomancers = 0, Player = 1 }

    GameObject m_castingEventReceiver;
    Skill m_lastUsedSkill;
    string m_nameLocKey;

    public UID UID { get; set; }
    public string Name { get; set; }
    public bool IsLocalPlayer { get; set; }
    public bool Initialized { get; set; }
    public bool IsAI { get; set; }
    public bool Alive { get; set; } = true;
    public bool IsDead { get; set; }
    public bool IsUndyingDead { get; set; }
    public bool IsStartInitDone { get; set; }
    public bool InLocomotion { get; set; }
    public bool LocomotionCast { get; set; }
    public bool Blocking { get; set; }
    public bool LanternIKOff { get; set; }
    public Factions Faction { get; set; }
    public PlayerSystem OwnerPlayerSys { get; set; }
    public PhotonView photonView { get; set; }
    public CharacterInventory Inventory { get; set; }
    public CharacterStats Stats { get; set; }
    public StatusEffectManager StatusEffectMngr { get; set; }
    public CharacterQuickSlotManager QuickSlotMngr { get; set; }
    public CharacterControl CharacterControl { get; set; }
    public CharacterUI CharacterUI { get; set; }
    public CharacterCamera CharacterCamera { get; set; }
    public LockingPoint LockingPoint { get; set; }
    public Vector3 UIBarPosition { get; set; }
    public Weapon CurrentWeapon { get; set; }
    public Weapon LeftHandWeapon { get; set; }
    public Equipment LeftHandEquipment { get; set; }
    public ItemContainer Stash { get; set; }

    public void SpellCast() { }
    public void AddCombatEngagement(Character other) { }
    public void ReceiveDamage(float damage, Vector3 hitDir, bool fromWeapon) { }
}

public class CharacterStats : MonoBehaviour
{
    Character m_character;
    Stat m_detectability = new Stat();
    Stat m_visualDetectability = new Stat();
    bool m_delayedApplyCoopStats;

    public float CurrentMana { get; set; }
    public float CurrentHealth { get; set; }
    public void RestaureMana(Tag[] tags, float amount) { CurrentMana += amount; }
    public void UpdateEquipmentStats() { }
    public void ApplyCoopStats() { }
    public float GetMitigatedImpact(Tag[] tags, float impact, bool ignoreResistance) { return impact; }
    void OnEnable() { }
    void Update() { }
}

public class Stat
{
    public List<StatStack> Stacks { get; } = new List<StatStack>();
    public StatStack AddStack(StatStack stack, bool update) { Stacks.Add(stack); return stack; }
    public void Update() { }
}

public class StatStack
{
    /// <summary>A lifespan of -1 lasts until the stack is stopped.</summary>
    public StatStack(string sourceID, float lifespan, float value) { SourceID = sourceID; Lifespan = lifespan; Value = value; }
    public string SourceID { get; }
    public float Value { get; }
    public float Lifespan { get; }
    public bool Stopped { get; private set; }
    public void Stop() { Stopped = true; }
}

public class CharacterCamera : MonoBehaviour
{
    public Camera CameraScript { get; set; }
    public bool InZoomMode { get; set; }
}

public class CharacterUI : MonoBehaviour
{
    public enum MenuScreens { Stash = 0, Inventory = 1 }
    public StashPanel StashPanel { get; set; }
    public MenuScreens? DisplayedMenu { get; set; }
    public bool GetIsMenuDisplayed(MenuScreens menu) { return DisplayedMenu == menu; }
    public void ShowInfoNotification(string text) { }
}

public class StashPanel : MonoBehaviour { public ItemContainer Stash { get; set; } }

public class CharacterManager : MonoBehaviour
{
    public static CharacterManager Instance { get; set; }
    public DictionaryExt<string, string> PlayerCharacters { get; } = new DictionaryExt<string, string>();
    public DictionaryExt<string, Character> Characters { get; } = new DictionaryExt<string, Character>();
    public Character GetCharacter(string uid) { Character c; return uid != null && Characters.TryGetValue(uid, out c) ? c : null; }
    public Character GetFirstLocalCharacter() { return Characters.Values.Find(c => c && c.IsLocalPlayer); }
    public Character GetWorldHostCharacter() { return GetFirstLocalCharacter(); }
    public void ClearAllCharacters() { }
    public void OnAllPlayersDoneLoading() { }
}

public class CharacterKnowledge : MonoBehaviour { Character m_character; }

public class CharacterRecipeKnowledge : CharacterKnowledge
{
    readonly List<string> learned = new List<string>();
    bool m_recipeLoaded;
    public bool IsRecipeLearned(string uid) { return learned.Contains(uid); }
    public void LearnRecipe(Recipe recipe) { if (!learned.Contains(recipe.UID)) learned.Add(recipe.UID); }
    public void LoadRecipe() { m_recipeLoaded = true; }
    public List<string> GetLearnedItemUIDs() { return new List<string>(learned); }
}

public class CharacterQuestKnowledge : CharacterKnowledge
{
    public List<int> LearnedItemIDs { get; } = new List<int>();
    public bool IsItemLearned(int itemID) { return LearnedItemIDs.Contains(itemID); }
}

public class CharacterSkillKnowledge : CharacterKnowledge { }

public class CharacterInventory : MonoBehaviour
{
    public CharacterRecipeKnowledge RecipeKnowledge { get; set; }
    public CharacterQuestKnowledge QuestKnowledge { get; set; }
    public CharacterSkillKnowledge SkillKnowledge { get; set; }
    public CharacterEquipment Equipment { get; set; }
    public ItemContainer Pouch { get; set; }
    public Bag EquippedBag { get; set; }
    /// <summary>Moves every item of the container into the pouch; false when there is nothing to take.</summary>
    public bool TakeAllContent(ItemContainer _container, bool playSound)
    {
        if (!_container || !Pouch || _container.Items.Count == 0) return false;
        foreach (var item in _container.GetContainedItems()) { item.transform.SetParent(Pouch.transform, false); Pouch.Items.Add(item); }
        _container.Items.Clear();
        return true;
    }
}

public class EquipmentSlot : MonoBehaviour
{
    public enum EquipmentSlotIDs { Back = 0, Chest = 1, Helmet = 2, Foot = 3, RightHand = 4, LeftHand = 5 }
    public EquipmentSlotIDs SlotType { get; set; }
    public Equipment EquippedItem { get; set; }
}

public class CharacterEquipment : MonoBehaviour
{
    public EquipmentSlot[] EquipmentSlots { get; set; }
    public Equipment GetEquippedItem(EquipmentSlot.EquipmentSlotIDs slot) { var s = EquipmentSlots?[(int)slot]; return s ? s.EquippedItem : null; }
}

public class QuickSlot : MonoBehaviour { public Item ActiveItem { get; set; } }

public class CharacterQuickSlotManager : MonoBehaviour
{
    QuickSlot[] m_quickSlots = new QuickSlot[0];
    public int QuickSlotCount { get { return m_quickSlots.Length; } }
    public QuickSlot GetQuickSlot(int index) { return m_quickSlots[index]; }
    public void SetQuickSlot(int index, Item item, bool everyQuickSlot) { m_quickSlots[index].ActiveItem = item; }
}

public class RewiredInputs : MonoBehaviour
{
    public bool Initialized { get; set; }
    public HashSet<string> HeldButtons { get; } = new HashSet<string>();
    public bool GetButton(string action) { return HeldButtons.Contains(action); }
}

public static class ControlsInput
{
    public enum GameplayActions { Aim = 0, Attack = 1 }
    static Dictionary<int, RewiredInputs> m_playerInputManager = new Dictionary<int, RewiredInputs>();
    public static string GetGameplayActionName(GameplayActions action) { return action.ToString(); }
    public static bool Aim(int playerID) { RewiredInputs input; return m_playerInputManager.TryGetValue(playerID, out input) && input.GetButton(GetGameplayActionName(GameplayActions.Aim)); }
}

public class SplitPlayer
{
    public Character AssignedCharacter { get; set; }
    public int RewiredID { get; set; }
    public Camera CameraScript { get; set; }
    public CharacterUI CharUI { get; set; }
}

public class SplitScreenManager : MonoBehaviour
{
    public enum SplitType { Horizontal = 0, Vertical = 1 }
    public static SplitScreenManager Instance { get; set; }
    public List<SplitPlayer> LocalPlayers { get; } = new List<SplitPlayer>();
    public int LocalPlayerCount { get { return LocalPlayers.Count; } }
    public SplitType CurrentSplitType { get; set; }
    public void RemoveLocalPlayer(SplitPlayer player, string reason) { LocalPlayers.Remove(player); }
}

public class CharacterControl : MonoBehaviour { }

public class LocalCharacterControl : CharacterControl
{
    Character m_character;
    void UpdateWeapon() { }
}

public class CharacterAI : CharacterControl
{
    NavMeshAgent m_navMeshAgent;
    void ClearMovementData() { }
    void Update() { }
    void OnEnable() { }
    void OnDisable() { }
    void OnDestroy() { }
}

public class AIState : MonoBehaviour { CharacterAI m_characterAI; }

public class AISCombatMelee : AIState
{
    AIPositioning m_positioningModule;
    /// <summary>The state's configured module; Init makes the state's own instance from it.</summary>
    public AIPositioning PositioningModule { get; set; }
    public void Init(CharacterAI ai)
    {
        if (PositioningModule == null) m_positioningModule = ScriptableObject.CreateInstance<AIPositioning>();
        else m_positioningModule = ScriptableObject.CreateInstance(PositioningModule.GetType()) as AIPositioning;
    }
}

public class AIPositioning : ScriptableObject { }
