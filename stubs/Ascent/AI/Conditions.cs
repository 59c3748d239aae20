// Stand-in for the game's (Ascent) task fail conditions, reservations and the helpers tasks use to pick targets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace Ascent.AI;

public abstract class FailCondition
{
    /// <summary>True when the task can no longer be done.</summary>
    public abstract bool Evaluate();
}

public class FailOnDespawn : FailCondition
{
    private readonly Entity entity;
    public FailOnDespawn(Entity entity) { this.entity = entity; }
    public override bool Evaluate() => entity == null || entity.IsDestroyed || entity.Map == null && !(entity is Item);
}

public class FailOnNoActiveResearch : FailCondition
{
    public override bool Evaluate() => World.Active?.ResearchManager?.ActiveResearch == null;
}

public class FailOnEntityUnreachable : FailCondition
{
    private readonly Agent agent;
    private readonly Entity entity;
    private readonly Pathfinder.PathEndBehavior end;
    public FailOnEntityUnreachable(Agent agent, Entity entity, Pathfinder.PathEndBehavior end) { this.agent = agent; this.entity = entity; this.end = end; }
    public override bool Evaluate() => entity == null || !agent.PathFinder.IsPathReachable(entity.PositionWorld, end);
}

public class FailOnEntityReserved : FailCondition
{
    private readonly Agent agent;
    private readonly Entity entity;
    public FailOnEntityReserved(Agent agent, Entity entity) { this.agent = agent; this.entity = entity; }
    public override bool Evaluate() => ReservationManager.IsReservedBySomeoneElse(entity, agent);
}

public class FailOnCannotFulfillIngredients : FailCondition
{
    private Agent agent;
    private readonly CraftingBill bill;
    public FailOnCannotFulfillIngredients(Agent agent, CraftingBill bill) { this.agent = agent; this.bill = bill; }
    public override bool Evaluate() => agent is not Human h || !bill.CanFulfillRecipe(h);
}

public class FailOnPathUnreachable : FailCondition
{
    private Agent agent;
    private readonly Entity target;
    public FailOnPathUnreachable(Agent agent, Entity target) { this.agent = agent; this.target = target; }
    public override bool Evaluate() => !agent.PathFinder.IsPathReachable(target.PositionWorld, Pathfinder.PathEndBehavior.ClosestAdjacentAccessible);
}

/// <summary>Who holds what: each entity's holder per faction.</summary>
public static class ReservationManager
{
    private static readonly IDictionary EntityReservations = new Dictionary<Entity, Dictionary<FactionDec, Agent>>();
    private static Dictionary<Entity, Dictionary<FactionDec, Agent>> All => (Dictionary<Entity, Dictionary<FactionDec, Agent>>)EntityReservations;

    public static void ReserveFor(Entity entity, Agent agent)
    {
        if (entity == null || agent?.Faction == null) return;
        if (!All.TryGetValue(entity, out var byFaction)) All[entity] = byFaction = new Dictionary<FactionDec, Agent>();
        byFaction[agent.Faction] = agent;
    }

    /// <summary>Held by another agent of the same faction.</summary>
    public static bool IsReservedBySomeoneElse(Entity entity, Agent agent) =>
        entity != null && agent?.Faction != null && All.TryGetValue(entity, out var byFaction)
        && byFaction.TryGetValue(agent.Faction, out Agent holder) && holder != agent;

    public static void CleanReservationForAgent(Entity entity, Agent agent)
    {
        if (entity != null && All.TryGetValue(entity, out var byFaction) && agent?.Faction != null
            && byFaction.TryGetValue(agent.Faction, out Agent holder) && holder == agent)
            byFaction.Remove(agent.Faction);
    }

    public static void ReleaseAll(Agent agent)
    {
        foreach (var e in All.Keys.ToList()) CleanReservationForAgent(e, agent);
    }

    public static void Clear() => All.Clear();

    /// <summary>The holds a save keeps, and putting them back after a load.</summary>
    internal static Dictionary<Entity, Dictionary<FactionDec, Agent>> Held =>
        All.Where(kv => !kv.Key.IsDestroyed && kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value);

    internal static void Restore(Dictionary<Entity, Dictionary<FactionDec, Agent>> held)
    {
        foreach (var kv in held ?? new()) All[kv.Key] = kv.Value;
    }
}

public static class TaskUtility
{
    public static bool TryGetNearestReachableEntity(Agent agent, IEnumerable<Entity> candidates, out Entity entity)
    {
        entity = EntitySelector.Closest(candidates, agent.PositionWorld, float.MaxValue,
            e => agent.PathFinder.IsPathReachable(e.PositionWorld, Pathfinder.PathEndBehavior.Adjacent));
        return entity != null;
    }

    /// <summary>Whether the agent stands on or beside one of the entity's tiles.</summary>
    public static bool IsNextTo(Agent agent, Entity entity)
    {
        Vector3I a = agent.PositionWorld.ToMapSpace();
        return entity.GetOccupiedTiles().Any(t => Math.Abs(t.X - a.X) <= 1 && Math.Abs(t.Z - a.Z) <= 1);
    }
}

public static class EntitySelector
{
    /// <summary>The nearest candidate within reach that the validator accepts.</summary>
    public static T Closest<T>(IEnumerable<T> candidates, Vector3 from, float maxDistance, Func<T, bool> validator = null) where T : Entity =>
        candidates.Where(c => c != null && c.PositionWorld.DistanceTo(from) <= maxDistance)
            .OrderBy(c => c.PositionWorld.DistanceSquaredTo(from)).FirstOrDefault(c => validator == null || validator(c));
}
