// Stand-in for the game's (Ascent) crafting stations and their bills.
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;

namespace Ascent.Entities;

public class CraftingStation : StaticEntity
{
    public List<CraftingBill> Bills = new();
    /// <summary>Ingredients loaded into the station for the bill being crafted.</summary>
    public List<Item> Deposited = new();

    public CraftingStationDec StationDec => (CraftingStationDec)Dec;

    public CraftingStation() { }
    public CraftingStation(CraftingStationDec dec) : base(dec) { }

    public bool TryGetInteractionSpot(ref Vector3 spot)
    {
        if (Map == null) return false;
        spot = (PositionWorld.ToMapSpace() + StationDec.InteractionSpot).ToWorldSpace();
        return true;
    }

    public int DepositedCount(ItemDec dec) => Deposited.Where(i => i.ItemDec == dec).Sum(i => i.StackCount);

    public CraftingBill AddBill(ItemDec item, int count)
    {
        var bill = new CraftingBill { OutputItem = item, Station = this, Count = count };
        Bills.Add(bill);
        return bill;
    }

    public override void Record(Recorder recorder)
    {
        base.Record(recorder);
        recorder.Shared().Record(ref Bills, "Bills");
        recorder.Shared().Record(ref Deposited, "Deposited");
    }
}

public class CraftingBill : IRecordable
{
    public ItemDec OutputItem;
    public CraftingStation Station;
    public Agent Worker;
    /// <summary>How many more times to craft; -1 for ever.</summary>
    public int Count = 1;

    public bool CanBeCraftedBy(Human human)
    {
        var recipe = OutputItem?.Recipe;
        if (recipe == null || Count == 0 || (Worker != null && Worker != human)) return false;
        var rm = World.Active?.ResearchManager;
        return recipe.RequiredResearch == null || (rm != null && rm.IsTechUnlocked(recipe.RequiredResearch));
    }

    /// <summary>Whether the map holds what the recipe still needs, beside what is loaded already.</summary>
    public bool CanFulfillRecipe(Human human)
    {
        var recipe = OutputItem?.Recipe;
        if (recipe == null || human.Map == null) return false;
        return recipe.Ingredients.All(kv => Station.DepositedCount(kv.Key) + Available(human, kv.Key) >= kv.Value);
    }

    /// <summary>The stacks of an item on the map that the agent may take: lying loose or in storage, held by nobody else.</summary>
    internal static IEnumerable<Item> Takeable(Agent agent, ItemDec dec) =>
        agent.Map.GetSpawnedEntities<Item>().Concat(agent.Map.GetSpawnedEntities<StorageContainer>().SelectMany(s => s.GetContents()))
            .Where(i => i.ItemDec == dec && !ReservationManager.IsReservedBySomeoneElse(i, agent));

    internal static int Available(Agent agent, ItemDec dec) =>
        Takeable(agent, dec).Sum(i => i.StackCount)
        + (agent.Haul.HauledItem?.ItemDec == dec ? agent.Haul.HauledItem.StackCount : 0);

    public void Record(Recorder recorder)
    {
        recorder.Record(ref OutputItem, "OutputItem");
        recorder.Shared().Record(ref Station, "Station");
        recorder.Record(ref Count, "Count");
    }
}
