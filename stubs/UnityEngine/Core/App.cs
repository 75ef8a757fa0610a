// Stand-in for the Unity engine: Debug, Application, Screen, Cursor, PlayerPrefs, QualitySettings, LayerMask, scenes.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's logging, application, screen, cursor, preference, layer and scene APIs with
    /// static state kept in memory for the life of the process. Every Debug call goes through
    /// Application.Report, which raises logMessageReceived or writes to standard error.
    /// </summary>
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }
    public enum CursorLockMode { None, Locked, Confined }

    public class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here, while Unity uses it to link the message to that
        /// object in the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) =>
            Application.Report(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        /// <summary>
        /// Plain log calls carry an empty stack trace here, while Unity fills one in for
        /// logMessageReceived.
        /// </summary>
        static void Write(LogType type, object message) => Application.Report(message?.ToString() ?? "Null", "", type);
    }

    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        static readonly Dictionary<LogType, StackTraceLogType> _trace = new Dictionary<LogType, StackTraceLogType>();

        // Folders: the start program points these into its game folder.
        public static string persistentDataPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "PersistentData");
        public static string streamingAssetsPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "Game_Data", "StreamingAssets");
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed at true here, while Unity reports false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string version { get; set; } = "1.0";
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool QuitRequested { get; private set; }

        public static void Quit() => Quit(0);
        /// <summary>
        /// Nothing ends the process here and the exit code goes unused; unlike Unity, this only
        /// marks QuitRequested once and raises quitting and OnApplicationQuit.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            quitting?.Invoke();
            foreach (MonoBehaviour b in World.Behaviours.ToArray()) if (!b._dead) Messages.Call(b, "OnApplicationQuit");
        }
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { _trace[logType] = stackTraceType; }
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => _trace.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;

        static bool _reporting;
        internal static void Report(string condition, string stack, LogType type)
        {
            if (GetStackTraceLogType(type) == StackTraceLogType.None) stack = "";
            if (_reporting) return;
            _reporting = true;
            try
            {
                if (logMessageReceived == null)
                    Console.Error.WriteLine("[Unity " + type + "] " + condition + (stack.Length > 0 ? "\n" + stack : ""));
                logMessageReceived?.Invoke(condition, stack, type);
            }
            catch (Exception) { }
            finally { _reporting = false; }
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13 }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() => width + " x " + height;
    }

    public class Screen
    {
        /// <summary>
        /// Settable here with fixed defaults, while Unity's Screen.width and height are read-only
        /// and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static Resolution currentResolution => new Resolution { width = width, height = height };
    }

    public class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static int QualityLevel { get; set; } = 2;
        public static int GetQualityLevel() => QualityLevel;
    }

    // In memory only; Save keeps nothing beyond the process.
    public class PlayerPrefs
    {
        static readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public static int SaveCount { get; private set; }
        public static void SetString(string key, string value) => Values[key] = value;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void Save() { SaveCount++; }
    }

    public struct LayerMask
    {
        // Layers 0-7 are the engine's; a name not seen before gets the next free layer from 8 on, so every
        // caller that names a layer gets the same number for it.
        static readonly string[] Names = new string[32];
        static LayerMask() { Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI"; }
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        /// <summary>
        /// Unity returns -1 for any name not defined in the project, but here -1 comes only for an
        /// empty name or once layers 8 to 31 are all taken.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++) if (Names[i] == layerName) return i;
            for (int i = 8; i < 32; i++) if (Names[i] == null) { Names[i] = layerName; return i; }
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int _handle;
        internal Scene(int handle) { _handle = handle; }
        public int handle => _handle;
        public string name => SceneManager.NameOf(_handle);
        public int buildIndex => SceneManager.IndexOf(_handle);
        public bool isLoaded => SceneManager.IsLoaded(_handle);
        public bool IsValid() => _handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            foreach (GameObject g in World.GameObjects) if (!g._dead && g._tr != null && g._tr._parent == null && g._sceneHandle == _handle) l.Add(g);
            return l.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public bool Equals(Scene o) => _handle == o._handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
    }

    public class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        static readonly Dictionary<int, string> Names = new Dictionary<int, string> { { DontDestroyHandle, "DontDestroyOnLoad" }, { 1, "Main" } };
        static readonly List<string> BuildNames = new List<string> { "Main" };
        static int _nextHandle = 2;
        internal static int ActiveHandle { get; private set; } = 1;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        internal static string NameOf(int h) => Names.TryGetValue(h, out string n) ? n : "";
        internal static int IndexOf(int h) => h == DontDestroyHandle ? -1 : BuildNames.IndexOf(NameOf(h));
        internal static bool IsLoaded(int h) => h == ActiveHandle || h == DontDestroyHandle;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        /// <summary>
        /// An index outside the build list makes up a scene named "Scene" plus the index, where
        /// Unity logs an error and loads nothing.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex >= 0 && sceneBuildIndex < BuildNames.Count ? BuildNames[sceneBuildIndex] : "Scene" + sceneBuildIndex);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        // Destroys every root object not kept by DontDestroyOnLoad, makes the new scene active, raises sceneLoaded.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Unity finishes a load later in the frame and rejects names not in the build, but
            // here the switch happens at once and any name is accepted and added.
            Scene old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
                foreach (GameObject g in old.GetRootGameObjects())
                    if ((g.hideFlags & HideFlags.DontSave) != HideFlags.DontSave) World.DestroyNow(g);   // DontSave objects outlive the scene
            int h = _nextHandle++;
            Names[h] = sceneName;
            if (!BuildNames.Contains(sceneName)) BuildNames.Add(sceneName);
            ActiveHandle = h;
            Time._levelLoad = Time._time;
            if (mode == LoadSceneMode.Single) sceneUnloaded?.Invoke(old);
            sceneLoaded?.Invoke(GetActiveScene(), mode);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase { }
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (UnityAction a in _calls.ToArray()) a(); }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in _calls.ToArray()) a(arg0); }
    }
}
