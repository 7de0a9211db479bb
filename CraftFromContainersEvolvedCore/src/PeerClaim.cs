namespace CraftFromContainersEvolved.Core
{
    /// <summary>
    /// Pure peer-claim check.
    /// </summary>
    public static class PeerClaim
    {
        /// <summary>A claim is valid only when both IDs are non-zero and the
        /// claimed ID matches the actual one.</summary>
        public static bool IsValid(long claimedPlayerId, long actualPlayerId)
        {
            // Zero is treated as an unknown identity, so two zero IDs never validate even though
            // they are equal.
            return claimedPlayerId != 0 && actualPlayerId != 0
                                        && claimedPlayerId == actualPlayerId;
        }
    }
}
