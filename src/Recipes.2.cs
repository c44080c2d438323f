/*
 * Builds six workbench recipes for three belt and three quiver tiers at station levels 3 to 5,
 * each later tier taking the previous tier's item as an ingredient. Build fills two collections
 * from the scene's prefabs, Register copies them into an ObjectDB's recipe list, and Forget
 * removes them again and clears both collections. Two Harmony patches on Player tie discovery and
 * the available list of these recipes to whether the player knows the workbench at the recipe's
 * minimum level, which is checked by calling Player.KnowStationLevel through reflection. Register
 * adds nothing until Build has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;

namespace AdvancedEquipment
{
    // Workbench recipes (the tiers are unlocked by their predecessor). The recipe piece is the real piece_workbench.
    internal static class Recipes
    {
        /// <summary>
        /// all keeps the build order for Register, and ours gives fast lookups in the patches; both
        /// are filled and cleared together.
        /// </summary>
        private static readonly List<Recipe> all = new List<Recipe>();
        private static readonly HashSet<Recipe> ours = new HashSet<Recipe>();
        /// <summary>
        /// Looked up through reflection; if it is not found it stays null and TierKnown treats
        /// every tier as known.
        /// </summary>
        private static readonly System.Reflection.MethodInfo KnowLevel = AccessTools.Method(typeof(Player), "KnowStationLevel");

        private static Tuple<string, int> Need(string prefab, int amount) { return Tuple.Create(prefab, amount); }

        /// <summary>
        /// A missing result prefab or any missing ingredient drops the whole recipe with a warning,
        /// so no recipe is ever registered with only part of its ingredients.
        /// </summary>
        private static void Make(ZNetScene scene, CraftingStation station, string result, int level,
            params Tuple<string, int>[] needs)
        {
            GameObject resultPrefab = scene.GetPrefab(result);
            ItemDrop resultDrop = resultPrefab != null ? resultPrefab.GetComponent<ItemDrop>() : null;
            if (resultDrop == null)
            {
                AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment recipe: " + result + " does not exist, its recipe is left out.");
                return;
            }
            var resources = new List<Piece.Requirement>();
            foreach (Tuple<string, int> n in needs)
            {
                GameObject p = scene.GetPrefab(n.Item1);
                ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
                if (d == null)
                {
                    AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment recipe " + result + ": " + n.Item1
                        + " does not exist, the recipe is left out.");
                    return;
                }
                // m_recover is false on every ingredient; each recipe yields one item.
                resources.Add(new Piece.Requirement { m_resItem = d, m_amount = n.Item2, m_recover = false });
            }
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + result;
            recipe.m_item = resultDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_minStationLevel = level;
            recipe.m_resources = resources.ToArray();
            Assets.Owned.Add(recipe);
            all.Add(recipe);
            ours.Add(recipe);
        }

        internal static void Build(ZNetScene scene)
        {
            // Cleared first so that building again for a new scene does not stack duplicates.
            all.Clear();
            ours.Clear();
            GameObject benchPrefab = scene.GetPrefab("piece_workbench");
            CraftingStation bench = benchPrefab != null ? benchPrefab.GetComponent<CraftingStation>() : null;
            if (bench == null) { AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the workbench was not found, no recipes."); return; }
            string belt1 = "AdvancedBelt1", belt2 = "AdvancedBelt2", belt3 = "AdvancedBelt3";
            string quiver1 = "AdvancedQuiver1", quiver2 = "AdvancedQuiver2", quiver3 = "AdvancedQuiver3";
            // Tier items are looked up as prefabs like any other ingredient, so if AdvancedBelt1
            // is missing from the scene, both its own recipe and the AdvancedBelt2 recipe are
            // dropped.
            Make(scene, bench, belt1, 3, Need("LeatherScraps", 10), Need("DeerHide", 6), Need("Iron", 6), Need("IronNails", 10));
            Make(scene, bench, belt2, 4, Need(belt1, 1), Need("Silver", 8), Need("TrollHide", 10));
            Make(scene, bench, belt3, 5, Need(belt2, 1), Need("BlackMetal", 8), Need("LoxPelt", 6));
            Make(scene, bench, quiver1, 3, Need("LeatherScraps", 10), Need("DeerHide", 6), Need("Feathers", 15), Need("Resin", 10));
            Make(scene, bench, quiver2, 4, Need(quiver1, 1), Need("TrollHide", 10), Need("Feathers", 10), Need("IronNails", 15));
            Make(scene, bench, quiver3, 5, Need(quiver2, 1), Need("WolfPelt", 8), Need("Feathers", 20), Need("Silver", 6));
            AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment: " + all.Count + " workbench recipes built.");
        }

        internal static void Register(ObjectDB db)
        {
            if (db == null || db.m_recipes == null || all.Count == 0) return;
            // The Contains check keeps repeated calls, after both Awake and CopyOtherDB, from
            // adding a recipe twice.
            foreach (Recipe r in all)
                if (r != null && !db.m_recipes.Contains(r))
                    db.m_recipes.Add(r);
        }

        // The asset store was destroyed - purge our recipes from the still-alive ObjectDB.
        internal static void Forget()
        {
            if (ObjectDB.instance != null && ObjectDB.instance.m_recipes != null)
                ObjectDB.instance.m_recipes.RemoveAll(r => r == null || ours.Contains(r));
            all.Clear();
            ours.Clear();
        }

        private static bool TierKnown(Player player, Recipe recipe)
        {
            // With no station, or no reflected method, the recipe counts as known and is never
            // hidden.
            if (recipe.m_craftingStation == null || KnowLevel == null) return true;
            return (bool)KnowLevel.Invoke(player, new object[] { recipe.m_craftingStation.m_name, recipe.m_minStationLevel });
        }

        // Our recipes are discovered once their workbench tier is known.
        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        internal static class UnlockPatch
        {
            // Only discovery checks on our recipes are touched, and the result is replaced
            // outright: AdvancedBelt2, for example, is discovered once the workbench at level 4 is
            // known, whatever the ingredients say.
            private static void Postfix(Player __instance, Recipe recipe, bool discover, ref bool __result)
            {
                if (!discover || recipe == null || !ours.Contains(recipe)) return;
                __result = TierKnown(__instance, recipe);
            }
        }

        // Hides our recipes whose workbench tier is not known yet.
        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        internal static class ListPatch
        {
            private static void Postfix(Player __instance, ref List<Recipe> available)
            {
                if (available == null || ours.Count == 0) return;
                // Only our recipes with an unknown tier are removed from the list; the other
                // recipes stay as they are.
                available.RemoveAll(r => ours.Contains(r) && !TierKnown(__instance, r));
            }
        }
    }
}
