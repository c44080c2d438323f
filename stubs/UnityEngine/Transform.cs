// Stand-in for part of the Unity engine: Transform and RectTransform (hierarchy, local and world
// pose, UI layout rectangles). Written for this project's tests and example.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

// Place in the hierarchy and pose. Enumerating a transform gives its direct children.
public class Transform : Component, IEnumerable
{
    internal Transform m_Parent;
    internal readonly List<Transform> m_Children = new List<Transform>();
    internal Vector3 m_LocalPosition = Vector3.zero;
    internal Quaternion m_LocalRotation = Quaternion.identity;
    internal Vector3 m_LocalScale = Vector3.one;

    internal Transform()
    {
    }

    public Transform parent
    {
        get { return m_Parent; }
        set { SetParent(value, true); }
    }

    public int childCount => m_Children.Count;

    public Transform GetChild(int index)
    {
        if (index < 0 || index >= m_Children.Count)
        {
            throw new UnityException("Transform child out of bounds");
        }
        return m_Children[index];
    }

    // A direct child by exact name; "a/b" walks down a path.
    public Transform Find(string n)
    {
        if (n == null)
        {
            throw new ArgumentNullException(nameof(n));
        }
        var current = this;
        foreach (var part in n.Split('/'))
        {
            Transform next = null;
            foreach (var child in current.m_Children)
            {
                if (child.name == part)
                {
                    next = child;
                    break;
                }
            }
            if (next == null)
            {
                return null;
            }
            current = next;
        }
        return current;
    }

    // True for the transform itself and any of its descendants.
    public bool IsChildOf(Transform parent)
    {
        if ((object)parent == null)
        {
            return false;
        }
        for (var t = this; t != null; t = t.m_Parent)
        {
            if (ReferenceEquals(t, parent))
            {
                return true;
            }
        }
        return false;
    }

    public void SetAsLastSibling()
    {
        // A root transform is left where it is in this stub; in Unity, SetAsLastSibling on a root
        // moves it to the end of the scene's root objects.
        if (m_Parent != null)
        {
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }
    }

    /// <summary>
    /// Walks a copy of the child list taken at the start, so reparenting during the loop does not
    /// change which children are visited; Unity's enumerator reads the live children by index.
    /// </summary>
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

    // With worldPositionStays the world pose is kept, else the local one.
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (!SetParentCore(parent, worldPositionStays))
        {
            return;
        }
        Exception first = null;
        Lifecycle.Refresh(m_GameObject, ref first);
        // Script exceptions raised while reparenting reach the caller here; Unity logs them
        // instead.
        Lifecycle.Throw(first);
    }

    internal bool SetParentCore(Transform parent, bool worldPositionStays)
    {
        if (Object.IsNull(parent))
        {
            parent = null;
        }
        if (ReferenceEquals(parent, m_Parent))
        {
            return false;
        }
        if (parent != null && parent.IsChildOf(this))
        {
            Debug.LogError("A transform cannot become the child of itself or of its own descendant.");
            return false;
        }
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        Vector3 worldScale = lossyScale;
        m_Parent?.m_Children.Remove(this);
        m_Parent = parent;
        parent?.m_Children.Add(this);
        if (worldPositionStays)
        {
            rotation = worldRotation;
            position = worldPosition;
            Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
            localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
        }
        return true;
    }

    private static float Divide(float a, float b) => b != 0f ? a / b : 0f;

    public Vector3 localPosition
    {
        get { return GetLocalPosition(); }
        set { SetLocalPosition(value); }
    }

    internal virtual Vector3 GetLocalPosition() => m_LocalPosition;

    internal virtual void SetLocalPosition(Vector3 value)
    {
        m_LocalPosition = value;
    }

    public Quaternion localRotation
    {
        get { return m_LocalRotation; }
        set { m_LocalRotation = value; }
    }

    public Vector3 localScale
    {
        get { return m_LocalScale; }
        set { m_LocalScale = value; }
    }

    public Vector3 position
    {
        get { return m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
        set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
    }

    public Quaternion rotation
    {
        get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
        set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
    }

    // The product of the scales up the chain (no shear from rotations).
    public Vector3 lossyScale
    {
        get
        {
            Vector3 scale = m_LocalScale;
            for (var t = m_Parent; t != null; t = t.m_Parent)
            {
                scale = Vector3.Scale(scale, t.m_LocalScale);
            }
            return scale;
        }
    }

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 inParent = localPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
        return m_Parent == null ? inParent : m_Parent.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 inParent = m_Parent == null ? point : m_Parent.InverseTransformPoint(point);
        Vector3 local = Quaternion.Inverse(m_LocalRotation) * (inParent - localPosition);
        return new Vector3(Divide(local.x, m_LocalScale.x), Divide(local.y, m_LocalScale.y), Divide(local.z, m_LocalScale.z));
    }

    // Local pose of another transform, for copies.
    internal virtual void CopyLocal(Transform source)
    {
        m_LocalPosition = source.m_LocalPosition;
        m_LocalRotation = source.m_LocalRotation;
        m_LocalScale = source.m_LocalScale;
    }
}

// A UI rectangle laid out inside its parent's rectangle. Its local x and y follow from the
// anchors, pivot and anchoredPosition; z is its own.
public sealed class RectTransform : Transform
{
    internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
    internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
    internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
    internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
    internal Vector2 m_AnchoredPosition = Vector2.zero;

    internal RectTransform()
    {
    }

    public Vector2 anchorMin
    {
        get { return m_AnchorMin; }
        set { m_AnchorMin = value; }
    }

    public Vector2 anchorMax
    {
        get { return m_AnchorMax; }
        set { m_AnchorMax = value; }
    }

    public Vector2 pivot
    {
        get { return m_Pivot; }
        set { m_Pivot = value; }
    }

    public Vector2 sizeDelta
    {
        get { return m_SizeDelta; }
        set { m_SizeDelta = value; }
    }

    public Vector2 anchoredPosition
    {
        get { return m_AnchoredPosition; }
        set { m_AnchoredPosition = value; }
    }

    // Lower left corner relative to the lower left anchor.
    public Vector2 offsetMin
    {
        get
        {
            return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
        }
        set
        {
            Vector2 max = offsetMax;
            m_SizeDelta = max - value;
            m_AnchoredPosition = value + Vector2.Scale(m_SizeDelta, m_Pivot);
        }
    }

    // Upper right corner relative to the upper right anchor.
    public Vector2 offsetMax
    {
        get
        {
            return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
        }
        set
        {
            Vector2 min = offsetMin;
            m_SizeDelta = value - min;
            m_AnchoredPosition = min + Vector2.Scale(m_SizeDelta, m_Pivot);
        }
    }

    // The rectangle in its own local space, with the pivot at the origin.
    public Rect rect
    {
        get
        {
            Rect outer = ParentRect();
            float width = outer.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
            float height = outer.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
            return new Rect(-m_Pivot.x * width, -m_Pivot.y * height, width, height);
        }
    }

    private Rect ParentRect() => m_Parent is RectTransform parentRect ? parentRect.rect : Rect.zero;

    // Where anchoredPosition is measured from, in the parent's local space.
    private Vector2 AnchorReference()
    {
        Rect outer = ParentRect();
        float ax = Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x);
        float ay = Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y);
        return new Vector2(outer.x + outer.width * ax, outer.y + outer.height * ay);
    }

    internal override Vector3 GetLocalPosition()
    {
        Vector2 reference = AnchorReference();
        return new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, m_LocalPosition.z);
    }

    internal override void SetLocalPosition(Vector3 value)
    {
        Vector2 reference = AnchorReference();
        m_AnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
        m_LocalPosition = new Vector3(0f, 0f, value.z);
    }

    // Bottom-left, top-left, top-right, bottom-right, in local space.
    public void GetLocalCorners(Vector3[] fourCornersArray)
    {
        if (fourCornersArray == null || fourCornersArray.Length < 4)
        {
            Debug.LogError("GetLocalCorners needs an array of four.");
            return;
        }
        Rect r = rect;
        fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
        fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
        fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
        fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
    }

    // The same corners in world space.
    public void GetWorldCorners(Vector3[] fourCornersArray)
    {
        if (fourCornersArray == null || fourCornersArray.Length < 4)
        {
            Debug.LogError("GetWorldCorners needs an array of four.");
            return;
        }
        GetLocalCorners(fourCornersArray);
        for (int i = 0; i < 4; i++)
        {
            fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    internal override void CopyLocal(Transform source)
    {
        base.CopyLocal(source);
        if (source is RectTransform other)
        {
            m_AnchorMin = other.m_AnchorMin;
            m_AnchorMax = other.m_AnchorMax;
            m_Pivot = other.m_Pivot;
            m_SizeDelta = other.m_SizeDelta;
            m_AnchoredPosition = other.m_AnchoredPosition;
        }
    }
}
