/*
 * Tests the container access rules: which chests the scanner lists for a player, the decision
 * AccessPolicy.Evaluate reaches for a hand-built ContainerCandidate, peer-claim checks and stack
 * counting. Scanner tests build chests around one player with the WorldTest helpers, change
 * ModConfig settings, then query again. Evaluate tests skip the world and pass candidates straight
 * to the policy for requesting player 5.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using CraftFromContainersEvolved.Core;
using Xunit;

namespace CraftFromContainersEvolved.Tests
{
    public class AccessTests : WorldTest
    {
        /// <summary>
        /// Invalidate runs before every query so that each assertion sees the chests and settings
        /// as they are at that moment, not a list built before the last config change.
        /// </summary>
        private static List<Container> Allowed(Player player)
        {
            ContainerScanner.Invalidate();
            return ContainerScanner.GetAllowedContainers(player);
        }

        [Fact]
        public void Scanner_DropsFarInUseDestroyedAndOthersChests()
        {
            Player player = SinglePlayer();
            Container mine = Chest(3f);
            // At distance 15 this chest is expected to fall outside the range, while the chests at
            // 3 are inside it.
            Chest(15f);
            // Interact opens this chest for the player, so it is in use and must be skipped.
            Chest(3f).Interact(player, false, false);
            // A Container's own OnDestroyed call and Unity destruction of its GameObject (next
            // chest) must each remove the chest.
            Chest(3f).OnDestroyed();
            Chest("piece_chest_wood(Clone)", 3f, 2002L);
            UnityEngine.Object.Destroy(Chest(3f).gameObject);

            // An array compared with the list checks both the count and the element, so exactly
            // one chest, the player's, survives.
            Assert.Equal(new[] { mine }, Allowed(player));
        }

        [Fact]
        public void Scanner_DropsEachIgnoredContainerType()
        {
            Player player = SinglePlayer();
            Container onShip = Chest("karve_storage", 3f, PlayerId);
            // Parenting the chest under a GameObject that carries Ship makes it ship storage. The
            // cart chest is linked through m_wagon instead.
            onShip.transform.parent = Make("Karve", 3f).AddComponent<Ship>().transform;
            Container onCart = Chest("cart_storage", 3f, PlayerId);
            onCart.m_wagon = Make("Cart", 3f).AddComponent<Vagon>();
            Container tomb = Chest("Player_tombstone", 3f, PlayerId);
            tomb.gameObject.AddComponent<TombStone>();
            var kinds = new (ConfigEntry<bool> Flag, Container Chest)[]
            {
                (ModConfig.IgnoreShipContainers, onShip),
                (ModConfig.IgnoreWagonContainers, onCart),
                (ModConfig.IgnoreTombstones, tomb),
                (ModConfig.IgnoreWoodChests, Chest("piece_chest_wood(Clone)", 3f, PlayerId)),
                (ModConfig.IgnoreReinforcedChests, Chest("piece_chest(Clone)", 3f, PlayerId)),
                (ModConfig.IgnoreBlackMetalChests, Chest("piece_chest_blackmetal(Clone)", 3f, PlayerId)),
                (ModConfig.IgnorePrivateChests, Chest("piece_chest_private(Clone)", 3f, PlayerId))
            };

            // IgnoreTombstones is switched off so the baseline counts all seven chests. The other
            // six flags are expected to be off already.
            ModConfig.IgnoreTombstones.Value = false;
            Assert.Equal(kinds.Length, Allowed(player).Count);
            foreach (var kind in kinds)
            {
                // Each flag must remove exactly its own chest (7 becomes 6). It is reset
                // afterwards so the flags don't pile up.
                kind.Flag.Value = true;
                List<Container> allowed = Allowed(player);
                Assert.Equal(kinds.Length - 1, allowed.Count);
                Assert.DoesNotContain(kind.Chest, allowed);
                kind.Flag.Value = false;
            }
        }

        [Fact]
        public void Scanner_Wards_DenyWithoutPermission_AndShareChestsWhenIncluded()
        {
            Player player = SinglePlayer();
            Container mine = Chest(3f);
            Container shared = Chest("piece_chest_wood(Clone)", 4f, 2002L);
            UnityEngine.GameObject stone = Make("guard_stone", 3f);
            stone.AddComponent<Piece>().m_creator = 2002L;
            PrivateArea ward = stone.AddComponent<PrivateArea>();

            // A ward made by creator 2002 covers both chests, and the player is not permitted, so
            // even the player's own chest is denied.
            Assert.Empty(Allowed(player));
            ward.m_permitted.Add(PlayerId);
            // Once the player is permitted, the other creator's wood chest is shared too. Turning
            // IncludeWardPermitted off drops it again.
            Assert.Equal(2, Allowed(player).Count);
            ModConfig.IncludeWardPermitted.Value = false;
            Assert.Equal(new[] { mine }, Allowed(player));

            ModConfig.Mode.Value = AccessMode.WardStrict;
            // In WardStrict the permitted player keeps both chests even with IncludeWardPermitted
            // off. With the permission gone both are denied.
            Assert.Equal(2, Allowed(player).Count);
            ward.m_permitted.Clear();
            Assert.Empty(Allowed(player));
            ward.m_enabled = false;
            // A disabled ward restricts nothing. A ward the player created counts as permission
            // even with m_permitted empty.
            Assert.Equal(2, Allowed(player).Count);
            ward.m_enabled = true;
            stone.GetComponent<Piece>().m_creator = PlayerId;
            Assert.Equal(2, Allowed(player).Count);
        }

        /// <summary>
        /// The requesting player is always 5. The first assertion checks that Allowed is true
        /// exactly when Reason is None.
        /// </summary>
        private static DenyReason Reason(AccessMode mode, ContainerCandidate candidate, bool includeWardPermitted = true)
        {
            AccessDecision decision = AccessPolicy.Evaluate(mode, candidate, 5L, includeWardPermitted);
            Assert.Equal(decision.Reason == DenyReason.None, decision.Allowed);
            return decision.Reason;
        }

        [Fact]
        public void Evaluate_TheFirstFailingCheckGivesTheReason()
        {
            // A default candidate passes every Vanilla check. Each line breaks one check plus the
            // next one down, so the reason shows the order: inventory, in use, type, range, then
            // privacy. Group chests are denied even to their creator. Private chests need a piece
            // whose creator is 5.
            Assert.Equal(DenyReason.NoInventory, Reason(AccessMode.Vanilla, new ContainerCandidate { HasInventory = false, IsInUse = true }));
            Assert.Equal(DenyReason.InUse, Reason(AccessMode.Vanilla, new ContainerCandidate { IsInUse = true, TypeAllowed = false }));
            Assert.Equal(DenyReason.FilteredType, Reason(AccessMode.Vanilla, new ContainerCandidate { TypeAllowed = false, InRange = false }));
            Assert.Equal(DenyReason.OutOfRange, Reason(AccessMode.Vanilla, new ContainerCandidate { InRange = false, Privacy = ContainerPrivacy.Group }));
            Assert.Equal(DenyReason.OpenAccessDenied, Reason(AccessMode.Vanilla, new ContainerCandidate { Privacy = ContainerPrivacy.Group, HasPiece = true, CreatorId = 5L }));
            Assert.Equal(DenyReason.OpenAccessDenied, Reason(AccessMode.Vanilla, new ContainerCandidate { Privacy = ContainerPrivacy.Private }));
            Assert.Equal(DenyReason.NotOwner, Reason(AccessMode.Vanilla, new ContainerCandidate { Privacy = ContainerPrivacy.Private, HasPiece = true, CreatorId = 6L }));
            Assert.Equal(DenyReason.None, Reason(AccessMode.Vanilla, new ContainerCandidate { Privacy = ContainerPrivacy.Private, HasPiece = true, CreatorId = 5L }));
        }

        [Fact]
        public void Evaluate_WardsAndOwnerStrict()
        {
            // In Vanilla a failed ward is ignored unless CheckGuardStone is set. WardStrict denies
            // on the ward even for the player's own chest, and allows another player's chest when
            // the ward allows it.
            Assert.Equal(DenyReason.None, Reason(AccessMode.Vanilla, new ContainerCandidate { WardAllows = false }));
            Assert.Equal(DenyReason.WardDenied, Reason(AccessMode.Vanilla, new ContainerCandidate { WardAllows = false, CheckGuardStone = true }));
            Assert.Equal(DenyReason.WardDenied, Reason(AccessMode.WardStrict, new ContainerCandidate { WardAllows = false, HasPiece = true, CreatorId = 5L }));
            Assert.Equal(DenyReason.None, Reason(AccessMode.WardStrict, new ContainerCandidate { HasPiece = true, CreatorId = 6L }));

            // OwnerStrict wants creator 5. With no piece the reason is NoCreator. InsideWard lets
            // another creator's chest through only while includeWardPermitted is true.
            Assert.Equal(DenyReason.None, Reason(AccessMode.OwnerStrict, new ContainerCandidate { HasPiece = true, CreatorId = 5L }));
            Assert.Equal(DenyReason.NotOwner, Reason(AccessMode.OwnerStrict, new ContainerCandidate { HasPiece = true, CreatorId = 6L }));
            Assert.Equal(DenyReason.NoCreator, Reason(AccessMode.OwnerStrict, new ContainerCandidate()));
            Assert.Equal(DenyReason.None, Reason(AccessMode.OwnerStrict, new ContainerCandidate { HasPiece = true, CreatorId = 6L, InsideWard = true }));
            Assert.Equal(DenyReason.NotOwner, Reason(AccessMode.OwnerStrict, new ContainerCandidate { HasPiece = true, CreatorId = 6L, InsideWard = true }, false));
        }

        [Fact]
        public void PeerClaimAndStackMath()
        {
            // A claim is valid only when both ids are equal and neither is 0.
            Assert.True(PeerClaim.IsValid(7L, 7L));
            Assert.False(PeerClaim.IsValid(7L, 8L));
            Assert.False(PeerClaim.IsValid(0L, 0L));
            Assert.False(PeerClaim.IsValid(7L, 0L));

            // With leave-one, 5 usable becomes 4. A negative count clamps to 0. Stacks 3, 1, 0
            // give 2 + 0 + 0 = 2, and a null array gives 0.
            Assert.Equal(4, StackMath.UsableStackCount(5, true));
            Assert.Equal(5, StackMath.UsableStackCount(5, false));
            Assert.Equal(0, StackMath.UsableStackCount(-2, false));
            Assert.Equal(2, StackMath.CountUsable(new[] { 3, 1, 0 }, true));
            Assert.Equal(0, StackMath.CountUsable(null, true));
        }
    }
}
