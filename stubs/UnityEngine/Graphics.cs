// Stand-in for part of the Unity engine: textures (pixels kept in memory), render textures,
// Graphics.Blit, sprites, meshes, shaders, materials, image size reading, renderers, lights and
// cameras. Written for this project's tests and example; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat
{
    RGBA32 = 4,
}

public enum TextureWrapMode
{
    Clamp = 1,
}

public enum FilterMode
{
    Bilinear = 1,
}

public enum RenderTextureFormat
{
    ARGB32,
    Default = 7,
}

public enum SpriteMeshType
{
    FullRect,
    Tight,
}

public enum LightType
{
    Point = 2,
}

public enum LightShadows
{
    None,
    Soft = 2,
}

// Pixels are Color32 values, row by row from the bottom.
public class Texture : Object
{
    internal int m_Width;
    internal int m_Height;
    internal Color32[] m_Pixels = new Color32[0];

    protected Texture()
    {
    }

    public int width => m_Width;
    public int height => m_Height;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;

    // New size, all pixels transparent.
    internal void Allocate(int w, int h)
    {
        m_Width = Math.Max(0, w);
        m_Height = Math.Max(0, h);
        m_Pixels = new Color32[m_Width * m_Height];
    }

    internal override Object CloneObject()
    {
        var copy = (Texture)base.CloneObject();
        copy.m_Pixels = (Color32[])m_Pixels.Clone();
        return copy;
    }
}

public class Texture2D : Texture
{
    /// <summary>
    /// The format and mipChain arguments are ignored. Pixels are always held as Color32 at one
    /// level, with no mipmaps.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        Allocate(width, height);
    }

    public void SetPixel(int x, int y, Color color)
    {
        if (x >= 0 && y >= 0 && x < m_Width && y < m_Height)
        {
            m_Pixels[y * m_Width + x] = color;
        }
    }

    // Outside the texture the wrap mode decides which pixel is read.
    public Color GetPixel(int x, int y)
    {
        if (m_Pixels.Length == 0)
        {
            return Color.clear;
        }
        return m_Pixels[Wrap(y, m_Height) * m_Width + Wrap(x, m_Width)];
    }

    private int Wrap(int v, int size)
    {
        if (wrapMode == TextureWrapMode.Clamp)
        {
            return Mathf.Clamp(v, 0, size - 1);
        }
        int r = v % size;
        return r < 0 ? r + size : r;
    }

    public void SetPixels32(Color32[] colors)
    {
        if (colors == null || colors.Length != m_Pixels.Length)
        {
            throw new ArgumentException("SetPixels32 needs exactly width * height colours.");
        }
        Array.Copy(colors, m_Pixels, colors.Length);
    }

    public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

    // Uploading and compressing have nothing to do here.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
    }

    public void Compress(bool highQuality)
    {
    }

    // Copies a block of RenderTexture.active's pixels to (destX, destY) here.
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        var from = RenderTexture.active;
        // Unity reads from the screen when no RenderTexture is active. Here the call only logs an
        // error and leaves every pixel as it was.
        if (from == null)
        {
            Debug.LogError("ReadPixels: no active RenderTexture to read from.");
            return;
        }
        int sx0 = (int)source.x;
        int sy0 = (int)source.y;
        int w = (int)source.width;
        int h = (int)source.height;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int sx = sx0 + x, sy = sy0 + y, dx = destX + x, dy = destY + y;
                if (sx >= 0 && sy >= 0 && sx < from.m_Width && sy < from.m_Height && dx >= 0 && dy >= 0 && dx < m_Width && dy < m_Height)
                {
                    m_Pixels[dy * m_Width + dx] = from.m_Pixels[sy * from.m_Width + sx];
                }
            }
        }
    }
}

public class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
    {
        Allocate(width, height);
    }

    public static RenderTexture active { get; set; }

    /// <summary>
    /// Unity may hand back a pooled texture. Here each call allocates a new one, and the depth and
    /// format arguments have no effect.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
    {
        return new RenderTexture(width, height, depthBuffer, format);
    }

    public static void ReleaseTemporary(RenderTexture temp)
    {
        if (temp != null)
        {
            // Unity returns the texture to its pool for reuse. Here it is destroyed.
            Destroy(temp);
        }
    }
}

public static class Graphics
{
    // Scales the source's pixels into the target, nearest neighbour.
    public static void Blit(Texture source, RenderTexture dest)
    {
        // Unlike Unity, which makes dest the active render target after a Blit, this stub leaves
        // RenderTexture.active unchanged. The source's filterMode is also ignored.
        if (source == null || dest == null || source.m_Width == 0 || source.m_Height == 0)
        {
            return;
        }
        for (int y = 0; y < dest.m_Height; y++)
        {
            int sy = Math.Min(source.m_Height - 1, (int)((y + 0.5f) * source.m_Height / dest.m_Height));
            for (int x = 0; x < dest.m_Width; x++)
            {
                int sx = Math.Min(source.m_Width - 1, (int)((x + 0.5f) * source.m_Width / dest.m_Width));
                dest.m_Pixels[y * dest.m_Width + x] = source.m_Pixels[sy * source.m_Width + sx];
            }
        }
    }
}

// Reads only the size of PNG and JPEG data; the pixels are left transparent.
public static class ImageConversion
{
    public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

    /// <summary>
    /// markNonReadable is ignored. In Unity, true makes the texture's pixels unreadable from script
    /// afterwards, but here GetPixel and GetPixels32 keep working.
    /// </summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        if (tex == null || data == null)
        {
            return false;
        }
        if (!PngSize(data, out int width, out int height) && !JpegSize(data, out width, out height))
        {
            return false;
        }
        tex.Allocate(width, height);
        return true;
    }

    private static int BigEndian(byte[] data, int at, int count)
    {
        int value = 0;
        for (int i = 0; i < count; i++)
        {
            value = (value << 8) | data[at + i];
        }
        return value;
    }

    // The signature, then the IHDR chunk with width and height.
    private static bool PngSize(byte[] data, out int width, out int height)
    {
        width = height = 0;
        byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        if (data.Length < 24)
        {
            return false;
        }
        for (int i = 0; i < signature.Length; i++)
        {
            if (data[i] != signature[i])
            {
                return false;
            }
        }
        if (data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D' || data[15] != (byte)'R')
        {
            return false;
        }
        width = BigEndian(data, 16, 4);
        height = BigEndian(data, 20, 4);
        return width > 0 && height > 0;
    }

    // Walks the markers to the first start-of-frame (C0..CF but C4, C8, CC): height, then width.
    private static bool JpegSize(byte[] data, out int width, out int height)
    {
        width = height = 0;
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
        {
            return false;
        }
        int at = 2;
        while (at + 1 < data.Length)
        {
            if (data[at] != 0xFF)
            {
                return false;
            }
            while (at < data.Length && data[at] == 0xFF)
            {
                at++;
            }
            if (at >= data.Length)
            {
                return false;
            }
            byte marker = data[at++];
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8))
            {
                continue;
            }
            if (marker == 0xD9 || marker == 0xDA || at + 2 > data.Length)
            {
                return false;
            }
            int length = BigEndian(data, at, 2);
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                if (at + 7 > data.Length)
                {
                    return false;
                }
                height = BigEndian(data, at + 3, 2);
                width = BigEndian(data, at + 5, 2);
                return width > 0 && height > 0;
            }
            if (length < 2)
            {
                return false;
            }
            at += length;
        }
        return false;
    }
}

public sealed class Sprite : Object
{
    private Sprite()
    {
    }

    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;

    // pivot is given as a fraction of the rect.
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
    {
        if (texture == null)
        {
            Debug.LogError("Sprite.Create needs a texture.");
            return null;
        }
        // Only the texture and rect are kept. The pivot, pixelsPerUnit, extrude, meshType and
        // border arguments are dropped, so the sprite has no pivot or bounds.
        return new Sprite
        {
            texture = texture,
            rect = rect,
        };
    }
}

public sealed class Mesh : Object
{
    private Vector3[] m_Vertices = new Vector3[0];
    private Vector3[] m_Normals = new Vector3[0];
    private Vector2[] m_Uv = new Vector2[0];
    private int[] m_Triangles = new int[0];

    public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
    public Bounds bounds { get; set; }

    public Vector3[] vertices
    {
        get { return (Vector3[])m_Vertices.Clone(); }
        set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
    }

    public Vector3[] normals
    {
        get { return (Vector3[])m_Normals.Clone(); }
        set { m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
    }

    public Vector2[] uv
    {
        get { return (Vector2[])m_Uv.Clone(); }
        set { m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
    }

    /// <summary>
    /// Unity checks that every index names an existing vertex and recalculates the bounds when
    /// triangles are assigned. This setter does neither, so bounds change only through
    /// RecalculateBounds.
    /// </summary>
    public int[] triangles
    {
        get { return (int[])m_Triangles.Clone(); }
        set { m_Triangles = value != null ? (int[])value.Clone() : new int[0]; }
    }

    public void RecalculateBounds()
    {
        if (m_Vertices.Length == 0)
        {
            bounds = default;
            return;
        }
        Vector3 min = m_Vertices[0], max = m_Vertices[0];
        foreach (var v in m_Vertices)
        {
            min = Vector3.Min(min, v);
            max = Vector3.Max(max, v);
        }
        var b = new Bounds();
        b.SetMinMax(min, max);
        bounds = b;
    }

    // Each vertex gets the normalised sum of the faces around it.
    public void RecalculateNormals()
    {
        var sums = new Vector3[m_Vertices.Length];
        for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
        {
            int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
            if (a < 0 || b < 0 || c < 0 || a >= sums.Length || b >= sums.Length || c >= sums.Length)
            {
                continue;
            }
            Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
            sums[a] += face;
            sums[b] += face;
            sums[c] += face;
        }
        for (int i = 0; i < sums.Length; i++)
        {
            sums[i] = sums[i].normalized;
        }
        m_Normals = sums;
    }

    /// <summary>
    /// Unity computes tangents here. This stub computes and stores none.
    /// </summary>
    public void RecalculateTangents()
    {
    }
}

// Known shaders and the property names each has.
public sealed class Shader : Object
{
    private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
    {
        { "Standard", new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_MetallicGlossMap", "_GlossMapScale" } },
        { "Diffuse", new[] { "_Color", "_MainTex" } },
    };

    private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

    internal readonly HashSet<string> m_Properties;

    private Shader(string name, string[] properties)
    {
        this.name = name;
        m_Properties = new HashSet<string>(properties);
    }

    // Null for a name this stand-in does not know.
    public static Shader Find(string name)
    {
        if (name == null || !Known.TryGetValue(name, out var properties))
        {
            return null;
        }
        lock (loaded)
        {
            if (!loaded.TryGetValue(name, out var shader) || shader == null)
            {
                loaded[name] = shader = new Shader(name, properties);
            }
            return shader;
        }
    }
}

public class Material : Object
{
    private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
    private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

    public Material(Shader shader)
    {
        this.shader = shader;
        if (HasProperty("_Color"))
        {
            colors["_Color"] = Color.white;
        }
    }

    // A copy of the shader, name and values.
    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        foreach (var pair in source.colors)
        {
            colors[pair.Key] = pair.Value;
        }
        foreach (var pair in source.textures)
        {
            textures[pair.Key] = pair.Value;
        }
    }

    public Shader shader { get; set; }

    public Texture mainTexture
    {
        get { return GetTexture("_MainTex"); }
        set { SetTexture("_MainTex", value); }
    }

    public Color color
    {
        get { return GetColor("_Color"); }
        set { SetColor("_Color", value); }
    }

    public bool HasProperty(string name) => shader != null && shader.m_Properties.Contains(name);

    /// <summary>
    /// The value is discarded. Unity stores it on the material.
    /// </summary>
    public void SetFloat(string name, float value) { }
    public void SetColor(string name, Color value) => colors[name] = value;
    public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : default;
    public void SetTexture(string name, Texture value) => textures[name] = value;
    public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;

    /// <summary>
    /// Both keyword calls do nothing. In Unity they switch a shader keyword on or off for the
    /// material.
    /// </summary>
    public void EnableKeyword(string keyword) { }
    public void DisableKeyword(string keyword) { }

    internal override Object CloneObject()
    {
        var copy = new Material(this);
        copy.hideFlags = hideFlags;
        return copy;
    }
}

public class Renderer : Component
{
    private Material[] m_Materials = new Material[0];

    public Material sharedMaterial
    {
        get
        {
            return m_Materials.Length > 0 ? m_Materials[0] : null;
        }
        set
        {
            var list = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
            list[0] = value;
            m_Materials = list;
        }
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    public Transform[] bones { get; set; } = new Transform[0];
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class LODGroup : Component
{
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public float range { get; set; } = 10f;
    public float intensity { get; set; } = 1f;
    public Color color { get; set; } = Color.white;
    public LightShadows shadows { get; set; } = LightShadows.None;
}

public sealed class Camera : Behaviour
{
    // The first enabled camera on an active object, or null.
    public static Camera main
    {
        get
        {
            // Unity returns the first enabled camera tagged "MainCamera". This stub ignores tags,
            // so any enabled camera on an active object can be returned.
            foreach (var camera in Registry.All<Camera>())
            {
                if (camera.isActiveAndEnabled)
                {
                    return camera;
                }
            }
            return null;
        }
    }
}
