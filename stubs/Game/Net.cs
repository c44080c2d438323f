// Stand-in for the game's network data (ZPackage, ZDO, ZNetView), written for this project's tests
// and example from the plug-in's calls. There is no network: a ZDO is shared data with an owner id,
// and this client is the one whose id is ZDO.LocalId.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        stream = new MemoryStream();
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        writer.Write(data);
        stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64))
    {
    }

    public void Write(int value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(Vector2i value) { writer.Write(value.x); writer.Write(value.y); }

    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector2i ReadVector2i() => new Vector2i(reader.ReadInt32(), reader.ReadInt32());

    public byte[] GetArray()
    {
        writer.Flush();
        return stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public class ZDO
{
    // The id of this client; a ZDO owned by another id belongs to another client.
    public static long LocalId = 1;

    public long m_owner = LocalId;
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();

    public bool IsOwner() => m_owner == LocalId;
    public void SetOwner(long owner) => m_owner = owner;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var value) ? value : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDO.LocalId); }
}
