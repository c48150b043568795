// Stand-in for the game's own classes: players, inventories, items, pieces, chests, wards and the
// world singletons, with plain rules and only the members that the plug-in, the host example and
// the tests call. There is no network: every ZDO is local. The methods that the plug-in patches are
// kept from being inlined, so their patches always run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Game
{
    public static int m_worldLevel;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }
    public bool GetGlobalKey(string name) => name != null && m_globalKeys.Contains(name);
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private void Awake() { instance = this; }
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public enum ItemType { None, Material, Tool }

        public sealed class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_cheated;
        public GameObject m_dropPrefab;
    }
}

public sealed class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class Piece : MonoBehaviour
{
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int GetAmount(int qualityLevel) => m_amount;
    }

    public Requirement[] m_resources = [];
    /// <summary>The player who built it; 0 for a piece of the world itself.</summary>
    public long m_creator;
    /// <summary>The world key that makes this piece free to build, or null.</summary>
    public string m_freeBuildKey;
    public bool m_cheated;

    public bool IsPlacedByPlayer() => m_creator != 0;
    public string FreeBuildKey() => m_freeBuildKey;
}

public sealed class ZDO
{
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    long owner;

    public int GetInt(string name, int defaultValue = 0) => ints.TryGetValue(name, out int value) ? value : defaultValue;
    public void Set(string name, int value) { ints[name] = value; }
    public long GetOwner() => owner;
    public void SetOwner(long uid) { owner = uid; }
}

public static class ZDOVars
{
    public static readonly string s_inUse = "inUse";
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>Null for an object that isn't in the world's network state.</summary>
    public ZDO m_zdo = new ZDO();

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && Player.m_localPlayer != null && m_zdo.GetOwner() == Player.m_localPlayer.GetPlayerID();
}

public sealed class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>True while the chest is open here.</summary>
    public bool m_inUse;
    readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    /// <summary>Public chests are open to everyone, the others to their builder only.</summary>
    public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || GetComponent<Piece>() is Piece piece && piece.m_creator == playerID;

    /// <summary>No network here, so there is nothing to load.</summary>
    public void Load() { }
}

public sealed class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();

    /// <summary>False inside an enabled ward that doesn't permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        return !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Any(a => a.m_enabled && !a.m_permitted.Contains(id) &&
            (a.transform.position - point).sqrMagnitude <= (a.m_radius + radius) * (a.m_radius + radius));
    }
}

public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>The live list of stacks.</summary>
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    internal IEnumerable<ItemDrop.ItemData> Matching(string name, int quality, bool matchWorldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality) && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel));

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => Matching(name, quality, matchWorldLevel).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => Matching(name, -1, matchWorldLevel).Any(i => i.m_stack > 0);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, false);
        return true;
    }

    /// <summary>Tells the inventory's views that it changed; nothing here listens.</summary>
    public void Changed(bool changed, bool sync) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ItemCheated(Piece.Requirement[] requirements, int qualityLevel, bool matchWorldLevel) =>
        requirements.Any(r => r.m_resItem != null && Matching(r.m_resItem.m_itemData.m_shared.m_name, -1, matchWorldLevel).Any(i => i.m_cheated));
}

public sealed class VisEquipment : MonoBehaviour
{
    /// <summary>The visual of the item held in the right hand.</summary>
    public GameObject m_rightItemInstance;
}

public class Humanoid : MonoBehaviour
{
    protected readonly Inventory m_inventory = new Inventory();
    public VisEquipment m_visEquipment;

    public ItemDrop.ItemData RightItem { get; set; }
    public Inventory GetInventory() => m_inventory;
}

public sealed class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown }

    public static Player m_localPlayer;
    public long m_playerID;
    public bool m_noPlacementCost;
    /// <summary>The piece selected for placement, and whether its ghost stands where it may go.</summary>
    public Piece m_placementPiece;
    public bool m_placementValid = true;

    public long GetPlayerID() => m_playerID;
    public void Message(MessageHud.MessageType type, string msg) { Console.WriteLine("[" + type + "] " + msg); }

    /// <summary>Places the selected piece when asked to; a free build skips the requirements and the cost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        var piece = m_placementPiece;
        if (!takeInput || piece == null) return;
        bool free = m_noPlacementCost || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        if (!free && !HaveRequirements(piece, RequirementMode.CanBuild)) { Message(MessageHud.MessageType.Center, "Missing requirements"); return; }
        if (TryPlacePiece(piece) && !free) ConsumeResources(piece.m_resources, 0, -1, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (!m_placementValid) return false;
        PlacePiece(piece, transform.position, Quaternion.identity, true, true);
        return true;
    }

    /// <summary>Spawns a copy of the piece, built by this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool effects)
    {
        var placed = new GameObject(piece.gameObject.name + "(Clone)").AddComponent<Piece>();
        placed.transform.position = pos;
        placed.m_resources = piece.m_resources;
        placed.m_creator = GetPlayerID();
        placed.m_cheated = m_inventory.ItemCheated(piece.m_resources, 0, true);
    }

    /// <summary>Building needs each amount; the build menu's other mode needs one of each.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null || req.GetAmount(0) <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanBuild ? m_inventory.CountItems(name, -1, true) < req.GetAmount(0) : !m_inventory.HaveItem(name, true)) return false;
        }
        return true;
    }

    /// <summary>Removes the amounts from the carried inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (var req in requirements.Where(r => r.m_resItem != null))
        {
            int left = req.GetAmount(qualityLevel) * multiplier;
            foreach (var item in m_inventory.Matching(req.m_resItem.m_itemData.m_shared.m_name, itemQuality, false).ToArray())
            {
                int take = Math.Min(left, item.m_stack);
                if (take > 0) m_inventory.RemoveItem(item, take);
                left -= take;
            }
        }
    }
}

public static class InventoryGui
{
    /// <summary>The text of one requirement slot, "have/need"; the craft flag is argument 3.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string SetupRequirement(Piece.Requirement req, Player player, int quality, bool craft)
    {
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
        return have + "/" + req.GetAmount(quality);
    }
}
