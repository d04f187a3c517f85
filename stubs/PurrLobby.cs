// Stand-in for PurrLobby, the game's lobby library: only the current lobby's id, empty until a
// lobby is made.
namespace PurrLobby
{
    public class LobbyManager
    {
        public Lobby CurrentLobby = new();
    }

    public class Lobby
    {
        public string lobbyId = "";
    }
}
