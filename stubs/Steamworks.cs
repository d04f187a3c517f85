// Stand-in for Steamworks, the Steam client API: the local user and an in-memory table of lobbies.
// No Steam client or network is reached. The creator of a lobby is its owner and first member.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID other && other == this;
        public override int GetHashCode() => m_SteamID.GetHashCode();
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new CSteamID(76561197960265729);
    }

    public static class SteamFriends
    {
        public static readonly Dictionary<CSteamID, string> Names = new() { [SteamUser.GetSteamID()] = Environment.UserName };
        public static string GetFriendPersonaName(CSteamID id) => Names.TryGetValue(id, out var name) ? name : "[unknown]";
    }

    public static class SteamMatchmaking
    {
        public class Lobby
        {
            public CSteamID Owner;
            public int MemberLimit;
            public readonly List<CSteamID> Members = new();
            public readonly Dictionary<string, string> Data = new();
        }

        public static readonly Dictionary<CSteamID, Lobby> Lobbies = new();
        static ulong _lastId = 109775240000000000;

        // Steam takes at most 250 members a lobby; a larger limit fails and gives no lobby (id 0).
        public static CSteamID CreateLobby(int maxMembers)
        {
            // The id comes back at once. Steamworks.NET also takes a lobby type, and it returns a
            // call handle whose result comes later in a callback.
            if (maxMembers < 1 || maxMembers > 250) return default;
            var id = new CSteamID(++_lastId);
            var lobby = new Lobby { Owner = SteamUser.GetSteamID(), MemberLimit = maxMembers };
            lobby.Members.Add(lobby.Owner);
            Lobbies[id] = lobby;
            return id;
        }

        public static CSteamID GetLobbyOwner(CSteamID lobby) => Lobbies[lobby].Owner;
        public static int GetNumLobbyMembers(CSteamID lobby) => Lobbies[lobby].Members.Count;
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int index) => Lobbies[lobby].Members[index];
        public static int GetLobbyMemberLimit(CSteamID lobby) => Lobbies[lobby].MemberLimit;
        public static string GetLobbyData(CSteamID lobby, string key) => Lobbies[lobby].Data.TryGetValue(key, out var value) ? value : "";

        public static bool SetLobbyMemberLimit(CSteamID lobby, int maxMembers)
        {
            Lobbies[lobby].MemberLimit = maxMembers;
            return true;
        }

        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            // Any caller may set data here. Steam lets only the lobby's owner set lobby data or
            // the member limit.
            Lobbies[lobby].Data[key] = value;
            return true;
        }
    }
}
