using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.NativeKit;

namespace AshMining;

/// <summary>
/// A colony started before Deep Veins 2.0 has only iron. The first time such a colony is seen,
/// with the survey setting on, a few of its natural rocks grow into seams of the new ores —
/// enough titanium for the RenriMex where the rocks allow — only over rocks already there. Once
/// per colony (MiningState.Surveyed, saved with it); a colony whose map the mod made counts as surveyed.
/// </summary>
internal static class Survey
{
    private static System.WeakReference<World> _seen;
    // Maps the mod's worldgen had made when the last world closed: one made since is the colony now in play.
    private static int _mapsAtClose;

    internal static void Install(IModHost2 host)
    {
        // One tick binds the mining state to the world in play, then surveys it if it is new to us.
        host.ScheduleEvery(30, () => { MiningState.WatchWorld(); Tick(); });
        host.Subscribe("WorldClosed", _ => _mapsAtClose = OreWorldgen.MapsGenerated);
        MiningMod.Log("[survey] installed: old colonies are surveyed once, " + (MiningTunables.Survey ? "on" : "off") + " in the settings.");
    }

    private static void Tick()
    {
        World world = World.Active;
        if (world?.HomeMap == null || (_seen != null && _seen.TryGetTarget(out World seen) && ReferenceEquals(seen, world))) return;
        _seen = new System.WeakReference<World>(world);
        if (OreWorldgen.MapsGenerated != _mapsAtClose) MiningState.Surveyed = true;
        _mapsAtClose = OreWorldgen.MapsGenerated;
        if (MiningState.Surveyed || !MiningTunables.Survey) return;
        Run(world.HomeMap);
    }

    /// <summary>Grows the new ores' seams over the map's rocks, unless it already holds an ore other than iron.</summary>
    internal static void Run(Map map)
    {
        if (map.GetSpawnedEntities<StaticEntity>().Any(e => OreTable.TryGet(e.Dec, out var o, out _) && o.Name != "Iron")) return;
        var rocks = map.GetSpawnedEntities<Rock>().Where(r => !OreVeins.IsVein(r.Dec))
            .OrderBy(r => OreWorldgen.Unit(r.PositionWorld.ToMapSpace().X, r.PositionWorld.ToMapSpace().Z, (uint)map.Data.Seed)).ToList();
        var grown = new List<string>();
        // Titanium goes first, so the other ores' seams cannot take the rocks its guarantee needs.
        foreach (OreTable.Ore ore in OreTable.All.Where(o => o.Name != "Iron" && !o.RichOnly).OrderBy(o => o.Name != "Titanium"))
        {
            RockDec vein = OreTable.Vein(ore.Name, "common");
            if (vein == null) continue;
            int cells = 0;
            // Titanium keeps growing seams until it reaches the guarantee; every other ore gets one.
            do cells += Grow(map, rocks, vein);
            while (ore.Name == "Titanium" && rocks.Count > 0 && cells * OreWorldgen.YieldPerCell(vein) < OreWorldgen.GuaranteedOre);
            if (cells > 0) grown.Add($"{ore.Name} {cells} cell(s), {cells * OreWorldgen.YieldPerCell(vein)} ore");
        }
        MiningState.Surveyed = true;
        string what = grown.Count == 0 ? "no rocks to grow seams over" : string.Join(", ", grown);
        MiningMod.Log("[survey] this colony predates Deep Veins 2.0: its rocks were surveyed for the new ores — " + what + ".");
        DialogMaker.MakeTextBoxWithConfirm("Deep Veins: survey",
            "Your miners surveyed the rocks around the colony and found seams of the new ores: " + what + ".", () => { });
    }

    /// <summary>The first rock left and the rocks nearest it, up to a common seam, become the vein where they stood.</summary>
    private static int Grow(Map map, List<Rock> rocks, RockDec vein)
    {
        if (rocks.Count == 0) return 0;
        Vector3I seed = rocks[0].PositionWorld.ToMapSpace();
        var seam = rocks.OrderBy(r => r.PositionWorld.DistanceSquaredTo(rocks[0].PositionWorld))
            .Take(OreWorldgen.SeamSize("common", seed.X, seed.Z)).Where(r => r.PositionWorld.DistanceTo(rocks[0].PositionWorld) <= 4f).ToList();
        foreach (Rock rock in seam)
        {
            rocks.Remove(rock);
            var cell = (StaticEntity)vein.MakeEntity();
            Vector3 at = rock.PositionWorld, rot = rock.Rotation;
            rock.Destroy();
            cell.Spawn(map, at, rot, true);
        }
        return seam.Count;
    }
}
