/*
 * Checks the RenriMexStation forge and the double door by running Host console commands, stepping
 * frames with GameConsole.Frames and reaching into ForgeMotion and ForgeDeck's non-public members
 * by reflection. Forge sets up a colony with smelting researched, the station built, ore spawned
 * and an ingot bill placed. Until then steps frames while the tests sample per-frame state: toils,
 * tong progress, piece poses and leaf rotations. Those samples are checked against fixed progress
 * boundaries and positions, so changing the forge's timings or layout means changing these
 * numbers. In the Game collection, every test shares one process and starts by creating a new
 * game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AscentGame;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using AshMining;
using Godot;
using Xunit;

namespace DeepVeins.Tests;

[Collection("Game")]
public class ForgeAndDoubleDoorTests
{
    /// <summary>
    /// One flag set that covers static, instance, public and non-public, so every reflected lookup
    /// here uses it.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static Map Map => World.Active.ActiveMap;
    /// <summary>
    /// This is null whenever no colonist is crafting, so callers use null-conditional access.
    /// </summary>
    private static Human Crafter => Map.GetSpawnedEntities<Human>().FirstOrDefault(h => h.ActiveTask is TaskCraft);
    private static IEnumerable<Item> Ingots => Map.GetSpawnedEntities<Item>().Where(i => i.Dec.DecName == "AshTitaniumIngot");
    /// <summary>
    /// ForgeMotion's ingot phase for the station: 1 before the tongs take it, 2 while held, 3
    /// afterwards, and 0 once the craft is done.
    /// </summary>
    private static int IngotOf(Entity st) => (int)typeof(ForgeMotion).GetMethod("IngotOf", Any).Invoke(null, new object[] { st });

    /// <summary>A new colony with Smelting researched, a forge at (x, z), ore beside it and a bill for an ingot.</summary>
    private static CraftingStation Forge(int x = 28, int z = 24)
    {
        // Twenty seconds of ticks let research finish before the forge is built; ore is spawned
        // two tiles off on each axis.
        Host.Run("new 7 TemperateGrassland 48", "build ResearchBench 20 20", "research AshSmelting", "tick 20",
            $"build RenriMexStation {x} {z}", $"spawn AshTitaniumOre 5 {x - 2} {z - 2}", "bill RenriMexStation AshTitaniumIngot");
        return Map.GetSpawnedEntities<CraftingStation>().Single();
    }

    private static void Until(Func<bool> done, double seconds)
    {
        // The loop allows 60 iterations per requested second (for example, 120 s gives up to 7200)
        // and stops early when done; the final assert fails the test on timeout.
        for (int i = 0; i < seconds * 60 && !done(); i++) GameConsole.Frames(1);
        Assert.True(done());
    }

    [Fact]
    public void TheForgeRoutesTheCraftOverItsDeckAndSetsTheIngotOnThePallet()
    {
        CraftingStation st = Forge();
        var toils = new List<string>();
        var tongs = new List<(float p, string tool, int phase, float face)>();
        Human who = null;
        Toil last = null;
        Until(() =>
        {
            // The callback steps a frame itself, so each loop iteration in this test advances two
            // frames.
            GameConsole.Frames(1);
            // The first crafter found is kept, so toils are followed through that colonist even
            // after their task ends.
            who ??= Crafter;
            Toil t = who?.ActiveTask?.CurrentToil;
            if (t == null) return Ingots.Any();
            // A toil is recorded only when it changes, with its animation name if it has one.
            if (t != last) toils.Add(t.GetType().Name + (t.AnimType != null ? " " + t.AnimType.DecName : ""));
            last = t;
            if (t is ToilDepositCraftingMaterial && t.IsFacingAligned) Assert.Equal(0f, who.Rotation.Y, 3);
            // Each frame of the tongs toil records progress, the held tool, the ingot phase and
            // the facing.
            if (t.GetType().Name == "ToilTongs") tongs.Add((t.Progress, t.HeldTool?.DecName, IngotOf(st), t.GetFacingAngle()));
            return Ingots.Any();
        }, 120);
        Assert.Equal(new[] { "ToilMove", "ToilPickUpHaul HaulPlaceDown", "ToilMove", "DeckWalk", "ToilDepositCraftingMaterial RenriMexStation_Load",
            "DeckWalk", "ToilCraft", "ToilMove", "ToilMove", "DeckWalk", "ToilTongs RenriMexStation_Tongs", "DeckWalk" }, toils);
        Assert.NotEmpty(tongs);
        Assert.All(tongs, s =>
        {
            // From progress 0.298 up to 0.81 the tongs hold the ingot, in phase 2; for example, p
            // 0.5 expects the ingot-holding tool. Before that window the phase is 1, after it 3.
            // From 0.583 the facing differs from its first sample by more than 3.
            bool held = s.p >= 0.298f && s.p < 0.81f;
            Assert.Equal(held ? "AshMining_ToolTongsIngot" : "AshMining_ToolTongs", s.tool);
            Assert.Equal(s.p < 0.298f ? 1 : held ? 2 : 3, s.phase);
            Assert.Equal(s.p >= 0.583f, Math.Abs(s.face - tongs[0].face) > 3f);
        });
        // The finished ingot lies on the pallet, the bill's worker is released and the ingot phase
        // is back to 0.
        Assert.True(ForgeDeck.PalletOf(st, out Vector3 pallet));
        Assert.Equal(pallet, Ingots.Single().PositionWorld);
        Assert.Null(st.Bills.Single().Worker);
        Assert.Equal(0, IngotOf(st));
        Assert.Contains("titanium ingot at (32, 0, 24)", Host.Run("items"));
        // The ingot is drawn 0.14 above the pallet point.
        Assert.Equal(pallet.Y + 0.14f, Ingots.Single().Renderer.Node.GlobalPosition.Y, 3);
    }

    [Fact]
    public void TheForgesPiecesMoveWhileItWorksHoldWhilePausedAndAreReleasedOnClose()
    {
        CraftingStation st = Forge();
        Until(() => Crafter?.ActiveTask?.CurrentToil is ToilCraft, 30);
        GameConsole.Frames(120);
        Node3D node = st.Renderer.Node;
        Assert.Equal(new[] { "Hammer", "ElectrodeA", "ElectrodeB", "ElectrodeC", "Hoist", "Pour", "Ingot", "PalletIngot" }, node.GetChildren().Select(n => n.Name));
        // Every child's position and visibility as one string; if two snapshots differ, some piece
        // moved.
        string Pose() => string.Join(";", node.GetChildren().OfType<Node3D>().Select(n => n.Position + " " + n.Visible));
        string before = Pose();
        GameConsole.Frames(30);
        Assert.NotEqual(before, Pose());
        string held;
        try
        {
            string paused = Host.Run("pause", "tick 0.5");
            Assert.Contains("[game] paused", paused);
            held = Pose();
            Host.Run("tick 1");
            Assert.Equal(held, Pose());
        }
        finally { if (GameRoot.Paused) Host.Run("pause"); }
        Host.Run("tick 1");
        Assert.NotEqual(held, Pose());
        // Forges is a static list in ForgeMotion; closing the game must empty it.
        var forges = (IList)typeof(ForgeMotion).GetField("Forges", Any).GetValue(null);
        Assert.NotEmpty(forges);
        Host.Run("close");
        Assert.Empty(forges);
    }

    [Fact]
    public void TheDoubleDoorsSecondLeafSwingsTheOtherWayAndTakesTheColours()
    {
        Host.Run("new 7 TemperateGrassland 48", "build AshDoubleDoor 28 25", "mine 29 0 27");
        Door door = Map.GetSpawnedEntities<DoubleDoor>().Single();
        float most = 0;
        // Over eight seconds at 60 frames, leaf B always mirrors leaf A's yaw, and A's widest
        // swing reaches π/2 before closing back to 0.
        for (int i = 0; i < 8 * 60; i++)
        {
            GameConsole.Frames(1);
            var a = door.Renderer.Node;
            var b = a.GetNodeOrNull<MeshInstance3D>("DoorB");
            Assert.Equal(-a.Rotation.Y, b.Rotation.Y);
            most = Math.Max(most, a.Rotation.Y);
        }
        Assert.Equal(Mathf.Pi / 2, most, 3);
        Assert.Equal(0f, door.Renderer.Node.Rotation.Y);
        var r = (DoubleDoorRenderer)door.Renderer;
        var leafB = door.Renderer.Node.GetNodeOrNull<MeshInstance3D>("DoorB");
        r.SetMeshColor(new Color(1, 0, 0));
        r.SetOutlineColor(new Color(0, 0, 1));
        // Leaf B takes the mesh colour and, on its next pass, the outline colour, and its material
        // is not shared with the first leaf.
        Assert.Equal(new Color(1, 0, 0), ((BaseMaterial3D)leafB.MaterialOverride).AlbedoColor);
        Assert.Equal(new Color(0, 0, 1), ((BaseMaterial3D)leafB.MaterialOverride.NextPass).AlbedoColor);
        Assert.NotSame(((MeshInstance3D)door.Renderer.Node).MaterialOverride, leafB.MaterialOverride);

        // A second-leaf path that fails to load is reported at boot; a door built from it has no
        // child leaf, and colouring still reaches the root mesh.
        var props = new DoubleDoorRendererProps { MeshPath = "res://renrimex.mining/Doors/AshDoubleDoor_A", SecondMeshPath = "res://renrimex.mining/Doors/NoSuchLeaf" };
        props.PostLoad();
        Assert.Contains("[door] the second leaf (res://renrimex.mining/Doors/NoSuchLeaf) did not load: the door shows one leaf", Host.Boot());
        Entity one = new DoorDec { DecName = "OneLeaf", EntityClass = "DoubleDoor", Renderer = props }.MakeEntity();
        one.Spawn(Map, new Vector3(20, 0, 40), Vector3.Zero);
        GameConsole.Frames(1);
        Assert.Empty(one.Renderer.Node.GetChildren());
        ((DoubleDoorRenderer)one.Renderer).SetMeshColor(new Color(1, 0, 0));
        Assert.Equal(new Color(1, 0, 0), ((BaseMaterial3D)((MeshInstance3D)one.Renderer.Node).MaterialOverride).AlbedoColor);
    }

    [Fact]
    public void FrameTakesItsAxesFromTheInteractionSpot()
    {
        Host.Run("new 7 TemperateGrassland 48", "build RenriMexStation 28 24");
        MethodInfo frame = typeof(ForgeDeck).GetMethod("Frame", Any);
        // Frame's three out values (origin, then two axes) come back through the argument array;
        // it returns true only when the station is on a map.
        object[] Frame(CraftingStation s) { var a = new object[] { s, null, null, null }; Assert.Equal(s.Map != null, frame.Invoke(null, a)); return a[1..]; }
        // A forge built at (28, 24) gives origin (29, 0, 25), with axes +x and +z.
        Assert.Equal(new object[] { new Vector3(29, 0, 25), new Vector3(1, 0, 0), new Vector3(0, 0, 1) }, Frame(Map.GetSpawnedEntities<CraftingStation>().Single()));
        CraftingStation Spot(int x, int z)
        {
            var s = (CraftingStation)new CraftingStationDec { DecName = "Side", Bounds = new Vector3I(3, 1, 3), InteractionSpot = new Vector3I(x, 0, z) }.MakeEntity();
            s.Spawn(Map, new Vector3(10, 0, 10), Vector3.Zero);
            return s;
        }
        // On a 3x3 station at (10, 10), spot (3, 1) turns the axes to +z and -x, and spot (3, 3)
        // to -x and -z; both keep origin (11, 0, 11).
        Assert.Equal(new object[] { new Vector3(11, 0, 11), new Vector3(0, 0, 1), new Vector3(-1, 0, 0) }, Frame(Spot(3, 1)));
        Assert.Equal(new object[] { new Vector3(11, 0, 11), new Vector3(-1, 0, 0), new Vector3(0, 0, -1) }, Frame(Spot(3, 3)));
        // A station that was never spawned gives zero vectors.
        Assert.Equal(new object[] { Vector3.Zero, Vector3.Zero, Vector3.Zero }, Frame((CraftingStation)Map.GetSpawnedEntities<CraftingStation>().First().Dec.MakeEntity()));
    }

    [Fact]
    public void TheRouteIsLeftAsItWasWhenTheGateCannotBeReached()
    {
        // Builds a TaskCraft directly and names its first five toils.
        string Toils(int x)
        {
            Host.Run("new 7 TemperateGrassland 48", $"build RenriMexStation {x} 24", $"spawn AshTitaniumOre 5 {x - 2} 21", "bill RenriMexStation AshTitaniumIngot");
            CraftingStation st = Map.GetSpawnedEntities<CraftingStation>().Single();
            var task = new TaskCraft(Map.GetSpawnedEntities<Human>().First(), st, st.Bills[0]);
            var toils = (IEnumerable<Toil>)typeof(TaskCraft).GetMethod("GetToils", Any).Invoke(task, null);
            return string.Join(" ", toils.Take(5).Select(t => t.GetType().Name));
        }
        // At x 28 the route passes over the deck; at x 44 it has no DeckWalk, and the deposit
        // follows the move straight away.
        Assert.Equal("ToilMove ToilPickUpHaul ToilMove DeckWalk ToilDepositCraftingMaterial", Toils(28));
        Assert.Equal("ToilMove ToilPickUpHaul ToilMove ToilDepositCraftingMaterial ToilMove", Toils(44));
    }

    [Fact]
    public void AnIngotTakenOffEarlyIsSetDownWhereHeStandsOnce()
    {
        CraftingStation st = Forge();
        Until(() => Crafter?.ActiveTask?.CurrentToil?.GetType().Name == "ToilTongs", 90);
        Human who = Crafter;
        Task task = who.ActiveTask;
        // Extracting is ForgeDeck's table keyed by task; TryGetValue puts this task's entry into
        // args[1].
        var table = typeof(ForgeDeck).GetField("Extracting", Any).GetValue(null);
        var args = new object[] { task, null };
        Assert.True((bool)table.GetType().GetMethod("TryGetValue").Invoke(table, args));
        Vector3 stood = who.PositionWorld;
        Host.Run("clear " + who.ShortNameOrLabel, "tick 1");
        // The colonist's orders were cleared mid-extraction; calling Finish again with the zero
        // vector must not move the ingot from where the colonist stood.
        args[1].GetType().GetMethod("Finish", Any).Invoke(args[1], new object[] { Vector3.Zero });
        Host.Run("tick 1");
        Assert.Equal(stood, Ingots.Single().PositionWorld);
        var route = new object[] { st, who, null, null, null, null };
        // TryRoute's third argument comes back as the colonist's own position; the colonist is off
        // the deck and the bill is free.
        Assert.True((bool)typeof(ForgeDeck).GetMethod("TryRoute", Any).Invoke(null, route));
        Assert.Equal(route[2], who.PositionWorld);
        Assert.False(ForgeDeck.IsOnDeck(who));
        Assert.Null(st.Bills.Single().Worker);
    }

    [Fact]
    public void TheHammerAndTheHoistGoThroughTheirPhases()
    {
        double Hammer(double u) => (double)typeof(ForgeMotion).GetMethod("HammerDown", Any).Invoke(null, new object[] { u });
        (double, bool) Hoist(double u) { var a = new object[] { u, false }; var v = (double)typeof(ForgeMotion).GetMethod("HoistDown", Any).Invoke(null, a); return (v, (bool)a[1]); }
        // Hammer samples: at u 0 it is fully down (1), at 0.4 it is 0.5, at 0.7 it is 0 and at 0.9
        // it is 0.25.
        foreach (var (u, down) in new[] { (0.0, 1.0), (0.4, 0.5), (0.7, 0), (0.9, 0.25) }) Assert.Equal(down, Hammer(u), 6);
        // Among these samples the hoist reports pouring only at u 0.3, while it is fully down.
        foreach (var (u, down, pours) in new[] { (0.08, 0.5, false), (0.18, 1, false), (0.3, 1, true), (0.48, 1, false), (0.58, 0.5, false), (0.8, 0, false) })
        {
            Assert.Equal(down, Hoist(u).Item1, 6);
            Assert.Equal(pours, Hoist(u).Item2);
        }
    }
}
