using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Dec;
using HarmonyLib;

namespace AshMining;

/// <summary>
/// Research of ours that asks for item specimens. Workers carry the specimens to a
/// research bench (see TaskWorker_DeliverSample). Until all of them are handed in, the
/// research is held one point short of completion.
/// </summary>
internal static class ResearchSamples
{
    /// <summary>
    /// Count handed in so far, keyed by research and item name (see Key). Lives only in memory:
    /// nothing here records it with the save.
    /// </summary>
    internal static readonly Dictionary<string, int> Delivered = new();

    /// <summary>
    /// The "/" separator is what Clear matches on: "ResearchA/Ore" is cleared with ResearchA,
    /// "ResearchAB/Ore" is not.
    /// </summary>
    private static string Key(ResearchItemDec r, ItemDec i) => r.DecName + "/" + i.DecName;

    /// The item a requirement calls for: the first one its filter allows.
    internal static ItemDec ItemOf(ResearchReq q) =>
        q.Filter.AllowedEntities?.FirstOrDefault();

    /// <summary>
    /// Zero when the filter allows no item or nothing was handed in yet.
    /// </summary>
    internal static int Handed(ResearchItemDec r, ResearchReq q) =>
        ItemOf(q) is ItemDec i && Delivered.TryGetValue(Key(r, i), out int n) ? n : 0;

    /// <summary>
    /// Clamped at zero, so a requirement of 5 with 7 handed in still reads 0, not -2.
    /// </summary>
    internal static int Remaining(ResearchItemDec r, ResearchReq q) =>
        Math.Max(0, q.Quantity - Handed(r, q));

    /// <summary>
    /// A research with no item requirements counts as all in.
    /// </summary>
    internal static bool AllIn(ResearchItemDec r) =>
        r.ItemRequirements.All(q => Remaining(r, q) == 0);

    /// Counts up to count of the item against the requirement that asks for it, and
    /// returns how many were taken.
    internal static int HandIn(ResearchItemDec r, ItemDec item, int count)
    {
        // Only the first requirement asking for this item is credited; a second one for the same
        // item never fills.
        var q = r.ItemRequirements.FirstOrDefault(x => ItemOf(x) == item);
        if (q == null) return 0;
        // Example: 10 carried, 3 still wanted, so 3 are taken and the other 7 stay in the worker's
        // stack.
        int take = Math.Min(count, Remaining(r, q));
        if (take <= 0) return 0;
        // Re-read through Handed rather than Delivered, so an absent key starts from 0.
        Delivered[Key(r, item)] = Handed(r, q) + take;
        MiningMod.Log($"[pickaxe] {r.Label}: {take} {item.Label} handed in at the research bench ({Handed(r, q)}/{q.Quantity})");
        return take;
    }

    internal static void Clear(ResearchItemDec r)
    {
        // ToList first: removing from the dictionary while its key view is enumerated would throw.
        foreach (string k in Delivered.Keys.Where(k => k.StartsWith(r.DecName + "/")).ToList())
            Delivered.Remove(k);
    }

    /// The active research, when it is ours and still waiting for samples.
    internal static ResearchItemDec Wanting()
    {
        ResearchItemDec r = World.Active?.ResearchManager?.ActiveResearch;
        // The length check keeps research without specimen needs from ever being held.
        return PickaxeTiers.IsOurs(r) && r.ItemRequirements.Length > 0 && !AllIn(r) ? r : null;
    }

    /// True while a research that still waits for samples has reached one point short of
    /// its cost: its work stops there.
    internal static bool Held()
    {
        ResearchItemDec r = Wanting();
        if (r == null) return false;
        ResearchItemStatus status = World.Active.ResearchManager.GetOrInitResearchStatus()[r];
        // Example: cost 100 holds at progress 99 and up; once completed it is never held again.
        return !status.Completed && status.Progress >= r.Cost - 1;
    }

    /// Everything on the map that is this item: inside storage containers and lying loose.
    internal static IEnumerable<Item> Items(Map map, ItemDec dec) =>
        map == null ? Enumerable.Empty<Item>() :
        map.GetSpawnedEntities<StorageContainer>().SelectMany(s => s.GetContents()).Where(i => i.ItemDec == dec)
           .Concat(map.GetSpawnedEntities<Item>().Where(i => i.ItemDec == dec));

    /// <summary>
    /// Postfix: the game's own work has already run, so progress can reach cost - 1 but not beyond
    /// while held.
    /// </summary>
    [GamePatch(typeof(ToilResearch), nameof(ToilResearch.DoWork))]
    internal static class Patch_ToilResearch
    {
        // a held research ends the research toil instead of adding to its progress
        private static void Postfix(ref bool __result)
        {
            // Exceptions are swallowed so a failure here never breaks the game's research toil.
            try
            {
                // Only a toil that would keep going is ended; one already finished is left alone.
                if (!__result && Held())
                    __result = true;
            }
            catch {}
        }
    }

    /// No research job is handed out while the research is held.
    [GamePatch(typeof(TaskWorker_Research), nameof(TaskWorker_Research.TryGetTaskFor))]
    internal static class Patch_ResearchJob
    {
        /// <summary>
        /// Clears the task as well as the result, so no half-set task escapes while held.
        /// </summary>
        private static void Postfix(ref Task task, ref bool __result)
        {
            try
            {
                // Same hold test as the toil patch, so workers neither start nor continue research
                // at the held point.
                if (__result && Held()) { task = null; __result = false; }
            }
            catch {}
        }
    }
}
