using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Ui;

/// <summary>
/// Draws words, in a font taken from the game once one of its dynamic fonts is loaded, and in
/// the engine's built-in GUI font until then.
/// </summary>
internal static class Ink
{
    // The game's fonts looked for, most wanted first; only a dynamic one is taken, since that
    // kind can be drawn at any size.
    private static readonly string[] Wanted = ["LiberationSans", "NotoSans", "Teko"];
    private static Font face;
    private static float nextLook;
    private static readonly Dictionary<int, GUIStyle> Styles = new();
    private static readonly GUIContent Scratch = new();

    // Looked for again every few seconds until one of the game's fonts is found.
    internal static Font Face => face;
    internal static void Prepare()
    {
        // A font once found is kept and never looked for again.
        if (face != null) return;
        // Unscaled time, so the wait keeps running while the game's time scale is 0.
        if (Time.unscaledTime < nextLook) return;
        nextLook = Time.unscaledTime + 4f;
        var all = Resources.FindObjectsOfTypeAll<Font>();
        // Wanted is the outer loop, so its order decides between fonts, not the order they are
        // returned in.
        foreach (var wanted in Wanted)
        {
            foreach (var f in all)
            {
                if (f == null || !f.dynamic) continue;
                if (!f.name.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)) continue;
                face = f;
                break;
            }
            if (face != null) break;
        }

        // The fonts that are loaded are logged once, so a log shows which one the window's
        // rows are drawn in.
        if (!reported)
        {
            var names = new List<string>();
            foreach (var f in all) if (f != null) names.Add(f.name + (f.dynamic ? "" : " (static)"));
            HostPlugin.Journal.LogInfo("Fonts the game has loaded: " + string.Join(", ", names.ToArray()));
            reported = true;
        }

        // Styles is emptied so every size built with the engine font is rebuilt with the game
        // font. This message shows once, as later calls return at the top. The warning repeats at
        // each 4-second look until a font turns up.
        if (face != null) { HostPlugin.Journal.LogInfo("Window font: " + face.name + " (from the game). Faces: " + string.Join(", ", face.fontNames ?? new string[0])); Styles.Clear(); }
        else HostPlugin.Journal.LogWarning("No game font is reachable yet; the window uses the engine's built-in GUI font for now and keeps looking.");
    }
    private static bool reported;

    private static GUIStyle Pick(float size, bool bold, bool wrap)
    {
        // Rounded and held at 6 or more: 13.6 becomes 14, and 3 becomes 6.
        int s = Mathf.Max(6, Mathf.RoundToInt(size));
        // Bold and wrap take the lowest two bits, so each combination has its own key. Size 14,
        // bold, no wrap gives 58.
        int key = s * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        if (!Styles.TryGetValue(key, out var style) || style == null)
        {
            style = new GUIStyle
            {
                font = face, fontSize = s, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = wrap,
                richText = false, clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0),
            };
            Styles[key] = style;
        }
        return style;
    }

    internal static void Put(Rect r, string text, float size, Color colour, bool bold = false, TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false)
    {
        if (!Draw.Painting || string.IsNullOrEmpty(text) || colour.a <= 0.003f) return;
        // Text well outside the visible area is skipped, the same cull the controls
        // themselves get.
        var clip = Kit.View;
        float beyond = 48f + r.height;
        if (r.yMax + beyond < clip.yMin || r.y - beyond > clip.yMax) { Draw.Skipped++; return; }
        Draw.Handed[(int)Draw.Layer.Text]++;
        if (Kit.OnLight && !Keep) colour = OnPaper(colour);
        var style = Pick(size, bold, wrap);
        // The cached style is shared by every text of that size, so alignment and colour are set
        // again on each call.
        style.alignment = anchor;
        style.normal.textColor = colour;
        Scratch.text = text;
        style.Draw(r, Scratch, false, false, false, false);
    }

    // Only ever called with the handful of colours the window is drawn in, so a small cache
    // of how each of them stands on the paper is kept across frames.
    private static readonly Dictionary<int, Color> Paperized = new();

    // On the light paper a pale, nearly grey colour becomes the paper's ink, its opacity
    // rounded up; any other colour is made more opaque and darkened step by step until it
    // reads against the darkest paper.
    private static readonly Color DarkestPaper = new(0xE7 / 255f, 0x7A / 255f, 0xD5 / 255f, 1f);
    internal static bool Keep;

    internal static Color OnPaper(Color c)
    {
        var part = (Color32)c;
        // One byte per channel, so colours closer than 1/255 share an entry.
        int key = part.r << 24 | part.g << 16 | part.b << 8 | part.a;
        if (Paperized.TryGetValue(key, out var got)) return got;
        if (Paperized.Count > 1024) Paperized.Clear();
        Color.RGBToHSV(c, out _, out float saturation, out float lightness);
        if (saturation < 0.15f && lightness > 0.6f)
        {
            got = Kit.PaperInk;
            // Opacity 0.8 becomes 1, 0.6 becomes 0.8, 0.4 becomes 0.75 and 0.2 becomes 0.375.
            got.a = c.a >= 0.7f ? 1f : c.a >= 0.5f ? 0.8f : 0.75f * Mathf.Min(1f, c.a / 0.4f);
        }
        else
        {
            got = c;
            // Opacity grows by half and never falls: 0.4 becomes 0.6.
            got.a = Mathf.Max(c.a, Mathf.Min(1f, c.a * 1.5f));
            // Each step keeps 88% of every channel and adds 0.05 opacity until the blend reaches a
            // 4.5 ratio. After 24 steps a channel is about 5% of its start, and the colour is kept
            // as it stands.
            for (int i = 0; i < 24 && Hues.Contrast(Color.Lerp(DarkestPaper, new Color(got.r, got.g, got.b, 1f), got.a), DarkestPaper) < 4.5f; i++)
                got = new Color(got.r * 0.88f, got.g * 0.88f, got.b * 0.88f, Mathf.Min(1f, got.a + 0.05f));
        }
        Paperized[key] = got;
        return got;
    }

    internal static Vector2 Measure(string text, float size, bool bold)
    {
        var style = Pick(size, bold, false);
        Scratch.text = text ?? "";
        return style.CalcSize(Scratch);
    }

    internal static float Tall(string text, float size, bool bold, float width)
    {
        var style = Pick(size, bold, true);
        Scratch.text = text ?? "";
        return style.CalcHeight(Scratch, Mathf.Max(1f, width));
    }

    /// <summary>
    /// "Ag" reaches above and below the line, so the height covers a full line.
    /// </summary>
    internal static float Line(float size, bool bold = false) => Measure("Ag", size, bold).y;

    // Styles for a field being typed into: unlike the ordinary styles above, text too wide for
    // the field is clipped at its edge rather than drawn over the controls that follow.
    private static readonly Dictionary<long, GUIStyle> Typings = new();

    internal static GUIStyle Typing(float size, Color colour, TextAnchor anchor = TextAnchor.MiddleLeft)
    {
        var c = (Color32)colour;
        long key = (long)(int)anchor << 48 | (long)Mathf.Max(6, Mathf.RoundToInt(size)) << 32
            | (long)c.r << 24 | (long)c.g << 16 | (long)c.b << 8 | c.a;
        // A style built before the game font was found no longer matches face and is made again.
        if (Typings.TryGetValue(key, out var got) && got != null && got.font == face) return got;
        if (Typings.Count > 64) Typings.Clear();
        // A copy, so the clipping set here leaves Pick's shared style alone.
        got = new GUIStyle(Pick(size, false, false))
        {
            alignment = anchor, clipping = TextClipping.Clip,
        };
        // Every state gets the colour, so the text keeps it on focus and hover.
        got.normal.textColor = colour; got.focused.textColor = colour;
        got.hover.textColor = colour; got.active.textColor = colour;
        Typings[key] = got;
        return got;
    }
}
