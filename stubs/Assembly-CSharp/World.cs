// Stand-in for the game's world and session types: interactions, traps, level loading, audio, defeat scenarios, saves, shops, the map and the item and status displays.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// World, session and UI classes made mostly of properties and empty methods. The few bodies only
/// set flags or store the argument they get, and PrepareInstance names each new SaveInstance path
/// from the current local time, down to the second.
/// </summary>
public class EventActivator : MonoBehaviour
{
    UID m_uid;
    bool m_uidRegistered;
    public UID UID { get { return m_uid; } }
    public void RegisterUID() { m_uidRegistered = true; }
}

public class InteractionActivator : EventActivator
{
    public bool IsSavable { get; set; }
    void OnActivateBasicInteraction(Character character, int toggle) { }
}

public class InteractionActivatorCommutator : InteractionActivator { }

public class InteractionTriggerBase : MonoBehaviour
{
    UID m_UID;
    bool m_uidRegistered;
    public UID Uid { get { return m_UID; } }
    public void RegisterUID() { m_uidRegistered = true; }
}

public interface IInteraction
{
    void Activate(Character character);
    void Activate(Character character, int toggle);
}

public class GatherableInteraction : MonoBehaviour { public void Activate(Character character) { } }

public class DeployableTrap : MonoBehaviour
{
    Collider m_detectCollider;
    void ProcessFirstUpdate() { m_detectCollider.enabled = true; }
}

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance { get; set; }
    public bool IsOverallLoadingDone { get; set; }
    public bool IsGameplayLoading { get; set; }
    public bool InLoading { get; set; }
    void BaseLoadLevel(int spawnPoint, float timeOffset, bool save) { }
    IEnumerator FinalizeRestart() { yield break; }
    public void OnPhotonPlayerConnected(PhotonPlayer player) { }
    public void UnPauseGameplay(string identifier) { }
}

public class NetworkInstantiateManager : MonoBehaviour
{
    public static NetworkInstantiateManager Instance { get; set; }
    public PhotonView photonView { get; set; }
    public bool InstantiationDataReceived { get; set; }
    public void RequestInstantiationData() { }
    void SendInstantiationData(string scene, int version, string data1, string data2, string data3) { InstantiationDataReceived = true; }
    void SendNewPlayerHasConnected(int playerID, PhotonMessageInfo info) { }
}

public class GlobalAudioManager : MonoBehaviour
{
    public enum Sounds { None = 0 }
    DictionaryExt<Sounds, List<SplitableSoundSource>> m_soundInstances = new DictionaryExt<Sounds, List<SplitableSoundSource>>();
    public bool SplitActive { get; set; }
    void Awake() { }
    void OnDestroy() { }
}

public class SplitableSoundSource : MonoBehaviour
{
    bool m_split;
    public DictionaryExt<int, AudioSource> RealSoundsPerListener { get; } = new DictionaryExt<int, AudioSource>();
}

public class AmbienceSound : MonoBehaviour { void OnSoundLoaded() { } }

public class SEScreenSpaceShadows : MonoBehaviour
{
    Light sun;
    bool sunInitialized;
    void OnPreRender() { }
}

public class DefeatScenariosManager : MonoBehaviour
{
    DefeatScenariosContainer m_scerariosContainer;
    bool m_loadedSceneForDefeat;
    public void LoadSaveData(string data) { }
    void ContainerReady(DefeatScenariosContainer container) { m_scerariosContainer = container; }
}

public class DefeatScenariosContainer : MonoBehaviour
{
    RandomTable m_eventChances;
    public string LoadedData { get; private set; }
    public void LoadEventSaveData(string data) { LoadedData = data; }
}

public class RandomTable { List<float> m_chances = new List<float>(); }

public class QuestEventReference { public string EventUID { get; set; } }

public class SaveInstance
{
    public string SaveID { get; set; }
    public string InstancePath;
}

public class CharacterSaveInstanceHolder
{
    SaveInstance m_currentSaveInstance;
    public void PrepareInstance(bool newSave, bool backup) { m_currentSaveInstance = new SaveInstance { InstancePath = DateTime.Now.ToString("yyyyMMddHHmmss") }; }
}

public class SaveManager : MonoBehaviour { public static string GetSavePath() { return "SaveGames"; } }

public class Merchant : MonoBehaviour { }

public class ShopMenu : MonoBehaviour
{
    public Merchant OpenMerchant { get; set; }
    void DelayedFocus() { }
}

public class MapDisplay : MonoBehaviour
{
    List<MapMarkerSimpleDisplay> m_staticMarkers = new List<MapMarkerSimpleDisplay>();
    public static MapDisplay Instance { get; set; }
    public RectTransform MarkerTextHolder { get; set; }
    void Clear() { }
}

public class MapMarkerSimpleDisplay : MonoBehaviour
{
    public RectTransform SeperateHolder { get; set; }
    public Text TextHolder { get; set; }
    void AppliedPos() { }
}

public class StatusEffectPanel : MonoBehaviour { Dictionary<string, StatusEffectIcon> m_statusIcons = new Dictionary<string, StatusEffectIcon>(); }

public class StatusEffectIcon : MonoBehaviour { Graphic m_icon; }

public class ItemDetailsDisplay : MonoBehaviour
{
    ItemDisplay itemDisplay;
    public Character LocalCharacter { get; set; }
    public bool HasInfo { get; set; }
    string GetTemporaryDesc() { return null; }
    void RefreshDetails() { }
}

public class ContainerDisplay : MonoBehaviour { public ItemContainer ReferencedContainer { get; set; } }

public class ItemDisplay : MonoBehaviour
{
    public Item RefItem { get; set; }
    public Character LocalCharacter { get; set; }
    public ContainerDisplay ParentDisplay { get; set; }
    public void TryTakeItem() { }
    public void TryMoveTo(ItemContainer container) { }
    void OnConfirmMoveStackTo(int quantity, ItemContainer container) { }
}

public class ItemGroupDisplay : ItemDisplay
{
    public List<Item> GrouppedItems { get; } = new List<Item>();
    public new void TryTakeItem() { }
    public new void TryMoveTo(ItemContainer container) { }
    public void TryMoveTo(ItemContainer container, int quantity) { }
    void OnConfirmMoveStackTo(int quantity, ItemContainer container) { }
    void OnConfirmTakeItems(int quantity) { }
}

public class SliderMessagePanel : MonoBehaviour
{
    public void Show(string message, int min, int max, float startValue, UnityAction<int> onConfirm, UnityAction onCancel) { }
}
