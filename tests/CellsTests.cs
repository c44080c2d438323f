// Jobs 5-8: belt, quiver, auto-place and hotkeys, through the loaded plug-in and the game's calls.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Item = ItemDrop.ItemData;

namespace AdvancedEquipment.Tests;

public class CellsTests
{
    private static readonly Type Slots = typeof(AdvancedEquipmentPlugin).Assembly.GetType("AdvancedEquipment.Slots");
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static Inventory Cells => (Inventory)Slots.GetField("Inv", Any).GetValue(null);
    private static Item At(int x, int y) => Cells.GetItemAt(x, y);
    private static object Rule(string name, params object[] args) => Slots.GetMethod(name, Any).Invoke(null, args);
    private static int Count(string name) => (int)Slots.GetProperty(name, Any).GetValue(null);
    private static ConfigEntryBase Setting(string section, string key) => Host.Plugin.Config[section, key];
    private static bool Has(Player player, string effect) => player.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

    // The right-click use from the inventory window, then a second and more of frames.
    private static void Use(Player player, Item item, Inventory from = null)
    {
        player.UseItem(from ?? player.GetInventory(), item, true);
        EngineLoop.Run(60);
    }

    private static ItemDrop PickUp(Player player, string prefab, int stack)
    {
        var drop = ItemDrop.DropItem(Game.NewItem(prefab, stack), stack, player.transform.position, Quaternion.identity);
        Assert.True(player.Pickup(drop.gameObject));
        return drop;
    }

    [Fact]
    public void BeltIsWornInItsCellAndCarriesAccessories()
    {
        var player = Host.Spawn();
        var inv = player.GetInventory();
        var belt = Host.Give(player, "AdvancedBelt1");
        Use(player, belt);
        Assert.Same(belt, At(0, 0));
        Assert.False(inv.ContainsItem(belt));
        var strength = Host.Give(player, "BeltStrength");
        var key = Host.Give(player, "CryptKey");
        Use(player, strength);
        Use(player, key);
        Assert.Same(strength, At(1, 0));
        Assert.Same(key, At(2, 0));
        Assert.True(Has(player, "BeltStrength"));
        Assert.True(inv.HaveItem("$item_cryptkey"));
        var lantern = Host.Give(player, "Lantern");
        Use(player, lantern);
        Assert.Equal("The belt is full.", MessageHud.instance.m_messages.Last());
        Assert.True(inv.ContainsItem(lantern));

        var belt2 = Host.Give(player, "AdvancedBelt2");
        Use(player, belt2);
        Assert.Same(belt2, At(0, 0));
        Assert.True(inv.ContainsItem(belt));
        Use(player, lantern);
        Assert.Same(lantern, At(3, 0));

        Use(player, belt2, Cells);
        Assert.Empty(Cells.GetAllItems());
        Assert.All(new[] { belt2, strength, key, lantern }, i => Assert.True(inv.ContainsItem(i)));
        Assert.False(Has(player, "BeltStrength"));
    }
}
