/*
 * Tests how the server's access policy reaches clients over routed RPCs. A dedicated server
 * broadcasts it and answers requests. A client asks for it on spawn and accepts only a well-formed
 * payload from the server peer. Also covered are the pipe-separated wire format and how
 * PolicyState merges the server's values with local settings.
 */
using System.Linq;
using CraftFromContainersEvolved.Core;
using UnityEngine;
using Xunit;

namespace CraftFromContainersEvolved.Tests
{
    public class PolicySyncTests : WorldTest
    {
        [Fact]
        public void DedicatedServer_BroadcastsItsPolicyOnce_AndAnswersRequests()
        {
            Load();
            StartWorld(true, true);
            string payload = ServerPolicy.FromConfig().Serialize();

            // Over two frames of 1 and 11 seconds, exactly one broadcast to Everybody is expected,
            // and it carries the payload built from the current config.
            Time.RunFrame(1f);
            Time.RunFrame(11f);
            Assert.Single(ZRoutedRpc.instance.m_sent, c => c.Target == ZRoutedRpc.Everybody && c.Method == "CFCE_ServerPolicy" && (string)c.Parameters[0] == payload);

            // A request from peer 42 is answered to 42 alone with the same payload.
            ZRoutedRpc.instance.HandleRoutedRPC(42L, "CFCE_RequestPolicy");
            var answer = ZRoutedRpc.instance.m_sent.Last();
            Assert.Equal((42L, "CFCE_ServerPolicy", payload), (answer.Target, answer.Method, (string)answer.Parameters[0]));
        }

        [Fact]
        public void Client_RequestsOnSpawn_AndAppliesOnlyTheServersWellFormedPolicy()
        {
            Load();
            StartWorld(false, false, 5L);
            // Peer uid 1 is the one the spawn request goes to, and the only sender whose policy is
            // later accepted.
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 1L });
            Spawn();
            var request = ZRoutedRpc.instance.m_sent.Last();
            Assert.Equal((1L, "CFCE_RequestPolicy"), (request.Target, request.Method));

            ModConfig.Mode.Value = AccessMode.Vanilla;
            string payload = new ServerPolicy { Mode = AccessMode.WardStrict, Range = 6f, IncludeWardPermitted = false, IgnoreShipContainers = true }.Serialize();
            // The policy from sender 7 is ignored. The one from peer 1 has "x" as its mode and
            // fails to parse. Either way Server stays null and the local Vanilla mode stands.
            ZRoutedRpc.instance.HandleRoutedRPC(7L, "CFCE_ServerPolicy", payload);
            ZRoutedRpc.instance.HandleRoutedRPC(1L, "CFCE_ServerPolicy", "CFCE1|x|6|0");
            Assert.Null(PolicyState.Server);
            Assert.Equal(AccessMode.Vanilla, PolicyState.EffectiveMode);

            ZRoutedRpc.instance.HandleRoutedRPC(1L, "CFCE_ServerPolicy", payload);
            // The server's WardStrict, range 6 and flags now apply. The last lines show that a
            // later local OwnerStrict becomes the effective mode.
            Assert.Equal(AccessMode.WardStrict, PolicyState.EffectiveMode);
            Assert.Equal(6f, PolicyState.EffectiveRange);
            Assert.False(PolicyState.EffectiveIncludeWardPermitted);
            Assert.True(PolicyState.IgnoreShipContainers);
            Assert.False(PolicyState.IgnoreWoodChests);
            ModConfig.Mode.Value = AccessMode.OwnerStrict;
            Assert.Equal(AccessMode.OwnerStrict, PolicyState.EffectiveMode);
        }

        [Fact]
        public void ServerPolicy_SerializeAndTryParse()
        {
            ServerPolicy policy = new ServerPolicy { Mode = AccessMode.WardStrict, Range = 12.5f, IncludeWardPermitted = false, IgnoreWoodChests = true, IgnoreTombstones = false, EnforceModeOnWrites = false };
            Assert.True(ServerPolicy.TryParse(policy.Serialize(), out ServerPolicy back));
            // Fields in order are the CFCE1 tag, the mode (WardStrict as 1), the range, then one
            // 0/1 flag each, twelve fields in all.
            Assert.Equal("CFCE1|1|12.5|0|0|0|1|0|0|0|0|0", back.Serialize());

            // A wrong version tag, fewer than four fields, or an empty string fails to parse.
            Assert.False(ServerPolicy.TryParse("CFCE2|1|10|1", out _));
            Assert.False(ServerPolicy.TryParse("CFCE1|1|10", out _));
            Assert.False(ServerPolicy.TryParse("", out _));

            // Mode numbers outside the enum clamp to OwnerStrict or Vanilla. A payload lacking the
            // last field leaves EnforceModeOnWrites true.
            Assert.True(ServerPolicy.TryParse("CFCE1|9|10|1", out ServerPolicy high));
            Assert.Equal(AccessMode.OwnerStrict, high.Mode);
            Assert.True(ServerPolicy.TryParse("CFCE1|-4|10|1", out ServerPolicy low));
            Assert.Equal(AccessMode.Vanilla, low.Mode);
            Assert.True(ServerPolicy.TryParse("CFCE1|1|10|1|0|0|0|0|0|0|1", out ServerPolicy older));
            Assert.True(older.EnforceModeOnWrites);
        }

        [Fact]
        public void PolicyState_Range_TakesTheTighterLimit()
        {
            Load();
            // A range of 0 on either side means no limit, so the other side's value is used.
            // Otherwise the smaller one wins (25 and 10 give 10). With EnforceServerPolicy off,
            // the local 25 applies.
            PolicyState.Server = new ServerPolicy { Range = 0f };
            ModConfig.ContainerRange.Value = 25f;
            Assert.Equal(25f, PolicyState.EffectiveRange);
            PolicyState.Server.Range = 10f;
            Assert.Equal(10f, PolicyState.EffectiveRange);
            ModConfig.ContainerRange.Value = 0f;
            Assert.Equal(10f, PolicyState.EffectiveRange);
            ModConfig.ContainerRange.Value = 25f;
            ModConfig.EnforceServerPolicy.Value = false;
            Assert.Equal(25f, PolicyState.EffectiveRange);
        }
    }
}
