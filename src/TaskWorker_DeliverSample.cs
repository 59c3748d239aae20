/*
 * Gives human workers a job: carry specimens that the active research still lacks to a research
 * bench. TryGetTaskFor picks the nearest reachable bench. Then, requirement by requirement, it
 * picks the nearest reachable stack of the wanted item that no one else has reserved, and builds a
 * TaskDeliverSample for no more than the remaining count. The task reserves and picks up that
 * stack, walks to the bench and ends with ToilHandInSample, which records the delivery through
 * ResearchSamples. The bench, item, quantity and research are fixed when the task is built and are
 * saved with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Dec;

namespace AshMining;

/// <summary>
/// "Deliver the specimen" as a job: a human carries the ore that a research still
/// wants to the nearest reachable research bench and hands it in there.
///
/// The task fails if the bench or the sample becomes unreachable, if the sample is
/// reserved by someone else, or if no research is active.
/// </summary>
public class TaskWorker_DeliverSample : TaskWorker
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        try
        {
            // Only humans carry samples, and a worker with no map has nowhere to search.
            if (agent is not Human || agent.Map == null) return false;
            ResearchItemDec r = ResearchSamples.Wanting();
            if (r == null) return false;

            // the nearest research bench the worker can reach
            ResearchStation bench = EntitySelector
                .Closest(agent.Map.GetSpawnedEntities<ResearchStation>(),
                         agent.PositionWorld, float.MaxValue,
                         s => agent.PathFinder.IsPathReachable(s.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.TargetTouch));
            if (bench == null) return false;

            foreach (ResearchReq q in r.ItemRequirements)
            {
                // Remaining is the requirement's quantity minus what ResearchSamples has already
                // recorded, so a partly met requirement asks only for the rest.
                int needed = ResearchSamples.Remaining(r, q);
                ItemDec dec = ResearchSamples.ItemOf(q);
                if (needed <= 0 || dec == null) continue;

                Item ore = EntitySelector
                    .Closest(ResearchSamples.Items(agent.Map, dec).Where(i => !ReservationManager.IsReservedBySomeoneElse(i, agent)),
                             agent.PositionWorld, float.MaxValue,
                             i => agent.PathFinder.IsPathReachable(i.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.TargetTouch));
                if (ore == null) continue;

                // The load is capped at what is still needed: with 7 still wanted and a stack of
                // 20, only 7 are picked up. If this task cannot complete, the loop moves on to the
                // next requirement.
                task = new TaskDeliverSample(agent, bench, ore, Math.Min(needed, ore.StackCount), r);
                if (task.CanComplete()) return true;   // fail conditions, not just can-start
            }
        }
        catch (Exception ex) { MiningMod.Log("[pickaxe] sample job failed: " + ex.Message); }
        // Reached when every requirement is met, has no reachable free stack or fails CanComplete,
        // or after an exception was logged.
        task = null;
        return false;
    }
}

public class TaskDeliverSample : Task
{
    private ResearchStation bench;
    private Item item;
    private int quantity;
    private ResearchItemDec research;

    public TaskDeliverSample() : base() { }

    public TaskDeliverSample(Agent agent, ResearchStation bench, Item item, int quantity, ResearchItemDec research)
        : base(agent)
    {
        this.bench = bench;
        this.item = item;
        this.quantity = quantity;
        this.research = research;
    }

    /// <summary>
    /// Any of these becoming true abandons the delivery at any point in its run, not only before it
    /// starts.
    /// </summary>
    protected override void AddPersistentFailConditions()
    {
        AddFailCondition(new FailOnNoActiveResearch());
        AddFailCondition(new FailOnDespawn(bench));
        AddFailCondition(new FailOnEntityUnreachable(Agent, bench, Ascent.Maps.Pathfinder.PathEndBehavior.TargetTouch));
        AddFailCondition(new FailOnEntityUnreachable(Agent, item, Ascent.Maps.Pathfinder.PathEndBehavior.TargetTouch));
        AddFailCondition(new FailOnEntityReserved(Agent, item));
    }

    protected override IEnumerable<Toil> GetToils()
    {
        // pick the ore up unless we are already carrying it (say, after an interrupt)
        if (Agent.Haul.HauledItem != item)
        {
            // Reserving the stack stops other workers' delivery jobs from choosing it, since
            // TryGetTaskFor skips stacks reserved by someone else.
            ReservationManager.ReserveFor(item, Agent);
            if (!Ascent.AI.TaskUtility.IsNextTo(Agent, item))
                yield return new ToilMove(Agent, item.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.TargetTouch)
                    { HasPurpose = true };
            yield return new ToilPickUpHaul(Agent, item, quantity);
        }

        if (!Ascent.AI.TaskUtility.IsNextTo(Agent, bench))
            yield return new ToilMove(Agent, bench.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.TargetTouch)
                { HasPurpose = true };
        yield return new ToilHandInSample(Agent, bench, research);
    }

    public override void Terminate()
    {
        base.Terminate();
        // Whatever the worker still carries is let go once the task ends.
        Agent.Haul.StopHauling();
    }

    /// <summary>
    /// The research is not compared, so two deliveries of the same stack and amount to the same
    /// bench count as one task.
    /// </summary>
    public override bool IsEquivalent(Task other) =>
        other is TaskDeliverSample o && o.bench == bench && o.item == item && o.quantity == quantity;

    public override string InfoReadoutString =>
        "Taking " + (item?.ShortNameOrLabel ?? "ore") + " to the research bench";

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        // Bench and item are recorded through Shared(), as references to the map's entities rather
        // than as copies of their own.
        recorder.Shared().Record(ref bench, "Bench");
        recorder.Shared().Record(ref item, "Item");
        recorder.Record(ref quantity, "Quantity");
        recorder.Record(ref research, "Research");
    }
}
