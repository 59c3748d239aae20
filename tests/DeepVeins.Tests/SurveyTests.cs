/*
 * Checks the survey that adds ore veins to colonies saved without the mod's data. OldColony makes
 * such a save: it creates a map, destroys every vein and empties the ModData element in the file.
 * The tests then load that save, or call Survey.Run directly, and compare the veins against the
 * rocks that stood before. Veins is the set of entities whose Dec OreVeins accepts and Rocks
 * leaves those out, so veins plus rocks count each rock position once. Report finds the mining
 * report's number in the dev menu and runs it to read the survey status line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AshMining;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Xunit;

namespace DeepVeins.Tests;

[Collection("Game")]
public class SurveyTests
{
    /// <summary>
    /// Read fresh on every call, since loading a save or making a new map changes the active
    /// world's home map.
    /// </summary>
    private static Map Map => World.Active.HomeMap;

    private static List<StaticEntity> Veins() => Map.GetSpawnedEntities<StaticEntity>().Where(e => OreVeins.IsVein(e.Dec)).ToList();

    private static HashSet<Vector3> Rocks() => Map.GetSpawnedEntities<Rock>().Where(r => !OreVeins.IsVein(r.Dec)).Select(r => r.PositionWorld).ToHashSet();

    /// <summary>
    /// Sums the per-cell yield of the veins whose ore has this name; e.g. three Titanium veins at
    /// 40 per cell give 120, which is then compared with GuaranteedOre.
    /// </summary>
    private static int Yield(string ore) => Veins().Sum(v => OreTable.TryGet(v.Dec, out var o, out _) && o.Name == ore ? OreWorldgen.YieldPerCell((RockDec)v.Dec) : 0);

    /// <summary>A colony as made before the new ores: a new map with every vein taken off, saved with no mod data.</summary>
    private static (string Path, HashSet<Vector3> Rocks) OldColony()
    {
        Host.Run("new 7 TemperateGrassland 48", "tick 1");
        Veins().ForEach(v => v.Destroy());
        string path = Path.Combine(Path.GetTempPath(), "dv-survey-old.sav");
        Host.Run("save " + path);
        // A lazy, Singleline match, so the whole ModData block, even across lines, becomes an
        // empty element and the load sees no record from the mod.
        File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "<ModData>.*?</ModData>", "<ModData />", RegexOptions.Singleline));
        // Rock positions read from the live map after the save; these are the only places the
        // survey may turn into veins.
        return (path, Rocks());
    }

    private static string Report()
    {
        // Dev menu numbers depend on which commands registered, so the report's number is read
        // from the listing and not fixed.
        string n = Regex.Match(Host.Run("dev"), @"(\d+)\. \[Deep Veins\] Report mining \(").Groups[1].Value;
        return Host.Run("dev " + n);
    }

    [Fact]
    public void OldColony_IsSurveyedOnce_SeamsOnlyWhereRocksStood()
    {
        var (path, rocks) = OldColony();
        string run = Host.Run("load " + path, "tick 1");
        Assert.Single(Host.Lines(run, "[survey] this colony predates Deep Veins 2.0"));
        Assert.Single(Host.Lines(run, "[dialog] Deep Veins: survey"));
        Assert.Contains("survey            : done on this colony", Report());
        var grown = Veins();
        Assert.NotEmpty(grown);
        Assert.All(grown, v => Assert.Contains(v.PositionWorld, rocks));
        // Each grown vein took the place of one rock, so veins plus the rocks left equal the rock
        // count saved.
        Assert.Equal(rocks.Count, grown.Count + Rocks().Count);
        Assert.True(Yield("Titanium") >= OreWorldgen.GuaranteedOre);
        Assert.Contains(grown, v => OreTable.TryGet(v.Dec, out var o, out _) && o.Name == "Coal");

        // Saving and reloading the surveyed colony must not run the survey again or change the
        // vein count.
        string again = Host.Run("save " + path, "load " + path, "tick 2");
        Assert.Empty(Host.Lines(again, "[survey]"));
        Assert.Equal(grown.Count, Veins().Count);
        Assert.Contains("survey            : done on this colony", Report());
    }

    [Fact]
    public void Titanium_TakesTheRocksItsGuaranteeNeeds_First()
    {
        Host.Boot();
        int perCell = OreWorldgen.YieldPerCell(OreTable.Vein("Titanium", "common"));
        // Ceiling division gives the cells needed to reach GuaranteedOre; e.g. a guarantee of 100
        // at 30 per cell gives (100 + 29) / 30 = 4.
        int need = (OreWorldgen.GuaranteedOre + perCell - 1) / perCell;
        // One map with six rocks to spare beyond the need, one three short; the short map must
        // spend every rock it has on titanium.
        foreach (int keep in new[] { need + 6, need - 3 })
        {
            Host.Run("new 7 TemperateGrassland 48", "tick 1");
            Veins().ForEach(v => v.Destroy());
            // Keeps the first keep rocks and destroys the rest, so the survey works from a known
            // number of rocks.
            Map.GetSpawnedEntities<Rock>().Skip(keep).ToList().ForEach(r => r.Destroy());
            Survey.Run(Map);
            if (keep > need) Assert.True(Yield("Titanium") >= OreWorldgen.GuaranteedOre);
            else Assert.All(Veins(), v => Assert.Equal("AshTitaniumVein", v.Dec.DecName));
            Assert.Equal(keep, Veins().Count + Rocks().Count);
        }
    }

    [Fact]
    public void SettingOff_OrOtherOres_LeavesTheColonyAlone()
    {
        var (path, rocks) = OldColony();
        try
        {
            // With the survey setting off, loading the old save must add no veins and leave every
            // rock; the finally turns it back on for later tests.
            string off = Host.Run("set survey false", "load " + path, "tick 1");
            Assert.Empty(Host.Lines(off, "[survey]"));
            Assert.Empty(Veins());
            Assert.True(rocks.SetEquals(Rocks()));
            Assert.Contains("survey            : not run on this colony yet", Report());
        }
        finally { Host.Run("set survey true"); }

        // A new map gets its ores at worldgen, so no survey line appears, and running the survey
        // by hand on it must add no veins.
        string fresh = Host.Run("new 9 Arid 48", "tick 1");
        Assert.Empty(Host.Lines(fresh, "[survey]"));
        int veins = Veins().Count;
        Assert.Contains(Veins(), v => OreTable.TryGet(v.Dec, out var o, out _) && o.Name != "Iron");
        Survey.Run(Map);
        Assert.Equal(veins, Veins().Count);
    }

    [Fact]
    public void ANewColonyWithOnlyIron_CountsAsSurveyed_ThenAndOnLoad()
    {
        string path = Path.Combine(Path.GetTempPath(), "dv-survey-new.sav");
        try
        {
            // With every_ore off only iron is generated; the colony must still count as surveyed,
            // with no survey line on creation or on reload.
            string made = Host.Run("set every_ore false", "new 70 Arid 20", "tick 1");
            Assert.All(Veins(), v => Assert.True(OreTable.TryGet(v.Dec, out var o, out _) && o.Name == "Iron"));
            string again = Host.Run("save " + path, "load " + path, "tick 2");
            Assert.Empty(Host.Lines(made + again, "[survey]"));
            Assert.Contains("survey            : done on this colony", Report());
        }
        finally { Host.Run("set every_ore true"); }
    }
}
