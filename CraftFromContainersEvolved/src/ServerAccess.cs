/*
 * Computes container access decisions from the creator, the prefab snapshot and a ward probe at
 * the position. Evaluate leaves out the kind, range and in-use checks and applies only ownership,
 * privacy and ward rules. EvaluateForContainer finds the creator of a loaded container, from its
 * network object or its piece, and passes it into Evaluate.
 */
using CraftFromContainersEvolved.Core;
using UnityEngine;

namespace CraftFromContainersEvolved
{
    internal static class ServerAccess
    {
        /// <summary>Full access decision for a container from prefab info, with per-position ward lookup.</summary>
        internal static AccessDecision Evaluate(ContainerInfo info, long creatorId, Vector3 position, long playerId)
        {
            // A missing snapshot or a non-container prefab is allowed, since there is nothing to
            // protect.
            if (info == null || !info.IsContainer)
                return AccessDecision.Allow;

            bool wardAllows;
            bool insideWard;
            WardProbe.Probe(position, playerId, out wardAllows, out insideWard);

            // The starting values are vanilla mode with no ward sharing. They are replaced only in
            // the case tested below.
            AccessMode mode = AccessMode.Vanilla;
            bool includeWard = false;
            // Containers without a creator fall back to the game's own access checks.
            if (creatorId != 0L && ModConfig.EnforceModeOnWrites.Value)
            {
                // The mode and ward setting come from PolicyState, while the on/off switch is the
                // local config entry.
                mode = PolicyState.EffectiveMode;
                includeWard = PolicyState.EffectiveIncludeWardPermitted;
            }

            // Kind, range and in-use are fixed to passing values, so only ownership, privacy and
            // ward rules can deny here. HasPiece follows creatorId, so a creator-less container
            // counts as having no piece.
            ContainerCandidate candidate = new ContainerCandidate
            {
                HasInventory = true,
                TypeAllowed = true,
                InRange = true,
                IsInUse = false,
                HasPiece = creatorId != 0L,
                CreatorId = creatorId,
                Privacy = info.Privacy,
                CheckGuardStone = info.CheckGuardStone,
                WardAllows = wardAllows,
                InsideWard = insideWard
            };

            return AccessPolicy.Evaluate(mode, candidate, playerId, includeWard);
        }

        /// <summary>Resolves protection info from the loaded container, using the ZDO creator with a piece creator fallback.</summary>
        internal static AccessDecision EvaluateForContainer(Container container, long playerId)
        {
            if (container == null)
                return AccessDecision.Deny(DenyReason.InvalidContainer);

            long creatorId = 0L;
            ZNetView znv = container.GetComponent<ZNetView>();
            if (znv != null && znv.GetZDO() != null)
                creatorId = znv.GetZDO().GetLong(ZDOVars.s_creator, 0L);
            if (creatorId == 0L)
            {
                Piece piece = container.GetComponentInParent<Piece>();
                if (piece != null)
                    creatorId = piece.GetCreator();
            }

            // A fresh snapshot is built from the live container here instead of using
            // PrefabInfoCache.
            return Evaluate(ContainerInfo.FromContainer(container), creatorId, container.transform.position, playerId);
        }
    }
}
