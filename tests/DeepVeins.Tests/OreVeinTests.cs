/*
 * Tests for ore veins: how they are seeded into biome rock tables at boot, placed on new maps,
 * mined, counted and published through the broker, and how settings and save/load carry the mining
 * state. Each test drives the game through Host console commands and then checks the printed log
 * together with static state such as World.Active, MiningState and OreWorldgen. Because the tests
 * share the "Game" collection, xUnit runs them one at a time, so each starts from whatever world
 * and state the previous test left. That is why tests which change settings or MiningState put
 * them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using AscentGame;
using AshMining;
using Dec;
using Godot;
using RenriMex.NativeKit;
using Xunit;

namespace DeepVeins.Tests;

[Collection("Game")]
public class OreVeinTests
{
    /// <summary>
    /// Builds the console command "dev N", where N is the 1-based position of the dev-menu entry
    /// with this label; an unknown label gives FindIndex -1 and so "dev 0".
    /// </summary>
    private static string Dev(string label) => "dev " + (DevMenu.Commands.ToList().FindIndex(c => c.Label == label) + 1);

    /// <summary>
    /// Every spawned static entity on the home map whose dec OreVeins.IsVein accepts, of any ore
    /// and grade.
    /// </summary>
    private static List<StaticEntity> Veins() => World.Active.HomeMap.GetSpawnedEntities<StaticEntity>().Where(e => OreVeins.IsVein(e.Dec)).ToList();

    [Fact]
    public void BootSeedsEveryBiomeWithOreAndTheReportShowsIt()
    {
        // Host.Boot returns the boot log, which holds the worldgen summary lines checked below.
        string boot = Host.Boot();
        Assert.Contains("[worldgen] seeded 5 biome rock table(s) with 8 ores", boot);
        Assert.Matches(@"biome 'Tundra' .*no rock of its own: ore outcrops only, coverage 0\.05 → 0\.00", boot);
        BiomeDec grass = Database<BiomeDec>.Get("TemperateGrassland"), tundra = Database<BiomeDec>.Get("Tundra");
        // The grassland table holds veins of several grades, including the rich ashsteel variant.
        foreach (string v in new[] { "AshIronVeinLean", "AshTinVein", "AshCopperVeinRich", "AshAshsteelVeinRich", "AshScrapHeapD" })
            Assert.Contains(Database<RockDec>.Get(v), grass.RockWeights.Keys);
        // Ashsteel shows up in biome tables only as its rich variant, which matches "rich only" in
        // the report below.
        Assert.DoesNotContain(Database<RockDec>.Get("AshAshsteelVein"), grass.RockWeights.Keys);
        Assert.DoesNotContain(OreVeins.VeinDec, grass.RockWeights.Keys);
        // Tundra has no rock of its own, so every key in its table must be a vein.
        Assert.All(tundra.RockWeights.Keys, k => Assert.True(OreVeins.IsVein(k)));
        Assert.InRange(tundra.RockCoverage, 0.001f, 0.01f);

        string report = Host.Run(Dev("Report worldgen (biome ore weights)"));
        // Per-cell yields by grade: lean 3, common 7, rich 10, which the mining test below depends
        // on.
        Assert.Contains("Iron      rarity 1: per cell lean 3, common 7, rich 10", report);
        Assert.Contains("Ashsteel  rarity 0.08, rich only: per cell rich 10", report);
        Assert.Contains("  TemperateGrassland: Iron 1.395, Coal 2.093,", report);
    }

    [Fact]
    public void AVeinNoWalkReachesGetsNoMinerAndAClickedDigThereEnds()
    {
        // The tile at (15, 0, 28) is marked for mining but is out of walking reach, while the one
        // at (14, 0, 24) can be reached and gives copper.
        string log = Host.Run("new 11 Desert 40", "mine 15 0 28", "mine 14 0 24", "tick 60", "colonists");
        Assert.Contains("copper ore mined from AshCopperVein", log);
        Assert.DoesNotContain("Mining iron vein", log);
        // The unreachable vein is still spawned after 60 ticks, so no one dug it.
        Assert.Contains(Veins(), v => v.PositionWorld.ToMapSpace() == new Vector3I(15, 0, 28));
        // A dig started from the context menu (option 1) on the unreachable vein still does not
        // start a mining task.
        Assert.DoesNotContain("Mining iron vein", Host.Run("context Ada 15 0 28 1", "tick 1", "colonists"));
    }

    [Fact]
    public void NewMapsBloomSeamsReproduciblyAndKeepAshsteelOffTheHomeMap()
    {
        // The same seed, biome and size run twice must print the same "map done" line.
        string a = Host.Run("new 7 TemperateGrassland 48"), b = Host.Run("new 7 TemperateGrassland 48");
        string done = Host.Lines(a, "[worldgen] map done:").Single();
        Assert.Equal(done, Host.Lines(b, "[worldgen] map done:").Single());
        Assert.Contains("[worldgen] the home map: 0 ashsteel seed(s) placed as common iron", a);
        List<StaticEntity> cells = Veins();
        // The number of cells worldgen reports must equal the number of vein entities actually
        // spawned.
        Assert.Equal(OreWorldgen.LastMapCells, cells.Count);
        // No rich-only ore (ashsteel) may appear on the home map.
        Assert.DoesNotContain(cells, c => OreTable.TryGet(c.Dec, out var o, out _) && o.RichOnly);
        // Every cell stands off its tile centre, within the jitter, one to a tile.
        Assert.All(cells, c => Assert.InRange((c.PositionWorld - c.PositionWorld.ToMapSpace().ToWorldSpace()).Length(), 0.001f, 0.2601f));
        Assert.Equal(cells.Count, cells.Select(c => (c.PositionWorld.ToMapSpace().X, c.PositionWorld.ToMapSpace().Z)).Distinct().Count());

        string report = Host.Run(Dev("Report mining (veins, guarantees, ore mined)"));
        // The trailing space stops a count such as 12 from matching a report that says 120.
        Assert.Contains($"vein cells on map : {cells.Count} ", report);
        Assert.Contains($"worldgen emitted  : {cells.Count} cell(s) on the last map generated ({OreWorldgen.LastMapSplit})", report);
    }

    [Fact]
    public void MiningAVeinCreditsItsHarvestOnceAndTheBrokerPublishesIt()
    {
        string zero = Host.Run("new 7 TemperateGrassland 48", "cap renrimex.mining.production@1", "cap renrimex.mining.mined@1");
        // The "\n" pins the value to exactly 0 rather than any number that starts with 0.
        Assert.Contains("renrimex.mining.production@1 = 0\n", zero);
        Assert.Contains("renrimex.mining.mined@1 = {}", zero);
        Human ada = OreVeins.PlayerAnchor();
        List<StaticEntity> cells = Veins();
        // Picks the common-grade iron cell nearest the anchor colonist, so the dig is short and
        // its yield is known to be 7.
        Vector3I t = cells.Where(e => OreTable.TryGet(e.Dec, out var o, out string g) && o.Name == "Iron" && g == "common")
            .OrderBy(e => e.PositionWorld.DistanceSquaredTo(ada.PositionWorld)).First().PositionWorld.ToMapSpace();

        string log = Host.Run($"mine {t.X} {t.Y} {t.Z}", "tick 75", "cap renrimex.mining.production@1", "cap renrimex.mining.mined@1");
        // The "+7" line appears only once, so the cell is credited a single time, and the map
        // count drops by exactly one cell.
        Assert.Equal($"[Deep Veins] [vein] +7 iron ore mined from AshIronVein. Cells still on map: {cells.Count - 1}. Total: 7.",
            Host.Lines(log, "[vein] +").Single().Trim());
        Assert.Equal(7, MiningState.MinedByItem["AshIronOre"]);
        // The rate is averaged over the three-day trailing window: 7 ore / 3 = 2.333….
        Assert.Equal(7 / 3.0, MiningState.ProductionPerDay(MiningState.NowSeconds()), 6);
        Assert.Contains("renrimex.mining.production@1 = 2.3333333", log);
        Assert.Contains("renrimex.mining.mined@1 = {AshIronOre: 7}", log);
    }

    [Fact]
    public void SettingsRunTheirCallbacksAndSurviveARestart()
    {
        // Every setting is flipped below, and finally restores them all, because later tests
        // expect the defaults.
        try
        {
            string list = Host.Run("settings");
            foreach (string s in new[] { "ore_abundance = 1", "guarantee_rich = true", "every_ore = true", "survey = true", "iron_gives_steel = false" })
                Assert.Contains(s, list);
            string log = Host.Run("set ore_abundance 2", "set guarantee_rich false", "set every_ore false", "set survey false", "set iron_gives_steel true");
            // Abundance 2× doubles the default grassland iron weight: 1.395 × 2 = 2.79.
            Assert.Contains("biome 'TemperateGrassland' (of 100 rock weight, abundance 2×): Iron 2.79,", log);
            // Summing Iron's weight in the Arid biome over every grade name must give the same
            // 2.79.
            Assert.Equal(2.79f, OreTable.GradeNames.Sum(g => OreWorldgen.BiomeWeight(OreTable.Vein("Iron", g), Database<BiomeDec>.Get("Arid"))), 3);
            Assert.False(MiningTunables.GuaranteeRich || MiningTunables.Survey);
            Assert.Contains("iron veins give Steel directly (6 vein dec(s) switched)", log);
            Assert.Equal(new[] { "Steel" }, OreTable.Vein("Iron", "rich").Components.OfType<MineableProps>().Single().Harvest.Keys.Select(k => k.DecName));
            Assert.Contains("every ore: switched off in Mod Settings.", Host.Run("new 7 TemperateGrassland 48"));

            // Starts the game's console assembly as a separate dotnet process in the mod folder,
            // so the check below reads settings back from disk after a real restart.
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(GameConsole).Assembly.Location}\"")
                { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = GameConsole.ModFolder };
            using var game = Process.Start(start);
            // Writes two lines: one lists the settings and the other quits, so ReadToEnd can
            // return.
            game.StandardInput.WriteLine("settings\nquit");
            string restart = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            // The restarted game must register the values that were changed above, not the
            // defaults.
            Assert.Contains("registered 5 setting(s) — abundance 2×, guaranteed rich seam off, every ore off, survey off, iron gives Steel on.", restart);
            Assert.Contains("iron_gives_steel = true", restart);
        }
        finally
        {
            Host.Run("set ore_abundance 1", "set guarantee_rich true", "set every_ore true", "set survey true", "set iron_gives_steel false");
        }
        // Outside the try, this runs only if nothing failed, and checks that resetting
        // iron_gives_steel switched the rich iron harvest back to iron ore.
        Assert.Equal(new[] { "AshIronOre" }, OreTable.Vein("Iron", "rich").Components.OfType<MineableProps>().Single().Harvest.Keys.Select(k => k.DecName));
    }

    [Fact]
    public void SaveAndLoadKeepTheStateWhileANewColonyAndCloseStartAtZero()
    {
        // A GUID in the file name keeps the save file unique per run; it is deleted in finally.
        string file = Path.Combine(Path.GetTempPath(), $"dv-oreveins-{Guid.NewGuid():N}.sav");
        Host.Run("new 7 TemperateGrassland 48", "tick 1");
        // Sets every kind of mining and sample state by hand, so the saved blob covers all its
        // keys.
        MiningState.TotalOreProduced = 7;
        MiningState.RecordItem("AshCoal", 7);
        MiningState.RecordMined(7, MiningState.NowSeconds());
        MiningState.Surveyed = true;
        MiningState.Deposits["AshCoal"] = 2;
        ResearchSamples.Delivered["AshIronPickaxes/AshIronOre"] = 1;
        string blob = MiningState.Save();
        try
        {
            Host.Run($"save {file}", "new 8 TemperateGrassland 48", "tick 1");
            // A new colony starts from only the ore total at zero and the survey flag.
            Assert.Equal("ore=0\nsurvey=1\n", MiningState.Save());
            Host.Run($"load {file}", "tick 1");
            // Loading the file must restore exactly the blob captured before saving.
            Assert.Equal(blob, MiningState.Save());
            Assert.Contains("total mined       : 7 item(s)", Host.Run(Dev("Report mining (veins, guarantees, ore mined)")));
            Host.Run("close");
            // Closing the world leaves only the zeroed ore total.
            Assert.Equal("ore=0\n", MiningState.Save());
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void DevSpawnsPlaceSeamsEastOfTheFirstColonist()
    {
        string spawn = Dev("Spawn ore vein (near a colonist)"), grades = Dev("Spawn ALL GRADES side by side (lean/common/rich)");
        // With no world open, both spawn commands must refuse with the no-map message.
        Host.Run("close");
        Assert.Equal(2, Host.Lines(Host.Run(spawn, grades), "[vein] no map/colonist.").Length);

        Host.Run("new 7 TemperateGrassland 48");
        Vector3I at = OreVeins.PlayerAnchor().PositionWorld.ToMapSpace();
        string log = Host.Run(spawn, grades);
        // The plain spawn places five cells near the anchor colonist's tile.
        Assert.Contains($"[vein] spawned 5 ore-vein cells near {at}.", log);
        Assert.Contains("[vein] rich: 7 cell(s).", log);
        var placed = Veins().Where(c => c.Dec == OreVeins.VeinDec || c.Dec == OreVeins.LeanVeinDec || c.Dec == OreVeins.RichVeinDec).ToList();
        // Counts only the three plain vein decs; 19 is the five from the first spawn plus the
        // side-by-side grade seams, the rich one being seven cells.
        Assert.Equal(19, placed.Count);
        Assert.All(placed, c =>
        {
            Vector3I t = c.PositionWorld.ToMapSpace();
            // Every spawned cell lies 3 to 6 tiles east of the anchor, along X.
            Assert.InRange(t.X - at.X, 3, 6);
            // Each cell is jittered off its tile centre.
            Assert.NotEqual(t.ToWorldSpace(), c.PositionWorld);
            // Rotation is a fixed function of the tile's X and Z, so the same tile always turns
            // the same way.
            Assert.Equal(OreWorldgen.CellRotation(t.X, t.Z), c.Rotation);
        });
    }

    [Fact]
    public void BindingsReportFindsTheNativeDecs()
    {
        string log = Host.Run(Dev("Report mining bindings (native ore/work-cat resolve)"));
        foreach (string s in new[] { "ItemDec Steel        : OK", "ItemDec StoneBlocks  : OK", "ItemDec Components   : OK", "WorkCategory Mining  : OK" })
            Assert.Contains(s, log);
        // The report's count must equal the RockDec database size at the time of the test.
        Assert.Contains("RockDecs in database : " + Database<RockDec>.List.Length, log);
    }

    [Fact]
    public void SeamSizesFollowTheGrade()
    {
        // Samples seam sizes over a 20 × 20 grid of positions (i % 20, i / 20) and keeps the
        // distinct sizes in order.
        int[] Sizes(string g) => Enumerable.Range(0, 400).Select(i => OreWorldgen.SeamSize(g, i % 20, i / 20)).Distinct().Order().ToArray();
        Assert.Equal(new[] { 1, 2 }, Sizes("lean"));
        Assert.Equal(new[] { 4, 5 }, Sizes("common"));
        Assert.Equal(new[] { 6, 7 }, Sizes("rich"));
        // A grade name that is not known gets the same sizes as common.
        Assert.Equal(Sizes("common"), Sizes("other"));
    }

    [Fact]
    public void TheRichGuaranteePromotesASeamOnlyWhenNoneRolled()
    {
        string none = Host.Run("new 8 TemperateGrassland 48");
        // Seed 8 rolls no rich seam, so the guarantee promotes one to rich and fills it to seven
        // cells.
        Assert.Matches(@"rich guarantee: none rolled — promoted a \w+ \w+ seam at \(\d+,\d+\) from \d cell\(s\) → rich, 7/7 cells", none);
        // Appending ")" makes "rich 1" match only as the end of the split, so "rich 10" would
        // fail.
        Assert.Contains("rich 1)", OreWorldgen.LastMapSplit + ")");
        Assert.Equal(7, Veins().Count(c => OreTable.TryGet(c.Dec, out _, out string g) && g == "rich"));

        // Seed 7 rolls a rich seam by itself, so no guarantee is recorded.
        Host.Run("new 7 TemperateGrassland 48");
        Assert.Null(OreWorldgen.LastMapGuarantee);
        Assert.DoesNotContain("rich 0", OreWorldgen.LastMapSplit);
        try
        {
            // With the guarantee off, seed 8 ends up with no rich cells at all.
            Assert.Contains("rich guarantee: none rolled — guarantee is switched off in Mod Settings", Host.Run("set guarantee_rich false", "new 8 TemperateGrassland 48"));
            Assert.DoesNotContain(Veins(), c => OreTable.TryGet(c.Dec, out _, out string g) && g == "rich");
        }
        finally { Host.Run("set guarantee_rich true"); }
    }

    [Fact]
    public void EveryOreIsGuaranteedAndReported()
    {
        Host.Run("new 7 TemperateGrassland 48");
        // The every-ore summary begins with a non-rich ore, an arrow, and "now N ore" ending in ";
        // " or at the end of the string.
        Assert.Matches(@"^(Iron|Coal|Copper|Tin|Sulfur|Titanium|Uranium) ← .* now \d+ ore(; |$)", OreWorldgen.LastMapEveryOre);
        foreach (OreTable.Ore ore in OreTable.All.Where(o => !o.RichOnly))
            Assert.True(Veins().Where(c => OreTable.TryGet(c.Dec, out var o, out _) && o == ore).Sum(c => OreWorldgen.YieldPerCell((RockDec)c.Dec)) >= OreWorldgen.GuaranteedOre, ore.Name);
        Assert.Contains("every ore         : " + OreWorldgen.LastMapEveryOre, Host.Run(Dev("Report mining (veins, guarantees, ore mined)")));
    }

    [Fact]
    public void ProductionPerDayCountsOnlyTheTrailingWindow()
    {
        MiningState.Reset();
        try
        {
            // Records (amount, time): 90 at second 100, 210 at second 1000, and -5 at second 1000.
            MiningState.RecordMined(90, 100);
            MiningState.RecordMined(210, 1000);
            MiningState.RecordMined(-5, 1000);
            // (90 + 210) / 3 = 100, so the negative record adds nothing.
            Assert.Equal(100, MiningState.ProductionPerDay(1000), 6);
            // Three days on, the first event has left the window.
            Assert.Equal(70, MiningState.ProductionPerDay(100 + 3 * MiningState.DaySeconds + 1), 6);
            // A clock gone back drops the events now in its future.
            Assert.Equal(0, MiningState.ProductionPerDay(500));
        }
        finally { MiningState.Reset(); }
    }

    [Fact]
    public void LoadReadsEveryKeyAndSkipsMalformedLines()
    {
        try
        {
            // The last four lines are malformed and must be skipped: one has no '=', one has an
            // empty key, one has a value that is not a number, and the tile key has only two
            // coordinates.
            MiningState.Load(new SaveLoad(true, "ore=12\nm:50.5=9\nm:60=0\ni:AshCoal=5\nsurvey=1\ns:AshIronPickaxes/AshIronOre=2\n"
                + "c:3,1,4=1\nd:AshTin=9\nno equals sign\n=5\nore=twelve\nc:1,2=1\n"));
            Assert.Equal(12, MiningState.TotalOreProduced);
            // m:50.5=9 gives 9 / 3 = 3, and m:60=0 adds nothing.
            Assert.Equal(3, MiningState.ProductionPerDay(60), 6);
            Assert.Equal(5, MiningState.MinedByItem.Single(kv => kv.Key == "AshCoal").Value);
            Assert.True(MiningState.Surveyed);
            Assert.Equal(2, ResearchSamples.Delivered["AshIronPickaxes/AshIronOre"]);
            Assert.Equal(new[] { new Vector3I(3, 1, 4) }, CaveIns.PendingTiles);
            Assert.Equal(9, MiningState.Deposits.Single().Value);
            string blob = MiningState.Save();
            // Loading with the first argument false, and no blob, resets the state to only the
            // zeroed ore total.
            MiningState.Load(new SaveLoad(false, null));
            Assert.Equal("ore=0\n", MiningState.Save());
            // Saving and loading again gives the same blob, so the round trip loses nothing.
            MiningState.Load(new SaveLoad(true, blob));
            Assert.Equal(blob, MiningState.Save());
        }
        finally { MiningState.Reset(); }
    }

    [Fact]
    public void TheBrokerRefusesNegativeAndNaNValues()
    {
        // Caps is a fake host that records each capability's validator in publish order: index 0
        // is the production rate and index 1 is the mined map.
        var caps = new Caps();
        MiningBroker.Install(caps);
        var rate = (Func<float, bool>)caps.Valid[0];
        Assert.True(rate(0f) && rate(2.5f));
        // NaN, negative values and infinity are all refused.
        Assert.False(rate(float.NaN) || rate(-1f) || rate(float.PositiveInfinity));
        var mined = (Func<IReadOnlyDictionary<string, long>, bool>)caps.Valid[1];
        Assert.True(mined(new Dictionary<string, long> { ["AshCoal"] = 3 }));
        // A negative count or a null map is refused.
        Assert.False(mined(new Dictionary<string, long> { ["AshCoal"] = -1 }) || mined(null));

        // Through the loader: a refused value is not published.
        Host.Run("new 7 TemperateGrassland 48", "cap renrimex.mining.mined@1");
        MiningState.Load(new SaveLoad(true, "i:AshCoal=-4\n"));
        string log = Host.Run("cap renrimex.mining.mined@1", "close");
        Assert.Contains("renrimex.mining.mined@1 = {}", log);
    }

    /// <summary>
    /// A fake IModHost: sliders and toggles return null, and PublishCapability keeps only the
    /// validator delegate.
    /// </summary>
    private sealed class Caps : IModHost
    {
        public readonly List<Delegate> Valid = new();
        public ISetting AddSlider(string key, string label, double min, double max, double def, bool whole, string description, Action changed) => null;
        public ISetting AddToggle(string key, string label, bool def, string description, Action changed) => null;
        public void PublishCapability<T>(string owner, string name, int version, Func<T> get, T fallback, Func<T, bool> valid,
            string description, Func<T, double> toNumber, double min, double max, int refreshTicks) => Valid.Add(valid);
    }
}
