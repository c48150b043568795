/*
 * Tests per-frame behaviour: reloading the config file after it is saved, appending newly found
 * materials, and the glow on the held hammer. Time passes through Engine.RunFrame with the given
 * seconds.
 */
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace MagicHammer.Tests;

public class FrameTests : PluginTest
{
    Light[] Lights => World.Visual.GetComponentsInChildren<Light>();

    [Fact]
    public void SavingTheFileReloadsSettingsRulesAndGlowWithinTwoSeconds()
    {
        Load(null, "--carry", "Wood:5", "--chest", "piece_chest_wood@4:Wood:30", "--build", "Wood:10");
        Thread.Sleep(50);
        // Prohibits Wood and turns the glow red by editing the saved file.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("# FineWood = true", "Wood = true").Replace("#66CCFF", "#FF0000"));
        Engine.RunFrame(1.5f);
        // After 1.5 seconds the old settings still apply, and the slot still shows 5 carried plus
        // 30 from the chest.
        Assert.Equal("35/10", Slot());
        Engine.RunFrame(1f);
        Assert.Contains("[Info   :Magic Hammer] Magic Hammer configuration reloaded.", Output.ToString());
        // After 2.5 seconds the reload has happened, so the prohibited Wood leaves only the 5
        // carried.
        Assert.Equal("5/10", Slot());
        Assert.Equal("RGBA(1, 0, 0, 1)", Lights.Single().color.ToString());
    }

    [Fact]
    public void EachWorldAppendsItsMissingMaterialsOnceWithoutAReload()
    {
        World = Host.World.Create("--carry", "Wood:5,Resin:2", "--build", "Wood:1,Flint:1");
        // Flint's item type is set to None, yet Flint is still expected in the appended list.
        World.Items["Flint"].GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.None;
        World.Load();
        Engine.RunFrame();
        var text = File.ReadAllText(ConfigPath);
        // Flint and Resin are added as commented entries under their own note, after the existing
        // sections.
        Assert.EndsWith("\n# RoundLog = true\n\n[ProhibitedMaterials]\n# Additional materials discovered in this game installation:\n# Flint = true\n# Resin = true\n", text);
        Engine.RunFrame(3f);
        // The plug-in's own append must not count as a save: three more seconds pass with the file
        // unchanged and no reload logged.
        Assert.Equal(text, File.ReadAllText(ConfigPath));
        Assert.DoesNotContain("reloaded", Output.ToString());
    }

    [Fact]
    public void TheHeldHammerGlowsUntilPutAway()
    {
        Load(null);
        var renderer = World.Visual.GetComponent<Renderer>();
        var copy = renderer.sharedMaterials[0];
        var light = Lights.Single();
        Assert.Equal("MagicHammer_Glow", light.name);
        Assert.Equal(LightType.Point, light.type);
        // The default colour is #66CCFF, which is 0.4, 0.8 and 1 in RGB. The emission is that
        // colour scaled by 1.5, giving 0.6, 1.2 and 1.5 with alpha 1.5.
        Assert.Equal("RGBA(0.4, 0.8, 1, 1)", light.color.ToString());
        Assert.Equal("RGBA(0.6, 1.2, 1.5, 1.5)", copy.GetColor("_EmissionColor").ToString());

        World.Player.RightItem = null;
        Engine.RunFrame();
        Assert.Empty(Lights);
        // The glowing material was a copy. Putting the hammer away replaces it with a material
        // whose emission is black.
        Assert.NotSame(copy, renderer.sharedMaterials[0]);
        Assert.Equal("RGBA(0, 0, 0, 1)", renderer.sharedMaterials[0].GetColor("_EmissionColor").ToString());
    }

    [Fact]
    public void GlowSettings()
    {
        Load("[Glow]\nEnabled = false\n");
        Assert.Empty(Lights);
        // An unreadable colour name falls back to the default colour.
        Load("[Glow]\nColour = blue\n");
        Assert.Equal("RGBA(0.4, 0.8, 1, 1)", Lights.Single().color.ToString());
    }
}
