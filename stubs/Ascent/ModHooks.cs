// Stand-in for the game's modding surface (Ascent.ModHooks): the mod folders and the events the mod loader hooks into.
using System;
using System.Collections.Generic;

namespace Ascent;

public static class ModHooks
{
    public static readonly List<string> ModFolders = new();
    public static event Action<double> Frame;
    public static event Action WorldClosed;
    public static event Action<Dictionary<string, string>> Saving;
    public static event Action<Dictionary<string, string>> Loaded;

    public static void RaiseFrame(double delta) => Frame?.Invoke(delta);

    public static void RaiseWorldClosed() => WorldClosed?.Invoke();

    public static Dictionary<string, string> CollectSaveData()
    {
        var data = new Dictionary<string, string>();
        Saving?.Invoke(data);
        return data;
    }

    public static void RaiseLoaded(Dictionary<string, string> data) => Loaded?.Invoke(data ?? new Dictionary<string, string>());
}
