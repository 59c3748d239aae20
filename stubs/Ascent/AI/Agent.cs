// Stand-in for the game's (Ascent) agents: things that move, carry and work through tasks and toils.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Dec;
using Godot;

namespace Ascent.AI;

public class Agent : Entity
{
    public Task ActiveTask { get; private set; }
    public TaskQueue Tasks { get; }
    public HaulTracker Haul { get; }
    public Pathfinder PathFinder { get; }
    public PostureTracker Posture { get; } = new();
    public StatTracker Stats { get; }
    public RigNode Rig { get; private set; }
    private double idle;

    public Agent() { Tasks = new TaskQueue(this); Haul = new HaulTracker(this); PathFinder = new Pathfinder(this); Stats = new StatTracker(this); }
    public Agent(EntityDec dec) : base(dec) { Tasks = new TaskQueue(this); Haul = new HaulTracker(this); PathFinder = new Pathfinder(this); Stats = new StatTracker(this); }

    public override void Spawn(Map map, Vector3 position, Vector3 rotation, bool snap = true)
    {
        base.Spawn(map, position, rotation, snap);
        MakeRig();
    }

    internal void MakeRig()
    {
        Rig = new RigNode { Name = ShortNameOrLabel, TrackedAgent = this };
        GameRoot.MainNode.AddChild(Rig);
    }

    /// <summary>One frame of the agent: step off a blocked tile, then take or work the task; a queued task starts without waiting out the idle time.</summary>
    public override void Update(double deltaTime)
    {
        if (Map == null) return;
        if (Map.Blocked(PositionWorld.ToMapSpace(), this)) BumpToNearestTraversableTile();
        if (ActiveTask == null)
        {
            Task next = Tasks.Dequeue();
            if (next == null && (idle -= deltaTime) > 0) return;
            next ??= FindTask();
            if (next == null) { idle = 0.5; return; }
            StartTask(next);
        }
        ActiveTask.Tick(deltaTime);
        Rig?.Refresh();
    }

    internal void StartTask(Task task)
    {
        ActiveTask = task;
        task.Agent ??= this;
        task.Start();
    }

    internal void EndTask()
    {
        Task t = ActiveTask;
        ActiveTask = null;
        t?.Terminate();
    }

    /// <summary>The first task any task worker offers, by the agent's work priorities.</summary>
    private Task FindTask()
    {
        var pri = (this as Human)?.Priorities;
        foreach (TaskDec dec in Database<TaskDec>.List
                     .Where(d => d.TaskWorker != null && (pri == null || pri.GetPriorityFor(d.Category) > 0))
                     .OrderBy(d => pri?.GetPriorityFor(d.Category) ?? 3).ThenByDescending(d => d.Priority))
        {
            try { if (dec.TaskWorker.TryGetTaskFor(this, out Task task) && task != null) return task; }
            catch (Exception e) { GD.PrintErr($"task worker {dec.DecName} failed: {e.Message}"); }
        }
        return null;
    }

    /// <summary>Steps off a tile something solid stands on, to the nearest free one.</summary>
    public void BumpToNearestTraversableTile()
    {
        Vector3I at = PositionWorld.ToMapSpace();
        for (int r = 1; r < 8; r++)
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != r) continue;
                    int x = at.X + dx, z = at.Z + dz;
                    int h = Map.GetTerrainHeightAtPosition(x, z);
                    var p = new Vector3I(x, h, z);
                    if (h < 0 || !Map.PositionInBounds(p) || Map.Blocked(p, this)) continue;
                    MoveTo(p.ToWorldSpace());
                    return;
                }
    }

    public override void MoveTo(Vector3 position)
    {
        base.MoveTo(position);
        Rig?.Refresh();
    }

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        Item hauled = Haul.HauledItem;
        recorder.Shared().Record(ref hauled, "Hauled");
        Task task = ActiveTask;
        recorder.Record(ref task, "ActiveTask");
        if (recorder.Mode == RecorderMode.Read) { Haul.StartHauling(hauled); ActiveTask = task; }
    }

    internal void AfterLoad()
    {
        MakeRig();
        if (ActiveTask != null) { ActiveTask.Agent = this; ActiveTask.Start(); }
    }
}

public class TaskQueue
{
    private readonly Agent owner;
    private readonly Queue<Task> queue = new();

    public TaskQueue(Agent owner) { this.owner = owner; }

    /// <summary>Queues a task; with interrupt, an interruptible task in progress ends for it.</summary>
    public void Enqueue(Task task, bool interrupt)
    {
        task.Agent ??= owner;
        queue.Enqueue(task);
        if (interrupt && owner.ActiveTask != null && owner.ActiveTask.IsInterruptible) owner.EndTask();
    }

    public void Clear()
    {
        queue.Clear();
        owner.EndTask();
    }

    internal Task Dequeue() => queue.Count > 0 ? queue.Dequeue() : null;
    internal bool Pending => queue.Count > 0;
}

public class HaulTracker
{
    private readonly Agent owner;
    private Item hauledItem;

    public HaulTracker(Agent owner) { this.owner = owner; }

    public Item HauledItem => hauledItem;

    public void StartHauling(Item item)
    {
        item?.DeSpawn();
        hauledItem = item;
    }

    /// <summary>Puts down whatever is in hand where the agent stands.</summary>
    public void StopHauling()
    {
        Item item = hauledItem;
        hauledItem = null;
        if (item == null || item.IsDestroyed || owner.Map == null) return;
        item.Spawn(owner.Map, owner.PositionWorld, Vector3.Zero);
    }

    internal Item Release()
    {
        Item item = hauledItem;
        hauledItem = null;
        return item;
    }
}

public class PostureTracker
{
    public bool IsChangingPosture { get; private set; }
    private PostureType current;

    public PostureType GetCurrentPosture() => current ??= PostureTypeOf.Standing ?? new PostureType();

    internal void Require(PostureType posture) { if (posture != null) current = posture; }
}

public class StatTracker
{
    private readonly Agent owner;

    public StatTracker(Agent owner) { this.owner = owner; }

    /// <summary>A stat's base value, raised by its skill's level.</summary>
    public float GetValue(StatDec stat)
    {
        if (stat == null) return 1f;
        int level = owner is Human h ? h.Skills.GetLevel(stat.Skill) : 0;
        return stat.BaseValue * (1f + stat.PerLevel * level);
    }
}
