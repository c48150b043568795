/*
 * Lets the local player build with the hammer using materials from nearby player-built chests as
 * well as the carried inventory, and adds a cosmetic glow to the held hammer. Settings are read in
 * Awake and read again when the file's write time changes; chest discovery is cached for an
 * interval and combined stock is cached per frame. Build first withdraws the materials through
 * Reserve and then calls the game's placement. If placement fails, Restore puts the materials
 * back; if it succeeds, the paid requirement array is recorded so ConsumePaid skips the game's own
 * consumption in that frame. Count adds withdrawable chest stock to the carried count of the local
 * player's inventory. Unexpected exceptions go to Fault, which turns chest assistance off until
 * restart while vanilla building keeps working.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagicHammer;

/// <summary>
/// SoftDependency makes BepInEx load Reliable Crafting first when it is installed, without
/// requiring it; Awake then looks up its RequestChestAccess method by name.
/// </summary>
[BepInPlugin(Id, "Magic Hammer", "1.0.1")]
[BepInDependency("au.quarazo.reliablecrafting", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "au.quarazo.magichammer";
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this instance.
    /// </summary>
    internal static Plugin Instance;
    internal ConfigEntry<bool> Enabled;
    internal ConfigEntry<float> Radius;
    private ConfigEntry<float> refresh;
    private ConfigEntry<bool> inventoryFirst;
    private ConfigEntry<int> minimumStock;
    private ConfigEntry<string> chestPrefabs;
    private ConfigEntry<bool> privateChests;
    private ConfigEntry<string> prohibitedList;
    internal ConfigEntry<bool> GlowEnabled;
    private ConfigEntry<bool> reload;
    private ConfigEntry<bool> catalogue;
    private ConfigEntry<bool> messages;
    internal ConfigEntry<bool> LogUse;

    internal ConfigEntry<float> GlowIntensity;
    internal ConfigEntry<float> GlowRange;
    internal ConfigEntry<float> Emission;
    internal ConfigEntry<string> GlowColour;

    private HashSet<string> allowedChests;
    private HashSet<string> prohibited;
    /// <summary>
    /// Per-material amounts to leave in each chest, keyed case-insensitively by prefab name;
    /// ReadMaterialRules replaces it as a whole, and listed materials override minimumStock.
    /// </summary>
    private Dictionary<string, int> reserves = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Combined carried and chest stock, valid only while stockFrame equals the current frame;
    /// setting stockFrame to -1 forces a rebuild.
    /// </summary>
    private List<Stock> cachedStocks;
    /// <summary>
    /// All Container objects found at the last scene scan, refreshed when unscaled time reaches
    /// nextChestScan; usability is filtered on every call, not at scan time.
    /// </summary>
    private Container[] cachedChests = [];
    private float nextChestScan;
    private int stockFrame = -1;
    private float nextFileCheck;
    /// <summary>
    /// Last write time seen on the config file; Update reloads only when the file's stamp differs
    /// from this.
    /// </summary>
    private DateTime configStamp;
    /// <summary>
    /// ObjectDB instance the catalogue was last appended for, so the append runs once per loaded
    /// database.
    /// </summary>
    private ObjectDB cataloguedDb;
    private Harmony harmony;
    /// <summary>
    /// faulted stops chest assistance for the session; glowFaulted stops only the glow, so a glow
    /// error never disables building help.
    /// </summary>
    private bool faulted;
    private bool glowFaulted;
    private Glow glow;
    /// <summary>
    /// Reservation for the placement in progress; non-null only inside Build while TryPlacePiece
    /// runs.
    /// </summary>
    private Receipt activeReceipt;
    /// <summary>
    /// paidResources, paidPlayer and paidFrame identify the one placement whose materials were
    /// already withdrawn, so ConsumePaid can skip consuming them again in that frame.
    /// </summary>
    private Piece.Requirement[] paidResources;
    private Player paidPlayer;
    private int paidFrame;

    /// <summary>
    /// One withdrawable stack: the inventory holding it, the chest owning that inventory (null for
    /// carried items) and the exact item instance.
    /// </summary>
    private sealed class Source { internal Inventory Inventory; internal Container Chest; internal ItemDrop.ItemData Item; }
    /// <summary>
    /// Result of Reserve: the withdrawal plan, a stack snapshot of each planned inventory, the
    /// inventories actually modified (only these are restored), whether any planned item is flagged
    /// as cheated, and whether placement was entered.
    /// </summary>
    private sealed class Receipt { internal List<Withdrawal> Plan; internal Dictionary<Inventory, ReferenceSnapshot<ItemDrop.ItemData>> Backups = new(); internal HashSet<Inventory> Touched = new(); internal bool Cheated; internal bool PlacementEntered; }

    /// <summary>
    /// Game members reached by reflection; Awake faults if any is null, so later code invokes them
    /// without null checks.
    /// </summary>
    private static readonly MethodInfo LoadChest = AccessTools.Method(typeof(Container), nameof(Container.Load), Type.EmptyTypes);
    private static readonly MethodInfo ChestAccess = AccessTools.Method(typeof(Container), "CheckAccess", [typeof(long)]);
    private static readonly FieldInfo NoPlacementCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
    private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed), [typeof(bool), typeof(bool)]);
    /// <summary>
    /// Reliable Crafting's RequestChestAccess(Container, Player, float), or null when that plugin
    /// is absent; when present it replaces the local ownership check in Reserve.
    /// </summary>
    private MethodInfo requestChestAccess;
    /// <summary>
    /// Set by Reserve when a chest refused access, so Build does not add its generic unavailable
    /// message.
    /// </summary>
    private bool accessPending;

    private void Awake()
    {
        Instance = this;
        // The bindings below do not write the file; it is saved only by WriteInitialConfig when no
        // file exists yet.
        Config.SaveOnConfigSet = false;
        Enabled = Config.Bind("General", "Enabled", true, "Enable chest-assisted hammer building.");
        Radius = Config.Bind("General", "ChestRadiusMeters", 20f, new ConfigDescription("3D chest radius around the player, approximately a vanilla workbench build radius.", new AcceptableValueRange<float>(1, 100)));
        refresh = Config.Bind("General", "ChestDiscoveryIntervalSeconds", 1f, new ConfigDescription("Discovery cache interval; access and stock are checked again before payment.", new AcceptableValueRange<float>(.1f, 10)));
        inventoryFirst = Config.Bind("Materials", "UsePlayerInventoryFirst", true, "Use carried materials before nearest chests. False prefers chests.");
        prohibitedList = Config.Bind("Materials", "Prohibited", "", "Additional comma-separated prefab names forbidden from CHESTS; carried materials remain usable.");
        minimumStock = Config.Bind("Materials", "MinimumStockPerChest", 0, new ConfigDescription("Leave this many of each material in EACH chest. ReserveAmounts entries override this per material.", new AcceptableValueRange<int>(0, 100000)));
        chestPrefabs = Config.Bind("Chests", "AllowedPrefabs", "piece_chest_wood,piece_chest,piece_chest_blackmetal,piece_chest_private", "Only listed player-built Container prefabs are eligible. Remove a name to exclude that chest type.");
        privateChests = Config.Bind("Chests", "IncludePersonalChests", false, "Allow personal chests only if the local player has vanilla access. Ward checks always apply.");
        GlowEnabled = Config.Bind("Glow", "Enabled", true, "Make the locally held hammer glow. Cosmetic, client-only.");
        GlowColour = Config.Bind("Glow", "Colour", "#66CCFF", "Glow colour as an HTML hex colour.");
        GlowIntensity = Config.Bind("Glow", "LightIntensity", 1.2f, new ConfigDescription("Point-light intensity; zero disables the light.", new AcceptableValueRange<float>(0f, 5f)));
        GlowRange = Config.Bind("Glow", "LightRangeMeters", 3f, new ConfigDescription("Shadowless light radius.", new AcceptableValueRange<float>(.1f, 10f)));
        Emission = Config.Bind("Glow", "EmissionIntensity", 1.5f, new ConfigDescription("Hammer material emission where the shader supports it.", new AcceptableValueRange<float>(0f, 8f)));
        reload = Config.Bind("Configuration", "ReloadOnFileChange", true, "Re-read settings within two seconds after saving this file.");
        catalogue = Config.Bind("Configuration", "AppendDiscoveredMaterials", true, "Append missing commented material examples when a world is loaded, including modded materials.");
        messages = Config.Bind("Diagnostics", "ShowBuildMessages", true, "Show a short message after using chest materials or if stock changed.");
        LogUse = Config.Bind("Diagnostics", "LogChestConsumption", false, "Log chest material quantities after successful builds.");

        try
        {
            // Throwing here sends a missing game member to Fault before any patch is applied.
            if (LoadChest is null || ChestAccess is null || NoPlacementCost is null || InventoryChanged is null) throw new MissingMemberException("Required Valheim inventory/build API was not found.");
            if (!File.Exists(Config.ConfigFilePath)) WriteInitialConfig();
            ReadMaterialRules();
            // Taking the stamp after any initial write keeps the first Update from treating that
            // write as a user edit.
            configStamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
            var rc = AccessTools.TypeByName("ReliableCrafting.Plugin");
            // If the type exists but the method does not match this name and signature,
            // requestChestAccess stays null and Reserve falls back to Usable.
            if (rc != null) requestChestAccess = AccessTools.Method(rc, "RequestChestAccess", [typeof(Container), typeof(Player), typeof(float)]);
            Logger.LogInfo("Magic Hammer 1.0.1 loaded. Read-only remote stock previews; optional Reliable Crafting chest-access handshake.");
        }
        catch (Exception ex) { Fault(ex); harmony?.UnpatchSelf(); }
    }

    private void WriteInitialConfig()
    {
        // Writes the bound entries with their defaults, then appends the two free-form sections as
        // commented examples that ReadMaterialRules parses once uncommented.
        Config.Save();
        File.AppendAllText(Config.ConfigFilePath,
            "\n[ReserveAmounts]\n# Wood = 50\n# Stone = 50\n" +
            "\n[ProhibitedMaterials]\n# Uncomment a prefab to prohibit chest withdrawal. true = prohibited.\n# FineWood = true\n# RoundLog = true\n");
    }

    private void ReadMaterialRules()
    {
        // The raw file is read because ReserveAmounts and ProhibitedMaterials are not bound
        // entries; both are parsed before any field is replaced, so a FormatException leaves the
        // previous rules in place.
        var lines = File.ReadAllLines(Config.ConfigFilePath);
        var prohib = Planning.ParseList(prohibitedList.Value);
        // Only entries parsing as true add to the prohibited set; false keeps a material usable
        // and any non-boolean value throws.
        foreach (var pair in Planning.ReadSection(lines, "ProhibitedMaterials"))
            if (!bool.TryParse(pair.Value, out bool deny)) throw new FormatException("Invalid ProhibitedMaterials entry: " + pair.Key);
            else if (deny) prohib.Add(pair.Key);
        var res = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Amounts must be non-negative integers, e.g. "Wood = 50" keeps 50 Wood in every chest; a
        // later duplicate key overwrites an earlier one.
        foreach (var pair in Planning.ReadSection(lines, "ReserveAmounts"))
            if (!int.TryParse(pair.Value, out int amount) || amount < 0) throw new FormatException("Invalid ReserveAmounts entry: " + pair.Key);
            else res[pair.Key] = amount;
        prohibited = prohib;
        reserves = res;
        allowedChests = Planning.ParseList(chestPrefabs.Value);
        // Zeroing the scan time and stock frame makes the next query rescan chests and rebuild
        // stock under the new rules.
        nextChestScan = 0; stockFrame = -1;
    }

    private void Update()
    {
        if (faulted) return;
        try
        {
            // Polls the file at most every two unscaled seconds, so checks continue while game
            // time is paused.
            if (reload.Value && Time.unscaledTime >= nextFileCheck)
            {
                nextFileCheck = Time.unscaledTime + 2;
                var stamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                // The glow is disposed so UpdateGlow rebuilds it with the reloaded colour and
                // intensity.
                if (stamp != configStamp) { Config.Reload(); ReadMaterialRules(); configStamp = stamp; Logger.LogInfo("Magic Hammer configuration reloaded."); DisposeGlow(); }
            }
            // Runs once per ObjectDB instance and only when ZNetScene also exists, so a newly
            // created item database gets its own pass.
            if (catalogue.Value && ObjectDB.instance != null && ZNetScene.instance != null && cataloguedDb != ObjectDB.instance)
            {
                AppendMaterialCatalogue(); cataloguedDb = ObjectDB.instance;
            }
        }
        catch (Exception ex) { Fault(ex); }
        // The glow has its own failure flag, so an error in it disables only the glow and leaves
        // chest assistance running.
        if (!glowFaulted) try { UpdateGlow(); } catch (Exception ex) { glowFaulted = true; DisposeGlow(); Logger.LogWarning("Hammer glow disabled: " + ex); }
    }

    /// <summary>
    /// Strips Unity's clone suffix, e.g. "piece_chest_wood(Clone)" becomes "piece_chest_wood"; a
    /// null or destroyed object yields an empty string.
    /// </summary>
    internal static string Prefab(UnityEngine.Object obj) => obj == null ? "" : obj.name.Replace("(Clone)", "").Trim();
    /// <summary>
    /// Chest assistance applies only to the local player holding an item whose drop prefab is named
    /// Hammer, and never after a fault.
    /// </summary>
    internal bool CanUse(Player player) => !faulted && Enabled.Value && player != null && player == Player.m_localPlayer && player.RightItem is { } item && string.Equals(Prefab(item.m_dropPrefab), "Hammer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks in order: allowed prefab, player-built piece with a valid network view (and ownership
    /// when requireOwner), distance, nobody using it, privacy, the container's own access check and
    /// ward access; all must pass.
    /// </summary>
    private bool Usable(Container chest, Player player, bool requireOwner = false)
    {
        if (chest == null || !allowedChests.Contains(Prefab(chest.gameObject))) return false;
        var piece = chest.GetComponent<Piece>(); var nview = chest.GetComponent<ZNetView>();
        if (piece == null || !piece.IsPlacedByPlayer() || nview == null || !nview.IsValid() || (requireOwner && !nview.IsOwner())) return false;
        // Squared distances avoid a square root: with the default radius of 20, a chest offset by
        // 15, 15, 0 metres gives 450, above 400, and is excluded.
        if ((chest.transform.position - player.transform.position).sqrMagnitude > Radius.Value * Radius.Value) return false;
        // Both the local in-use flag and the networked in-use value are checked, so a chest opened
        // on another client is skipped too.
        if (chest.IsInUse() || nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) return false;
        if (!privateChests.Value && chest.m_privacy != Container.PrivacySetting.Public) return false;
        // Personal chests get past the privacy test only when IncludePersonalChests is on, and
        // still need CheckAccess for this player's ID.
        return (bool)ChestAccess.Invoke(chest, [player.GetPlayerID()]) && PrivateArea.CheckAccess(chest.transform.position, 0f, false, true);
    }

    private Container[] Chests(Player player, bool force)
    {
        // The scene search runs at most once per refresh interval unless forced; Reserve forces it
        // through Stocks so payment sees current chests.
        if (force || Time.unscaledTime >= nextChestScan) { cachedChests = FindObjectsByType<Container>(FindObjectsSortMode.None); nextChestScan = Time.unscaledTime + refresh.Value; }
        // Nearest chests come first in the stock list; the instance ID breaks distance ties so the
        // order stays stable between calls.
        var chests = cachedChests.Where(c => Usable(c, player)).OrderBy(c => (c.transform.position - player.transform.position).sqrMagnitude).ThenBy(c => c.GetInstanceID()).ToArray();
        // Load is invoked on each usable chest so its inventory is refreshed from stored data
        // before stock is read.
        foreach (var c in chests) LoadChest.Invoke(c, null);
        return chests;
    }

    private List<Stock> Stocks(Player player, bool force)
    {
        // Unforced calls within one frame reuse the list, so repeated Count calls build stock once
        // per frame.
        if (!force && stockFrame == Time.frameCount && cachedStocks is not null) return cachedStocks;
        var carried = new List<Stock>();
        // Carried stacks are offered in full with no reserve or prohibition, keyed by the shared
        // item name that Count and Reserve also use; items below the current world level are left
        // out.
        foreach (var item in player.GetInventory().GetAllItems())
            if (item.m_stack > 0 && item.m_worldLevel >= Game.m_worldLevel) carried.Add(new Stock { Key = item.m_shared.m_name, Available = item.m_stack, Tag = new Source { Inventory = player.GetInventory(), Item = item } });

        var chestStock = new List<Stock>();
        foreach (var chest in Chests(player, force))
            foreach (var group in chest.GetInventory().GetAllItems().Where(i => i.m_stack > 0 && i.m_worldLevel >= Game.m_worldLevel && i.m_dropPrefab != null).GroupBy(i => Prefab(i.m_dropPrefab), StringComparer.OrdinalIgnoreCase))
            {
                if (prohibited.Contains(group.Key)) continue;
                int keep = reserves.TryGetValue(group.Key, out int amount) ? amount : minimumStock.Value;
                // Only the surplus over the reserve is offered, spread across stacks in order:
                // Wood stacks of 30 and 40 with a reserve of 50 offer 20 from the first stack and
                // none from the second.
                int available = Math.Max(0, group.Sum(i => i.m_stack) - keep);
                foreach (var item in group)
                {
                    int use = Math.Min(available, item.m_stack);
                    if (use > 0) chestStock.Add(new Stock { Key = item.m_shared.m_name, Available = use, Tag = new Source { Inventory = chest.GetInventory(), Chest = chest, Item = item } });
                    available -= use;
                }
            }
        // Carried sources come before chests by default, and after them when
        // UsePlayerInventoryFirst is false.
        cachedStocks = inventoryFirst.Value ? [.. carried, .. chestStock] : [.. chestStock, .. carried];
        stockFrame = Time.frameCount; return cachedStocks;
    }

    /// <summary>
    /// Only the local player's own inventory gets chest stock added; other inventories, and states
    /// where CanUse fails, return the plain carried count.
    /// </summary>
    internal int Count(Inventory inventory, string name, int quality, bool worldLevel)
    {
        int carried = inventory.CountItems(name, quality, worldLevel);
        var player = Player.m_localPlayer;
        if (!CanUse(player) || inventory != player.GetInventory()) return carried;
        try
        {
            var stock = Stocks(player, false);
            // A negative quality matches any quality; the worldLevel argument applies only to the
            // carried count.
            int chests = stock.Where(s => ((Source)s.Tag).Chest != null && s.Key == name && (quality < 0 || ((Source)s.Tag).Item.m_quality == quality)).Sum(s => s.Available);
            // Overflow throws inside checked, which faults the plugin and falls back to the
            // carried count.
            return checked(carried + chests);
        }
        catch (Exception ex) { Fault(ex); return carried; }
    }

    private Receipt Reserve(Player player, Piece piece)
    {
        // Requirements with no item or a zero amount at quality 0 are dropped before planning.
        var needed = piece.m_resources.Where(r => r.m_resItem != null && r.GetAmount(0) > 0).Select(r => new Need { Key = r.m_resItem.m_itemData.m_shared.m_name, Amount = r.GetAmount(0) });
        // Stock is rebuilt with force so the plan uses a fresh chest scan; a null plan returns
        // before anything is withdrawn.
        var plan = Planning.Create(needed, Stocks(player, true));
        if (plan is null) return null;
        // Access is requested once per distinct chest in the plan before any withdrawal, so a
        // refusal leaves every inventory untouched.
        foreach (var source in plan.Select(w => (Source)w.Stock.Tag).Where(s => s.Chest != null).GroupBy(s => s.Chest).Select(g => g.First()))
        {
            // Without Reliable Crafting, the local player must own the chest's network object,
            // tested through Usable with requireOwner.
            bool granted = requestChestAccess != null ? (bool)requestChestAccess.Invoke(null, [source.Chest, player, Radius.Value]) : Usable(source.Chest, player, true);
            if (!granted)
            {
                accessPending = true;
                if (requestChestAccess == null) Tell(player, "Magic Hammer: materials found, but chest access is needed. Open/close it, or enable Reliable Crafting for remote access.");
                return null;
            }
        }
        // Snapshots of every planned inventory are taken before the first removal, so Restore can
        // roll back partial withdrawals.
        var reservation = new Receipt { Plan = plan, Cheated = plan.Any(w => ((Source)w.Stock.Tag).Item.m_cheated) };
        foreach (var inv in plan.Select(w => ((Source)w.Stock.Tag).Inventory).Distinct()) reservation.Backups[inv] = new(inv.GetAllItems(), static i => i.m_stack);
        try
        {
            foreach (var w in plan)
            {
                var s = (Source)w.Stock.Tag;
                // Each step rechecks access and that the exact item instance still holds enough,
                // because the stock list can be stale relative to the inventory.
                if (s.Chest != null && !Usable(s.Chest, player, true)) throw new InvalidOperationException("Chest access changed during reservation.");
                if (!s.Inventory.GetAllItems().Contains(s.Item) || s.Item.m_stack < w.Amount) throw new InvalidOperationException("Material stock changed during reservation.");
                // The inventory is marked touched before RemoveItem, so a rejected or throwing
                // removal is still rolled back.
                reservation.Touched.Add(s.Inventory);
                if (!s.Inventory.RemoveItem(s.Item, w.Amount)) throw new InvalidOperationException("The game rejected a material withdrawal.");
            }
        }
        catch { Restore(reservation); throw; }
        return reservation;
    }

    private void Restore(Receipt receipt)
    {
        // Every touched inventory is attempted even if an earlier one fails; failures are
        // collected and rethrown together.
        var failures = new List<Exception>();
        foreach (var inv in receipt.Touched)
        {
            try
            {
                // Stack counts are written back from the snapshot, then Changed is raised so the
                // game registers the restored stacks.
                receipt.Backups[inv].Restore(inv.GetAllItems(), static (item, count) => item.m_stack = count);
                InventoryChanged.Invoke(inv, [false, false]);
            }
            catch (Exception ex) { failures.Add(ex); }
        }
        if (failures.Count > 0) throw new AggregateException("One or more inventory restore callbacks failed.", failures);
    }

    internal bool Build(Player player, Piece piece)
    {
        paidResources = null; paidPlayer = null;
        // Free placement (no-cost mode or the piece's free-build global key), and any state where
        // CanUse fails, go straight to the game's placement without reserving.
        if (!CanUse(player) || (bool)NoPlacementCost.GetValue(player) || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return player.TryPlacePiece(piece);
        // Only one reservation may be active; this throw sits outside the try, so it reaches the
        // caller without faulting the plugin.
        if (activeReceipt is not null) throw new InvalidOperationException("Nested Magic Hammer placement is unsupported.");
        Receipt receipt = null; bool placed = false;
        // Cleared per attempt so only this attempt's refusal suppresses the generic message.
        accessPending = false;
        try
        {
            receipt = Reserve(player, piece);
            if (receipt is null)
            {
                if (!accessPending) Tell(player, "Magic Hammer: materials unavailable (chest busy, protected, out of range or stock changed).");
                return false;
            }
            // Kept set during TryPlacePiece so ReservedCheated and PlacementEntered see this
            // reservation.
            activeReceipt = receipt;
            placed = player.TryPlacePiece(piece);
            // Materials were withdrawn beforehand, so a failed placement must put them back.
            if (!placed) Restore(receipt);
            else
            {
                // Recording the exact requirement array and frame lets ConsumePaid recognise the
                // consumption for this same placement and skip it.
                paidResources = piece.m_resources; paidPlayer = player; paidFrame = Time.frameCount;
                int chestTotal = receipt.Plan.Where(w => ((Source)w.Stock.Tag).Chest != null).Sum(w => w.Amount);
                if (chestTotal > 0)
                {
                    Tell(player, "Magic Hammer: used " + chestTotal + " materials from nearby chests.");
                    if (LogUse.Value) Logger.LogInfo("Built " + Prefab(piece.gameObject) + ": " + string.Join(", ", receipt.Plan.Where(w => ((Source)w.Stock.Tag).Chest != null).Select(w => Prefab(((Source)w.Stock.Tag).Item.m_dropPrefab) + " x" + w.Amount).ToArray()));
                }
            }
            return placed;
        }
        catch (Exception ex)
        {
            // Rollback runs only if the receipt was not flagged by PlacementEntered and placement
            // did not succeed; a rollback failure is logged so the original exception still
            // reaches Fault.
            if (receipt is not null && !receipt.PlacementEntered && !placed) { try { Restore(receipt); } catch (Exception failure) { Logger.LogError("Material restoration failed: " + failure); } }
            Fault(ex);
            return placed;
        }
        finally { activeReceipt = null; stockFrame = -1; }
    }

    /// <summary>
    /// Skips consumption only when player, array reference and frame all match the recorded
    /// payment, then clears the record so it is used at most once; any other call consumes
    /// normally.
    /// </summary>
    internal void ConsumePaid(Player player, Piece.Requirement[] resources, int quality, int itemQuality, int multiplier)
    {
        if (player == paidPlayer && ReferenceEquals(resources, paidResources) && paidFrame == Time.frameCount) { paidResources = null; paidPlayer = null; }
        else player.ConsumeResources(resources, quality, itemQuality, multiplier);
    }
    /// <summary>
    /// True only while an active reservation includes cheated items and the inventory asked about
    /// is the local player's.
    /// </summary>
    internal bool ReservedCheated(Inventory inventory) => activeReceipt is not null && activeReceipt.Cheated && Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();
    /// <summary>
    /// Flags the active receipt so Build's error path keeps the withdrawals instead of restoring
    /// them.
    /// </summary>
    internal void PlacementEntered(Player player) { if (activeReceipt is not null && player == Player.m_localPlayer) activeReceipt.PlacementEntered = true; }
    private void Tell(Player player, string text) { if (messages.Value) player.Message(MessageHud.MessageType.TopLeft, text); }
    /// <summary>
    /// Sets the flag that CanUse and Update check, so chest assistance stays off for the rest of
    /// the session.
    /// </summary>
    internal void Fault(Exception ex) { faulted = true; Logger.LogError("Magic Hammer chest assistance disabled until restart. Native building remains available. " + ex); DisposeGlow(); }

    private void AppendMaterialCatalogue()
    {
        // Names come from every Material-type item prefab and from every requirement of the
        // hammer's build pieces, sorted case-insensitively.
        var checklist = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in ObjectDB.instance.m_items)
        {
            var drop = item.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material) checklist.Add(item.name);
        }
        var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
        if (hammer != null)
        {
            var pieces = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (pieces != null) foreach (var go in pieces.m_pieces)
            {
                var piece = go == null ? null : go.GetComponent<Piece>();
                if (piece != null) foreach (var req in piece.m_resources) if (req.m_resItem != null) checklist.Add(req.m_resItem.gameObject.name);
            }
        }
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A key already present, commented with # or ; or not, counts as existing, so each name is
        // appended only once across runs.
        foreach (var raw in File.ReadAllLines(Config.ConfigFilePath))
        {
            var text = raw.Trim().TrimStart('#', ';').Trim(); int split = text.IndexOf('=');
            if (split > 0) existing.Add(text.Substring(0, split).Trim());
        }
        var missing = checklist.Where(n => !existing.Contains(n)).ToArray();
        if (missing.Length > 0)
        {
            // Missing names are appended as commented true entries under a new section header;
            // uncommenting one prohibits that material.
            File.AppendAllText(Config.ConfigFilePath, "\n[ProhibitedMaterials]\n# Additional materials discovered in this game installation:\n" + string.Join("\n", missing.Select(n => "# " + n + " = true").ToArray()) + "\n");
            // Updating the stamp after this write keeps Update from treating the plugin's own
            // append as a user edit and reloading.
            configStamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            Logger.LogInfo("Added " + missing.Length + " commented material examples to the config.");
        }
    }

    private void UpdateGlow()
    {
        var player = Player.m_localPlayer;
        // The glow exists only while it is enabled and CanUse holds for the local player.
        if (!GlowEnabled.Value || !CanUse(player)) { DisposeGlow(); return; }
        var visual = Glow.HeldVisual(player);
        if (visual == null) { DisposeGlow(); return; }
        // A different held visual, as after re-equipping, replaces the glow; otherwise the
        // existing one is kept.
        if (glow is not null && glow.Target != visual) DisposeGlow();
        glow ??= new Glow(visual, this);
    }

    private void DisposeGlow() { if (glow is not null) { glow.Dispose(); glow = null; } }
    private void OnDestroy() { DisposeGlow(); harmony?.UnpatchSelf(); if (Instance == this) Instance = null; }
}
