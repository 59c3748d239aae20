using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RenriMex.NativeKit;

namespace AshMining;

/// <summary>
/// The running tally of Deep Veins's own production, for the
/// settings descriptions and the reports.
///
/// <para>Production is derived, not counted at a point. Each mined unit is timestamped and
/// pushed into a window anchored to the world's own clock; production is what that window
/// holds per day.</para>
/// </summary>
internal static class MiningState
{
    /// <summary>Version of the save blob written by <see cref="Save"/>.</summary>
    public const int BlobVersion = 2;

    // ── Totals ────────────────────────────────────────────────────────────────────
    internal static long TotalOreProduced;

    /// <summary>Seconds in one game-day.</summary>
    internal const double DaySeconds = 86400;

    /// <summary>The averaging window. Pruned against the game clock on every read, so the value
    /// needs no ticker of its own.</summary>
    internal const double WindowDays = 3.0;

    /// <summary>
    /// Past this many events the earliest are dropped, so the average then covers only the latest
    /// 512.
    /// </summary>
    private const int MaxEvents = 512;

    internal static void RecordMined(int amount, double nowSeconds)
    {
        // Zero and negative amounts are ignored and never enter the window.
        if (amount <= 0)
            return;
        _window.Add((nowSeconds, amount));
        // Trims from the front, where the earliest recorded events sit.
        if (_window.Count > MaxEvents)
            _window.RemoveRange(0, _window.Count - MaxEvents);
        Prune(nowSeconds);
    }

    /// <summary>Steel produced per game-day over the trailing window, up to now.</summary>
    internal static double ProductionPerDay(double nowSeconds)
    {
        Prune(nowSeconds);
        if (_window.Count == 0)
            return 0;
        // A long sum: 512 events of at most int.MaxValue each cannot overflow it.
        long total = 0;
        foreach ((double _, int amount) in _window)
            total += amount;
        // Divides by the whole window, not elapsed time: 300 Steel mined in the last day reads as
        // 100 per game-day.
        return total / WindowDays;
    }

    /// <summary>
    /// The world's clock in seconds; 0 when no world is active or it cannot be read.
    /// </summary>
    internal static double NowSeconds()
    {
        try { return Ascent.Worlds.World.Active?.Time?.CurrentTime.TotalSeconds ?? 0; }
        catch { return 0; }
    }

    private static void Prune(double nowSeconds)
    {
        // With now at 300000 s the cutoff is 300000 − 259200 = 40800 s. With no world, now is 0
        // and every event after second 1 goes.
        double cutoff = nowSeconds - WindowDays * DaySeconds;
        _window.RemoveAll(e => e.Seconds < cutoff
            // Anything after now means the clock went backwards — a reload, or a new world.
            || e.Seconds > nowSeconds + 1.0);
    }

    private static readonly List<(double Seconds, int Amount)> _window = new List<(double, int)>();

    // ── Deposits ──────────────────────────────────────────────────────────────────
    /// <summary>UID key → tile index, persisted with the save.</summary>
    internal static readonly Dictionary<string, int> Deposits = new Dictionary<string, int>();

    /// <summary>
    /// Key=value lines: the total as <c>ore</c>, each window event as <c>m:&lt;seconds&gt;</c>
    /// and each deposit as <c>d:&lt;key&gt;</c>, all in the invariant culture.
    /// </summary>
    internal static string Save()
    {
        StringBuilder sb = new StringBuilder();
        // Round-trip format, so a reloaded timestamp equals the saved one and prunes the same way.
        sb.Append("ore=").Append(TotalOreProduced.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach ((double seconds, int amount) in _window)
            sb.Append("m:").Append(seconds.ToString("R", CultureInfo.InvariantCulture))
              .Append('=').Append(amount.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (KeyValuePair<string, int> deposit in Deposits)
            sb.Append("d:").Append(deposit.Key)
              .Append('=').Append(deposit.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        return sb.ToString();
    }

    internal static void Load(SaveLoad save)
    {
        // Reset first, so a missing or empty save leaves zeroed state instead of the previous
        // world's.
        TotalOreProduced = 0;
        Deposits.Clear();
        _window.Clear();
        if (save is null || !save.Existed || string.IsNullOrEmpty(save.Data))
            return; // first run: nothing accrued

        foreach (string line in save.Data.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // The last '=' splits key from value, so keys containing '=' still parse; lines with
            // no '=' or an empty key are skipped.
            int eq = line.LastIndexOf('=');
            if (eq <= 0)
                continue;
            string key = line.Substring(0, eq);
            string value = line.Substring(eq + 1);

            // An ore line whose value fails to parse matches none of the later prefixes and is
            // dropped.
            if (key == "ore"
                && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long o))
            {
                TotalOreProduced = o;
                continue;
            }
            if (key.StartsWith("m:"))
            {
                if (double.TryParse(key.Substring(2), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double secs)
                    && int.TryParse(value, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int amount)
                    && amount > 0
                    && _window.Count < MaxEvents)
                {
                    _window.Add((secs, amount));
                }
                continue;
            }
            if (key.StartsWith("d:")
                && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tile))
            {
                // A duplicate key keeps the value from its last line.
                Deposits[key.Substring(2)] = tile;
            }
        }
    }
}
