// Stand-in for part of BepInEx 5 (its console manager), written for this project's tests and example.
// There is no console window here: the host opens the "console" by handing over a TextWriter.
// The plug-in finds these members by reflection, by name, so the names must stay as they are.
using System;
using System.IO;

namespace BepInEx;

public static class ConsoleManager
{
    public static bool ConsoleActive => ConsoleStream != null;

    public static TextWriter ConsoleStream { get; private set; }

    // The host's switch: log lines and colour escapes go to this writer (standard output when null).
    public static void CreateConsole(TextWriter stream = null)
    {
        ConsoleStream = stream ?? Console.Out;
    }

    // Writes the ANSI escape for the colour; does nothing while no console is open.
    public static void SetConsoleColor(ConsoleColor color)
    {
        var stream = ConsoleStream;
        if (stream == null)
        {
            return;
        }
        stream.Write("\x1b[" + AnsiCode(color) + "m");
    }

    private static int AnsiCode(ConsoleColor color)
    {
        switch (color)
        {
            case ConsoleColor.Black: return 30;
            case ConsoleColor.DarkRed: return 31;
            case ConsoleColor.DarkGreen: return 32;
            case ConsoleColor.DarkYellow: return 33;
            case ConsoleColor.DarkBlue: return 34;
            case ConsoleColor.DarkMagenta: return 35;
            case ConsoleColor.DarkCyan: return 36;
            case ConsoleColor.Gray: return 37;
            case ConsoleColor.DarkGray: return 90;
            case ConsoleColor.Red: return 91;
            case ConsoleColor.Green: return 92;
            case ConsoleColor.Yellow: return 93;
            case ConsoleColor.Blue: return 94;
            case ConsoleColor.Magenta: return 95;
            case ConsoleColor.Cyan: return 96;
            default: return 97;
        }
    }
}
