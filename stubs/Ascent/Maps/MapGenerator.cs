// Stand-in for the game's (Ascent) map generator: terrain from noise, a cliff ridge, then rocks and plants from the biome's tables.
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Dec;
using Godot;

namespace Ascent.Maps;

public class BiomeDec : AscentDec
{
    public Dictionary<EntityDec, float> RockWeights = new();
    public float RockCoverage;
    public Dictionary<EntityDec, float> PlantWeights = new();
    public float PlantCoverage;
    public TerrainDec Terrain;
}

public class SpawnRequest
{
    public Entity Entity;
    public Vector3 SpawnPosition;
    public Vector3 SpawnRotation;
}

public class MapGenerator
{
    private Vector3I size;
    private bool[,] entityOccupancy;
    private List<SpawnRequest> spawnedEntities = new();
    private bool[,] occupiedRoadTiles;
    private bool[,] occupiedParcelTerrain;
    private int[,] heights;
    private readonly ulong seed;
    private readonly BiomeDec biome;
    private readonly Random rng;

    public MapGenerator(ulong seed, BiomeDec biome, Vector3I size)
    {
        this.seed = seed;
        this.biome = biome;
        this.size = size;
        rng = new Random((int)(seed ^ seed >> 32));
        entityOccupancy = new bool[size.Z, size.X];
        occupiedRoadTiles = new bool[size.Z, size.X];
        occupiedParcelTerrain = new bool[size.Z, size.X];
    }

    public Map Generate()
    {
        var noise = new FastNoiseLite { Seed = (int)(seed & 0x7fffffff), Frequency = 0.05f };
        heights = new int[size.Z, size.X];
        int top = Math.Max(1, size.Y - 5);
        for (int z = 0; z < size.Z; z++)
            for (int x = 0; x < size.X; x++)
            {
                float n = noise.GetNoise3D(x, 0, z);
                // Deep hollows hold water: no ground there.
                heights[z, x] = n < -0.7f ? -1 : Math.Clamp((int)((n + 1f) * 0.75f), 0, top);
            }
        var map = new Map { Data = new MapData { Seed = seed, Biome = biome, Bounds = size } };
        map.SetHeights(heights);
        PlaceCliffRidge(noise);
        PlaceRocksAndPlants();
        foreach (SpawnRequest r in spawnedEntities) r.Entity.Spawn(map, r.SpawnPosition, r.SpawnRotation);
        return map;
    }

    /// <summary>A ridge of cliff blocks three levels high across the map, a few tiles north of the middle.</summary>
    private void PlaceCliffRidge(FastNoiseLite noise)
    {
        var cliff = Database<EntityDec>.Get("Cliff");
        if (cliff == null) return;
        for (int x = 0; x < size.X; x++)
        {
            int z0 = size.Z / 2 + 6 + (int)(noise.GetNoise3D(x, 7, 0) * 3f);
            for (int z = z0; z < z0 + 3 && z < size.Z; z++)
            {
                int h = GetTerrainHeightAtPosition(x, z);
                if (h < 0) continue;
                for (int y = h; y < h + 3 && y < size.Y; y++)
                    PlaceEntityAtPos(cliff, new Vector3I(x, y, z).ToWorldSpace(), Vector3.Zero);
            }
        }
    }

    private int GetTerrainHeightAtPosition(int x, int z) =>
        x < 0 || z < 0 || x >= size.X || z >= size.Z ? -1 : heights[z, x];

    public void PlaceEntityAtPos(EntityDec entityToSpawn, Vector3 position, Vector3 rotation)
    {
        var request = new SpawnRequest { Entity = entityToSpawn.MakeEntity(), SpawnPosition = position, SpawnRotation = rotation };
        spawnedEntities.Add(request);
        Vector3I t = position.ToMapSpace();
        if (t.X >= 0 && t.Z >= 0 && t.X < size.X && t.Z < size.Z) entityOccupancy[t.Z, t.X] = true;
    }

    /// <summary>Each free tile with ground may take a rock (by the biome's weights) or a plant.</summary>
    public void PlaceRocksAndPlants()
    {
        for (int z = 0; z < size.Z; z++)
            for (int x = 0; x < size.X; x++)
            {
                double roll = rng.NextDouble();
                if (entityOccupancy[z, x] || occupiedRoadTiles[z, x] || occupiedParcelTerrain[z, x] || heights[z, x] < 0) continue;
                var at = new Vector3I(x, heights[z, x], z).ToWorldSpace();
                var rot = new Vector3(0, (float)(rng.NextDouble() * Math.PI * 2), 0);
                if (roll < biome.RockCoverage) { EntityDec rock = Pick(biome.RockWeights); if (rock != null) PlaceEntityAtPos(rock, at, rot); }
                else if (roll < biome.RockCoverage + biome.PlantCoverage) { EntityDec plant = Pick(biome.PlantWeights); if (plant != null) PlaceEntityAtPos(plant, at, rot); }
            }
    }

    private EntityDec Pick(Dictionary<EntityDec, float> weights)
    {
        float total = weights.Values.Where(w => w > 0).Sum();
        if (total <= 0) return null;
        double pick = rng.NextDouble() * total;
        foreach (var kv in weights.Where(kv => kv.Value > 0))
            if ((pick -= kv.Value) < 0) return kv.Key;
        return weights.Keys.Last();
    }
}
