// Stand-in for the Steam client API: the local user's id and each lobby's owner and member count are
// static state that the host sets; an unknown lobby has no members and owner 0.
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id)
        {
            m_SteamID = id;
        }
    }

    public static class SteamUser
    {
        public static CSteamID LocalUser;

        public static CSteamID GetSteamID()
        {
            return LocalUser;
        }
    }

    public static class SteamMatchmaking
    {
        private static readonly Dictionary<ulong, (CSteamID Owner, int Members)> Lobbies = new Dictionary<ulong, (CSteamID, int)>();

        public static void SetLobby(CSteamID lobby, CSteamID owner, int members)
        {
            Lobbies[lobby.m_SteamID] = (owner, members);
        }

        public static int GetNumLobbyMembers(CSteamID lobby)
        {
            return Lobbies.TryGetValue(lobby.m_SteamID, out var found) ? found.Members : 0;
        }

        public static CSteamID GetLobbyOwner(CSteamID lobby)
        {
            return Lobbies.TryGetValue(lobby.m_SteamID, out var found) ? found.Owner : default;
        }
    }
}
