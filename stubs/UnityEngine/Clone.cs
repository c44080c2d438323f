// Stand-in for part of the Unity engine: Object.Instantiate's copying of game object trees.
// Written for this project's tests and example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine;

// Copies a game object with its children and components. Component fields are copied by
// reflection: references into the copied tree point at the copy's counterpart, references
// outside stay, [Serializable] plain classes (and arrays and lists of them) are copied deeply,
// other references are shared. [NonSerialized] fields keep what the constructor gave them.
internal static class Cloner
{
    private const int MaxDepth = 10;

    // The engine's own bases; their state is set up here, not copied field by field.
    private static readonly HashSet<Type> Core = new HashSet<Type>
    {
        typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
        typeof(Transform), typeof(RectTransform), typeof(ScriptableObject),
    };

    internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool hasPose, Vector3 position, Quaternion rotation)
    {
        if (Object.IsNull(original))
        {
            throw new ArgumentException("The Object you want to instantiate is null.");
        }
        GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
        if (source == null)
        {
            var asset = original.CloneObject();
            asset.name = original.name + "(Clone)";
            return asset;
        }

        var map = new Dictionary<Object, Object>();
        var pairs = new List<KeyValuePair<Component, Component>>();
        GameObject copy = CreateTree(source, null, map, pairs);
        foreach (var pair in pairs)
        {
            CopyFields(pair.Key, pair.Value, map, 0);
        }
        copy.name = source.name + "(Clone)";

        Transform target = copy.m_Transform;
        if (Object.IsNull(parent))
        {
            parent = null;
        }
        if (hasPose)
        {
            if (parent != null)
            {
                target.SetParentCore(parent, false);
            }
            target.rotation = rotation;
            target.position = position;
        }
        else if (parent != null)
        {
            if (worldPositionStays)
            {
                target.rotation = source.m_Transform.rotation;
                target.position = source.m_Transform.position;
                target.localScale = source.m_Transform.lossyScale;
            }
            target.SetParentCore(parent, worldPositionStays);
        }

        Exception first = null;
        Lifecycle.Refresh(copy, ref first);
        Lifecycle.Throw(first);
        return original is GameObject ? copy : map[original];
    }

    // Objects first, so that every reference has its counterpart before fields are copied.
    private static GameObject CreateTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
    {
        Transform transform = source.m_Transform is RectTransform ? new RectTransform() : new Transform();
        var copy = new GameObject(source.name, transform);
        copy.m_ActiveSelf = source.m_ActiveSelf;
        copy.layer = source.layer;
        copy.hideFlags = source.hideFlags;
        transform.CopyLocal(source.m_Transform);
        if (parent != null)
        {
            transform.m_Parent = parent;
            parent.m_Children.Add(transform);
        }
        map[source] = copy;
        map[source.m_Transform] = transform;
        foreach (var component in source.m_Components)
        {
            if (component is Transform)
            {
                continue;
            }
            var made = (Component)New(component.GetType());
            made.m_GameObject = copy;
            made.hideFlags = component.hideFlags;
            if (component is Behaviour behaviour)
            {
                ((Behaviour)made).m_Enabled = behaviour.m_Enabled;
            }
            copy.m_Components.Add(made);
            map[component] = made;
            pairs.Add(new KeyValuePair<Component, Component>(component, made));
        }
        foreach (var child in source.m_Transform.m_Children)
        {
            CreateTree(child.m_GameObject, transform, map, pairs);
        }
        return copy;
    }

    private static object New(Type type)
    {
        try
        {
            return Activator.CreateInstance(type, true);
        }
        catch (MissingMethodException)
        {
            return FormatterServices.GetUninitializedObject(type);
        }
    }

    private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (var type = source.GetType(); type != null && type != typeof(object) && !Core.Contains(type); type = type.BaseType)
        {
            foreach (var field in type.GetFields(flags))
            {
                // Every instance field is copied, including private and readonly ones, unless it
                // is marked [NonSerialized]. Unity's Instantiate copies only the fields its
                // serializer handles (public or [SerializeField], not readonly); the clone's other
                // fields keep their initializer values.
                if (field.IsNotSerialized || field.IsLiteral)
                {
                    continue;
                }
                field.SetValue(target, CopyValue(field.GetValue(source), map, depth));
            }
        }
    }

    private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
    {
        if (value == null)
        {
            // A null field stays null here. Unity's serializer gives a null field of a
            // [Serializable] plain class a fresh instance in the copy.
            return null;
        }
        if (value is Object unityObject)
        {
            return map.TryGetValue(unityObject, out var counterpart) ? counterpart : unityObject;
        }
        var type = value.GetType();
        // Delegates are shared with the original here. Unity does not serialize delegate fields,
        // so in Unity the clone keeps its own initializer value.
        if (type.IsValueType || value is string || value is Delegate)
        {
            return value;
        }
        if (value is Array array)
        {
            var element = type.GetElementType();
            // Arrays with more than one dimension are copied shallowly here. Unity does not
            // serialize them.
            if (array.Rank != 1 || element.IsValueType || element == typeof(string))
            {
                return array.Clone();
            }
            var copy = Array.CreateInstance(element, array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
            }
            return copy;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)value;
            var copy = (IList)Activator.CreateInstance(type, list.Count);
            foreach (var item in list)
            {
                copy.Add(CopyValue(item, map, depth + 1));
            }
            return copy;
        }
        if (depth < MaxDepth && IsPlainSerializable(type))
        {
            var copy = New(type);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
        // A Dictionary, HashSet or other runtime collection that is not a List is shared by the
        // original and the copy. Unity does not serialize these types, so in Unity the clone would
        // get its own initializer value.
        return value;
    }

    // A [Serializable] class of the game or the engine; the runtime's own collections are not.
    private static bool IsPlainSerializable(Type type)
    {
        if (!type.IsClass || !type.IsSerializable || typeof(Object).IsAssignableFrom(type) || typeof(Delegate).IsAssignableFrom(type))
        {
            return false;
        }
        string space = type.Namespace ?? "";
        return type.Assembly != typeof(object).Assembly && space != "System" && !space.StartsWith("System.", StringComparison.Ordinal);
    }
}
