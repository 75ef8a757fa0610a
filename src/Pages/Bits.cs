using System;
using System.Collections.Generic;
using System.Globalization;
using AllInOneHost.Game;
using AllInOneHost.Ui;
using BepInEx.Configuration;
using UnityEngine;

// Small bricks the pages are made of: a one-line toggle bound to a
// config value, a number the user can type, a bar that stays readable.
// Nothing here knows about any one feature, so every page can reach for
// these the same way.
namespace AllInOneHost.Pages
{
    internal static class Bits
    {
        /// <summary>
        /// One key string per config entry, built on first use and kept for the rest of the run.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, string> Keys = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Text typed into number boxes, by key, kept across frames so a half-typed number is not
        /// replaced by the value on the next frame.
        /// </summary>
        private static readonly Dictionary<string, string> Typed = new Dictionary<string, string>();

        internal static bool Host => World.Host;

        // A config value keeps its row state under one key made from its
        // section and name, built once and remembered.
        internal static string KeyOf(ConfigEntryBase e)
        {
            string cached;
            if (Keys.TryGetValue(e, out cached)) return cached;
            // Two entries with the same section and key share one row state. Section "Carts", key
            // "Storage" gives "cfg.Carts.Storage".
            var made = "cfg." + e.Definition.Section + "." + e.Definition.Key;
            Keys[e] = made;
            return made;
        }

        /// <summary>
        /// An option row bound to a config value: the value is written back
        /// only when the row changes it.
        /// </summary>
        internal static bool Option(ConfigEntry<bool> e, string name, string about = null)
        {
            var on = Kit.Option(KeyOf(e), name, about, e.Value);
            // The entry is set only on a real change, not every frame the row is drawn.
            if (on != e.Value) e.Value = on;
            return on;
        }

        /// <summary>
        /// A slider row for a config value, showing the number in the given
        /// format while it moves.
        /// </summary>
        internal static float SlideRow(ConfigEntry<float> e, string label, float low, float high,
                                       float step, string shape)
        {
            var next = Kit.SlideRow(KeyOf(e), label, e.Value, low, high, step,
                v => v.ToString(shape, CultureInfo.InvariantCulture));
            // Mathf.Approximately keeps tiny float differences from the slider from counting as a
            // change.
            if (!Mathf.Approximately(next, e.Value)) e.Value = next;
            return next;
        }

        internal static int SlideRow(ConfigEntry<int> e, string label, int low, int high,
                                     Func<int, string> show = null)
        {
            var next = Kit.SlideRow(KeyOf(e), label, e.Value, low, high, show);
            if (next != e.Value) e.Value = next;
            return next;
        }

        internal static bool Flag(ConfigEntry<bool> e, string name, string about = null)
        {
            var on = Kit.Toggle(KeyOf(e), name, about, e.Value);
            if (on != e.Value) e.Value = on;
            return on;
        }

        /// <summary>The quiet tick box, for a short list of options.</summary>
        internal static bool Tick(ConfigEntry<bool> e, string label)
        {
            var on = Kit.Check(KeyOf(e), label, e.Value);
            if (on != e.Value) e.Value = on;
            return on;
        }

        /// <summary>A plain slider bound to a config value.</summary>
        internal static float Slide(ConfigEntry<float> e, string label, float low, float high,
                                    float step, string shape)
        {
            var next = Kit.Slider(KeyOf(e), label, e.Value, low, high, step,
                v => v.ToString(shape, CultureInfo.InvariantCulture));
            if (!Mathf.Approximately(next, e.Value)) e.Value = next;
            return next;
        }

        internal static int Slide(ConfigEntry<int> e, string label, int low, int high,
                                  Func<int, string> show = null)
        {
            var next = Kit.Slider(KeyOf(e), label, e.Value, low, high, show);
            if (next != e.Value) e.Value = next;
            return next;
        }

        internal static void KeyRow(ConfigEntry<KeyCode> e, string label)
        {
            var next = Kit.Key(KeyOf(e), label, e.Value);
            if (next != e.Value) e.Value = next;
        }

        /// <summary>
        /// A whole number the user can type. The typed text is kept between
        /// frames; a number typed out of range is pulled to the nearest
        /// allowed one, and text that is no number leaves the value as it was.
        /// </summary>
        internal static int Number(string key, int value, int low, int high, float width = 90f)
        {
            string text;
            // Only a box with no stored text starts from the value. Until Retype, a value changed
            // elsewhere does not show here.
            if (!Typed.TryGetValue(key, out text))
                text = value.ToString(CultureInfo.InvariantCulture);
            var shown = Kit.Field("num." + key, text, "", width);
            // Stored every frame, including empty text and text that is no number.
            Typed[key] = shown;
            if (int.TryParse(shown, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                return Mathf.Clamp(n, low, high);
            return value;
        }

        /// <summary>Forget the typed text, so the box shows the value again.</summary>
        internal static void Retype(string key)
        {
            Typed.Remove(key);
        }

        /// <summary>
        /// Shows a translated message, followed by an optional tail that is
        /// not translated.
        /// </summary>
        internal static void Tell(string text, string tail = null)
        {
            Kit.SayRaw(Tr.T(text) + (string.IsNullOrEmpty(tail) ? "" : " " + tail));
        }

        /// <summary>
        /// A game action's answer: the good message when it worked, otherwise
        /// the reason it failed, or a general one when there is none.
        /// </summary>
        internal static void Result(bool ok, string good, string tail = null)
        {
            if (ok) { Tell(good, tail); return; }
            // A null or empty Moves.Why falls back to the general reason.
            Kit.SayRaw(Tr.T("Failed:") + " " +
                       (string.IsNullOrEmpty(Moves.Why) ? Tr.T("not possible right now") : Moves.Why));
        }

        /// <summary>
        /// Shows a message only when there is one to show.
        /// </summary>
        internal static void Line(string text)
        {
            if (!string.IsNullOrEmpty(text)) Kit.SayRaw(text);
        }

        internal static void HostOnly()
        {
            Kit.Note("Only the host can change this.", Kit.Faint);
        }

        // A player's health, and a bar for it: the number saying how hurt
        // they are, the fill saying how much is left.
        internal static string HealthText(PlayerAvatar p)
        {
            if (World.Dead(p)) return Tr.T("DEAD");
            return World.HealthOf(p) + "/" + World.MaxHealthOf(p);
        }

        internal static Color HealthTint(PlayerAvatar p)
        {
            if (World.Dead(p)) return Kit.Bad;
            var hp = World.HealthOf(p);
            // Max(1, ...) keeps a zero max from making every health count look full. With max 100,
            // hp 25 or less is Bad, 26 to 50 Amber, 51 or more Good.
            var max = Mathf.Max(1, World.MaxHealthOf(p));
            if (hp * 4 <= max) return Kit.Bad;
            if (hp * 2 > max) return Kit.Good;
            return Kit.Amber;
        }

        internal static void Bar(string label, float part, Color tint)
        {
            // While Kit.Indexing is set, nothing is drawn and no row space is taken.
            if (Kit.Indexing) return;
            var row = Kit.Take(Ink.Line(Kit.U(11.5f)) + Kit.U(6f));
            var name = Kit.U(70f);
            Ink.Put(new Rect(row.x, row.y, name, row.height), Tr.T(label),
                Kit.U(11.5f), Kit.Soft, anchor: TextAnchor.MiddleLeft);
            var track = new Rect(row.x + name, row.y + row.height * 0.5f - Kit.U(3f),
                row.width - name, Kit.U(6f));
            Draw.Fill(track, Kit.Mist(new Color(1f, 1f, 1f, 0.10f)), Kit.U(3f));
            var fill = track.width * Mathf.Clamp01(part);
            // part is clamped to 0..1. A fill of half a unit or less is skipped, so an empty bar
            // shows only its track.
            if (fill > 0.5f) Draw.Fill(new Rect(track.x, track.y, fill, track.height), tint, Kit.U(3f));
        }

        /// <summary>
        /// 0 is the active extraction; 1 and up count extraction points from 1.
        /// </summary>
        internal static int PadPick;

        // The one extraction a pad row works on, by its place in the list;
        // 0 means whichever is active.
        internal static ExtractionPoint PickedPad => Deeds.PointNumbered(PadPick);

        internal static string PadText =>
            PadPick >= 1 ? Tr.T("Point") + " " + PadPick : Tr.T("the active extraction");

        // The active extraction, or any of them by its place.
        internal static void PadChips(string key)
        {
            var all = Places.Extractions();
            // One label more than there are extractions, with slot 0 for the active one.
            var labels = new string[all.Count + 1];
            labels[0] = "Active";
            for (var i = 0; i < all.Count; i++) labels[i + 1] = Tr.T("Point") + " " + (i + 1);
            // A pick past the end of a shorter list shows as the last point. PadPick then takes
            // whatever the choice row returns.
            var slot = Mathf.Clamp(PadPick, 0, all.Count);
            PadPick = Kit.Choice(key, labels, slot);
        }
    }
}
