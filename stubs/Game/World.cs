// Stand-in for the game's world classes (ZNetScene, ObjectDB, recipes, crafting stations, global
// keys, environment, containers and graves, messages, input, the console), written for this
// project's tests and example from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public bool IsAreaReady(Vector3 point) => true;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Takes over the items and recipes of another database, as when a world loads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var prefab) ? prefab : null;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public enum GlobalKeys
{
    DeathKeepEquip = 100,
    DeathDeleteItems,
    DeathDeleteUnequipped
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Nothing in this stub ever adds a key to the set, so every global key reads as unset.
    /// </summary>
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None, Meadows, Mistlands = 7
    }
}

// Day and night: daylight from six in the morning to six in the evening of the day's fraction.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_dayFraction = 0.5f;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsDaylight() => instance == null || instance.m_dayFraction >= 0.25f && instance.m_dayFraction < 0.75f;
}

public class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory("Container", null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    // Take all: the game asks the owner of the container and the answer arrives here.
    public void TakeAll(Humanoid character)
    {
        // This stub sends no request to the container's owner and asks nothing of it; the response
        // handler runs at once, granted, with the local id, whoever owns the container.
        RPC_TakeAllResponse(ZDO.LocalId, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TakeAllResponse(long uid, bool granted)
    {
        var player = Player.m_localPlayer;
        if (!granted || player == null) return;
        player.GetInventory().MoveAll(m_inventory);
        var stone = GetComponent<TombStone>();
        if (stone != null && m_inventory.NrOfItems() == 0) Destroy(gameObject);
    }
}

public class TombStone : MonoBehaviour
{
    public long m_owner;

    public void Setup(string ownerName, long owner)
    {
        m_owner = owner;
    }

    private bool IsOwner() => Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == m_owner;

    // Whether the whole grave fits into the player's inventory, in slots and in weight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EasyFitInInventory(Player player)
    {
        var grave = GetComponent<Container>().GetInventory();
        var inventory = player.GetInventory();
        return inventory.GetEmptySlots() >= grave.NrOfItems()
            && inventory.GetTotalWeight() + grave.GetTotalWeight() <= player.GetMaxCarryWeight();
    }

    // The owner walks up to the grave: what fits is taken at once.
    public bool Interact(Player player)
    {
        if (!IsOwner() || !EasyFitInInventory(player)) return false;
        GetComponent<Container>().TakeAll(player);
        return true;
    }
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text) => m_messages.Add(text);
}

// The keyboard as the game reads it; the host presses and releases keys.
public static class ZInput
{
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    private static readonly Dictionary<KeyCode, int> pressedAt = new Dictionary<KeyCode, int>();

    public static bool GetKey(KeyCode key, bool logWarning = true) => held.Contains(key);

    // Down in the frame after the press only.
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => pressedAt.TryGetValue(key, out var frame) && frame == Time.frameCount - 1;

    public static void Press(params KeyCode[] keys)
    {
        foreach (var key in keys)
        {
            held.Add(key);
            pressedAt[key] = Time.frameCount;
        }
    }

    public static void Release(params KeyCode[] keys)
    {
        foreach (var key in keys)
        {
            held.Remove(key);
        }
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

// The game's console: named commands, and the lines it shows.
public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static Terminal console;

    public readonly List<string> m_chatBuffer = new List<string>();

    public static Terminal instance => console ??= new Terminal();

    public class ConsoleEventArgs
    {
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    public bool TryRunCommand(string text)
    {
        var args = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) return false;
        command.Action(new ConsoleEventArgs { Context = this });
        return true;
    }
}
