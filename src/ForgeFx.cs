using System;
using System.Linq;
using System.Reflection;
using Ascent.Maps;
using Godot;

namespace AshMining;

/// <summary>
/// Draws the forge's fire and speaks to the Effects mod (AshEffects.Api) by reflection: if it is installed its real effects run;
/// if not the forge just shows its pieces. Every call goes through a path that catches.
/// </summary>
internal static class ForgeFx
{
    /// <summary>The places a forge works.</summary>
    private static readonly Vector3 Anvil = new(1.76f, 1.14f, 0.386f);
    private static readonly Vector3 Stack = new(0.2f, 4.05f, 1.6f);
    private static readonly Vector3 Door = new(0.26f, 0.96f, 0.14f);
    private static readonly Vector3 Port = new(-1.52f, 1.95f, -0.2f);
    private static readonly Vector3[] Arcs = { new(-1.24f, 1.82f, 0.28f), new(-1.8f, 1.82f, 0.28f), new(-1.52f, 1.82f, 0.76f) };
    private static readonly Vector3 Mould = new(-1.078f, 0.5f, -1.227f);

    /// <summary>
    /// Same test as Ready. While the Effects mod is missing, at most one assembly scan runs every
    /// five seconds, however often this is called.
    /// </summary>
    internal static bool Up(double now) => Ready(now);

    private static MethodInfo? _sparks, _standing, _set, _move, _end;
    private static bool _looked;
    private static double _lookedAt;

    private static bool Ready(double now)
    {
        // _standing is stored last, and only once all five methods are found, so a non-null value
        // means every other handle can be invoked.
        if (_standing is not null) return true;
        // The Effects mod comes and goes while the game runs, so a miss is not final: someone switching it on later has to
        // see the forge use it, and a miss is cheap (one reflection pass every five seconds).
        if (_looked && now - _lookedAt < 5) return false;
        _looked = true;
        _lookedAt = now;
        try
        {
            // The first loaded assembly that defines AshEffects.Api is used. Assemblies without it
            // return null here rather than throw.
            var api = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("AshEffects.Api", false))
                .FirstOrDefault(t => t is not null);
            if (api is null) return false;
            _sparks = api.GetMethod("Sparks", BindingFlags.Static | BindingFlags.Public);
            _set = api.GetMethod("Set", BindingFlags.Static | BindingFlags.Public);
            _move = api.GetMethod("Move", BindingFlags.Static | BindingFlags.Public);
            _end = api.GetMethod("End", BindingFlags.Static | BindingFlags.Public);
            var standing = api.GetMethod("Standing", BindingFlags.Static | BindingFlags.Public);
            // It is all or nothing. A partial API leaves _standing null, so every caller keeps
            // treating the mod as absent.
            if (_sparks is null || _set is null || _move is null || _end is null || standing is null)
            {
                MiningMod.Log("forge effects: this Effects mod has no machine effects (an older build)");
                return false;
            }
            _standing = standing;
            MiningMod.Log("forge effects: drawn by the Effects mod");
            return true;
        }
        catch (Exception ex) { MiningMod.Log("forge effects: " + ex.Message); return false; }
    }

    /// <summary>One machine's standing effect; the handle is what Switch and Stop take.</summary>
    internal static object? Stand(Map map, string kind, Vector3 at, float scale)
    {
        // If Ready has not succeeded, _standing is null and the exception lands in the catch, so
        // callers get a null handle.
        try { return _standing!.Invoke(null, new object?[] { map, kind, at, scale }); }
        catch { return null; }
    }

    internal static void Switch(object? handle, bool on)
    {
        try { if (handle != null) _set!.Invoke(null, new object?[] { handle, on }); }
        catch { }
    }

    /// <summary>A one-off sparking at a place (the anvil, where the hammer lands).</summary>
    internal static void Burst(Map map, Vector3 at, float scale)
    {
        try { _sparks!.Invoke(null, new object?[] { map, at, scale }); }
        catch { }
    }

    internal static void Stop(object? handle)
    {
        try { if (handle != null) _end!.Invoke(null, new object?[] { handle }); }
        catch { }
    }

    /// <summary>
    /// Drives a machine's effects: smoke, heat, arcing, the pour and the flue follow the working level, sparks land with the
    /// hammer, and the electrodes hum. Nothing is made until the machine first works.
    /// </summary>
    internal static void Tick(Set s, Ascent.Entities.Entity forge, Node3D node, double now, double level, double hammerDown, bool pours)
    {
        // Ready comes before any effect handle is touched, because every Invoke below relies on
        // it.
        if (s == null || forge == null || node == null || !GodotObject.IsInstanceValid(node) || !Ready(now)) return;
        var map = forge.Map;
        if (map == null) return;
        try
        {
            var at = node.GlobalTransform;
            if (!s.Made)
            {
                // An idle forge creates no effects at all. The set is made on the first tick where
                // the working level reaches 0.02.
                if (level < 0.02) return;
                // Each effect's place is turned from forge-local to world space once, at creation.
                // Only the arc is moved again later.
                s.Smoke = _standing!.Invoke(null, new object?[] { map, "smoke", at * Stack, 1f });
                s.Heat = _standing.Invoke(null, new object?[] { map, "heat", at * Door, 1.15f });
                s.Arcs = _standing.Invoke(null, new object?[] { map, "arc", at * Arcs[0], 1f });
                s.Pour = _standing.Invoke(null, new object?[] { map, "pour", at * Mould, 1f });
                s.Flue = _standing.Invoke(null, new object?[] { map, "flue", at * Port, 1f });
                s.Made = true;
            }
            // The effects switch on at rising levels: smoke and heat above 0.25, flue above 0.4
            // and arcs above 0.6.
            _set!.Invoke(null, new object?[] { s.Smoke, level > 0.25 });
            _set.Invoke(null, new object?[] { s.Heat, level > 0.25 });
            _set.Invoke(null, new object?[] { s.Arcs, level > 0.6 });
            if (level > 0.6 && now >= s.NextArc)
            {
                // The arc jumps between the electrodes: the next one, or back a step rather than the same place, for a moment each.
                s.NextArc = now + 0.12 + GD.Randf() * 0.25;
                // Adding 1 or 2 modulo the three electrodes never lands on the same place. For
                // example, from 0 it goes to 1 or 2, and +2 means one step back.
                s.ArcAt = (s.ArcAt + 1 + (int)(GD.Randi() % 2)) % Arcs.Length;
                _move!.Invoke(null, new object?[] { s.Arcs, at * Arcs[s.ArcAt] });
            }
            _set!.Invoke(null, new object?[] { s.Pour, pours });
            _set.Invoke(null, new object?[] { s.Flue, level > 0.4 });
            // Sparks and a blow each time the hammer comes down on the anvil.
            if (level > 0.4 && hammerDown >= 0.97 && s.LastDown < 0.97 && s.LastDown > 0.05)
            {
                _sparks!.Invoke(null, new object?[] { map, at * Anvil, 0.8f });
                Sounds.Shot(at * Anvil, 1f, "forge_hammer_1", "forge_hammer_2", "forge_hammer_3");
            }
            s.LastDown = hammerDown;
            if (s.Hum == null) s.Hum = new Sounds.Loop("forge_arc_hum", at * Arcs[0], 4f);
            // The hum is silent up to level 0.6, then rises linearly from 0.4 to 1. For example,
            // level 0.8 gives 0.4 + 0.6 * 0.5 = 0.7.
            s.Hum.Set(level > 0.6 ? 0.4 + 0.6 * (level - 0.6) / 0.4 : 0);
            // Once, as the pour starts.
            if (pours && !s.WasPouring) Sounds.Shot(at * Mould, 1f, "forge_pour");
            s.WasPouring = pours;
        }
        // A reload mid-tick can dispose what this touches, so failures here are logged rather than thrown.
        catch (Exception ex) { MiningMod.Log("forge effects: " + (ex.InnerException?.Message ?? ex.Message)); }
    }

    /// <summary>Takes a machine's effects away.</summary>
    internal static void End(Set s)
    {
        // The hum is freed even when the effects were never made, because it is not tied to Made.
        s?.Hum?.Free();
        if (s != null) s.Hum = null;
        if (s == null || !s.Made || _end is null) return;
        foreach (var h in new[] { s.Smoke, s.Heat, s.Arcs, s.Pour, s.Flue })
        {
            try { if (h != null) _end.Invoke(null, new object?[] { h }); }
            catch { }
        }
        // Clearing Made lets a later Tick build a fresh set if the forge works again.
        s.Made = false;
    }

    internal sealed class Set
    {
        public object? Smoke, Heat, Arcs, Pour, Flue;
        public bool Made, WasPouring;
        public double LastDown;
        public double NextArc;
        public int ArcAt;
        public Sounds.Loop? Hum;
    }
}
