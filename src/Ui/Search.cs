using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Ui
{
    /// <summary>
    /// The search. Every control the panel draws is read into a list of
    /// words with the tab, sub-tab and card that lead to it, in the order
    /// they are drawn. Opening one marks it with a line that fades in and
    /// out again.
    /// </summary>
    internal static class Search
    {
        /// <summary>
        /// One entry per caption met while indexing. Tab and Sub lead to the page that drew it, and
        /// Card and CardKey to the filter card that was open.
        /// </summary>
        internal struct Entry
        {
            internal int Tab;
            internal int Sub;
            internal string Card;    // filter card, or null
            internal string Label;   // the caption
            internal string Key;     // a stored value, or null
            internal string CardKey; // the stored value of the filter card it stands in, or null
        }

        /// <summary>
        /// Filled only by Rebuild, in drawing order; Find keeps that order.
        /// </summary>
        internal static readonly List<Entry> Entries = new List<Entry>();
        // null while nothing is being sought.
        internal static string Card;
        /// <summary>
        /// Rebuild resets Card, Group and CardKey to null before each sub-tab, so nothing set on
        /// one page carries over to the next.
        /// </summary>
        internal static string Group;
        internal static string CardKey;
        internal static string Seeking;
        internal static float SeekStarted = -100f;
        /// <summary>
        /// NaN until Mark first draws the line for the current search.
        /// </summary>
        internal static float FoundY = float.NaN;
        private static int builtForLanguage = -1;
        private static float builtAt = -100f;

        // The tab this walk is going through.
        internal static int Tab, Sub;

        internal static void Add(string label, string key = null)
        {
            // Empty or null captions are never indexed, so Find can read Label without a null
            // check.
            if (string.IsNullOrEmpty(label)) return;
            Entries.Add(new Entry { Tab = Tab, Sub = Sub, Card = Card, Label = label, Key = key, CardKey = CardKey });
        }

        /// <summary>
        /// The first entry that stands for a stored value, if there is one.
        /// </summary>
        internal static bool ByKey(string key, out Entry found)
        {
            // A null key never matches, even when null is asked for. The first entry in drawing
            // order wins.
            foreach (Entry entry in Entries) if (entry.Key != null && entry.Key == key) { found = entry; return true; }
            found = new Entry();
            return false;
        }

        /// <summary>
        /// Draws the line around the control being sought. It fades in, stays,
        /// and fades away after a moment; the first place it is drawn is kept
        /// in <see cref="FoundY"/>.
        /// </summary>
        internal static void Mark(string label, Rect area)
        {
            // Every control drawn with the sought caption is marked. FoundY keeps only the first
            // one's position.
            if (Seeking == null || label != Seeking) return;
            float age = Motion.Now - SeekStarted;
            // After 2.6 seconds the search ends, and later frames draw nothing.
            if (age > 2.6f) { Seeking = null; return; }
            if (float.IsNaN(FoundY)) FoundY = area.y;
            // Fade rises from 0 to 1 over 0.3 s, holds until 1.8 s and reaches 0 at 2.6 s. At 2.2
            // s it is 1 - 0.4/0.8 = 0.5.
            float fade = age < 0.3f ? age / 0.3f : 1f - Mathf.Clamp01((age - 1.8f) / 0.8f);
            Draw.Line(Draw.Grow(area, Kit.U(3f)), Palette.Fade(Palette.B, 0.9f * fade), Mathf.Max(1f, Kit.U(1.5f)), Kit.U(10f));
        }

        /// <summary>
        /// Fills the list, unless it was filled for this language less than
        /// three seconds ago. Every page is asked to draw itself while
        /// <see cref="Kit.Indexing"/> is set, so that each control adds its
        /// caption instead.
        /// </summary>
        internal static void Rebuild(Action<int, int> walk, int tabs, Func<int, int> subCount)
        {
            // The list is reused only when the language matches, the last fill is under three
            // seconds old and it found something. An empty list is always refilled.
            if (builtForLanguage == Tr.Language && Motion.Now - builtAt < 3f && Entries.Count > 0) return;
            Entries.Clear();
            // The previous flag is restored in finally, even when subCount throws.
            bool was = Kit.Indexing;
            Kit.Indexing = true;
            try
            {
                for (int tab = 0; tab < tabs; tab++)
                {
                    // A tab with no sub-tabs, or a count of zero or less, is walked once as sub 0.
                    int subs = Math.Max(1, subCount(tab));
                    for (int sub = 0; sub < subs; sub++)
                    {
                        Tab = tab; Sub = sub; Card = null; Group = null; CardKey = null;
                        // A page that throws is logged and skipped, so the other pages still get
                        // indexed. Entries it added before throwing stay.
                        try { walk(tab, sub); }
                        catch (Exception e) { HostPlugin.Journal.LogDebug("search walk " + tab + "/" + sub + ": " + e.Message); }
                    }
                }
            }
            finally { Kit.Indexing = was; }
            // Stamped after the walk, so the three seconds count from the end of a fill.
            builtForLanguage = Tr.Language;
            builtAt = Motion.Now;
        }

        /// <summary>
        /// Up to <paramref name="most"/> entries whose caption or card contains
        /// the text, in the order they were drawn.
        /// </summary>
        internal static List<Entry> Find(string text, int most)
        {
            var result = new List<Entry>();
            if (string.IsNullOrEmpty(text)) return result;
            // Only the ends are trimmed; inner spaces must match as typed.
            string needle = text.Trim();
            var seen = new HashSet<string>();
            foreach (Entry entry in Entries)
            {
                if (entry.Label.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0
                    && (entry.Card == null || (entry.Card.IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0))) continue;
                // Duplicates are judged by tab, sub, card and caption, not Key, so a control drawn
                // twice on one page appears once.
                string key = entry.Tab + "|" + entry.Sub + "|" + entry.Card + "|" + entry.Label;
                if (!seen.Add(key)) continue;
                result.Add(entry);
                // The check comes after the add, so a most of zero or less still returns one
                // match.
                if (result.Count >= most) break;
            }
            return result;
        }

        internal static void Go(Entry entry)
        {
            // Only the caption is kept; Mark matches controls by it alone.
            Seeking = entry.Label;
            SeekStarted = Motion.Now;
            // Reset so Mark records the position afresh for this search.
            FoundY = float.NaN;
        }
    }
}
