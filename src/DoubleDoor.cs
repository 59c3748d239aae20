using Ascent.Entities;
using Godot;

namespace AshMining;

/// <summary>Entity half of the double door.</summary>
public class DoubleDoor : Door
{
    public DoubleDoor() { }
    public DoubleDoor(DoorDec dec) : base(dec) { }

    /// <summary>Runs the vanilla door update, then lets the second leaf follow the first.</summary>
    public override void Update(double deltaTime)
    {
        base.Update(deltaTime);
        // Called after base.Update, so leaf B copies the rotation that update left.
        if (Renderer is DoubleDoorRenderer dr) dr.FollowLeafA();
    }
}

/// <summary>Door renderer props that carry the second leaf's mesh handles.</summary>
public class DoubleDoorRendererProps : DoorRendererProps
{
    public string SecondMeshPath;           // .glb path without extension
    public Material SecondMaterial;         // optional override; falls back to the body material
    /// <summary>
    /// Not serialized; rebuilt from SecondMeshPath each PostLoad.
    /// </summary>
    [System.NonSerialized] public Mesh SecondMesh;   // filled once by PostLoad

    public override EntityRenderer MakeRenderer(Entity parent) => new DoubleDoorRenderer(this, parent);

    /// <summary>Resolve the second mesh from its .glb file. A missing file leaves
    /// SecondMesh null, which the renderer reads as "one leaf".</summary>
    public override void PostLoad()
    {
        base.PostLoad();
        if (string.IsNullOrEmpty(SecondMeshPath)) return;
        var ps = ResourceLoader.Load<PackedScene>(SecondMeshPath + ".glb");
        SecondMesh = ps != null ? Ascent.Engine.SceneUtility.GetMeshInstanceFrom(ps) : null;
        if (SecondMesh == null)
            MiningMod.Log($"[door] the second leaf ({SecondMeshPath}) did not load: the door shows one leaf");
    }
}

/// <summary>Door renderer with a second leaf.</summary>
public class DoubleDoorRenderer : DoorRenderer
{
    MeshInstance3D _leafB;

    public DoubleDoorRenderer(MeshRendererProps props, Entity owner) : base(props, owner) { }

    /// <summary>The first leaf is the vanilla mesh node; the second leaf is added
    /// as its child, offset along X.</summary>
    protected override MeshInstance3D GetRenderNode()
    {
        var node = base.GetRenderNode();
        var props = Props as DoubleDoorRendererProps;
        // With no second mesh, _leafB stays null, so FollowLeafA and the colour setters do nothing.
        if (props?.SecondMesh == null) return node;
        // Leaf B gets its own duplicate, so tinting it leaves the source material alone. It falls
        // back to the body material.
        var mat = RendererHelper.GetMaterialDuplicateWithNextPass(props.SecondMaterial ?? props.Material).Item1;
        // Build sites drop the next pass, so leaf B gets no outline there. SetOutlineColor then
        // skips it.
        if (Owner is BuildSite && mat != null) mat.NextPass = null;
        _leafB = new MeshInstance3D { Name = "DoorB", Mesh = props.SecondMesh, MaterialOverride = mat,
            Position = new Vector3(0.4f, 0, 0) };
        node.AddChild(_leafB);
        return node;
    }

    /// <summary>Keeps leaf B at the negated door rotation.</summary>
    internal void FollowLeafA()
    {
        // Also covers a node Godot has already freed while this renderer remains.
        if (_leafB == null || !GodotObject.IsInstanceValid(_leafB)) return;
        // A door rotation r gives leaf B -r about Y. X and Z are reset to zero on every call.
        _leafB.Rotation = new Vector3(0, -GetDoorRotation(), 0);
    }

    public override void SetMeshColor(Color color)
    {
        base.SetMeshColor(color);
        if (_leafB != null && GodotObject.IsInstanceValid(_leafB)) RendererHelper.SetMaterialColor(_leafB.MaterialOverride, color);
    }

    public override void SetOutlineColor(Color color)
    {
        base.SetOutlineColor(color);
        // Only when B's material still has an outline pass.
        if (_leafB != null && GodotObject.IsInstanceValid(_leafB) && _leafB.MaterialOverride?.NextPass != null)
            RendererHelper.SetMaterialColor(_leafB.MaterialOverride.NextPass, color);
    }
}
