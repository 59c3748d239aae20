using System;
using Ascent.Entities;
using Dec;
using Godot;

namespace AshMining;

/// <summary>
/// The ashsteel wall's look: the wall gets its own copy of the game's wall material, with
/// the ashsteel albedo as its 'Intact' texture.
/// </summary>
internal static class AshsteelWall
{
    internal const string WallDecName = "AshAshsteelWall";
    internal const string Texture = "res://renrimex.mining/Walls/AshsteelWallAlbedo.png";

    /// <summary>
    /// Swaps in the material. When the wall, its material or the texture isn't as expected,
    /// the wall keeps its look and a line is logged.
    /// </summary>
    internal static void Install()
    {
        try
        {
            // A missing or differently typed dec leaves null, which the chain below turns into the
            // log branch.
            var wallDec = Dec.Database<WallDec>.Get(WallDecName) as EntityDec;
            var matSource = wallDec?.Renderer as WallRendererProps;
            if (matSource?.Material is not ShaderMaterial source)
            {
                MiningMod.Log("[wall] the ashsteel wall or the game's wall material isn't as expected: it keeps the steel look");
                return;
            }
            // Reuse hands back the cached texture when it is already loaded.
            var albedo = ResourceLoader.Load<Texture2D>(Texture, cacheMode: ResourceLoader.CacheMode.Reuse);
            if (albedo == null)
            {
                MiningMod.Log($"[wall] {Texture} not served: the ashsteel wall keeps the steel look");
                return;
            }
            // The game's material is copied, not edited, so walls sharing it keep their look. The
            // copy is shallow: sub-resources stay shared with the game's material.
            var mat = (ShaderMaterial)source.Duplicate(false);
            mat.SetShaderParameter("Intact", albedo);
            // Only this wall's renderer gets the copy.
            matSource.Material = mat;
            MiningMod.Log("[wall] ashsteel wall: its own copy of the game's wall material, with the ashsteel texture");
        }
        catch (Exception e)
        {
            MiningMod.Log($"[wall] failed, the ashsteel wall keeps the steel look: {e.Message}");
        }
    }
}
