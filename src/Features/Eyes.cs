using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Features
{
    // Cycles the game's own eye-material overrides on a timer, or holds one
    // fixed look.
    internal static class Eyes
    {
        private const string Off = "Off";
        // No beat is held shorter than this.
        private const float ShortestHold = 0.18f;
        // How long each override asks the game to keep the look.
        private const float LookLasts = 0.50f;
        // How often a fixed colour is renewed.
        private const float ColorBeat = 0.20f;
        private struct Beat
        {
            internal PlayerHealth.EyeOverrideState Shown;
            internal float Hold;
        }
        private static readonly Dictionary<string, PlayerHealth.EyeOverrideState[]> Cycles =
            new Dictionary<string, PlayerHealth.EyeOverrideState[]>
            {
                { "RedGreen", new[] { PlayerHealth.EyeOverrideState.Red,
                                      PlayerHealth.EyeOverrideState.Green } },
                { "LoveCeiling", new[] { PlayerHealth.EyeOverrideState.Love,
                                         PlayerHealth.EyeOverrideState.CeilingEye } },
                { "AllFour", new[] { PlayerHealth.EyeOverrideState.Red,
                                     PlayerHealth.EyeOverrideState.Green,
                                     PlayerHealth.EyeOverrideState.Love,
                                     PlayerHealth.EyeOverrideState.CeilingEye } }
            };
        // What is owed next, oldest first. Refilled a phrase at a time.
        private static readonly Queue<Beat> Score = new Queue<Beat>();
        private static PlayerHealth.EyeOverrideState _showing;
        private static float _changeAt;
        private static float _colorDue;

        private static string _lastCycle;
        private static bool _eyeFaultShown;

        internal static void Attach() { Hub.Join("Eyes", Frame); }

        // A cycle in progress owns the eyes. A chosen colour comes back the
        // moment the cycle is turned off, without anyone having to find it.
        internal static bool Cycling => Opt.Me.EyeCycle != null
                                        && Opt.Me.EyeCycle.Value != Off;
        internal static void PressCycle(string cycle)
        {
            // Pressing the cycle already running turns cycling off. Any other press switches to
            // that cycle.
            Opt.Me.EyeCycle.Value = Opt.Me.EyeCycle.Value == cycle
                ? Off : cycle;
        }
        internal static void PickColor(string look)
        {
            Opt.Me.EyeColor.Value = look;
            // Clearing the cycle is what lets the chosen colour show. While a cycle runs, the
            // colour is only stored.
            Opt.Me.EyeCycle.Value = Off;
        }
        internal static bool ColorShown(string look)
        {
            return !Cycling && Opt.Me.EyeColor.Value == look;
        }
        internal static bool CycleShown(string cycle)
        {
            return Opt.Me.EyeCycle.Value == cycle;
        }

        private static void Frame()
        {
            try
            {
                string cycle = Opt.Me.EyeCycle != null ? Opt.Me.EyeCycle.Value : Off;
                // _lastCycle starts null, so the first frame always restarts and logs.
                if (cycle != _lastCycle) Restart(cycle);
                // A cycle value that is neither Off nor a key of Cycles still counts as cycling,
                // so neither a cycle nor the colour is applied.
                if (Cycles.TryGetValue(cycle, out var looks)) PlayCycle(looks);
                else if (!Cycling) HoldColor();
            }
            catch (Exception ex)
            {
                // Only the first fault is logged. The flag is never cleared, so later faults of
                // any kind stay silent.
                if (_eyeFaultShown) return;
                _eyeFaultShown = true;
                HostPlugin.Journal.LogWarning("[eyes] " + ex.Message);
            }
        }
        /// <summary>
        /// _showing is kept, so the first phrase of a new cycle still avoids opening on the look
        /// last shown.
        /// </summary>
        private static void Restart(string cycle)
        {
            _lastCycle = cycle;
            Score.Clear();
            // Zero makes the next PlayCycle take a beat at once instead of finishing the old hold.
            _changeAt = 0f;
            HostPlugin.Journal.LogInfo("[eyes] eye cycle: "
                + (cycle == Off ? "off, the fixed Eye Color counts again"
                                : cycle));
        }

        private static PlayerHealth OwnHealth()
        {
            var me = AllInOneHost.Game.World.Me;
            return me != null ? me.playerHealth : null;
        }

        // Holds the one fixed eye, renewed every beat.
        private static void HoldColor()
        {
            var now = Time.unscaledTime;
            // Renewing every 0.2 s with a 0.5 s override leaves about 0.3 s of overlap, so the
            // look does not lapse between renewals.
            if (now < _colorDue) return;
            _colorDue = now + ColorBeat;
            var name = Opt.Me.EyeColor != null ? Opt.Me.EyeColor.Value : null;
            // Empty and "None" mean no fixed look. A name that does not parse as an
            // EyeOverrideState is skipped quietly below.
            if (string.IsNullOrEmpty(name) || name == "None") return;
            var health = OwnHealth();
            if (health == null) return;
            if (!Enum.TryParse(name, out PlayerHealth.EyeOverrideState state)) return;
            health.EyeMaterialOverride(state, LookLasts);
        }

        private static void PlayCycle(PlayerHealth.EyeOverrideState[] looks)
        {
            var health = OwnHealth();
            // Without own health no beat is consumed, so the score waits instead of running on.
            if (health == null) return;
            var now = Time.unscaledTime;
            if (now >= _changeAt)
            {
                // A phrase is written only when the queue is empty, so each phrase plays to its
                // end unless Restart clears it.
                if (Score.Count == 0) WritePhrase(looks);
                var beat = Score.Dequeue();
                _showing = beat.Shown;
                _changeAt = now + beat.Hold;
            }
            // Renewed every frame for 0.5 s, so a hold longer than that keeps the look until the
            // next beat.
            health.EyeMaterialOverride(_showing, LookLasts);
        }

        private static float Between(float low, float high)
        {
            return UnityEngine.Random.Range(low, high);
        }
        private static void Push(PlayerHealth.EyeOverrideState shown, float hold)
        {
            // Every hold is raised to at least 0.18 s.
            Score.Enqueue(new Beat
                { Shown = shown, Hold = Mathf.Max(hold, ShortestHold) });
        }
        // A real phrase with a shape to it, in one of a handful of forms,
        // rather than a fresh colour every time. Still random, but a thing
        // you can catch the rhythm of instead of a strobe. The last look of
        // the last phrase is not allowed to be asked for again straight away.
        private static void WritePhrase(PlayerHealth.EyeOverrideState[] looks)
        {
            var line = new List<PlayerHealth.EyeOverrideState>(looks);
            // Fisher–Yates shuffle. The integer Range excludes its upper bound, hence i + 1.
            for (var i = line.Count - 1; i > 0; i--)
            {
                var j = UnityEngine.Random.Range(0, i + 1);
                var swap = line[i]; line[i] = line[j]; line[j] = swap;
            }
            // Swapping the first two keeps a phrase from opening on the look just shown.
            if (line.Count > 1 && line[0] == _showing)
            {
                line[0] = line[1]; line[1] = _showing;
            }
            // Integer Range gives 0 to 3, so there are four equally likely shapes.
            var shape = UnityEngine.Random.Range(0, 4);
            if (shape == 0)
            {
                foreach (var eye in line) Push(eye, Between(0.7f, 1.2f));
            }
            else if (shape == 1)
            {
                // Two quick passes. With three looks this is six beats of 0.45 s, 2.7 s in all.
                for (var loop = 0; loop < 2; loop++)
                    foreach (var eye in line) Push(eye, 0.45f);
            }
            else if (shape == 2)
            {
                // Needs at least two looks, and every entry in Cycles has two or more. Three
                // flicks of 0.18 s per look, then a 0.6 s rest: 1.68 s.
                for (var flick = 0; flick < 3; flick++)
                {
                    Push(line[0], ShortestHold);
                    Push(line[1], ShortestHold);
                }
                Push(line[0], 0.6f);
            }
            else
            {
                foreach (var eye in line) Push(eye, Between(0.25f, 0.8f));
            }
        }
    }
}
