/*
 * Serves as the plugin's entry point. On Awake it keeps the logger, registers a report command and
 * reads the config of four feature classes. It then collects every nested class carrying a
 * HarmonyPatch attribute from five feature classes, adds its own four lifecycle patches, and
 * applies each one separately. Those lifecycle patches create storage and items after
 * ZNetScene.Awake, forget recipes and release assets before ZNetScene.OnDestroy, and add items and
 * recipes to the ObjectDB after both its Awake and CopyOtherDB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ObriNia;
using UnityEngine;

namespace AdvancedEquipment
{
    /// <summary>
    /// Id is also the Harmony instance id, so UnpatchSelf in OnDestroy removes only the patches
    /// made under it.
    /// </summary>
    [BepInPlugin(Id, "Advanced Equipment", Version)]
    public sealed class AdvancedEquipmentPlugin : BaseUnityPlugin
    {
        public const string Id = "welbevik.advancedequipment";
        public const string Version = "1.0.1";

        /// <summary>
        /// Static so the nested patch classes and the other feature classes can log; it is set
        /// first thing in Awake.
        /// </summary>
        internal static ManualLogSource Log;

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            ObriNia.ModReport.RegisterCommand();
            harmony = new Harmony(Id);
            Slots.Init(Config);
            Panel.Init(Config);
            Lantern.Init(Config);
            // QuickBar.Tick reads its config entries without a null check, so these Init calls
            // have to come before anything that can reach it.
            QuickBar.Init(Config);

            var types = new List<Type>();
            // Only nested types that carry HarmonyPatch are taken, so helper nested classes are
            // skipped; QuickBar is configured above but not scanned here.
            foreach (Type tOuter in new[] { typeof(Slots), typeof(Panel), typeof(Recipes), typeof(Lantern), typeof(BackpackSlot) })
                types.AddRange(tOuter.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0));
            types.AddRange(new[] { typeof(RegisterPatch), typeof(UnregisterPatch), typeof(ObjectDbAwakePatch),
                typeof(ObjectDbCopyPatch) });

            foreach (Type type in types)
            {
                // Each class is patched on its own so one failure is logged and the rest still
                // apply; the count logged below includes classes that failed.
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Patch " + type.Name + " failed: " + e); }
            }

            Log.LogInfo("Advanced Equipment " + Version + " loaded (" + types.Count + " patches).");
        }

        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterPatch
        {
            /// <summary>
            /// The catch keeps a failure from escaping into the scene's Awake; Items.Register runs
            /// only if Assets.CreateStorage returned normally.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    Assets.CreateStorage(__instance);
                    Items.Register(__instance);
                }
                catch (Exception e) { Log.LogError("Advanced Equipment registration failed: " + e); }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class UnregisterPatch
        {
            /// <summary>
            /// A prefix, so Recipes.Forget can still purge ObjectDB.instance before the scene goes
            /// away, and it runs before Assets.Release.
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
            /// <summary>
            /// Both ObjectDB patches do the same work; Recipes.Register skips recipes already in
            /// the list, so running after both Awake and CopyOtherDB adds no duplicates.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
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
}
