// Stand-in for the game's (Ascent) entity renderers: each entity's nodes under GameRoot.MainNode, rebuilt when dirty.
using System;
using Ascent.AI;
using Ascent.Engine;
using Godot;

namespace Ascent.Entities;

public abstract class EntityRendererProps
{
    public abstract EntityRenderer MakeRenderer(Entity parent);
    public virtual void PostLoad() { }
}

public abstract class EntityRenderer
{
    public Entity Owner;
    public bool IsDirty { get; private set; }
    public Node3D Node { get; protected set; }

    protected EntityRenderer(Entity owner) { Owner = owner; }

    public void MarkAsDirty() => IsDirty = true;

    /// <summary>Run by the game each frame for a dirty renderer.</summary>
    public void Refresh()
    {
        IsDirty = false;
        RefreshNode();
    }

    public virtual void RefreshNode() { }

    public void Free()
    {
        if (Node != null && GodotObject.IsInstanceValid(Node)) Node.QueueFree();
        Node = null;
    }

    protected void Place(Node3D node)
    {
        Free();
        Node = node;
        node.Name = Owner.Dec?.DecName ?? "Entity";
        GameRoot.MainNode.AddChild(node);
        node.Position = Owner.PositionWorld;
        node.Rotation = Owner.Rotation;
    }
}

/// <summary>Blocks drawn from a shared atlas material (cliffs).</summary>
public class AtlasRendererProps : EntityRendererProps
{
    public string TexturePath;
    public float UvScale = 0.125f;
    public Color Color = new(1f, 1f, 1f);
    public StandardMaterial3D Material;
    public Mesh Mesh = new();

    public override EntityRenderer MakeRenderer(Entity parent) => new AtlasRenderer(this, parent);

    public override void PostLoad() => Material = new StandardMaterial3D
    {
        AlbedoTexture = string.IsNullOrEmpty(TexturePath) ? null : ResourceLoader.Load<Texture2D>(TexturePath),
        Uv1Scale = new Vector3(UvScale, UvScale, UvScale),
        AlbedoColor = Color,
    };
}

public class AtlasRenderer : EntityRenderer
{
    private readonly AtlasRendererProps props;
    private Node3D renderNode;
    private Material material;

    public AtlasRenderer(AtlasRendererProps props, Entity owner) : base(owner) { this.props = props; }

    /// <summary>A rebuild puts the shared atlas material back on the block.</summary>
    public override void RefreshNode()
    {
        renderNode = new Node3D();
        var mesh = new MeshInstance3D { Name = "Mesh", Mesh = props.Mesh };
        renderNode.AddChild(mesh);
        material = props.Material;
        mesh.SetSurfaceOverrideMaterial(0, material);
        Place(renderNode);
    }
}

public class MeshRendererProps : EntityRendererProps
{
    public string MeshPath;
    public Material Material;
    public Color Color = new(1f, 1f, 1f);

    public override EntityRenderer MakeRenderer(Entity parent) => new MeshRenderer(this, parent);

    public override void PostLoad() => Material ??= new StandardMaterial3D { AlbedoColor = Color, NextPass = new StandardMaterial3D() };
}

public class MeshRenderer : EntityRenderer
{
    public MeshRendererProps Props;

    public MeshRenderer(MeshRendererProps props, Entity owner) : base(owner) { Props = props; }

    protected virtual MeshInstance3D GetRenderNode()
    {
        var scene = string.IsNullOrEmpty(Props.MeshPath) ? null : ResourceLoader.Load<PackedScene>(Props.MeshPath + ".glb");
        return new MeshInstance3D
        {
            Mesh = scene != null ? SceneUtility.GetMeshInstanceFrom(scene) : null,
            MaterialOverride = RendererHelper.GetMaterialDuplicateWithNextPass(Props.Material).Item1,
        };
    }

    public override void RefreshNode() => Place(GetRenderNode());

    public virtual void SetMeshColor(Color color) { if (Node is MeshInstance3D m) RendererHelper.SetMaterialColor(m.MaterialOverride, color); }

    public virtual void SetOutlineColor(Color color)
    {
        if (Node is MeshInstance3D m && m.MaterialOverride?.NextPass != null) RendererHelper.SetMaterialColor(m.MaterialOverride.NextPass, color);
    }
}

public class WallRendererProps : MeshRendererProps
{
    /// <summary>The game's one wall material, shared by every wall that names none.</summary>
    public static readonly ShaderMaterial GameWallMaterial = new()
    {
        Shader = new Shader { Code = "shader_type spatial; uniform sampler2D Intact; uniform sampler2D Damaged;" },
    };

    static WallRendererProps() => GameWallMaterial.SetShaderParameter("Intact", new Texture2D { ResourcePath = "res://Textures/Walls/SteelWallAlbedo.png" });

    public override void PostLoad() => Material ??= GameWallMaterial;
}

public class DoorRendererProps : MeshRendererProps
{
    public override EntityRenderer MakeRenderer(Entity parent) => new DoorRenderer(this, parent);
}

public class DoorRenderer : MeshRenderer
{
    public DoorRenderer(MeshRendererProps props, Entity owner) : base(props, owner) { }

    /// <summary>The leaf's swing about Y: a quarter turn when the door is fully open.</summary>
    public float GetDoorRotation() => Owner is Door d ? d.OpenAmount * Mathf.Pi / 2f : 0f;

    internal void ApplyRotation()
    {
        if (Node is Node3D n && GodotObject.IsInstanceValid(n)) n.Rotation = new Vector3(0, GetDoorRotation(), 0);
    }
}

public static class RendererHelper
{
    public static (Material, Material) GetMaterialDuplicateWithNextPass(Material material)
    {
        if (material == null) return (null, null);
        var copy = (Material)material.Duplicate();
        if (material.NextPass != null) copy.NextPass = (Material)material.NextPass.Duplicate();
        return (copy, copy.NextPass);
    }

    public static void SetMaterialColor(Material material, Color color)
    {
        if (material is BaseMaterial3D b) b.AlbedoColor = color;
        else if (material is ShaderMaterial s) s.SetShaderParameter("Color", color);
    }
}

/// <summary>What a colonist's rig shows in the hands.</summary>
public struct AttachmentData
{
    public DisplayToolDec HeldTool;
    public Item HauledItem;
}

/// <summary>A colonist's rig: it follows the agent, and its current attachments say what it shows in the hands.</summary>
public class RigNode : Node3D
{
    public Agent TrackedAgent;

    public AttachmentData GetCurrentAttachments() => new()
    {
        HeldTool = TrackedAgent?.ActiveTask?.CurrentToil?.HeldTool,
        HauledItem = TrackedAgent?.Haul.HauledItem,
    };

    internal void Refresh()
    {
        if (TrackedAgent != null) Position = TrackedAgent.PositionWorld;
    }
}
