/*
 * Sets up the add-on when the plugin loads: it binds each feature's settings, applies the Harmony
 * patch classes that Yield's decision allows, and reports item and recipe counts to HubMod. The
 * scene and object database patches create assets, register items and add workbench recipes each
 * time the game builds those databases. They remove the recipes again when the scene is destroyed.
 * Update drives Corrupted every frame, and OnDestroy takes every patch back out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ObriNia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;

namespace AdvancedEquipment;

[BepInPlugin(Id, "Advanced Equipment", Version)]
[BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("daytreee.runeheimui", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("randyknapp.mods.equipmentandquickslots", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("aedenthorn.ExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.bruce.valheim.comfyquickslots", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class AdvancedEquipmentPlugin : BaseUnityPlugin
{
    public const string Id = "welbevik.advancedequipment";
    public const string Version = "1.0.3";
    internal static BepInEx.Logging.ManualLogSource Log = null!;

    private Harmony? harmony;

    private void Awake()
    {
        // Log is set first because every later step writes through it, including the patch loop
        // and the registration patches.
        Log = Logger;
        ModReport.RegisterCommand();
        harmony = new Harmony(Id);
        // Settings are bound before any patch is applied, so patched code finds its config entries
        // already set.
        Slots.Init(Config);
        Panel.Init(Config);
        Lantern.Init(Config);
        QuickBar.Init(Config);

        var patches = new List<Type>();
        Yield.Decide();
        Corrupted.Refresh();
        // With Yield.Off no feature is patched at all, with Yield.Active only the Recipes patches
        // apply, and otherwise all five features are patched.
        foreach (var feature in Yield.Off ? Array.Empty<Type>()
                     : Yield.Active ? new[] { typeof(Recipes) }
                     : new[] { typeof(Slots), typeof(Panel), typeof(Recipes), typeof(Lantern), typeof(BackpackSlot) })
        {
            // Only nested types that carry a HarmonyPatch attribute are taken, so a feature's
            // helper classes are never patched.
            patches.AddRange(feature.GetNestedTypes(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0));
        }
        // The scene and database patches are skipped with Yield.Off, while Yield's own load and
        // tick patches are always added.
        if (!Yield.Off) patches.AddRange(new[] { typeof(RegisterPatch), typeof(UnregisterPatch), typeof(ObjectDbAwakePatch), typeof(ObjectDbCopyPatch) });
        patches.AddRange(new[] { typeof(Yield.LoadPatch), typeof(Yield.TickPatch) });
        foreach (var patch in patches)
        {
            // Each class is patched on its own, so a failing patch is logged and the rest still
            // apply.
            try { harmony.CreateClassProcessor(patch).Patch(); }
            catch (Exception error) { Log.LogError("Patch " + patch.Name + " failed: " + error); }
        }
        Log.LogInfo("Advanced Equipment " + Version + " loaded (" + patches.Count + " patches).");
        HubMod.Register(this, "Advanced Equipment", Log, table =>
        {
            if (Yield.Off)
            {
                table.Note("Mod", "off with " + Yield.To);
                return;
            }
            var db = ObjectDB.instance;
            // Each list holds the three tier names, such as AdvancedBelt1 to AdvancedBelt3, and
            // each table row counts how many of them the object database holds, for example 2 of
            // 3.
            var belts = Enumerable.Range(1, 3).Select(level => "AdvancedBelt" + level).ToList();
            var quivers = Enumerable.Range(1, 3).Select(level => "AdvancedQuiver" + level).ToList();
            Func<string, bool> exists = name => db.m_items.Any(item => item != null && item.name == name);
            table.Count("Belts", belts.Count(exists), belts.Count);
            table.Count("Quivers", quivers.Count(exists), quivers.Count);
            table.Count("Recipes", belts.Concat(quivers).Count(name => db.m_recipes.Any(r => r != null && r.name == "Recipe_" + name)), belts.Count + quivers.Count);
            if (Yield.Active) table.Note("Equipment slots", "left to " + Yield.To);
        });
    }

    private void Update()
    {
        // Errors are caught so one failing tick cannot break the plugin's Update; they go to
        // LogLimit.Warn under the key ae.corrupted.
        try { Corrupted.Tick(); }
        catch (Exception error) { LogLimit.Warn(Log, "ae.corrupted", "The CORRUPTED block failed: " + error); }
    }

    private void OnDestroy()
    {
        harmony?.UnpatchSelf();
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class RegisterPatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // Storage is created before the items are registered, and any error is logged
                // rather than thrown into ZNetScene.Awake.
                Assets.CreateStorage(__instance);
                Items.Register(__instance);
            }
            catch (Exception error)
            {
                AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment registration failed: " + error);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    private static class UnregisterPatch
    {
        /// <summary>
        /// This runs as a prefix, so the recipes leave the object database before the scene is torn
        /// down.
        /// </summary>
        private static void Prefix()
        {
            Recipes.Forget();
            Assets.Release();
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDbAwakePatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            // Both Awake and CopyOtherDB fill the object database, so items and recipes are added
            // after either one; Recipes.Register skips recipes that are already present, so
            // running both adds no duplicates.
            Assets.RegisterItems(__instance);
            Recipes.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    private static class ObjectDbCopyPatch
    {
        private static void Postfix(ObjectDB __instance)
        {
            Assets.RegisterItems(__instance);
            Recipes.Register(__instance);
        }
    }
}
