using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The stand-ins are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the plugin as the example does, each test with its own BepInEx folder and control port.
public abstract class PluginTest : IDisposable
{
    static int _lastPort = 27600;
    protected readonly int Port = Interlocked.Increment(ref _lastPort);
    protected readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "BepInEx");
    protected string ConfigPath => Path.Combine(Root, "config", "awe.hotserver.cfg");
    protected string Log => _log.ToString();
    readonly StringWriter _log = new();
    StreamReader _reader;
    StreamWriter _writer;

    protected PluginTest()
    {
        Paths.BepInExRootPath = Root;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        PlayerLoop.Behaviours.Clear();
        PlayerLoop.Running = true;
        SceneManager.sceneLoaded = null;
        Console.SetOut(_log);
    }

    // Writes the config file with the test's port and these lines, loads the plugin, boots the game.
    protected void Start(string config = "", bool batchMode = true)
    {
        File.WriteAllText(ConfigPath, $"[General]\nPort = {Port}\n{config}");
        Application.isBatchMode = batchMode;
        Chainloader.Load<HOTServerPlugin>();
        Game.Boot();
    }

    protected void After(float seconds)
    {
        Time.Advance(seconds);
        PlayerLoop.Frame();
    }

    // Sends a command on the test's one connection and runs frames until the reply's "." line.
    protected string Send(string command)
    {
        if (_writer == null)
        {
            var stream = new TcpClient("127.0.0.1", Port).GetStream();
            _reader = new StreamReader(stream);
            _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        }
        _writer.WriteLine(command);
        var reply = new List<string>();
        while (true)
        {
            var line = _reader.ReadLineAsync();
            for (int frames = 0; !line.IsCompleted; frames++)
            {
                Assert.True(frames < 300, "no reply to " + command);
                PlayerLoop.Frame();
            }
            Assert.NotNull(line.Result);
            if (line.Result == ".") return string.Join("\n", reply);
            reply.Add(line.Result);
        }
    }

    public void Dispose() => _writer?.Dispose();
}
