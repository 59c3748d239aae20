// Stand-in for the game's (Ascent) root: boots the game (decs, UI), runs its frames, starts, saves, loads and closes colonies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent.Engine;

public static class GameRoot
{
    public static Node3D MainNode { get; private set; }
    private static SceneTree Tree => (SceneTree)Godot.Engine.GetMainLoop();

    /// <summary>Sets up the scene, lets mods in (loadMods), loads the base game's and the mods' decs, then opens the main menu.</summary>
    public static void Boot(string baseDecs, Action loadMods)
    {
        Node root = Tree.Root;
        MainNode = new Node3D { Name = "World" };
        root.AddChild(MainNode);
        DialogMaker.DialogRootNode = new CanvasLayer { Name = "Dialogs" };
        root.AddChild(DialogMaker.DialogRootNode);
        DevMenu.Make(root);
        loadMods?.Invoke();
        var parser = new Parser();
        parser.AddDirectory(baseDecs);
        foreach (string mod in ModHooks.ModFolders) parser.AddDirectory(Path.Combine(mod, "Decs"));
        parser.Finish();
        ArchitectUtility.InitializeDecs();
        MainMenu.Show(root);
    }

    /// <summary>While paused, a frame runs the scene tree only: the clock, the mods' hooks and the entities stand still.</summary>
    public static bool Paused;

    /// <summary>One frame: the clock, the scene tree, the mods' hooks, every entity (agents with a queued task first, before anyone else looks for work), deferred spawns, then dirty renderers.</summary>
    public static void Frame(double delta)
    {
        World world = World.Active;
        if (!Paused) world?.Time.Advance(delta);
        Tree.RunFrame(delta);
        if (Paused) return;
        ModHooks.RaiseFrame(delta);
        Map map = World.Active?.ActiveMap;
        if (map == null) { EntitySpawner.Flush(); return; }
        foreach (Entity e in map.All.OrderByDescending(e => e is Agent a && a.Tasks.Pending).ToList())
            if (!e.IsDestroyed) e.Update(delta);
        EntitySpawner.Flush();
        foreach (Entity e in map.All.ToList())
            if (e.Renderer?.IsDirty == true) e.Renderer.Refresh();
    }

    public static void NewColony(ulong seed, BiomeDec biome, int size)
    {
        CloseWorld();
        var world = new World();
        World.Active = world;
        Map map = new MapGenerator(seed, biome, new Vector3I(size, 8, size)).Generate();
        world.HomeMap = world.ActiveMap = map;
        var human = Database<HumanDec>.List.FirstOrDefault();
        var skills = new[] { ("Ada", 6, 2), ("Bram", 3, 6), ("Cyra", 1, 1) };
        for (int i = 0; i < skills.Length && human != null; i++)
        {
            var h = (Human)human.MakeEntity();
            h.Name = skills[i].Item1;
            h.Faction = FactionDecOf.Player;
            h.Skills.SetLevel(SkillDecOf.Mining, skills[i].Item2);
            h.Skills.SetLevel(SkillDecOf.Mechanics, skills[i].Item3);
            Vector3I at = FreeTileNear(map, size / 2 + i, size / 2);
            h.Spawn(map, at.ToWorldSpace(), Vector3.Zero);
        }
        MainMenu.Hide();
        GD.Print($"[game] new colony: seed {seed}, {biome.Label}, {size}x{size}; colonists {string.Join(", ", map.GetSpawnedEntities<Human>().Select(h => h.ToString()))}");
    }

    private static Vector3I FreeTileNear(Map map, int x0, int z0)
    {
        for (int r = 0; r < map.Data.Bounds.X; r++)
            for (int x = x0 - r; x <= x0 + r; x++)
                for (int z = z0 - r; z <= z0 + r; z++)
                {
                    int h = map.GetTerrainHeightAtPosition(x, z);
                    var p = new Vector3I(x, h, z);
                    if (h >= 0 && !map.Blocked(p) && !map.GetTileAt(p).EntitiesOnTile.Any()) return p;
                }
        return new Vector3I(x0, 0, z0);
    }

    public static void Save(string path)
    {
        File.WriteAllText(path, Recorder.Write(new SaveFile { World = World.Active, ModData = ModHooks.CollectSaveData() }));
        GD.Print("[game] saved to " + path);
    }

    public static void Load(string path)
    {
        var file = Recorder.Read<SaveFile>(File.ReadAllText(path));
        CloseWorld();
        World.Active = file.World;
        file.World.HomeMap.AfterLoad();
        MainMenu.Hide();
        ModHooks.RaiseLoaded(file.ModData ?? new Dictionary<string, string>());
        GD.Print($"[game] loaded {path}: {file.World.HomeMap.Data.Biome?.Label} map, colonists {string.Join(", ", file.World.HomeMap.GetSpawnedEntities<Human>().Select(h => h.ToString()))}");
    }

    /// <summary>Closes the world, if any, back to the main menu.</summary>
    public static void CloseWorld()
    {
        if (World.Active == null) return;
        ModHooks.RaiseWorldClosed();
        foreach (Node n in MainNode.GetChildren()) n.QueueFree();
        ReservationManager.Clear();
        EntitySpawner.Clear();
        Selection.Clear();
        World.Active = null;
        MainMenu.Show(Tree.Root);
    }

    private class SaveFile : IRecordable
    {
        public World World;
        public Dictionary<string, string> ModData;

        public void Record(Recorder recorder)
        {
            recorder.Record(ref World, "World");
            recorder.Record(ref ModData, "ModData");
        }
    }
}
