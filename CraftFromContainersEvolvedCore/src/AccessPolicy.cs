namespace CraftFromContainersEvolved.Core
{
    /// <summary>
    /// Access-control decisions for candidate containers.
    ///
    /// Private containers are usable only by their creator, public ones by anyone,
    /// group ones are refused. A failing ward check always denies when
    /// CheckGuardStone is set or the mode is at least WardStrict.
    ///
    /// OwnerStrict additionally requires that the player is the creator, or is
    /// inside a ward that allows them when ward-permitted containers are included.
    /// A container without a known creator is then denied.
    /// </summary>
    public static class AccessPolicy
    {
        /// <summary>
        /// Checks run in a fixed order and the first failing one decides the reason, so a container
        /// failing several checks reports only the earliest.
        /// </summary>
        public static AccessDecision Evaluate(
            AccessMode mode,
            ContainerCandidate candidate,
            long playerId,
            bool includeWardPermitted)
        {
            if (!candidate.HasInventory) return AccessDecision.Deny(DenyReason.NoInventory);
            if (candidate.IsInUse) return AccessDecision.Deny(DenyReason.InUse);
            if (!candidate.TypeAllowed) return AccessDecision.Deny(DenyReason.FilteredType);
            if (!candidate.InRange) return AccessDecision.Deny(DenyReason.OutOfRange);

            // Only public containers, or private ones created by this player, pass; group
            // containers always fail here.
            bool ownerOrPublic = candidate.Privacy == ContainerPrivacy.Public
                                 || (candidate.Privacy == ContainerPrivacy.Private
                                     && candidate.HasPiece && candidate.CreatorId == playerId);
            if (!ownerOrPublic)
            {
                // A private container with no piece has no creator to match, so it reports
                // open-access denial rather than NotOwner.
                return candidate.Privacy != ContainerPrivacy.Private || !candidate.HasPiece
                    ? AccessDecision.Deny(DenyReason.OpenAccessDenied)
                    : AccessDecision.Deny(DenyReason.NotOwner);
            }

            // Relies on enum order: any mode numerically at or above WardStrict enforces wards, so
            // new modes must be placed accordingly.
            if ((candidate.CheckGuardStone || mode >= AccessMode.WardStrict) && !candidate.WardAllows)
                return AccessDecision.Deny(DenyReason.WardDenied);

            if (mode == AccessMode.OwnerStrict)
            {
                bool isOwner = candidate.HasPiece && candidate.CreatorId == playerId;
                // A ward-permitted container counts only when the caller opts in and the player is
                // inside a ward that allows them.
                bool inOwnWard = includeWardPermitted && candidate.InsideWard && candidate.WardAllows;
                if (!isOwner && !inOwnWard)
                {
                    // Without a piece there is no creator, so the reason is NoCreator instead of
                    // NotOwner.
                    return candidate.HasPiece
                        ? AccessDecision.Deny(DenyReason.NotOwner)
                        : AccessDecision.Deny(DenyReason.NoCreator);
                }
            }

            return AccessDecision.Allow;
        }
    }

    /// <summary>
    /// Everything the access decision needs about a candidate container.
    /// </summary>
    public sealed class ContainerCandidate
    {
        /// <summary>
        /// Defaults describe a usable public container, so an unset candidate is allowed.
        /// </summary>
        public bool HasInventory = true;
        public bool TypeAllowed = true;
        public bool InRange = true;
        public bool IsInUse;
        public ContainerPrivacy Privacy = ContainerPrivacy.Public;
        public bool HasPiece;
        public long CreatorId;
        public bool WardAllows = true;
        public bool CheckGuardStone;
        public bool InsideWard;
    }
}
