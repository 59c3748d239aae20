using System.Collections.Generic;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace AshMining
{
    /// <summary>
    /// The Ash Furnace's effects, made on the furnace itself.
    ///
    /// What each part is:
    ///
    ///   - Heat at the two hearths, with sparks at each hammer blow.
    ///   - Smoke from the chimney.
    ///   - Its voice: a roar while it is actually working, and a low
    ///     rumble while there is still heat to hear when it is not.
    /// </summary>
    internal static class FurnaceFx
    {
        internal const string Name = "AshFurnace";

        // The work phase at which the hammer blow lands; the spark cloud
        // is keyed to it.
        private const double Drop = 0.547;

        // How long after its last work block the fire keeps burning.
        private const double CoolSeconds = 2500;

        // How long after its last work block the roar keeps going.
        private const double WorkedSeconds = 150;

        private static readonly List<Live> Furnaces = new List<Live>();

        // Where smoke, heat and sound come from, relative to the furnace.
        private static readonly Vector3 Chimney = new Vector3(0f, 3.92f, 0.52f);
        private static readonly Vector3 HearthL = new Vector3(-0.62f, 0.78f, -0.72f);
        private static readonly Vector3 HearthR = new Vector3( 0.62f, 0.78f, -0.72f);
        private static readonly Vector3 Mouth   = new Vector3(0f, 0.80f, -0.72f);

        private sealed class Live
        {
            public Entity Owner;
            public Map Map;
            public object Smoke, HeatL, HeatR;

            public bool Made;          // the effects have been put on the map
            public Sounds.Loop Roar, Idle;

            public double LastPhase;
            public bool Left;
            public double LastWork = double.NegativeInfinity;
        }

        private static double Now()
        {
            // Falls back to 0 when no world or clock is available; with LastWork already past 0,
            // the ">=" checks in Tick then treat the furnace as unlit.
            try { return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Called by the glue for every SetWorkBlock / UpdateWorkBlock,
        /// before the original runs.
        /// </summary>
        internal static void Worked(Entity station, double phase)
        {
            try
            {
                // Only stations whose dec is named AshFurnace are tracked; every other station
                // returns before any list lookup.
                if (station?.Dec?.DecName != Name || station.Map == null) return;

                // A linear search per work block; the list holds one entry per furnace seen since
                // the world opened or since that furnace left.
                var f = Furnaces.Find(x => x.Owner == station);
                if (f == null)
                {
                    // LastPhase starts at the current phase, so the first call ever seen cannot
                    // count as a crossing.
                    f = new Live { Owner = station, Map = station.Map, LastPhase = phase };
                    Furnaces.Add(f);
                }

                var now = Now();
                f.LastWork = now;

                // A swing, then: the phase crossed under the blow and the
                // throttle allows it. The spark cloud alternates between
                // the two hearths.
                if (f.LastPhase < Drop && phase >= Drop && ForgeFx.Up(now))
                {
                    f.Left = !f.Left;
                    ForgeFx.Burst(station.Map, station.WorldTransform * (f.Left ? HearthL : HearthR), 0.45f);
                }
                f.LastPhase = phase;
            }
            catch { }
        }

        /// <summary>
        /// Once every 10 ticks. Keeps each furnace's effects where the
        /// furnace is and lets them out when they are not needed.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (Furnaces.Count == 0) return;
                var now = Now();

                // Walks backwards so RemoveAt(i) does not shift the entries still to be visited.
                for (int i = Furnaces.Count - 1; i >= 0; i--)
                {
                    var f = Furnaces[i];

                    // A furnace that left the world takes its fire with it.
                    if (f.Owner == null || f.Owner.IsDestroyed || f.Owner.Map == null || f.Owner.Map != f.Map)
                    { End(f); Furnaces.RemoveAt(i); continue; }

                    // The "now >= LastWork" half keeps a clock that reads earlier than the last
                    // work block, such as after a world reload resets time, from counting as lit;
                    // the initial negative infinity makes both flags false until the first work
                    // block.
                    bool cooling = now >= f.LastWork && now - f.LastWork < CoolSeconds;
                    // WorkedSeconds is shorter than CoolSeconds, so "worked" implies "cooling": a
                    // furnace roars for 150 seconds after a block, then only rumbles until 2500.
                    bool worked = now >= f.LastWork && now - f.LastWork < WorkedSeconds;

                    // When the effects mod is not up, nothing is made, switched or voiced, and
                    // existing effects are left as they stand.
                    if (ForgeFx.Up(now))
                    {
                        if (!f.Made)
                        {
                            // Nothing goes on the map until there is heat
                            // to show: a furnace nobody has worked at yet
                            // is simply dark.
                            if (!cooling) continue;
                            var at = f.Owner.WorldTransform;
                            f.Smoke = ForgeFx.Stand(f.Map, "smoke", at * Chimney, 1f);
                            f.HeatL = ForgeFx.Stand(f.Map, "heat", at * HearthL, 0.7f);
                            f.HeatR = ForgeFx.Stand(f.Map, "heat", at * HearthR, 0.7f);
                            f.Made = true;
                        }

                        // The effects last exactly as long as the heat
                        // does: out they go when it runs out, in again
                        // when someone returns to it.
                        ForgeFx.Switch(f.Smoke, cooling);
                        ForgeFx.Switch(f.HeatL, cooling);
                        ForgeFx.Switch(f.HeatR, cooling);

                        // Its voice, from the hearth mouth.
                        if (f.Roar == null)
                        {
                            // Sounds are placed once at the furnace's position when first made and
                            // are not moved afterwards.
                            var at = f.Owner.WorldTransform;
                            f.Roar = new Sounds.Loop("furnace_roar", at * Mouth, 5f);
                            f.Idle = new Sounds.Loop("furnace_idle", at * Mouth, 4f);
                        }
                        // The roar while it is worked, the rumble while
                        // it only cools.
                        f.Roar.Set(worked ? 1 : 0);
                        f.Idle.Set(cooling && !worked ? 0.8 : 0);
                    }
                }
            }
            catch { }
        }

        private static void End(Live f)
        {
            f.Roar?.Free();
            f.Idle?.Free();
            f.Roar = f.Idle = null;
            // Sound loops are freed even when no visual effects were ever made, since they can
            // exist only after Made is set in Tick.
            if (!f.Made) return;
            ForgeFx.Stop(f.Smoke);
            ForgeFx.Stop(f.HeatL);
            ForgeFx.Stop(f.HeatR);
            f.Made = false;
        }

        /// <summary>Called when the world closes, from the glue.</summary>
        internal static void ReleaseWorld()
        {
            // Frees every loop and effect before the list is cleared; clearing alone would leave
            // them on the map.
            foreach (var f in Furnaces) End(f);
            Furnaces.Clear();
        }

        internal static string Report()
        {
            // Counts without the "now >= LastWork" guard Tick uses, so it can differ from what
            // Tick shows after a clock change.
            int up = Furnaces.FindAll(f => Now() - f.LastWork < CoolSeconds).Count;
            return Furnaces.Count + " furnace(s) seen at work; lit now " + up
                 + "; effects made for " + Furnaces.FindAll(f => f.Made).Count
                 + "; Effects mod " + (ForgeFx.Up(Now()) ? "found" : "not found");
        }
    }
}
