// Stand-in for part of the Unity engine: Object, GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject and the script lifecycle. Written for this project's tests
// and example; it does only what the plug-in, the game stand-in and the host need.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine;

// Base of everything the engine owns. A destroyed object compares equal to null.
public class Object
{
    private static int lastId;

    internal int m_InstanceID;
    internal bool m_Destroyed;
    internal bool m_Dying;
    private string m_Name = "";

    public Object()
    {
        m_InstanceID = Interlocked.Increment(ref lastId);
        Registry.Add(this);
    }

    public string name
    {
        get { return GetName(); }
        set { SetName(value); }
    }

    public HideFlags hideFlags { get; set; }

    internal virtual string GetName() => m_Name;

    internal virtual void SetName(string value)
    {
        m_Name = value ?? "";
    }

    internal static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = IsNull(a);
        bool bNull = IsNull(b);
        if (aNull || bNull)
        {
            return aNull && bNull;
        }
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// Plain reference equality in this stub; Unity's Equals follows the same rules as ==, so a
    /// destroyed object equals null there.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => m_InstanceID;
    public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

    // Copies of objects; see Cloner for what is copied.
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        return (T)Cloner.Instantiate(original, parent, false, false, default, default);
    }

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        return (T)Cloner.Instantiate(original, parent, worldPositionStays, false, default, default);
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        return (T)Cloner.Instantiate(original, null, false, true, position, rotation);
    }

    // Both destroy at once in this stand-in.
    public static void Destroy(Object obj)
    {
        if ((object)obj != null)
        {
            obj.DestroyNow();
        }
    }

    public static void DestroyImmediate(Object obj) => Destroy(obj);

    /// <summary>
    /// Does nothing in this stub; in Unity the target root object, or the object of a component, is
    /// kept when a new scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    internal virtual void DestroyNow()
    {
        m_Destroyed = true;
        Registry.Remove(this);
    }

    // A copy of a plain asset (not a game object or component): fields copied as they are.
    internal virtual Object CloneObject()
    {
        var copy = (Object)MemberwiseClone();
        copy.m_InstanceID = Interlocked.Increment(ref lastId);
        copy.m_Destroyed = false;
        copy.m_Dying = false;
        Registry.Add(copy);
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_Components = new List<Component>();
    internal Transform m_Transform;
    internal bool m_ActiveSelf = true;

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
    }

    // With typeof(RectTransform) among the types, the object's transform is a RectTransform.
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
        Attach(rect ? new RectTransform() : new Transform());
        if (components == null)
        {
            return;
        }
        foreach (var type in components)
        {
            if (type != typeof(Transform) && type != typeof(RectTransform))
            {
                AddComponent(type);
            }
        }
    }

    // A bare object for copies: no components but the given transform, nothing woken.
    internal GameObject(string name, Transform transform)
    {
        this.name = name;
        Attach(transform);
    }

    private void Attach(Transform transform)
    {
        transform.m_GameObject = this;
        m_Components.Insert(0, transform);
        m_Transform = transform;
    }

    public Transform transform => m_Transform;
    /// <summary>
    /// A plain stored number in this stub, with no range check; Unity accepts only layers 0 to 31
    /// and logs an error for any other value.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf => m_ActiveSelf;

    public bool activeInHierarchy
    {
        get
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                var go = t.m_GameObject;
                if (go == null || go.m_Destroyed || !go.m_ActiveSelf)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public void SetActive(bool value)
    {
        if (m_ActiveSelf == value || m_Destroyed)
        {
            return;
        }
        m_ActiveSelf = value;
        Exception first = null;
        Lifecycle.Refresh(this, ref first);
        // The first exception thrown by a script message is rethrown to the caller in this stub;
        // Unity logs exceptions from Awake, OnEnable and OnDisable and lets the call return
        // normally.
        Lifecycle.Throw(first);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
        {
            throw new ArgumentException("AddComponent needs a concrete Component type, not " + componentType);
        }
        if (componentType == typeof(Transform))
        {
            return m_Transform;
        }
        // A UI graphic lives on a RectTransform, as does anything asking for one.
        if (componentType == typeof(RectTransform) || typeof(UI.Graphic).IsAssignableFrom(componentType))
        {
            MakeRectTransform();
            if (componentType == typeof(RectTransform))
            {
                return m_Transform;
            }
        }
        Component component;
        try
        {
            component = (Component)Activator.CreateInstance(componentType, true);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
        component.m_GameObject = this;
        m_Components.Add(component);
        if (component is MonoBehaviour behaviour)
        {
            Exception first = null;
            Lifecycle.Wake(behaviour, ref first);
            // As in SetActive, an exception from Awake or OnEnable reaches the caller here,
            // whereas Unity only logs it.
            Lifecycle.Throw(first);
        }
        return component;
    }

    // Swaps the plain Transform for a RectTransform with the same place in the hierarchy.
    private void MakeRectTransform()
    {
        if (m_Transform is RectTransform)
        {
            return;
        }
        var old = m_Transform;
        var rect = new RectTransform();
        rect.m_GameObject = this;
        rect.m_LocalRotation = old.m_LocalRotation;
        rect.m_LocalScale = old.m_LocalScale;
        rect.m_Parent = old.m_Parent;
        if (old.m_Parent != null)
        {
            int index = old.m_Parent.m_Children.IndexOf(old);
            old.m_Parent.m_Children[index] = rect;
        }
        rect.localPosition = old.m_LocalPosition;
        rect.m_Children.AddRange(old.m_Children);
        foreach (var child in rect.m_Children)
        {
            child.m_Parent = rect;
        }
        old.m_Children.Clear();
        old.m_Parent = null;
        m_Components[0] = rect;
        m_Transform = rect;
        old.m_Destroyed = true;
        Registry.Remove(old);
    }

    // Matches subclasses and interfaces; real null when there is none.
    public T GetComponent<T>()
    {
        foreach (var c in m_Components)
        {
            if (c is T found)
            {
                return found;
            }
        }
        return default;
    }

    public T[] GetComponents<T>()
    {
        var found = new List<T>();
        foreach (var c in m_Components)
        {
            if (c is T t)
            {
                found.Add(t);
            }
        }
        return found.ToArray();
    }

    // This object first, then its children depth-first in child order.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found, false);
        return found.ToArray();
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found, true);
        return found.Count > 0 ? found[0] : default;
    }

    private static bool Collect<T>(GameObject go, bool includeInactive, List<T> found, bool firstOnly)
    {
        if (!includeInactive && !go.activeInHierarchy)
        {
            return false;
        }
        foreach (var c in go.m_Components)
        {
            if (c is T t)
            {
                found.Add(t);
                if (firstOnly)
                {
                    return true;
                }
            }
        }
        foreach (var child in go.m_Transform.m_Children.ToArray())
        {
            if (Collect(child.m_GameObject, includeInactive, found, firstOnly))
            {
                return true;
            }
        }
        return false;
    }

    // OnDisable and OnDestroy on its scripts, then its children, then the object leaves its parent.
    internal override void DestroyNow()
    {
        if (m_Destroyed || m_Dying)
        {
            return;
        }
        m_Dying = true;
        Exception first = null;
        var components = m_Components.ToArray();
        foreach (var c in components)
        {
            if (c is MonoBehaviour behaviour)
            {
                Lifecycle.Sleep(behaviour, ref first);
            }
        }
        foreach (var c in components)
        {
            if (c is MonoBehaviour behaviour && behaviour.m_Awoken && !behaviour.m_Destroyed && !behaviour.m_Dying)
            {
                behaviour.m_Dying = true;
                Lifecycle.Keep(ref first, Lifecycle.Call(behaviour, "OnDestroy"));
            }
        }
        foreach (var child in m_Transform.m_Children.ToArray())
        {
            child.m_GameObject.DestroyNow();
        }
        foreach (var c in m_Components.ToArray())
        {
            c.m_Destroyed = true;
            Registry.Remove(c);
        }
        var parent = m_Transform.m_Parent;
        if (parent != null)
        {
            parent.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
        }
        m_Destroyed = true;
        Registry.Remove(this);
        Lifecycle.Log(first);
    }
}

public class Component : Object
{
    internal GameObject m_GameObject;

    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject != null ? m_GameObject.m_Transform : null;

    internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();

    internal override void SetName(string value)
    {
        if (m_GameObject != null)
        {
            m_GameObject.name = value;
        }
        else
        {
            base.SetName(value);
        }
    }

    public T GetComponent<T>() => m_GameObject.GetComponent<T>();
    public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

    internal override void DestroyNow()
    {
        if (m_Destroyed || m_Dying)
        {
            return;
        }
        if (this is Transform)
        {
            Debug.LogError("Destroying a Transform is not allowed; destroy its GameObject instead.");
            return;
        }
        m_Dying = true;
        if (this is MonoBehaviour behaviour)
        {
            Exception first = null;
            Lifecycle.Sleep(behaviour, ref first);
            if (behaviour.m_Awoken)
            {
                Lifecycle.Keep(ref first, Lifecycle.Call(behaviour, "OnDestroy"));
            }
            Lifecycle.Log(first);
        }
        m_GameObject?.m_Components.Remove(this);
        m_Destroyed = true;
        Registry.Remove(this);
    }
}

public class Behaviour : Component
{
    internal bool m_Enabled = true;

    public bool enabled
    {
        get
        {
            return m_Enabled;
        }
        set
        {
            if (m_Enabled == value)
            {
                return;
            }
            m_Enabled = value;
            EnabledChanged();
        }
    }

    public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

    internal virtual void EnabledChanged()
    {
    }
}

// Scripts. The engine calls Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable
// and OnDestroy on them by name, whatever their access.
public class MonoBehaviour : Behaviour
{
    internal bool m_Awoken;
    internal bool m_Live;
    internal bool m_Started;

    internal override void EnabledChanged()
    {
        if (m_GameObject == null || !m_GameObject.activeInHierarchy)
        {
            return;
        }
        Exception first = null;
        if (m_Enabled)
        {
            Lifecycle.Wake(this, ref first);
        }
        else
        {
            Lifecycle.Sleep(this, ref first);
        }
        // Exceptions from OnEnable or OnDisable are rethrown to whoever set enabled; Unity logs
        // them instead.
        Lifecycle.Throw(first);
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type)
    {
        // Only runs the constructor in this stub; Unity's CreateInstance also calls Awake and
        // OnEnable on the new object.
        return (ScriptableObject)Activator.CreateInstance(type, true);
    }
}

// Every live object, in creation order.
internal static class Registry
{
    private static readonly object gate = new object();
    private static readonly SortedDictionary<int, Object> all = new SortedDictionary<int, Object>();
    private static readonly SortedDictionary<int, MonoBehaviour> behaviours = new SortedDictionary<int, MonoBehaviour>();

    internal static void Add(Object o)
    {
        lock (gate)
        {
            all[o.m_InstanceID] = o;
            if (o is MonoBehaviour behaviour)
            {
                behaviours[o.m_InstanceID] = behaviour;
            }
        }
    }

    internal static void Remove(Object o)
    {
        lock (gate)
        {
            all.Remove(o.m_InstanceID);
            behaviours.Remove(o.m_InstanceID);
        }
    }

    internal static List<T> All<T>()
    {
        var found = new List<T>();
        lock (gate)
        {
            foreach (var o in all.Values)
            {
                if (o is T t)
                {
                    found.Add(t);
                }
            }
        }
        return found;
    }

    internal static List<MonoBehaviour> Behaviours()
    {
        lock (gate)
        {
            return new List<MonoBehaviour>(behaviours.Values);
        }
    }
}

// Calls the script messages. Errors are gathered, the walk goes on, and the first one is
// thrown or logged by the caller.
internal static class Lifecycle
{
    private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

    // The most derived parameterless instance method of that name below MonoBehaviour.
    internal static MethodInfo Find(Type type, string name)
    {
        lock (cache)
        {
            if (!cache.TryGetValue(type, out var methods))
            {
                cache[type] = methods = new Dictionary<string, MethodInfo>();
            }
            if (methods.TryGetValue(name, out var known))
            {
                return known;
            }
            MethodInfo found = null;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }
            methods[name] = found;
            return found;
        }
    }

    internal static bool Has(MonoBehaviour behaviour, string name) => Find(behaviour.GetType(), name) != null;

    // Runs the message; returns what it threw instead of throwing.
    internal static Exception Call(MonoBehaviour behaviour, string name)
    {
        var method = Find(behaviour.GetType(), name);
        if (method == null)
        {
            return null;
        }
        try
        {
            method.Invoke(behaviour, null);
            return null;
        }
        catch (TargetInvocationException e)
        {
            return e.InnerException ?? e;
        }
    }

    internal static void Keep(ref Exception first, Exception error)
    {
        if (first == null)
        {
            first = error;
        }
    }

    internal static void Throw(Exception error)
    {
        if (error != null)
        {
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    internal static void Log(Exception error)
    {
        if (error != null)
        {
            Debug.LogException(error);
        }
    }

    // Awake once, then OnEnable when enabled; only while the object is active in the hierarchy.
    internal static void Wake(MonoBehaviour behaviour, ref Exception first)
    {
        var go = behaviour.m_GameObject;
        if (behaviour.m_Destroyed || behaviour.m_Dying || go == null || !go.activeInHierarchy)
        {
            return;
        }
        if (!behaviour.m_Awoken)
        {
            behaviour.m_Awoken = true;
            Keep(ref first, Call(behaviour, "Awake"));
        }
        if (behaviour.m_Destroyed || behaviour.m_Dying || !go.activeInHierarchy)
        {
            return;
        }
        if (behaviour.m_Enabled && !behaviour.m_Live)
        {
            behaviour.m_Live = true;
            Keep(ref first, Call(behaviour, "OnEnable"));
        }
    }

    internal static void Sleep(MonoBehaviour behaviour, ref Exception first)
    {
        if (behaviour.m_Live)
        {
            behaviour.m_Live = false;
            Keep(ref first, Call(behaviour, "OnDisable"));
        }
    }

    // Brings every script under root in line with whether its object is active and it is enabled.
    internal static void Refresh(GameObject root, ref Exception first)
    {
        if (root == null || root.m_Destroyed)
        {
            return;
        }
        bool active = root.activeInHierarchy;
        foreach (var c in root.m_Components.ToArray())
        {
            if (c is MonoBehaviour behaviour && !behaviour.m_Destroyed)
            {
                if (active)
                {
                    Wake(behaviour, ref first);
                }
                if (!active || !behaviour.m_Enabled)
                {
                    Sleep(behaviour, ref first);
                }
            }
        }
        foreach (var child in root.m_Transform.m_Children.ToArray())
        {
            Refresh(child.m_GameObject, ref first);
        }
    }
}
