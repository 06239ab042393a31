// Stand-in for the Unity engine: objects, the GameObject hierarchy, components and their messages.
// Nothing is drawn; only the state the plug-in reads and writes is kept.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object
{
    [SerializeField] private string objectName = "";
    [NonSerialized] private readonly int id = ++lastId;
    [NonSerialized] internal bool destroyed;
    private static int lastId;

    public virtual string name { get => objectName; set => objectName = value; }
    public int GetInstanceID() => id;

    // A destroyed object equals null and converts to false, as in Unity.
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
    public override int GetHashCode() => id;

    /// <summary>
    /// The object is torn down at once, with its OnDisable and OnDestroy messages running inside
    /// this call; Unity only marks it here and destroys it at the end of the frame.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (!o) return;
        switch (o)
        {
            case GameObject go: go.DestroyTree(); break;
            case Component c: c.gameObject.RemoveComponent(c); break;
            default: o.destroyed = true; break;
        }
    }

    /// <summary>
    /// Any object is kept by moving its root to the kept scene handle; Unity applies
    /// DontDestroyOnLoad only to root objects and warns about the others.
    /// </summary>
    public static void DontDestroyOnLoad(Object o) => (o as GameObject ?? (o as Component)?.gameObject)?.transform.root.gameObject.Keep();

    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        GameObject.live.ToList().Where(g => g).SelectMany(g => g.GetComponentsInChildren<T>(includeInactive)).ToArray();

    /// <summary>A live copy of a GameObject hierarchy or of an asset such as a ScriptableObject.</summary>
    public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, live: true);
}

[AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public class DefaultExecutionOrder : Attribute
{
    public readonly int order;
    public DefaultExecutionOrder(int order) => this.order = order;
}

public class ScriptableObject : Object { }

public sealed class GameObject : Object
{
    // Live root objects, in the order they were made; prefabs and other assets are in no scene.
    internal static readonly List<GameObject> live = new();
    [NonSerialized] internal readonly List<Component> components = new();
    [NonSerialized] internal int sceneHandle;
    [SerializeField] private bool active = true;

    public GameObject(string name) : this(name, true) { }

    internal GameObject(string name, bool makeLive)
    {
        this.name = name;
        AddComponent<Transform>();
        if (makeLive) { sceneHandle = SceneManager.GetActiveScene().handle; live.Add(this); }
    }

    public Transform transform => (Transform)components[0];
    public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
    internal bool IsLive => transform.root.gameObject.sceneHandle != 0;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        // Every enabled behaviour below gets the message, even in a child that was already
        // inactive and so sees no change; Unity sends OnEnable or OnDisable only where
        // activeInHierarchy actually changes.
        foreach (var b in GetComponentsInChildren<Behaviour>(true)) b.Changed(value);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (IsLive && c is Behaviour b) b.Wake();
        return c;
    }

    internal void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
    }

    internal void RemoveComponent(Component c)
    {
        if (c is Behaviour b && IsLive) b.Sleep();
        c.destroyed = true;
        components.Remove(c);
    }

    internal void DestroyTree()
    {
        foreach (var child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyTree();
        foreach (var c in components.Skip(1).ToList()) RemoveComponent(c);
        transform.parent = null;
        live.Remove(this);
        transform.destroyed = destroyed = true;
    }

    internal void Keep() => sceneHandle = SceneManager.DontDestroyOnLoadHandle;

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
}

public class Component : Object
{
    [NonSerialized] internal GameObject gameObjectField;
    public GameObject gameObject { get => gameObjectField; internal set => gameObjectField = value; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        void Walk(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Walk(child);
        }
        Walk(transform);
        return found.ToArray();
    }
}

public class Behaviour : Component
{
    [SerializeField] private bool enabledField = true;
    [NonSerialized] internal bool started;

    public bool enabled
    {
        get => enabledField;
        set
        {
            if (enabledField == value) return;
            enabledField = value;
            if (gameObject && gameObject.IsLive && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
        }
    }

    internal bool Running => enabledField && !destroyed && gameObject.activeInHierarchy;

    /// <summary>
    /// Awake is sent even when the GameObject is inactive; Unity holds Awake back until the object
    /// first becomes active in the hierarchy.
    /// </summary>
    internal void Wake()
    {
        Send("Awake");
        if (Running) Send("OnEnable");
    }

    internal void Sleep()
    {
        if (Running) Send("OnDisable");
        Send("OnDestroy");
    }

    internal void Changed(bool active)
    {
        if (enabledField && gameObject.IsLive) Send(active ? "OnEnable" : "OnDisable");
    }

    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    /// <summary>Calls one of the engine's messages (Awake, Update, ...) if the class declares it.</summary>
    internal void Send(string message)
    {
        var key = (GetType(), message);
        if (!messages.TryGetValue(key, out var method))
        {
            for (var t = GetType(); t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[key] = method;
        }
        if (method == null) return;
        // An exception in a message is logged and the frame goes on, as in the engine.
        try { method.Invoke(this, null); }
        catch (TargetInvocationException e) { Host.Report(e.InnerException); }
    }

    private static readonly Dictionary<Type, int> orders = new();

    /// <summary>The class's [DefaultExecutionOrder], read once per class.</summary>
    internal int Order
    {
        get
        {
            if (!orders.TryGetValue(GetType(), out var order))
                orders[GetType()] = order = GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }
    }
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component, IEnumerable
{
    [NonSerialized] internal readonly List<Transform> children = new();
    [NonSerialized] private Transform parentField;
    [SerializeField] public Vector3 localPosition;
    [SerializeField] public Vector3 localScale = Vector3.one;

    public Transform parent
    {
        get => parentField;
        set
        {
            parentField?.children.Remove(this);
            parentField = value;
            value?.children.Add(this);
            if (value) GameObject.live.Remove(gameObject);
            else if (gameObject.sceneHandle != 0 && !GameObject.live.Contains(gameObject)) GameObject.live.Add(gameObject);
        }
    }

    public Transform root => parent ? parent.root : this;
    /// <summary>
    /// The world position here is just the sum of the local positions up the chain; Unity also
    /// applies each parent's rotation and scale.
    /// </summary>
    public Vector3 position => parent ? parent.position + localPosition : localPosition;
    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

    public bool IsChildOf(Transform t)
    {
        for (var c = this; c; c = c.parent)
            if (c == t) return true;
        return false;
    }

    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
            if (!(t = t.children.FirstOrDefault(c => c.name == part))) return null;
        return t;
    }
}

/// <summary>
/// Instantiate: a new hierarchy whose components are new instances (field initialisers run) with
/// their public and [SerializeField] fields copied; references into the original point at the clones.
/// </summary>
internal static class Cloner
{
    public static T Clone<T>(T original, bool live) where T : Object
    {
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        if (original is not GameObject && original is not Component)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            map[original] = copy;
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        var source = (original as GameObject ?? ((Component)(object)original).gameObject).transform;
        var pairs = new List<(Component from, Component to)>();
        var root = MakeTree(source, null, map, pairs);
        foreach (var (from, to) in pairs) CopyFields(from, to, map);
        root.gameObject.name = source.name + "(Clone)";
        if (live)
        {
            root.gameObject.sceneHandle = SceneManager.GetActiveScene().handle;
            GameObject.live.Add(root.gameObject);
            foreach (var (_, to) in pairs)
                if (to is Behaviour b) b.Wake();
        }
        return (T)map[original];
    }

    static Transform MakeTree(Transform t, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var go = new GameObject(t.name, false);
        map[t.gameObject] = go;
        foreach (var c in t.gameObject.components)
        {
            var copy = c is Transform ? go.transform : (Component)Activator.CreateInstance(c.GetType(), true);
            if (copy != go.transform) go.Attach(copy);
            map[c] = copy;
            pairs.Add((c, copy));
        }
        go.transform.parent = parent;
        if (!t.gameObject.activeSelf) go.SetActive(false);
        foreach (var child in t.children) MakeTree(child, go.transform, map, pairs);
        return go.transform;
    }

    static IEnumerable<FieldInfo> Serialized(Type type)
    {
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly)
                    yield return f;
    }

    static void CopyFields(object from, object to, Dictionary<object, object> map)
    {
        foreach (var f in Serialized(from.GetType()))
            f.SetValue(to, Copy(f.GetValue(from), map));
    }

    static object Copy(object v, Dictionary<object, object> map)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
            case string: return v;
            case Array a:
                var array = (Array)a.Clone();
                for (var i = 0; i < a.Length; i++) array.SetValue(Copy(a.GetValue(i), map), i);
                return array;
            case IList list when v.GetType().IsGenericType:
                var newList = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in list) newList.Add(Copy(item, map));
                return newList;
        }
        var type = v.GetType();
        if (type.IsPrimitive || type.IsEnum) return v;
        // A field whose class lacks [Serializable] keeps the original's reference in the clone, so
        // both share one object; Unity's serialization skips such fields, and the clone keeps its
        // own initialiser value.
        if (!type.IsValueType && (type.Attributes & TypeAttributes.Serializable) == 0) return v;
        var copy = type.IsValueType ? v : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        foreach (var f in Serialized(type)) f.SetValue(copy, Copy(f.GetValue(v), map));
        return copy;
    }
}
