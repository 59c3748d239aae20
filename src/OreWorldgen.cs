/*
 * Adds ore to generated maps in two stages. When the game's definitions load, it rewrites every
 * biome's rock table with per-ore, per-grade vein weights. It then hooks the map generator's
 * entity placement. During the rocks-and-plants sweep, each ore seed the generator places grows
 * into a multi-cell seam, and the new spawn requests go into the generator's own list; ordinary
 * one-tile rocks are noted as fallbacks. Static sets shared by every step track placed tiles,
 * reserved neighbours and each cell's jittered spot for the current map. When the sweep ends, a
 * rich seam and a minimum yield of each ore are forced by growing or converting seams, a summary
 * is logged, and all per-map state is cleared. Placement is reproducible because every random
 * value is a hash of tile coordinates and a salt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshMining;

/// <summary>
/// Ore in generated maps. Every biome's rock table gets each ore's lean, common and rich vein,
/// weighted against the biome's own rock. A vein the generator places is a seed that blooms into
/// a seam of neighbouring cells. Each cell sits at a reproducible spot on its own tile and keeps
/// clear of whatever already stands near it. After the rock pass, a map is promised one rich
/// seam and a minimum amount of every ore but the rich-only one.
/// </summary>
internal static class OreWorldgen
{
    /// <summary>
    /// Shares of a biome's own rock weight given to each grade of every ore, before rarity, biome
    /// bias, OreTotalScale and abundance multiply in; with 100 rock and every other factor 1, lean
    /// gets 100 × 0.012 × 0.465 = 0.558 and common gets 0.6045.
    /// </summary>
    internal const double LeanVeinRockShare = 0.012;
    internal const double OreVeinRockShare = 0.013;
    internal const double RichVeinRockShare = 0.005;
    /// <summary>
    /// Share of rock weight for scrap, split evenly across all scrap heap decs, so with 100 rock
    /// and two heaps each gets 0.3.
    /// </summary>
    internal const double ScrapHeapRockShare = 0.006;
    internal const double OreTotalScale = 0.465;
    /// <summary>
    /// Rock weight assumed for a biome whose table has no rock of its own, so ore weights can be
    /// computed against it and coverage scaled down to match.
    /// </summary>
    internal const double OutcropVirtualRock = 100d;
    /// <summary>
    /// Minimum yield per ore that GuaranteeEveryOre aims for, counted as harvest items summed over
    /// every cell of every seam of that ore (see SeamYield).
    /// </summary>
    internal const int GuaranteedOre = 75;

    /// <summary>
    /// At most this many extra seams are forced per ore per map.
    /// </summary>
    private const int GuaranteeAttempts = 3;
    /// <summary>
    /// A forced seam's origin must differ from every other guaranteed origin by at least this many
    /// tiles on X or on Z.
    /// </summary>
    private const int GuaranteeSpacing = 6;
    /// <summary>
    /// Caps how many ordinary rocks are kept as promotion candidates, bounding memory and later
    /// sorting.
    /// </summary>
    private const int MaxNativeRocks = 4096;

    /// <summary>
    /// Jitter is in tile units: radius lies between 0.35 × 0.26 ≈ 0.091 and 0.26, so a cell never
    /// leaves its tile.
    /// </summary>
    private const float MaxJitter = 0.26f;
    private const float MinJitterFrac = 0.35f;
    /// <summary>
    /// Closest two cell centres may stand after relaxation; SeamOffsets stops early once no pair or
    /// obstacle is closer.
    /// </summary>
    private const float MinSeparation = 0.85f;
    private const int RelaxPasses = 12;

    /// <summary>
    /// Distinct salts keep the hashed yaw, jitter angle, jitter radius and extra-cell count of one
    /// tile independent of each other.
    /// </summary>
    private const uint SaltYaw = 1u;
    private const uint SaltJitterAngle = 2u;
    private const uint SaltJitterRadius = 3u;
    private const uint SaltExtra = 4u;

    /// <summary>
    /// Extra cells grown beyond the seed, as min and max: seams end at 1-2 cells for lean, 4-5 for
    /// common and 6-7 for rich.
    /// </summary>
    private static readonly Grade LeanGrade = new Grade("lean", 0, 1);
    private static readonly Grade CommonGrade = new Grade("common", 3, 4);
    private static readonly Grade RichGrade = new Grade("rich", 5, 6);

    /// <summary>
    /// Orthogonal steps come first, so growth takes a cell's four sides before its diagonals; Y is
    /// always zero.
    /// </summary>
    private static readonly Vector3I[] Neighbours =
    {
        new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0), new Vector3I(0, 0, 1), new Vector3I(0, 0, -1),
        new Vector3I(1, 0, 1), new Vector3I(-1, 0, -1), new Vector3I(1, 0, -1), new Vector3I(-1, 0, 1),
    };

    /// <summary>
    /// Per-map tallies for the summary log; each _ref counter records the first reason a bloom
    /// neighbour was refused. All reset in the sweep postfix's finally block.
    /// </summary>
    private static int _seeds;
    private static int _placed;
    private static int _refOob;
    private static int _refOcc;
    private static int _refRoad;
    private static int _refParcel;
    private static int _refNoTerrain;
    private static int _refPlant;
    private static int _seedsLean;
    private static int _seedsCommon;
    private static int _seedsRich;
    /// <summary>
    /// Summary text written by GuaranteeEveryOre and published as LastMapEveryOre.
    /// </summary>
    private static string? _everyOre;
    private static int _reserved;
    /// <summary>
    /// True only between the prefix and postfix of PlaceRocksAndPlants; blooming, fallback noting
    /// and the home-map swap act only then.
    /// </summary>
    private static bool _inSweep;
    /// <summary>
    /// Native rock nearest the map middle and its squared distance; MaxValue lets the first rock
    /// noted win.
    /// </summary>
    private static Seam? _fallbackRock;
    private static float _fallbackDist2 = float.MaxValue;
    private static string? _guarantee;
    /// <summary>
    /// True when the sweep began with no active world or no home map on it.
    /// </summary>
    private static bool _homeGen;
    private static int _ashsteelKeptOff;

    /// <summary>
    /// Results of the last finished map, copied before the per-map reset so they outlive it.
    /// </summary>
    internal static int LastMapCells;
    internal static string? LastMapSplit;
    internal static string? LastMapGuarantee;
    internal static string? LastMapEveryOre;
    internal static int MapsGenerated;

    private static readonly Dictionary<string, int> _seedsByOre = new Dictionary<string, int>();
    /// <summary>
    /// Tiles marked occupied in the generator's grid only to keep space around placed cells;
    /// GrowthRoom and GrowSeam may still build on them and take them out of this set.
    /// </summary>
    private static readonly HashSet<long> _reservedTiles = new HashSet<long>();
    /// <summary>
    /// Tiles holding something: every placement the generator makes plus cells grown by GrowSeam
    /// and claimed sites.
    /// </summary>
    private static readonly HashSet<long> _thingTiles = new HashSet<long>();
    /// <summary>
    /// _seams holds every seam this map, in order; _nativeRocks holds one-tile rocks that may be
    /// converted into ore.
    /// </summary>
    private static readonly List<Seam> _seams = new List<Seam>();
    private static readonly List<Seam> _nativeRocks = new List<Seam>();
    /// <summary>
    /// Jittered X/Z spot of each cell placed by this code, keyed by TileKey, so later seams keep
    /// clear of where a cell really stands rather than its tile centre.
    /// </summary>
    private static readonly Dictionary<long, Vector2> _placedCells = new Dictionary<long, Vector2>();
    /// <summary>
    /// First-seen rock coverage of outcrop-only biomes, kept across calls so a rerun scales from
    /// the first-seen coverage, not the value already lowered.
    /// </summary>
    private static readonly Dictionary<string, float> _baseCoverage = new Dictionary<string, float>();

    /// <summary>
    /// Reflection handles into the generator's private state. FRoad and FParcel may be absent and
    /// are treated as optional; the others are checked before a bloom or guarantee reads through
    /// them.
    /// </summary>
    private static readonly FieldInfo FSize = AccessTools.Field(typeof(MapGenerator), "size");
    private static readonly FieldInfo FOccupancy = AccessTools.Field(typeof(MapGenerator), "entityOccupancy");
    private static readonly FieldInfo FSpawned = AccessTools.Field(typeof(MapGenerator), "spawnedEntities");
    private static readonly FieldInfo FRoad = AccessTools.Field(typeof(MapGenerator), "occupiedRoadTiles");
    private static readonly FieldInfo FParcel = AccessTools.Field(typeof(MapGenerator), "occupiedParcelTerrain");
    private static readonly MethodInfo MHeight = AccessTools.Method(
        typeof(MapGenerator), "GetTerrainHeightAtPosition", new[] { typeof(int), typeof(int) }, null);

    private static long TileKey(int x, int z)
    {
        // X fills the high 32 bits and Z, zero-extended as uint, the low 32, so every pair gets
        // its own key: (3, 5) gives 3 × 2^32 + 5.
        return (long)x << 32 ^ (uint)z;
    }

    internal static Vector3 CellRotation(int x, int z)
    {
        // A full-turn yaw hashed from the tile, so a cell's rotation is the same each time it is
        // minted or re-minted.
        return new Vector3(0f, Unit(x, z, SaltYaw) * Mathf.Tau, 0f);
    }

    /// <summary>
    /// Each tile's own spot, then pushed apart (and away from the obstacles) until no two cells
    /// stand closer than MinSeparation, never leaving their tiles.
    /// </summary>
    internal static Vector3[] SeamOffsets(List<Vector3I> tiles, List<Vector2>? obstacles = null)
    {
        // Start from each tile's hashed jitter; relaxation then only moves cells that end up too
        // close.
        Vector3[] offsets = new Vector3[tiles.Count];
        for (int i = 0; i < tiles.Count; i++)
            offsets[i] = CellJitter(tiles[i].X, tiles[i].Z);

        for (int pass = 0; pass < RelaxPasses; pass++)
        {
            bool moved = false;
            for (int i = 0; i < tiles.Count; i++)
            {
                for (int j = i + 1; j < tiles.Count; j++)
                {
                    // Distance between actual cell spots, tile coordinate plus offset; coincident
                    // spots are skipped because no push direction exists.
                    float dx = tiles[j].X + offsets[j].X - (tiles[i].X + offsets[i].X);
                    float dz = tiles[j].Z + offsets[j].Z - (tiles[i].Z + offsets[i].Z);
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    if (dist < 1e-06f || dist >= MinSeparation)
                        continue;
                    // Both cells move apart by half the shortfall plus a sliver, so one push
                    // closes the gap unless clamping stops it: at 0.6 apart each moves 0.1251.
                    float push = (MinSeparation - dist) * 0.5f + 0.0001f;
                    float ux = dx / dist;
                    float uz = dz / dist;
                    offsets[i].X -= ux * push;
                    offsets[i].Z -= uz * push;
                    offsets[j].X += ux * push;
                    offsets[j].Z += uz * push;
                    // Clamping keeps each offset inside MaxJitter, which can leave a pair still
                    // too close; later passes retry until RelaxPasses runs out.
                    ClampToTile(ref offsets[i]);
                    ClampToTile(ref offsets[j]);
                    moved = true;
                }
            }

            // Obstacles are fixed points, so the cell takes the whole shortfall itself rather than
            // half.
            if (obstacles != null)
            {
                for (int i = 0; i < tiles.Count; i++)
                {
                    foreach (Vector2 obstacle in obstacles)
                    {
                        float dx = tiles[i].X + offsets[i].X - obstacle.X;
                        float dz = tiles[i].Z + offsets[i].Z - obstacle.Y;
                        float dist = Mathf.Sqrt(dx * dx + dz * dz);
                        if (dist < 1e-06f || dist >= MinSeparation)
                            continue;
                        float push = MinSeparation - dist + 0.0001f;
                        offsets[i].X += dx / dist * push;
                        offsets[i].Z += dz / dist * push;
                        ClampToTile(ref offsets[i]);
                        moved = true;
                    }
                }
            }

            // No push this pass means every pair and obstacle is already far enough apart, so
            // further passes would change nothing.
            if (!moved)
                break;
        }
        return offsets;
    }

    private static void ClampToTile(ref Vector3 offset)
    {
        // Only the X/Z length is limited; an offset shorter than MaxJitter is left untouched.
        float length = Mathf.Sqrt(offset.X * offset.X + offset.Z * offset.Z);
        if (length > MaxJitter)
        {
            float scale = MaxJitter / length;
            offset.X *= scale;
            offset.Z *= scale;
        }
    }

    internal static Vector3 CellJitter(int x, int z)
    {
        float angle = Unit(x, z, SaltJitterAngle) * Mathf.Tau;
        // The 0.65 completes the radius range: MinJitterFrac + 0.65 × [0, 1) spans [0.35, 1) of
        // MaxJitter.
        float radius = MaxJitter * (MinJitterFrac + 0.65f * Unit(x, z, SaltJitterRadius));
        return new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
    }

    /// <summary>A reproducible value in [0, 1) for a tile and a salt.</summary>
    internal static float Unit(int x, int z, uint salt)
    {
        // Integer products wrap on overflow; the three xor-shift-multiply rounds spread the bits
        // so nearby tiles give unrelated values.
        int h = x * 73856093 ^ z * 19349663 ^ (int)salt * 83492791;
        h = (h ^ h >>> 16) * -2048144777;
        h = (h ^ h >>> 13) * -1028477379;
        // Keeps the low 24 bits and divides by 2^24, giving a value from 0 up to but not including
        // 1.
        return (uint)((h ^ h >>> 16) & 0xFFFFFF) / 16777216f;
    }

    private static int ExtraCells(in Grade grade, int x, int z)
    {
        // A grade with no range always yields its minimum, with no hash consulted.
        if (grade.MaxExtra <= grade.MinExtra)
            return grade.MinExtra;
        // For common, span is 2 and extra is 3 + (int)(u × 2), so 3 when u < 0.5 and 4 otherwise;
        // the final bound check only catches float rounding.
        int span = grade.MaxExtra - grade.MinExtra + 1;
        int extra = grade.MinExtra + (int)(Unit(x, z, SaltExtra) * span);
        return extra <= grade.MaxExtra ? extra : grade.MaxExtra;
    }

    internal static int SeamSize(string grade, int x, int z)
    {
        // Any grade name other than lean or rich is sized as common; the seed cell is added to the
        // extra cells.
        Grade g = grade == "lean" ? LeanGrade : grade == "rich" ? RichGrade : CommonGrade;
        return ExtraCells(in g, x, z) + 1;
    }

    /// <summary>
    /// Sums every harvest item count over all MineableProps components of a vein, counting
    /// negatives as zero; null input or any exception gives 0.
    /// </summary>
    internal static int YieldPerCell(RockDec? dec)
    {
        try
        {
            if (dec?.Components == null)
                return 0;
            int total = 0;
            foreach (MineableProps props in dec.Components.OfType<MineableProps>())
            {
                if (props?.Harvest == null)
                    continue;
                foreach (KeyValuePair<ItemDec, int> item in props.Harvest)
                    total += Math.Max(0, item.Value);
            }
            return total;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Base vein decs are matched by reference before the per-ore table; a non-vein gives null,
    /// which tells the bloom postfix to treat the placement as an ordinary rock.
    /// </summary>
    private static Grade? GradeOf(EntityDec? dec)
    {
        if (dec == null)
            return null;
        if (ReferenceEquals(dec, OreVeins.LeanVeinDec))
            return LeanGrade;
        if (ReferenceEquals(dec, OreVeins.VeinDec))
            return CommonGrade;
        if (ReferenceEquals(dec, OreVeins.RichVeinDec))
            return RichGrade;
        if (OreTable.TryGet(dec, out OreTable.Ore _, out string grade))
            return grade == "lean" ? LeanGrade : grade == "rich" ? RichGrade : CommonGrade;
        return null;
    }

    /// <summary>
    /// Seeds every biome's rock table with each ore's veins by grade, scaled by the biome's own
    /// rock, plus scrap heaps. A biome with no rock of its own gets ore outcrops only.
    /// </summary>
    internal static void EnsureVeinsInBiomes()
    {
        try
        {
            RockDec[] scrapHeaps = OreTable.ScrapHeaps;
            double abundance = MiningTunables.Abundance;
            int seeded = 0;
            foreach (BiomeDec biome in Dec.Database<BiomeDec>.List)
            {
                if (biome?.RockWeights == null)
                    continue;

                // Rock weight is everything in the table that is not a vein, so rerunning ignores
                // ore weights an earlier run added.
                double rock = biome.RockWeights.Where(kv => !OreVeins.IsVein(kv.Key)).Sum(kv => kv.Value);
                // A biome with no rock but positive coverage, or one already recorded here, places
                // only ore; the recorded case matters on a rerun, after coverage was lowered.
                bool outcropsOnly = rock <= 0d && (biome.RockCoverage > 0f || _baseCoverage.ContainsKey(biome.DecName));
                if (outcropsOnly)
                {
                    rock = OutcropVirtualRock;
                    if (!_baseCoverage.ContainsKey(biome.DecName))
                        _baseCoverage[biome.DecName] = biome.RockCoverage;
                }
                if (rock <= 0d)
                    continue;

                // Base vein decs are removed so only per-ore veins remain in the table.
                foreach (EntityDec baseVein in new EntityDec[] { OreVeins.LeanVeinDec, OreVeins.VeinDec, OreVeins.RichVeinDec })
                {
                    if (baseVein != null)
                        biome.RockWeights.Remove(baseVein);
                }

                List<string> parts = new List<string>();
                foreach (OreTable.Ore ore in OreTable.All)
                {
                    double bias = OreTable.Bias(ore, biome.DecName);
                    double oreTotal = 0d;
                    foreach ((string grade, double share) in new (string, double)[]
                             {
                                 ("lean", LeanVeinRockShare),
                                 ("common", OreVeinRockShare),
                                 ("rich", RichVeinRockShare),
                             })
                    {
                        RockDec vein = OreTable.Vein(ore.Name, grade);
                        if (vein == null)
                            continue;
                        // Rich-only ores get no lean or common weight, and a non-positive weight
                        // removes the entry instead of leaving a zero.
                        double weight = ore.RichOnly && grade != "rich"
                            ? 0d
                            : rock * share * ore.Rarity * bias * OreTotalScale * abundance;
                        if (weight > 0d)
                            biome.RockWeights[vein] = (float)weight;
                        else
                            biome.RockWeights.Remove(vein);
                        oreTotal += weight;
                    }
                    parts.Add($"{ore.Name} {oreTotal:0.###}");
                }

                foreach (RockDec scrap in scrapHeaps)
                    biome.RockWeights[scrap] = (float)(rock * ScrapHeapRockShare * abundance / scrapHeaps.Length);

                if (outcropsOnly)
                {
                    double veins = biome.RockWeights.Where(kv => OreVeins.IsVein(kv.Key)).Sum(kv => kv.Value);
                    // Coverage shrinks so vein density matches a table holding OutcropVirtualRock
                    // of real rock: base 0.2 with vein weight 2 becomes 0.2 × 2 / 102 ≈ 0.0039.
                    biome.RockCoverage = (float)(_baseCoverage[biome.DecName] * veins / (OutcropVirtualRock + veins));
                    parts.Add($"no rock of its own: ore outcrops only, coverage {_baseCoverage[biome.DecName]:0.####} → {biome.RockCoverage:0.######}");
                }

                seeded++;
                MiningMod.Log(
                    $"[worldgen] biome '{biome.DecName}' (of {rock:0.##} rock weight"
                    + (Math.Abs(abundance - 1d) < 0.001 ? "" : $", abundance {abundance:0.##}×")
                    + "): " + string.Join(", ", parts) + "; "
                    + $"scrap {rock * ScrapHeapRockShare * abundance:0.###}.");
            }

            MiningMod.Log(
                $"[worldgen] seeded {seeded} biome rock table(s) with {OreTable.All.Length} ores. Seams bloom by grade — "
                + $"lean {LeanGrade.MinExtra + 1}-{LeanGrade.MaxExtra + 1} cells, "
                + $"common {CommonGrade.MinExtra + 1}-{CommonGrade.MaxExtra + 1}, "
                + $"rich {RichGrade.MinExtra + 1}-{RichGrade.MaxExtra + 1}; scrap heaps stand alone. New maps only.");
        }
        catch (Exception e)
        {
            MiningMod.Log("[worldgen] EnsureVeinsInBiomes threw: " + e);
        }
    }

    private static int SeamYield(Seam seam)
    {
        // Native rocks and free sites carry no ore, so they yield 0; otherwise tiles count ×
        // per-cell yield of the ore's vein at that grade.
        if (seam.Ore != null && seam.GradeName != null)
            return seam.Tiles.Count * YieldPerCell(OreTable.Vein(seam.Ore, seam.GradeName));
        return 0;
    }

    private static int OreYield(string ore)
    {
        int total = 0;
        foreach (Seam seam in _seams)
        {
            if (seam.Ore == ore)
                total += SeamYield(seam);
        }
        return total;
    }

    private static bool Promotable(Seam seam)
    {
        // A null request marks a seed whose spawn request could not be found; GrowSeam re-mints
        // every existing request, so such a seam is never converted.
        return seam.Requests.Count > 0 && !seam.Requests.Contains(null!);
    }

    private static bool FarFromGuarantees(Vector3I tile)
    {
        foreach (Seam seam in _seams)
        {
            // Checks a box around each guaranteed origin: from origin (10,10), tile (15,4) passes
            // because its Z gap of 6 is not below GuaranteeSpacing.
            if (seam.Guaranteed
                && Math.Abs(seam.Tiles[0].X - tile.X) < GuaranteeSpacing
                && Math.Abs(seam.Tiles[0].Z - tile.Z) < GuaranteeSpacing)
                return false;
        }
        return true;
    }

    private static void GuaranteeEveryOre(MapGenerator inst)
    {
        try
        {
            // Each status string set here is published as LastMapEveryOre and shown in the summary
            // log.
            if (!MiningTunables.EveryOre)
            {
                _everyOre = "switched off in Mod Settings";
                return;
            }
            Gen? gen = ReadGen(inst);
            if (gen == null)
            {
                _everyOre = "SKIPPED — generator internals unavailable";
                return;
            }

            List<string> placed = new List<string>();
            List<string> shortOres = new List<string>();
            foreach (OreTable.Ore ore in OreTable.All)
            {
                // Rich-only ores are skipped, since their veins get no lean or common weight.
                if (ore.RichOnly)
                    continue;
                if (OreTable.Vein(ore.Name, "common") == null)
                {
                    shortOres.Add(ore.Name + " (no vein dec)");
                    continue;
                }
                // Seams tried are shared across this ore's attempts, so no seam is converted twice
                // for it; the loop stops once the ore reaches GuaranteedOre.
                HashSet<Seam> tried = new HashSet<Seam>();
                for (int attempt = 0; attempt < GuaranteeAttempts && OreYield(ore.Name) < GuaranteedOre; attempt++)
                {
                    string? what = GuaranteeOne(ore, gen, tried);
                    if (what == null)
                    {
                        // No candidate seam, rock or site was left, so the ore is reported short
                        // with its current yield.
                        shortOres.Add($"{ore.Name} ({OreYield(ore.Name)} ore)");
                        break;
                    }
                    placed.Add(ore.Name + " ← " + what);
                }
            }

            // Empty lists mean every ore already met the minimum as rolled, with nothing forced.
            _everyOre = placed.Count == 0 && shortOres.Count == 0
                ? $"all rolled (≥{GuaranteedOre} ore each)"
                : string.Join("; ", placed)
                  + (shortOres.Count > 0
                      ? (placed.Count > 0 ? "; " : "") + "COULD NOT place enough " + string.Join(", ", shortOres)
                      : "");
        }
        catch (Exception e)
        {
            _everyOre = "FAILED part-way, map still generates: " + e.Message;
        }
    }

    /// <summary>
    /// One more seam of an ore: its own small seam grown to common, else a seam of an ore that
    /// can spare it, else a map rock near the middle, else open ground.
    /// </summary>
    private static string? GuaranteeOne(OreTable.Ore ore, Gen gen, HashSet<Seam> tried)
    {
        Seam? best = null;
        foreach (Seam seam in _seams)
        {
            // Stage one: this ore's own promotable seams below rich. A lean seam always qualifies;
            // a common one only when still short of its common size, since converting a full seam
            // adds no cells.
            if (seam.Ore != ore.Name || tried.Contains(seam) || !Promotable(seam) || seam.GradeName == "rich")
                continue;
            if (seam.GradeName != "lean"
                && seam.Tiles.Count >= SeamSize(seam.GradeName!, seam.Tiles[0].X, seam.Tiles[0].Z))
                continue;
            // Among own seams the largest wins, so fewest new cells are needed.
            if (best == null || seam.Tiles.Count > best.Tiles.Count)
                best = seam;
        }
        if (best != null)
            return ConvertSeam(best, ore, gen, tried, "its own");

        int bestSpare = int.MinValue;
        foreach (Seam seam in _seams)
        {
            if (seam.Ore == null || seam.Ore == ore.Name || seam.Guaranteed || seam.GradeName == "rich"
                || tried.Contains(seam) || !Promotable(seam))
                continue;
            // Stage two: another ore's seam may be taken only if that ore keeps at least
            // GuaranteedOre without it; guaranteed and rich seams are never taken.
            int spare = OreYield(seam.Ore) - SeamYield(seam);
            if (spare < GuaranteedOre)
                continue;
            // Most spare yield wins; on a tie a common seam beats a lean one. best is set whenever
            // spares tie, because every spare reaching here is at least GuaranteedOre.
            if (spare > bestSpare || spare == bestSpare && seam.GradeName == "common" && best!.GradeName != "common")
            {
                best = seam;
                bestSpare = spare;
            }
        }
        if (best != null)
            return ConvertSeam(best, ore, gen, tried, "a");

        Seam? roomy = null;
        Seam? roomiest = null;
        int roomiestRoom = 0;
        int looked = 0;
        // Stage three: unconverted native rocks nearest the middle first, ties broken by X then Z
        // so the order is reproducible.
        foreach (Seam rock in _nativeRocks
                     .Where(n => n.GradeName == null && !tried.Contains(n))
                     .OrderBy(n => n.Dist2)
                     .ThenBy(n => n.Tiles[0].X)
                     .ThenBy(n => n.Tiles[0].Z))
        {
            // Only the 64 nearest rocks are measured, bounding the reflective height lookups in
            // GrowthRoom.
            if (looked++ >= 64)
                break;
            if (!FarFromGuarantees(rock.Tiles[0]))
                continue;
            int want = SeamSize("common", rock.Tiles[0].X, rock.Tiles[0].Z);
            int room = GrowthRoom(rock, want, gen.Size, gen.Occ, gen.Road, gen.Parcel, gen.Inst);
            // The first rock with room for a full common seam is taken at once; otherwise the rock
            // with the most room is kept.
            if (room >= want)
            {
                roomy = rock;
                break;
            }
            if (room > roomiestRoom)
            {
                roomiest = rock;
                roomiestRoom = room;
            }
        }
        if ((roomy ?? roomiest) != null)
            return ConvertSeam((roomy ?? roomiest)!, ore, gen, tried, "a map rock");

        // Stage four: claim open ground near the middle; null when even that fails.
        Seam? site = FreeSite(gen);
        if (site != null)
            return ConvertSeam(site, ore, gen, tried, "open ground");
        return null;
    }

    private static string ConvertSeam(Seam seam, OreTable.Ore ore, Gen gen, HashSet<Seam> tried, string what)
    {
        tried.Add(seam);
        string? fromOre = seam.Ore;
        string? fromGrade = seam.GradeName;
        // A rich seam stays rich; every other source, including native rocks and free sites,
        // becomes common.
        string grade = fromGrade == "rich" ? "rich" : "common";
        RockDec vein = OreTable.Vein(ore.Name, grade);
        Vector3I origin = seam.Tiles[0];
        int before = seam.Tiles.Count;
        int want = SeamSize(grade, origin.X, origin.Z);
        // Growing re-mints the seam's existing spawn requests as the target ore's vein before any
        // cells are added, so taken seams and rocks change ore.
        GrowSeam(seam, vein, want, gen);
        // Counts move before Ore and GradeName are overwritten, since Retally needs the old
        // values.
        Retally(fromOre, fromGrade, ore.Name, grade);
        seam.Ore = ore.Name;
        seam.GradeName = grade;
        seam.Guaranteed = true;
        // Native rocks and free sites are not yet in _seams; adding them makes later OreYield
        // calls count them.
        if (!_seams.Contains(seam))
            _seams.Add(seam);

        string source = fromGrade == null
            ? what
            : what == "its own" ? "its own " + fromGrade + " seam" : $"a {fromGrade} {fromOre} seam";
        return $"{source} at ({origin.X},{origin.Z}) → {grade}, {before}→{seam.Tiles.Count}/{want} cells, now {OreYield(ore.Name)} ore";
    }

    /// <summary>Free ground spiralling out from the map's middle, claimed with a probe vein.</summary>
    private static Seam? FreeSite(Gen gen)
    {
        Vector3I size = gen.Size;
        // Search starts at the map centre and widens one ring at a time up to half the larger
        // side.
        int cx = size.X / 2;
        int cz = size.Z / 2;
        int maxRing = Math.Max(size.X, size.Z) / 2;
        // The probe only claims the tile; ConvertSeam re-mints it as the wanted ore straight
        // after.
        RockDec probe = OreTable.Vein("Iron", "common") ?? OreVeins.VeinDec;
        if (probe == null)
            return null;

        Seam? roomiest = null;
        int roomiestRoom = 0;
        int tries = 0;
        for (int ring = 0; ring <= maxRing; ring++)
        {
            for (int dx = -ring; dx <= ring; dx++)
            {
                // Walks only the square ring's edge: full columns where |dx| equals the ring,
                // elsewhere the step of 2 × ring hits just dz = -ring and +ring. Ring 2 at dx 0
                // visits dz -2 then 2.
                for (int dz = -ring; dz <= ring; dz += ring == 0 || Math.Abs(dx) == ring ? 1 : 2 * ring)
                {
                    int x = cx + dx;
                    int z = cz + dz;
                    if (x < 0 || x >= size.X || z < 0 || z >= size.Z)
                        continue;
                    if (gen.Occ[z, x] || _thingTiles.Contains(TileKey(x, z)))
                        continue;
                    if (gen.Road != null && gen.Road[z, x])
                        continue;
                    if (gen.Parcel != null && gen.Parcel[z, x])
                        continue;
                    // A negative terrain height means the tile has no ground to build on.
                    int height = (int)MHeight.Invoke(gen.Inst, new object[] { x, z })!;
                    if (height < 0)
                        continue;
                    Vector3I tile = new Vector3I(x, height, z);
                    if (!FarFromGuarantees(tile))
                        continue;

                    Seam site = new Seam { GradeName = null };
                    site.Tiles.Add(tile);
                    int want = SeamSize("common", x, z);
                    int room = GrowthRoom(site, want, size, gen.Occ, gen.Road, gen.Parcel, gen.Inst);
                    // A site with room for a full common seam is claimed at once; otherwise the
                    // roomiest is remembered.
                    if (room >= want)
                        return Claim(site, probe, gen);
                    if (room > roomiestRoom)
                    {
                        roomiest = site;
                        roomiestRoom = room;
                    }
                    // After 2000 measured sites the search gives up and claims the roomiest seen,
                    // if any.
                    if (++tries >= 2000)
                        return roomiest != null ? Claim(roomiest, probe, gen) : null;
                }
            }
        }
        return roomiest != null ? Claim(roomiest, probe, gen) : null;
    }

    private static Seam Claim(Seam seam, RockDec probe, Gen gen)
    {
        Vector3I tile = seam.Tiles[0];
        // A new spawn request for the probe at the tile's unjittered world spot; GrowSeam later
        // adds the jitter.
        SpawnRequest request = new SpawnRequest
        {
            Entity = probe.MakeEntity(),
            SpawnPosition = VectorExtensions.ToWorldSpace(tile),
            SpawnRotation = CellRotation(tile.X, tile.Z),
        };
        gen.Spawned.Add(request);
        // Marking the tile occupied and placed keeps later seams and sites off it.
        gen.Occ[tile.Z, tile.X] = true;
        _thingTiles.Add(TileKey(tile.X, tile.Z));
        // Bases and Requests stay parallel to Tiles, as GrowSeam expects.
        seam.Bases.Add(VectorExtensions.ToWorldSpace(tile));
        seam.Requests.Add(request);
        return seam;
    }

    internal static void Report()
    {
        try
        {
            // Logs seam sizes, each ore's per-cell yield by grade, guarantee settings, and each
            // biome's summed ore and scrap weights against its whole table.
            MiningMod.ReportHeader("worldgen (biome rock tables, by ore and grade)");
            MiningMod.Log(
                $"  seam sizes: lean {LeanGrade.MinExtra + 1}-{LeanGrade.MaxExtra + 1} cells, common {CommonGrade.MinExtra + 1}-{CommonGrade.MaxExtra + 1}, "
                + $"rich {RichGrade.MinExtra + 1}-{RichGrade.MaxExtra + 1}; scrap heaps stand alone");

            foreach (OreTable.Ore ore in OreTable.All)
            {
                List<string> perCell = new List<string>();
                foreach (string grade in OreTable.GradeNames)
                {
                    // Rich-only ores list only their rich grade.
                    if (ore.RichOnly && grade != "rich")
                        continue;
                    RockDec vein = OreTable.Vein(ore.Name, grade);
                    perCell.Add(vein == null ? grade + " MISSING" : $"{grade} {YieldPerCell(vein)}");
                }
                MiningMod.Log(
                    $"  {ore.Name,-9} rarity {ore.Rarity:0.##}"
                    + (ore.Home.Length != 0 ? " (at home in " + string.Join(", ", ore.Home) + ")" : "")
                    + (ore.RichOnly ? ", rich only" : "")
                    + $": per cell {string.Join(", ", perCell)}");
            }

            MiningMod.Log(
                "  guarantees (new maps): rich seam " + (MiningTunables.GuaranteeRich ? "on" : "off")
                + "; every ore but ashsteel "
                + (MiningTunables.EveryOre ? $"on, at least {GuaranteedOre} ore of each in common-or-better seams" : "off"));

            foreach (BiomeDec biome in Dec.Database<BiomeDec>.List)
            {
                if (biome?.RockWeights == null)
                    continue;
                IEnumerable<string> ores = OreTable.All.Select(o =>
                    $"{o.Name} {OreTable.GradeNames.Sum(gr => BiomeWeight(OreTable.Vein(o.Name, gr), biome)):0.###}");
                float scrap = OreTable.ScrapHeaps.Sum(s => BiomeWeight(s, biome));
                MiningMod.Log(
                    $"  {biome.DecName}: {string.Join(", ", ores)}, scrap {scrap:0.###} "
                    + $"(of {biome.RockWeights.Values.Sum():0.##})");
            }
        }
        catch (Exception e)
        {
            MiningMod.Log("[worldgen] report failed: " + e);
        }
    }

    /// <summary>
    /// Notes an ordinary one-tile rock the generator placed, as a fallback to promote when a map
    /// grew no ore of its own. The rock nearest the middle is kept apart.
    /// </summary>
    private static void NoteFallbackRock(EntityDec dec, Vector3I position, MapGenerator inst)
    {
        try
        {
            // Only non-vein rocks are noted; ore goes through the bloom instead.
            if (dec is not RockDec || OreVeins.IsVein(dec))
                return;
            if (FSize == null || FSpawned == null)
                return;

            Vector3I size = (Vector3I)FSize.GetValue(inst)!;
            // Squared distance from the map middle: on a 100×100 map, a rock at (60, 50) gives
            // 100.
            float dx = position.X - size.X * 0.5f;
            float dz = position.Z - size.Z * 0.5f;
            float dist2 = dx * dx + dz * dz;
            bool nearest = _fallbackRock == null || dist2 < _fallbackDist2;
            // Once the list is full only a new nearest rock is still worth the reflection reads
            // below.
            if (!nearest && _nativeRocks.Count >= MaxNativeRocks)
                return;

            if (FSpawned.GetValue(inst) is not IList spawned || spawned.Count == 0)
                return;
            // The rock is kept only if the generator's latest spawn request is for this dec, since
            // converting it needs that request.
            if (spawned[spawned.Count - 1] is not SpawnRequest last
                || last.Entity == null
                || !ReferenceEquals(last.Entity.Dec, dec))
                return;
            // Rocks wider than one tile on X or Z are skipped.
            if (dec.Bounds.X > 1 || dec.Bounds.Z > 1)
                return;

            Seam rock = new Seam { Dist2 = dist2 };
            rock.Tiles.Add(position);
            rock.Bases.Add(last.SpawnPosition);
            rock.Requests.Add(last);
            // A nearest rock found after the list is full still replaces the fallback even though
            // it is not added to the list.
            if (_nativeRocks.Count < MaxNativeRocks)
                _nativeRocks.Add(rock);
            if (nearest)
            {
                _fallbackRock = rock;
                _fallbackDist2 = dist2;
            }
        }
        catch
        {
        }
    }

    /// <summary>How many cells a seam could reach, counting its own, without placing any.</summary>
    private static int GrowthRoom(Seam seam, int want, Vector3I size, bool[,] occ, bool[,]? road, bool[,]? parcel, MapGenerator inst)
    {
        // Same flood as GrowSeam but with nothing marked on the map; the count includes the seam's
        // own tiles, so it is at least 1 for a one-tile site.
        List<Vector3I> cells = new List<Vector3I>(seam.Tiles);
        // The seam's own tiles are taken already, so a site not yet claimed is not counted twice.
        HashSet<long> taken = new HashSet<long>(seam.Tiles.Select(t => TileKey(t.X, t.Z)));
        for (int i = 0; i < cells.Count && cells.Count < want; i++)
        {
            foreach (Vector3I step in Neighbours)
            {
                if (cells.Count >= want)
                    break;
                int x = cells[i].X + step.X;
                int z = cells[i].Z + step.Z;
                if (x < 0 || x >= size.X || z < 0 || z >= size.Z)
                    continue;
                long key = TileKey(x, z);
                if (taken.Contains(key) || _thingTiles.Contains(key))
                    continue;
                // Tiles reserved only for spacing count as free, matching GrowSeam.
                if (occ[z, x] && !_reservedTiles.Contains(key))
                    continue;
                if (road != null && road[z, x])
                    continue;
                if (parcel != null && parcel[z, x])
                    continue;
                if ((int)MHeight.Invoke(inst, new object[] { x, z })! < 0)
                    continue;
                taken.Add(key);
                // Y is left at zero because only the count is used.
                cells.Add(new Vector3I(x, 0, z));
            }
        }
        return cells.Count;
    }

    private static Seam? PickPromotionCandidate(Vector3I size, bool[,] occ, bool[,]? road, bool[,]? parcel, MapGenerator inst)
    {
        // Ranks common seams above lean ones on ties.
        int Rank(Seam s) => s.GradeName == "common" ? 1 : 0;

        Seam? best = null;
        int bestShort = int.MaxValue;
        foreach (Seam seam in _seams)
        {
            // Seeds without a spawn request are skipped because growing them would dereference a
            // null request.
            if (seam.Requests.Contains(null!))
                continue;
            Vector3I origin = seam.Tiles[0];
            // Shortfall is rich size minus reachable room, so 0 means the seam can grow to full
            // rich size.
            int want = ExtraCells(in RichGrade, origin.X, origin.Z) + 1;
            int shortBy = want - GrowthRoom(seam, want, size, occ, road, parcel, inst);
            if (best == null
                || shortBy < bestShort
                || shortBy == bestShort && Rank(seam) > Rank(best)
                || shortBy == bestShort && Rank(seam) == Rank(best) && seam.Tiles.Count > best.Tiles.Count)
            {
                best = seam;
                bestShort = shortBy;
            }
        }
        // The nearest native rock is used only when no seam exists at all.
        return best ?? _fallbackRock;
    }

    private static Gen? ReadGen(MapGenerator inst)
    {
        // Null when any required reflection member is missing or its value is not the expected
        // type; road and parcel grids are optional.
        if (inst == null || FSize == null || FOccupancy == null || FSpawned == null || MHeight == null)
            return null;
        bool[,]? occ = FOccupancy.GetValue(inst) as bool[,];
        IList? spawned = FSpawned.GetValue(inst) as IList;
        if (occ == null || spawned == null)
            return null;
        return new Gen
        {
            Inst = inst,
            Size = (Vector3I)FSize.GetValue(inst)!,
            Occ = occ,
            Spawned = spawned,
            Road = FRoad != null ? FRoad.GetValue(inst) as bool[,] : null,
            Parcel = FParcel != null ? FParcel.GetValue(inst) as bool[,] : null,
        };
    }

    /// <summary>
    /// Grows a seam to the wanted size as the given vein, re-minting its existing cells,
    /// spacing every cell and reserving the free neighbours its cells crowd.
    /// </summary>
    private static int GrowSeam(Seam seam, RockDec dec, int want, Gen gen)
    {
        Vector3I size = gen.Size;
        bool[,] occ = gen.Occ;
        bool[,]? road = gen.Road;
        bool[,]? parcel = gen.Parcel;
        int before = seam.Tiles.Count;
        // New cells are gathered in a copy so the first before entries stay aligned with
        // seam.Requests and seam.Bases.
        List<Vector3I> cells = new List<Vector3I>(seam.Tiles);

        for (int i = 0; i < cells.Count && cells.Count < want; i++)
        {
            foreach (Vector3I step in Neighbours)
            {
                if (cells.Count >= want)
                    break;
                int x = cells[i].X + step.X;
                int z = cells[i].Z + step.Z;
                if (x < 0 || x >= size.X || z < 0 || z >= size.Z)
                    continue;
                long key = TileKey(x, z);
                if (_thingTiles.Contains(key))
                    continue;
                if (occ[z, x] && !_reservedTiles.Contains(key))
                    continue;
                if (road != null && road[z, x])
                    continue;
                if (parcel != null && parcel[z, x])
                    continue;
                int height = (int)MHeight.Invoke(gen.Inst, new object[] { x, z })!;
                if (height < 0)
                    continue;
                // The tile turns from a spacing reservation, if it was one, into a real cell, and
                // becomes a placed tile.
                occ[z, x] = true;
                _reservedTiles.Remove(key);
                _thingTiles.Add(key);
                _placed++;
                cells.Add(new Vector3I(x, height, z));
            }
        }

        // Obstacles are occupied or placed neighbours; pure spacing reservations and the seam's
        // own cells are left out.
        List<Vector2> obstacles = new List<Vector2>();
        foreach (Vector3I cell in cells)
        {
            foreach (Vector3I step in Neighbours)
            {
                int nx = cell.X + step.X;
                int nz = cell.Z + step.Z;
                if (nx < 0 || nx >= size.X || nz < 0 || nz >= size.Z)
                    continue;
                long key = TileKey(nx, nz);
                bool thing = _thingTiles.Contains(key);
                if (!occ[nz, nx] && !thing)
                    continue;
                if (!thing && _reservedTiles.Contains(key))
                    continue;
                if (cells.Exists(s => s.X == nx && s.Z == nz))
                    continue;
                // A neighbour placed by this code is avoided at its jittered spot; anything else
                // is avoided at its tile centre.
                Vector2 at = _placedCells.TryGetValue(key, out Vector2 placedAt) ? placedAt : new Vector2(nx, nz);
                if (!obstacles.Contains(at))
                    obstacles.Add(at);
            }
        }

        // Offsets cover old and new cells together so the whole seam relaxes as one.
        Vector3[] offsets = SeamOffsets(cells, obstacles);
        for (int i = 0; i < before; i++)
        {
            SpawnRequest request = seam.Requests[i];
            request.Entity = dec.MakeEntity();
            // Adding the offset to the unjittered base, not the current spot, keeps jitter from
            // piling up when a seam is re-minted.
            request.SpawnPosition = seam.Bases[i] + offsets[i];
            request.SpawnRotation = CellRotation(cells[i].X, cells[i].Z);
        }
        for (int i = before; i < cells.Count; i++)
        {
            SpawnRequest request = new SpawnRequest
            {
                Entity = dec.MakeEntity(),
                SpawnPosition = VectorExtensions.ToWorldSpace(cells[i]) + offsets[i],
                SpawnRotation = CellRotation(cells[i].X, cells[i].Z),
            };
            // New requests join the generator's spawn list, so these cells spawn with the map.
            gen.Spawned.Add(request);
            seam.Tiles.Add(cells[i]);
            seam.Bases.Add(VectorExtensions.ToWorldSpace(cells[i]));
            seam.Requests.Add(request);
        }
        for (int i = 0; i < cells.Count; i++)
            _placedCells[TileKey(cells[i].X, cells[i].Z)] = new Vector2(cells[i].X + offsets[i].X, cells[i].Z + offsets[i].Z);

        // Reserves free neighbours whose centre lies within MinSeparation (0.7225 is 0.85 squared)
        // of a cell's actual spot, so nothing later is placed that close.
        int reservedNow = 0;
        for (int i = 0; i < cells.Count; i++)
        {
            foreach (Vector3I step in Neighbours)
            {
                int nx = cells[i].X + step.X;
                int nz = cells[i].Z + step.Z;
                if (nx < 0 || nx >= size.X || nz < 0 || nz >= size.Z || occ[nz, nx]
                    || cells.Exists(s => s.X == nx && s.Z == nz))
                    continue;
                float dx = cells[i].X + offsets[i].X - nx;
                float dz = cells[i].Z + offsets[i].Z - nz;
                if (dx * dx + dz * dz >= 0.7225f)
                    continue;
                occ[nz, nx] = true;
                _reservedTiles.Add(TileKey(nx, nz));
                reservedNow++;
            }
        }
        _reserved += reservedNow;
        // Returns only the cells added; it is below want - before when the ground refused.
        return cells.Count - before;
    }

    private static void Retally(string? fromOre, string? fromGrade, string toOre, string toGrade)
    {
        // A null old grade means a native rock or free site became a new seed, so the seed total
        // rises; otherwise the count moves between grades.
        if (fromGrade == null)
            _seeds++;
        else if (fromGrade == "lean")
            _seedsLean--;
        else if (fromGrade == "rich")
            _seedsRich--;
        else
            _seedsCommon--;

        if (toGrade == "lean")
            _seedsLean++;
        else if (toGrade == "rich")
            _seedsRich++;
        else
            _seedsCommon++;

        if (fromOre != null)
        {
            _seedsByOre.TryGetValue(fromOre, out int from);
            // The old ore's count never drops below zero.
            _seedsByOre[fromOre] = Math.Max(0, from - 1);
        }
        _seedsByOre.TryGetValue(toOre, out int to);
        _seedsByOre[toOre] = to + 1;
    }

    private static void GuaranteeRichSeam(MapGenerator inst)
    {
        try
        {
            // Any rich seed rolled this map already satisfies the guarantee.
            if (_seedsRich > 0)
                return;
            if (!MiningTunables.GuaranteeRich)
            {
                _guarantee = "none rolled — guarantee is switched off in Mod Settings";
                return;
            }
            Gen? gen = ReadGen(inst);
            if (gen == null)
            {
                _guarantee = "SKIPPED — generator internals unavailable";
                return;
            }
            Seam? seam = PickPromotionCandidate(gen.Size, gen.Occ, gen.Road, gen.Parcel, inst);
            if (seam == null)
            {
                _guarantee = "SKIPPED — this map grew neither an ore seam nor a rock to promote";
                return;
            }
            // A native rock has no ore and becomes rich iron; the base rich vein is the last
            // fallback.
            RockDec vein = OreTable.Vein(seam.Ore ?? "Iron", "rich") ?? OreVeins.RichVeinDec;
            if (vein == null)
            {
                _guarantee = "SKIPPED — no rich vein dec is loaded";
                return;
            }

            Vector3I origin = seam.Tiles[0];
            int before = seam.Tiles.Count;
            string? fromGrade = seam.GradeName;
            string? fromOre = seam.Ore;
            int want = SeamSize("rich", origin.X, origin.Z);
            GrowSeam(seam, vein, want, gen);
            // Counts are moved before Ore and GradeName are overwritten.
            Retally(fromOre, fromGrade, fromOre ?? "Iron", "rich");
            seam.Ore = fromOre ?? "Iron";
            seam.GradeName = "rich";
            seam.Guaranteed = true;
            if (!_seams.Contains(seam))
                _seams.Add(seam);

            // Records where the rich seam came from and whether the ground allowed its full size.
            _guarantee = (fromGrade == null
                             ? $"none rolled — promoted a map rock at ({origin.X},{origin.Z}) to iron"
                             : $"none rolled — promoted a {fromGrade} {fromOre} seam at ({origin.X},{origin.Z}) from {before} cell(s)")
                         + $" → rich, {seam.Tiles.Count}/{want} cells"
                         + (seam.Tiles.Count < want ? " (the ground refused the rest)" : "");
        }
        catch (Exception e)
        {
            _guarantee = "FAILED part-way, map still generates: " + e.Message;
        }
    }

    internal static float BiomeWeight(RockDec? dec, BiomeDec biome)
    {
        // Zero for a null dec or one missing from the biome's table.
        if (dec == null || !biome.RockWeights.TryGetValue(dec, out float weight))
            return 0f;
        return weight;
    }

    private readonly struct Grade
    {
        internal readonly string Name;
        internal readonly int MinExtra;
        internal readonly int MaxExtra;

        internal Grade(string name, int minExtra, int maxExtra)
        {
            Name = name;
            MinExtra = minExtra;
            MaxExtra = maxExtra;
        }
    }

    private sealed class Seam
    {
        /// <summary>
        /// GradeName and Ore are null for a native rock or free site not yet converted.
        /// </summary>
        internal string? GradeName;
        internal string? Ore;
        internal bool Guaranteed;
        /// <summary>
        /// Squared distance from the map middle, set only for native rocks.
        /// </summary>
        internal float Dist2;
        /// <summary>
        /// Tiles[0] is the seam's origin; Bases holds unjittered world spots and Requests holds
        /// spawn requests, both parallel to Tiles. A null request marks an unattached seed.
        /// </summary>
        internal readonly List<Vector3I> Tiles = new List<Vector3I>();
        internal readonly List<Vector3> Bases = new List<Vector3>();
        internal readonly List<SpawnRequest> Requests = new List<SpawnRequest>();
    }

    private sealed class Gen
    {
        internal MapGenerator Inst = null!;
        /// <summary>
        /// Grids are indexed [z, x].
        /// </summary>
        internal Vector3I Size;
        internal bool[,] Occ = null!;
        internal bool[,]? Road;
        internal bool[,]? Parcel;
        internal IList Spawned = null!;
    }

    [GamePatch(typeof(ArchitectUtility), "InitializeDecs")]
    internal static class Patch_InitializeDecs
    {
        /// <summary>
        /// Vein seeding and smelting setup are guarded separately, so one failing does not stop the
        /// other.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                EnsureVeinsInBiomes();
            }
            catch (Exception e)
            {
                MiningMod.Log("[worldgen] InitializeDecs postfix failed: " + e);
            }
            try
            {
                Smelting.Install();
            }
            catch (Exception e)
            {
                MiningMod.Log("[smelting] InitializeDecs postfix failed: " + e);
            }
        }
    }

    /// <summary>The home map's open ground gets common iron where the table rolled ashsteel.</summary>
    [GamePatch(typeof(MapGenerator), "PlaceEntityAtPos", new[] { typeof(EntityDec), typeof(Vector3), typeof(Vector3) })]
    internal static class Patch_PlaceEntityAtPos_NoHomeAshsteel
    {
        private static void Prefix(ref EntityDec entityToSpawn)
        {
            try
            {
                // Acts only during a sweep on a map begun without a home map, and only on
                // rich-only ore seeds.
                if (!_inSweep || !_homeGen || !OreTable.TryGet(entityToSpawn, out OreTable.Ore ore, out string _) || !ore.RichOnly)
                    return;
                RockDec iron = OreTable.Vein("Iron", "common");
                if (iron == null)
                    return;
                // Replacing the ref argument makes the generator place common iron instead.
                entityToSpawn = iron;
                _ashsteelKeptOff++;
            }
            catch
            {
            }
        }
    }

    /// <summary>Every placed thing marks its tile; a placed vein seed blooms into a seam.</summary>
    [GamePatch(typeof(MapGenerator), "PlaceEntityAtPos", new[] { typeof(EntityDec), typeof(Vector3), typeof(Vector3) })]
    internal static class Patch_PlaceEntityAtPos_Cluster
    {
        private static void Postfix(EntityDec entityToSpawn, Vector3 position, MapGenerator __instance)
        {
            try
            {
                // Rounds the world position to a tile; Y is divided by 3 before rounding.
                Vector3I origin = new Vector3I(
                    Mathf.RoundToInt(position.X), Mathf.RoundToInt(position.Y / 3f), Mathf.RoundToInt(position.Z));
                // Every placement marks its tile, even outside a sweep, so later seams and sites
                // keep off it.
                _thingTiles.Add(TileKey(origin.X, origin.Z));
                if (!_inSweep)
                    return;

                Grade? gradeOf = GradeOf(entityToSpawn);
                if (!gradeOf.HasValue)
                {
                    NoteFallbackRock(entityToSpawn, origin, __instance);
                    return;
                }
                RockDec vein = (RockDec)entityToSpawn;
                if (FSize == null || FOccupancy == null || FSpawned == null || MHeight == null)
                    return;

                Vector3I size = (Vector3I)FSize.GetValue(__instance)!;
                bool[,] occ = (bool[,])FOccupancy.GetValue(__instance)!;
                IList? spawned = FSpawned.GetValue(__instance) as IList;
                if (occ == null || spawned == null)
                    return;
                bool[,]? road = FRoad != null ? FRoad.GetValue(__instance) as bool[,] : null;
                bool[,]? parcel = FParcel != null ? FParcel.GetValue(__instance) as bool[,] : null;

                _seeds++;
                Grade grade = gradeOf.Value;
                if (grade.Name == "lean")
                    _seedsLean++;
                else if (grade.Name == "rich")
                    _seedsRich++;
                else
                    _seedsCommon++;

                if (OreTable.TryGet(vein, out OreTable.Ore seededOre, out string _))
                {
                    _seedsByOre.TryGetValue(seededOre.Name, out int count);
                    _seedsByOre[seededOre.Name] = count + 1;
                }

                List<Vector3I> cells = new List<Vector3I> { origin };
                int extra = ExtraCells(in grade, origin.X, origin.Z);
                int grown = 0;
                // Tries each neighbour once, stopping when extra cells are grown; a refused
                // neighbour counts under its first failing check and is not retried.
                foreach (Vector3I step in Neighbours)
                {
                    if (grown >= extra)
                        break;
                    int x = origin.X + step.X;
                    int z = origin.Z + step.Z;
                    if (x < 0 || x >= size.X || z < 0 || z >= size.Z)
                        _refOob++;
                    else if (occ[z, x])
                        _refOcc++;
                    else if (_thingTiles.Contains(TileKey(x, z)))
                        _refPlant++;
                    else if (road != null && road[z, x])
                        _refRoad++;
                    else if (parcel != null && parcel[z, x])
                        _refParcel++;
                    else
                    {
                        int height = (int)MHeight.Invoke(__instance, new object[] { x, z })!;
                        if (height < 0)
                        {
                            _refNoTerrain++;
                        }
                        else
                        {
                            // Grown cells are marked occupied so later placements by the generator
                            // avoid them.
                            occ[z, x] = true;
                            _placed++;
                            cells.Add(new Vector3I(x, height, z));
                            grown++;
                        }
                    }
                }

                List<Vector2> obstacles = new List<Vector2>();
                foreach (Vector3I cell in cells)
                {
                    foreach (Vector3I step in Neighbours)
                    {
                        int nx = cell.X + step.X;
                        int nz = cell.Z + step.Z;
                        if (nx < 0 || nx >= size.X || nz < 0 || nz >= size.Z)
                            continue;
                        if (!occ[nz, nx] && !_thingTiles.Contains(TileKey(nx, nz)))
                            continue;
                        if (cells.Exists(s => s.X == nx && s.Z == nz))
                            continue;
                        // Obstacles include any occupied or placed neighbour, reservations among
                        // them, at its jittered spot where one is recorded.
                        Vector2 at = _placedCells.TryGetValue(TileKey(nx, nz), out Vector2 placedAt) ? placedAt : new Vector2(nx, nz);
                        if (!obstacles.Contains(at))
                            obstacles.Add(at);
                    }
                }

                Vector3[] offsets = SeamOffsets(cells, obstacles);
                for (int i = 0; i < cells.Count; i++)
                    _placedCells[TileKey(cells[i].X, cells[i].Z)] = new Vector2(cells[i].X + offsets[i].X, cells[i].Z + offsets[i].Z);

                // Reserves free neighbours within MinSeparation of a cell's actual spot, as
                // GrowSeam does.
                int reservedNow = 0;
                for (int i = 0; i < cells.Count; i++)
                {
                    foreach (Vector3I step in Neighbours)
                    {
                        int nx = cells[i].X + step.X;
                        int nz = cells[i].Z + step.Z;
                        if (nx < 0 || nx >= size.X || nz < 0 || nz >= size.Z || occ[nz, nx]
                            || cells.Exists(s => s.X == nx && s.Z == nz))
                            continue;
                        float dx = cells[i].X + offsets[i].X - nx;
                        float dz = cells[i].Z + offsets[i].Z - nz;
                        if (dx * dx + dz * dz >= 0.7225f)
                            continue;
                        occ[nz, nx] = true;
                        _reservedTiles.Add(TileKey(nx, nz));
                        reservedNow++;
                    }
                }
                _reserved += reservedNow;

                Seam seam = new Seam
                {
                    GradeName = grade.Name,
                    Ore = OreTable.TryGet(vein, out OreTable.Ore ore, out string _) ? ore.Name : "Iron",
                };
                seam.Tiles.Add(cells[0]);

                bool attached = false;
                // The seed's spawn request is taken to be the generator's last one when its entity
                // has this vein dec.
                if (spawned.Count > 0
                    && spawned[spawned.Count - 1] is SpawnRequest seed
                    && seed.Entity != null
                    && ReferenceEquals(seed.Entity.Dec, vein))
                {
                    // The base is recorded before jitter is added, so a later re-mint starts from
                    // the unjittered spot.
                    seam.Bases.Add(seed.SpawnPosition);
                    seam.Requests.Add(seed);
                    seed.SpawnRotation = CellRotation(origin.X, origin.Z);
                    seed.SpawnPosition += offsets[0];
                    attached = true;
                }
                if (!attached)
                {
                    seam.Bases.Add(VectorExtensions.ToWorldSpace(origin));
                    // No request was found, so a null marks the seed; Promotable and
                    // PickPromotionCandidate skip such seams.
                    seam.Requests.Add(null!);
                }

                // Cells after the origin get their own requests in the generator's spawn list.
                for (int i = 1; i < cells.Count; i++)
                {
                    SpawnRequest request = new SpawnRequest
                    {
                        Entity = vein.MakeEntity(),
                        SpawnPosition = VectorExtensions.ToWorldSpace(cells[i]) + offsets[i],
                        SpawnRotation = CellRotation(cells[i].X, cells[i].Z),
                    };
                    spawned.Add(request);
                    seam.Tiles.Add(cells[i]);
                    seam.Bases.Add(VectorExtensions.ToWorldSpace(cells[i]));
                    seam.Requests.Add(request);
                }
                _seams.Add(seam);
            }
            catch (Exception e)
            {
                // The seed still stands as a single vein when this fails.
                MiningMod.Log("[worldgen] cluster bloom failed (seed stays a single vein, no crash): " + e.Message);
            }
        }
    }

    [GamePatch(typeof(MapGenerator), "PlaceRocksAndPlants")]
    internal static class Patch_PlaceRocksAndPlants_Summary
    {
        private static void Prefix()
        {
            // Opens the sweep window in which blooming, fallback noting and the home-map swap act.
            _inSweep = true;
            try
            {
                // A missing world also counts as no home map; any exception treats the map as not
                // the home map.
                _homeGen = World.Active?.HomeMap is null;
            }
            catch
            {
                _homeGen = false;
            }
            _ashsteelKeptOff = 0;
        }

        private static void Postfix(MapGenerator __instance)
        {
            try
            {
                if (_homeGen)
                    MiningMod.Log($"[worldgen] the home map: {_ashsteelKeptOff} ashsteel seed(s) placed as common iron (no ashsteel on its open ground).");

                // The rich guarantee runs first, so every-ore checks yields that already include
                // the promoted seam and spaces from it as a guaranteed origin.
                GuaranteeRichSeam(__instance);
                GuaranteeEveryOre(__instance);

                MiningMod.Log(
                    $"[worldgen] map done: {_seeds} vein seed(s) "
                    + $"(lean {_seedsLean}, common {_seedsCommon}, rich {_seedsRich}) bloomed → {_placed} extra cell(s) placed; "
                    + $"refused oob={_refOob} occupied={_refOcc} plant={_refPlant} road={_refRoad} parcel={_refParcel} noTerrain={_refNoTerrain}; "
                    + $"reserved {_reserved} neighbour tile(s) to keep cells clear of other things"
                    + (_guarantee == null ? "" : "; rich guarantee: " + _guarantee)
                    + "; by ore: "
                    + string.Join(", ", OreTable.All.Select(o =>
                        $"{o.Name} {(_seedsByOre.TryGetValue(o.Name, out int n) ? n : 0)}"))
                    + (_everyOre == null ? "." : "; every ore: " + _everyOre + "."));
            }
            catch
            {
            }
            finally
            {
                // Runs even when the summary throws, so the sweep flag, published results and
                // per-map reset never leak into the next map.
                _inSweep = false;
                MapsGenerated++;
                // Cells on the map are seeds plus extra cells grown by blooms and guarantees.
                LastMapCells = _seeds + _placed;
                LastMapSplit = $"lean {_seedsLean}, common {_seedsCommon}, rich {_seedsRich}";
                LastMapGuarantee = _guarantee;
                LastMapEveryOre = _everyOre;

                _refPlant = 0;
                _refNoTerrain = 0;
                _refParcel = 0;
                _refRoad = 0;
                _refOcc = 0;
                _refOob = 0;
                _placed = 0;
                _seeds = 0;
                _reserved = 0;
                _seedsRich = 0;
                _seedsCommon = 0;
                _seedsLean = 0;
                // All per-map sets and lists are emptied so tiles, seams and fallbacks from this
                // map cannot affect the next.
                _placedCells.Clear();
                _seams.Clear();
                _reservedTiles.Clear();
                _thingTiles.Clear();
                _fallbackRock = null;
                _fallbackDist2 = float.MaxValue;
                _nativeRocks.Clear();
                _guarantee = null;
                _seedsByOre.Clear();
                _everyOre = null;
            }
        }
    }
}
