using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;

namespace AshMining;

/// <summary>
/// The worker faces the bench and puts the hauled sample down. The part the research
/// takes is counted and removed from the hauled stack.
/// </summary>
public class ToilHandInSample : Toil
{
    // the haul tracker has no public way to forget an item that was destroyed in hand
    private static readonly FieldInfo Hauled =
        typeof(HaulTracker).GetField("hauledItem", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly ResearchStation bench;
    private readonly ResearchItemDec research;

    public ToilHandInSample(Agent agent, ResearchStation bench, ResearchItemDec research)
        : base(agent)
    {
        this.bench = bench;
        this.research = research;
        AnimType = ActionAnimTypeOf.HaulPlaceDown;
        RequiredPosture = PostureTypeOf.Standing;
    }

    public override bool DoWork(double deltaTime)
    {
        // No progress until the worker faces the bench (see GetFacingAngle).
        if (!IsFacingAligned) return false;

        // putting the sample down takes a second and a half
        Progress += (float)deltaTime / 1.5f;
        GrantExpAndPurpose(deltaTime, null);
        if (Progress < 1f) return false;

        Item sample = Agent.Haul.HauledItem;
        // Nothing in hand finishes the toil with nothing counted.
        if (sample == null || research == null) return true;

        int taken = ResearchSamples.HandIn(research, sample.ItemDec, sample.StackCount);
        // The whole stack was taken: the item is destroyed and the hauler forgets it, so no dead
        // reference stays in hand.
        if (taken >= sample.StackCount)
        {
            EntitySpawner.DestroyDeferred(sample);
            Hauled?.SetValue(Agent.Haul, null);
        }
        else
        {
            // Only part was wanted: the rest stays in hand and is dropped when the task
            // terminates.
            sample.StackCount -= taken;
        }
        return true;
    }

    public override float GetFacingAngle() =>
        MathUtility.CalculateFacingTo(Agent.PositionWorld, bench.PositionWorld);
}
