using CraftFromContainersEvolved.Core;
using UnityEngine;

namespace CraftFromContainersEvolved
{
    /// <summary>
    /// Client-side mirror of enforced container access: refuses to open a container the server will
    /// deny in the UI, without waiting for a rejected RPC round trip.
    /// </summary>
    internal static class ClientAccessGate
    {
        /// <summary>
        /// Returning true defers to the game's normal handling. Only the local player on a remote
        /// client, with server write enforcement on, is checked here.
        /// </summary>
        internal static bool AllowInteract(Container container, Humanoid character)
        {
            if (container == null)
                return true;

            ZNet znet = ZNet.instance;
            // The server checks the container on its own side, so the client gate is skipped
            // there.
            if (znet == null || znet.IsServer())
                return true;

            ServerPolicy policy = PolicyState.Server;
            if (policy == null || !policy.EnforceModeOnWrites)
                return true;

            Player player = character as Player;
            if (player == null || player != Player.m_localPlayer)
                return true;

            long playerId = player.GetPlayerID();
            AccessDecision decision = ServerAccess.EvaluateForContainer(container, playerId);
            if (decision.Allowed)
                return true;

            CraftFromContainersEvolvedPlugin.Dbg("Refusing container open locally: " + decision.Reason);
            ServerNotifications.ShowAccessDeniedMessage();
            return false;
        }
    }
}
