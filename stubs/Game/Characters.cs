// Stand-in for the game's characters (Character, Humanoid, Player, VisEquipment), written for this
// project's tests and example from the plug-in's calls: equip fields by item type, the action queue,
// pickup, eating and drinking, the grave, recipes and saving. Methods the plug-in patches are declared
// on the type it names and kept from inlining so Harmony can reach them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
}

public class Character : MonoBehaviour
{
    public bool m_dead;
    public bool m_swimming;
    public bool m_inInterior;
    protected SEMan m_seman;

    protected virtual void Awake()
    {
        m_seman = new SEMan();
    }

    public bool IsDead() => m_dead;
    public bool IsSwimming() => m_swimming;
    public bool InInterior() => m_inInterior;
    public SEMan GetSEMan() => m_seman;
    public virtual bool InAttack() => false;
    public bool InDodge() => false;
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public VisEquipment GetVisEquipment() => GetComponent<VisEquipment>();
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    // Puts the item into the field of its type; the utility branch reads and writes m_utilityItem
    // once each.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || TakesBothHands(m_leftItem)) UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, false);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
        }
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    private static bool TakesBothHands(ItemDrop.ItemData item)
    {
        return item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && Array.IndexOf(WornItems(), item) >= 0;
    }

    // Every equip field's item, the empty ones as null.
    protected ItemDrop.ItemData[] WornItems() => new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        foreach (var item in WornItems())
        {
            UnequipItem(item, false);
        }
    }

    // The game's use of an item from an inventory: eaten or drunk, or put on and taken off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        inventory ??= m_inventory;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item, false);
        else if (item.IsEquipable()) ToggleEquipped(item);
    }

    protected virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        return false;
    }

    // Takes an item lying in the world into the inventory; false when it does not fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // autoequip and autoPickupDelay are ignored in this stub, so a picked-up item is only
        // added to the inventory; the game's Pickup can also put a picked-up weapon straight into
        // an empty hand when autoequip is set.
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData)) return false;
        var item = drop.m_itemData;
        item.m_equipped = false;
        if (!m_inventory.AddItem(item)) return false;
        Destroy(go);
        return true;
    }

    // Puts the hands away: the hand items are kept aside as hidden and unequipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        var right = m_rightItem;
        var left = onlyRightHand ? null : m_leftItem;
        if (right == null && left == null) return;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        var right = m_hiddenRightItem;
        var left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (right != null && m_inventory.ContainsItem(right)) EquipItem(right, false);
        if (left != null && m_inventory.ContainsItem(left)) EquipItem(left, false);
    }

    // Items lying outside the grid are dropped on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToList())
        {
            var pos = item.m_gridPos;
            if (pos.x >= 0 && pos.y >= 0 && pos.x < m_inventory.GetWidth() && pos.y < m_inventory.GetHeight()) continue;
            UnequipItem(item, false);
            m_inventory.RemoveItem(item);
            ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + Vector3.up, transform.rotation);
        }
    }

    // The effects of the worn items: new ones start, ones no longer worn end.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentStatusEffects()
    {
        var now = new HashSet<StatusEffect>();
        foreach (var item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item != null && item.m_shared.m_equipStatusEffect != null) now.Add(item.m_shared.m_equipStatusEffect);
        }
        foreach (var effect in m_equipmentStatusEffects)
        {
            if (!now.Contains(effect)) m_seman.RemoveStatusEffect(effect.NameHash(), true);
        }
        foreach (var effect in now)
        {
            if (!m_equipmentStatusEffects.Contains(effect)) m_seman.AddStatusEffect(effect);
        }
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(now);
    }

    // An attack with the held weapon; a bow takes one piece of its ammunition from the inventory.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? m_leftItem : m_rightItem;
        if (weapon == null) return false;
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        var ammo = m_inventory.GetAmmoItem(weapon.m_shared.m_ammoType);
        // This stub only picks the held weapon and spends one piece of matching ammunition; the
        // game's StartAttack also checks things such as stamina and the current attack state, and
        // starts the attack itself, none of which happens here.
        return ammo != null && m_inventory.RemoveItem(ammo, 1);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public List<ItemDrop.ItemData> m_foods = new List<ItemDrop.ItemData>();
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public bool m_inBed;
    public bool m_intro;
    public bool m_teleporting;
    public float m_maxCarryWeight = 300f;
    public long m_playerID = 1;
    public TombStone m_lastGrave;

    private readonly List<EquipAction> m_actionQueue = new List<EquipAction>();
    private float m_actionTimer;

    private sealed class EquipAction
    {
        internal ItemDrop.ItemData item;
        internal bool equip;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_inventory.m_onChanged += OnInventoryChanged;
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // Each frame the local player runs its action queue and reads the hotbar keys.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        UpdateActionQueue(Time.deltaTime);
        if (!TakeInput()) return;
        for (int slot = 1; slot <= 8; slot++)
        {
            if (ZInput.GetKeyDown(KeyCode.Alpha0 + slot, true)) UseHotbarItem(slot);
        }
    }

    private bool TakeInput() => !InventoryGui.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (IsItemEquiped(item)) QueueUnequipAction(item);
        else QueueEquipAction(item);
        return true;
    }

    public void QueueEquipAction(ItemDrop.ItemData item) => Queue(item, true);
    public void QueueUnequipAction(ItemDrop.ItemData item) => Queue(item, false);

    private void Queue(ItemDrop.ItemData item, bool equip)
    {
        if (item == null) return;
        if (m_actionQueue.RemoveAll(a => a.item == item) > 0) return;
        if (m_actionQueue.Count == 0) m_actionTimer = 0f;
        m_actionQueue.Add(new EquipAction { item = item, equip = equip });
    }

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(a => a.item == item);
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_actionQueue.Exists(a => a.item == item);

    // The first queued action is carried out once its item's equip time has passed; an item that
    // left the inventory is not put on, while taking one off always goes through.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        var action = m_actionQueue[0];
        m_actionTimer += dt;
        if (m_actionTimer < action.item.m_shared.m_equipDuration) return;
        m_actionQueue.RemoveAt(0);
        m_actionTimer = 0f;
        if (action.equip && !m_inventory.ContainsItem(action.item)) return;
        if (action.equip) EquipItem(action.item);
        else UnequipItem(action.item);
    }

    // Food fills one of three stomach slots; a potion starts its effect. One piece is used up.
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food)
        {
            // A food that is already in a stomach slot is always refused here, while the game lets
            // the same food be eaten again once its remaining time runs low.
            if (m_foods.Any(f => f.m_shared.m_name == item.m_shared.m_name) || m_foods.Count >= 3) return false;
            var eaten = item.Clone();
            eaten.m_stack = 1;
            m_foods.Add(eaten);
        }
        else if (item.m_shared.m_consumeStatusEffect != null)
        {
            if (m_seman.HaveStatusEffect(item.m_shared.m_consumeStatusEffect.NameHash())) return false;
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        }
        inventory.RemoveItem(item, 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInventoryChanged()
    {
        foreach (var item in m_inventory.GetAllItems())
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // amount and icon are dropped in this stub; the game passes them on to
        // MessageHud.ShowMessage along with the type and the text.
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    public bool InBed() => m_inBed;
    public bool InIntro() => m_intro;
    public bool IsTeleporting() => m_teleporting;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public long GetPlayerID() => m_playerID;

    private bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out var known) && known >= level;

    // Discovering asks whether every ingredient has been seen; otherwise whether the inventory holds them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var need in recipe.m_resources)
        {
            string name = need.m_resItem.m_itemData.m_shared.m_name;
            // qualityLevel is ignored in this stub, so every check asks for m_amount times amount;
            // in the game the count a requirement asks for depends on the quality level.
            if (discover ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < need.m_amount * amount) return false;
        }
        return true;
    }

    // The recipes the player can look at: every enabled recipe whose ingredients have been seen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && HaveRequirements(recipe, true, 0)) available.Add(recipe);
        }
    }

    // What dies with the player is taken off: each worn field in turn (not through UnequipAllItems).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipDeathDropItems()
    {
        foreach (var item in WornItems())
        {
            UnequipItem(item, false);
        }
    }

    // Death: a grave of this player's takes the whole inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipDeathDropItems();
        var go = new GameObject("Player_tombstone");
        go.SetActive(false);
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        var container = go.AddComponent<Container>();
        container.m_width = m_inventory.GetWidth();
        container.m_height = m_inventory.GetHeight();
        var stone = go.AddComponent<TombStone>();
        go.SetActive(true);
        stone.Setup(name, m_playerID);
        container.GetInventory().MoveInventoryToGrave(m_inventory);
        m_lastGrave = stone;
    }

    public void OnDeath()
    {
        CreateTombStone();
        m_dead = true;
    }

    public void Save(ZPackage pkg)
    {
        // Only the inventory and the custom data are written, with no version number ahead of
        // them, so this layout is not the game's player save format; Load below reads exactly what
        // this method writes, in the same order.
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            m_customData[pkg.ReadString()] = pkg.ReadString();
        }
        foreach (var item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList())
        {
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }
}
