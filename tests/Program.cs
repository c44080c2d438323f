// The entry point for a case that runs in a process of its own (Host.RunAlone): it calls the named
// static method of this assembly; an exception fails the process.
using System;
using System.Reflection;

namespace AdvancedEquipment.Tests;

public static class Program
{
    public static int Main(string[] args)
    {
        var dot = args[0].LastIndexOf('.');
        var type = typeof(Program).Assembly.GetType("AdvancedEquipment.Tests." + args[0].Substring(0, dot), true);
        try
        {
            type.GetMethod(args[0].Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return 0;
        }
        catch (TargetInvocationException error)
        {
            Console.Error.WriteLine(error.InnerException);
            return 1;
        }
    }
}
