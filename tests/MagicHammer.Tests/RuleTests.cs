/*
 * Tests the rules that decide which chest stock counts, and the helpers behind them. ChestWood
 * reads the build slot and subtracts the 5 carried Wood, which leaves the chest share under each
 * setting. The last tests call Planning and ReferenceSnapshot directly. Planning turns needs into
 * withdrawals from stocks, ParseList and ReadSection read the config text, and ReferenceSnapshot
 * restores a list after a failed change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagicHammer.Tests;

public class RuleTests : PluginTest
{
    /// <summary>How much of the chest's Wood the build slot counts beside 5 carried.</summary>
    int ChestWood(string settings, Action<Host.World> change = null, string chest = "piece_chest_wood@4:Wood:30")
    {
        Load(settings, "--carry", "Wood:5", "--chest", chest, "--build", "Wood:10");
        change?.Invoke(World);
        // The slot text looks like "35/10", so the part before the slash is the total count.
        return int.Parse(Slot().Split('/')[0]) - 5;
    }

    [Fact]
    public void MaterialRulesApplyToChestsOnly()
    {
        Assert.Equal(30, ChestWood(""));
        // The prohibited list matches names without regard to case, so "wood" blocks Wood.
        Assert.Equal(0, ChestWood("[Materials]\nProhibited = Stone, wood\n"));
        Assert.Equal(0, ChestWood("[ProhibitedMaterials]\nWood = true\n"));
        Assert.Equal(30, ChestWood("[ProhibitedMaterials]\nWood = false\n"));
        // A minimum stock of 10 keeps 10 of the 30 in the chest, leaving 20.
        Assert.Equal(20, ChestWood("[Materials]\nMinimumStockPerChest = 10\n"));
        // The chest holds 30 + 40 = 70 Wood. A Wood reserve of 50 overrides the minimum of 10,
        // leaving 20.
        Assert.Equal(20, ChestWood("[Materials]\nMinimumStockPerChest = 10\n[ReserveAmounts]\nWood = 50\n", chest: "piece_chest_wood@4:Wood:30,Wood:40"));
        // A Wood reserve of 0 overrides a minimum of 100, so all 30 count.
        Assert.Equal(30, ChestWood("[Materials]\nMinimumStockPerChest = 100\n[ReserveAmounts]\nWood = 0\n"));
    }

    [Fact]
    public void ChestRulesDecideWhichChestsCount()
    {
        Assert.Equal(0, ChestWood("[Chests]\nAllowedPrefabs = piece_chest\n"));
        // A radius of 3 leaves out the chest placed at 4.
        Assert.Equal(0, ChestWood("[General]\nChestRadiusMeters = 3\n"));
        Assert.Equal(0, ChestWood("", w => w.Chests[0].m_privacy = Container.PrivacySetting.Private));
        Assert.Equal(30, ChestWood("[Chests]\nIncludePersonalChests = true\n", w => w.Chests[0].m_privacy = Container.PrivacySetting.Private));
        // Even with personal chests included, a private chest that another player created does not
        // count.
        Assert.Equal(0, ChestWood("[Chests]\nIncludePersonalChests = true\n", w => (w.Chests[0].m_privacy, w.Chests[0].GetComponent<Piece>().m_creator) = (Container.PrivacySetting.Private, Host.World.OtherId)));
        Assert.Equal(0, ChestWood("", w => w.Chests[0].m_inUse = true));
        Assert.Equal(0, ChestWood("", w => w.Chests[0].GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1)));
        // A guard stone placed at the chest's position keeps its stock out.
        Assert.Equal(0, ChestWood("", w => new GameObject("guard_stone").AddComponent<PrivateArea>().transform.position = w.Chests[0].transform.position));
        Assert.Equal(0, ChestWood("", w => w.Chests[0].GetComponent<Piece>().m_creator = 0));
        Assert.Equal(0, ChestWood("", w => w.Chests[0].GetComponent<ZNetView>().m_zdo = null));
        // Both the world level and the carried item's level are set to 1, so the 5 carried Wood
        // still count. The chest's Wood, at another level, does not.
        Assert.Equal(0, ChestWood("", w => Game.m_worldLevel = w.Player.GetInventory().GetAllItems()[0].m_worldLevel = 1));
    }

    [Fact]
    public void UsePlayerInventoryFirstFalseTakesFromChestsFirst()
    {
        Load("[Materials]\nUsePlayerInventoryFirst = false\n", "--carry", "Wood:5", "--chest", "piece_chest_wood@4:Wood:30", "--build", "Wood:10");
        World.Player.UpdatePlacement(true, 0);
        Assert.Equal("Wood x5", Carried);
        // The chest gives all 10 Wood, going from 30 to 20, and the carried 5 stay.
        Assert.Equal("Wood x20", Chest(0));
    }

    static Stock Stock(string key, int available) => new() { Key = key, Available = available };

    [Fact]
    public void PlanningSpendsStocksInOrderOrPlansNothing()
    {
        var stocks = new List<Stock> { Stock("Wood", -3), Stock("Wood", 4), Stock("Stone", 9), Stock("Wood", 5) };
        var plan = Planning.Create([new Need { Key = "Wood", Amount = 3 }, new Need { Key = "Wood", Amount = 2 }], stocks);
        // The needs sum to 5 Wood. The negative stock is skipped, the 4 are taken from the second
        // stock and the last 1 from the fourth.
        Assert.Equal([(stocks[1], 4), (stocks[3], 1)], plan.Select(w => (w.Stock, w.Amount)));
        // Planning reads the stocks without changing them.
        Assert.Equal([-3, 4, 9, 5], stocks.Select(s => s.Available));
        // Only 9 Wood is available for a need of 10, so the whole plan is null, even though the
        // Stone need could be met.
        Assert.Null(Planning.Create([new Need { Key = "Stone", Amount = 1 }, new Need { Key = "Wood", Amount = 10 }], stocks));
    }

    [Fact]
    public void ParseListAndReadSectionFollowTheirRules()
    {
        var list = Planning.ParseList(" Wood, ,stone");
        Assert.Equal(2, list.Count);
        // Entries are trimmed, blanks are dropped, and lookups ignore case.
        Assert.True(list.Contains("WOOD") && list.Contains("Stone"));

        var section = Planning.ReadSection(["[Other]", "Wood = 1", "[ reserveamounts ]", "Wood = 2", "# Stone = 3", "= 4", "wood = 5 # five ; more", "Resin = 6;x", "[Next]", "Stone = 7"], "ReserveAmounts");
        // The section header matches after trimming and ignoring case. Commented lines and lines
        // without a key are skipped, and text after # or ; is cut off. The later "wood = 5"
        // replaces the 2, and reading stops at the next section.
        Assert.Equal(new Dictionary<string, string> { ["Wood"] = "5", ["Resin"] = "6" }, section);
    }

    [Fact]
    public void ASnapshotRestoresCountsAndOrder()
    {
        var a = new ItemDrop.ItemData { m_stack = 2 };
        var b = new ItemDrop.ItemData { m_stack = 3 };
        var list = new List<ItemDrop.ItemData> { a, b };
        var snapshot = new ReferenceSnapshot<ItemDrop.ItemData>(list, i => i.m_stack);
        a.m_stack = 0;
        list.Remove(b);
        list.Insert(0, new ItemDrop.ItemData());
        snapshot.Restore(list, (i, n) => i.m_stack = n);
        // Restore puts back the removed item, drops the inserted one, and resets a's count to 2,
        // all in the recorded order.
        Assert.Equal([a, b], list);
        Assert.Equal([2, 3], list.Select(i => i.m_stack));
    }
}
