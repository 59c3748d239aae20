using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit;

/// <summary>What a <see cref="GamePatchAttribute"/> names: a method (the default), a constructor, or a property's getter or setter.</summary>
public enum GamePatchKind
{
    Method,
    Constructor,
    Getter,
    Setter,
}

/// <summary>Applies the <c>[GamePatch]</c> classes of an assembly.</summary>
public static class GamePatches
{
    private static readonly string[] Phases = ["Prefix", "Postfix", "Transpiler", "Finalizer"];

    /// <summary>
    /// Each class carrying <c>[GamePatch]</c> has its static Prefix, Postfix, Transpiler and
    /// Finalizer applied to every member its attributes name: through the loader's Harmony when it
    /// is loaded and no patch method uses this mod's own Harmony types, else through
    /// <paramref name="harmony"/>. The first failure throws <see cref="GamePatchException"/>.
    /// </summary>
    public static void Apply(Harmony harmony, Assembly assembly)
    {
        var copy = LoaderCopy.TryCreate(harmony.Id);
        int applied = 0, throughLoader = 0;
        foreach (var type in assembly.GetTypes())
        {
            foreach (var target in type.GetCustomAttributes<GamePatchAttribute>(false))
            {
                try
                {
                    // Declared on the patch class itself, any visibility; a phase it lacks stays null.
                    var methods = Phases.Select(n => type.GetMethod(n,
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)).ToArray();
                    if (methods.All(m => m == null))
                        throw new MissingMethodException("the class has no Prefix, Postfix, Transpiler or Finalizer");
                    var original = Find(target)
                        ?? throw new MissingMemberException("no such member declared on " + target.Type?.FullName);
                    if (copy != null && !methods.Any(LoaderCopy.TouchesOwnHarmony))
                    {
                        copy.Patch(original, methods);
                        throughLoader++;
                    }
                    else
                    {
                        harmony.Patch(original, Wrap(methods[0]), Wrap(methods[1]), Wrap(methods[2]), Wrap(methods[3]));
                    }
                    applied++;
                }
                catch (Exception e)
                {
                    throw new GamePatchException($"{type.Name}: cannot patch {Describe(target)}: {e.Message}", e);
                }
            }
        }
        try { Godot.GD.Print($"[RenriMex] {harmony.Id}: {applied} game patch(es) applied, {throughLoader} through the loader's Harmony."); }
        catch { }
    }

    /// <summary>The member the attribute names, declared on that very type; null when there is none.</summary>
    private static MethodBase Find(GamePatchAttribute a)
    {
        if (a.Type == null) return null;
        if (a.Kind == GamePatchKind.Constructor || string.IsNullOrEmpty(a.Member))
            return AccessTools.DeclaredConstructor(a.Type, a.Args);
        return a.Kind switch
        {
            GamePatchKind.Getter => AccessTools.DeclaredPropertyGetter(a.Type, a.Member),
            GamePatchKind.Setter => AccessTools.DeclaredPropertySetter(a.Type, a.Member),
            _ => AccessTools.DeclaredMethod(a.Type, a.Member, a.Args),
        };
    }

    private static HarmonyMethod Wrap(MethodInfo m) => m == null ? null : new HarmonyMethod(m);

    /// <summary>Reads e.g. "ToilMine.ctor(Agent, Entity)" or "Task.get_IsInterruptible".</summary>
    private static string Describe(GamePatchAttribute a)
    {
        var member = a.Kind == GamePatchKind.Constructor || string.IsNullOrEmpty(a.Member) ? "ctor"
            : a.Kind == GamePatchKind.Getter ? "get_" + a.Member
            : a.Kind == GamePatchKind.Setter ? "set_" + a.Member
            : a.Member;
        var args = a.Args == null ? "" : "(" + string.Join(", ", a.Args.Select(t => t?.Name)) + ")";
        return (a.Type?.Name ?? "(no type)") + "." + member + args;
    }
}
