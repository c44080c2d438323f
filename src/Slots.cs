using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AdvancedEquipment
{
    // Extra equipment cells of the local player: a 6x4 grid saved with the player.
    // Row 0: the belt and its accessories; row 1: the quiver and its ammunition;
    // row 2: three food and three potion cells bound to hotkeys; row 3: two hand
    // sets of a right and a left hand item. Worn pieces and drawn sets are kept
    // hidden in the inventory from row 200 on.
    internal static partial class Slots
    {
        /// <summary>
        /// Width and height of the cell grid; Exists further narrows which of the 24 positions are
        /// real cells.
        /// </summary>
        internal const int W = 6;
        internal const int H = 4;

        /// <summary>
        /// Custom data key under which Changed stores the whole cell inventory as a base64 package.
        /// </summary>
        private const string DataKey = "ae_inv";
        /// <summary>
        /// Custom data key holding the stack count of the ammunition in cell (1,1), so Ensure can
        /// restore a stack larger than the item's own maximum.
        /// </summary>
        private const string BigKey = "ae_big";

        /// <summary>
        /// Belt tier by shared item name; AccessoryCells is tier + 1, so a tier 2 belt opens
        /// accessory cells 1 to 3. Names not listed give tier 0, meaning not a belt.
        /// </summary>
        internal static readonly Dictionary<string, int> BeltByName = new Dictionary<string, int>
        {
            { "$item_tool_bucket_ds", 1 },
            { "$item_amber_necklace", 2 },
            { "$item_odins_brew", 3 },
            { "$item_clottreecrown", 4 }
        };

        /// <summary>
        /// Quiver tier by shared item name; AmmoCells is tier + 1 capped at 3, so tier 1 opens
        /// cells 1 and 2 and tiers 2 and 3 open cells 1 to 3. Tier 3 also halves the weight of
        /// those arrows in WeightPatch.
        /// </summary>
        internal static readonly Dictionary<string, int> QuiverByName = new Dictionary<string, int>
        {
            { "$ae_quiver_v1", 1 },
            { "$ae_quiver_v2", 2 },
            { "$ae_quiver_v3", 3 }
        };

        /// <summary>
        /// The cell inventory; null until Ensure first runs, and every patch checks it before
        /// touching the cells.
        /// </summary>
        internal static Inventory Inv;
        /// <summary>
        /// Player whose custom data Inv was read from; Ensure compares against it to decide whether
        /// to rebuild.
        /// </summary>
        private static Player owner;
        /// <summary>
        /// True only inside Ensure's load: Changed then skips saving and Accepts ignores whether a
        /// cell is open, so saved items are not refused before the belt or quiver that opens their
        /// cells is back.
        /// </summary>
        private static bool loading;
        /// <summary>
        /// Time.time at which TickPatch next runs its once-a-second checks.
        /// </summary>
        private static float nextCheck;

        private static ConfigEntry<int> arrowsPerSlot;
        private static ConfigEntry<bool> autoPlace;
        private static readonly ConfigEntry<KeyboardShortcut>[] foodKeys = new ConfigEntry<KeyboardShortcut>[3];
        private static readonly ConfigEntry<KeyboardShortcut>[] potionKeys = new ConfigEntry<KeyboardShortcut>[3];
        private static readonly ConfigEntry<string>[] foodTexts = new ConfigEntry<string>[3];
        private static readonly ConfigEntry<string>[] potionTexts = new ConfigEntry<string>[3];
        private static ConfigEntry<KeyboardShortcut> swapKey;
        private static ConfigEntry<int> hotbarSlot;

        /// <summary>
        /// Reflection handles for non-public game members, looked up once; each use checks for null
        /// or runs inside a try.
        /// </summary>
        private static readonly MethodInfo UpdateEffects = AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects");
        private static readonly MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
        private static readonly FieldInfo EffectSet = AccessTools.Field(typeof(Humanoid), "m_equipmentStatusEffects");
        /// <summary>
        /// Cache of Humanoid fields by name for Worn.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> equipFields = new Dictionary<string, FieldInfo>();
        /// <summary>
        /// Maps an item's original SharedData to the clone with a larger m_maxStackSize that lets a
        /// cell hold more than the game allows; one clone per original, replaced when the cap
        /// changes.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> bigOf = new Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Reverse of bigOf: recognises a clone and leads back to its original, which Unbig and
        /// OrigMax rely on.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData> origOf = new Dictionary<ItemDrop.ItemData.SharedData, ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Items of the set cells as last seen, right then left for set 0 and then set 1 (indices 0
        /// to 3); ResolveHands uses them to tell which item of a clashing pair was put in later.
        /// </summary>
        private static readonly ItemDrop.ItemData[] lastSet = new ItemDrop.ItemData[4];
        /// <summary>
        /// Guards ResolveHands against running again from the Changed calls its own moves trigger.
        /// </summary>
        private static bool resolving;
        private static readonly MethodInfo QueueEquip = AccessTools.Method(typeof(Player), "QueueEquipAction");
        private static readonly MethodInfo QueueUnequip = AccessTools.Method(typeof(Player), "QueueUnequipAction");
        /// <summary>
        /// Above zero while the game's action queue runs (ActionQueuePatch) or while QueueAction
        /// equips directly; EquipPatch and UnequipPatch treat such calls as player actions on the
        /// cells.
        /// </summary>
        private static int queueDepth;
        private static readonly Skills.SkillType[] weaponSkills =
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms,
            Skills.SkillType.Spears, Skills.SkillType.Axes, Skills.SkillType.Bows, Skills.SkillType.Crossbows
        };
        /// <summary>
        /// Custom data key naming the body field a broken hidden piece was worn in, so it waits in
        /// the hidden rows for that slot.
        /// </summary>
        private const string SlotKey = "ae_slot";
        private static readonly string[] bodyFields = { "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem" };
        /// <summary>
        /// First row FreeHidden places items in; far below any real grid row.
        /// </summary>
        private const int HideRow = 200;
        /// <summary>
        /// Any item with y at or above this counts as hidden.
        /// </summary>
        private const int HiddenFrom = 100;
        /// <summary>
        /// Humanoid fields checked for worn items: both hands and the five body slots.
        /// </summary>
        private static readonly string[] wornFields = { "m_rightItem", "m_leftItem", "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem" };
        private static readonly Dictionary<ItemDrop.ItemData, Vector2i> home = new Dictionary<ItemDrop.ItemData, Vector2i>();
        /// <summary>
        /// Counts game EquipItem calls in progress; only the outermost one triggers sorting in
        /// EquipPatch's finalizer.
        /// </summary>
        private static int equipDepth;
        /// <summary>
        /// Above zero while the mod itself unequips or the game hides or shows hand items;
        /// UnequipPatch then lets everything through and EquipPatch defers sorting.
        /// </summary>
        private static int hideDepth;
        /// <summary>
        /// Above zero while Player.Load runs; SyncWorn does nothing then.
        /// </summary>
        private static int loadDepth;
        /// <summary>
        /// Guards SyncWorn against re-entry from the unequips and inventory changes it causes.
        /// </summary>
        private static bool syncing;
        /// <summary>
        /// Set by patches that want a sort; TickPatch runs SyncWorn on the next frame and clears
        /// it.
        /// </summary>
        private static bool syncPending;
        /// <summary>
        /// Above zero while Stash has items taken out of a list; SetsToken then returns its last
        /// token instead of building one.
        /// </summary>
        private static int stashDepth;
        /// <summary>
        /// Custom data key marking a drawn set item as set and hand, such as "1L" for set 1's left
        /// hand.
        /// </summary>
        private const string SetKey = "ae_set";
        /// <summary>
        /// Custom data key of the selected set, stored as "0" or "1".
        /// </summary>
        private const string SelKey = "ae_sel";
        /// <summary>
        /// The selected hand set, 0 or 1; DrawSet sets it and the token shows it big.
        /// </summary>
        private static int selected;
        private static readonly FieldInfo HiddenRight = AccessTools.Field(typeof(Humanoid), "m_hiddenRightItem");
        private static readonly FieldInfo HiddenLeft = AccessTools.Field(typeof(Humanoid), "m_hiddenLeftItem");
        private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");
        /// <summary>
        /// Composed hotbar icon is 128 px square; the big icon of 92 px sits at the origin, the 56
        /// px badge at 72,72 reaches the far edge at 127, and the 48 px small icon at 76,76 stays 4
        /// px inside the badge.
        /// </summary>
        private const int TokenSize = 128;
        private const int BigIcon = 92;
        private const int BadgeSize = 56;
        private const int SmallIcon = 48;
        /// <summary>
        /// Shared pseudo item that stands for both hand sets on the hotbar; built once and reused.
        /// </summary>
        private static ItemDrop.ItemData token;
        /// <summary>
        /// Frame in which tokenNow was built, so SetsToken builds at most once a frame.
        /// </summary>
        private static int tokenFrame;
        private static ItemDrop.ItemData tokenNow;
        private static Texture2D tokenTexture;
        private static Sprite tokenIcon;
        /// <summary>
        /// Sprites the current token icon was composed from; Compose reruns only when either
        /// changes.
        /// </summary>
        private static Sprite lastBig;
        private static Sprite lastSmall;
        /// <summary>
        /// Makes the failed-icon warning appear once per session.
        /// </summary>
        private static bool tokenWarned;

        /// <summary>
        /// Binds every configuration entry; must run before any patch reads them, since they are
        /// used without null checks.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            arrowsPerSlot = config.Bind("Quiver", "ArrowsPerSlot", 100, "How many arrows one quiver slot holds.");
            autoPlace = config.Bind("Pickup", "AutoPlace", true, "Food, potions, arrows and bolts picked up from the ground go straight to their own cells (as much as fits); what does not fit stays in the inventory.");
            KeyCode[] defaultKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3 };
            KeyCode[] oldFoodKeys = { KeyCode.Z, KeyCode.C, KeyCode.V };
            KeyCode[] oldPotionKeys = { KeyCode.B, KeyCode.N, KeyCode.J };
            KeyCode[] defaultPotionKeys = { KeyCode.Z, KeyCode.X, KeyCode.C };
            for (int i = 0; i < 3; i++)
            {
                foodKeys[i] = config.Bind("Hotkeys", "Food " + (i + 1),
                    new KeyboardShortcut(defaultKeys[i], KeyCode.LeftAlt),
                    "Eats the food in food slot " + (i + 1) + ". Use configuration manager to set shortcuts (None = no key).");
                potionKeys[i] = config.Bind("Hotkeys", "Potion " + (i + 1),
                    new KeyboardShortcut(defaultPotionKeys[i], KeyCode.LeftAlt),
                    "Drinks the potion in potion slot " + (i + 1) + ". Use configuration manager to set shortcuts (None = no key).");
                // A stored shortcut equal to the oldFoodKeys key alone, without modifier, is
                // replaced by the default with Left Alt; any other stored choice is kept.
                if (foodKeys[i].Value.Equals(new KeyboardShortcut(oldFoodKeys[i])))
                    foodKeys[i].Value = (KeyboardShortcut)foodKeys[i].DefaultValue;
                if (potionKeys[i].Value.Equals(new KeyboardShortcut(oldPotionKeys[i])))
                    potionKeys[i].Value = (KeyboardShortcut)potionKeys[i].DefaultValue;
            }
            swapKey = config.Bind("Hotkeys", "Hand set swap", new KeyboardShortcut(KeyCode.Y),
                "Draws a hand set: the selected one when your hands hold anything else (a hotbar pick, a sheathed weapon, nothing); pressed again while a set is in your hands it draws the other set. Set 1 is the hands of the figure, set 2 the small icons beside them. A set can be a bow alone or a weapon with a shield. Use configuration manager to set shortcuts (None = no key).");
            // AcceptableValueRange limits the value to 0 to 8; 0 turns the reserved cell, the
            // token and the hotbar redirect off, as every user checks slot <= 0.
            hotbarSlot = config.Bind("Hotkeys", "Hotbar slot", 1,
                new ConfigDescription("The hotbar slot (1-8, 0 = none) that shows both hand sets in one icon (the selected set big, the other in the corner). Its key, the mouse wheel and the pad do what the swap key does: draw the selected set, and again the other one. While a set holds an item, that cell of the inventory's top row is taken: nothing can be put there, and an item that lies there moves to the first free slot.", new AcceptableValueRange<int>(0, 8)));
            for (int i = 0; i < 3; i++)
            {
                foodTexts[i] = config.Bind("Hotkeys", "Food " + (i + 1) + " Text", "",
                    "Hotkey " + (i + 1) + " display text on the food slot. Leave blank to use the hotkey itself.");
                potionTexts[i] = config.Bind("Hotkeys", "Potion " + (i + 1) + " Text", "",
                    "Hotkey " + (i + 1) + " display text on the potion slot. Leave blank to use the hotkey itself.");
            }
        }

        /// <summary>
        /// 0 for null or any name not in BeltByName; callers use &gt; 0 as the belt test.
        /// </summary>
        internal static int BeltTier(ItemDrop.ItemData item)
        {
            int tier;
            return item == null || !BeltByName.TryGetValue(item.m_shared.m_name, out tier) ? 0 : tier;
        }

        internal static int QuiverTier(ItemDrop.ItemData item)
        {
            int tier;
            return item == null || !QuiverByName.TryGetValue(item.m_shared.m_name, out tier) ? 0 : tier;
        }

        /// <summary>
        /// Empty string when the item has no drop prefab, so the prefix and suffix tests below
        /// simply give false.
        /// </summary>
        private static string Prefab(ItemDrop.ItemData item) { return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : ""; }
        internal static bool IsKey(ItemDrop.ItemData item) { return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Misc && Prefab(item).EndsWith("Key", StringComparison.Ordinal); }
        /// <summary>
        /// Backpacks are recognised by two fixed prefab name prefixes and are kept out of the
        /// accessory cells.
        /// </summary>
        internal static bool IsBackpack(ItemDrop.ItemData item)
        {
            string name = Prefab(item);
            return name.StartsWith("AdvancedBackpack", StringComparison.Ordinal) || name.StartsWith("COAH_Backpack", StringComparison.Ordinal);
        }
        /// <summary>
        /// Trinkets, utility items, keys and the lantern, minus belts, quivers and backpacks, which
        /// have their own places.
        /// </summary>
        internal static bool IsAccessory(ItemDrop.ItemData item)
        {
            if (item == null || BeltTier(item) > 0 || QuiverTier(item) > 0 || IsBackpack(item))
                return false;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Trinket || type == ItemDrop.ItemData.ItemType.Utility || IsKey(item) || IsLantern(item);
        }
        internal static bool IsLantern(ItemDrop.ItemData item) { return item != null && Prefab(item) == "Lantern"; }
        /// <summary>
        /// Ammunition whose ammo type contains the word in any case, among both equipable and
        /// non-equipable ammo; null or empty ammo type gives false.
        /// </summary>
        private static bool AmmoOf(ItemDrop.ItemData item, string word)
        {
            if (item == null || string.IsNullOrEmpty(item.m_shared.m_ammoType))
                return false;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return (type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                && item.m_shared.m_ammoType.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        internal static bool IsAmmo(ItemDrop.ItemData item) { return AmmoOf(item, "arrow") || AmmoOf(item, "bolt"); }
        private static bool Consumable(ItemDrop.ItemData item) { return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable; }
        /// <summary>
        /// Any food, stamina or eitr value counts; a consumable with none of them and a consume
        /// status effect is a potion instead.
        /// </summary>
        internal static bool IsFood(ItemDrop.ItemData item) { return Consumable(item) && (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f); }
        internal static bool IsPotion(ItemDrop.ItemData item) { return Consumable(item) && !IsFood(item) && item.m_shared.m_consumeStatusEffect != null; }
        /// <summary>
        /// True when the item's type is one of those given; null gives false.
        /// </summary>
        private static bool Is(ItemDrop.ItemData item, params ItemDrop.ItemData.ItemType[] types) { return item != null && Array.IndexOf(types, item.m_shared.m_itemType) >= 0; }
        /// <summary>
        /// Right-hand items: one- and two-handed weapons and the torch. Left-hand items: the
        /// shield, the bow and two-handed left items.
        /// </summary>
        internal static bool RightFits(ItemDrop.ItemData item) { return Is(item, ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.Torch); }
        internal static bool LeftFits(ItemDrop.ItemData item) { return Is(item, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Bow, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft); }
        /// <summary>
        /// What a hand set holds: a shield, a torch, or a hand item of a weapon skill, so tools
        /// such as the pickaxe stay out of the sets.
        /// </summary>
        internal static bool IsSetWeapon(ItemDrop.ItemData item)
        {
            // && binds tighter than ||, so shields and torches pass whatever their skill, while
            // other hand items need one of weaponSkills.
            return Is(item, ItemDrop.ItemData.ItemType.Shield, ItemDrop.ItemData.ItemType.Torch)
                || (RightFits(item) || LeftFits(item)) && Array.IndexOf(weaponSkills, item.m_shared.m_skillType) >= 0;
        }
        /// <summary>
        /// Items that take both hands; null gives false.
        /// </summary>
        internal static bool TwoHanded(ItemDrop.ItemData item) { return Is(item, ItemDrop.ItemData.ItemType.TwoHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow); }

        // Worn item of a body slot, where the backpack keeps its own field
        internal static ItemDrop.ItemData Worn(Player player, string field)
        {
            if (field == "backpack")
                return BackpackSlot.Worn(player);
            FieldInfo info;
            // A field missing on Humanoid is cached as null, and every later lookup of it gives
            // null without searching again.
            if (!equipFields.TryGetValue(field, out info))
                equipFields[field] = info = AccessTools.Field(typeof(Humanoid), field);
            return info != null ? info.GetValue(player) as ItemDrop.ItemData : null;
        }

        internal static ItemDrop.ItemData At(int x, int y) { return Inv != null ? Inv.GetItemAt(x, y) : null; }
        /// <summary>
        /// 0 without a belt in (0,0); a tier 1 belt gives 2, which opens accessory cells 1 and 2 in
        /// Active.
        /// </summary>
        internal static int AccessoryCells { get { int tier = BeltTier(At(0, 0)); return tier > 0 ? tier + 1 : 0; } }
        /// <summary>
        /// Tier 3 also gives 3 because of the cap, the same as tier 2.
        /// </summary>
        internal static int AmmoCells { get { int tier = QuiverTier(At(0, 1)); return tier > 0 ? Math.Min(tier + 1, 3) : 0; } }
        /// <summary>
        /// Shape of the grid: row 0 has cells 0 to 4, row 1 cells 0 to 3, row 2 all six, row 3 only
        /// cells 1 to 4 for the two hand sets; negative x and other rows do not exist.
        /// </summary>
        internal static bool Exists(int x, int y)
        {
            if (x < 0)
                return false;
            switch (y)
            {
                case 2: return x <= 5;
                case 1: return x <= 3;
                case 0: return x <= 4;
                case 3: return x >= 1 && x <= 4;
            }
            return false;
        }

        /// <summary>
        /// Cells 0 of rows 0 and 1 are always open; further cells open only up to the worn belt's
        /// or quiver's count, and rows 2 and 3 are always open.
        /// </summary>
        internal static bool Active(int x, int y)
        {
            if (y == 0) return x == 0 || x <= AccessoryCells;
            if (y == 1) return x == 0 || x <= AmmoCells;
            return true;
        }
        /// <summary>
        /// The quiver's ammo cells use the configured count (100 by default) for any item; the food
        /// and potion row and loose ammo in cell (0,1) use the item's original maximum; every other
        /// cell holds 1.
        /// </summary>
        internal static int Cap(int x, int y, ItemDrop.ItemData item = null)
        {
            if (y == 1 && x >= 1) return arrowsPerSlot.Value;
            return item != null && (y == 2 || (y == 1 && IsAmmo(item))) ? OrigMax(item) : 1;
        }

        /// <summary>
        /// ignoreOpen lets GoingHome test a cell that a belt or quiver still in the grave will
        /// open.
        /// </summary>
        internal static bool Accepts(int x, int y, ItemDrop.ItemData item, bool ignoreOpen = false)
        {
            if (item == null || x >= W || y >= H || !Exists(x, y)) return false;
            if (!ignoreOpen && !loading && !Active(x, y)) return false;
            // Cell (0,0) takes only belts; cell (0,1) takes a quiver or, with none worn, loose
            // ammunition.
            if (x == 0 && y <= 1) return y == 0 ? BeltTier(item) > 0 : QuiverTier(item) > 0 || IsAmmo(item);
            switch (y)
            {
                case 0: return IsAccessory(item);
                case 1: return IsAmmo(item);
                case 2: return x <= 2 ? IsFood(item) : IsPotion(item);
                // Row 3: cells 1 and 3 are the right hands of set 0 and set 1, cells 2 and 4 the
                // left hands.
                default: return x == 1 || x == 3 ? RightFits(item) || Is(item, ItemDrop.ItemData.ItemType.Torch) : LeftFits(item);
            }
        }

        // The other hand's cell of the set when the item does not fit the one it asks for
        internal static int HandCell(int x, ItemDrop.ItemData item)
        {
            if (Accepts(x, 3, item))
                return x;
            // Pairs 1 with 2 and 3 with 4; any other x is paired with 3.
            int other = x == 3 ? 4 : (x == 2 ? 1 : (x == 1 ? 2 : 3));
            return Accepts(other, 3, item) ? other : x;
        }

        internal static string Label(int x, int y)
        {
            if (y == 0) return x == 0 ? "Belt" : "Acc.";
            if (y == 1) return x == 0 ? "Quiver" : "Arrows";
            if (y == 2) return x <= 2 ? "Food" : "Potion";
            return x == 3 ? "Set 2 R." : "Set 2 L.";
        }

        /// <summary>
        /// Only row 2 has hotkeys; a custom text wins, otherwise Alpha1 with Left Alt reads
        /// "Alt+1", left and right modifiers sharing one name. A shortcut of None gives an empty
        /// label.
        /// </summary>
        internal static string KeyText(int x, int y)
        {
            if (y != 2 || x > 5) return "";
            KeyboardShortcut shortcut = (x <= 2 ? foodKeys[x] : potionKeys[x - 3]).Value;
            if (shortcut.MainKey == KeyCode.None) return "";
            string custom = (x <= 2 ? foodTexts[x] : potionTexts[x - 3]).Value;
            if (!string.IsNullOrEmpty(custom)) return custom;
            string main = shortcut.MainKey.ToString();
            if (main.StartsWith("Alpha")) main = main.Substring(5);
            IEnumerable<string> mods = shortcut.Modifiers.Select(delegate(KeyCode m) {
                return m == KeyCode.LeftAlt || m == KeyCode.RightAlt ? "Alt" :
                       m == KeyCode.LeftControl || m == KeyCode.RightControl ? "Ctrl" :
                       m == KeyCode.LeftShift || m == KeyCode.RightShift ? "Shift" : m.ToString();
            });
            return string.Join("+", mods.Concat(new[] { main }).ToArray());
        }

        /// <summary>
        /// True only for the local player's own inventory, and only once the cells exist.
        /// </summary>
        internal static bool IsMain(Inventory inv) { return inv != null && Inv != null && Player.m_localPlayer != null && inv == Player.m_localPlayer.GetInventory(); }
        /// <summary>
        /// Points the item at a SharedData whose max stack is cap. With an original max of 50 and
        /// cap 100 a clone with 100 is made or reused; a later cap of 50 or less returns the item
        /// to the original. The clone is a shallow MemberwiseClone, called by reflection because it
        /// is protected.
        /// </summary>
        private static void Big(ItemDrop.ItemData item, int cap)
        {
            if (item == null) return;
            ItemDrop.ItemData.SharedData data = item.m_shared;
            if (origOf.ContainsKey(data))
            {
                // Already on a clone of this cap: nothing to change.
                if (data.m_maxStackSize == cap) return;
                data = origOf[data];
            }
            if (cap <= data.m_maxStackSize)
            {
                item.m_shared = data;
                return;
            }
            ItemDrop.ItemData.SharedData big;
            // A cached clone with another cap is replaced, and both maps are updated so the new
            // clone leads back to the same original.
            if (!bigOf.TryGetValue(data, out big) || big.m_maxStackSize != cap)
            {
                big = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(data, null);
                big.m_maxStackSize = cap;
                bigOf[data] = big;
                origOf[big] = data;
            }
            item.m_shared = big;
        }
        /// <summary>
        /// The stack limit before any enlarging, used by Cap so a clone's own size never feeds back
        /// into it.
        /// </summary>
        private static int OrigMax(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData orig;
            return origOf.TryGetValue(item.m_shared, out orig) ? orig.m_maxStackSize : item.m_shared.m_maxStackSize;
        }
        /// <summary>
        /// Puts the item back on its original SharedData; items never enlarged are left alone.
        /// </summary>
        private static void Unbig(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData orig;
            if (item != null && origOf.TryGetValue(item.m_shared, out orig))
                item.m_shared = orig;
        }

        // Loads the saved cells when a (new) local figure appears
        internal static void Ensure(Player player)
        {
            // Returns at once for the same player, so calling it every frame and from every patch
            // is cheap.
            if (player == null || owner == player)
                return;
            owner = player;
            home.Clear();
            // A new player gets fresh cells; nothing of the previous player's cells is carried
            // over in memory.
            Inv = new Inventory("AdvancedEquipment", null, W, H);
            loading = true;
            try
            {
                string data;
                if (player.m_customData.TryGetValue(DataKey, out data) && !string.IsNullOrEmpty(data))
                    Inv.Load(new ZPackage(data));
                string big;
                int stack;
                ItemDrop.ItemData ammo = At(1, 1);
                // When loading left the stack of (1,1) below the saved count, the item is enlarged
                // and the count restored: a saved 250 with a max of 100 gives a clone of max 250
                // holding 250.
                if (ammo != null && player.m_customData.TryGetValue(BigKey, out big) && int.TryParse(big, out stack) && stack > ammo.m_stack)
                {
                    Big(ammo, Math.Max(stack, ammo.m_shared.m_maxStackSize));
                    ammo.m_stack = stack;
                }
                string saved;
                // Anything but a stored "1" selects set 0.
                selected = player.m_customData.TryGetValue(SelKey, out saved) && saved == "1" ? 1 : 0;
            }
            catch (Exception e)
            {
                AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment: the stored slots could not be read: " + e);
            }
            finally
            {
                loading = false;
            }
            // The save hook is attached only after loading, so reading the cells does not write
            // them back.
            Inv.m_onChanged = Changed;
            // Remembers what the set cells hold now, so only an item put in later counts as the newer one
            for (int k = 0; k < 2; k++)
            {
                // Baseline for ResolveHands: items already present count as old, so only a later
                // addition is the newer one.
                lastSet[k * 2] = At(SetCellX(k, false), 3);
                lastSet[k * 2 + 1] = At(SetCellX(k, true), 3);
            }
            AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment: " + Inv.GetAllItems().Count + " item(s) in the belt / quiver slots.");
            // Lets the effects of belt accessories apply at once.
            RefreshEffects(player);
        }

        /// <summary>
        /// Runs on every change of the cells: saves them, re-counts equipment effects and checks
        /// the hand sets.
        /// </summary>
        private static void Changed()
        {
            if (loading || owner == null || Inv == null)
                return;
            try
            {
                ZPackage pkg = new ZPackage();
                Inv.Save(pkg);
                owner.m_customData[DataKey] = pkg.GetBase64();
                ItemDrop.ItemData ammo = At(1, 1);
                // The stack of cell (1,1) is stored apart; without an item there the key is
                // removed so an old count is not applied later.
                if (ammo != null)
                    owner.m_customData[BigKey] = ammo.m_stack.ToString();
                else
                    owner.m_customData.Remove(BigKey);
            }
            catch (Exception e)
            {
                AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment: the slots could not be saved: " + e);
            }
            RefreshEffects(owner);
            ResolveHands();
        }

        /// <summary>
        /// True when a right and left item cannot be held together: a bow or two-handed left item
        /// always clashes, a one-handed weapon fits any other left item, and otherwise only a torch
        /// with a shield fits. A sword with a shield is fine; a two-handed weapon with a shield
        /// clashes.
        /// </summary>
        private static bool HandsConflict(ItemDrop.ItemData right, ItemDrop.ItemData left)
        {
            ItemDrop.ItemData.ItemType l = left.m_shared.m_itemType;
            ItemDrop.ItemData.ItemType r = right.m_shared.m_itemType;
            if (l == ItemDrop.ItemData.ItemType.Bow || l == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return true;
            if (r == ItemDrop.ItemData.ItemType.OneHandedWeapon) return false;
            return r != ItemDrop.ItemData.ItemType.Torch || l != ItemDrop.ItemData.ItemType.Shield;
        }

        // Of the pair a hand set holds, the older one goes back if the two no longer fit together
        private static void ResolveHands()
        {
            if (resolving || Inv == null || owner == null)
                return;
            resolving = true;
            try
            {
                for (int k = 0; k < 2; k++)
                {
                    ItemDrop.ItemData right = At(SetCellX(k, false), 3);
                    ItemDrop.ItemData left = At(SetCellX(k, true), 3);
                    // Sets with an empty hand, or a pair that fits, are left alone.
                    if (right == null || left == null || !HandsConflict(right, left))
                        continue;
                    // If the right item changed since the last check it is the new one, so the
                    // left goes back; otherwise the right goes. Putting a two-handed weapon into a
                    // set holding a sword and shield sends the shield back.
                    ItemDrop.ItemData give = right != lastSet[k * 2] ? left : right;
                    Inventory main = owner.GetInventory();
                    // With no room both stay and only the message is shown; the next change checks
                    // again.
                    if (main.CanAddItem(give))
                    {
                        // Back to the game's own stack size before entering the main inventory.
                        Unbig(give);
                        main.AddItem(give);
                        Inv.RemoveItem(give);
                    }
                    else
                        owner.Message(MessageHud.MessageType.Center, "$msg_noroom");
                }
                // The baseline is refreshed whether or not anything moved.
                for (int k = 0; k < 2; k++)
                {
                    lastSet[k * 2] = At(SetCellX(k, false), 3);
                    lastSet[k * 2 + 1] = At(SetCellX(k, true), 3);
                }
            }
            catch (Exception e)
            {
                AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the hand set could not be checked: " + e.Message);
            }
            finally
            {
                resolving = false;
            }
        }

        /// <summary>
        /// Calls the game's equipment effect update by reflection, which also runs EffectsPatch.
        /// </summary>
        private static void RefreshEffects(Player player)
        {
            if (player == null || UpdateEffects == null)
                return;
            try
            {
                UpdateEffects.Invoke(player, null);
            }
            catch (Exception e)
            {
                AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: effects not refreshed (" + e.Message + ")");
            }
        }

        // Items a cell no longer accepts go back to the inventory (or drop);
        // quiver ammunition gets the stack size of its cell
        private static void Reconcile(Player player)
        {
            if (Inv == null)
                return;
            // A copy is walked because GiveBack removes items from Inv during the loop.
            foreach (ItemDrop.ItemData item in Inv.GetAllItems().ToList())
                if (!Accepts(item.m_gridPos.x, item.m_gridPos.y, item))
                    GiveBack(player, item);
                else if (item.m_gridPos.y == 1 && item.m_gridPos.x >= 1)
                    Big(item, Cap(item.m_gridPos.x, item.m_gridPos.y, item));
        }

        /// <summary>
        /// Moves an item out of the cells; with no room it goes to the keep list when one is given
        /// (at death), otherwise it is dropped 1.2 units in front of the player and one unit up.
        /// </summary>
        private static void GiveBack(Player player, ItemDrop.ItemData item, List<ItemDrop.ItemData> keep = null)
        {
            Inventory main = player.GetInventory();
            // Back to the original stack size first, so the room check uses the game's limit.
            Unbig(item);
            if (main.CanAddItem(item))
            {
                main.AddItem(item);
                Inv.RemoveItem(item);
            }
            else if (keep != null)
            {
                Inv.RemoveItem(item);
                keep.Add(item);
            }
            else
            {
                Inv.RemoveItem(item);
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward * 1.2f + Vector3.up, player.transform.rotation);
            }
        }

        // Takes an item out of the cells into the main inventory
        internal static bool TakeOut(Player player, ItemDrop.ItemData item)
        {
            Inventory main = player.GetInventory();
            Unbig(item);
            if (!main.CanAddItem(item))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                // With no room the item stays in its cell, and its enlarged size is restored since
                // Unbig already ran.
                Big(item, Cap(item.m_gridPos.x, item.m_gridPos.y, item));
                return true;
            }
            main.AddItem(item);
            Inv.RemoveItem(item);
            // Removing a belt can close accessory cells, so their contents are sent back at once.
            if (BeltTier(item) > 0)
                Reconcile(player);
            return true;
        }

        // Equips or unequips through the game's action queue; done at once when
        // the queue cannot be reached
        internal static void QueueAction(Player player, ItemDrop.ItemData item, bool equip)
        {
            try
            {
                // Nothing is queued while attacking.
                if (player.InAttack()) return;
                (equip ? QueueEquip : QueueUnequip).Invoke(player, new object[] { item });
            }
            catch (Exception e)
            {
                AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the equip action could not be queued (" + e.Message + "), done at once.");
                // Raised around the direct call so EquipPatch and UnequipPatch handle it as they
                // would a queued action.
                queueDepth++;
                try { if (equip) player.EquipItem(item); else player.UnequipItem(item); }
                finally { queueDepth--; }
            }
        }

        // Puts a weapon from the inventory into the selected hand set's cell: what
        // sits there, and the other hand's item when the two do not fit together,
        // go to the inventory. A set that was in the hands is drawn again.
        internal static void PutInSet(Player player, ItemDrop.ItemData item)
        {
            // PutInSet is a no-op while attacking or dodging; the set cell is chosen from the
            // selected set.
            Ensure(player);
            if (Inv == null || player.InAttack() || player.InDodge())
                return;
            int wanted = selected;
            // Remembers whether the selected set was in the hands, so it can be drawn again with
            // the new item after the edit.
            bool draw = HeldSet(player) == wanted;
            // A drawn set has its items in the main inventory; putting the hands away first
            // returns them to their cells so the cells below are current.
            if (SetInMain(player, wanted))
                PutAwayHands(player);
            Inventory main = player.GetInventory();
            // The item's own pending action and equip give way first
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
            // Anything that is not a right-hand item goes to the left cell.
            bool left = !RightFits(item);
            int cell = SetCellX(wanted, left);
            ItemDrop.ItemData there = At(cell, 3);
            ItemDrop.ItemData other = At(SetCellX(wanted, !left), 3);
            // The other hand's item only has to leave when it clashes with the new one.
            if (other != null && !(left ? HandsConflict(other, item) : HandsConflict(item, other)))
                other = null;
            int leaving = (there != null ? 1 : 0) + (other != null ? 1 : 0);
            // The new item frees its own slot, so one leaving item always fits; two need one empty
            // slot more. With a weapon in the cell, a clashing partner and no empty slot, 2 > 1
            // refuses the move.
            if (leaving > 1 + main.GetEmptySlots())
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            else
            {
                Vector2i from = item.m_gridPos;
                main.RemoveItem(item);
                if (other != null) Inv.RemoveItem(other);
                if (there != null)
                {
                    Inv.RemoveItem(there);
                    // The displaced item takes the new item's old place when it can, else any
                    // slot.
                    if (!main.AddItem(there, from)) main.AddItem(there);
                }
                // The partner tries the old place only when no displaced item took it already.
                if (other != null && (there != null || !main.AddItem(other, from))) main.AddItem(other);
                // If the cell refuses the item it returns to the main inventory.
                if (!Inv.AddItem(item, new Vector2i(cell, 3)))
                    main.AddItem(item);
            }
            if (draw)
                DrawSet(player, wanted);
        }

        /// <summary>
        /// Only items that use durability can be broken, at zero or below.
        /// </summary>
        internal static bool IsBroken(ItemDrop.ItemData item) { return item != null && item.m_shared.m_useDurability && item.m_durability <= 0f; }

        internal static string SlotOf(ItemDrop.ItemData item)
        {
            string field;
            return item == null || item.m_customData == null || !item.m_customData.TryGetValue(SlotKey, out field) ? null : field;
        }

        // One item per worn slot: the mark walks with the item
        private static void ClearSlot(ItemDrop.ItemData item) { if (item != null && item.m_customData != null) item.m_customData.Remove(SlotKey); }
        /// <summary>
        /// Clears the mark from every other inventory item, so at most one item carries a given
        /// body field.
        /// </summary>
        private static void KeepInSlot(Player player, ItemDrop.ItemData item, string field)
        {
            foreach (ItemDrop.ItemData other in player.GetInventory().GetAllItems())
                if (other != item && SlotOf(other) == field)
                    ClearSlot(other);
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SlotKey] = field;
        }
        /// <summary>
        /// A hidden, not worn item marked for this body field: a broken piece that waits for its
        /// slot.
        /// </summary>
        internal static ItemDrop.ItemData Kept(Player player, string field)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (SlotOf(item) == field && IsHidden(item) && !IsWornNow(player, item))
                    return item;
            return null;
        }
        /// <summary>
        /// Moves a kept piece to the first free grid cell by setting its position directly, then
        /// signals the change; false with a message when the grid is full.
        /// </summary>
        internal static bool TakeKept(Player player, ItemDrop.ItemData item)
        {
            Inventory main = player.GetInventory();
            Vector2i space = FirstFree(main);
            if (space.x < 0) { player.Message(MessageHud.MessageType.Center, "$msg_noroom"); return false; }
            ClearSlot(item);
            item.m_gridPos = space;
            InventoryChanged.Invoke(main, new object[] { false, false });
            return true;
        }

        // Puts a belt or quiver into its own cell: the one already there swaps
        // its grid place with it, and all goes back when the cell refuses it
        internal static bool Wear(Player player, Inventory source, ItemDrop.ItemData item)
        {
            Ensure(player);
            int row = BeltTier(item) > 0 ? 0 : 1;
            ItemDrop.ItemData old = Inv.GetItemAt(0, row);
            Vector2i from = item.m_gridPos;
            source.RemoveItem(item);
            if (old != null)
            {
                Inv.RemoveItem(old);
                source.AddItem(old, from);
            }
            if (!Inv.AddItem(item, new Vector2i(0, row)))
            {
                source.AddItem(item, from);
                if (old != null)
                {
                    source.RemoveItem(old);
                    Inv.AddItem(old, new Vector2i(0, row));
                }
            }
            return true;
        }

        // How much of the item a cell takes
        private static int Allowed(ItemDrop.ItemData item, int amount, int x, int y)
        {
            if (x < 0 || y < 0 || x >= W || y >= H || !Accepts(x, y, item))
                return 0;
            ItemDrop.ItemData there = Inv.GetItemAt(x, y);
            int cap = Cap(x, y, item);
            if (there == null)
                return Math.Min(amount, cap);
            // IsSameType decides stacking; an item dropped onto its own cell gets 0.
            if (there == item || !there.IsSameType(item))
                return 0;
            return Math.Max(0, Math.Min(amount, cap - there.m_stack));
        }

        // Moves a picked up amount into its cells: stacks of the same kind first, then empty cells
        private static void AutoPlace(Inventory main, ItemDrop.ItemData item, int amount)
        {
            int row, first, last;
            // With a quiver, ammo goes to cells 1 to AmmoCells; without, only to cell (0,1).
            bool quiver = QuiverTier(At(0, 1)) > 0;
            if (IsFood(item)) { row = 2; first = 0; last = 2; }
            else if (IsPotion(item)) { row = 2; first = 3; last = 5; }
            else if (IsAmmo(item)) { row = 1; first = quiver ? 1 : 0; last = quiver ? AmmoCells : 0; }
            else return;
            // Pass 0 tops up matching stacks, pass 1 fills empty cells; the loop stops once the
            // amount is placed or the item has left the inventory.
            for (int pass = 0; pass < 2; pass++)
                for (int x = first; x <= last && amount > 0 && main.ContainsItem(item); x++)
                {
                    ItemDrop.ItemData there = At(x, row);
                    if (pass == 0 ? there == null || !there.IsSameType(item) : there != null)
                        continue;
                    // Limited to the picked up amount, so items already in the inventory before
                    // the pickup stay where they were.
                    int allowed = Allowed(item, Math.Min(amount, item.m_stack), x, row);
                    if (allowed <= 0)
                        continue;
                    int before = there != null ? there.m_stack : 0;
                    Inv.MoveItemToThis(main, item, allowed, x, row);
                    ItemDrop.ItemData after = At(x, row);
                    if (after != null)
                        amount -= after.m_stack - before;
                }
        }

        /// <summary>
        /// Only utility items and keys go into the belt on use; trinkets and lanterns do not.
        /// </summary>
        private static bool GoesIntoBelt(ItemDrop.ItemData item)
        {
            return IsAccessory(item) && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility || IsKey(item));
        }

        /// <summary>
        /// First empty accessory cell; -1 without a belt or when all open cells are full.
        /// </summary>
        private static int FreeAccessoryCell()
        {
            if (BeltTier(At(0, 0)) > 0)
                for (int x = 1; x <= AccessoryCells; x++)
                    if (At(x, 0) == null)
                        return x;
            return -1;
        }

        internal static bool PutAccessory(Inventory source, ItemDrop.ItemData item)
        {
            int cell = FreeAccessoryCell();
            if (cell < 0)
                return false;
            // On refusal the item returns to its old place in the source.
            Vector2i from = item.m_gridPos;
            source.RemoveItem(item);
            if (Inv.AddItem(item, new Vector2i(cell, 0)))
                return true;
            source.AddItem(item, from);
            return false;
        }

        /// <summary>
        /// Belts go through the action queue; with a belt worn other items go into a cell or the
        /// player is told it is full; without a belt the game equips them normally.
        /// </summary>
        internal static bool PutOnUtility(Player player, ItemDrop.ItemData item)
        {
            Ensure(player);
            Inventory main = player.GetInventory();
            if (BeltTier(item) > 0)
            {
                QueueAction(player, item, true);
                return true;
            }
            if (BeltTier(At(0, 0)) > 0)
            {
                if (PutAccessory(main, item))
                    return true;
                player.Message(MessageHud.MessageType.Center, "The belt is full.");
                return false;
            }
            return player.EquipItem(item);
        }

        // While a belt is worn, an accessory at the utility slot moves into a belt cell
        internal static void FixUtility(Player player)
        {
            // Only for the owner of the cells while a belt is worn.
            if (Inv == null || owner != player || BeltTier(At(0, 0)) == 0)
                return;
            ItemDrop.ItemData worn = Worn(player, "m_utilityItem");
            // Backpacks and items that are not accessories stay on the utility slot.
            if (worn == null || IsBackpack(worn) || !IsAccessory(worn))
                return;
            Inventory main = player.GetInventory();
            // Lets UnequipPatch pass the unequip of a hidden piece without its room check.
            hideDepth++;
            try
            {
                player.UnequipItem(worn);
            }
            finally
            {
                hideDepth = Math.Max(0, hideDepth - 1);
            }
            // Sorting returns the unequipped piece from the hidden rows to the grid, where
            // PutAccessory can take it.
            SyncWorn(player);
            if (main.ContainsItem(worn) && !PutAccessory(main, worn))
                player.Message(MessageHud.MessageType.Center, "The belt is full: " + worn.m_shared.m_name + " stays in the inventory.");
        }

        // Ammunition from the inventory: into the quiver's cells, or into the
        // quiver cell itself when no quiver is worn
        internal static bool PutAmmo(Player player, Inventory source, ItemDrop.ItemData item)
        {
            bool quiver = QuiverTier(At(0, 1)) > 0;
            // Equipped ammo is unequipped first so it can leave the inventory.
            if (player.IsItemEquiped(item))
                player.UnequipItem(item, false);
            int before = item.m_stack;
            if (quiver)
            {
                // Pass 0 adds to matching stacks, pass 1 to empty cells; MoveItemToThis moves as
                // much as AddAtPatch allows, and the loops stop when the item's stack is used up.
                for (int pass = 0; pass < 2 && item.m_stack > 0; pass++)
                    for (int x = 1; x <= AmmoCells && item.m_stack > 0; x++)
                    {
                        ItemDrop.ItemData there = At(x, 1);
                        if (pass == 0 ? there != null && there.IsSameType(item) : there == null)
                            Inv.MoveItemToThis(source, item, item.m_stack, x, 1);
                    }
            }
            else
            {
                ItemDrop.ItemData there = At(0, 1);
                // Without a quiver, another kind already in (0,1) trades places: it moves to the
                // new item's old place, the new ammo goes in, and any remainder is added back to
                // the source.
                if (there != null && !there.IsSameType(item))
                {
                    Vector2i from = item.m_gridPos;
                    source.RemoveItem(item);
                    source.MoveItemToThis(Inv, there, there.m_stack, from.x, from.y);
                    Inv.MoveItemToThis(source, item, item.m_stack, 0, 1);
                    if (item.m_stack > 0)
                        source.AddItem(item);
                }
                else
                    Inv.MoveItemToThis(source, item, item.m_stack, 0, 1);
            }
            // What stays behind in the source gets its original stack size back.
            if (item.m_stack > 0 && source.ContainsItem(item))
                Unbig(item);
            // Nothing moved at all.
            if (item.m_stack == before)
                player.Message(MessageHud.MessageType.Center, "The quiver is full.");
            return true;
        }

        internal static bool IsHidden(ItemDrop.ItemData item) { return item != null && item.m_gridPos.y >= HiddenFrom; }

        /// <summary>
        /// Counts items the player cannot see, which the room patches take off the game's counts.
        /// </summary>
        private static int HiddenCount(Inventory inv)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item.m_gridPos.y >= HiddenFrom)
                    count++;
            return count;
        }

        /// <summary>
        /// Counts the sheathed hand items as worn too.
        /// </summary>
        private static bool IsWornNow(Player player, ItemDrop.ItemData item)
        {
            foreach (string field in wornFields)
                if (Worn(player, field) == item)
                    return true;
            return Worn(player, "m_hiddenLeftItem") == item || Worn(player, "m_hiddenRightItem") == item;
        }

        /// <summary>
        /// Top row first, left to right, skipping the reserved cell; (-1,-1) when none is free.
        /// </summary>
        private static Vector2i FirstFree(Inventory inv)
        {
            for (int y = 0; y < inv.GetHeight(); y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null && !IsReserved(inv, x, y))
                        return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// Searches rows 200 to 239; when all are taken it returns (0,240), which still counts as
        /// hidden.
        /// </summary>
        private static Vector2i FreeHidden(Inventory inv)
        {
            for (int y = HideRow; y < 240; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null)
                        return new Vector2i(x, y);
            return new Vector2i(0, 240);
        }

        // Worn pieces leave the grid for the hidden rows (hand items only when they
        // belong to a set); hidden items no longer worn come back to their set's
        // cell or the first free slot
        internal static void SyncWorn(Player player)
        {
            // Nothing sorts while loading or during its own run.
            if (syncing || player == null || loadDepth > 0)
                return;
            syncing = true;
            try
            {
                // Only the local player's cells are ensured; other players still get their worn
                // items sorted.
                if (player == Player.m_localPlayer)
                    Ensure(player);
                Inventory main = player.GetInventory();
                foreach (string field in wornFields)
                {
                    ItemDrop.ItemData item = Worn(player, field);
                    // Worn, equipped, visible pieces move to the hidden rows: body pieces always,
                    // hand items only when they belong to a drawn set, so a hotbar weapon stays
                    // visible in its slot.
                    if (item != null && item.m_equipped && !IsHidden(item) && main.ContainsItem(item)
                        && (field != "m_rightItem" && field != "m_leftItem" || SetOf(item) >= 0))
                        item.m_gridPos = FreeHidden(main);
                }
                // A piece worn now is no longer waiting for its slot.
                foreach (string field in wornFields)
                    ClearSlot(Worn(player, field));
                // A copy is walked because ReturnToSet removes items from the inventory.
                foreach (ItemDrop.ItemData item in main.GetAllItems().ToList())
                {
                    if (!IsHidden(item) || IsWornNow(player, item))
                        continue;
                    string slot = SlotOf(item);
                    // A broken piece marked for an empty body slot stays hidden, waiting for it;
                    // once another piece fills the slot it comes back.
                    if (slot != null && Worn(player, slot) == null)
                        continue;
                    if (SetOf(item) >= 0 && ReturnToSet(main, item))
                        continue;
                    // With no free cell the item stays hidden and is tried again on the next sort.
                    Vector2i free = FirstFree(main);
                    if (free.x >= 0)
                    {
                        ClearSet(item);
                        ClearSlot(item);
                        item.m_gridPos = free;
                        item.m_equipped = false;
                    }
                }
                // Items in the grid lose their set and slot marks, so a mark never lingers on a
                // visible item.
                foreach (ItemDrop.ItemData item in main.GetAllItems())
                    if (!IsHidden(item))
                    {
                        if (SetOf(item) >= 0)
                            ClearSet(item);
                        ClearSlot(item);
                    }
            }
            catch (Exception e)
            {
                AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment: worn items could not be sorted: " + e);
            }
            finally
            {
                syncing = false;
            }
        }

        // Takes the hidden items (and, for a player, worn items below the grid) out of the list for a while
        private static List<KeyValuePair<int, ItemDrop.ItemData>> Stash(Inventory inv, Player player = null)
        {
            // The counter rises even for a null inventory so Unstash, which always lowers it,
            // stays balanced.
            stashDepth++;
            if (inv == null)
                return null;
            List<KeyValuePair<int, ItemDrop.ItemData>> stash = null;
            // The list GetAllItems gives is edited in place, as DrawSet also relies on; the
            // removed entries are put back by Unstash.
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_gridPos.y >= HiddenFrom || player != null && items[i].m_gridPos.y >= inv.GetHeight() && IsWornNow(player, items[i]))
                {
                    if (stash == null)
                        stash = new List<KeyValuePair<int, ItemDrop.ItemData>>();
                    stash.Add(new KeyValuePair<int, ItemDrop.ItemData>(i, items[i]));
                }
            if (stash != null)
                for (int i = stash.Count - 1; i >= 0; i--)
                    items.RemoveAt(stash[i].Key);
            return stash;
        }

        private static void Unstash(Inventory inv, List<KeyValuePair<int, ItemDrop.ItemData>> stash)
        {
            stashDepth = Math.Max(0, stashDepth - 1);
            if (stash == null || inv == null)
                return;
            // Re-inserted in ascending index order, which puts every item back where it was: H1 at
            // 1 gives [a, H1, b], H2 at 3 gives [a, H1, b, H2].
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            foreach (KeyValuePair<int, ItemDrop.ItemData> entry in stash)
                items.Insert(Math.Min(entry.Key, items.Count), entry.Value);
        }

        /// <summary>
        /// True when the main key went down this frame and every listed modifier is held; a main
        /// key of None never fires.
        /// </summary>
        private static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        {
            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey, true))
                return shortcut.Modifiers.All(delegate(KeyCode m) { return ZInput.GetKey(m, true); });
            return false;
        }

        private static void Keys(Player player)
        {
            // Keys are read only while TakeInput, called by reflection, gives true.
            if (TakeInput == null || !(bool)TakeInput.Invoke(player, null))
                return;
            // Food keys use cells 0 to 2 of row 2, potion keys cells 3 to 5.
            for (int i = 0; i < 3; i++)
            {
                if (Pressed(foodKeys[i]))
                    Consume(player, At(i, 2));
                if (Pressed(potionKeys[i]))
                    Consume(player, At(3 + i, 2));
            }
            if (Pressed(swapKey))
                CycleSets(player);
        }

        /// <summary>
        /// Consumes from the cells' inventory, and only an item still in it.
        /// </summary>
        internal static void Consume(Player player, ItemDrop.ItemData item)
        {
            if (item != null && Inv.GetAllItems().Contains(item))
                player.ConsumeItem(Inv, item, true);
        }

        // Set and hand a drawn set's item belongs to, kept in its own data
        internal static int SetOf(ItemDrop.ItemData item)
        {
            string mark;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(SetKey, out mark) || mark.Length != 2)
                return -1;
            return mark[0] - '0';
        }

        private static bool IsLeftOfSet(ItemDrop.ItemData item)
        {
            string mark;
            return item.m_customData != null && item.m_customData.TryGetValue(SetKey, out mark) && mark.Length == 2 && mark[1] == 'L';
        }

        private static void MarkSet(ItemDrop.ItemData item, int k, bool left)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SetKey] = k.ToString() + (left ? "L" : "R");
        }

        private static void ClearSet(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null)
                item.m_customData.Remove(SetKey);
        }

        /// <summary>
        /// Set 0 uses cells 1 (right) and 2 (left), set 1 cells 3 and 4.
        /// </summary>
        private static int SetCellX(int k, bool left) { return (k == 0 ? 1 : 3) + (left ? 1 : 0); }

        /// <summary>
        /// Visual cells 1 and 2 show the selected set, 3 and 4 the other one. With set 1 selected,
        /// visual 1 maps to cell 3 and visual 4 to cell 2.
        /// </summary>
        internal static int SetX(int visualX)
        {
            return SetCellX(visualX <= 2 ? selected : 1 - selected, visualX == 2 || visualX == 4);
        }

        // The item of a set cell, or the drawn item that belongs there
        internal static ItemDrop.ItemData SetItem(int x)
        {
            ItemDrop.ItemData item = At(x, 3);
            if (item != null)
                return item;
            Player player = Player.m_localPlayer;
            if (player == null)
                return null;
            // Cells 1 and 2 belong to set 0, cells 3 and 4 to set 1.
            int k = x > 2 ? 1 : 0;
            bool left = x == 2 || x == 4;
            // An empty cell of a drawn set shows the drawn item marked for that set and hand.
            foreach (ItemDrop.ItemData held in player.GetInventory().GetAllItems())
                if (SetOf(held) == k && IsLeftOfSet(held) == left)
                    return held;
            return null;
        }

        /// <summary>
        /// True when set k is drawn, i.e. any item marked for it is in the main inventory.
        /// </summary>
        private static bool SetInMain(Player player, int k)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (SetOf(item) == k)
                    return true;
            return false;
        }

        /// <summary>
        /// A set counts as filled by its cells or by its drawn items.
        /// </summary>
        internal static bool SetHas(Player player, int k)
        {
            return At(SetCellX(k, false), 3) != null || At(SetCellX(k, true), 3) != null || SetInMain(player, k);
        }

        /// <summary>
        /// The right hand is checked first; -1 when neither hand holds a set item.
        /// </summary>
        private static int HeldSet(Player player)
        {
            foreach (string field in new[] { "m_rightItem", "m_leftItem" })
            {
                ItemDrop.ItemData item = Worn(player, field);
                if (item != null && SetOf(item) >= 0)
                    return SetOf(item);
            }
            return -1;
        }

        private static bool ReturnToSet(Inventory main, ItemDrop.ItemData item)
        {
            // Back to the cell its mark names; an occupied cell, or one refusing the item, leaves
            // it in the main inventory.
            int cell = SetCellX(SetOf(item), IsLeftOfSet(item));
            if (Inv == null || At(cell, 3) != null || !Accepts(cell, 3, item))
                return false;
            main.RemoveItem(item);
            ClearSet(item);
            item.m_equipped = false;
            // Returns true even when the cell refused the item and it went back to the main
            // inventory, since the mark is already gone.
            if (Inv.AddItem(item, new Vector2i(cell, 3)))
                return true;
            main.AddItem(item);
            return true;
        }

        // Empties the hands, the sheathed items included
        internal static void PutAwayHands(Player player)
        {
            // Raised so UnequipPatch lets these unequips through and EquipPatch does not sort in
            // between.
            hideDepth++;
            try
            {
                foreach (string field in new[] { "m_rightItem", "m_leftItem" })
                {
                    ItemDrop.ItemData item = Worn(player, field);
                    if (item != null)
                        player.UnequipItem(item, false);
                }
                // The sheathed items are cleared directly, which leaves no set item behind.
                HiddenRight.SetValue(player, null);
                HiddenLeft.SetValue(player, null);
            }
            finally
            {
                hideDepth = Math.Max(0, hideDepth - 1);
            }
            // Sorting sends the unequipped set items back to their cells.
            SyncWorn(player);
        }

        /// <summary>
        /// Before a set cell is edited, a drawn set of that half goes back, so the cell shows what
        /// it holds.
        /// </summary>
        internal static void PrepareSetCell(Player player, int x, int y)
        {
            if (y == 3 && Inv != null && SetInMain(player, x > 2 ? 1 : 0))
                PutAwayHands(player);
        }

        // Draws a hand set: its items leave the cells for the hidden rows and are equipped
        internal static void DrawSet(Player player, int k)
        {
            Ensure(player);
            if (Inv == null || player.InAttack() || player.InDodge())
                return;
            // An empty set is never drawn.
            if (!SetHas(player, k))
                return;
            Inventory main = player.GetInventory();
            PutAwayHands(player);
            for (int side = 0; side < 2; side++)
            {
                ItemDrop.ItemData item = At(SetCellX(k, side == 1), 3);
                // Broken items stay in their cell.
                if (item == null || IsBroken(item))
                    continue;
                Inv.RemoveItem(item);
                MarkSet(item, k, side == 1);
                // The item goes into the main inventory's list directly at a hidden place, so no
                // AddItem patch or room check applies, then the change is signalled for each item.
                item.m_gridPos = FreeHidden(main);
                main.GetAllItems().Add(item);
                InventoryChanged.Invoke(main, new object[] { false, false });
            }
            selected = k;
            try
            {
                // The saved selection is not needed for drawing, so a failure here is ignored.
                player.m_customData[SelKey] = k.ToString();
            }
            catch
            {
            }
            EquipSet(player, k);
        }

        // What cannot be held goes back to its cell
        private static void EquipSet(Player player, int k)
        {
            // Right hand first, then left, so the left item is equipped beside the right one.
            Inventory main = player.GetInventory();
            // Stops EquipPatch's finalizer from sorting after each equip; one sort follows below.
            hideDepth++;
            try
            {
                for (int side = 0; side < 2; side++)
                    foreach (ItemDrop.ItemData item in main.GetAllItems().ToList())
                        if (SetOf(item) == k && IsLeftOfSet(item) == (side == 1) && !player.IsItemEquiped(item) && !player.EquipItem(item))
                        {
                            ClearSet(item);
                            main.GetAllItems().Remove(item);
                            InventoryChanged.Invoke(main, new object[] { false, false });
                            Inv.AddItem(item, new Vector2i(SetCellX(k, side == 1), 3));
                        }
            }
            finally
            {
                hideDepth = Math.Max(0, hideDepth - 1);
            }
            SyncWorn(player);
            FixUtility(player);
        }

        /// <summary>
        /// True when the set of cell x (cells 3 and 4 are set 1) is in the hands.
        /// </summary>
        internal static bool SetCellHeld(Player player, int x)
        {
            return HeldSet(player) == (x > 2 ? 1 : 0);
        }

        // A sheathed set comes out first; otherwise the other set than the one in
        // the hands (or the selected one), a set with a usable item before a broken one
        internal static void CycleSets(Player player)
        {
            Ensure(player);
            if (Inv == null || player.InAttack() || player.InDodge())
                return;
            int held = HeldSet(player);
            // A set item still sheathed gives the set to bring out first.
            int sheathed = -1;
            foreach (FieldInfo field in new[] { HiddenRight, HiddenLeft })
            {
                ItemDrop.ItemData item = field.GetValue(player) as ItemDrop.ItemData;
                if (item != null && SetOf(item) >= 0)
                    sheathed = SetOf(item);
            }
            // With nothing in hand, a sheathed set that has a usable item comes out.
            if (held < 0 && sheathed >= 0 && SetHas(player, sheathed) && !SetBroken(player, sheathed))
            {
                DrawSet(player, sheathed);
                return;
            }
            // With set 0 in hand, set 1 is next; with nothing in hand, the selected set. A set
            // with a usable item goes before a broken one, and nothing happens when both sets are
            // empty.
            int next = held >= 0 ? 1 - held : selected;
            if (SetHas(player, next) && !SetBroken(player, next))
            {
                DrawSet(player, next);
                return;
            }
            if (SetHas(player, 1 - next) && !SetBroken(player, 1 - next))
            {
                DrawSet(player, 1 - next);
                return;
            }
            if (SetHas(player, next))
            {
                DrawSet(player, next);
                return;
            }
            if (SetHas(player, 1 - next))
                DrawSet(player, 1 - next);
        }

        /// <summary>
        /// True only when the set holds at least one item and every item uses durability and is at
        /// zero; an empty set gives false.
        /// </summary>
        private static bool SetBroken(Player player, int k)
        {
            bool any = false;
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData> { At(SetCellX(k, false), 3), At(SetCellX(k, true), 3) };
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (SetOf(item) == k)
                    items.Add(item);
            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null)
                    continue;
                any = true;
                if (!item.m_shared.m_useDurability || item.m_durability > 0f)
                    return false;
            }
            return any;
        }

        private static Sprite SetPicture(int k)
        {
            // The right hand's icon first, else the left's.
            ItemDrop.ItemData item = SetItem(SetCellX(k, false)) ?? SetItem(SetCellX(k, true));
            return item != null ? item.GetIcon() : null;
        }

        // The item that shows both sets on the hotbar, built once a frame
        internal static ItemDrop.ItemData SetsToken(Player player)
        {
            // During a stash the last token is returned, as the list is incomplete then.
            if (stashDepth > 0 || tokenFrame == Time.frameCount)
                return tokenNow;
            tokenFrame = Time.frameCount;
            tokenNow = BuildToken(player);
            return tokenNow;
        }

        private static ItemDrop.ItemData BuildToken(Player player)
        {
            Sprite big = SetPicture(selected);
            Sprite small = SetPicture(1 - selected);
            // Without the selected set, the other set is shown big and no badge is drawn; null
            // when neither set has an item, which frees the reserved cell.
            if (big == null)
            {
                big = small;
                small = null;
            }
            if (big == null)
                return null;
            // The token is a loose item of its own, named "Hand sets" with a max stack of 1.
            if (token == null)
                token = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "Hand sets", m_maxStackSize = 1 } };
            // Recomposed only when a sprite changes or no icon was set yet.
            if (big != lastBig || small != lastSmall || token.m_shared.m_icons.Length == 0)
            {
                lastBig = big;
                lastSmall = small;
                try
                {
                    Compose(big, small);
                    token.m_shared.m_icons = new[] { tokenIcon };
                }
                catch (Exception e)
                {
                    // If composing fails, the selected set's plain icon stands in.
                    token.m_shared.m_icons = new[] { big };
                    if (!tokenWarned)
                    {
                        tokenWarned = true;
                        AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the icon of the hand sets could not be built (" + e.Message + "), the hotbar shows the selected set only.");
                    }
                }
            }
            // Marks the hotbar slot as equipped while either set is in the hands.
            token.m_equipped = HeldSet(player) >= 0;
            return token;
        }

        // The selected set's icon big, the other one small on a badge in the corner
        private static void Compose(Sprite big, Sprite small)
        {
            // The texture and its sprite are made once and redrawn in place; HideAndDontSave keeps
            // them across scenes.
            if (tokenTexture == null)
            {
                Texture2D texture = new Texture2D(TokenSize, TokenSize, TextureFormat.RGBA32, false);
                texture.hideFlags = HideFlags.HideAndDontSave;
                tokenTexture = texture;
                tokenIcon = Sprite.Create(tokenTexture, new Rect(0f, 0f, TokenSize, TokenSize), new Vector2(0.5f, 0.5f), 100f);
                tokenIcon.hideFlags = HideFlags.HideAndDontSave;
            }
            // A new array starts fully transparent, since default Color32 values are all zero.
            Color32[] pixels = new Color32[TokenSize * TokenSize];
            // Texture rows count from the bottom, so the big icon fills the lower left and the
            // badge sits in the upper right corner.
            Over(pixels, IconPixels(big, BigIcon), BigIcon, 0, 0);
            if (small != null)
            {
                Badge(pixels, 72, 72, BadgeSize, 9);
                Over(pixels, IconPixels(small, SmallIcon), SmallIcon, 76, 76);
            }
            tokenTexture.SetPixels32(pixels);
            tokenTexture.Apply(false);
        }

        // The sprite's pixels read back through a render texture and scaled to size
        private static Color32[] IconPixels(Sprite sprite, int size)
        {
            // A sprite may be one region of a larger atlas texture, so only its texture rectangle
            // is read.
            Rect rect = sprite.textureRect;
            int width = Math.Max(1, (int)rect.width);
            int height = Math.Max(1, (int)rect.height);
            // The whole texture is blitted to a temporary render texture first, since reading
            // pixels from a render texture does not need the source texture to be readable.
            RenderTexture target = RenderTexture.GetTemporary(sprite.texture.width, sprite.texture.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(sprite.texture, target);
                RenderTexture.active = target;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                Color32[] source = copy.GetPixels32();
                Color32[] result = new Color32[size * size];
                int[] at = new int[4];
                float[] weights = new float[4];
                for (int y = 0; y < size; y++)
                {
                    // Centre-to-centre mapping: for a 64 px source and 92 px result, row 0 maps to
                    // -0.15, clamped to row 0, and row 91 to 63.15 between rows 63 and 63.
                    float sy = (y + 0.5f) * height / size - 0.5f;
                    int y0 = Mathf.Clamp(Mathf.FloorToInt(sy), 0, height - 1);
                    int y1 = Math.Min(y0 + 1, height - 1);
                    float fy = Mathf.Clamp01(sy - y0);
                    for (int x = 0; x < size; x++)
                    {
                        float sx = (x + 0.5f) * width / size - 0.5f;
                        int x0 = Mathf.Clamp(Mathf.FloorToInt(sx), 0, width - 1);
                        int x1 = Math.Min(x0 + 1, width - 1);
                        float fx = Mathf.Clamp01(sx - x0);
                        at[0] = y0 * width + x0; weights[0] = (1f - fx) * (1f - fy);
                        at[1] = y0 * width + x1; weights[1] = fx * (1f - fy);
                        at[2] = y1 * width + x0; weights[2] = (1f - fx) * fy;
                        at[3] = y1 * width + x1; weights[3] = fx * fy;
                        // Bilinear, weighted by alpha so transparent pixels do not darken the edges
                        float red = 0f, green = 0f, blue = 0f, alpha = 0f;
                        for (int q = 0; q < 4; q++)
                        {
                            Color32 pixel = source[at[q]];
                            // Weights scale with alpha, which runs 0 to 255 here, so the summed
                            // alpha is also on that scale.
                            float weight = weights[q] * pixel.a;
                            red += pixel.r * weight;
                            green += pixel.g * weight;
                            blue += pixel.b * weight;
                            alpha += weight;
                        }
                        // Colours are divided by the summed alpha; below 0.5 of 255 the pixel is
                        // left fully transparent.
                        result[y * size + x] = alpha > 0.5f
                            ? new Color32((byte)(red / alpha), (byte)(green / alpha), (byte)(blue / alpha), (byte)Mathf.Min(255f, alpha))
                            : new Color32(0, 0, 0, 0);
                    }
                }
                return result;
            }
            finally
            {
                // The previous active render texture is restored and the temporary one released
                // even after a failure.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                if (copy != null)
                    UnityEngine.Object.Destroy(copy);
            }
        }

        // Alpha blending of one pixel over another
        private static void Put(Color32[] dst, int i, Color32 src)
        {
            // Fully transparent source pixels leave the destination alone, which also keeps total
            // above zero below.
            if (src.a == 0)
                return;
            Color32 under = dst[i];
            float top = src.a / 255f;
            float below = under.a / 255f * (1f - top);
            float total = top + below;
            dst[i] = new Color32(
                (byte)((src.r * top + under.r * below) / total),
                (byte)((src.g * top + under.g * below) / total),
                (byte)((src.b * top + under.b * below) / total),
                (byte)(total * 255f));
        }

        /// <summary>
        /// Copies a size x size block with its lower left corner at ox,oy; there is no bounds
        /// check, so callers keep it within 128, as 76 + 48 = 124.
        /// </summary>
        private static void Over(Color32[] dst, Color32[] src, int size, int ox, int oy)
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    Put(dst, (oy + y) * TokenSize + ox + x, src[y * size + x]);
        }

        // A dark square with a light border and rounded corners
        private static void Badge(Color32[] dst, int x0, int y0, int size, int radius)
        {
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int dx = Math.Min(x, size - 1 - x);
                    int dy = Math.Min(y, size - 1 - y);
                    bool border = dx < 2 || dy < 2;
                    // In a corner square the distance to a circle's centre decides: outside the
                    // radius stays transparent, the last two pixels inside are border.
                    if (dx < radius && dy < radius)
                    {
                        float cx = radius - dx - 0.5f;
                        float cy = radius - dy - 0.5f;
                        float distance = Mathf.Sqrt(cx * cx + cy * cy);
                        if (distance > radius)
                            continue;
                        border = distance > radius - 2f;
                    }
                    // Light opaque border, dark fill with alpha 215.
                    Put(dst, (y0 + y) * TokenSize + x0 + x, border ? new Color32(214, 178, 112, 255) : new Color32(24, 19, 14, 215));
                }
        }

        // The inventory cell of the chosen hotbar slot, taken while a hand set holds anything
        internal static bool IsReserved(Inventory inv, int x, int y)
        {
            int slot = hotbarSlot.Value;
            if (slot <= 0 || y != 0 || x != slot - 1 || Inv == null)
                return false;
            Player player = Player.m_localPlayer;
            return player != null && inv == player.GetInventory() && SetsToken(player) != null;
        }

        /// <summary>
        /// 1 when the reserved cell lies empty, else 0.
        /// </summary>
        private static int ReservedEmpty(Inventory inv)
        {
            int slot = hotbarSlot.Value;
            return !IsReserved(inv, slot - 1, 0) || inv.GetItemAt(slot - 1, 0) != null ? 0 : 1;
        }

        // Cells the game's counts are off by: the empty reserved cell is taken, hidden items take none
        private static int Offset(Inventory inv)
        {
            return ReservedEmpty(inv) - HiddenCount(inv);
        }

        // An item lying in the reserved cell moves to the first free slot
        private static void FreeReserved(Player player)
        {
            int slot = hotbarSlot.Value;
            if (slot <= 0 || Inv == null || InventoryGui.IsVisible() || SetsToken(player) == null)
                return;
            Inventory main = player.GetInventory();
            ItemDrop.ItemData item = main.GetItemAt(slot - 1, 0);
            if (item == null || IsHidden(item))
                return;
            Vector2i free = FirstFree(main);
            if (free.x < 0)
                return;
            // The item is moved by setting its grid position, then the change is signalled.
            item.m_gridPos = free;
            InventoryChanged.Invoke(main, new object[] { false, false });
        }

        // The cell an item comes from, kept in its own data while it lies in the grave
        private const string CellKey = "ae_cell";
        /// <summary>
        /// Items that found no room in the inventory at death; GraveItemsPatch adds them to the
        /// grave and GravePatch's postfix drops what is left.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> overflow = new List<ItemDrop.ItemData>();
        private static readonly MethodInfo GraveIsOwner = AccessTools.Method(typeof(TombStone), "IsOwner");

        // How an item in the grave was worn when its owner died
        private const string WornKey = "ae_worn";

        // The container whose loot is being taken now, and a count for the note after
        private static Container takeFrom;
        /// <summary>
        /// Number of grave items returned to their cells, for MoveAllPatch's log.
        /// </summary>
        private static int cellsBack;
        private static readonly FieldInfo CurrentContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        private static void MarkCellAt(ItemDrop.ItemData item, int x, int y)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[CellKey] = x + "," + y;
        }
        private static void MarkCell(ItemDrop.ItemData item) { MarkCellAt(item, item.m_gridPos.x, item.m_gridPos.y); }
        private static void ClearCell(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null)
                item.m_customData.Remove(CellKey);
        }

        /// <summary>
        /// The worn mark: "1" worn in sight, "h" worn and hidden, "s" in a drawn set in the hands,
        /// "k" a hidden piece kept for its slot.
        /// </summary>
        private static string WornOf(ItemDrop.ItemData item)
        {
            string how;
            return item == null || item.m_customData == null || !item.m_customData.TryGetValue(WornKey, out how) ? null : how;
        }
        private static void MarkWorn(ItemDrop.ItemData item, string how)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[WornKey] = how;
        }
        private static void ClearMarks(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null)
            {
                item.m_customData.Remove(CellKey);
                item.m_customData.Remove(WornKey);
            }
        }

        // Puts the remembered equipment on again: the worn pieces first, then the hand set
        private static int WearAgain(Player player)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(delegate (ItemDrop.ItemData i) {
                return WornOf(i) == "1" || WornOf(i) == "h";
            }).OrderBy(delegate (ItemDrop.ItemData i) {
                return RightFits(i) ? 0 : (LeftFits(i) ? 1 : 2);
            }).ToList())
            {
                // The mark is removed before equipping, so a failure does not leave it behind.
                item.m_customData.Remove(WornKey);
                try
                {
                    // Already equipped items count too.
                    if (player.IsItemEquiped(item) || player.EquipItem(item)) count++;
                }
                catch (Exception e)
                {
                    AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: " + item.m_shared.m_name + " could not be put on again (" + e.Message + ")");
                }
            }
            int setToDraw = -1;
            // A set item back in its cell with "s" means its set was in the hands; cells 3 and 4
            // give set 1.
            foreach (ItemDrop.ItemData item in Inv.GetAllItems().ToList())
                if (WornOf(item) == "s")
                {
                    setToDraw = item.m_gridPos.x > 2 ? 1 : 0;
                    item.m_customData.Remove(WornKey);
                }
            if (setToDraw >= 0)
                try { DrawSet(player, setToDraw); count++; }
                catch (Exception e) { AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the hand set could not be drawn again (" + e.Message + ")"); }
            return count;
        }

        /// <summary>
        /// "2,1" gives (2,1); a missing or malformed mark gives (-1,-1).
        /// </summary>
        private static Vector2i CellOf(ItemDrop.ItemData item)
        {
            string s;
            if (item.m_customData == null || !item.m_customData.TryGetValue(CellKey, out s)) return new Vector2i(-1, -1);
            int x, y;
            string[] parts = s.Split(',');
            return parts.Length == 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) ? new Vector2i(x, y) : new Vector2i(-1, -1);
        }

        private static bool OwnGrave(Container container)
        {
            TombStone stone = container != null ? container.GetComponent<TombStone>() : null;
            // Only a grave the local player owns, asked through the game's IsOwner by reflection.
            return stone != null && Player.m_localPlayer != null && GraveIsOwner != null
                && (bool)GraveIsOwner.Invoke(stone, null);
        }

        // Back to the cell each item had, the belt and quiver first so their cells
        // are open, before the game moves the rest of the grave as it always does
        private static void ReturnToCells(Inventory grave)
        {
            // Ensure is needed, as the local player may not have run it yet.
            Ensure(Player.m_localPlayer);
            if (Inv == null)
                return;
            // Pass 0 moves only the belt and quiver into (0,0) and (0,1); pass 1 moves the rest,
            // now that those cells are open.
            for (int pass = 0; pass < 2; pass++)
                foreach (ItemDrop.ItemData item in grave.GetAllItems().ToList())
                {
                    Vector2i cell = CellOf(item);
                    // Items without a mark, with a filled cell, or refused by their cell stay in
                    // the grave.
                    if (cell.x < 0 || ((cell.x == 0 && cell.y <= 1) != (pass == 0)) || Inv.GetItemAt(cell.x, cell.y) != null || !Accepts(cell.x, cell.y, item))
                        continue;
                    Inv.MoveItemToThis(grave, item, item.m_stack, cell.x, cell.y);
                    ClearCell(item);
                    // Both the moved item and whatever the cell holds now lose the mark.
                    ClearCell(Inv.GetItemAt(cell.x, cell.y));
                }
        }

        // Items of the grave that will go back into their cells
        private static int GoingHome(Inventory grave)
        {
            Ensure(Player.m_localPlayer);
            if (Inv == null) return 0;
            int belt = BeltTier(At(0, 0));
            int quiver = QuiverTier(At(0, 1));
            foreach (ItemDrop.ItemData item in grave.GetAllItems())
            {
                Vector2i cell = CellOf(item);
                // A belt or quiver in the grave bound for an empty cell raises the tier the count
                // assumes.
                if (cell.x == 0 && cell.y == 0 && At(0, 0) == null) belt = Math.Max(belt, BeltTier(item));
                else if (cell.x == 0 && cell.y == 1 && At(0, 1) == null) quiver = Math.Max(quiver, QuiverTier(item));
            }
            int count = 0;
            foreach (ItemDrop.ItemData item in grave.GetAllItems())
            {
                Vector2i cell = CellOf(item);
                if (cell.x < 0 || !Exists(cell.x, cell.y) || Inv.GetItemAt(cell.x, cell.y) != null || !Accepts(cell.x, cell.y, item, true)) continue;
                // With belt tier 2 accessory cells up to 3 count: an item for (3,0) is counted,
                // one for (4,0) is not.
                if (cell.x >= 1 && cell.y == 0 && belt == 0 || cell.x >= 1 && cell.y == 0 && cell.x > belt + 1) continue;
                // Ammo cells count up to quiver tier + 1, capped at 3, as in AmmoCells.
                if (cell.x >= 1 && cell.y == 1 && quiver == 0 || cell.x >= 1 && cell.y == 1 && cell.x > Math.Min(quiver + 1, 3)) continue;
                count++;
            }
            return count;
        }

        // The own grave whose loot is being taken now, when the take-all comes from there
        private static Container TakenGrave(Inventory into, Inventory from)
        {
            Player player = Player.m_localPlayer;
            // Only moves into the local player's inventory.
            if (player == null || into != player.GetInventory())
                return null;
            // During a take-all response the answering container, otherwise the one the inventory
            // screen shows.
            Container container = takeFrom != null ? takeFrom :
                (InventoryGui.instance != null && CurrentContainer != null ? CurrentContainer.GetValue(InventoryGui.instance) as Container : null);
            return container != null && container.GetInventory() == from && OwnGrave(container) ? container : null;
        }
        /// <summary>
        /// Places an item at the first empty cell, growing the grave's height when the grid is
        /// full, up to 256 rows; true only when the item's stack reads zero afterwards.
        /// </summary>
        private static bool AddToGrave(Inventory grave, ItemDrop.ItemData item)
        {
            Unbig(item);
            item.m_equipped = false;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < grave.GetWidth(); x++)
                    if (y >= grave.GetHeight() || grave.GetItemAt(x, y) == null)
                    {
                        if (y >= grave.GetHeight())
                            grave.SetHeight(y + 1);
                        grave.MoveItemToThis(Inv, item, item.m_stack, x, y);
                        return item.m_stack == 0;
                    }
            return false;
        }

        /// <summary>
        /// Items that give effects and open doors: a non-belt item in (0,0), plus the open
        /// accessory cells of row 0.
        /// </summary>
        internal static IEnumerable<ItemDrop.ItemData> Carried()
        {
            if (Inv == null)
                yield break;
            ItemDrop.ItemData first = At(0, 0);
            if (first != null && BeltTier(first) == 0)
                yield return first;
            for (int x = 1; x <= AccessoryCells; x++)
            {
                ItemDrop.ItemData item = At(x, 0);
                if (item != null)
                    yield return item;
            }
        }

        // A number key that is the main key of a consumable hotkey with modifiers
        // does not use the hotbar; the chosen slot cycles the hand sets
        [HarmonyPatch(typeof(Player), "UseHotbarItem")]
        internal static class HotbarPatch
        {
            /// <summary>
            /// The index is compared as 1-based, matching the hotbarSlot range of 1 to 8.
            /// </summary>
            static bool Prefix(Player __instance, int index)
            {
                foreach (ConfigEntry<KeyboardShortcut> entry in foodKeys.Concat(potionKeys))
                {
                    KeyboardShortcut shortcut = entry.Value;
                    // Food 1 set to Alt+1 has main key Alpha1, which is Alpha0 + 1, so hotbar use
                    // 1 is skipped while that shortcut is pressed; shortcuts without modifiers do
                    // not block the hotbar.
                    if (shortcut.Modifiers.Any() && (int)shortcut.MainKey == (int)KeyCode.Alpha0 + index && Pressed(entry))
                        return false;
                }
                // The reserved slot's key cycles the hand sets instead of using a hotbar item, but
                // only while the token exists.
                if (index == hotbarSlot.Value && __instance == Player.m_localPlayer && Inv != null && SetsToken(__instance) != null)
                {
                    CycleSets(__instance);
                    return false;
                }
                return true;
            }
        }
        [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
        internal static class ActionQueuePatch
        {
            /// <summary>
            /// Counts the game's queue run; the finalizer lowers it even when the run throws,
            /// keeping the count balanced.
            /// </summary>
            static void Prefix() { queueDepth++; }
            static Exception Finalizer(Exception __exception) { queueDepth = Math.Max(0, queueDepth - 1); return __exception; }
        }

        // Set weapons equip and unequip at once instead of through the action queue
        [HarmonyPatch(typeof(Player), "ToggleEquipped")]
        internal static class ToggleEquippedPatch
        {
            /// <summary>
            /// Only the local player's set weapons change; other items and players go through the
            /// game.
            /// </summary>
            static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (__instance != Player.m_localPlayer || !IsSetWeapon(item))
                    return true;
                __result = true;
                // While attacking nothing changes, but the toggle still reports true.
                if (__instance.InAttack())
                    return false;
                if (__instance.IsItemEquiped(item))
                    __instance.UnequipItem(item);
                else
                    __instance.EquipItem(item);
                return false;
            }
        }

        // The cells take only their own kind up to their own stack size; other
        // inventories refuse the reserved cell and get the original stack size back
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        internal static class AddAtPatch
        {
            // Runs for every inventory; any other than the cells only refuses the empty reserved
            // cell and un-enlarges incoming items.
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, int x, int y, ref bool __result)
            {
                if (Inv == null || __instance != Inv)
                {
                    if (IsReserved(__instance, x, y) && __instance.GetItemAt(x, y) == null)
                    {
                        __result = false;
                        return false;
                    }
                    bool grown = item != null && origOf.ContainsKey(item.m_shared);
                    Unbig(item);
                    // An enlarged stack leaving the cells is clipped to the original maximum: with
                    // a max of 100 and 250 asked, 100 are moved and the rest stays.
                    if (grown && amount > item.m_shared.m_maxStackSize)
                        amount = item.m_shared.m_maxStackSize;
                    return true;
                }
                // For the cells the moved amount is cut to what the cell takes, and none refuses
                // the add.
                int allowed = Allowed(item, Math.Min(amount, item.m_stack), x, y);
                if (allowed <= 0)
                {
                    __result = false;
                    return false;
                }
                amount = allowed;
                int cap = Cap(x, y, item);
                Big(item, cap);
                // Both the incoming item and the stack already there get the cell's cap, so
                // merging above the game's limit works.
                Big(Inv.GetItemAt(x, y), cap);
                return true;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        internal static class AddPosPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                if (Inv == null || __instance != Inv)
                {
                    if (IsReserved(__instance, pos.x, pos.y) && __instance.GetItemAt(pos.x, pos.y) == null)
                    {
                        __result = false;
                        return false;
                    }
                    Unbig(item);
                    return true;
                }
                // A positioned add into the cells needs an empty cell that takes the whole stack.
                if (Inv.GetItemAt(pos.x, pos.y) != null || Allowed(item, item.m_stack, pos.x, pos.y) < item.m_stack)
                {
                    __result = false;
                    return false;
                }
                Big(item, Cap(pos.x, pos.y, item));
                return true;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        internal static class AddAnyPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Adds to the cells without a position are always refused, so items enter only at
                // a chosen cell.
                if (Inv != null && __instance == Inv) { __result = false; return false; }
                // Any item added elsewhere gets its original stack size back.
                Unbig(item);
                return true;
            }
        }

        // Drops on a grid: the reserved cell is refused, the cells take only their
        // kind (a set item goes to the hand it fits), and a swap is refused when the
        // item already there could not go back to the dragged item's cell
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        internal static class SwapPatch
        {
            static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, ref Vector2i pos, ref bool __result)
            {
                if (Inv == null)
                    return true;
                Inventory to = __instance.GetInventory();
                // Dropping onto the empty reserved cell is refused in any grid.
                if (IsReserved(to, pos.x, pos.y) && to.GetItemAt(pos.x, pos.y) == null)
                {
                    __result = false;
                    return false;
                }
                // Drops that touch neither side of the cells go to the game unchanged.
                if (to != Inv && fromInventory != Inv)
                    return true;
                if (to == Inv && pos.y == 3 && item != null)
                    pos = new Vector2i(HandCell(pos.x, item), 3);
                if (to == Inv && !Accepts(pos.x, pos.y, item))
                {
                    __result = false;
                    return false;
                }
                ItemDrop.ItemData there = to.GetItemAt(pos.x, pos.y);
                // A whole-stack drag from the cells onto a different item swaps the two; it is
                // refused when the other item could not enter the dragged item's cell, such as
                // arrows from (1,1) dropped onto a sword.
                if (there != null && there != item && (there.m_shared.m_name != item.m_shared.m_name || there.m_shared.m_maxStackSize == 1) &&
                    item.m_stack == amount && fromInventory == Inv && !Accepts(item.m_gridPos.x, item.m_gridPos.y, there))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        // Using an item: from the cells, belts, quivers and accessories unequip
        // through the queue and the rest goes to the inventory; from the inventory,
        // belts and quivers are worn, set weapons go into a set, ammunition into the
        // quiver and accessories into the belt
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        internal static class UseItemPatch
        {
            static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer || item == null) return true;
                Ensure(player);
                // From the cells: belts, quivers and row 0 items leave through the unequip queue,
                // where UnequipPatch takes them out; other items go straight to the inventory.
                if (inventory == Inv)
                {
                    if (BeltTier(item) > 0 || QuiverTier(item) > 0 || item.m_gridPos.y == 0)
                        QueueAction(player, item, false);
                    else
                        TakeOut(player, item);
                    return false;
                }
                // Belts and quivers used from any other inventory are worn through the queue.
                if (BeltTier(item) > 0 || QuiverTier(item) > 0)
                {
                    QueueAction(player, item, true);
                    return false;
                }
                // The other redirects apply only to uses from the inventory screen on the main
                // inventory.
                if (fromInventoryGui && inventory == player.GetInventory())
                {
                    if (IsSetWeapon(item) && !IsBroken(item) && !player.IsItemEquiped(item))
                    {
                        PutInSet(player, item);
                        return false;
                    }
                    if (IsAmmo(item))
                        return !PutAmmo(player, inventory, item);
                    // Utility items and keys go into the belt through the queue, so EquipPatch
                    // places them.
                    if (GoesIntoBelt(item) && !player.IsItemEquiped(item) && BeltTier(At(0, 0)) > 0)
                    {
                        if (FreeAccessoryCell() < 0)
                            player.Message(MessageHud.MessageType.Center, "The belt is full.");
                        else
                            QueueAction(player, item, true);
                        return false;
                    }
                }
                return true;
            }
        }

        // Pickup: food, potions, arrows and bolts go straight to their cells, as much as fits
        [HarmonyPatch(typeof(Humanoid), "Pickup")]
        internal static class PickupPatch
        {
            /// <summary>
            /// Snapshots every stack of the main inventory, but only for a pickup of food, a potion
            /// or ammunition with AutoPlace on.
            /// </summary>
            static void Prefix(Humanoid __instance, GameObject go, ref Dictionary<ItemDrop.ItemData, int> __state)
            {
                __state = null;
                try
                {
                    if (autoPlace == null || !autoPlace.Value || __instance != Player.m_localPlayer || go == null) return;
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null) return;
                    if (!IsFood(drop.m_itemData) && !IsPotion(drop.m_itemData) && !IsAmmo(drop.m_itemData)) return;
                    __state = new Dictionary<ItemDrop.ItemData, int>();
                    foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
                        __state[item] = item.m_stack;
                }
                catch (Exception e) { __state = null; AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: pickup check failed (" + e.Message + ")"); }
            }

            /// <summary>
            /// Any item whose stack grew, or which is new, has the gain placed: 20 arrows plus 30
            /// picked up gives 50, and 30 are placed.
            /// </summary>
            static void Postfix(Humanoid __instance, bool __result, Dictionary<ItemDrop.ItemData, int> __state)
            {
                if (!__result || __state == null) return;
                try
                {
                    Player player = (Player)__instance;
                    Ensure(player);
                    Inventory main = player.GetInventory();
                    foreach (ItemDrop.ItemData item in main.GetAllItems().ToList())
                    {
                        int before;
                        // A new item is missing from the snapshot, so before stays 0.
                        __state.TryGetValue(item, out before);
                        if (item.m_stack > before) AutoPlace(main, item, item.m_stack - before);
                    }
                }
                catch (Exception e) { AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: auto place failed (" + e.Message + ")"); }
            }
        }

        // Belts and quivers are worn in their cells; an accessory the action queue
        // equips goes into the belt when one is worn
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        internal static class EquipPatch
        {
            /// <summary>
            /// Belts and quivers are worn into their cells instead of equipped, and the result
            /// reports success.
            /// </summary>
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result, out bool __state)
            {
                __state = false;
                Player player = __instance as Player;
                if (player != null && player == Player.m_localPlayer && item != null && (BeltTier(item) > 0 || QuiverTier(item) > 0))
                {
                    if (player.GetInventory().ContainsItem(item))
                    {
                        Ensure(player);
                        Wear(player, player.GetInventory(), item);
                        FixUtility(player);
                        __result = true;
                        return false;
                    }
                }
                // An accessory the action queue equips goes into the belt; a key takes this path
                // even without a belt, and then the equip fails with no message.
                if (queueDepth > 0 && player != null && player == Player.m_localPlayer && item != null
                    && GoesIntoBelt(item) && !player.IsItemEquiped(item) && player.GetInventory().ContainsItem(item))
                {
                    Ensure(player);
                    if (BeltTier(At(0, 0)) > 0 || IsKey(item))
                    {
                        __result = PutAccessory(player.GetInventory(), item);
                        if (!__result && BeltTier(At(0, 0)) > 0)
                            player.Message(MessageHud.MessageType.Center, "The belt is full.");
                        return false;
                    }
                }
                // Only calls that reach the game raise the count; __state tells the finalizer to
                // lower it.
                equipDepth++;
                __state = true;
                return true;
            }

            static Exception Finalizer(Humanoid __instance, bool __result, bool __state, Exception __exception)
            {
                if (!__state) return __exception;
                equipDepth = Math.Max(0, equipDepth - 1);
                // Only after an equip that went through
                if (__exception == null && __result && equipDepth == 0 && hideDepth == 0 && __instance == Player.m_localPlayer)
                {
                    SyncWorn((Player)__instance);
                    FixUtility((Player)__instance);
                }
                return __exception;
            }
        }

        // The game's own hiding and showing of the hand items is expected: nothing
        // is sorted during it, only once it is over
        [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
        internal static class HideHandsPatch
        {
            /// <summary>
            /// The finalizer runs even after an exception; the sort waits for the next frame.
            /// </summary>
            static void Prefix() { hideDepth++; }
            static Exception Finalizer(Exception __exception) { hideDepth = Math.Max(0, hideDepth - 1); syncPending = true; return __exception; }
        }

        [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
        internal static class ShowHandsPatch
        {
            static void Prefix() { hideDepth++; }
            static Exception Finalizer(Exception __exception) { hideDepth = Math.Max(0, hideDepth - 1); syncPending = true; return __exception; }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        internal static class UnequipPatch
        {
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                Player player = __instance as Player;
                // An item of the cells the action queue unequips goes to the inventory
                if (queueDepth > 0 && player != null && player == Player.m_localPlayer
                    && item != null && Inv != null && Inv.ContainsItem(item)
                    && (BeltTier(item) > 0 || QuiverTier(item) > 0 || item.m_gridPos.y == 0))
                {
                    TakeOut(player, item);
                    return false;
                }
                // A broken hidden piece keeps the mark of the slot it was worn in,
                // unless the game destroys it
                if (player != null && player == Player.m_localPlayer && IsBroken(item) && IsHidden(item) && SetOf(item) < 0)
                    foreach (string field in bodyFields)
                        if (Worn(player, field) == item)
                        {
                            if (!item.m_shared.m_destroyBroken)
                                KeepInSlot(player, item, field);
                            return true;
                        }
                // This mod's own doings, or an item that is not hidden, go through
                if (equipDepth > 0 || hideDepth > 0 || syncing || player == null || player != Player.m_localPlayer || !IsHidden(item) || SetOf(item) >= 0)
                    return true;
                // A hidden piece comes off only when the inventory has room for it
                if (FirstFree(player.GetInventory()).x >= 0)
                    return true;
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return false;
            }

            /// <summary>
            /// After any unequip outside an equip the next frame sorts.
            /// </summary>
            static void Postfix(Humanoid __instance)
            {
                if (equipDepth == 0 && __instance == Player.m_localPlayer)
                    syncPending = true;
            }
        }

        // Nothing is sorted while the player loads; the cells are read and sorted after
        [HarmonyPatch(typeof(Player), "Load")]
        internal static class LoadPatch
        {
            /// <summary>
            /// Stops SyncWorn from sorting a half-loaded inventory.
            /// </summary>
            static void Prefix() { loadDepth++; }

            static Exception Finalizer(Player __instance, Exception __exception)
            {
                loadDepth = Math.Max(0, loadDepth - 1);
                // After a load without error, and only when ZNetScene.instance exists, the cells
                // are read and sorted once.
                if (__exception == null && ZNetScene.instance != null)
                {
                    Ensure(__instance);
                    SyncWorn(__instance);
                }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
        internal static class HaveEmptyPatch
        {
            /// <summary>
            /// With a non-zero offset the game's answer is recomputed: 30 items, 2 of them hidden,
            /// and an empty reserved cell give 30 - 1 = 29 used.
            /// </summary>
            static void Postfix(Inventory __instance, ref bool __result)
            {
                int extra = Offset(__instance);
                if (extra != 0)
                    __result = __instance.NrOfItems() + extra < __instance.GetWidth() * __instance.GetHeight();
            }
        }

        [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
        internal static class EmptySlotsPatch
        {
            /// <summary>
            /// With the reserved cell empty and 2 hidden items the offset is -1, so a reported 2
            /// empty slots become 3.
            /// </summary>
            static void Postfix(Inventory __instance, ref int __result) { __result -= Offset(__instance); }
        }

        [HarmonyPatch(typeof(Inventory), "GetWornItems")]
        internal static class WornItemsPatch
        {
            /// <summary>
            /// Damaged items of the cells are added to the worn list, so they are repaired with the
            /// rest.
            /// </summary>
            static void Postfix(Inventory __instance, List<ItemDrop.ItemData> worn)
            {
                Player player = Player.m_localPlayer;
                if (Inv == null || player == null || __instance != player.GetInventory()) return;
                foreach (ItemDrop.ItemData item in Inv.GetAllItems())
                    if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability()) worn.Add(item);
            }
        }

        [HarmonyPatch(typeof(Inventory), "SlotsUsedPercentage")]
        internal static class UsedPatch
        {
            /// <summary>
            /// Uses the same offset as HaveEmptyPatch.
            /// </summary>
            static void Postfix(Inventory __instance, ref float __result)
            {
                int extra = Offset(__instance);
                if (extra != 0) __result = (__instance.NrOfItems() + extra) * 100f / (__instance.GetWidth() * __instance.GetHeight());
            }
        }

        // Free room counts the empty reserved cell as taken and hidden items as not there
        [HarmonyPatch(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class CanAddPatch
        {
            // Recomputed only when the offset is non-zero: free stack space plus free cells times
            // the max stack must cover the stack.
            static void Postfix(Inventory __instance, ref bool __result, ItemDrop.ItemData item, int stack)
            {
                if (item == null) return;
                int extra = Offset(__instance);
                if (extra == 0) return;
                // A stack of zero or less means the item's whole stack.
                if (stack <= 0) stack = item.m_stack;
                int used = __instance.NrOfItems() + extra;
                __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) +
                           (__instance.GetWidth() * __instance.GetHeight() - used) * item.m_shared.m_maxStackSize >= stack;
            }
        }

        // Hidden items stay out of the grid while it is drawn
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        internal static class GridStashPatch
        {
            /// <summary>
            /// Hidden items are taken out of the list before the grid draws and put back after; a
            /// second patch on UpdateGui draws the reserved cell.
            /// </summary>
            static void Prefix(InventoryGrid __instance, ref List<KeyValuePair<int, ItemDrop.ItemData>> __state)
            {
                __state = Stash(__instance.GetInventory());
            }

            static Exception Finalizer(InventoryGrid __instance, List<KeyValuePair<int, ItemDrop.ItemData>> __state, Exception __exception)
            {
                Unstash(__instance.GetInventory(), __state);
                return __exception;
            }
        }

        // Hidden and worn items below the grid are not dropped as invalid; what the game does drop is logged
        [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
        internal static class InvalidItemsPatch
        {
            /// <summary>
            /// Hidden items are taken out before the game drops items outside the grid; what would
            /// still be dropped is logged.
            /// </summary>
            static void Prefix(Humanoid __instance, ref List<KeyValuePair<int, ItemDrop.ItemData>> __state)
            {
                __state = Stash(__instance.GetInventory(), __instance as Player);
                try
                {
                    Inventory inv = __instance.GetInventory();
                    if (!(__instance is Player) || inv == null)
                        return;
                    List<ItemDrop.ItemData> off = inv.GetAllItems().Where(delegate(ItemDrop.ItemData i) { return i.m_gridPos.x < 0 || i.m_gridPos.y < 0 || i.m_gridPos.x >= inv.GetWidth() || i.m_gridPos.y >= inv.GetHeight(); }).ToList();
                    if (off.Count > 0 || __state != null)
                        AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment: DropInvalidItems at height " + inv.GetHeight() + ": " +
                            (__state != null ? __state.Count : 0) + " hidden item(s) kept, the game drops " + off.Count +
                            (off.Count > 0 ? ": " + string.Join(", ", off.Select(delegate(ItemDrop.ItemData i) { return (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " at " + i.m_gridPos.x + "," + i.m_gridPos.y + (i.m_equipped ? " (equipped)" : ""); }).ToArray()) : ""));
                }
                catch (Exception) { }
            }

            static Exception Finalizer(Humanoid __instance, List<KeyValuePair<int, ItemDrop.ItemData>> __state, Exception __exception)
            {
                Unstash(__instance.GetInventory(), __state);
                // After the hidden items are back, a sort follows.
                if (__state != null && __instance is Player)
                    SyncWorn((Player)__instance);
                return __exception;
            }
        }

        // Accessories in the belt cells give their equip effects too; an effect
        // whose accessory left the cells is taken away
        [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
        internal static class EffectsPatch
        {
            /// <summary>
            /// Effects this patch has added for carried accessories.
            /// </summary>
            static readonly HashSet<StatusEffect> given = new HashSet<StatusEffect>();

            static void Prefix(Humanoid __instance)
            {
                // Before the game's own update, the added effects are taken out of the humanoid's
                // equipment effect set, so that pass starts without them; those no longer carried
                // are also removed from the player.
                if (given.Count == 0 || __instance != Player.m_localPlayer || EffectSet == null) return;
                HashSet<StatusEffect> set = EffectSet.GetValue(__instance) as HashSet<StatusEffect>;
                if (set == null) return;
                HashSet<StatusEffect> mine = new HashSet<StatusEffect>(Carried().Select(delegate(ItemDrop.ItemData i) { return i.m_shared.m_equipStatusEffect; }).Where(delegate(StatusEffect e) { return e != null; }));
                SEMan seMan = __instance.GetSEMan();
                foreach (StatusEffect effect in given.ToList())
                {
                    set.Remove(effect);
                    if (!mine.Contains(effect)) { seMan.RemoveStatusEffect(effect.NameHash(), false); given.Remove(effect); }
                }
            }

            /// <summary>
            /// After the game's update, the effect of each carried item is added to the set and,
            /// when not already there, to the player.
            /// </summary>
            static void Postfix(Humanoid __instance)
            {
                if (Inv == null || __instance != Player.m_localPlayer || EffectSet == null) return;
                HashSet<StatusEffect> set = EffectSet.GetValue(__instance) as HashSet<StatusEffect>;
                if (set == null) return;
                SEMan seMan = __instance.GetSEMan();
                foreach (ItemDrop.ItemData item in Carried())
                {
                    StatusEffect effect = item.m_shared.m_equipStatusEffect;
                    if (effect == null) continue;
                    given.Add(effect);
                    if (!set.Contains(effect)) { seMan.AddStatusEffect(effect, false, 0, 0f, -1); set.Add(effect); }
                }
            }
        }

        // Dungeon gates: a key in a cell opens the door bound to its name
        [HarmonyPatch(typeof(Inventory), "HaveItem", new Type[] { typeof(string), typeof(bool) })]
        internal static class KeyPatch
        {
            // A name the game did not find is also looked for among carried keys.
            static void Postfix(Inventory __instance, string name, ref bool __result)
            {
                if (__result || !IsMain(__instance)) return;
                foreach (ItemDrop.ItemData item in Carried())
                    if (IsKey(item) && item.m_shared.m_name == name) { __result = true; return; }
            }
        }

        // Arrows in the quiver count for the bow and leave it the same way
        [HarmonyPatch(typeof(Inventory), "GetAmmoItem")]
        internal static class AmmoPatch
        {
            /// <summary>
            /// Runs after the game's search and replaces its result with the first matching cell
            /// ammo, cell 0 to AmmoCells, so cell ammunition is shot before inventory ammunition.
            /// </summary>
            static void Postfix(Inventory __instance, string ammoName, string matchPrefabName, ref ItemDrop.ItemData __result)
            {
                if (!IsMain(__instance)) return;
                for (int x = 0; x <= AmmoCells; x++)
                {
                    ItemDrop.ItemData ammo = At(x, 1);
                    if (ammo != null && ammo.m_stack > 0 && ammo.m_shared.m_ammoType == ammoName &&
                        (matchPrefabName == null || Prefab(ammo) == matchPrefabName))
                    { __result = ammo; return; }
                }
            }
        }

        // Ammunition in the cells counts as part of the inventory
        [HarmonyPatch(typeof(Inventory), "ContainsItem")]
        internal static class ContainsPatch
        {
            static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only ammunition counts, so consuming arrows from the cells is accepted.
                if (!__result && IsMain(__instance) && IsAmmo(item) && Inv.ContainsItem(item))
                    __result = true;
            }
        }

        // Removing an item of the cells from the inventory removes it from the cells
        [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class RemoveArrowPatch
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
            {
                // Only items that are in the cells and not in the main inventory are redirected.
                if (!IsMain(__instance) || __instance.GetAllItems().Contains(item) || !Inv.GetAllItems().Contains(item))
                    return true;
                __result = Inv.RemoveItem(item, amount);
                return false;
            }
        }

        // Carried weight: the quiver lightens the arrows it holds, the rest counts full
        [HarmonyPatch(typeof(Inventory), "GetTotalWeight")]
        internal static class WeightPatch
        {
            static void Postfix(Inventory __instance, ref float __result)
            {
                if (!IsMain(__instance)) return;
                // A tier 3 quiver halves the weight of ammo in its cells, so 100 arrows weighing
                // 10 add 5; every other cell item adds its full weight.
                float lighter = QuiverTier(At(0, 1)) == 3 ? 0.5f : 1f;
                foreach (ItemDrop.ItemData item in Inv.GetAllItems())
                    __result += item.GetWeight(-1) * (item.m_gridPos.y == 1 && item.m_gridPos.x >= 1 ? lighter : 1f);
            }
        }

        // Hotkeys and pending sorting every frame, the slower checks once a second
        [HarmonyPatch(typeof(Player), "Update")]
        internal static class TickPatch
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                    return;
                // Runs every frame for the local player: Ensure is cheap after the first call,
                // then hotkeys, the quick bar and any pending sort.
                Ensure(__instance);
                Keys(__instance);
                QuickBar.Tick(__instance);
                if (syncPending) { syncPending = false; SyncWorn(__instance); }
                if (Time.time < nextCheck)
                    return;
                nextCheck = Time.time + 1f;
                // Once a second: sort, move utility accessories into the belt, send back refused
                // items and clear the reserved cell.
                SyncWorn(__instance);
                FixUtility(__instance);
                Reconcile(__instance);
                FreeReserved(__instance);
            }
        }

        // The hotbar shows the hand sets' item on the chosen slot
        [HarmonyPatch(typeof(Inventory), "GetBoundItems")]
        internal static class BoundPatch
        {
            static void Postfix(Inventory __instance, List<ItemDrop.ItemData> bound)
            {
                Player player = Player.m_localPlayer;
                int slot = hotbarSlot.Value;
                // Only for the local player's inventory with a hotbar slot chosen.
                if (slot <= 0 || Inv == null || player == null || __instance != player.GetInventory())
                    return;
                ItemDrop.ItemData token = SetsToken(player);
                if (token == null)
                    return;
                // Any bound item in that column gives way to the token.
                bound.RemoveAll(delegate(ItemDrop.ItemData i) { return i.m_gridPos.x == slot - 1; });
                token.m_gridPos = new Vector2i(slot - 1, 0);
                bound.Add(token);
            }
        }

        // The reserved cell is not an empty slot for the game
        [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
        internal static class FindEmptyPatch
        {
            static void Postfix(Inventory __instance, bool topFirst, ref Vector2i __result)
            {
                // Only a result landing on the reserved cell is replaced.
                if (!IsReserved(__instance, __result.x, __result.y))
                    return;
                int w = __instance.GetWidth();
                int h = __instance.GetHeight();
                // The same top-first or bottom-first order is searched again, skipping the
                // reserved cell; (-1,-1) when nothing else is free.
                for (int i = 0; i < h; i++)
                    for (int x = 0; x < w; x++)
                    {
                        int y = topFirst ? i : h - 1 - i;
                        if (__instance.GetItemAt(x, y) == null && !IsReserved(__instance, x, y))
                        { __result = new Vector2i(x, y); return; }
                    }
                __result = new Vector2i(-1, -1);
            }
        }

        // The empty reserved cell of the inventory grid shows the hand sets' icon
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        internal static class ReservedCellPatch
        {
            private static readonly MethodInfo GetElement = AccessTools.Method(typeof(InventoryGrid), "GetElement");

            static void Postfix(InventoryGrid __instance)
            {
                Inventory inv = __instance.GetInventory();
                int slot = hotbarSlot.Value;
                // Only an empty reserved cell shows the token icon.
                if (inv == null || GetElement == null || !IsReserved(inv, slot - 1, 0) || inv.GetItemAt(slot - 1, 0) != null)
                    return;
                InventoryElement element = GetElement.Invoke(__instance, new object[] { slot - 1, 0, inv.GetWidth() }) as InventoryElement;
                if (element == null || token == null || token.m_shared.m_icons.Length == 0)
                    return;
                element.m_icon.enabled = true;
                element.m_icon.sprite = token.m_shared.m_icons[0];
                element.m_icon.color = Color.white;
                if (element.m_equiped != null)
                    element.m_equiped.enabled = token.m_equipped;
            }
        }

        // The container whose take-all was granted, while its response runs
        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        internal static class TakeAllPatch
        {
            /// <summary>
            /// Remembered only when the take-all was granted; the finalizer clears it even after an
            /// exception.
            /// </summary>
            static void Prefix(Container __instance, bool granted) { takeFrom = granted ? __instance : null; }
            static Exception Finalizer(Exception __exception) { takeFrom = null; return __exception; }
        }

        [HarmonyPatch(typeof(Inventory), "MoveAll")]
        internal static class MoveAllPatch
        {
            static void Prefix(Inventory __instance, Inventory fromInventory, out bool __state)
            {
                __state = false;
                // Reset for every move, so the log counts only this take.
                cellsBack = 0;
                try
                {
                    Container grave = TakenGrave(__instance, fromInventory);
                    if (grave == null)
                        return;
                    Ensure(Player.m_localPlayer);
                    if (Inv == null)
                        return;
                    __state = true;
                    ZNetView nview = grave.GetComponent<ZNetView>();
                    if (nview != null && nview.IsValid())
                        nview.ClaimOwnership();
                    // Old marks are cleared from the inventory and the cells, so only marks of the
                    // grave's items count.
                    foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                        ClearMarks(item);
                    foreach (ItemDrop.ItemData item in Inv.GetAllItems())
                        ClearMarks(item);
                    int before = fromInventory.NrOfItems();
                    ReturnToCells(fromInventory);
                    // Items that left the grave went back into their cells.
                    cellsBack = before - fromInventory.NrOfItems();
                    // Hidden worn and kept pieces go straight to the hidden rows
                    foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().Where(delegate(ItemDrop.ItemData i) { return WornOf(i) == "h" || WornOf(i) == "k"; }).ToList())
                    {
                        fromInventory.RemoveItem(item);
                        item.m_gridPos = FreeHidden(__instance);
                        __instance.GetAllItems().Add(item);
                    }
                }
                catch (Exception e)
                {
                    AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the grave could not be returned to the cells (" + e.Message + ")");
                }
            }

            static void Postfix(Inventory __instance, Inventory fromInventory, bool __state)
            {
                if (!__state)
                    return;
                try
                {
                    // The marked pieces are put on again, and a set that was drawn is drawn again.
                    int worn = WearAgain(Player.m_localPlayer);
                    // Marks of this take are off every item, inventory and cells alike
                    foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                        ClearMarks(item);
                    foreach (ItemDrop.ItemData item in Inv.GetAllItems())
                        ClearMarks(item);
                    AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment: grave taken - " + cellsBack + " item(s) back to their cells, " + worn + " put on again, " + fromInventory.NrOfItems() + " left in the grave.");
                }
                catch (Exception e)
                {
                    AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the worn items could not be put on again (" + e.Message + ")");
                }
            }
        }

        // The game counts every grave item against the inventory's room; items going
        // back to the cells or the hidden rows need none
        [HarmonyPatch(typeof(TombStone), "EasyFitInInventory")]
        internal static class EasyFitPatch
        {
            static void Postfix(TombStone __instance, Player player, ref bool __result)
            {
                // Only a grave the game judged too full for the local player is checked again.
                if (__result || player == null || player != Player.m_localPlayer)
                    return;
                Container chest = __instance.GetComponent<Container>();
                if (chest == null)
                    return;
                Inventory grave = chest.GetInventory();
                Inventory main = player.GetInventory();
                // Items going back into cells or the hidden rows need no grid room.
                int extra = GoingHome(grave) + grave.GetAllItems().Count(delegate(ItemDrop.ItemData i) { return WornOf(i) == "h" || WornOf(i) == "k"; });
                if (extra <= 0)
                    return;
                // With 20 grave items, 5 going home and 2 hidden, 13 need room; 10 empty slots
                // leave -3.
                int needed = grave.NrOfItems() - extra;
                int empty = main.GetEmptySlots() - needed;
                // When short, each grave item that fits onto an existing stack makes up one slot.
                if (empty < 0)
                    foreach (ItemDrop.ItemData item in grave.GetAllItems())
                        if (main.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= item.m_stack)
                            empty++;
                // The weight of all grave items must still fit the carry limit.
                if (empty >= 0 && main.GetTotalWeight() + grave.GetTotalWeight() <= player.GetMaxCarryWeight())
                    __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        internal static class GravePatch
        {
            static void Prefix(Player __instance)
            {
                overflow.Clear();
                // Nothing is marked when the global key cast from 23 is set.
                if (__instance != Player.m_localPlayer || Inv == null || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey((GlobalKeys)23))
                    return;
                Inventory main = __instance.GetInventory();
                // With DeathKeepEquip on, equipped items stay with the player and are left
                // unmarked.
                bool keepEquipped = ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip);
                foreach (ItemDrop.ItemData item in main.GetAllItems())
                {
                    ClearMarks(item);
                    if (keepEquipped && item.m_equipped)
                        continue;
                    // A drawn set's item is marked with its set cell; "s" draws the set again
                    int drawn = SetOf(item);
                    // A drawn set item is marked with its set cell, and with "s" when it is in the
                    // hands, so it returns to that cell and the set is drawn again.
                    if (IsHidden(item) && drawn >= 0)
                    {
                        MarkCellAt(item, SetCellX(drawn, IsLeftOfSet(item)), 3);
                        if (item.m_equipped)
                            MarkWorn(item, "s");
                        continue;
                    }
                    // Worn pieces are put on again, kept hidden pieces hidden again
                    if (item.m_equipped || IsWornNow(__instance, item))
                        MarkWorn(item, IsHidden(item) ? "h" : "1");
                    else if (IsHidden(item) && SlotOf(item) != null)
                        MarkWorn(item, "k");
                }
                // Hidden items come back into the grid so the grave takes them
                foreach (ItemDrop.ItemData item in main.GetAllItems().ToList())
                    if (IsHidden(item) && (!keepEquipped || !item.m_equipped))
                    {
                        ClearSet(item);
                        Vector2i found = FirstFree(main);
                        if (found.x >= 0) item.m_gridPos = found; else { main.RemoveItem(item); overflow.Add(item); }
                    }
                // The cells' items go into the inventory, marked with the cell they come from
                foreach (ItemDrop.ItemData item in Inv.GetAllItems().ToList())
                {
                    // Each cell item is marked with its cell before leaving, so taking the grave
                    // can return it there.
                    MarkCell(item);
                    Vector2i space = FirstFree(main);
                    if (space.x >= 0)
                        main.MoveItemToThis(Inv, item, item.m_stack, space.x, space.y);
                    // What found no room is given back through the overflow list.
                    if (item.m_stack > 0 && Inv.ContainsItem(item))
                        GiveBack(__instance, item, overflow);
                }
            }

            // What the grave did not take is dropped beside it
            static void Postfix(Player __instance)
            {
                foreach (ItemDrop.ItemData item in overflow)
                    ItemDrop.DropItem(item, item.m_stack, __instance.transform.position + __instance.transform.forward * 1.2f + Vector3.up, __instance.transform.rotation);
                overflow.Clear();
            }
        }

        [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
        internal static class GraveItemsPatch
        {
            static void Postfix(Inventory __instance, Inventory original)
            {
                // Only for the local player's inventory and only when something overflowed.
                if (overflow.Count == 0 || Player.m_localPlayer == null || original != Player.m_localPlayer.GetInventory())
                    return;
                // When the world deletes the items on death, the overflow does not go into the grave
                ZoneSystem zone = ZoneSystem.instance;
                // When DeathDeleteItems or DeathDeleteUnequipped is set, the overflow is cleared,
                // so it is neither put in the grave nor dropped.
                if (zone.GetGlobalKey(GlobalKeys.DeathDeleteItems) || zone.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped))
                {
                    overflow.Clear();
                    return;
                }
                // Each item placed in the grave leaves overflow; what stays there is what
                // GravePatch's postfix drops.
                foreach (ItemDrop.ItemData item in overflow.ToList())
                    if (AddToGrave(__instance, item))
                        overflow.Remove(item);
            }
        }
    }
}
