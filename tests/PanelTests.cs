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
    private static Inventory Cells => Slots.Inv;
    private static ItemDrop.ItemData Held => (ItemDrop.ItemData)typeof(InventoryGui).GetField("m_dragItem", Any).GetValue(InventoryGui.instance);
    private static Transform Panel => InventoryGui.instance.m_player.Find("AE_Panel");
    private static InventoryElement Cell(string name) => Panel.GetComponentsInChildren<InventoryElement>(true).First(e => e.name == "AE " + name);
    private static Button Button(string name) => Panel.GetComponentsInChildren<Button>(true).First(b => b.name == name);
    private static float FrameHeight => ((RectTransform)Panel.Find("Body/Frame")).sizeDelta.y;
    private static Color Back(string name) => Cell(name).GetComponent<Image>().color;

    // The player grid's element at (x, y).
    private static InventoryElement Slot(int x, int y) => InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
        .First(e => e.m_pos.x == x && e.m_pos.y == y);
    private static InventoryElement Slot(ItemDrop.ItemData item) => Slot(item.m_gridPos.x, item.m_gridPos.y);

    private static void Press(Component cell, bool right = false)
    {
        var button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left;
        cell.GetComponent<UIInputHandler>().OnPointerDown(new PointerEventData(EventSystem.current) { button = button });
        EngineLoop.Run(1);
    }

    // Picks the item up from the inventory and puts it down on the panel's cell.
    private static void Drop(ItemDrop.ItemData item, string cell)
    {
        Press(Slot(item));
        Assert.Same(item, Held);
        Press(Cell(cell));
    }

    private static void Offsets(float x, float y)
    {
        Host.Plugin.Config["Panel", "OffsetX"].BoxedValue = x;
        Host.Plugin.Config["Panel", "OffsetY"].BoxedValue = y;
    }

    // A fresh player with the inventory open and the panel unfolded and shown.
    private static Player Open()
    {
        PlayerPrefs.SetInt("AE_BottomOpen", 1);
        PlayerPrefs.SetInt("AE_PanelHidden", 0);
        var player = Host.Spawn();
        InventoryGui.instance.Show();
        EngineLoop.Run(1);
        return player;
    }

    [Fact]
    public void PanelShowsTheCellsAndTakesAnItemDroppedThroughPresses()
    {
        var player = Open();
        Assert.Equal(276.8f, FrameHeight, 2);
        var belt = Host.Give(player, "AdvancedBelt1");
        Host.Use(player, belt);
        var quiver = Host.Give(player, "AdvancedQuiver2");
        Host.Use(player, quiver);
        Assert.True(Cell("Utility").m_icon.sprite == belt.GetIcon() && Cell("Utility").m_equiped.enabled);
        Assert.Equal(belt.m_shared.m_name, Cell("Utility").m_tooltip.m_topic);
        Assert.True(Cell("Cell 0,1").m_icon.sprite == quiver.GetIcon());
        // Tier 1 opens two accessory cells, tier 2 three ammo cells; the frame grows a row.
        Assert.Equal(new[] { true, true, false, false }, new[] { "1,0", "2,0", "3,0", "4,0" }.Select(c => Cell("Cell " + c).gameObject.activeSelf));
        Assert.True(Cell("Cell 3,1").gameObject.activeSelf);
        Assert.Equal(325.6f, FrameHeight, 2);
        // An empty cell shows its faded placeholder and what it stands for.
        var empty = Cell("Cell 1,0").m_icon;
        Assert.True(empty.enabled && empty.sprite != null && empty.color.a < 0.5f);
        Assert.Equal("Accessory", Cell("Cell 1,0").m_tooltip.m_topic);
        Assert.Equal("Right hand (set 2)", Cell("Cell 3,3").m_tooltip.m_topic);
        Assert.Equal(new[] { "Alt+1", "Alt+Z" }, new[] { "0,2", "3,2" }.Select(c => Cell("Cell " + c).transform.Find("binding").GetComponent<TMPro.TMP_Text>().text));

        var meat = Host.Give(player, "CookedMeat", 5);
        EngineLoop.Run(1);
        Drop(meat, "Cell 1,2");
        Assert.Null(Held);
        Assert.False(player.GetInventory().ContainsItem(meat));
        Assert.Equal(5, Cells.GetItemAt(1, 2).m_stack);
        Assert.True(Cell("Cell 1,2").m_icon.sprite == meat.GetIcon() && Cell("Cell 1,2").m_icon.color == Color.white);
        Assert.Equal("5", Cell("Cell 1,2").m_amount.text);
        Assert.Equal(meat.m_shared.m_name, Cell("Cell 1,2").m_tooltip.m_topic);

        Button("Fold").onClick.Invoke();
        EngineLoop.Run(1);
        Assert.Equal(0, PlayerPrefs.GetInt("AE_BottomOpen", 1));
        Assert.False(Cell("Cell 1,0").gameObject.activeSelf || Cell("Cell 0,1").gameObject.activeSelf);
        Assert.True(Cell("Cell 1,2").gameObject.activeSelf);
        Assert.Equal(220f, FrameHeight, 2);
        Button("Fold").onClick.Invoke();
        EngineLoop.Run(1);
        Assert.True(Cell("Cell 1,0").gameObject.activeSelf);
        InventoryGui.instance.Hide();
    }

    [Fact]
    public void FigureCellsWearAndTakeOffAndFoodCellsEatAndTakeOut()
    {
        var player = Open();
        var helmet = Host.Give(player, "HelmetBronze");
        EngineLoop.Run(1);
        Drop(helmet, "Helmet");
        Assert.True(player.IsItemEquiped(helmet) && Held == null);
        Assert.True(Cell("Helmet").m_icon.sprite == helmet.GetIcon() && Cell("Helmet").m_equiped.enabled);
        // A right press takes it off through the action queue.
        Press(Cell("Helmet"), true);
        EngineLoop.Run(60);
        Assert.False(player.IsItemEquiped(helmet));
        Assert.Equal("Helmet", Cell("Helmet").m_tooltip.m_topic);
        // A left press on a worn piece takes it off and picks it up.
        Drop(helmet, "Helmet");
        Press(Cell("Helmet"));
        Assert.False(player.IsItemEquiped(helmet));
        Assert.Same(helmet, Held);
        Assert.True(helmet.m_gridPos.y < 100);
        Press(Slot(helmet));
        Assert.Null(Held);
        // A broken piece taken off is kept in its cell, unmarked, with its bar; a left press takes
        // it back out, held.
        Drop(helmet, "Helmet");
        helmet.m_durability = 0f;
        player.UnequipItem(helmet);
        EngineLoop.Run(1);
        Assert.True(helmet.m_gridPos.y >= 100 && Cell("Helmet").m_icon.sprite == helmet.GetIcon());
        Assert.True(!Cell("Helmet").m_equiped.enabled && Cell("Helmet").m_durability.gameObject.activeSelf);
        Press(Cell("Helmet"));
        Assert.Same(helmet, Held);
        Assert.True(helmet.m_gridPos.y < 100);
        Press(Slot(helmet));

        var meat = Host.Give(player, "CookedMeat", 5);
        EngineLoop.Run(1);
        Drop(meat, "Cell 0,2");
        Press(Cell("Cell 0,2"), true);
        Assert.Single(player.m_foods);
        Assert.Equal(4, Cells.GetItemAt(0, 2).m_stack);
        ZInput.Press(KeyCode.LeftShift);
        Press(Cell("Cell 0,2"));
        ZInput.Release(KeyCode.LeftShift);
        Assert.Null(Cells.GetItemAt(0, 2));
        Assert.Contains(player.GetInventory().GetAllItems(), i => i.m_shared.m_name == meat.m_shared.m_name && i.m_stack == 4);
        Assert.Null(Held);
        InventoryGui.instance.Hide();
    }

    [Fact]
    public void HeldItemsGoOnlyIntoCellsThatTakeThem()
    {
        var player = Open();
        var sword = Host.Give(player, "SwordIron");
        var shield = Host.Give(player, "ShieldWood");
        EngineLoop.Run(1);
        Press(Slot(sword));
        var red = new Color(1f, 0.55f, 0.55f, 0.7f);
        Assert.Equal(new[] { red, red }, new[] { Back("Helmet"), Back("Cell 0,2") });
        Assert.Equal(Color.white, Back("Cell 1,3"));
        // Refused by a figure cell and by a food cell: the sword stays held where it was.
        Press(Cell("Helmet"));
        Press(Cell("Cell 0,2"));
        Assert.False(player.IsItemEquiped(sword));
        Assert.Same(sword, Held);
        Assert.Empty(Cells.GetAllItems());
        Press(Cell("Cell 1,3"));
        Assert.Equal(sword.m_shared.m_name, Cells.GetItemAt(1, 3).m_shared.m_name);
        // A shield dropped on the right hand goes to the left one.
        Drop(shield, "Cell 1,3");
        Assert.Equal(shield.m_shared.m_name, Cells.GetItemAt(2, 3).m_shared.m_name);
        Assert.True(Cell("Cell 2,3").m_icon.sprite == shield.GetIcon());
        // Picked up from a cell and put down in an empty inventory slot.
        Press(Cell("Cell 2,3"));
        Assert.Same(Cells.GetItemAt(2, 3), Held);
        Press(Slot(5, 3));
        Assert.Null(Cells.GetItemAt(2, 3));
        Assert.Equal(shield.m_shared.m_name, player.GetInventory().GetItemAt(5, 3).m_shared.m_name);

        // With a belt on, the utility cell takes it out and holds it; a held belt is worn again.
        var belt = Host.Give(player, "AdvancedBelt1");
        Host.Use(player, belt);
        Press(Cell("Utility"));
        Assert.Same(belt, Held);
        Assert.False(Cell("Cell 1,0").gameObject.activeSelf);
        Press(Cell("Utility"));
        EngineLoop.Run(60);
        Assert.Same(belt, Cells.GetItemAt(0, 0));
        // A trinket dropped on an accessory cell and a lantern on the utility figure fill the
        // belt's two cells; a utility item dropped then stays held.
        var items = new[] { "TrinketBronzeHealth", "Lantern", "BeltStrength" }.Select(p => Host.Give(player, p)).ToArray();
        EngineLoop.Run(1);
        Drop(items[0], "Cell 1,0");
        Drop(items[1], "Utility");
        MessageHud.instance.m_messages.Clear();
        Drop(items[2], "Utility");
        Assert.Equal(new[] { items[0].m_shared.m_name, items[1].m_shared.m_name }, new[] { 1, 2 }.Select(x => Cells.GetItemAt(x, 0)?.m_shared.m_name));
        Assert.Same(items[2], Held);
        Assert.Contains("The belt is full.", MessageHud.instance.m_messages);
        InventoryGui.instance.Hide();
    }

    [Fact]
    public void HideButtonAndOffsetsMoveThePanelAndAreKept()
    {
        Open();
        Assert.Equal(new Vector2(700f, 0f), ((RectTransform)Panel).anchoredPosition);
        Button("Hide").onClick.Invoke();
        EngineLoop.Run(1);
        Assert.Equal(1, PlayerPrefs.GetInt("AE_PanelHidden", 0));
        Assert.False(Panel.Find("Body").gameObject.activeSelf);
        Assert.Equal(Vector2.zero, ((RectTransform)Panel.Find("Column")).anchoredPosition);
        // The window opens again with the panel still hidden, and the offsets move it.
        InventoryGui.instance.Hide();
        Offsets(20f, 30f);
        InventoryGui.instance.Show();
        EngineLoop.Run(1);
        Assert.False(Panel.Find("Body").gameObject.activeSelf);
        Assert.Equal(new Vector2(720f, -30f), ((RectTransform)Panel).anchoredPosition);
        Button("Hide").onClick.Invoke();
        EngineLoop.Run(1);
        Assert.True(Panel.Find("Body").gameObject.activeSelf);
        Assert.Equal(new Vector2(266f, 0f), ((RectTransform)Panel.Find("Column")).anchoredPosition);
        Offsets(0f, 0f);
        InventoryGui.instance.Hide();
    }

    [Fact]
    public void ANewWindowGetsANewPanel() => Host.RunAlone("PanelTests.Rebuild");

    internal static void Rebuild()
    {
        var player = Open();
        Object.DestroyImmediate(InventoryGui.instance.gameObject);
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>().Show();
        EngineLoop.Run(1);
        Assert.Equal(25, Panel.GetComponentsInChildren<InventoryElement>(true).Length);
        var meat = Host.Give(player, "CookedMeat", 5);
        EngineLoop.Run(1);
        Drop(meat, "Cell 2,2");
        Assert.Equal(5, Cells.GetItemAt(2, 2).m_stack);
    }
}
