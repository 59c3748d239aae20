/*
 * Tracks per-world mining statistics, maps rock decs to ore types and grades, spawns test vein
 * cells, and records each finished mining job. MiningState keeps the shared static state: total
 * ore, a rolling window of mined events, per-item totals, deposits and a survey flag. It writes
 * that state to a line-based "key=value" text blob and reads it back. Load must run before the
 * next WatchWorld call; it sets a flag so the freshly loaded world is adopted instead of being
 * reset. The ToilMine.DoWork postfix uses OreVeins.IsVein and OreTable to decide whether a
 * finished job counts, then feeds RecordItem, TotalOreProduced and RecordMined.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshMining
{
    /// <summary>
    /// Static state shared by every caller for the current world. Reset clears it, along with the
    /// research samples and cave-in data that Save also writes.
    /// </summary>
    internal static class MiningState
    {
        /// <summary>
        /// Format version of the saved blob. Neither Save nor Load below writes or checks it.
        /// </summary>
        public const int BlobVersion = 4;
        internal const double DaySeconds = 86400.0;
        internal const double WindowDays = 3.0;
        /// <summary>
        /// Upper bound on Window entries, both while recording and while loading.
        /// </summary>
        private const int MaxEvents = 512;

        internal static long TotalOreProduced;
        internal static bool Surveyed;

        /// <summary>
        /// A weak reference does not keep a closed world alive. If that world is collected,
        /// TryGetTarget fails and WatchWorld treats the active world as new.
        /// </summary>
        private static WeakReference<World> _boundWorld;
        /// <summary>
        /// Set by Load so the next WatchWorld adopts the active world without wiping the state just
        /// loaded.
        /// </summary>
        private static bool _bindNext;

        /// <summary>
        /// Mined events as (game seconds, amount), in insertion order, so the oldest come first.
        /// </summary>
        private static readonly List<(double time, int amount)> Window = new List<(double time, int amount)>();
        internal static readonly Dictionary<string, int> Deposits = new Dictionary<string, int>();
        internal static readonly Dictionary<string, long> MinedByItem = new Dictionary<string, long>();

        internal static void RecordMined(int amount, double nowSeconds)
        {
            // Zero and negative amounts are ignored, so the window only holds positive amounts.
            if (amount <= 0)
                return;

            // When over the cap, the oldest entries at the front are dropped. At 513 entries, one
            // is removed and 512 remain.
            Window.Add((nowSeconds, amount));
            if (Window.Count > MaxEvents)
                Window.RemoveRange(0, Window.Count - MaxEvents);

            Prune(nowSeconds);
        }

        internal static double ProductionPerDay(double nowSeconds)
        {
            // Sums what remains after pruning and spreads it over the full window length, however
            // old the oldest entry is. For example, 30 and 60 ore inside the last three days give
            // 90 / 3.0 = 30 per day.
            Prune(nowSeconds);
            if (Window.Count == 0)
                return 0.0;

            long total = 0;
            foreach ((double time, int amount) entry in Window)
                total += entry.amount;

            // Dividing the long by a double gives a fractional rate rather than truncating it.
            return total / WindowDays;
        }

        internal static double NowSeconds()
        {
            // Falls back to 0 when there is no active world or clock, or when reading them throws.
            try
            {
                return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        private static void Prune(double nowSeconds)
        {
            // With now = 300000 s, the cutoff is 300000 - 3 * 86400 = 40800. Entries before that
            // are dropped, and so are entries stamped later than 300001, more than a second ahead
            // of now.
            double cutoff = nowSeconds - WindowDays * DaySeconds;
            Window.RemoveAll(e => e.time < cutoff || e.time > nowSeconds + 1.0);
        }

        internal static void RecordItem(string item, int n)
        {
            // A missing item starts at 0, so the first call just stores n.
            MinedByItem.TryGetValue(item, out long current);
            MinedByItem[item] = current + n;
        }

        /// <summary>
        /// One record per line. The "ore" and "survey" keys are plain, while keyed records use
        /// prefixes: m: for window entries, i: per item, s: samples, c: cave-in tiles and d:
        /// deposits. Numbers are written with the invariant culture, and "R" keeps each double's
        /// exact value for round-tripping.
        /// </summary>
        internal static string Save()
        {
            var sb = new StringBuilder();
            sb.Append("ore=").Append(TotalOreProduced.ToString(CultureInfo.InvariantCulture)).Append('\n');

            foreach ((double time, int amount) in Window)
            {
                sb.Append("m:").Append(time.ToString("R", CultureInfo.InvariantCulture))
                  .Append('=').Append(amount.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            foreach (KeyValuePair<string, long> kvp in MinedByItem)
            {
                sb.Append("i:").Append(kvp.Key).Append('=')
                  .Append(kvp.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            if (Surveyed)
                sb.Append("survey=1\n");

            foreach (KeyValuePair<string, int> kvp in ResearchSamples.Delivered)
            {
                sb.Append("s:").Append(kvp.Key).Append('=')
                  .Append(kvp.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            foreach (Godot.Vector3I tile in CaveIns.PendingTiles)
            {
                // The tile coordinates form the key. The "=1" suffix only gives Load an '=' to
                // split on.
                sb.Append("c:").Append(tile.X).Append(',').Append(tile.Y).Append(',').Append(tile.Z).Append("=1\n");
            }

            foreach (KeyValuePair<string, int> kvp in Deposits)
            {
                sb.Append("d:").Append(kvp.Key).Append('=')
                  .Append(kvp.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }

            return sb.ToString();
        }

        internal static void Reset()
        {
            // Clears the data of two other classes as well, because Save and Load handle their
            // state in the same blob.
            ResearchSamples.Delivered.Clear();
            CaveIns.Forget();
            TotalOreProduced = 0;
            Deposits.Clear();
            MinedByItem.Clear();
            Surveyed = false;
            Window.Clear();
        }

        internal static void OnWorldClosed()
        {
            Reset();
            _boundWorld = null;
            _bindNext = false;
        }

        /// <summary>
        /// Polled to detect a world switch that happened without a Load. The same world does
        /// nothing, and an unseen world wipes all state before binding to it.
        /// </summary>
        internal static void WatchWorld()
        {
            World active;
            try
            {
                // World.Active can throw, for example during a transition. The check is then
                // skipped until the next call.
                active = World.Active;
            }
            catch
            {
                return;
            }

            if (active == null)
                return;

            if (_bindNext)
            {
                // The first world seen after Load is the loaded one, so it is bound as-is and
                // keeps its data.
                _bindNext = false;
                _boundWorld = new WeakReference<World>(active);
                return;
            }

            if (_boundWorld != null && _boundWorld.TryGetTarget(out World bound) && ReferenceEquals(bound, active))
                return;

            // Checked before Reset only so the log reports discarded totals. Deposits are not part
            // of this check.
            bool hadData = TotalOreProduced != 0 || MinedByItem.Count > 0 || Surveyed || Window.Count > 0;
            Reset();
            _boundWorld = new WeakReference<World>(active);
            if (hadData)
                MiningMod.Log("[state] a new colony with no save behind it: mining totals start at 0.");
        }

        internal static void Load(RenriMex.NativeKit.SaveLoad s)
        {
            // Clears any previous world's data first, so an empty or missing save yields zeroed
            // state that is still bound on the next WatchWorld.
            Reset();
            _bindNext = true;

            if (s == null || !s.Existed || string.IsNullOrEmpty(s.Data))
                return;

            foreach (string line in s.Data.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Splits on the last '=', so a key may itself contain '='. A line with no '=' or
                // with an empty key is skipped.
                int eq = line.LastIndexOf('=');
                if (eq <= 0)
                    continue;

                string key = line.Substring(0, eq);
                string value = line.Substring(eq + 1);

                if (key == "ore")
                {
                    if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ore))
                        TotalOreProduced = ore;
                }
                else if (key.StartsWith("m:"))
                {
                    // Entries past MaxEvents are dropped. Loaded times are not pruned here, only
                    // on the next RecordMined or ProductionPerDay.
                    if (double.TryParse(key.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out double time) &&
                        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) &&
                        amount > 0 && Window.Count < MaxEvents)
                    {
                        Window.Add((time, amount));
                    }
                }
                else if (key.StartsWith("i:"))
                {
                    if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long mined))
                        MinedByItem[key.Substring(2)] = mined;
                }
                else if (key == "survey")
                {
                    // Any value other than "1" clears the flag.
                    Surveyed = value == "1";
                }
                else if (key.StartsWith("s:"))
                {
                    // Zero and negative sample counts are not restored.
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int delivered) && delivered > 0)
                        ResearchSamples.Delivered[key.Substring(2)] = delivered;
                }
                else if (key.StartsWith("c:"))
                {
                    string[] parts = key.Substring(2).Split(',');
                    // A key such as "c:3,0,5" yields the tile (3, 0, 5). Anything not exactly
                    // three integers is ignored.
                    if (parts.Length == 3 &&
                        int.TryParse(parts[0], out int x) &&
                        int.TryParse(parts[1], out int y) &&
                        int.TryParse(parts[2], out int z))
                    {
                        CaveIns.Restore(new Godot.Vector3I(x, y, z));
                    }
                }
                else if (key.StartsWith("d:") &&
                         int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int deposit))
                {
                    Deposits[key.Substring(2)] = deposit;
                }
            }
        }
    }

    /// <summary>
    /// Process-wide settings with their defaults. They are not touched by Reset, Save or Load, so
    /// they carry over between worlds.
    /// </summary>
    internal static class MiningTunables
    {
        internal static double Abundance = 1.0;
        internal static bool GuaranteeRich = true;
        internal static bool EveryOre = true;
        internal static bool Survey = true;
        internal static bool IronGivesSteel = false;
    }

    internal static class OreTable
    {
        /// <summary>
        /// One ore type. Its vein decs are looked up by name, and Item names its item. An empty
        /// Home means no biome preference.
        /// </summary>
        internal sealed class Ore
        {
            internal readonly string Name;
            internal readonly string Item;
            internal readonly double Rarity;
            internal readonly string[] Home;
            internal readonly bool RichOnly;

            internal Ore(string name, string item, double rarity, string[] home, bool richOnly = false)
            {
                Name = name;
                Item = item;
                Rarity = rarity;
                Home = home;
                RichOnly = richOnly;
            }
        }

        /// <summary>
        /// Biome name groups shared by several ores' Home lists.
        /// </summary>
        private static readonly string[] Temperate = new[] { "TemperateGrassland", "TemperateForest" };
        private static readonly string[] Dry = new[] { "Arid", "Desert" };

        internal static readonly Ore[] All = new[]
        {
            new Ore("Iron", "AshIronOre", 1.0, Array.Empty<string>()),
            new Ore("Coal", "AshCoal", 1.0, Temperate),
            new Ore("Copper", "AshCopperOre", 0.6, Dry),
            new Ore("Tin", "AshTinOre", 0.6, Temperate),
            new Ore("Sulfur", "AshSulfur", 0.6, Dry),
            new Ore("Titanium", "AshTitaniumOre", 0.25, Array.Empty<string>()),
            new Ore("Uranium", "AshUraniumOre", 0.25, new[] { "Desert" }),
            new Ore("Ashsteel", "AshAshsteelOre", 0.08, Array.Empty<string>(), true),
        };

        /// <summary>
        /// Grade order runs from poorest to best. Build uses these names to pick each dec's name
        /// suffix.
        /// </summary>
        internal static readonly string[] GradeNames = new[] { "lean", "common", "rich" };
        internal static readonly string[] ScrapNames = new[]
        {
            "AshScrapHeap",
            "AshScrapHeapB",
            "AshScrapHeapC",
            "AshScrapHeapD",
        };

        /// <summary>
        /// Lazily filled by Build. _byDec also includes the generic veins, while _vein only holds
        /// the typed ores.
        /// </summary>
        private static Dictionary<RockDec, (Ore ore, string grade)> _byDec;
        private static Dictionary<(string ore, string grade), RockDec> _vein;
        private static RockDec[] _scrap;

        /// <summary>
        /// The common grade has no suffix, so Iron's grades map to AshIronVeinLean, AshIronVein and
        /// AshIronVeinRich.
        /// </summary>
        private static string Suffix(string grade)
        {
            switch (grade)
            {
                case "lean":
                    return "Lean";
                case "rich":
                    return "Rich";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Ores without a home list get a neutral 1.0. Otherwise Copper gets 1.5 in "Desert" and
        /// 0.5 in "TemperateForest".
        /// </summary>
        internal static double Bias(Ore ore, string biome)
        {
            if (ore.Home.Length != 0)
            {
                if (Array.IndexOf(ore.Home, biome) < 0)
                    return 0.5;
                return 1.5;
            }

            return 1.0;
        }

        private static void Build()
        {
            // Runs once. Once _byDec is set, later calls return at once, even if some decs were
            // not found the first time.
            if (_byDec != null)
                return;

            _byDec = new Dictionary<RockDec, (Ore, string)>();
            _vein = new Dictionary<(string ore, string grade), RockDec>();

            foreach (Ore ore in All)
            {
                foreach (string grade in GradeNames)
                {
                    RockDec dec = Dec.Database<RockDec>.Get("Ash" + ore.Name + "Vein" + Suffix(grade));
                    // A grade with no matching dec is simply skipped, so an ore may have fewer
                    // than three grades.
                    if (dec == null)
                        continue;

                    _byDec[dec] = (ore, grade);
                    _vein[(ore.Name, grade)] = dec;
                }
            }

            // The three generic vein decs are treated as Iron (the first ore) with their own
            // grades. They go into _byDec only, so Vein and TypedVeins never return them.
            Ore first = All[0];
            foreach ((string name, string grade) in new[]
                     {
                         ("AshOreVeinLean", "lean"),
                         ("AshOreVein", "common"),
                         ("AshOreVeinRich", "rich"),
                     })
            {
                RockDec dec = Dec.Database<RockDec>.Get(name);
                if (dec != null)
                    _byDec[dec] = (first, grade);
            }
        }

        internal static bool TryGet(Dec.Dec dec, out Ore ore, out string grade)
        {
            Build();
            // A null or non-rock dec fails the pattern match and returns false with both outputs
            // null.
            if (dec is RockDec rock && _byDec.TryGetValue(rock, out (Ore ore, string grade) entry))
            {
                ore = entry.ore;
                grade = entry.grade;
                return true;
            }

            ore = null;
            grade = null;
            return false;
        }

        internal static RockDec Vein(string ore, string grade)
        {
            Build();
            // A null ore, or an unknown ore or grade, returns null.
            return ore != null && _vein.TryGetValue((ore, grade), out RockDec dec)
                ? dec
                : null;
        }

        internal static IEnumerable<RockDec> TypedVeins
        {
            get
            {
                Build();
                return _vein.Values;
            }
        }

        internal static RockDec[] ScrapHeaps
        {
            get
            {
                // Resolved on first access and cached. Names without a dec are left out, so the
                // array may be shorter than ScrapNames.
                return _scrap ??= ScrapNames
                    .Select(name => Dec.Database<RockDec>.Get(name))
                    .Where(dec => dec != null)
                    .ToArray();
            }
        }

        internal static bool IsScrap(Dec.Dec dec)
        {
            return dec is RockDec rock && Array.IndexOf(ScrapHeaps, rock) >= 0;
        }
    }

    internal static class OreVeins
    {
        /// <summary>
        /// Generic vein decs not tied to a specific ore. OreTable maps them to Iron.
        /// </summary>
        internal const string VeinDecName = "AshOreVein";
        internal const string LeanVeinDecName = "AshOreVeinLean";
        internal const string RichVeinDecName = "AshOreVeinRich";

        private static RockDec _veinDec;
        private static RockDec _leanVeinDec;
        private static RockDec _richVeinDec;

        /// <summary>
        /// Each dec is looked up on first use and cached. A failed lookup returns null and is
        /// retried on the next access.
        /// </summary>
        internal static RockDec VeinDec => _veinDec ??= Dec.Database<RockDec>.Get(VeinDecName);
        internal static RockDec LeanVeinDec => _leanVeinDec ??= Dec.Database<RockDec>.Get(LeanVeinDecName);
        internal static RockDec RichVeinDec => _richVeinDec ??= Dec.Database<RockDec>.Get(RichVeinDecName);

        /// <summary>
        /// A dec counts as a vein if it is one of the three generic vein decs, a scrap heap, or any
        /// typed ore vein. The mining postfix and RemainingCells both rely on this test.
        /// </summary>
        internal static bool IsVein(Dec.Dec dec)
        {
            return dec != null &&
                   ((object)dec == VeinDec ||
                    (object)dec == LeanVeinDec ||
                    (object)dec == RichVeinDec ||
                    OreTable.IsScrap(dec) ||
                    OreTable.TryGet(dec, out _, out _));
        }

        internal static Human PlayerAnchor()
        {
            Map map = World.Active?.ActiveMap;
            if (map == null)
                return null;

            // The first spawned human of the player's faction, or null if there is none.
            return map.GetSpawnedEntities<Human>()
                .FirstOrDefault(h => h.Faction == FactionDecOf.Player);
        }

        internal static int RemainingCells()
        {
            Map map = World.Active?.ActiveMap;
            if (map == null)
                return 0;

            return map.GetSpawnedEntities<StaticEntity>().Count(s => IsVein(s.Dec));
        }

        /// <summary>
        /// Five cell offsets from the anchor: a row of three cells 3–5 tiles along X, plus two more
        /// beside its first two cells one step along Z.
        /// </summary>
        private static readonly Godot.Vector3I[] Cluster =
        {
            new Godot.Vector3I(3, 0, 0),
            new Godot.Vector3I(4, 0, 0),
            new Godot.Vector3I(5, 0, 0),
            new Godot.Vector3I(3, 0, 1),
            new Godot.Vector3I(4, 0, 1),
        };

        internal static void SpawnClusterNearAnchor()
        {
            try
            {
                Map map = World.Active?.ActiveMap;
                var anchor = PlayerAnchor();
                var vein = VeinDec;

                if (map == null || anchor == null)
                {
                    MiningMod.Log("[vein] no map/colonist.");
                    return;
                }

                if (vein == null)
                {
                    MiningMod.Log("[vein] AshOreVein dec MISSING — the mod's Decs/ didn't load (check the loader log).");
                    return;
                }

                Godot.Vector3I center = anchor.PositionWorld.ToMapSpace();

                var cells = Cluster.Select(o => center + o).ToList();
                // Returns one world-space offset per cell, matched by index to cells.
                Godot.Vector3[] offs = OreWorldgen.SeamOffsets(cells, null);

                int spawned = 0;
                for (int i = 0; i < cells.Count; i++)
                {
                    var ent = vein.MakeEntity() as StaticEntity;
                    if (ent == null)
                        continue;

                    // Each cell is placed at its map cell converted to world space, plus its seam
                    // offset, and rotated according to its X and Z.
                    ent.Spawn(map, cells[i].ToWorldSpace() + offs[i], OreWorldgen.CellRotation(cells[i].X, cells[i].Z), true);
                    spawned++;
                }
                MiningMod.Log($"[vein] spawned {spawned} ore-vein cells near {center}. Assign a miner (Mining work type) and dig them out.");
            }
            catch (Exception e)
            {
                MiningMod.Log("[vein] spawn failed: " + e);
            }
        }

        internal static void SpawnAllGradesNearAnchor()
        {
            try
            {
                Map map = World.Active?.ActiveMap;
                var anchor = PlayerAnchor();
                if (map == null || anchor == null)
                {
                    MiningMod.Log("[vein] no map/colonist.");
                    return;
                }

                // The number of cells grows with grade: 2 lean, 5 common, 7 rich.
                var seams = new (RockDec dec, string grade, int cells)[]
                {
                    (LeanVeinDec, "lean", 2),
                    (VeinDec, "common", 5),
                    (RichVeinDec, "rich", 7),
                };

                Godot.Vector3I center = anchor.PositionWorld.ToMapSpace();
                int row = 0;
                int spawned = 0;

                foreach ((RockDec dec, string grade, int cells) in seams)
                {
                    if (dec == null)
                    {
                        MiningMod.Log("[vein] " + grade + " dec MISSING — Decs/ didn't load (check the loader log).");
                        // A missing dec still advances the row, so the other seams keep their
                        // places.
                        row += 4;
                        continue;
                    }

                    // Cells fill two-wide columns along X. For 7 cells, i = 0..6 gives X offsets
                    // 3,3,4,4,5,5,6 and Z offsets row, row+1 alternating. The rows are 0, 4 and 8.
                    var positions = Enumerable.Range(0, cells)
                        .Select(i => center + new Godot.Vector3I(3 + (i / 2), 0, row + (i % 2)))
                        .ToList();
                    Godot.Vector3[] offs = OreWorldgen.SeamOffsets(positions, null);

                    int seamSpawned = 0;
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var ent = dec.MakeEntity() as StaticEntity;
                        if (ent == null)
                            continue;

                        ent.Spawn(map, positions[i].ToWorldSpace() + offs[i], OreWorldgen.CellRotation(positions[i].X, positions[i].Z), true);
                        seamSpawned++;
                        spawned++;
                    }

                    MiningMod.Log($"[vein] {grade}: {seamSpawned} cell(s).");
                    row += 4;
                }

                MiningMod.Log("[vein] spawned " + spawned +
                              " cell(s) as three seams (lean → common → rich, nearest first). " +
                              "Look at them, then mine one of each and compare the Steel.");
            }
            catch (Exception e)
            {
                MiningMod.Log("[vein] grade spawn failed: " + e);
            }
        }

        [RenriMex.NativeKit.GamePatch(typeof(ToilMine), "DoWork")]
        internal static class Patch_ToilMine_DoWork
        {
            /// <summary>
            /// By the patch's naming convention, __result is DoWork's return value and ___target is
            /// the instance's target field.
            /// </summary>
            private static void Postfix(
                bool __result,
                Entity ___target,
                ToilMine __instance)
            {
                try
                {
                    // Counts only when DoWork returned true on a vein that has a mineable
                    // component.
                    if (!__result || ___target == null)
                        return;

                    if (!IsVein(___target.Dec))
                        return;

                    if (!___target.TryGetComponent(out MineableComp mineable))
                        return;

                    // Progress below TimeToMine means the cell is still being dug, so nothing is
                    // recorded until the job finishes.
                    if (__instance.Progress < mineable.MineableProps.TimeToMine)
                        return;

                    int mined = 0;
                    var notes = new List<string>();

                    foreach (var kvp in mineable.MineableProps.Harvest)
                    {
                        // Harvest entries with no item or a non-positive amount are skipped and
                        // left out of the total.
                        if (kvp.Key == null || kvp.Value <= 0)
                            continue;

                        MiningState.RecordItem(kvp.Key.DecName, kvp.Value);
                        mined += kvp.Value;
                        notes.Add($"{kvp.Value} {kvp.Key.Label}");
                    }

                    if (mined <= 0)
                        return;

                    MiningState.TotalOreProduced += mined;
                    MiningState.RecordMined(mined, MiningState.NowSeconds());
                    // RemainingCells minus one, clamped at zero, leaves the target cell out of the
                    // count.
                    MiningMod.Log($"[vein] +{string.Join(", ", notes)} mined from {___target.Dec.DecName}. Cells still on map: {Math.Max(0, RemainingCells() - 1)}. Total: {MiningState.TotalOreProduced}.");
                }
                catch (Exception e)
                {
                    MiningMod.Log("[vein] postfix threw: " + e);
                }
            }
        }
    }
}
