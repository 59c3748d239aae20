/*
 * Gates mining by pickaxe tier: each ore maps to a tier, and a worker's tier is how far they have
 * climbed, in order, through the pickaxe research and Mining skill steps. Patches on the mine task
 * worker steer workers away from blocks more than one tier above them and hide the mine action for
 * such blocks. Patches on ToilMine choose the held tool, scale work speed and keep dig progress
 * between toils through the weak tables Factor and Dug. Pickaxe research is held one point short
 * until its ore sample is in, panels explain the tiers, and two alerts poll every two seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshMining
{
    /// <summary>
    /// All tier tables below are indexed by the same tier number, 0 (stone) to 4, so Names,
    /// Research, MinSkill and Speed must keep the same length and order.
    /// </summary>
    internal static class PickaxeTiers
    {
        internal static readonly string[] Names =
            { "stone", "iron", "steel", "titanium", "ashsteel" };
        /// <summary>
        /// Tier 0 has no research, so its slot is null; IsOurs and ResearchOf rely on that slot
        /// staying at index 0.
        /// </summary>
        private static readonly string[] Research =
            { null, "AshIronPickaxes", "AshSteelPickaxes", "AshTitaniumPickaxes", "AshAshsteelPickaxes" };
        private static readonly int[] MinSkill = { 0, 4, 7, 10, 14 };
        private static readonly float[] Speed = { 1f, 1.1f, 1.2f, 1.35f, 1.5f };
        /// <summary>
        /// Work-speed multiplier for a block exactly one tier above the miner's pickaxe.
        /// </summary>
        internal const float Crawl = 0.15f;
        /// <summary>
        /// Resolves the research names through the database once, on first use, and caches the
        /// result; a name the database cannot resolve becomes a null entry that callers treat as
        /// missing.
        /// </summary>
        private static ResearchItemDec ResearchOf(int tier) =>
            (_research ??= Research.Select(n => n == null ? null : Database<ResearchItemDec>.Get(n)).ToArray())[tier];
        private static ResearchItemDec[] _research;
        private static DisplayToolDec[] _tools;
        /// <summary>
        /// Ores absent from this table count as tier 0, so any pickaxe digs them at its own speed.
        /// </summary>
        private static readonly Dictionary<string, int> OreTier = new()
        {
            ["Iron"] = 1, ["Coal"] = 1, ["Copper"] = 1, ["Tin"] = 1,
            ["Sulfur"] = 2, ["Titanium"] = 2,
            ["Uranium"] = 3, ["Ashsteel"] = 4,
        };
        /// <summary>
        /// IndexOf returns -1 for an unknown name, and index 0 is the null slot, so only the four
        /// pickaxe researches pass the &gt; 0 test.
        /// </summary>
        internal static bool IsOurs(ResearchItemDec r) =>
            r != null && Array.IndexOf(Research, r.DecName) > 0;
        internal static int TierOfOre(string ore) =>
            ore != null && OreTier.TryGetValue(ore, out int t) ? t : 0;

        /// <summary>
        /// The ore reported by CliffMine.OreOf takes precedence; otherwise the block's dec is
        /// looked up in OreTable, and a block with no known ore is tier 0.
        /// </summary>
        internal static int BlockTier(Entity e)
        {
            if (e?.Dec == null) return 0;
            OreTable.Ore back = CliffMine.OreOf(e);
            if (back != null) return TierOfOre(back.Name);
            return OreTable.TryGet(e.Dec, out var ore, out string _) && OreTier.TryGetValue(ore.Name, out int t) ? t : 0;
        }

        /// <summary>
        /// Reads TaskMine's non-public target field by reflection; if the field is not found this
        /// stays null and the task gate lets every task through.
        /// </summary>
        private static readonly FieldInfo TaskMineTarget =
            typeof(TaskMine).GetField("target", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Weak tables keyed by the toil and by the block, so entries go away with their keys.
        /// Factor is the speed multiplier fixed when a toil is built; Dug is a block's progress
        /// saved between toils.
        /// </summary>
        private static readonly ConditionalWeakTable<ToilMine, StrongBox<float>> Factor = new();
        private static readonly ConditionalWeakTable<Entity, StrongBox<float>> Dug = new();

        /// <summary>
        /// Tiers are climbed in order and the loop stops at the first failed step, so a gap blocks
        /// every higher tier. Example: Mining 8 with iron and steel researched gives tier 2, but
        /// Mining 8 with only steel researched gives 0.
        /// </summary>
        internal static int TierOf(Agent agent)
        {
            if (agent is not Human h || h.Skills == null) return 0;
            ResearchManager rm = World.Active?.ResearchManager;
            int mining = h.Skills.GetLevel(SkillDecOf.Mining);
            int tier = 0;
            for (int t = 1; t < Names.Length; t++)
            {
                ResearchItemDec r = ResearchOf(t);
                if (r == null || rm == null || !rm.IsTechUnlocked(r) || mining < MinSkill[t]) break;
                tier = t;
            }
            return tier;
        }

        /// <summary>
        /// A worker may take a block at most one tier above their own; a tier-1 worker can take a
        /// tier-2 block but not a tier-3 one.
        /// </summary>
        internal static bool CanTake(Agent agent, Entity block) =>
            BlockTier(block) - TierOf(agent) <= 1;

        /// <summary>
        /// At or below the worker's tier the block digs at the worker's pickaxe speed, one tier
        /// above at Crawl, and higher at 0. Example: a tier-1 worker gets 1.1 on copper, 0.15 on
        /// titanium and 0 on uranium.
        /// </summary>
        internal static float Mult(Agent agent, Entity block)
        {
            int mine = TierOf(agent), over = BlockTier(block) - mine;
            return over <= 0 ? Speed[mine] : over == 1 ? Crawl : 0f;
        }

        /// <summary>
        /// Records when a worker turned a block down, in engine milliseconds, for the out-of-reach
        /// alert.
        /// </summary>
        private static void Skipped(Entity block) => SkippedAt[block] = Time.GetTicksMsec();
        /// <summary>
        /// Prunes entries older than ten seconds or whose block is no longer spawned, then reports
        /// whether any remaining home-map block is more than one tier above the best miner, meaning
        /// nobody on the map can take it.
        /// </summary>
        internal static bool AnyOutOfReach()
        {
            Map map = World.Active?.HomeMap;
            if (map == null || SkippedAt.Count == 0) return false;
            ulong now = Time.GetTicksMsec();
            foreach (Entity e in SkippedAt.Where(kv => now - kv.Value > 10000UL || !kv.Key.IsSpawned)
                                          .Select(kv => kv.Key).ToList())
                SkippedAt.Remove(e);
            if (SkippedAt.Count == 0) return false;
            int best = BestTier(map);
            return SkippedAt.Keys.Any(e => e.Map == map && BlockTier(e) - best > 1);
        }
        private static readonly Dictionary<Entity, ulong> SkippedAt = new();

        internal static bool AnyWaitingForOre() => ResearchSamples.Held();

        /// <summary>
        /// Picks the article by the tier name's first sound, for readout text such as "an iron
        /// pickaxe".
        /// </summary>
        private static string Article(int tier) => Names[tier] is "iron" or "ashsteel" ? "an" : "a";

        /// <summary>
        /// Builds all tier tools on the first call for a tier above 0, each one reusing the stone
        /// pickaxe's mesh with a tier texture; a missing texture or a non-StandardMaterial3D stone
        /// material leaves that tier looking like stone.
        /// </summary>
        private static DisplayToolDec Tool(int tier)
        {
            DisplayToolDec stone = DisplayToolDecOf.Pickaxe;
            if (tier == 0 || stone == null) return stone;
            if (_tools == null)
            {
                _tools = new DisplayToolDec[Names.Length];
                for (int t = 1; t < Names.Length; t++)
                {
                    string path = $"res://renrimex.mining/Tools/Pickaxe_{Names[t]}.png";
                    Texture2D texture = ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse);
                    if (texture == null || stone.Material is not StandardMaterial3D stoneMaterial)
                    {
                        MiningMod.Log($"[pickaxe] {path} not served: the {Names[t]} pickaxe looks like stone");
                        _tools[t] = stone;
                        continue;
                    }
                    // The material is duplicated so that setting the tier texture does not change
                    // the stone pickaxe's shared material.
                    StandardMaterial3D tinted = (StandardMaterial3D)stoneMaterial.Duplicate(false);
                    tinted.AlbedoTexture = texture;
                    _tools[t] = new DisplayToolDec { MeshPath = stone.MeshPath, Mesh = stone.Mesh, Material = tinted };
                }
            }
            return _tools[tier];
        }

        /// <summary>
        /// Counts matching sample items on the map as the sum of their stack sizes; a requirement
        /// with no resolvable item counts 0.
        /// </summary>
        private static int Stored(Map map, ResearchReq req)
        {
            ItemDec dec = ResearchSamples.ItemOf(req);
            if (dec == null) return 0;
            return ResearchSamples.Items(map, dec).Sum(i => i.StackCount);
        }

        /// <summary>
        /// Formats a requirement as quantity and the first allowed entity's label, with "?" when
        /// the filter names none.
        /// </summary>
        private static string Line(ResearchReq q) =>
            $"{q.Quantity} {(q.Filter.AllowedEntities is { } wanted ? wanted.FirstOrDefault()?.Label : null) ?? "?"}";

        // One line per tier, and whether each worker clears its mining-skill gate.
        internal static void Report()
        {
            try
            {
                MiningMod.ReportHeader("pickaxe tiers");
                ResearchManager rm = World.Active?.ResearchManager;
                Map map = World.Active?.HomeMap;
                for (int t = 1; t < Names.Length; t++)
                {
                    ResearchItemDec r = ResearchOf(t);
                    if (r == null) { MiningMod.Log($"  {Research[t]}: MISSING"); continue; }
                    ResearchItemStatus st = rm?.GetOrInitResearchStatus()[r];
                    MiningMod.Log($"  {r.Label}: {(st == null ? "?" : st.Completed ? "done" : $"{st.Progress:0}/{r.Cost}")}, " +
                        $"sample {string.Join(", ", r.ItemRequirements.Select(q => $"{ResearchSamples.Handed(r, q)}/{q.Quantity} {ResearchSamples.ItemOf(q)?.Label} handed in ({Stored(map, q)} more on the map)"))}");
                }
                // Only player-faction humans on the home map are listed.
                foreach (Human h in map?.GetSpawnedEntities<Human>().Where(h => h.Faction?.IsPlayer ?? false) ?? Enumerable.Empty<Human>())
                    MiningMod.Log($"  {h.ShortNameOrLabel}: Mining {h.Skills?.GetLevel(SkillDecOf.Mining)}, {Names[TierOf(h)]} pickaxe");
            }
            catch (Exception x) { MiningMod.Log("[pickaxe] report failed: " + x); }
        }
        /// <summary>
        /// Lists the lowercase ore names of one tier, as shown in the research unlock panel.
        /// </summary>
        private static string Ores(int tier) =>
            string.Join(", ", OreTier.Where(kv => kv.Value == tier).Select(kv => kv.Key.ToLowerInvariant()));
        /// <summary>
        /// The highest tier any player-faction human on the map has reached; DefaultIfEmpty makes
        /// an empty map give 0 instead of throwing.
        /// </summary>
        internal static int BestTier(Map map) => map == null ? 0 : map.GetSpawnedEntities<Human>()
            .Where(h => h.Faction?.IsPlayer ?? false).Select(TierOf).DefaultIfEmpty(0).Max();

        [GamePatch(typeof(TaskWorker_Order), "TryGetTaskFor")]
        internal static class Patch_TryGetTaskFor
        {
            /// <summary>
            /// Runs after the mine worker has chosen a task. If the chosen block is too hard for
            /// this worker, it is recorded as skipped and replaced by the nearest reachable mine
            /// order the worker can take and nobody else has reserved; with none left, the result
            /// is cleared so the worker looks for other work.
            /// </summary>
            private static void Postfix(TaskWorker_Order __instance, Agent agent, ref Ascent.AI.Task task, ref bool __result)
            {
                try
                {
                    if (__instance is not TaskWorker_Mine || !__result || task is not TaskMine mine) return;
                    Entity block = TaskMineTarget?.GetValue(mine) as Entity;
                    if (block == null || CanTake(agent, block)) return;
                    Skipped(block);
                    IEnumerable<Entity> others = agent.Map.OrderManager.GetEntitiesWith(OrderDecOf.Mine)
                        .Where(t => !ReservationManager.IsReservedBySomeoneElse(t, agent) && CanTake(agent, t));
                    if (TaskUtility.TryGetNearestReachableEntity(agent, others, out Entity next))
                        task = new TaskMine(agent, next);
                    else
                    {
                        task = null;
                        __result = false;
                    }
                }
                catch (Exception x) { MiningMod.Log("[pickaxe] gate failed: " + x.Message); }
            }
        }

        [GamePatch(typeof(TaskWorker_Order), "GetContextActionsFor")]
        internal static class Patch_GetContextActionsFor
        {
            /// <summary>
            /// Clearing the buttons hides the mine action for a block more than one tier above the
            /// selected worker.
            /// </summary>
            private static void Postfix(TaskWorker_Order __instance, Agent agent, Entity target, ref IEnumerable<Ascent.UI.ButtonData> __result)
            {
                try
                {
                    if (__instance is TaskWorker_Mine && !CanTake(agent, target))
                        __result = Enumerable.Empty<Ascent.UI.ButtonData>();
                }
                catch (Exception x) { MiningMod.Log("[pickaxe] context menu failed: " + x.Message); }
            }
        }

        [GamePatch(typeof(Ascent.AI.ToilMine), "", new[] { typeof(Agent), typeof(Entity) },
            GamePatchKind.Constructor)]
        internal static class Patch_ToilMine_Ctor
        {
            // Runs when a mining toil is built: the worker's tier picks the held tool, and the
            // speed multiplier is fixed per toil so DoWork does not recompute tiers every tick.
            private static void Postfix(ToilMine __instance, Agent agent, Entity target)
            {
                try
                {
                    __instance.HeldTool = PickaxeTiers.Tool(PickaxeTiers.TierOf(agent));
                    PickaxeTiers.Factor.AddOrUpdate(__instance, new StrongBox<float>(PickaxeTiers.Mult(agent, target)));
                    // Carried over from an earlier pickaxe, so switching tools keeps the progress.
                    if (target != null && PickaxeTiers.Dug.TryGetValue(target, out var left))
                        __instance.Progress = left.Value;
                }
                catch (Exception x) { MiningMod.Log("[pickaxe] swing failed: " + x.Message); }
            }
        }

        [GamePatch(typeof(ToilMine), "DoWork")]
        internal static class Patch_ToilMine_DoWork_Speed
        {
            /// <summary>
            /// Returning false skips the original DoWork. A factor of 0 reports the toil as
            /// finished without working, so a block more than one tier above the miner makes no
            /// progress. Otherwise deltaTime is scaled: with factor 1.5, a 0.1 s tick counts as
            /// 0.15 s of work.
            /// </summary>
            private static bool Prefix(ToilMine __instance, ref double deltaTime, ref bool __result)
            {
                if (!PickaxeTiers.Factor.TryGetValue(__instance, out var f)) return true;
                if (f.Value <= 0) { __result = true; return false; }
                deltaTime *= f.Value;
                return true;
            }

            /// <summary>
            /// While the toil is unfinished, the block's progress is saved after each tick, so a
            /// later toil on the same block resumes from there; tier-0 blocks are not tracked.
            /// </summary>
            private static void Postfix(ToilMine __instance, Entity ___target, bool __result)
            {
                try
                {
                    if (!__result && ___target != null && PickaxeTiers.BlockTier(___target) > 0)
                        PickaxeTiers.Dug.AddOrUpdate(___target, new StrongBox<float>(__instance.Progress));
                }
                catch { }
            }
        }

        [GamePatch(typeof(Ascent.Worlds.ResearchManager), "AddProgress")]
        internal static class Patch_AddProgress
        {
            /// <summary>
            /// Only acts when this progress would complete a pickaxe research that has item
            /// requirements. With all samples in, the sample record is cleared and the original
            /// runs. Otherwise progress is pinned at Cost - 1 and the original is skipped. Example:
            /// Cost 500, progress 495, amount 10 pins at 499; the log line appears only on the
            /// first hold, since 499 is not below 499.
            /// </summary>
            private static bool Prefix(ResearchManager __instance, float amount)
            {
                try
                {
                    ResearchItemDec r = __instance.ActiveResearch;
                    if (!PickaxeTiers.IsOurs(r) || r.ItemRequirements.Length == 0) return true;
                    ResearchItemStatus st = __instance.GetOrInitResearchStatus()[r];
                    if (st.Progress + amount < r.Cost) return true;
                    if (ResearchSamples.AllIn(r))
                    {
                        ResearchSamples.Clear(r);
                        MiningMod.Log($"[pickaxe] {r.Label}: done, its ore sample is in");
                        return true;
                    }
                    if (st.Progress < r.Cost - 1)
                        MiningMod.Log($"[pickaxe] {r.Label}: waiting for its ore sample at a research bench");
                    st.Progress = r.Cost - 1;
                    return false;
                }
                catch (Exception x) { MiningMod.Log("[pickaxe] research hold failed: " + x.Message); return true; }
            }
        }

        [GamePatch(typeof(Ascent.UI.ResearchDialog), "BuildRequirementsStrings")]
        internal static class Patch_ResearchRequirements
        {
            /// <summary>
            /// Adds one line per ore requirement under a pickaxe research, worded as done once the
            /// tech is unlocked and otherwise with handed-in and on-map counts.
            /// </summary>
            private static void Postfix(Godot.Node parent, ResearchItemDec ___selection)
            {
                try
                {
                    if (!PickaxeTiers.IsOurs(___selection)) return;
                    Map map = World.Active?.HomeMap;
                    foreach (ResearchReq q in ___selection.ItemRequirements)
                        Ascent.UI.WidgetMaker.MakeText("AshOreSample", World.Active.ResearchManager.IsTechUnlocked(___selection)
                            ? $"- {PickaxeTiers.Line(q)}, brought to a research bench"
                            : $"- Bring {PickaxeTiers.Line(q)} to a research bench: {ResearchSamples.Handed(___selection, q)} in, {PickaxeTiers.Stored(map, q)} more on the map",
                            parent);
                }
                catch (Exception x) { MiningMod.Log("[pickaxe] research panel failed: " + x.Message); }
            }
        }

        [GamePatch(typeof(Ascent.UI.ResearchDialog), "BuildUnlocksStrings")]
        internal static class Patch_ResearchUnlocks
        {
            private static void Postfix(Godot.Node parent, ResearchItemDec ___selection)
            {
                try
                {
                    // The index of the research name is the tier it unlocks; the second line names
                    // the next tier's ores, which this pickaxe digs at Crawl speed, and is left
                    // out for the top tier.
                    int t = PickaxeTiers.IsOurs(___selection) ? Array.IndexOf(PickaxeTiers.Research, ___selection.DecName) : -1;
                    if (t <= 0) return;
                    Ascent.UI.WidgetMaker.MakeText("AshPickaxeTier",
                        $"- The {PickaxeTiers.Names[t]} pickaxe (Mining {PickaxeTiers.MinSkill[t]}+): {PickaxeTiers.Ores(t)} at full speed",
                        parent);
                    if (t + 1 < PickaxeTiers.Names.Length)
                        Ascent.UI.WidgetMaker.MakeText("AshPickaxeCrawl", $"- {PickaxeTiers.Ores(t + 1)} slowly", parent);
                }
                catch (Exception x) { MiningMod.Log("[pickaxe] research panel failed: " + x.Message); }
            }
        }

        [GamePatch(typeof(Ascent.Entities.Entity), "MakeInfoReadout")]
        internal static class Patch_InfoReadout
        {
            /// <summary>
            /// For ore blocks of tier 1 or higher, shows the pickaxe needed, that the pickaxe one
            /// tier down digs it slowly, and how the colony's best miner compares, using the same
            /// one-tier rule as Mult.
            /// </summary>
            private static void Postfix(Entity __instance, Godot.Control parent)
            {
                try
                {
                    int tier = PickaxeTiers.BlockTier(__instance);
                    if (tier <= 0) return;
                    // `?` if the research is missing rather than NullReferenceException
                    string name = PickaxeTiers.ResearchOf(tier)?.Label ?? "?";
                    Ascent.UI.WidgetMaker.MakeText("AshPickaxeNeeds",
                        $"Needs {PickaxeTiers.Article(tier)} {PickaxeTiers.Names[tier]} pickaxe " +
                        $"({name} research, Mining {PickaxeTiers.MinSkill[tier]}+)", parent);
                    Ascent.UI.WidgetMaker.MakeText("AshPickaxeSlow", $"Slow with {PickaxeTiers.Article(tier - 1)} {PickaxeTiers.Names[tier - 1]} pickaxe", parent);
                    int best = PickaxeTiers.BestTier(World.Active?.HomeMap);
                    Ascent.UI.WidgetMaker.MakeText("AshPickaxeUs",
                        best >= tier ? "Your best miner digs it at full speed"
                        : best == tier - 1 ? "Your best miner digs it slowly"
                        : "None of your miners can dig it yet", parent);
                }
                catch (Exception x) { MiningMod.Log("[pickaxe] readout failed: " + x.Message); }
            }
        }
    }

    public class AlertWorker_OreOutOfReach : Ascent.UI.AlertWorker
    {
        /// <summary>
        /// Throttles the poll: _next is the engine time of the next real check and _last caches its
        /// answer, so the alert is recomputed at most every 2000 ms and an exception reads as no
        /// alert.
        /// </summary>
        private ulong _next;
        private bool _last;

        public override bool ShouldDisplay()
        {
            ulong now = Godot.Time.GetTicksMsec();
            if (now < _next) return _last;
            _next = now + 2000;
            try { _last = PickaxeTiers.AnyOutOfReach(); }
            catch { _last = false; }
            return _last;
        }
    }

    public class AlertWorker_ResearchNeedsOre : Ascent.UI.AlertWorker
    {
        private ulong _next;
        private bool _last;

        public override bool ShouldDisplay()
        {
            ulong now = Godot.Time.GetTicksMsec();
            if (now < _next) return _last;
            _next = now + 2000;
            try { _last = PickaxeTiers.AnyWaitingForOre(); }
            catch { _last = false; }
            return _last;
        }

        /// <summary>
        /// Clicking the alert opens the research dialog, where the missing sample is listed.
        /// </summary>
        public override void OnClick() => Ascent.UI.ResearchDialog.Open();
    }
}
