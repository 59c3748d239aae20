using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using RenriMex.NativeKit;
using HarmonyLib;

namespace RenriMex.NativeKit;

/// <summary>
/// Marks a patch class with the game member it targets: the declaring type, the member's name,
/// optional parameter types to pick an overload, and the kind of member.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class GamePatchAttribute : Attribute
{
    public Type Type { get; }
    public string Member { get; }
    public Type[] Args { get; }
    public GamePatchKind Kind { get; }

    /// <summary>
    /// Leaves Type, Member and Args null and Kind at the enum's zero value.
    /// </summary>
    public GamePatchAttribute() { }

    /// <summary>
    /// Kind defaults to Method, and a null Args leaves the overload unspecified.
    /// </summary>
    public GamePatchAttribute(Type type, string member)
        : this(type, member, null, GamePatchKind.Method) { }

    public GamePatchAttribute(Type type, string member, Type[] args)
        : this(type, member, args, GamePatchKind.Method) { }

    public GamePatchAttribute(Type type, string member, GamePatchKind kind)
        : this(type, member, null, kind) { }

    public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
    {
        Type = type;
        Member = member;
        Args = args;
        Kind = kind;
    }
}
