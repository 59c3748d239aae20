/*
 * Checks cliff mining and cave-ins by running console commands through Host, then reading the
 * active map, CaveIns' static state and CliffMine's private helpers by reflection. Each test
 * starts its own seeded colony with Colony and reads whatever map that made active. The
 * constructor zeroes CaveIns.RateScale so only forced or immediate collapses happen, and Dispose
 * restores the earlier rate. DigOut stands in for a finished dig by reporting the block to
 * CaveIns.Mined before destroying it. The Game collection keeps these tests from running alongside
 * the others that share the one game process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AshMining;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using Xunit;

namespace DeepVeins.Tests;

/// <summary>Cliffs and cave-ins. Seed 7 on a 48 map: a ridge at z 30-32, levels 0-2, a coal seam at x 31-33.</summary>
[Collection("Game")]
public class CliffAndCaveInTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the rate in force
    /// before the test zeroes it.
    /// </summary>
    private readonly double rate = CaveIns.RateScale;

    /// <summary>No chance collapses unless a test asks for them.</summary>
    public CliffAndCaveInTests() => CaveIns.RateScale = 0;

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so a test that raises
    /// RateScale (as the beam test does) doesn't carry it into later tests.
    /// </summary>
    public void Dispose() => CaveIns.RateScale = rate;

    /// <summary>
    /// Run, Draw and CodeIn are private statics on CliffMine, so lookups search only static
    /// non-public members.
    /// </summary>
    private const BindingFlags Priv = BindingFlags.Static | BindingFlags.NonPublic;
    /// <summary>
    /// Read fresh on every use, so it follows whichever map the last "new" or "load" command made
    /// active.
    /// </summary>
    private static Map Map => World.Active.ActiveMap;

    /// <summary>
    /// The returned text is only what these two commands printed, which lets the seam test compare
    /// two same-seed runs line for line.
    /// </summary>
    private static string Colony(int seed = 7) => Host.Run($"new {seed} TemperateGrassland 48", "tick 1");

    /// <summary>
    /// Null when no live Cliff stands on the tile; tests use this to see that a block was dug out
    /// or came back. Entities flagged destroyed are skipped.
    /// </summary>
    private static Entity Cliff(int x, int y, int z) =>
        Map.GetTileAt(new Vector3I(x, y, z)).EntitiesOnTile.FirstOrDefault(e => e.Dec.DecName == "Cliff" && !e.IsDestroyed);

    /// <summary>
    /// Dev commands are numbered from 1 in menu order; an unknown label gives FindIndex -1, so 0.
    /// </summary>
    private static int Dev(string label) => DevMenu.Commands.ToList().FindIndex(c => c.Label == label) + 1;

    /// <summary>Digs a block out as a finished dig does: cave-ins are told, then it goes.</summary>
    private static Vector3I DigOut(int x, int y, int z)
    {
        Entity b = Cliff(x, y, z);
        // Cave-ins hear of the block while it still exists, before Destroy removes it.
        CaveIns.Mined(b);
        b.Destroy();
        return new Vector3I(x, y, z);
    }

    [Fact]
    public void CliffsBecomeMineableAndSeamsFollowTheSeed()
    {
        // Boot returns all output captured since the single boot, so the startup line is found no
        // matter which test booted first.
        Assert.Contains("[cliff] cliff blocks mineable: 60 s, stone by lottery (10-40 in every 6); StoneBlocks stack", Host.Boot());
        // Determinism check: a second colony on seed 7 must print exactly the same "seams laid"
        // line.
        string first = Host.Lines(Colony(), "seams laid:").Single();
        Assert.Contains("17 ore block(s) (11 on a face)", first);
        Assert.Equal(first, Host.Lines(Colony(), "seams laid:").Single());
    }

    [Fact]
    public void AnOreBlockWearsItsVeinShaderAfterARebuild()
    {
        Colony();
        Entity ore = Cliff(31, 2, 30);
        Assert.Equal("Coal", CliffMine.OreOf(ore).Name);
        // Marking the renderer dirty and ticking makes it rebuild its node; the vein shader is
        // checked on that rebuilt node.
        ore.Renderer.MarkAsDirty();
        Host.Run("tick 0.1");
        // renderNode is a private instance field of AtlasRenderer, so reflection is the only way
        // to reach the built mesh.
        var node = (Node3D)typeof(AtlasRenderer).GetField("renderNode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ore.Renderer);
        var mat = Assert.IsType<ShaderMaterial>(node.GetChild<MeshInstance3D>(0).GetSurfaceOverrideMaterial(0));
        Assert.Contains("uniform bool has_veins", mat.Shader.Code);
        Assert.True((bool)mat.GetShaderParameter("has_veins"));
        // (24, 0, 30) is plain cliff outside the seam, so it keeps a standard material.
        node = (Node3D)typeof(AtlasRenderer).GetField("renderNode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Cliff(24, 0, 30).Renderer);
        Assert.IsType<StandardMaterial3D>(node.GetChild<MeshInstance3D>(0).GetSurfaceOverrideMaterial(0));
    }

    [Fact]
    public void AColonistDigsACliffBlockAndCaveInsAreTold()
    {
        Colony();
        // Seventy seconds leaves room for the walk on top of the 60 s dig time announced at boot.
        string run = Host.Run("mine 24 0 30", "tick 70");
        Assert.Contains("[cave-in] the rock over (24, 0, 30) is unsupported", run);
        Assert.Null(Cliff(24, 0, 30));
        // The opening stays pending because chance collapses are off in these tests.
        Assert.Contains("(24, 0, 30)", CaveIns.PendingTiles.Select(p => p.ToString()));
    }

    [Fact]
    public void AStonePickaxePassesOverTier4Ore()
    {
        // Seed 8 places an Ashsteel block at (45, 0, 30).
        Colony(8);
        Assert.Equal("Ashsteel", CliffMine.OreOf(Cliff(45, 0, 30)).Name);
        string run = Host.Run("mine 45 0 30", "tick 5", "colonists", "context Ada 45 0 30");
        // All three colonists are still idle after the order, and the context menu for that tile
        // lists nothing for the named colonist.
        Assert.Equal(3, Host.Lines(run, "idle /").Length);
        Assert.Contains("(no actions for Ada", run);
    }

    [Fact]
    public void InfoOnAnExposedOreBlockNamesItsSeam()
    {
        Colony();
        Assert.Contains("Deep Veins: a common seam of coal runs through this rock.", Host.Run("info 31 2 30"));
        Assert.DoesNotContain("Deep Veins:", Host.Run("info 24 0 30"));
    }

    [Fact]
    public void DevCommandsShowDigAndReportTheSeams()
    {
        Colony();
        string run = Host.Run($"dev {Dev("Cliff: camera on the next seam face")}", $"dev {Dev("Cliff: report the seams on this map")}",
            $"dev {Dev("Cliff: dig out the six nearest seam faces now")}", "tick 0.2");
        Assert.Contains("[camera] at (", run);
        Assert.Contains(" Coal at (", Host.Lines(run, "[cliff] face: ").Single());
        Assert.Contains("[cliff] 1 seam(s), 17 ore block(s)", run);
        Assert.Contains("[cliff] dig: common Coal (31, 2, 30)", run);
        Assert.Null(Cliff(31, 2, 30));
        // After six faces are dug, 11 of the 17 laid ore blocks are left standing.
        Assert.Contains("standing now 11,", Host.Run($"dev {Dev("Cliff: report the seams on this map")}"));
    }

    [Fact]
    public void LabCommandsAnswerThroughTheTriggerHandler()
    {
        Colony();
        // Run prints to Console, so output goes to a local writer; the finally block restores it
        // so Host's capture resumes even if an invocation throws.
        var run = typeof(CliffMine).GetMethod("Run", Priv);
        TextWriter was = Console.Out;
        var lab = new StringWriter();
        Console.SetOut(lab);
        try
        {
            // The last line has no handler, which exercises the unknown-command reply.
            foreach (string line in new[] { "ore 31 2 30", "hollow 22 30 1 1 0", "caves", "frobnicate 1" })
                run.Invoke(null, new object[] { Map, line.Split(' ') });
        }
        finally { Console.SetOut(was); }
        string said = lab.ToString();
        Assert.Contains("[cliff] ore 31,2,30: iron", said);
        Assert.Contains("[cliff] hollow 22,30 1x1 y0: 1 blocks gone", said);
        Assert.Contains("cave-ins: 1 opening(s) pending [(22, 0, 30) span 1]", said);
        Assert.Contains("[cliff] unknown: frobnicate 1", said);
    }

    [Fact]
    public void AnOpeningUnderRockComesDownAfterItsWarning()
    {
        Colony();
        Vector3I at = DigOut(22, 0, 30);
        Assert.StartsWith("cave-ins: 1 opening(s) pending", CaveIns.Report(Map));
        // Walking east from (22, 0, 30), one open tile lies under rock, and rock at (23, 0, 30)
        // closes the stretch.
        Assert.StartsWith("1 open tile(s) east of (22, 0, 30) at level 0, 1 under rock, closed at (23, 0, 30)", CaveIns.ReachEast(Map, at));
        CaveIns.Force(Map, new[] { at });
        // After Force, the first second only warns; the collapse lands within the next two seconds
        // and leaves a Cliff on the tile again.
        Assert.DoesNotContain("came down", Host.Run("tick 1"));
        Assert.Contains("[cave-in] the rock came down at (22, 0, 30).", Host.Run("tick 2"));
        Assert.NotNull(Cliff(22, 0, 30));
        Assert.Empty(CaveIns.PendingTiles);
        Assert.Contains(", 1 collapse(s) so far", CaveIns.Report(Map));
        // A new colony resets the collapse count.
        Colony();
        Assert.Contains(", 0 collapse(s) so far", CaveIns.Report(Map));
    }

    [Fact]
    public void Draw_GivesExactlyOneWinPerBag()
    {
        // For bag sizes 1, 3 and 6, with one bag kept across five rounds, every round of that many
        // draws holds exactly one win.
        var draw = typeof(CliffMine).GetMethod("Draw", Priv);
        foreach (int every in new[] { 1, 3, 6 })
        {
            var bag = new List<bool>();
            for (int round = 0; round < 5; round++)
                Assert.Equal(1, Enumerable.Range(0, every).Count(_ => (bool)draw.Invoke(null, new object[] { bag, every })));
        }
    }

    [Fact]
    public void CodeIn_RichInTheMiddleLeanAtTheEdges_RichOnlyOresOnlyRich()
    {
        // CodeIn returns ore index times 3 plus grade, or a negative value for no ore; for
        // example, code 22 is ore 7, grade 1.
        var codeIn = typeof(CliffMine).GetMethod("CodeIn", Priv);
        var seen = new Dictionary<int, List<float>>();
        int rich = 0;
        foreach (int ore in new[] { 0, 7 })
        {
            // The sheet is a tuple: centre (20, 20), reach 12, ore index and a seeded noise.
            var sheet = (X: 20, Z: 20, Reach: 12, Ore: ore, Noise: new FastNoiseLite { Seed = 5, Frequency = 0.02f });
            for (int x = 0; x < 48; x++)
                for (int z = 0; z < 48; z++)
                    for (int y = 0; y < 3; y++)
                    {
                        int code = (int)codeIn.Invoke(null, new object[] { sheet, new Vector3I(x, y, z) });
                        if (code < 0) continue;
                        Assert.Equal(ore, code / 3);
                        Assert.True(Math.Abs(x - 20) <= 12 && Math.Abs(z - 20) <= 12);
                        // Ore 7 may only appear at the richest grade, 2.
                        if (ore == 7) { Assert.Equal(2, code % 3); rich++; }
                        else (seen.TryGetValue(code % 3, out var l) ? l : seen[code % 3] = new List<float>()).Add(Math.Abs((x - 20) * 0.5f - (z - 20)));
                    }
        }
        Assert.True(rich > 0);
        Assert.Equal(3, seen.Count);
        // Grade 2 lies nearest the line and grade 0 farthest: each grade's largest distance stays
        // below the next grade's smallest, with 1e-3 slack for float rounding.
        Assert.True(seen[2].Max() < seen[1].Min() + 1e-3 && seen[1].Max() < seen[0].Min() + 1e-3);
    }

    [Fact]
    public void Relay_MarksACollapsedBlockOreAgainWhereItLiesInTheSeam()
    {
        Colony();
        Vector3I at = DigOut(33, 0, 30);
        Assert.Null(CliffMine.OreOf(Cliff(33, 0, 30)));
        // Collapsing the dug coal tile at once brings back a Cliff marked again as common coal,
        // because it lies in the seam.
        CaveIns.Now(Map, at);
        Assert.Equal("Coal", CliffMine.OreOf(Cliff(33, 0, 30))?.Name);
        Assert.Equal("common", CliffMine.GradeOf(Cliff(33, 0, 30)));
        Vector3I plain = DigOut(24, 0, 30);
        // A collapse outside the seam leaves plain rock with no ore.
        CaveIns.Now(Map, plain);
        Assert.Null(CliffMine.OreOf(Cliff(24, 0, 30)));
    }

    [Fact]
    public void ABeamBesideAnOpeningHoldsIt()
    {
        Colony();
        DigOut(24, 0, 30);
        Assert.Single(CaveIns.PendingTiles);
        // A support beam built beside the opening clears it from the pending list.
        Host.Run("build AshSupportBeam 24 29", "tick 0.2");
        Assert.Empty(CaveIns.PendingTiles);
        // With collapses made very likely, the opening next to the beam is not even pending and
        // holds for a second, while (27, 0, 30), farther off, falls within 0.2 s.
        CaveIns.RateScale = 1000;
        DigOut(25, 0, 30);
        Assert.StartsWith("cave-ins: 0 opening(s) pending, 1 beam(s)", CaveIns.Report(Map));
        Assert.DoesNotContain("came down", Host.Run("tick 1"));
        Assert.Null(Cliff(24, 0, 30));
        DigOut(27, 0, 30);
        Assert.Contains("[cave-in] the rock came down at (27, 0, 30).", Host.Run("tick 0.2"));
    }

    [Fact]
    public void Now_HurtsAColonistOnTheTileAndCanKill()
    {
        Colony();
        Human ada = Map.GetSpawnedEntities<Human>().Single(h => h.Name == "Ada");
        // The colonist is moved onto the dug tile so the collapse lands on them.
        ada.MoveTo(DigOut(22, 0, 30).ToWorldSpace());
        CaveIns.Now(Map, new Vector3I(22, 0, 30));
        var health = Assert.IsType<ComplexHealthTracker>(ada.Health);
        // One collapse leaves 32.5 health; a second collapse on the next tile kills.
        Assert.Equal(32.5f, health.CurrentHealth);
        ada.MoveTo(DigOut(23, 0, 30).ToWorldSpace());
        CaveIns.Now(Map, new Vector3I(23, 0, 30));
        Assert.True(ada.Health.IsDead);
    }

    [Fact]
    public void PendingOpeningsAreKeptThroughSaveAndLoad()
    {
        Colony();
        DigOut(22, 0, 30);
        // The process id keeps the file name apart from files written by other test processes.
        string file = Path.Combine(Path.GetTempPath(), $"dv-caveins-{Environment.ProcessId}.sav");
        Host.Run("save " + file);
        // A different colony clears the pending list, so anything pending after the load came from
        // the save.
        Colony(9);
        Assert.Empty(CaveIns.PendingTiles);
        Host.Run("load " + file, "tick 0.2");
        Assert.Equal(new[] { new Vector3I(22, 0, 30) }, CaveIns.PendingTiles);
        File.Delete(file);
    }
}
