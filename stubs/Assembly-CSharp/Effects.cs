// Stand-in for the game's effects and statuses: Effect and its kinds, conditions, StatusEffect, StatusData, the status manager, damage, projectiles and visual effects.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Effect, status and projectile classes that mostly carry settable properties with empty or
/// fixed-result methods. StatusEffectManager alone keeps state: it stores each added status under a
/// new GUID-based UID and answers name and age queries by searching those values for a matching
/// IdentifierName, without using the age argument.
/// </summary>
public class EffectTypeSelector { }

public class Effect : MonoBehaviour
{
    public enum SyncTypes { LocalOnly = 0, OwnerSync = 1, MasterSync = 2 }
    EffectTypeSelector m_effectType;
    public EffectTypeSelector EffectType { get { return m_effectType; } }
    public EffectSynchronizer SourceSynchronizer { get; set; }
    public Character OwnerCharacter { get; set; }
    public Character SourceCharacter { get; set; }
    public Item ParentItem { get; set; }
}

public class AddStatusEffect : Effect { public StatusEffect Status; }

public class RemoveStatusEffect : Effect
{
    public enum RemoveTypes { StatusSpecific = 0, StatusType = 1, StatusFamily = 2, NegativeStatuses = 3 }
    public RemoveTypes CleanseType { get; set; }
    public StatusEffect StatusEffect { get; set; }
}

public class AddStatusEffectRandom : AddStatusEffect
{
    public StatusEffect[] Statuses { get; set; }
    public VFXSystem[] VfxSystems;
    protected void ActivateLocally(Character affected, object[] infos) { }
}

public class ReduceStatusLevel : Effect { protected void ActivateLocally(Character affected, object[] infos) { } }

public class WeaponDamage : Effect
{
    public DamageType.Types OverrideDType { get; set; }
    public float WeaponDamageMult { get; set; } = 1;
    public float WeaponKnockbackMult { get; set; } = 1;
    public float Knockback { get; set; }
    public bool ForceOnlyLeftHand { get; set; }
    public DamageList DealHit(Character target) { return new DamageList(); }
}

public class Blast : MonoBehaviour
{
    public float Radius { get; set; }
    public int MaxHitTargetCount { get; set; }
    public EffectSynchronizer SourceSynchronizer { get; set; }
    public Effect ParentEffect { get; set; }
    protected void PerformHit(List<Hitbox> hitboxes, int hitCount) { }
}

public class ShootBlast : Effect
{
    public Blast BaseBlast { get; set; }
    public Vector3 LocalCastPositionAdd { get; set; }
    protected void ActivateLocally(Character affected, object[] infos) { }
}

public class ShootProjectile : Effect
{
    Projectile m_lastShotProjectile;
    protected void PerformShootProjectile(Character affected, Vector3 position, Vector3 direction, float angle, string targetUID) { }
}

public class PlayVFX : Effect
{
    public GameObject VFX { get; set; }
    public bool VfxAlreadyInst { get; set; }
    void StartInit() { }
}

public class ImbueWeapon : Effect
{
    public ImbueEffectPreset ImbuedEffect { get; set; }
    public Weapon.WeaponSlot AffectSlot { get; set; }
    protected bool TryTriggerConditions() { return true; }
}

public class Hitbox : MonoBehaviour { }

public class VFXSystem : MonoBehaviour { public void Play(Character target, Character source) { } }

public class VFXFadeLight : MonoBehaviour { IEnumerator FadeRoutine(Light light) { yield break; } }

public class EffectCondition : MonoBehaviour { public bool Inverse { get; set; } }

public class StatusEffectCondition : EffectCondition
{
    public StatusEffect StatusEffectPrefab { get; set; }
    protected bool CheckIsValid(Character target) { return false; }
}

public class StatusEffectSelector
{
    public enum Types { Status = 0, Selector = 1 }
    public Types Type { get; set; }
    public StatusEffect StatusEffect { get; set; }
}

public class HasStatusEffectEffectCondition : EffectCondition
{
    public bool Invert { get; set; }
    public bool CheckOwner { get; set; }
    public float DiseaseAge { get; set; }
    public StatusEffectSelector StatusEffect { get; set; }
    protected bool CheckIsValid(Character target) { return false; }
}

public class ImbueEffectORCondition : EffectCondition
{
    public bool Invert { get; set; }
    public bool AnyImbue { get; set; }
    public Weapon.WeaponSlot WeaponToCheck { get; set; }
    public ImbueEffectPreset[] ImbueEffectPresets { get; set; }
    protected bool CheckIsValid(Character target) { return false; }
}

public class EffectSignature : ScriptableObject { public List<Effect> Effects { get; set; } = new List<Effect>(); }

public class StatusData
{
    public struct EffectData { public string[] Data { get; set; } }
    public EffectData[] EffectsData { get; set; }
    public EffectSignature EffectSignature { get; set; }
}

public class StatusEffect : MonoBehaviour
{
    public enum ActionsOnHit { NONE = 0 }
    public enum FamilyModes { NONE = 0, Bind = 1, Reference = 2 }
    public enum FXInstantiationTypes { CHARACTER_ORIGIN = 0 }
    Transform m_fxTrans;
    StatusData.EffectData[] m_totalData;
    public string IdentifierName { get; set; }
    public string StatusName { get; set; }
    public StatusEffect AmplifiedStatus { get; set; }
    public StatusData StatusData { get; set; }
    public UID UID { get; set; }
    public bool IsActive { get; set; }
    public void Activate(Character affected, bool fromAmplification) { IsActive = true; }
    protected void CompileData(StatusData data) { }
}

public class Disease : StatusEffect { }

public class StatusEffectFamily
{
    public enum StackBehaviors { PARALLEL = 0, Override = 1, IndependantUnique = 2 }
    public enum LengthTypes { INDIVIDUAL = 0, SHARED = 1 }
}

public class StatusEffectManager : MonoBehaviour
{
    Character m_character;
    DictionaryExt<UID, StatusEffect> m_statuses = new DictionaryExt<UID, StatusEffect>();
    Action<StatusEffect> onStatusActivated;
    public StatusEffect GetStatusEffectOfName(string identifier) { return m_statuses.Values.Find(s => s && s.IdentifierName == identifier); }
    public bool HasStatusOfAge(StatusEffect status, float age) { return status && GetStatusEffectOfName(status.IdentifierName); }
    public bool HasStatusOfAge(string identifier, float age) { return GetStatusEffectOfName(identifier); }
    public StatusEffect AddStatusEffect(StatusEffect status, Character dealer) { return AddStatusEffect(status, dealer, null); }
    public StatusEffect AddStatusEffect(StatusEffect status, Character dealer, string[] data) { m_statuses.Add(new UID(Guid.NewGuid().ToString()), status); return status; }
    public void AddStatusEffect(string identifier, string[] data) { }
    void ProcessUpdate() { }
    IEnumerator DelayedStatusActivation(StatusEffect _status) { yield break; }
}

public class DamageList { public float TotalDamage { get; set; } }

public class DamageType { public enum Types { Ethereal = 0, Fire = 1, Physical = 2, Decay = 3, Electric = 4, Frost = 5 } }

public class Projectile : MonoBehaviour
{
    float m_currentLifespan;
    SoundPlayer m_shootSound;
    SoundPlayer m_travelSound;
    public float Lifespan { get; set; }
    protected void Explode(Collider collider, Vector3 hitPoint, Vector3 hitDir, bool blocked) { }
    protected void EndLife() { }
}

public class PhysicProjectile : Projectile { public bool OnlyExplodeOnLayers { get; set; } }

public class RaycastProjectile : Projectile
{
    public bool Homing { get; set; }
    public bool MultiTarget { get; set; }
    public void Shoot(Vector3 position, Vector3 direction, Vector3 targetPos, float angle, Character owner, string targetUID) { }
}

public class SoundPlayer : MonoBehaviour
{
    public bool Playing { get; private set; }
    public void Stop(bool immediate) { Playing = false; }
}
