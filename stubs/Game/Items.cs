// Stand-in for the game's item classes (ItemDrop, its item and shared data, grid positions, skills,
// status effects), written for this project's tests and example from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Plain item data for tests: grid positions, a string hash, status effect bookkeeping, and
/// ItemDrop with its per-item and shared data.
/// </summary>
[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i other && other == this;
    public override int GetHashCode() => x * 7919 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    // A hash that stays the same across runs and processes (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        // These FNV-1a values differ from the game's own GetStableHashCode, so a hash made here
        // matches only other hashes made by this stub.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, Pickaxes
    }
}

public class StatusEffect : ScriptableObject
{
    public int NameHash() => name.GetStableHashCode();
}

// The status effects a character has now.
public class SEMan
{
    private readonly List<StatusEffect> effects = new List<StatusEffect>();

    /// <summary>
    /// resetTime and the level arguments are ignored here; the game's SEMan restarts the time of an
    /// effect it already has when resetTime is set.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect effect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, long skillType = -1)
    {
        if (effect == null) return null;
        var have = effects.Find(e => e.NameHash() == effect.NameHash());
        if (have != null) return have;
        effects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => effects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    public bool HaveStatusEffect(int nameHash) => effects.Exists(e => e.NameHash() == nameHash);
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // Spawns the item's prefab in the world carrying amount of the item.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount > 0 ? Math.Min(amount, item.m_stack) : item.m_stack;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        // A copy with its own custom data; the shared data stays shared, as for every item of a kind.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)] : null;
        /// <summary>
        /// Quality is ignored here, and GetMaxDurability adds nothing per quality level, whereas
        /// the game's item can change both with its quality.
        /// </summary>
        public float GetWeight(int quality = -1) => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public float GetDurabilityPercentage() => m_shared.m_maxDurability > 0f ? Mathf.Clamp01(m_durability / m_shared.m_maxDurability) : 1f;
        public string GetTooltip(int stackOverride = -1) => m_shared.m_description + "\nWeight: " + GetWeight();

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft: case ItemType.Bow:
                case ItemType.Shield: case ItemType.Torch: case ItemType.Tool: case ItemType.Helmet: case ItemType.Chest:
                case ItemType.Legs: case ItemType.Shoulder: case ItemType.Utility: case ItemType.Trinket: case ItemType.Ammo:
                    return true;
            }
            return false;
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Torch, Misc,
            Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_value;
            public float m_armor;
            public float m_equipDuration = 1f;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public bool m_destroyBroken;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
        }
    }
}
