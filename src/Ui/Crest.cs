using UnityEngine;

namespace AllInOneHost.Ui
{
    /// <summary>
    /// The emblem at the corner of the panel, played as a short intro: feathers
    /// fan out to both sides, the disc sits behind them, four quarter arcs close
    /// into a ring, a wheel spins into place and three glints twinkle. All of it
    /// is drawn from textures built once from geometry; a plain badge stands in
    /// when those cannot be built.
    /// </summary>
    internal static class Crest
    {
        /// <summary>
        /// Seconds are multiplied by Pace to give stage time s. Pace also sets a feather's curve,
        /// the wheel outline's alpha and how long a glint grows, so changing it changes those too.
        /// </summary>
        internal const float Pace = 0.55f;
        internal const float Softness = 0.6f;
        internal const float Wobble = 1f;
        /// <summary>
        /// Scales both the start and the length of every stage: Stage(s, 0.5, 0.55) runs from s
        /// 0.52 to 1.092.
        /// </summary>
        private const float Stretch = 1.04f;
        /// <summary>
        /// Seconds after which the emblem is drawn settled. The last stage, the glint at 1.35
        /// growing for Pace, ends at s = (1.35 + 0.55) × 1.04 ≈ 1.98, about 3.6 s, just before
        /// this.
        /// </summary>
        internal const float Length = 3.7f;
        private const float Dense = 3f;

        /// <summary>Room on every side of a shape, in units.</summary>
        private const float Spare = 1.5f;

        /// <summary>The baked textures, made once.</summary>
        private static bool built, failed;

        /// <summary>
        /// Set once a frame of the intro has failed; from then on the emblem is
        /// drawn standing still.
        /// </summary>
        private static bool broken;

        private static Part disc, arc, wheel, wheelMid, wheelEnd, wheelRim, gloss, star;

        /// <summary>
        /// Emblem coordinates run from 0 to 100 across the drawn rectangle with Hub as the middle;
        /// y grows downwards, as in the GUI.
        /// </summary>
        private const float Hub = 50f;
        private const float ArcRadius = 23f;
        private const float ArcHalf = 4.5f;
        private const float DiscRadius = 28.5f;
        private const float WheelScale = 0.575f;
        private const float StarRadius = 6f;

        private static Rect place;
        private static float unit;

        // The feathers, each with a tinted tip and an outline drawn over it.
        private static readonly Part[] Plume = new Part[3], PlumeTip = new Part[3], PlumeRim = new Part[3];
        private static readonly float[] QuillLength = { 30f, 25f, 19f };
        private static readonly float[] QuillAngle = { -38f, -13f, 11f };
        private static readonly float[] QuillWidth = { 8f, 7.5f, 7f };

        // The glints: where, how large and when each one comes in.
        private static readonly float[] GlintX = { 20f, 82f, 80f };
        private static readonly float[] GlintY = { 20f, 17f, 81f };
        private static readonly float[] GlintR = { 6f, 5f, 4.5f };
        private static readonly float[] GlintAt = { 1.05f, 1.2f, 1.35f };

        /// <summary>
        /// Root of the right-hand feathers; the left ones use x = 100 - 62 = 38 at the same height.
        /// </summary>
        private static readonly Vector2 Hinge = new Vector2(62f, 52f);
        private static readonly Color[] Ring = new Color[4];
        /// <summary>
        /// Negative until Clock first runs during painting.
        /// </summary>
        private static float startedAt = -1f;

        private sealed class Part
        {
            internal Texture2D Tex;
            internal Rect Box;
        }

        private delegate Color Colouring(float x, float y);
        private delegate float Coverage(float x, float y);

        /// <summary>
        /// Builds the textures, once. A failure is logged and leaves the plain
        /// badge in use.
        /// </summary>
        internal static void Prepare()
        {
            if (built || failed) return;
            try
            {
                // The disc, shaded darker away from a point above its middle.
                disc = Paint(Around(Hub, Hub, DiscRadius), true,
                    (x, y) =>
                    {
                        float d = Mathf.Sqrt(Sq(x - Hub) + Sq(y - Hub));
                        // The same ramp as Cover: full a sixth of a unit inside the radius, clear
                        // a sixth outside.
                        return Mathf.Clamp01(0.5f - (d - DiscRadius) * 3f);
                    },
                    DiscShade);

                // One quarter of the ring with round ends; Lay turns it four times.
                arc = Paint(new Rect(44f, 21f, 35f, 35f), false,
                    (x, y) => Cover(QuarterArc(x, y)), null);

                // The wheel: eight teeth round a hole, then its two coloured
                // bands and its outline.
                float[] cog = Cog();
                Rect tip = Around(Hub, Hub, 12.65f);
                wheel = Paint(tip, false,
                    (x, y) => Cover(CogEdge(cog, x, y)), null);

                wheelMid = Paint(tip, false,
                    (x, y) => Cover(CogEdge(cog, x, y)) * MidShare(CogRun(x, y)), null);
                wheelEnd = Paint(tip, false,
                    (x, y) => Cover(CogEdge(cog, x, y)) * EndShare(CogRun(x, y)), null);
                wheelRim = Paint(tip, false,
                    (x, y) => Cover(Mathf.Abs(CogEdge(cog, x, y)) - 0.565f), null);

                // The feathers, laid out from their root at the origin.
                for (int i = 0; i < 3; i++)
                {
                    float len = QuillLength[i], w = QuillWidth[i];
                    float[] quill = Quill(len, w);
                    // The curves reach about 0.82 w above the root line and 0.675 w below; the box
                    // takes 0.83 w and 0.68 w, plus Spare.
                    Rect box = new Rect(-Spare, -0.83f * w - Spare,
                        len + 2f * Spare, 1.51f * w + 2f * Spare);
                    Plume[i] = Paint(box, false, (x, y) => Cover(Edge(quill, x, y)), null);
                    PlumeTip[i] = Paint(box, false,
                        (x, y) => Cover(Edge(quill, x, y)) * Mathf.Clamp01(x / len), null);
                    PlumeRim[i] = Paint(box, false,
                        (x, y) => Cover(Mathf.Abs(Edge(quill, x, y)) - 0.5f), null);
                }

                // The gloss, and the star.
                gloss = Paint(new Rect(Hub - 15.5f, 30f, 31f, 14f), false,
                    (x, y) =>
                    {
                        float fade = Mathf.Clamp01((y - 31.5f) / 11f);
                        // Coverage is halved here and the piece is drawn at alpha 0.5 again, so
                        // the gloss tops out at a quarter.
                        return Cover(Oval(x - Hub, y - 37f, 14f, 5.5f)) * 0.5f * (1f - fade);
                    }, null);
                float[] spark = Spark(StarRadius);
                star = Paint(Around(0f, 0f, StarRadius), false, (x, y) => Cover(Edge(spark, x, y)), null);

                built = true;
            }
            catch (System.Exception caught)
            {
                // A build that fails midway leaves some parts made but built false; failed keeps
                // every later call on the badge.
                failed = true;
                HostPlugin.Journal.LogWarning($"header emblem: drawn as a plain badge ({caught.Message})");
            }
        }

        /// <summary>
        /// The seconds since the emblem was first painted. Zero while nothing is
        /// being drawn yet.
        /// </summary>
        internal static float Clock()
        {
            if (startedAt < 0f)
            {
                // The clock starts on the first painted frame, so the intro is not already part
                // played when it first appears. unscaledTime keeps it running while the game's
                // time scale is zero.
                if (!Draw.Painting) return 0f;
                startedAt = Time.unscaledTime;
            }
            return Time.unscaledTime - startedAt;
        }

        /// <summary>The intro plays again from its first frame.</summary>
        internal static void Replay() => startedAt = Time.unscaledTime;

        // ---- Drawing ---------------------------------------------------

        /// <summary>
        /// Draws the emblem into the given rectangle at the given time of the
        /// intro; after the intro, or once a frame has failed, it stands still.
        /// A second failure falls back to the plain badge.
        /// </summary>
        internal static void Show(Rect at, float seconds)
        {
            if (!Draw.Painting) return;
            // Prepare returns at once after a failure, so a failed build is tried only once.
            if (!built) Prepare();
            if (!built)
            {
                Badge(at);
                return;
            }

            // 99 is far past every stage's end, so every Stage clamps to 1 and Settle gives 1: the
            // settled pose.
            float s = broken || seconds >= Length ? 99f : seconds * Pace;
            // Lay changes GUI.matrix and GUI.color; both are put back even when it throws, so the
            // rest of the panel is not drawn turned or tinted.
            Matrix4x4 keep = GUI.matrix;
            Color colour = GUI.color;
            try
            {
                Lay(at, s);
            }
            catch (System.Exception caught)
            {
                GUI.matrix = keep;
                GUI.color = colour;
                // A first failure only freezes the intro; if the still frame fails as well, the
                // badge is used for good, since failed stops Prepare from rebuilding.
                if (broken)
                {
                    built = false;
                    failed = true;
                    HostPlugin.Journal.LogWarning($"header emblem: drawn as a plain badge ({caught.Message})");
                }
                else
                {
                    broken = true;
                    HostPlugin.Journal.LogWarning($"header emblem: the intro stopped, the emblem stands still ({caught.Message})");
                }
            }
            finally
            {
                GUI.matrix = keep;
                GUI.color = colour;
            }
        }

        /// <summary>The plain badge used when the textures could not be built.</summary>
        private static void Badge(Rect at)
        {
            Rect ring = Draw.Scale(at, 0.57f);
            Draw.Image(ring, Raster.Sweep, Color.white, ring.width * 0.5f);
        }

        /// <summary>
        /// Draws every piece of the emblem at time s: the feathers, the disc,
        /// the ring, the wheel, the gloss and the glints, each coming in at its
        /// own stage.
        /// </summary>
        private static void Lay(Rect at, float s)
        {
            place = at;
            // Both axes use the width, so the emblem is laid out as a square from the rectangle's
            // top-left corner.
            unit = at.width / 100f;
            Color tipColour = Palette.B;
            Ring[0] = Palette.A;
            Ring[1] = Palette.B;
            Ring[2] = Palette.C;
            Ring[3] = Palette.D;

            // The feathers, fanned out on both sides of the hinge, turning in
            // and growing as they settle.
            for (int side = 0; side < 2; side++)
            {
                bool mirrored = side == 0;
                for (int i = 0; i < 3; i++)
                {
                    // Feathers start 0.09 apart. Each grows from 0.3 to full size and turns in by
                    // 75 - 12i degrees, so feather 0 starts at -38 + 75 = 37 degrees.
                    float done = Settle(Stage(s, 0.5f + i * 0.09f, Pace));
                    float shown = Stage(s, 0.5f + i * 0.09f, 0.12f);
                    // Pieces at or under this alpha are skipped, the same threshold Put and
                    // Feather use.
                    if (shown <= 0.003f) continue;

                    float turn = QuillAngle[i] + (1f - done) * (75f - i * 12f);
                    float size = 0.3f + 0.7f * done;
                    Vector2 pin = mirrored ? new Vector2(100f - Hinge.x, Hinge.y) : Hinge;
                    float lean = mirrored ? -turn : turn;
                    Feather(Plume[i], pin, mirrored, lean, size,
                        new Color(244f / 255f, 248f / 255f, 252f / 255f, shown));
                    Feather(PlumeTip[i], pin, mirrored, lean, size, Palette.Fade(tipColour, shown));
                    Feather(PlumeRim[i], pin, mirrored, lean, size, new Color(1f, 1f, 1f, 0.5f * shown));
                }
            }

            Put(disc, Color.white, 0f, 1f, Vector2.zero, new Vector2(Hub, Hub));

            // The ring: four quarter arcs, pushed out along their diagonals and
            // turned, closing in as they settle.
            float turns = Settle(Stage(s, 0f, 0.75f));
            float shown0 = Stage(s, 0f, 0.25f);
            if (shown0 > 0.003f)
            {
                // Starts 200 degrees back and 10 units out, and reaches 0 and 0 once settled;
                // Settle's overshoot briefly pulls the arcs inside the closed ring.
                float turn = (1f - turns) * -200f;
                float spread = (1f - turns) * 10f;
                float rad = turn * Mathf.Deg2Rad;
                for (int r = 0; r < 4; r++)
                {
                    // Each arc is pushed out along its own diagonal: r = 0 at -45 degrees is up
                    // and right, the quarter QuarterArc draws. The push turns with the arc and
                    // also moves the pivot, so each piece spins about its own shifted centre.
                    float angle = (r * 90f - 45f) * Mathf.Deg2Rad;
                    float ox = Mathf.Cos(angle) * spread;
                    float oy = Mathf.Sin(angle) * spread;
                    Vector2 drop = new Vector2(ox * Mathf.Cos(rad) - oy * Mathf.Sin(rad),
                        ox * Mathf.Sin(rad) + oy * Mathf.Cos(rad));
                    Put(arc, Palette.Fade(Ring[r], shown0), turn + r * 90f, 1f, drop, new Vector2(Hub, Hub) + drop);
                }
            }

            // The wheel spins and grows into place.
            float sweep = Stage(s, 0.3f, 0.15f);
            if (sweep > 0.003f)
            {
                // The wheel's scale comes from Settle, so it briefly swells past full size before
                // settling at 1, while turning in from -260 degrees.
                float scale = Settle(Stage(s, 0.3f, 0.85f));
                float turn = (1f - scale) * -260f;
                Vector2 centre = new Vector2(Hub, Hub);
                // The order matters: colour A over the whole wheel, B over the middle band, C over
                // the far band on top, then the outline.
                Put(wheel, Palette.Fade(Palette.A, sweep), turn, scale, Vector2.zero, centre);
                Put(wheelMid, Palette.Fade(Palette.B, sweep), turn, scale, Vector2.zero, centre);
                Put(wheelEnd, Palette.Fade(Palette.C, sweep), turn, scale, Vector2.zero, centre);
                Put(wheelRim, new Color(1f, 1f, 1f, Pace * sweep), turn, scale, Vector2.zero, centre);
            }

            Put(gloss, new Color(1f, 1f, 1f, 0.5f), 0f, 1f, Vector2.zero, new Vector2(Hub, Hub));

            // The glints, each swelling and shrinking back as it turns.
            for (int i = 0; i < 3; i++)
            {
                float glint = Stage(s, GlintAt[i], 0.1f);
                if (glint <= 0.003f) continue;
                float grow = Stage(s, GlintAt[i], Pace);
                // Grows to about 1.1 halfway (0.4 + 0.7) and settles at 0.8, scaled by the glint's
                // radius against the star's 6 units.
                float size = (grow * 0.8f + Mathf.Sin(Mathf.PI * grow) * 0.7f) * GlintR[i] / StarRadius;
                Vector2 spot = new Vector2(GlintX[i], GlintY[i]);
                Put(star, new Color(1f, 1f, 1f, glint), (1f - grow) * 90f, size, spot, spot);
            }
        }

        // ---- What is drawn ---------------------------------------------

        /// <summary>
        /// Draws a piece shifted by shift, scaled and turned about pivot.
        /// </summary>
        private static void Put(Part p, Color colour, float turn, float size, Vector2 shift, Vector2 pivot)
        {
            // Nearly clear or collapsed pieces are skipped.
            if (colour.a <= 0.003f || size <= 0.01f) return;
            Matrix4x4 keep = GUI.matrix;

            Vector2 at = Spot(pivot);
            Rect box = Spot(p.Box, shift);
            // Scale, then rotation, both about the same screen point; GUI.matrix is restored
            // afterwards, so calls do not stack.
            if (Mathf.Abs(size - 1f) > 0.0001f) GUIUtility.ScaleAroundPivot(new Vector2(size, size), at);
            if (Mathf.Abs(turn) > 0.01f) GUIUtility.RotateAroundPivot(turn, at);

            GUI.DrawTexture(box, p.Tex, ScaleMode.StretchToFill, true, 0f, colour, 0f, 0f);
            GUI.matrix = keep;
        }

        /// <summary>
        /// Draws a feather from its root at pin, scaled and turned about that
        /// root, flipped to point the other way when mirrored.
        /// </summary>
        private static void Feather(Part p, Vector2 pin, bool mirrored, float turn, float size, Color colour)
        {
            if (colour.a <= 0.003f || size <= 0.01f) return;
            Matrix4x4 keep = GUI.matrix;
            // When mirrored, the box is reflected about the root, from -xMax to -x, so the feather
            // points to the left of it.
            Rect box = Spot(mirrored ? new Rect(-p.Box.xMax, p.Box.y, p.Box.width, p.Box.height) : p.Box, pin);
            Vector2 root = Spot(pin);
            if (Mathf.Abs(size - 1f) > 0.0001f) GUIUtility.ScaleAroundPivot(new Vector2(size, size), root);
            if (Mathf.Abs(turn) > 0.01f) GUIUtility.RotateAroundPivot(turn, root);

            Color was = GUI.color;
            GUI.color = colour;
            // This overload takes no colour, so the tint goes through GUI.color. A tex-coord rect
            // starting at 1 with width -1 flips the image to match the reflected box.
            GUI.DrawTextureWithTexCoords(box, p.Tex,
                mirrored ? new Rect(1f, 0f, -1f, 1f) : new Rect(0f, 0f, 1f, 1f), true);
            GUI.color = was;
            GUI.matrix = keep;
        }

        // ---- Geometry --------------------------------------------------

        private static Vector2 Spot(Vector2 u) => new Vector2(place.x + u.x * unit, place.y + u.y * unit);

        private static Rect Spot(Rect u, Vector2 by)
            => new Rect(place.x + (u.x + by.x) * unit, place.y + (u.y + by.y) * unit, u.width * unit, u.height * unit);

        /// <summary>
        /// How far along a stage is, from 0 to 1, for a stage that starts at at
        /// and lasts len.
        /// </summary>
        private static float Stage(float s, float at, float len)
        {
            float a = Stretch;
            return Mathf.Clamp01((s - at * a) / (len * a));
        }

        /// <summary>Eases a stage's progress so it overshoots slightly and settles.</summary>
        private static float Settle(float x)
        {
            // Back-style ease with s = 2.6: 0 gives 0 and 1 gives 1, but in between it overshoots,
            // e.g. 0.8 gives 1 + 3.6 × (-0.008) + 2.6 × 0.04 ≈ 1.075.
            x = Mathf.Clamp01(x);
            float s = 2.6f, u = x - 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }

        // ---- Pixels ----------------------------------------------------

        /// <summary>
        /// Renders a shape into a texture covering box, three pixels per unit,
        /// sampled at each pixel's middle: the coverage goes into the alpha and
        /// the colour, if any, into the rest.
        /// </summary>
        private static Part Paint(Rect box, bool coloured, Coverage cover, Colouring colour)
        {
            // Three pixels per unit, at least 4 each way: the disc's 60-unit box gives 180 by 180
            // pixels.
            int w = Mathf.Max(4, Mathf.CeilToInt(box.width * 3f)), h = Mathf.Max(4, Mathf.CeilToInt(box.height * 3f));
            // HideAndDontSave keeps Resources.UnloadUnusedAssets from freeing the textures while
            // these fields still hold them.
            var back = new UnityEngine.Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Texture rows count up from the bottom, so row 0 samples the bottom of the box;
                // both axes sample pixel centres.
                float v = box.y + (h - y - 0.5f) / h * box.height;
                for (int x = 0; x < w; x++)
                {
                    float u = box.x + (x + 0.5f) / w * box.width;
                    Color c = coloured && colour != null ? colour(u, v) : Color.white;
                    c.a = Mathf.Clamp01(cover(u, v));
                    pixels[y * w + x] = c;
                }
            }
            back.SetPixels(pixels);
            // Builds the mipmaps the trilinear filter needs and drops the CPU copy, so the pixels
            // can no longer be read or written.
            back.Apply(true, true);
            return new Part { Tex = back, Box = box };
        }

        /// <summary>The square around a circle, with room to spare on every side.</summary>
        private static Rect Around(float cx, float cy, float r)
        {
            float margin = r + Spare;
            return new Rect(cx - margin, cy - margin, 2f * margin, 2f * margin);
        }

        /// <summary>
        /// Coverage from a signed distance to a shape's edge (negative inside),
        /// antialiased over a third of a unit.
        /// </summary>
        private static float Cover(float signed) => Mathf.Clamp01(0.5f - signed * 3f);

        /// <summary>The disc's shade, darkening away from a point above its middle.</summary>
        private static Color DiscShade(float x, float y)
        {
            // Distance from (50, 35.75) divided by 51.3 and clamped: the light colour at that
            // point, the dark one from 51.3 units away.
            float depth = Mathf.Clamp01(Mathf.Sqrt(Sq(x - Hub) + Sq(y - 35.75f)) / 51.3f);
            return Color.Lerp(new Color(58f / 255f, 69f / 255f, 88f / 255f, 1f),
                new Color(18f / 255f, 24f / 255f, 33f / 255f, 1f), depth);
        }

        /// <summary>
        /// Signed distance to the top-right quarter of the ring, with round caps
        /// at its two ends.
        /// </summary>
        private static float QuarterArc(float x, float y)
        {
            float dx = x - Hub, dy = y - Hub;
            float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
            // With y downwards, angles from -90 to 0 about the hub are the top-right quarter;
            // outside it the distance is to the round caps at (50, 27) and (73, 50).
            if (angle >= -90f && angle <= 0f) return Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - ArcRadius) - ArcHalf;
            return Mathf.Min(Mathf.Sqrt(Sq(x - Hub) + Sq(y - (Hub - ArcRadius))),
                Mathf.Sqrt(Sq(x - (Hub + ArcRadius)) + Sq(y - Hub))) - ArcHalf;
        }

        /// <summary>
        /// The corners of the wheel: eight teeth, each with two corners on the
        /// outer radius and two on the inner one.
        /// </summary>
        private static float[] Cog()
        {
            const float tip = 12.65f, middle = 9.2f;
            var pin = new float[2 * 4 * 8];
            for (int i = 0; i < 8; i++)
            {
                // Teeth sit 45 degrees apart, the first pointing straight up. Each spans 14.4
                // degrees at the tip and 27 at the root, 32 corners in all.
                float tooth = i * 45f - 90f;
                Corner(pin, i * 4 + 0, middle, tooth - 13.500001f);
                Corner(pin, i * 4 + 1, tip, tooth - 7.2f);
                Corner(pin, i * 4 + 2, tip, tooth + 7.2f);
                Corner(pin, i * 4 + 3, middle, tooth + 13.500001f);
            }
            return pin;
        }

        private static void Corner(float[] pin, int i, float r, float degrees)
        {
            float a = degrees * Mathf.Deg2Rad;
            pin[i * 2 + 0] = Hub + r * Mathf.Cos(a);
            pin[i * 2 + 1] = Hub + r * Mathf.Sin(a);
        }

        /// <summary>Signed distance to the wheel, with the hole in its middle cut out.</summary>
        private static float CogEdge(float[] cog, float x, float y)
        {
            // Positive inside the hole of radius 3.7375; taking the max cuts the hole out of the
            // wheel.
            float going = 3.7375f - Mathf.Sqrt(Sq(x - Hub) + Sq(y - Hub));
            return Mathf.Max(Edge(cog, x, y), going);
        }

        /// <summary>
        /// How far a point lies along the wheel's diagonal from its top-left
        /// corner, from 0 to 1.
        /// </summary>
        private static float CogRun(float x, float y)
        {
            const float low = 25.85f, span = 48.3f;
            // The hub lies at 0.5: (24.15 + 24.15) / 96.6. MidShare rises over the first half and
            // EndShare over the second.
            return Mathf.Clamp01(((x - low) + (y - low)) / (2f * span));
        }

        /// <summary>The two coloured bands' shares along the wheel's diagonal.</summary>
        private static float MidShare(float u) => u < 0.5f ? u * 2f : 1f;
        private static float EndShare(float u) => u < 0.5f ? 0f : u * 2f - 1f;

        /// <summary>
        /// A feather's outline: from its root along one curved edge to the tip
        /// and back along the other.
        /// </summary>
        private static float[] Quill(float len, float w)
        {
            const int steps = 16;
            // One root point plus 16 per curve: 33 points.
            float[] p = new float[2 * (1 + 2 * steps)];
            p[1] = -0.6f * w;
            int k = 2;

            k = Bend(p, k, 0f, -0.6f * w, Pace * len, -1.25f * w, len, 0f, steps);
            // The second curve starts on the tip where the first ends. Closing from (0, 0.6 w)
            // back to the root gives the flat base.
            Bend(p, k, len, 0f, 0.5f * len, 0.9f * w, 0f, Softness * w, steps);
            return p;
        }

        private static float[] Spark(float r)
        {
            // One start point plus 12 per curve. The last curve ends on the start point, which
            // gives a zero-length closing side that Edge allows for.
            var p = new float[2 * 49];
            float f = 0.18f * r;
            p[0] = 0f;
            p[1] = -r;
            int k = 2;
            k = Bend(p, k, 0f, -r, f, -f, r, 0f, 12);
            k = Bend(p, k, r, 0f, f, f, 0f, r, 12);
            k = Bend(p, k, 0f, r, -f, f, -r, 0f, 12);
            Bend(p, k, -r, 0f, -f, -f, 0f, -r, 12);
            return p;
        }

        private static int Bend(float[] p, int k, float ax, float ay, float cx, float cy, float bx, float by, int steps)
        {
            // Quadratic Bézier from a to b with control c; s starts at 1, so the start point is
            // not written again.
            for (int s = 1; s <= steps; s++)
            {
                float u = (float)s / steps, o = 1f - u;
                p[k++] = o * o * ax + 2 * o * u * cx + u * u * bx;
                p[k++] = o * o * ay + 2 * o * u * cy + u * u * by;
            }
            return k;
        }

        /// <summary>
        /// Distance to the nearest edge of a polygon, negative inside by the
        /// even-odd rule.
        /// </summary>
        private static float Edge(float[] p, float x, float y)
        {
            float best = float.MaxValue;
            bool put = false;
            int n = p.Length / 2;
            void Side(float ax, float ay, float bx, float by)
            {
                float vx = bx - ax, vy = by - ay;
                float wx = x - ax, wy = y - ay;
                float v2 = vx * vx + vy * vy;
                // A zero-length side, such as the repeated point closing the star, measures to its
                // start.
                float t = v2 > 0 ? Mathf.Clamp01((wx * vx + wy * vy) / v2) : 0f;
                best = Mathf.Min(best, Sq(wx - vx * t) + Sq(wy - vy * t));
                // Divides by vy only when the side straddles y, so vy is never zero there.
                if ((ay > y) != (by > y) && x < vx * (y - ay) / vy + ax) put = !put;
            }
            // b trails a by one, so the last side joins the final point back to the first.
            for (int a = 0, b = n - 1; a < n; b = a++) Side(p[b * 2], p[b * 2 + 1], p[a * 2], p[a * 2 + 1]);
            float d = Mathf.Sqrt(best);
            return put ? -d : d;
        }

        private static float Oval(float x, float y, float rx, float ry)
        {
            float dx = x / rx, dy = y / ry;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            // At the centre the gradient is undefined, so the smaller radius stands in as the
            // depth.
            if (d < 0.0001f) return -Mathf.Min(rx, ry);
            float gx = x / (rx * rx) / d, gy = y / (ry * ry) / d;
            float len = Mathf.Sqrt(gx * gx + gy * gy);
            // The ellipse value minus 1, over its gradient's length: close to the true distance
            // near the edge, rougher further away.
            return len > 0f ? (d - 1f) / len : 0f;
        }

        private static float Sq(float v) => v * v;
    }
}
