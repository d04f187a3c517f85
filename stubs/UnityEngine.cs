// Stand-in for the Unity engine: the members the plugin and the game stand-in call, and a player
// loop that runs behaviours frame by frame as Unity does. Not the engine: nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        readonly List<IEnumerator> _routines = new();

        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) _routines.Add(routine);
        }

        internal void StepCoroutines()
        {
            // Only WaitForSecondsRealtime holds a coroutine here; any other yielded value waits
            // one frame. Unity runs a yielded IEnumerator as a nested coroutine.
            foreach (var r in _routines.ToArray())
                if (!(r.Current is WaitForSecondsRealtime w && w.keepWaiting) && !r.MoveNext()) _routines.Remove(r);
        }

        internal void Send(string message)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }

    public class GameObject
    {
        // Unity calls Awake once, when the behaviour is added.
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var behaviour = new T();
            PlayerLoop.Behaviours.Add(behaviour);
            // Only Awake and Update are ever sent here. Unity also calls Start before the first
            // Update, and OnApplicationQuit on quit.
            behaviour.Send("Awake");
            return behaviour;
        }
    }

    public static class PlayerLoop
    {
        public static readonly List<MonoBehaviour> Behaviours = new();
        public static bool Running = true;
        static double _frameStart;

        public static void Run()
        {
            while (Running) Frame();
        }

        // One frame: each behaviour's Update, then its coroutines; then the wait that holds the
        // frame rate (a display's 60 Hz when no target is set).
        public static void Frame()
        {
            foreach (var b in Behaviours.ToArray())
            {
                try
                {
                    b.Send("Update");
                    b.StepCoroutines();
                }
                catch (Exception e) { Console.WriteLine("[Error  : Unity Log] " + e); }
            }
            // vSyncCount is not read here. In Unity a nonzero vSyncCount makes targetFrameRate be
            // ignored.
            var fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            var wait = _frameStart + 1.0 / fps - Time.Clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            var now = Time.Clock.Elapsed.TotalSeconds;
            var delta = (float)(now - _frameStart);
            Time.smoothDeltaTime = Time.smoothDeltaTime * 0.8f + delta * 0.2f;
            _frameStart = now;
        }
    }

    public static class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        static float _skipped;

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds + _skipped;
        public static float smoothDeltaTime { get; internal set; } = 0.02f;

        // Moves the clock on, so that a test need not wait out real time.
        public static void Advance(float seconds) => _skipped += seconds;
    }

    public class WaitForSecondsRealtime
    {
        readonly float _until;
        public WaitForSecondsRealtime(float seconds) => _until = Time.realtimeSinceStartup + seconds;
        public bool keepWaiting => Time.realtimeSinceStartup < _until;
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; } = Environment.GetCommandLineArgs().Contains("-batchmode");
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => PlayerLoop.Running = false;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1;
    }

    public class Camera
    {
        static readonly List<Camera> All = new();
        public bool enabled = true;
        public Camera() => All.Add(this);
        public static Camera[] allCameras => All.Where(c => c.enabled).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name => "Scene" + buildIndex;
    }

    public static class SceneManager
    {
        static Scene _active;
        public static Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(int buildIndex)
        {
            // The scene changes and sceneLoaded fires at once here. In Unity, LoadScene completes
            // in the next frame.
            _active = new Scene { buildIndex = buildIndex };
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
