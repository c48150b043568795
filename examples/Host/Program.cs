// The host example: does the game's and the mod loader's part. It builds a world from the
// arguments, loads the plug-in, shows the requirement slots, places the piece and prints the result.
// The current folder is the game folder; the config file is BepInEx/config/au.quarazo.magichammer.cfg.
using System;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;

if (args.Length == 0) { Console.WriteLine("Usage: Host " + World.Usage); return 2; }
var world = World.Create(args);
var plugin = world.Load();
Engine.RunFrame();

foreach (var req in world.Piece.m_resources)
    Console.WriteLine("Slot " + req.m_resItem.name + ": build " + InventoryGui.SetupRequirement(req, world.Player, 1, false) +
        ", craft " + InventoryGui.SetupRequirement(req, world.Player, 1, true));
Console.WriteLine("Placing " + world.Piece.name + " ...");
world.Player.UpdatePlacement(true, 1 / 60f);
Engine.RunFrame();

var placed = world.Placed();
Console.WriteLine("Placed: " + (placed == null ? "no" : placed.m_cheated ? "yes (cheated)" : "yes"));
Console.WriteLine("Carried: " + World.Contents(world.Player.GetInventory()));
foreach (var chest in world.Chests)
    Console.WriteLine("Chest " + chest.name + " at " + chest.transform.position.x + " m: " + World.Contents(chest.GetInventory()));
Console.WriteLine("Hammer glows: " + (world.Visual.GetComponentsInChildren<Light>().Length > 0 ? "yes" : "no"));
var lines = File.ReadAllLines(plugin.Config.ConfigFilePath);
int found = Array.FindIndex(lines, l => l.StartsWith("# Additional materials discovered"));
if (found >= 0) Console.WriteLine("Catalogue in " + plugin.Config.ConfigFilePath + ":\n" + string.Join("\n", lines.Skip(found + 1).TakeWhile(l => l.StartsWith('#'))));
return 0;
