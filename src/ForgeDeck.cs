/*
 * Reroutes the crafting task of the station whose def is named RenriMexStation. The worker carries
 * ore onto a deck beside it and loads it at a door, then later fetches the finished item with
 * tongs and sets it on a pallet. A postfix on TaskCraft.GetToils wraps the task's toils in a lazy
 * iterator that swaps in straight-line DeckWalk moves and a ToilTongs toil, each placed by an
 * offset on a frame built from the station's tiles and interaction spot. Two weak tables hold
 * shared state: who stands on the deck for which task, and which task still owes an ingot. The
 * other patches read that state so deck walkers don't fail, aren't bumped and aren't left behind,
 * and so the ingot still spawns if the task ends early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Dec;
using Godot;

namespace AshMining
{
    // Where the ore is left and where an ingot is taken up.
    internal static class ForgeDeck
    {
        /// <summary>
        /// Key of the action animation that ToilTongs plays.
        /// </summary>
        internal const string TongsName = "RenriMexStation_Tongs";
        /// <summary>
        /// ToilTongs lasts this many seconds of aligned work, and the three fractions below are
        /// points on its 0 to 1 progress. At 4.2 s the ingot is gripped at about 1.25 s, the turn
        /// comes at about 2.45 s and the set-down at about 3.40 s.
        /// </summary>
        private const float TongsSeconds = 4.2f;
        private const float TongsFrom = 0.298f;
        private const float TongsUntil = 0.81f;
        private const float TongsTurn = 0.583f;
        /// <summary>
        /// Key of the animation given to a deposit toil once it has been rerouted onto the deck.
        /// </summary>
        internal const string LoadName = "RenriMexStation_Load";

        /// <summary>
        /// One deck visit: the task it belongs to, and the gate the agent is returned to if that
        /// task changes.
        /// </summary>
        private sealed class Stay
        {
            public Task Task;
            public Vector3 Gate;
        }

        /// <summary>
        /// Keyed weakly by agent, so an entry does not keep an agent alive, and it holds at most
        /// one Stay per agent.
        /// </summary>
        private static readonly ConditionalWeakTable<Agent, Stay> OnDeck = new ConditionalWeakTable<Agent, Stay>();

        // Usually nobody is on the deck. Agent.Update asks for every agent every frame, so the
        // count is checked before the table is.
        private static int _onDeck;

        /// <summary>
        /// Called on every DoWork of a DeckWalk, so a repeated call only refreshes the task and
        /// gate. The lookup also keeps Add from throwing on an existing key. The counter rises only
        /// when a new entry is added.
        /// </summary>
        private static void StepOn(Agent a, Task task, Vector3 gate)
        {
            Stay prior;
            if (OnDeck.TryGetValue(a, out prior))
            {
                prior.Task = task;
                prior.Gate = gate;
                return;
            }
            OnDeck.Add(a, new Stay { Task = task, Gate = gate });
            Interlocked.Increment(ref _onDeck);
        }

        /// <summary>
        /// The counter drops only when an entry was really removed, so stepping off twice leaves it
        /// unchanged.
        /// </summary>
        private static void StepOff(Agent a)
        {
            if (OnDeck.Remove(a))
            {
                Interlocked.Decrement(ref _onDeck);
            }
        }

        /// <summary>
        /// True only while the agent still runs the task he stepped on with, and a null agent is
        /// never on the deck. Once ActiveTask differs, the stale entry stops counting until the
        /// Update prefix clears it.
        /// </summary>
        internal static bool IsOnDeck(Agent a)
        {
            Stay stay;
            return a != null && _onDeck > 0 && OnDeck.TryGetValue(a, out stay) && a.ActiveTask == stay.Task;
        }

        // The station's footprint centre, its side axis and the axis pointing away from the
        // interaction spot.
        private static bool Frame(CraftingStation station, out Vector3 mid, out Vector3 ax, out Vector3 az)
        {
            mid = ax = az = Vector3.Zero;
            // World positions of the footprint tiles. A null or empty tile list, or a missing
            // interaction spot, makes the frame unavailable.
            List<Vector3> tiles = station.GetOccupiedTiles()?.Select(t => t.ToWorldSpace()).ToList();
            Vector3 spot = default;
            if (tiles == null || tiles.Count == 0 || !station.TryGetInteractionSpot(ref spot))
            {
                return false;
            }
            // Centroid of the tiles: tiles at x 0 and 2 with equal z give x 1.
            mid = tiles.Aggregate(Vector3.Zero, (s, t) => s + t) / tiles.Count;
            Vector3 toSpot = spot - mid;
            toSpot.Y = 0f;
            // Snaps the flattened direction to the dominant world axis, and a tie goes to Z. A
            // spot 1.5 east and 0.5 north of the centre gives (1,0,0).
            toSpot = Mathf.Abs(toSpot.X) > Mathf.Abs(toSpot.Z)
                ? new Vector3(Mathf.Sign(toSpot.X), 0f, 0f)
                : new Vector3(0f, 0f, Mathf.Sign(toSpot.Z));
            // az points away from the spot, and ax is az turned a quarter turn in the ground
            // plane. For az (-1,0,0) this gives ax (0,0,1).
            az = -toSpot;
            ax = new Vector3(az.Z, 0f, -az.X);
            // Points built on the frame take the spot's height, not the tiles' average.
            mid.Y = spot.Y;
            return true;
        }

        /// <summary>
        /// Maps a frame offset to world space, with X along ax and Y along az, so a negative Y
        /// moves toward the interaction spot. With mid at the origin, ax (0,0,1) and az (-1,0,0),
        /// Gate (3,-0.5) lands at (0.5,0,3).
        /// </summary>
        private static Vector3 At(Vector3 mid, Vector3 ax, Vector3 az, Vector2 p)
        {
            return mid + ax * p.X + az * p.Y;
        }

        /// <summary>
        /// World position of the pallet where ToilTongs sets the ingot. Returns false, with at left
        /// at zero, when the frame can't be built or any exception occurs.
        /// </summary>
        internal static bool PalletOf(CraftingStation station, out Vector3 at)
        {
            at = Vector3.Zero;
            try
            {
                Vector3 mid, ax, az;
                if (!Frame(station, out mid, out ax, out az))
                {
                    return false;
                }
                at = At(mid, ax, az, SetDown);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Toils pass through unchanged except in two places. A move that follows a haul pickup and
        /// comes before a material deposit is replaced by a walk onto the deck and back. A finished
        /// craft is followed by the tongs sequence, and the remaining inner toils are then dropped.
        /// </summary>
        private static IEnumerable<Toil> Routed(Task task, IEnumerable<Toil> inner, CraftingStation station, Human human, CraftingBill bill)
        {
            using (IEnumerator<Toil> e = inner.GetEnumerator())
            {
                Toil previous = null;
                while (e.MoveNext())
                {
                    Toil t = e.Current;
                    Vector3 gate, lip, atDoor, door;
                    // TryRoute is evaluated only after both type checks pass, and the points it
                    // returns are reused further down.
                    if (previous is ToilPickUpHaul && t is ToilMove && TryRoute(station, human, out gate, out lip, out atDoor, out door))
                    {
                        // Looks one toil ahead to see whether this move leads to a deposit. If the
                        // sequence ends here, the move is kept as it is.
                        if (!e.MoveNext())
                        {
                            yield return t;
                            yield break;
                        }
                        Toil deposit = e.Current;
                        // Any other next toil means this is not a load trip, so both toils go out
                        // unchanged.
                        if (!(deposit is ToilDepositCraftingMaterial))
                        {
                            yield return t;
                            yield return deposit;
                            previous = deposit;
                            continue;
                        }

                        // The original move t is not yielded. Instead the worker paths to the
                        // gate, then walks straight via lip to the door spot and ends facing away
                        // from the interaction spot.
                        yield return new ToilMove(human, gate, Pathfinder.PathEndBehavior.ClosestAdjacentAccessible, false) { HasPurpose = true };
                        yield return new DeckWalk(human, task, gate, new[] { lip, atDoor }, door, false);
                        // The load animation replaces the deposit's own only if its def exists.
                        ActionAnimType load = Database<ActionAnimType>.Get(LoadName);
                        if (load != null)
                        {
                            deposit.AnimType = load;
                        }
                        yield return deposit;
                        // Walks back via lip to the gate. With leaves set, this steps off the deck
                        // and makes the task interruptible again.
                        yield return new DeckWalk(human, task, gate, new[] { lip, gate }, null, true);
                        previous = deposit;
                        continue;
                    }

                    yield return t;
                    previous = t;
                    // Code after a yield runs only when the next toil is requested, so the craft
                    // toil's Output is read after it has been handed out.
                    if (!(t is ToilCraft))
                    {
                        continue;
                    }

                    Item made = t.Output?.FirstOrDefault() as Item;
                    Vector3 mid, ax, az;
                    // Without an output item, a reachable gate or a frame, the craft carries on
                    // through the remaining inner toils as usual.
                    if (made == null || !TryRoute(station, human, out gate, out lip, out atDoor, out door) || !Frame(station, out mid, out ax, out az))
                    {
                        continue;
                    }

                    Pending pending = new Pending { Made = made, Bill = bill, Station = station, Human = human };
                    // ConditionalWeakTable.Add throws on an existing key, so any earlier entry for
                    // this task is removed first.
                    Extracting.Remove(task);
                    Extracting.Add(task, pending);
                    // The task becomes non-interruptible, if the reflected setter was found, and
                    // the station shows the ingot as waiting.
                    SetInterruptible?.Invoke(task, new object[] { false });
                    ForgeMotion.SetIngot(station, ForgeMotion.IngotWaits);

                    Vector3 stand = At(mid, ax, az, AtHammer);
                    Vector3 round = At(mid, ax, az, Round);
                    // The detour point Round is used only if the pathfinder can reach it, and the
                    // gate is then approached from there.
                    if (human.PathFinder.IsPathReachable(round, Pathfinder.PathEndBehavior.ClosestAdjacentAccessible))
                    {
                        yield return new ToilMove(human, round, Pathfinder.PathEndBehavior.ClosestAdjacentAccessible, false);
                    }
                    yield return new ToilMove(human, gate, Pathfinder.PathEndBehavior.ClosestAdjacentAccessible, false);
                    // Steps onto the hammer spot and turns to face one unit further from the
                    // interaction spot.
                    yield return new DeckWalk(human, task, gate, new[] { stand }, stand + az, false);
                    // The tongs toil starts out facing along az, given as the atan2 of its X and
                    // Z.
                    yield return new ToilTongs(human, pending, Mathf.Atan2(az.X, az.Z), At(mid, ax, az, SetDown));
                    yield return new DeckWalk(human, task, gate, new[] { gate, round }, null, true);
                    // Runs only when the enumerator is advanced past the return walk. The ingot
                    // spawns on the pallet, and the entry is then dropped so CanComplete and
                    // Terminate no longer see it. The yield break discards any inner toils still
                    // left.
                    pending.Finish(At(mid, ax, az, SetDown));
                    Extracting.Remove(task);
                    yield break;
                }
            }
        }

        /// <summary>
        /// Builds the load route on the station frame: gate, lip, the door spot, and door one unit
        /// beyond it away from the spot. Succeeds only when the worker has a pathfinder that
        /// reports the gate reachable. Exceptions are logged and count as failure.
        /// </summary>
        private static bool TryRoute(CraftingStation station, Human human, out Vector3 gate, out Vector3 lip, out Vector3 atDoor, out Vector3 door)
        {
            gate = lip = atDoor = door = Vector3.Zero;
            try
            {
                Vector3 mid, ax, az;
                if (!Frame(station, out mid, out ax, out az))
                {
                    return false;
                }
                gate = At(mid, ax, az, Gate);
                lip = At(mid, ax, az, Lip);
                atDoor = At(mid, ax, az, AtDoor);
                door = atDoor + az;
                return human.PathFinder != null && human.PathFinder.IsPathReachable(gate, Pathfinder.PathEndBehavior.ClosestAdjacentAccessible);
            }
            catch (Exception e)
            {
                MiningMod.Log("forge deck route: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks up a member named Agent on Toil, first as a property and then as a field, public
        /// or not. If neither exists, the reader returns null, which IsOnDeck treats as not on the
        /// deck.
        /// </summary>
        private static Func<Toil, Agent> ReadAgent()
        {
            PropertyInfo property = typeof(Toil).GetProperty("Agent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return t => property.GetValue(t) as Agent;
            }
            FieldInfo field = typeof(Toil).GetField("Agent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return t => field.GetValue(t) as Agent;
            }
            return t => null;
        }

        [GamePatch(typeof(Agent), "Update")]
        internal static class Patch_NobodyIsLeftOnTheDeck
        {
            // Someone whose task changed while he stood on the deck is put back at the gate.
            internal static void Prefix(Agent __instance)
            {
                Stay stay;
                if (_onDeck <= 0 || !OnDeck.TryGetValue(__instance, out stay) || __instance.ActiveTask == stay.Task)
                {
                    return;
                }

                try
                {
                    // The agent is moved to the gate. A failed move is only logged, and the entry
                    // is removed either way, so the same check does not repeat on every later
                    // frame.
                    __instance.MoveTo(stay.Gate);
                }
                catch (Exception e)
                {
                    MiningMod.Log("forge deck: " + e.Message);
                }
                StepOff(__instance);
            }
        }

        [GamePatch(typeof(TaskCraft), "GetToils")]
        internal static class Patch_ChargeAtTheDoor
        {
            internal static void Postfix(TaskCraft __instance, ref IEnumerable<Toil> __result, CraftingStation ___station, Human ___human, CraftingBill ___bill)
            {
                // Only the station whose def is named RenriMexStation is rerouted. The enumerable
                // is wrapped lazily, so nothing runs until the toils are enumerated.
                if (__result == null || ___station?.Dec?.DecName != "RenriMexStation" || ___human == null)
                {
                    return;
                }

                // Routed receives the task itself, which is the key that DeckWalk, IsOnDeck and
                // the ingot table compare against.
                __result = Routed(__instance, __result, ___station, ___human, ___bill);
            }
        }

        /// <summary>
        /// The ingot owed by one craft task, with what is needed to spawn it and reset the station.
        /// </summary>
        private sealed class Pending
        {
            public Item Made;
            public CraftingBill Bill;
            public CraftingStation Station;
            public Human Human;
            private bool _done;

            /// <summary>
            /// The first call clears the bill's worker and spawns the item, deferred, at the given
            /// point, and later calls return at once. A failure in either step is logged, and the
            /// station's ingot display is reset to none in every case.
            /// </summary>
            public void Finish(Vector3 at)
            {
                if (_done)
                {
                    return;
                }
                _done = true;
                try
                {
                    Bill.Worker = null;
                    EntitySpawner.SpawnDeferred(Made, Human.Map, at);
                }
                catch (Exception e)
                {
                    MiningMod.Log("forge ingot: " + e.Message);
                }
                ForgeMotion.SetIngot(Station, ForgeMotion.NoIngot);
            }
        }

        // While an ingot is still to be taken off, the task counts as able to complete.
        [GamePatch(typeof(Task), "CanComplete")]
        internal static class Patch_TheIngotComesOff
        {
            /// <summary>
            /// Only turns false into true, and only for a task with a pending ingot.
            /// </summary>
            internal static void Postfix(Task __instance, ref bool __result)
            {
                Pending extracting;
                if (!__result && Extracting.TryGetValue(__instance, out extracting))
                {
                    __result = true;
                }
            }
        }

        [GamePatch(typeof(TaskCraft), "Terminate")]
        internal static class Patch_NothingIsLost
        {
            /// <summary>
            /// If the task ends while an ingot is still owed, the ingot spawns where the worker
            /// stands rather than on the pallet, so the crafted item is kept. After the normal
            /// finish in Routed the entry is already gone and nothing happens.
            /// </summary>
            internal static void Prefix(TaskCraft __instance, Human ___human)
            {
                try
                {
                    Pending extracting;
                    if (!Extracting.TryGetValue(__instance, out extracting))
                    {
                        return;
                    }
                    // ___human can be null here; the pending ingot keeps its own worker.
                    extracting.Finish(___human != null ? ___human.PositionWorld : extracting.Human.PositionWorld);
                    Extracting.Remove(__instance);
                }
                catch (Exception e)
                {
                    MiningMod.Log("forge ingot: " + e.Message);
                }
            }
        }

        // Points on the station's frame: across its side, then away from the interaction spot.
        private static readonly Vector2 Gate = new Vector2(3f, -0.5f);
        /// <summary>
        /// Setter of Task.IsInterruptible, public or not. It is null if the property is absent, and
        /// then every ?.Invoke on it does nothing.
        /// </summary>
        private static readonly MethodInfo SetInterruptible = typeof(Task).GetProperty("IsInterruptible", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetSetMethod(true);
        private static readonly Vector2 Lip = new Vector2(2.2f, -0.66f);
        private static readonly Vector2 AtDoor = new Vector2(0.61f, -0.85f);

        /// <summary>
        /// Maps each task to its pending ingot, held weakly so a finished task does not keep its
        /// entry alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Task, Pending> Extracting = new ConditionalWeakTable<Task, Pending>();
        private static readonly Vector2 Door = new Vector2(0.26f, -0.22f);
        private static readonly Vector2 AtHammer = new Vector2(2.46f, -0.954f);
        private static readonly Vector2 SetDown = new Vector2(3.1599998f, -1.454f);
        /// <summary>
        /// Detour point further out along both axes, visited before the gate when it is reachable.
        /// </summary>
        private static readonly Vector2 Round = new Vector2(4f, -1.5f);
        private static readonly Func<Toil, Agent> AgentOf = ReadAgent();

        /// <summary>
        /// A ToilMove that moves the agent directly through fixed points, setting the animation
        /// speed and direction through reflected setters. Its base target is the last point.
        /// </summary>
        private sealed class DeckWalk : ToilMove
        {
            /// <summary>
            /// GetSetMethod(true) returns the setter even when it is not public.
            /// </summary>
            private static readonly MethodInfo SetSpeed = typeof(ToilMove).GetProperty("SpeedFactor").GetSetMethod(true);
            private static readonly MethodInfo SetDirection = typeof(ToilMove).GetProperty("MovementDirection").GetSetMethod(true);
            private readonly Task _task;
            private readonly Vector3 _gate;
            private readonly Vector3[] _points;
            private readonly Vector3? _faceAtEnd;
            private readonly bool _leaves;
            /// <summary>
            /// Index of the next point to reach.
            /// </summary>
            private int _next;
            /// <summary>
            /// Starts at the agent's current yaw, so he does not snap round before the first step.
            /// </summary>
            private float _facing;

            public DeckWalk(Agent agent, Task task, Vector3 gate, Vector3[] points, Vector3? faceAtEnd, bool leaves)
                : base(agent, points[points.Length - 1], Pathfinder.PathEndBehavior.ClosestAdjacentAccessible)
            {
                _task = task;
                _gate = gate;
                _points = points;
                _faceAtEnd = faceAtEnd;
                _leaves = leaves;
                _facing = agent.Rotation.Y;
                HasPurpose = true;
            }

            public override bool DoWork(double deltaTime)
            {
                // The points are walked in straight lines, without the pathfinder.
                if (Agent.Posture.IsChangingPosture)
                {
                    return false;
                }

                // Registered on every tick rather than once, so the entry's task and gate stay
                // current and the task stays non-interruptible while he is on the deck.
                StepOn(Agent, _task, _gate);
                SetInterruptible?.Invoke(_task, new object[] { false });

                PostureType posture = Agent.Posture.GetCurrentPosture();
                // Effective speed is the stat times the posture factor, times the mood work speed
                // for humans. baseMove, the base stat times the posture factor, gives the ratio
                // used for animation speed.
                float speed = Agent.Stats.GetValue(StatDecOf.MoveSpeed) * posture.MoveSpeed;
                Human human = Agent as Human;
                if (human != null)
                {
                    speed *= human.Mood.WorkSpeedModifier;
                }
                float baseMove = StatDecOf.MoveSpeed.GetBaseValueFor(Agent) * posture.MoveSpeed;

                double budget = deltaTime;
                // Spends this frame's time across as many points as it reaches. At speed 2 and
                // deltaTime 0.1 with a point 0.15 away, step is 0.15, budget falls to 0.025, and
                // the next point gets up to 0.05 more. At a speed near zero nothing moves and the
                // toil waits.
                while (_next < _points.Length && budget > 0d && speed > 0.0001f)
                {
                    Vector3 to = _points[_next] - Agent.PositionWorld;
                    to.Y = 0f;
                    float d = to.Length();
                    // A point within 0.02 counts as reached without moving.
                    if (d < 0.02f)
                    {
                        _next++;
                        continue;
                    }

                    Vector3 dir = to / d;
                    _facing = Mathf.Atan2(dir.X, dir.Z);
                    Vector3 local = (dir * speed).ToLocalSpaceNormalized(Agent.WorldTransform.Basis);
                    SetSpeed.Invoke(this, new object[] { baseMove > 0.0001f ? speed / baseMove : 1f });
                    // The direction is converted into the agent's local frame, and X is negated
                    // for the animation input.
                    SetDirection.Invoke(this, new object[] { new Vector2(-local.X, local.Z) });

                    float step = Mathf.Min(d, speed * (float)budget);
                    budget -= step / speed;
                    Agent.MoveTo(Agent.PositionWorld + dir * step);
                    // A step that covers the remaining distance, within a small tolerance, moves
                    // on to the next point.
                    if (step >= d - 0.0001f)
                    {
                        _next++;
                    }
                }

                // The toil is not done until every point is reached, so it is asked again on the
                // next tick.
                if (_next < _points.Length)
                {
                    return false;
                }
                // Stops the walk animation and, if given, turns toward faceAtEnd. Only a leaving
                // walk steps off and restores interruptibility.
                SetDirection.Invoke(this, new object[] { Vector2.Zero });
                if (_faceAtEnd.HasValue)
                {
                    Vector3 e = _faceAtEnd.Value - Agent.PositionWorld;
                    _facing = Mathf.Atan2(e.X, e.Z);
                }
                if (_leaves)
                {
                    StepOff(Agent);
                    SetInterruptible?.Invoke(_task, new object[] { true });
                }
                return true;
            }

            public override float GetFacingAngle()
            {
                return _facing;
            }
        }

        [GamePatch(typeof(ToilDepositCraftingMaterial), "GetFacingAngle")]
        internal static class Patch_FaceTheDoor
        {
            // On the deck he faces the door while he loads the charge.
            internal static void Postfix(ToilDepositCraftingMaterial __instance, CraftingStation ___station, ref float __result)
            {
                try
                {
                    // At RenriMexStation, while he is on the deck, the deposit faces along az,
                    // away from the interaction spot. Anywhere else, or on any exception, the
                    // original angle stands.
                    Agent agent = AgentOf(__instance);
                    if (___station?.Dec?.DecName != "RenriMexStation" || !IsOnDeck(agent))
                    {
                        return;
                    }
                    Vector3 mid, ax, az;
                    if (!Frame(___station, out mid, out ax, out az))
                    {
                        return;
                    }
                    Vector3 toDoor = az;
                    __result = Mathf.Atan2(toDoor.X, toDoor.Z);
                }
                catch
                {
                }
            }
        }

        [GamePatch(typeof(FailOnCannotFulfillIngredients), "Evaluate")]
        internal static class Patch_TheOreIsInHand
        {
            // Someone on the deck does not fail for missing ingredients.
            internal static void Postfix(Agent ___agent, ref bool __result)
            {
                // Turns a failure into a pass only for an agent on the deck, and all other agents
                // keep the evaluated result.
                if (__result && IsOnDeck(___agent))
                {
                    __result = false;
                }
            }
        }

        [GamePatch(typeof(Agent), "BumpToNearestTraversableTile")]
        internal static class Patch_StaysOnTheDeck
        {
            // Someone on the deck is not bumped off it.
            internal static bool Prefix(Agent __instance)
            {
                // Returns false only for an agent on the deck, and true for everyone else.
                return !IsOnDeck(__instance);
            }
        }

        [GamePatch(typeof(FailOnPathUnreachable), "Evaluate")]
        internal static class Patch_TheWayBackIsKnown
        {
            // Someone on the deck does not fail for an unreachable path.
            internal static void Postfix(Agent ___agent, ref bool __result)
            {
                // As in the ingredient check, only a failing result for an agent on the deck is
                // overturned.
                if (__result && IsOnDeck(___agent))
                {
                    __result = false;
                }
            }
        }

        /// <summary>
        /// Stands at the hammer spot with tongs for TongsSeconds. It moves the station's ingot
        /// display through taken and on-pallet, and shows the loaded tool while the ingot is
        /// gripped.
        /// </summary>
        private sealed class ToilTongs : Toil
        {
            private readonly Pending _pending;
            private readonly float _facing;
            private readonly Vector3 _setDown;
            private readonly DisplayToolDec _empty;
            private readonly DisplayToolDec _loaded;
            private bool _taken;
            private bool _set;

            public ToilTongs(Agent agent, Pending pending, float facing, Vector3 setDown)
                : base(agent)
            {
                _pending = pending;
                _facing = facing;
                _setDown = setDown;
                AnimType = Database<ActionAnimType>.Get(TongsName);
                RequiredPosture = PostureTypeOf.Standing;
                _empty = Database<DisplayToolDec>.Get("AshMining_ToolTongs");
                _loaded = Database<DisplayToolDec>.Get("AshMining_ToolTongsIngot");
                HeldTool = _empty;
            }

            public override bool DoWork(double deltaTime)
            {
                // The base turns him first. DoWork does nothing until he is squared up.
                if (!IsFacingAligned)
                {
                    return false;
                }
                // Progress grows as a fraction of TongsSeconds, so a 0.1 s tick adds about 0.024.
                Progress += (float)deltaTime / TongsSeconds;

                // Each display change fires once, guarded by its flag. A large tick that jumps
                // past both thresholds fires both in order.
                if (!_taken && Progress >= TongsFrom)
                {
                    _taken = true;
                    ForgeMotion.SetIngot(_pending.Station, ForgeMotion.IngotTaken);
                }
                // The loaded tool model shows only between the grip and the set-down.
                HeldTool = (Progress >= TongsFrom && Progress < TongsUntil) ? _loaded : _empty;
                if (!_set && Progress >= TongsUntil)
                {
                    _set = true;
                    ForgeMotion.SetIngot(_pending.Station, ForgeMotion.IngotOnPallet);
                }
                return Progress >= 1f;
            }

            public override float GetFacingAngle()
            {
                // From TongsTurn on he faces half a turn from the start, which, given the angle
                // Routed passes in, is toward the interaction spot side.
                if (Progress >= TongsTurn)
                {
                    return _facing + Mathf.Pi;
                }
                return _facing;
            }
        }
    }
}
