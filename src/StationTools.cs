using System;
using Ascent.AI;
using Ascent.Entities;
using Dec;
using RenriMex.NativeKit;

namespace AshMining
{
    // A tool belongs to the station, and the station's dec — not the blacksmith — says which
    // one is in the blacksmith's hands, while they work it.
    internal static class StationTools
    {
        // Where the motion files are named: <station>_Work and <station>_Load.
        internal const string WorkSuffix = "_Work";
        internal const string LoadSuffix = "_Load";

        // What a station's tend-the-fire needs: what the blacksmith has in hand, and when in
        // the work clip she has which.
        internal sealed class Tool
        {
            public string Empty;    // what she has while tending the fire
            public string Loaded;   // what she has while feeding it, or null
            /// <summary>
            /// From and Until are fractions of the clip, 0 to 1, and the load is in hand from From
            /// up to but not including Until.
            /// </summary>
            public double From;     // her progress, on this clip, at which the load is in hand
            public double Until;
        }

        // Everywhere there is a fire for a blacksmith to tend, and what feeding it looks like.
        // $"{station}_Work" is the motion file that it happens with, whatever its authored length.
        internal static readonly System.Collections.Generic.Dictionary<string, Tool> Tools = new()
        {
            ["AshFurnace"] = new Tool { Empty = "AshMining_ToolShovel", Loaded = "AshMining_ToolShovelCoal", From = 0.172, Until = 0.547 },
        };

        // Everywhere she stands and works with no work clip of her own: the forge.
        internal static readonly System.Collections.Generic.HashSet<string> StandsBy = new()
        {
            "RenriMexStation",
        };

        // Loading a station: how long its load clip lasts, and the point in it at which the
        // load leaves her hands.
        internal static readonly System.Collections.Generic.Dictionary<string, Load> Loads = new()
        {
            ["AshFurnace"]      = new Load { Seconds = 2.967f, Release = 0.47191012f },
            ["RenriMexStation"] = new Load { Seconds = 2.967f, Release = 0.47191012f, OnlyWhereSet = true },
        };

        internal sealed class Load
        {
            public float  Seconds;
            /// <summary>
            /// A fraction of the clip, 0 to 1, compared against the clip's progress.
            /// </summary>
            public float  Release;
            public bool   OnlyWhereSet;
        }

        /// <summary>
        /// Null for a null entity, a missing dec, or a station not listed in Loads.
        /// </summary>
        static Load LoadOf(Entity e) =>
            e?.Dec != null && Loads.TryGetValue(e.Dec.DecName, out var l) ? l : null;

        // Swaps the tool, out of a table defined in data — a blacksmith in another style
        // brings the station's own tools, and a station not in the table carries her none.
        [GamePatch(typeof(ToilCraft), nameof(ToilCraft.DoWork))]
        internal static class Patch_ToilCraft
        {
            internal static void Postfix(ToilCraft __instance, CraftingBill ___bill)
            {
                try
                {
                    // Called before the table lookup, so stations missing from Tools are still
                    // reported.
                    ForgeMotion.Worked(___bill?.Station);
                    var key = ___bill?.Station?.Dec?.DecName;
                    // Only while the station's own work clip runs, so other clips keep the tool
                    // they came with.
                    if (key == null || __instance?.AnimType?.DecName != key + WorkSuffix ||
                        !Tools.TryGetValue(key, out var t)) return;
                    var local = __instance.Progress * __instance.AnimType.ScaleFactor;
                    // Keeps only the fraction, so progress wraps onto the clip. A progress of 0.8
                    // at scale 2.5 gives 2.0, which becomes 0.0 at the clip's start.
                    local -= Math.Floor(local);
                    FurnaceFx.Worked(___bill.Station, local);
                    // The loaded tool is held on the half-open span From ≤ local < Until. With no
                    // Loaded tool the empty one is always shown.
                    var loaded = t.Loaded != null && local >= t.From && local < t.Until;
                    __instance.HeldTool = Database<DisplayToolDec>.Get(loaded ? t.Loaded : t.Empty);
                }
                catch { /* one missed prop must never stop the work */ }
            }
        }

        // A station she stands and works at — read from the map above: her work clip is cleared.
        [GamePatch(typeof(ToilCraft), null, new[] { typeof(Agent), typeof(CraftingBill) }, GamePatchKind.Constructor)]
        internal static class Patch_StandBy
        {
            internal static void Postfix(ToilCraft __instance, CraftingBill bill)
            {
                var key = bill?.Station?.Dec?.DecName;
                if (key != null && StandsBy.Contains(key))
                    __instance.AnimType = null;
            }
        }

        // Loading a listed station plays that station's own load clip, where one exists.
        [GamePatch(typeof(ToilDepositCraftingMaterial), null, new[] { typeof(Agent), typeof(CraftingStation), typeof(CraftingBill) }, GamePatchKind.Constructor)]
        internal static class Patch_SetOnTheStation
        {
            internal static void Postfix(ToilDepositCraftingMaterial __instance, CraftingStation station)
            {
                var l = LoadOf(station);
                // OnlyWhereSet stations keep the load clip the game gives them; only their timing
                // and release points from Loads apply.
                if (l == null || l.OnlyWhereSet) return;
                var d = Database<ActionAnimType>.Get(station.Dec.DecName + LoadSuffix);
                // If no such clip exists, the game's own clip stays.
                if (d != null) __instance.AnimType = d;
            }
        }

        [GamePatch(typeof(ToilDepositCraftingMaterial), nameof(ToilDepositCraftingMaterial.DoWork))]
        internal static class Patch_LoadTakesItsTime
        {
            static void Prefix(ToilDepositCraftingMaterial __instance, CraftingStation ___station, ref double deltaTime)
            {
                var l = LoadOf(___station);
                // Only while the station's own load clip runs, so the toil's pace is left alone
                // with any other clip.
                if (l != null && __instance.AnimType?.DecName == ___station.Dec.DecName + LoadSuffix)
                    deltaTime *= 1.5 / l.Seconds;
            }
        }

        [GamePatch(typeof(RigNode), nameof(RigNode.GetCurrentAttachments))]
        internal static class Patch_LoadLeavesTheHands
        {
            static void Postfix(RigNode __instance, ref AttachmentData __result)
            {
                // Clears the hauled item from the hands once the load clip passes its release
                // point, before the toil itself ends.
                if (__result.HauledItem == null) return;
                var task = __instance.TrackedAgent?.ActiveTask;
                var key  = task?.CurrentAnimation?.DecName;
                if (key == null || !key.EndsWith(LoadSuffix)) return;
                // The station's name is recovered by cutting "_Load" from the clip name.
                // "AshFurnace_Load" gives "AshFurnace".
                if (Loads.TryGetValue(key[..^LoadSuffix.Length], out var l) && task.CurrentAnimationProgress >= l.Release)
                    __result.HauledItem = null;
            }
        }
    }
}
