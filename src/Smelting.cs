using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;

namespace AshMining;

/// <summary>
/// Mined ore becomes the game's own steel, components and ammunition. These are made
/// at the game's own furnace and machining table through the game's own crafting. The
/// mod only writes the recipe onto the item (ItemDec.Recipe) and lists it at the station.
/// It also decides what the iron veins yield.
/// </summary>
public static class Smelting
{
    /// <summary>
    /// Guards against a second Install adding the same recipes and swapping vein yields again.
    /// </summary>
    private static bool _done;

    public static void Install()
    {
        if (_done) return;
        _done = true;

        SkillDec mining = SkillDecOf.Mining;
        SkillDec mech = SkillDecOf.Mechanics;
        StatDec miningStat = Stat("MiningSpeed");
        StatDec craftStat = Stat("CraftingSpeed");

        int installed = 0;
        var missing = new List<string>();
        // Each row: result, count made, work, research, station, ingredient counts (see
        // NativeRecipes).
        foreach (var (product, count, work, research, station, ingredients) in NativeRecipes)
        {
            ItemDec result = Item(product);
            ResearchItemDec requiredResearch = Dec.Database<ResearchItemDec>.Get(research);
            CraftingStationDec st = Dec.Database<CraftingStationDec>.Get(station);
            var missingIngredients = ingredients.Keys.Where(k => Item(k) == null).ToList();

            // A row with any missing dec is skipped and listed in the boot line, not half
            // installed.
            if (result == null || requiredResearch == null || st == null || missingIngredients.Count > 0)
            {
                missing.Add(product +
                    (result == null ? " (no item)" : "") +
                    (requiredResearch == null ? $" (no research {research})" : "") +
                    (st == null ? $" (no station {station})" : "") +
                    (missingIngredients.Count > 0 ? $" (no ingredient {string.Join(", ", missingIngredients)})" : ""));
                continue;
            }

            // Every ingredient key resolved above, so no null dictionary key can arise here.
            var reagents = ingredients.ToDictionary(kv => Item(kv.Key), kv => kv.Value);

            if (result.Recipe != null)
                // an existing recipe is replaced by ours, so say so instead of doing it in silence
                MiningMod.Log($"[smelting] {product} already has a recipe (from another mod?): replaced by Deep Veins'");
            // machining-table recipes are a mechanics job, all others a mining one
            bool notMachining = station != "MachiningTable";
            Attach(result, new ItemDec.CraftingData
            {
                Count = count,
                WorkAmount = work,
                RequiredResearch = requiredResearch,
                Ingredients = reagents,
                CraftingSkill = notMachining ? mining : mech,
                CraftingStat = notMachining ? miningStat : craftStat,
            });

            AddCraftable(st, result);
            installed++;
        }

        // Runs once per Install, after the recipes; calling ApplyIronYield again swaps vein yields
        // back.
        ApplyIronYield();
        AshsteelWall.Install();

        // the boot line says what the furnace makes, our additions included
        CraftingStationDec furnace = Dec.Database<CraftingStationDec>.Get("AshFurnace");
        MiningMod.Log($"[smelting] {installed} recipe(s) on the game's own items"
            + (missing.Count > 0 ? "; SKIPPED (a dec is missing): " + string.Join(", ", missing) : "")
            + (furnace?.Craftables != null ? "; furnace makes " + string.Join(", ", furnace.Craftables.Select(c => c.DecName)) : ""));
    }

    /// What the iron veins yield: with IronGivesSteel set they drop steel directly,
    /// otherwise iron ore to smelt.
    public static void ApplyIronYield()
    {
        ItemDec ore = Item("AshIronOre");
        ItemDec steel = Item("Steel");
        if (ore == null || steel == null) return;

        // swap whichever of the two the veins drop now for the other one
        ItemDec current = MiningTunables.IronGivesSteel ? ore : steel;
        ItemDec other = MiningTunables.IronGivesSteel ? steel : ore;
        // Typed iron veins plus the three generic vein decs; whichever of those is null is
        // dropped.
        var veins = OreTable.TypedVeins.Where(d => OreTable.TryGet(d, out var o, out _) && o.Name == "Iron")
                       .Concat(new[] { OreVeins.LeanVeinDec, OreVeins.VeinDec, OreVeins.RichVeinDec })
                       .Where(d => d != null);
        int n = 0;
        foreach (var d in veins)
            foreach (MineableProps m in d.Components.OfType<MineableProps>())
                if (m.Harvest.TryGetValue(current, out int c))
                {
                    m.Harvest.Remove(current);
                    // The amount carries over: a vein giving 3 ore gives 3 steel.
                    m.Harvest[other] = c;
                    n++;
                }
        MiningMod.Log($"[smelting] iron veins give {(MiningTunables.IronGivesSteel ? "Steel directly" : "iron ore to smelt")} ({n} vein dec(s) switched)");
    }

    // ------------------------------------------------------------------ helpers

    // the recipe's label is what the bill shows
    private static void Attach(ItemDec item, ItemDec.CraftingData recipe)
    {
        recipe.Label = recipe.Count > 1 ? $"Make {item.Label} x{recipe.Count}" : $"Make {item.Label}";
        // An empty category filter: the ingredients come only from the Ingredients list.
        recipe.IngredientFilter = new FilterConfig { AllowedCategories = new HashSet<ItemCategoryDec>() };
        item.Recipe = recipe;

        // the required research has to list the recipe it unlocks
        if (recipe.RequiredResearch is ResearchItemDec res)
            if (!res.UnlocksRecipes.Contains(item))
                res.UnlocksRecipes.Add(item);
    }

    private static void AddCraftable(CraftingStationDec station, ItemDec item)
    {
        // a station with nothing listed yet has a null list
        station.Craftables ??= new List<ItemDec>();
        // Listed once even if Install's rows name the same result twice.
        if (!station.Craftables.Contains(item))
            station.Craftables.Add(item);
    }

    private static ItemDec Item(string name) => Dec.Database<ItemDec>.Get(name);
    private static StatDec Stat(string name) => Dec.Database<StatDec>.Get(name);

    // ------------------------------------------------------------------ the recipes

    // (result, count, work, research, station, ingredients)
    internal static readonly (string, int, int, string, string, Dictionary<string, int>)[] NativeRecipes = {
        ("Steel",          10,  60, "AshSmelting",     "AshFurnace",      new Dictionary<string,int>{{ "AshIronOre", 10 }, {"AshCoal", 2}}),
        ("Components",     1,   80, "AshElectronics",  "MachiningTable",  new Dictionary<string,int>{{ "AshCopper", 3 }, {"AshTin", 1}, {"Steel", 1}}),
        ("HandgunAmmo",    40,  40, "AshAmmunition",   "MachiningTable",  new Dictionary<string,int>{{ "AshCopper", 1 }, {"AshGunpowder", 1}}),
        ("MagnumAmmo",     20,  40, "AshAmmunition",   "MachiningTable",  new Dictionary<string,int>{{ "AshCopper", 1 }, {"AshGunpowder", 2}}),
        ("SmallRifleAmmo", 30,  40, "AshAmmunition",   "MachiningTable",  new Dictionary<string,int>{{ "AshCopper", 1 }, {"AshGunpowder", 2}}),
        ("LargeRifleAmmo", 20,  50, "AshAmmunition",   "MachiningTable",  new Dictionary<string,int>{{ "AshCopper", 2 }, {"AshGunpowder", 3}}),
        ("ShotgunAmmo",    20,  40, "AshAmmunition",   "MachiningTable",  new Dictionary<string,int>{{ "AshCopper", 1 }, {"AshGunpowder", 2}, {"Steel", 1}}),
    };
}
