/*
 * Paints a soft glass plate into a small texture for each panel. Glass copies a Slate's texture,
 * buffer, grid size and timestamp into the static working fields, runs Renew, and copies them
 * back. Renew rebuilds the texture when the grid size changes and limits repaints to about thirty
 * per second. Paint fills the buffer with a body colour and four elliptical light pools whose
 * placement sways slowly. The static fields hold one slate's state only for the length of one
 * call.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace AllInOneHost.Ui;

// The plates behind our panels are painted into a small texture rather than
// rendered, and are repainted at a limited rate.
internal static class Backdrop
{
    // Each panel holds its own canvas, pixel buffer and grid; a plate swaps
    // them into the renewal fields for the one paint.
    internal sealed class Slate
    {
        internal Texture2D Canvas;
        internal Color32[] Pixels;
        internal int Across;
        internal int Down;
        /// <summary>
        /// A negative value means never painted, so the next Renew paints at once.
        /// </summary>
        internal float PaintedAt = -1f;
    }

    /// <summary>
    /// Main is the slate used by the four-argument Glass overload, and Side is a second,
    /// independent slate.
    /// </summary>
    internal static readonly Slate Main = new();
    internal static readonly Slate Side = new();
    private static Texture2D canvas;
    private static Color32[] pixels;
    private static int across, down;
    private static float paintedAt = -1f;

    // { centre.x, centre.y, semi-axis.x, semi-axis.y, strength, palette }
    private static readonly float[,] Lights =
    {
        { 0.25f, 0.75f, 0.22f, 0.26f, 0.20f, 3 },
        { 0.52f, 0.72f, 0.26f, 0.30f, 0.30f, 2 },
        { 0.70f, 0.40f, 0.30f, 0.34f, 0.32f, 1 },
        { 0.30f, 0.35f, 0.28f, 0.32f, 0.36f, 0 },
    };

    internal static Texture Glass(float width, float height, float brightness, float opacity)
        => Glass(Main, width, height, brightness, opacity);

    internal static Texture Glass(Slate slate, float width, float height, float brightness, float opacity)
    {
        canvas = slate.Canvas; pixels = slate.Pixels;
        across = slate.Across; down = slate.Down;
        paintedAt = slate.PaintedAt;
        var result = Renew(width, height, brightness, opacity);
        // Copying back keeps a rebuilt texture and the new timestamp with this slate, so its next
        // call can reuse them.
        slate.Canvas = canvas; slate.Pixels = pixels;
        slate.Across = across; slate.Down = down;
        slate.PaintedAt = paintedAt;
        return result;
    }

    private static Texture Renew(float width, float height, float brightness, float opacity)
    {
        const int wide = 84;
        // Columns are fixed and rows follow the plate's aspect ratio, clamped to 8–160. A 400×200
        // plate gives 84·200/400 = 42 rows. The Max guard avoids dividing by a zero width.
        var wanted = Mathf.Clamp(Mathf.RoundToInt(wide * height
            / Mathf.Max(1f, width)), 8, 160);

        // Any change of grid size destroys the old texture and starts a new buffer. Resetting
        // paintedAt forces a paint on this same call.
        if (canvas == null || across != wide || down != wanted)
        {
            if (canvas != null) Object.Destroy(canvas);
            canvas = Raster.Blank(wide, wanted);
            pixels = new Color32[wide * wanted];
            across = wide;
            down = wanted;
            paintedAt = -1f;
        }

        var now = Time.unscaledTime;
        // Unscaled time keeps the animation running when time scale changes. Within 1/30 s of the
        // last paint, the previous texture is returned unchanged.
        if (paintedAt >= 0f && now - paintedAt
            < 1f / 30f)
        {
            return canvas;
        }

        paintedAt = now;
        Paint(width, height, brightness, opacity, now);
        return canvas;
    }

    private static void Paint(float width, float height, float brightness, float opacity, float now)
    {
        var period = 16f;
        // The sheen swings forth and back over two periods.
        var wave = now % (period * 2f) / period;
        if (wave > 1f) wave = 2f - wave;

        float split, lead, angle;
        // The first half eases from rest to a shift of 0.04 and −0.03 with an 8° turn. The second
        // half carries this across to the opposite shift and a −6° turn.
        if (wave < 0.5f)
        {
            var blend = Motion.Smooth(wave / 0.5f);
            split = Mathf.Lerp(0f, 0.04f, blend);
            lead = Mathf.Lerp(0f, -0.03f, blend);
            angle = Mathf.Lerp(0f, 8f, blend);
        }
        else
        {
            var blend = Motion.Smooth((wave - 0.5f) / 0.5f);
            split = Mathf.Lerp(0.04f, -0.04f, blend);
            lead = Mathf.Lerp(-0.03f, 0.03f, blend);
            angle = Mathf.Lerp(8f, -6f, blend);
        }

        // The figure is painted larger than the plate, so its edges never show.
        var figureWidth = width * 1.8f;
        var figureHeight = height * 1.8f;
        var midX = width * 0.5f;
        var midY = height * 0.5f;
        var driftX = split * figureWidth;
        var driftY = lead * figureHeight;
        var turn = Mathf.Cos(-angle * Mathf.Deg2Rad);
        var twist = Mathf.Sin(-angle * Mathf.Deg2Rad);

        var body = Color.Lerp(new Color(0.078431375f, 0.094117649f, 0.125490203f), new Color(0.203921571f, 0.235294119f, 0.298039228f), Mathf.Clamp01(brightness));
        var gain = Mathf.Clamp(opacity, 0.2f, 1f);
        var lift = Palette.Gain * Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(0.2f, 1f, opacity));

        for (var r = 0; r < down; r++)
        {
            // Row 0 samples near py = height, so plate y runs opposite to the row index.
            var py = (1f - (r + 0.5f) / down) * height;
            for (var c = 0; c < across; c++)
            {
                var px = (c + 0.5f) / across * width;

                var cx = px - midX - driftX;
                var cy = py - midY - driftY;
                // The centred sample turns by the direction the current has
                // swept to; each pixel asks which source point now sits here.
                var sampleX = cx * turn - cy * twist + midX;
                var sampleY = cx * twist + cy * turn + midY;
                // Adding 0.4·width before dividing by 1.8·width maps the plate's centre to u =
                // 0.5. The plate spans u from about 0.22 to 0.78 of the figure.
                var sampleU = (sampleX + 0.4f * width) / figureWidth;
                var sampleV = (sampleY + 0.4f * height) / figureHeight;
                const float pool = 0.7f;
                float kept = gain;
                float red = body.r;
                float green = body.g;
                float blue = body.b;
                for (var i = 0; i < 4; i++)
                {
                    var hotU = (sampleU - Lights[i, 0]) / Lights[i, 2];
                    var hotV = (sampleV - Lights[i, 1]) / Lights[i, 3];
                    // Each offset is scaled by its light's semi-axes, so the distance is
                    // elliptical. A light reaches only out to 0.7 of those axes.
                    var distance = Mathf.Sqrt(hotU * hotU + hotV * hotV);
                    if (!(distance < pool))
                    {
                        continue;
                    }

                    // Strength falls linearly from strength·lift at the centre to zero at the
                    // pool's edge.
                    var mix = Lights[i, 4] * lift * (1f - distance / pool);
                    if (!(mix > 0f))
                    {
                        continue;
                    }

                    var tint = Palette.Lights[(int)Lights[i, 5]];
                    // The tint is layered over the colour so far. With kept 0.5 and mix 0.2, total
                    // = 0.2 + 0.4 = 0.6, and the colour is the weighted sum divided by 0.6.
                    var total = mix + kept * (1f - mix);
                    red = (tint.r * mix + red * kept * (1f - mix)) / total;
                    green = (tint.g * mix + green * kept * (1f - mix)) / total;
                    blue = (tint.b * mix + blue * kept * (1f - mix)) / total;
                    kept = total;
                }

                pixels[r * across + c] = new Color32(
                    (byte)(red * 255f),
                    (byte)(green * 255f),
                    (byte)(blue * 255f),
                    (byte)(Mathf.Clamp01(kept) * 255f));
            }
        }

        canvas.SetPixels32(pixels);
        // This uploads the buffer without recalculating mipmaps and leaves the texture readable.
        canvas.Apply(false, false);
    }
}
