/*
 * Resolves the player id and display name behind a network peer uid. The local session is handled
 * first, from the game's player profile or the local player. For a remote peer, its spawned
 * character is asked for its id, and the id stored on the peer is the last resort. A result of
 * zero means no player could be determined.
 */
using UnityEngine;

namespace CraftFromContainersEvolved
{
    /// <summary>Maps RPC peer uids to persistent player ids for server-side access decisions.</summary>
    internal static class PeerDirectory
    {
        internal static long GetPlayerId(long peerUid)
        {
            // A zero uid maps to no player without touching the network state.
            if (peerUid == 0L)
                return 0L;

            ZNet znet = ZNet.instance;
            if (znet == null)
                return 0L;

            // A uid equal to this process's own session id means the call came from here.
            if (peerUid == ZDOMan.GetSessionID())
            {
                // A dedicated server has no player of its own, so its own session maps to zero.
                if (znet.IsServer() && znet.IsDedicated())
                    return 0L;

                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (profile != null)
                    return profile.GetPlayerID();

                Player local = Player.m_localPlayer;
                return local != null ? local.GetPlayerID() : 0L;
            }

            ZNetPeer peer = znet.GetPeer(peerUid);
            if (peer == null)
                return 0L;

            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                // The live character's id is preferred. The peer's stored id is used only when no
                // character is found or the character reports zero.
                GameObject character = scene.FindInstance(peer.m_characterID);
                if (character != null)
                {
                    Player player = character.GetComponent<Player>();
                    if (player != null)
                    {
                        long id = player.GetPlayerID();
                        if (id != 0L)
                            return id;
                    }
                }
            }

            return peer.m_playerID;
        }

        internal static string GetPlayerName(long peerUid)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || peerUid == 0L)
                return "unknown";

            ZNetPeer peer = znet.GetPeer(peerUid);
            if (peer != null && !string.IsNullOrEmpty(peer.m_playerName))
                return peer.m_playerName;

            // The local player's name is used only when the peer lookup gave no name and the uid
            // is this process's own session.
            Player local = Player.m_localPlayer;
            if (local != null && peerUid == ZDOMan.GetSessionID())
                return local.GetPlayerName();

            return "unknown";
        }
    }
}
