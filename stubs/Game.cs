// Stand-in for the game's own classes: only what this plug-in calls, in their plainest working form.
// Not the game's code; written from the plug-in's calls and the host's part.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;

        public class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxQuality = 1;
        }
    }
}

/// <summary>Item stacks, matched by shared name, quality (-1 = any) and world level.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name)
                items.Add(item);
    }

    /// <summary>
    /// Appends the stack as given, with no merging and no size limit. The game's AddItem tops up
    /// matching stacks, places items on free grid slots and fails when the inventory is full.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public int CountItems(string name, int quality = -1, bool worldLevelBased = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, worldLevelBased))
                count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name) => CountItems(name) > 0;

    /// <summary>Removes up to amount, stack by stack in list order.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = 0; i < m_inventory.Count && amount > 0;)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (!Matches(item, name, itemQuality, worldLevelBased))
            {
                i++;
                continue;
            }
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
                m_inventory.RemoveAt(i);
            else
                i++;
        }
    }

    /// <summary>Removes up to amount from this stack.</summary>
    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
    }

    /// <summary>Moves up to amount of the source stack into a new stack here; x and y are grid slots, unused.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        // The new stack goes in with no grid slot or capacity check, so this stub never refuses a
        // move for lack of room, unlike the game's bounded grid.
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || !fromInventory.m_inventory.Contains(item))
            return false;
        m_inventory.Add(new ItemDrop.ItemData { m_shared = item.m_shared, m_stack = amount, m_quality = item.m_quality, m_worldLevel = item.m_worldLevel });
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            fromInventory.m_inventory.Remove(item);
        return true;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevelBased) =>
        item.m_shared.m_name == name
        && (quality < 0 || item.m_quality == quality)
        && (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel);
}

public class Humanoid : MonoBehaviour
{
    protected readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild
    }

    public static Player m_localPlayer;

    public long m_playerID;
    public string m_playerName = string.Empty;
    public CraftingStation m_currentStation;
    /// <summary>The messages shown to this player, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>The player has entered the world as the local player.</summary>
    public void OnSpawned()
    {
        m_localPlayer = this;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, object icon)
    {
        m_messages.Add(msg);
    }

    /// <summary>From the player's own inventory: every ingredient, or one with m_requireOnlyOneIngredient.</summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        // This stub sums every quality level of an ingredient and ignores discover. When discover
        // is set, the game only checks that the materials are known. Otherwise it compares the
        // amount with the largest count held at any single quality level.
        bool any = piece.m_requireOnlyOneIngredient;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null)
                continue;
            bool have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(qualityLevel) * amount;
            if (have && any)
                return true;
            if (!have && !any)
                return false;
        }
        return !any;
    }

    /// <summary>Its station in range (or the free-build key), its DLC installed, and the materials in the inventory.</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null
            && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            return false;
        if (!string.IsNullOrEmpty(piece.m_dlc) && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
            return false;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
                return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem != null)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

public class Recipe
{
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public string m_dlc = string.Empty;
    public long m_creator;

    public long GetCreator() => m_creator;

    /// <summary>The world key under which a piece needs no crafting station.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        /// <summary>Level 1 costs m_amount; each upgrade level costs m_amountPerLevel.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = string.Empty;
    public bool m_upgrader;
    public float m_rangeBuild = 20f;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
            if (station.m_name == name && (station.transform.position - point).sqrMagnitude <= station.m_rangeBuild * station.m_rangeBuild)
                return station;
        return null;
    }
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>Writes the player's own "have/need" into the element's "res_amount" text.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (req.m_resItem == null)
            return false;
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
        elementRoot.Find("res_amount").GetComponent<TMP_Text>().text = have + "/" + req.GetAmount(quality) * craftMultiplier;
        return true;
    }
}

public enum GlobalKeys
{
    NoBuildCost,
    NoCraftCost
}

public class ZoneSystem
{
    public static ZoneSystem instance;

    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public ZoneSystem()
    {
        instance = this;
    }

    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class DLCMan
{
    public static DLCMan instance;

    public readonly List<string> m_installedDLCs = new List<string>();

    public DLCMan()
    {
        instance = this;
    }

    public bool IsDLCInstalled(string name) => m_installedDLCs.Contains(name);
}

public class Game
{
    public static Game instance;
    public static int m_worldLevel;

    private readonly PlayerProfile m_playerProfile;

    public Game(PlayerProfile profile)
    {
        m_playerProfile = profile;
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID;

    public long GetPlayerID() => m_playerID;
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;

    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    /// <summary>Broken in the world: the object goes away.</summary>
    public void OnDestroyed() => Destroy(gameObject);

    /// <summary>Opens the container for the character.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // This stub opens on any call and ignores hold, the ward and the privacy setting. The game
        // checks those and asks the container's owner to open it over the network.
        m_inUse = true;
        return true;
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        // The game checks ownership, whether the container is already in use and the requester's
        // access before answering. This stub marks it in use regardless.
        m_inUse = true;
    }

    /// <summary>Moves the sender's stacks of items this container already holds into it.</summary>
    public void RPC_RequestStack(long uid, long playerID)
    {
        Inventory from = SenderInventory(uid);
        if (from == null)
            return;
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
            if (m_inventory.HaveItem(item.m_shared.m_name))
                m_inventory.MoveItemToThis(from, item, item.m_stack, -1, -1);
    }

    /// <summary>Moves every item to the sender.</summary>
    public void RPC_RequestTakeAll(long uid, long playerID)
    {
        Inventory to = SenderInventory(uid);
        if (to == null)
            return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            to.MoveItemToThis(m_inventory, item, item.m_stack, -1, -1);
    }

    /// <summary>The inventory of the sending peer's character in the scene.</summary>
    private static Inventory SenderInventory(long uid)
    {
        ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(uid) : null;
        GameObject character = peer != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(peer.m_characterID) : null;
        Player player = character != null ? character.GetComponent<Player>() : null;
        return player != null ? player.GetInventory() : null;
    }
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
}

/// <summary>A ward: enabled flag, radius, permitted ids; its creator is its Piece's.</summary>
public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabled = true;
    public readonly List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius) => (transform.position - point).sqrMagnitude <= (m_radius + radius) * (m_radius + radius);
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    /// <summary>The local player's access at the point: no enabled ward covers it, or one covering it is theirs or permits them.</summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool covered = false;
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area.IsEnabled() || !area.IsInside(point, radius))
                continue;
            Piece piece = area.GetComponent<Piece>();
            if ((piece != null && piece.GetCreator() == playerID) || area.IsPermitted(playerID))
                return true;
            covered = true;
        }
        return !covered;
    }
}

internal static class StationInput
{
    /// <summary>Removes one item the station accepts from the user's inventory; null when the user holds none.</summary>
    internal static string TakeOne(Humanoid user, Func<string, bool> accepts)
    {
        Inventory inventory = user.GetInventory();
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (accepts(item.m_shared.m_name))
            {
                inventory.RemoveItem(item.m_shared.m_name, 1);
                return item.m_shared.m_name;
            }
        }
        return null;
    }

    /// <summary>Adds one fuel item of the user's when there is room; false when full or the user holds none.</summary>
    internal static bool AddFuel(Humanoid user, ItemDrop fuelItem, ref float fuel, float maxFuel)
    {
        if (fuel >= maxFuel || TakeOne(user, name => name == fuelItem.m_itemData.m_shared.m_name) == null)
            return false;
        fuel += 1f;
        return true;
    }
}

public class Smelter : MonoBehaviour
{
    public List<string> m_acceptedItems = new List<string>();
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;

    private readonly List<string> m_queue = new List<string>();
    private float m_fuel;

    public bool IsItemAllowed(string itemName) => m_acceptedItems.Contains(itemName);
    public int GetQueueSize() => m_queue.Count;
    public float GetFuel() => m_fuel;

    public bool OnAddOre(Humanoid user)
    {
        string ore = GetQueueSize() < m_maxOre ? StationInput.TakeOne(user, IsItemAllowed) : null;
        if (ore == null)
            return false;
        m_queue.Add(ore);
        return true;
    }

    public bool OnAddFuel(Humanoid user) => StationInput.AddFuel(user, m_fuelItem, ref m_fuel, m_maxFuel);
}

public class CookingStation : MonoBehaviour
{
    public List<string> m_acceptedItems = new List<string>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    /// <summary>The item on each slot, null when free, and whether it is cooked and waits to be taken.</summary>
    public string[] m_slots = new string[2];
    public bool[] m_slotDone = new bool[2];

    private float m_fuel;

    public bool IsItemAllowed(string itemName) => m_acceptedItems.Contains(itemName);
    public float GetFuel() => m_fuel;
    public int GetFreeSlot() => Array.IndexOf(m_slots, null);
    public bool HaveDoneItem() => Array.IndexOf(m_slotDone, true) >= 0;

    /// <summary>Takes a cooked item off, else puts one accepted item of the user's on a free slot.</summary>
    public bool OnInteract(Humanoid user)
    {
        int done = Array.IndexOf(m_slotDone, true);
        if (done >= 0)
        {
            m_slots[done] = null;
            m_slotDone[done] = false;
            return true;
        }
        int slot = GetFreeSlot();
        string food = slot >= 0 ? StationInput.TakeOne(user, IsItemAllowed) : null;
        if (food == null)
            return false;
        m_slots[slot] = food;
        return true;
    }

    public bool OnAddFuelSwitch(Humanoid user) => StationInput.AddFuel(user, m_fuelItem, ref m_fuel, m_maxFuel);
}

/// <summary>Its fuel is kept in its ZDO, as the plug-in reads it.</summary>
public class Fireplace : MonoBehaviour
{
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public float m_maxFuel = 10f;
    public ItemDrop m_fuelItem;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (!m_canRefill || m_infiniteFuel || !StationInput.AddFuel(user, m_fuelItem, ref fuel, m_maxFuel))
            return false;
        zdo.Set(ZDOVars.s_fuel, fuel);
        return true;
    }
}

public class Turret : MonoBehaviour
{
    public List<string> m_acceptedItems = new List<string>();
    public int m_maxAmmo = 40;

    private int m_ammo;

    public bool IsItemAllowed(string itemName) => m_acceptedItems.Contains(itemName);
    public int GetAmmo() => m_ammo;

    public bool UseItem(Humanoid user)
    {
        if (GetAmmo() >= m_maxAmmo || StationInput.TakeOne(user, IsItemAllowed) == null)
            return false;
        m_ammo++;
        return true;
    }
}
