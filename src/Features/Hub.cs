/*
 * Runs every registered feature part once per call of Tick, Gui or Key, in the order they joined,
 * and runs two separate lists of plain actions from Step and Late. Each call is timed in Stopwatch
 * ticks and charged to Guards.Meter under its title. An exception is caught per part or action,
 * counted, and logged only sparingly, so the remaining entries in the same pass still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace AllInOneHost.Features
{
    // The single place the plugin's per-frame, per-draw and per-key work happens.
    internal static class Hub
    {
        private static readonly List<IPart> Parts = new List<IPart>();

        internal static void Join(IPart part)
        {
            // The same part object is never added twice, so joining it again does not make it run
            // twice.
            if (part != null && !Parts.Contains(part)) Parts.Add(part);
        }

        // A part already written as a class wants no ceremony.
        internal static void Join(string title, Action frame,
                                  Action gui = null, Action<KeyCode> key = null)
        {
            // There is no duplicate check here, so calling this twice with the same title adds two
            // wrappers and the work runs twice per pass.
            Parts.Add(new Loose { Title = title, OnFrame = frame,
                                  OnGui = gui, OnKey = key });
        }

        /// <summary>
        /// The stage number picks the call in Run: 0 is Frame, 1 is Gui and 2 is Pressed. The key
        /// argument is only read at stage 2.
        /// </summary>
        internal static void Tick() { for (var i = 0; i < Parts.Count; i++) Run(Parts[i], 0, 0); }
        internal static void Gui()  { for (var i = 0; i < Parts.Count; i++) Run(Parts[i], 1, 0); }
        internal static void Key(KeyCode key) { for (var i = 0; i < Parts.Count; i++) Run(Parts[i], 2, key); }

        // What has to run on every fixed physics step.
        private static readonly List<Beat> PhysicsBeats = new List<Beat>();
        internal static void EveryStep(string title, Action work) { if (work != null) PhysicsBeats.Add(new Beat { Title = title, Work = work }); }
        internal static void Step()
        {
            Pulse(PhysicsBeats, "physics");
        }

        // What runs at the end of the frame.
        private static readonly List<Beat> LateBeats = new List<Beat>();
        internal static void FrameEnd(string title, Action work) { if (work != null) LateBeats.Add(new Beat { Title = title, Work = work }); }
        internal static void Late()
        {
            Pulse(LateBeats, "late");
        }

        private static void Pulse(List<Beat> beats, string stage)
        {
            for (var i = 0; i < beats.Count; i++)
            {
                var beat = beats[i];
                var began = Stopwatch.GetTimestamp();
                // Charge sits inside the try, so a call that throws is not metered.
                try { beat.Work(); Guards.Meter.Charge(beat.Title, Stopwatch.GetTimestamp() - began); }
                catch (Exception ex)
                {
                    beat.Slips++;
                    // Slips is raised before the test, so the actions that get logged are failures
                    // 1, 2, 3, 500, 1000 and so on.
                    if (beat.Slips <= 3 || beat.Slips % 500 == 0)
                        HostPlugin.Journal.LogWarning(beat.Title + " (" + stage + "): " + ex);
                }
            }
        }

        // A fault in one feature must not kill the rest, and must not scroll the
        // log every frame either. Three faults are reported; after that there is
        // a ping on every five hundredth.
        private static readonly Dictionary<IPart, int> Faults = new Dictionary<IPart, int>();
        private static string TitleOf(IPart part)
        {
            // Delegate wrappers report their given title, and class parts report their type name,
            // both in the meter and in the log.
            return part is Loose loose ? loose.Title : part.GetType().Name;
        }
        private static void Run(IPart part, int stage, KeyCode key)
        {
            var began = Stopwatch.GetTimestamp();
            try
            {
                if (stage == 0) part.Frame();
                else if (stage == 1) part.Gui();
                else part.Pressed(key);
                Guards.Meter.Charge(TitleOf(part), Stopwatch.GetTimestamp() - began);
            }
            catch (Exception ex)
            {
                Faults.TryGetValue(part, out var seen);
                Faults[part] = seen + 1;
                // Here seen is the count before this fault, so failures 1, 2 and 3 are logged, and
                // then failures 501, 1001 and so on.
                if (seen < 3 || seen % 500 == 0)
                    HostPlugin.Journal.LogWarning(TitleOf(part) + " ("
                        + (stage == 0 ? "frame" : stage == 1 ? "gui" : "key") + "): " + ex);
            }
        }

        private sealed class Loose : IPart
        {
            internal string Title;
            internal Action OnFrame;
            internal Action OnGui;
            internal Action<KeyCode> OnKey;
            /// <summary>
            /// Any delegate may be null, so a part registered with only a frame action does nothing
            /// during Gui or Key.
            /// </summary>
            public void Frame() { if (OnFrame != null) OnFrame(); }
            public void Gui() { if (OnGui != null) OnGui(); }
            public void Pressed(KeyCode key) { if (OnKey != null) OnKey(key); }
        }

        private sealed class Beat
        {
            internal string Title;
            internal Action Work;
            internal int Slips;
        }
    }
}
