// Stand-in for the RenriMex Mod Loader (AshLoader): the broker, publishing the capabilities mods offer as "owner.name@version".
using System;
using System.Collections.Generic;

namespace AshLoader;

public static partial class Loader
{
    private sealed class Published
    {
        public string Id;
        public Func<object> Get;
        public object Value;
        public Func<object, bool> Valid;
        public Func<object, double> ToNumber;
        public double Min, Max;
        public int Every, Count;
        public bool Refusing;
        public Action<string> Log;
    }

    private static readonly Dictionary<string, Published> Capabilities = new();

    /// <summary>The capability's published value (its fallback until a valid one was read), read afresh; null for an unknown id.</summary>
    public static object Capability(string id)
    {
        if (!Capabilities.TryGetValue(id, out var c)) return null;
        Refresh(c);
        return c.Value;
    }

    /// <summary>Reads the value; one the validator refuses, or whose number is outside min..max (NaN: no bound), is not published.</summary>
    private static void Refresh(Published c)
    {
        bool ok;
        object v = null;
        try
        {
            v = c.Get();
            double n = c.ToNumber?.Invoke(v) ?? 0;
            ok = (c.Valid == null || c.Valid(v)) && !double.IsNaN(n) && !(n < c.Min) && !(n > c.Max);
        }
        catch
        {
            ok = false;
        }
        if (ok) c.Value = v;
        else if (!c.Refusing) c.Log($"{c.Id}: a value was refused; the broker keeps the last one published.");
        c.Refusing = !ok;
    }
}
