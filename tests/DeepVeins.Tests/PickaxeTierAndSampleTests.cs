/*
 * Tests for pickaxe tiers: which tier a colonist reaches from completed pickaxe research and
 * Mining skill, how that tier allows, slows or blocks digging a block, and how held research waits
 * for ore samples delivered to a research bench. Most tests call Colony first, which starts a
 * fresh colony in which only Ada works, standing on a clear row of tiles where blocks can be
 * built. Research progress and completion are set directly through the status dictionary, so tests
 * reach the sample hold or a finished tier without waiting. ResearchSamples.Delivered is shared
 * static state keyed "research/ore", so tests that fill it clear it again.
 */
using System.IO;
using System.Linq;
using AshMining;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Xunit;

namespace DeepVeins.Tests;

[Collection("Game")]
public class PickaxeTierAndSampleTests
{
    private static Map Map => World.Active.HomeMap;
    private static ResearchManager Rm => World.Active.ResearchManager;
    private static ResearchItemDec R(string name) => Database<ResearchItemDec>.Get(name);
    /// <summary>
    /// Returns the live status entry, so tests can write Completed and Progress on it directly.
    /// </summary>
    private static ResearchItemStatus Status(string name) => Rm.GetOrInitResearchStatus()[R(name)];
    private static Human Ada => Map.GetSpawnedEntities<Human>().First(h => h.Name == "Ada");
    private static ItemDec Ore(string name) => Database<ItemDec>.Get(name);
    /// <summary>
    /// "dev N", where N is the 1-based index of the dev-menu entry with this label.
    /// </summary>
    private static string Dev(string label) => "dev " + (DevMenu.Commands.ToList().FindIndex(c => c.Label == label) + 1);
    private const string Report = "Report pickaxe tiers (colonists + research)";

    /// A new colony with Ada alone at work, standing on a free row of eight tiles at (x + 1, z); y is its level.
    private static (int x, int y, int z) Colony()
    {
        Host.Run("new 7 TemperateGrassland 48", "tick 1");
        // Zeroes every work priority for everyone except Ada, so only she takes jobs.
        foreach (Human h in Map.GetSpawnedEntities<Human>().Where(h => h.Name != "Ada"))
            foreach (WorkCategoryDec c in Database<WorkCategoryDec>.List) h.Priorities.SetPriority(c, 0);
        // Scans z upward from 20 and x from 8 to 37 for the first row of eight tiles at one
        // terrain height with nothing on them.
        for (int z = 20; ; z++)
            for (int x = 8; x < 38; x++)
            {
                // A negative height is skipped as not a usable tile.
                int y = Map.GetTerrainHeightAtPosition(x, z);
                if (y < 0 || !Enumerable.Range(x, 8).All(i => Map.GetTerrainHeightAtPosition(i, z) == y && !Map.GetTileAt(new(i, y, z)).EntitiesOnTile.Any())) continue;
                // Ada is moved onto the second tile of the row, at x + 1.
                Ada.MoveTo(new Godot.Vector3I(x + 1, y, z).ToWorldSpace());
                return (x, y, z);
            }
    }

    private static Entity Block(string dec, int x, int z)
    {
        Host.Run($"build {dec} {x} {z}");
        // Takes the most recently spawned entity with this dec name, which is the one just built.
        return Map.GetSpawnedEntities<Entity>().Last(e => e.Dec?.DecName == dec);
    }

    [Fact]
    public void TierComesFromPickaxeResearchDoneAndMiningSkill()
    {
        var (x, _, z) = Colony();
        // Iron pickaxe research is done, but Mining 3 is below iron's requirement of 4, so Ada
        // stays on the stone pickaxe.
        string said = Host.Run($"spawn AshIronOre 5 {x} {z}", $"build ResearchBench {x + 2} {z}", "skill Ada Mining 3", "research AshIronPickaxes", "tick 40", Dev(Report));
        Assert.Contains("Iron pickaxes: done, sample 0/5 iron ore handed in (0 more on the map)", said);
        Assert.Contains("Steel pickaxes: 0/30, sample 0/5 titanium ore handed in (0 more on the map)", said);
        Assert.Contains("Ada: Mining 3, stone pickaxe", said);
        Assert.Contains("Ada: Mining 4, iron pickaxe", Host.Run("skill Ada Mining 4", Dev(Report)));
    }

    [Fact]
    public void BlocksTwoTiersUpArePassedOverOneUpIsDugSlowlyWithTheTierPickaxe()
    {
        var (x, y, z) = Colony();
        // With iron done, titanium is one tier above Ada and uranium is two tiers above.
        Status("AshIronPickaxes").Completed = true;
        Entity uranium = Block("AshUraniumVein", x, z), titanium = Block("AshTitaniumVein", x + 3, z);
        string said = Host.Run($"mine {x} {y} {z}", $"mine {x + 3} {y} {z}", $"context Ada {x} {y} {z}", $"context Ada {x + 3} {y} {z}", "tick 2", "colonists");
        // A block two tiers up offers Ada no actions at all.
        Assert.Contains("(no actions for Ada on uranium vein", said);
        Assert.Contains("  Mine titanium vein", said);
        Assert.Contains("Mining titanium vein / ToilMine; holds res://renrimex.mining/Tools/Pickaxe_iron.png", said);
        // Keeps this toil so its progress can be compared after the next tick and after the dig is
        // restarted.
        var toil = (ToilMine)Ada.ActiveTask.CurrentToil;
        float before = toil.Progress;
        Host.Run("tick 1");
        Assert.InRange(toil.Progress - before, 0.15f * 1.3f * 0.99f, 0.15f * 1.3f * 62 / 60f);   // crawl × Mining 6's speed, 61 frames
        // Restarting the dig from the context menu makes a new toil that keeps the progress
        // already made.
        Host.Run($"context Ada {x + 3} {y} {z} 1", "tick 0.1");
        Assert.NotSame(toil, Ada.ActiveTask.CurrentToil);
        Assert.True(Ada.ActiveTask.CurrentToil.Progress >= toil.Progress);
        // Mining 3 drops Ada below the iron tier, so the Mine worker finds no task for her.
        Host.Run("skill Ada Mining 3");
        Assert.False(Database<TaskDec>.Get("Mine").TaskWorker.TryGetTaskFor(Ada, out Task none));
        Assert.Null(none);
        // Neither block was ever finished.
        Assert.True(uranium.IsSpawned && titanium.IsSpawned);
    }

    [Fact]
    public void InfoTellsThePickaxeItNeedsAndHowYourBestMinerFares()
    {
        var (x, y, z) = Colony();
        Block("AshTitaniumVein", x + 3, z);
        Block("AshIronVein", x + 4, z);
        string said = Host.Run($"info {x + 3} {y} {z}");
        Assert.Contains("Needs a steel pickaxe (Steel pickaxes research, Mining 7+)", said);
        Assert.Contains("Slow with an iron pickaxe", said);
        // Before any pickaxe research, no one reaches the tier needed even for slow digging.
        Assert.Contains("None of your miners can dig it yet", said);
        Status("AshIronPickaxes").Completed = true;
        Assert.Contains("Your best miner digs it slowly", Host.Run($"info {x + 3} {y} {z}"));
        said = Host.Run($"info {x + 4} {y} {z}");
        Assert.Contains("Needs an iron pickaxe (Iron pickaxes research, Mining 4+)", said);
        Assert.Contains("Slow with a stone pickaxe", said);
        // With iron done and Ada above Mining 4, the iron vein is within her tier.
        Assert.Contains("Your best miner digs it at full speed", said);
    }

    [Fact]
    public void OutOfReachAlertWhileABlockTwoTiersOverWasPassedOverInTenSeconds()
    {
        var (x, y, z) = Colony();
        Entity uranium = Block("AshUraniumVein", x, z);
        // No alert without a mine order on the block, even though it is out of reach.
        Assert.DoesNotContain("Ore out of reach", Host.Run("tick 2.1", "alerts"));
        // With a mine order on the two-tiers-up block, the alert shows up after about two seconds.
        Assert.Contains("Ore out of reach", Host.Run($"mine {x} {y} {z}", "tick 2.1", "alerts"));
        // Clearing the order makes the alert go away within the ten-second span.
        uranium.Order = null;
        Assert.DoesNotContain("Ore out of reach", Host.Run("tick 11", "alerts"));
    }

    [Fact]
    public void HeldResearchWaitsForItsSampleFetchedFromStorage()
    {
        var (x, _, z) = Colony();
        // Research holds at 19 of 20 until its sample is in, leaving Ada idle and raising the
        // alert.
        string said = Host.Run($"build ResearchBench {x + 2} {z}", "research AshIronPickaxes", "tick 22", "colonists", "tick 2.1", "alerts");
        Assert.Contains("[pickaxe] Iron pickaxes: waiting for its ore sample at a research bench", said);
        Assert.Contains("idle / -", Host.Lines(said, "  Ada@").Single());
        Assert.Contains("Research needs an ore sample", said);
        Assert.Equal(19, Status("AshIronPickaxes").Progress);
        said = Host.Run($"build Shelf {x} {z}", $"spawn AshIronOre 8 {x} {z}", "tick 12", "items");
        Assert.Contains("[pickaxe] Iron pickaxes: 5 iron ore handed in at the research bench (5/5)", said);
        Assert.Contains("[pickaxe] Iron pickaxes: done, its ore sample is in", said);
        // Only the five still wanted are taken; the other three of the eight stay in the shelf.
        Assert.Contains("iron ore x3 in shelf", said);
        Assert.True(Status("AshIronPickaxes").Completed);
    }

    [Fact]
    public void NeedsOreAlertOpensTheDialogWhichTellsSamplesAndTier()
    {
        var (x, _, z) = Colony();
        Host.Run("research AshIronPickaxes", $"spawn AshIronOre 2 {x + 3} {z}");
        // Puts progress at the point where the research holds for its sample.
        Status("AshIronPickaxes").Progress = 19;
        string alerts = Host.Run("tick 2.1", "alerts");
        // Alerts are listed as "N. text"; this takes N to open that alert.
        string n = Host.Lines(alerts, "Research needs an ore sample").Single().Trim().Split('.')[0];
        Assert.Contains("[dialog] Research", Host.Run("alert " + n));
        string said = Host.Run("researchdialog AshIronPickaxes");
        // "2 more on the map" is the two iron ore spawned above.
        Assert.Contains("- Bring 5 iron ore to a research bench: 0 in, 2 more on the map", said);
        Assert.Contains("- The iron pickaxe (Mining 4+): iron, coal, copper, tin at full speed", said);
        Assert.Contains("- sulfur, titanium slowly", said);
        said = Host.Run("researchdialog AshAshsteelPickaxes");
        Assert.Contains("- The ashsteel pickaxe (Mining 14+): ashsteel at full speed", said);
        // Ashsteel is the top tier, so its pickaxe has nothing it digs slowly.
        Assert.DoesNotContain("slowly", said);
        Status("AshIronPickaxes").Completed = true;
        Assert.Contains("- 5 iron ore, brought to a research bench", Host.Run("researchdialog AshIronPickaxes"));
    }

    [Fact]
    public void ASaveMadeDuringADeliveryLoadsWithTheTaskAndItsCounts()
    {
        var (x, _, z) = Colony();
        // A fixed file name in the temp folder, deleted at the end.
        string file = Path.Combine(Path.GetTempPath(), "dv-sample-delivery.sav");
        Host.Run($"build ResearchBench {x} {z}", "research AshIronPickaxes", $"spawn AshIronOre 6 {x + 7} {z}");
        Status("AshIronPickaxes").Progress = 19;
        // Three of the five are handed in directly, so two are still wanted.
        ResearchSamples.HandIn(R("AshIronPickaxes"), Ore("AshIronOre"), 3);
        // Ticks in 0.1 s steps, at most 50 times, until Ada has picked up ore.
        for (int i = 0; i < 50 && Ada.Haul.HauledItem == null; i++) Host.Run("tick 0.1");
        string said = Host.Run("save " + file, "load " + file, "colonists", Dev(Report));
        Assert.IsType<TaskDeliverSample>(Ada.ActiveTask);
        // She carries only the two still wanted, and the task survives the save and load.
        Assert.Contains("Taking iron ore x2 to the research bench / ToilMove; holds -, carries iron ore x2", Host.Lines(said, "  Ada@").Single());
        // Four more on the map: six spawned minus the two she carries.
        Assert.Contains("Iron pickaxes: 19/20, sample 3/5 iron ore handed in (4 more on the map)", said);
        said = Host.Run("tick 12");
        Assert.Contains("[pickaxe] Iron pickaxes: 2 iron ore handed in at the research bench (5/5)", said);
        Assert.Contains("[pickaxe] Iron pickaxes: done, its ore sample is in", said);
        File.Delete(file);
    }

    [Fact]
    public void TierOfStopsAtTheFirstTierLackingResearchOrSkill()
    {
        Colony();
        Status("AshSteelPickaxes").Completed = true;
        // Mining 20 is above any tier's skill requirement, so only research limits the tier here.
        Ada.Skills.SetLevel(SkillDecOf.Mining, 20);
        Assert.Equal(0, PickaxeTiers.TierOf(Ada));             // steel done, iron not
        Status("AshIronPickaxes").Completed = true;
        Status("AshTitaniumPickaxes").Completed = true;
        Ada.Skills.SetLevel(SkillDecOf.Mining, 5);
        Assert.Equal(1, PickaxeTiers.TierOf(Ada));             // steel wants Mining 7
        Ada.Skills.SetLevel(SkillDecOf.Mining, 10);
        Assert.Equal(3, PickaxeTiers.TierOf(Ada));             // ashsteel not researched
    }

    [Fact]
    public void MultIsTheTierSpeedAtOrBelowCrawlOneOverAndZeroFurther()
    {
        var (x, _, z) = Colony();
        Status("AshIronPickaxes").Completed = true;
        // Blocks at or below Ada's tier, plain boulders included, get the iron pickaxe's speed
        // factor of 1.1.
        Assert.Equal(1.1f, PickaxeTiers.Mult(Ada, Block("AshIronVein", x + 3, z)));
        Assert.Equal(1.1f, PickaxeTiers.Mult(Ada, Block("Boulder", x + 4, z)));
        Assert.Equal(PickaxeTiers.Crawl, PickaxeTiers.Mult(Ada, Block("AshTitaniumVein", x + 5, z)));
        // A block two tiers above her gives zero, so she cannot dig it.
        Assert.Equal(0f, PickaxeTiers.Mult(Ada, Block("AshUraniumVein", x + 6, z)));
    }

    [Fact]
    public void HandInTakesOnlyWhatIsStillWantedAndTheRestIsDroppedWhenTheTaskEnds()
    {
        var (x, y, z) = Colony();
        ResearchItemDec iron = R("AshIronPickaxes");
        // An ore that is not this research's sample is refused entirely.
        Assert.Equal(0, ResearchSamples.HandIn(iron, Ore("AshTitaniumOre"), 4));
        Assert.Equal(3, ResearchSamples.HandIn(iron, Ore("AshIronOre"), 3));
        Host.Run("research AshIronPickaxes", $"spawn AshIronOre 7 {x + 2} {z}", $"build ResearchBench {x + 4} {z}");
        Item ore = Map.GetSpawnedEntities<Item>().Single(i => i.ItemDec == Ore("AshIronOre"));
        var bench = Map.GetSpawnedEntities<ResearchStation>().Single();
        Status("AshIronPickaxes").Progress = 19;
        // Delivers seven ore while only two are still wanted.
        Ada.Tasks.Enqueue(new TaskDeliverSample(Ada, bench, ore, 7, iron), true);
        string said = Host.Run("tick 6", "items");
        Assert.Contains("2 iron ore handed in at the research bench (5/5)", said);
        // The five not handed in are dropped on the tile next to the bench.
        Assert.Contains($"iron ore x5 at ({x + 3}, {y}, {z})", said);
    }

    [Fact]
    public void ClearRemovesOnlyItsOwnResearchKeys()
    {
        Colony();
        ResearchSamples.Delivered["AshIronPickaxes/AshIronOre"] = 2;
        ResearchSamples.Delivered["AshSteelPickaxes/AshTitaniumOre"] = 1;
        // This key shares the research name as a prefix, so Clear must match the whole name and
        // not just its start.
        ResearchSamples.Delivered["AshIronPickaxesOld/AshIronOre"] = 4;
        ResearchSamples.Clear(R("AshIronPickaxes"));
        Assert.Equal(new[] { "AshIronPickaxesOld/AshIronOre", "AshSteelPickaxes/AshTitaniumOre" }, ResearchSamples.Delivered.Keys.OrderBy(k => k));
        // Leaves the shared static dictionary empty for later tests.
        ResearchSamples.Delivered.Clear();
    }
}
