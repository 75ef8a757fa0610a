using UnityEngine;
using UnityEngine.LowLevel;
using System.Diagnostics;

namespace AllInOneHost.Guards
{
    // A quiet meter of the game's frame rate. A slow level looked exactly like a broken mod, so this
    // says, every half minute, how a frame is spent and which of this mod's own parts is putting
    // time on it. Off, it costs nothing; on, it is one clock read when a stage begins and another
    // when it ends.
    internal static partial class Meter
    {
        /// <summary>
        /// Seconds of unscaled time per stretch. The slow-level line writes "30 s" as text, so it
        /// does not follow a change here.
        /// </summary>
        private const float Every = 30f;
        // The stages the game's own player loop runs, in the order it runs them.
        private static readonly string[] Stages = { "Initialization", "EarlyUpdate", "FixedUpdate", "PreUpdate", "Update", "PreLateUpdate", "PostLateUpdate", "TimeUpdate" };
        /// <summary>
        /// Read by the same index as Stages; index 0 marks where a frame starts, and index 6 is the
        /// drawing stage after which Leave reads the draw counters.
        /// </summary>
        private static readonly string[] Names = { "frame start", "input", "physics", "before scripts", "scripts (Update)", "scripts (LateUpdate) and animation", "drawing", "waiting for the GPU or the fps cap" };
        /// <summary>
        /// Milliseconds per Stopwatch tick. With a 10 MHz clock that is 0.0001, so 250,000 ticks
        /// read as 25 ms.
        /// </summary>
        private static readonly double Milli = 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// By stage index: when the stage last began, and its total time over the stretch. A zero
        /// in Opened means the stage has not begun yet.
        /// </summary>
        private static readonly long[] Opened = new long[Stages.Length];
        private static readonly long[] Spent = new long[Stages.Length];
        // What this mod's own parts cost, by the name they answer to, over the stretch; and the
        // total they have cost ever.
        internal static long OursEver;
        private static readonly System.Collections.Generic.Dictionary<string, long> Ours = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.Ordinal);
        /// <summary>
        /// Matches Every, so the first line comes 30 s into the game.
        /// </summary>
        private static float _reportAt = Every;
        /// <summary>
        /// Zero until the first frame start is seen; then the stopwatch reading of the latest one.
        /// </summary>
        private static long _frameOpened;
        private static long _frameTicks;
        private static long _oursTicks;
        private static int _frames;
        // Types that only name the two systems put at either end of each stage.
        private struct StageIn { }
        private struct StageOut { }

        internal static void Attach()
        {
            try
            {
                PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
                PlayerLoopSystem[] systems = loop.subSystemList;
                if (systems == null) return;
                int put = 0;
                for (int i = 0; i < systems.Length; i++)
                {
                    // Stages are matched by the type's short name; an entry with no type, or one
                    // not in Stages, is left as it is.
                    int stage = systems[i].type == null ? -1 : System.Array.IndexOf(Stages, systems[i].type.Name);
                    if (stage < 0) continue;
                    System.Collections.Generic.List<PlayerLoopSystem> around = new System.Collections.Generic.List<PlayerLoopSystem>();
                    // Each delegate keeps the stage index of its own pass.
                    int copy = stage;
                    // the first thing a stage does, so everything its own systems added is inside it
                    around.Add(new PlayerLoopSystem { type = typeof(StageIn), updateDelegate = () => Enter(copy) });
                    // The stage's own systems sit between the two markers, so the time between
                    // them is the stage's whole cost.
                    if (systems[i].subSystemList != null) around.AddRange(systems[i].subSystemList);
                    around.Add(new PlayerLoopSystem { type = typeof(StageOut), updateDelegate = () => Leave(copy) });
                    systems[i].subSystemList = around.ToArray();
                    put++;
                }
                // Fewer than five of the eight stages found: nothing is passed to SetPlayerLoop,
                // so the wrapped copies never run.
                if (put < 5)
                {
                    // We could not tell where a frame starts, so there is no number to give.
                    HostPlugin.Journal.LogInfo("[perf] frame stages not measured: the game's player loop looks different");
                    return;
                }
                loop.subSystemList = systems;
                PlayerLoop.SetPlayerLoop(loop);
                // Set only once the loop is in place; Line and the slow-level count give nothing
                // without it.
                _stages = true;
                StartCounters();
            }
            catch (System.Exception ex)
            {
                // Left alone, the game runs exactly as before.
                _stages = false;
                HostPlugin.Journal.LogWarning("[perf] frame stages not measured: " + ex.Message);
            }
            // Joined even when stages are not measured, since the first-frames watch needs no
            // stage timings.
            Features.Hub.Join("Frame meter", Frame, null, null);
        }

        private static Unity.Profiling.ProfilerRecorder _batches;
        private static Unity.Profiling.ProfilerRecorder _passes;
        private static Unity.Profiling.ProfilerRecorder _casters;
        private static Unity.Profiling.ProfilerRecorder _triangles;
        private static int _drawFrames;
        private static double _batchSum;
        private static double _passSum;
        private static double _casterSum;
        private static double _triangleSum;
        private static float _worst;

        private static bool _stages;

        private static void StartCounters()
        {
            try
            {
                _batches = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Batches Count");
                _passes = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "SetPass Calls Count");
                _casters = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Shadow Casters Count");
                _triangles = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Render, "Triangles Count");
            }
            catch (System.Exception)
            {
                // No counters, no draw numbers in the line. The stage timings do not depend on them.
            }
        }

        /// <summary>
        /// -1 stands for no value: the counter is not valid or reading it threw.
        /// </summary>
        private static double Last(Unity.Profiling.ProfilerRecorder counter)
        {
            try { return counter.Valid ? counter.LastValue : -1; }
            catch (System.Exception) { return -1; }
        }

        private static void Enter(int stage)
        {
            long now = Stopwatch.GetTimestamp();
            Opened[stage] = now;
            // Only the start of the first stage marks a frame, so a frame's length is the time
            // from one Initialization start to the next.
            if (stage != 0) return;
            // The very first start only opens a frame: three starts give two frames.
            if (_frameOpened != 0) { _frameTicks += now - _frameOpened; _frames++; }
            _frameOpened = now;
        }

        private static void Leave(int stage)
        {
            // Skipped when the stage never began, so a Leave without an Enter adds nothing.
            if (Opened[stage] != 0) Spent[stage] += Stopwatch.GetTimestamp() - Opened[stage];
            // The drawing stage: once it has run, the engine's own counters for this frame are final.
            if (stage != 6) return;
            double batches = Last(_batches);
            // Without a batch count the frame is left out of all four sums and of _drawFrames, so
            // the averages cover only frames that had one.
            if (batches < 0) return;
            _batchSum += batches;
            // A missing pass, caster or triangle count adds zero here while the frame still
            // counts.
            _passSum += System.Math.Max(0, Last(_passes));
            _casterSum += System.Math.Max(0, Last(_casters));
            _triangleSum += System.Math.Max(0, Last(_triangles));
            _drawFrames++;
        }

        /// <summary>
        /// Adds to the stretch total, the lifetime total and the part's own total. Parts are told
        /// apart by exact, case-sensitive name; a null part throws from the dictionary.
        /// </summary>
        internal static void Charge(string part, long ticks)
        {
            _oursTicks += ticks;
            OursEver += ticks;
            if (!Ours.TryGetValue(part, out long had)) had = 0;
            Ours[part] = had + ticks;
        }

        // Watching the first frames after the window or a tab opens.
        private static int _watchTill = -1;
        /// <summary>
        /// A running average of frame length in ms, each frame moving it 5% of the way: at 10 ms, a
        /// 30 ms frame makes it 11.
        /// </summary>
        private static float _usual;
        private static string _watchWhat;
        private static float _watchWorst;
        private static int _seenTab = -1;
        private static bool _wasShown;
        // The first few window opens are logged whatever they cost; later ones only when slow.
        private static int _opensLogged;

        // The first frames of a window and of every tab, against the usual frame: logged when the
        // slowest of them is well over the usual one.
        private static void FirstFrames()
        {
            float millis = Time.unscaledDeltaTime * 1000;
            // While a watch is on, _usual is not updated, so the frames being judged never raise
            // the bar they are judged against.
            if (_watchTill >= 0)
            {
                if (millis > _watchWorst) _watchWorst = millis;
                if (Time.frameCount >= _watchTill)
                {
                    float usual = _usual;
                    // Logged when the slowest is over 25 ms and over three usual frames: at a
                    // usual 8 ms the bar is 25 ms, at 12 ms it is 36 ms. Until three window opens
                    // have been logged, tab opens are logged whatever they cost as well.
                    if ((_watchWorst > Mathf.Max(25.0f, usual * 3)) || _opensLogged < 3)
                    {
                        if (_watchWhat == "window opened") _opensLogged++;
                        HostPlugin.Journal.LogInfo("[perf] " + _watchWhat + ": slowest of the first frames " + _watchWorst.ToString("0.0") + " ms (usual " + usual.ToString("0.0") + " ms)");
                    }
                    _watchTill = -1;
                }
            }
            else _usual = _usual <= 0 ? millis : _usual + (millis - _usual) * 0.05f;

            bool shown = Deck.Shown;
            int tab = Ui.Window.TabIndex;
            // A tab change counts only while the window stays shown, after a first tab has been
            // seen, and with an index inside Pages.
            if (shown && !_wasShown) Watch("window opened");
            else if (shown && tab != _seenTab && _seenTab >= 0 && tab >= 0 && tab < Ui.Window.Pages.Length) Watch("tab " + Ui.Window.Pages[tab].Name + " opened");
            _wasShown = shown;
            _seenTab = tab;
        }

        private static void Watch(string what)
        {
            _watchWhat = what;
            _watchWorst = 0;
            // Called at the end of frame N, this weighs frames N+1 and N+2 and reports in N+2.
            _watchTill = Time.frameCount + 2;
        }

        private static void Frame()
        {
            FirstFrames();
            CountStep();
            _worst = Mathf.Max(_worst, Time.unscaledDeltaTime);
            if (Time.unscaledTime < _reportAt) return;
            // Counted from now, so after a long stall the next line is a full stretch away instead
            // of coming at once.
            _reportAt = Time.unscaledTime + Every;
            string line = Line();
            if (line.Length >= 1) HostPlugin.Journal.LogInfo("[perf]" + line);
            // A slow stretch inside a level gets what is in the level counted.
            if (_stages && _frames >= 10) MaybeCount(1000.0 / System.Math.Max(0.001, _frameTicks * Milli / _frames));
            // Opened, _frameOpened and OursEver are kept, so the frame under way carries on into
            // the next stretch.
            Restart();
        }

        private static void Restart()
        {
            System.Array.Clear(Spent, 0, Spent.Length);
            Ours.Clear();
            _frameTicks = 0;
            _oursTicks = 0;
            _frames = 0;
            _drawFrames = 0;
            _worst = 0;
            _batchSum = _passSum = _casterSum = _triangleSum = 0;
        }

        private static readonly string[] LayerNames = { "other", "window", "header and tabs", "cards", "buttons", "switches", "text" };
        /// <summary>
        /// Same length and order as LayerNames; Ui.Draw.Handed is read at the same indexes, so it
        /// needs at least seven entries.
        /// </summary>
        private static readonly long[] HandedBefore = new long[7];

        // For the stretch since the last line: how many shapes the window drew a frame, by kind, and
        // how many were out of view and left out.
        private static void WindowShare(System.Text.StringBuilder text)
        {
            // The window's counters are running totals; the stretch's share is the difference from
            // where they stood at the last line.
            long frames = Ui.Draw.Frames - _framesBefore;
            if (frames >= 1)
            {
                long shapes = 0;
                for (int i = 0; i < HandedBefore.Length; i++) shapes += Ui.Draw.Handed[i] - HandedBefore[i];
                text.Append(" Window open " + frames + " frame(s): " + ((double) shapes / frames).ToString("0") + " shapes a frame (");
                bool first = true;
                for (int i = 0; i < HandedBefore.Length; i++)
                {
                    double each = (double) (Ui.Draw.Handed[i] - HandedBefore[i]) / frames;
                    // Kinds under half a shape a frame are left out, as they would print as 0.
                    if (each < 0.5) continue;
                    if (!first) text.Append(", ");
                    text.Append(LayerNames[i] + " " + each.ToString("0"));
                    first = false;
                }
                text.Append("), " + ((double) (Ui.Draw.Skipped - _skippedBefore) / frames).ToString("0") + " out of view left out.");
            }
            // The baselines move on even after a stretch with no window frames, so the next
            // stretch counts from here.
            for (int i = 0; i < HandedBefore.Length; i++) HandedBefore[i] = Ui.Draw.Handed[i];
            _skippedBefore = Ui.Draw.Skipped;
            _framesBefore = Ui.Draw.Frames;
        }

        // Where the window's draw counters stood at the last line.
        private static long _skippedBefore;
        private static long _framesBefore;

        // A line only when there is one to tell: too few frames measured give none.
        private static string Line()
        {
            try
            {
                if (!_stages || _frames < 10) return string.Empty;
                // Average frame in ms: with a 10 MHz clock, 50,000,000 ticks over 1,000 frames
                // give 5 ms, or 200 fps.
                double frame = _frameTicks * Milli / _frames;
                System.Text.StringBuilder text = new System.Text.StringBuilder();
                text.Append(" fps " + (1000.0 / System.Math.Max(0.001, frame)).ToString("0") + ", slowest frame " + (_worst * 1000).ToString("0") + " ms.");
                text.Append(" Frame (" + frame.ToString("0.0") + " ms): ");
                double inStages = 0;
                System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>(Stages.Length);
                foreach (int stage in System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.Range(0, Stages.Length), v => Spent[v]))
                {
                    double spent = Spent[stage] * Milli / _frames;
                    inStages += spent;
                    // Stages under 0.05 ms a frame are left out of the text but still count toward
                    // inStages.
                    if (spent >= 0.05) parts.Add(Names[stage] + " " + spent.ToString("0.0") + " ms");
                }
                text.Append(string.Join(", ", parts));
                // Time in a frame spent outside every wrapped stage, such as in stages not found;
                // shown only from 0.1 ms.
                double between = frame - inStages;
                if (between >= 0.1) text.Append(", between stages " + between.ToString("0.0") + " ms");
                text.Append(". This mod " + (_oursTicks * Milli / _frames).ToString("0.00") + " ms");
                string top = string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(Ours, pair => pair.Value), 3), pair => pair.Key + " " + (pair.Value * Milli / _frames).ToString("0.00") + " ms"));
                if (top.Length >= 1) text.Append(" (" + top + ")");
                text.Append('.');
                if (_drawFrames >= 1) text.Append(" Per frame: " + (_batchSum / _drawFrames).ToString("0") + " batches, " + (_passSum / _drawFrames).ToString("0") + " set-pass calls, " + (_casterSum / _drawFrames).ToString("0") + " shadow casters, " + (_triangleSum / _drawFrames / 1000.0).ToString("0") + "k triangles.");
                WindowShare(text);
                return text.ToString();
            }
            catch (System.Exception)
            {
                // Any failure gives no line for this stretch; Frame still restarts the totals, and
                // the window's baselines stay where they were.
                return string.Empty;
            }
        }

        // Once per level, when a stretch in it was slow: what is in the level is counted, a piece a
        // frame, and written out as one line.
        private static void MaybeCount(double fps)
        {
            // Only one count runs at a time.
            if (_countStep >= 0 || fps <= 0 || fps >= SlowFps) return;
            if (!Game.World.RunLevel || !Game.World.LevelReady) return;
            LevelGenerator generator = LevelGenerator.Instance;
            // Compared as references, so a level is counted at most once, and a new LevelGenerator
            // object counts as a new level.
            if (generator == null || (object) generator == (object) _countedIn) return;
            _countedIn = generator;
            _countStep = 0;
            _countLongest = _countTotal = 0;
            _countOut.Length = 0;
            _countOut.Append(" slow level " + LevelName() + ": " + fps.ToString("0") + " fps over 30 s. In the level:");
        }

        // Which piece of the count runs next (-1: none), the level it counts, and what the pieces cost.
        private static int _countStep = -1;
        private static LevelGenerator _countedIn;
        private static long _countLongest;
        private static long _countTotal;
        private static readonly System.Text.StringBuilder _countOut = new System.Text.StringBuilder(512);

        private static void CountStep()
        {
            // One piece a frame. A stop at any point drops the partial text but leaves _countedIn
            // set, so that level is not counted again.
            if (_countStep < 0) return;
            // The level ended or changed: the count stops.
            if (!Game.World.RunLevel || (object) LevelGenerator.Instance != (object) _countedIn) { _countStep = -1; return; }
            long started = Stopwatch.GetTimestamp();
            try
            {
                // Steps 0 to 4 each walk one kind of object; step 5 takes the rest and is the
                // last.
                switch (_countStep)
                {
                    case 0: CountBodies(); break;
                    case 1: CountParticles(); break;
                    case 2: CountLights(); break;
                    case 3: CountSounds(); break;
                    case 4: CountRenderers(); break;
                    default: CountRest(); break;
                }
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[perf] slow level count: " + ex.Message); _countStep = -1; return; }
            // Only the pieces' own time is counted, not the frames between them.
            long took = Stopwatch.GetTimestamp() - started;
            _countTotal += took;
            if (took > _countLongest) _countLongest = took;
            // Counted up before the test, so the line is written after step 5: six pieces over six
            // frames.
            if ((_countStep += 1) <= 5) return;
            _countOut.Append(" Counting took " + (_countTotal * Milli).ToString("0.0") + " ms over 6 frames (longest " + (_countLongest * Milli).ToString("0.0") + " ms).");
            HostPlugin.Journal.LogInfo("[perf]" + _countOut);
            _countStep = -1;
        }

        private static string LevelName()
        {
            try
            {
                Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
                return level != null ? level.name : "?";
            }
            catch (System.Exception) { return "?"; }
        }

        // One piece each: the physics bodies, how many of them are awake or kinematic, the particles
        // playing now, the lights on and what they cast. Each is one walk of what is in the scene.
        private static void CountBodies()
        {
            int all = 0, awake = 0, kinematic = 0;
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                // Unity's null test is true for an object already destroyed.
                if (body == null) continue;
                all++;
                // A kinematic body is never also counted as awake.
                if (body.isKinematic) kinematic++;
                else if (!body.IsSleeping()) awake++;
            }
            _countOut.Append(" " + all + " physics bodies (" + awake + " awake, " + kinematic + " kinematic),");
        }

        private static void CountParticles()
        {
            int systems = 0, particles = 0;
            foreach (ParticleSystem particle in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (particle == null || !particle.isPlaying) continue;
                systems++;
                particles += particle.particleCount;
            }
            _countOut.Append(" " + systems + " particle systems playing (" + particles + " particles),");
        }

        // The lights on now, and of those how many cast shadows.
        private static void CountLights()
        {
            int lights = 0, casting = 0;
            foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light == null || !light.isActiveAndEnabled) continue;
                lights++;
                if (light.shadows != LightShadows.None) casting++;
            }
            _countOut.Append(" " + lights + " lights on (" + casting + " casting shadows),");
        }

        private static void CountSounds()
        {
            int sounds = 0;
            foreach (AudioSource source in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (source != null && source.isPlaying) sounds++;
            }
            _countOut.Append(" " + sounds + " sounds playing,");
        }

        // The renderers switched on, and of those how many some camera sees now.
        private static void CountRenderers()
        {
            int onScreen = 0, on = 0;
            foreach (Renderer renderer in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (renderer == null || !renderer.enabled) continue;
                on++;
                if (renderer.isVisible) onScreen++;
            }
            _countOut.Append(" " + on + " renderers switched on (" + onScreen + " seen by a camera),");
        }

        private static void CountRest()
        {
            int enemies = 0, players = 0;
            // A failed lookup leaves its count at 0, and the line still goes out.
            try
            {
                EnemyDirector director = EnemyDirector.instance;
                if (director != null && director.enemiesSpawned != null) enemies = director.enemiesSpawned.Count;
                GameDirector game = GameDirector.instance;
                if (game != null && game.PlayerList != null) players = game.PlayerList.Count;
            }
            catch (System.Exception) { }
            _countOut.Append(" " + enemies + " enemies, " + players + " players.");
            // The physics step and the engine's quality level, then the game's own graphics settings.
            _countOut.Append(" Physics step " + Time.fixedDeltaTime.ToString("0.000") + " s, " + Physics.defaultSolverIterations + " solver passes, quality level " + QualitySettings.GetQualityLevel() + '.');
            DataDirector data = DataDirector.instance;
            // Without DataDirector the line ends after the quality level.
            if (data == null) return;
            _countOut.Append(" Graphics settings of the game: light distance " + data.SettingValueFetch(DataDirector.Setting.LightsDistance)
                + ", shadow quality " + data.SettingValueFetch(DataDirector.Setting.ShadowQuality)
                + ", shadow distance " + data.SettingValueFetch(DataDirector.Setting.ShadowDistance)
                + ", render size " + data.SettingValueFetch(DataDirector.Setting.RenderSize)
                + ", max fps " + data.SettingValueFetch(DataDirector.Setting.FramerateLimit)
                + ", vsync " + data.SettingValueFetch(DataDirector.Setting.RenderVSync)
                + " (engine: vSyncCount " + QualitySettings.vSyncCount + ", target " + Application.targetFrameRate + " fps, screen " + Screen.width + "x" + Screen.height + ").");
        }

        // Below this many frames a second, a stretch in a level counts as slow.
        private const double SlowFps = 100;
    }
}
