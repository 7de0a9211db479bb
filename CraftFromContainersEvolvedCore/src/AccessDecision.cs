namespace CraftFromContainersEvolved.Core
{
    /// <summary>
    /// Access mode used by the access-policy evaluation. Modes from
    /// <see cref="WardStrict"/> upwards always enforce ward checks.
    /// </summary>
    public enum AccessMode
    {
        /// <summary>
        /// The numeric order is relied on by the ward check's greater-or-equal comparison.
        /// </summary>
        Vanilla = 0,
        WardStrict = 1,
        OwnerStrict = 2
    }

    public enum ContainerPrivacy
    {
        Private = 0,
        Group = 1,
        Public = 2
    }

    /// <summary>Why a candidate container was rejected.</summary>
    public enum DenyReason
    {
        /// <summary>
        /// None is used only by Allow; every denial carries a specific reason.
        /// </summary>
        None = 0,
        NoInventory,
        InUse,
        FilteredType,
        OutOfRange,
        OpenAccessDenied,
        NotOwner,
        NoCreator,
        WardDenied,
        InvalidContainer,
        UnknownSender,
        InvalidSender
    }

    /// <summary>Immutable allow/deny result of an access-policy evaluation.</summary>
    public readonly struct AccessDecision
    {
        public bool Allowed { get; }
        public DenyReason Reason { get; }

        private AccessDecision(bool allowed, DenyReason reason)
        {
            Allowed = allowed;
            Reason = reason;
        }

        public static AccessDecision Deny(DenyReason reason) => new AccessDecision(false, reason);
        /// <summary>
        /// Shared instance is fine because the struct is readonly.
        /// </summary>
        public static readonly AccessDecision Allow = new AccessDecision(true, DenyReason.None);
    }
}
