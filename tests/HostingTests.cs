/*
 * Checks when and how the plugin hosts a lobby through the game's MultiplayerManager, reading
 * results from the in-memory Steam lobby table and the status command. After skips the given
 * seconds and runs one frame, so a test reaches the 10 s hosting time, the retry gaps and the
 * stuck-connect limit without waiting. Host returns the lobby whose id the game stores after
 * CreateLobby. Later tests change settings through Send and read the lobby's data and limit back.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Steamworks;
using UnityEngine.SceneManagement;
using Xunit;

public class HostingTests : PluginTest
{
    /// <summary>
    /// These keys follow the order in which the game's CreateLobby writes them, and Data joins
    /// their values in that order.
    /// </summary>
    static readonly string[] LobbyKeys = { "Name", "public", "voice", "request", "focus", "mature", "chill", "break", "modded", "count" };

    static string Data(SteamMatchmaking.Lobby lobby) => string.Join(" ", LobbyKeys.Select(k => lobby.Data[k]));

    // Lets the 10 s after the menu pass, so that the plugin hosts; gives the lobby made.
    CSteamID Host()
    {
        After(10);
        // The game stores the new lobby's id as a decimal string, which is parsed back into a
        // Steam id.
        return new CSteamID(ulong.Parse(MultiplayerManager.I._lobbyManager.CurrentLobby.lobbyId));
    }

    [Fact]
    public void HostsOneLobbyWithTheConfiguredSettings10sAfterTheMenu()
    {
        // MaxPlayers = 0 gives FilterPlayerValue 0, and CreateLobby adds one, so the limit and
        // count are 1. The expected data then reads: public f, voice t, request t, focus f, mature
        // f, chill t, break f, modded t, count 1.
        Start("[Lobby]\nName = Night Shift\nMaxPlayers = 0\nPublic = false\nVoiceChat = true\nRequestToJoin = true\nTags = chill, modded");
        var before = SteamMatchmaking.Lobbies.Count;
        // At 9 s no lobby exists yet.
        After(9);
        Assert.Equal(before, SteamMatchmaking.Lobbies.Count);
        var id = Host();
        Assert.Equal(before + 1, SteamMatchmaking.Lobbies.Count);
        Assert.Equal(0, MultiplayerManager.I.FilterPlayerValue);
        Assert.Equal(FilterType.Private, MultiplayerManager.I.FilterTypeValue);
        Assert.Equal("Night Shift f t t f f t f t 1", Data(SteamMatchmaking.Lobbies[id]));
        Assert.Equal(1, SteamMatchmaking.Lobbies[id].MemberLimit);
        // A successful CreateLobby loads scene 2, the world.
        Assert.Equal(2, SceneManager.GetActiveScene().buildIndex);
        // 300 more seconds bring no second lobby and no second Hosting line.
        After(300);
        Assert.Equal(before + 1, SteamMatchmaking.Lobbies.Count);
        Assert.Single(Regex.Matches(Log, "Hosting 'Night Shift'"));
    }

    // Steam refuses a lobby of more than 250 members, so with MaxPlayers = 300 every attempt fails.
    [Fact]
    public void RetriesWhenTheMenuIsNotReadyThenBacksOff30sATry()
    {
        // 300 + 1 = 301 members is over the limit, so CreateLobby returns id 0 and the game stays
        // in the menu.
        Start("[Lobby]\nMaxPlayers = 300");
        var menu = MainMenuUIController.I;
        // With the menu missing at 10 s, the plugin logs and does not count an attempt.
        MainMenuUIController.I = null;
        After(10);
        Assert.Contains("Menu singletons not ready.", Log);
        MainMenuUIController.I = menu;
        After(4);
        Assert.EndsWith("attempts=0", Send("status"));
        // The first attempt comes at 15 s, 5 s after the failed check. The next come 30 s later at
        // 45 s, then 60 s later at 105 s, so each failure adds 30 s to the wait.
        After(1);
        Assert.EndsWith("attempts=1", Send("status"));
        After(29);
        Assert.EndsWith("attempts=1", Send("status"));
        After(1);
        Assert.EndsWith("attempts=2", Send("status"));
        After(59);
        Assert.EndsWith("attempts=2", Send("status"));
        After(1);
        Assert.EndsWith("attempts=3", Send("status"));
    }

    [Fact]
    public void ResetsAConnectStuckOver60sAfterAnAttemptOfOurs()
    {
        Start("[Lobby]\nMaxPlayers = 300");
        var mm = MultiplayerManager.I;
        // A connect already running at 10 s is left alone and counts no attempt.
        mm.IsConnecting = true;
        After(10);
        Assert.EndsWith("attempts=0", Send("status"));
        mm.IsConnecting = false;
        // At 20 s the plugin makes attempt 1, and the flag is then set again as if that connect
        // hung.
        After(10);
        mm.IsConnecting = true;
        After(30);
        Assert.EndsWith("attempts=1", Send("status"));
        // At 81 s, 61 s after that attempt, the plugin resets the connect and tries again.
        After(31);
        Assert.Contains("Stuck connecting, resetting.", Log);
        Assert.EndsWith("attempts=2", Send("status"));
    }

    [Fact]
    public void StatusShowsTheOwnedLobby()
    {
        Start();
        var id = Host();
        // The owner is the one member, and 16 is the default MaxPlayers.
        Assert.EndsWith($"\nlobby={id.m_SteamID} members=1/16 name=\"My HOTServer\"", Send("status"));
    }

    [Fact]
    public void PlayersListsTheLobbyMembers()
    {
        Start();
        Assert.Equal("no lobby", Send("players"));
        var id = Host();
        // The guest is added straight into the lobby table with a name, so the list shows two
        // members in join order.
        var guest = new CSteamID(76561197960265730);
        SteamMatchmaking.Lobbies[id].Members.Add(guest);
        SteamFriends.Names[guest] = "Guest";
        var me = SteamUser.GetSteamID();
        Assert.Equal($"2 member(s)\n{me.m_SteamID} {SteamFriends.GetFriendPersonaName(me)}\n{guest.m_SteamID} Guest", Send("players"));
    }

    [Fact]
    public void SetAndTagChangeTheOwnedLobbyOnly()
    {
        Start();
        var lobby = SteamMatchmaking.Lobbies[Host()];
        // These are the defaults: a public lobby, focus as the only tag, and a count of 16.
        Assert.Equal("My HOTServer t f f t f f f f 16", Data(lobby));
        Send("set name Other");
        Send("set public off");
        Send("set voice yes");
        Send("set request true");
        // On an owned lobby, maxplayers changes the member limit and count at once.
        Send("set maxplayers 8");
        Send("tag add break");
        Send("tag remove focus");
        Assert.Equal("Other f t t f f f t f 8", Data(lobby));
        Assert.Equal(8, lobby.MemberLimit);
        // Once another id owns the lobby, a set no longer touches its data.
        lobby.Owner = new CSteamID(76561197960265730);
        Send("set name Mine");
        Assert.Equal("Other", lobby.Data["Name"]);
    }
}
