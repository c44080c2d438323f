using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace AdvancedEquipment.Tests;

// The equipment panel beside the inventory, driven through the window's Update and presses.
public class PanelTests
{
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static Inventory Cells => (Inventory)typeof(AdvancedEquipmentPlugin).Assembly.GetType("AdvancedEquipment.Slots").GetField("Inv", Any).GetValue(null);
    private static ItemDrop.ItemData Held => (ItemDrop.ItemData)typeof(InventoryGui).GetField("m_dragItem", Any).GetValue(InventoryGui.instance);
    private static Transform Panel => InventoryGui.instance.m_player.Find("AE_Panel");
    private static InventoryElement Cell(string name) => Panel.GetComponentsInChildren<InventoryElement>(true).First(e => e.name == "AE " + name);
    private static InventoryElement Slot(ItemDrop.ItemData item) => InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
        .First(e => e.m_pos.x == item.m_gridPos.x && e.m_pos.y == item.m_gridPos.y);
    private static Button Button(string name) => Panel.GetComponentsInChildren<Button>(true).First(b => b.name == name);

    private static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineLoop.Frame();
    }

    private static void Press(Component cell, bool right = false)
    {
        var button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left;
        cell.GetComponent<UIInputHandler>().OnPointerDown(new PointerEventData(EventSystem.current) { button = button });
        Frames(1);
    }

    private static void Use(Player player, ItemDrop.ItemData item)
    {
        player.UseItem(player.GetInventory(), item, true);
        Frames(60);
    }

    // A fresh player with the inventory open, the panel unfolded and shown.
    private static Player Open()
    {
        PlayerPrefs.SetInt("AE_BottomOpen", 1);
        PlayerPrefs.SetInt("AE_PanelHidden", 0);
        var player = Host.Spawn();
        InventoryGui.instance.Show();
        Frames(1);
        return player;
    }

    [Fact]
    public void PanelShowsTheCellsAndTakesAnItemDroppedThroughPresses()
    {
        var player = Open();
        var belt = Host.Give(player, "AdvancedBelt1");
        Use(player, belt);
        var quiver = Host.Give(player, "AdvancedQuiver2");
        Use(player, quiver);
        Assert.NotNull(Panel);
        Assert.True(Cell("Utility").m_icon.sprite == belt.GetIcon() && Cell("Utility").m_equiped.enabled);
        Assert.Equal(belt.m_shared.m_name, Cell("Utility").m_tooltip.m_topic);
        Assert.True(Cell("Cell 0,1").m_icon.sprite == quiver.GetIcon());
        // Tier 1 opens two accessory cells, tier 2 three ammo cells.
        Assert.Equal(new[] { true, true, false, false }, new[] { "1,0", "2,0", "3,0", "4,0" }.Select(c => Cell("Cell " + c).gameObject.activeSelf));
        Assert.True(Cell("Cell 3,1").gameObject.activeSelf);
        Assert.Equal("Accessory", Cell("Cell 1,0").m_tooltip.m_topic);
        // An empty cell shows its faded placeholder picture.
        Assert.True(Cell("Cell 1,0").m_icon.enabled && Cell("Cell 1,0").m_icon.sprite != null && Cell("Cell 1,0").m_icon.color.a < 0.5f);
        Assert.Equal("Alt+1", Cell("Cell 0,2").transform.Find("binding").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal("Potion", Cell("Cell 3,2").m_tooltip.m_topic);

        var meat = Host.Give(player, "CookedMeat", 5);
        Frames(1);
        Press(Slot(meat));
        Assert.Same(meat, Held);
        Press(Cell("Cell 1,2"));
        Assert.Null(Held);
        Assert.False(player.GetInventory().ContainsItem(meat));
        Assert.Equal(5, Cells.GetItemAt(1, 2).m_stack);
        Assert.True(Cell("Cell 1,2").m_icon.sprite == meat.GetIcon());
        Assert.Equal("5", Cell("Cell 1,2").m_amount.text);
        Assert.Equal(meat.m_shared.m_name, Cell("Cell 1,2").m_tooltip.m_topic);

        Button("Fold").onClick.Invoke();
        Frames(1);
        Assert.Equal(0, PlayerPrefs.GetInt("AE_BottomOpen", 1));
        Assert.False(Cell("Cell 1,0").gameObject.activeSelf || Cell("Cell 0,1").gameObject.activeSelf);
        Assert.True(Cell("Cell 1,2").gameObject.activeSelf);
        Button("Fold").onClick.Invoke();
        Frames(1);
        Assert.True(Cell("Cell 1,0").gameObject.activeSelf);
        InventoryGui.instance.Hide();
    }
}
