// Stand-in for the RenriMex Mod Loader (AshLoader): boots the mod folders and hands each mod the loader v5 spec of its services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent;

namespace AshLoader;

public static partial class Loader
{
    private const string LoaderRoute = "RenriMex Mod Loader";
    private static bool hooked;

    /// <summary>Loads each mod folder (decs, assets, assemblies), then, if asked, starts every mod found in them.</summary>
    public static void Boot(IEnumerable<string> modFolders, bool startMods)
    {
        // The loader's Harmony copy is in the process from here on.
        Say("RenriMex Mod Loader up, Harmony copy " + typeof(HarmonyLib.Harmony).Assembly.GetName().Name + " loaded.");
        Hook();
        var starts = new List<(MethodInfo Start, string Id, string Name)>();
        foreach (string folder in modFolders)
        {
            var (id, name) = About(folder);
            ModHooks.ModFolders.Add(folder);
            Godot.ResourceLoader.Mount(id, Path.Combine(folder, "Assets"));
            string dir = Path.Combine(folder, "Assemblies");
            string[] dlls = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.dll") : [];
            foreach (var assembly in dlls.Order(StringComparer.Ordinal).Select(LoadOnce).Where(a => a != null))
            {
                if (!startMods) continue;
                foreach (var type in Types(assembly))
                {
                    var start = type.GetMethod("StartFromLoader", BindingFlags.Public | BindingFlags.Static, null, [typeof(Dictionary<string, object>)], null);
                    if (start != null && start.ReturnType == typeof(void)) starts.Add((start, id, name));
                }
            }
            Say($"mod folder {folder}: {name} ({id})");
        }
        // Every folder is loaded before the first mod starts, so a mod may use another's assemblies.
        foreach (var (start, id, name) in starts)
        {
            try { start.Invoke(null, [SpecFor(id, name, LoaderRoute, Console.WriteLine)]); }
            catch (TargetInvocationException e) { Say($"{name} failed to start: {e.InnerException}"); }
        }
    }

    /// <summary>The loader v5 spec: the services of this loader for one mod, as plain delegates.</summary>
    public static Dictionary<string, object> SpecFor(string modId, string displayName, string route, Action<string> log)
    {
        Hook();
        var say = log ?? Console.WriteLine;
        Action<string> report = m => say($"[loader] {displayName ?? modId}: {m}");
        return new()
        {
            ["route"] = route,
            ["addSlider"] = new Func<string, string, double, double, double, bool, string, Action, Func<double>>(
                (key, label, min, max, def, whole, _, changed) =>
                {
                    var s = AddSetting(new Setting { Key = key, Label = label, Min = min, Max = max, Whole = whole, Changed = changed, Log = report }, def);
                    return () => s.Value;
                }),
            ["addToggle"] = new Func<string, string, bool, string, Action, Func<bool>>(
                (key, label, def, _, changed) =>
                {
                    var s = AddSetting(new Setting { Key = key, Label = label, Min = 0, Max = 1, Toggle = true, Changed = changed, Log = report }, def ? 1 : 0);
                    return () => s.Value != 0;
                }),
            ["publishCapability"] = new Action<string, string, int, Func<object>, object, Func<object, bool>, string, Func<object, double>, double, double, int>(
                (owner, name, version, get, fallback, valid, _, toNumber, min, max, refreshTicks) =>
                    Capabilities[$"{owner}.{name}@{version}"] = new Published
                    {
                        Id = $"{owner}.{name}@{version}", Get = get, Value = fallback, Valid = valid, ToNumber = toNumber,
                        Min = min, Max = max, Every = Math.Max(1, refreshTicks), Log = report,
                    }),
            ["registerSaveData"] = new Action<string, int, Func<string>, Action<bool, string>>(
                (id, version, save, load) => SaveData[id] = (version, save, load, report)),
            ["subscribe"] = new Action<string, Action<object>>((eventName, handler) =>
            {
                if (eventName != "WorldClosed") throw new NotSupportedException($"the loader has no event '{eventName}'");
                ClosedHandlers.Add((handler, report));
            }),
            ["scheduleEvery"] = new Action<int, Action>((ticks, action) => Schedule.Add(new Timer { Every = Math.Max(1, ticks), Run = action, Log = report })),
            ["addDevCommand"] = new Action<string, string, Action>((category, label, action) =>
                Ascent.UI.DevMenu.AddCommand(category, label, () => Guard(action, report, $"dev command '{label}'"))),
        };
    }

    private sealed class Timer
    {
        public int Every, Count;
        public Action Run;
        public Action<string> Log;
    }

    private static readonly List<Timer> Schedule = new();
    private static readonly List<(Action<object> Handler, Action<string> Log)> ClosedHandlers = new();
    private static readonly Dictionary<string, (int Version, Func<string> Save, Action<bool, string> Load, Action<string> Log)> SaveData = new();

    private static void Hook()
    {
        if (hooked) return;
        hooked = true;
        ModHooks.Frame += OnFrame;
        ModHooks.WorldClosed += () => ClosedHandlers.ToList().ForEach(h => Guard(() => h.Handler(null), h.Log, "WorldClosed"));
        ModHooks.Saving += OnSaving;
        ModHooks.Loaded += OnLoaded;
    }

    private static void OnFrame(double delta)
    {
        foreach (var t in Schedule.ToList())
        {
            if (++t.Count < t.Every) continue;
            t.Count = 0;
            Guard(t.Run, t.Log, "scheduled work");
        }
        foreach (var c in Capabilities.Values.ToList())
        {
            if (++c.Count < c.Every) continue;
            c.Count = 0;
            Refresh(c);
        }
    }

    // Each mod's data goes under its id as "v<version>" and a newline, then the mod's own text.
    private static void OnSaving(Dictionary<string, string> data)
    {
        foreach (var (id, s) in SaveData.ToList())
            Guard(() => data[id] = "v" + s.Version + "\n" + s.Save(), s.Log, "saving " + id);
    }

    private static void OnLoaded(Dictionary<string, string> data)
    {
        foreach (var (id, s) in SaveData.ToList())
        {
            if (!data.TryGetValue(id, out string text))
            {
                Guard(() => s.Load(false, null), s.Log, "loading " + id);
                continue;
            }
            int nl = text.IndexOf('\n');
            if (text.StartsWith('v') && nl > 0 && int.TryParse(text.AsSpan(1, nl - 1), out int version))
            {
                text = text[(nl + 1)..];
                if (version > s.Version) s.Log($"the save's {id} data is version {version}, newer than this build's {s.Version}.");
            }
            Guard(() => s.Load(true, text), s.Log, "loading " + id);
        }
    }

    private static void Guard(Action action, Action<string> log, string what)
    {
        try { action(); }
        catch (Exception e) { log($"{what} failed: {e}"); }
    }

    private static void Say(string message) => Console.WriteLine("[loader] " + message);

    /// <summary>The id from About.txt's first line "id=…" (else the folder's name), and its "name=…" line if any.</summary>
    private static (string Id, string Name) About(string folder)
    {
        string file = Path.Combine(folder, "About.txt");
        var lines = File.Exists(file) ? File.ReadAllLines(file) : [];
        string Value(string key) => lines.Select(l => l.Trim()).Where(l => l.StartsWith(key + "=")).Select(l => l[(key.Length + 1)..].Trim()).FirstOrDefault();
        string id = lines.Length > 0 && lines[0].Trim().StartsWith("id=") ? Value("id") : null;
        id = string.IsNullOrEmpty(id) ? Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder))) : id;
        return (id, Value("name") ?? id);
    }

    /// <summary>
    /// An assembly the process already has under that name (0Harmony, or the mod itself when the host references it) is
    /// used as it is, so no second copy is loaded; any other is loaded from the folder.
    /// </summary>
    private static Assembly LoadOnce(string dll)
    {
        try
        {
            var name = AssemblyName.GetAssemblyName(dll);
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(new AssemblyName(name.Name)); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(dll); }
        }
        catch (Exception e)
        {
            Say($"{dll} not loaded: {e.Message}");
            return null;
        }
    }

    private static IEnumerable<Type> Types(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }
}
