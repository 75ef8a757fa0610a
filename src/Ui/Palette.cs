/*
 * Holds ten named colour schemes and a set of live colour fields that the rest of the UI reads.
 * Apply picks a scheme and records where the live colours start from. Advance, called every pass,
 * moves the live fields from that start toward the scheme along an eased 0.8 second curve. Land
 * writes the fields and bumps Stamp so readers know to take fresh colours. The first Apply has
 * nothing to fade from, so it jumps straight to the scheme.
 */
using UnityEngine;

namespace AllInOneHost.Ui
{
    // One named scheme. Four gradient stops, orb tints, a halo, a gain, and whether
    // the scheme is dark or paper.
    internal sealed class Scheme
    {
        internal readonly string Name;
        internal readonly Color First, Second, Third, Fourth;
        internal readonly Color[] Lights;
        internal readonly Color Halo;
        internal readonly float Gain;
        internal readonly bool Dim;
        internal readonly bool Paper;

        internal Scheme(string name, string first, string second, string third, string fourth,
            string[] lights, string halo, float gain, bool dim = false, bool paper = false)
        {
            Name = name;
            // Each hex string goes through Palette.Hex, so a code that fails to parse becomes
            // magenta rather than throwing.
            First = Palette.Hex(first); Second = Palette.Hex(second); Third = Palette.Hex(third); Fourth = Palette.Hex(fourth);
            // The array is sized by the caller, so a scheme may carry fewer or more than four
            // lights; Land wraps or trims them to four.
            Lights = new Color[lights.Length];
            for (int i = 0; i < lights.Length; i++) Lights[i] = Palette.Hex(lights[i]);
            Halo = Palette.Hex(halo);
            Gain = gain;
            Dim = dim;
            Paper = paper;
        }
    }

    internal static class Palette
    {
        internal const string DefaultName = "Aurora";

        // The ten named schemes, each a full scheme in its own right.
        private static readonly Scheme[] Sets = new Scheme[]
        {
            new Scheme("Aurora",  "#c6f432", "#22e1f0", "#ff3fd4", "#7a5cff", new[]{ "#c6f432", "#22e1f0", "#ff3fd4", "#7a5cff" }, "#22e1f0", 1.00f),
            new Scheme("Violet",  "#c9a7ff", "#9f86ff", "#8a5cf0", "#e07bff", new[]{ "#c9a7ff", "#6f8cff", "#e07bff", "#9f86ff" }, "#9f86ff", 1.00f),
            new Scheme("Nature",  "#84d64a", "#2ec4b0", "#49b2f2", "#ff9a3c", new[]{ "#84d64a", "#49b2f2", "#9f86ff", "#ff9a3c" }, "#49b2f2", 1.00f),
            new Scheme("Ocean",   "#2ec4b0", "#2f7fe0", "#2d62d0", "#49d6f2", new[]{ "#2ec4b0", "#2f7fe0", "#2d62d0", "#49d6f2" }, "#2f7fe0", 1.00f),
            new Scheme("Dawn",    "#ff7eb6", "#ff8a80", "#ffc28a", "#d58cff", new[]{ "#ff7eb6", "#ff8a80", "#d58cff", "#ffc28a" }, "#ff7eb6", 1.00f),
            new Scheme("Gold",    "#ffe14d", "#f2b632", "#ff8c2e", "#ffd27a", new[]{ "#ffe14d", "#f2b632", "#ff8c2e", "#ffd27a" }, "#f2b632", 1.00f),
            new Scheme("Ice",     "#eaf6ff", "#a9dcff", "#49b2f2", "#c9e8ff", new[]{ "#eaf6ff", "#a9dcff", "#49b2f2", "#c9e8ff" }, "#a9dcff", 0.85f),
            new Scheme("Crimson", "#ff5a6a", "#d7263d", "#8e1b3a", "#ff8a5c", new[]{ "#ff5a6a", "#d7263d", "#8e1b3a", "#ff8a5c" }, "#d7263d", 1.00f, dim: true),
            new Scheme("Light",   "#c6f432", "#22e1f0", "#ff3fd4", "#7a5cff", new[]{ "#c6f432", "#22e1f0", "#ff3fd4", "#7a5cff" }, "#22e1f0", 1.00f, paper: true),
            new Scheme("Dark",    "#5a6572", "#46515d", "#36404a", "#5a6572", new[]{ "#5a6572", "#46515d", "#36404a", "#5a6572" }, "#5a6572", 0.15f, dim: true),
        };

        /// <summary>
        /// Static initializers run in textual order, so Sets is already filled when BuildNames
        /// reads it; moving this field above Sets would make BuildNames throw a
        /// NullReferenceException.
        /// </summary>
        internal static readonly string[] Names = BuildNames();

        // The tab colours, one fixed spectrum that reads the same whatever scheme was chosen.
        internal static readonly Color[] Tabs = new Color[]
        {
            Hex("#84d64a"), Hex("#f08bd0"), Hex("#49b2f2"), Hex("#9f86ff"),
            Hex("#ff9a3c"), Hex("#2ec4b0"), Hex("#f2cc45"), Hex("#ee5d5d"), Hex("#8d9aab"),
        };

        /// <summary>
        /// Used as the main ink for every scheme that is not Dim.
        /// </summary>
        internal static readonly Color DarkInk = Hex("#0a0d0f");

        // The live state. The stops move toward a target over a run rather than
        // cutting, so switching scheme glides instead of replacing.
        internal static Color A, B, C, Halo, Ink, D;           // D is the fourth gradient stop
        internal static Color Veil, MainInk;
        internal static readonly Color[] Lights = new Color[4];
        internal static float Gain = 1f;
        internal static string Current = DefaultName;
        // How far the page is drawn as paper, blended on the same beat as the gradient.
        internal static float Paper;
        // Moves when the colours do, so the page knows to take them.
        internal static int Stamp;

        private const float RunTime = 0.8f;
        private static Scheme target;
        private static readonly Color[] FromLights = new Color[4];
        private static Color fromA, fromB, fromC, fromD, fromHalo, fromVeil, fromInk;
        private static float fromGain;
        private static float fromPaper;
        /// <summary>
        /// Starts far in the past so any elapsed time read before the first fade is already past
        /// RunTime.
        /// </summary>
        private static float startedAt = -100f;
        internal static void Apply(string name)
        {
            // An unknown or null name falls back to the first scheme rather than failing.
            Scheme next = Find(name);
            // Current takes the scheme's own spelling, so "ocean" is stored as "Ocean".
            Current = next.Name;
            // On the first call the live fields hold no real colours yet, so they are written
            // directly with no fade.
            if (target == null) { target = next; Land(1f); return; }

            // The start of the fade is whatever is on screen now, so switching again mid-fade
            // carries on from the half-blended colours instead of jumping.
            fromA = A; fromB = B; fromC = C; fromD = D; fromHalo = Halo; fromVeil = Veil; fromInk = MainInk;
            for (int i = 0; i < Lights.Length; i++) FromLights[i] = Lights[i];
            fromGain = Gain; fromPaper = Paper;
            target = next;
            startedAt = Time.unscaledTime;
            running = true;
        }

        // Set when a fade begins and cleared when it ends.
        private static bool running;

        // Called every pass rather than driven by a timer of its own.
        internal static void Advance()
        {
            if (!running || target == null) return;
            // For example, 0.4 seconds after Apply the progress is 0.5; at 0.8 seconds or later it
            // is clamped to 1.
            float progress = (Time.unscaledTime - startedAt) / RunTime;
            // The final pass still calls Land, and Curve returns exactly 1 for an input of 1, so
            // the fade ends on the exact target colours.
            if (progress >= 1f) running = false;
            Land(Motion.Curve(0.25f, 0.1f, 0.25f, 1f, Mathf.Clamp01(progress)));
        }

        private static void Land(float k)
        {
            Scheme to = target;
            // The veil is translucent black on a dark scheme and translucent white on any other.
            Color veil = to.Dim ? new Color(0, 0, 0, 0.25f) : new Color(1, 1, 1, 0.25f);
            // A dark scheme writes in white, any other in the dark ink.
            Color inkmain = to.Dim ? Color.white : DarkInk;

            // The k of 1 branch writes the target values exactly rather than lerping, so no
            // rounding is left behind.
            if (k >= 1f)
            {
                A = to.First; B = to.Second; C = to.Third; D = to.Fourth; Halo = to.Halo;
                Veil = veil; MainInk = inkmain;
                // The modulo repeats a short list; a scheme with two lights would fill the four
                // slots as first, second, first, second.
                for (int i = 0; i < Lights.Length; i++) Lights[i] = to.Lights[i % to.Lights.Length];
                Gain = to.Gain;
                Paper = to.Paper ? 1f : 0f;
            }
            else
            {
                A = Color.Lerp(fromA, to.First, k);
                B = Color.Lerp(fromB, to.Second, k);
                C = Color.Lerp(fromC, to.Third, k);
                D = Color.Lerp(fromD, to.Fourth, k);
                Halo = Color.Lerp(fromHalo, to.Halo, k);
                Veil = Color.Lerp(fromVeil, veil, k);
                MainInk = Color.Lerp(fromInk, inkmain, k);
                for (int i = 0; i < Lights.Length; i++) Lights[i] = Color.Lerp(FromLights[i], to.Lights[i % to.Lights.Length], k);
                Gain = Mathf.Lerp(fromGain, to.Gain, k);
                // Paper blends from 0 to 1 or back, so a switch to or from Light fades the page
                // instead of flipping it.
                Paper = Mathf.Lerp(fromPaper, to.Paper ? 1f : 0f, k);
            }

            // Ink is derived from the live B on every Land call, so it follows the gradient during
            // a fade.
            Ink = Hues.InkOn(B);
            // Stamp rises on each Land call, once per pass for the whole length of a fade.
            Stamp++;
        }

        /// <summary>
        /// Maps a stored name to a scheme name, with three extra names sent to existing schemes;
        /// anything unmatched gives null, unlike Find, which falls back.
        /// </summary>
        internal static string Renamed(string saved)
        {
            if (string.Equals(saved, "Pink", System.StringComparison.OrdinalIgnoreCase)) return "Dawn";
            if (string.Equals(saved, "Mono", System.StringComparison.OrdinalIgnoreCase)) return "Light";
            if (string.Equals(saved, "Neon", System.StringComparison.OrdinalIgnoreCase)) return "Aurora";
            foreach (Scheme s in Sets) if (string.Equals(s.Name, saved, System.StringComparison.OrdinalIgnoreCase)) return s.Name;
            return null;
        }

        // The first three stops of a scheme by index, clamped to the range.
        internal static void StopsOf(int index, out Color a, out Color b, out Color c)
        {
            // Any index below zero reads the first scheme and any index past the end reads the
            // last.
            Scheme s = Sets[Mathf.Clamp(index, 0, Sets.Length - 1)];
            a = s.First; b = s.Second; c = s.Third;
        }
        internal static Color Hex(string code)
        {
            Color c;
            return ColorUtility.TryParseHtmlString(code, out c) ? c : Color.magenta;
        }

        /// <summary>
        /// Color is a struct, so the caller's value is left unchanged.
        /// </summary>
        internal static Color Fade(Color c, float alpha) { c.a = alpha; return c; }
        internal static Color Toward(Color c, float amount, float target)
        {
            // Each channel moves the given fraction toward one value while alpha is kept; a red of
            // 0.2 with amount 0.5 and target 1 becomes 0.6.
            return new Color(c.r + (target - c.r) * amount, c.g + (target - c.g) * amount, c.b + (target - c.b) * amount, c.a);
        }

        private static Scheme Find(string name)
        {
            // The match ignores case, so saved names in any casing still resolve.
            foreach (Scheme s in Sets) if (string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase)) return s;
            return Sets[0];
        }

        private static string[] BuildNames()
        {
            string[] names = new string[Sets.Length];
            for (int i = 0; i < Sets.Length; i++) names[i] = Sets[i].Name;
            return names;
        }
    }
}
