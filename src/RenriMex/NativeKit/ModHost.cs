using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RenriMex.NativeKit;

/// <summary>A setting's current value, read through the host each time.</summary>
public interface ISetting
{
    double Number { get; }
    bool Bool { get; }
}

/// <summary>What the host hands back for a mod's save data: whether the save had any, and the text.</summary>
public sealed class SaveLoad
{
    public SaveLoad(bool existed, string data)
    {
        Existed = existed;
        Data = data;
    }

    public bool Existed { get; }
    public string Data { get; }
}

/// <summary>Settings and the broker.</summary>
public interface IModHost
{
    ISetting AddSlider(string key, string label, double min, double max, double def, bool whole, string description, Action changed);
    ISetting AddToggle(string key, string label, bool def, string description, Action changed);

    /// <summary>
    /// Publishes "owner.name@version": <paramref name="get"/> is read every
    /// <paramref name="refreshTicks"/> frames; a value <paramref name="valid"/> refuses, or whose
    /// number falls outside min..max (NaN: no bound), is not published.
    /// </summary>
    void PublishCapability<T>(string owner, string name, int version, Func<T> get, T fallback, Func<T, bool> valid,
        string description, Func<T, double> toNumber, double min, double max, int refreshTicks);
}

/// <summary>The route, save data, events, the schedule and the dev menu.</summary>
public interface IModHost2 : IModHost
{
    string Route { get; }
    void RegisterSaveData(string modId, int version, Func<string> save, Action<SaveLoad> load);
    void Subscribe(string eventName, Action<object> handler);
    void ScheduleEvery(int ticks, Action action);
    void AddDevCommand(string category, string label, Action action);
}

/// <summary>
/// The loader v5 contract: each member is served by the delegate the loader puts into the spec.
/// A key the spec lacks is logged once and its member does nothing (a setting keeps its default);
/// <see cref="Subscribe"/> throws <see cref="NotSupportedException"/> instead.
/// </summary>
public class DelegateHost : IModHost2
{
    private readonly Dictionary<string, object> _spec;
    private readonly Action<string> _log;
    private readonly HashSet<string> _missing = [];

    public DelegateHost(Dictionary<string, object> spec, Action<string> log)
    {
        _spec = spec ?? [];
        _log = log;
    }

    public string Route => _spec.TryGetValue("route", out var r) && r is string s ? s : "RenriMex Mod Loader";

    public ISetting AddSlider(string key, string label, double min, double max, double def, bool whole, string description, Action changed)
    {
        var read = Get<Func<string, string, double, double, double, bool, string, Action, Func<double>>>("addSlider")
            ?.Invoke(key, label, min, max, def, whole, description, changed);
        return new Setting(read ?? (() => def), null);
    }

    public ISetting AddToggle(string key, string label, bool def, string description, Action changed)
    {
        var read = Get<Func<string, string, bool, string, Action, Func<bool>>>("addToggle")
            ?.Invoke(key, label, def, description, changed);
        return new Setting(null, read ?? (() => def));
    }

    public void PublishCapability<T>(string owner, string name, int version, Func<T> get, T fallback, Func<T, bool> valid,
        string description, Func<T, double> toNumber, double min, double max, int refreshTicks)
    {
        // The spec's delegates are typed on object, so the mod's typed ones are wrapped.
        Get<Action<string, string, int, Func<object>, object, Func<object, bool>, string, Func<object, double>, double, double, int>>("publishCapability")
            ?.Invoke(owner, name, version, get == null ? null : () => get(), fallback,
                valid == null ? null : o => o is T t && valid(t), description,
                toNumber == null ? null : o => toNumber((T)o), min, max, refreshTicks);
    }

    public void RegisterSaveData(string modId, int version, Func<string> save, Action<SaveLoad> load)
    {
        Get<Action<string, int, Func<string>, Action<bool, string>>>("registerSaveData")
            ?.Invoke(modId, version, save, (existed, data) => load(new SaveLoad(existed, data)));
    }

    public void Subscribe(string eventName, Action<object> handler)
    {
        var subscribe = _spec.TryGetValue("subscribe", out var d) ? d as Action<string, Action<object>> : null;
        if (subscribe == null) throw new NotSupportedException($"the {Route} has no events (wanted '{eventName}').");
        subscribe(eventName, handler);
    }

    public void ScheduleEvery(int ticks, Action action) => Get<Action<int, Action>>("scheduleEvery")?.Invoke(ticks, action);

    public void AddDevCommand(string category, string label, Action action)
        => Get<Action<string, string, Action>>("addDevCommand")?.Invoke(category, label, action);

    private T Get<T>(string key) where T : Delegate
    {
        if (_spec.TryGetValue(key, out var d) && d is T t) return t;
        if (_missing.Add(key)) _log?.Invoke($"the host ({Route}) does not offer '{key}': skipped.");
        return null;
    }

    private sealed class Setting : ISetting
    {
        private readonly Func<double> _number;
        private readonly Func<bool> _flag;

        public Setting(Func<double> number, Func<bool> flag)
        {
            _number = number;
            _flag = flag;
        }

        public double Number => _number != null ? _number() : _flag() ? 1 : 0;
        public bool Bool => _flag != null ? _flag() : _number() != 0;
    }
}

/// <summary>
/// The statically-compiled route: reaches the running loader through reflection only (its
/// <c>AshLoader.Loader.SpecFor</c>) and serves the same contract as <see cref="DelegateHost"/>.
/// With no loader running it logs so and serves nothing but the route.
/// </summary>
public sealed class NativeHost : DelegateHost
{
    public NativeHost(string modId, string route, Action<string> log, string displayName)
        : base(Reach(modId, route, log, displayName), log) { }

    private static Dictionary<string, object> Reach(string modId, string route, Action<string> log, string displayName)
    {
        try
        {
            var loader = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AshLoader")
                ?.GetType("AshLoader.Loader", false);
            var specFor = loader?.GetMethod("SpecFor", BindingFlags.Public | BindingFlags.Static);
            if (specFor?.Invoke(null, [modId, displayName, route, log]) is Dictionary<string, object> spec)
            {
                spec["route"] = route;
                return spec;
            }
            log?.Invoke($"the RenriMex Mod Loader is not running: {displayName} gets no settings, save data or dev commands.");
        }
        catch (Exception e)
        {
            log?.Invoke("the RenriMex Mod Loader could not be reached: " + (e.InnerException ?? e).Message);
        }
        return new() { ["route"] = route };
    }
}
