// Stand-in for the game's executable: everything that touches the mod loader sits here, so that without the loader
// (--no-loader) its assemblies are never loaded into the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AscentGame;

internal static class LoaderBridge
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Boot(List<string> mods, bool startMods) => AshLoader.Loader.Boot(mods, startMods);

    /// <summary>The loader starting a copy of the mod (a second start in the same process).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Start(Type mod) =>
        mod.GetMethod("StartFromLoader").Invoke(null, new object[] { AshLoader.Loader.SpecFor("renrimex.mining", "Deep Veins", "RenriMex Mod Loader", Console.WriteLine) });

    /// <summary>The loader's settings window and its capability broker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Run(string[] a)
    {
        switch (a[0])
        {
            case "settings":
                foreach (string line in AshLoader.Loader.SettingsLines()) Console.WriteLine("  " + line);
                break;
            case "set":
                Console.WriteLine(AshLoader.Loader.Set(a[1], a[2]));
                break;
            default:
                object v = AshLoader.Loader.Capability(a[1]);
                Console.WriteLine($"  {a[1]} = " + (v is System.Collections.IDictionary d
                    ? "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => $"{k}: {d[k]}")) + "}"
                    : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
                break;
        }
    }
}
