/*
 * Produces the list of containers a player may pull from, cached between calls. It collects nearby
 * registered containers and keeps those that AccessGate allows. When PullByDistance is set, it
 * sorts them nearest first. The same list instance is returned every time and refilled in place,
 * so callers should not keep it across a refresh or modify it. The cache is dropped by Invalidate
 * and otherwise rebuilt when the registry count changes, the player moves, the range changes, or
 * enough frames pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CraftFromContainersEvolved.Core;

namespace CraftFromContainersEvolved
{
    internal static class ContainerScanner
    {
        private static readonly List<Container> Candidates = new List<Container>();
        private static readonly List<Container> Allowed = new List<Container>();

        private static float _cacheRange = -1f;
        private static Vector3 _cacheCenter;
        private static int _cacheRegistryCount = -1;
        private static int _cacheFrame = int.MinValue + 1;
        private static Vector3 _sortCenter;
        private static bool _cacheValid;

        /// <summary>
        /// The tolerance is squared, so 0.25 allows 0.5 units of movement before a rebuild.
        /// </summary>
        private const float MoveToleranceSquared = 0.25f;
        /// <summary>
        /// The list is rebuilt at least this often even when standing still, so changes in access,
        /// such as a container coming into use, are picked up.
        /// </summary>
        private const int CacheRefreshFrames = 30;

        internal static List<Container> GetAllowedContainers(Player player)
        {
            if (player == null)
            {
                Allowed.Clear();
                return Allowed;
            }

            float range = PolicyState.EffectiveRange;
            Vector3 center = player.transform.position;
            // Example: moving 0.4 units gives 0.16, which is under 0.25, so the cached list is
            // reused. Moving 0.6 gives 0.36, which triggers a rebuild.
            bool refresh = !_cacheValid
                || _cacheRegistryCount != ContainerRegistry.Count
                || (center - _cacheCenter).sqrMagnitude > MoveToleranceSquared
                || Mathf.Abs(range - _cacheRange) > 0.01f
                || Time.frameCount - _cacheFrame > CacheRefreshFrames;

            if (!refresh)
                return Allowed;

            ContainerRegistry.Collect(center, range, Candidates);
            Allowed.Clear();

            long playerId = player.GetPlayerID();
            for (int i = 0; i < Candidates.Count; i++)
            {
                Container container = Candidates[i];
                AccessDecision decision;
                if (AccessGate.TryGetDecision(container, playerId, out decision))
                    Allowed.Add(container);
                else if (ModConfig.Debug.Value)
                    CraftFromContainersEvolvedPlugin.Dbg("Skipping container " + container.name + ": " + decision.Reason);
            }

            // CompareByDistance is static, so the center is stored in _sortCenter before sorting.
            if (ModConfig.PullByDistance.Value && Allowed.Count > 1)
            {
                _sortCenter = center;
                Allowed.Sort(CompareByDistance);
            }

            _cacheCenter = center;
            _cacheRange = range;
            _cacheRegistryCount = ContainerRegistry.Count;
            _cacheFrame = Time.frameCount;
            _cacheValid = true;
            return Allowed;
        }

        internal static void Invalidate()
        {
            // Clearing _cacheValid alone is enough to force a rebuild on the next
            // GetAllowedContainers call.
            _cacheValid = false;
            _cacheRegistryCount = -1;
            _cacheFrame = int.MinValue + 1;
        }

        private static int CompareByDistance(Container a, Container b)
        {
            // Squared distances order the same as real distances and avoid a square root.
            float da = (a.transform.position - _sortCenter).sqrMagnitude;
            float db = (b.transform.position - _sortCenter).sqrMagnitude;
            return da.CompareTo(db);
        }
    }
}
