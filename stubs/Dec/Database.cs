// Stand-in for the Dec library: the Dec base class, the dec database and the type lookups the parser and recorder share.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Dec;

public abstract class Dec
{
    public string DecName;
}

public static class Database
{
    private static readonly List<Dec> all = new();
    private static readonly Dictionary<string, List<Dec>> byName = new();
    internal static int Version;

    public static IReadOnlyList<Dec> All => all;

    internal static bool Add(Dec dec)
    {
        if (!byName.TryGetValue(dec.DecName, out var named)) byName[dec.DecName] = named = new List<Dec>();
        if (named.Any(d => d.GetType() == dec.GetType())) return false;
        named.Add(dec);
        all.Add(dec);
        Version++;
        return true;
    }

    internal static Dec Get(Type type, string name) =>
        name != null && byName.TryGetValue(name, out var named) ? named.FirstOrDefault(type.IsInstanceOfType) : null;
}

public static class Database<T> where T : Dec
{
    private static T[] list;
    private static int version = -1;

    public static T Get(string name) => (T)Database.Get(typeof(T), name);

    public static T[] List
    {
        get
        {
            if (version != Database.Version) (list, version) = (Database.All.OfType<T>().ToArray(), Database.Version);
            return list;
        }
    }
}

internal static class TypeIndex
{
    private static Type[] types;
    private static int assemblies;
    private static readonly Dictionary<(string, Type), Type> found = new();

    // A type assignable to baseType, named by full or simple name.
    public static Type Find(string name, Type baseType)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var asms = AppDomain.CurrentDomain.GetAssemblies();
        if (types == null || asms.Length != assemblies)
        {
            types = asms.SelectMany(Types).Where(t => !t.IsGenericTypeDefinition).ToArray();
            assemblies = asms.Length;
            found.Clear();
        }
        if (found.TryGetValue((name, baseType), out var hit)) return hit;
        var matches = types.Where(baseType.IsAssignableFrom).ToList();
        return found[(name, baseType)] = matches.FirstOrDefault(t => t.FullName == name) ?? matches.FirstOrDefault(t => t.Name == name);
    }

    private static Type[] Types(Assembly asm)
    {
        try { return asm.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        catch (Exception) { return Type.EmptyTypes; }
    }

    // Parameterless constructor, public or not; a type without one is made blank.
    public static object New(Type t)
    {
        if (t.IsValueType) return Activator.CreateInstance(t);
        var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
    }

    // The concrete collection made for a declared List/HashSet/Dictionary type (or their interfaces), else null.
    public static Type Collection(Type t, out Type[] args, out bool dictionary)
    {
        args = null;
        dictionary = false;
        if (!t.IsGenericType) return null;
        var def = t.GetGenericTypeDefinition();
        args = t.GetGenericArguments();
        if (def == typeof(Dictionary<,>) || def == typeof(IDictionary<,>) || def == typeof(IReadOnlyDictionary<,>))
        {
            dictionary = true;
            return typeof(Dictionary<,>).MakeGenericType(args);
        }
        if (def == typeof(HashSet<>) || def == typeof(ISet<>)) return typeof(HashSet<>).MakeGenericType(args);
        if (def == typeof(List<>) || def == typeof(IList<>) || def == typeof(ICollection<>) || def == typeof(IEnumerable<>)
            || def == typeof(IReadOnlyList<>) || def == typeof(IReadOnlyCollection<>)) return typeof(List<>).MakeGenericType(args);
        return null;
    }
}
