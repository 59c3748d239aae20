using System;
using System.Collections.Generic;
using System.Linq;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshMining;

/// <summary>
/// AMC-2: in-world, minable ORE VEINS, built on the engine's own mining data model rather than an overlay:
/// <list type="bullet">
/// <item>A vein is a <see cref="RockDec"/> with a <see cref="MineableComp"/>, spawned as a
///   <see cref="StaticEntity"/>.</item>
/// <item>The recorded total comes from the engine's own yield: once <c>Progress</c> reaches <c>TimeToMine</c>,
///   the vein's <c>MineableProps.Harvest[Steel]</c> is credited.</item>
/// </list>
/// </summary>
internal static class OreVeins
{
    /// <summary>The vein's <c>RockDec</c> name.</summary>
    internal const string VeinDecName = "AshOreVein";
    /// <summary>
    /// The ??= cache only holds a found dec, so a failed lookup is retried on every access until
    /// the dec exists.
    /// </summary>
    private static RockDec? _veinDec;
    internal static RockDec? VeinDec => _veinDec ??= Database<RockDec>.Get(VeinDecName);

    /// <summary>AMC-10c: the LARGE boulder.</summary>
    internal const string LargeVeinDecName = "AshOreVeinLarge";
    private static RockDec? _largeVeinDec;
    internal static RockDec? LargeVeinDec => _largeVeinDec ??= Database<RockDec>.Get(LargeVeinDecName);

    /// <summary>AMC-10e: ore-quality grades — LEAN, COMMON (the regular vein), RICH.</summary>
    internal const string LeanVeinDecName = "AshOreVeinLean";
    private static RockDec? _leanVeinDec;
    internal static RockDec? LeanVeinDec => _leanVeinDec ??= Database<RockDec>.Get(LeanVeinDecName);

    internal const string RichVeinDecName = "AshOreVeinRich";
    private static RockDec? _richVeinDec;
    internal static RockDec? RichVeinDec => _richVeinDec ??= Database<RockDec>.Get(RichVeinDecName);

    /// <summary>Is this dec any mod vein grade (what <see cref="RemainingCells"/> counts)?</summary>
    internal static bool IsVein(Dec.Dec? dec) =>
        dec != null && (dec == VeinDec || dec == LargeVeinDec || dec == LeanVeinDec || dec == RichVeinDec);

    /// <summary>The anchor for test spots: the first colonist on the map.</summary>
    internal static Human? PlayerAnchor()
    {
        Map? map = World.Active?.ActiveMap;
        // Only a colonist of the player faction can be the anchor. Null here makes every spawn
        // helper log and return.
        return map?.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Faction == FactionDecOf.Player);
    }

    /// <summary>Unmined mod-vein cells left anywhere on the active map.</summary>
    internal static int RemainingCells()
    {
        Map? map = World.Active?.ActiveMap;
        if (map == null)
        {
            return 0;
        }
        int n = 0;
        // Each vein entity counts as one cell, whatever its grade, including the large boulder.
        foreach (StaticEntity? se in map.GetSpawnedEntities<StaticEntity>())
        {
            if (IsVein(se.Dec))
            {
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// AMC-10: a seam — the <see cref="Cluster"/> offsets from the anchor, each cell shifted by
    /// <c>SeamOffsets</c> and turned by <c>CellRotation</c> from <see cref="OreWorldgen"/>.
    /// </summary>
    internal static void SpawnClusterNearAnchor()
    {
        try
        {
            Map? map = World.Active?.ActiveMap;
            Human? anchor = PlayerAnchor();
            RockDec? veinDec = VeinDec;
            if (map == null || anchor == null)
            {
                MiningMod.Log("[vein] no map/colonist.");
                return;
            }
            if (veinDec == null)
            {
                MiningMod.Log("[vein] AshOreVein dec MISSING — the mod's Decs/ didn't load (check the loader log).");
                return;
            }
            Vector3I center = anchor.PositionWorld.ToMapSpace();
            // The cells are built first so SeamOffsets gets the whole seam; offs[i] is then paired
            // with cells[i] by index.
            List<Vector3I> cells = Cluster.Select(o => center + o).ToList();
            Vector3[] offs = OreWorldgen.SeamOffsets(cells);
            int n = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                // As in the grade spawner, n counts only the entities that were actually spawned.
                if (veinDec.MakeEntity() is StaticEntity e)
                {
                    // Each cell is placed at its grid position plus its seam offset, turned by a
                    // rotation that depends only on its X and Z.
                    e.Spawn(map, cells[i].ToWorldSpace() + offs[i], OreWorldgen.CellRotation(cells[i].X, cells[i].Z));
                    n++;
                }
            }
            MiningMod.Log(
                $"[vein] spawned {n} ore-vein cells near {center}. Assign a miner (Mining work type) and dig them out.");
        }
        catch (Exception ex)
        {
            MiningMod.Log("[vein] spawn failed: " + ex);
        }
    }

    /// <summary>
    /// AMC-10e eval spot: one seam per grade, each row 4 tiles further along z — lean → common → rich.
    /// Mine one of each to compare the yield.
    /// </summary>
    internal static void SpawnAllGradesNearAnchor()
    {
        try
        {
            Map? map = World.Active?.ActiveMap;
            Human? anchor = PlayerAnchor();
            if (map == null || anchor == null)
            {
                MiningMod.Log("[vein] no map/colonist.");
                return;
            }
            (RockDec? dec, string tag, int count)[] spots =
            {
                (LeanVeinDec, "lean", 2), (VeinDec, "common", 5), (RichVeinDec, "rich", 7)
            };
            Vector3I center = anchor.PositionWorld.ToMapSpace();
            // Rows start at z offsets 0, 4 and 8. For example, common with count 5 gives x offsets
            // 3,3,4,4,5 and row offsets 0,1,0,1,0 on its row.
            int row = 0, total = 0;
            foreach ((RockDec? dec, string tag, int count) in spots)
            {
                if (dec == null)
                {
                    MiningMod.Log($"[vein] {tag} dec MISSING — Decs/ didn't load (check the loader log).");
                    // The row still advances for a missing grade, so the grades that did load keep
                    // their usual places.
                    row += 4;
                    continue;
                }
                // Two cells deep per column, starting 3 tiles east of the anchor.
                List<Vector3I> cells = Enumerable.Range(0, count)
                    .Select(i => center + new Vector3I(3 + i / 2, 0, row + i % 2)).ToList();
                Vector3[] offs = OreWorldgen.SeamOffsets(cells);
                int cellN = 0;
                for (int i = 0; i < cells.Count; i++)
                {
                    // A dec whose entity is not a StaticEntity is skipped, so cellN and total
                    // count only the cells actually spawned.
                    if (dec.MakeEntity() is StaticEntity e)
                    {
                        e.Spawn(map, cells[i].ToWorldSpace() + offs[i],
                            OreWorldgen.CellRotation(cells[i].X, cells[i].Z));
                        cellN++;
                        total++;
                    }
                }
                MiningMod.Log($"[vein] {tag}: {cellN} cell(s).");
                row += 4;
            }
            MiningMod.Log($"[vein] spawned {total} cell(s) as three seams (lean → common → rich, nearest first). " +
                          "Look at them, then mine one of each and compare the Steel.");
        }
        catch (Exception ex)
        {
            MiningMod.Log("[vein] grade spawn failed: " + ex);
        }
    }

    /// <summary>
    /// AMC-10c eval spot: ONE large boulder, placed 4 tiles east of the anchor. Same mining path as the cells;
    /// the yield comes from its own <c>MineableProps.Harvest</c>.
    /// </summary>
    internal static void SpawnLargeNearAnchor()
    {
        try
        {
            Map? map = World.Active?.ActiveMap;
            Human? anchor = PlayerAnchor();
            RockDec? largeDec = LargeVeinDec;
            if (map == null || anchor == null)
            {
                MiningMod.Log("[vein] no map/colonist.");
                return;
            }
            if (largeDec == null)
            {
                MiningMod.Log("[vein] AshOreVeinLarge dec MISSING — the mod's Decs/ didn't load (check the loader log).");
                return;
            }
            // The anchor tile is four tiles east of the colonist, which is inside the x range of 3
            // to 5 used by the seam spots.
            Vector3I center = anchor.PositionWorld.ToMapSpace() + new Vector3I(4, 0, 0);
            // The spawn stops and logs if MakeEntity does not yield a StaticEntity.
            if (largeDec.MakeEntity() is not StaticEntity e)
            {
                MiningMod.Log("[vein] large boulder MakeEntity failed.");
                return;
            }
            // The large boulder is spawned with no seam offset or rotation, unlike the cells.
            e.Spawn(map, center.ToWorldSpace());
            MiningMod.Log(
                $"[vein] spawned a LARGE ore boulder at {center} — rich and slow to mine (stands alone, never a " +
                "cluster). Assign a miner and dig it out to see the yield.");
        }
        catch (Exception ex)
        {
            MiningMod.Log("[vein] large spawn failed: " + ex);
        }
    }

    /// <summary>Offsets from the anchor for the test seam: two rows east of it.</summary>
    private static readonly Vector3I[] Cluster =
        { new(3, 0, 0), new(4, 0, 0), new(5, 0, 0), new(3, 0, 1), new(4, 0, 1) };

    /// <summary>
    /// THE recorder: after a toil ticks, a completed mod vein credits its own <c>Harvest[Steel]</c>.
    /// </summary>
    [GamePatch(typeof(ToilMine), nameof(ToilMine.DoWork))]
    internal static class Patch_ToilMine_DoWork
    {
        private static void Postfix(bool __result, Entity? ___target, ToilMine __instance)
        {
            // Any exception is caught and logged, so a failure in the recorder never propagates
            // out of the postfix.
            try
            {
                // Only a DoWork call that returned true with a target can credit a yield; every
                // other call returns before anything is recorded.
                if (!__result || ___target == null)
                {
                    return;
                }
                if (!IsVein(___target.Dec))
                {
                    return;
                }
                // A vein dec without a MineableComp has no TimeToMine or Harvest to read, so it is
                // skipped silently.
                if (!___target.TryGetComponent<MineableComp>(out MineableComp mine))
                {
                    return;
                }
                // The completion tick only: Progress has reached TimeToMine.
                if (__instance.Progress < mine.MineableProps.TimeToMine)
                {
                    return;
                }
                // Steel is looked up on each completion. A vein whose Harvest has no Steel entry
                // credits nothing and logs nothing.
                ItemDec? steel = Database<ItemDec>.Get("Steel");
                if (steel != null && mine.MineableProps.Harvest.TryGetValue(steel, out int harvested))
                {
                    // The running total and the timed record are both updated from the same
                    // harvested amount, so they stay in step.
                    MiningState.TotalOreProduced += harvested;
                    MiningState.RecordMined(harvested, MiningState.NowSeconds());
                    // The count shown is one less than RemainingCells, clamped at zero, so it
                    // leaves out the vein whose completion is being logged here.
                    MiningMod.Log($"[vein] +{harvested} Steel mined. Cells still on map: " +
                                  $"{Math.Max(0, RemainingCells() - 1)}. Total: {MiningState.TotalOreProduced}.");
                }
            }
            catch (Exception ex)
            {
                MiningMod.Log("[vein] postfix threw: " + ex);
            }
        }
    }
}
