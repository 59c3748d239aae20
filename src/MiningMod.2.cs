/*
 * Starts Deep Veins once per process and wires its pieces onto the host. Start first claims a
 * process-wide AppDomain slot under a lock, standing down if another copy already holds it or an
 * older build is loaded. Only then, outside the lock, does it apply patches, register save data,
 * publish the broker value, add settings and register the dev commands. Broker and settings
 * failures are caught on their own, so the rest still runs; any other failure ends setup and is
 * logged. The reports and everything else write through Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Dec;
using HarmonyLib;

namespace AshMining;

/// <summary>
/// Start-up for Deep Veins's work. <see cref="ApplyAll"/> is the statically-compiled route;
/// <see cref="StartFromLoader"/> is the loader's — both call <see cref="Start"/>, which first
/// establishes that this copy is not a duplicate.
/// </summary>
public static class MiningMod
{
    /// <summary>
    /// Doubles as the Harmony id and the save-data key, and matches MiningBroker.Owner.
    /// </summary>
    private const string ModId = "renrimex.mining";

    /// <summary>AppDomain data key recording that a copy has started, and through which route.</summary>
    private const string AppliedKey = "renrimex.mining.applied";

    /// <summary>
    /// Statics belong to one loaded copy of the assembly, so this lock only orders Start calls
    /// within that copy; separate copies share nothing but the AppDomain slot.
    /// </summary>
    private static readonly object Gate = new object();

    /// <summary>
    /// Assembly names of earlier builds of this mod; when one of them is loaded, this copy stands down.
    /// </summary>
    private static readonly string[] OlderAssemblies = { "AshMining" };

    /// <summary>
    /// Starts at zero for each launch and only ReportHeader increments it, so report numbers count
    /// up within one session.
    /// </summary>
    private static int _reportSeq;

    /// <summary>The statically-compiled route.</summary>
    public static void ApplyAll(string route) { Start(new NativeHost(ModId, route, Log, "Deep Veins")); }

    /// <summary>
    /// The loader's route, given the loader's spec.
    /// </summary>
    public static void StartFromLoader(Dictionary<string, object> spec) { Start(new DelegateHost(spec, Log)); }

    /// <summary>
    /// Everything onto one host, once per process: a copy that finds another copy already
    /// started, or an older build of this mod loaded, logs why and stands down.
    /// </summary>
    public static void Start(IModHost2 host)
    {
        lock (Gate)
        {
            // AppDomain data is shared by every assembly copy in the domain, so a copy loaded
            // through the other route sees the first copy's route string here.
            if (AppDomain.CurrentDomain.GetData(AppliedKey) is string routeWon)
            {
                // A repeat call through the same route returns silently; only a different route is
                // logged as standing down.
                if (routeWon != host.Route)
                    Log($"already started through the {routeWon}; the copy loaded through the {host.Route} stands down.");
                return;
            }

            // Any loaded assembly whose simple name appears in OlderAssemblies makes this copy
            // stand down.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (Array.IndexOf(OlderAssemblies, assembly.GetName().Name) < 0)
                    continue;

                Log($"an older copy of Deep Veins ({assembly.GetName().Name}, {assembly.GetName().Version}) is " +
                    "already running, most likely installed through the RenriMex Hub; this copy stands down. " +
                    "Update Deep Veins in the Hub, or remove one copy.");
                // Claiming the slot makes later Start calls return early, and their log names
                // "older copy" as the route that won.
                AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                return;
            }

            // The slot is claimed before setup runs, so if setup throws, later calls still return
            // early rather than retrying.
            AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
        }

        try
        {
            Log($"Deep Veins initialising through the {host.Route}…");

            // Patching comes first; if it throws, the outer catch skips save data, broker,
            // settings and every dev command.
            GamePatches.Apply(new Harmony(ModId), Assembly.GetExecutingAssembly());
            host.RegisterSaveData(ModId, MiningState.BlobVersion, MiningState.Save, MiningState.Load);

            // Caught here so a failed publish still leaves settings and dev commands registered.
            try { MiningBroker.Install(host); }
            catch (Exception bex) { Log("[broker] mining.production not published: " + bex.GetType().Name + " — " + bex.Message); }

            try { MiningSettings.Install(host); }
            catch (Exception sex) { Log("[settings] skipped: " + sex.GetType().Name + " — " + sex.Message); }

            host.AddDevCommand("Deep Veins", "Report mining bindings (native ore/work-cat resolve)", ReportBindings);
            host.AddDevCommand("Deep Veins", "Report mining (veins + Steel produced)", ReportMining);
            host.AddDevCommand("Deep Veins", "Report worldgen (biome ore weights)", OreWorldgen.Report);
            host.AddDevCommand("Deep Veins", "Spawn ore vein (near a colonist)", OreVeins.SpawnClusterNearAnchor);
            host.AddDevCommand("Deep Veins", "Spawn ALL GRADES side by side (lean/common/rich)", OreVeins.SpawnAllGradesNearAnchor);
            host.AddDevCommand("Deep Veins", "Spawn LARGE ore boulder (near a colonist)", OreVeins.SpawnLargeNearAnchor);
            // The count in this message is literal text and must be kept in step with the
            // AddDevCommand calls above.
            Log("Deep Veins ready — graded ore veins online (worldgen + dev spawn). 6 dev commands registered.");
        }
        catch (Exception e) { Log("Init failed: " + e); }
    }

    private static void ReportBindings()
    {
        try
        {
            ItemDec steel = Database<ItemDec>.Get("Steel");
            ItemDec stone = Database<ItemDec>.Get("StoneBlocks");
            ItemDec comps = Database<ItemDec>.Get("Components");
            WorkCategoryDec mining = Database<WorkCategoryDec>.Get("Mining");
            int rocks = Database<RockDec>.List.Length;

            ReportHeader("mining bindings");
            Log("  ItemDec Steel        : " + (steel != null ? "OK" : "MISSING"));
            Log("  ItemDec StoneBlocks  : " + (stone != null ? "OK" : "MISSING"));
            Log("  ItemDec Components   : " + (comps != null ? "OK" : "MISSING"));
            Log("  WorkCategory Mining  : " + (mining != null ? "OK (reused, no new dec)" : "MISSING"));
            Log($"  RockDecs in database : {rocks}");
            Log("  ⇒ mined ore binds to native items; the native 'Mining' work category is reused as-is.");
        }
        catch (Exception e) { Log("[report] failed: " + e); }
    }

    private static void ReportMining()
    {
        try
        {
            ReportHeader("deep veins");
            Log("  lean vein dec     : " + (OreVeins.LeanVeinDec != null ? "AshOreVeinLean OK" : "MISSING (Decs not loaded?)"));
            Log("  ore-vein dec      : " + (OreVeins.VeinDec != null ? "AshOreVein OK" : "MISSING (Decs not loaded?)"));
            Log("  rich vein dec     : " + (OreVeins.RichVeinDec != null ? "AshOreVeinRich OK" : "MISSING (Decs not loaded?)"));
            Log("  boulder dec       : " + (OreVeins.LargeVeinDec != null ? "AshOreVeinLarge OK" : "MISSING (Decs not loaded?)"));
            Log($"  vein cells on map : {OreVeins.RemainingCells()} (all grades)");
            Log($"  worldgen emitted  : {OreWorldgen.LastMapCells} cell(s) on the last map generated " +
                $"({OreWorldgen.LastMapSplit ?? "no map yet"})");
            if (OreWorldgen.LastMapGuarantee != null)
                Log("  rich guarantee    : " + OreWorldgen.LastMapGuarantee);
            Log($"  settings          : abundance {MiningTunables.Abundance:0.##}×, " +
                $"guaranteed rich seam {(MiningTunables.GuaranteeRich ? "on" : "off")}");
            Log($"  total Steel mined : {MiningState.TotalOreProduced}");
            // With no active world the clock reads 0, so Prune drops any event stamped after
            // second 1, and the report shows 0.0. Otherwise the sum is always divided by the full
            // 3-day window: 90 Steel gives 30.0.
            Log($"  production        : {MiningState.ProductionPerDay(MiningState.NowSeconds()):0.0} Steel/game-day " +
                $"(trailing {MiningState.WindowDays:0.#}d) — published as {MiningBroker.Id}");
            Log("  ⇒ 'Spawn ALL GRADES', look at them, then mine one of each and compare the Steel.");
        }
        catch (Exception e) { Log("[report] failed: " + e); }
    }

    internal static void Log(string m)
    {
        // Every failure is swallowed so that logging never throws into its caller; each line gets
        // a local timestamp.
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashmining.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + Environment.NewLine); } catch { }
        try { Godot.GD.Print("[Deep Veins] " + m); } catch { }
    }

    /// <summary>
    /// One place for the report header, numbered per launch, so the reports share it.
    /// </summary>
    internal static void ReportHeader(string title)
    {
        _reportSeq++;
        // Reads the shared counter without the Gate lock.
        Log($"── {title} — report #{_reportSeq} since launch, after {OreWorldgen.MapsGenerated} map(s) generated this session ──");
    }
}
