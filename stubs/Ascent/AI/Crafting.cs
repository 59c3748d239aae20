// Stand-in for the game's (Ascent) crafting job: fetch each ingredient, load it into the station, then craft.
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Dec;
using Godot;

namespace Ascent.AI;

/// <summary>The vanilla craft job: bills whose recipe is worked with this task dec's skill.</summary>
public class TaskWorker_Craft : TaskWorker
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        if (agent is not Human human || agent.Map == null) return false;
        foreach (CraftingStation station in agent.Map.GetSpawnedEntities<CraftingStation>())
        {
            if (ReservationManager.IsReservedBySomeoneElse(station, agent)) continue;
            foreach (CraftingBill bill in station.Bills)
                if (bill.OutputItem.Recipe?.CraftingSkill == Dec.Skill && bill.CanBeCraftedBy(human) && bill.CanFulfillRecipe(human))
                {
                    task = new TaskCraft(human, station, bill);
                    if (task.CanComplete()) return true;
                }
        }
        task = null;
        return false;
    }
}

public class TaskCraft : Task
{
    private CraftingStation station;
    private CraftingBill bill;
    private Human human;

    public TaskCraft() { }
    public TaskCraft(Human human, CraftingStation station, CraftingBill bill) : base(human)
    {
        this.human = human;
        this.station = station;
        this.bill = bill;
    }

    protected override void AddPersistentFailConditions()
    {
        AddFailCondition(new FailOnDespawn(station));
        AddFailCondition(new FailOnCannotFulfillIngredients(Agent, bill));
        AddFailCondition(new FailOnPathUnreachable(Agent, station));
    }

    protected override IEnumerable<Toil> GetToils()
    {
        bill.Worker = human;
        ReservationManager.ReserveFor(station, human);
        Vector3 spot = station.PositionWorld;
        station.TryGetInteractionSpot(ref spot);
        foreach (var (dec, count) in bill.OutputItem.Recipe.Ingredients.Select(kv => (kv.Key, kv.Value)).ToList())
        {
            for (int need = count - station.DepositedCount(dec); need > 0; need = count - station.DepositedCount(dec))
            {
                Item item = human.Haul.HauledItem?.ItemDec == dec ? human.Haul.HauledItem : EntitySelector.Closest(CraftingBill.Takeable(human, dec), human.PositionWorld, float.MaxValue, i => human.PathFinder.IsPathReachable(i.PositionWorld, Pathfinder.PathEndBehavior.TargetTouch));
                if (item == null) yield break;
                if (item != human.Haul.HauledItem)
                {
                    ReservationManager.ReserveFor(item, human);
                    if (!TaskUtility.IsNextTo(human, item))
                        yield return new ToilMove(human, item.PositionWorld, Pathfinder.PathEndBehavior.TargetTouch) { HasPurpose = true };
                    yield return new ToilPickUpHaul(human, item, System.Math.Min(need, item.StackCount));
                }
                yield return new ToilMove(human, spot, Pathfinder.PathEndBehavior.ClosestAdjacentAccessible) { HasPurpose = true };
                yield return new ToilDepositCraftingMaterial(human, station, bill);
            }
        }
        var craft = new ToilCraft(human, bill);
        yield return craft;
        foreach (Entity made in craft.Output) EntitySpawner.SpawnDeferred(made, station.Map, spot);
        bill.Worker = null;
    }

    public override void Terminate()
    {
        base.Terminate();
        if (bill?.Worker == human) bill.Worker = null;
        human?.Haul.StopHauling();
    }

    public override string InfoReadoutString => $"Crafting {bill?.OutputItem?.Label} at {station?.ShortNameOrLabel}";

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Shared().Record(ref station, "Station");
        recorder.Shared().Record(ref bill, "Bill");
        recorder.Shared().Record(ref human, "Human");
    }
}
