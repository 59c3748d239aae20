/*
 * Boots the game host through the mod loader and checks the boot log, the Harmony patch owners,
 * the dev menu entries and a native-host capability. It also checks the start paths that must
 * leave patches and commands as they were: a start with the loader absent, and a second start.
 * Most tests call Host.Boot first and put back any static they swap, because they share one
 * running game. The last test builds a patch type in a dynamic assembly to see how
 * GamePatches.Apply reports a target that does not exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using AshMining;
using Ascent.Maps;
using Ascent.UI;
using HarmonyLib;
using RenriMex.NativeKit;
using Xunit;

namespace DeepVeins.Tests;

/// <summary>
/// In the "Game" collection, so xUnit runs these tests one at a time with the other classes that
/// share the same running game and its statics.
/// </summary>
[Collection("Game")]
public class StartTests
{
    /// <summary>
    /// Key of the AppDomain data that the no-loader test sets to null before and after it swaps the
    /// probe, so whatever one run leaves there cannot decide whether the notice shows in the next.
    /// </summary>
    private const string Notice = "renrimex.nativekit.loaderRequired";

    [Fact]
    public void StartsThroughTheLoaderWithEveryPatchAndItsDevCommands()
    {
        string boot = Host.Boot();
        // Counts the GamePatch attributes declared directly on each type in the mod assembly, so
        // the expected text follows the patch classes; e.g. 12 attributed types expects "12 game
        // patch(es) applied, 12 through the loader's Harmony".
        int patches = typeof(MiningMod).Assembly.GetTypes().Sum(t => t.GetCustomAttributes<GamePatchAttribute>(false).Count());
        Assert.Contains("Deep Veins initialising through the RenriMex Mod Loader", boot);
        Assert.Contains($"renrimex.mining: {patches} game patch(es) applied, {patches} through the loader's Harmony.", boot);
        Assert.DoesNotContain("Init failed", boot);
        Assert.Contains("[settings] registered 5 setting(s)", boot);
        Assert.Contains("Deep Veins ready — graded ore veins online (worldgen + dev spawn). 7 dev commands registered.", boot);
        // Looks up the real game method's patch info, so the check does not rest only on the log:
        // the owners must include the mod's Harmony id.
        Assert.Contains("renrimex.mining", Harmony.GetPatchInfo(AccessTools.Method(typeof(MapGenerator), "PlaceRocksAndPlants")).Owners);
        Assert.Contains(DevMenu.Commands, c => c.Label == "Report mining (veins, guarantees, ore mined)");
        // Runs the dev console command, showing the entry is reachable through the host and not
        // only present in DevMenu.Commands.
        Assert.Contains("Report pickaxe tiers (colonists + research)", Host.Run("dev"));
    }

    [Fact]
    public void NativeHostServesThroughTheRunningLoader()
    {
        Host.Boot();
        var log = new List<string>();
        var host = new NativeHost("dv.start", "native route", log.Add, "Start test");
        // Publishes capability route at version 1 with a getter that returns 2.5. After a tick the
        // cap query must print it, and the log callback must stay empty.
        host.PublishCapability("dv.start", "route", 1, () => 2.5, 0.0, v => v > 0, "", v => v, double.NaN, double.NaN, 1);
        Assert.Equal("native route", host.Route);
        Assert.Contains("dv.start.route@1 = 2.5", Host.Run("tick 0.1", "cap dv.start.route@1"));
        Assert.Empty(log);
    }

    [Fact]
    public void WithoutTheLoaderTheModTurnsItselfOffAndTheMenuTellsOnce()
    {
        Host.Boot();
        // Keeps the real probe so the finally block can restore it for the other tests in the
        // collection.
        Func<bool> probe = LoaderRequired.Probe;
        // Patch count before the failed start; an equal count afterwards shows the mod patched
        // nothing when it turned itself off.
        int patched = Harmony.GetAllPatchedMethods().Count();
        LoaderRequired.Probe = () => false;
        AppDomain.CurrentDomain.SetData(Notice, null);
        try
        {
            // Closes the session, then starts the native route while the probe reports no loader;
            // the tick gives the menu a chance to show its dialog.
            string said = Host.Run("close", "start native", "tick 0.5");
            Assert.Contains("[Deep Veins] Deep Veins needs the RenriMex Mod Loader, which is not running: not started this session.", said);
            Assert.DoesNotContain("stands down", said);
            // Exactly one dialog line, so the notice is not repeated on later ticks.
            Assert.Single(Host.Lines(said, "[dialog] RenriMex Mod Loader required: Deep Veins needs the RenriMex Mod Loader"));
            Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count());
        }
        finally
        {
            LoaderRequired.Probe = probe;
            AppDomain.CurrentDomain.SetData(Notice, null);
        }
        // Notice returns a (title, message) pair: a single name takes "it is", and three names are
        // joined as "A, B and C" with "they are".
        Assert.Equal(("RenriMex Mod Loader required", "Deep Veins needs the RenriMex Mod Loader, which is not running, so it is off for this session.\n\n"
            + "Install it with the RenriMex Hub from modhub.example. After a game update, open the Hub to re-apply it."), LoaderRequired.Notice(["Deep Veins"]));
        Assert.StartsWith("A, B and C need the RenriMex Mod Loader, which is not running, so they are off for this session.", LoaderRequired.Notice(["A", "B", "C"]).Message);
    }

    [Fact]
    public void ASecondStartStandsDown()
    {
        Host.Boot();
        // Counts taken after boot; starting both routes again must add no dev commands and no
        // patches.
        int commands = DevMenu.Commands.Count, patched = Harmony.GetAllPatchedMethods().Count();
        string said = Host.Run("start native", "start loader");
        // Only one line from the mod, the stand-down message, so the second start logs nothing
        // else.
        Assert.Single(Host.Lines(said, "[Deep Veins]"));
        Assert.Contains("[Deep Veins] already started through the RenriMex Mod Loader; the copy loaded through the native route stands down.", said);
        Assert.Equal(commands, DevMenu.Commands.Count);
        Assert.Equal(patched, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void APatchNamingAMissingMemberRaisesGamePatchException()
    {
        // A patch class of its own, in an assembly of its own (named for the mod's InternalsVisibleTo, so the
        // internal attribute is seen on it): Map has no member "NoSuchMember".
        var type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("DeepVeins.Tests"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("Patches").DefineType("MissingPatch", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        type.SetCustomAttribute(new CustomAttributeBuilder(typeof(GamePatchAttribute).GetConstructor([typeof(Type), typeof(string)]), [typeof(Map), "NoSuchMember"]));
        type.DefineMethod("Prefix", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes).GetILGenerator().Emit(OpCodes.Ret);
        // CreateType bakes the type. Apply must throw a GamePatchException that wraps a
        // MissingMemberException, and its message names the patch type, the target and the
        // declaring type's full name.
        var e = Assert.Throws<GamePatchException>(() => GamePatches.Apply(new Harmony("dv.start"), type.CreateType().Assembly));
        Assert.Equal("MissingPatch: cannot patch Map.NoSuchMember: no such member declared on Ascent.Maps.Map", e.Message);
        Assert.IsType<MissingMemberException>(e.InnerException);
    }
}
