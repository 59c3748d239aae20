/*
 * Publishes two capabilities through the mod host under the owner "renrimex.mining": a scalar rate
 * of units mined per game-day, and a dictionary of mined totals keyed by item decName. Each
 * registration gives the host a getter, a default value, a validity check and the RefreshTicks
 * interval. The rate getter asks MiningState for production at the current time. The dictionary
 * getter returns a new Dictionary copied from MiningState.MinedByItem, so the value handed out is
 * not the live collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshMining
{
    /// <summary>Publishes Deep Veins' mining throughput for the broker.</summary>
    internal static class MiningBroker
    {
        internal const string Owner = "renrimex.mining";
        internal const string Name = "production";
        internal const int Version = 1;
        internal const string MinedName = "mined";
        internal const int MinedVersion = 1;

        /// <summary>
        /// The refresh interval in ticks, passed as the last argument to both publications.
        /// </summary>
        private const int RefreshTicks = 300;
        /// <summary>
        /// Built as owner.name@version, for example "renrimex.mining.production@1".
        /// </summary>
        internal static string Id { get { return Owner + "." + Name + "@" + Version; } }

        public static void Install(IModHost host)
        {
            // Accepts only non-negative finite rates; float.PositiveInfinity passes the v >= 0f
            // test, so only the IsInfinity check rejects it.
            Func<float, bool> finite = v => v >= 0f && !float.IsNaN(v) && !float.IsInfinity(v);
            host.PublishCapability<float>(Owner, Name, Version,
                () => (float)MiningState.ProductionPerDay(MiningState.NowSeconds()), 0f, finite,
                "units mined from veins per game-day (ore, Steel, Components; trailing "
                + MiningState.WindowDays.ToString("0.#") + " game-days)",
                v => v, 0, double.NaN, RefreshTicks);
            MiningMod.Log("[broker] registered " + Id + " — units mined per game-day, trailing " + MiningState.WindowDays.ToString("0.#") + " days.");

            // Per-item counts ride the optional `mined` capability rather than sharing the scalar rate.
            host.PublishCapability<IReadOnlyDictionary<string, long>>(
                Owner, MinedName, MinedVersion,
                () => new Dictionary<string, long>(MiningState.MinedByItem),
                new Dictionary<string, long>(),
                d => d != null && d.Values.All(n => n >= 0),
                "units mined from veins by item decName, this save",
                null, double.NaN, double.NaN, RefreshTicks);
            // The id is assembled here the same way as Id, which gives "renrimex.mining.mined@1".
            MiningMod.Log("[broker] registered " + Owner + "." + MinedName + "@" + MinedVersion + " — mined totals by item.");
        }
    }
}
