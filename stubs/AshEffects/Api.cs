// Stand-in for the Effects mod (AshEffects.Api): standing effects and spark bursts on a map, each change to what is drawn printed as one line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Maps;
using Godot;

namespace AshEffects;

public static class Api
{
    private sealed class Effect
    {
        public int Id;
        public Map Map;
        public string Kind;
        public Vector3 At;
        public bool On;
    }

    // The live effects of each map; a map that is gone takes its list with it.
    private static readonly ConditionalWeakTable<Map, List<Effect>> Live = new();
    private static int lastId;

    /// <summary>A standing effect of the kind ("smoke", "heat", "arc", ...) at a place, off until <see cref="Set"/> lights it.</summary>
    public static object Standing(Map map, string kind, Vector3 at, float scale)
    {
        var e = new Effect { Id = ++lastId, Map = map, Kind = kind, At = at };
        Live.GetOrCreateValue(map).Add(e);
        Print(e, $"stands at {Where(at)}, scale {Num(scale)}, off");
        return e;
    }

    public static void Set(object handle, bool on)
    {
        if (handle is not Effect e || e.On == on || !IsLive(e)) return;
        e.On = on;
        Print(e, (on ? "on at " + Where(e.At) : "off") + $" ({Live.GetOrCreateValue(e.Map).Count(x => x.On)} lit on this map)");
    }

    public static void Move(object handle, Vector3 at)
    {
        if (handle is not Effect e || !IsLive(e)) return;
        e.At = at;
        if (e.On) Print(e, "moves to " + Where(at));
    }

    public static void End(object handle)
    {
        if (handle is Effect e && Live.TryGetValue(e.Map, out var list) && list.Remove(e))
            Print(e, e.On ? "ends (was lit)" : "ends");
    }

    public static void Sparks(Map map, Vector3 at, float scale) => Console.WriteLine($"[effects] sparks at {Where(at)}, scale {Num(scale)}");

    private static bool IsLive(Effect e) => Live.TryGetValue(e.Map, out var list) && list.Contains(e);

    private static void Print(Effect e, string what) => Console.WriteLine($"[effects] {e.Kind} #{e.Id} {what}");

    private static string Num(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Where(Vector3 v) => $"({Num(v.X)}, {Num(v.Y)}, {Num(v.Z)})";
}
