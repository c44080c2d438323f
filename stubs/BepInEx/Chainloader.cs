// Stand-in for part of BepInEx 5 (the chainloader and its plug-in records), written for this
// project's tests and example. The host names the plug-in types; nothing is searched on disk.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap;

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }

    public IEnumerable<BepInDependency> Dependencies { get; internal set; }

    public BaseUnityPlugin Instance { get; internal set; }

    public string TypeName { get; internal set; }

    internal Type Type { get; set; }

    public override string ToString()
    {
        return Metadata.Name + " " + Metadata.Version;
    }

    // Reads the attributes of a plug-in type; null when it has no [BepInPlugin].
    internal static PluginInfo For(Type type)
    {
        var metadata = type.GetCustomAttribute<BepInPlugin>();
        if (metadata == null)
        {
            return null;
        }
        return new PluginInfo
        {
            Metadata = metadata,
            Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
            TypeName = type.FullName,
            Type = type,
        };
    }
}

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    // The one object all plug-ins live on.
    public static GameObject ManagerObject { get; private set; }

    // The host's entry point: loads the given plug-in types onto the manager object.
    public static void Start(params Type[] pluginTypes)
    {
        var log = Logging.Logger.Own;

        // Every plug-in is listed before any of them wakes, so each can see the others.
        var batch = new List<PluginInfo>();
        foreach (var type in pluginTypes ?? Array.Empty<Type>())
        {
            var info = type == null ? null : PluginInfo.For(type);
            if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
            {
                log.LogError("Skipping " + type?.FullName + ": not a BaseUnityPlugin with [BepInPlugin].");
                continue;
            }
            if (PluginInfos.ContainsKey(info.Metadata.GUID))
            {
                log.LogWarning("Skipping [" + info + "]: a plug-in with GUID " + info.Metadata.GUID + " is already loaded.");
                continue;
            }
            PluginInfos[info.Metadata.GUID] = info;
            batch.Add(info);
        }

        var order = Order(batch);

        if (ManagerObject == null)
        {
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }

        foreach (var info in order)
        {
            log.LogInfo("Loading [" + info + "]");
            try
            {
                // The constructor sets Logger and Config; Awake runs inside AddComponent.
                var plugin = ManagerObject.AddComponent(info.Type) as BaseUnityPlugin;
                if (plugin != null)
                {
                    info.Instance = plugin;
                }
            }
            catch (Exception error)
            {
                if (error is TargetInvocationException && error.InnerException != null)
                {
                    error = error.InnerException;
                }
                log.LogError("Error loading [" + info + "]: " + error);
            }
        }
    }

    // The host's way out: destroys the manager object (each plug-in's OnDestroy runs) and forgets the plug-ins.
    public static void Stop()
    {
        try
        {
            if (ManagerObject != null)
            {
                UnityEngine.Object.DestroyImmediate(ManagerObject);
            }
        }
        catch (Exception error)
        {
            Logging.Logger.Own.LogError("Error while unloading the plug-ins: " + error);
        }
        ManagerObject = null;
        PluginInfos.Clear();
    }

    // Dependencies present in the batch come first; otherwise the given order is kept.
    private static List<PluginInfo> Order(List<PluginInfo> batch)
    {
        var byGuid = batch.ToDictionary(info => info.Metadata.GUID);
        var order = new List<PluginInfo>();
        var done = new HashSet<string>();
        var visiting = new HashSet<string>();

        void Visit(PluginInfo info)
        {
            var guid = info.Metadata.GUID;
            if (done.Contains(guid))
            {
                return;
            }
            // A cycle is left in the given order.
            if (!visiting.Add(guid))
            {
                return;
            }
            foreach (var dependency in info.Dependencies)
            {
                if (byGuid.TryGetValue(dependency.DependencyGUID, out var other))
                {
                    Visit(other);
                }
            }
            visiting.Remove(guid);
            if (done.Add(guid))
            {
                order.Add(info);
            }
        }

        foreach (var info in batch)
        {
            Visit(info);
        }
        return order;
    }
}
