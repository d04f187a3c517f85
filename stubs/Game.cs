// Stand-in for the host game's own classes that the plugin names, and the game's boot: scene 0,
// then the main menu (scene 1) with its singletons and one camera on. Creating a lobby makes a
// Steam lobby from the menu's filters and loads the world (scene 2).
using PurrLobby;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum FilterType { Public = 0, Private = 1 }

public class MultiplayerManager
{
    public static MultiplayerManager I;
    public bool IsConnecting;
    public int FilterPlayerValue;
    public FilterType FilterTypeValue;
    public bool FilterIsVoiceChat;
    public bool FilterIsRequestToJoin;
    // focus, mature, chill, break, modded
    public bool[] FilterSocialTags = new bool[5];
    public LobbyManager _lobbyManager = new();

    static readonly string[] TagKeys = { "focus", "mature", "chill", "break", "modded" };

    static string TF(bool b) => b ? "t" : "f";

    public void CreateLobby()
    {
        IsConnecting = true;
        var limit = FilterPlayerValue + 1;
        var id = SteamMatchmaking.CreateLobby(limit);
        IsConnecting = false;
        if (id.m_SteamID == 0) return;
        SteamMatchmaking.SetLobbyData(id, "Name", MainMenuUIController.I.CreateSessionNameInputField.text);
        SteamMatchmaking.SetLobbyData(id, "public", TF(FilterTypeValue == FilterType.Public));
        SteamMatchmaking.SetLobbyData(id, "voice", TF(FilterIsVoiceChat));
        SteamMatchmaking.SetLobbyData(id, "request", TF(FilterIsRequestToJoin));
        for (int i = 0; i < TagKeys.Length; i++)
            SteamMatchmaking.SetLobbyData(id, TagKeys[i], TF(FilterSocialTags[i]));
        SteamMatchmaking.SetLobbyData(id, "count", limit.ToString());
        _lobbyManager.CurrentLobby.lobbyId = id.m_SteamID.ToString();
        SceneManager.LoadScene(2);
    }
}

public class MainMenuUIController
{
    public static MainMenuUIController I;
    public InputField CreateSessionNameInputField = new();
}

public class InputField
{
    public string text { get; set; } = "";
}

public static class Game
{
    public static void Boot()
    {
        SceneManager.LoadScene(0);
        MultiplayerManager.I = new MultiplayerManager();
        MainMenuUIController.I = new MainMenuUIController();
        new Camera();
        SceneManager.LoadScene(1);
    }
}
