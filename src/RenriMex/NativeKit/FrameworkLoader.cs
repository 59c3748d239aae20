using System;
using System.Linq;
using System.Reflection;
using RenriMex.NativeKit;

namespace RenriMex.NativeKit;

/// <summary>
/// Applies patches through the separate Harmony copy the loader has put into the process (the
/// <c>AshHarmony</c> assembly). That copy is reached through <c>System.Reflection</c> only, so this
/// code holds no compiled reference to any of its types.
/// </summary>
internal sealed class LoaderCopy
{
    /// <summary>
    /// Harmony instance from the loader's copy, created with the id; typed as object because its
    /// type is only known at run time.
    /// </summary>
    private readonly object _harmony;
    private readonly Type _method;
    private readonly MethodInfo _patch;

    private LoaderCopy(object harmony, Type method, MethodInfo patch)
    {
        _harmony = harmony;
        _method = method;
        _patch = patch;
    }

    /// <summary>
    /// Binds to the loader's Harmony copy, or returns null when it is not loaded, is the same
    /// Harmony this assembly was compiled against, has no suitable <c>Patch</c> overload, or
    /// anything else fails. Never throws.
    /// </summary>
    internal static LoaderCopy TryCreate(string id)
    {
        try
        {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "AshHarmony");
            Type harmony = assembly?.GetType("HarmonyLib.Harmony");
            Type method = assembly?.GetType("HarmonyLib.HarmonyMethod");
            // A type equal to the compiled-against Harmony means no separate copy is loaded, so
            // there is nothing to bind through.
            if (harmony == null || method == null || harmony == typeof(global::HarmonyLib.Harmony))
                return null;

            // The first public overload taking a MethodBase first and at least four more
            // parameters; only positions 0 to 4 are filled by Patch.
            MethodInfo patch = harmony.GetMethods()
                .FirstOrDefault(m => m.Name == "Patch"
                    && m.GetParameters().Length >= 5
                    && m.GetParameters()[0].ParameterType == typeof(MethodBase));
            if (patch == null)
                return null;

            return new LoaderCopy(Activator.CreateInstance(harmony, id), method, patch);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Calls <c>Patch</c> positionally: the original first, then the four phase methods in the
    /// order given, each wrapped in the copy's <c>HarmonyMethod</c>. A phase with no method passes
    /// <c>null</c>.
    /// </summary>
    internal void Patch(MethodBase original, MethodInfo[] methods)
    {
        // Sized to the chosen overload, so any parameters beyond the fifth stay null.
        object[] args = new object[_patch.GetParameters().Length];
        args[0] = original;
        // methods needs at least four entries; entry i goes to parameter i + 1.
        for (int i = 0; i < 4; i++)
            args[i + 1] = methods[i] == null ? null : Activator.CreateInstance(_method, methods[i]);

        try
        {
            _patch.Invoke(_harmony, args);
        }
        catch (TargetInvocationException e)
        {
            // Unwrap, so the caller sees Harmony's own reason.
            throw e.InnerException ?? e;
        }
    }

    /// <summary>
    /// True when the method's return type or any parameter type comes from the Harmony assembly
    /// this code was compiled against — directly, through an element type (ref, pointer, array),
    /// or through a generic argument.
    /// </summary>
    internal static bool TouchesOwnHarmony(MethodInfo m)
    {
        if (m == null) return false;
        Assembly own = typeof(HarmonyLib.Harmony).Assembly;
        return Reaches(m.ReturnType) || m.GetParameters().Any(p => Reaches(p.ParameterType));

        bool Reaches(Type t)
        {
            if (t == null) return false;
            // A ref HarmonyMethod parameter, for example, is checked through its element type
            // HarmonyMethod.
            if (t.HasElementType) return Reaches(t.GetElementType());        // ref / pointer / array
            // A List<HarmonyMethod> counts through its generic argument even though List itself is
            // from another assembly.
            if (t.IsGenericType && t.GetGenericArguments().Any(Reaches)) return true;
            return t.Assembly == own;
        }
    }
}

/// <summary>
/// An exception for a game patch that failed, wrapping its cause.
/// </summary>
internal sealed class GamePatchException : Exception
{
    public GamePatchException(string message, Exception inner) : base(message, inner) { }
}
