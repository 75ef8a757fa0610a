using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AllInOneHost.Features
{
    // Players flagged by the checks stay listed here, also after they have
    // left, so they can be read later.
    //
    // This is a log, not a verdict. A guard misfiring looks exactly like a
    // hack from the other end, and the number proves nothing either way.
    internal static class Flags
    {
        internal sealed class Line
        {
            internal string Id = "";
            internal string Name = "";
            internal string What = "";
            internal int Times = 1;
            internal float Seen;
        }

        internal static readonly List<Line> Lines = new List<Line>();
        // The newest one, for the caption.
        internal static string Newest = "";
        internal static float NewestAt = -100f;
        private static readonly Dictionary<string, float> Spared =
            new Dictionary<string, float>();

        // A grace period for someone who just joined, until the given number
        // of seconds has passed.
        internal static void Excuse(PlayerAvatar who, float seconds)
        {
            var id = Game.World.Id(who);
            if (string.IsNullOrEmpty(id)) return;
            // Negative times count as zero, and a second call replaces the earlier deadline. Wipe
            // leaves these entries in place.
            Spared[id] = Time.unscaledTime + Mathf.Max(0f, seconds);
        }
        internal static bool Excused(string id)
        {
            return !string.IsNullOrEmpty(id)
                   && Spared.TryGetValue(id, out var until)
                   && Time.unscaledTime < until;
        }

        internal static void Wipe()
        {
            Lines.Clear();
            // Clearing Named means mods already reported are reported again on a later pass.
            Named.Clear();
            Newest = "";
        }

        // One line per name and first word, so a sticking magnet is one
        // entry with a count, not eight.
        private static string FirstWord(string s)
        {
            var at = (s ?? "").IndexOf(' ');
            // Null counts as empty, and text without a space is its own first word.
            return at < 0 ? (s ?? "") : s.Substring(0, at);
        }
        private static void Write(string id, string name, string what)
        {
            // Every line Look writes starts with "runs", so all flagged mods of one player fold
            // into one line that shows the latest.
            var family = FirstWord(what);
            foreach (var line in Lines)
            {
                // A repeat only bumps the count, time and text. It is not logged again and does
                // not reach the caption.
                if (line.Id != id || FirstWord(line.What) != family) continue;
                line.Times++;
                line.Seen = Time.unscaledTime;
                line.What = what;
                return;
            }
            Lines.Add(new Line { Id = id, Name = name, What = what,
                                 Seen = Time.unscaledTime });
            while (Lines.Count > 60) Lines.RemoveAt(0);
            HostPlugin.Journal.LogInfo("[flags] " + name + " - " + what);
            // The caption only opens when notifications are switched on.
            if (Opt.Team.AntiCheatNotify.Value)
            {
                Newest = name + ": " + what;
                NewestAt = Time.unscaledTime;
                Ui.Kit.SayRaw(Newest);
            }
        }

        // Your own words, comma separated, read fresh each pass so an edit
        // lands straight away.
        internal static List<string> Words()
        {
            var words = new List<string>();
            foreach (var raw in (Opt.Team.MarkWords.Value ?? "").Split(','))
            {
                var word = raw.Trim();
                // Duplicates are dropped case-sensitively. Empty pieces, as from ",,", are
                // skipped.
                if (word.Length > 0 && !words.Contains(word)) words.Add(word);
            }
            return words;
        }

        // Mods already flagged, per player, so each is reported once.
        private static readonly Dictionary<string, HashSet<string>> Named =
            new Dictionary<string, HashSet<string>>();
        private static float _lookAt;
        internal static void Look()
        {
            // Checked once a second at most. A mod list only changes when
            // somebody joins and sends one.
            if (Time.unscaledTime - _lookAt < 1f) return;
            // Stamped before the try, so even a failing pass waits a second before the next.
            _lookAt = Time.unscaledTime;
            try
            {
                if (!Opt.Team.AntiCheat.Value || !Game.World.Host
                                              || !Game.World.LevelReady) return;
                var words = Words();
                if (words.Count < 1) return;
                foreach (var person in ModList.Everyone())
                {
                    if (person == null || person.Me || !person.RunsUs) continue;
                    // A mod keeps one flag however many times the list is sent.
                    if (!Named.TryGetValue(person.Id, out var seen))
                    {
                        seen = new HashSet<string>();
                        Named[person.Id] = seen;
                    }
                    foreach (var mod in person.Mods)
                    {
                        var called = mod.Name ?? "";
                        // Only matching names are remembered. A mod that matched nothing is
                        // checked again each pass, so a word added later can still catch it.
                        if (called.Length == 0 || seen.Contains(called)) continue;
                        var hit = false;
                        foreach (var word in words)
                        {
                            // Case-insensitive substring match anywhere in the mod name.
                            if (called.IndexOf(word, StringComparison.OrdinalIgnoreCase)
                                >= 0) { hit = true; break; }
                        }
                        if (!hit) continue;
                        seen.Add(called);
                        Write(person.Id, person.Name, "runs the mod '" + called + "'");
                    }
                }
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[flags] " + ex.Message);
            }
        }
    }
}
