// Stand-in for the Godot engine's C# API (GodotSharp): GodotObject, GD, Time, Engine and the SceneTree main loop,
// whose frames the host runs with RunFrame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Godot;

public class GodotObject
{
    internal bool Freed;

    /// <summary>False for null and for a node freed by QueueFree.</summary>
    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;
}

public static class GD
{
    /// <summary>Writes the arguments, concatenated, as one line on standard output.</summary>
    public static void Print(params object[] what) =>
        Console.Out.WriteLine(string.Concat(what.Select(o => Convert.ToString(o, CultureInfo.InvariantCulture))));

    public static float Randf() => Random.Shared.NextSingle();
    public static uint Randi() => (uint)Random.Shared.NextInt64(0, 1L << 32);
    public static void PrintErr(params object[] what) => Error(string.Concat(what.Select(o => Convert.ToString(o, CultureInfo.InvariantCulture))));
    internal static void Error(string message) => Console.Error.WriteLine("ERROR: " + message);
}

public static class Time
{
    /// <summary>Engine time in milliseconds: the sum of the deltas the host has run.</summary>
    public static ulong GetTicksMsec() => SceneTree.Instance.Usec / 1000;
}

public static class Engine
{
    public static MainLoop GetMainLoop() => SceneTree.Instance;
}

public class MainLoop : GodotObject { }

/// <summary>The one scene tree: its root window, the per-frame signal, playing sounds and the queue of nodes to free.</summary>
public class SceneTree : MainLoop
{
    internal static readonly SceneTree Instance = new();
    internal ulong Usec;
    internal readonly HashSet<AudioStreamPlayer3D> Playing = new();
    private readonly List<Node> _toFree = new();

    public Window Root { get; } = new() { Name = "root" };
    public event Action ProcessFrame;

    /// <summary>
    /// Host hook, one frame: the engine clock advances by delta seconds, ProcessFrame is raised, sounds play on, and the
    /// nodes queued with QueueFree are freed.
    /// </summary>
    public void RunFrame(double delta)
    {
        Usec += (ulong)Math.Round(delta * 1e6);
        Raise(ProcessFrame);
        foreach (AudioStreamPlayer3D p in Playing.ToArray()) p.Advance(delta);
        Node[] dead;
        lock (_toFree) { dead = _toFree.ToArray(); _toFree.Clear(); }
        foreach (Node n in dead) n.FreeNow();
    }

    internal void Enqueue(Node node)
    {
        lock (_toFree) if (!node.Freed && !_toFree.Contains(node)) _toFree.Add(node);
    }

    /// <summary>Calls each handler in turn; one that throws is reported and the rest still run.</summary>
    internal static void Raise(Action signal)
    {
        if (signal == null) return;
        foreach (Action a in signal.GetInvocationList().Cast<Action>())
        {
            try { a(); }
            catch (Exception e) { GD.Error(e.ToString()); }
        }
    }
}
