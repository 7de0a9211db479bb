using UnityEngine;

namespace CraftFromContainersEvolved
{
    /// <summary>
    /// Snapshot of the container properties the access policy and type filter need.
    /// Prefab data never changes at runtime, so snapshots are cacheable per prefab hash.
    /// </summary>
    internal sealed class ContainerInfo
    {
        internal bool IsContainer;
        internal Core.ContainerPrivacy Privacy = Core.ContainerPrivacy.Public;
        internal bool CheckGuardStone;
        internal string Name = string.Empty;
        internal bool IsShip;
        internal bool IsWagon;
        internal bool IsTombstone;

        /// <summary>
        /// Ship, cart and tombstone detection searches parent objects, so containers nested under
        /// those objects are caught too.
        /// </summary>
        internal static ContainerInfo FromContainer(Container container)
        {
            GameObject go = container.gameObject;
            return new ContainerInfo
            {
                IsContainer = true,
                Privacy = (Core.ContainerPrivacy)container.m_privacy,
                CheckGuardStone = container.m_checkGuardStone,
                Name = go.name ?? string.Empty,
                IsShip = go.GetComponentInParent<Ship>() != null,
                IsWagon = container.m_wagon != null || go.GetComponentInParent<Vagon>() != null,
                IsTombstone = go.GetComponentInParent<TombStone>() != null
            };
        }
    }
}
