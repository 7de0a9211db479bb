/*
 * Decides whether a loaded container may be used by a player. It gathers the container's kind,
 * privacy, piece creator and ward status into a candidate. It then hands that candidate to the
 * access policy together with the current effective mode and ward-sharing setting.
 */
using CraftFromContainersEvolved.Core;
using UnityEngine;

namespace CraftFromContainersEvolved
{
    internal static class AccessGate
    {
        internal static bool TryGetDecision(Container container, long playerId, out AccessDecision decision)
        {
            // The out value starts as a deny, so the early return still leaves a decision with a
            // reason.
            decision = AccessDecision.Deny(DenyReason.InvalidContainer);

            // A zero player id counts as no player, and the result stays InvalidContainer.
            if (container == null || playerId == 0L)
                return false;

            ContainerInfo info = ContainerInfo.FromContainer(container);
            Piece piece = container.GetComponentInParent<Piece>();

            bool wardAllows;
            bool insideWard;
            WardProbe.Probe(container.transform.position, playerId, out wardAllows, out insideWard);

            // InRange is set to true because distance is not checked here. ContainerScanner only
            // passes containers that ContainerRegistry.Collect already filtered by range.
            ContainerCandidate candidate = new ContainerCandidate
            {
                HasInventory = container.GetInventory() != null,
                TypeAllowed = ContainerTypeFilter.IsAllowed(info.Name, info.IsWagon, info.IsShip, info.IsTombstone),
                InRange = true,
                IsInUse = container.IsInUse(),
                HasPiece = piece != null,
                CreatorId = piece != null ? piece.GetCreator() : 0L,
                Privacy = info.Privacy,
                CheckGuardStone = info.CheckGuardStone,
                WardAllows = wardAllows,
                InsideWard = insideWard
            };

            decision = AccessPolicy.Evaluate(
                PolicyState.EffectiveMode,
                candidate,
                playerId,
                PolicyState.EffectiveIncludeWardPermitted);

            // The bool mirrors decision.Allowed, while the decision itself carries the deny reason
            // that the scanner logs.
            return decision.Allowed;
        }
    }
}
