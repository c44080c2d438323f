// Stand-in for part of the Unity engine (UnityEngine.UI), written for this project's tests and
// example: graphics, images, texts, selectables and buttons hold their settings; nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

// A UI element that is drawn; always on a RectTransform.
public class Graphic : UIBehaviour
{
    private Color m_Color = Color.white;
    private bool m_RaycastTarget = true;
    private Material m_Material;

    public virtual Color color
    {
        get { return m_Color; }
        // Setting the colour only stores it in this stub; Unity's Graphic also marks its vertices
        // dirty so the new colour is drawn.
        set { m_Color = value; }
    }

    public virtual bool raycastTarget
    {
        get { return m_RaycastTarget; }
        set { m_RaycastTarget = value; }
    }

    public virtual Material material
    {
        get { return m_Material; }
        set { m_Material = value; }
    }

    public RectTransform rectTransform => transform as RectTransform;
}

public class MaskableGraphic : Graphic
{
}

public class Image : MaskableGraphic
{
    public enum Type
    {
        Simple,
        Sliced,
    }

    private Sprite m_Sprite;
    private Type m_Type = Type.Simple;
    private float m_PixelsPerUnitMultiplier = 1f;

    public Sprite sprite
    {
        get { return m_Sprite; }
        set { m_Sprite = value; }
    }

    public Type type
    {
        get { return m_Type; }
        set { m_Type = value; }
    }

    public float pixelsPerUnitMultiplier
    {
        get { return m_PixelsPerUnitMultiplier; }
        set { m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
    }
}

public class Text : MaskableGraphic
{
    private string m_Text = "";

    public virtual string text
    {
        get { return m_Text; }
        set { m_Text = value ?? ""; }
    }
}

// The tints a selectable shows in its states.
public struct ColorBlock
{
    /// <summary>
    /// Only the highlighted and pressed tints exist in this stub; Unity's ColorBlock also holds the
    /// normal, selected and disabled colours, a colour multiplier and a fade duration.
    /// </summary>
    public Color highlightedColor { get; set; }
    public Color pressedColor { get; set; }

    public static ColorBlock defaultColorBlock => new ColorBlock
    {
        highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
        pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
    };
}

// The sprites a selectable shows in its states.
public struct SpriteState
{
}

public class Selectable : UIBehaviour
{
    public enum Transition
    {
        None,
        ColorTint,
    }

    private Graphic m_TargetGraphic;
    private Transition m_Transition = Transition.ColorTint;
    private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
    private SpriteState m_SpriteState;

    public Graphic targetGraphic
    {
        get { return m_TargetGraphic; }
        set { m_TargetGraphic = value; }
    }

    public Transition transition
    {
        get { return m_Transition; }
        set { m_Transition = value; }
    }

    public ColorBlock colors
    {
        get { return m_Colors; }
        set { m_Colors = value; }
    }

    public SpriteState spriteState
    {
        get { return m_SpriteState; }
        set { m_SpriteState = value; }
    }
}

public class Button : Selectable, IPointerClickHandler
{
    [Serializable]
    public class ButtonClickedEvent : UnityEvent
    {
    }

    private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

    public ButtonClickedEvent onClick
    {
        get { return m_OnClick; }
        set { m_OnClick = value; }
    }
}
