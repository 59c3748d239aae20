/*
 * Starts the mod, and makes sure only one copy of it does so in the process. ApplyAll and
 * StartFromLoader each wrap their loader in a host and hand it to Start. Start claims a marker in
 * AppDomain data, then applies the Harmony patches, registers save data and installs the broker,
 * settings, furnace effects, cliff mining, survey and dev commands. Most subsystems sit in their
 * own try, so a failure is logged and the rest still install. A throw from the patches or the
 * save-data registration goes to the outer catch, and nothing after it is set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshMining
{
    public static class MiningMod
    {
        private const string ModId = "renrimex.mining";
        /// <summary>
        /// AppDomain data is shared by every assembly in the process, so two loaded copies of this
        /// mod read the same marker, even though each copy has its own static fields.
        /// </summary>
        private const string AppliedKey = "renrimex.mining.applied";
        /// <summary>
        /// Serialises the check and the set of the marker, so two Start calls in this assembly
        /// cannot both see it empty.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Simple assembly names whose presence makes this copy stand down; a name must match
        /// exactly.
        /// </summary>
        private static readonly string[] OlderAssemblies = { "AshMining" };

        public static void ApplyAll(string route)
        {
            // When LoaderRequired.Check returns false, no host is built and Start never runs.
            if (!LoaderRequired.Check("Deep Veins", Log)) return;
            Start(new NativeHost(ModId, route, Log, "Deep Veins"));
        }

        /// <summary>Loader v5 <c>host</c> contract; see <see cref="DelegateHost"/>.</summary>
        public static void StartFromLoader(Dictionary<string, object> spec) { Start(new DelegateHost(spec, Log)); }

        public static void Start(IModHost2 host)
        {
            lock (Gate)
            {
                // Holds the route of the copy that started, or the text "older copy" if an older
                // assembly made this one stand down.
                var applied = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
                if (applied != null)
                {
                    // A repeat Start through the same route returns without a message; a Start
                    // through a different route logs which route won.
                    if (applied != host.Route)
                        Log("already started through the " + applied + "; the copy loaded through the "
                            + host.Route + " stands down.");
                    return;
                }

                // Yield to an earlier copy of this mod already loaded (typically the Hub's integration bundle).
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (Array.IndexOf(OlderAssemblies, asm.GetName().Name) >= 0)
                    {
                        Log("an older copy of Deep Veins (" + asm.GetName().Name + ", "
                            + asm.GetName().Version + ") is already running, most likely "
                            + "installed through the RenriMex Hub; this copy stands down. "
                            + "Update Deep Veins in the Hub, or remove one copy.");
                        // Storing "older copy" means later Start calls return at the marker check
                        // without rescanning. That text never equals a real route, so each of
                        // those calls logs a stand-down message.
                        AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                        return;
                    }
                }
                // The marker is set before initialisation runs, so an init that fails part-way
                // still counts as started and a second Start will not retry it.
                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }

            try
            {
                Log("Deep Veins initialising through the " + host.Route + "…");

                // Game patches.
                GamePatches.Apply(new HarmonyLib.Harmony(ModId),
                                     System.Reflection.Assembly.GetExecutingAssembly());

                // Save data
                host.RegisterSaveData(ModId, MiningState.BlobVersion, MiningState.Save, MiningState.Load);
                // This handler and the two furnace handlers below are separate WorldClosed
                // subscriptions, each with its own delegate.
                try { host.Subscribe("WorldClosed", _ => MiningState.OnWorldClosed()); }
                catch (Exception e) { Log("[state] WorldClosed not subscribed: " + e.GetType().Name + " — " + e.Message); }

                // If publishing throws, the capability is simply absent; the failure is logged and
                // the remaining setup continues.
                try { MiningBroker.Install(host); }
                catch (Exception e) { Log("[broker] mining.production not published: " + e.GetType().Name + " — " + e.Message); }

                // Settings ride the host contract, so they work through the Hub and standalone.
                try { MiningSettings.Install(host); }
                catch (Exception e) { Log("[settings] skipped: " + e.GetType().Name + " — " + e.Message); }

                // Ash Furnace effects: flame, smoke, and its voice, kept up on a timer.
                try
                {
                    // These four calls share one try, so if ScheduleEvery throws, the two
                    // WorldClosed releases and the furnace report command are not registered
                    // either.
                    host.ScheduleEvery(10, FurnaceFx.Tick);
                    host.Subscribe("WorldClosed", _ => FurnaceFx.ReleaseWorld());
                    host.Subscribe("WorldClosed", _ => ForgeMotion.ReleaseWorld());
                    host.AddDevCommand("Deep Veins", "Furnace: report its effects", () => Log("[furnace] " + FurnaceFx.Report()));
                }
                catch (Exception e) { Log("[furnace] effects not scheduled: " + e.GetType().Name + " — " + e.Message); }

                // Cliff mining and survey get separate tries so that either can fail without
                // blocking the other.
                try { CliffMine.Arm(host); }
                catch (Exception e) { Log("[cliff] not armed: " + e.GetType().Name + " — " + e.Message); }

                try { Survey.Install(host); }
                catch (Exception e) { Log("[survey] not installed: " + e.GetType().Name + " — " + e.Message); }

                // These six commands and the furnace report above make the seven that the ready
                // message counts.
                host.AddDevCommand("Deep Veins", "Report mining bindings (native ore/work-cat resolve)", ReportBindings);
                host.AddDevCommand("Deep Veins", "Report mining (veins, guarantees, ore mined)", ReportMining);
                host.AddDevCommand("Deep Veins", "Report worldgen (biome ore weights)", OreWorldgen.Report);
                host.AddDevCommand("Deep Veins", "Spawn ore vein (near a colonist)", OreVeins.SpawnClusterNearAnchor);
                host.AddDevCommand("Deep Veins", "Spawn ALL GRADES side by side (lean/common/rich)", OreVeins.SpawnAllGradesNearAnchor);
                host.AddDevCommand("Deep Veins", "Report pickaxe tiers (colonists + research)", PickaxeTiers.Report);

                Log("Deep Veins ready — graded ore veins online (worldgen + dev spawn). 7 dev commands registered.");
            }
            catch (Exception e) { Log("Init failed: " + e); }
        }

        // ---------------------------------------------------------------
        // Dev reporting
        // ---------------------------------------------------------------

        /// <summary>
        /// Resolve every native dec string used for mining bindings and log
        /// presence. Catches a renamed/removed item or a work category shifting
        /// under the resolve.
        /// </summary>
        private static void ReportBindings()
        {
            // Any exception during a lookup abandons the whole report and is logged by the catch;
            // only a null result prints as MISSING.
            try
            {
                var steel = Database<ItemDec>.Get("Steel");
                var stone = Database<ItemDec>.Get("StoneBlocks");
                var components = Database<ItemDec>.Get("Components");
                var mining = Database<WorkCategoryDec>.Get("Mining");
                // Counts every RockDec loaded, not just the ones this mod adds.
                int rocks = Database<RockDec>.List.Length;

                ReportHeader("mining bindings");
                Log("  ItemDec Steel        : " + (steel != null ? "OK" : "MISSING"));
                Log("  ItemDec StoneBlocks  : " + (stone != null ? "OK" : "MISSING"));
                Log("  ItemDec Components   : " + (components != null ? "OK" : "MISSING"));
                Log("  WorkCategory Mining  : " + (mining != null ? "OK (reused, no new dec)" : "MISSING"));
                Log("  RockDecs in database : " + rocks);
                Log("  ⇒ mined ore binds to native items; the native 'Mining' work category is reused as-is.");
            }
            catch (Exception e) { Log("[report] failed: " + e); }
        }
        private static void ReportMining()
        {
            // Formats a dec's name with OK, or with MISSING when the dec is null.
            Func<RockDec, string, string> status = (d, n) => d != null ? n + " OK" : n + " MISSING";
            try
            {
                ReportHeader("deep veins");
                // The expected figure is ores times grade names; with 5 ores and 3 grade names the
                // line would read "x of 15".
                var typed = System.Linq.Enumerable.Count(OreTable.TypedVeins);
                Log("  typed vein decs   : " + typed + " of " + OreTable.All.Length * OreTable.GradeNames.Length
                    + " loaded (" + OreTable.All.Length + " ores x lean/common/rich)");
                Log("  1.x decs (iron)   : " + status(OreVeins.LeanVeinDec, "AshOreVeinLean") + ", "
                    + status(OreVeins.VeinDec, "AshOreVein") + ", " + status(OreVeins.RichVeinDec, "AshOreVeinRich")
                    + " (kept for old saves)");
                Log("  scrap heap decs   : " + OreTable.ScrapHeaps.Length + " of " + OreTable.ScrapNames.Length);
                Log("  vein cells on map : " + OreVeins.RemainingCells() + " (every ore and grade, and scrap heaps)");
                Log("  worldgen emitted  : " + OreWorldgen.LastMapCells + " cell(s) on the last map generated ("
                    + (OreWorldgen.LastMapSplit ?? "no map yet") + ")");
                // The optional worldgen lines appear only once worldgen has recorded a value for
                // them.
                if (OreWorldgen.LastMapGuarantee != null)
                    Log("  rich guarantee    : " + OreWorldgen.LastMapGuarantee);
                if (OreWorldgen.LastMapEveryOre != null)
                    Log("  every ore         : " + OreWorldgen.LastMapEveryOre);
                Log("  settings          : abundance " + MiningTunables.Abundance.ToString("0.##") + "×, "
                    + "guaranteed rich seam " + (MiningTunables.GuaranteeRich ? "on" : "off") + ", "
                    + "every ore " + (MiningTunables.EveryOre ? "on" : "off") + ", "
                    + "survey " + (MiningTunables.Survey ? "on" : "off") + ", "
                    + "iron gives Steel " + (MiningTunables.IronGivesSteel ? "on" : "off"));
                Log("  survey            : " + (MiningState.Surveyed ? "done on this colony" : "not run on this colony yet"));
                Log("  total mined       : " + MiningState.TotalOreProduced + " item(s) from veins and scrap this colony");
                // Sorted by count, largest first, and joined as "key value" pairs; {Steel:40,
                // Components:12} gives "Steel 40, Components 12".
                if (MiningState.MinedByItem.Count > 0)
                    Log("  by item           : " + string.Join(", ", System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.OrderByDescending(MiningState.MinedByItem, kv => kv.Value),
                        kv => kv.Key + " " + kv.Value)));
                // Uses the same call as the broker's rate getter, so this figure matches what the
                // capability publishes at that moment.
                Log("  production        : " + MiningState.ProductionPerDay(MiningState.NowSeconds()).ToString("0.0")
                    + " items/game-day (trailing " + MiningState.WindowDays.ToString("0.#") + "d) — published as " + MiningBroker.Id);
                Log("  ⇒ 'Report worldgen' for each ore's yield and biome weights.");
            }
            catch (Exception e) { Log("[report] failed: " + e); }
        }

        // ---------------------------------------------------------------
        // Logging
        // ---------------------------------------------------------------

        internal static void Log(string m)
        {
            // Each call opens ashmining.log in the temp directory, appends one line stamped with
            // local time, and closes it again.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashmining.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + m + Environment.NewLine); }
            catch { } // logging must never break gameplay hooks
            // The console print has its own try, so it still happens when the file write fails.
            try { Godot.GD.Print("[Deep Veins] " + m); } catch { }
        }

        /// <summary>
        /// Per-process report counter for the logs: each <c>Report</c> calls this first,
        /// so a greped section title maps back to one numbered occurrence.
        /// </summary>
        internal static void ReportHeader(string title) { int n = ++_reportSeq; Log("── " + title + " — report #" + n + " since launch, after " + OreWorldgen.MapsGenerated + " map(s) generated this session ──"); }
        /// <summary>
        /// Starts at zero and is incremented before use, so the first header reads "#1"; it is
        /// static and resets only when the process restarts.
        /// </summary>
        private static int _reportSeq;
    }
}
