using System;
using System.Diagnostics;
using UnityEngine;

namespace AllInOneHost.Ui;

// Fills the window font's glyph cache ahead of time, one size and style per
// frame, for every character the translations use, so the first open of the
// window does not stall while the font builds its glyphs.
internal static class Glyphs
{
    private const float Smallest = 9f;
    private const float Largest = 26f;

    private static Font _face;
    private static string _letters;
    private static int _low;
    private static int _high;
    private static int _step;
    private static int _steps;
    /// <summary>
    /// Multiplying stopwatch ticks by this gives milliseconds.
    /// </summary>
    private static readonly double Milli =
        1000.0 / Stopwatch.Frequency;
    /// <summary>
    /// Starts at zero, so the first look plans at once.
    /// </summary>
    private static float _lookAt;
    private static long _longest;
    private static long _total;

    // Works only while the window is hidden and no level is running or
    // loading; when done, looks every two seconds whether a new plan is due.
    internal static void EachFrame()
    {
        if (Deck.Shown || global::AllInOneHost.Game.World.RunLevel
            || global::AllInOneHost.Game.World.Loading)
        {
            return;
        }
        if (_step >= _steps)
        {
            float now = Time.unscaledTime;
            if (now < _lookAt)
            {
                return;
            }
            _lookAt = now + 2f;
            Plan();
            return;
        }
        // A font that changes midway drops the current plan.
        if (_face == null || _face != Ink.Face)
        {
            _steps = 0;     // the font changed, the next look plans again
            return;
        }
        long t0 = Stopwatch.GetTimestamp();
        try
        {
            // Gathering the letters takes a frame of its own and does not count as a step.
            if (_letters == null)
            {
                // First gather every character the translations use.
                Tr.Ahead();
                _letters = Tr.Letters();
            }
            else
            {
                // Each size takes two steps: an even step is normal and an odd step is bold, at
                // size low + step / 2.
                _face.RequestCharactersInTexture(_letters, _low + _step / 2,
                    (_step & 1) == 0 ? FontStyle.Normal : FontStyle.Bold);
                _step++;
            }
        }
        catch (Exception e)
        {
            // Give up on this plan rather than fail every frame.
            HostPlugin.Journal.LogWarning("[perf] window letters: " + e.Message);
            // Plan then finds nothing changed, so this plan is not tried again until the font,
            // language or scale changes.
            _step = _steps;
            return;
        }
        long took = Stopwatch.GetTimestamp() - t0;
        _total += took;
        if (took > _longest)
        {
            _longest = took;
        }
        // The summary is logged only on the frame the last step finishes.
        if (_step < _steps)
        {
            return;
        }
        HostPlugin.Journal.LogInfo("[perf] window letters made ahead: "
            + _letters.Length + " letters in " + (_high - _low + 1) + " sizes ("
            + _low + "-" + _high + " px, normal and bold), longest step "
            + (_longest * Milli).ToString("0.00") + " ms, all together "
            + (_total * Milli).ToString("0.0")
            + " ms; the first open of the window has none left to make");
    }

    private static void Plan()
    {
        Font f = Ink.Face;
        if (f == null)
        {
            // There is no font yet; the next look, two seconds later, tries again.
            Ink.Prepare();
            return;
        }
        if (!f.dynamic)
        {
            return;     // only a dynamic font builds glyphs on request
        }
        float k = Window.CurrentScale();
        // At a scale of 1 this gives 9 to 26 px: 18 sizes and 36 steps. Sizes never go below 6 px.
        int low = Mathf.Max(6, Mathf.RoundToInt(Smallest * k));
        int high = Mathf.Max(low, Mathf.RoundToInt(Largest * k));
        // An unchanged plan is not repeated, including one that has already finished or failed.
        if (f == _face && Tr.Language == _language && low == _low && high == _high)
        {
            return;
        }
        _face = f;
        _language = Tr.Language;
        _low = low;
        _high = high;
        _letters = null;
        _step = 0;
        _steps = (high - low + 1) * 2;
        _longest = _total = 0;
    }
    private static int _language = -1;
}
