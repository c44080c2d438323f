// Stand-in for part of TextMesh Pro as shipped with the Unity engine, written for this project's
// tests and example. Texts keep their settings; sizes come from a plain per-character measure.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions
{
    TopLeft,
}

public enum TextWrappingModes
{
    NoWrap,
    Normal,
    PreserveWhitespace,
}

public enum TextOverflowModes
{
    Overflow,
}

public class TMP_FontAsset : ScriptableObject
{
}

public class TMP_Text : MaskableGraphic
{
    private string m_text = "";
    private float m_fontSize = 36f;
    private TMP_FontAsset m_fontAsset;
    private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
    private bool m_enableAutoSizing;
    private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
    private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;

    public virtual string text
    {
        get { return m_text; }
        set { m_text = value ?? ""; }
    }

    public float fontSize
    {
        get { return m_fontSize; }
        set { m_fontSize = value; }
    }

    public TMP_FontAsset font
    {
        get { return m_fontAsset; }
        set { m_fontAsset = value; }
    }

    public TextAlignmentOptions alignment
    {
        get { return m_textAlignment; }
        set { m_textAlignment = value; }
    }

    public bool enableAutoSizing
    {
        get { return m_enableAutoSizing; }
        set { m_enableAutoSizing = value; }
    }

    public TextWrappingModes textWrappingMode
    {
        get { return m_TextWrappingMode; }
        set { m_TextWrappingMode = value; }
    }

    // The older switch for the same setting: on is Normal, off is NoWrap.
    public bool enableWordWrapping
    {
        get { return m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace; }
        set { m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
    }

    public TextOverflowModes overflowMode
    {
        get { return m_overflowMode; }
        set { m_overflowMode = value; }
    }

    public float preferredWidth => GetPreferredValues(m_text).x;

    // Width: half the font size per character of the longest line; height: the font size per line.
    public Vector2 GetPreferredValues(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Vector2.zero;
        }
        string[] lines = text.Split('\n');
        int longest = 0;
        foreach (var line in lines)
        {
            longest = Math.Max(longest, line.TrimEnd('\r').Length);
        }
        return new Vector2(0.5f * m_fontSize * longest, m_fontSize * lines.Length);
    }
}

public class TextMeshProUGUI : TMP_Text
{
}
