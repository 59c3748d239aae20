using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Dec;
using Godot;

namespace AshMining;

/// <summary>
/// Cave-ins: a cliff block dug out from under more rock leaves an opening that may come down. The
/// wider the unsupported span, the likelier; a support beam beside it holds it. What comes down
/// is a fresh cliff block, marked ore again where it lies in a seam, and it hurts whoever stands there.
/// </summary>
internal static class CaveIns
{
    internal const string BeamName = "AshSupportBeam";
    /// <summary>Chance per check (every 10 ticks) for each tile of unsupported span.</summary>
    private const double ChancePerSpan = 0.002;
    /// <summary>Checks between the warning and the fall of a forced cave-in (two seconds).</summary>
    private const int WarningChecks = 12;
    private const float Blow = 45f;

    /// <summary>Scales every chance; the lab's caverate sets it.</summary>
    internal static double RateScale = 1.0;

    private static readonly HashSet<Vector3I> Pending = new();
    private static readonly Dictionary<Vector3I, int> Warned = new();
    private static readonly Random Rng = new();
    private static int _collapses;

    internal static IEnumerable<Vector3I> PendingTiles => Pending.ToList();

    internal static bool IsBeam(Dec.Dec dec) => dec?.DecName == BeamName;

    private static EntityDec Cliff => Database<EntityDec>.Get("Cliff");

    private static Vector3I Tile(Entity e) => e.PositionWorld.ToMapSpace();

    private static bool CliffAt(Map map, Vector3I p) => map.GetTileAt(p)?.EntitiesOnTile.Any(e => e.Dec == Cliff && !e.IsDestroyed) ?? false;

    /// <summary>Air at that level: on the map, at or above the ground, and no cliff block there.</summary>
    private static bool Open(Map map, Vector3I p) =>
        map.PositionInBounds(p) && map.GetTerrainHeightAtPosition(p.X, p.Z) is int g && g >= 0 && g <= p.Y && !CliffAt(map, p);

    /// <summary>Cliff blocks on higher levels of the column stand over the opening.</summary>
    private static bool RockAbove(Map map, Vector3I p)
    {
        for (int y = p.Y + 1; y < map.Data.Bounds.Y; y++)
            if (CliffAt(map, new Vector3I(p.X, y, p.Z))) return true;
        return false;
    }

    /// <summary>A beam on the opening's tile or right beside it, on its level.</summary>
    private static bool Held(Map map, Vector3I p) =>
        map.GetSpawnedEntities<Entity>().Any(e => IsBeam(e.Dec) && Tile(e).Y == p.Y
            && Math.Abs(Tile(e).X - p.X) <= 1 && Math.Abs(Tile(e).Z - p.Z) <= 1);

    /// <summary>The open tiles in a row along X through the opening, with rock above and no beam.</summary>
    private static int Span(Map map, Vector3I p)
    {
        int span = 1;
        foreach (int dx in new[] { 1, -1 })
            for (var q = new Vector3I(p.X + dx, p.Y, p.Z); Open(map, q) && RockAbove(map, q) && !Held(map, q); q.X += dx)
                span++;
        return span;
    }

    internal static void Mined(Entity block)
    {
        Map map = block?.Map;
        if (map == null || block.Dec != Cliff) return;
        Vector3I at = Tile(block);
        if (RockAbove(map, at) && !Held(map, at) && Pending.Add(at))
            MiningMod.Log($"[cave-in] the rock over {at} is unsupported: set a support beam beside it");
    }

    internal static void Tick(Map map)
    {
        if (map == null) return;
        foreach (var (at, left) in Warned.ToList())
        {
            if (left > 1) Warned[at] = left - 1;
            else { Warned.Remove(at); Now(map, at); }
        }
        foreach (Vector3I at in Pending.ToList())
        {
            if (Warned.ContainsKey(at)) continue;
            if (!RockAbove(map, at) || Held(map, at)) { Pending.Remove(at); continue; }
            if (Rng.NextDouble() < ChancePerSpan * Span(map, at) * RateScale) Now(map, at);
        }
    }

    /// <summary>The rock above comes down at once.</summary>
    internal static void Now(Map map, Vector3I at)
    {
        Pending.Remove(at);
        Warned.Remove(at);
        if (map == null || Cliff == null || CliffAt(map, at)) return;
        Entity block = Cliff.MakeEntity();
        block.Spawn(map, at.ToWorldSpace(), Vector3.Zero, true);
        CliffMine.Relay(block);
        _collapses++;
        var hurt = new List<string>();
        foreach (Human h in map.GetSpawnedEntities<Human>().Where(h => Tile(h) == at && !h.Health.IsDead))
        {
            h.Health.TakeDamage(Blow, "Torso", "cave-in");
            h.Health.TakeDamage(Blow / 2, "Head", "cave-in");
            hurt.Add(h.ShortNameOrLabel + (h.Health.IsDead ? " (killed)" : $" ({h.Health.CurrentHealth:0} health left)"));
        }
        MiningMod.Log($"[cave-in] the rock came down at {at}" + (hurt.Count > 0 ? ": " + string.Join(", ", hurt) + " caught under it" : "."));
    }

    /// <summary>These openings come down after a short warning.</summary>
    internal static void Force(Map map, IEnumerable<Vector3I> tiles)
    {
        foreach (Vector3I at in tiles)
        {
            Warned[at] = WarningChecks;
            MiningMod.Log($"[cave-in] the rock over {at} groans: it is coming down");
        }
    }

    internal static string ReachEast(Map map, Vector3I from)
    {
        int open = 0, under = 0;
        var q = new Vector3I(from.X, from.Y, from.Z);
        for (; Open(map, q); q.X++)
        {
            open++;
            if (RockAbove(map, q)) under++;
        }
        return $"{open} open tile(s) east of {from} at level {from.Y}, {under} under rock, " + (map.PositionInBounds(q) ? $"closed at {q}" : "to the map's edge");
    }

    internal static string Report(Map map)
    {
        int beams = map?.GetSpawnedEntities<Entity>().Count(e => IsBeam(e.Dec)) ?? 0;
        return $"cave-ins: {Pending.Count} opening(s) pending"
            + (map == null || Pending.Count == 0 ? "" : " [" + string.Join(" ", Pending.Select(p => $"{p} span {Span(map, p)}")) + "]")
            + $", {beams} beam(s), {_collapses} collapse(s) so far, rate x{RateScale:0.##}";
    }

    internal static void Restore(Vector3I at) => Pending.Add(at);

    internal static void Forget()
    {
        Pending.Clear();
        Warned.Clear();
        _collapses = 0;
    }
}
