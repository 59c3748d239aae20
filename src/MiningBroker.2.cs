using System;
using RenriMex.NativeKit;

namespace AshMining;

/// <summary>
/// Publishes what Deep Veins produces to the mod broker: the Steel mined over a trailing window
/// of game-days, averaged per game-day.
/// </summary>
internal static class MiningBroker
{
    internal const string Owner = "renrimex.mining";
    internal const string Name = "production";
    internal const int Version = 1;
    internal static string Id => $"{Owner}.{Name}@{Version}";

    private const int RefreshTicks = 300;

    public static void Install(IModHost host)
    {
        host.PublishCapability(Owner, Name, Version, delegate
        {
            // Computed from the world clock on each call, so the window is pruned at that moment;
            // 0 when no world is active.
            return (float)MiningState.ProductionPerDay(MiningState.NowSeconds());
        }, 0f, delegate (float v)
        {
            // Only finite values of zero or more are accepted.
            return v >= 0f && !float.IsNaN(v) && !float.IsInfinity(v);
        }, $"Steel per game-day (trailing {MiningState.WindowDays:0.#} game-days)",
           v => v, 0, double.NaN, RefreshTicks);

        MiningMod.Log($"[broker] registered {Id} — Steel per game-day, trailing " +
                      $"{MiningState.WindowDays:0.#} days.");
    }
}
