// Stand-in for part of the Unity engine: Time, the frame loop (EngineLoop, this stand-in's own),
// PlayerPrefs, Resources, Debug, KeyCode, HideFlags. Written for this project's tests
// and example.
using System;
using System.Collections.Generic;

namespace UnityEngine;

// Clocks of the frame loop. Only EngineLoop moves them.
public static class Time
{
    private static double now;
    private static double unscaledNow;
    private static double realNow;

    public static float time => (float)now;
    public static float unscaledTime => (float)unscaledNow;
    public static float realtimeSinceStartup => (float)realNow;
    public static float deltaTime { get; private set; }
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;

    // The clocks add the decimal value of the step (0.02f counts as 0.02), so that whole seconds
    // come out whole.
    internal static void Advance(float seconds)
    {
        double step = Exact(seconds);
        frameCount++;
        deltaTime = seconds * timeScale;
        now += step * Exact(timeScale);
        unscaledNow += step;
        realNow += step;
    }

    internal static void AdvanceRealtime(float seconds)
    {
        realNow += Exact(seconds);
    }

    private static double Exact(float value) => (double)(decimal)value;
}

// The engine's frame loop, driven by the host or a test: each frame moves the clocks, then runs
// FixedUpdate, Update and LateUpdate on every awake, enabled script of an active object.
public static class EngineLoop
{
    private static readonly string[] Phases = { "FixedUpdate", "Update", "LateUpdate" };

    // Seconds per frame.
    public static float DeltaTime { get; set; } = 0.02f;

    public static void Frame()
    {
        Time.Advance(DeltaTime);
        var behaviours = Registry.Behaviours();
        foreach (var behaviour in behaviours)
        {
            if (Runs(behaviour))
            {
                Start(behaviour);
            }
        }
        foreach (var phase in Phases)
        {
            foreach (var behaviour in behaviours)
            {
                if (!Runs(behaviour) || !Lifecycle.Has(behaviour, phase))
                {
                    continue;
                }
                Start(behaviour);
                if (Runs(behaviour))
                {
                    Lifecycle.Log(Lifecycle.Call(behaviour, phase));
                }
            }
        }
    }

    public static void Run(int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Frame();
        }
    }

    // As many frames as cover the given seconds of DeltaTime.
    public static void RunSeconds(float seconds)
    {
        Run(Math.Max(0, (int)Math.Ceiling(seconds / DeltaTime - 1e-4)));
    }

    // Moves only Time.realtimeSinceStartup, as a stall of the real clock would.
    public static void AdvanceRealtime(float seconds)
    {
        Time.AdvanceRealtime(seconds);
    }

    private static bool Runs(MonoBehaviour behaviour)
    {
        return !behaviour.m_Destroyed && !behaviour.m_Dying && behaviour.m_Awoken && behaviour.m_Enabled
            && behaviour.m_GameObject != null && behaviour.m_GameObject.activeInHierarchy;
    }

    private static void Start(MonoBehaviour behaviour)
    {
        if (!behaviour.m_Started)
        {
            behaviour.m_Started = true;
            Lifecycle.Log(Lifecycle.Call(behaviour, "Start"));
        }
    }
}

// Kept in memory for the life of the process.
public static class PlayerPrefs
{
    private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

    public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);

    public static void SetInt(string key, int value) => Set(key, value);

    public static void Save()
    {
    }

    // A value stored under another type reads as the default.
    private static T Get<T>(string key, T defaultValue)
    {
        lock (values)
        {
            return values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
        }
    }

    private static void Set(string key, object value)
    {
        lock (values)
        {
            values[key] = value;
        }
    }
}

public static class Resources
{
    // Every live object of the type, active or not, assets included.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Registry.All<T>().ToArray();
}

// Messages go to standard error.
public static class Debug
{
    public static void LogWarning(object message) => Write("Warning: ", message);
    public static void LogError(object message) => Write("Error: ", message);

    public static void LogException(Exception exception)
    {
        Console.Error.WriteLine("Exception: " + exception);
    }

    private static void Write(string level, object message)
    {
        Console.Error.WriteLine(level + (message ?? "Null"));
    }
}

public class UnityException : Exception
{
    public UnityException(string message) : base(message)
    {
    }
}

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = DontSaveInEditor | DontSaveInBuild | DontUnloadUnusedAsset,
    HideAndDontSave = HideInHierarchy | DontSave | NotEditable,
}

// Keys by the engine's names. Printable keys carry their ASCII code, so Alpha0..Alpha9 follow
// one another.
public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Clear = 12,
    Return = 13,
    Pause = 19,
    Escape = 27,
    Space = 32,
    Exclaim = 33,
    DoubleQuote = 34,
    Hash = 35,
    Dollar = 36,
    Percent = 37,
    Ampersand = 38,
    Quote = 39,
    LeftParen = 40,
    RightParen = 41,
    Asterisk = 42,
    Plus = 43,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Alpha0 = 48,
    Alpha1 = 49,
    Alpha2 = 50,
    Alpha3 = 51,
    Alpha4 = 52,
    Alpha5 = 53,
    Alpha6 = 54,
    Alpha7 = 55,
    Alpha8 = 56,
    Alpha9 = 57,
    Colon = 58,
    Semicolon = 59,
    Less = 60,
    Greater = 62,
    Question = 63,
    At = 64,
    LeftBracket = 91,
    Backslash = 92,
    RightBracket = 93,
    Caret = 94,
    Underscore = 95,
    BackQuote = 96,
    A = 97,
    B,
    C,
    D,
    E,
    F,
    G,
    H,
    I,
    J,
    K,
    L,
    M,
    N,
    O,
    P,
    Q,
    R,
    S,
    T,
    U,
    V,
    W,
    X,
    Y,
    Z,
    LeftCurlyBracket = 123,
    Pipe = 124,
    RightCurlyBracket = 125,
    Tilde = 126,
    Delete = 127,
    Keypad0 = 256,
    Keypad1,
    Keypad2,
    Keypad3,
    Keypad4,
    Keypad5,
    Keypad6,
    Keypad7,
    Keypad8,
    Keypad9,
    KeypadPeriod,
    KeypadDivide,
    KeypadMultiply,
    KeypadMinus,
    KeypadPlus,
    KeypadEnter,
    KeypadEquals,
    UpArrow,
    DownArrow,
    RightArrow,
    LeftArrow,
    Insert,
    Home,
    End,
    PageUp,
    PageDown,
    F1,
    F2,
    F3,
    F4,
    F5,
    F6,
    F7,
    F8,
    F9,
    F10,
    F11,
    F12,
    F13,
    F14,
    F15,
    Numlock = 300,
    CapsLock,
    ScrollLock,
    RightShift,
    LeftShift,
    RightControl,
    LeftControl,
    RightAlt,
    LeftAlt,
    RightCommand,
    LeftCommand,
    LeftWindows,
    RightWindows,
    AltGr,
    Help = 315,
    Print,
    SysReq,
    Break,
    Menu,
    Mouse0 = 323,
    Mouse1,
    Mouse2,
    Mouse3,
    Mouse4,
    Mouse5,
    Mouse6,
}
