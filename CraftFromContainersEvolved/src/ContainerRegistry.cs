/*
 * Keeps a list of registered containers and answers range queries over it. An add, or a removal
 * that actually removes something, invalidates ContainerScanner's cache so its next lookup
 * rebuilds the allowed list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CraftFromContainersEvolved
{
    internal static class ContainerRegistry
    {
        private static readonly List<Container> Containers = new List<Container>();

        internal static int Count { get { return Containers.Count; } }

        internal static void Add(Container container)
        {
            if (container == null)
                return;
            // Duplicates are not checked, so adding the same container twice lists it twice.
            Containers.Add(container);
            ContainerScanner.Invalidate();
        }

        internal static void Remove(Container container)
        {
            if (container == null)
                return;
            // Only a successful removal invalidates, so removing an unknown container leaves the
            // scanner cache alone.
            if (Containers.Remove(container))
                ContainerScanner.Invalidate();
        }

        internal static void Collect(Vector3 center, float range, List<Container> results)
        {
            results.Clear();
            if (Containers.Count == 0)
                return;

            // A range of zero or less gives -1, which turns off the distance test below, so every
            // active container is returned.
            float rangeSquared = range > 0f ? range * range : -1f;
            // Walking backwards lets destroyed entries be removed in place without skipping the
            // next element.
            for (int i = Containers.Count - 1; i >= 0; i--)
            {
                Container container = Containers[i];
                if (container == null)
                {
                    // Pruning here does not call Invalidate, but the scanner sees the changed
                    // Count on its next call.
                    Containers.RemoveAt(i);
                    continue;
                }

                // Disabled or inactive containers stay registered but are not returned.
                if (!container.isActiveAndEnabled)
                    continue;

                if (rangeSquared > 0f && (container.transform.position - center).sqrMagnitude > rangeSquared)
                    continue;

                results.Add(container);
            }
        }
    }
}
