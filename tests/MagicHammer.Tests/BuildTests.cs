/*
 * Tests how the hammer counts and withdraws chest stock when a piece is placed. Each test builds a
 * world from command-style arguments and then places the piece with UpdatePlacement. It then
 * checks the results in three places: the carried inventory, each chest, and the console output.
 * Together the tests cover the normal withdrawal, a refused placement, free building, stock that
 * changed after it was counted, a chest owned by another player, and cheated items.
 */
using Xunit;

namespace MagicHammer.Tests;

public class BuildTests : PluginTest
{
    /// <summary>
    /// Carries Wood 5 and Stone 4, with 30 Wood in a piece_chest_wood at 4 and 40 in a piece_chest
    /// at 12, and builds with Wood 10 and Stone 2.
    /// </summary>
    static readonly string[] World2 = ["--carry", "Wood:5,Stone:4", "--chest", "piece_chest_wood@4:Wood:30", "--chest", "piece_chest@12:Wood:40", "--build", "Wood:10,Stone:2"];

    [Fact]
    public void TheHammerCountsChestStockForBuildingOnly()
    {
        // Nothing is carried except Stone 1, so all Wood shown in the slot must come from the
        // chest.
        Load(null, "--carry", "Stone:1", "--chest", "piece_chest_wood@4:Wood:30", "--build", "Wood:10,Stone:1");
        Assert.True(World.Player.HaveRequirements(World.Piece, Player.RequirementMode.CanBuild));
        Assert.True(World.Player.HaveRequirements(World.Piece, Player.RequirementMode.IsKnown));
        // The build slot shows the chest's 30. The craft slot shows 0, because chest stock is
        // counted only for building.
        Assert.Equal("30/10", Slot());
        Assert.Equal("0/10", Slot(craft: true));

        // Putting the hammer away stops chest stock from counting, so the requirement checks fail
        // and the slot drops to 0/10.
        World.Player.RightItem = null;
        Assert.False(World.Player.HaveRequirements(World.Piece, Player.RequirementMode.CanBuild));
        Assert.False(World.Player.HaveRequirements(World.Piece, Player.RequirementMode.IsKnown));
        Assert.Equal("0/10", Slot());
    }

    [Fact]
    public void BuildingTakesCarriedThenTheNearestChestAndSkipsTheGamesConsume()
    {
        Load(null, World2);
        World.Player.UpdatePlacement(true, 0);
        Assert.False(World.Placed().m_cheated);
        // Of the 10 Wood, 5 are carried and the other 5 come from chest 0. Chest 0 is the nearer
        // chest at 4, so it drops from 30 to 25, while chest 1 keeps its 40. Stone 2 of the
        // carried 4 is used.
        Assert.Equal("Stone x2", Carried);
        Assert.Equal("Wood x25", Chest(0));
        Assert.Equal("Wood x40", Chest(1));
        Assert.Contains("[TopLeft] Magic Hammer: used 5 materials from nearby chests.", Output.ToString());
    }

    [Fact]
    public void ARefusedPlacementRestoresEveryStack()
    {
        Load(null, World2);
        // The game refuses the placement, so every stack that was taken must go back where it came
        // from.
        World.Player.m_placementValid = false;
        World.Player.UpdatePlacement(true, 0);
        Assert.Null(World.Placed());
        Assert.Equal("Wood x5, Stone x4", Carried);
        Assert.Equal("Wood x30", Chest(0));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FreeBuildingNeverTouchesChests(bool noPlacementCost)
    {
        Load(null, World2);
        World.Player.m_noPlacementCost = noPlacementCost;
        World.Piece.m_freeBuildKey = "nobuildcost";
        // The theory covers both free-build routes: the player's no-cost flag and the piece's
        // global key.
        if (!noPlacementCost) ZoneSystem.instance.m_globalKeys.Add("nobuildcost");
        World.Player.UpdatePlacement(true, 0);
        Assert.NotNull(World.Placed());
        Assert.Equal("Wood x5, Stone x4", Carried);
        Assert.Equal("Wood x30", Chest(0));
    }

    [Fact]
    public void StockThatChangedSinceTheCountWithdrawsNothingAndSaysSo()
    {
        Load(null, World2);
        // The slot shows 75, from 5 carried plus 30 plus 40 in the chests.
        Assert.Equal("75/10", Slot());
        World.Chests[1].m_inUse = true;
        // Marking chest 1 busy and cutting chest 0 to 1 leaves only 6 of the 10 Wood. The
        // placement is refused, and the chest keeps its changed stack of 1.
        World.Chests[0].GetInventory().GetAllItems()[0].m_stack = 1;
        World.Player.UpdatePlacement(true, 0);
        Assert.Null(World.Placed());
        Assert.Equal("Wood x5, Stone x4", Carried);
        Assert.Equal("Wood x1", Chest(0));
        Assert.Contains("Magic Hammer: materials unavailable (chest busy, protected, out of range or stock changed).", Output.ToString());
    }

    [Fact]
    public void AChestOwnedByAnotherGivesTheAccessMessage()
    {
        // The chest is owned by another player and no peer plug-in is loaded, so the stock is
        // found but cannot be taken.
        Load(null, "--other-chest", "piece_chest@4:Wood:30", "--build", "Wood:10");
        World.Player.UpdatePlacement(true, 0);
        Assert.Null(World.Placed());
        Assert.Equal("Wood x30", Chest(0));
        Assert.Contains("Magic Hammer: materials found, but chest access is needed.", Output.ToString());
    }

    [Fact]
    public void CheatedChestMaterialsMarkThePlacementCheated()
    {
        Load(null, World2);
        // A single cheated chest item is enough to flag the placed piece as cheated.
        World.Chests[0].GetInventory().GetAllItems()[0].m_cheated = true;
        World.Player.UpdatePlacement(true, 0);
        Assert.True(World.Placed().m_cheated);
    }
}
