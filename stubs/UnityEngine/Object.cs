// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, with Unity's null and hierarchy rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>A destroyed or missing Object tests false and equals null.</summary>
    public class Object
    {
        static int lastId;
        static readonly List<Object> live = new List<Object>();
        int id;
        string ownName;
        internal bool destroyed;

        public Object() { Register(); }
        void Register() { id = ++lastId; destroyed = false; lock (live) live.Add(this); }

        public string name { get { return this is Component c && c.attached != null ? c.attached.name : ownName; } set { if (this is Component c && c.attached != null) c.attached.name = value; else ownName = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !this; }
        public override int GetHashCode() { return id; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static bool operator ==(Object a, Object b) { return !a || !b ? !a && !b : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        /// <summary>Marks the object destroyed; a game object takes its components and children with it.</summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            // Destruction takes effect at once in this stub, so the object tests false right away,
            // while Unity's Destroy waits until the end of the current frame.
            o.destroyed = true;
            lock (live) live.Remove(o);
            if (o is GameObject go) { foreach (var c in go.components.ToArray()) Destroy(c); foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject); }
            else if (o is Component c && c.attached != null) c.attached.components.Remove(c);
        }
        public static void DestroyImmediate(Object o) { Destroy(o); }
        /// <summary>
        /// Empty in this stub, so nothing is kept across scene loads, unlike Unity, which keeps the
        /// object's root alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>A copy named "(Clone)"; a game object's copy holds copies of its components and is put under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var go = original as GameObject;
            if (go == null) { var copy = (T)original.MemberwiseClone(); copy.Register(); copy.ownName += "(Clone)"; return copy; }
            var clone = new GameObject(go.name + "(Clone)");
            // Only the original's own components are copied here, and no copy gets Awake; Unity
            // also copies the whole child hierarchy and calls Awake on the copies of an active
            // object.
            foreach (var c in go.components) if (!(c is Transform)) { var cc = (Component)c.MemberwiseClone(); cc.Register(); clone.Attach(cc); }
            clone.transform.SetParent(parent, worldPositionStays);
            return (T)(Object)clone;
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }

        public static T[] FindObjectsOfType<T>() where T : Object { lock (live) return live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray(); }
    }

    public class Component : Object
    {
        internal GameObject attached;
        /// <summary>A component made with new (not AddComponent) gets a game object of its own on first use.</summary>
        public GameObject gameObject { get { if (ReferenceEquals(attached, null)) new GameObject(null).Attach(this); return attached; } }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        /// <summary>Calls the named parameterless method of the most derived type that declares one, as Unity calls its messages.</summary>
        internal void Message(string method)
        {
            for (var t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                var found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) { found.Invoke(this, null); return; }
            }
        }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return gameObject.GetComponentsInParent<T>(includeInactive); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return gameObject.GetComponentsInChildren(type, includeInactive); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        /// <summary>A change calls OnEnable or OnDisable where the game object is active, as Unity does.</summary>
        public bool enabled { get { return isEnabled; } set { if (isEnabled == value) return; isEnabled = value; if (gameObject.activeInHierarchy) Message(value ? "OnEnable" : "OnDisable"); } }
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class Coroutine { }

    public class WaitForSecondsRealtime { public WaitForSecondsRealtime(float time) { waitTime = time; } public float waitTime { get; set; } }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield, as Unity does; the rest is not run.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) { routine.MoveNext(); return new Coroutine(); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type) { return (ScriptableObject)Activator.CreateInstance(type, true); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name) : this(name, new Type[0]) { }
        /// <summary>A transform type among the components (RectTransform) becomes the object's transform, as in Unity.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            scene = SceneManager.GetActiveScene();
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public Scene scene { get; set; }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
        /// enabled behaviours whose hierarchy becomes active or inactive.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        internal GameObject Attach(Component c) { c.attached = this; components.Add(c); return this; }

        /// <summary>Creates the component, ties it to this game object and calls its Awake, then its OnEnable where it is enabled on an active object.</summary>
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake runs here even on an inactive game object; Unity holds Awake back until the
            // object first becomes active.
            c.Message("Awake");
            if (c is Behaviour b && b.enabled && activeInHierarchy) c.Message("OnEnable");
            return c;
        }

        IEnumerable<GameObject> Parents() { for (var t = transform; t != null; t = t.parent) yield return t.gameObject; }
        IEnumerable<GameObject> Children(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children) foreach (var go in child.gameObject.Children(includeInactive)) yield return go;
        }
        static T[] Find<T>(IEnumerable<GameObject> objects) { return objects.SelectMany(go => go.components.Where(c => c)).OfType<T>().ToArray(); }

        public T GetComponent<T>() { return Find<T>(new[] { this }).FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => c && type.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return Find<T>(new[] { this }); }
        public T GetComponentInParent<T>() { return Find<T>(Parents()).FirstOrDefault(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return Find<T>(Parents().Where(go => includeInactive || go.activeInHierarchy)); }
        public T GetComponentInChildren<T>(bool includeInactive) { return Find<T>(Children(includeInactive)).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Find<T>(Children(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) { return Find<Component>(Children(includeInactive)).Where(type.IsInstanceOfType).ToArray(); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }
        public int childCount { get { return children.Count; } }

        /// <summary>
        /// worldPositionStays is ignored and each transform stores its own position, so reparenting
        /// changes no position and children do not follow a parent that moves, as they do in Unity.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
        public Transform GetChild(int index) { return children[index]; }
        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parentTransform) if (t == other) return true; return false; }
        public Vector3 InverseTransformPoint(Vector3 point) { return Quaternion.Inverse(rotation) * (point - position); }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
    }

    public class RectTransform : Transform { }
}
