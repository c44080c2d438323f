/*
 * Builds workbench recipes from the scene's prefabs, adds them to the object database and removes
 * them again. It also hides them from any player who does not yet know the workbench level each
 * one asks for. Build fills two collections that Register and Forget read later, so Register has
 * nothing to add until Build has run. Both Harmony postfixes rely on TierKnown, which uses
 * reflection to ask the game whether the player knows a station level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObriNia;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace AdvancedEquipment;

// Workbench recipes for the three belt and the three quiver tiers; each higher tier needs the one below it.
// A recipe is only offered once the player knows the workbench level it asks for.
internal static class Recipes
{
    /// <summary>
    /// Pairs an ingredient prefab name with the amount the recipe takes.
    /// </summary>
    private static Tuple<string, int> Need(string prefab, int amount)
    {
        return Tuple.Create(prefab, amount);
    }

    /// <summary>
    /// If the result or any ingredient prefab has no ItemDrop, a warning is logged and the whole
    /// recipe is dropped, so a half-built recipe is never added.
    /// </summary>
    private static void Make(ZNetScene scene, CraftingStation station, string result, int level, params Tuple<string, int>[] needs)
    {
        var resultPrefab = scene.GetPrefab(result);
        var resultItem = resultPrefab != null ? resultPrefab.GetComponent<ItemDrop>() : null;
        if (resultItem == null)
        {
            AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment recipe: " + result + " does not exist, its recipe is left out.");
            return;
        }
        var resources = new List<Piece.Requirement>();
        foreach (var need in needs)
        {
            var needPrefab = scene.GetPrefab(need.Item1);
            var needItem = needPrefab != null ? needPrefab.GetComponent<ItemDrop>() : null;
            if (needItem == null)
            {
                AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment recipe " + result + ": " + need.Item1 + " does not exist, the recipe is left out.");
                return;
            }
            resources.Add(new Piece.Requirement { m_resItem = needItem, m_amount = need.Item2, m_recover = false });
        }
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + result;
        recipe.m_item = resultItem;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = station;
        recipe.m_minStationLevel = level;
        recipe.m_resources = resources.ToArray();
        // Each built recipe goes to three places: Assets.Owned; all, the ordered list Register
        // walks; and ours, the set that the patches and Forget use for membership tests.
        Assets.Owned.Add(recipe);
        all.Add(recipe);
        ours.Add(recipe);
    }
    private static readonly List<Recipe> all = new List<Recipe>();
    private static readonly HashSet<Recipe> ours = new HashSet<Recipe>();
    internal static void Build(ZNetScene scene)
    {
        // Both collections are cleared first so a second build does not keep recipes from an
        // earlier one.
        all.Clear();
        ours.Clear();
        var benchPrefab = scene.GetPrefab("piece_workbench");
        var station = benchPrefab != null ? benchPrefab.GetComponent<CraftingStation>() : null;
        if (station == null)
        {
            AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the workbench was not found, no recipes.");
            return;
        }
        var belt1 = "AdvancedBelt1";
        var belt2 = "AdvancedBelt2";
        var belt3 = "AdvancedBelt3";
        var quiver1 = "AdvancedQuiver1";
        var quiver2 = "AdvancedQuiver2";
        var quiver3 = "AdvancedQuiver3";
        // Each higher tier consumes one item of the tier below and needs one workbench level more:
        // AdvancedBelt2 takes one AdvancedBelt1, 8 Silver and 10 TrollHide at level 4.
        Make(scene, station, belt1, 3, Need("LeatherScraps", 10), Need("DeerHide", 6), Need("Iron", 6), Need("IronNails", 10));
        Make(scene, station, belt2, 4, Need(belt1, 1), Need("Silver", 8), Need("TrollHide", 10));
        Make(scene, station, belt3, 5, Need(belt2, 1), Need("BlackMetal", 8), Need("LoxPelt", 6));
        Make(scene, station, quiver1, 3, Need("LeatherScraps", 10), Need("DeerHide", 6), Need("Feathers", 15), Need("Resin", 10));
        Make(scene, station, quiver2, 4, Need(quiver1, 1), Need("TrollHide", 10), Need("Feathers", 10), Need("IronNails", 15));
        Make(scene, station, quiver3, 5, Need(quiver2, 1), Need("WolfPelt", 8), Need("Feathers", 20), Need("Silver", 6));
        AdvancedEquipmentPlugin.Log.LogDebug("Advanced Equipment: " + all.Count + " workbench recipes built.");
    }

    /// <summary>
    /// Looked up once by reflection; if the method is not found this is null, and TierKnown then
    /// lets every recipe through.
    /// </summary>
    private static readonly System.Reflection.MethodInfo KnowLevel = AccessTools.Method(typeof(Player), "KnowStationLevel");
    internal static void Register(ObjectDB db)
    {
        // Nothing is added before Build has run or after Forget, because all is empty then;
        // Contains stops a second call from adding a recipe twice.
        if (db == null || db.m_recipes == null || all.Count == 0) return;
        foreach (var recipe in all)
        {
            if (recipe != null && !db.m_recipes.Contains(recipe)) { db.m_recipes.Add(recipe); }
        }
    }

    internal static void Forget()
    {
        if (ObjectDB.instance != null && ObjectDB.instance.m_recipes != null)
        {
            // Null entries are removed together with this mod's recipes.
            ObjectDB.instance.m_recipes.RemoveAll(r => r == null || ours.Contains(r));
        }
        all.Clear();
        ours.Clear();
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class UnlockPatch
    {
        private static void Postfix(Player __instance, Recipe recipe, bool discover, ref bool __result)
        {
            // Only the discovery check is changed, and for this mod's recipes the game's answer is
            // replaced outright by whether the tier is known.
            if (!discover || recipe == null || !Recipes.ours.Contains(recipe)) return;
            __result = Recipes.TierKnown(__instance, recipe);
        }
    }

    [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
    internal static class ListPatch
    {
        private static void Postfix(Player __instance, ref List<Recipe> available)
        {
            if (available == null || Recipes.ours.Count == 0) return;
            // Removes each of this mod's recipes whose station level the player does not know; all
            // other recipes stay in the list.
            available.RemoveAll(r => Recipes.ours.Contains(r) && !Recipes.TierKnown(__instance, r));
        }
    }

    private static bool TierKnown(Player player, Recipe recipe)
    {
        // A recipe without a station has no level to check and counts as known; otherwise the
        // station name and minimum level go to KnowStationLevel, for example level 5 for the third
        // tiers.
        if (recipe.m_craftingStation == null || KnowLevel == null) return true;
        return (bool)KnowLevel.Invoke(player, new object[] { recipe.m_craftingStation.m_name, recipe.m_minStationLevel });
    }
}
