/*
 * Decides whether a recipe or a building piece can be paid for from the player's inventory
 * together with a list of containers. RecipeSatisfied and PieceSatisfied each pass every
 * requirement through IncludeRequirement. They then compare the amount needed with counts from
 * InventoryUtil, reading the LeaveOne setting once per call.
 */
using System.Collections.Generic;

namespace CraftFromContainersEvolved
{
    internal static class RequirementLogic
    {
        /// <summary>
        /// A requirement counts only when its upgrader flag matches the station's. At an upgrader
        /// station only upgrader resources count, and at any other station only ordinary ones. With
        /// no station (null), upgrader resources are always dropped.
        /// </summary>
        internal static bool IncludeRequirement(CraftingStation station, Piece.Requirement requirement)
        {
            if (requirement == null || requirement.m_resItem == null)
                return false;
            if (station != null)
            {
                if (station.m_upgrader != requirement.m_upgraderResource)
                    return false;
            }
            else if (requirement.m_upgraderResource)
            {
                return false;
            }

            return true;
        }

        internal static string GetSharedName(Piece.Requirement requirement) =>
            requirement.m_resItem.m_itemData.m_shared.m_name;

        /// <summary>
        /// With m_requireOnlyOneIngredient the first requirement that is met returns true.
        /// Otherwise the first shortfall returns false.
        /// </summary>
        internal static bool RecipeSatisfied(Player player, Recipe recipe, int qualityLevel, int craftMultiplier, IReadOnlyList<Container> containers)
        {
            if (recipe == null || recipe.m_resources == null)
                return false;

            var station = player.GetCurrentCraftingStation();
            bool any = recipe.m_requireOnlyOneIngredient;
            bool leaveOne = ModConfig.LeaveOne.Value;

            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                Piece.Requirement req = recipe.m_resources[i];
                if (!IncludeRequirement(station, req))
                    continue;

                // For example, 10 per craft with craftMultiplier 3 needs 30.
                int needed = req.GetAmount(qualityLevel) * craftMultiplier;
                int available = InventoryUtil.BestQualityCount(
                    player,
                    containers,
                    GetSharedName(req),
                    req.m_resItem.m_itemData.m_shared.m_maxQuality,
                    leaveOne);

                if (available >= needed)
                {
                    if (any)
                        return true;
                }
                else if (!any)
                {
                    return false;
                }
            }

            // Reached only when no early return fired. In all-mode every counted requirement was
            // met, so the result is true. In any-mode none was, so it is false. When every
            // requirement is skipped, all-mode still gives true.
            return !any;
        }

        internal static bool PieceSatisfied(Player player, Piece piece, IReadOnlyList<Container> containers)
        {
            if (piece == null || piece.m_resources == null)
                return false;

            var inventory = player.GetInventory();
            if (inventory == null)
                return false;

            bool leaveOne = ModConfig.LeaveOne.Value;
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                Piece.Requirement req = piece.m_resources[i];
                if (!IncludeRequirement(null, req))
                    continue;
                if (req.m_amount <= 0)
                    continue;

                string name = GetSharedName(req);
                // The player's own count is added to the containers' count, and the total is
                // checked against the flat m_amount with no quality scaling.
                int have = inventory.CountItems(name) + InventoryUtil.CountInContainers(containers, name, -1, true, leaveOne);
                if (have < req.m_amount)
                    return false;
            }

            return true;
        }
    }
}
