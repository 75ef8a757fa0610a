using System;
using AllInOneHost.Game;
using AllInOneHost.Ui;

namespace AllInOneHost.Features
{
    /// <summary>
    /// Registers the add-on's recurring jobs with Hub under their shown names.
    /// </summary>
    internal static class Rounds
    {
        private static float _godNext;
        private static float _padNext;
        internal static void Attach()
        {
            Hub.Join("Network table", AllInOneHost.Net.Link.Pump);
            Hub.Join("Mod lists", ModList.Keep);
            Hub.Join("Lobby watch", Watchman.Frame);
            Hub.Join("Flag words", Flags.Look);
            Hub.Join("Bans", Bans.Sweep);
            Hub.Join("God mode", GodBeat);
            Hub.Join("Haul top-up", PadBeat);
            Hub.Join("Teleports", null, null, Haul.Pressed);
            Hub.Join("Settings file", () => Opt.Flush(false));
        }

        /// <summary>Keeps god mode up every frame and runs the full god mode
        /// round four times a second.</summary>
        private static void GodBeat()
        {
            // These two run every frame. Only the full round below is throttled.
            Deeds.KeepGodFlag();
            Deeds.LoopRound();
            // Unscaled time keeps the beat going when the game's time scale is slowed or zero.
            var now = UnityEngine.Time.unscaledTime;
            if (now < _godNext)
            {
                return;
            }
            // The next beat is counted from now, so beats missed during a stall are not run in a
            // burst.
            _godNext = now + 0.25f;
            Deeds.GodRound();
        }

        /// <summary>The pads' top-up loop, on its own beat of four times a second.</summary>
        private static void PadBeat()
        {
            var now = UnityEngine.Time.unscaledTime;
            if (now < _padNext)
            {
                return;
            }
            // Counted from now, like the god mode beat, so missed beats are not caught up.
            _padNext = now + 0.25f;
            Pads.TopUpRound();
        }
    }
}
