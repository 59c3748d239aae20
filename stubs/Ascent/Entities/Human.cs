// Stand-in for the game's (Ascent) colonists: skills, work priorities, mood and health.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Dec;

namespace Ascent.Entities;

public class Human : Agent
{
    public string Name;
    public SkillTracker Skills = new();
    public Priorities Priorities = new();
    public Mood Mood = new();
    public HealthTracker Health = new ComplexHealthTracker();

    public override string ShortNameOrLabel => Name ?? base.ShortNameOrLabel;
    public bool IsDeadOrDowned => Health.IsDead || Health.CurrentHealth < 20f;

    public Human() { }
    public Human(HumanDec dec) : base(dec) { }

    public override void Update(double deltaTime)
    {
        Health.Tick(deltaTime);
        if (IsDeadOrDowned) { if (ActiveTask != null) EndTask(); return; }
        base.Update(deltaTime);
    }

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Record(ref Name, "Name");
        recorder.Record(ref Skills, "Skills");
        recorder.Record(ref Priorities, "Priorities");
        recorder.Record(ref Health, "Health");
    }
}

public class SkillTracker : IRecordable
{
    private Dictionary<SkillDec, int> levels = new();
    private Dictionary<SkillDec, double> exp = new();

    public int GetLevel(SkillDec skill) => skill != null && levels.TryGetValue(skill, out int l) ? l : 0;
    public void SetLevel(SkillDec skill, int level) { if (skill != null) levels[skill] = Math.Clamp(level, 0, 20); }

    /// <summary>Practice raises a skill one level for every 600 seconds of work at it.</summary>
    public void AddExp(SkillDec skill, double amount)
    {
        if (skill == null) return;
        exp.TryGetValue(skill, out double e);
        e += amount;
        while (e >= 600) { e -= 600; SetLevel(skill, GetLevel(skill) + 1); }
        exp[skill] = e;
    }

    public void Record(Recorder recorder)
    {
        recorder.Record(ref levels, "Levels");
        recorder.Record(ref exp, "Exp");
    }
}

public class Priorities : IRecordable
{
    private Dictionary<WorkCategoryDec, int> set = new();

    /// <summary>1 is done first; 0 is never done.</summary>
    public int GetPriorityFor(WorkCategoryDec category) =>
        category == null ? 3 : set.TryGetValue(category, out int p) ? p : category.DefaultPriority;

    public void SetPriority(WorkCategoryDec category, int priority) => set[category] = priority;

    public void Record(Recorder recorder) => recorder.Record(ref set, "Set");
}

public class Mood
{
    public float WorkSpeedModifier = 1f;
}

public class HealthTracker : IRecordable
{
    public float CurrentHealth = 100f;
    public bool IsDead => CurrentHealth <= 0f;

    /// <summary>A blow to a body part; the complex tracker keeps it as an injury that bleeds.</summary>
    public virtual void TakeDamage(float amount, string part, string cause) => CurrentHealth = Math.Max(0f, CurrentHealth - amount);

    public virtual void Tick(double deltaTime) { }

    public virtual void Record(Recorder recorder) => recorder.Record(ref CurrentHealth, "CurrentHealth");
}

public class Injury : IRecordable
{
    public string Cause;
    public float Severity;
    public void Record(Recorder recorder) { recorder.Record(ref Cause, "Cause"); recorder.Record(ref Severity, "Severity"); }
}

public class ComplexHealthTracker : HealthTracker
{
    public Dictionary<string, List<Injury>> Injuries = new();
    public float BleedRate;

    public IEnumerable<Injury> AllInjuries => Injuries.Values.SelectMany(l => l);

    public override void TakeDamage(float amount, string part, string cause)
    {
        base.TakeDamage(amount, part, cause);
        if (!Injuries.TryGetValue(part, out var list)) Injuries[part] = list = new List<Injury>();
        list.Add(new Injury { Cause = cause, Severity = amount });
        BleedRate += amount * 0.02f;
    }

    /// <summary>Bleeding takes health and slowly stops by itself.</summary>
    public override void Tick(double deltaTime)
    {
        if (BleedRate <= 0f || IsDead) return;
        CurrentHealth = Math.Max(0f, CurrentHealth - BleedRate * (float)deltaTime);
        BleedRate = Math.Max(0f, BleedRate - 0.05f * (float)deltaTime);
    }

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Record(ref Injuries, "Injuries");
        recorder.Record(ref BleedRate, "BleedRate");
    }
}
