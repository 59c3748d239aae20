// Stand-in for the Godot engine's C# API (GodotSharp): the node tree (Node, Node3D, MeshInstance3D,
// AudioStreamPlayer3D, CanvasItem, Control, Label, CanvasLayer, Window) and NodePath.
using System;
using System.Collections.Generic;

namespace Godot;

public sealed class NodePath
{
    private readonly string _path;
    public NodePath(string path) { _path = path; }
    public override string ToString() => _path;
}

public class Node : GodotObject
{
    private static int _autoNames;
    private Node _parent;
    private readonly List<Node> _children = new();

    public string Name { get; set; } = "";

    /// <summary>Adds a child; a nameless child is named "@Type@N", a clashing name gets a number appended.</summary>
    public void AddChild(Node node)
    {
        if (node._parent != null) { GD.Error($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'."); return; }
        if (string.IsNullOrEmpty(node.Name)) node.Name = $"@{node.GetType().Name}@{++_autoNames}";
        else if (_children.Exists(c => c.Name == node.Name))
        {
            int k = 2;
            while (_children.Exists(c => c.Name == node.Name + k)) k++;
            node.Name += k;
        }
        node._parent = this;
        _children.Add(node);
    }

    public void RemoveChild(Node node)
    {
        if (node?._parent != this) { GD.Error($"Cannot remove child '{node?.Name}' as it is not a child of '{Name}'."); return; }
        _children.Remove(node);
        node._parent = null;
    }

    public Node GetParent() => _parent;
    public Node[] GetChildren() => _children.ToArray();
    public int GetChildCount() => _children.Count;

    /// <summary>The child at idx; a negative idx counts from the end. Null when out of range.</summary>
    public Node GetChild(int idx)
    {
        if (idx < 0) idx += _children.Count;
        return idx >= 0 && idx < _children.Count ? _children[idx] : null;
    }

    public T GetChild<T>(int idx) where T : class => (T)(object)GetChild(idx);

    /// <summary>A node by path: child names joined by '/', "." and ".." allowed, or absolute from "/root".</summary>
    public T GetNodeOrNull<T>(string path) where T : class
    {
        string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        Node n = this;
        int i = 0;
        if (path.StartsWith('/'))
        {
            n = SceneTree.Instance.Root;
            if (parts.Length == 0 || parts[0] != n.Name) return null;
            i = 1;
        }
        for (; i < parts.Length && n != null; i++)
        {
            string part = parts[i];
            n = part == "." ? n : part == ".." ? n._parent : n._children.Find(c => c.Name == part);
        }
        return n as T;
    }

    public bool IsInsideTree()
    {
        Node n = this;
        while (n._parent != null) n = n._parent;
        return n == SceneTree.Instance.Root;
    }

    /// <summary>"/root/A/B" inside the tree; outside it, the names from the topmost ancestor down.</summary>
    public NodePath GetPath()
    {
        var names = new List<string>();
        for (Node n = this; n != null; n = n._parent) names.Insert(0, n.Name);
        return new NodePath((IsInsideTree() ? "/" : "") + string.Join("/", names));
    }

    /// <summary>Frees the node, with its children, at the end of the current frame.</summary>
    public void QueueFree() => SceneTree.Instance.Enqueue(this);

    internal void FreeNow()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        MarkFreed(this);
    }

    private static void MarkFreed(Node n)
    {
        n.Freed = true;
        foreach (Node c in n._children) { c._parent = null; MarkFreed(c); }
        n._children.Clear();
    }
}

public class Window : Node
{
    public bool Visible { get; set; } = true;
}

public class CanvasLayer : Node
{
    public bool Visible { get; set; } = true;
}

public class CanvasItem : Node
{
    public bool Visible { get; set; } = true;

    /// <summary>Shown, with every CanvasItem above it, and the layer or window holding them shown.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        Node n = this;
        for (; n is CanvasItem c; n = n.GetParent()) if (!c.Visible) return false;
        for (; n != null; n = n.GetParent())
        {
            if (n is CanvasLayer layer) return layer.Visible;
            if (n is Window window) return window.Visible;
        }
        return true;
    }
}

public class Control : CanvasItem { }

public class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
}

public class TextServer : GodotObject
{
    public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
}

/// <summary>A node in 3D space: position, Euler rotation (radians, YXZ) and scale, relative to the nearest Node3D parent.</summary>
public class Node3D : Node
{
    public Vector3 Position { get; set; }
    public Vector3 Rotation { get; set; }
    public Vector3 Scale { get; set; } = Vector3.One;
    public bool Visible { get; set; } = true;

    public Basis Basis
    {
        get { Basis r = Basis.FromEuler(Rotation); return new Basis(r.X * Scale.X, r.Y * Scale.Y, r.Z * Scale.Z); }
        set { Vector3 s = value.Scale; Scale = s; Rotation = new Basis(value.X / s.X, value.Y / s.Y, value.Z / s.Z).GetEuler(); }
    }

    public Transform3D Transform
    {
        get => new(Basis, Position);
        set { Basis = value.Basis; Position = value.Origin; }
    }

    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D p ? p.GlobalTransform * Transform : Transform;
        set => Transform = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => Position = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }
}

public class GeometryInstance3D : Node3D
{
    public enum ShadowCastingSetting { Off, On, DoubleSided, ShadowsOnly }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Material MaterialOverride { get; set; }
}

public class MeshInstance3D : GeometryInstance3D
{
    private readonly Dictionary<int, Material> _overrides = new();
    private Mesh _mesh;

    /// <summary>A new mesh drops the surface overrides made for the old one.</summary>
    public Mesh Mesh
    {
        get => _mesh;
        set { if (value != _mesh) _overrides.Clear(); _mesh = value; }
    }

    public void SetSurfaceOverrideMaterial(int surface, Material material)
    {
        if (material == null) _overrides.Remove(surface);
        else _overrides[surface] = material;
    }

    public Material GetSurfaceOverrideMaterial(int surface) => _overrides.GetValueOrDefault(surface);
}

/// <summary>Plays its stream for the stream's length (a looping stream until stopped), then raises Finished.</summary>
public class AudioStreamPlayer3D : Node3D
{
    private double _at;
    public AudioStream Stream { get; set; }
    public string Bus { get; set; } = "Master";
    public float UnitSize { get; set; } = 10f;
    public float MaxDistance { get; set; }
    public float VolumeDb { get; set; }
    public bool Playing { get; private set; }
    public event Action Finished;

    /// <summary>Starts the stream (only inside the tree) and prints "[sound] play PATH at (x, y, z)".</summary>
    public void Play(float fromPosition = 0f)
    {
        if (Stream == null || !IsInsideTree()) return;
        _at = fromPosition;
        Playing = true;
        SceneTree.Instance.Playing.Add(this);
        GD.Print($"[sound] play {Stream.ResourcePath} at {GlobalPosition}");
    }

    public void Stop()
    {
        Playing = false;
        SceneTree.Instance.Playing.Remove(this);
    }

    /// <summary>One frame of playback: past the stream's end (or once freed) it stops, raising Finished at the end.</summary>
    internal void Advance(double delta)
    {
        _at += delta;
        if (!Freed && Stream != null && (Stream is AudioStreamOggVorbis { Loop: true } || _at < Stream.Length)) return;
        Stop();
        if (!Freed) SceneTree.Raise(Finished);
    }
}
