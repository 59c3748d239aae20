// Stand-in for the game's (Ascent) deferred spawner: spawns and destroys asked for during a frame happen at its end.
using System.Collections.Generic;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities;

public static class EntitySpawner
{
    private static readonly List<(Entity e, Map map, Vector3 at)> spawns = new();
    private static readonly List<Entity> destroys = new();

    public static void SpawnDeferred(Entity entity, Map map, Vector3 position, bool snap = true) => spawns.Add((entity, map, position));
    public static void DestroyDeferred(Entity entity) => destroys.Add(entity);

    /// <summary>Run by the game at the end of each frame.</summary>
    public static void Flush()
    {
        var d = destroys.ToArray();
        destroys.Clear();
        foreach (Entity e in d) e.Destroy();
        var s = spawns.ToArray();
        spawns.Clear();
        foreach (var (e, map, at) in s)
            if (map != null && !e.IsDestroyed) e.Spawn(map, at, e.Rotation);
    }

    public static void Clear() { spawns.Clear(); destroys.Clear(); }
}
