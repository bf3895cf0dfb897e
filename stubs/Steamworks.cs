// Stand-in for Steamworks.NET: the lobby id type and the lobby calls the plugin makes (found by reflection).
// Member limit and joinable are kept per lobby id; the game's SteamManager holds the id.
using System.Collections.Generic;
using Photon.Pun;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public override string ToString() => m_SteamID.ToString();
    }

    public static class SteamMatchmaking
    {
        class Lobby { public int Limit; public bool Joinable = true; }
        static readonly Dictionary<ulong, Lobby> _lobbies = new Dictionary<ulong, Lobby>();

        static Lobby Get(CSteamID id)
        {
            if (!_lobbies.TryGetValue(id.m_SteamID, out var l)) _lobbies[id.m_SteamID] = l = new Lobby();
            return l;
        }
        // Only the lobby owner (the room's master client here) may change the lobby.
        static bool IsOwner(CSteamID id) => id.m_SteamID != 0 && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);

        /// The players in the room; 0 for no lobby.
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) =>
            steamIDLobby.m_SteamID == 0 ? 0 : PhotonNetwork.PlayerList.Length;

        /// 0 until a limit is set.
        public static int GetLobbyMemberLimit(CSteamID steamIDLobby) => steamIDLobby.m_SteamID == 0 ? 0 : Get(steamIDLobby).Limit;

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            if (!IsOwner(steamIDLobby) || cMaxMembers < 1) return false;
            Get(steamIDLobby).Limit = cMaxMembers;
            return true;
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            if (!IsOwner(steamIDLobby)) return false;
            Get(steamIDLobby).Joinable = bLobbyJoinable;
            return true;
        }
    }
}
