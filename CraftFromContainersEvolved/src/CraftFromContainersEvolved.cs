/*
 * Extends crafting, building and station refuelling to use items held in nearby allowed
 * containers, and on an enforcing server blocks container actions from peers that fail an access
 * check. On the client, Harmony postfixes turn a failed requirement check into a pass when
 * inventory plus allowed containers cover the cost. The requirement UI shows the combined count,
 * and a consume prefix takes from inventory first and then from containers. Station prefixes move
 * one item from a container into the inventory before the game's own handler reads it. On the
 * server, the RPC_ZDOData patch stores the sending peer in SenderContext so that the ZDO write
 * gates know who made each write. Container RPC gates resolve the sender from the transport, and
 * any denial is logged with a cooldown and sent back to that peer as a message.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace CraftFromContainersEvolved
{
    /// <summary>
    /// Rate-limited logging of server denials, keyed by action and peer, so different actions from
    /// the same peer are throttled separately.
    /// </summary>
    internal static class ServerAudit
    {
        private const float Interval = 2f;   // per-entry cooldown
        private const float PruneAge = 60f;  // drop entries idle this long
        private const int PruneThreshold = 64; // prune only once the map grows past this
        /// <summary>
        /// Maps an "action|peerUid" key to the realtime of the last entry that was actually logged
        /// for it.
        /// </summary>
        private static readonly Dictionary<string, float> LastEntry = new Dictionary<string, float>();
        /// <summary>
        /// Realtime before which Prune does nothing; it starts at zero, so the first prune can run
        /// as soon as the map reaches the threshold.
        /// </summary>
        private static float _nextPrune;

        /// <summary>
        /// Returns early when the config entry does not exist yet or is off. The timestamp is only
        /// updated when a line is written, so the cooldown counts from the last logged entry:
        /// "open" denials for peer 5 at 10.0, 11.5 and 12.1 log at 10.0 and 12.1 only, because 1.5
        /// &lt; 2.
        /// </summary>
        internal static void Denied(string action, long peerUid, string playerName, ZDO zdo, Core.DenyReason reason)
        {
            if (ModConfig.LogDeniedAttempts == null || !ModConfig.LogDeniedAttempts.Value) return;
            // realtimeSinceStartup is not scaled by Time.timeScale, so pausing or slowing the game
            // does not stretch the cooldown.
            float now = Time.realtimeSinceStartup;
            // Prune runs before the lookup so that a stale key removed here simply gets logged
            // again.
            Prune(now);
            string key = action + "|" + peerUid;
            if (LastEntry.TryGetValue(key, out float last) && now - last < Interval) return;
            LastEntry[key] = now;
            // A container without a ZNetView gives a null ZDO here, and the log then reports the
            // origin as the position.
            Vector3 p = zdo != null ? zdo.GetPosition() : Vector3.zero;
            CraftFromContainersEvolvedPlugin.Warn("Denied container " + action + " for " + playerName
                + " (peer " + peerUid + ") at " + p + ": " + reason);
        }

        /// <summary>
        /// The full scan runs at most once per PruneAge seconds and only while the map holds at
        /// least 64 keys. Example: at now=200, an entry last seen at 130 (70s idle) is removed and
        /// one seen at 150 (50s idle) is kept.
        /// </summary>
        private static void Prune(float now)
        {
            if (LastEntry.Count < PruneThreshold || now < _nextPrune) return;
            // The next prune time is set even when nothing turns out to be stale, which bounds the
            // scan cost to one pass per minute.
            _nextPrune = now + PruneAge;
            List<string> stale = null;
            foreach (KeyValuePair<string, float> e in LastEntry)
            {
                if (now - e.Value > PruneAge)
                {
                    // Keys are collected first because removing from a Dictionary while
                    // enumerating it throws InvalidOperationException; the list is only allocated
                    // if something is stale.
                    if (stale == null) stale = new List<string>();
                    stale.Add(e.Key);
                }
            }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++) LastEntry.Remove(stale[i]);
        }
    }
    // Server-side enforcement gate. The prefixes run on the client too, so everything here
    // is gated on ServerGate.IsActive — clients fall straight through to vanilla behavior.
    internal static class ServerGate
    {
        /// <summary>
        /// A config entry that is null counts as off, so nothing is enforced before ModConfig.Init
        /// or on any process that is not the server.
        /// </summary>
        internal static bool IsActive
        {
            get
            {
                return ModConfig.Enabled != null && ModConfig.Enabled.Value
                    && ModConfig.ServerEnforcement != null && ModConfig.ServerEnforcement.Value
                    && ZNet.instance != null
                    && ZNet.instance.IsServer();
            }
        }

        // ZDO write gate, consulted with the sender context the current RPC provides.
        internal static bool AllowZdoWrite(ZDO zdo, string action)
        {
            // Allows everything outside an enforcing server, outside a captured RPC sender
            // context, or with no ZDO, so local and server-originated writes are never gated.
            if (!IsActive || !SenderContext.HasContext || zdo == null) return true;
            ContainerInfo info = PrefabInfoCache.Get(zdo.GetPrefab());
            // Prefabs that are not containers, or that the cache does not know, are never gated.
            if (info == null || !info.IsContainer) return true;
            long senderUid = SenderContext.Current;
            long playerId = PeerDirectory.GetPlayerId(senderUid);
            // A sender whose peer UID resolves to no player id is refused outright rather than
            // evaluated as an anonymous player.
            if (playerId == 0)
            {
                ServerAudit.Denied(action, senderUid, PeerDirectory.GetPlayerName(senderUid), zdo, Core.DenyReason.UnknownSender);
                ServerNotifications.NotifyAccessDenied(senderUid, action);
                return false;
            }
            // The creator falls back to 0 when the ZDO has no creator value; it is passed with the
            // ZDO position to ServerAccess.Evaluate.
            long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            Core.AccessDecision d = ServerAccess.Evaluate(info, creator, zdo.GetPosition(), playerId);
            // On denial, the attempt is both logged and reported to the sending peer; returning
            // false makes the calling prefix skip the game's write.
            if (d.Allowed) return true;
            ServerAudit.Denied(action, senderUid, PeerDirectory.GetPlayerName(senderUid), zdo, d.Reason);
            ServerNotifications.NotifyAccessDenied(senderUid, action);
            return false;
        }

        // RPC_Request* gate: the sender comes from the RPC transport, never the payload;
        // the claimed playerID must match the sender's real character before its identity
        // is used for the decision.
        internal static bool AllowContainerRpc(Container container, long senderUid, long claimedPlayerId, string action)
        {
            // Unlike AllowZdoWrite, this gate needs no SenderContext, because the RPC hands the
            // sender UID straight to the prefix.
            if (!IsActive || container == null) return true;
            long real = PeerDirectory.GetPlayerId(senderUid);
            // The claim check gets both the payload id and the id resolved from the sender. A
            // failure is logged under a ":spoofed-claim" suffix so it can be told apart from
            // policy denials, while the peer is notified with the plain action.
            if (!Core.PeerClaim.IsValid(claimedPlayerId, real))
            {
                ServerAudit.Denied(action + ":spoofed-claim", senderUid, PeerDirectory.GetPlayerName(senderUid),
                    GetZdo(container), Core.DenyReason.InvalidSender);
                ServerNotifications.NotifyAccessDenied(senderUid, action);
                return false;
            }
            // The access decision uses the resolved id, never the claimed one.
            Core.AccessDecision d = ServerAccess.EvaluateForContainer(container, real);
            if (d.Allowed) return true;
            ServerAudit.Denied(action, senderUid, PeerDirectory.GetPlayerName(senderUid), GetZdo(container), d.Reason);
            ServerNotifications.NotifyAccessDenied(senderUid, action);
            return false;
        }

        // Sender peer UID for the current RPC: loop over ZNet peers comparing the ZRpc
        // reference.
        internal static long PeerUidFromRpc(ZRpc rpc)
        {
            // Linear scan over the connected peers; returns 0 when there is no ZNet, no rpc, no
            // peer list or no match.
            ZNet net = ZNet.instance;
            if (net == null || rpc == null) return 0L;
            List<ZNetPeer> peers = net.GetPeers();
            if (peers == null) return 0L;
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i];
                // Matched by reference, since each peer object holds its own connection's ZRpc.
                if (p != null && ReferenceEquals(p.m_rpc, rpc)) return p.m_uid;
            }
            return 0L;
        }

        /// <summary>
        /// Returns null for a container without a ZNetView; ServerAudit.Denied accepts a null ZDO.
        /// </summary>
        private static ZDO GetZdo(Container container)
        {
            ZNetView view = container.GetComponent<ZNetView>();
            return view != null ? view.GetZDO() : null;
        }
    }
    internal static class ServerNotifications
    {
        /// <summary>
        /// The same name is used both to register the receiver and to invoke it, so the two must
        /// stay identical.
        /// </summary>
        private const string DeniedRpc = "CFCE_AccessDenied";
        private const float MessageCooldown = 2f;

        /// <summary>
        /// The ZRoutedRpc that already has the handler; a new instance gets registered again, and
        /// the same instance is skipped so the handler is never added twice.
        /// </summary>
        private static ZRoutedRpc _registeredInstance;
        private static float _nextMessageTime;

        /// <summary>
        /// Safe to call repeatedly; it does nothing until a ZRoutedRpc exists.
        /// </summary>
        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registeredInstance))
            {
                return;
            }

            rpc.Register<string>(DeniedRpc, OnAccessDenied);
            _registeredInstance = rpc;
        }

        internal static void NotifyAccessDenied(long targetPeerUid, string action)
        {
            // Routes the action name to the one target peer; a null action is sent as an empty
            // string.
            if (!ModConfig.NotifyDeniedPlayers.Value) return;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            rpc.InvokeRoutedRPC(targetPeerUid, DeniedRpc, action ?? string.Empty);
        }

        // Client receiver.
        private static void OnAccessDenied(long sender, string action)
        {
            // The receiver ignores the sender and the action text, and on the server process it
            // shows nothing at all.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return;
            }

            ShowAccessDeniedMessage();
        }

        /// <summary>
        /// Also callable directly on the client. Throttled by game time (Time.time): with a denial
        /// at 5.0, one at 6.0 is dropped and one at 7.0 shows.
        /// </summary>
        internal static void ShowAccessDeniedMessage()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;
            float now = Time.time;
            if (now < _nextMessageTime) return;
            _nextMessageTime = now + MessageCooldown;
            localPlayer.Message(MessageHud.MessageType.Center, "You do not have access to this container", 0, null);
        }
    }
    // Register/unregister non-prefab containers as they are instantiated and destroyed.
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        /// <summary>
        /// A postfix, so the container's own Awake has finished before it enters the registry.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            ContainerRegistry.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class ContainerDestroyedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            // Removes the container when the game reports it destroyed, keeping the registry from
            // holding dead containers.
            ContainerRegistry.Remove(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class ContainerInteractGate
    {
        // Skip the open interaction entirely when access is not allowed.
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, Humanoid character)
        {
            // Returning false skips the original Interact, so its result stays at the default
            // false and the container does not open.
            return ClientAccessGate.AllowInteract(__instance, character);
        }
    }

    // Server-side gates for the container RPCs; the identity comes from the RPC sender,
    // never the payload playerID.
    [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
    internal static class ContainerOpenRpcGate
    {
        /// <summary>
        /// uid is the RPC sender supplied by the transport and playerID is the id in the payload;
        /// only the first is trusted for the decision.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, long uid, long playerID)
        {
            return ServerGate.AllowContainerRpc(__instance, uid, playerID, "open");
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
    internal static class ContainerStackRpcGate
    {
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, long uid, long playerID)
        {
            return ServerGate.AllowContainerRpc(__instance, uid, playerID, "stack");
        }
    }

    [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
    internal static class ContainerTakeAllRpcGate
    {
        [HarmonyPrefix]
        private static bool Prefix(Container __instance, long uid, long playerID)
        {
            return ServerGate.AllowContainerRpc(__instance, uid, playerID, "take-all");
        }
    }

    [HarmonyPatch]
    internal static class InventoryGuiPatches
    {
        // Cached references to the res_amount text per element root, resolved once.
        private static readonly ConditionalWeakTable<Transform, TextRef> AmountTextCache = new ConditionalWeakTable<Transform, TextRef>();

        /// <summary>
        /// Runs only after the game has filled the element (__result true), and only for the local
        /// player with container counts on. It then rewrites the amount text as total-available
        /// over needed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        private static void SetupRequirement_Postfix(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier, bool __result)
        {
            if (!__result || req == null || req.m_resItem == null || player == null || elementRoot == null)
            {
                return;
            }
            if (!ModConfig.Enabled.Value || !ModConfig.ShowContainerCounts.Value)
            {
                return;
            }
            if (player != Player.m_localPlayer)
            {
                return;
            }

            // The lookup result is cached per element root, including a missing child whose Text
            // is null, so Find runs once per root.
            TMP_Text text = AmountTextCache.GetValue(elementRoot, r =>
            {
                Transform child = r.Find("res_amount");
                return new TextRef { Text = child != null ? child.GetComponent<TMP_Text>() : null };
            }).Text;
            if (text == null)
            {
                return;
            }

            // Example: 5 per unit at this quality with a craft multiplier of 3 gives 15 needed;
            // zero or less leaves the game's text alone.
            int needed = req.GetAmount(quality) * craftMultiplier;
            if (needed <= 0)
            {
                return;
            }
            string itemName = req.m_resItem.m_itemData.m_shared.m_name;

            Inventory playerInventory = player.GetInventory();
            // The player's count is taken by name only, with no quality filter.
            int playerCount = playerInventory != null ? playerInventory.CountItems(itemName) : 0;

            List<Container> allowed = ContainerScanner.GetAllowedContainers(player);
            // Uses the same LeaveOne setting as ConsumeFromContainers, so the shown total matches
            // what consumption is allowed to take.
            int totalCount = playerCount + InventoryUtil.CountInContainers(allowed, itemName, -1, true, ModConfig.LeaveOne.Value);

            // The configured format receives the total as {0} and the amount needed as {1};
            // invariant culture keeps the number formatting independent of the system locale.
            text.text = string.Format(CultureInfo.InvariantCulture, ModConfig.ResourceCostString.Value, totalCount, needed);

            // With a no-cost world key set, the count is still shown but never tinted.
            if (IsNoCostActive())
            {
                text.color = Color.white;
                return;
            }

            // Example with 10 needed: 4 in inventory plus 8 in containers gives 12, so
            // AvailableColor; 12 in inventory alone gives white; 7 in total gives MissingColor.
            if (totalCount < needed)
            {
                text.color = ModConfig.MissingColor;
            }
            else if (playerCount < needed)
            {
                // Enough across all allowed containers for this craft, but the player's own
                // inventory alone is short.
                text.color = ModConfig.AvailableColor;
            }
            else
            {
                text.color = Color.white;
            }
        }

        /// <summary>
        /// False when there is no ZoneSystem; otherwise true if either the craft or the build
        /// no-cost key is set.
        /// </summary>
        private static bool IsNoCostActive()
        {
            ZoneSystem zoneSystem = ZoneSystem.instance;
            if (zoneSystem == null)
            {
                return false;
            }
            return zoneSystem.GetGlobalKey(GlobalKeys.NoCraftCost) || zoneSystem.GetGlobalKey(GlobalKeys.NoBuildCost);
        }

        /// <summary>
        /// Holder that lets a failed lookup be cached as an entry whose Text is null.
        /// </summary>
        private sealed class TextRef
        {
            internal TMP_Text Text;
        }
    }

    [HarmonyPatch]
    internal static class PlayerPatches
    {
        /// <summary>
        /// Only ever turns a failed check into a pass, never the reverse. Discovery checks,
        /// single-ingredient recipes and other players are left to the game, so containers do not
        /// drive recipe discovery.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        private static void HaveRequirementItems_Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            if (__result || discover || piece == null || __instance == null)
            {
                return;
            }

            if (piece.m_requireOnlyOneIngredient)
            {
                return;
            }

            if (!ModConfig.Enabled.Value || !ModConfig.ApplyToCrafting.Value)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || __instance != localPlayer)
            {
                return;
            }

            List<Container> allowed = ContainerScanner.GetAllowedContainers(localPlayer);
            // With no allowed containers the game's false result already holds.
            if (allowed.Count == 0)
            {
                return;
            }

            // RecipeSatisfied judges the recipe against the player and the allowed containers for
            // this quality and amount.
            if (RequirementLogic.RecipeSatisfied(localPlayer, piece, qualityLevel, amount, allowed))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Only the CanBuild mode is extended. The station-range, free-build key and DLC checks are
        /// repeated first, so container items can satisfy only the resource cost and cannot bypass
        /// those rules.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static void HaveRequirements_Piece_Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__result || mode != Player.RequirementMode.CanBuild || piece == null || __instance == null)
            {
                return;
            }

            if (!ModConfig.Enabled.Value || !ModConfig.ApplyToBuilding.Value)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || __instance != localPlayer)
            {
                return;
            }

            // A station is required, none is in range and the world's free-build key for this
            // piece is not set, so the result stays false.
            if (piece.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) == null && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            {
                return;
            }

            if (!string.IsNullOrEmpty(piece.m_dlc) && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
            {
                return;
            }

            List<Container> allowed = ContainerScanner.GetAllowedContainers(localPlayer);
            if (allowed.Count == 0)
            {
                return;
            }

            if (RequirementLogic.PieceSatisfied(localPlayer, piece, allowed))
            {
                __result = true;
            }
        }

        /// <summary>
        /// The game's consumption runs whenever the inventory alone covers every requirement. Only
        /// when something is short does this prefix take the cost itself, inventory first and then
        /// containers, and return false so the game does not consume a second time.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "ConsumeResources", new Type[] { typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int) })]
        private static bool ConsumeResources_Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (requirements == null || requirements.Length == 0 || __instance == null)
            {
                return true;
            }

            if (!ModConfig.Enabled.Value)
            {
                return true;
            }

            // Either the crafting or the building option is enough to take part in consumption.
            if (!ModConfig.ApplyToCrafting.Value && !ModConfig.ApplyToBuilding.Value)
            {
                return true;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || __instance != localPlayer)
            {
                return true;
            }

            Inventory playerInventory = __instance.GetInventory();
            if (playerInventory == null)
            {
                return true;
            }

            if (!NeedsContainers(__instance, playerInventory, requirements, qualityLevel, itemQuality, multiplier))
            {
                return true;
            }

            List<Container> allowed = ContainerScanner.GetAllowedContainers(localPlayer);
            ConsumeExactly(__instance, playerInventory, allowed, requirements, qualityLevel, itemQuality, multiplier);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void OnSpawned_Postfix()
        {
            // Asks for the server policy on every spawn, so a rejoin or world change picks up the
            // current decisions.
            ServerPolicySync.RequestFromServer();
        }

        /// <summary>
        /// Uses the same station filter and zero-amount skip as ConsumeExactly, so both agree on
        /// which requirements count. Returns true at the first one whose inventory count at
        /// itemQuality is below needed, for example 3 of 5.
        /// </summary>
        private static bool NeedsContainers(Player player, Inventory inventory, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement requirement = requirements[i];
                if (!RequirementLogic.IncludeRequirement(station, requirement))
                {
                    continue;
                }

                int needed = requirement.GetAmount(qualityLevel) * multiplier;
                if (needed <= 0)
                {
                    continue;
                }

                if (inventory.CountItems(RequirementLogic.GetSharedName(requirement), itemQuality) < needed)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each requirement is taken from inventory first and only the remainder from containers.
        /// Example: 10 needed, 6 taken from inventory leaves 4, and 3 from containers leaves 1,
        /// which is logged while the craft goes ahead.
        /// </summary>
        private static void ConsumeExactly(Player player, Inventory inventory, IReadOnlyList<Container> containers, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement requirement = requirements[i];
                if (!RequirementLogic.IncludeRequirement(station, requirement))
                {
                    continue;
                }

                int needed = requirement.GetAmount(qualityLevel) * multiplier;
                if (needed <= 0)
                {
                    continue;
                }

                string itemName = RequirementLogic.GetSharedName(requirement);
                // Consume returns how many it took, so needed minus that is what is still owed.
                int remaining = needed - InventoryUtil.Consume(inventory, itemName, itemQuality, needed);
                if (remaining > 0 && containers.Count > 0)
                {
                    // LeaveOne is applied here the same way as in the UI count.
                    remaining -= InventoryUtil.ConsumeFromContainers(containers, itemName, itemQuality, remaining, ModConfig.LeaveOne.Value);
                }
                if (remaining > 0)
                {
                    // Report a shortfall rather than silently shorting the cost.
                    CraftFromContainersEvolvedPlugin.Warn("Could not consume " + remaining + " " + itemName + " for a craft; containers may have changed mid-frame.");
                }
            }
        }
    }

    // Server-side enforcement hooks. Each is gated on ServerGate.IsActive, so clients and
    // unenforced servers fall straight through to vanilla.

    // Sender capture: the incoming ZDO data carries the sending peer's connection, so the
    // ZDO write patches below know which peer triggered the write; with no context they
    // stay vanilla.
    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    internal static class ZdoDataSenderContextPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ZRpc rpc)
        {
            // On an active server every RPC_ZDOData call pushes a UID, which is 0 when no peer
            // matches the connection.
            if (!ServerGate.IsActive) return; // clients: no context, ZDO writes stay vanilla
            long uid = 0;
            try { uid = ServerGate.PeerUidFromRpc(rpc); }
            catch (Exception) { uid = 0; } // lookup hiccup degrades to no-context (vanilla), never throws into RPC
            // This context lasts until the Pop in the Finalizer, which ends it even when the
            // original throws.
            SenderContext.Push(uid);
        }

        // The context must never leak past the RPC frame, so pop unconditionally.
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            // A Harmony finalizer runs whether or not the original threw; returning __exception
            // rethrows it unchanged, or returns null when there was none.
            SenderContext.Pop();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    internal static class ZdoDeserializeWriteGate
    {
        [HarmonyPrefix]
        private static bool Prefix(ZDO __instance)
        {
            // Returning false skips the deserialize, so incoming data for a container ZDO from a
            // denied peer is not applied.
            return ServerGate.AllowZdoWrite(__instance, "write");
        }
    }

    [HarmonyPatch(typeof(ZDO), "set_OwnerRevision")]
    internal static class ZdoOwnerRevisionGate
    {
        [HarmonyPrefix]
        private static bool Prefix(ZDO __instance)
        {
            // Returning false skips the setter, so the owner revision keeps its previous value.
            return ServerGate.AllowZdoWrite(__instance, "owner-revision");
        }
    }

    [HarmonyPatch(typeof(ZDO), "set_DataRevision")]
    internal static class ZdoDataRevisionGate
    {
        [HarmonyPrefix]
        private static bool Prefix(ZDO __instance)
        {
            // Returning false skips the setter, so the data revision keeps its previous value.
            return ServerGate.AllowZdoWrite(__instance, "data-revision");
        }
    }

    // Gates ownership changes of container ZDOs.
    [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
    internal static class ZdoOwnerChangeGate
    {
        [HarmonyPrefix]
        private static bool Prefix(ZDO __instance)
        {
            // Returning false skips the internal owner assignment for container ZDOs that fail the
            // check.
            return ServerGate.AllowZdoWrite(__instance, "owner-change");
        }
    }

    [HarmonyPatch]
    internal static class StationPatches
    {
        // Station auto-pull: before the vanilla handler runs, move one matching item from
        // an allowed container into the player's inventory when the station has room and
        // the player holds none.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static void SmelterOre_Prefix(Smelter __instance, Humanoid user)
        {
            // Being a prefix, the pulled ore is already in the inventory when the game's OnAddOre
            // looks for it. Nothing is pulled if the queue is full or the player already holds an
            // accepted ore.
            if (!ModConfig.Enabled.Value || !ModConfig.PullOre.Value) return;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return;
            if (StationPull.SmelterQueueSize(__instance) >= __instance.m_maxOre) return;
            if (StationPull.PlayerHas(player, name => StationPull.SmelterAccepts(__instance, name))) return;
            StationPull.Pull(player, name => StationPull.SmelterAccepts(__instance, name), 1);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        private static void SmelterFuel_Prefix(Smelter __instance, Humanoid user)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.PullFuel.Value) return;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return;
            // Skips when the smelter is at max fuel, when the fuel item has no name, when the fuel
            // type is on the ignore list, or when the player already carries it.
            if (StationPull.SmelterFuel(__instance) >= __instance.m_maxFuel) return;
            string fuelName = StationPull.FuelName(__instance.m_fuelItem);
            if (fuelName == null || ModConfig.IsStationTypeIgnored(fuelName) || StationPull.PlayerHas(player, fuelName)) return;
            StationPull.Pull(player, name => name == fuelName, 1);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "OnInteract")]
        private static void CookingFood_Prefix(CookingStation __instance, Humanoid user)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.PullCooking.Value) return;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return;
            // A finished item waiting on the station, or no free slot (index below zero), means
            // the interaction will not take new food, so nothing is pulled.
            if (StationPull.CookingHasDoneItem(__instance) || StationPull.CookingFreeSlot(__instance) < 0) return;
            if (StationPull.PlayerHas(player, name => StationPull.CookingAccepts(__instance, name))) return;
            StationPull.Pull(player, name => StationPull.CookingAccepts(__instance, name), 1);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        private static void CookingFuel_Prefix(CookingStation __instance, Humanoid user)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.PullFuel.Value) return;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return;
            if (StationPull.CookingFuel(__instance) >= __instance.m_maxFuel) return;
            string fuelName = StationPull.FuelName(__instance.m_fuelItem);
            if (fuelName == null || ModConfig.IsStationTypeIgnored(fuelName) || StationPull.PlayerHas(player, fuelName)) return;
            StationPull.Pull(player, name => name == fuelName, 1);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static void Fireplace_Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.PullFuel.Value) return;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return;
            // Fireplaces that cannot be refilled or burn forever never take fuel.
            if (!__instance.m_canRefill || __instance.m_infiniteFuel) return;
            float fuel = StationPull.FireplaceFuel(__instance);
            // A plain tap on a burning fireplace that can be turned off does not refuel it.
            if (__instance.m_canTurnOff && !hold && !alt && fuel > 0f) return;
            // Skip when the fireplace is already full.
            if (fuel > 0f && Mathf.CeilToInt(fuel) >= __instance.m_maxFuel) return;
            string fuelName = StationPull.FuelName(__instance.m_fuelItem);
            if (fuelName == null || ModConfig.IsStationTypeIgnored(fuelName) || StationPull.PlayerHas(player, fuelName)) return;
            StationPull.Pull(player, name => name == fuelName, 1);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Turret), "UseItem")]
        private static void TurretAmmo_Prefix(Turret __instance, Humanoid user)
        {
            if (!ModConfig.Enabled.Value || !ModConfig.PullAmmo.Value) return;
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) return;
            // The turret is skipped when full or when the player already holds ammo it accepts.
            if (__instance.GetAmmo() >= __instance.m_maxAmmo) return;
            if (StationPull.PlayerHas(player, name => StationPull.TurretAccepts(__instance, name))) return;
            StationPull.Pull(player, name => StationPull.TurretAccepts(__instance, name), 1);
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class CraftFromContainersEvolvedPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnDestroy removes only this plugin's patches.
        /// </summary>
        public const string PluginGuid = "CraftFromContainersEvolved";
        public const string PluginName = "Craft From Containers Evolved";
        public const string PluginVersion = "1.1.1";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; null outside that span.
        /// </summary>
        internal static CraftFromContainersEvolvedPlugin Instance;
        internal static ManualLogSource Log;

        private Harmony _harmony;

        /// <summary>
        /// Config is initialised before PatchAll so the ModConfig entries exist before any patched
        /// method can run.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ModConfig.Init(Config);

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            // Verify the enforcement patches applied.
            EnforcementSelfTest.Run();
            // Server holds its own resolved decisions; clients ask on load/join.
            ServerPolicySync.Init();

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void Update()
        {
            // The world's ZRoutedRpc appears after Awake, and a dedicated server spawns no player
            // to register through; Init registers once per instance.
            ServerPolicySync.Init();
            // Called every frame after Init, so the policy sync can do timed work without a
            // player.
            ServerPolicySync.Tick();
        }

        /// <summary>
        /// Unpatching by this id leaves other plugins' patches on the same methods in place.
        /// </summary>
        private void OnDestroy()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchAll(_harmony.Id);
                _harmony = null;
            }
            Instance = null;
        }

        /// <summary>
        /// Writes only when the Debug entry exists and is on, and does nothing before Log is set.
        /// </summary>
        internal static void Dbg(string message)
        {
            if (ModConfig.Debug != null && ModConfig.Debug.Value && Log != null)
            {
                Log.LogInfo("[debug] " + message);
            }
        }

        /// <summary>
        /// Does nothing until Awake has assigned Log.
        /// </summary>
        internal static void Warn(string message)
        {
            if (Log != null)
            {
                Log.LogWarning(message);
            }
        }

        internal static void LogMessage(string message)
        {
            if (Log != null)
            {
                Log.LogInfo(message);
            }
        }
    }
}
