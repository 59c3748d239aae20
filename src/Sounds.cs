using System;
using Godot;
using Ascent.AI;
using Ascent.Audio;
using RenriMex.NativeKit;
using System.Collections.Generic;

namespace AshMining
{
    internal static class Sounds
    {
        /// <summary>
        /// Per thread, so a mining toil on one thread never turns sounds on another into pickaxe
        /// hits.
        /// </summary>
        [ThreadStatic] static bool _mining;

        // Every sound this mod plays passes here; the first time each one is heard, it is noted in a log.
        internal static void Played(string mod, string id)
        {
            try
            {
                // Only the first play of each id reaches the file; a repeated id returns here
                // before any disk write.
                lock (Heard) { if (!Heard.Add(id)) return; }
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "renrimex_sounds.log"),
                    DateTime.Now.ToString("HH:mm:ss") + " " + mod + " " + id + Environment.NewLine);
            }
            catch { }
        }

        // Where this mod's audio lives, next to the folder of its assembly.
        static string Dir
        {
            get
            {
                try
                {
                    var mine = System.IO.Path.GetDirectoryName(typeof(Sounds).Assembly.Location) ?? "";
                    return string.IsNullOrEmpty(mine) ? "" : System.IO.Path.GetFullPath(System.IO.Path.Combine(mine, "..", "Assets", "Sounds"));
                }
                catch { return ""; }
            }
        }

        internal static AudioStream Get(string id, bool loop)
        {
            // Looping and one-shot streams of the same id are cached apart, since Loop is set on
            // the stream itself.
            var key = id + (loop ? "@loop" : "");
            if (Cache.TryGetValue(key, out var hit)) return hit;
            try
            {
                var p  = System.IO.Path.Combine(Dir, id + ".ogg");
                var s  = System.IO.File.Exists(p) ? AudioStreamOggVorbis.LoadFromFile(p) : null;
                if (s != null) s.Loop = loop;
                // A missing file is cached as null too, so the disk is checked once per key, not
                // on every hit.
                Cache[key] = s;
                return s;
            }
            catch (Exception e) { MiningMod.Log("sound " + id + ": " + e.Message); Cache[key] = null; return null; }
        }

        static readonly Dictionary<string, AudioStream> Cache = new(StringComparer.Ordinal);
        static readonly Random Rng = new();
        static readonly HashSet<string> Heard = new(StringComparer.Ordinal);

        // A looping source at one spot, eased in and out, and freed when its work is done.
        internal sealed class Loop
        {
            readonly AudioStreamPlayer3D _p;
            double _vol;
            readonly string _id;
            internal Loop(string id, Vector3 at, float unitSize = 4f)
            {
                _id = id;
                try
                {
                    var s = Sounds.Get(id, true);
                    var world = Ascent.Engine.GameRoot.MainNode;
                    if (s == null || world == null) return;
                    // Starts at -80 dB so the first Set fades it in from near silence.
                    _p = new AudioStreamPlayer3D { Stream = s, Bus = "SFX", UnitSize = unitSize, MaxDistance = 35f, VolumeDb = -80f };
                    world.AddChild(_p);
                    _p.GlobalPosition = at;
                }
                catch (Exception e) { MiningMod.Log("sound loop " + id + ": " + e.Message); }
            }

            // Ease toward a level and back down — a crack swells as it spreads, it doesn't stop and start.
            internal void Set(double target)
            {
                if (_p == null || !GodotObject.IsInstanceValid(_p)) return;
                // Moves 15% of the remaining gap each call. From silence toward a target of 1 it
                // reaches 0.15, then 0.2775, then about 0.386.
                _vol += (Math.Max(0d, Math.Min(1d, target)) - _vol) * 0.15;
                // Below 0.02 the source is stopped instead of being left playing near silence; it
                // restarts once the level climbs back.
                if (_vol < 0.02) { if (_p.Playing) _p.Stop(); return; }
                _p.VolumeDb = Mathf.LinearToDb((float)_vol);
                // Played is noted again on every restart, but Played itself logs an id only once.
                if (!_p.Playing) { _p.Play(); Sounds.Played("DV", _id); }
            }

            internal void Free()
            {
                try { if (_p != null && GodotObject.IsInstanceValid(_p)) _p.QueueFree(); } catch { }
            }
        }

        internal static void Shot(Vector3 at, float volume, params string[] takes)
        {
            try
            {
                if (takes.Length == 0) return;
                var world = Ascent.Engine.GameRoot.MainNode;
                if (world == null) return;
                var id = takes[Rng.Next(takes.Length)];
                var s  = Get(id, false);
                if (s == null) return;
                Played("DV", id);
                var p = new AudioStreamPlayer3D
                {
                    Stream   = s,
                    Bus      = "SFX",
                    UnitSize = 4f,
                    MaxDistance = 40f,
                    VolumeDb = Mathf.LinearToDb(Math.Max(0.01f, volume)),
                };
                world.AddChild(p);
                p.GlobalPosition = at;
                // Each shot owns its player and frees it when its sound ends.
                p.Finished += p.QueueFree;
                p.Play();
            }
            catch (Exception e) { MiningMod.Log("sound shot: " + e.Message); }
        }

        // While a mining toil does its work, any sound it makes is known to come from mining.
        [GamePatch(typeof(ToilMine), "DoWork")]
        internal static class Patch_MiningSwing
        {
            /// <summary>
            /// The flag is raised only for the span of DoWork; the postfix clears it again.
            /// </summary>
            static void Prefix() => Sounds._mining = true;
            static void Postfix() => Sounds._mining = false;
        }

        // The game's tree-chop sound, struck while mining, becomes a pickaxe hitting stone —
        // only ever instead, never added, and only where the take is actually there.
        [GamePatch(typeof(SoundDec), "PlayAt")]
        internal static class Patch_PickNotAxe
        {
            static bool Prefix(SoundDec __instance, Vector3 position)
            {
                // Any other sound, any toil but mining, or a missing pickaxe take falls through to
                // the game's own sound. Returning false skips the original, so the chop is
                // replaced and not doubled.
                if (!Sounds._mining || __instance != SoundDecOf.TreeChop || Sounds.Get("pickaxe_hit_1", false) == null) return true;
                Sounds.Shot(position, 1f, "pickaxe_hit_1", "pickaxe_hit_2", "pickaxe_hit_3");
                return false;
            }
        }
    }
}
