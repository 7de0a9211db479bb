/*
 * Counts and removes materials across the player's inventory and a list of containers. An optional
 * leave-one rule keeps one item in each container stack. Containers are walked in the given list
 * order, so a distance-sorted list is drained nearest first. CountUsable and ConsumeFromContainers
 * share one static buffer, so these methods are not reentrant and must run on a single thread.
 * MoveFromContainers transfers accepted items into a target inventory and stops at the first move
 * that makes no progress.
 */
using System;
using System.Collections.Generic;

namespace CraftFromContainersEvolved
{
    internal static class InventoryUtil
    {
        /// <summary>
        /// Reused to avoid allocating a list per call, and cleared before each fill.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> StackBuffer = new List<ItemDrop.ItemData>();

        internal static int CountInContainers(
            IReadOnlyList<Container> containers,
            string sharedName,
            int quality,
            bool worldLevelBased,
            bool leaveOne)
        {
            // Null containers and containers without an inventory add nothing.
            int count = 0;
            for (int i = 0; i < containers.Count; i++)
            {
                Inventory inventory = containers[i] != null ? containers[i].GetInventory() : null;
                if (inventory != null)
                    count += CountUsable(inventory, sharedName, quality, worldLevelBased, leaveOne);
            }

            return count;
        }

        internal static int BestQualityCount(
            Player player,
            IReadOnlyList<Container> containers,
            string sharedName,
            int maxQuality,
            bool leaveOne)
        {
            int best = 0;
            Inventory inventory = player.GetInventory();

            // Each quality is counted on its own, and only the best single-quality total is
            // returned rather than the sum. For example, 3 at quality 1 and 5 at quality 2 gives
            // 5.
            for (int quality = 1; quality <= maxQuality; quality++)
            {
                // The player's own inventory is counted without leaveOne; only container stacks
                // keep an item back.
                int count = inventory.CountItems(sharedName, quality, true)
                    + CountInContainers(containers, sharedName, quality, true, leaveOne);
                if (count > best)
                    best = count;
            }

            return best;
        }

        internal static int CountUsable(
            Inventory inventory,
            string sharedName,
            int quality,
            bool worldLevelBased,
            bool leaveOne)
        {
            // Without leaveOne, the game's own count is returned directly.
            if (!leaveOne)
                return inventory.CountItems(sharedName, quality, worldLevelBased);

            StackBuffer.Clear();
            inventory.GetAllItems(sharedName, StackBuffer);

            int count = 0;
            for (int i = 0; i < StackBuffer.Count; i++)
            {
                ItemDrop.ItemData item = StackBuffer[i];
                // The name is checked again on each item, and null entries are skipped.
                if (item == null || item.m_shared == null || item.m_shared.m_name != sharedName)
                    continue;
                // A negative quality matches any quality.
                if (quality >= 0 && item.m_quality != quality)
                    continue;
                // Items from a lower world level are not counted when worldLevelBased is set.
                if (worldLevelBased && item.m_worldLevel < Game.m_worldLevel)
                    continue;
                // Each stack contributes all but one item. For example, stacks of 5, 1 and 3 give
                // 4 + 0 + 2 = 6.
                if (item.m_stack > 1)
                    count += item.m_stack - 1;
            }

            return count;
        }

        /// <summary>Removes up to the given amount of matching items from one inventory and returns how many were removed.</summary>
        internal static int Consume(Inventory inventory, string sharedName, int quality, int amount)
        {
            if (inventory == null || amount <= 0)
                return 0;

            // The result is the drop in count rather than toRemove, so it reports what RemoveItem
            // actually took.
            int before = inventory.CountItems(sharedName, quality, worldLevelBased: true);
            if (before <= 0)
                return 0;

            int toRemove = Math.Min(before, amount);
            inventory.RemoveItem(sharedName, toRemove, quality, worldLevelBased: true);
            int after = inventory.CountItems(sharedName, quality, worldLevelBased: true);
            return before - after;
        }

        /// <summary>
        /// Containers are drained in list order, which is nearest first when PullByDistance sorts
        /// them. With leaveOne set, one item stays in every stack. Returns the total taken, which
        /// may be less than amount.
        /// </summary>
        internal static int ConsumeFromContainers(
            IReadOnlyList<Container> containers,
            string sharedName,
            int quality,
            int amount,
            bool leaveOne)
        {
            int remaining = amount;
            for (int i = 0; i < containers.Count && remaining > 0; i++)
            {
                Container container = containers[i];
                if (container == null)
                    continue;

                Inventory inventory = container.GetInventory();
                // Consume returns 0 for a null inventory, so a container without one is passed
                // over here.
                if (!leaveOne || inventory == null)
                {
                    remaining -= Consume(inventory, sharedName, quality, remaining);
                    continue;
                }

                StackBuffer.Clear();
                inventory.GetAllItems(sharedName, StackBuffer);
                for (int itemIndex = 0; itemIndex < StackBuffer.Count && remaining > 0; itemIndex++)
                {
                    ItemDrop.ItemData item = StackBuffer[itemIndex];
                    // Unlike CountUsable, this path applies the world-level filter regardless of
                    // any flag.
                    if ((quality >= 0 && item.m_quality != quality) || item.m_worldLevel < Game.m_worldLevel)
                        continue;
                    // As in MoveFromContainers, a stack of 1 gives take 0 and is skipped.
                    int take = Math.Min(item.m_stack - 1, remaining);
                    if (take <= 0)
                        continue;
                    inventory.RemoveItem(item, take);
                    remaining -= take;
                }
            }

            // Example: with amount 10 and containers yielding 4 and 3, it returns 7, and the
            // caller must handle the shortfall.
            return amount - remaining;
        }

        /// <summary>
        /// Moves accepted items from the containers into the target inventory.
        /// Stops as soon as a move makes no progress and returns the amount moved.
        /// </summary>
        internal static int MoveFromContainers(
            Inventory target,
            IReadOnlyList<Container> containers,
            Func<ItemDrop.ItemData, bool> accept,
            int amount,
            bool leaveOne)
        {
            if (target == null || accept == null || amount <= 0)
                return 0;

            int remaining = amount;
            for (int containerIndex = 0; containerIndex < containers.Count && remaining > 0; containerIndex++)
            {
                Container container = containers[containerIndex];
                if (container == null)
                    continue;

                Inventory source = container.GetInventory();
                if (source == null)
                    continue;

                List<ItemDrop.ItemData> items = source.GetAllItems();
                for (int itemIndex = 0; itemIndex < items.Count && remaining > 0; itemIndex++)
                {
                    ItemDrop.ItemData item = items[itemIndex];
                    if (item == null || item.m_shared == null || !accept(item) || item.m_worldLevel < Game.m_worldLevel)
                        continue;

                    // With leaveOne, a stack of 1 gives take 0 and is skipped. A stack of 6 with
                    // 10 remaining gives take 5.
                    int keep = leaveOne ? 1 : 0;
                    int take = Math.Min(item.m_stack - keep, remaining);
                    if (take <= 0)
                        continue;

                    int before = item.m_stack;
                    target.MoveItemToThis(source, item, take, -1, -1);
                    // Progress is measured by the stack's drop, because MoveItemToThis may move
                    // less than requested.
                    int moved = before - item.m_stack;
                    remaining -= moved;
                    // A move that makes no progress ends the whole call at once rather than trying
                    // later items or containers.
                    if (moved <= 0)
                        return amount - remaining;
                }
            }

            return amount - remaining;
        }
    }
}
