// Stand-in for the game's (Ascent) data classes: the decs the base game and mods load from Decs/*.xml.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.UI;
using Dec;
using Godot;

namespace Ascent.Entities;

public abstract class AscentDec : Dec.Dec
{
    private string label;
    public string Label { get => label ?? DecName; set => label = value; }
    public string Description;
}

public class EntityDec : AscentDec
{
    public Vector3I Bounds = new(1, 1, 1);
    public List<CompProps> Components = new();
    public EntityRendererProps Renderer;
    public string EntityClass;
    public bool Blocks = true;

    protected virtual Type DefaultClass => typeof(StaticEntity);

    public Entity MakeEntity()
    {
        Type type = GameTypes.Find(EntityClass) ?? DefaultClass;
        var ctor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsInstanceOfType(this));
        var e = ctor != null ? (Entity)ctor.Invoke(new object[] { this }) : (Entity)Activator.CreateInstance(type);
        if (e.Dec == null) e.Init(this);
        return e;
    }

    public bool HasComponentProps<T>() where T : CompProps => Components.OfType<T>().Any();
}

public class StaticEntityDec : EntityDec { }
public class RockDec : StaticEntityDec { protected override Type DefaultClass => typeof(Rock); }
public class PlantDec : StaticEntityDec { protected override Type DefaultClass => typeof(Plant); }
public class WallDec : StaticEntityDec { }
public class DoorDec : StaticEntityDec { protected override Type DefaultClass => typeof(Door); }
public class StorageDec : StaticEntityDec { protected override Type DefaultClass => typeof(StorageContainer); }
public class ResearchStationDec : StaticEntityDec { protected override Type DefaultClass => typeof(ResearchStation); }
public class HumanDec : EntityDec { protected override Type DefaultClass => typeof(Human); }

public class CraftingStationDec : StaticEntityDec
{
    public List<ItemDec> Craftables;
    /// <summary>Where the crafter stands, relative to the station's first tile.</summary>
    public Vector3I InteractionSpot = new(0, 0, -1);
    protected override Type DefaultClass => typeof(CraftingStation);
}

public class ItemDec : EntityDec
{
    public int MaxStackCount = 75;
    public ItemCategoryDec Category;
    public CraftingData Recipe;
    protected override Type DefaultClass => typeof(Item);

    public class CraftingData
    {
        public string Label;
        public int Count = 1;
        public int WorkAmount = 10;
        public ResearchItemDec RequiredResearch;
        public Dictionary<ItemDec, int> Ingredients = new();
        public SkillDec CraftingSkill;
        public StatDec CraftingStat;
        public FilterConfig IngredientFilter;
    }
}

public class ItemCategoryDec : AscentDec { }

public class FilterConfig
{
    public HashSet<ItemCategoryDec> AllowedCategories;
    public List<ItemDec> AllowedEntities;
}

public class ResearchReq
{
    public int Quantity = 1;
    public FilterConfig Filter = new();
}

public class ResearchItemDec : AscentDec
{
    public float Cost = 10;
    public List<ResearchItemDec> Prerequisites = new();
    public ResearchReq[] ItemRequirements = Array.Empty<ResearchReq>();
    public List<ItemDec> UnlocksRecipes = new();
}

public class SkillDec : AscentDec { }
public class WorkCategoryDec : AscentDec { public int DefaultPriority = 3; }
public class FactionDec : AscentDec { public bool IsPlayer; }
public class TerrainDec : AscentDec { }

public class StatDec : AscentDec
{
    public float BaseValue = 1f;
    public SkillDec Skill;
    public float PerLevel;

    public float GetBaseValueFor(Agent agent) => BaseValue;
}

public class ActionAnimType : AscentDec
{
    /// <summary>How many times the clip loops over one whole toil.</summary>
    public double ScaleFactor = 1;
}

public class PostureType : AscentDec { public float MoveSpeed = 1f; }

public class DisplayToolDec : AscentDec
{
    public string MeshPath;
    public Mesh Mesh;
    public Material Material;
    public Color Color = new(0.55f, 0.55f, 0.55f);

    private void PostLoad()
    {
        if (!string.IsNullOrEmpty(MeshPath)) Mesh = SceneUtility.GetMeshInstanceFrom(ResourceLoader.Load<PackedScene>(MeshPath + ".glb"));
        Material ??= new StandardMaterial3D { AlbedoColor = Color };
    }
}

public class TaskDec : AscentDec
{
    public string WorkerClass;
    public WorkCategoryDec Category;
    public OrderDec Order;
    public SkillDec Skill;
    public int Priority;
    public TaskWorker TaskWorker;

    private void PostLoad()
    {
        Type t = GameTypes.Find(WorkerClass);
        if (t == null) { Console.Error.WriteLine($"[decs] task {DecName}: no worker class {WorkerClass}"); return; }
        TaskWorker = (TaskWorker)Activator.CreateInstance(t);
        TaskWorker.Dec = this;
    }
}

public class OrderDec : AscentDec
{
    public TaskWorker_Order Worker => Database<TaskDec>.List.FirstOrDefault(t => t.Order == this)?.TaskWorker as TaskWorker_Order;
}

public static class SkillDecOf
{
    public static SkillDec Mining => Database<SkillDec>.Get("Mining");
    public static SkillDec Mechanics => Database<SkillDec>.Get("Mechanics");
}

public static class StatDecOf
{
    public static StatDec MiningSpeed => Database<StatDec>.Get("MiningSpeed");
    public static StatDec CraftingSpeed => Database<StatDec>.Get("CraftingSpeed");
    public static StatDec MoveSpeed => Database<StatDec>.Get("MoveSpeed");
}

public static class OrderDecOf { public static OrderDec Mine => Database<OrderDec>.Get("Mine"); }
public static class FactionDecOf { public static FactionDec Player => Database<FactionDec>.Get("Player"); }
public static class DisplayToolDecOf { public static DisplayToolDec Pickaxe => Database<DisplayToolDec>.Get("Pickaxe"); }
public static class ActionAnimTypeOf { public static ActionAnimType HaulPlaceDown => Database<ActionAnimType>.Get("HaulPlaceDown"); }
public static class PostureTypeOf { public static PostureType Standing => Database<PostureType>.Get("Standing"); }
