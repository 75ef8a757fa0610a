using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Ui;

// A press ripple painted into a small texture per button key: a soft disc
// grows from the touch point over a rim shaped like the button's rounded
// box, and the whole picture fades out over Length seconds.
internal static class Glaze
{
    /// <summary>
    /// One ripple's state per button key; the texture and pixel buffer are kept between frames and
    /// rebuilt only when the size changes.
    /// </summary>
    private sealed class Surface
    {
        internal Texture2D Canvas;
        internal Color32[] Pixels;
        internal Color[] Rim;
        internal int RimW;
        internal int RimH;
        internal Color RimOwn;
        internal Color RimNear;
        internal float RimWide;
        internal float RimTall;
        /// <summary>
        /// Set by both Get and Paint; Sweep drops a surface once this falls more than 900 frames
        /// behind.
        /// </summary>
        internal int LastFrame;
        internal Vector2 From;
        /// <summary>
        /// Far in the past, so that a new surface shows nothing: elapsed time is well past Length.
        /// </summary>
        internal float Began = -100f;
    }
    private static readonly Dictionary<string, Surface> Surfaces = new();

    internal const float Length = 0.8f;
    // Key times along the ripple, with the share of the full radius and the
    // opacity at each, and the cubic curve used between one key and the next.
    private static readonly float[] At = { 0.00f, 0.05f, 0.22f, 0.62f, 1.00f };
    /// <summary>
    /// The At, Grow and Show arrays must stay the same length, and Bend needs one row per gap
    /// between keys.
    /// </summary>
    private static readonly float[] Grow = { 0.06f, 0.22f, 0.70f, 0.93f, 1.00f };
    private static readonly float[] Show = { 0.00f, 1.00f, 1.00f, 0.715f, 0.00f };
    private static readonly float[,] Bend =
    {
        { 0.20f, 0.90f, 0.40f, 1.00f },
        { 0.15f, 0.85f, 0.35f, 1.00f },
        { 0.25f, 0.60f, 0.30f, 1.00f },
        { 0.30f, 0.40f, 0.30f, 1.00f },
    };

    /// <summary>
    /// Reused by Sweep so that no new list is made on each call.
    /// </summary>
    private static readonly List<string> Old = new();
    internal static void Ripple(string key, Vector2 local, Vector2 box)
    {
        Surface s = Get(key);
        s.From = local;
        s.Began = Time.unscaledTime;
    }

    // The ripple's picture for this frame, or null when none is running.
    // The disc runs from the near colour at its centre to the own colour at
    // its edge, and is laid under the faded rim.
    internal static Texture Paint(string key, Rect r, Color own, Color near)
    {
        if (!Draw.Painting)
        {
            return null;
        }
        if (!Surfaces.TryGetValue(key, out Surface s))
        {
            return null;
        }
        // A negative elapsed time also ends the picture, so a start time ahead of the clock never
        // paints.
        float t = Time.unscaledTime - s.Began;
        if (t >= Length || t < 0f)
        {
            return null;
        }
        // Half resolution, with the width capped at 512 and the height at 128. For example, a 300
        // by 46 button gives a 150 by 23 texture.
        int w = Mathf.Clamp(Mathf.CeilToInt(r.width * 0.5f), 4, 512);   // 2 units a pixel
        int h = Mathf.Clamp(Mathf.CeilToInt(r.height * 0.5f), 4, 128);
        if (s.Canvas == null || s.Canvas.width != w || s.Canvas.height != h)
        {
            if (s.Canvas != null)
            {
                Object.Destroy(s.Canvas);
            }
            s.Canvas = Raster.Blank(w, h);
            // The pixel buffer is replaced together with the texture, so its length is always w
            // times h.
            s.Pixels = new Color32[w * h];
        }
        s.LastFrame = Time.frameCount;
        Rim(s, w, h, r.width, r.height, own, near);

        // The radius and the opacity along the curve of the current key.
        float p = t / Length;
        int k = 0;
        // Stops at k = 3, so k + 1 never passes the last key. For example, p = 0.3 gives k = 2,
        // since 0.22 < 0.3 <= 0.62, and frac is (0.3 - 0.22) / 0.4 = 0.2.
        while (k < 3 && p > At[k + 1])
        {
            k++;
        }
        float frac = (p - At[k]) / (At[k + 1] - At[k]);
        float e = Motion.Curve(Bend[k, 0], Bend[k, 1], Bend[k, 2], Bend[k, 3], frac);
        float grow = Mathf.Lerp(Grow[k], Grow[k + 1], e);
        float shown = Mathf.Lerp(Show[k], Show[k + 1], e);
        // The whole picture fades in, eases down and fades out.
        float fade = p < 0.06f ? p / 0.06f
            : p < 0.4f ? Mathf.Lerp(1f, 0.78f, (p - 0.06f) / 0.34f)
            : Mathf.Lerp(0.78f, 0f, (p - 0.4f) / 0.6f);

        // At full growth the radius is 1.1 times half the width, times the
        // square root of two.
        float reach = r.width * 1.10f * 0.5f * 1.4142135f * grow;
        // The 0.5 floor keeps a zero-width rect from dividing by zero.
        float invr = 1f / Mathf.Max(0.5f, reach);
        for (int y = 0; y < h; y++)
        {
            // Texture rows count up from the bottom, so row y is mapped to the height minus y,
            // which puts row 0 at the lower edge of the rect.
            float cy = (h - y - 0.5f) / h * r.height - s.From.y;
            for (int x = 0; x < w; x++)
            {
                float cx = (x + 0.5f) / w * r.width - s.From.x;
                float d = Mathf.Sqrt(cx * cx + cy * cy) * invr;
                float wt, rr, gg, bb;
                // Within 0.45 of the radius the disc shades from near to a dimmed own colour; it
                // then fades to nothing at 0.70 and leaves the rest empty.
                if (d <= 0.45f)
                {
                    float f = d / 0.45f;
                    wt = Mathf.Lerp(1f, 0.65f, f);
                    rr = Mathf.Lerp(near.r, own.r * 0.65f, f);
                    gg = Mathf.Lerp(near.g, own.g * 0.65f, f);
                    bb = Mathf.Lerp(near.b, own.b * 0.65f, f);
                }
                else if (d < 0.70f)
                {
                    float f = (d - 0.45f) / 0.25f;
                    wt = Mathf.Lerp(0.65f, 0f, f);
                    // The colour is premultiplied by its weight, as Lay expects.
                    rr = own.r * wt;
                    gg = own.g * wt;
                    bb = own.b * wt;
                }
                else
                {
                    wt = 0f;
                    rr = 0f;
                    gg = 0f;
                    bb = 0f;
                }
                wt *= shown;
                rr *= shown;
                gg *= shown;
                bb *= shown;
                Color under = s.Rim[y * w + x];
                float a = under.a * fade;
                // The faded rim lies on top, and the disc shows through whatever the rim leaves.
                float keep = 1f - a;
                float oa = a + wt * keep;
                float orr = under.r * fade + rr * keep;
                float og = under.g * fade + gg * keep;
                float ob = under.b * fade + bb * keep;
                // Un-premultiplies for the texture. Almost clear pixels are written as clear white
                // instead of being divided by a tiny alpha.
                s.Pixels[y * w + x] = oa <= 0.002f
                    ? new Color32(255, 255, 255, 0)
                    : new Color32(Byte(orr / oa), Byte(og / oa), Byte(ob / oa), Byte(oa));
            }
        }
        s.Canvas.SetPixels32(s.Pixels);
        // Writes no mipmaps and keeps the texture readable, so the next frame can write to it
        // again.
        s.Canvas.Apply(false, false);
        return s.Canvas;
    }

    private static byte Byte(float v)
    {
        // Adding 0.5 rounds to the nearest byte instead of truncating.
        return (byte)(Mathf.Clamp01(v) * 255f + 0.5f);
    }

    // The rim: a grey fill inside the rounded box, with a thin near-coloured
    // edge and a wider own-coloured glow laid over it. Rebuilt only when the
    // size or the colours change.
    private static void Rim(Surface s, int w, int h, float wide, float tall,
        Color own, Color near)
    {
        // Sizes in units within half a unit count as unchanged, so small jitter in the layout does
        // not rebuild the rim.
        if (s.Rim != null && s.RimW == w && s.RimH == h
            && Mathf.Abs(s.RimWide - wide) < 0.5f && Mathf.Abs(s.RimTall - tall) < 0.5f
            && s.RimOwn == own && s.RimNear == near)
        {
            return;
        }
        if (s.Rim == null || s.Rim.Length != w * h)
        {
            s.Rim = new Color[w * h];
        }
        s.RimW = w;
        s.RimH = h;
        s.RimWide = wide;
        s.RimTall = tall;
        s.RimOwn = own;
        s.RimNear = near;
        // A 46-unit-tall box has a scale of 1; every rim width grows with the box's height.
        float scale = tall / 46f;
        // A radius of half the height makes the ends fully round.
        float radius = tall * 0.5f;
        // The size of one texture pixel in units, so the grey fill's edge is ramped over about one
        // pixel.
        float step = Mathf.Max(wide / w, tall / h);
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float px = (x + 0.5f) / w * wide;
                float py = (h - y - 0.5f) / h * tall;
                // The sign is flipped, so depth inside the box is positive.
                float edge = -Edge(px, py, wide, tall, radius);
                // The fill reaches its 0.55 grey once the pixel is 1.5 * scale deep; outside the
                // box it is zero.
                float back = 0.55f * Mathf.Clamp01((edge - 1.5f * scale) / step + 0.5f);
                float a = Raster.Phi((1f * scale - edge) / (3f * scale));
                float b = Raster.Phi((3f * scale - edge) / (9f * scale));
                Color top = Lay(new Color(near.r * a, near.g * a, near.b * a, a),
                    new Color(back, back, back, back));
                top = Lay(new Color(own.r * b, own.g * b, own.b * b, b), top);
                s.Rim[y * w + x] = top;
            }
        }
    }

    // Signed distance to the rounded box; inside is negative.
    private static float Edge(float x, float y, float wide, float tall, float radius)
    {
        float qx = Mathf.Abs(x - wide * 0.5f) - (wide * 0.5f - radius);
        float qy = Mathf.Abs(y - tall * 0.5f) - (tall * 0.5f - radius);
        float ox = Mathf.Max(qx, 0f);
        float oy = Mathf.Max(qy, 0f);
        // For example, the centre of a 300 by 46 box gives qx = -127 and qy = 0, so it returns
        // -23, half the height inside.
        return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
    }

    // Premultiplied over: under taken through what the top leaves of it.
    private static Color Lay(Color top, Color under)
    {
        float keep = 1f - top.a;
        return new Color(top.r + under.r * keep, top.g + under.g * keep,
            top.b + under.b * keep, top.a + under.a * keep);
    }

    private static Surface Get(string key)
    {
        if (!Surfaces.TryGetValue(key, out Surface s))
        {
            s = new Surface();
            Surfaces[key] = s;
        }
        s.LastFrame = Time.frameCount;
        return s;
    }

    // Surfaces unused for more than 900 frames are dropped with their
    // textures.
    internal static void Sweep()
    {
        // Keys are gathered first because removing from the dictionary while walking it would
        // throw.
        Old.Clear();
        foreach (KeyValuePair<string, Surface> p in Surfaces)
        {
            if (Time.frameCount - p.Value.LastFrame > 900)
            {
                Old.Add(p.Key);
            }
        }
        foreach (string key in Old)
        {
            if (Surfaces[key].Canvas != null)
            {
                Object.Destroy(Surfaces[key].Canvas);
            }
            Surfaces.Remove(key);
        }
    }
}
