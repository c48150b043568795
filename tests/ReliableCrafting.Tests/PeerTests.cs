/*
 * Checks that with the peer plug-in loaded, a chest owned by another player is granted at payment
 * and counted for both building and crafting.
 */
using Xunit;

namespace MagicHammer.Tests;

public class PeerTests : PluginTest
{
    [Fact]
    public void ThePeerGrantsAChestOwnedByAnotherAndCountsChestsForCrafting()
    {
        Load(null, "--peer", "--carry", "Wood:5", "--other-chest", "piece_chest@4:Wood:30", "--build", "Wood:10");
        Assert.Equal("35/10", Slot());
        Assert.Equal("35/10", Slot(craft: true));
        World.Player.UpdatePlacement(true, 0);
        Assert.NotNull(World.Placed());
        Assert.Equal("", Carried);
        // The 10 Wood come from 5 carried plus 5 from the granted chest.
        Assert.Equal("Wood x25", Chest(0));
        Assert.Contains("[TopLeft] Magic Hammer: used 5 materials from nearby chests.", Output.ToString());
    }
}
