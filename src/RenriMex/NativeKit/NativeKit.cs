using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit;

/// <summary>
/// Names a game method or property accessor for the class it decorates to patch.
/// <c>Type</c> and <c>Member</c> name the type and its member; <c>Args</c> narrows an
/// overloaded method and may stay null.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class GamePatchAttribute : Attribute
{
    /// <summary>The type the member belongs to.</summary>
    public Type Type { get; }

    /// <summary>The method or property name.</summary>
    public string Member { get; }

    /// <summary>The argument types to narrow an overloaded method to; null when not narrowed.</summary>
    public Type[] Args { get; }

    /// <summary>What kind of member it is.</summary>
    public GamePatchKind Kind { get; }

    public GamePatchAttribute() { }
    public GamePatchAttribute(Type type, string member) : this(type, member, null, GamePatchKind.Method) { }
    public GamePatchAttribute(Type type, string member, Type[] args) : this(type, member, args, GamePatchKind.Method) { }
    public GamePatchAttribute(Type type, string member, GamePatchKind kind) : this(type, member, null, kind) { }

    public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
    {
        Type = type;
        Member = member;
        Args = args;
        Kind = kind;
    }
}

/// <summary>Patches through the loader's own Harmony, reached by reflection.</summary>
internal sealed class LoaderCopy
{
    private readonly object _harmony;   // loader's Harmony(id)
    private readonly Type _method;      // loader's HarmonyMethod
    private readonly MethodInfo _patch; // loader's Patch(original, prefix, postfix, ...)

    private LoaderCopy(object harmony, Type method, MethodInfo patch)
    {
        _harmony = harmony;
        _method = method;
        _patch = patch;
    }

    internal static LoaderCopy TryCreate(string id)
    {
        try
        {
            // The loader's Harmony is a separate assembly, so its types are found by name; this
            // mod's own HarmonyLib types can't be handed to it.
            var harmonyAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "AshHarmony");
            var harmonyType = harmonyAssembly?.GetType("HarmonyLib.Harmony", false);
            var methodType = harmonyAssembly?.GetType("HarmonyLib.HarmonyMethod", false);
            // No loader copy, or the loader's Harmony is this mod's own one.
            if (harmonyType == null || methodType == null || harmonyType == typeof(Harmony)) return null;
            // The Patch overload taking the original method, then the patch methods.
            var patch = harmonyType.GetMethods().FirstOrDefault(m =>
                m.Name == "Patch" && m.GetParameters().Length >= 5 &&
                m.GetParameters()[0].ParameterType == typeof(MethodBase));
            if (patch == null) return null;
            // The loader's Harmony is created with this id, so its patches are filed under that
            // id.
            return new LoaderCopy(Activator.CreateInstance(harmonyType, [id]), methodType, patch);
        }
        catch
        {
            return null;
        }
    }

    internal void Patch(MethodBase original, MethodInfo[] methods)
    {
        // Parameters after the four patch slots stay null.
        var args = new object[_patch.GetParameters().Length];
        args[0] = original;
        // methods must hold at least four entries; each slot after the original takes the one at
        // the same position, null left null, and every non-null one is wrapped in the loader's
        // HarmonyMethod.
        for (int i = 0; i < 4; i++)
            args[i + 1] = methods[i] != null ? Activator.CreateInstance(_method, [methods[i]]) : null;
        try
        {
            _patch.Invoke(_harmony, args);
        }
        catch (TargetInvocationException tie)
        {
            // Callers see the patch's own exception, not the reflection wrapper.
            throw tie.InnerException ?? tie;
        }
    }

    /// <summary>
    /// Whether the method's return or parameter types mention a type from this mod's own
    /// Harmony assembly, also as an element or generic argument.
    /// </summary>
    internal static bool TouchesOwnHarmony(MethodInfo m)
    {
        if (m == null) return false;
        var own = typeof(Harmony).Assembly;
        // Walks arrays, pointers and generic arguments, so a List<HarmonyMethod> or Harmony[]
        // parameter also counts.
        bool Mentions(Type t)
        {
            if (t == null) return false;
            if (t.HasElementType) return Mentions(t.GetElementType());
            if (t.IsGenericType && t.GetGenericArguments().Any(Mentions)) return true;
            return t.Assembly == own;
        }
        return Mentions(m.ReturnType) || m.GetParameters().Any(p => Mentions(p.ParameterType));
    }
}

/// <summary>A patch that failed, with its cause as the inner exception.</summary>
internal sealed class GamePatchException : Exception
{
    public GamePatchException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Checks that the mod loader is running and, when it isn't, tells the player once on the
/// main menu, naming every mod that turned itself off.
/// </summary>
public static class LoaderRequired
{
    private const string Key = "renrimex.nativekit.loaderRequired";

    /// <summary>
    /// Whether the loader and its Harmony are loaded. Replaceable.
    /// </summary>
    public static Func<bool> Probe = () =>
    {
        var live = new HashSet<string>(
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name ?? ""));
        return live.Contains("AshLoader") && live.Contains("AshHarmony");
    };

    /// <summary>
    /// Arms the main-menu notice. Replaceable.
    /// </summary>
    public static Action<List<string>, Action<string>> Armer = Arm;

    /// <summary>
    /// Mods that deferred this process, held for the main-menu notice.
    /// </summary>
    private static Godot.SceneTree _tree;
    private static List<string> _names;
    private static Action<string> _log;

    /// <summary>
    /// Call before the mod does anything else. Returns false when the loader is not
    /// running; a probe that throws counts as not running. The first mod to defer in the
    /// process arms the notice.
    /// </summary>
    public static bool Check(string modName, Action<string> log)
    {
        bool healthy;
        // A probe that throws counts as not running.
        try { healthy = Probe(); }
        catch { healthy = false; }
        if (healthy) return true;

        List<string> names;
        var first = false;
        // The list lives in AppDomain data, not a static, so every caller using Key in the process
        // shares one list; the lock object is just as reachable by all of them.
        lock (typeof(AppDomain))
        {
            names = AppDomain.CurrentDomain.GetData(Key) as List<string>;
            first = names == null;
            if (first) { names = []; AppDomain.CurrentDomain.SetData(Key, names); }
            // A mod that checks twice is still named once.
            if (!names.Contains(modName)) names.Add(modName);
        }
        log?.Invoke($"{modName} needs the RenriMex Mod Loader, which is not running: not started this session.");
        // Runs outside the lock and only for the first mod to defer; names added later still reach
        // the notice, since it reads the shared list when the menu opens.
        if (first) Armer(names, log);
        return false;
    }

    /// <summary>
    /// The notice's text. One name reads "A needs ...", more read "A, B and C need ...".
    /// </summary>
    public static (string Title, string Message) Notice(IReadOnlyList<string> names)
    {
        // names must not be empty: with none, names[names.Count - 1] throws. ["A", "B", "C"] gives
        // "A, B and C".
        var who = names.Count == 1 ? names[0]
            : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        var plural = names.Count == 1 ? "needs" : "need";
        var pronoun = names.Count == 1 ? "it is" : "they are";
        return ("RenriMex Mod Loader required",
            $"{who} {plural} the RenriMex Mod Loader, which is not running, so {pronoun} off for this session.\n\n" +
            "Install it with the RenriMex Hub from modhub.example. After a game update, open the Hub to re-apply it.");
    }

    private static void Arm(List<string> names, Action<string> log)
    {
        try
        {
            _names = names;
            _log = log;
            // Without a SceneTree there is no per-frame hook, so no notice.
            _tree = Godot.Engine.GetMainLoop() as Godot.SceneTree;
            if (_tree == null) { log?.Invoke("no scene tree: the loader notice can't be shown."); return; }
            _tree.ProcessFrame += OnFrame;
        }
        catch (Exception ex) { log?.Invoke($"the loader notice could not be armed: {ex.Message}"); }
    }

    private static void OnFrame()
    {
        // Checked each frame until the main menu is open.
        if (!Ascent.UI.MainMenu.IsOpen) return;
        // Unhooked before showing, so the notice appears once even if the dialog throws.
        _tree.ProcessFrame -= OnFrame;
        List<string> names;
        // Copied under the lock because other mods may still be adding names.
        lock (typeof(AppDomain)) names = _names.ToList();
        var (title, message) = Notice(names);
        try { Ascent.UI.DialogMaker.MakeTextBoxWithConfirm(title, message, () => { }); }
        catch (Exception ex) { _log?.Invoke($"the loader notice could not be shown: {ex.Message}"); }
        // Also printed to the game's log.
        try { Godot.GD.Print("[RenriMex] " + title + ": " + message.Replace("\n", " ")); } catch { }
    }
}
