/*
 * Checks that the mod's cells survive a save and load of the player, and how death moves them into
 * the grave and taking the grave puts them back. Dressed spawns a player and uses each item as a
 * right click does, Die then kills that player and returns the grave, and At renders a cell as
 * "prefab stack" so whole layouts compare in one assert. Cells always shows the current player's
 * grid: after a death it is empty, and after the next player takes the grave it holds what that
 * player got back. Tests that change ArrowsPerSlot restore it in finally, because the plug-in's
 * config is shared.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace AdvancedEquipment.Tests;

// Jobs 11 and 12: the cells saved with the player, and death with the grave.
public class GraveTests
{
    // The mod's own cells (Slots.Inv).
    private static Inventory Cells => Slots.Inv;

    private static string At(int x, int y)
    {
        var item = Cells.GetItemAt(x, y);
        // An empty cell gives null, so layouts with gaps still compare as string arrays.
        return item == null ? null : item.m_dropPrefab.name + " " + item.m_stack;
    }

    // Used from the inventory as a right click does, then the action queue's second passes.
    private static void Use(Player player, string prefab, int stack = 1) => Host.Use(player, Host.Give(player, prefab, stack));

    private static string Name(ItemDrop.ItemData item) => item?.m_dropPrefab.name;

    // A fresh player who has used each item (arrows as a stack of 60).
    private static Player Dressed(params string[] prefabs)
    {
        var player = Host.Spawn();
        foreach (var prefab in prefabs) Use(player, prefab, prefab == "ArrowWood" ? 60 : 1);
        return player;
    }

    // The grave of a fresh player who had used each item.
    private static TombStone Die(params string[] prefabs)
    {
        var player = Dressed(prefabs);
        player.OnDeath();
        return player.m_lastGrave;
    }

    private static readonly string[] Kit = { "AdvancedBelt1", "AdvancedQuiver1", "ArrowWood" };

    private static void KitInCells(string belt = "AdvancedBelt1") =>
        Assert.Equal(new[] { belt + " 1", "AdvancedQuiver1 1", "ArrowWood 60" }, new[] { At(0, 0), At(0, 1), At(1, 1) });

    [Fact]
    public void CellsStacksAndSelectedSetComeBackWithTheLoadedPlayer()
    {
        var player = Host.Spawn();
        var perSlot = (ConfigEntry<int>)Host.Plugin.Config["Quiver", "ArrowsPerSlot"];
        // At 250 per slot both stacks of 100 arrows merge into the one cell, (1,1), which shows
        // "ArrowWood 200".
        perSlot.Value = 250;
        try
        {
            Use(player, "AdvancedBelt2");
            Use(player, "AdvancedQuiver2");
            Use(player, "ArrowWood", 100);
            Use(player, "ArrowWood", 100);
            Use(player, "CryptKey");
            Use(player, "SwordIron");
            // Set 2 gets the bow as a drop on its cell would put it there.
            var bow = Host.Give(player, "Bow");
            player.GetInventory().RemoveItem(bow);
            // The bow is put straight into (4,3), a cell of the second set, without being used.
            Assert.True(Cells.AddItem(bow, new Vector2i(4, 3)));
            Host.Press(KeyCode.Y);
            // The first press draws the first set and the second draws the second, so the bow ends
            // up in the left hand and the stored selection reads "1".
            Host.Press(KeyCode.Y);
            Assert.Equal("Bow", Name(player.GetLeftItem()));
            Assert.Equal(new[] { "ArrowWood 200", "200", "1" }, new[] { At(1, 1), player.m_customData["ae_big"], player.m_customData["ae_sel"] });
            Assert.False(string.IsNullOrEmpty(player.m_customData["ae_inv"]));

            var pkg = new ZPackage();
            player.Save(pkg);
            // The loaded player is built from a copy of the saved bytes, so nothing is shared with
            // the first player's package.
            var loaded = Host.Spawn(new ZPackage(pkg.GetArray()));
            Assert.Equal(new[] { "AdvancedBelt2 1", "CryptKey 1", "AdvancedQuiver2 1", "ArrowWood 200", "SwordIron 1" },
                new[] { At(0, 0), At(1, 0), At(0, 1), At(1, 1), At(1, 3) });
            Assert.Equal("Bow", Name(loaded.GetLeftItem()));
            // Set 2 is still the selected one: a weapon used now goes there, not beside the sword.
            Use(loaded, "AxeBronze");
            Assert.Equal("AxeBronze", Name(loaded.GetRightItem()));
            Assert.Equal("SwordIron 1", At(1, 3));
        }
        finally
        {
            perSlot.Value = 100;
        }
    }

    [Fact]
    public void DeathPutsTheCellsInTheGraveAndTakingAllPutsEverythingBack()
    {
        var player = Dressed(Kit.Concat(new[] { "HelmetBronze", "SwordIron", "ShieldWood" }).ToArray());
        Host.Press(KeyCode.Y);
        Assert.Equal("SwordIron", Name(player.GetRightItem()));

        player.OnDeath();
        var grave = player.m_lastGrave;
        var loot = grave.GetComponent<Container>().GetInventory();
        Assert.Empty(player.GetInventory().GetAllItems());
        Assert.Empty(Cells.GetAllItems());
        // Six items reach the grave: the belt, the quiver, the arrows, the helmet, the sword and
        // the shield.
        Assert.Equal(6, loot.NrOfItems());
        Assert.All(loot.GetAllItems(), i => Assert.InRange(i.m_gridPos.y, 0, loot.GetHeight() - 1));

        var next = Host.Spawn();
        Assert.True(grave.Interact(next));
        KitInCells();
        Assert.Equal(new[] { "SwordIron", "ShieldWood" }, new[] { Name(next.GetRightItem()), Name(next.GetLeftItem()) });
        // The helmet comes back worn and parked hidden, which places it at a row of 200 or more.
        Assert.Contains(next.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "HelmetBronze" && next.IsItemEquiped(i) && i.m_gridPos.y >= 200);
        // The grave-only bookkeeping keys are cleared from every item that was given back.
        Assert.DoesNotContain(next.GetInventory().GetAllItems().Concat(Cells.GetAllItems()), i => i.m_customData.Keys.Any(k => k == "ae_cell" || k == "ae_worn"));
        Assert.Equal(0, loot.NrOfItems());
        Assert.True(Host.Logged("grave taken - 5 item(s) back to their cells, 2 put on again, 0 left in the grave"));
    }

    [Fact]
    public void CellItemsThatDoNotFitGoIntoNewGraveRowsAndBackIntoTheirCells()
    {
        var player = Dressed(Kit.Append("HelmetBronze").ToArray());
        // 32 stacks of rubies fill the whole inventory, so the cell items and the helmet do not
        // fit the grave's usual rows.
        for (int i = 0; i < 32; i++) Host.Give(player, "Ruby", 20);
        int drops = ItemDrop.s_instances.Count;

        player.OnDeath();
        var grave = player.m_lastGrave;
        var loot = grave.GetComponent<Container>().GetInventory();
        // The grave grows to a fifth row, y 4, that holds the four extra items, and nothing is
        // dropped on the ground.
        Assert.Equal(5, loot.GetHeight());
        Assert.Equal(new[] { "AdvancedBelt1", "AdvancedQuiver1", "ArrowWood", "HelmetBronze" },
            loot.GetAllItems().Where(i => i.m_gridPos.y == 4).Select(i => i.m_dropPrefab.name).OrderBy(n => n));
        Assert.Equal(drops, ItemDrop.s_instances.Count);

        // 36 items for 32 empty slots: the three going back to their cells and the hidden helmet need none.
        var next = Host.Spawn();
        Assert.True(grave.Interact(next));
        KitInCells();
        Assert.Equal(32, next.GetInventory().GetAllItems().Count(i => i.m_dropPrefab.name == "Ruby"));
        Assert.Contains(next.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "HelmetBronze" && next.IsItemEquiped(i));
        Assert.Equal(0, loot.NrOfItems());
    }

    [Fact]
    public void TakeAllFillsOnlyEmptyCellsAndOnlyFromTheOwnGrave()
    {
        // Another player's take-all from the grave is the game's plain move.
        var grave = Die(Kit);
        var stranger = Host.Spawn();
        // A different player ID makes this player a stranger, so the kit's three items land in the
        // inventory and no cell is filled.
        stranger.m_playerID = 2;
        grave.GetComponent<Container>().TakeAll(stranger);
        Assert.Empty(Cells.GetAllItems());
        Assert.Equal(3, stranger.GetInventory().NrOfItems());

        // The owner's cell already holds a belt: the grave's belt goes into the inventory.
        grave = Die(Kit);
        var owner = Host.Spawn();
        Use(owner, "AdvancedBelt2");
        Assert.True(grave.Interact(owner));
        KitInCells("AdvancedBelt2");
        var belt = Assert.Single(owner.GetInventory().GetAllItems());
        Assert.Equal("AdvancedBelt1", belt.m_dropPrefab.name);
        // The belt that found its cell taken goes to the inventory as a plain item, with no custom
        // data left on it.
        Assert.Empty(belt.m_customData);
        Assert.True(Host.Logged("grave taken - 2 item(s) back to their cells, 0 put on again, 0 left in the grave"));
    }

    [Fact]
    public void UnreadableSavedCellsAreLoggedAndTheNextChangeSavesThemAgain()
    {
        var pkg = new ZPackage();
        // The saved player's custom data has one entry, ae_inv, whose value is not base64 text.
        pkg.Write(0);
        pkg.Write(1);
        pkg.Write("ae_inv");
        pkg.Write("not base64");
        var player = Host.Spawn(new ZPackage(pkg.GetArray()));
        Assert.True(Host.Logged("the stored slots could not be read"));
        Assert.Empty(Cells.GetAllItems());

        Use(player, "AdvancedBelt1");
        // A 6 by 4 inventory, the size of the cell grid, reads back the newly saved ae_inv to show
        // it was written again after the change.
        var saved = new Inventory("saved", null, 6, 4);
        saved.Load(new ZPackage(player.m_customData["ae_inv"]));
        Assert.Equal("AdvancedBelt1", saved.GetItemAt(0, 0).m_dropPrefab.name);
    }
}
