/*
 * Drives the plugin's text control port over one TCP connection per test, and checks each
 * command's reply and its effects on engine settings, the config file and the stop flag. Start
 * writes a config under [General] with the test's own port, loads the plugin and boots to the
 * menu. Send then writes one command and runs frames until the reply is complete. The window test
 * calls user32 and so runs only on Windows.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using UnityEngine;
using Xunit;

public class ControlTests : PluginTest
{
    /// <summary>
    /// Win32 calls used to find Unity's batch-mode window and to check whether it is shown.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hwnd, int cmd);

    [Theory]
    [InlineData("Enabled = false", true)]
    [InlineData("", false)]
    public void IdleWhenDisabledOrWithoutBatchMode(string config, bool batchMode)
    {
        // The two cases are a batch-mode run with Enabled = false and a default config without
        // batch mode; in both, nothing listens on Port, so the connect throws.
        Start(config, batchMode);
        Assert.Contains("HOTServer idle", Log);
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", Port));
    }

    [Fact]
    public void StartClearsTheStopFlagQuietsTheGameAndAnswers()
    {
        // The stop flag sits in the BepInEx root, and starting the plugin deletes it.
        var flag = Path.Combine(Root, "hotserver.stopped");
        File.WriteAllText(flag, "");
        // These are set to their loud defaults first, so the zeros asserted below can only come
        // from the plugin.
        QualitySettings.vSyncCount = 1;
        AudioListener.volume = 1;
        // Start writes "[General]" and the Port line first, so TargetFps lands in the General
        // section.
        Start("TargetFps = 45");
        Assert.False(File.Exists(flag));
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(45, Application.targetFrameRate);
        Assert.Equal(0, AudioListener.volume);
        // Game.Boot makes one enabled camera, so an empty list means the plugin switched it off.
        Assert.Empty(Camera.allCameras);
        Assert.Contains("HOTServer up", Log);
        Assert.Equal("already running", Send("start"));
    }

    [Fact]
    public void HidesTheBatchModeWindowAfterAFrame()
    {
        Start();
        var window = FindWindow("Unity.BatchModeWindow", null);
        // 5 is the Win32 SW_SHOW command, so the window is visible before the frame runs.
        ShowWindow(window, 5);
        Assert.True(IsWindowVisible(window));
        // One frame is enough for the plugin to hide the window.
        PlayerLoop.Frame();
        Assert.False(IsWindowVisible(window));
    }

    [Fact]
    public void StatusWithoutLobbyAndConfig()
    {
        Start();
        // The status reply has three lines: scene 1 is the main menu Boot ends on, fps has one
        // decimal, and attempts stays 0 because no time has passed toward hosting.
        Assert.Matches(@"^scene=1 fps=\d+\.\d batchmode=True\nreboot=off\nlobby=none inMenu=True attempts=0$", Send("status"));
        Assert.Equal("name=\"My HOTServer\" maxplayers=16 public=True voice=False request=False tags=focus", Send("config"));
    }

    [Fact]
    public void SetChangesTheConfigAndRejectsBadInput()
    {
        Start();
        Assert.Equal("OK", Send("set name Test Server"));
        Assert.Equal("OK", Send("set public no"));
        Assert.Equal("OK", Send("set voice on"));
        Assert.Equal("OK", Send("set request 1"));
        // Only maxplayers asks for a relaunch. The later config reply still shows 8.
        Assert.Equal("OK (relaunch to save changes)", Send("set maxplayers 8"));
        Assert.Equal("ERR int >= 1", Send("set maxplayers 0"));
        Assert.Equal("ERR unknown key", Send("set colour red"));
        // A key with no value gives the usage line rather than an error.
        Assert.Equal("usage: set <key> <value>", Send("set name"));
        Assert.Equal("name=\"Test Server\" maxplayers=8 public=False voice=True request=True tags=focus", Send("config"));
    }

    [Fact]
    public void TagAddAndRemove()
    {
        Start();
        Assert.Equal("OK tags=focus,chill", Send("tag add chill"));
        // Adding a tag that is already set changes nothing, and the reply still lists the tags.
        Assert.Equal("OK tags=focus,chill", Send("tag add chill"));
        Assert.Equal("OK tags=chill", Send("tag remove focus"));
        // An empty tag list is shown as (none).
        Assert.Equal("OK tags=(none)", Send("tag remove chill"));
        Assert.StartsWith("ERR unknown tag", Send("tag add loud"));
        Assert.StartsWith("usage: tag <add|remove> <tag>", Send("tag"));
    }

    [Fact]
    public void SetRebootSchedulesOrTurnsOff()
    {
        Start();
        // The expected time is today's 04:30, or tomorrow's if that is no more than a minute away.
        // At 04:29:30, today's 04:30 is before 04:30:30, so a day is added.
        var next = DateTime.Today.AddHours(4.5);
        if (next <= DateTime.Now.AddMinutes(1)) next = next.AddDays(1);
        Assert.Equal($"OK next reboot {next:yyyy-MM-dd HH:mm}", Send("set reboot 4:30"));
        Assert.Contains($"\nreboot={next:yyyy-MM-dd HH:mm}\n", Send("status"));
        // An hour of 25 fails the HH:MM check.
        Assert.Equal("ERR format HH:MM (24h) or off", Send("set reboot 25:00"));
        Assert.Equal("OK reboot off", Send("set reboot off"));
        Assert.Contains("\nreboot=off\n", Send("status"));
    }

    [Theory]
    [InlineData("reboot", "OK rebooting", false)]
    [InlineData("stop", "OK stopping", true)]
    public void RebootAndStopQuitAfterASecond(string command, string reply, bool stopFlag)
    {
        Start();
        // The reply comes before the quit, and the loop is still running until the next second has
        // passed.
        Assert.Equal(reply, Send(command));
        Assert.True(PlayerLoop.Running);
        After(1);
        Assert.False(PlayerLoop.Running);
        // Only stop leaves the flag file; reboot quits without it.
        Assert.Equal(stopFlag, File.Exists(Path.Combine(Root, "hotserver.stopped")));
    }

    [Fact]
    public void EveryReplyOnOneConnectionEndsWithADotLine()
    {
        Start();
        Assert.StartsWith("status | players | config | set <name|maxplayers|public|voice|request|reboot> <value>", Send("help"));
        // Several commands share one connection, so each reply must end with its own "." line, or
        // the next Send would read stale lines.
        Assert.Equal("already running", Send("start"));
        Assert.Equal("ERR unknown command (try: help)", Send("dance"));
    }

    [Fact]
    public void ConfigFileValuesAreUsedAndSetIsWrittenBack()
    {
        // "loud" does not convert to bool, so Bind keeps VoiceChat's default of false, while Name
        // and MaxPlayers come from the file.
        Start("[Lobby]\nName = From File\nMaxPlayers = 12\nVoiceChat = loud");
        Assert.StartsWith("name=\"From File\" maxplayers=12 public=True voice=False ", Send("config"));
        Send("set name Test Server");
        // The set is saved at once into the file, under the Lobby section's Name key.
        Assert.Contains("\nName = Test Server\n", File.ReadAllText(ConfigPath));
    }
}
