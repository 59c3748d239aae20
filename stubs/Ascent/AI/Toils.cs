// Stand-in for the game's (Ascent) toils: the steps of a task (walk, mine, pick up, load a station, craft, research).
using System;
using System.Linq;
using Ascent.Audio;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent.AI;

public class ToilMove : Toil
{
    private readonly Vector3 destination;
    private readonly Pathfinder.PathEndBehavior end;
    private System.Collections.Generic.List<Vector3> path;
    public float SpeedFactor { get; private set; } = 1f;
    public Vector2 MovementDirection { get; private set; }

    public ToilMove(Agent agent, Vector3 destination, Pathfinder.PathEndBehavior end, bool hasPurpose = false) : base(agent)
    {
        this.destination = destination;
        this.end = end;
        HasPurpose = hasPurpose;
        RequiredPosture = PostureTypeOf.Standing;
    }

    /// <summary>Walks at the agent's move speed from tile to tile round anything solid, then straight until close enough for the path's end behaviour.</summary>
    public override bool DoWork(double deltaTime)
    {
        if (Agent.Map == null || (path ??= Agent.PathFinder.PathTo(destination)) == null) return true;
        Vector3 goal = path.Count > 0 ? path[0] : destination;
        Vector3 to = goal - Agent.PositionWorld;
        to.Y = 0;
        float d = to.Length(), stop = path.Count > 0 ? 0f : Agent.PathFinder.StopDistance(destination, end);
        if (d <= stop + 0.001f && path.Count > 0) { path.RemoveAt(0); return false; }
        if (d <= stop + 0.001f) { MovementDirection = Vector2.Zero; return true; }
        float speed = Agent.Stats.GetValue(StatDecOf.MoveSpeed) * Agent.Posture.GetCurrentPosture().MoveSpeed;
        float step = Math.Min(d - stop, speed * (float)deltaTime);
        Vector3 next = Agent.PositionWorld + to / d * step;
        int ground = Agent.Map.GetTerrainHeightAtPosition(Mathf.RoundToInt(next.X), Mathf.RoundToInt(next.Z));
        if (ground >= 0) next.Y = ground * 3f;
        Agent.Rotation = new Vector3(0, Mathf.Atan2(to.X, to.Z), 0);
        MovementDirection = new Vector2(0, 1);
        Agent.MoveTo(next);
        return false;
    }
}

public class ToilMine : Toil
{
    private Entity target;
    private double sinceChop;

    public ToilMine(Agent agent, Entity target) : base(agent)
    {
        this.target = target;
        HeldTool = DisplayToolDecOf.Pickaxe;
        RequiredPosture = PostureTypeOf.Standing;
    }

    /// <summary>Digs at the mining speed, chopping as it goes; at the block's mining time its harvest is spawned and the block removed.</summary>
    public override bool DoWork(double deltaTime)
    {
        if (target == null || target.IsDestroyed || !target.TryGetComponent(out MineableComp mineable)) return true;
        Progress += (float)deltaTime * Agent.Stats.GetValue(StatDecOf.MiningSpeed);
        GrantExpAndPurpose(deltaTime, SkillDecOf.Mining);
        if ((sinceChop += deltaTime) >= 2.0) { sinceChop = 0; SoundDecOf.TreeChop?.PlayAt(target.PositionWorld); }
        if (Progress < mineable.MineableProps.TimeToMine) return false;
        foreach (var kv in mineable.MineableProps.Harvest)
        {
            if (kv.Key == null || kv.Value <= 0) continue;
            var item = (Item)kv.Key.MakeEntity();
            item.StackCount = kv.Value;
            EntitySpawner.SpawnDeferred(item, target.Map, target.PositionWorld);
        }
        target.Order = null;
        EntitySpawner.DestroyDeferred(target);
        return true;
    }

    public override float GetFacingAngle() => MathUtility.CalculateFacingTo(Agent.PositionWorld, target.PositionWorld);
}

public class ToilPickUpHaul : Toil
{
    private readonly Item item;
    private readonly int count;

    public ToilPickUpHaul(Agent agent, Item item, int count) : base(agent)
    {
        this.item = item;
        this.count = count;
        AnimType = ActionAnimTypeOf.HaulPlaceDown;
    }

    /// <summary>Picks the stack up, out of storage or off the ground; past count, the rest is left behind where it lay.</summary>
    public override bool DoWork(double deltaTime)
    {
        if ((Progress += (float)deltaTime / 0.5f) < 1f) return false;
        if (item == null || item.IsDestroyed) return true;
        Agent.Haul.StopHauling();
        Map map = item.Map ?? Agent.Map;
        var store = Agent.Map?.GetSpawnedEntities<StorageContainer>().FirstOrDefault(s => s.GetContents().Contains(item));
        Item rest = count < item.StackCount ? item.Split(item.StackCount - count) : null;
        store?.Take(item);
        rest?.Spawn(map, item.PositionWorld, item.Rotation);
        if (rest != null) store?.Store(rest);
        Agent.Haul.StartHauling(item);
        return true;
    }
}

public class ToilDepositCraftingMaterial : Toil
{
    private CraftingStation station;
    private CraftingBill bill;

    public ToilDepositCraftingMaterial(Agent agent, CraftingStation station, CraftingBill bill) : base(agent)
    {
        this.station = station;
        this.bill = bill;
        AnimType = ActionAnimTypeOf.HaulPlaceDown;
        RequiredPosture = PostureTypeOf.Standing;
    }

    /// <summary>Puts the hauled ingredient into the station, which takes a second and a half.</summary>
    public override bool DoWork(double deltaTime)
    {
        if (!IsFacingAligned) return false;
        if ((Progress += (float)deltaTime / 1.5f) < 1f) return false;
        Item item = Agent.Haul.Release();
        if (item != null) { item.MoveTo(station.PositionWorld); station.Deposited.Add(item); }
        return true;
    }

    public override float GetFacingAngle() => MathUtility.CalculateFacingTo(Agent.PositionWorld, station.PositionWorld);
}

public class ToilCraft : Toil
{
    private CraftingBill bill;

    public ToilCraft(Agent agent, CraftingBill bill) : base(agent)
    {
        this.bill = bill;
        RequiredPosture = PostureTypeOf.Standing;
        AnimType = Database<ActionAnimType>.Get(bill?.Station?.Dec?.DecName + "_Work") ?? Database<ActionAnimType>.Get("Craft");
    }

    /// <summary>Works the recipe at the crafting stat; when done the loaded ingredients are used up and Output holds the made stack.</summary>
    public override bool DoWork(double deltaTime)
    {
        var recipe = bill.OutputItem.Recipe;
        float speed = Agent.Stats.GetValue(recipe.CraftingStat ?? StatDecOf.CraftingSpeed);
        Progress += (float)deltaTime * speed / Math.Max(1, recipe.WorkAmount);
        GrantExpAndPurpose(deltaTime, recipe.CraftingSkill);
        if (Progress < 1f) return false;
        foreach (var kv in recipe.Ingredients)
        {
            int need = kv.Value;
            foreach (Item i in bill.Station.Deposited.Where(i => i.ItemDec == kv.Key).ToList())
            {
                int take = Math.Min(need, i.StackCount);
                i.StackCount -= take;
                need -= take;
                if (i.StackCount <= 0) { bill.Station.Deposited.Remove(i); i.Destroy(); }
            }
        }
        var made = (Item)bill.OutputItem.MakeEntity();
        made.StackCount = recipe.Count;
        Output.Add(made);
        if (bill.Count > 0) bill.Count--;
        GD.Print($"[craft] {Agent.ShortNameOrLabel} made {made.ShortNameOrLabel} at {bill.Station.ShortNameOrLabel}");
        return true;
    }

    public override float GetFacingAngle() => MathUtility.CalculateFacingTo(Agent.PositionWorld, bill.Station.PositionWorld);
}

public class ToilResearch : Toil
{
    private readonly ResearchStation bench;

    public ToilResearch(Agent agent, ResearchStation bench) : base(agent)
    {
        this.bench = bench;
        RequiredPosture = PostureTypeOf.Standing;
    }

    /// <summary>Studies in cycles of five seconds, each adding five points to the active research, until it is done.</summary>
    public override bool DoWork(double deltaTime)
    {
        ResearchManager rm = World.Active?.ResearchManager;
        if (rm?.ActiveResearch == null) return true;
        if ((Progress += (float)deltaTime / 5f) < 1f) return false;
        Progress = 0;
        rm.AddProgress(5f);
        return rm.ActiveResearch == null;
    }

    public override float GetFacingAngle() => MathUtility.CalculateFacingTo(Agent.PositionWorld, bench.PositionWorld);
}
