// Jobs 17 and 18: with a rival equipment mod loaded beside it, the plug-in is off or gives way, hands
// back what lay in its cells, and prints the CORRUPTED block once. Each case needs its own process.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AdvancedEquipment.Tests;

/// <summary>
/// Each case passes Host.RunAlone the text "YieldTests." plus the name of one internal static
/// method below, so the static fields and loaded plug-ins of one case never reach another.
/// </summary>
public class YieldTests
{
    /// <summary>
    /// Only the attribute matters: Host.Start loads this empty plug-in beside the mod, and its GUID
    /// and name make it the Extra Slots that Off expects in the log.
    /// </summary>
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.0.0")]
    public class Rival : BaseUnityPlugin
    {
    }

    // RuneheimUI; Setting null binds no [Inventory] Extra slots entry.
    [BepInPlugin("daytreee.runeheimui", "RuneheimUI", "1.0.0")]
    public class Runeheim : BaseUnityPlugin
    {
        /// <summary>
        /// Static, so it must be set before Host.Start runs Awake; RuneMissing leaves it null
        /// because its process starts fresh.
        /// </summary>
        internal static bool? Setting;

        private void Awake()
        {
            if (Setting != null) Config.Bind("Inventory", "Extra slots", Setting.Value, "Extra slots");
        }
    }

    [Fact]
    public void OffWithARivalGivesBackAndHandsOut() => Host.RunAlone("YieldTests.Off");

    [Fact]
    public void GivingWayReturnsOnlyWholeStacks() => Host.RunAlone("YieldTests.GivesWay");

    [Fact]
    public void RuneheimSettingDecides()
    {
        // RuneMissing leaves Setting null and RuneOff sets it false; separate processes keep the
        // static value and the bound config of one out of the other.
        Host.RunAlone("YieldTests.RuneMissing");
        Host.RunAlone("YieldTests.RuneOff");
    }

    [Fact]
    public void CorruptedBlockAfterTheHubsBlockInColour() => Host.RunAlone("YieldTests.AfterHub");

    [Fact]
    public void CorruptedBlockAfter150SecondsAsPlainLog() => Host.RunAlone("YieldTests.Fallback");

    internal static void Off()
    {
        Host.Start(typeof(Rival));
        Assert.True(Host.Logged("Advanced Equipment is CORRUPTED, it is off: Extra Slots is installed"));
        Assert.True(Host.Logged("loaded (2 patches)."));
        var player = Host.Spawn(Saved(inv =>
        {
            // 31 swords placed at (i % 8, i / 8) fill rows 0-3 except (7,3); the helmet and chest
            // go at row 200, outside those rows.
            Fill(inv, 31);
            inv.GetItemAt(0, 0).m_customData["ae_slot"] = "1";
            inv.AddItem(Game.NewItem("HelmetBronze"), new Vector2i(0, 200));
            inv.AddItem(Game.NewItem("ArmorBronzeChest"), new Vector2i(1, 200));
        }, Cells(("CookedMeat", 5, 0, 0), ("ArrowWood", 100, 1, 1)), "250"));
        var inv = player.GetInventory();
        // The helmet took the one free cell, its mark and the sword's are gone; the rest waits.
        Assert.Equal("$item_helmet_bronze", inv.GetItemAt(7, 3).m_shared.m_name);
        // After loading, no item sits outside rows 0-3 and none keeps a custom data entry,
        // including the sword's ae_slot mark.
        Assert.All(inv.GetAllItems(), i => Assert.True(i.m_gridPos.y < 4 && i.m_customData.Count == 0));
        // ae_inv, ae_big and ae_sel are all dropped; ae_kept is the only key left.
        Assert.Equal(new[] { "ae_kept" }, player.m_customData.Keys);

        // While m_intro is set, 2.5 s show no message and after a further 1 s the items are still
        // kept.
        player.m_intro = true;
        EngineLoop.RunSeconds(2.5f);
        Assert.Empty(Messages());
        EngineLoop.RunSeconds(1f);
        Assert.True(player.m_customData.ContainsKey("ae_kept"));
        // Freeing (0,1) and (1,1) gives two cells, which the chest and the five meat fill once
        // m_intro is cleared.
        inv.RemoveItem(inv.GetItemAt(0, 1));
        inv.RemoveItem(inv.GetItemAt(1, 1));
        player.m_intro = false;
        EngineLoop.RunSeconds(6f);
        Assert.False(player.m_customData.ContainsKey("ae_kept"));
        Assert.Equal(1, inv.CountItems("$item_chest_bronze"));
        Assert.Equal(5, inv.CountItems("$item_cookedmeat"));
        // The arrows end up on the ground as ItemDrop instances, in stacks of 50, 100 and 100.
        var arrows = ItemDrop.s_instances.Where(d => d.m_itemData.m_shared.m_name == "$item_arrow_wood");
        Assert.Equal(new[] { 50, 100, 100 }, arrows.Select(d => d.m_itemData.m_stack).OrderBy(s => s));
        Assert.Equal(new[] { "Advanced Equipment is OFF: it does not work with Extra Slots (they do the same)." }, Messages());
    }

    internal static void GivesWay()
    {
        Runeheim.Setting = true;
        Host.Start(typeof(Runeheim));
        Assert.True(Host.Logged("Advanced Equipment gives way: RuneheimUI has equipment slots of its own."));
        // Giving way still registers the six recipes and the quiver prefab; only the EquipItem
        // patch is missing.
        Assert.Equal(6, ObjectDB.instance.m_recipes.Count(r => r.name.StartsWith("Recipe_Advanced")));
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("AdvancedQuiver3"));
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => m.Name == "EquipItem");
        var player = Host.Spawn(Saved(inv =>
        {
            Fill(inv, 31);
            inv.AddItem(Game.NewItem("ArrowWood", 60), new Vector2i(7, 3));
        }, Cells(("ArrowWood", 30, 0, 0), ("ArrowWood", 100, 1, 1)), null));
        var inv = player.GetInventory();
        EngineLoop.RunSeconds(3.5f);
        // 30 fit onto the stack of 60; the 100 do not fit whole and stay kept.
        Assert.Equal(90, inv.CountItems("$item_arrow_wood"));
        Assert.True(player.m_customData.ContainsKey("ae_kept"));
        EngineLoop.RunSeconds(4f);
        // Removing the sword at (0,0) frees a cell, so the kept 100 arrows go in whole: 90 + 100 =
        // 190, and ae_kept is cleared.
        inv.RemoveItem(inv.GetItemAt(0, 0));
        EngineLoop.RunSeconds(2f);
        Assert.Equal(190, inv.CountItems("$item_arrow_wood"));
        Assert.False(player.m_customData.ContainsKey("ae_kept"));
        Assert.Equal(new[] { "Advanced Equipment: RuneheimUI handles the equipment slots.",
            "Advanced Equipment keeps 1 item(s) for you: make room in your inventory." }, Messages());
    }

    internal static void RuneMissing()
    {
        Host.Start(typeof(Runeheim));
        Assert.True(Host.Logged("its setting [Inventory] Extra slots was not found; taken as on."));
        Assert.True(Host.Logged("gives way: RuneheimUI"));
    }

    internal static void RuneOff()
    {
        Runeheim.Setting = false;
        Host.Start(typeof(Runeheim));
        Assert.False(Host.Logged("gives way"));
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "EquipItem");
    }

    internal static void AfterHub()
    {
        // The console output is captured in a StringWriter so the block's escape codes can be
        // checked.
        var console = new StringWriter();
        ConsoleManager.CreateConsole(console);
        Host.Start(typeof(Rival));
        EngineLoop.RunSeconds(20f);
        // 20 s with the rival loaded print nothing; the block waits until the command has run.
        Assert.Equal("", console.ToString());
        Assert.True(Terminal.instance.TryRunCommand("obrinia"));
        EngineLoop.RunSeconds(30f);
        var text = console.ToString();
        // Within 30 s of the command exactly one CORRUPTED line is printed, in colour, while the
        // single [Info:Gardemex] log entry holds the block with no escape characters.
        Assert.Single(Lines(text, "CORRUPTED"));
        Assert.Contains("\u001b[31m" + new string(' ', 20) + "CORRUPTED", text, StringComparison.Ordinal);
        Assert.Contains("\u001b[31mOFF, does not work with it", text, StringComparison.Ordinal);
        Assert.Contains("\u001b[37mExtra Slots", text, StringComparison.Ordinal);
        var plain = Assert.Single(Host.Log, l => l.Contains("[Info:Gardemex]"));
        Assert.Contains("  » Extra Slots ······················· does the same: equipment slots", plain);
        Assert.DoesNotContain('\u001b', plain);
    }

    internal static void Fallback()
    {
        Host.Start(typeof(Rival));
        // With no command run, 100 s of frames log no block; realtime then moves on 50 s, and 30 s
        // more of frames bring exactly one.
        EngineLoop.RunSeconds(100f);
        Assert.False(Host.Logged("[Info:Gardemex]"));
        EngineLoop.AdvanceRealtime(50f);
        EngineLoop.RunSeconds(30f);
        var block = Assert.Single(Host.Log, l => l.Contains("[Info:Gardemex]"));
        Assert.Contains("  » Advanced Equipment ················ OFF, does not work with it", block);
    }

    // A player's saved data: inventory as filled, and the mod's old cells (ae_inv, ae_big, ae_sel).
    private static ZPackage Saved(Action<Inventory> fill, string cells, string big)
    {
        // A separate player is filled and saved, so its package carries both the inventory and the
        // custom data entries.
        var template = Game.SpawnPlayer(null, false);
        fill(template.GetInventory());
        template.m_customData["ae_inv"] = cells;
        if (big != null) template.m_customData["ae_big"] = big;
        template.m_customData["ae_sel"] = "1";
        var pkg = new ZPackage();
        template.Save(pkg);
        // A new package built over the written bytes is what Host.Spawn loads the player from.
        return new ZPackage(pkg.GetArray());
    }

    private static string Cells(params (string prefab, int stack, int x, int y)[] items)
    {
        // A 6 x 4 grid is saved and base64-encoded, and that string becomes the ae_inv entry.
        var grid = new Inventory("cells", null, 6, 4);
        foreach (var (prefab, stack, x, y) in items) grid.AddItem(Game.NewItem(prefab, stack), new Vector2i(x, y));
        var pkg = new ZPackage();
        grid.Save(pkg);
        return pkg.GetBase64();
    }

    private static void Fill(Inventory inv, int count)
    {
        // Fills row by row, 8 cells to a row, starting at (0,0).
        for (var i = 0; i < count; i++) inv.AddItem(Game.NewItem("SwordIron"), new Vector2i(i % 8, i / 8));
    }

    private static string[] Messages() => MessageHud.instance.m_messages.ToArray();

    private static string[] Lines(string text, string word) => text.Split('\n').Where(l => l.Contains(word)).ToArray();
}
