/*
 * Exercises the plug-in's server-side guard against container tampering. Each server test calls
 * Server to build a dedicated host with two connected peers. It then feeds that host ZDO updates
 * made by Update, or calls container RPCs directly. Results are checked through the ZDO, the
 * captured log counted by Lines, and the CFCE_AccessDenied calls in the routed RPC's sent list
 * counted by Denials. Other tests drive SenderContext, ServerAudit and the client-side refusal on
 * their own.
 */
using System.Linq;
using CraftFromContainersEvolved.Core;
using UnityEngine;
using Xunit;

namespace CraftFromContainersEvolved.Tests
{
    public class ServerGuardTests : WorldTest
    {
        /// <summary>
        /// Alice's player id 2002 is the creator NetChest(2002L) stores; Bob, player 3003, is not.
        /// </summary>
        private ZNetPeer m_alice;
        private ZNetPeer m_bob;

        /// <summary>A dedicated server; Alice (peer 2, player 2002) and Bob (peer 3, player 3003) connected.</summary>
        private void Server()
        {
            Load();
            StartWorld(true, true);
            m_alice = Connect(2L, 2002L, "Alice");
            m_bob = Connect(3L, 3003L, "Bob");
        }

        /// <summary>One ZDO update as a peer sends it: owner, revisions and a new creator value.</summary>
        private static ZPackage Update(ZDO zdo, long owner, long creator)
        {
            // Only the creator is set in the serialized values, so an applied update changes the
            // creator and the header fields written below.
            ZDO values = new ZDO();
            values.Set(ZDOVars.s_creator, creator);
            ZPackage data = new ZPackage();
            values.Serialize(data);
            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(zdo.m_uid);
            // Owner revision 5 and data revision 9: an applied write copies them onto the ZDO,
            // which is how the tests tell an applied update from a dropped one.
            pkg.Write((ushort)5);
            pkg.Write(9u);
            pkg.Write(owner);
            pkg.Write(data);
            return pkg;
        }

        /// <summary>
        /// Counts captured log lines containing the text, so an expected 1 also proves a repeat was
        /// not logged twice.
        /// </summary>
        private int Lines(string text) => Log.ToString().Split('\n').Count(l => l.Contains(text));
        private int Denials(long peer) => ZRoutedRpc.instance.m_sent.Count(c => c.Target == peer && c.Method == "CFCE_AccessDenied");

        [Fact]
        public void ZdoWrite_FromAPeerWhoDidNotCreateTheChest_IsDropped_Logged_AndAnswered()
        {
            Server();
            ZDO zdo = NetChest(2002L).GetComponent<ZNetView>().GetZDO();

            ZDOMan.instance.RPC_ZDOData(m_bob.m_rpc, Update(zdo, 3L, 3003L));
            // A dropped write leaves the stored creator at 2002 and the new ZDO's owner and
            // revisions at zero.
            Assert.Equal((2002L, 0L, (ushort)0, 0u), (zdo.GetLong(ZDOVars.s_creator, 0L), zdo.GetOwner(), zdo.OwnerRevision, zdo.DataRevision));
            Assert.Equal(1, Lines("[Warning: Craft From Containers Evolved] Denied container write for Bob (peer 3) at (2.00, 0.00, 0.00): NotOwner"));
            Assert.True(Denials(3L) > 0);
            // The sender pushed for the incoming RPC must be popped again even when the write is
            // refused.
            Assert.False(SenderContext.HasContext);

            // Alice is the creator on record, so her update is applied in full, even though it
            // sets the creator to Bob's id.
            ZDOMan.instance.RPC_ZDOData(m_alice.m_rpc, Update(zdo, 2L, 3003L));
            Assert.Equal((3003L, 2L, (ushort)5, 9u), (zdo.GetLong(ZDOVars.s_creator, 0L), zdo.GetOwner(), zdo.OwnerRevision, zdo.DataRevision));
        }

        [Fact]
        public void ZdoWrite_OtherZdosAndLocalWritesPass_AnUnknownSenderIsRefused()
        {
            Server();
            ZDO chest = NetChest(2002L).GetComponent<ZNetView>().GetZDO();
            ZNetScene.instance.m_namedPrefabs[7002] = Make("rock", 0f);
            ZDO rock = ZDOMan.instance.CreateNewZDO(Vector3.zero, 7002);

            // The rock's prefab 7002 is not a chest, so Bob's write is applied and he becomes its
            // owner.
            ZDOMan.instance.RPC_ZDOData(m_bob.m_rpc, Update(rock, 3L, 3003L));
            Assert.Equal(3L, rock.GetOwner());
            // A write made on the server itself, with no peer behind it, goes through unchecked.
            chest.SetOwnerInternal(1L);
            Assert.Equal(1L, chest.GetOwner());

            // Ghost is a peer with no character, so the guard cannot tie the sender to a player
            // and refuses with UnknownSender.
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 4L, m_playerName = "Ghost" });
            ZDOMan.instance.RPC_ZDOData(ZNet.instance.GetPeer(4L).m_rpc, Update(chest, 4L, 4L));
            Assert.Equal(1L, chest.GetOwner());
            Assert.Equal(1, Lines("Denied container write for Ghost (peer 4) at (2.00, 0.00, 0.00): UnknownSender"));
        }

        [Fact]
        public void SenderContext_KeepsTheOutermostSender_AndSurvivesAnUnbalancedPop()
        {
            // Popping the inner 6 brings back 5; extra Pops on an empty context leave it empty
            // with Current 0. The final Pop leaves the static context empty for later tests.
            SenderContext.Push(5L);
            SenderContext.Push(6L);
            SenderContext.Pop();
            Assert.Equal((true, 5L), (SenderContext.HasContext, SenderContext.Current));
            SenderContext.Pop();
            SenderContext.Pop();
            Assert.Equal((false, 0L), (SenderContext.HasContext, SenderContext.Current));
            SenderContext.Push(7L);
            Assert.Equal((true, 7L), (SenderContext.HasContext, SenderContext.Current));
            SenderContext.Pop();
        }

        [Fact]
        public void ServerAudit_LogsARepeatWithin2sOnce_AndAnotherActionAtOnce()
        {
            Load();
            // A null position is logged as the origin. Throttling keys on the action as well as
            // the peer, so the stack denial is logged at once while the repeated open is not.
            ServerAudit.Denied("open", 9L, "Eve", null, DenyReason.NotOwner);
            ServerAudit.Denied("open", 9L, "Eve", null, DenyReason.NotOwner);
            ServerAudit.Denied("stack", 9L, "Eve", null, DenyReason.NotOwner);
            Assert.Equal(1, Lines("Denied container open for Eve (peer 9) at (0.00, 0.00, 0.00): NotOwner"));
            Assert.Equal(1, Lines("Denied container stack for Eve"));
            // After 2.5 seconds of real time the 2-second window has passed, and the same denial
            // is logged again.
            Time.realtimeSinceStartup += 2.5f;
            ServerAudit.Denied("open", 9L, "Eve", null, DenyReason.NotOwner);
            Assert.Equal(2, Lines("Denied container open for Eve"));
        }

        [Fact]
        public void ContainerRpc_ASpoofedClaimIsRefused_TheTrueIdIsJudgedByThePolicy()
        {
            Server();
            Container chest = NetChest(2002L);
            chest.GetInventory().AddItem(Wood(3));
            Player bob = ZNetScene.instance.FindInstance(m_bob.m_characterID).GetComponent<Player>();
            bob.GetInventory().AddItem(Wood(2));

            // Bob (peer 3) claims Alice's id 2002, which is not his own player 3003, so the
            // request is refused as a spoofed claim with InvalidSender.
            chest.RPC_RequestOpen(3L, 2002L);
            Assert.False(chest.IsInUse());
            Assert.Equal(1, Lines("Denied container open:spoofed-claim for Bob (peer 3) at (2.00, 0.00, 0.00): InvalidSender"));

            // With his true id, Bob is judged by the policy: he did not create the chest, so the
            // stack is refused and neither inventory changes.
            chest.RPC_RequestStack(3L, 3003L);
            Assert.Equal((3, 2), (Count(chest), Count(bob)));
            Assert.Equal(1, Lines("Denied container stack for Bob (peer 3) at (2.00, 0.00, 0.00): NotOwner"));

            // Alice's take-all passes, and Bob has received one denial for each of his two refused
            // requests.
            chest.RPC_RequestTakeAll(2L, 2002L);
            Assert.Equal(0, Count(chest));
            Assert.Equal(2, Denials(3L));

            // With enforcement off, the same spoofed open is let through.
            ModConfig.ServerEnforcement.Value = false;
            chest.RPC_RequestOpen(3L, 2002L);
            Assert.True(chest.IsInUse());
        }

        [Fact]
        public void Client_RefusesToOpenAnothersChest_AndShowsTheDenialAtMostOncePer2s()
        {
            const string denied = "You do not have access to this container";
            Load();
            // A client world with session 5; peer 1 is the server whose policy and denial RPCs the
            // client handles.
            StartWorld(false, false, 5L);
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 1L });
            Player player = Spawn();
            ZRoutedRpc.instance.HandleRoutedRPC(1L, "CFCE_ServerPolicy", new ServerPolicy().Serialize());
            Container others = Chest("piece_chest_wood(Clone)", 2f, 2002L);

            // The creator 2002 is not the local player 1001, so both interactions fail, but the
            // message is shown only once within 2 seconds.
            Assert.False(others.Interact(player, false, false));
            Assert.False(others.Interact(player, false, false));
            Assert.False(others.IsInUse());
            Assert.Equal(new[] { denied }, player.m_messages);

            Time.time += 2.5f;
            // Once the 2-second window is over, a denial sent by the server shows the message
            // again, and a chest built by the local player still opens.
            ZRoutedRpc.instance.HandleRoutedRPC(1L, "CFCE_AccessDenied", "open");
            Assert.Equal(new[] { denied, denied }, player.m_messages);
            Assert.True(Chest(2f).Interact(player, false, false));
        }

        [Fact]
        public void Server_SendsNoDenialMessage_WithNotifyDeniedPlayersOff()
        {
            Server();
            Container chest = NetChest(2002L);
            // The open is still refused; only the message to the denied peer is suppressed.
            ModConfig.NotifyDeniedPlayers.Value = false;

            chest.RPC_RequestOpen(3L, 3003L);
            Assert.False(chest.IsInUse());
            Assert.Equal(0, Denials(3L));
        }
    }
}
