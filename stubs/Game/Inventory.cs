// Stand-in for the game's inventory grid, written for this project's tests and example from the
// plug-in's calls. Methods the plug-in patches are kept from inlining so Harmony can reach them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; Changed(false, false); }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    private void Changed(bool a, bool b)
    {
        m_onChanged?.Invoke();
    }

    // Tops up stacks of the same kind, then takes the rest into the first empty slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        bool changed = false;
        foreach (var stack in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (stack == item || !stack.IsSameType(item) || stack.m_stack >= stack.m_shared.m_maxStackSize) continue;
            int move = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            stack.m_stack += move;
            item.m_stack -= move;
            changed = true;
        }
        if (item.m_stack <= 0)
        {
            Changed(false, false);
            return true;
        }
        var free = FindEmptySlot(true);
        if (free.x < 0)
        {
            if (changed) Changed(false, false);
            return false;
        }
        item.m_gridPos = free;
        m_inventory.Add(item);
        Changed(false, false);
        return true;
    }

    // The whole item at one place: merged into a stack of its kind there, or put into the empty slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        var there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (there == item || !there.IsSameType(item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
            item.m_stack = 0;
            Changed(false, false);
            return true;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed(false, false);
        return true;
    }

    // Adds amount of the item at (x, y): a copy of that size into an empty slot, or onto a stack of its kind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge = true)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var there = GetItemAt(x, y);
        if (there == null)
        {
            var copy = item.Clone();
            copy.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
            copy.m_gridPos = new Vector2i(x, y);
            copy.m_equipped = false;
            m_inventory.Add(copy);
            Changed(false, false);
            return true;
        }
        if (!merge || there == item || !there.IsSameType(item)) return false;
        int move = Math.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
        if (move <= 0) return false;
        there.m_stack += move;
        Changed(false, false);
        return true;
    }

    // Moves amount of the item from another inventory to (x, y); only what arrived leaves the source.
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        var before = GetItemAt(x, y);
        int had = before != null ? before.m_stack : 0;
        if (!AddItem(item, amount, x, y, true)) return;
        var after = GetItemAt(x, y);
        int added = after != null ? after.m_stack - (after == before ? had : 0) : 0;
        // What arrived is taken off the item, also when the source no longer lists it.
        if (added > 0 && !fromInventory.RemoveItem(item, added)) item.m_stack -= Math.Min(added, item.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // The counts take every item of the list as one slot, wherever it lies, as the game's do.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float SlotsUsedPercentage() => m_inventory.Count * 100f / (m_width * m_height);

    // The first empty slot of the grid's own rows, from the top or from the bottom; (-1, -1) when full.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel) room += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        }
        return room;
    }

    // Whether stack of the item (its whole stack when stack is below 1) fits into stacks and empty slots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    // The ammunition a weapon of that ammo type shoots: the first stack of it in the grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (var item in m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
        {
            var type = item.m_shared.m_itemType;
            if ((type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable) && item.m_shared.m_ammoType == ammoName
                && (matchPrefabName == null || item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName))
            {
                return item;
            }
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    // Items worn down below their full durability, for the repair bench.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (var item in m_inventory)
        {
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
        }
    }

    // The items of the top row that the hotbar shows, slots 1 to 8.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetBoundItems(List<ItemDrop.ItemData> bound)
    {
        bound.Clear();
        foreach (var item in m_inventory)
        {
            if (item.m_gridPos.y == 0 && item.m_gridPos.x >= 0 && item.m_gridPos.x < 8) bound.Add(item);
        }
    }

    // Takes every item of the other inventory that fits; what does not fit stays there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList())
        {
            if (AddItem(item)) fromInventory.RemoveItem(item);
        }
        fromInventory.Changed(false, false);
        Changed(false, false);
    }

    // A grave takes over the whole inventory, each item at its own place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.GetWidth();
        m_height = Math.Max(m_height, original.GetHeight());
        foreach (var item in original.GetAllItems())
        {
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.GetAllItems().Clear();
        original.Changed(false, false);
        Changed(false, false);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    // Reads what Save wrote; each item is made from its prefab in ObjectDB, unknown ones are skipped.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            var data = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int p = 0; p < pairs; p++)
            {
                data[pkg.ReadString()] = pkg.ReadString();
            }
            var source = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = source != null ? source.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Debug.LogWarning("Inventory " + m_name + ": unknown item " + prefab + " skipped");
                continue;
            }
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = source;
            // A stack is cut to the item's own limit.
            item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed(false, false);
    }
}
