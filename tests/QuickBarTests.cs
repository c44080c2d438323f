using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AdvancedEquipment.Tests;

// The HUD quick bar (job 14): QuickBar.Tick runs from Player.Update each frame. The bar is built
// once per process and kept, so each test starts from whatever the last one left.
public class QuickBarTests
{
    private static Transform Bar => Hud.instance.m_healthPanel.Find("AE_QuickBar");
    private static Transform Cell(int i) => Bar.Find("AE_cell" + i);
    private static string Count(int i) => Cell(i).Find("foodtime0").GetComponent<TMP_Text>().text;
    private static bool Shows(int i) => Cell(i).Find("foodicon0").gameObject.activeSelf;
    private static float X(int i) => ((RectTransform)Cell(i).transform).anchoredPosition.x;
    private static ConfigEntryBase Setting(string key) => Host.Plugin.Config["Hud", key];


    [Fact]
    public void BarShowsTheFoodAndPotionCellsWithCountsAndKeys()
    {
        var player = Host.Spawn();
        Assert.False(Bar.gameObject.activeSelf);
        Host.PickUp(player, "CookedMeat", 2);
        Assert.True(Bar.gameObject.activeSelf);
        Assert.Equal(6, Bar.childCount);
        Assert.True(Shows(0));
        Assert.Same(Game.NewItem("CookedMeat").GetIcon(), Cell(0).Find("foodicon0").GetComponent<Image>().sprite);
        Assert.Equal("2", Count(0));
        Assert.False(Shows(1));
        Assert.False(Cell(1).Find("foodtime0").gameObject.activeSelf);
        var keys = new[] { "Alt+1", "Alt+2", "Alt+3", "Alt+Z", "Alt+X", "Alt+C" };
        for (var i = 0; i < 6; i++) Assert.Equal(keys[i], Cell(i).Find("AE_key").GetComponent<TMP_Text>().text);
        // Two rows of three: cells 0-2 above 3-5, one step apart.
        Assert.Equal(X(0), X(3));
        Assert.Equal(46f, X(1) - X(0), 3);
        Assert.True(((RectTransform)Cell(0)).anchoredPosition.y > ((RectTransform)Cell(3)).anchoredPosition.y);

        // The count follows the stack: more picked up, one eaten with its key.
        Host.PickUp(player, "CookedMeat", 3);
        Assert.Equal("5", Count(0));
        Host.Press(KeyCode.LeftAlt, KeyCode.Alpha1);
        Assert.Equal("4", Count(0));
        Assert.True(Bar.gameObject.activeSelf);
    }

    [Fact]
    public void BarHidesWhenAllCellsAreEmptyOrItIsOff()
    {
        var player = Host.Spawn();
        Host.PickUp(player, "MeadHealthMinor", 1);
        Assert.True(Bar.gameObject.activeSelf);
        Assert.Equal("1", Count(3));
        Host.Press(KeyCode.LeftAlt, KeyCode.Z);
        Assert.False(Bar.gameObject.activeSelf);

        Host.PickUp(player, "CookedDeerMeat", 1);
        Assert.True(Bar.gameObject.activeSelf);
        Assert.False(Shows(3));
        try
        {
            Setting("Quick bar").BoxedValue = false;
            EngineLoop.Frame();
            Assert.False(Bar.gameObject.activeSelf);
        }
        finally { Setting("Quick bar").BoxedValue = true; }
        EngineLoop.Frame();
        Assert.True(Bar.gameObject.activeSelf);
    }

    // In the stand-in HUD the guardian power panel spans 120-200 px from the bar's left edge and
    // its texts centre at 160 (8 px per character at size 16); cells are 45 px, so x = left + 22.5.
    [Fact]
    public void GuardianPowerPanelAndGapPushTheCellsRight()
    {
        var player = Host.Spawn();
        Host.PickUp(player, "CookedMeat", 1);
        try
        {
            Assert.Equal(82.5f + 8f + 22.5f, X(0), 3);
            Hud.instance.SetGuardianPower("Eikthyr", "Ready");
            EngineLoop.Frame();
            Assert.Equal(200f + 8f + 22.5f, X(0), 3);
            Assert.Equal(X(0), X(3));
            // A name wider than the panel pushes further: 17 characters, half of 136 px past 160.
            Hud.instance.SetGuardianPower("The Elder's power", "Ready");
            EngineLoop.Frame();
            Assert.Equal(228f + 8f + 22.5f, X(0), 3);
            // A new HUD (a world loaded again) showing the same power: the rebuilt cells move too.
            Object.DestroyImmediate(Hud.instance.gameObject);
            new GameObject("Hud", typeof(RectTransform)).AddComponent<Hud>().SetGuardianPower("The Elder's power", "Ready");
            EngineLoop.Frame();
            Assert.Equal(228f + 8f + 22.5f, X(0), 3);
            Setting("Quick bar gap").BoxedValue = 20f;
            EngineLoop.Frame();
            Assert.Equal(228f + 20f + 22.5f, X(0), 3);
            Hud.instance.SetGuardianPower("", "");
            EngineLoop.Frame();
            Assert.Equal(82.5f + 20f + 22.5f, X(4) - 46f, 3);
        }
        finally
        {
            Hud.instance.SetGuardianPower("", "");
            Setting("Quick bar gap").BoxedValue = 8f;
            EngineLoop.Frame();
        }
        Assert.Equal(113f, X(0), 3);
    }

    // Settings read once, when the bar is built: the lift and a key text too wide for the cell,
    // whose font shrinks to fit 41 px. Needs a process whose bar is not built yet.
    [Fact]
    public void LiftAndLongKeyTextApplyWhenTheBarIsBuilt() => Host.RunAlone("QuickBarTests.BuiltWithSettings");

    internal static void BuiltWithSettings()
    {
        Host.Start();
        Host.Plugin.Config["Hotkeys", "Food 1 Text"].BoxedValue = "Ctrl+Shift+1";
        Setting("Quick bar lift").BoxedValue = 10f;
        var player = Host.Spawn();
        Host.PickUp(player, "CookedMeat", 1);
        var key = Cell(0).Find("AE_key").GetComponent<TMP_Text>();
        Assert.Equal("Ctrl+Shift+1", key.text);
        // 12 characters at size 14 are 84 px: 14 x 41 / 84 = 6.83, rounded down to 6.8.
        Assert.Equal(6.8f, key.fontSize, 3);
        Assert.Equal(14f, Cell(1).Find("AE_key").GetComponent<TMP_Text>().fontSize);
        Assert.Equal(37.8f + 22.5f + 46f + 10f, ((RectTransform)Cell(0)).anchoredPosition.y, 3);
        Assert.Equal(37.8f + 22.5f + 10f, ((RectTransform)Cell(3)).anchoredPosition.y, 3);
    }
}
