using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;

namespace AshMining;

/// <summary>Dig mode with a drag: drag across cliff faces to queue every mineable
/// cliff block on the dragged tiles. Queued blocks are destroyed a few at a time
/// by Drain, which drops their harvest.</summary>
sealed class CliffPick : MouseModeDrag
{
    /// <summary>
    /// Most queued blocks handled per Drain call. Skipped entries count toward this too, because
    /// the continue still runs the loop increment.
    /// </summary>
    const int PerTick = 6;

    /// <summary>
    /// Static, so one queue is shared by drags and MineMarkedNow, and it persists between calls.
    /// </summary>
    static readonly Queue<Entity> Pending = new();

    static bool Mineable(Entity e) => e.Dec?.DecName == "Cliff" && e.HasComponent<MineableComp>();

    protected override TileValidity ValidateTile(TileData tile) =>
        tile != null && tile.EntitiesOnTile.Any(Mineable) ? TileValidity.Ok : TileValidity.None;

    protected override void OnDragApply(IEnumerable<TileData> tilesToApply)
    {
        int n = MineNow(tilesToApply.Where(t => t != null).SelectMany(t => t.EntitiesOnTile.Where(Mineable)));
        CliffMine.Log($"pick: {n} cliff blocks queued");
    }

    /// <summary>Queues every mineable entity on the active map that carries the
    /// mine order.</summary>
    internal static void MineMarkedNow()
    {
        var map = World.Active?.ActiveMap;
        if (map == null) return;
        int n = MineNow(map.GetSpawnedEntities<Entity>().Where(e => e.Order == OrderDecOf.Mine && e.HasComponent<MineableComp>()));
        CliffMine.Log($"mine marked: {n} blocks queued");
    }

    internal static int MineNow(IEnumerable<Entity> targets)
    {
        int n = 0;
        // Targets are copied to a list before enqueueing. A block already pending is neither
        // queued twice nor counted.
        foreach (var b in targets.ToList())
            if (!Pending.Contains(b)) { Pending.Enqueue(b); n++; }
        return n;
    }

    internal static void Drain()
    {
        for (int done = 0; done < PerTick && Pending.Count > 0; done++)
        {
            var b = Pending.Dequeue();
            // Blocks destroyed since queuing, or without MineableComp, are dropped with no
            // harvest.
            if (b.IsDestroyed || !b.TryGetComponent<MineableComp>(out var mc)) continue;
            var props = b.GetComponent<MineableComp>().MineableProps;
            EntitySpawner.DestroyDeferred(b);
            foreach (var kv in props.Harvest)
            {
                var item = (Item)kv.Key.MakeEntity();
                // Each harvest entry spawns one stack; an entry valued 3 gives one stack of 3.
                item.StackCount = kv.Value;
                EntitySpawner.SpawnDeferred(item, b.Map, b.PositionWorld);
            }
            // Only Cliff blocks roll for stone. MineMarkedNow can queue other mineables.
            if (b.Dec?.DecName == "Cliff") CliffMine.StoneLottery(b);
        }
    }
}
