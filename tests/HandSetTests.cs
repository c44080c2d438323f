using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Item = ItemDrop.ItemData;

namespace AdvancedEquipment.Tests;

// Jobs 9 and 10: hand sets, the hotbar slot that shows them, and worn pieces parked hidden.
public class HandSetTests
{
    private static Inventory Cells => Slots.Inv;
    private static Item Worn(Player p, string field) => Slots.Worn(p, field);
    private static Item Cell(int x, int y) => Cells.GetItemAt(x, y);
    private static void Use(Player p, Item item) => p.UseItem(p.GetInventory(), item, true);
    private static bool Hidden(Player p, Item item) => p.GetInventory().ContainsItem(item) && item.m_gridPos.y >= 200;
    private static List<string> Messages => MessageHud.instance.m_messages;


    // Drops the item (its whole stack) on a cell of the extra grid, as the inventory window does.
    private static bool Drop(Player p, Item item, int x)
    {
        var grid = new GameObject("cells").AddComponent<InventoryGrid>();
        grid.m_inventory = Cells;
        return grid.DropItem(p.GetInventory(), item, item.m_stack, new Vector2i(x, 3));
    }

    // The player grid's elements after the inventory window has drawn it once.
    private static InventoryElement[] Shown(InventoryGrid grid)
    {
        InventoryGui.instance.Show();
        EngineLoop.Run(1);
        InventoryGui.instance.Hide();
        return grid.GetComponentsInChildren<InventoryElement>(true);
    }

    private static void Fill(Player p) { while (p.GetInventory().AddItem(Game.NewItem("Ruby", 20))) { } }

    [Fact]
    public void WeaponsGoIntoTheSelectedSetAndTheSwapKeyDrawsOneSetThenTheOther()
    {
        var p = Host.Spawn();
        var sword = Host.Give(p, "SwordIron");
        var shield = Host.Give(p, "ShieldWood");
        var bow = Host.Give(p, "Bow");
        Use(p, sword);
        Use(p, shield);
        Assert.Same(sword, Cell(1, 3));
        Assert.Same(shield, Cell(2, 3));
        // A bow dropped on the second set's right cell goes to the left hand it fits.
        Assert.True(Drop(p, bow, 3));
        // A drop between inventories moves a copy, as the game's does.
        bow = Cell(4, 3);
        Assert.Equal("Bow", bow.m_dropPrefab.name);
        Assert.False(p.GetInventory().GetAllItems().Exists(i => i.m_dropPrefab.name == "Bow"));

        Host.Press(KeyCode.Y);
        Assert.Same(sword, Worn(p, "m_rightItem"));
        Assert.Same(shield, Worn(p, "m_leftItem"));
        Assert.True(Hidden(p, sword) && Hidden(p, shield));
        Assert.Null(Cell(1, 3));

        Host.Press(KeyCode.Y);
        Assert.Null(Worn(p, "m_rightItem"));
        Assert.Same(bow, Worn(p, "m_leftItem"));
        Assert.True(Hidden(p, bow));
        Assert.Same(sword, Cell(1, 3));
        Assert.Same(shield, Cell(2, 3));

        // Putting the bow away returns it to its cell.
        p.UnequipItem(bow);
        EngineLoop.Run(1);
        Assert.Same(bow, Cell(4, 3));
        Assert.False(p.GetInventory().ContainsItem(bow));
    }

    [Fact]
    public void ASetWeaponFromTheHotbarIsEquippedAndUnequippedAtOnce()
    {
        var p = Host.Spawn();
        var axe = Host.Give(p, "AxeBronze");
        Host.Press(KeyCode.Alpha1);
        Assert.Same(axe, Worn(p, "m_rightItem"));
        Assert.Equal(new Vector2i(0, 0), axe.m_gridPos);
        Host.Press(KeyCode.Alpha1);
        Assert.Null(Worn(p, "m_rightItem"));
    }

    [Fact]
    public void TheHotbarSlotShowsBothSetsTheSelectedOneBigAndDrawsThem()
    {
        var p = Host.Spawn();
        var sword = Host.Give(p, "SwordIron");
        var bow = Host.Give(p, "Bow");
        Paint(sword, new Color32(255, 0, 0, 255));
        Paint(bow, new Color32(0, 0, 255, 255));
        Use(p, sword);
        Assert.True(Drop(p, bow, 4));
        bow = Cell(4, 3);

        var token = Bound(p);
        var pixels = token.GetIcon().texture;
        Assert.Equal(128, pixels.width);
        Assert.Equal(new Color32(255, 0, 0, 255), (Color32)pixels.GetPixel(40, 40));
        Assert.Equal(new Color32(0, 0, 255, 255), (Color32)pixels.GetPixel(100, 100));
        Assert.False(token.m_equipped);

        Host.Press(KeyCode.Alpha1);
        Assert.Same(sword, Worn(p, "m_rightItem"));
        Host.Press(KeyCode.Alpha1);
        Assert.Same(bow, Worn(p, "m_leftItem"));
        token = Bound(p);
        Assert.True(token.m_equipped);
        Assert.Equal(new Color32(0, 0, 255, 255), (Color32)token.GetIcon().texture.GetPixel(40, 40));
        Assert.Equal(new Color32(255, 0, 0, 255), (Color32)token.GetIcon().texture.GetPixel(100, 100));
    }

    private static void Paint(Item item, Color32 colour)
    {
        var texture = item.GetIcon().texture;
        texture.SetPixels32(Enumerable.Repeat(colour, texture.width * texture.height).ToArray());
    }

    // The one item the hotbar binds to slot 1.
    private static Item Bound(Player p)
    {
        EngineLoop.Run(1);
        var bound = new List<Item>();
        p.GetInventory().GetBoundItems(bound);
        return Assert.Single(bound, i => i.m_gridPos == new Vector2i(0, 0));
    }

    [Fact]
    public void WhileASetHoldsAnItemTheHotbarSlotsCellIsReserved()
    {
        var p = Host.Spawn();
        var inv = p.GetInventory();
        var ruby = Host.Give(p, "Ruby", 5);
        var sword = Host.Give(p, "SwordIron");
        Use(p, sword);
        // The drawn sword lies hidden in the inventory and takes no slot; the ruby lying in the
        // reserved cell moves to a free slot at the next check.
        Host.Press(KeyCode.Y);
        Assert.True(Hidden(p, sword));
        EngineLoop.Run(60);
        Assert.NotEqual(new Vector2i(0, 0), ruby.m_gridPos);
        Assert.Null(inv.GetItemAt(0, 0));
        Assert.False(inv.AddItem(Game.NewItem("Iron"), new Vector2i(0, 0)));
        Assert.False(inv.AddItem(Game.NewItem("Iron"), 1, 0, 0, true));
        Assert.NotEqual(new Vector2i(0, 0), inv.FindEmptySlot(true));
        Assert.Equal(32 - 1 - 1, inv.GetEmptySlots());
        // The inventory window shows the sets' icon in the empty cell and takes no drop there.
        var grid = InventoryGui.instance.m_playerGrid;
        var element = Shown(grid).First(e => e.m_pos == new Vector2i(0, 0));
        Assert.Same(Bound(p).GetIcon(), element.m_icon.sprite);
        Assert.False(grid.DropItem(inv, ruby, ruby.m_stack, new Vector2i(0, 0)));
        Fill(p);
        Assert.Null(inv.GetItemAt(0, 0));
        Assert.Equal(0, inv.GetEmptySlots());
        Assert.False(inv.HaveEmptySlot());
        Assert.Equal(100f, inv.SlotsUsedPercentage());

        // With both sets empty again the cell is free.
        Assert.True(inv.RemoveItem(inv.GetItemAt(5, 3)));
        p.UnequipItem(sword);
        EngineLoop.Run(1);
        p.UseItem(Cells, sword, true);
        EngineLoop.Run(1);
        Assert.True(inv.AddItem(Game.NewItem("Iron"), new Vector2i(0, 0)));
    }

    [Fact]
    public void WornArmourIsParkedHiddenComesBackWhenTakenOffAndABrokenPieceIsKept()
    {
        var p = Host.Spawn();
        var inv = p.GetInventory();
        var helmet = Host.Give(p, "HelmetBronze");
        var cape = Host.Give(p, "CapeDeerHide");
        Use(p, helmet);
        Use(p, cape);
        EngineLoop.Run(120);
        Assert.Same(helmet, Worn(p, "m_helmetItem"));
        Assert.True(Hidden(p, helmet) && Hidden(p, cape));

        // The game drops no hidden item, and its grid draws none.
        p.DropInvalidItems();
        Assert.True(Hidden(p, helmet) && Hidden(p, cape));
        var ruby = Host.Give(p, "Ruby");
        Assert.Equal(new[] { ruby.GetIcon() }, Shown(InventoryGui.instance.m_playerGrid).Where(e => e.m_icon.enabled).Select(e => e.m_icon.sprite));

        Use(p, cape);
        EngineLoop.Run(60);
        Assert.Null(Worn(p, "m_shoulderItem"));
        Assert.Equal(new Vector2i(1, 0), cape.m_gridPos);

        // A broken piece taken off stays hidden in its slot until another is worn there.
        helmet.m_durability = 0f;
        Use(p, helmet);
        EngineLoop.Run(60);
        Assert.Null(Worn(p, "m_helmetItem"));
        Assert.True(Hidden(p, helmet));
        var other = Host.Give(p, "HelmetBronze");
        Use(p, other);
        EngineLoop.Run(60);
        Assert.True(Hidden(p, other));
        Assert.Equal(new Vector2i(2, 0), helmet.m_gridPos);
    }

    [Fact]
    public void WithoutRoomNothingComesOffAndNoSetItemIsDisplaced()
    {
        var p = Host.Spawn();
        var chest = Host.Give(p, "ArmorBronzeChest");
        var atgeir = Host.Give(p, "AtgeirBronze");
        Use(p, chest);
        EngineLoop.Run(60);
        Use(p, Host.Give(p, "SwordIron"));
        Use(p, Host.Give(p, "ShieldWood"));
        Fill(p);
        Messages.Clear();
        // The atgeir would send both the sword and the shield back, with one slot to give.
        Use(p, atgeir);
        Assert.Contains("$msg_noroom", Messages);
        Assert.Equal("$item_sword_iron", Cell(1, 3).m_shared.m_name);
        Assert.True(p.GetInventory().ContainsItem(atgeir));
        Messages.Clear();
        Use(p, chest);
        EngineLoop.Run(60);
        Assert.Contains("$msg_noroom", Messages);
        Assert.Same(chest, Worn(p, "m_chestItem"));
        Assert.True(Hidden(p, chest));
    }

    [Fact]
    public void EachHandTakesWhatFitsItAndAConflictingPairGivesBackTheOlderItem()
    {
        var p = Host.Spawn();
        var inv = p.GetInventory();
        Item Give(string prefab) => Host.Give(p, prefab);
        string Names() => string.Join(",", Enumerable.Range(1, 4).Select(x => Cell(x, 3)?.m_dropPrefab.name ?? "-"));

        // Drops go to the hand the item fits; what fits no hand is refused.
        Assert.True(Drop(p, Give("Bow"), 1));
        Assert.False(Drop(p, Give("HelmetBronze"), 3));
        Assert.Equal("-,Bow,-,-", Names());
        // The bow fits with nothing: the sword dropped beside it stays and the older bow goes back.
        Assert.True(Drop(p, Give("SwordIron"), 2));
        Assert.Equal("SwordIron,-,-,-", Names());
        Assert.Contains(inv.GetAllItems(), i => i.m_dropPrefab.name == "Bow");
        // A one-handed weapon fits with a shield, a torch only with a shield.
        Use(p, Give("ShieldWood"));
        Assert.Equal("SwordIron,ShieldWood,-,-", Names());
        Use(p, Give("Torch"));
        Assert.Equal("Torch,ShieldWood,-,-", Names());
        // A two-handed weapon fits with nothing: the shield goes back.
        Use(p, Give("AtgeirBronze"));
        Assert.Equal("AtgeirBronze,-,-,-", Names());
        Assert.Contains(inv.GetAllItems(), i => i.m_dropPrefab.name == "ShieldWood");
        // A pickaxe is a tool, not a set weapon: the game equips it.
        var pickaxe = Give("PickaxeIron");
        Use(p, pickaxe);
        EngineLoop.Run(60);
        Assert.Same(pickaxe, Worn(p, "m_rightItem"));
        Assert.Equal("AtgeirBronze,-,-,-", Names());
    }
}
