// Stand-in for part of BepInEx 5 (its logging), written for this project's tests and example.
// Log sources raise events; every source in Logger.Sources hands its events to every listener
// in Logger.Listeners. The host decides which listeners there are.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Error = 2,
    Warning = 4,
    Info = 16,
    Debug = 32,
}

public interface ILogSource
{
    string SourceName { get; }

    event EventHandler<LogEventArgs> LogEvent;
}

public interface ILogListener : IDisposable
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ILogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }

    public LogLevel Level { get; }

    public ILogSource Source { get; }

    public override string ToString()
    {
        return "[" + Level + ":" + Source?.SourceName + "] " + Data;
    }
}

public static class Logger
{
    private static readonly List<ILogListener> listeners = new List<ILogListener>();
    private static ManualLogSource own;

    // Empty at start; the host adds the listeners it wants.
    public static ICollection<ILogListener> Listeners => listeners;

    public static ICollection<ILogSource> Sources { get; } = new SourceList();

    public static ManualLogSource CreateLogSource(string sourceName)
    {
        var source = new ManualLogSource(sourceName);
        Sources.Add(source);
        return source;
    }

    // The "BepInEx" source used by the chainloader and the config files.
    internal static ManualLogSource Own
    {
        get
        {
            if (own == null || !Sources.Contains(own))
            {
                own = CreateLogSource("BepInEx");
            }
            return own;
        }
    }

    private static void Pass(object sender, LogEventArgs eventArgs)
    {
        // A copy, so a listener may add or remove listeners while it is called.
        foreach (var listener in listeners.ToArray())
        {
            listener.LogEvent(sender, eventArgs);
        }
    }

    // Subscribes to a source when it is added and lets go of it when it is removed.
    private sealed class SourceList : Collection<ILogSource>
    {
        protected override void InsertItem(int index, ILogSource item)
        {
            if (item == null || Contains(item))
            {
                return;
            }
            item.LogEvent += Pass;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, ILogSource item)
        {
            this[index].LogEvent -= Pass;
            item.LogEvent += Pass;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].LogEvent -= Pass;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                item.LogEvent -= Pass;
            }
            base.ClearItems();
        }
    }
}

public class ManualLogSource : ILogSource, IDisposable
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public event EventHandler<LogEventArgs> LogEvent;

    public void Log(LogLevel level, object data)
    {
        LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
    }

    public void LogError(object data) => Log(LogLevel.Error, data);

    public void LogWarning(object data) => Log(LogLevel.Warning, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void LogDebug(object data) => Log(LogLevel.Debug, data);

    public void Dispose()
    {
        Logger.Sources.Remove(this);
    }
}

// Writes each event as one line, to the console stream when one is open, else to standard output.
public class ConsoleLogListener : ILogListener
{
    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        var writer = ConsoleManager.ConsoleActive ? ConsoleManager.ConsoleStream : Console.Out;
        var level = eventArgs.Level.ToString().PadRight(7);
        writer.WriteLine("[" + level + ":" + eventArgs.Source?.SourceName + "] " + eventArgs.Data);
        writer.Flush();
    }

    public void Dispose()
    {
    }
}
