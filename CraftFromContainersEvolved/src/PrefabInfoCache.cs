/*
 * Caches ContainerInfo per prefab hash, so server-side checks need not inspect a prefab each time.
 * Unknown prefabs are cached as null. Prefabs without a Container get an info with IsContainer
 * false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CraftFromContainersEvolved
{
    internal static class PrefabInfoCache
    {
        private static readonly Dictionary<int, ContainerInfo> Cache = new Dictionary<int, ContainerInfo>();

        internal static ContainerInfo Get(int prefabHash)
        {
            // A zero hash returns null and is not cached.
            if (prefabHash == 0)
                return null;

            ContainerInfo cached;
            if (Cache.TryGetValue(prefabHash, out cached))
                return cached;

            ContainerInfo info = Build(prefabHash);
            // A null result is cached too, so later calls for that hash return null without
            // looking again.
            Cache[prefabHash] = info;
            return info;
        }

        private static ContainerInfo Build(int prefabHash)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabHash) : null;
            if (prefab == null)
                return null;

            Container container = prefab.GetComponent<Container>();
            if (container == null)
                return new ContainerInfo { IsContainer = false };
            return ContainerInfo.FromContainer(container);
        }
    }
}
