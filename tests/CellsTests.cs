// Jobs 5-8: belt, quiver, auto-place and hotkeys, through the loaded plug-in and the game's calls.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Item = ItemDrop.ItemData;

namespace AdvancedEquipment.Tests;

public class CellsTests
{
    /// <summary>
    /// Slots.Inv is the mod's extra grid. As the tests use it, row 0 is the belt and its
    /// accessories, row 1 the quiver and ammunition, row 2 food at x 0 to 2 and potions at x 3 to
    /// 5, and row 3 the hand sets.
    /// </summary>
    private static Inventory Cells => Slots.Inv;
    private static Item At(int x, int y) => Cells.GetItemAt(x, y);
    private static ConfigEntryBase Setting(string section, string key) => Host.Plugin.Config[section, key];
    /// <summary>
    /// The status effect is looked up by the stable hash of its name.
    /// </summary>
    private static bool Has(Player player, string effect) => player.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());


    [Fact]
    public void BeltIsWornInItsCellAndCarriesAccessories()
    {
        var player = Host.Spawn();
        var inv = player.GetInventory();
        var belt = Host.Give(player, "AdvancedBelt1");
        Host.Use(player, belt);
        Assert.Same(belt, At(0, 0));
        // A worn belt leaves the player's inventory and lives only in cell (0,0).
        Assert.False(inv.ContainsItem(belt));
        var strength = Host.Give(player, "BeltStrength");
        var key = Host.Give(player, "CryptKey");
        Host.Use(player, strength);
        Host.Use(player, key);
        Assert.Same(strength, At(1, 0));
        Assert.Same(key, At(2, 0));
        Assert.True(Has(player, "BeltStrength"));
        Assert.True(inv.HaveItem("$item_cryptkey"));
        var lantern = Host.Give(player, "Lantern");
        Host.Use(player, lantern);
        // AdvancedBelt1 opens two accessory cells, x 1 and 2, so a third accessory is refused and
        // stays in the inventory.
        Assert.Equal("The belt is full.", MessageHud.instance.m_messages.Last());
        Assert.True(inv.ContainsItem(lantern));

        var belt2 = Host.Give(player, "AdvancedBelt2");
        Host.Use(player, belt2);
        Assert.Same(belt2, At(0, 0));
        // Using a bigger belt swaps it into (0,0) and sends the old belt back to the inventory,
        // while the accessories stay in place; the new third cell then takes the lantern at (3,0).
        Assert.True(inv.ContainsItem(belt));
        Host.Use(player, lantern);
        Assert.Same(lantern, At(3, 0));

        // Using the belt from the cells takes it off, and every accessory goes back to the
        // inventory with it, which also ends the strength effect.
        Host.Use(player, belt2, Cells);
        Assert.Empty(Cells.GetAllItems());
        Assert.All(new[] { belt2, strength, key, lantern }, i => Assert.True(inv.ContainsItem(i)));
        Assert.False(Has(player, "BeltStrength"));
    }

    [Fact]
    public void QuiverHoldsTheBowsAmmunition()
    {
        var player = Host.Spawn();
        var inv = player.GetInventory();
        var perSlot = Setting("Quiver", "ArrowsPerSlot");
        // With 150 per slot, 200 arrows split into 150 in (1,1) and 50 in (2,1), filling both ammo
        // cells of the first quiver, so the bolts are refused.
        perSlot.BoxedValue = 150;
        try
        {
            var quiver = Host.Give(player, "AdvancedQuiver1");
            Host.Use(player, quiver);
            Assert.Same(quiver, At(0, 1));
            var arrows = Host.Give(player, "ArrowWood", 100);
            Host.Use(player, arrows);
            Host.Use(player, Host.Give(player, "ArrowWood", 100));
            Assert.Equal(new[] { 150, 50 }, new[] { At(1, 1).m_stack, At(2, 1).m_stack });
            var bolts = Host.Give(player, "BoltBone", 10);
            Host.Use(player, bolts);
            Assert.Equal("The quiver is full.", MessageHud.instance.m_messages.Last());
            Assert.True(inv.ContainsItem(bolts));
            // The cells count toward the inventory's total weight: 200 arrows at 0.1 each give the
            // 20.
            Assert.Equal(1f + 20f + 1f, inv.GetTotalWeight(), 3);

            var bow = Host.Give(player, "Bow");
            player.EquipItem(bow);
            Assert.Same(At(1, 1), inv.GetAmmoItem("$ammo_arrows"));
            Assert.True(player.StartAttack(null, false));
            // The bow draws its ammunition from the first ammo cell, and one shot takes it from
            // 150 to 149.
            Assert.Equal(149, At(1, 1).m_stack);

            var quiver3 = Host.Give(player, "AdvancedQuiver3");
            Host.Use(player, quiver3);
            Assert.Same(quiver3, At(0, 1));
            Host.Use(player, bolts);
            // The third quiver opens a third ammo cell, (3,1), and the bolts move there out of the
            // inventory.
            Assert.Equal((10, false), (At(3, 1).m_stack, inv.ContainsItem(bolts)));
            // With the third quiver worn, the 209 pieces of ammunition count at half weight: 209 ×
            // 0.1 / 2 = 10.45.
            Assert.Equal(1f + 1f + (149 + 50 + 10) * 0.1f / 2f + 2f, inv.GetTotalWeight(), 3);
        }
        finally
        {
            // The setting lives on the shared plug-in, so it is put back even when an assert
            // fails.
            perSlot.BoxedValue = 100;
        }
    }

    [Fact]
    public void PickupPlacesFoodPotionsAndArrowsInTheirCells()
    {
        var player = Host.Spawn();
        var inv = player.GetInventory();
        Host.PickUp(player, "CookedMeat", 15);
        Host.PickUp(player, "MeadHealthMinor", 4);
        Host.PickUp(player, "ArrowWood", 80);
        Assert.Equal(15, At(0, 2).m_stack);
        Assert.Equal(4, At(3, 2).m_stack);
        Assert.Equal(80, At(0, 1).m_stack);
        // Everything picked up went to its cell, so the inventory is empty.
        Assert.Empty(inv.GetAllItems());
        Host.PickUp(player, "ArrowWood", 30);
        // The arrow cell caps at 100: 80 + 30 fills it, and the other 10 go to the inventory.
        Assert.Equal(100, At(0, 1).m_stack);
        Assert.Equal(10, inv.CountItems("$item_arrow_wood"));

        var auto = Setting("Pickup", "AutoPlace");
        auto.BoxedValue = false;
        try
        {
            Host.PickUp(player, "CookedMeat", 5);
            // With AutoPlace off, the meat goes to the inventory and the food cell keeps its 15.
            Assert.Equal(5, inv.CountItems("$item_cookedmeat"));
            Assert.Equal(15, At(0, 2).m_stack);
        }
        finally
        {
            auto.BoxedValue = true;
        }
    }

    [Fact]
    public void HotkeysEatAndDrinkFromTheCells()
    {
        var player = Host.Spawn();
        var hotbar = Host.Give(player, "CookedDeerMeat", 3);
        Host.PickUp(player, "CookedMeat", 5);
        Host.PickUp(player, "MeadHealthMinor", 2);
        // Alt+1 eats from food cell (0,2) and Alt+Z drinks from potion cell (3,2); the hotbar's
        // deer meat in slot 1 stays at 3.
        Host.Press(KeyCode.LeftAlt, KeyCode.Alpha1);
        Host.Press(KeyCode.LeftAlt, KeyCode.Z);
        Assert.Equal(4, At(0, 2).m_stack);
        Assert.Equal(1, At(3, 2).m_stack);
        Assert.Equal(3, hotbar.m_stack);
        Assert.Equal("$item_cookedmeat", Assert.Single(player.m_foods).m_shared.m_name);
        Assert.True(Has(player, "Potion_health_minor"));

        Assert.Equal("Alt+1", Slots.KeyText(0, 2));
        Assert.Equal("Alt+C", Slots.KeyText(5, 2));
        var text = Setting("Hotkeys", "Food 2 Text");
        text.BoxedValue = "F2";
        // The label is read while the override is set, and the setting is cleared before the
        // assert so a failure cannot leave "F2" for other tests.
        var label = Slots.KeyText(1, 2);
        text.BoxedValue = "";
        Assert.Equal("F2", label);
        // Ammo cells have no hotkey, so their key text is empty.
        Assert.Equal("", Slots.KeyText(0, 1));
    }

    [Fact]
    public void CellsOpenByTierAndTakeOnlyTheirKind()
    {
        Host.Spawn();
        var trinket = Game.NewItem("TrinketBronzeHealth");
        // Without a belt or quiver no accessory or ammo cell is open.
        Assert.Equal((0, 0), (Slots.AccessoryCells, Slots.AmmoCells));
        Assert.False(Accepts(1, 0, trinket));
        // With the fourth argument true, the same cell takes the trinket even though no belt is
        // worn.
        Assert.True(Slots.Accepts(1, 0, trinket, true));
        Assert.False(Accepts(1, 1, Game.NewItem("ArrowWood")));
        // Open cells per tier: the belts give 2, 3 and 4 accessory cells and the quivers 2, 3 and
        // 3 ammo cells, counted from x 1. So (4,0) opens only with the third belt, and (3,1) opens
        // from the second quiver on.
        int[] accessories = { 2, 3, 4 }, ammo = { 2, 3, 3 };
        for (int tier = 1; tier <= 3; tier++)
        {
            Wear(0, "AdvancedBelt" + tier);
            Wear(1, "AdvancedQuiver" + tier);
            Assert.Equal((accessories[tier - 1], ammo[tier - 1]), (Slots.AccessoryCells, Slots.AmmoCells));
            Assert.Equal(tier == 3, Accepts(4, 0, trinket));
            Assert.Equal(tier > 1, Accepts(3, 1, Game.NewItem("BoltBone")));
        }
        Assert.False(Accepts(5, 0, trinket));
        Assert.All(new[] { "TrinketBronzeHealth", "BeltStrength", "CryptKey", "Lantern" }, p => Assert.True(Accepts(1, 0, Game.NewItem(p))));
        Assert.All(new[] { "AdvancedBelt1", "AdvancedQuiver1", "SwordIron", "Ruby" }, p => Assert.False(Accepts(1, 0, Game.NewItem(p))));
        Assert.True(Accepts(0, 0, Game.NewItem("AdvancedBelt2")) && !Accepts(0, 0, trinket));
        Assert.True(Accepts(0, 1, Game.NewItem("ArrowWood")) && !Accepts(0, 1, Game.NewItem("CookedMeat")));
        Assert.True(Accepts(2, 2, Game.NewItem("CookedMeat")) && !Accepts(3, 2, Game.NewItem("CookedMeat")));
        Assert.True(Accepts(5, 2, Game.NewItem("MeadHealthMinor")) && !Accepts(2, 2, Game.NewItem("MeadHealthMinor")));

        Assert.Equal(100, Cap(2, 1, Game.NewItem("BoltBone")));
        Assert.Equal(100, Cap(0, 1, Game.NewItem("ArrowWood")));
        Assert.Equal(1, Cap(0, 1, Game.NewItem("AdvancedQuiver1")));
        Assert.Equal(20, Cap(1, 2, Game.NewItem("CookedMeat")));
        Assert.Equal(10, Cap(4, 2, Game.NewItem("MeadHealthMinor")));
        Assert.Equal(1, Cap(2, 0, trinket));
        // The cap follows the setting: 40 per slot gives 40. The value is read before the setting
        // is restored and asserted afterwards, so a failure cannot leave 40 set.
        Setting("Quiver", "ArrowsPerSlot").BoxedValue = 40;
        int cap = Cap(1, 1, Game.NewItem("ArrowWood"));
        Setting("Quiver", "ArrowsPerSlot").BoxedValue = 100;
        Assert.Equal(40, cap);
    }

    private static bool Accepts(int x, int y, Item item) => Slots.Accepts(x, y, item);
    private static int Cap(int x, int y, Item item) => Slots.Cap(x, y, item);

    private static void Wear(int row, string prefab)
    {
        var old = At(0, row);
        // The old tier is removed first, so the add at the same position takes the new one.
        if (old != null) Cells.RemoveItem(old);
        Assert.True(Cells.AddItem(Game.NewItem(prefab), new Vector2i(0, row)));
    }

    // A smaller belt leaves its extra accessory to the inventory; taking the belt out of a full
    // inventory drops the accessories in front of the player.
    [Fact]
    public void WhatTheBeltNoLongerHoldsGoesBackOrIsDropped()
    {
        var player = Host.Spawn();
        var inv = player.GetInventory();
        Host.Use(player, Host.Give(player, "AdvancedBelt2"));
        var pieces = new[] { "BeltStrength", "CryptKey", "Lantern" }.Select(p => Host.Give(player, p)).ToArray();
        foreach (var piece in pieces) Host.Use(player, piece);
        Assert.Equal(pieces, new[] { At(1, 0), At(2, 0), At(3, 0) });
        var belt1 = Host.Give(player, "AdvancedBelt1");
        // The first belt has two accessory cells, so the lantern in (3,0) goes back to the
        // inventory within the 50 frames that run.
        Host.Use(player, belt1);
        EngineLoop.Run(50);
        Assert.True(inv.ContainsItem(pieces[2]));
        Assert.Null(At(3, 0));

        while (inv.GetEmptySlots() > 1) Host.Give(player, "Ruby");
        int before = ItemDrop.s_instances.Count;
        Host.Use(player, belt1, Cells);
        Assert.True(inv.ContainsItem(belt1));
        Assert.Empty(Cells.GetAllItems());
        // Only the drops made after the count taken above are read; they are sorted because their
        // order is not fixed.
        var dropped = ItemDrop.s_instances.Skip(before).Select(d => d.m_itemData.m_shared.m_name);
        Assert.Equal(new[] { "$item_beltstrength", "$item_cryptkey" }, dropped.OrderBy(n => n));
        Assert.False(inv.HaveItem("$item_cryptkey"));
        Assert.False(Has(player, "BeltStrength"));
    }


    // The old single keys (food Z, C, V; potion B, N, J) stored in the file give way to the defaults.
    [Fact]
    public void OldSingleKeyDefaultsAreReplaced() => Host.RunAlone("CellsTests.OldKeys");

    internal static void OldKeys()
    {
        // A temporary root per process keeps the written config file away from any other run.
        BepInEx.Paths.SetRoot(Path.Combine(Path.GetTempPath(), "ae-tests-" + Environment.ProcessId));
        File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, AdvancedEquipmentPlugin.Id + ".cfg"),
            "[Hotkeys]\nFood 1 = Z\nFood 2 = X\nPotion 3 = J\nPotion 1 = B + LeftShift\n");
        Host.Start();
        // Z was an old default, so food 1 becomes Alt+1; X was not, so food 2 keeps it.
        Assert.Equal("Alt+1", Slots.KeyText(0, 2));
        Assert.Equal("X", Slots.KeyText(1, 2));
        // J gives way to Alt+C as well. "B + LeftShift" is not the old single key, so it is kept
        // and shown as Shift+B.
        Assert.Equal("Alt+C", Slots.KeyText(5, 2));
        Assert.Equal("Shift+B", Slots.KeyText(3, 2));
    }
}
