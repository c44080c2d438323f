// Plays the host for the tests, as the example does: the stand-in chainloader loads the plug-in
// once per process, the scene starts, and each test spawns a fresh local player.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvancedEquipment.Tests;

internal static class Host
{
    internal static readonly List<string> Log = new List<string>();
    private static bool started;

    private sealed class Capture : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) { lock (Log) Log.Add(eventArgs.ToString()); }
        public void Dispose() { }
    }

    // Loads the plug-in (with any other plug-ins named) and starts the scene, once.
    internal static void Start(params Type[] others)
    {
        if (started) return;
        started = true;
        Paths.SetRoot(Path.Combine(Path.GetTempPath(), "ae-tests-" + Environment.ProcessId));
        BepInEx.Logging.Logger.Listeners.Add(new Capture());
        var plugins = new List<Type>(others) { typeof(AdvancedEquipmentPlugin) };
        Chainloader.Start(plugins.ToArray());
        Game.StartScene();
    }

    internal static BaseUnityPlugin Plugin => Chainloader.PluginInfos[AdvancedEquipmentPlugin.Id].Instance;

    // A new local player in place of the last one, loaded from data, after one frame.
    internal static Player Spawn(ZPackage data = null)
    {
        Start();
        foreach (var old in Player.s_players.ToArray()) UnityEngine.Object.DestroyImmediate(old.gameObject);
        var player = Game.SpawnPlayer(data);
        EngineLoop.Frame();
        return player;
    }

    // A new item of the prefab in the player's inventory.
    internal static ItemDrop.ItemData Give(Player player, string prefab, int stack = 1)
    {
        var item = Game.NewItem(prefab, stack);
        Assert.True(player.GetInventory().AddItem(item), "no room for " + prefab);
        return item;
    }

    // The right-click use from the inventory window, then 60 frames (1.2 s, past the equip time).
    internal static void Use(Player player, ItemDrop.ItemData item, Inventory from = null)
    {
        player.UseItem(from ?? player.GetInventory(), item, true);
        EngineLoop.Run(60);
    }

    // Drops a stack in front of the player and picks it up, as the game does, then runs a frame.
    internal static void PickUp(Player player, string prefab, int stack)
    {
        var drop = ItemDrop.DropItem(Game.NewItem(prefab, stack), stack, player.transform.position, Quaternion.identity);
        Assert.True(player.Pickup(drop.gameObject));
        EngineLoop.Frame();
    }

    // Keys held for one frame, then let go.
    internal static void Press(params KeyCode[] keys)
    {
        ZInput.Press(keys);
        EngineLoop.Frame();
        ZInput.Release(keys);
        EngineLoop.Frame();
    }

    internal static bool Logged(string text) { lock (Log) return Log.Exists(line => line.Contains(text)); }

    // Runs a static method of this assembly ("Class.Method") in a process of its own; its output.
    internal static string RunAlone(string method)
    {
        var start = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\" " + method)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, method + " failed:\n" + output.Result + errors.Result);
        return output.Result;
    }
}
