/*
 * Gives backpack items their own equipment slot next to the utility slot. A transpiler rewrites
 * Humanoid.EquipItem so its single read and single write of m_utilityItem go through Get and Set.
 * These send backpack items to a per-humanoid Holder and everything else to the field. Postfixes
 * make IsItemEquiped report the held item, and they clear the holder on unequip, unequip-all,
 * death drops and when the item leaves the inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace AdvancedEquipment;

internal static class BackpackSlot
{
    internal const string Field = "backpack";
    private static readonly string[] Mods = ["welbevik.advancedbackpacks", "welbevik.belbetra"];
    private static bool? present;

    /// <summary>Whether one of the listed mods is installed; checked once and cached.</summary>
    internal static bool Present => present ??= Mods.Any(Chainloader.PluginInfos.ContainsKey);

    private static readonly FieldInfo Utility = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
    /// <summary>
    /// Weak keys: an entry goes away with its humanoid, so nothing here keeps dead characters
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Humanoid, Holder> held = new();

    /// <summary>What the player's backpack slot holds.</summary>
    internal static ItemDrop.ItemData Worn(Humanoid humanoid)
    {
        return humanoid != null && held.TryGetValue(humanoid, out var slot) ? slot.Item : null;
    }

    /// <summary>Forgets the item in the slot.</summary>
    private static void Clear(Humanoid humanoid, ItemDrop.ItemData item)
    {
        // Clears only when the slot holds this same item, so unequipping something else leaves the
        // backpack in place.
        if (item != null && humanoid != null && held.TryGetValue(humanoid, out var slot) && slot.Item == item) { slot.Item = null; }
    }

    private static ItemDrop.ItemData Get(Humanoid humanoid, ItemDrop.ItemData item)
    {
        // The item being equipped chooses the slot, so a backpack is compared against the backpack
        // already held, not against the utility item.
        return Slots.IsBackpack(item) ? Worn(humanoid) : Utility.GetValue(humanoid) as ItemDrop.ItemData;
    }

    private static void Set(Humanoid humanoid, ItemDrop.ItemData item)
    {
        if (Slots.IsBackpack(item)) { held.GetOrCreateValue(humanoid).Item = item; }
        else { Utility.SetValue(humanoid, item); }
    }

    private sealed class Holder { internal ItemDrop.ItemData Item; }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EquipPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var reads = list.Count(c => c.LoadsField(Utility));
            var writes = list.Count(c => c.StoresField(Utility));
            // Any count other than one means the method body differs from what this rewrite
            // expects, so it throws instead of patching part of it.
            if (reads != 1 || writes != 1)
            {
                throw new InvalidOperationException("Humanoid.EquipItem reads m_utilityItem " + reads
                    + " time(s) and writes it " + writes + " time(s): the backpack slot is not installed.");
            }
            var get = AccessTools.Method(typeof(BackpackSlot), nameof(Get));
            var set = AccessTools.Method(typeof(BackpackSlot), nameof(Set));
            foreach (var code in list)
            {
                if (code.LoadsField(Utility))
                {
                    // The Humanoid reference that ldfld would pop is already on the stack; pushing
                    // argument 1 (the item) lets Get(humanoid, item) consume both. Labels and
                    // blocks are carried over so jumps and exception blocks still land here.
                    yield return new CodeInstruction(OpCodes.Ldarg_1) { labels = [..code.labels], blocks = [..code.blocks] };
                    yield return new CodeInstruction(OpCodes.Call, get);
                }
                else if (code.StoresField(Utility))
                {
                    // stfld consumes the humanoid and the value, which are exactly the arguments
                    // of Set, so only the opcode and operand change.
                    code.opcode = OpCodes.Call;
                    code.operand = set;
                    yield return code;
                }
                else
                {
                    yield return code;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    internal static class EquippedPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only turns false into true, so a stock true result is never turned off.
            if (!__result && item != null && Worn(__instance) == item) { __result = true; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class UnequipPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            Clear(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    internal static class UnequipAllPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            __instance.UnequipItem(Worn(__instance), false);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UnequipDeathDropItems))]
    internal static class DeathPatch
    {
        /// <summary>
        /// A prefix, so the backpack is unequipped before the stock method runs.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            __instance.UnequipItem(Worn(__instance), false);
        }
    }

    [HarmonyPatch(typeof(Player), "OnInventoryChanged")]
    internal static class InventoryPatch
    {
        private static void Postfix(Player __instance)
        {
            var item = Worn(__instance);
            // An item that is no longer in the inventory is forgotten by the slot.
            if (item != null && !__instance.GetInventory().ContainsItem(item)) { Clear(__instance, item); }
        }
    }
}
