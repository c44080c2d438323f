// Stand-in for part of BepInEx 5 (plug-in base class, attributes and paths), written for this
// project's tests and example.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        // A version that does not parse is kept as null.
        this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
    }

    public string GUID { get; }

    public string Name { get; }

    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        SoftDependency = 2,
    }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags)
    {
        this.DependencyGUID = DependencyGUID;
    }

    public string DependencyGUID { get; }
}

// Where the loader keeps its files. The host sets the root; by default it lies under the temp folder.
public static class Paths
{
    private static string root;

    public static string BepInExRootPath => root ??= Path.Combine(Path.GetTempPath(), "BepInEx-standin");

    // Made when first asked for.
    public static string ConfigPath
    {
        get
        {
            var path = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static void SetRoot(string dir)
    {
        root = Path.GetFullPath(dir);
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // Runs when the component is created, so Logger, Config and Info are set before Awake.
    protected BaseUnityPlugin()
    {
        var metadata = GetType().GetCustomAttribute<BepInPlugin>();
        if (metadata == null)
        {
            throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no [BepInPlugin] attribute.");
        }

        // The chainloader's entry when it is loading this plug-in, else one of our own.
        if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) && info.TypeName == GetType().FullName
            && info.Instance == null)
        {
            Info = info;
        }
        else
        {
            Info = PluginInfo.For(GetType());
        }
        Info.Instance = this;

        Logger = Logging.Logger.CreateLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
    }

    public PluginInfo Info { get; }

    public ConfigFile Config { get; }

    protected ManualLogSource Logger { get; }
}
