using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using AscentGame;
using Xunit;

namespace DeepVeins.Tests;

/// <summary>
/// One game process for every test: booted once through the loader, as the executable does, with the console's
/// output kept so a test reads what its own commands printed.
/// </summary>
public static class Host
{
    private static readonly StringBuilder Out = new();
    private static bool _booted;

    /// <summary>The mod's types resolve to the copy in the mod folder, the one the loader loads.</summary>
    [ModuleInitializer]
    internal static void FindTheMod() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        new AssemblyName(e.Name).Name == "DeepVeins" ? Assembly.LoadFrom(Path.Combine(GameConsole.FindModFolder(), "Assemblies", "DeepVeins.dll")) : null;

    public static string Boot()
    {
        if (_booted) return Out.ToString();
        _booted = true;
        Environment.SetEnvironmentVariable("ASHLOADER_HOME", Directory.CreateTempSubdirectory("dv-tests").FullName);
        Console.SetOut(new StringWriter(Out));
        GameConsole.Boot(Array.Empty<string>());
        return Out.ToString();
    }

    /// <summary>Runs console commands and returns what they printed.</summary>
    public static string Run(params string[] lines)
    {
        Boot();
        int from = Out.Length;
        foreach (string line in lines) GameConsole.Execute(line);
        return Out.ToString(from, Out.Length - from);
    }

    public static string[] Lines(string text, string containing) =>
        text.Split('\n').Where(l => l.Contains(containing)).ToArray();
}

[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection { }
