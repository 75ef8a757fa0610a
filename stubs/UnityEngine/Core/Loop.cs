// Stand-in for the Unity engine: the engine loop (frame stepping), Time, the player loop and async operations.
using System;
using System.Collections.Generic;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public class Time
    {
        internal static float _time, _unscaled, _delta, _unscaledDelta, _fixedTime, _fixedUnscaled, _levelLoad;
        internal static bool _inFixed;
        public static float time => _inFixed ? _fixedTime : _time;
        public static float unscaledTime => _inFixed ? _fixedUnscaled : _unscaled;
        public static float deltaTime => _inFixed ? fixedDeltaTime : _delta;
        public static float unscaledDeltaTime => _inFixed ? fixedDeltaTime : _unscaledDelta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => EngineLoop.Frame;
        // Simulated: advances with the frames the engine loop steps, like the rest of time here.
        public static float realtimeSinceStartup => _unscaled;
    }

    // The frame stepper the start program drives.
    public static class EngineLoop
    {
        public static int Frame { get; private set; }
        // Unscaled length of one frame.
        public static float FrameSeconds { get; set; } = 1f / 60f;
        static bool _stepping;

        public static void Step()
        {
            if (_stepping) return;
            _stepping = true;
            try
            {
                Frame++;
                PlayerLoop.RunSystem(PlayerLoop._current);
            }
            finally { _stepping = false; }
        }

        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }

        // Ends the game: quitting and OnApplicationQuit, then every object is destroyed (OnDisable, OnDestroy).
        public static void Quit()
        {
            if (Quitted) return;
            Quitted = true;
            Application.Quit();
            foreach (GameObject g in World.GameObjects.ToArray())
                if (!g._dead && g._tr != null && g._tr._parent == null) World.DestroyNow(g);
        }
        public static bool Quitted { get; private set; }

        internal static void BeginFrame()
        {
            float dt = FrameSeconds;
            Time._unscaledDelta = dt;
            Time._unscaled += dt;
            Time._delta = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time._time += Time._delta;
        }

        internal static void FixedSteps()
        {
            float fdt = Time.fixedDeltaTime;
            if (fdt <= 0f) return;
            int guard = 0;
            while (Time._fixedTime + fdt <= Time._time + 1e-5f && guard++ < 1000)
            {
                Time._fixedTime += fdt;
                Time._fixedUnscaled = Time._unscaled;
                Time._inFixed = true;
                try
                {
                    RunStarts();
                    Each("FixedUpdate");
                    Physics.Simulate(fdt);
                    Coroutines.Run(Phase.Fixed);
                }
                finally { Time._inFixed = false; }
            }
        }

        internal static void Update()
        {
            RunStarts();
            Each("Update");
            Invokes.Run();
            Coroutines.Run(Phase.Update);
            AI.NavMeshAgent.StepAll(Time.deltaTime);
            Microphone.StepAll(Time.unscaledDeltaTime);
            AudioSource.StepAll(Time.unscaledDeltaTime);
        }

        internal static void LateUpdate() => Each("LateUpdate");

        internal static void EndFrame()
        {
            var withGui = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in World.Behaviours.ToArray())
                if (!b._dead && b._onEnabled && Messages.Has(b, "OnGUI")) withGui.Add(b);
            try { GuiFrame.Run(withGui); }
            catch (Exception ex) { Debug.LogException(ex); }
            Coroutines.Run(Phase.EndOfFrame);
            World.RunDestroyQueue();
            Input.EndFrame();
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour b in World.Behaviours.ToArray())
            {
                if (b._dead || b._started || !b._onEnabled) continue;
                b._started = true;
                Messages.Call(b, "Start");
            }
        }

        static void Each(string message)
        {
            foreach (MonoBehaviour b in World.Behaviours.ToArray())
                if (!b._dead && b._started && b._onEnabled) Messages.Call(b, message);
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool _done = true;
        public bool isDone => _done;
        /// <summary>
        /// Progress here is only ever 0 or 1, never the fractional values Unity reports while an
        /// operation runs.
        /// </summary>
        public float progress => _done ? 1f : 0f;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed { add { if (_done) value(this); else _completed += value; } remove { _completed -= value; } }
        Action<AsyncOperation> _completed;
        internal void Finish() { _done = true; _completed?.Invoke(this); _completed = null; }
    }
    public class ResourceRequest : AsyncOperation
    {
        internal Object _asset;
        public Object asset => _asset;
    }
    public class AssetBundleRequest : AsyncOperation
    {
        internal Object _asset;
        public Object asset => _asset;
    }
    public class AssetBundle : Object
    {
        // Assets put in by a stand-in, by name.
        public readonly Dictionary<string, Object> Contents = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        public T LoadAsset<T>(string name) where T : Object => Contents.TryGetValue(name, out Object o) ? o as T : null;
        /// <summary>
        /// The request comes back already done with its asset set, while Unity may finish an
        /// asynchronous load on a later frame.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest { _asset = LoadAsset<T>(name) };
    }

    public class Resources
    {
        // Assets that Resources.Load finds by path; a stand-in puts them in.
        public static readonly Dictionary<string, Object> Stock = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Array.ConvertAll(FindObjectsOfTypeAll(typeof(T)), o => (T)o);
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return World.Find(type, true, true);
        }
        public static T Load<T>(string path) where T : Object => Stock.TryGetValue(path, out Object o) ? o as T : null;
        public static Object Load(string path) => Stock.TryGetValue(path, out Object o) ? o : null;
        /// <summary>
        /// As with AssetBundle, the load has already happened and isDone is true when this returns.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest { _asset = Load<T>(path) };
        public static ResourceRequest LoadAsync(string path) => new ResourceRequest { _asset = Load(path) };
        /// <summary>
        /// Nothing is unloaded here and a finished operation is returned, whereas Unity frees
        /// assets that are no longer referenced.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public override string ToString() => type == null ? "null" : type.Name;
    }

    public class PlayerLoop
    {
        // Stage markers, matched by their short names like the real stages.
        static class Stages
        {
            public sealed class Initialization { }
            public sealed class EarlyUpdate { }
            public sealed class FixedUpdate { }
            public sealed class PreUpdate { }
            public sealed class Update { }
            public sealed class PreLateUpdate { }
            public sealed class PostLateUpdate { }
            public sealed class TimeUpdate { }
            public sealed class EngineBeginFrame { }
            public sealed class EngineFixedSteps { }
            public sealed class EngineScriptUpdate { }
            public sealed class EngineScriptLateUpdate { }
            public sealed class EngineEndFrame { }
        }

        internal static PlayerLoopSystem _current = Default();

        static PlayerLoopSystem Stage(Type t, Type work, PlayerLoopSystem.UpdateFunction f) => new PlayerLoopSystem
        {
            type = t,
            subSystemList = work == null ? new PlayerLoopSystem[0] : new[] { new PlayerLoopSystem { type = work, updateDelegate = f } },
        };

        /// <summary>
        /// Each stage holds at most one engine entry instead of Unity's built-in subsystems, so
        /// code that searches the loop for those subsystem types finds none. Scripts, physics,
        /// coroutines and the end of the frame all run through these few entries.
        /// </summary>
        static PlayerLoopSystem Default() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Stage(typeof(Stages.Initialization), typeof(Stages.EngineBeginFrame), EngineLoop.BeginFrame),
                Stage(typeof(Stages.EarlyUpdate), null, null),
                Stage(typeof(Stages.FixedUpdate), typeof(Stages.EngineFixedSteps), EngineLoop.FixedSteps),
                Stage(typeof(Stages.PreUpdate), null, null),
                Stage(typeof(Stages.Update), typeof(Stages.EngineScriptUpdate), EngineLoop.Update),
                Stage(typeof(Stages.PreLateUpdate), typeof(Stages.EngineScriptLateUpdate), EngineLoop.LateUpdate),
                Stage(typeof(Stages.PostLateUpdate), typeof(Stages.EngineEndFrame), EngineLoop.EndFrame),
                Stage(typeof(Stages.TimeUpdate), null, null),
            },
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(_current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) { _current = Copy(loop); }

        static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            if (s.subSystemList != null) s.subSystemList = Array.ConvertAll(s.subSystemList, Copy);
            return s;
        }

        // A system's own delegate runs first, then its subsystems in order.
        internal static void RunSystem(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            if (s.subSystemList != null) foreach (PlayerLoopSystem sub in s.subSystemList) RunSystem(sub);
        }
    }
}
