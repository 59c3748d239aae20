/*
 * Makes the natural cliff blocks minable, lays ore seams through them from each map's seed,
 * dresses ore blocks in a veined shader per ore and grade, and rolls stone and ore drops for each
 * mined block. A single scheduled tick applies the one-time dec patch, lays seams once per map,
 * runs lab trigger-file commands, reports watched digs, drains the pick queue and ticks cave-ins.
 * Marking a block stores its ore code (ore × 3 + grade) in shared tables, and those tables drive
 * the mining time, the render override, the info readout and the drop lottery. Postfixes on the
 * renderer refresh, the mining toil and the info readout read those tables, and closing the world
 * clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;

namespace AshMining;

/// <summary>
/// Minable cliffs: the natural rock walls get a mining component, ore seams are laid through them from the
/// map seed, ore blocks wear a veined material per ore and grade, and a mined block rolls its stone and ore
/// drops out of shuffled lottery bags.
/// </summary>
internal static class CliffMine
{
    internal static void Arm(IModHost2 host)
    {
        // Order matters within the tick: Patch sets _patched, which SeamsTick checks, so seams can
        // be laid in the same tick the cliff dec becomes mineable rather than one tick later.
        host.ScheduleEvery(10, () => { Patch(); SeamsTick(); Poll(); Watch(); CliffPick.Drain(); CaveTick(); });
        host.AddDevCommand("Deep Veins", "Cliff: camera on the next seam face", DevFace);
        host.AddDevCommand("Deep Veins", "Cliff: dig out the six nearest seam faces now", DevDigFaces);
        host.AddDevCommand("Deep Veins", "Cliff: report the seams on this map", () => MiningMod.Log("[cliff] " + SeamReport(World.Active?.ActiveMap)));
        // If subscribing throws, Arm still finishes registering its commands, just without the
        // per-world cleanup hook.
        try { host.Subscribe("WorldClosed", _ => ReleaseWorld()); } catch { }
        // Lab is read once from the ASHMINING_LAB environment variable, so these tuning commands
        // and the trigger-file commands exist only when it was "1" at type load.
        if (Lab)
        {
            host.AddDevCommand("Deep Veins", "Cliff: Mine tool (drag over cliffs)", () => Mouse.SetMode(OrderDecOf.Mine.Worker.GetMouseMode()));
            host.AddDevCommand("Deep Veins", "Cliff: Pickaxe: drag over cliffs to mine them NOW (you, not the colonists)", () => Mouse.SetMode(new CliffPick()));
            host.AddDevCommand("Deep Veins", "Cliff: Mine everything marked NOW", CliffPick.MineMarkedNow);
            host.AddDevCommand("Deep Veins", "Cliff: Iron seam in the cliff nearest the colonists", SeamNearUs);
            host.AddDevCommand("Deep Veins", "Cliff: Veins bigger (zoom in)", () => VeinSize(+1));
            host.AddDevCommand("Deep Veins", "Cliff: Veins smaller (zoom out)", () => VeinSize(-1));
            // Step takes the index by reference, so the chosen step survives and SetVeins hands it
            // to materials created later; the same word serves as log label and shader parameter
            // name.
            host.AddDevCommand("Deep Veins", "Cliff: Veins thicker", () => Step(ref _thick, Thicks, +1, "thick", "thick"));
            host.AddDevCommand("Deep Veins", "Cliff: Veins thinner", () => Step(ref _thick, Thicks, -1, "thick", "thick"));
            host.AddDevCommand("Deep Veins", "Cliff: Veins glow more", () => Step(ref _glow, Glows, +1, "glow", "glow"));
            host.AddDevCommand("Deep Veins", "Cliff: Veins glow less", () => Step(ref _glow, Glows, -1, "glow", "glow"));
            host.AddDevCommand("Deep Veins", "Cliff: Veins bevel more", () => Step(ref _bevel, Bevels, +1, "bevel", "bevel"));
            host.AddDevCommand("Deep Veins", "Cliff: Veins bevel less", () => Step(ref _bevel, Bevels, -1, "bevel", "bevel"));
            // Toggles reach only materials that already exist; materials built later read _sharp
            // and _shine in SetVeins.
            host.AddDevCommand("Deep Veins", "Cliff: Veins sharp on/off", () => { _sharp = !_sharp; Each(m => m.SetShaderParameter("sharp", _sharp)); Log("veins sharp " + _sharp); });
            host.AddDevCommand("Deep Veins", "Cliff: Veins shine on/off", () => { _shine = !_shine; Each(m => m.SetShaderParameter("shine", _shine ? 1f : 0f)); Log("veins shine " + _shine); });
        }
        Log("ready");
    }

    // ---------------------------------------------------------------------
    // Cave-ins are ticked on the host's scheduler.
    // ---------------------------------------------------------------------

    private static void CaveTick()
    {
        // A null map is passed straight to CaveIns.Tick when no world or map is active; any
        // exception is logged here so the rest of the scheduled tick is not torn down.
        try { CaveIns.Tick(World.Active?.ActiveMap); }
        catch (Exception x) { Log($"⚠ cave-ins: {x.Message}"); }
    }

    // ---------------------------------------------------------------------
    // Stone lottery — what a mined cliff block drops.
    // ---------------------------------------------------------------------

    /// <summary>
    /// After a cliff block is mined: maybe a stack of stone, and for an ore block maybe a stack of its ore,
    /// scaled by the ore's pickaxe tier.
    /// </summary>
    internal static void StoneLottery(Entity at)
    {
        // A block no longer on a map gets nothing. Stone comes from one shared bag, so exactly one
        // stone stack falls in every LotteryEvery mined cliff blocks, ore or not.
        if (at.Map == null) return;
        if (Draw(Bag, LotteryEvery)) Drop(at, "StoneBlocks", Roll(StoneRoll));
        if (!OreGrade.TryGetValue(at, out int code)) return;                 // not an ore block: no ore chunk
        // Code 7, for example, is ore 7 / 3 = 2 and grade 7 % 3 = 1, common, so it draws from bag
        // 7 with one win in OreEvery[1] = 2 tickets.
        OreTable.Ore ore = OreTable.All[code / 3];
        int grade = code % 3;
        if (!Draw(OreBags[code], OreEvery[grade])) return;
        // The tier indexes DropScale and is clamped to its last entry, so tier 3 scales by 0.5 and
        // any tier of 4 or more scales by 0.35.
        float scale = DropScale[Math.Min(DropScale.Length - 1, PickaxeTiers.TierOfOre(ore.Name))];
        // A common roll of 27 at scale 0.5 gives 13.5, which Math.Round takes to the even 14;
        // Math.Max keeps every winning ore drop at one item or more.
        Drop(at, ore.Item, Math.Max(1, (int)Math.Round(Roll(OreRoll[grade]) * scale)));
    }

    /// <summary>
    /// Averages two uniform draws, each inclusive of Hi because Next excludes its upper bound, and
    /// rounds halves up with the +1. Draws 10 and 13 give (23 + 1) / 2 = 12. Middle values come up
    /// more often than the ends.
    /// </summary>
    private static int Roll((int Lo, int Hi) r) => (Rng.Next(r.Lo, r.Hi + 1) + Rng.Next(r.Lo, r.Hi + 1) + 1) / 2;

    /// <summary>
    /// One draw from a shuffled bag: the bag is <paramref name="every"/> tickets long, one of them a win,
    /// refilled and reshuffled when empty.
    /// </summary>
    private static bool Draw(List<bool> bag, int every)
    {
        // A bag of every tickets holds exactly one win, so each full cycle of every draws yields
        // exactly one true; with every = 1 every draw wins. every must be at least 1, or the empty
        // bag is indexed.
        if (bag.Count == 0)
        {
            for (int i = 0; i < every; i++) bag.Add(i == 0);             // win first, then the shuffle below
            for (int i = bag.Count - 1; i > 0; i--)                      // Fisher-Yates
            { int j = Rng.Next(i + 1); (bag[i], bag[j]) = (bag[j], bag[i]); }
        }
        // Taking the last ticket lets RemoveAt drop it without shifting the list; the order is
        // already random from the shuffle.
        bool win = bag[^1];
        bag.RemoveAt(bag.Count - 1);
        return win;
    }

    /// <summary>
    /// Spawns a stack of the item where the block stood.
    /// </summary>
    private static void Drop(Entity at, string item, int count)
    {
        // The item dec is looked up by name on each drop; the stack is spawned deferred at the
        // mined block's world position.
        var chunk = (Item)Database<ItemDec>.Get(item).MakeEntity();
        chunk.StackCount = count;
        EntitySpawner.SpawnDeferred(chunk, at.Map, at.PositionWorld, false);
    }

    // ---------------------------------------------------------------------
    // The look: each ore code gets its own vein material in place of the cliff's shared one.
    // ---------------------------------------------------------------------

    private static void Each(Action<ShaderMaterial> f)
    {
        // Slots stay null for ore codes no renderer has asked for yet, so dev changes reach only
        // materials already built.
        foreach (ShaderMaterial? m in OreMats)
            if (m != null) f(m);
    }

    /// <summary>
    /// Runs after the renderer rebuilds its node, which replaces the mesh's material, so the ore
    /// material has to be put back on every rebuild. Renderers without an ore code, or without a
    /// built node, are left alone.
    /// </summary>
    private static void RefreshPost(AtlasRenderer __instance)
    {
        try
        {
            if (!OreLook.TryGetValue(__instance, out int code) || RenderNode.GetValue(__instance) is not Node3D node) return;
            // The material passed in is whatever the renderer currently holds; after the first
            // swap that is the ore material itself, which OreMat returns from its cache.
            Material mat = OreMat((Material)RenderMat.GetValue(__instance)!, code);
            node.GetChild<MeshInstance3D>(0).SetSurfaceOverrideMaterial(0, mat);
            // Writing the ore material into the renderer's private material field keeps the
            // renderer and its mesh in agreement. The count is reported by the orelook command,
            // and any exception is swallowed so rendering carries on.
            RenderMat.SetValue(__instance, mat);
            Reapplied++;
        }
        catch { }
    }

    /// <summary>
    /// Returns one cached material per ore code. The first material is built from the cliff's
    /// StandardMaterial3D, copying its albedo texture, UV scale and colour into the vein shader's
    /// rock uniforms.
    /// </summary>
    private static Material OreMat(Material cliff, int code)
    {
        if (OreMats[code] != null) return OreMats[code]!;
        if (cliff is ShaderMaterial)
        {
            // A ShaderMaterial here means the renderer already wears some ore material and the
            // plain cliff material is gone, so another code's material is cloned, which carries
            // the rock uniforms, and only its vein settings are rewritten.
            return OreMats[code] = Copy(OreMats.First(x => x != null)!, code);
        }
        var std = (StandardMaterial3D)cliff;
        var mat = new ShaderMaterial { Shader = new Shader { Code = VeinShader } };
        mat.SetShaderParameter("rock", std.AlbedoTexture);
        // The shader samples the rock texture at world position × rock_scale on all three axes, so
        // only the X of the UV scale is carried over.
        mat.SetShaderParameter("rock_scale", std.Uv1Scale.X);
        mat.SetShaderParameter("Color", std.AlbedoColor);
        OreMats[code] = mat;
        SetVeins(mat, code);
        return mat;
    }

    /// <summary>
    /// The duplicate is a separate material, so SetVeins can change its grade uniforms without
    /// touching the source code's material.
    /// </summary>
    private static ShaderMaterial Copy(ShaderMaterial from, int code)
    {
        var mat = (ShaderMaterial)from.Duplicate();
        SetVeins(mat, code);
        return mat;
    }

    private static void Step(ref int i, float[] steps, int by, string what, string param)
    {
        // The index is clamped, so stepping past either end repeats the end value: _thick at 6
        // with +1 stays at 6, which is 0.16.
        i = Math.Clamp(i + by, 0, steps.Length - 1);
        float v = steps[i];
        Each(m => m.SetShaderParameter(param, v));
        Log($"veins {what}: {v}");
    }

    private static void VeinSize(int step)
    {
        _size = Math.Clamp(_size + step, 0, Sizes.Length - 1);
        Each(m => m.SetShaderParameter("vein_tile", Sizes[_size]));
        // Sizes[2] = 8 m is the default, so a 12 m tile logs as 1.5x the painted size.
        Log($"veins: one tile = {Sizes[_size]} m ({Sizes[_size] / 8f:0.##}x the painted size)");
    }

    /// <summary>
    /// Finds the unmarked cliff block horizontally nearest the living, non-downed player colonists
    /// and runs the lab "seam" command there with radius 14.
    /// </summary>
    private static void SeamNearUs()
    {
        Map? map = World.Active?.ActiveMap;
        var colonists = map?.GetSpawnedEntities<Human>().Where(h => h.Faction != null && h.Faction.IsPlayer && !h.IsDeadOrDowned).ToList();
        if (colonists == null || colonists.Count == 0)
        {
            Log("seam: no colonists");
            return;
        }
        // Y is zeroed on both ends of the distance, so the search is by map column and ignores
        // height.
        var mid = new Vector3(colonists.Average(h => h.PositionWorld.X), 0f, colonists.Average(h => h.PositionWorld.Z));
        Entity? nearest = map!.GetSpawnedEntities<Entity>()
            .Where(e => e.Dec == Cliff && !Ore.Contains(e))
            .OrderBy(e => new Vector3(e.PositionWorld.X, 0f, e.PositionWorld.Z).DistanceSquaredTo(mid))
            .FirstOrDefault();
        if (nearest == null)
        {
            Log("seam: no cliff on this map");
            return;
        }
        Vector3I at = Tile(nearest);
        // The seam command marks with code = grade, that is codes 0 to 2, which belong to the
        // first entry of OreTable.All.
        Run(map, new[] { "seam", at.X.ToString(), at.Z.ToString(), "14" });
    }

    /// <summary>
    /// Returns a line for the log. The overlay path uses the _oreTex override when set, otherwise
    /// the ore's own name, so one texture per ore serves all three grades.
    /// </summary>
    private static string SetVeins(ShaderMaterial m, int code)
    {
        string path = "res://renrimex.mining/Ore/Ore_" + (_oreTex ?? OreTable.All[code / 3].Name) + "_overlay.png";
        var look = GradeLook[code % 3];
        // Grade transforms are set before the texture load, so they are in place even when the
        // overlay is missing.
        m.SetShaderParameter("rot", look.Rot);
        m.SetShaderParameter("flip", look.Flip);
        m.SetShaderParameter("shift", look.Shift);
        m.SetShaderParameter("tile_mul", look.TileMul);
        m.SetShaderParameter("coverage", look.Coverage);
        m.SetShaderParameter("thick_add", look.ThickAdd);
        m.SetShaderParameter("glow_add", look.GlowAdd);
        Image? img = null;
        try
        {
            img = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse)?.GetImage() : null;
        }
        catch { }
        if (img == null)
        {
            // Without an overlay image the shader draws its generated Voronoi cracks instead, and
            // the global vein steps below are not pushed to this material.
            m.SetShaderParameter("has_veins", false);
            return "no overlay at " + path + ": generated cracks";
        }
        // The bevel samples the overlay with textureLod at a blurrier mip level, so the image is
        // decompressed and given mipmaps before it becomes a texture.
        if (img.IsCompressed()) img.Decompress();
        img.GenerateMipmaps(false);
        m.SetShaderParameter("veins", ImageTexture.CreateFromImage(img));
        m.SetShaderParameter("has_veins", true);
        // Copies in the current global dev steps, so a material built after tuning matches the
        // ones already adjusted.
        m.SetShaderParameter("vein_tile", Sizes[_size]);
        m.SetShaderParameter("thick", Thicks[_thick]);
        m.SetShaderParameter("glow", Glows[_glow]);
        m.SetShaderParameter("shine", _shine ? 1f : 0f);
        m.SetShaderParameter("sharp", _sharp);
        m.SetShaderParameter("bevel", Bevels[_bevel]);
        return $"overlay {path} {img.GetWidth()}x{img.GetHeight()}";
    }

    /// <summary>
    /// One props object per grade, shared by every ore, built on first use. Its harvest is empty
    /// because drops come from the lottery, and its mining time is 90 against the plain cliff's 60.
    /// </summary>
    private static MineableProps OreMine(int code) =>
        OreMines[code % 3] ??= new MineableProps { Harvest = new Dictionary<ItemDec, int>(), TimeToMine = 90f };

    /// <summary>
    /// Spatial shader: the rock texture is blended triplanar by the normal, then either the painted
    /// overlay is laid on from the two side projections with the grade's turn, mirror, shift and
    /// scale, widened by 16 taps when thick &gt; 0, cut into two hard alpha steps when sharp,
    /// thinned in noise patches when coverage &lt; 1, and bevelled by a height-gradient normal tilt
    /// with painted top-light, or, when has_veins is false, noise-jittered Voronoi cracks are drawn
    /// only in noise patches on steep faces. Overlay emission, specular, roughness and metallic
    /// scale with the vein mask.
    /// </summary>
    private const string VeinShader = @"
shader_type spatial;
render_mode blend_mix, depth_draw_opaque, cull_back, diffuse_toon, specular_toon;
uniform vec4 Color : source_color = vec4(1.0);
uniform sampler2D rock : source_color, filter_linear_mipmap, repeat_enable;
uniform float rock_scale = 0.125;
uniform vec3 vein_dark : source_color = vec3(0.32, 0.10, 0.06);
uniform vec3 vein_light : source_color = vec3(0.70, 0.30, 0.16);
uniform float cell = 0.42;
uniform float width = 0.045;
uniform float rim = 2.6;
uniform float patch_cut = 0.2;
uniform sampler2D veins : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
uniform bool has_veins = false;
uniform float vein_tile = 8.0;
uniform float thick = 0.0;
uniform float glow = 0.0;
uniform float shine = 0.0;
uniform bool sharp = true;
uniform float bevel = 0.0;
uniform float bevel_lod = 1.0;
uniform float bevel_shade = 5.0;
uniform float bevel_inside = 1.0;
// 11-11, Daldetra: ONE texture per ore, the grades by optical trickery: each grade turns (90° steps), mirrors and shifts the
// same overlay, draws it at its own scale, and lean shows only part of it (coverage). On top of the global steps above.
uniform int rot = 0;
uniform vec2 flip = vec2(1.0);
uniform vec2 shift = vec2(0.0);
uniform float tile_mul = 1.0;
uniform float coverage = 1.0;
uniform float thick_add = 0.0;
uniform float glow_add = 0.0;
varying vec3 wpos;
varying vec3 wnrm;

void vertex() {
    wpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
    wnrm = normalize(mat3(MODEL_MATRIX) * NORMAL);
}

// the grade's turn/mirror/shift of overlay uv, and the same for a gradient taken in the turned uv (back to the plain uv)
vec2 xf(vec2 uv) {
    uv = uv * flip + shift;
    if (rot == 1) return vec2(-uv.y, uv.x);
    if (rot == 2) return -uv;
    if (rot == 3) return vec2(uv.y, -uv.x);
    return uv;
}
vec2 xg(vec2 g) {
    if (rot == 1) g = vec2(g.y, -g.x);
    else if (rot == 2) g = -g;
    else if (rot == 3) g = vec2(-g.y, g.x);
    return g * flip;
}

// the overlay grown outward by `thick` metres: the strongest of 16 taps on two rings (a vein widens, the layout stays)
// bevel (11-07, Daldetra: bevel it a little so it actually looks like ore): the overlay read as a height map — the vein body
// raised, its lighter chunks a little higher — from a blurrier mip so the slope runs a few cm, not one texel
float hgt(vec2 uv) { vec4 t = textureLod(veins, uv, bevel_lod); return t.a * (0.7 + 0.6 * dot(t.rgb, vec3(0.333))); }
vec2 hgrad(vec2 uv) {
    float e = exp2(bevel_lod) / 2048.0;
    return vec2(hgt(uv + vec2(e, 0.0)) - hgt(uv - vec2(e, 0.0)), hgt(uv + vec2(0.0, e)) - hgt(uv - vec2(0.0, e))) / (2.0 * e);
}

vec4 fat(vec2 uv) {
    vec4 best = texture(veins, uv);
    float th = thick + thick_add;
    if (th <= 0.0) return best;
    float r = th / (vein_tile * tile_mul);
    for (int i = 0; i < 8; i++) {
        float an = float(i) * 0.785398;
        vec2 d = vec2(cos(an), sin(an)) * r;
        vec4 a = texture(veins, uv + d); if (a.a > best.a) best = a;
        vec4 b = texture(veins, uv + d * 0.5); if (b.a > best.a) best = b;
    }
    return best;
}

vec3 hash3(vec3 p) {
    p = vec3(dot(p, vec3(127.1, 311.7, 74.7)), dot(p, vec3(269.5, 183.3, 246.1)), dot(p, vec3(113.5, 271.9, 124.6)));
    return fract(sin(p) * 43758.5453123);
}

float vnoise(vec3 p) {
    vec3 i = floor(p); vec3 f = fract(p); f = f * f * (3.0 - 2.0 * f);
    float a = hash3(i).x, b = hash3(i + vec3(1, 0, 0)).x, c = hash3(i + vec3(0, 1, 0)).x, d = hash3(i + vec3(1, 1, 0)).x;
    float e = hash3(i + vec3(0, 0, 1)).x, g = hash3(i + vec3(1, 0, 1)).x, h = hash3(i + vec3(0, 1, 1)).x, k = hash3(i + vec3(1, 1, 1)).x;
    return mix(mix(mix(a, b, f.x), mix(c, d, f.x), f.y), mix(mix(e, g, f.x), mix(h, k, f.x), f.y), f.z);
}

// distance to the nearest Voronoi cell border (two passes, as Inigo Quilez's voronoi edges), in cell units
float crack_dist(vec3 x) {
    vec3 n = floor(x); vec3 f = fract(x);
    vec3 mg = vec3(0.0); vec3 mr = vec3(0.0); float md = 8.0;
    for (int k = -1; k <= 1; k++) for (int j = -1; j <= 1; j++) for (int i = -1; i <= 1; i++) {
        vec3 g = vec3(float(i), float(j), float(k));
        vec3 r = g + hash3(n + g) - f;
        float d = dot(r, r);
        if (d < md) { md = d; mr = r; mg = g; }
    }
    md = 8.0;
    for (int k = -1; k <= 1; k++) for (int j = -1; j <= 1; j++) for (int i = -1; i <= 1; i++) {
        vec3 g = mg + vec3(float(i), float(j), float(k));
        vec3 r = g + hash3(n + g) - f;
        if (dot(mr - r, mr - r) > 0.00001) md = min(md, dot(0.5 * (mr + r), normalize(r - mr)));
    }
    return md;
}

void fragment() {
    vec3 w = abs(wnrm); w /= (w.x + w.y + w.z);
    vec3 tp = wpos * rock_scale * vec3(1.0, -1.0, 1.0);
    vec3 base = texture(rock, tp.xy).rgb * w.z + texture(rock, tp.xz).rgb * w.y + texture(rock, tp.zy * vec2(-1.0, 1.0)).rgb * w.x;
    base *= Color.rgb;
    vec3 p = wpos / cell + 0.35 * (vec3(vnoise(wpos * 1.7), vnoise(wpos * 1.7 + 11.3), vnoise(wpos * 1.7 + 23.7)) - 0.5);
    float d = crack_dist(p) * cell;
    float wd = width * smoothstep(patch_cut, patch_cut + 0.35, vnoise(wpos * 0.9 + 5.0));
    wd *= smoothstep(0.75, 0.45, abs(wnrm.y));
    vec3 col = base;
    if (has_veins) {
        // Grok's painted overlay (straight alpha), same 8 m tile as the rock, from the two side projections only
        float vm = smoothstep(0.75, 0.45, abs(wnrm.y));
        // 11-08, Daldetra: one part bevelled, the other faded. an even blend gave diagonal facets two half-strength copies that
        // don't line up (and whose bevels cancel); raised to a high power, each facet takes the nearer side almost wholly
        vec2 s = pow(vec2(w.z, w.x), vec2(8.0));
        s /= max(s.x + s.y, 0.0001);
        vec3 tv = wpos / (vein_tile * tile_mul) * vec3(1.0, -1.0, 1.0);
        vec2 u1 = xf(tv.xy), u2 = xf(tv.zy * vec2(-1.0, 1.0));
        vec4 o = fat(u1) * s.x + fat(u2) * s.y;
        // sharp (11-07, Daldetra: they're blurry): the overlay is a ~3x upscale, so cut its alpha into two hard-edged steps —
        // the vein body and its dark rim — antialiased over one screen pixel, instead of letting the soft edge smear
        float a = o.a;
        if (sharp) {
            float fw = max(fwidth(a), 0.02);
            a = max(smoothstep(0.55 - fw, 0.55 + fw, a), 0.55 * smoothstep(0.12 - fw, 0.12 + fw, a));
        }
        float k = a * vm;
        // lean: only part of the overlay shows, in slow world-space patches (the seam reads thinner, not paler)
        if (coverage < 1.0) k *= smoothstep(1.0 - coverage - 0.12, 1.0 - coverage + 0.12, vnoise(wpos * 0.45 + 17.0));
        float lit = 1.0;
        if (bevel > 0.0 && vm > 0.0) {
            // height gradient per metre in world space for each side projection (uv = (x,-y)/tile and (-z,-y)/tile), then
            // tilt the normal against it: n' = n - grad h
            vec2 g1 = xg(hgrad(u1)), g2 = xg(hgrad(u2));
            vec3 gw = (s.x * vec3(g1.x, -g1.y, 0.0) + s.y * vec3(0.0, -g2.y, -g2.x)) * (bevel * vm / (vein_tile * tile_mul));
            vec3 n = normalize(wnrm - (gw - dot(gw, wnrm) * wnrm));
            NORMAL = normalize((VIEW_MATRIX * vec4(n, 0.0)).xyz);
            // the walls sit in shade (no sun to catch the tilt; cliff13 showed 0-5 cm all alike), so the bevel also paints
            // its own light from above: a vein's upper edge lit, its lower edge and the rock just under it shaded
            lit = clamp(1.0 - bevel_shade * gw.y, 0.45, 1.7);
            // ore only: keep the painted light on the vein (cliff14: on the bare rock it read as a halo)
            lit = mix(lit, 1.0, bevel_inside * (1.0 - smoothstep(0.1, 0.5, a)));
        }
        col = mix(col, o.rgb, k) * lit;
        // glow: the vein's own colour lit from within; shine: a toon highlight on the ore only (the rock keeps none, as CliffMat)
        EMISSION = o.rgb * k * (glow + glow_add);
        SPECULAR = 0.5 * shine * k;
        ROUGHNESS = mix(1.0, 0.3, shine * k);
        METALLIC = 0.4 * shine * k;
    } else if (wd > 0.002) {
        float core = 1.0 - smoothstep(wd * 0.6, wd, d);
        float rimv = 1.0 - smoothstep(wd, wd * rim, d);
        col = mix(col, base * 0.45, rimv);
        col = mix(col, mix(vein_dark, vein_light, vnoise(wpos * 6.0)), core);
    }
    ALBEDO = col;
    if (!has_veins) { SPECULAR = 0.0; ROUGHNESS = 1.0; }
}";

    /// <summary>
    /// Set once Patch succeeds; SeamsTick lays nothing until then.
    /// </summary>
    private static bool _patched;
    /// <summary>
    /// One stone stack per six mined cliff blocks, exactly, per bag cycle.
    /// </summary>
    private const int LotteryEvery = 6;
    /// <summary>
    /// Written into StoneBlocks' MaxStackCount by Patch.
    /// </summary>
    private const int StoneStack = 100;
    /// <summary>
    /// Counts ore-material swaps in RefreshPost; reported by the orelook command.
    /// </summary>
    private static long Reapplied;
    /// <summary>
    /// Flags for the private instance fields read and written by reflection below.
    /// </summary>
    private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Index into Thicks; 0 means no thickening.
    /// </summary>
    private static int _thick = 0;
    /// <summary>
    /// Index into Glows; starts at 0, no emission.
    /// </summary>
    private static int _glow;
    private static bool _shine = false;

    /// <summary>Overlay texture name used for every ore instead of its own (dev command).</summary>
    private static string? _oreTex;

    /// <summary>
    /// The map is cut into 48 × 48 cells with one seam candidate each; a 200 × 200 map gives 4 × 4
    /// = 16, and the leftover strip gets no centre of its own.
    /// </summary>
    internal const int SeamCell = 48;
    /// <summary>
    /// A seam's half-width box around its centre, picked inclusive between these two.
    /// </summary>
    internal const int SeamReachMin = 9;
    internal const int SeamReachMax = 15;

    /// <summary>
    /// Cycles through the face list across DevFace calls; it only grows and is taken modulo the
    /// current count.
    /// </summary>
    private static int _faceAt;

    internal static void Log(string s)
    {
        // In the lab the line is also appended to a temp-folder log; write failures are ignored.
        if (Lab) { try { File.AppendAllText(Out, s + "\n"); } catch { } }
        MiningMod.Log("[cliff] " + s);
    }

    // resolved lazily: base-game dec ids are only registered once the game is up
    private static EntityDec? _cliff;
    /// <summary>
    /// ??= stores only a non-null result, so a lookup that returns null is tried again on the next
    /// access.
    /// </summary>
    private static EntityDec? Cliff => _cliff ??= Database<EntityDec>.Get("Cliff");

    // ---------------------------------------------------------------------
    // Seams
    // ---------------------------------------------------------------------

    private static bool InSeam(FastNoiseLite n, int x, int y, int z, int cx, int cz) =>
        Math.Abs(x - cx + 0.5f * (z - cz) + 0.8f * y + 1.6f * n.GetNoise3D(x * 6f, y * 6f, z * 6f)) < 0.9f;

    /// <summary>
    /// A block counts as on a face when any of its four horizontal neighbours at the same level has
    /// no cliff block; out-of-bounds neighbours count as open, and the levels above and below are
    /// not checked.
    /// </summary>
    private static bool Exposed(Map map, Vector3I p) =>
        new[] { new Vector3I(1, 0, 0), new Vector3I(-1, 0, 0), new Vector3I(0, 0, 1), new Vector3I(0, 0, -1) }
            .Any(d => !CliffsAt(map, p.X + d.X, p.Y, p.Z + d.Z).Any());

    /// <summary>
    /// Retried every tick until both the Cliff and StoneBlocks decs resolve. MineableProps is added
    /// only if the dec lacks one, with an empty harvest so mining drops nothing by itself.
    /// </summary>
    private static void Patch()
    {
        if (_patched || Cliff == null) return;
        ItemDec? stone = Database<ItemDec>.Get("StoneBlocks");
        if (stone == null) return;
        if (!Cliff.HasComponentProps<MineableProps>())
            Cliff.Components.Add(new MineableProps { Harvest = new Dictionary<ItemDec, int>(), TimeToMine = 60f });
        // Old stack size kept only for the log line.
        int was = stone.MaxStackCount;
        stone.MaxStackCount = StoneStack;
        _patched = true;
        Log($"cliff blocks mineable: 60 s, stone by lottery ({StoneRoll.Lo}-{StoneRoll.Hi} in every {LotteryEvery}); StoneBlocks stack {was} -> {StoneStack}");
    }

    private static void SeamsTick()
    {
        try
        {
            Map? map = World.Active?.ActiveMap;
            // The weak table doubles as the done-flag, so each map is laid once per map object.
            if (!_patched || map?.Data == null || _laid.TryGetValue(map, out _)) return;
            // Seams wait until at least one Human is spawned on the map.
            if (!map.GetSpawnedEntities<Human>().Any()) return;
            Lay(map);
            Log("seams laid: " + SeamReport(map));
        }
        catch (Exception x) { Log("⚠ seams: " + x.Message); }
    }

    /// <summary>
    /// Builds the deterministic seams for one map: the same seed, bounds, biome and ore table give
    /// the same sheets. The Laid record is registered before any marking, so Relay works from the
    /// same sheets.
    /// </summary>
    private static Laid Lay(Map map)
    {
        var laid = new Laid();
        _laid.AddOrUpdate(map, laid);
        ulong seed = map.Data.Seed;
        // seed ^ seed >> 32 folds the high half into the low half before the cast to int; the
        // result is then mixed by × 31 + 7.
        var rng = new Random((int)(seed ^ seed >> 32) * 31 + 7);
        string? biome = map.Data.Biome?.DecName;
        // Each ore's chance is its rarity times its biome bias, so an ore with bias 0 in this
        // biome is never picked.
        double[] weights = OreTable.All.Select(o => o.Rarity * OreTable.Bias(o, biome)).ToArray();
        double total = weights.Sum();
        var cliffs = map.GetSpawnedEntities<Entity>().Where(e => e.Dec == Cliff).ToList();
        // Each count is at least 1, so a map smaller than one cell still gets a seam candidate.
        int cols = Math.Max(1, map.Data.Bounds.X / SeamCell);
        int rows = Math.Max(1, map.Data.Bounds.Z / SeamCell);
        int k = 0;
        for (int col = 0; col < cols; col++)
        {
            // k numbers the cells column by column. Each cell takes exactly four draws in a fixed
            // order (x, z, reach, pick), so reordering them would move every seam on every seed.
            for (int row = 0; row < rows; row++, k++)
            {
                int x = col * SeamCell + rng.Next(SeamCell);
                int z = row * SeamCell + rng.Next(SeamCell);
                int reach = rng.Next(SeamReachMin, SeamReachMax + 1);
                double pick = rng.NextDouble() * total;
                int ore = 0;
                // Walks the weights, subtracting each. Weights [3, 1, 2] with pick 4.5 pass ore 0
                // (leaving 1.5) and ore 1 (leaving 0.5) and stop at ore 2. The walk never passes
                // the last ore, so rounding in the sum cannot index past the array.
                for (; ore < weights.Length - 1 && pick >= weights[ore]; pick -= weights[ore], ore++) { }
                // Each cell's noise is seeded from the map seed plus k × 7919, masked to a
                // non-negative int.
                var noise = new FastNoiseLite { Seed = (int)(((long)seed + k * 7919L) & 2147483647L), Frequency = 0.02f };
                var sheet = (x, z, reach, ore, noise);
                laid.Sheets.Add(sheet);
                bool any = false;
                // Every cell tests every cliff block, so the cost is cells × cliff blocks.
                foreach (Entity e in cliffs)
                {
                    // The first sheet to claim a block keeps it; later overlapping sheets skip it.
                    if (Ore.Contains(e)) continue;
                    int code = CodeIn(sheet, Tile(e));
                    if (code < 0) continue;
                    Mark(e, code);
                    any = true;
                    laid.Blocks++;
                    laid.ByOre[ore]++;
                    laid.ByGrade[code % 3]++;
                    if (Exposed(map, Tile(e))) laid.OnFace++;
                }
                // Only sheets that marked a block count as seams, but every sheet is kept so Relay
                // can test blocks built later.
                if (any) laid.Seams++;
            }
        }
        return laid;
    }

    /// <summary>
    /// Returns ore × 3 + grade, or -1. A block must be inside the square box of side 2 × Reach + 1
    /// and inside the sheet: |dx + 0.5·dz + 0.8·y + 1.6·noise| &lt; 0.9, a slab under two tiles
    /// thick, tilted with height and warped by noise.
    /// </summary>
    private static int CodeIn((int X, int Z, int Reach, int Ore, FastNoiseLite Noise) s, Vector3I p)
    {
        if (Math.Abs(p.X - s.X) > s.Reach || Math.Abs(p.Z - s.Z) > s.Reach || !InSeam(s.Noise, p.X, p.Y, p.Z, s.X, s.Z)) return -1;
        float half = 1.342f * s.Reach;
        // The direction (0.5, -1) / 1.118 is the unit vector at right angles to the slab's
        // horizontal normal (1, 0.5), so this measures distance along the seam's run.
        float across = ((p.X - s.X) * 0.5f - (p.Z - s.Z)) / 1.118f;
        // half, 1.342 × Reach, is the farthest the box allows along that run. At Reach 10 (half
        // 13.42), a block at 0 maps to band 3.49, floored to 3, rich; one at -10 maps to 0.89,
        // floored to 0, lean.
        int grade = Band[Math.Clamp((int)((across + half) / (2f * half + 0.001f) * Band.Length), 0, Band.Length - 1)];
        // Ores flagged RichOnly keep only their rich middle band; the lean and common parts are
        // left as plain rock.
        if (!OreTable.All[s.Ore].RichOnly || grade == 2) return s.Ore * 3 + grade;
        return -1;
    }

    /// <summary>Marks a newly built cliff block as ore when it lies in one of its map's seams.</summary>
    internal static void Relay(Entity cliff)
    {
        // Only maps already laid are checked, and an already marked block is skipped. Sheets are
        // tried in laying order and the first match wins, as in Lay; exceptions are swallowed.
        try
        {
            if (cliff?.Map == null || !_laid.TryGetValue(cliff.Map, out Laid? laid) || Ore.Contains(cliff)) return;
            Vector3I at = Tile(cliff);
            foreach (var sheet in laid.Sheets)
            {
                int code = CodeIn(sheet, at);
                if (code >= 0)
                {
                    Mark(cliff, code);
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Re-marking overwrites the code. The block's mineable component gets the grade's shared props
    /// through the private Props field. The renderer is flagged dirty so its next rebuild passes
    /// through RefreshPost and takes the ore material.
    /// </summary>
    private static void Mark(Entity e, int code)
    {
        Ore.Add(e);
        OreGrade[e] = code;
        if (e.TryGetComponent<MineableComp>(out MineableComp comp)) CompProps.SetValue(comp, OreMine(code));
        if (e.Renderer is AtlasRenderer renderer)
        {
            OreLook[renderer] = code;
            renderer.MarkAsDirty();
        }
    }

    /// <summary>
    /// Null for unmarked blocks; otherwise code / 3 picks the ore.
    /// </summary>
    internal static OreTable.Ore? OreOf(Entity e)
    {
        if (e == null || !OreGrade.TryGetValue(e, out int code)) return null;
        return OreTable.All[code / 3];
    }

    /// <summary>
    /// code % 3 indexes lean, common or rich.
    /// </summary>
    internal static string? GradeOf(Entity e)
    {
        if (e == null || !OreGrade.TryGetValue(e, out int code)) return null;
        return Grades[code % 3];
    }

    /// <summary>
    /// The closing standing count and sum are recomputed now; the other figures are the tallies
    /// taken when the seams were laid.
    /// </summary>
    internal static string SeamReport(Map? map)
    {
        if (map == null || !_laid.TryGetValue(map, out Laid? l)) return "no seams laid on this map yet";
        return $"{l.Seams} seam(s), {l.Blocks} ore block(s) ({l.OnFace} on a face) in the cliffs of a {map.Data.Bounds.X}×{map.Data.Bounds.Z} {map.Data.Biome?.DecName} map (seed {map.Data.Seed}): "
            + string.Join(", ", OreTable.All.Select((o, i) => (o, i)).Where(x => l.ByOre[x.i] > 0).Select(x => $"{x.o.Name} {l.ByOre[x.i]}"))
            + $"; lean {l.ByGrade[0]}, common {l.ByGrade[1]}, rich {l.ByGrade[2]}; standing now {Standing(map, out long sum)}, sum {sum}";
    }

    /// <summary>
    /// Counts marked blocks still standing on the map and sums a spatial hash of tile and code per
    /// block. Addition does not depend on order, so the sum is a fingerprint for comparing two runs
    /// of one seed.
    /// </summary>
    private static int Standing(Map map, out long sum)
    {
        int count = 0;
        sum = 0L;
        foreach (var kv in OreGrade)
        {
            if (kv.Key.IsDestroyed || kv.Key.Map != map) continue;
            Vector3I p = Tile(kv.Key);
            count++;
            // * binds tighter than ^, so each block's term is the four products XORed together
            // before it is added.
            sum += p.X * 73856093L ^ p.Y * 19349663L ^ p.Z * 83492791L ^ kv.Value * 2654435761L;
        }
        return count;
    }

    /// <summary>
    /// Exposed ore blocks on this map, nearest first to the player colonists' horizontal centre, or
    /// to the origin when there are none; downed colonists count here.
    /// </summary>
    private static List<Entity> Faces(Map map)
    {
        var colonists = map.GetSpawnedEntities<Human>().Where(h => h.Faction != null && h.Faction.IsPlayer).ToList();
        Vector3 mid = colonists.Count == 0
            ? Vector3.Zero
            : new Vector3(colonists.Average(h => h.PositionWorld.X), 0f, colonists.Average(h => h.PositionWorld.Z));
        return OreGrade.Keys
            .Where(e => !e.IsDestroyed && e.Map == map && Exposed(map, Tile(e)))
            .OrderBy(e => new Vector3(e.PositionWorld.X, 0f, e.PositionWorld.Z).DistanceSquaredTo(mid))
            .ToList();
    }

    private static void DevFace()
    {
        Map? map = World.Active?.ActiveMap;
        if (map == null) return;
        var faces = Faces(map);
        if (faces.Count == 0)
        {
            Log("face: no seam shows on a face on this map");
            return;
        }
        // The index grows before the yaw is taken, so the first call shows faces[0] from yaw 125,
        // and later calls step the view by 90° each time.
        Entity face = faces[_faceAt++ % faces.Count];
        CameraManager.OverridePositionAndRotation(face.PositionWorld, new Vector3(0f, 35f + 90f * (_faceAt % 4), 0f), 0.32f, true);
        Log($"face: {GradeOf(face)} {OreOf(face)!.Name} at {Tile(face)} ({faces.Count} on a face)");
    }

    private static void DevDigFaces()
    {
        Map? map = World.Active?.ActiveMap;
        if (map == null) return;
        // At most six, the nearest first, handed to CliffPick to dig at once.
        var faces = Faces(map).Take(6).ToList();
        Log("dig: " + string.Join(", ", faces.Select(e => $"{GradeOf(e)} {OreOf(e)!.Name} {Tile(e)}")));
        CliffPick.MineNow(faces);
    }

    /// <summary>
    /// Clears the per-entity tables only; the vein materials, lottery bags and the weakly held seam
    /// records stay.
    /// </summary>
    internal static void ReleaseWorld()
    {
        Ore.Clear();
        OreGrade.Clear();
        OreLook.Clear();
        Watched.Clear();
    }

    /// <summary>
    /// World position converted to its map tile.
    /// </summary>
    private static Vector3I Tile(Entity e) => e.PositionWorld.ToMapSpace();

    /// <summary>
    /// Out-of-bounds positions and missing tiles both give an empty sequence, which Exposed reads
    /// as open ground.
    /// </summary>
    private static IEnumerable<Entity> CliffsAt(Map map, int x, int y, int z)
    {
        var at = new Vector3I(x, y, z);
        if (!map.PositionInBounds(at)) return Enumerable.Empty<Entity>();
        var tile = map.GetTileAt(at);
        if (tile == null) return Enumerable.Empty<Entity>();
        return tile.EntitiesOnTile.Where(e => e.Dec == Cliff);
    }

    /// <summary>
    /// Lists the levels holding cliff blocks in one column, next to its terrain height.
    /// </summary>
    private static string Column(Map map, int x, int z)
    {
        var levels = new List<int>();
        for (int y = 0; y < map.Data.Bounds.Y; y++)
            if (CliffsAt(map, x, y, z).Any()) levels.Add(y);
        return $"{x},{z} blocks[{string.Join(",", levels)}] ground {map.GetTerrainHeightAtPosition(x, z)}";
    }

    // ---------------------------------------------------------------------
    // Lab: dev commands read from a trigger file in the temp folder.
    // ---------------------------------------------------------------------

    private static void Poll()
    {
        // The trigger file is read and deleted before any command runs, so a command that throws
        // is not run again next tick.
        try
        {
            if (!Lab || !File.Exists(Trigger)) return;
            string[] lines = File.ReadAllLines(Trigger);
            File.Delete(Trigger);
            Map? map = World.Active?.ActiveMap;
            foreach (string line in lines)
            {
                string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0) continue;
                // With no active map each line is logged and dropped, not queued.
                if (map == null)
                {
                    Log("no map: " + line);
                    continue;
                }
                try { Run(map, args); }
                catch (Exception x) { Log(line + " → " + x); }
            }
        }
        catch (Exception x) { Log("poll: " + x.Message); }
    }

    /// <summary>
    /// Runs one lab command; args[0] names it. Missing or non-numeric arguments throw from Num, and
    /// when the command came from Poll that exception is logged against the line.
    /// </summary>
    private static void Run(Map map, string[] args)
    {
        int Num(int i) => int.Parse(args[i]);

        // Visibility for logs: "shown" or "hidden" for canvas items and layers, "-" for any other
        // node.
        string Vis(Node node) =>
            node is CanvasItem item ? (item.IsVisibleInTree() ? "shown" : "hidden")
            : node is CanvasLayer layer ? (layer.Visible ? "shown" : "hidden")
            : "-";

        switch (args[0])
        {
            // cols x z w d: cliff columns inside a half-open rectangle, ordered by z, then x.
            case "cols":
            {
                int x0 = Num(1), z0 = Num(2), x1 = x0 + Num(3), z1 = z0 + Num(4);
                var tiles = map.GetSpawnedEntities<Entity>().Where(e => e.Dec == Cliff).Select(e => Tile(e))
                    .Where(p => p.X >= x0 && p.X < x1 && p.Z >= z0 && p.Z < z1)
                    .Select(p => (p.X, p.Z)).Distinct().OrderBy(p => p.Z).ThenBy(p => p.X).ToList();
                Log($"cols {x0},{z0} {Num(3)}x{Num(4)}: {tiles.Count} tiles — " + string.Join(" | ", tiles.Select(p => Column(map, p.X, p.Z))));
                return;
            }
            // col x z: every level of one column that has terrain or entities, with each entity's
            // order.
            case "col":
            {
                int x = Num(1), z = Num(2);
                var lines = new List<string>();
                for (int y = 0; y < map.Data.Bounds.Y; y++)
                {
                    var tile = map.GetTileAt(new Vector3I(x, y, z));
                    if (tile == null || (tile.CurrentTerrain == null && !tile.EntitiesOnTile.Any())) continue;
                    lines.Add($"y{y} terrain {tile.CurrentTerrain?.DecName ?? "-"} [{string.Join(",", tile.EntitiesOnTile.Select(e => e.Dec.DecName + (e.Order != null ? "(" + e.Order.DecName + ")" : "")))}]");
                }
                Log($"col {x},{z} ground {map.GetTerrainHeightAtPosition(x, z)}: " + string.Join("; ", lines));
                return;
            }
            // dig x y z: gives the first cliff block there a Mine order and watches it; the log
            // shows whether the order held.
            case "dig":
            {
                Entity? block = CliffsAt(map, Num(1), Num(2), Num(3)).FirstOrDefault();
                if (block == null)
                {
                    Log($"dig {Num(1)},{Num(2)},{Num(3)}: no cliff block there");
                    return;
                }
                block.Order = OrderDecOf.Mine;
                Watched[block] = Tile(block);
                Log($"dig {Num(1)},{Num(2)},{Num(3)}: ordered, order now {block.Order?.DecName ?? "NONE (refused)"}, mineable {block.HasComponent<MineableComp>()}");
                return;
            }
            // near r: cliff columns within a square of half-side r around the colonists' centre.
            case "near":
            {
                var colonists = map.GetSpawnedEntities<Human>().Where(h => h.Faction != null && h.Faction.IsPlayer && !h.IsDeadOrDowned).ToList();
                if (colonists.Count == 0)
                {
                    Log("near: no colonists");
                    return;
                }
                Vector3I mid = new Vector3(colonists.Average(h => h.PositionWorld.X), 0f, colonists.Average(h => h.PositionWorld.Z)).ToMapSpace();
                int r = Num(1);
                var tiles = map.GetSpawnedEntities<Entity>().Where(e => e.Dec == Cliff).Select(e => Tile(e))
                    .Where(p => Math.Abs(p.X - mid.X) <= r && Math.Abs(p.Z - mid.Z) <= r)
                    .Select(p => (p.X, p.Z)).Distinct().OrderBy(p => p.Z).ThenBy(p => p.X).ToList();
                Log($"near: colonists {string.Join(" ", colonists.Select(h => h.ShortNameOrLabel + "@" + Tile(h).X + "," + Tile(h).Y + "," + Tile(h).Z))}; middle {mid.X},{mid.Z}; map {map.Data.Bounds}; {tiles.Count} cliff tiles within {r} — "
                    + string.Join(" | ", tiles.Select(p => Column(map, p.X, p.Z))));
                return;
            }
            // why: for each player colonist, its mining priority, current task, whether each
            // watched block can be reached to an adjacent tile, and what the Mine worker would
            // offer now.
            case "why":
            {
                var task = Database<TaskDec>.Get("Mine");
                var watched = Watched.Keys.Where(e => !e.IsDestroyed).ToList();
                foreach (Human h in map.GetSpawnedEntities<Human>().Where(c => c.Faction != null && c.Faction.IsPlayer))
                {
                    string offer = "-";
                    try
                    {
                        offer = task.TaskWorker.TryGetTaskFor(h, out var found) ? found.GetType().Name + " " + found.InfoReadoutString : "none";
                    }
                    catch (Exception x) { offer = "threw " + x.Message; }
                    Log($"why {h.ShortNameOrLabel}@{Tile(h)}: mining priority {h.Priorities.GetPriorityFor(task.Category)}, now {h.ActiveTask?.GetType().Name}; reach next to: "
                        + string.Join(" ", watched.Select(e => $"{Watched[e]}={h.PathFinder.IsPathReachable(e.PositionWorld, Pathfinder.PathEndBehavior.Adjacent)}"))
                        + "; worker offers " + offer);
                }
                break;
            }
            case "reveal":
            {
                // Fog ends up on only for "reveal off"; a bare "reveal" turns it off.
                map.FogOfWar.IsEnabled = args.Length > 1 && args[1] == "off";
                Log("reveal: fog of war " + (map.FogOfWar.IsEnabled ? "on" : "off"));
                return;
            }
            // seam cx cz r: a lab variant of CodeIn. The noise comes from the map seed alone,
            // grades are banded over the matched blocks' own spread along the run, already marked
            // blocks are re-marked, and every block gets code = grade.
            case "seam":
            {
                int cx = Num(1), cz = Num(2), r = Num(3);
                var noise = new FastNoiseLite { Seed = (int)(map.Data.Seed & 2147483647ul), Frequency = 0.02f };
                float Across(Entity e)
                {
                    Vector3I p = Tile(e);
                    return ((p.X - cx) * 0.5f - (p.Z - cz)) / 1.118f;
                }
                var blocks = map.GetSpawnedEntities<Entity>().Where(e => e.Dec == Cliff).Where(e =>
                {
                    Vector3I p = Tile(e);
                    return Math.Abs(p.X - cx) <= r && Math.Abs(p.Z - cz) <= r && InSeam(noise, p.X, p.Y, p.Z, cx, cz);
                }).ToList();
                // With no blocks the 0..1 span goes unused; with a single block, lo equals hi, so
                // it lands in band 0, lean.
                float lo = blocks.Count > 0 ? blocks.Min(e => Across(e)) : 0f;
                float hi = blocks.Count > 0 ? blocks.Max(e => Across(e)) : 1f;
                var counts = new int[3];
                foreach (Entity e in blocks)
                {
                    int grade = Band[Math.Clamp((int)((Across(e) - lo) / (hi - lo + 0.001f) * Band.Length), 0, Band.Length - 1)];
                    counts[grade]++;
                    Mark(e, grade);
                }
                Log($"seam grades: lean {counts[0]}, common {counts[1]}, rich {counts[2]}");
                var faces = blocks.Select(e => Tile(e)).Where(p => Exposed(map, p)).OrderBy(p => p.Y).ThenBy(p => p.Z).ToList();
                Log($"seam {cx},{cz} r{r} (map seed {map.Data.Seed}): {blocks.Count} iron blocks, by level "
                    + string.Join(" ", blocks.GroupBy(e => Tile(e).Y).OrderBy(g => g.Key).Select(g => $"y{g.Key}={g.Count()}"))
                    + $"; on a face {faces.Count}: " + string.Join(" ", faces.Select(p => $"{p.X},{p.Y},{p.Z}")));
                return;
            }
            // mininglab x0 z0 [n=10] [high=2]: clears plants, rocks and cliffs around
            // x0-4..x0+n+3, z0-8..z0+8, then raises a wall n long and one tile thick along z0,
            // high blocks per column, graded by thirds.
            case "mininglab":
            {
                int x0 = Num(1), z0 = Num(2);
                int n = args.Length > 3 ? Num(3) : 10;
                int high = args.Length > 4 ? Num(4) : 2;
                if (Cliff == null)
                {
                    Log("mininglab: no Cliff dec");
                    return;
                }
                var cleared = map.GetSpawnedEntities<Entity>()
                    .Where(e => e is Plant || e is Rock || e.Dec == Cliff)
                    .Where(e =>
                    {
                        Vector3I p = Tile(e);
                        return p.X >= x0 - 4 && p.X <= x0 + n + 3 && p.Z >= z0 - 8 && p.Z <= z0 + 8;
                    }).ToList();
                foreach (Entity e in cleared)
                {
                    Ore.Remove(e);
                    e.Destroy();
                }
                int raised = 0;
                var counts = new int[3];
                for (int i = 0; i < n; i++)
                {
                    // For n = 10, n / 3 = 3: columns 0–2 are lean, 3–6 common (i < 7) and 7–9
                    // rich.
                    int grade = i < n / 3 ? 0 : i < n - n / 3 ? 1 : 2;
                    int ground = map.GetTerrainHeightAtPosition(x0 + i, z0);
                    for (int y = 0; y < high; y++)
                    {
                        if (Cliff.MakeEntity() is not StaticEntity block) continue;
                        block.Spawn(map, new Vector3I(x0 + i, ground + y, z0).ToWorldSpace(), Vector3.Zero, true);
                        raised++;
                        counts[grade]++;
                        Mark(block, grade);
                    }
                }
                Log($"mininglab {x0},{z0}: cleared {cleared.Count} (trees, rocks, cliffs), raised {raised} cliff blocks ({n} long, {high} high) — lean {counts[0]}, common {counts[1]}, rich {counts[2]}, faces open on both long sides (z {z0 - 1} and {z0 + 1})");
                return;
            }
            // orelook: how many standing ore blocks show their code's material on their mesh, and
            // how many carry a grade's props.
            case "orelook":
            {
                var standing = Ore.Where(e => !e.IsDestroyed).ToList();
                int wearing = standing.Count(e =>
                    e.Renderer is AtlasRenderer renderer
                    && OreLook.TryGetValue(renderer, out int code)
                    && RenderNode.GetValue(renderer) is Node3D node
                    && node.GetChild<MeshInstance3D>(0).GetSurfaceOverrideMaterial(0) == OreMats[code]);
                int props = standing.Count(e => e.TryGetComponent<MineableComp>(out MineableComp comp) && OreMines.Contains(comp.MineableProps));
                Log($"orelook: {wearing}/{standing.Count} standing iron blocks wear their grade's material; put back after a rebuild {Reapplied} times; mined {Ore.Count - standing.Count}; ore mined props {props}/{standing.Count}");
                return;
            }
            case "ore":
            {
                Log($"ore {Num(1)},{Num(2)},{Num(3)}: " + (CliffsAt(map, Num(1), Num(2), Num(3)).Any(Ore.Contains) ? "iron" : "plain"));
                return;
            }
            // rock name x z: spawns the named rock dec on the terrain surface.
            case "rock":
            {
                if (Database<RockDec>.Get(args[1])?.MakeEntity() is not StaticEntity rock)
                {
                    Log("rock: no rock " + args[1]);
                    return;
                }
                int x = Num(2), z = Num(3);
                rock.Spawn(map, new Vector3I(x, map.GetTerrainHeightAtPosition(x, z), z).ToWorldSpace(), Vector3.Zero, true);
                Log($"rock {args[1]} at {x},{z}");
                return;
            }
            // skill level [prefix]: sets Mining for player colonists whose name starts with the
            // prefix, or for all of them.
            case "skill":
            {
                foreach (Human h in map.GetSpawnedEntities<Human>().Where(c => (c.Faction?.IsPlayer ?? false) && (args.Length < 3 || c.ShortNameOrLabel.StartsWith(args[2]))))
                {
                    h.Skills.SetLevel(SkillDecOf.Mining, Num(1));
                    Log($"skill: {h.ShortNameOrLabel} Mining {h.Skills.GetLevel(SkillDecOf.Mining)}");
                }
                break;
            }
            // rgoal name amount: makes the research the goal unless it is the goal already or
            // unlocked, then adds the progress, parsed culture-invariant.
            case "rgoal":
            {
                var goal = Database<ResearchItemDec>.Get(args[1]);
                var research = World.Active.ResearchManager;
                if (goal == null)
                {
                    Log("rgoal: no research " + args[1]);
                    return;
                }
                if (research.ResearchGoal != goal && !research.IsTechUnlocked(goal)) research.SetGoal(goal);
                research.AddProgress(float.Parse(args[2], CultureInfo.InvariantCulture));
                var status = research.GetOrInitResearchStatus()[goal];
                Log($"rgoal {args[1]}: active {research.ActiveResearch?.DecName ?? "none"}, progress {status.Progress:0}/{goal.Cost}, done {status.Completed}");
                return;
            }
            // rdlg name: opens the research dialog, finds it by depth-first search from the scene
            // root, selects the item through its private handler, then logs every label under a
            // DetailContainer path.
            case "rdlg":
            {
                ResearchDialog.Open();
                var item = Database<ResearchItemDec>.Get(args[1]);
                ResearchDialog? dialog = null;
                var open = new Stack<Node>();
                open.Push(((SceneTree)Godot.Engine.GetMainLoop()).Root);
                while (open.Count > 0 && dialog == null)
                {
                    Node node = open.Pop();
                    if (node is ResearchDialog found) dialog = found;
                    else foreach (Node child in node.GetChildren()) open.Push(child);
                }
                if (dialog != null && item != null)
                    typeof(ResearchDialog).GetMethod("OnSelectResearch", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(dialog, new object[] { item });
                Log("rdlg " + args[1] + ": dialog " + (dialog != null ? "open" : "not found"));
                if (dialog == null) break;
                var labels = new Stack<Node>();
                labels.Push(dialog);
                while (labels.Count > 0)
                {
                    Node node = labels.Pop();
                    if (node is Label label && !string.IsNullOrWhiteSpace(label.Text) && node.GetPath().ToString().Contains("DetailContainer"))
                        Log("  text: " + label.Text.Replace("\n", " | "));
                    foreach (Node child in node.GetChildren()) labels.Push(child);
                }
                return;
            }
            // sel x z: always clears the selection first; with coordinates it selects the first
            // rock-dec entity in that column.
            case "sel":
            {
                Selection.Clear();
                if (args.Length < 3)
                {
                    Log("sel: cleared");
                    return;
                }
                Entity? target = map.GetSpawnedEntities<Entity>().FirstOrDefault(e => e.Dec is RockDec && Tile(e).X == Num(1) && Tile(e).Z == Num(2));
                Log($"sel {Num(1)},{Num(2)}: " + (target != null ? Selection.Select(target) + " " + target.Dec.DecName : "nothing"));
                return;
            }
            // dlgdump: takes the dialog root from a static property or field of either visibility,
            // logs its parent chain and children, then the labels under its last child.
            case "dlgdump":
            {
                const BindingFlags Any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                Node? root = (typeof(DialogMaker).GetProperty("DialogRootNode", Any)?.GetValue(null) as Node)
                    ?? (typeof(DialogMaker).GetField("DialogRootNode", Any)?.GetValue(null) as Node);
                if (root == null)
                {
                    Log("dlgdump: no dialog root");
                    return;
                }
                var chain = new List<string>();
                for (Node? node = root; node != null; node = node.GetParent())
                    chain.Add($"{node.Name}({node.GetType().Name},{Vis(node)})");
                Log("dlgdump root: " + string.Join(" < ", chain));
                foreach (Node child in root.GetChildren()) Log($"  child {child.Name} {Vis(child)}");
                if (root.GetChildCount() <= 1) break;
                var open = new Stack<Node>();
                open.Push(root.GetChild(root.GetChildCount() - 1));
                while (open.Count > 0)
                {
                    Node node = open.Pop();
                    if (node is Label label && !string.IsNullOrWhiteSpace(label.Text))
                        Log("  text: " + label.Text.Replace("\n", " | "));
                    foreach (Node child in node.GetChildren()) open.Push(child);
                }
                return;
            }
            // nomenu: hides every canvas item and canvas layer directly under the main menu
            // instance.
            case "nomenu":
            {
                var menu = typeof(MainMenu).GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as Node;
                int hidden = 0;
                if (menu != null)
                {
                    foreach (Node child in menu.GetChildren())
                    {
                        if (child is CanvasItem item)
                        {
                            item.Visible = false;
                            hidden++;
                        }
                        else if (child is CanvasLayer layer)
                        {
                            layer.Visible = false;
                            hidden++;
                        }
                    }
                }
                Log("nomenu: " + (menu == null ? "no menu" : hidden + " parts hidden"));
                return;
            }
            // hollow x z w d [y=0]: removes every cliff block at one level of the rectangle,
            // telling CaveIns about each before it is destroyed; the tile list is copied first.
            case "hollow":
            {
                int y = args.Length > 5 ? Num(5) : 0;
                int gone = 0;
                for (int x = Num(1); x < Num(1) + Num(3); x++)
                {
                    for (int z = Num(2); z < Num(2) + Num(4); z++)
                    {
                        foreach (Entity e in CliffsAt(map, x, y, z).ToList())
                        {
                            CaveIns.Mined(e);
                            EntitySpawner.DestroyDeferred(e);
                            gone++;
                        }
                    }
                }
                Log($"hollow {Num(1)},{Num(2)} {Num(3)}x{Num(4)} y{y}: {gone} blocks gone");
                return;
            }
            case "beam":
            {
                // beam x y z [name]: the dec name defaults to AshSupportBeam.
                string name = args.Length > 4 ? args[4] : "AshSupportBeam";
                var dec = Database<EntityDec>.Get(name);
                if (dec == null)
                {
                    Log("beam: no " + name + " dec loaded");
                    return;
                }
                Entity beam = dec.MakeEntity();
                beam.Spawn(map, new Vector3I(Num(1), Num(2), Num(3)).ToWorldSpace(), Vector3.Zero, false);
                Log($"beam {name} at {Num(1)},{Num(2)},{Num(3)}: spawned {beam.IsSpawned}");
                return;
            }
            // unbeam x y z: destroys every entity on that tile whose dec CaveIns counts as a beam.
            case "unbeam":
            {
                var at = new Vector3I(Num(1), Num(2), Num(3));
                var beams = map.GetSpawnedEntities<Entity>().Where(e => CaveIns.IsBeam(e.Dec) && e.PositionWorld.ToMapSpace() == at).ToList();
                foreach (Entity e in beams) EntitySpawner.DestroyDeferred(e);
                Log($"unbeam {Num(1)},{Num(2)},{Num(3)}: {beams.Count} gone");
                return;
            }
            case "reach":
            {
                Log($"reach {Num(1)},{Num(2)},{Num(3)}: " + CaveIns.ReachEast(map, new Vector3I(Num(1), Num(2), Num(3))));
                return;
            }
            // walk name x y z: matches the colonist's name case-insensitively and queues a move to
            // the tile.
            case "walk":
            {
                Human? h = map.GetSpawnedEntities<Human>().FirstOrDefault(p => string.Equals(p.ShortNameOrLabel, args[1], StringComparison.OrdinalIgnoreCase));
                if (h == null)
                {
                    Log("walk: no " + args[1]);
                    return;
                }
                h.Tasks.Enqueue(new TaskMove(h, new Vector3I(Num(2), Num(3), Num(4)).ToWorldSpace(), false, false), true);
                Log($"walk {args[1]} to {Num(2)},{Num(3)},{Num(4)}");
                return;
            }
            // hp name: death flag and health, with injuries and bleed rate when the health tracker
            // is a ComplexHealthTracker.
            case "hp":
            {
                Human? h = map.GetSpawnedEntities<Human>().FirstOrDefault(p => string.Equals(p.ShortNameOrLabel, args[1], StringComparison.OrdinalIgnoreCase));
                if (h == null)
                {
                    Log("hp: no " + args[1]);
                    return;
                }
                Log($"hp {args[1]} at {Tile(h)}: dead {h.Health?.IsDead}, health {h.Health?.CurrentHealth:0.00}"
                    + (h.Health is ComplexHealthTracker tracker
                        ? $", {tracker.AllInjuries.Count()} injuries ({string.Join(", ", tracker.Injuries.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key + " " + kv.Value.Count))}), bleeding {tracker.BleedRate:0.00}"
                        : ""));
                return;
            }
            case "caves":
            {
                Log(CaveIns.Report(map));
                return;
            }
            // cavein x y z ...: reads whole triplets only; with 8 args, spots start at 1 and 4,
            // and the lone argument at index 7 is ignored.
            case "cavein":
            {
                var spots = new List<Vector3I>();
                for (int i = 1; i + 2 < args.Length; i += 3) spots.Add(new Vector3I(Num(i), Num(i + 1), Num(i + 2)));
                CaveIns.Force(map, spots);
                return;
            }
            case "cavenow":
            {
                CaveIns.Now(map, new Vector3I(Num(1), Num(2), Num(3)));
                return;
            }
            // put name x y z: moves the colonist directly and logs the tile it ends on.
            case "put":
            {
                Human? h = map.GetSpawnedEntities<Human>().FirstOrDefault(p => string.Equals(p.ShortNameOrLabel, args[1], StringComparison.OrdinalIgnoreCase));
                if (h == null)
                {
                    Log("put: no " + args[1]);
                    return;
                }
                h.MoveTo(new Vector3I(Num(2), Num(3), Num(4)).ToWorldSpace());
                Log($"put {args[1]} at {Num(2)},{Num(3)},{Num(4)}: now {Tile(h)}");
                return;
            }
            // trap mode (name x y z)...: clears each named colonist's tasks and moves it to its
            // tile; mode "now" collapses each tile at once, any other mode hands the list to
            // CaveIns.Force.
            case "trap":
            {
                var trapped = new List<Vector3I>();
                for (int i = 2; i + 3 < args.Length; i += 4)
                {
                    Human? h = map.GetSpawnedEntities<Human>().FirstOrDefault(p => string.Equals(p.ShortNameOrLabel, args[i], StringComparison.OrdinalIgnoreCase));
                    var at = new Vector3I(Num(i + 1), Num(i + 2), Num(i + 3));
                    if (h == null)
                    {
                        Log("trap: no " + args[i]);
                    }
                    else
                    {
                        h.Tasks.Clear();
                        h.MoveTo(at.ToWorldSpace());
                        trapped.Add(at);
                    }
                }
                if (args[1] == "now")
                {
                    foreach (Vector3I spot in trapped) CaveIns.Now(map, spot);
                }
                else
                {
                    CaveIns.Force(map, trapped);
                }
                Log($"trap {args[1]}: {trapped.Count} colonists under the rock");
                return;
            }
            case "tile":
            {
                var tile = map.GetTileAt(new Vector3I(Num(1), Num(2), Num(3)));
                Log($"tile {Num(1)},{Num(2)},{Num(3)}: " + string.Join(", ", tile?.EntitiesOnTile.Select(e => e.GetType().Name + ":" + e.ShortNameOrLabel) ?? Enumerable.Empty<string>()));
                return;
            }
            case "caverate":
            {
                // Parsed culture-invariant, so "0.5" reads the same in any locale.
                CaveIns.RateScale = double.Parse(args[1], CultureInfo.InvariantCulture);
                Log("caverate x" + CaveIns.RateScale);
                return;
            }
            // tiers: finds AshMining.PickaxeTiers in any loaded assembly and invokes its private
            // static Report.
            case "tiers":
            {
                Type? tiers = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType("AshMining.PickaxeTiers")).FirstOrDefault(x => x != null);
                tiers?.GetMethod("Report", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
                Log(tiers == null ? "tiers: Deep Veins not loaded" : "tiers: reported to ashmining.log");
                return;
            }
            // noconsole: hides the dev console whether it is a canvas item or a window.
            case "noconsole":
            {
                object? console = typeof(DevMenu).GetField("Console", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
                if (console is CanvasItem item) item.Visible = false;
                else if (console is Window window) window.Visible = false;
                Log("noconsole: " + (console == null ? "no console" : console.GetType().Name + " hidden"));
                return;
            }
            // vset param value: pushes any float uniform to the existing materials; "sharp" is
            // turned into a bool, true for any non-zero value.
            case "vset":
            {
                float v = float.Parse(args[2], CultureInfo.InvariantCulture);
                if (args[1] == "sharp") Each(m => m.SetShaderParameter("sharp", v != 0f));
                else Each(m => m.SetShaderParameter(args[1], v));
                Log($"vset {args[1]} {v}");
                return;
            }
            // veinsize m: sets vein_tile directly, without moving the Sizes step that later
            // materials read.
            case "veinsize":
            {
                Each(m => m.SetShaderParameter("vein_tile", float.Parse(args[1], CultureInfo.InvariantCulture)));
                Log("veinsize " + args[1] + " m");
                return;
            }
            case "oretex":
            {
                // The override stays for every material built afterwards until the next oretex.
                _oreTex = args[1];
                for (int i = 0; i < OreMats.Length; i++)
                    if (OreMats[i] != null) Log($"oretex {_oreTex} {Grades[i % 3]}: " + SetVeins(OreMats[i]!, i));
                return;
            }
            case "veins":
            {
                // "veins off" switches every material to the generated cracks; "veins" alone
                // reloads each overlay.
                if (args.Length > 1 && args[1] == "off")
                {
                    Each(m => m.SetShaderParameter("has_veins", false));
                    Log("veins off: generated cracks");
                    return;
                }
                for (int i = 0; i < OreMats.Length; i++)
                    if (OreMats[i] != null) Log("veins " + Grades[i % 3] + ": " + SetVeins(OreMats[i]!, i));
                return;
            }
            // faces [ore]: up to eight nearest faces, optionally of one ore, each with its open
            // neighbours and their ground heights.
            case "faces":
            {
                var faces = Faces(map).Where(e => args.Length < 2 || string.Equals(OreOf(e)!.Name, args[1], StringComparison.OrdinalIgnoreCase)).Take(8).ToList();
                Log("faces" + (args.Length > 1 ? " " + args[1] : "") + ": " + (faces.Count == 0 ? "none" : string.Join(" | ", faces.Select(e =>
                {
                    Vector3I p = Tile(e);
                    var open = new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }
                        .Select(d => (X: p.X + d.Item1, Z: p.Z + d.Item2))
                        .Where(q => map.PositionInBounds(new Vector3I(q.X, p.Y, q.Z)) && !CliffsAt(map, q.X, p.Y, q.Z).Any())
                        .Select(q => $"{q.X},{q.Z}(ground {map.GetTerrainHeightAtPosition(q.X, q.Z)})");
                    return $"{GradeOf(e)} {OreOf(e)!.Name} {p.X},{p.Y},{p.Z} open {string.Join(" ", open)}";
                }))));
                return;
            }
            case "orders":
            {
                Log("orders: " + string.Join(" ", Watched.Where(kv => !kv.Key.IsDestroyed).Select(kv => $"{kv.Value.X},{kv.Value.Y},{kv.Value.Z}={kv.Key.Order?.DecName ?? "none"}")));
                return;
            }
            default:
                Log("unknown: " + string.Join(" ", args));
                break;
        }
    }

    /// <summary>
    /// Reports each watched block once after it is destroyed. The destroyed entries are copied
    /// before removal, because removing from the dictionary while enumerating it would throw.
    /// </summary>
    private static void Watch()
    {
        if (Watched.Count == 0) return;
        Map? map = World.Active?.ActiveMap;
        foreach (var kv in Watched.Where(kv => kv.Key.IsDestroyed).ToList())
        {
            Watched.Remove(kv.Key);
            Vector3I at = kv.Value;
            Log($"MINED {at.X},{at.Y},{at.Z} at game {World.Active?.Time?.CurrentTime.TotalSeconds:F0}s — now {(map == null ? "?" : Column(map, at.X, at.Z))}");
        }
    }

    private static readonly string Trigger = Path.Combine(Path.GetTempPath(), "ashcliffmine.txt");
    private static readonly string Out = Path.Combine(Path.GetTempPath(), "ashcliffmine.log");
    /// <summary>
    /// Read once, when the class is first used.
    /// </summary>
    internal static readonly bool Lab = System.Environment.GetEnvironmentVariable("ASHMINING_LAB") == "1";

    // blocks ordered by the dig command → their tile, reported once mined
    private static readonly Dictionary<Entity, Vector3I> Watched = new();
    /// <summary>
    /// Marked ore blocks. Lay and SeamNearUs skip members, and mininglab removes the blocks it
    /// destroys.
    /// </summary>
    private static readonly HashSet<Entity> Ore = new();
    /// <summary>
    /// Keyed by renderer, because the render postfix only has the renderer in hand.
    /// </summary>
    private static readonly Dictionary<EntityRenderer, int> OreLook = new();   // code = ore*3 + grade
    private static readonly string[] Grades = { "lean", "common", "rich" };
    /// <summary>
    /// Seven bands along a seam's run: lean holds 4/7 of the length, common 2/7 and rich the middle
    /// 1/7.
    /// </summary>
    private static readonly int[] Band = { 0, 0, 1, 2, 1, 0, 0 };              // grade across a seam: lean at the edges, rich in the middle

    // one vein material per ore code
    private static readonly ShaderMaterial?[] OreMats = new ShaderMaterial[OreTable.All.Length * 3];
    private static readonly MineableProps?[] OreMines = new MineableProps[3];   // per grade
    private static readonly int[] OreEvery = { 3, 2, 1 };                      // ore chunk odds per grade: 1 in 3, 1 in 2, every time
    /// <summary>
    /// Stone stack size, inclusive bounds for Roll.
    /// </summary>
    private static readonly (int Lo, int Hi) StoneRoll = (10, 40);
    private static readonly (int Lo, int Hi)[] OreRoll = { (10, 30), (15, 40), (25, 55) };   // index by grade
    /// <summary>
    /// Tiers 0 and 1 drop in full; any tier past the last entry uses 0.35.
    /// </summary>
    private static readonly float[] DropScale = { 1f, 1f, 0.7f, 0.5f, 0.35f };           // by the ore's pickaxe tier

    /// <summary>
    /// One bag per ore code, so each ore and grade keeps its own win cycle, apart from the stone
    /// bag.
    /// </summary>
    private static readonly List<bool>[] OreBags = Enumerable.Range(0, OreTable.All.Length * 3).Select(_ => new List<bool>()).ToArray();

    /// <summary>ore entity → ore code, for the info readout.</summary>
    private static readonly Dictionary<Entity, int> OreGrade = new();

    /// <summary>The stone lottery bag, shared by every cliff block.</summary>
    private static readonly List<bool> Bag = new();
    /// <summary>
    /// Unseeded, so drops differ between runs, while seams come from the map seed.
    /// </summary>
    private static readonly Random Rng = new();

    /// <summary>
    /// Private fields: the mined toil's target, the renderer's node and material, and a component's
    /// props, which Mark replaces.
    /// </summary>
    private static readonly FieldInfo MineTarget =
        typeof(ToilMine).GetField("target", Inst)!;
    private static readonly FieldInfo RenderNode =
        typeof(AtlasRenderer).GetField("renderNode", Inst)!;
    private static readonly FieldInfo RenderMat =
        typeof(AtlasRenderer).GetField("material", Inst)!;
    private static readonly FieldInfo CompProps =
        typeof(Component).GetField("Props", Inst)!;

    /// <summary>
    /// World metres per overlay tile; index 2 (8 m) is the default and matches the shader's default
    /// vein_tile.
    /// </summary>
    private static readonly float[] Sizes = { 4f, 6f, 8f, 10f, 12f, 16f, 20f, 24f };
    private static int _size = 2;
    /// <summary>
    /// Extra vein width in metres for the shader's thickening taps.
    /// </summary>
    private static readonly float[] Thicks = { 0f, 0.02f, 0.04f, 0.06f, 0.09f, 0.12f, 0.16f };
    private static readonly float[] Glows = { 0f, 0.25f, 0.5f, 0.8f, 1.2f };
    private static bool _sharp = true;
    /// <summary>
    /// The default index 4 gives a bevel strength of 0.03.
    /// </summary>
    private static readonly float[] Bevels = { 0f, 0.005f, 0.01f, 0.02f, 0.03f, 0.05f };
    private static int _bevel = 4;

    // per grade: the overlay's turn, mirror, shift, scale, coverage and extra thickness and glow
    private static readonly (int Rot, Vector2 Flip, Vector2 Shift, float TileMul, float Coverage, float ThickAdd, float GlowAdd)[] GradeLook =
    {
        (1, new Vector2(1f, 1f), new Vector2(0.37f, 0.61f), 1.3f, 0.45f, 0f, 0f),
        (0, new Vector2(1f, 1f), Vector2.Zero, 1f, 0.85f, 0f, 0f),
        (3, new Vector2(-1f, 1f), new Vector2(0.53f, 0.17f), 0.7f, 1f, 0.02f, 0.15f),
    };

    /// <summary>
    /// Held weakly by map, so a map's seam record goes away with the map.
    /// </summary>
    private static readonly ConditionalWeakTable<Map, Laid> _laid = new();

    /// <summary>
    /// Postfix on the mining toil: when DoWork returns true and its target is a cliff block, the
    /// drop lottery runs, then CaveIns hears of the mined block. Exceptions are swallowed.
    /// </summary>
    [GamePatch(typeof(ToilMine), "DoWork")]
    internal static class Patch_Mined
    {
        private static void Postfix(ToilMine __instance, bool __result)
        {
            try
            {
                if (__result && MineTarget.GetValue(__instance) is Entity target && target.Dec == Cliff)
                {
                    StoneLottery(target);
                    CaveIns.Mined(target);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Postfix on the renderer refresh; RefreshPost decides whether the ore material goes on.
    /// </summary>
    [GamePatch(typeof(AtlasRenderer), "RefreshNode")]
    internal static class Patch_OreLook
    {
        private static void Postfix(AtlasRenderer __instance)
        {
            RefreshPost(__instance);
        }
    }

    /// <summary>
    /// Per-map seam result: tallies for the report, plus every sheet, kept so blocks built later
    /// can be tested.
    /// </summary>
    private sealed class Laid
    {
        public int Seams;
        public int Blocks;
        public int OnFace;
        /// <summary>
        /// One entry per grid cell, including cells whose sheet marked nothing.
        /// </summary>
        public readonly List<(int X, int Z, int Reach, int Ore, FastNoiseLite Noise)> Sheets = new();
        public int[] ByOre = new int[OreTable.All.Length];
        public int[] ByGrade = new int[3];
    }

    /// <summary>
    /// Adds a readout line for ore blocks on a face; blocks buried inside the cliff get none, and
    /// the text is formed by a lambda the widget calls.
    /// </summary>
    [GamePatch(typeof(Entity), "MakeInfoReadout", new[] { typeof(Control) })]
    internal static class Patch_SeamReadout
    {
        private static void Postfix(Entity __instance, Control parent)
        {
            try
            {
                OreTable.Ore? ore = OreOf(__instance);
                if (ore == null || __instance.Map == null || !Exposed(__instance.Map, Tile(__instance))) return;
                WidgetMaker.MakeText("AshCliffSeam",
                    () => $"Deep Veins: a {GradeOf(__instance)} seam of {ore.Name.ToLowerInvariant()} runs through this rock.",
                    parent, TextServer.OverrunBehavior.NoTrimming);
            }
            catch { }
        }
    }
}
