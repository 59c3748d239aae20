// Stand-in for the game's (Ascent) UI: main menu, dialogs, labels, context menus, selection, camera and mouse modes.
// The console host shows them as text: each dialog and camera move prints one line.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent.UI;

public class MainMenu : Control
{
    private static MainMenu Instance;

    public static bool IsOpen => Instance != null && GodotObject.IsInstanceValid(Instance) && Instance.Visible;

    internal static void Show(Node root)
    {
        if (Instance == null || !GodotObject.IsInstanceValid(Instance))
        {
            Instance = new MainMenu { Name = "MainMenu" };
            WidgetMaker.MakeText("Title", "Ascent", Instance);
            Instance.AddChild(new Control { Name = "Buttons" });
            root.AddChild(Instance);
        }
        Instance.Visible = true;
        GD.Print("[menu] main menu");
    }

    /// <summary>A colony hides the menu; it stays in the scene for the next time.</summary>
    internal static void Hide()
    {
        if (Instance != null && GodotObject.IsInstanceValid(Instance)) Instance.Visible = false;
    }
}

public static class DialogMaker
{
    public static Node DialogRootNode;

    public static Control MakeTextBoxWithConfirm(string title, string message, Action onConfirm)
    {
        var box = new Control { Name = "TextBox" };
        WidgetMaker.MakeText("Title", title, box);
        WidgetMaker.MakeText("Message", message, box);
        DialogRootNode?.AddChild(box);
        GD.Print($"[dialog] {title}: {message.Replace("\n", " ")}");
        return box;
    }
}

public static class WidgetMaker
{
    public static Label MakeText(string name, string text, Node parent)
    {
        var label = new Label { Name = name, Text = text };
        parent?.AddChild(label);
        return label;
    }

    public static Label MakeText(string name, Func<string> text, Control parent, TextServer.OverrunBehavior overrun)
    {
        Label label = MakeText(name, text(), parent);
        label.TextOverrunBehavior = overrun;
        return label;
    }
}

public class ResearchDialog : Control
{
    private ResearchItemDec selection;
    private Control detail;

    public static ResearchDialog Open()
    {
        var dialog = new ResearchDialog { Name = "ResearchDialog" };
        dialog.detail = new Control { Name = "DetailContainer" };
        dialog.AddChild(dialog.detail);
        DialogMaker.DialogRootNode?.AddChild(dialog);
        GD.Print("[dialog] Research");
        return dialog;
    }

    private void OnSelectResearch(ResearchItemDec research)
    {
        selection = research;
        foreach (Node n in detail.GetChildren()) { detail.RemoveChild(n); n.QueueFree(); }
        WidgetMaker.MakeText("Name", research.Label, detail);
        BuildRequirementsStrings(detail);
        BuildUnlocksStrings(detail);
    }

    protected void BuildRequirementsStrings(Node parent)
    {
        var st = World.Active?.ResearchManager?.GetOrInitResearchStatus();
        WidgetMaker.MakeText("Cost", $"Cost: {(st != null ? st[selection].Progress : 0):0}/{selection.Cost:0}", parent);
        foreach (ResearchItemDec p in selection.Prerequisites) WidgetMaker.MakeText("Prerequisite", "- Needs " + p.Label, parent);
    }

    protected void BuildUnlocksStrings(Node parent)
    {
        foreach (ItemDec i in selection.UnlocksRecipes) WidgetMaker.MakeText("Unlock", "- Unlocks " + (i.Recipe?.Label ?? i.Label), parent);
    }
}

public class AlertDec : AscentDec
{
    public string WorkerClass;
    public AlertWorker Worker;

    private void PostLoad()
    {
        Type t = Engine.GameTypes.Find(WorkerClass);
        if (t == null) { Console.Error.WriteLine($"[decs] alert {DecName}: no worker class {WorkerClass}"); return; }
        Worker = (AlertWorker)Activator.CreateInstance(t);
        Worker.Dec = this;
    }
}

public abstract class AlertWorker
{
    public AlertDec Dec;
    public abstract bool ShouldDisplay();
    /// <summary>By default a click explains the alert.</summary>
    public virtual void OnClick() => DialogMaker.MakeTextBoxWithConfirm(Dec.Label, Dec.Description ?? "", () => { });
}

public class ButtonData
{
    public string Label;
    public Action OnClick;
}

public static class ContextMenuUtility
{
    public static ButtonData GetButtonDataToStartTask(string label, Agent agent, Task task) =>
        new() { Label = label, OnClick = () => agent.Tasks.Enqueue(task, true) };
}

public static class Selection
{
    private static readonly List<Entity> selected = new();
    public static void Clear() => selected.Clear();
    public static bool Select(Entity e)
    {
        if (e == null || selected.Contains(e)) return false;
        selected.Add(e);
        return true;
    }
}

public static class CameraManager
{
    public static void OverridePositionAndRotation(Vector3 position, Vector3 rotation, float zoom, bool instant) =>
        GD.Print($"[camera] at {position} turned {rotation} zoom {zoom:0.##}");
}

public enum TileValidity { None, Ok }

public abstract class MouseMode { }

public abstract class MouseModeDrag : MouseMode
{
    protected abstract TileValidity ValidateTile(TileData tile);
    protected abstract void OnDragApply(IEnumerable<TileData> tilesToApply);

    /// <summary>A drag over the rectangle: every valid tile on every level is applied at once.</summary>
    public int Drag(Map map, int x0, int z0, int x1, int z1)
    {
        var tiles = new List<TileData>();
        for (int x = Math.Min(x0, x1); x <= Math.Max(x0, x1); x++)
            for (int z = Math.Min(z0, z1); z <= Math.Max(z0, z1); z++)
                for (int y = 0; y < map.Data.Bounds.Y; y++)
                    if (map.GetTileAt(new Vector3I(x, y, z)) is { } t && ValidateTile(t) == TileValidity.Ok) tiles.Add(t);
        OnDragApply(tiles);
        return tiles.Count;
    }
}

/// <summary>The order tool: a drag puts the order on everything that can take it.</summary>
public class MouseModeOrder : MouseModeDrag
{
    private readonly OrderDec order;
    public MouseModeOrder(OrderDec order) { this.order = order; }

    private bool Takes(Entity e) => order == OrderDecOf.Mine ? e.HasComponent<MineableComp>() : e is not Agent;

    protected override TileValidity ValidateTile(TileData tile) => tile.EntitiesOnTile.Any(Takes) ? TileValidity.Ok : TileValidity.None;

    protected override void OnDragApply(IEnumerable<TileData> tilesToApply)
    {
        int n = 0;
        foreach (Entity e in tilesToApply.SelectMany(t => t.EntitiesOnTile.Where(Takes)).Distinct().ToList()) { e.Order = order; n++; }
        GD.Print($"[order] {order.Label} on {n} thing(s)");
    }
}

public static class Mouse
{
    public static MouseMode Mode { get; private set; }
    public static void SetMode(MouseMode mode) { Mode = mode; GD.Print("[mouse] mode " + mode?.GetType().Name); }
}
