/*
 * Excludes containers by kind according to the ignore settings in PolicyState. Ship, cart and
 * tombstone flags are checked first. After that, the prefab name prefix decides which chest
 * setting applies.
 */
namespace CraftFromContainersEvolved
{
    internal static class ContainerTypeFilter
    {
        internal static bool IsAllowed(string name, bool isWagon, bool isShip, bool isTombstone)
        {
            if (isShip && PolicyState.IgnoreShipContainers)
                return false;
            if (isWagon && PolicyState.IgnoreWagonContainers)
                return false;
            if (isTombstone && PolicyState.IgnoreTombstones)
                return false;

            // A null name becomes empty, which matches no chest prefix, so the container passes
            // the chest checks.
            string prefab = name ?? string.Empty;
            if (PolicyState.IgnorePrivateChests && prefab.StartsWith("piece_chest_private"))
                return false;
            if (PolicyState.IgnoreWoodChests && prefab.StartsWith("piece_chest_wood"))
                return false;
            if (PolicyState.IgnoreBlackMetalChests && prefab.StartsWith("piece_chest_blackmetal"))
                return false;
            // Any other name starting with piece_chest counts as a reinforced chest. For example,
            // piece_chest matches here, but piece_chest_wood does not.
            if (PolicyState.IgnoreReinforcedChests
                && prefab.StartsWith("piece_chest")
                && !prefab.StartsWith("piece_chest_private")
                && !prefab.StartsWith("piece_chest_wood")
                && !prefab.StartsWith("piece_chest_blackmetal"))
                return false;

            return true;
        }
    }
}
