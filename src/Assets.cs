/*
 * Keeps the assets the mod builds at runtime and tears them down together. CreateStorage makes an
 * inactive holder under the ZNetScene for cloned prefabs. ItemPrefabs lists those clones so
 * RegisterItems can add them to ObjectDB, and Owned collects each texture, sprite, mesh and
 * material the loaders create. The loaders turn embedded resources into textures, icons, a visual
 * and collision mesh pair, and materials copied from a stock creature. Release undoes all of it,
 * so a new scene can call CreateStorage and start from nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AdvancedEquipment;

internal static class Assets
{
    /// <summary>
    /// Parent for cloned item prefabs; null until CreateStorage runs and again after Release.
    /// </summary>
    internal static GameObject Storage;

    internal static void CreateStorage(ZNetScene scene)
    {
        // Release first, so a second scene load does not keep the previous storage, clones or
        // loaded assets.
        Release();
        Storage = new GameObject("Advanced Equipment storage");
        // Inactive holder: prefabs instantiated under it stay inactive in the hierarchy, so their
        // components do not run as live objects in the world.
        Storage.SetActive(false);
        Storage.transform.SetParent(scene.transform, false);
    }

    internal static void Release()
    {
        // ObjectDB is only touched when clones were registered and the item list exists; null
        // entries are dropped in the same pass.
        if (ItemPrefabs.Count > 0 && ObjectDB.instance != null && ObjectDB.instance.m_items != null)
        {
            ObjectDB.instance.m_items.RemoveAll(i => i == null || ItemPrefabs.Contains(i));
        }
        ItemPrefabs.Clear();
        // Textures, sprites, meshes and materials are not children of Storage, so each is
        // destroyed here on its own.
        foreach (var asset in Owned)
        {
            if (asset != null) { Object.Destroy(asset); }
        }
        Owned.Clear();
        if (Storage != null) { Object.Destroy(Storage); }
        Storage = null;
    }

    internal static readonly List<GameObject> ItemPrefabs = new();
    internal static readonly List<Object> Owned = new();

    internal static void RegisterScene(ZNetScene scene, GameObject prefab)
        => ObriNia.Prefabs.RegisterScene(scene, prefab);

    /// <summary>
    /// Throws instead of returning null and names the prefab, so a missing stock prefab stops the
    /// caller early.
    /// </summary>
    internal static GameObject Need(ZNetScene scene, string name)
        => scene.GetPrefab(name) ?? throw new InvalidOperationException("Prefab missing: " + name);

    /// <summary>Adds the clones to the item list once the stock list is loaded.</summary>
    internal static void RegisterItems(ObjectDB db)
    {
        // Does nothing before the clones exist or while the item list is not loaded.
        if (db == null || db.m_items == null || ItemPrefabs.Count == 0) { return; }
        var added = false;
        foreach (var prefab in ItemPrefabs)
        {
            if (prefab != null && !db.m_items.Contains(prefab)) { db.m_items.Add(prefab); added = true; }
        }
        // UpdateRegisters is private, so it is found by reflection and only run when the list
        // changed. A failure is logged, and the added items stay in the list.
        if (!added) { return; }
        try { AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null); }
        catch (Exception e) { AdvancedEquipmentPlugin.Log.LogError("ObjectDB.UpdateRegisters failed: " + e); }
    }

    /// <summary>
    /// Manifest names carry a lower-case prefix, so "belt1.bin" is looked up as
    /// "advancedequipment.belt1.bin". A missing resource throws FileNotFoundException, which
    /// AddGlow treats as no glow.
    /// </summary>
    internal static Stream Resource(string name)
        => Assembly.GetExecutingAssembly().GetManifestResourceStream("advancedequipment." + name)
            ?? throw new FileNotFoundException("Embedded resource missing: " + name);

    private static byte[] Bytes(string resource)
    {
        using var stream = Resource(resource);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    internal static Texture2D LoadTexture(string resource)
    {
        var bytes = Bytes(resource);
        // The 2 by 2 size is a placeholder, since LoadImage resizes the texture to the image.
        // Mipmaps are on for model textures and off for icons.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(texture, bytes)) { throw new InvalidDataException(resource); }
        texture.name = "AE " + resource;
        texture.wrapMode = TextureWrapMode.Clamp;
        Owned.Add(texture);
        return texture;
    }

    internal static Sprite LoadIcon(string resource)
    {
        var bytes = Bytes(resource);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, bytes)) { throw new InvalidDataException(resource); }
        texture.name = "AE " + resource;
        Owned.Add(texture);
        // The sprite covers the whole texture with its pivot in the centre; both texture and
        // sprite are owned, so Release frees them.
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        Owned.Add(sprite);
        return sprite;
    }

    internal static void ReadMeshes(string resource, out Mesh visual, out Mesh collision)
    {
        using var reader = new BinaryReader(Resource(resource));
        // The stream must start with the eight-byte ASCII tag compared here; anything else is
        // rejected before any counts are read.
        if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(8)) != "COAHS100")
        {
            throw new InvalidDataException(resource + ": bad header");
        }
        // After the tag come four int32 counts, then positions and normals (three floats each),
        // UVs (two floats), visual indices, hull positions and hull indices. They are read
        // strictly in that order.
        var vertices = reader.ReadInt32();
        var triangles = reader.ReadInt32();
        var hullVertices = reader.ReadInt32();
        var hullTriangles = reader.ReadInt32();
        // These local readers share the one BinaryReader, so each call consumes the next values in
        // the stream.
        Vector3[] Vectors(int count)
        {
            var values = new Vector3[count];
            for (var i = 0; i < count; i++) { values[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
            return values;
        }
        int[] Indices(int count)
        {
            var values = new int[count];
            for (var i = 0; i < count; i++) { values[i] = reader.ReadInt32(); }
            return values;
        }
        var vert = Vectors(vertices);
        var nrm = Vectors(vertices);
        var uv = new Vector2[vertices];
        for (var i = 0; i < vertices; i++) { uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle()); }
        visual = new Mesh { name = "AE " + resource };
        // 16-bit indices reach 65535 at most, so larger meshes switch to 32-bit before triangles
        // are assigned.
        if (vertices > 65000) { visual.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
        visual.vertices = vert;
        visual.normals = nrm;
        visual.uv = uv;
        // Each count read here is a number of index values, three per triangle, and they are
        // assigned after the vertices they refer to.
        visual.triangles = Indices(triangles);
        visual.RecalculateBounds();
        visual.RecalculateTangents();
        collision = new Mesh { name = "AE " + resource + " collider" };
        collision.vertices = Vectors(hullVertices);
        collision.triangles = Indices(hullTriangles);
        collision.RecalculateBounds();
        // The collision mesh has only positions and indices, so its normals are computed here; the
        // visual normals come from the file.
        collision.RecalculateNormals();
        Owned.Add(visual); Owned.Add(collision);
    }

    internal static void AddGlow(Material material, string resource)
    {
        Texture2D texture;
        // A missing glow resource just means the item has none. Any other load error is logged and
        // leaves the material unchanged.
        try { texture = LoadTexture(resource); }
        catch (FileNotFoundException) { return; }
        catch (Exception e) { AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the glow " + resource + " could not be loaded: " + e.Message); return; }
        if (material.HasProperty("_EmissionMap")) { material.SetTexture("_EmissionMap", texture); }
        if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", new Color(1.35f, 1.35f, 1.35f, 1f)); }
        material.EnableKeyword("_EMISSION");
    }

    private static void SetTexture(Material m, string name, Texture t) { if (m.HasProperty(name)) { m.SetTexture(name, t); } }
    private static void SetFloat(Material m, string name, float v) { if (m.HasProperty(name)) { m.SetFloat(name, v); } }

    /// <summary>
    /// Tries materials in this order: the JotunWarrior body material, then any material on
    /// JotunWarrior, then one from StoneGolem, and finally the Standard or Diffuse shader. Need
    /// throws when JotunWarrior is absent, so the StoneGolem step only runs when the warrior
    /// carries no material.
    /// </summary>
    internal static Material Surface(string colour)
    {
        var scene = ZNetScene.instance;
        var stoneGolem = scene.GetPrefab("StoneGolem");
        var warrior = Need(scene, "JotunWarrior");
        var source = warrior.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(r => r.name == "bodymale").Select(r => r.sharedMaterial).FirstOrDefault(m => m != null)
            ?? warrior.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null)
            ?? stoneGolem?.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
        // Copying leaves the stock creature material untouched.
        var material = source != null ? new Material(source) : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse"));
        material.name = "AE " + colour;
        Owned.Add(material);
        var texture = LoadTexture(colour);
        texture.filterMode = FilterMode.Bilinear;
        texture.anisoLevel = 4;
        // Apply(false, true) after compression drops the CPU copy of the texture; if this fails,
        // the uncompressed texture is used.
        try { texture.Compress(false); texture.Apply(false, true); }
        catch (Exception e) { AdvancedEquipmentPlugin.Log.LogWarning("Texture compression skipped for " + colour + ": " + e.Message); }
        material.mainTexture = texture;
        material.color = Color.white;
        // Clears the source's metal, gloss, emission and colour-shift settings so only the loaded
        // colour texture shows. Properties the shader lacks are skipped. Callers that want a glow
        // call AddGlow afterwards, as Items.Add does.
        SetTexture(material, "_MetallicGlossMap", null);
        SetTexture(material, "_EmissionMap", null);
        material.DisableKeyword("_METALLICGLOSSMAP");
        material.DisableKeyword("_EMISSION");
        SetFloat(material, "_Metallic", 0f);
        SetFloat(material, "_MetalGloss", 0f);
        SetFloat(material, "_Glossiness", 0.06f);
        SetFloat(material, "_GlossMapScale", 0.06f);
        SetFloat(material, "_UseGlossmap", 0f);
        SetFloat(material, "_Hue", 0f);
        SetFloat(material, "_Saturation", 0f);
        SetFloat(material, "_Value", 0f);
        if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", Color.black); }
        return material;
    }
}
