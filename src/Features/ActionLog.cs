using System;
using System.Collections.Generic;
using AllInOneHost.Game;
using BepInEx.Logging;

namespace AllInOneHost.Features
{
    /// <summary>
    /// A running record of what the host has done to the players - one line in the journal, and
    /// one line in a list of up to 60 entries the host can read back. Only the host records.
    /// </summary>
    internal static class ActionLog
    {
        /// <summary>
        /// One entry: the time, the text, and both joined for display.
        /// </summary>
        internal sealed class Line
        {
            internal string When = "";     // HH:mm:ss
            internal string Text = "";
            internal string Shown = "";    // time and text
        }

        internal static readonly List<Line> Lines = new List<Line>();
        /// <summary>
        /// Beyond 60 entries the oldest are dropped first.
        /// </summary>
        const int Most = 60;
        /// <summary>
        /// Goes up on every add and clear, so a reader can tell the list has changed.
        /// </summary>
        internal static int Stamp;

        internal static void Add(string text)
        {
            try
            {
                // Guests record nothing. If the host check fails, nothing is recorded either.
                if (!World.Host) { return; }
                if (string.IsNullOrEmpty(text)) { return; }
                // Local clock, 24-hour, invariant culture, so the format never depends on the
                // player's region.
                string when = System.DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                Lines.Add(new Line { When = when, Text = text, Shown = when + "   " + text });
                while (Lines.Count > Most) { Lines.RemoveAt(0); }
                Stamp++;
                HostPlugin.Journal.LogInfo("[player actions] " + text);
            }
            catch { }
        }

        internal static void Clear()
        {
            // Unlike Add, clearing does not check for the host.
            Lines.Clear();
            Stamp++;
        }

        /// <summary>The host's own name with "(host)" after it, or "The host" when there is no
        /// local player.</summary>
        internal static string HostName
        {
            get
            {
                var me = World.Me;
                return me != null ? World.Name(me) + " (host)" : "The host";
            }
        }
    }
}
