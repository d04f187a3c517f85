/*
 * Turns a batch-mode game process into an unattended lobby host, and does nothing unless Enabled
 * is true and the game runs with -batchmode. Each time the menu scene loads, Update arms TryHost,
 * which retries lobby creation with a growing delay. A loopback TCP control port accepts text
 * commands on worker threads and passes each one through the _cmds queue to Update, which runs
 * Handle on the main thread and returns the reply through a TaskCompletionSource. The process
 * quits at the scheduled reboot time or on a reboot/stop command, and only a stop writes the
 * StopFlag file.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using PurrLobby;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

[BepInPlugin("awe.hotserver", "HOTServer", "0.5.0")]
public class HOTServerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Scene build indices; loading MenuScene arms auto-hosting and loading any other scene cancels
    /// it.
    /// </summary>
    const int MenuScene = 1, WorldScene = 2;

    ConfigEntry<bool> _enabled, _public, _voice, _request, _rebootEnabled;
    ConfigEntry<string> _lobbyName, _tags, _rebootTime;
    ConfigEntry<int> _maxPlayers, _port, _targetFps;

    /// <summary>
    /// _active is set only in Awake once both startup conditions pass, and Update does nothing
    /// without it; _quitting makes Quit run only once.
    /// </summary>
    bool _inMenu, _quitting, _active;
    /// <summary>
    /// Times are in Time.realtimeSinceStartup seconds, and an _nextAttempt of -1 means no hosting
    /// attempt is scheduled.
    /// </summary>
    float _nextAttempt = -1, _lastAttempt;
    int _attempts;
    /// <summary>
    /// MaxValue means reboots are off, so the time check in Update can never pass.
    /// </summary>
    DateTime _nextReboot = DateTime.MaxValue;

    TcpListener _listener;
    /// <summary>
    /// Control threads enqueue here and only Update dequeues, so every command runs on the Unity
    /// main thread while the client thread waits on the paired completion source.
    /// </summary>
    readonly ConcurrentQueue<(string line, TaskCompletionSource<string> done)> _cmds = new();

    /// <summary>
    /// Order matters: index i is written to FilterSocialTags[i] in ApplyFilters.
    /// </summary>
    static readonly string[] TagKeys = { "focus", "mature", "chill", "break", "modded" };
    /// <summary>
    /// Written only by a stop command and deleted at startup, so it exists only after an
    /// intentional stop.
    /// </summary>
    static string StopFlag => Path.Combine(Paths.BepInExRootPath, "hotserver.stopped");

    /// <summary>
    /// Win32 calls used by Update to find and hide the batch-mode window.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hwnd, int cmd);
    /// <summary>
    /// Cached handle; Update keeps searching each frame until the window is found.
    /// </summary>
    IntPtr _window;

    /// <summary>
    /// Every config entry is bound before the enable check, so all settings exist in the config
    /// file even when the plugin stays idle.
    /// </summary>
    void Awake()
    {
        _enabled = Config.Bind("General", "Enabled", true, "Auto-creates the server when you reach the main menu.\ntrue  = this system runs as a headless server (auto-hosts on game launch only when -batchmode arg exists).\nfalse = the mod does nothing. Mainly for playing the game normally.");
        _port = Config.Bind("General", "Port", 27555, "Port that the server should listen on.\nYou generally should not change this value.");

        _rebootEnabled = Config.Bind("General", "RebootEnabled", false, "Schedule server reboots at a specific time");
        _rebootTime = Config.Bind("General", "RebootTime", "00:00", "Format: HH:MM (24h)");
        _targetFps = Config.Bind("General", "TargetFps", 30, "Target tick/frame rate for the server");

        _lobbyName = Config.Bind("Lobby", "Name", "My HOTServer", "Lobby name.");
        _maxPlayers = Config.Bind("Lobby", "MaxPlayers", 16, "Max players (>16 needs other third party mods that increase player limit).");
        _public = Config.Bind("Lobby", "Public", true, "Server visibility (Public or Private, false = Private).");
        _voice = Config.Bind("Lobby", "VoiceChat", false, "Enable voice chat functionality.");
        _request = Config.Bind("Lobby", "RequestToJoin", false, "Players must request to join.");
        _tags = Config.Bind("Lobby", "Tags", "focus", "List of tags, comma separated: focus,mature,chill,break,modded");

        if (!_enabled.Value || !Application.isBatchMode)
        {
            Logger.LogInfo("HOTServer idle (needs Enabled = true and -batchmode).");
            return;
        }
        _active = true;

        try
        {
            if (File.Exists(StopFlag)) File.Delete(StopFlag);
        }
        catch (Exception e)
        {
            Logger.LogWarning("Stop flag: " + e.Message);
        }

        // Keeps the game ticking without window focus, which a hidden server never has.
        Application.runInBackground = true;
        ApplyPerf();
        ScheduleReboot();
        SceneManager.sceneLoaded += OnSceneLoaded;
        StartControl();
        Logger.LogInfo($"HOTServer up. batchmode={Application.isBatchMode} control=127.0.0.1:{_port.Value}");
    }

    /// <summary>
    /// vSync is turned off because Unity ignores targetFrameRate while vSync is on. The clamp turns
    /// TargetFps 0 or below into 1. It runs again on every scene load to disable cameras the new
    /// scene brings.
    /// </summary>
    void ApplyPerf()
    {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = Math.Max(1, _targetFps.Value);
        AudioListener.volume = 0;
        if (Application.isBatchMode)
            foreach (var cam in Camera.allCameras) cam.enabled = false;
    }

    /// <summary>
    /// Picks the next local occurrence of RebootTime. Example: RebootTime "4:30" read at 04:29:30
    /// gives today 04:30, which is within a minute of now, so the reboot moves to tomorrow 04:30
    /// and a fresh start never reboots at once.
    /// </summary>
    void ScheduleReboot()
    {
        if (!_rebootEnabled.Value)
        {
            _nextReboot = DateTime.MaxValue;
            return;
        }
        // "H:mm" accepts 0:00 to 23:59 with a one- or two-digit hour; "24:00" or "7:5" fail and
        // fall back below.
        if (!DateTime.TryParseExact(_rebootTime.Value.Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
        {
            Logger.LogWarning("Bad RebootTime '" + _rebootTime.Value + "', using 00:00");
            // DateTime.Today has a zero time of day, so the fallback is midnight.
            t = DateTime.Today;
        }
        var next = DateTime.Today.Add(t.TimeOfDay);
        if (next <= DateTime.Now.AddMinutes(1)) next = next.AddDays(1);
        _nextReboot = next;
        Logger.LogInfo($"Next reboot: {_nextReboot:yyyy-MM-dd HH:mm}");
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        Logger.LogInfo($"Scene loaded: {scene.buildIndex} {scene.name}");
        ApplyPerf();
        _inMenu = scene.buildIndex == MenuScene;
        // Re-entering the menu resets the backoff and waits 10 seconds before the first attempt.
        if (_inMenu) { _attempts = 0; _nextAttempt = Time.realtimeSinceStartup + 10f; }
        else _nextAttempt = -1;
    }

    /// <summary>
    /// Per-frame order: hide the window, run queued commands, check the reboot time, then attempt
    /// hosting when one is due.
    /// </summary>
    void Update()
    {
        if (!_active) return;

        if (_window == IntPtr.Zero) _window = FindWindow("Unity.BatchModeWindow", null);
        // Command 0 is SW_HIDE.
        if (_window != IntPtr.Zero && IsWindowVisible(_window)) ShowWindow(_window, 0);

        while (_cmds.TryDequeue(out var c))
        {
            // TrySetResult is used because the client may already have timed out; a throwing
            // command becomes an "ERR" reply instead of escaping Update.
            try { c.done.TrySetResult(Handle(c.line)); }
            catch (Exception e) { c.done.TrySetResult("ERR " + e.Message); }
        }

        if (!_quitting && DateTime.Now >= _nextReboot)
        {
            Logger.LogInfo("Scheduled reboot.");
            Quit();
            return;
        }

        // _nextAttempt > 0 skips the -1 "disabled" value.
        if (_inMenu && _nextAttempt > 0 && Time.realtimeSinceStartup >= _nextAttempt) TryHost();
    }

    /// <summary>
    /// If the menu singletons are missing it retries in 5 seconds. If a connection is in progress
    /// it waits 10 seconds, unless this plugin attempted more than 60 seconds ago; then it clears
    /// the connecting flag and hosts again.
    /// </summary>
    void TryHost()
    {
        var now = Time.realtimeSinceStartup;
        var mm = MultiplayerManager.I;
        var menu = MainMenuUIController.I;

        if (mm == null || menu == null)
        {
            _nextAttempt = now + 5;
            Logger.LogWarning("Menu singletons not ready.");
            return;
        }
        if (mm.IsConnecting)
        {
            if (_attempts > 0 && now - _lastAttempt > 60)
            {
                Logger.LogWarning("Stuck connecting, resetting.");
                mm.IsConnecting = false;
            }
            else { _nextAttempt = now + 10; return; }
        }

        ApplyFilters(mm);
        menu.CreateSessionNameInputField.text = _lobbyName.Value;
        _attempts++;
        _lastAttempt = now;
        // Backoff grows by 30 seconds per attempt and caps at 300: attempts 1, 2 and 3 wait 30, 60
        // and 90 seconds, and attempt 10 onward waits 300.
        _nextAttempt = now + Math.Min(30 * _attempts, 300);
        Logger.LogInfo($"Hosting '{_lobbyName.Value}' (attempt {_attempts})");
        mm.CreateLobby();
    }

    void ApplyFilters(MultiplayerManager mm)
    {
        // Stored as the count minus one: MaxPlayers 16 gives 15, and 0 or less gives 0.
        mm.FilterPlayerValue = Math.Max(1, _maxPlayers.Value) - 1;
        var priv = (FilterType)Enum.Parse(typeof(FilterType), "Private");
        // Public is taken as 1 minus Private's underlying value; for example, if Private is 1,
        // public becomes 0.
        mm.FilterTypeValue = _public.Value ? (FilterType)(1 - (int)priv) : priv;
        mm.FilterIsVoiceChat = _voice.Value;
        mm.FilterIsRequestToJoin = _request.Value;
        var tags = TagSet();
        // FilterSocialTags needs at least TagKeys.Length entries. Unknown tags in the config are
        // ignored here.
        for (int i = 0; i < TagKeys.Length; i++)
            mm.FilterSocialTags[i] = tags.Contains(TagKeys[i]);
    }

    /// <summary>
    /// Lowercases and splits on commas and spaces, dropping empties: "Focus, chill" gives ["focus",
    /// "chill"].
    /// </summary>
    string[] TagSet() =>
        _tags.Value.ToLowerInvariant().Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Returns false when there is no lobby manager, the lobby id is unparseable or 0, this account
    /// is not the owner, or any Steam call throws.
    /// </summary>
    bool TryGetOwnedLobby(out CSteamID id)
    {
        id = default;
        try
        {
            var lm = MultiplayerManager.I?._lobbyManager;
            if (lm == null) return false;
            if (!ulong.TryParse(lm.CurrentLobby.lobbyId, out var raw) || raw == 0) return false;
            id = new CSteamID(raw);
            return SteamMatchmaking.GetLobbyOwner(id) == SteamUser.GetSteamID();
        }
        catch { return false; }
    }

    static string TF(bool b) => b ? "t" : "f";

    /// <summary>
    /// Updates metadata on the live lobby without re-hosting. It does nothing when this account
    /// does not own the lobby, and unknown keys are ignored.
    /// </summary>
    void PushLive(string key)
    {
        if (!TryGetOwnedLobby(out var id)) return;
        switch (key)
        {
            case "name": SteamMatchmaking.SetLobbyData(id, "Name", _lobbyName.Value); break;
            case "public": SteamMatchmaking.SetLobbyData(id, "public", TF(_public.Value)); break;
            case "voice": SteamMatchmaking.SetLobbyData(id, "voice", TF(_voice.Value)); break;
            case "request": SteamMatchmaking.SetLobbyData(id, "request", TF(_request.Value)); break;
            case "tags":
                var tags = TagSet();
                foreach (var k in TagKeys)
                    SteamMatchmaking.SetLobbyData(id, k, TF(tags.Contains(k)));
                break;
            // Changes both the member limit and the "count" lobby value.
            case "maxplayers":
                SteamMatchmaking.SetLobbyMemberLimit(id, _maxPlayers.Value);
                SteamMatchmaking.SetLobbyData(id, "count", _maxPlayers.Value.ToString());
                break;
        }
    }

    /// <summary>
    /// Runs only on the main thread, from Update. The split keeps at most 3 parts so the last keeps
    /// its spaces: "set name My Server" gives ["set", "name", "My Server"].
    /// </summary>
    string Handle(string line)
    {
        var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        // A blank line gets an empty reply, which Serve still follows with its "." terminator.
        if (parts.Length == 0) return "";
        switch (parts[0].ToLowerInvariant())
        {
            case "help":
                return "status | players | config | set <name|maxplayers|public|voice|request|reboot> <value> | tag <add|remove> <tag> | reboot | stop | start";

            case "status":
                var sb = new StringBuilder();
                // FPS is derived from smoothDeltaTime; at 30 fps, 1/0.0333 gives about 30.0.
                sb.AppendLine($"scene={SceneManager.GetActiveScene().buildIndex} fps={1f / Time.smoothDeltaTime:F1} batchmode={Application.isBatchMode}");
                sb.AppendLine(_nextReboot == DateTime.MaxValue ? "reboot=off" : $"reboot={_nextReboot:yyyy-MM-dd HH:mm}");
                if (TryGetOwnedLobby(out var id))
                    sb.Append($"lobby={id.m_SteamID} members={SteamMatchmaking.GetNumLobbyMembers(id)}/{SteamMatchmaking.GetLobbyMemberLimit(id)} name=\"{SteamMatchmaking.GetLobbyData(id, "Name")}\"");
                else
                    sb.Append($"lobby=none inMenu={_inMenu} attempts={_attempts}");
                return sb.ToString();

            case "players":
                if (!TryGetOwnedLobby(out var pid)) return "no lobby";
                var count = SteamMatchmaking.GetNumLobbyMembers(pid);
                var ps = new StringBuilder($"{count} member(s)");
                for (int i = 0; i < count; i++)
                {
                    var m = SteamMatchmaking.GetLobbyMemberByIndex(pid, i);
                    ps.Append($"\n{m.m_SteamID} {SteamFriends.GetFriendPersonaName(m)}");
                }
                return ps.ToString();

            // Tag must be one of TagKeys. Adding a present tag changes nothing, and removing the
            // last tag stores an empty string, reported as "(none)".
            case "tag":
                var act = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";
                if (parts.Length < 3 || (act != "add" && act != "remove"))
                    return "usage: tag <add|remove> <tag>   (tags: " + string.Join(",", TagKeys) + ")";
                var t = parts[2].Trim().ToLowerInvariant();
                if (!TagKeys.Contains(t)) return "ERR unknown tag (tags: " + string.Join(",", TagKeys) + ")";
                var list = TagSet().ToList();
                if (act == "add") { if (!list.Contains(t)) list.Add(t); }
                else list.Remove(t);
                // Rewriting the list also drops any unknown tags and spaces the config held.
                _tags.Value = string.Join(",", list);
                PushLive("tags");
                return "OK tags=" + (_tags.Value.Length > 0 ? _tags.Value : "(none)");

            case "config":
                return $"name=\"{_lobbyName.Value}\" maxplayers={_maxPlayers.Value} public={_public.Value} voice={_voice.Value} request={_request.Value} tags={_tags.Value}";

            case "set":
                if (parts.Length < 3) return "usage: set <key> <value>";
                var key = parts[1].ToLowerInvariant();
                var val = parts[2].Trim();
                switch (key)
                {
                    case "name": _lobbyName.Value = val; break;
                    // Values below 1 or non-integers are rejected before the config changes.
                    case "maxplayers": if (!int.TryParse(val, out var n) || n < 1) return "ERR int >= 1"; _maxPlayers.Value = n; break;
                    // ParseBool treats anything outside its true words as false, so "maybe" turns
                    // the lobby private.
                    case "public": _public.Value = ParseBool(val); break;
                    case "voice": _voice.Value = ParseBool(val); break;
                    case "request": _request.Value = ParseBool(val); break;
                    // Reboot returns early with its own reply and never reaches PushLive.
                    case "reboot":
                        if (val.ToLowerInvariant() == "off")
                        {
                            _rebootEnabled.Value = false;
                        }
                        else
                        {
                            if (!DateTime.TryParseExact(val, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return "ERR format HH:MM (24h) or off";
                            _rebootTime.Value = val;
                            _rebootEnabled.Value = true;
                        }
                        ScheduleReboot();
                        return _rebootEnabled.Value ? $"OK next reboot {_nextReboot:yyyy-MM-dd HH:mm}" : "OK reboot off";
                    default: return "ERR unknown key";
                }
                // Pushes only the key just set; "name" and the flag keys map straight to PushLive
                // cases.
                PushLive(key);
                return key == "maxplayers" ? "OK (relaunch to save changes)" : "OK";

            // Reboot exits without the stop flag and stop writes it; start only reports, since a
            // process answering commands is already running.
            case "reboot":
                Quit();
                return "OK rebooting";
            case "stop":
                Quit(true);
                return "OK stopping";
            case "start":
                return "already running";
            default:
                return "ERR unknown command (try: help)";
        }
    }

    /// <summary>
    /// Only the first call acts. Stop writes an ISO 8601 timestamp to the flag file before exit.
    /// </summary>
    void Quit(bool intentionalStop = false)
    {
        if (_quitting) return;
        _quitting = true;
        if (intentionalStop)
        {
            try { File.WriteAllText(StopFlag, DateTime.Now.ToString("o")); }
            catch (Exception e) { Logger.LogWarning("Stop flag: " + e.Message); }
        }
        StartCoroutine(QuitSoon());
    }

    static bool ParseBool(string v)
    {
        v = v.ToLowerInvariant();
        return v == "1" || v == "true" || v == "yes" || v == "on" || v == "t";
    }

    /// <summary>
    /// The one-second real-time delay gives the waiting control thread time to send the reply
    /// before the process exits.
    /// </summary>
    IEnumerator QuitSoon()
    {
        yield return new WaitForSecondsRealtime(1f);
        Application.Quit();
    }

    /// <summary>
    /// Binds to loopback only. If the port cannot open, the error is logged and the server runs
    /// without remote control.
    /// </summary>
    void StartControl()
    {
        try
        {
            _listener = new TcpListener(IPAddress.Loopback, _port.Value);
            _listener.Start();
        }
        catch (Exception e)
        {
            Logger.LogError("Control port failed: " + e.Message);
            return;
        }
        // A background thread keeps the accept loop from holding the process open at quit; after
        // an accept error it sleeps one second before retrying.
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
                catch (Exception e)
                {
                    Logger.LogError(e);
                    Thread.Sleep(1000);
                }
            }
        })
        { IsBackground = true, Name = "HOTServerControl" }.Start();
    }

    /// <summary>
    /// Each client is served on the thread pool, one command per line. Every reply is followed by a
    /// line holding only "." so clients can read multi-line replies such as players. On timeout the
    /// command stays queued and may still run later, with its result discarded.
    /// </summary>
    void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream))
            using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" })
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var tcs = new TaskCompletionSource<string>();
                    _cmds.Enqueue((line.Trim(), tcs));
                    writer.WriteLine(tcs.Task.Wait(5000) ? tcs.Task.Result : "ERR timeout (main thread busy)");
                    writer.WriteLine(".");
                }
            }
        }
        catch (Exception e)
        {
            Logger.LogWarning("Control client: " + e.Message);
        }
    }
}
