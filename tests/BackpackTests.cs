// Job 16, the backpack slot: a backpack is worn beside the utility item, comes off with every way
// the game takes items off, and is forgotten once it leaves the inventory.
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AdvancedEquipment.Tests;

/// <summary>
/// An empty plug-in that exists only to be loaded: WithBackpackMod starts it and then expects
/// BackpackSlot.Present and a visible backpack cell.
/// </summary>
[BepInPlugin("welbevik.advancedbackpacks", "Advanced Backpacks", "1.0.0")]
public class BackpackMod : BaseUnityPlugin
{
}

public class BackpackTests
{
    /// <summary>
    /// Built once and shared by every backpack item of every test, so each Backpack call gives a
    /// new item on the same prefab.
    /// </summary>
    private static GameObject prefab;

    // A backpack: a BeltStrength item whose drop prefab is a copy named AdvancedBackpack1.
    private static ItemDrop.ItemData Backpack(Player player)
    {
        if (prefab == null)
        {
            var holder = new GameObject("BackpackPrefabs");
            // The holder is made inactive before the copy is made under it, so the copy is
            // inactive in the scene.
            holder.SetActive(false);
            prefab = Object.Instantiate(ObjectDB.instance.GetItemPrefab("BeltStrength"), holder.transform);
            prefab.name = "AdvancedBackpack1";
        }
        // The item's data is an ordinary BeltStrength; only its drop prefab is swapped.
        var item = Game.NewItem("BeltStrength");
        item.m_dropPrefab = prefab;
        Assert.True(player.GetInventory().AddItem(item));
        return item;
    }

    private static ItemDrop.ItemData Worn(Player player) => BackpackSlot.Worn(player);
    /// <summary>
    /// The utility item is read straight from the game's field by reflection and not through the
    /// mod.
    /// </summary>
    private static ItemDrop.ItemData Utility(Player player) => (ItemDrop.ItemData)AccessTools.Field(typeof(Humanoid), "m_utilityItem").GetValue(player);

    // The panel's backpack cell, shown while the inventory window is open.
    private static GameObject BackpackCell()
    {
        // The window is shown for one frame so the panel is built, and it is hidden again before
        // the cell is returned.
        InventoryGui.instance.Show();
        EngineLoop.Frame();
        // Inactive children are searched too, and Single throws unless exactly one element carries
        // this name.
        var cell = InventoryGui.instance.GetComponentsInChildren<Transform>(true)
            .Single(t => t.name == "AE Backpack").gameObject;
        InventoryGui.instance.Hide();
        return cell;
    }

    [Fact]
    public void BackpackIsWornBesideTheUtilityItem()
    {
        var player = Host.Spawn();
        var belt = Host.Give(player, "BeltStrength");
        var backpack = Backpack(player);
        // Both items are BeltStrength items, so this shows the slot tells the backpack apart from
        // an ordinary belt that uses the same data.
        player.UseItem(null, belt, true);
        EngineLoop.RunSeconds(1.5f);
        player.UseItem(null, backpack, true);
        EngineLoop.RunSeconds(1.5f);
        Assert.Same(belt, Utility(player));
        Assert.Same(backpack, Worn(player));
        Assert.True(player.IsItemEquiped(backpack) && backpack.m_equipped);
        Assert.True(player.IsItemEquiped(belt) && belt.m_equipped);
    }

    [Fact]
    public void ASecondBackpackOrUtilityItemReplacesOnlyItsOwnKind()
    {
        var player = Host.Spawn();
        var first = Backpack(player);
        var belt = Host.Give(player, "BeltStrength");
        Assert.True(player.EquipItem(first));
        Assert.True(player.EquipItem(belt));
        Assert.Same(first, Worn(player));
        var second = Backpack(player);
        Assert.True(player.EquipItem(second));
        Assert.Same(second, Worn(player));
        // The replaced backpack loses both the game's check and its own equipped flag.
        Assert.False(player.IsItemEquiped(first) || first.m_equipped);
        Assert.Same(belt, Utility(player));
        // Taking off the utility item, or a backpack not worn, leaves the worn backpack.
        player.UnequipItem(belt);
        player.UnequipItem(first);
        Assert.Same(second, Worn(player));
        Assert.Null(Utility(player));
    }

    [Fact]
    public void EachWayOfTakingItemsOffTakesTheBackpackOff()
    {
        var player = Host.Spawn();
        var belt = Host.Give(player, "BeltStrength");
        var backpack = Backpack(player);
        // Each pass puts the belt and the backpack on again, then tries one way of taking items
        // off: a single unequip, the unequip-all and the death-drop unequip.
        foreach (var off in new System.Action[] { () => player.UnequipItem(backpack), player.UnequipAllItems, player.UnequipDeathDropItems })
        {
            player.EquipItem(belt);
            player.EquipItem(backpack);
            Assert.Same(backpack, Worn(player));
            off();
            Assert.Null(Worn(player));
            Assert.False(player.IsItemEquiped(backpack) || backpack.m_equipped);
        }
        // After the last way, the death-drop unequip, no utility item is left either.
        Assert.Null(Utility(player));
    }

    [Fact]
    public void TheSlotForgetsABackpackThatLeftTheInventory()
    {
        var player = Host.Spawn();
        var backpack = Backpack(player);
        var ruby = Host.Give(player, "Ruby", 5);
        player.EquipItem(backpack);
        // Another change of the inventory keeps it.
        player.GetInventory().RemoveItem(ruby, 2);
        Assert.Same(backpack, Worn(player));
        player.GetInventory().RemoveItem(backpack);
        Assert.Null(Worn(player));
        Assert.False(player.IsItemEquiped(backpack));
    }

    [Fact]
    public void TheBackpackCellShowsOnlyWithABackpackMod()
    {
        Host.Spawn();
        // Without the backpack plug-in the cell exists but is inactive.
        Assert.False(BackpackCell().activeSelf);
        // The method is named by the string "Class.Method", so renaming WithBackpackMod breaks
        // this call without a compile error.
        Host.RunAlone("BackpackTests.WithBackpackMod");
    }

    internal static void WithBackpackMod()
    {
        Host.Start(typeof(BackpackMod));
        Host.Spawn();
        Assert.True(BackpackSlot.Present);
        Assert.True(BackpackCell().activeSelf);
    }
}
