// Stand-in for the game's (Ascent) tasks: a job an agent works through as a sequence of toils, watched by fail conditions.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent.AI;

public abstract class Task : IRecordable
{
    public Agent Agent { get; internal set; }
    public bool IsInterruptible { get; private set; } = true;
    public Toil CurrentToil { get; private set; }
    public ActionAnimType CurrentAnimation => CurrentToil?.AnimType;
    public float CurrentAnimationProgress => CurrentToil?.Progress ?? 0f;
    private readonly List<FailCondition> failConditions = new();
    private IEnumerator<Toil> toils;

    protected Task() { }
    protected Task(Agent agent) { Agent = agent; }

    protected abstract IEnumerable<Toil> GetToils();
    protected virtual void AddPersistentFailConditions() { }
    protected void AddFailCondition(FailCondition condition) => failConditions.Add(condition);

    /// <summary>True while no fail condition holds.</summary>
    public bool CanComplete()
    {
        if (failConditions.Count == 0) AddPersistentFailConditions();
        return !failConditions.Any(f => f.Evaluate());
    }

    internal void Start()
    {
        failConditions.Clear();
        AddPersistentFailConditions();
        toils = null;
        CurrentToil = null;
    }

    /// <summary>One frame: fail if a condition holds, else work the current toil and move on when it is done.</summary>
    internal void Tick(double deltaTime)
    {
        if (!CanComplete()) { Agent.EndTask(); return; }
        toils ??= GetToils().GetEnumerator();
        if (CurrentToil == null && !Next()) return;
        float facing = CurrentToil.GetFacingAngle();
        if (!float.IsNaN(facing)) Agent.Rotation = new Vector3(0, facing, 0);
        if (CurrentToil.DoWork(deltaTime)) Next();
    }

    /// <summary>Moves on to the next toil at once, so what the task does after a toil happens before its fail conditions are checked again.</summary>
    private bool Next()
    {
        CurrentToil = null;
        if (!toils.MoveNext()) { Agent.EndTask(); return false; }
        CurrentToil = toils.Current;
        Agent.Posture.Require(CurrentToil.RequiredPosture);
        return true;
    }

    public virtual void Terminate()
    {
        ReservationManager.ReleaseAll(Agent);
        CurrentToil = null;
    }

    public virtual bool IsEquivalent(Task other) => other?.GetType() == GetType();
    public virtual string InfoReadoutString => GetType().Name;

    public virtual void Record(Recorder recorder)
    {
        Agent agent = Agent;
        recorder.Shared().Record(ref agent, "Agent");
        Agent = agent;
    }
}

public abstract class Toil
{
    public Agent Agent { get; private set; }
    public float Progress;
    public ActionAnimType AnimType;
    public PostureType RequiredPosture;
    public DisplayToolDec HeldTool;
    public bool HasPurpose { get; set; }
    /// <summary>What the toil made, if anything.</summary>
    public List<Entity> Output = new();

    protected Toil(Agent agent) { Agent = agent; }

    public abstract bool DoWork(double deltaTime);

    /// <summary>The way the agent should face while working; NaN for any way.</summary>
    public virtual float GetFacingAngle() => float.NaN;

    public bool IsFacingAligned
    {
        get
        {
            float want = GetFacingAngle();
            if (float.IsNaN(want)) return true;
            float d = Mathf.Abs((float)Math.IEEERemainder(Agent.Rotation.Y - want, Math.PI * 2));
            return d < 0.1f;
        }
    }

    protected void GrantExpAndPurpose(double deltaTime, SkillDec skill)
    {
        if (skill != null && Agent is Human h) h.Skills.AddExp(skill, deltaTime);
    }
}

public abstract class TaskWorker
{
    public TaskDec Dec;

    public abstract bool TryGetTaskFor(Agent agent, out Task task);
    public virtual IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target) => Enumerable.Empty<ButtonData>();
}

/// <summary>A job on whatever carries this worker's order.</summary>
public abstract class TaskWorker_Order : TaskWorker
{
    public OrderDec Order => Dec?.Order;

    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        if (agent.Map == null || Order == null) return false;
        var open = agent.Map.OrderManager.GetEntitiesWith(Order).Where(e => !ReservationManager.IsReservedBySomeoneElse(e, agent));
        if (!TaskUtility.TryGetNearestReachableEntity(agent, open, out Entity target)) return false;
        task = MakeTask(agent, target);
        return task != null;
    }

    public override IEnumerable<ButtonData> GetContextActionsFor(Agent agent, Entity target)
    {
        if (target == null || target.Order != Order || ReservationManager.IsReservedBySomeoneElse(target, agent)) return Enumerable.Empty<ButtonData>();
        return new[] { ContextMenuUtility.GetButtonDataToStartTask(Order.Label + " " + target.ShortNameOrLabel, agent, MakeTask(agent, target)) };
    }

    protected abstract Task MakeTask(Agent agent, Entity target);

    public virtual MouseMode GetMouseMode() => new MouseModeOrder(Order);
}

public class TaskWorker_Mine : TaskWorker_Order
{
    protected override Task MakeTask(Agent agent, Entity target) => new TaskMine(agent, target);
}

public class TaskMine : Task
{
    private Entity target;

    public TaskMine() { }
    public TaskMine(Agent agent, Entity target) : base(agent) { this.target = target; }

    protected override void AddPersistentFailConditions()
    {
        AddFailCondition(new FailOnDespawn(target));
        AddFailCondition(new FailOnEntityReserved(Agent, target));
        AddFailCondition(new FailOnPathUnreachable(Agent, target));
    }

    protected override IEnumerable<Toil> GetToils()
    {
        ReservationManager.ReserveFor(target, Agent);
        if (!TaskUtility.IsNextTo(Agent, target))
            yield return new ToilMove(Agent, target.PositionWorld, Pathfinder.PathEndBehavior.Adjacent) { HasPurpose = true };
        yield return new ToilMine(Agent, target);
    }

    public override string InfoReadoutString => "Mining " + target?.ShortNameOrLabel;

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Shared().Record(ref target, "Target");
    }
}

public class TaskMove : Task
{
    private Vector3 destination;

    public TaskMove() { }
    public TaskMove(Agent agent, Vector3 destination, bool hasPurpose, bool interruptible) : base(agent) { this.destination = destination; }

    protected override IEnumerable<Toil> GetToils() { yield return new ToilMove(Agent, destination, Pathfinder.PathEndBehavior.ClosestAdjacentAccessible); }

    public override string InfoReadoutString => "Walking to " + destination.ToMapSpace();

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Record(ref destination, "Destination");
    }
}

public class TaskWorker_Research : TaskWorker
{
    public override bool TryGetTaskFor(Agent agent, out Task task)
    {
        task = null;
        if (agent is not Human || agent.Map == null || World.Active?.ResearchManager?.ActiveResearch == null) return false;
        ResearchStation bench = EntitySelector.Closest(agent.Map.GetSpawnedEntities<ResearchStation>()
                .Where(b => !ReservationManager.IsReservedBySomeoneElse(b, agent)), agent.PositionWorld, float.MaxValue,
            b => agent.PathFinder.IsPathReachable(b.PositionWorld, Pathfinder.PathEndBehavior.Adjacent));
        if (bench == null) return false;
        task = new TaskResearch(agent, bench);
        return true;
    }
}

public class TaskResearch : Task
{
    private ResearchStation bench;

    public TaskResearch() { }
    public TaskResearch(Agent agent, ResearchStation bench) : base(agent) { this.bench = bench; }

    protected override void AddPersistentFailConditions()
    {
        AddFailCondition(new FailOnNoActiveResearch());
        AddFailCondition(new FailOnDespawn(bench));
    }

    protected override IEnumerable<Toil> GetToils()
    {
        ReservationManager.ReserveFor(bench, Agent);
        if (!TaskUtility.IsNextTo(Agent, bench))
            yield return new ToilMove(Agent, bench.PositionWorld, Pathfinder.PathEndBehavior.Adjacent) { HasPurpose = true };
        yield return new ToilResearch(Agent, bench);
    }

    public override string InfoReadoutString => "Researching " + World.Active?.ResearchManager?.ActiveResearch?.Label;

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Shared().Record(ref bench, "Bench");
    }
}
