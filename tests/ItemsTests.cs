/*
 * Checks the six belts and quivers and their recipes in the running scene. Each prefab must be
 * registered in both the object database and the scene, with its own icon, drop prefab and mesh,
 * and the Ruby prefab must still read as a stack-20 material afterwards. Most tests share the one
 * Host.Start load. Rebuild destroys the scene and restarts it without the Ruby, so it runs in a
 * process of its own through RunAlone.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AdvancedEquipment.Tests;

public class ItemsTests
{
    /// <summary>
    /// Prefab names; the shown display names differ from these, and Slots maps display names to the
    /// tier number.
    /// </summary>
    private static readonly string[] Names = { "AdvancedBelt1", "AdvancedBelt2", "AdvancedBelt3", "AdvancedQuiver1", "AdvancedQuiver2", "AdvancedQuiver3" };

    [Fact]
    public void SceneStartMakesTheSixItemsFromTheRuby()
    {
        Host.Start();
        var db = ObjectDB.instance;
        var shown = new List<string>();
        foreach (var name in Names)
        {
            var prefab = db.GetItemPrefab(name);
            Assert.NotNull(prefab);
            Assert.Same(prefab, ZNetScene.instance.GetPrefab(name));
            var item = prefab.GetComponent<ItemDrop>().m_itemData;
            // Every item weighs 1, does not stack past 1 and is of type Misc.
            Assert.Equal((1f, 1, ItemDrop.ItemData.ItemType.Misc), (item.m_shared.m_weight, item.m_shared.m_maxStackSize, item.m_shared.m_itemType));
            Assert.NotNull(item.GetIcon());
            Assert.Same(prefab, item.m_dropPrefab);
            // Each prefab must carry a child named "attach" with a mesh, which the lantern tests
            // also copy.
            Assert.NotNull(prefab.transform.Find("attach").GetComponent<MeshFilter>().sharedMesh);
            shown.Add(item.m_shared.m_name);
        }
        // Both sides are sorted, so the order in which the items were made does not matter.
        Assert.Equal(new[] { "Iron Belt", "Basic Quiver", "Silver Belt", "Enhanced Quiver", "Black Metal Belt", "Superior Quiver" }.OrderBy(n => n), shown.OrderBy(n => n));
        Assert.Equal(3, Slots.BeltByName["Black Metal Belt"]);
        Assert.Equal(2, Slots.QuiverByName["Enhanced Quiver"]);
        // The donor's shared data must be unchanged, e.g. still stacking to 20, after the six
        // items are built.
        var ruby = ZNetScene.instance.GetPrefab("Ruby").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(("$item_ruby", 20, ItemDrop.ItemData.ItemType.Material), (ruby.m_name, ruby.m_maxStackSize, ruby.m_itemType));
    }

    [Fact]
    public void RecipesAskTheWorkbenchLevelsAndTheTierBelow()
    {
        Host.Start();
        // ToDictionary throws on a repeated name, so a recipe registered twice also fails here.
        var ours = ObjectDB.instance.m_recipes.Where(r => r.name.StartsWith("Recipe_Advanced")).ToDictionary(r => r.name);
        Assert.Equal(6, ours.Count);
        var belt2 = ours["Recipe_AdvancedBelt2"];
        Assert.Equal(4, belt2.m_minStationLevel);
        Assert.Equal("$piece_workbench", belt2.m_craftingStation.m_name);
        // The order of resources is checked: the tier below first, then Silver and TrollHide.
        Assert.Equal(new[] { "AdvancedBelt1:1", "Silver:8", "TrollHide:10" }, belt2.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        Assert.Equal(new[] { 3, 5 }, new[] { ours["Recipe_AdvancedQuiver1"].m_minStationLevel, ours["Recipe_AdvancedQuiver3"].m_minStationLevel });
        Assert.Same(ObjectDB.instance.GetItemPrefab("AdvancedQuiver3").GetComponent<ItemDrop>(), ours["Recipe_AdvancedQuiver3"].m_item);
    }

    [Fact]
    public void AnUnknownWorkbenchLevelHidesTheRecipe()
    {
        var player = Host.Spawn();
        // At workbench level 3 only the two tier-1 recipes are listed; Belt2 needs level 4.
        player.m_knownStations["$piece_workbench"] = 3;
        var available = new List<Recipe>();
        player.GetAvailableRecipes(ref available);
        Assert.Equal(new[] { "Recipe_AdvancedBelt1", "Recipe_AdvancedQuiver1" }, available.Select(r => r.name).Where(n => n.StartsWith("Recipe_Advanced")).OrderBy(n => n));
        var belt2 = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_AdvancedBelt2");
        Assert.False(player.HaveRequirements(belt2, true, 1));
        player.m_knownStations["$piece_workbench"] = 4;
        Assert.True(player.HaveRequirements(belt2, true, 1));
        // With the flag false the player's own materials count, and the fresh player carries none.
        Assert.False(player.HaveRequirements(belt2, false, 1));
    }

    [Fact]
    public void TheHubCommandPrintsTheTable()
    {
        Host.Start();
        var terminal = Terminal.instance;
        // Cleared first so that only the command's output is matched.
        terminal.m_chatBuffer.Clear();
        Assert.True(terminal.TryRunCommand(ObriNia.ModReport.Command));
        var lines = terminal.m_chatBuffer;
        Assert.Contains("Advanced Equipment", lines);
        Assert.Contains(lines, l => l.Contains("Belts") && l.EndsWith(" 3 of 3"));
        Assert.Contains(lines, l => l.Contains("Quivers") && l.EndsWith(" 3 of 3"));
        Assert.Contains(lines, l => l.Contains("Recipes") && l.EndsWith(" 6 of 6"));
    }

    [Fact]
    public void DatabasesRebuiltAndTheSceneGoneAddAndTakeTheItems() => Host.RunAlone("ItemsTests.Rebuild");

    internal static void Rebuild()
    {
        Host.Start();
        // A world's own database wakes, then takes over the menu's, as when a world loads.
        var menu = ObjectDB.instance;
        var world = new GameObject("db").AddComponent<ObjectDB>();
        // The plug-in's items are already present once the new database wakes, and two copies from
        // the menu's still leave one of each.
        Assert.Single(world.m_items, i => i.name == "AdvancedBelt2");
        world.CopyOtherDB(menu);
        world.CopyOtherDB(menu);
        Assert.Single(world.m_items, i => i.name == "AdvancedBelt2");
        Assert.Single(world.m_recipes, r => r.name == "Recipe_AdvancedBelt2");

        // Destroying the scene takes every Advanced item and recipe out of the database.
        Object.DestroyImmediate(ZNetScene.instance.gameObject);
        Assert.DoesNotContain(ObjectDB.instance.m_items, i => i.name.StartsWith("Advanced"));
        Assert.DoesNotContain(ObjectDB.instance.m_recipes, r => r.name.StartsWith("Recipe_Advanced"));

        // Without the donor every item fails on its own, logged, and no recipe is half built.
        Game.EndScene();
        // With the Ruby gone, each of the six items must log its own failure, and the database
        // ends with no recipes at all.
        Game.Prefabs.RemoveAll(p => p.name == "Ruby");
        Game.StartScene();
        Assert.All(Names, name => Assert.True(Host.Logged("Advanced Equipment item " + name + " failed"), name));
        Assert.DoesNotContain(ObjectDB.instance.m_items, i => i.name.StartsWith("Advanced"));
        Assert.Empty(ObjectDB.instance.m_recipes);
    }
}
