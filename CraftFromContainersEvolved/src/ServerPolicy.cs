/*
 * Combines the local config with an optional server-supplied policy and keeps the two in sync over
 * routed RPCs. On the server, Tick rebuilds a ServerPolicy from config every ten seconds, stores
 * it in PolicyState.Server and sends its pipe-delimited Serialize string whenever it differs from
 * the last one sent. OnPolicyRequested answers a client's RequestFromServer directly. On a client,
 * OnPolicyReceived accepts payloads only from the server peer, parses them with TryParse and swaps
 * them into PolicyState.Server. PolicyState then merges both sides so the stricter value of each
 * setting wins, but only while EnforceServerPolicy is on and a server policy exists; Init must
 * have run before any RPC is sent or received.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using TMPro;
using UnityEngine;
using CraftFromContainersEvolved.Core;

namespace CraftFromContainersEvolved
{
    /// <summary>
    /// Read-only merged view used by access checks; every getter falls back to the plain local
    /// config value whenever ServerPolicyActive is false.
    /// </summary>
    internal static class PolicyState
    {
        /// <summary>
        /// Latest server policy. The server sets it in ServerPolicySync.Tick and OnPolicyRequested,
        /// and clients set it in OnPolicyReceived; it stays null until one of those runs.
        /// </summary>
        internal static ServerPolicy Server;

        /// <summary>
        /// The entry itself is null-checked, so a missing EnforceServerPolicy entry reads as
        /// inactive instead of throwing.
        /// </summary>
        internal static bool ServerPolicyActive =>
            ModConfig.EnforceServerPolicy != null &&
            ModConfig.EnforceServerPolicy.Value &&
            Server != null;

        internal static AccessMode EffectiveMode
        {
            get
            {
                var local = ModConfig.Mode.Value;
                if (!ServerPolicyActive)
                    return local;
                // The higher numeric mode wins, so the server can only raise strictness. TryParse
                // caps incoming modes at OwnerStrict, which makes it the top value: any local mode
                // combined with a server OwnerStrict gives OwnerStrict.
                return (AccessMode)Math.Max((int)local, (int)Server.Mode);
            }
        }

        internal static float EffectiveRange
        {
            get
            {
                float local = ModConfig.ContainerRange.Value;
                // A server range of zero or less imposes no cap, so the local range is used
                // unchanged.
                if (!ServerPolicyActive || Server.Range <= 0f)
                    return local;
                // The test is written as !(local > 0f), so a zero, negative or NaN local range
                // takes the server range outright.
                if (!(local > 0f))
                    return Server.Range;
                // When both ranges are positive, the smaller wins. For example, local 20 with
                // server 10 gives 10, and local 5 with server 10 gives 5.
                return Math.Min(local, Server.Range);
            }
        }

        internal static bool EffectiveIncludeWardPermitted
        {
            get
            {
                bool local = ModConfig.IncludeWardPermitted.Value;
                // Ward-permitted containers stay included only when both the local config and the
                // server allow them.
                return ServerPolicyActive ? (local && Server.IncludeWardPermitted) : local;
            }
        }

        /// <summary>
        /// Each Ignore flag is an OR. A container type is skipped if either the local config or an
        /// active server policy says so, so the server can add exclusions but can never clear a
        /// local one.
        /// </summary>
        internal static bool IgnoreShipContainers =>
            Local(ModConfig.IgnoreShipContainers) || ServerFlag(p => p.IgnoreShipContainers);

        internal static bool IgnoreWagonContainers =>
            Local(ModConfig.IgnoreWagonContainers) || ServerFlag(p => p.IgnoreWagonContainers);

        internal static bool IgnoreWoodChests =>
            Local(ModConfig.IgnoreWoodChests) || ServerFlag(p => p.IgnoreWoodChests);

        internal static bool IgnoreReinforcedChests =>
            Local(ModConfig.IgnoreReinforcedChests) || ServerFlag(p => p.IgnoreReinforcedChests);

        internal static bool IgnoreBlackMetalChests =>
            Local(ModConfig.IgnoreBlackMetalChests) || ServerFlag(p => p.IgnoreBlackMetalChests);

        internal static bool IgnorePrivateChests =>
            Local(ModConfig.IgnorePrivateChests) || ServerFlag(p => p.IgnorePrivateChests);

        internal static bool IgnoreTombstones =>
            Local(ModConfig.IgnoreTombstones) || ServerFlag(p => p.IgnoreTombstones);

        /// <summary>
        /// A missing entry counts as not ignoring.
        /// </summary>
        private static bool Local(ConfigEntry<bool> entry) => entry != null && entry.Value;

        /// <summary>
        /// The selector runs only while a policy is active, so Server is never dereferenced while
        /// null.
        /// </summary>
        private static bool ServerFlag(Func<ServerPolicy, bool> selector) =>
            ServerPolicyActive && selector(Server);
    }

    // ---------- optional server policy -----------------------------------

    /// <summary>
    /// Administrative policy for server installs.
    /// </summary>
    internal sealed class ServerPolicy
    {
        /// <summary>
        /// Field defaults matter only for instances built directly with new; FromConfig and
        /// TryParse both assign every field.
        /// </summary>
        internal AccessMode Mode = AccessMode.OwnerStrict;
        internal float Range = 10f;
        internal bool IncludeWardPermitted = true;
        internal bool EnforceModeOnWrites = true;
        internal bool IgnoreShipContainers;
        internal bool IgnoreWagonContainers;
        internal bool IgnoreWoodChests;
        internal bool IgnoreReinforcedChests;
        internal bool IgnoreBlackMetalChests;
        internal bool IgnorePrivateChests;
        internal bool IgnoreTombstones = true;

        /// <summary>
        /// Snapshots the host's own config as the policy to publish. It is called on each server
        /// broadcast and on each client request.
        /// </summary>
        internal static ServerPolicy FromConfig()
        {
            return new ServerPolicy
            {
                Mode = ModConfig.Mode.Value,
                Range = ModConfig.ContainerRange.Value,
                IncludeWardPermitted = ModConfig.IncludeWardPermitted.Value,
                EnforceModeOnWrites = ModConfig.EnforceModeOnWrites.Value,
                IgnoreShipContainers = ModConfig.IgnoreShipContainers.Value,
                IgnoreWagonContainers = ModConfig.IgnoreWagonContainers.Value,
                IgnoreWoodChests = ModConfig.IgnoreWoodChests.Value,
                IgnoreReinforcedChests = ModConfig.IgnoreReinforcedChests.Value,
                IgnoreBlackMetalChests = ModConfig.IgnoreBlackMetalChests.Value,
                IgnorePrivateChests = ModConfig.IgnorePrivateChests.Value,
                IgnoreTombstones = ModConfig.IgnoreTombstones.Value
            };
        }

        /// <summary>
        /// The field order is the wire format and must match the indices TryParse reads: the tag,
        /// the mode as an integer, the range, and then the flags as 1 or 0 with EnforceModeOnWrites
        /// last. The range uses at most two decimals in invariant culture, so 10 becomes "10" and
        /// 7.456 becomes "7.46" on any locale.
        /// </summary>
        internal string Serialize()
        {
            return string.Join("|",
                "CFCE1",
                ((int)Mode).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Range.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                IncludeWardPermitted ? "1" : "0",
                IgnoreShipContainers ? "1" : "0",
                IgnoreWagonContainers ? "1" : "0",
                IgnoreWoodChests ? "1" : "0",
                IgnoreReinforcedChests ? "1" : "0",
                IgnoreBlackMetalChests ? "1" : "0",
                IgnorePrivateChests ? "1" : "0",
                IgnoreTombstones ? "1" : "0",
                EnforceModeOnWrites ? "1" : "0");
        }

        /// <summary>
        /// Rejects a null or empty payload, a wrong leading tag, or fewer than four fields. Fields
        /// beyond the fourth are optional: missing flags read as false, except EnforceModeOnWrites,
        /// which reads as true.
        /// </summary>
        internal static bool TryParse(string payload, out ServerPolicy policy)
        {
            policy = null;
            if (string.IsNullOrEmpty(payload))
                return false;

            string[] parts = payload.Split('|');
            if (parts.Length < 4 || parts[0] != "CFCE1")
                return false;

            int mode;
            // Invariant culture mirrors Serialize, so the mode parses the same on every locale; a
            // non-integer mode rejects the whole payload.
            if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out mode))
                return false;

            // Out-of-range modes are clamped rather than rejected, so an unknown higher value maps
            // to OwnerStrict.
            if (mode < 0)
                mode = 0;
            else if (mode > (int)AccessMode.OwnerStrict)
                mode = (int)AccessMode.OwnerStrict;

            float range = 10f;
            if (parts.Length > 2)
                float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out range);

            // Example: "CFCE1|<mode>|10|1" yields range 10 with ward-permitted on, every Ignore
            // flag off and EnforceModeOnWrites on.
            policy = new ServerPolicy
            {
                Mode = (AccessMode)mode,
                Range = range,
                IncludeWardPermitted = IsTrue(parts, 3),
                IgnoreShipContainers = IsTrue(parts, 4),
                IgnoreWagonContainers = IsTrue(parts, 5),
                IgnoreWoodChests = IsTrue(parts, 6),
                IgnoreReinforcedChests = IsTrue(parts, 7),
                IgnoreBlackMetalChests = IsTrue(parts, 8),
                IgnorePrivateChests = IsTrue(parts, 9),
                IgnoreTombstones = IsTrue(parts, 10),
                EnforceModeOnWrites = parts.Length > 11 ? parts[11] == "1" : true
            };
            return true;
        }

        /// <summary>
        /// An out-of-range index or any text other than exactly "1" reads as false.
        /// </summary>
        private static bool IsTrue(string[] parts, int index) =>
            parts.Length > index && parts[index] == "1";
    }

    /// <summary>
    /// Server -> client policy sync over ZRoutedRpc.
    /// </summary>
    internal static class ServerPolicySync
    {
        /// <summary>
        /// Handlers are matched by these names, so the server and the client must use identical
        /// strings.
        /// </summary>
        private const string RequestRpc = "CFCE_RequestPolicy";
        private const string PolicyRpc = "CFCE_ServerPolicy";
        /// <summary>
        /// Seconds of unscaled time between policy rebuilds on the server.
        /// </summary>
        private const float BroadcastInterval = 10f;

        /// <summary>
        /// The ZRoutedRpc the handlers were last registered on. A different instance gets fresh
        /// registrations, and null means Init has not yet succeeded.
        /// </summary>
        private static ZRoutedRpc _registeredInstance;
        /// <summary>
        /// Starts at zero, so the first eligible Tick rebuilds and broadcasts immediately.
        /// </summary>
        private static float _nextBroadcast;
        /// <summary>
        /// The last payload sent, by broadcast or by reply, used to skip resending an unchanged
        /// policy.
        /// </summary>
        private static string _lastPayload;
        /// <summary>
        /// Never reset, so the enforcement status is logged once per process rather than on every
        /// tick.
        /// </summary>
        private static bool _loggedServerMode;

        /// <summary>
        /// Safe to call repeatedly. It returns early while ZRoutedRpc.instance is null and
        /// registers both handlers only once per instance, though
        /// ServerNotifications.EnsureRegistered still runs on every call.
        /// </summary>
        internal static void Init()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            if (!ReferenceEquals(rpc, _registeredInstance))
            {
                rpc.Register(RequestRpc, new Action<long>(OnPolicyRequested));
                rpc.Register<string>(PolicyRpc, OnPolicyReceived);
                _registeredInstance = rpc;
            }

            ServerNotifications.EnsureRegistered();
        }

        /// <summary>
        /// Server-only periodic work; it does nothing on clients or before Init has registered.
        /// </summary>
        internal static void Tick()
        {
            if (_registeredInstance == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            if (!_loggedServerMode)
            {
                _loggedServerMode = true;
                if (ModConfig.ServerEnforcement.Value)
                    CraftFromContainersEvolvedPlugin.LogMessage(
                        $"Server enforcement active: mode={ModConfig.Mode.Value}, strictWrites={ModConfig.EnforceModeOnWrites.Value}, " +
                        $"includeWardPermitted={ModConfig.IncludeWardPermitted.Value}, range={ModConfig.ContainerRange.Value}" +
                        (ZNet.instance.IsDedicated() ? " (dedicated)" : ""));
                else
                    CraftFromContainersEvolvedPlugin.Warn("Server enforcement is disabled; container access is only checked on clients.");
            }

            if (Time.unscaledTime < _nextBroadcast)
                return;

            // The next slot is scheduled before the change check, so an unchanged policy is also
            // re-examined only every ten seconds.
            _nextBroadcast = Time.unscaledTime + BroadcastInterval;

            // On a listen server the local policy IS the server policy, so fold it
            // into PolicyState even where the client-sync path is disabled (the
            // OnPolicyReceived path guards itself with EnforceServerPolicy).
            ServerPolicy policy = ServerPolicy.FromConfig();
            PolicyState.Server = policy;

            string payload = policy.Serialize();
            // Only changes are broadcast, so a client that connects between changes gets the
            // current policy through RequestFromServer and OnPolicyRequested.
            if (payload == _lastPayload)
                return;

            _lastPayload = payload;
            // The overload without a target peer sends to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(PolicyRpc, payload);
            CraftFromContainersEvolvedPlugin.Dbg("Broadcast server policy: " + payload);
        }

        /// <summary>
        /// Client-side request. It runs Init first so the reply handler exists before asking, and
        /// it does nothing when running as the server.
        /// </summary>
        internal static void RequestFromServer()
        {
            Init();
            if (_registeredInstance == null || ZNet.instance == null || ZNet.instance.IsServer())
                return;

            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
                return;

            // Used as the target only when GetServerPeer returns null.
            long serverPeer = 1L;
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer != null)
                serverPeer = peer.m_uid;

            rpc.InvokeRoutedRPC(serverPeer, RequestRpc);
            CraftFromContainersEvolvedPlugin.Dbg("Requested server policy from peer " + serverPeer.ToString());
        }

        /// <summary>
        /// Replies only to the requesting peer. It records the payload in _lastPayload, so the next
        /// Tick does not resend the same policy to everyone.
        /// </summary>
        private static void OnPolicyRequested(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            ServerPolicy policy = ServerPolicy.FromConfig();
            PolicyState.Server = policy; // listen server: local policy is the server policy
            _lastPayload = policy.Serialize();
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, PolicyRpc, _lastPayload);
        }

        /// <summary>
        /// Each guard drops the payload and leaves PolicyState untouched: running as the server,
        /// EnforceServerPolicy switched off, a sender that is not the server peer, or a payload
        /// TryParse rejects.
        /// </summary>
        private static void OnPolicyReceived(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
                return;

            if (!ModConfig.EnforceServerPolicy.Value)
                return;

            ZNetPeer peer = ZNet.instance.GetServerPeer();
            if (peer == null || sender != peer.m_uid)
            {
                CraftFromContainersEvolvedPlugin.Dbg("Ignored policy payload from non-server peer " + sender.ToString());
                return;
            }

            if (!ServerPolicy.TryParse(payload, out ServerPolicy policy))
            {
                CraftFromContainersEvolvedPlugin.Warn("Ignored malformed server policy payload.");
                return;
            }

            PolicyState.Server = policy;
            // The scanner is invalidated so container filtering is redone under the new flags,
            // range and mode.
            ContainerScanner.Invalidate();
            CraftFromContainersEvolvedPlugin.LogMessage("Applied server policy: " + payload);
        }
    }
}
