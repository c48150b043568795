using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Host;

/// <summary>
/// Does the game's part: a world with material prefabs, the Hammer and its one piece, the local
/// player holding it, carried stacks and chests. Load does the mod loader's part.
/// </summary>
public sealed class World
{
    public const long LocalId = 1, OtherId = 2;
    public const string Usage = "[--carry Item:N,...] [--chest PREFAB@METRES:Item:N,...] [--other-chest PREFAB@METRES:Item:N,...] [--build Item:N,...] [--peer]";
    public readonly Dictionary<string, GameObject> Items = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<Container> Chests = new();
    public Player Player;
    public Piece Piece;
    public GameObject Visual;
    public bool Peer;

    /// <summary>
    /// Unloads the scene and builds a new world from arguments such as
    /// --carry Wood:5 --chest piece_chest_wood@4:Wood:30,Stone:10 --build Wood:10,Stone:2.
    /// An --other-chest is built and owned by another player, as for a client in a multiplayer
    /// world; --peer asks Load for Reliable Crafting.
    /// </summary>
    public static World Create(params string[] args)
    {
        Engine.UnloadScene();
        var world = new World();
        var scene = new GameObject("_GameMain");
        scene.AddComponent<ObjectDB>(); scene.AddComponent<ZNetScene>(); scene.AddComponent<ZoneSystem>();

        var piece = new GameObject("piece_wall").AddComponent<Piece>();
        var hammer = world.Prefab("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool);
        hammer.m_itemData.m_shared.m_buildPieces = new PieceTable { m_pieces = { piece.gameObject } };

        var player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = LocalId;
        Player.m_localPlayer = player;
        player.m_placementPiece = piece;
        player.RightItem = world.Stack("Hammer", 1);
        player.m_visEquipment = player.gameObject.AddComponent<VisEquipment>();
        var visual = new GameObject("hammer_visual");
        visual.transform.SetParent(player.transform, false);
        visual.AddComponent<Renderer>().sharedMaterials = [new Material("_EmissionColor") { name = "hammer_mat" }];
        player.m_visEquipment.m_rightItemInstance = visual;
        (world.Player, world.Piece, world.Visual) = (player, piece, visual);

        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--peer": world.Peer = true; break;
                case "--carry": player.GetInventory().GetAllItems().AddRange(world.Stacks(args[++i])); break;
                case "--build": piece.m_resources = world.Stacks(args[++i]).Select(s => new Piece.Requirement { m_resItem = s.m_dropPrefab.GetComponent<ItemDrop>(), m_amount = s.m_stack }).ToArray(); break;
                case "--chest": case "--other-chest": world.Chest(args[i] == "--chest" ? LocalId : OtherId, args[++i]); break;
                default: throw new ArgumentException("Unknown argument " + args[i] + ". Usage: " + Usage);
            }
        return world;
    }

    ItemDrop Prefab(string name, string sharedName, ItemDrop.ItemData.ItemType type)
    {
        var drop = new GameObject(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        ObjectDB.instance.m_items.Add(drop.gameObject);
        Items[name] = drop.gameObject;
        return drop;
    }

    /// <summary>A new stack of an item, making its material prefab on first use.</summary>
    ItemDrop.ItemData Stack(string name, int count)
    {
        var shared = (Items.TryGetValue(name, out var prefab) ? prefab.GetComponent<ItemDrop>() : Prefab(name, "$item_" + name.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Material)).m_itemData;
        return new ItemDrop.ItemData { m_shared = shared.m_shared, m_dropPrefab = shared.m_dropPrefab, m_stack = count };
    }

    /// <summary>Stacks from "Wood:30,Stone:10".</summary>
    IEnumerable<ItemDrop.ItemData> Stacks(string list) =>
        list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(entry => entry.Split(':')).Select(p => Stack(p[0], int.Parse(p[1]))).ToList();

    /// <summary>A player-built chest from "piece_chest@12:Wood:40", that many metres from the player.</summary>
    Container Chest(long owner, string spec)
    {
        int colon = spec.IndexOf(':');
        var head = (colon < 0 ? spec : spec[..colon]).Split('@');
        var chest = new GameObject(head[0]).AddComponent<Container>();
        chest.transform.position = new Vector3(float.Parse(head[1], System.Globalization.CultureInfo.InvariantCulture), 0, 0);
        chest.gameObject.AddComponent<Piece>().m_creator = owner;
        chest.gameObject.AddComponent<ZNetView>().GetZDO().SetOwner(owner);
        if (colon >= 0) chest.GetInventory().GetAllItems().AddRange(Stacks(spec[(colon + 1)..]));
        Chests.Add(chest);
        return chest;
    }

    /// <summary>
    /// Loads the plug-ins as the mod loader does, each a component of a GameObject: Reliable
    /// Crafting first when asked for, as a soft dependency is ordered, then Magic Hammer.
    /// </summary>
    public MagicHammer.Plugin Load()
    {
        if (Peer)
        {
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ReliableCrafting.dll"));
            new GameObject("ReliableCrafting").AddComponent(assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BaseUnityPlugin))));
        }
        return new GameObject("MagicHammer").AddComponent<MagicHammer.Plugin>();
    }

    /// <summary>The piece that a placement spawned, or null.</summary>
    public Piece Placed() =>
        UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).FirstOrDefault(p => p.name == Piece.name + "(Clone)");

    /// <summary>What one inventory holds, as "Wood x5, Stone x2".</summary>
    public static string Contents(Inventory inventory) =>
        string.Join(", ", inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack + (i.m_cheated ? " (cheated)" : "")));
}
