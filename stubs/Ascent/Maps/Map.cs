// Stand-in for the game's (Ascent) maps: tiles on levels 3 world units high, terrain heights, entities and orders.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Dec;
using Godot;

namespace Ascent.Maps;

public class MapData : IRecordable
{
    public ulong Seed;
    public BiomeDec Biome;
    public Vector3I Bounds;

    public void Record(Recorder recorder)
    {
        recorder.Record(ref Seed, "Seed");
        recorder.Record(ref Biome, "Biome");
        recorder.Record(ref Bounds, "Bounds");
    }
}

public class TileData
{
    public Vector3I Position;
    internal readonly List<Entity> entities = new();
    public IEnumerable<Entity> EntitiesOnTile => entities;
    public TerrainDec CurrentTerrain;
}

public class FogOfWar { public bool IsEnabled = true; }

public class OrderManager
{
    private readonly Map map;
    public OrderManager(Map map) { this.map = map; }
    public IEnumerable<Entity> GetEntitiesWith(OrderDec order) => map.GetSpawnedEntities<Entity>().Where(e => e.Order == order);
}

public class Map : IRecordable
{
    public MapData Data = new();
    public OrderManager OrderManager { get; }
    public FogOfWar FogOfWar { get; } = new();
    private int[] heights;
    private List<Entity> entities = new();
    private readonly Dictionary<Vector3I, TileData> tiles = new();
    private Dictionary<Entity, Dictionary<FactionDec, Agent>> reservations;

    public Map() { OrderManager = new OrderManager(this); }

    internal void SetHeights(int[,] h)
    {
        heights = new int[Data.Bounds.X * Data.Bounds.Z];
        for (int x = 0; x < Data.Bounds.X; x++)
            for (int z = 0; z < Data.Bounds.Z; z++)
                heights[x * Data.Bounds.Z + z] = h[z, x];
    }

    public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity => entities.OfType<T>().ToList();

    public bool PositionInBounds(Vector3I p) =>
        p.X >= 0 && p.Y >= 0 && p.Z >= 0 && p.X < Data.Bounds.X && p.Y < Data.Bounds.Y && p.Z < Data.Bounds.Z;

    public TileData GetTileAt(Vector3I p)
    {
        if (!PositionInBounds(p)) return null;
        if (!tiles.TryGetValue(p, out TileData t))
            tiles[p] = t = new TileData { Position = p, CurrentTerrain = GetTerrainHeightAtPosition(p.X, p.Z) == p.Y ? Data.Biome?.Terrain : null };
        return t;
    }

    /// <summary>The ground level at a column; negative where there is no ground.</summary>
    public int GetTerrainHeightAtPosition(int x, int z) =>
        x < 0 || z < 0 || x >= Data.Bounds.X || z >= Data.Bounds.Z || heights == null ? -1 : heights[x * Data.Bounds.Z + z];

    /// <summary>Whether something solid other than the agent stands on the tile.</summary>
    public bool Blocked(Vector3I p, Entity except = null) =>
        GetTileAt(p)?.entities.Any(e => e != except && e is not Agent && e is not Item && e is not Door && (e.Dec?.Blocks ?? false)) ?? false;

    internal void Register(Entity e)
    {
        if (!entities.Contains(e)) entities.Add(e);
        foreach (Vector3I t in e.GetOccupiedTiles()) GetTileAt(t)?.entities.Add(e);
    }

    internal void Unregister(Entity e)
    {
        entities.Remove(e);
        foreach (Vector3I t in e.GetOccupiedTiles()) GetTileAt(t)?.entities.Remove(e);
    }

    internal IEnumerable<Entity> All => entities;

    public void Record(Recorder recorder)
    {
        recorder.Record(ref Data, "Data");
        recorder.Record(ref heights, "Heights");
        recorder.Shared().Record(ref entities, "Entities");
        if (recorder.Mode == RecorderMode.Write) reservations = ReservationManager.Held;
        recorder.Shared().Record(ref reservations, "Reservations");
    }

    /// <summary>Puts loaded entities back on their tiles.</summary>
    internal void AfterLoad()
    {
        var loaded = entities.ToList();
        entities.Clear();
        foreach (Entity e in loaded) e.Restore(this);
        ReservationManager.Restore(reservations);
        reservations = null;
        foreach (Agent a in loaded.OfType<Agent>()) a.AfterLoad();
    }
}

public class Pathfinder
{
    public enum PathEndBehavior { TargetTouch, Adjacent, ClosestAdjacentAccessible }

    private readonly Agent agent;
    public Pathfinder(Agent agent) { this.agent = agent; }

    /// <summary>Whether the path search finds a walk to the target: onto its tile, or to a tile beside it where a solid target stops the walk short (as every end behaviour does).</summary>
    public bool IsPathReachable(Vector3 target, PathEndBehavior end) => agent.Map != null && PathTo(target) != null;

    /// <summary>The tile centres to walk through to the target's tile, round anything solid (four ways, breadth first); empty when the agent stands on or beside it, null when there is no way.</summary>
    internal List<Vector3> PathTo(Vector3 target)
    {
        Map map = agent.Map;
        Vector3I a = agent.PositionWorld.ToMapSpace(), t = target.ToMapSpace();
        (int, int) from = (a.X, a.Z), to = (t.X, t.Z);
        var back = new Dictionary<(int, int), (int, int)> { [from] = from };
        var open = new Queue<(int x, int z)>(new[] { from });
        while (open.Count > 0)
        {
            var c = open.Dequeue();
            if (c == to || c == from && Math.Abs(a.X - t.X) <= 1 && Math.Abs(a.Z - t.Z) <= 1)
            {
                var path = new List<Vector3>();
                for (var p = back[c]; p != from; p = back[p]) path.Insert(0, new Vector3I(p.Item1, map.GetTerrainHeightAtPosition(p.Item1, p.Item2), p.Item2).ToWorldSpace());
                return path;
            }
            foreach (var n in new[] { (c.x + 1, c.z), (c.x - 1, c.z), (c.x, c.z + 1), (c.x, c.z - 1) })
            {
                int h = map.GetTerrainHeightAtPosition(n.Item1, n.Item2);
                if (h < 0 || back.ContainsKey(n) || (n != to && map.Blocked(new Vector3I(n.Item1, h, n.Item2), agent))) continue;
                back[n] = c;
                open.Enqueue(n);
            }
        }
        return null;
    }

    /// <summary>How close a walk comes to its target: onto a free spot, beside anything solid.</summary>
    internal float StopDistance(Vector3 target, PathEndBehavior end) =>
        end == PathEndBehavior.ClosestAdjacentAccessible && !agent.Map.Blocked(target.ToMapSpace(), agent) ? 0f : 1f;
}

public static class VectorExtensions
{
    public static Vector3 ToWorldSpace(this Vector3I tile) => new(tile.X, tile.Y * 3f, tile.Z);
    public static Vector3I ToMapSpace(this Vector3 v) => new(Mathf.RoundToInt(v.X), Mathf.RoundToInt(v.Y / 3f), Mathf.RoundToInt(v.Z));

    /// <summary>A world direction in the frame of the given basis, normalized.</summary>
    public static Vector3 ToLocalSpaceNormalized(this Vector3 v, Basis basis) => (basis.Inverse() * v).Normalized();
}
