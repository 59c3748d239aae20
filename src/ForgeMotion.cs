using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;

namespace AshMining;

/// <summary>
/// The forge's moving pieces: its hammer falls, its electrodes pulse, its hoist lowers the ladle over the mould. Each piece is
/// a child of the forge's render node, moved once a frame while the forge's work is stamped, and the pieces stop a moment
/// after the stamps stop arriving. A forge with no pieces on it animates nothing.
/// </summary>
internal static class ForgeMotion
{
    /// <summary>
    /// This must equal the forge's Dec name. Worked and the render patch both ignore any other
    /// entity.
    /// </summary>
    internal const string ForgeName = "RenriMexStation";
    /// <summary>
    /// The beats are in seconds of forge clock, which advances only as fast as the working level
    /// allows.
    /// </summary>
    private const double HammerBeat = 1.15;
    private const double ElectrodeBeat = 3.4;
    private const double CraneBeat = 9.0;
    private const float HammerTravel = 0.387f;
    private const float HoistTravel = 0.16f;
    private const float MouldTop = 0.486f;
    private const float PalletTop = 0.14f;
    private const float PalletReach = 0.62f;

    /// <summary>How long after the last stamp the forge still counts as working.</summary>
    private const double Linger = 0.4;
    /// <summary>How fast the view eases the parts to rest, so the hammer never snaps from nothing to blows.</summary>
    private const double Ease = 0.5;

    private static bool _ticking;
    private static double _last;
    private static double _heldFor;
    /// <summary>
    /// NaN differs from every reading, so the first frame always counts as the game clock having
    /// moved.
    /// </summary>
    private static double _gameAt = double.NaN;
    private static double _gameMoved = double.NegativeInfinity;

    private static readonly string[] Suffixes = { "_Hammer", "_ElectrodeA", "_ElectrodeB", "_ElectrodeC", "_Hoist", "_Pour", "_Ingot", "_PalletIngot" };
    private static readonly Vector3 LadleBottom = new(-1.078f, 1.108f, -1.227f);

    private sealed class Live
    {
        public Entity Owner = null!;
        public MeshInstance3D Node = null!, Hammer = null!, Hoist = null!, Pour = null!, Ingot = null!, PalletIngot = null!;
        public MeshInstance3D[] Electrodes = Array.Empty<MeshInstance3D>();
        public readonly ForgeFx.Set Fx = new();
        public double Clock, Level, Lift;
        /// <summary>The place on the deck the ingot is laid, when the forge has a pallet.</summary>
        public Vector3? Pallet;
    }

    private static readonly List<Live> Forges = new();
    /// <summary>
    /// The table is weak, so a stamp dies with its entity. The one-slot array lets the stamp be
    /// rewritten in place, and Tick shifts it in place.
    /// </summary>
    private static readonly ConditionalWeakTable<Entity, object[]> Stamps = new();
    private static readonly Dictionary<string, Mesh?> Meshes = new();
    private static readonly Stopwatch Wall = Stopwatch.StartNew();
    private static readonly object Gate = new();

    /// <summary>Forgets every forge and lifted item and takes their effects away, so nothing piles up across worlds.</summary>
    internal static void ReleaseWorld()
    {
        lock (Gate)
        {
            foreach (var f in Forges) ForgeFx.End(f.Fx);
            Forges.Clear();
            Lifted.Clear();
        }
    }

    /// <summary>Stamps a forge as working now; called when the forge's work actually changes something.</summary>
    internal static void Worked(Entity station)
    {
        if (station?.Dec?.DecName != ForgeName) return;
        // The stamp is wall-clock time, and Running compares it against the same Stopwatch.
        Stamps.GetValue(station, _ => new object[] { 0.0 })[0] = Wall.Elapsed.TotalSeconds;
    }

    // The ingot's phase, set by the crafting side and read here to show the right piece.
    internal const int NoIngot = 0, IngotWaits = 1, IngotTaken = 2, IngotOnPallet = 3;
    private static readonly ConditionalWeakTable<Entity, int[]> Ingots = new();

    internal static void SetIngot(Entity? station, int phase)
    {
        // Volatile access, because the crafting side may set the phase from another thread than
        // the frame tick that reads it.
        if (station != null) Volatile.Write(ref Ingots.GetValue(station, _ => new int[1])[0], phase);
    }

    private static int IngotOf(Entity station) => Ingots.TryGetValue(station, out var s) ? Volatile.Read(ref s[0]) : NoIngot;

    /// <summary>
    /// A forge counts as running for Linger (0.4 s) after its last stamp, and a forge never stamped
    /// never runs.
    /// </summary>
    private static bool Running(Entity station, double now) => Stamps.TryGetValue(station, out var stamp) && now - (double)stamp[0] < Linger;

    private static Mesh? MeshFor(string path)
    {
        // Misses are cached as null too, so a missing piece is loaded and logged only once.
        if (Meshes.TryGetValue(path, out var cached)) return cached;
        Mesh? m = null;
        try { var p = ResourceLoader.Load<PackedScene>(path); if (p != null) m = SceneUtility.GetMeshInstanceFrom(p); }
        catch (Exception ex) { MiningMod.Log(path + ": did not load: " + ex.Message); }
        if (m == null) MiningMod.Log("no piece at " + path + "; the forge shows without it");
        return Meshes[path] = m;
    }

    // Items resting on a forge's pallet are drawn at the pallet's top; their render nodes are remembered here.
    private static readonly List<Lift> Lifted = new();

    private sealed class Lift
    {
        public Entity Item = null!;
        public MeshInstance3D Node = null!;
    }

    [GamePatch(typeof(MeshRenderer), "GetRenderNode")]
    internal static class Patch_GetRenderNode
    {
        internal static void Postfix(MeshInstance3D? __result, Entity ___Owner)
        {
            try
            {
                // Items on a pallet are only recorded for lifting. They never get forge pieces.
                if (__result is not null && ___Owner is Item && OnAPallet(___Owner.PositionWorld))
                {
                    lock (Gate)
                    {
                        // A render node asked for again replaces the earlier record for the same
                        // item rather than adding a duplicate.
                        Lifted.RemoveAll(l => ReferenceEquals(l.Item, ___Owner));
                        Lifted.Add(new Lift { Item = ___Owner, Node = __result });
                    }
                    return;
                }

                if (__result is null || ___Owner?.Dec?.DecName != ForgeName || ___Owner.Dec.Renderer is not MeshRendererProps props) return;
                // The pieces are children of the render node, found again by name when the node is asked for a second time,
                // so each is made once per node.
                var made = new Dictionary<string, MeshInstance3D>(StringComparer.Ordinal);
                foreach (var suffix in Suffixes)
                {
                    // The child's name is the suffix without its leading underscore, which is the
                    // key used below.
                    var name = suffix[1..];
                    var child = __result.GetNodeOrNull<MeshInstance3D>(name);
                    if (child is null)
                    {
                        var mesh = MeshFor(props.MeshPath + suffix + ".glb");
                        if (mesh is null) continue;
                        // Named before it is added, so it is found again by that name.
                        child = new MeshInstance3D { Mesh = mesh, MaterialOverride = __result.MaterialOverride };
                        child.Name = name;
                        __result.AddChild(child);
                    }
                    made[name] = child;
                }
                // The pour stream starts hidden and casts no shadow. Tick shows it only while
                // pouring.
                if (made.TryGetValue("Pour", out var pour)) { pour.Visible = false; pour.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off; }
                if (made.TryGetValue("Ingot", out var ingot)) ingot.Visible = false;
                if (made.TryGetValue("PalletIngot", out var palletIngot)) palletIngot.Visible = false;
                // Build sites and non-station forges get their pieces drawn but are not animated.
                if (___Owner is not CraftingStation || ___Owner is BuildSite || made.Count == 0) return;
                var live = new Live
                {
                    Owner = ___Owner,
                    Node = __result,
                    Hammer = made.TryGetValue("Hammer", out var hammer) ? hammer : null!,
                    Hoist = made.TryGetValue("Hoist", out var hoist) ? hoist : null!,
                    Pour = pour!,
                    Ingot = ingot!,
                    PalletIngot = palletIngot!,
                    Electrodes = new[] { "ElectrodeA", "ElectrodeB", "ElectrodeC" }
                        .Select(n => made.TryGetValue(n, out var e) ? e : null!).ToArray(),
                };
                // The pallet is read when the forge's pieces are made.
                if (___Owner is CraftingStation bench && ForgeDeck.PalletOf(bench, out var deck)) live.Pallet = deck;
                lock (Gate)
                {
                    // A forge whose render node is remade drops its old record, and that record's
                    // effects are ended first so they do not linger.
                    foreach (var old in Forges.Where(f => ReferenceEquals(f.Owner, ___Owner))) ForgeFx.End(old.Fx);
                    Forges.RemoveAll(f => ReferenceEquals(f.Owner, ___Owner));
                    Forges.Add(live);
                }
                StartTicking();
            }
            catch (Exception ex) { MiningMod.Log("forge pieces: " + ex.Message); }
        }
    }

    private static bool OnAPallet(Vector3 at)
    {
        lock (Gate)
        {
            foreach (var f in Forges)
                if (f.Pallet is Vector3 deck && Mathf.Abs(at.X - deck.X) < PalletReach && Mathf.Abs(at.Z - deck.Z) < PalletReach) return true;
        }
        return false;
    }

    /// <summary>Keeps items resting on a pallet drawn at the pallet's top, and forgets those that left it.</summary>
    private static void LiftItems()
    {
        // Walking backwards lets entries be removed during the loop.
        for (int i = Lifted.Count - 1; i >= 0; i--)
        {
            var l = Lifted[i];
            // This runs from Tick with Gate already held, so it uses the pallet test that does not
            // lock.
            if (l.Item is not { IsDestroyed: false, IsSpawned: true } || !GodotObject.IsInstanceValid(l.Node) || !OnAPalletNoLock(l.Item.PositionWorld))
            {
                Lifted.RemoveAt(i);
                continue;
            }
            var shown = l.Item.PositionWorld + new Vector3(0, PalletTop, 0);
            // Writing only past a 2 mm difference avoids touching the node every frame.
            if (l.Node.IsInsideTree() && Mathf.Abs(l.Node.GlobalPosition.Y - shown.Y) > 0.002f)
                l.Node.GlobalPosition = new Vector3(l.Node.GlobalPosition.X, shown.Y, l.Node.GlobalPosition.Z);
        }
    }

    private static bool OnAPalletNoLock(Vector3 at)
    {
        foreach (var f in Forges)
            if (f.Pallet is Vector3 deck && Mathf.Abs(at.X - deck.X) < PalletReach && Mathf.Abs(at.Z - deck.Z) < PalletReach) return true;
        return false;
    }

    private static void StartTicking()
    {
        // Tick is subscribed once for the whole session. It needs a SceneTree main loop to hook
        // into.
        if (_ticking || Engine.GetMainLoop() is not SceneTree tree) return;
        tree.ProcessFrame += Tick;
        _ticking = true;
        _last = Wall.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// The game's own clock in seconds, to tell a running simulation from a paused one. Zero before the game's clock is up.
    /// </summary>
    private static double GameSeconds()
    {
        try { return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Smoothstep on t clamped to 0..1, giving an ease-in and ease-out curve.
    /// </summary>
    private static double Smooth(double t) { t = Math.Min(Math.Max(t, 0), 1); return t * t * (3 - 2 * t); }
    private static double Frac(double t) => t - Math.Floor(t);

    /// <summary>1 down on the anvil, 0 raised: it stays down, lifts, rests raised, then falls again.</summary>
    private static double HammerDown(double u)
    {
        // The cycle has four phases: down until 0.10, eased rise until 0.70, raised until 0.80,
        // then a falling square that speeds up to the anvil. With the 1.15 s beat, the fall takes
        // about 0.23 s.
        if (u < 0.10) return 1; if (u < 0.70) return 1 - Smooth((u - 0.10) / 0.60); if (u < 0.80) return 0; return Math.Pow((u - 0.80) / 0.20, 2);
    }

    /// <summary>0 raised, 1 over the mould; the pour (mould filled) in the middle.</summary>
    private static double HoistDown(double u, out bool pours)
    {
        // The pour runs only while the hoist is fully down (0.16 to 0.50). On the 9 s crane beat
        // that is about 2.3 s of pour.
        pours = u is > 0.20 and < 0.46;
        if (u < 0.16) return Smooth(u / 0.16);
        if (u < 0.50) return 1;
        if (u < 0.66) return 1 - Smooth((u - 0.50) / 0.16);
        return 0;
    }

    /// <summary>
    /// Moves every forge's pieces once a frame, and holds them while the game's clock stands still.
    /// </summary>
    private static void Tick()
    {
        var wall = Wall.Elapsed.TotalSeconds;
        // A long frame counts as a tenth of a second at most.
        var advance = Math.Min(wall - _last, 0.1);
        _last = wall;
        // The pieces move only while the game's clock does: while it stands still the time is held, and once it runs again
        // the held time is added to the stamps so the forges do not stop at once.
        var gameNow = GameSeconds();
        if (gameNow != _gameAt) { _gameAt = gameNow; _gameMoved = wall; }
        // The game counts as paused once its clock has not changed for 0.25 s of wall time.
        bool machineStill = wall - _gameMoved > 0.25;
        lock (Gate)
        {
            LiftItems();
            // Pallet items are still held in place while paused, but no forge moves.
            if (machineStill) { _heldFor += advance; return; }
            // The machine moves again: what was held lands in the clocks now, all at once.
            if (_heldFor > 0)
            {
                // The extra 0.25 s makes up for the delay before the pause was noticed.
                foreach (var h in Forges) if (Stamps.TryGetValue(h.Owner, out var held)) held[0] = (double)held[0] + _heldFor + 0.25;
                _heldFor = 0;
            }
            for (int i = Forges.Count - 1; i >= 0; i--)
            {
                var f = Forges[i];
                // An invalid render node (or hammer, one of its pieces) means the node is gone, so the
                // record and its effects are dropped.
                if (f.Owner == null || f.Owner.IsDestroyed || (f.Hammer != null && !GodotObject.IsInstanceValid(f.Hammer)) || !GodotObject.IsInstanceValid(f.Node))
                {
                    ForgeFx.End(f.Fx);
                    Forges.RemoveAt(i);
                    continue;
                }
                var running = Running(f.Owner, wall);
                var want = running ? 1.0 : 0.0;
                // Exponential ease toward 0 or 1. A 0.1 s step with Ease 0.5 closes about 18% of
                // the gap.
                f.Level += (want - f.Level) * (1 - Math.Exp(-advance / Ease));
                var ingotPhase = IngotOf(f.Owner);
                var liftWant = ingotPhase != NoIngot ? 1.0 : 0.0;
                f.Lift += (liftWant - f.Lift) * (1 - Math.Exp(-advance / 0.2));
                if (f.Ingot is not null && GodotObject.IsInstanceValid(f.Ingot))
                {
                    // The ingot shows in the mould while it waits there, and while the forge works on one.
                    var show = ingotPhase == IngotWaits || (ingotPhase == NoIngot && f.Level > 0.05);
                    if (f.Ingot.Visible != show) f.Ingot.Visible = show;
                }
                if (f.PalletIngot is not null && GodotObject.IsInstanceValid(f.PalletIngot) && f.PalletIngot.Visible != (ingotPhase == IngotOnPallet))
                    f.PalletIngot.Visible = ingotPhase == IngotOnPallet;
                // A fully idle forge moves nothing. Passing -1 as hammerDown keeps a stale sparks
                // edge from firing later.
                if (f.Level < 0.002 && !running && ingotPhase == NoIngot && f.Lift < 0.002)
                {
                    if (f.Pour is not null && GodotObject.IsInstanceValid(f.Pour)) f.Pour.Visible = false;
                    ForgeFx.Tick(f.Fx, f.Owner, f.Node, wall, 0, -1, false);
                    continue;
                }
                // Scaling by level makes the clock slow to a stop rather than freeze mid-blow.
                f.Clock += advance * f.Level;
                var hammerDown = HammerDown(Frac(f.Clock / HammerBeat));
                // While an ingot is handled, Lift holds the hammer up.
                if (f.Hammer != null) f.Hammer.Position = new Vector3(0, (float)(-HammerTravel * hammerDown * (1 - f.Lift)), 0);
                for (int e = 0; e < f.Electrodes.Length; e++)
                    if (f.Electrodes[e] != null && GodotObject.IsInstanceValid(f.Electrodes[e]))
                        f.Electrodes[e].Position = new Vector3(0, (float)(0.09 * Math.Sin(2 * Math.PI * f.Clock / ElectrodeBeat + e * 2.1) - 0.04), 0);
                float lower = (float)(HoistTravel * HoistDown(Frac(f.Clock / CraneBeat), out bool pours));
                if (f.Hoist != null && GodotObject.IsInstanceValid(f.Hoist)) f.Hoist.Position = new Vector3(0, -lower, 0);
                // While lifting, -1 suppresses the hammer sparks.
                ForgeFx.Tick(f.Fx, f.Owner, f.Node, wall, f.Level, f.Lift > 0.1 ? -1 : hammerDown, pours && running);
                // The stream runs from the ladle's bottom, lowered with the hoist, to the mould's open top, flickering in width;
                // it shows only while pouring.
                if (f.Pour is not null && GodotObject.IsInstanceValid(f.Pour))
                {
                    bool on = pours && running;
                    if (f.Pour.Visible != on) f.Pour.Visible = on;
                    if (on)
                    {
                        // With the hoist fully down (lower 0.16), the end is 1.108 - 0.16 = 0.948,
                        // giving a length of 0.462.
                        float streamEnd = LadleBottom.Y - lower, length = streamEnd - MouldTop;
                        // The width flickers between 0.82 and 1.18.
                        float flick = 1 + 0.18f * Mathf.Sin((float)wall * 23f);
                        f.Pour.Position = new Vector3(LadleBottom.X, streamEnd, LadleBottom.Z);
                        f.Pour.Scale = new Vector3(flick, length, flick);
                    }
                }
            }
        }
    }
}
