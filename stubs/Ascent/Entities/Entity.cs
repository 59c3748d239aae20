// Stand-in for the game's (Ascent) entities: things on a map, their components and what a player reads of them.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Maps;
using Ascent.UI;
using Dec;
using Godot;

namespace Ascent.Entities;

public class Entity : IRecordable
{
    public EntityDec Dec;
    public FactionDec Faction;
    public EntityRenderer Renderer;
    public Vector3 Rotation;
    private readonly List<Component> components = new();
    private OrderDec order;

    public Map Map { get; private set; }
    public Vector3 PositionWorld { get; private set; }
    public bool IsDestroyed { get; private set; }
    public bool IsSpawned => Map != null && !IsDestroyed;
    public Transform3D WorldTransform => new(Basis.FromEuler(Rotation), PositionWorld);
    public virtual string ShortNameOrLabel => Dec?.Label;
    public string Label => Dec?.Label;

    /// <summary>An order sticks only on something that can carry it out (a Mine order on something mineable).</summary>
    public OrderDec Order
    {
        get => order;
        set { if (value == null || value != OrderDecOf.Mine || HasComponent<MineableComp>()) order = value; }
    }

    public Entity() { }
    public Entity(EntityDec dec) { Init(dec); }

    internal void Init(EntityDec dec)
    {
        Dec = dec;
        components.Clear();
        foreach (CompProps p in dec.Components)
        {
            var c = (Component)Activator.CreateInstance(p.CompClass);
            c.Init(this, p);
            components.Add(c);
        }
    }

    public virtual void Spawn(Map map, Vector3 position, Vector3 rotation, bool snap = true)
    {
        Rotation = rotation;
        PositionWorld = position;
        IsDestroyed = false;
        Map = map;
        map.Register(this);
        Renderer ??= Dec?.Renderer?.MakeRenderer(this);
        Renderer?.MarkAsDirty();
    }

    /// <summary>Moves the entity, keeping its tiles up to date.</summary>
    public virtual void MoveTo(Vector3 position)
    {
        Map map = Map;
        map?.Unregister(this);
        PositionWorld = position;
        map?.Register(this);
        if (Renderer?.Node is Node3D n && GodotObject.IsInstanceValid(n)) n.Position = position;
    }

    /// <summary>Takes the entity off its map without destroying it (picked up, put into storage).</summary>
    public void DeSpawn()
    {
        Map?.Unregister(this);
        Map = null;
        Renderer?.Free();
    }

    public void Destroy()
    {
        if (IsDestroyed) return;
        DeSpawn();
        IsDestroyed = true;
        Order = null;
    }

    public virtual void Update(double deltaTime) { }

    public virtual IEnumerable<Vector3I> GetOccupiedTiles()
    {
        Vector3I at = PositionWorld.ToMapSpace();
        Vector3I b = Dec?.Bounds ?? new Vector3I(1, 1, 1);
        for (int x = 0; x < Math.Max(1, b.X); x++)
            for (int z = 0; z < Math.Max(1, b.Z); z++)
                yield return new Vector3I(at.X + x, at.Y, at.Z + z);
    }

    public bool HasComponent<T>() where T : Component => components.OfType<T>().Any();
    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    public bool TryGetComponent<T>(out T comp) where T : Component => (comp = GetComponent<T>()) != null;

    /// <summary>The info panel's lines for this entity.</summary>
    public void MakeInfoReadout(Control parent)
    {
        WidgetMaker.MakeText("Name", ShortNameOrLabel ?? "?", parent);
        if (Order != null) WidgetMaker.MakeText("Order", "Ordered: " + Order.Label, parent);
        if (this is Item item) WidgetMaker.MakeText("Stack", $"{item.StackCount} / {item.ItemDec.MaxStackCount}", parent);
        if (TryGetComponent(out MineableComp m)) WidgetMaker.MakeText("Mineable", $"Mineable: {m.MineableProps.TimeToMine:0} s of work", parent);
        if (this is Human h) WidgetMaker.MakeText("Task", "Doing: " + (h.ActiveTask?.InfoReadoutString ?? "nothing"), parent);
    }

    public virtual void Record(Recorder recorder)
    {
        recorder.Record(ref Dec, "Dec");
        Vector3 pos = PositionWorld;
        recorder.Record(ref pos, "Position");
        recorder.Record(ref Rotation, "Rotation");
        recorder.Record(ref Faction, "Faction");
        recorder.Record(ref order, "Order");
        if (recorder.Mode == RecorderMode.Read) { PositionWorld = pos; if (Dec != null && components.Count == 0) Init(Dec); }
    }

    /// <summary>Puts a loaded entity back on its map.</summary>
    internal void Restore(Map map)
    {
        Map = map;
        map.Register(this);
        Renderer ??= Dec?.Renderer?.MakeRenderer(this);
        Renderer?.MarkAsDirty();
    }

    public override string ToString() => $"{ShortNameOrLabel}@{PositionWorld.ToMapSpace()}";
}

public class StaticEntity : Entity
{
    public StaticEntity() { }
    public StaticEntity(EntityDec dec) : base(dec) { }
}

public class Rock : StaticEntity { public Rock() { } public Rock(RockDec dec) : base(dec) { } }
public class Plant : StaticEntity { public Plant() { } public Plant(PlantDec dec) : base(dec) { } }
public class ResearchStation : StaticEntity { public ResearchStation() { } public ResearchStation(EntityDec dec) : base(dec) { } }
public class BuildSite : StaticEntity { public BuildSite() { } public BuildSite(EntityDec dec) : base(dec) { } }

public class Item : Entity
{
    public int StackCount = 1;
    public ItemDec ItemDec => (ItemDec)Dec;
    public override string ShortNameOrLabel => StackCount > 1 ? $"{Dec?.Label} x{StackCount}" : Dec?.Label;

    public Item() { }
    public Item(ItemDec dec) : base(dec) { }

    /// <summary>Takes count off this stack as a new stack of its own.</summary>
    public Item Split(int count)
    {
        var part = (Item)Dec.MakeEntity();
        part.StackCount = count;
        StackCount -= count;
        return part;
    }

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Record(ref StackCount, "StackCount");
    }
}

public class StorageContainer : StaticEntity
{
    private List<Item> contents = new();

    public StorageContainer() { }
    public StorageContainer(StorageDec dec) : base(dec) { }

    public IEnumerable<Item> GetContents() => contents.ToList();
    public void Store(Item item) { item.DeSpawn(); item.MoveTo(PositionWorld); contents.Add(item); }
    public bool Take(Item item) => contents.Remove(item);

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Shared().Record(ref contents, "Contents");
    }
}

public class Door : StaticEntity
{
    /// <summary>0 closed, 1 open; it swings open while someone stands in the doorway.</summary>
    public float OpenAmount;

    public Door() { }
    public Door(DoorDec dec) : base(dec) { }

    public override void Update(double deltaTime)
    {
        bool passing = Map != null && Map.GetSpawnedEntities<Agent>().Any(a =>
            new Vector2(a.PositionWorld.X - PositionWorld.X, a.PositionWorld.Z - PositionWorld.Z).Length() < 1.2f);
        OpenAmount = Math.Clamp(OpenAmount + (passing ? 3f : -3f) * (float)deltaTime, 0f, 1f);
        if (Renderer is DoorRenderer r) r.ApplyRotation();
    }
}

public abstract class CompProps
{
    public abstract Type CompClass { get; }
}

public class MineableProps : CompProps
{
    public Dictionary<ItemDec, int> Harvest = new();
    public float TimeToMine = 10f;
    public override Type CompClass => typeof(MineableComp);
}

public abstract class Component
{
    public Entity Parent;
    private CompProps Props;

    protected CompProps BaseProps => Props;

    internal void Init(Entity parent, CompProps props)
    {
        Parent = parent;
        Props = props;
    }
}

public class MineableComp : Component
{
    public MineableProps MineableProps => (MineableProps)BaseProps;
}
