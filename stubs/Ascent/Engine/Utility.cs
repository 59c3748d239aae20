// Stand-in for the game's (Ascent) engine helpers: meshes out of scenes, facing angles, and the architect's build list.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Dec;
using Godot;

namespace Ascent.Engine;

public static class SceneUtility
{
    public static Mesh GetMeshInstanceFrom(PackedScene scene)
    {
        var stack = new Stack<Node>();
        if (scene?.Instantiate() is Node root) stack.Push(root);
        while (stack.Count > 0)
        {
            Node n = stack.Pop();
            if (n is MeshInstance3D m && m.Mesh != null) return m.Mesh;
            foreach (Node c in n.GetChildren()) stack.Push(c);
        }
        return null;
    }
}

public static class MathUtility
{
    public static float CalculateFacingTo(Vector3 from, Vector3 to) => Mathf.Atan2(to.X - from.X, to.Z - from.Z);
}

public static class ArchitectUtility
{
    /// <summary>What a player can build: stations, walls, doors and the like, gathered once the decs are loaded.</summary>
    public static readonly List<EntityDec> Buildables = new();

    public static void InitializeDecs()
    {
        Buildables.Clear();
        Buildables.AddRange(Database<EntityDec>.List.Where(d => d is CraftingStationDec or WallDec or DoorDec or ResearchStationDec or StorageDec
            || d.GetType() == typeof(StaticEntityDec) && d.DecName != "Cliff"));
    }
}
