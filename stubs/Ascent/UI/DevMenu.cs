// Stand-in for the game's (Ascent) dev menu: commands grouped by category, run by the player from the dev console.
using System;
using System.Collections.Generic;
using Godot;

namespace Ascent.UI;

public class DevMenu : Node
{
    private static Node Console;
    private static readonly List<(string Category, string Label, Action Action)> _commands = new();

    public static IReadOnlyList<(string Category, string Label, Action Action)> Commands => _commands;

    public static void AddCommand(string category, string label, Action action) => _commands.Add((category, label, action));

    /// <summary>The dev console's node, made with the game's UI.</summary>
    internal static void Make(Node root)
    {
        Console = new Control { Name = "DevConsole", Visible = false };
        root.AddChild(Console);
    }
}
