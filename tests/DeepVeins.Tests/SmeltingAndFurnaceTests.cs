/*
 * Tests for smelting and the furnace: recipes written onto the game's own items and stations, the
 * iron-yield setting, colonists crafting at the furnace, the freeing of stale reservations, the
 * shovel animation, the furnace's smoke, heat and sparks, its sounds, and the ashsteel wall
 * material. Most tests run the Smelt script through Host, which researches smelting, builds a
 * furnace, spawns iron ore and coal and queues a steel bill. Private members are reached by
 * reflection to re-run installs or call internal helpers. The sound and fallback tests start the
 * game as a separate dotnet process with its own working and temp folders, then read its standard
 * output and its sound log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Ascent.AI;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using AscentGame;
using AshMining;
using Dec;
using Godot;
using Xunit;

namespace DeepVeins.Tests;

[Collection("Game")]
public class SmeltingAndFurnaceTests
{
    private const string Colony = "new 7 TemperateGrassland 48";
    /// <summary>
    /// Flags for reading private static fields and methods by reflection.
    /// </summary>
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Research bench, 30 s of smelting research, a furnace at (22, 28), 20 iron ore and 5 coal
    /// nearby, and a steel bill.
    /// </summary>
    private static readonly string[] Smelt = { Colony, "build ResearchBench 20 20", "research AshSmelting", "tick 30", "build AshFurnace 22 28",
        "spawn AshIronOre 20 24 30", "spawn AshCoal 5 25 30", "bill AshFurnace Steel" };

    /// <summary>
    /// Host.Boot returns the whole log so far, so this keeps only the text the action appends after
    /// the length noted before it.
    /// </summary>
    private static string Logged(Action a) { int n = Host.Boot().Length; a(); return Host.Boot()[n..]; }
    private static string Dev(string label)
    {
        // Boots first, so the dev-menu lookup happens after the host is up.
        Host.Boot();
        return "dev " + (DevMenu.Commands.ToList().FindIndex(c => c.Label == label) + 1);
    }
    /// <summary>
    /// Single throws unless the active map has exactly one crafting station.
    /// </summary>
    private static CraftingStation Furnace => World.Active.ActiveMap.GetSpawnedEntities<CraftingStation>().Single();

    /// <summary>The game's executable in its own process, run from a mod folder with flags, its temp folder given.</summary>
    private static string Game(string folder, string temp, string flags, params string[] lines)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{typeof(GameConsole).Assembly.Location}\" {flags}")
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // TMPDIR sets the child's temp folder on Unix, so files it writes there land in the folder
        // the test reads.
        psi.Environment["TMPDIR"] = temp;
        using var p = Process.Start(psi);
        // Appends "quit" so the game exits after the last command.
        p.StandardInput.Write(string.Join("\n", lines.Append("quit")) + "\n");
        p.StandardInput.Close();
        // Reads all output before WaitForExit, so a full output pipe cannot stall the child.
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    [Fact]
    public void RecipesAreWrittenOntoTheGamesItemsListedAtTheirStationsAndUnlockedByTheirResearch()
    {
        Assert.Contains("[smelting] 7 recipe(s) on the game's own items; furnace makes AshCopper, AshTin, AshGunpowder, Steel", Host.Boot());
        // The research dialog is opened before any colony exists.
        string o = Host.Run("researchdialog AshSmelting", Colony, "build MachiningTable 20 28", "bill MachiningTable Components", "bill MachiningTable ShotgunAmmo");
        Assert.Contains("Unlocks Make steel x10", o);
        Assert.Contains("[bill] Make components at machining table", o);
        Assert.Contains("[bill] Make shotgun shells x20 at machining table", o);
    }

    [Fact]
    public void ARecipeRowWithAMissingDecIsSkippedAndNamed()
    {
        Host.Boot();
        var rows = Smelting.NativeRecipes;
        var keep = rows[1];
        // Install runs only while this private flag is false, so it is reset here to run Install
        // again.
        FieldInfo done = typeof(Smelting).GetField("_done", Hidden);
        // Replaces row 1 with names for which no item, research, station or ingredient exists.
        rows[1] = ("NoSuchItem", 1, 1, "NoSuchResearch", "NoSuchStation", new Dictionary<string, int> { { "NoSuchOre", 1 } });
        try
        {
            done.SetValue(null, false);
            // The remaining six rows are installed, and the skipped row is named along with each
            // missing dec.
            Assert.Contains("[smelting] 6 recipe(s) on the game's own items; SKIPPED (a dec is missing): NoSuchItem (no item) (no research NoSuchResearch) "
                + "(no station NoSuchStation) (no ingredient NoSuchOre)", Logged(Smelting.Install));
            Assert.DoesNotContain(Database<CraftingStationDec>.Get("AshFurnace").Craftables, i => i.DecName == "NoSuchItem");
        }
        finally { rows[1] = keep; done.SetValue(null, true); }
    }

    [Fact]
    public void IronYieldSwapsBothWaysWithTheSetting()
    {
        Dictionary<ItemDec, int> Harvest() => Database<EntityDec>.Get("AshIronVein").Components.OfType<MineableProps>().Single().Harvest;
        try
        {
            Assert.Contains("iron veins give Steel directly (6 vein dec(s) switched)", Host.Run("set iron_gives_steel true"));
            Assert.Equal(new[] { "Steel" }, Harvest().Keys.Select(k => k.DecName));
            // Applying the yield again while it is already Steel switches no decs.
            Assert.Contains("(0 vein dec(s) switched)", Logged(Smelting.ApplyIronYield));
        }
        finally { Assert.Contains("iron veins give iron ore to smelt (6 vein dec(s) switched)", Host.Run("set iron_gives_steel false")); }
        Assert.Equal(new[] { "AshIronOre" }, Harvest().Keys.Select(k => k.DecName));
    }

    [Fact]
    public void AColonistSmeltsSteelAtTheFurnaceWhichTheContextMenuOffers()
    {
        // Adds a copper bill, opens the furnace's context menu for Ada, then runs long enough for
        // a steel batch to finish.
        string o = Host.Run(Smelt.Append("bill AshFurnace AshCopper").Append("context Ada 22 0 28").Append("tick 100").Append("items").ToArray());
        Assert.Contains("  Make steel x10\n", o);
        Assert.Matches(@"\[craft\] \w+ made steel x10 at furnace", o);
        // The steel ends up one tile off the furnace at (22, 28).
        Assert.Contains("  steel x10 at (22, 0, 27)", o);
    }

    [Fact]
    public void AClickedSmeltStartsForTheColonistClickedBeforeAnyoneElseTakesTheBill()
    {
        // The clicked option 1 must start Cyra crafting tin within 0.2 s, before anyone else takes
        // the bill.
        Host.Run("new 12 Desert 40", "build ResearchBench 18 18", "research AshSmelting", "tick 30", "build AshFurnace 24 17",
            "bill AshFurnace AshTin 2", "spawn AshTinOre 5 20 14", "context Cyra 24 1 17 1", "tick 0.2");
        Assert.Matches(@"Cyra@.*; Crafting tin at furnace / ", Host.Run("colonists"));
    }

    [Fact]
    public void StaleHoldsAreFreedOnlyFromAHolderOfTheSameFactionWhoIsNotCraftingThere()
    {
        // Three seconds gives a colonist time to take the steel bill and start crafting.
        Host.Run(Smelt.Append("tick 3").ToArray());
        CraftingStation st = Furnace;
        Agent crafter = st.Bills[0].Worker;
        // Two colonists besides the one crafting: one asks, the other holds.
        var rest = World.Active.ActiveMap.GetSpawnedEntities<Human>().Where(h => h != crafter).ToList();
        Human ada = rest[0], cyra = rest[1];
        Assert.IsType<TaskCraft>(crafter.ActiveTask);
        // Calls the private static ReleaseStaleHolds with Ada as the colonist asking and the
        // furnace as the station.
        void Release() => typeof(TaskWorker_Smelt).GetMethod("ReleaseStaleHolds", Hidden).Invoke(null, new object[] { ada, st });
        Release();
        Assert.Same(crafter, st.Bills[0].Worker);
        // The active crafter keeps both the bill and the hold.
        Assert.True(ReservationManager.IsReservedBySomeoneElse(st, ada));

        CraftingBill idle = st.AddBill(Database<ItemDec>.Get("AshCopper"), 1);
        // Cyra holds a bill and the station but is not crafting, which makes her hold stale.
        idle.Worker = cyra;
        ReservationManager.ReserveFor(st, cyra);
        Release();
        Assert.Null(idle.Worker);
        Assert.Same(crafter, st.Bills[0].Worker);
        // Holds are kept one agent per faction (see the dictionary read below), so freeing Cyra's
        // hold leaves the player faction holding nothing.
        Assert.False(ReservationManager.IsReservedBySomeoneElse(st, ada));

        var other = new FactionDec();
        cyra.Faction = other;
        try
        {
            ReservationManager.ReserveFor(st, cyra);
            Release();
            var holds = (IDictionary)typeof(ReservationManager).GetField("EntityReservations", Hidden).GetValue(null);
            // A hold from another faction is left in place.
            Assert.Same(cyra, ((Dictionary<FactionDec, Agent>)holds[st])[other]);
        }
        finally { cyra.Faction = FactionDecOf.Player; }
    }

    [Fact]
    public void TheFurnaceHandsAShovelCoalOnTheWorkClipAndTheLoadLeavesTheHandsAtItsReleasePoint()
    {
        Host.Run(Smelt);
        // Takes 90 samples, one every 0.25 s tick, keeping only the "Crafting steel" lines.
        var samples = Enumerable.Range(0, 90).Select(_ => string.Concat(Host.Lines(Host.Run("tick 0.25", "colonists"), "Crafting steel"))).ToList();
        // The first load: how long it lasts and how far in the iron ore leaves the hands (17 frames a sample).
        var load = samples.SkipWhile(s => !s.Contains("ToilDeposit")).TakeWhile(s => s.Contains("ToilDeposit")).ToList();
        // The first load lasts 2.6 to 3.4 s.
        Assert.InRange(load.Count * 17 / 60.0, 2.6, 3.4);
        // The ore is in the hands for 35 to 60 percent of the load.
        Assert.InRange(load.Count(s => s.Contains("carries iron ore")) / (double)load.Count, 0.35, 0.6);
        Assert.Contains(samples, s => Regex.IsMatch(s, @"ToilCraft[^;]*; holds AshMining_ToolShovel,"));
        Assert.Contains(samples, s => Regex.IsMatch(s, @"ToilCraft[^;]*; holds AshMining_ToolShovelCoal,"));
    }

    [Fact]
    public void TheCoalIsInTheShovelFromTheStartOfItsWindowUpToButNotIncludingItsEnd()
    {
        Host.Boot();
        var work = Database<ActionAnimType>.Get("AshFurnace_Work");
        double scale = work.ScaleFactor;
        var bill = new CraftingBill { OutputItem = Database<ItemDec>.Get("Steel"), Station = new CraftingStation(Database<CraftingStationDec>.Get("AshFurnace")) };
        var toil = new ToilCraft(null, bill) { Progress = 1f };
        // Sets the clip's ScaleFactor to the given value, runs the ToilCraft postfix and returns
        // the tool it put in the hands.
        string Held(double at) { work.ScaleFactor = at; StationTools.Patch_ToilCraft.Postfix(toil, bill); return toil.HeldTool.DecName; }
        try
        {
            // 0.172 is inside the coal window and 0.547 is not, so the window includes its start
            // and excludes its end.
            Assert.Equal(new[] { "AshMining_ToolShovel", "AshMining_ToolShovelCoal", "AshMining_ToolShovelCoal", "AshMining_ToolShovel" },
                new[] { 0.171, 0.172, 0.5469, 0.547 }.Select(Held));
        }
        finally { work.ScaleFactor = scale; }
    }

    [Fact]
    public void TheWorkedFurnaceStandsSmokeAndHeatSparksAndIsReleasedWhenTheWorldCloses()
    {
        string report = Dev("Furnace: report its effects");
        string o = Host.Run(Smelt.Append("tick 40").Append(report).ToArray());
        Assert.Matches(@"\[effects\] smoke #\d+ stands at \(22, 3\.92, 28\.52\), scale 1, off", o);
        Assert.Matches(@"\[effects\] heat #\d+ on at \(21\.38, 0\.78, 27\.28\)", o);
        Assert.Contains("[effects] sparks at", o);
        Assert.Contains("[furnace] 1 furnace(s) seen at work; lit now 1; effects made for 1; Effects mod found", o);
        o = Host.Run("close", report);
        // Closing the world ends all three lit effects: smoke, heat and sparks.
        Assert.Equal(3, Regex.Matches(o, @"ends \(was lit\)").Count);
        Assert.Contains("[furnace] 0 furnace(s) seen at work; lit now 0; effects made for 0", o);
    }

    [Fact]
    public void TheFireStaysLitForItsCoolingSpanAfterTheLastWork()
    {
        string report = Dev("Furnace: report its effects");
        Host.Run(Smelt.Append("tick 25").ToArray());
        // Removes the bills and every task, so no more work reaches the furnace.
        Furnace.Bills.Clear();
        foreach (Human h in World.Active.ActiveMap.GetSpawnedEntities<Human>()) h.Tasks.Clear();
        // After 2480 s plus a tick the fire is still lit; after 20 s more it is out, so the
        // cooling span ends between the two.
        World.Active.Time.Advance(2480);
        Assert.Contains("lit now 1", Host.Run("tick 1", report));
        World.Active.Time.Advance(20);
        string o = Host.Run("tick 1", report);
        Assert.Contains("lit now 0", o);
        Assert.Equal(3, Regex.Matches(o, @"\[effects\] (smoke|heat) #\d+ off").Count);
    }

    [Fact]
    public void PickaxeHitsReplaceTheChopTheFurnaceRoarsWhileWorkedThenRumblesAndFirstPlaysAreLogged()
    {
        Host.Boot();
        string temp = Directory.CreateTempSubdirectory("dv6-").FullName;
        // Inserts a mine order after the colony command, then runs 60 ticks of 5 s each for the
        // furnace to work and cool.
        string o = Game(GameConsole.ModFolder, temp, "", Smelt.Take(1).Append("mine 22 0 26").Concat(Smelt.Skip(1))
            .Concat(Enumerable.Repeat("tick 5", 60)).ToArray());
        // Pickaxe hits play the mod's own sound files instead of the game's chop.
        Assert.Contains("[sound] play " + Path.Combine(GameConsole.ModFolder, "Assets", "Sounds", "pickaxe_hit_"), o);
        Assert.DoesNotContain("TreeChop", o);
        Assert.Contains("furnace_roar.ogg", o);
        // From the last work block to the rumble: the 150 s the furnace roars (day time after each 5 s tick).
        double At(string what) => double.Parse(Regex.Match(o[o.IndexOf(what)..], @"day time ([\d.]+) s").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(At("furnace_idle.ogg") - At("[craft]"), 145, 160);
        // The sound log is written to the temp folder passed to the child process through TMPDIR.
        string log = File.ReadAllText(Path.Combine(temp, "renrimex_sounds.log"));
        Assert.Matches(@"DV pickaxe_hit_\d", log);
        Assert.Contains("DV furnace_roar", log);
        Assert.Contains("DV furnace_idle", log);
    }

    [Fact]
    public void WithoutTheTakesOrTheEffectsModTheGameKeepsItsChopTheSteelLookAndDrawsNothing()
    {
        Host.Boot();
        string root = GameConsole.ModFolder, copy = Directory.CreateTempSubdirectory("dv6-").FullName;
        // Copies the mod's Assemblies, Decs and Assets folders, then About.txt, into a temp
        // folder.
        foreach (string f in new[] { "Assemblies", "Decs", "Assets" }.SelectMany(d => Directory.GetFiles(Path.Combine(root, d), "*", SearchOption.AllDirectories)))
        {
            string to = Path.Combine(copy, Path.GetRelativePath(root, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        File.Copy(Path.Combine(root, "About.txt"), Path.Combine(copy, "About.txt"));
        // Deletes one pickaxe hit sound and the wall texture, so the game must fall back.
        File.Delete(Path.Combine(copy, "Assets", "Sounds", "pickaxe_hit_1.ogg"));
        File.Delete(Path.Combine(copy, "Assets", "Walls", "AshsteelWallAlbedo.png"));
        // The copy is both the working folder and the temp folder, and the game runs with
        // --no-effects.
        string o = Game(copy, copy, "--no-effects", Smelt.Take(1).Append("mine 22 0 26").Concat(Smelt.Skip(1)).Append("tick 40").Append("dev 1").ToArray());
        Assert.Contains("[wall] res://renrimex.mining/Walls/AshsteelWallAlbedo.png not served: the ashsteel wall keeps the steel look", o);
        Assert.Contains("[sound] play game:TreeChop", o);
        // One missing hit file is enough for the game to use its chop for every hit.
        Assert.DoesNotContain("pickaxe_hit", o);
        Assert.DoesNotContain("[effects]", o);
        Assert.DoesNotContain("furnace_roar", o);
        Assert.Contains("[furnace] 1 furnace(s) seen at work; lit now 1; effects made for 0; Effects mod not found", o);
    }

    [Fact]
    public void TheAshsteelWallHasItsOwnCopyOfTheWallMaterialWithItsTexture()
    {
        Assert.Contains("[wall] ashsteel wall: its own copy of the game's wall material, with the ashsteel texture", Host.Boot());
        // The game's own wall material, whose shader the ashsteel copy must share.
        var game = WallRendererProps.GameWallMaterial;
        Host.Run(Colony, "build AshAshsteelWall 20 28", "tick 0.1");
        var node = (MeshInstance3D)World.Active.ActiveMap.GetSpawnedEntities<Entity>().Single(e => e.Dec.DecName == AshsteelWall.WallDecName).Renderer.Node;
        var mat = Assert.IsType<ShaderMaterial>(node.MaterialOverride);
        Assert.Same(game.Shader, mat.Shader);
        // The copy's "Intact" parameter must be the ashsteel texture that ResourceLoader returns.
        Assert.Same(ResourceLoader.Load<Texture2D>(AshsteelWall.Texture), mat.GetShaderParameter("Intact"));
        Assert.Contains("AshAshsteelWall at (20, 0, 28) turned (0, 0, 0) texture " + AshsteelWall.Texture, Host.Run("node 20 0 28"));
    }
}
