// Stand-in for the game's (Ascent) world: the colony's maps, its clock and its research.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Dec;
using Godot;

namespace Ascent.Worlds;

public class World : IRecordable
{
    public static World Active;

    public Map HomeMap;
    public Map ActiveMap;
    public GameClock Time = new();
    public ResearchManager ResearchManager = new();

    public void Record(Recorder recorder)
    {
        recorder.Shared().Record(ref HomeMap, "HomeMap");
        ActiveMap = HomeMap;
        recorder.Record(ref Time, "Time");
        recorder.Record(ref ResearchManager, "Research");
    }
}

public class GameClock : IRecordable
{
    private double seconds;
    public TimeSpan CurrentTime => TimeSpan.FromSeconds(seconds);
    public void Advance(double delta) => seconds += delta;
    public void Record(Recorder recorder) => recorder.Record(ref seconds, "Seconds");
}

public class ResearchItemStatus : IRecordable
{
    public float Progress;
    public bool Completed;

    public void Record(Recorder recorder)
    {
        recorder.Record(ref Progress, "Progress");
        recorder.Record(ref Completed, "Completed");
    }
}

public class ResearchManager : IRecordable
{
    private Dictionary<ResearchItemDec, ResearchItemStatus> statuses = new();
    private ResearchItemDec goal;

    public ResearchItemDec ResearchGoal => goal;

    /// <summary>What is researched now: the goal's first unfinished prerequisite, else the goal itself.</summary>
    public ResearchItemDec ActiveResearch => goal == null ? null : FirstOpen(goal);

    private ResearchItemDec FirstOpen(ResearchItemDec r)
    {
        if (IsTechUnlocked(r)) return null;
        foreach (ResearchItemDec p in r.Prerequisites)
            if (FirstOpen(p) is { } open) return open;
        return r;
    }

    public void SetGoal(ResearchItemDec research) => goal = research;

    public bool IsTechUnlocked(ResearchItemDec research) =>
        research != null && statuses.TryGetValue(research, out var s) && s.Completed;

    public Dictionary<ResearchItemDec, ResearchItemStatus> GetOrInitResearchStatus()
    {
        foreach (ResearchItemDec r in Database<ResearchItemDec>.List)
            if (!statuses.ContainsKey(r)) statuses[r] = new ResearchItemStatus();
        return statuses;
    }

    public void AddProgress(float amount)
    {
        ResearchItemDec r = ActiveResearch;
        if (r == null) return;
        ResearchItemStatus st = GetOrInitResearchStatus()[r];
        st.Progress += amount;
        if (st.Progress < r.Cost) return;
        st.Progress = r.Cost;
        st.Completed = true;
        GD.Print($"[research] {r.Label} done");
        if (r == goal) goal = null;
    }

    public void Record(Recorder recorder)
    {
        recorder.Record(ref statuses, "Statuses");
        recorder.Record(ref goal, "Goal");
    }
}
