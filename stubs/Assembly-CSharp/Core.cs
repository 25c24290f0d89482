// Stand-in for the game's basic types: UID, Tag, UidSelector, DictionaryExt and the global managers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shared basic types: UID wraps a string that counts as null when empty, and DictionaryExt keeps
/// every added value in a Values list as well as in its map.
/// </summary>
public struct UID
{
    public UID(string value) { Value = value; }
    public string Value { get; }
    public bool IsNull { get { return string.IsNullOrEmpty(Value); } }
    public static explicit operator string(UID uid) { return uid.Value; }
    public override string ToString() { return Value; }
}

public class Tag
{
    public static readonly Tag None = new Tag();
    public string TagName;
    public UID UID { get; set; }
}

public class UidSelector<T>
{
    public T Value { get; set; }
    public static implicit operator T(UidSelector<T> selector) { return selector.Value; }
}

/// <summary>A dictionary whose values are also kept in a list.</summary>
public class DictionaryExt<TKey, TValue>
{
    readonly Dictionary<TKey, TValue> map = new Dictionary<TKey, TValue>();
    public List<TValue> Values { get; } = new List<TValue>();
    public int Count { get { return map.Count; } }
    public void Add(TKey key, TValue value) { map.Add(key, value); Values.Add(value); }
    public bool Remove(TKey key) { TValue value; if (!map.TryGetValue(key, out value)) return false; map.Remove(key); Values.Remove(value); return true; }
    public bool TryGetValue(TKey key, out TValue value) { return map.TryGetValue(key, out value); }
}

public class Global : MonoBehaviour
{
    public static bool IsApplicationClosing { get; set; }
    public static GlobalAudioManager AudioManager { get; set; }
}

public class TagSourceManager : MonoBehaviour { public static TagSourceManager Instance { get; set; } }

public class PlayerSystem : MonoBehaviour { }

public class LockingPoint : MonoBehaviour { }

public class DemoManager { public static bool DemoIsActive { get; set; } }

public class SkillSchool : MonoBehaviour { public Sprite SchoolSigil { get; set; } }
