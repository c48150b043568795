using System;
using System.IO;
using BepInEx;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagicHammer.Tests;

/// <summary>
/// Each test gets its own config folder and captured console, and loads the plug-in into a world
/// that the host example builds.
/// </summary>
public abstract class PluginTest : IDisposable
{
    readonly TextWriter console = Console.Out;
    protected readonly StringWriter Output = new();
    protected readonly string Folder = Directory.CreateTempSubdirectory("magichammer").FullName;
    protected World World;

    protected PluginTest() { Console.SetOut(Output); Paths.ConfigPath = Folder; }

    protected string ConfigPath => Path.Combine(Folder, "au.quarazo.magichammer.cfg");

    /// <summary>Writes the config file first when settings are given, then builds the world, loads the plug-in and runs a frame.</summary>
    protected World Load(string settings, params string[] args)
    {
        if (settings != null) File.WriteAllText(ConfigPath, settings);
        World = World.Create(args);
        World.Load();
        Engine.RunFrame();
        return World;
    }

    protected string Slot(bool craft = false) => InventoryGui.SetupRequirement(World.Piece.m_resources[0], World.Player, 1, craft);

    protected string Carried => World.Contents(World.Player.GetInventory());

    protected string Chest(int index) => World.Contents(World.Chests[index].GetInventory());

    public void Dispose()
    {
        Engine.UnloadScene();
        Game.m_worldLevel = 0;
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
