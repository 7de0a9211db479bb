/*
 * Binds game methods on smelters, cooking stations and turrets to typed delegates once, at type
 * initialization, and exposes null-safe wrappers to query what a station accepts and how full or
 * fuelled it is. Pull moves matching items from the player's allowed containers into the player's
 * inventory. FireplaceFuel reads a fireplace's fuel from its networked ZDO.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CraftFromContainersEvolved.Core;

namespace CraftFromContainersEvolved
{
    /// <summary>
    /// Reflection helpers for station state and for pulling fuel/ore/drinks into
    /// stations. Each delegate binds a game-internal method; if the game drops
    /// one, the wrapper returns a fixed default.
    /// </summary>
    internal static class StationPull
    {
        /// <summary>
        /// Builds an open-instance delegate, so the first delegate parameter is the target object.
        /// Passing parameter types selects that exact overload; with none, the method is looked up
        /// by name alone. A missing method or a signature that does not fit T yields null instead
        /// of throwing during static initialization.
        /// </summary>
        private static T CreateDelegate<T>(Type type, string methodName, params Type[] parameters)
            where T : class
        {
            MethodInfo method = parameters.Length > 0
                ? AccessTools.Method(type, methodName, parameters)
                : AccessTools.Method(type, methodName);
            if (method == null)
                return null;
            try
            {
                return method.CreateDelegate(typeof(T)) as T;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each field is resolved once; a null field makes its wrapper below return the fixed
        /// fallback without calling into the game.
        /// </summary>
        private static readonly Func<Smelter, string, bool> SmelterAcceptsDelegate =
            CreateDelegate<Func<Smelter, string, bool>>(typeof(Smelter), "IsItemAllowed", typeof(string));
        private static readonly Func<Smelter, int> SmelterQueueSizeDelegate =
            CreateDelegate<Func<Smelter, int>>(typeof(Smelter), "GetQueueSize");
        private static readonly Func<Smelter, float> SmelterFuelDelegate =
            CreateDelegate<Func<Smelter, float>>(typeof(Smelter), "GetFuel");

        private static readonly Func<CookingStation, string, bool> CookingAcceptsDelegate =
            CreateDelegate<Func<CookingStation, string, bool>>(typeof(CookingStation), "IsItemAllowed", typeof(string));
        private static readonly Func<CookingStation, float> CookingFuelDelegate =
            CreateDelegate<Func<CookingStation, float>>(typeof(CookingStation), "GetFuel");
        private static readonly Func<CookingStation, int> CookingFreeSlotDelegate =
            CreateDelegate<Func<CookingStation, int>>(typeof(CookingStation), "GetFreeSlot");
        private static readonly Func<CookingStation, bool> CookingHasDoneItemDelegate =
            CreateDelegate<Func<CookingStation, bool>>(typeof(CookingStation), "HaveDoneItem");

        private static readonly Func<Turret, string, bool> TurretAcceptsDelegate =
            CreateDelegate<Func<Turret, string, bool>>(typeof(Turret), "IsItemAllowed", typeof(string));

        internal static bool SmelterAccepts(Smelter smelter, string sharedName) =>
            SmelterAcceptsDelegate != null && SmelterAcceptsDelegate(smelter, sharedName);

        /// <summary>
        /// The fallbacks when a delegate is unbound are int.MaxValue for queue size, float.MaxValue
        /// for fuel, -1 for a free slot, and false for every accepts and has-done check.
        /// </summary>
        internal static int SmelterQueueSize(Smelter smelter) =>
            SmelterQueueSizeDelegate != null ? SmelterQueueSizeDelegate(smelter) : int.MaxValue;

        internal static float SmelterFuel(Smelter smelter) =>
            SmelterFuelDelegate != null ? SmelterFuelDelegate(smelter) : float.MaxValue;

        internal static bool CookingAccepts(CookingStation station, string sharedName) =>
            CookingAcceptsDelegate != null && CookingAcceptsDelegate(station, sharedName);

        internal static float CookingFuel(CookingStation station) =>
            CookingFuelDelegate != null ? CookingFuelDelegate(station) : float.MaxValue;

        internal static int CookingFreeSlot(CookingStation station) =>
            CookingFreeSlotDelegate != null ? CookingFreeSlotDelegate(station) : -1;

        internal static bool CookingHasDoneItem(CookingStation station) =>
            CookingHasDoneItemDelegate != null && CookingHasDoneItemDelegate(station);

        internal static bool TurretAccepts(Turret turret, string sharedName) =>
            TurretAcceptsDelegate != null && TurretAcceptsDelegate(turret, sharedName);

        /// <summary>
        /// Returns null when the fuel item, its item data or its shared data is missing.
        /// </summary>
        internal static string FuelName(ItemDrop fuelItem) =>
            fuelItem != null && fuelItem.m_itemData != null && fuelItem.m_itemData.m_shared != null
                ? fuelItem.m_itemData.m_shared.m_name
                : null;

        /// <summary>
        /// True when the player's inventory holds any stack whose shared name
        /// the predicate accepts.
        /// </summary>
        internal static bool PlayerHas(Player player, Func<string, bool> accepts)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return false;
            var items = inventory.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // Null items and items without shared data are skipped rather than passed to the
                // predicate.
                if (item != null && item.m_shared != null && accepts(item.m_shared.m_name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by exact shared name through Inventory.HaveItem, unlike the predicate overload.
        /// </summary>
        internal static bool PlayerHas(Player player, string sharedName)
        {
            Inventory inventory = player.GetInventory();
            return inventory != null && inventory.HaveItem(sharedName);
        }

        /// <summary>
        /// Returns 0 when the player has no inventory or no container is allowed. Otherwise it
        /// returns MoveFromContainers' result for up to amount items that pass accepts and are not
        /// station-ignored, and it passes LeaveOne through.
        /// </summary>
        internal static int Pull(Player player, Func<string, bool> accepts, int amount)
        {
            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return 0;
            // Only containers the scanner allows for this player are searched.
            List<Container> containers = ContainerScanner.GetAllowedContainers(player);
            if (containers.Count == 0)
                return 0;
            return InventoryUtil.MoveFromContainers(
                inventory, containers,
                item => accepts(item.m_shared.m_name) && !ModConfig.IsStationTypeIgnored(item.m_shared.m_name),
                amount,
                ModConfig.LeaveOne.Value);
        }

        internal static float FireplaceFuel(Fireplace fireplace)
        {
            var view = fireplace.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // Reads the synced fuel value from the ZDO; a fireplace without a view or a ZDO
            // reports 0.
            return zdo != null ? zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        }
    }
}
