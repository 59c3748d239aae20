// Stand-in for the game (Ascent): finds a class named in data, in the game or in any loaded mod.
using System;
using System.Linq;

namespace Ascent.Engine;

public static class GameTypes
{
    public static Type Find(string name) =>
        string.IsNullOrEmpty(name) ? null : AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
            .SelectMany(t => t).FirstOrDefault(t => t.Name == name || t.FullName == name);
}
