using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using RenriMex.NativeKit;

namespace AshMining;

/// <summary>
/// The job for the mod's mining-skill crafts. At a station that has such a bill, any
/// bill or reservation held by someone who is not crafting there is freed first. The
/// first such bill the human can craft, and that can complete, then becomes his task.
/// </summary>
public class TaskWorker_Smelt : TaskWorker
{
    // the station and bill a TaskCraft works on
    private static readonly FieldInfo CraftStation =
        typeof(TaskCraft).GetField("station", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Read by reflection, so a renamed game field leaves these null and CraftingAt then answers
    /// false.
    /// </summary>
    private static readonly FieldInfo CraftBill =
        typeof(TaskCraft).GetField("bill", BindingFlags.Instance | BindingFlags.NonPublic);
    // every entity's reservations, by faction
    private static readonly FieldInfo Reservations =
        typeof(ReservationManager).GetField("EntityReservations", BindingFlags.Static | BindingFlags.NonPublic);

    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        if (agent is not Human human) return false;

        foreach (CraftingStation station in agent.Map.GetSpawnedEntities<CraftingStation>())
        {
            // Stale holds are freed only at stations with at least one mining-skill bill.
            if (station.Bills.Any(b => b.OutputItem.Recipe.CraftingSkill == SkillDecOf.Mining))
                ReleaseStaleHolds(human, station);

            // A station still reserved by someone else after freeing is skipped.
            if (!ReservationManager.IsReservedBySomeoneElse(station, agent)
                && TryGetTaskFor(human, station, out task))
                return true;
        }

        // Clears whatever the last failed station left in task.
        task = null;
        return false;
    }

    /// <summary>
    /// Whether who is crafting at this station right now (on this bill, when one is given).
    /// </summary>
    private static bool CraftingAt(Agent who, CraftingStation station, CraftingBill bill = null) =>
        who?.ActiveTask is TaskCraft tc
        && CraftStation?.GetValue(tc) == station
        && (bill == null || CraftBill?.GetValue(tc) == bill);

    /// <summary>
    /// Frees the station's bills whose worker is not crafting them. It also frees the
    /// station's reservation when the agent's faction holds it through someone else who
    /// is not crafting there.
    /// </summary>
    private static void ReleaseStaleHolds(Agent agent, CraftingStation station)
    {
        // A bill whose worker is busy elsewhere is freed, so this human can take it.
        foreach (CraftingBill b in station.Bills)
            if (b.Worker != null && b.Worker != agent && !CraftingAt(b.Worker, station, b))
                b.Worker = null;

        if (Reservations?.GetValue(null) is not IDictionary byEntity) return;
        // Only this faction's hold is looked at; another faction's hold on the station is kept.
        var own = byEntity[station] as Dictionary<FactionDec, Agent>;
        if (own == null || agent.Faction == null
            || !own.TryGetValue(agent.Faction, out Agent holder) || holder == agent
            || CraftingAt(holder, station)) return;

        // Only a holder of the same faction who is not crafting here loses the station.
        ReservationManager.CleanReservationForAgent(station, holder);
    }

    private static bool TryGetTaskFor(Human human, CraftingStation station, out Task task)
    {
        // Mining-skill bills only; other bills are left to the game's own craft job.
        foreach (CraftingBill bill in station.Bills)
            if (bill.OutputItem.Recipe.CraftingSkill == SkillDecOf.Mining
                && bill.CanBeCraftedBy(human)
                && bill.CanFulfillRecipe(human))
            {
                task = new TaskCraft(human, station, bill);
                if (task.CanComplete()) return true;  // CanComplete runs the fail conditions, not just CanStart
            }

        task = null;
        return false;
    }

    /// <summary>The station's context action, with the same checks as the job.</summary>
    public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
    {
        if (target is CraftingStation station)
            if (agent is Human human
                && TryGetTaskFor(human, station, out Task task))
                yield return ContextMenuUtility.GetButtonDataToStartTask((CraftBill?.GetValue(task) as CraftingBill ?? station.Bills[0]).OutputItem.Recipe.Label, agent, task);
    }

}
