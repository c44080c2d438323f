/*
 * Decides at startup whether another installed plugin already supplies equipment slots, and if so
 * undoes this mod's leftovers on each character. Decide fills With, Active, Off and To from the
 * loaded plugin list, and the patches do nothing until it has set Active. On character load,
 * GiveBack moves hidden items into free cells of the first four rows and parks the rest, together
 * with the mod's own stored cells, in a kept grid saved to the player's customData. Every two
 * seconds for the local player, Look either hands the kept grid out for good when Off is set, or
 * returns kept items only where they fit. All the shared state is static and resets when a new
 * local player appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;

namespace AdvancedEquipment
{
  public static class Yield
  {
    /// <summary>
    /// Plugin GUIDs looked up in Chainloader.PluginInfos; RuneId is checked only when no entry of
    /// Rivals is installed.
    /// </summary>
    internal const string PovId = "treextr.pathofvalheiman";
    internal const string RuneId = "daytreee.runeheimui";
    internal const string EqqsId = "randyknapp.mods.equipmentandquickslots";
    internal const string AzuId = "Azumatt.AzuExtendedPlayerInventory";
    internal const string ExtendedId = "aedenthorn.ExtendedPlayerInventory";
    internal const string ExtraId = "shudnal.ExtraSlots";
    internal const string ComfyId = "com.bruce.valheim.comfyquickslots";

    /// <summary>
    /// True once another plugin has taken over; the Load and Update patches return early while it
    /// is false.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>
    /// Set only when a Rivals entry is installed; kept items are then handed out for good instead
    /// of waiting for room.
    /// </summary>
    public static bool Off { get; private set; }

    // What took the mod's place, for the message the player gets and
    // for the log line.
    public static string To { get; private set; }

    /// <summary>
    /// Keys in Player.m_customData: KeptKey holds the kept grid as base64, and the other three are
    /// removed on every load once CellsKey has been read.
    /// </summary>
    private const string KeptKey = "ae_kept";
    private const string CellsKey = "ae_inv";
    private const string BigKey = "ae_big";
    private const string SelKey = "ae_sel";

    /// <summary>
    /// The kept grid has 8 by 30 = 240 cells; GameRows limits FreeCell to the first four rows of
    /// the inventory.
    /// </summary>
    private const int KeptWidth = 8;
    private const int KeptHeight = 30;
    private const int GameRows = 4;

    // The marks this mod leaves in an item's customData.
    private static readonly string[] marks = { "ae_slot", "ae_cell", "ae_worn", "ae_set" };

    /// <summary>
    /// The player the timers belong to; a different local player instance resets next, told and
    /// warned.
    /// </summary>
    private static Player seen;
    private static float next;
    private const float FirstWait = 3f;
    private const float Every = 2f;
    private static bool told;
    private static bool warned;
    /// <summary>
    /// Display names of the installed rivals in Rivals order, joined with " + " into To.
    /// </summary>
    public static readonly List<string> With = new List<string>();

    // The mods that do the same thing as this one.
    private static readonly string[][] Rivals =
    {
      new[] { PovId, "Path of Valheiman" },
      new[] { EqqsId, "Equipment and Quick Slots" },
      new[] { AzuId, "Azu Extended Player Inventory" },
      new[] { ExtendedId, "Extended Player Inventory" },
      new[] { ExtraId, "Extra Slots" },
      new[] { ComfyId, "Comfy Quick Slots" },
    };

    /// <summary>
    /// Rivals win over the RuneId plugin; any exception leaves Active false, so this mod keeps its
    /// own slots.
    /// </summary>
    internal static void Decide()
    {
      try
      {
        foreach (var rival in Rivals)
          if (Chainloader.PluginInfos.ContainsKey(rival[0]))
            With.Add(rival[1]);
        if (With.Count > 0)
        {
          Active = Off = true;
          To = string.Join(" + ", With.ToArray());
        }
        else if (Chainloader.PluginInfos.TryGetValue(RuneId, out var info))
        {
          // RuneheimUI's own setting decides whether its extra slots are on.
          var on = true; var named = false;
          // With no plugin instance, config is null, the setting counts as not found, and the
          // slots are taken as on.
          var config = info.Instance != null ? info.Instance.Config : null;
          // When several keys match, the last bool value wins; values that are not bool are
          // ignored.
          if (config != null)
            foreach (var key in config.Keys)
              if (key.Section == "Inventory" && key.Key == "Extra slots" &&
                  config[key].BoxedValue is bool value)
              {
                on = value;
                named = true;
              }
          if (!named)
            AdvancedEquipmentPlugin.Log.LogWarning(
              "Advanced Equipment: RuneheimUI is installed but its setting [Inventory] Extra slots was not found; taken as on.");
          if (on)
          {
            Active = true;
            To = "RuneheimUI";
          }
        }
      }
      catch (Exception e)
      {
        AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment: the other mods' slots could not be asked about (" +
                                         e.Message + "); this mod's slots stay on.");
      }

      // Off always comes with Active, so the else branch logs only the RuneId case.
      if (Off)
        AdvancedEquipmentPlugin.Log.LogWarning("Advanced Equipment is CORRUPTED, it is off: " + To +
                                         " is installed and does the same. Belts and quivers are not in the game; " +
                                         "what lay in the mod goes back into the inventory, or onto the ground when there is no room.");
      else if (Active)
        AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment gives way: " + To +
                                        " has equipment slots of its own. No panel, cells, hand sets or quick bar; the items of this mod stay in the game.");
    }

    // The marks off an item, where the item has a customData at all.
    private static void Clean(ItemDrop.ItemData item)
    {
      if (item == null || item.m_customData == null) return;
      foreach (var m in marks)
        item.m_customData.Remove(m);
    }

    // The kept items as they sit in a player's customData, opened as
    // their own inventory grid.
    private static Inventory ReadKept(Player player)
    {
      // A missing or empty key gives an empty 8 by 30 grid.
      var kept = new Inventory("AdvancedEquipmentKept", null, KeptWidth, KeptHeight);
      if (player.m_customData.TryGetValue(KeptKey, out var blob) && !string.IsNullOrEmpty(blob))
        kept.Load(new ZPackage(blob));
      return kept;
    }

    private static void WriteKept(Player player, Inventory kept)
    {
      // An empty grid removes the key instead of storing an empty blob, so Look's ContainsKey test
      // stops the work.
      if (kept.GetAllItems().Count == 0) player.m_customData.Remove(KeptKey);
      else
      {
        var pkg = new ZPackage();
        kept.Save(pkg);
        player.m_customData[KeptKey] = pkg.GetBase64();
      }
    }

    // One item into the kept grid, heaps larger than a stack split up.
    private static void Keep(Inventory kept, ItemDrop.ItemData item)
    {
      Clean(item);
      item.m_equipped = false;
      // Math.Max keeps the split loop from running forever on a max stack of zero or less.
      // Example: 250 with max 100 puts two pieces of 100, then the item itself with 50.
      var stack = Math.Max(1, item.m_shared.m_maxStackSize);
      while (item.m_stack > stack)
      {
        var half = item.Clone();
        half.m_stack = stack;
        item.m_stack -= stack;
        Put(kept, half);
      }
      Put(kept, item);
    }

    // First free spot from the top down; a full grid stacks it at 0,0.
    private static void Put(Inventory kept, ItemDrop.ItemData item)
    {
      // Items go straight into the item list, so nothing is merged with an existing stack.
      for (var y = 0; y < kept.GetHeight(); y++)
        for (var x = 0; x < kept.GetWidth(); x++)
          if (kept.GetItemAt(x, y) == null)
          {
            item.m_gridPos = new Vector2i(x, y);
            kept.GetAllItems().Add(item);
            return;
          }
      // On a full grid the item shares 0,0 with another item but is still in the list.
      item.m_gridPos = new Vector2i(0, 0);
      kept.GetAllItems().Add(item);
    }

    // A free cell in the game's own rows, searched from the bottom up.
    private static bool FreeCell(Inventory inv, out Vector2i cell)
    {
      // Example: with height 5 and GameRows 4 the search starts at row 3, so rows below the fourth
      // are never used.
      for (var y = Math.Min(GameRows, inv.GetHeight()) - 1; y >= 0; y--)
        for (var x = 0; x < inv.GetWidth(); x++)
          if (inv.GetItemAt(x, y) == null)
          {
            cell = new Vector2i(x, y);
            return true;
          }
      cell = new Vector2i(-1, -1);
      return false;
    }

    // After the character is loaded: hidden items go back into the
    // grid where there is room; the others, and the parked cells, wait
    // in the player's custom data and come back when there is room (Look).
    private static void GiveBack(Player player)
    {
      var inv = player.GetInventory();
      if (inv == null) return;

      Inventory kept = null;
      var back = 0; var held = 0; var saved = 0;

      // The list is copied because RemoveItem changes the inventory inside the loop.
      foreach (var item in inv.GetAllItems().Where(Slots.IsHidden).ToList())
      {
        // The item stays in the inventory; only its position changes and its marks go.
        if (FreeCell(inv, out var cell)) { item.m_gridPos = cell; Clean(item); back++; continue; }

        // No room among the four rows: overspill to the kept grid.
        if (kept == null) kept = ReadKept(player);
        // Unequipped before removal so the player does not keep wearing an item that has left the
        // inventory.
        if (item.m_equipped) player.UnequipItem(item, false);
        inv.RemoveItem(item);
        Keep(kept, item);
        held++;
      }
      // Every item left in the inventory loses the mod's marks, hidden or not.
      foreach (var item in inv.GetAllItems()) Clean(item);

      // The mod's own cells, parked whole under one name.
      if (player.m_customData.TryGetValue(CellsKey, out var stash) && !string.IsNullOrEmpty(stash))
      {
        if (kept == null) kept = ReadKept(player);
        // The stored cells are read as a 6 by 4 grid.
        var grid = new Inventory("AdvancedEquipment", null, Slots.W, Slots.H);
        grid.Load(new ZPackage(stash));
        // The item at 1,1 takes the stack from BigKey when larger. Example: stored 100 and BigKey
        // "350" give 350, which Keep then splits into max-stack pieces.
        var ammo = grid.GetItemAt(1, 1);
        if (ammo != null && player.m_customData.TryGetValue(BigKey, out var big) &&
            int.TryParse(big, out var more) && more > ammo.m_stack) ammo.m_stack = more;
        foreach (var item in grid.GetAllItems().ToList())
        {
          Keep(kept, item);
          saved++;
        }
      }

      // The keys are removed whether or not they held anything.
      player.m_customData.Remove(CellsKey);
      player.m_customData.Remove(BigKey);
      player.m_customData.Remove(SelKey);

      // The kept grid is written only if it was opened.
      if (kept != null) WriteKept(player, kept);
      if (back + held + saved > 0)
        AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment gives way to " + To + ": " +
                                       back + " hidden item(s) put back into the inventory, " +
                                       (held + saved) + " item(s) (" + saved + " from the cells) wait for room and come back by themselves.");
    }

    // Off for good: every kept item goes into the inventory, or onto
    // the ground where there is no room.
    private static void HandOut(Player player)
    {
      var kept = ReadKept(player);
      var inv = player.GetInventory();
      var back = 0; var drop = 0;
      try
      {
        // Items that do not fit are dropped one unit ahead of and one above the player.
        foreach (var item in kept.GetAllItems().ToList())
        {
          if (inv.AddItem(item)) { back++; }
          else
          {
            ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
            drop++;
          }
          kept.GetAllItems().Remove(item);
        }
      }
      finally { WriteKept(player, kept); }
      AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment: " + back + " item(s) returned to the inventory, " + drop + " dropped on the ground.");
    }

    /// <summary>
    /// Runs every two seconds through TickPatch.
    /// </summary>
    private static void Look(Player player)
    {
      if (player.IsDead() || player.IsTeleporting()) return;

      // The other mod is named once per character.
      if (Active && !told)
      {
        told = true;
        player.Message(MessageHud.MessageType.Center, Off
          ? "Advanced Equipment is OFF: it does not work with " + To + " (they do the same)."
          : "Advanced Equipment: " + To + " handles the equipment slots.");
      }

      // With nothing kept there is nothing more to do.
      if (!player.m_customData.ContainsKey(KeptKey)) return;

      // Off: the kept items are handed out once the intro is over and
      // the area around the player is loaded.
      if (Off)
      {
        // Retried on every tick until the intro is over and the area is ready, so dropped items
        // land in a loaded world.
        if (!player.InIntro() && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(player.transform.position))
          HandOut(player);
        return;
      }

      var kept = ReadKept(player);
      var inv = player.GetInventory();
      var back = 0;
      // CanAddItem is asked for the whole stack, so an item moves entirely or not at all.
      foreach (var item in kept.GetAllItems().ToList())
        if (inv.CanAddItem(item, item.m_stack))
        {
          kept.GetAllItems().Remove(item);
          inv.AddItem(item);
          back++;
        }
      var left = kept.GetAllItems().Count;

      // The grid is written only when something moved.
      if (back > 0)
      {
        WriteKept(player, kept);
        AdvancedEquipmentPlugin.Log.LogInfo("Advanced Equipment: " + back + " kept item(s) returned to the inventory, " + left + " still wait.");
      }

      // With nothing left the key is removed even when nothing moved.
      if (left == 0) player.m_customData.Remove(KeptKey);
      else if (!warned)
      {
        // The reminder is shown once per player instance.
        warned = true;
        player.Message(MessageHud.MessageType.TopLeft,
          "Advanced Equipment keeps " + left + " item(s) for you: make room in your inventory.");
      }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    internal static class LoadPatch
    {
      /// <summary>
      /// High priority runs this postfix before postfixes of lower priority on Player.Load.
      /// </summary>
      [HarmonyPriority(Priority.High)]
      private static void Postfix(Player __instance)
      {
        // Skipped when no ZNetScene exists.
        if (!Active || ZNetScene.instance == null) return;
        try { GiveBack(__instance); }
        catch (Exception e) { AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment: giving the items back failed: " + e); }
      }
    }

    // The seconds loop, for the local player.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class TickPatch
    {
      private static void Postfix(Player __instance)
      {
        // Only the local player drives the loop.
        if (__instance != Player.m_localPlayer) return;
        if (seen != __instance)
        {
          // The first check comes three seconds after a new local player appears.
          seen = __instance; next = Time.time + FirstWait; told = false; warned = false;
        }
        if (Time.time < next) return;
        next = Time.time + Every;
        try
        {
          Look(__instance);
        }
        catch (Exception e)
        {
          AdvancedEquipmentPlugin.Log.LogError("Advanced Equipment: the kept items could not be returned: " + e);
          // After a failure the next try waits 60 seconds instead of two.
          next = Time.time + 60f;
        }
      }
    }
  }
}
