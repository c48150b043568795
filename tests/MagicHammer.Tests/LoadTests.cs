/*
 * Tests the first load and bad rules. The first load writes an example config, logs the version
 * and patches five methods under the plug-in's Harmony id. A bad rule logs an error and turns off
 * chest assistance until restart, while native building goes on.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace MagicHammer.Tests;

public class LoadTests : PluginTest
{
    [Fact]
    public void FirstLoadWritesTheExamplesAndAppliesThePatches()
    {
        Load(null);
        var text = File.ReadAllText(ConfigPath);
        Assert.Contains("[ReserveAmounts]\n# Wood = 50\n# Stone = 50\n", text);
        Assert.Contains("[ProhibitedMaterials]\n# Uncomment a prefab", text);
        Assert.Contains("ChestRadiusMeters = 20", text);
        Assert.Contains("Magic Hammer 1.0.1 loaded.", Output.ToString());
        Assert.DoesNotContain("[Error", Output.ToString());
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)));
    }

    [Theory]
    [InlineData("[ReserveAmounts]\nWood = -1\n", "Invalid ReserveAmounts entry: Wood")]
    [InlineData("[ProhibitedMaterials]\nWood = yes\n", "Invalid ProhibitedMaterials entry: Wood")]
    public void ABadRuleDisablesAssistanceAndNativeBuildingGoesOn(string settings, string error)
    {
        // A negative reserve amount and a non-boolean prohibition are each a bad rule.
        Load(settings, "--carry", "Wood:5", "--chest", "piece_chest_wood@4:Wood:30", "--build", "Wood:5");
        Assert.Contains("[Error  :Magic Hammer] Magic Hammer chest assistance disabled until restart.", Output.ToString());
        Assert.Contains(error, Output.ToString());
        // With assistance off, the slot counts only the 5 carried Wood.
        Assert.Equal("5/5", Slot());
        World.Player.UpdatePlacement(true, 0);
        Assert.NotNull(World.Placed());
        // The game's own consume uses the 5 carried Wood and leaves the chest untouched.
        Assert.Equal("", Carried);
        Assert.Equal("Wood x30", Chest(0));
    }
}
