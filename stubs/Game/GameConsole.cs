// Stand-in for the game's executable (the host): boots the game, lets the mod loader start the mods (or starts
// Deep Veins itself on the native route), and takes the player's commands, one a line, from its console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AscentGame;

public static class GameConsole
{
    public const double FrameSeconds = 1.0 / 60;
    public static bool Loader { get; private set; }
    public static string Route { get; private set; }
    public static string ModFolder { get; private set; }

    public static void Main(string[] args)
    {
        Boot(args);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            if (line.Trim() == "quit") break;
            Execute(line);
        }
    }

    /// <summary>Boots the game with the flags (--route loader|native, --no-loader, --no-effects) and runs a second of the main menu.</summary>
    public static void Boot(string[] args)
    {
        Route = args.SkipWhile(a => a != "--route").Skip(1).FirstOrDefault() ?? "loader";
        Loader = !args.Contains("--no-loader");
        ModFolder = FindModFolder();
        var mods = new List<string> { ModFolder };
        if (!args.Contains("--no-effects")) mods.Add(Path.Combine(ModFolder, "stubs", "AshEffects"));
        Console.WriteLine($"[game] booting: route {Route}, loader {(Loader ? "on, mods " + string.Join(", ", mods) : "off")}");
        GameRoot.Boot(Path.Combine(AppContext.BaseDirectory, "Decs"), () =>
        {
            if (Loader) LoaderBridge.Boot(mods, Route == "loader");
            if (Route == "native") ApplyAll();
        });
        Frames(60);
    }

    public static string FindModFolder()
    {
        foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "About.txt")) && Directory.Exists(Path.Combine(d.FullName, "Assemblies"))) return d.FullName;
        throw new DirectoryNotFoundException("no mod folder (About.txt + Assemblies/) above " + Directory.GetCurrentDirectory());
    }

    private static Type ModType(string name)
    {
        Assembly mod = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "DeepVeins")
            ?? Assembly.LoadFrom(Path.Combine(ModFolder, "Assemblies", "DeepVeins.dll"));
        return mod.GetType(name, true);
    }

    /// <summary>The statically-compiled route: the game calls the mod's entry itself.</summary>
    private static void ApplyAll() => ModType("AshMining.MiningMod").GetMethod("ApplyAll").Invoke(null, new object[] { "native route" });

    public static void Frames(int n)
    {
        // A paused game has nothing to catch up: its frames come at the display's pace.
        for (int i = 0; i < n; i++) { GameRoot.Frame(FrameSeconds); if (GameRoot.Paused) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds)); }
    }

    private static Map MapOrSay() => World.Active?.ActiveMap ?? throw new InvalidOperationException("no colony: start one with `new`");

    private static Human Colonist(string name) => MapOrSay().GetSpawnedEntities<Human>()
        .FirstOrDefault(h => string.Equals(h.ShortNameOrLabel, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no colonist " + name);

    private static T Dec<T>(string name) where T : Dec.Dec => Database<T>.Get(name) ?? throw new ArgumentException($"no {typeof(T).Name} {name}");

    private static Vector3I Tile(string[] a, int i) => new(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2]));

    private static IEnumerable<Entity> At(Vector3I p) => MapOrSay().GetTileAt(p)?.EntitiesOnTile.ToList() ?? throw new ArgumentException($"{p} is off the map");

    private static Entity Thing(Vector3I p) => At(p).FirstOrDefault(e => e is not Agent) ?? At(p).FirstOrDefault() ?? throw new ArgumentException("nothing at " + p);

    private static Vector3 Ground(int x, int z)
    {
        int h = MapOrSay().GetTerrainHeightAtPosition(x, z);
        if (h < 0) throw new ArgumentException($"no ground at {x},{z}");
        return new Vector3I(x, h, z).ToWorldSpace();
    }

    private static void Labels(Node node, string indent = "  ")
    {
        foreach (Node n in node.GetChildren())
        {
            if (n is Label l) Console.WriteLine(indent + l.Text);
            Labels(n, indent);
        }
    }

    private static string V(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"({v.X:0.###}, {v.Y:0.###}, {v.Z:0.###})");

    /// <summary>A render node and its children: name, position, rotation, hidden or not, and its material's and outline pass's colours.</summary>
    private static void Nodes(Node3D n, string indent)
    {
        Material m = (n as GeometryInstance3D)?.MaterialOverride;
        Console.WriteLine($"{indent}{n.Name} at {V(n.Position)} turned {V(n.Rotation)}{(n.Visible ? "" : " hidden")}"
            + $"{(m is BaseMaterial3D b ? " colour " + b.AlbedoColor : "")}{(m?.NextPass is BaseMaterial3D o ? " outline " + o.AlbedoColor : "")}"
            + $"{(m is ShaderMaterial s && s.GetShaderParameter("Intact") is Texture2D t ? " texture " + t.ResourcePath : "")}");
        foreach (Node c in n.GetChildren()) if (c is Node3D c3) Nodes(c3, indent + "  ");
    }

    /// <summary>Runs one command, then one frame.</summary>
    public static void Execute(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        Console.WriteLine("> " + line.Trim());
        try { Run(a); }
        catch (Exception e) { Console.WriteLine("error: " + (e is TargetInvocationException t ? t.InnerException : e).Message); }
        Frames(1);
    }

    private static void Run(string[] a)
    {
        switch (a[0])
        {
            case "help":
                Console.WriteLine("new [seed] [biome] [size] | tick SECONDS | dev [N] | colonists | skill NAME SKILL LEVEL | mine X Y Z | drag X0 Z0 X1 Z1 | info X Y Z\n"
                    + "context NAME X Y Z [N] | research NAME | researchdialog NAME | build DEC X Z | spawn ITEM COUNT X Z | bill STATION ITEM [COUNT] | items\n"
                    + "node X Y Z | pause | clear NAME\n"
                    + "alerts | alert N | settings | set KEY VALUE | cap ID | save FILE | load FILE | close | start loader|native | quit");
                break;
            case "new":
                GameRoot.NewColony(a.Length > 1 ? ulong.Parse(a[1]) : 1, Dec<BiomeDec>(a.Length > 2 ? a[2] : "TemperateGrassland"), a.Length > 3 ? int.Parse(a[3]) : 64);
                break;
            case "tick":
                Frames((int)Math.Round(double.Parse(a[1], CultureInfo.InvariantCulture) / FrameSeconds));
                Console.WriteLine($"[game] day time {World.Active?.Time.CurrentTime.TotalSeconds ?? 0:0.#} s");
                break;
            case "dev" when a.Length == 1:
                for (int i = 0; i < DevMenu.Commands.Count; i++) Console.WriteLine($"  {i + 1}. [{DevMenu.Commands[i].Category}] {DevMenu.Commands[i].Label}");
                break;
            case "dev":
                var cmd = DevMenu.Commands[int.Parse(a[1]) - 1];
                Console.WriteLine($"[dev] {cmd.Label}");
                cmd.Action();
                break;
            case "colonists":
                foreach (Human h in MapOrSay().GetSpawnedEntities<Human>())
                {
                    var shown = h.Rig?.GetCurrentAttachments() ?? default;
                    Console.WriteLine($"  {h} Mining {h.Skills.GetLevel(SkillDecOf.Mining)} Mechanics {h.Skills.GetLevel(SkillDecOf.Mechanics)}, health {h.Health.CurrentHealth:0}{(h.Health.IsDead ? " (dead)" : "")}; "
                        + $"{h.ActiveTask?.InfoReadoutString ?? "idle"} / {h.ActiveTask?.CurrentToil?.GetType().Name ?? "-"}{(h.ActiveTask?.CurrentAnimation is { } clip ? " (" + clip.DecName + ")" : "")}; holds {shown.HeldTool?.DecName ?? (shown.HeldTool?.Material as StandardMaterial3D)?.AlbedoTexture?.ResourcePath ?? "-"}, carries {shown.HauledItem?.ShortNameOrLabel ?? "-"}");
                }
                break;
            case "node":
                Nodes(At(Tile(a, 1)).Select(e => e.Renderer?.Node).FirstOrDefault(n => n != null) ?? throw new ArgumentException("nothing drawn at " + Tile(a, 1)), "  ");
                break;
            case "pause":
                GameRoot.Paused = !GameRoot.Paused;
                Console.WriteLine(GameRoot.Paused ? "[game] paused" : "[game] running");
                break;
            case "clear":
                Colonist(a[1]).Tasks.Clear();
                Console.WriteLine($"[game] {a[1]}'s tasks cleared");
                break;
            case "skill":
                Colonist(a[1]).Skills.SetLevel(Dec<SkillDec>(a[2]), int.Parse(a[3]));
                Console.WriteLine($"[game] {a[1]} {a[2]} {Colonist(a[1]).Skills.GetLevel(Dec<SkillDec>(a[2]))}");
                break;
            case "mine":
                Entity target = At(Tile(a, 1)).FirstOrDefault(e => e.HasComponent<MineableComp>()) ?? throw new ArgumentException("nothing mineable at " + Tile(a, 1));
                target.Order = OrderDecOf.Mine;
                Console.WriteLine($"[order] Mine on {target}");
                break;
            case "drag":
                if (Mouse.Mode is not MouseModeDrag drag) throw new InvalidOperationException("the mouse mode is no drag tool");
                Console.WriteLine($"[mouse] dragged over {drag.Drag(MapOrSay(), int.Parse(a[1]), int.Parse(a[2]), int.Parse(a[3]), int.Parse(a[4]))} tile(s)");
                break;
            case "info":
                var panel = new Control { Name = "InfoPanel" };
                Entity thing = Thing(Tile(a, 1));
                thing.MakeInfoReadout(panel);
                Labels(panel);
                panel.QueueFree();
                break;
            case "context":
                Human who = Colonist(a[1]);
                Entity on = Thing(Tile(a, 2));
                var buttons = Database<TaskDec>.List.Where(d => d.TaskWorker != null).SelectMany(d => d.TaskWorker.GetContextActionsFor(who, on)).ToList();
                Console.WriteLine(buttons.Count == 0 ? $"  (no actions for {who.ShortNameOrLabel} on {on})" : string.Join("\n", buttons.Select(b => "  " + b.Label)));
                if (a.Length > 5) { buttons[int.Parse(a[5]) - 1].OnClick(); Console.WriteLine("[context] clicked " + buttons[int.Parse(a[5]) - 1].Label); }
                break;
            case "research":
                World.Active.ResearchManager.SetGoal(Dec<ResearchItemDec>(a[1]));
                Console.WriteLine($"[research] goal {a[1]}, researching {World.Active.ResearchManager.ActiveResearch?.DecName ?? "nothing"}");
                break;
            case "researchdialog":
                ResearchDialog dialog = ResearchDialog.Open();
                typeof(ResearchDialog).GetMethod("OnSelectResearch", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dialog, new object[] { Dec<ResearchItemDec>(a[1]) });
                Labels(dialog);
                dialog.QueueFree();
                break;
            case "build":
                Entity built = Dec<EntityDec>(a[1]).MakeEntity();
                built.Faction = FactionDecOf.Player;
                built.Spawn(MapOrSay(), Ground(int.Parse(a[2]), int.Parse(a[3])), Vector3.Zero);
                Console.WriteLine($"[build] {built}");
                break;
            case "spawn":
                var item = (Item)Dec<ItemDec>(a[1]).MakeEntity();
                item.StackCount = int.Parse(a[2]);
                Vector3 where = Ground(int.Parse(a[3]), int.Parse(a[4]));
                var shelf = At(where.ToMapSpace()).OfType<StorageContainer>().FirstOrDefault();
                item.Spawn(MapOrSay(), where, Vector3.Zero);
                if (shelf != null) shelf.Store(item);
                Console.WriteLine($"[spawn] {item.ShortNameOrLabel} at {where.ToMapSpace()}{(shelf != null ? " in " + shelf.ShortNameOrLabel : "")}");
                break;
            case "bill":
                CraftingStation station = MapOrSay().GetSpawnedEntities<CraftingStation>().FirstOrDefault(s => s.Dec.DecName == a[1]) ?? throw new ArgumentException("no built " + a[1]);
                ItemDec output = Dec<ItemDec>(a[2]);
                if (station.StationDec.Craftables?.Contains(output) != true || output.Recipe == null) throw new ArgumentException($"{a[1]} does not make {a[2]}");
                station.AddBill(output, a.Length > 3 ? int.Parse(a[3]) : 1);
                Console.WriteLine($"[bill] {output.Recipe.Label} at {station}");
                break;
            case "items":
                Map map = MapOrSay();
                foreach (Item i in map.GetSpawnedEntities<Item>()) Console.WriteLine($"  {i.ShortNameOrLabel} at {i.PositionWorld.ToMapSpace()}");
                foreach (StorageContainer s in map.GetSpawnedEntities<StorageContainer>())
                    foreach (Item i in s.GetContents()) Console.WriteLine($"  {i.ShortNameOrLabel} in {s}");
                foreach (CraftingStation s in map.GetSpawnedEntities<CraftingStation>())
                    foreach (Item i in s.Deposited) Console.WriteLine($"  {i.ShortNameOrLabel} loaded in {s}");
                foreach (Human h in map.GetSpawnedEntities<Human>().Where(h => h.Haul.HauledItem != null)) Console.WriteLine($"  {h.Haul.HauledItem.ShortNameOrLabel} carried by {h.ShortNameOrLabel}");
                break;
            case "alerts":
                var shownAlerts = Database<AlertDec>.List.Where(d => d.Worker?.ShouldDisplay() == true).ToList();
                Console.WriteLine(shownAlerts.Count == 0 ? "  (no alerts)" : string.Join("\n", shownAlerts.Select((d, i) => $"  {i + 1}. {d.Label}")));
                break;
            case "alert":
                Database<AlertDec>.List.Where(d => d.Worker?.ShouldDisplay() == true).ElementAt(int.Parse(a[1]) - 1).Worker.OnClick();
                break;
            case "settings":
            case "set":
            case "cap":
                if (!Loader) throw new InvalidOperationException("the mod loader is not running");
                LoaderBridge.Run(a);
                break;
            case "save": GameRoot.Save(a[1]); break;
            case "load": GameRoot.Load(a[1]); break;
            case "close": GameRoot.CloseWorld(); break;
            case "start" when a.Length > 1 && a[1] == "native": ApplyAll(); break;
            case "start" when a.Length > 1 && a[1] == "loader":
                if (!Loader) throw new InvalidOperationException("the mod loader is not running");
                LoaderBridge.Start(ModType("AshMining.MiningMod"));
                break;
            default:
                Console.WriteLine("unknown command (try help): " + a[0]);
                break;
        }
    }
}
