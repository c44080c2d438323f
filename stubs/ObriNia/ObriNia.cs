// Stand-in for the maker's shared hub library (namespace ObriNia), written for this project's tests
// and example from the plug-in's calls: the hub's mod report and its console command, once-only
// warnings, and prefab registration in the scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ObriNia;

// One mod's rows in the report.
public sealed class HubTable
{
    internal readonly List<KeyValuePair<string, string>> Rows = new List<KeyValuePair<string, string>>();

    public void Note(string label, string text) => Rows.Add(new KeyValuePair<string, string>(label, text));
    public void Count(string label, int have, int total) => Rows.Add(new KeyValuePair<string, string>(label, have + " of " + total));
}

// The mods that report to the hub, each with the callback that fills its table.
public static class HubMod
{
    internal sealed class Entry
    {
        internal string Name;
        internal Action<HubTable> Report;
    }

    internal static readonly List<Entry> Mods = new List<Entry>();

    public static void Register(BaseUnityPlugin plugin, string name, ManualLogSource log, Action<HubTable> report)
    {
        Mods.RemoveAll(m => m.Name == name);
        Mods.Add(new Entry { Name = name, Report = report });
    }
}

// The hub's console command: it asks every registered mod for its table and prints the block to the
// game's console and the log; the printed block is kept in AppDomain data for other assemblies.
public static class ModReport
{
    public const string Command = "obrinia";
    private const string ConsoleKey = "ObriNia.Hub.Console.v1";
    private static ManualLogSource log;

    public static void RegisterCommand()
    {
        if (Terminal.commands.ContainsKey(Command)) return;
        new Terminal.ConsoleCommand(Command, "Shows the report of every ObriNia mod.", args => Print(args.Context));
    }

    public static string Print(Terminal terminal)
    {
        var text = new StringBuilder();
        foreach (var mod in HubMod.Mods)
        {
            var table = new HubTable();
            try
            {
                mod.Report(table);
            }
            catch (Exception error)
            {
                table.Note("Report", "failed: " + error.Message);
            }
            text.Append(mod.Name).Append('\n');
            foreach (var row in table.Rows)
            {
                text.Append("  ").Append(row.Key).Append(' ').Append(new string('.', Math.Max(2, 24 - row.Key.Length))).Append(' ').Append(row.Value).Append('\n');
            }
        }
        var block = text.ToString().TrimEnd('\n');
        foreach (var line in block.Split('\n'))
        {
            terminal.AddString(line);
        }
        (log ??= Logger.CreateLogSource("ObriNia")).LogInfo("\n" + block);
        if (!(AppDomain.CurrentDomain.GetData(ConsoleKey) is Dictionary<string, object> shared))
        {
            shared = new Dictionary<string, object>();
            AppDomain.CurrentDomain.SetData(ConsoleKey, shared);
        }
        shared["printed"] = block;
        return block;
    }
}

// Warnings that are written once per key, however often they happen.
public static class LogLimit
{
    private static readonly HashSet<string> warned = new HashSet<string>();

    public static void Warn(ManualLogSource log, string key, string message)
    {
        if (warned.Add(key)) log.LogWarning(message);
    }
}

public static class Prefabs
{
    // Makes the scene know a prefab by its name, as it knows its own.
    public static void RegisterScene(ZNetScene scene, GameObject prefab)
    {
        if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}
