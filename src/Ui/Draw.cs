using UnityEngine;

namespace AllInOneHost.Ui
{
    internal static class Draw
    {
        // ---- container kinds, for the counters below ----------------------------------
        // Every painted primitive is charged against Now, so the counters show which
        // kind of container the paints of a pass went to.
        internal enum Layer { Other, Frame, Header, Cards, Buttons, Controls, Text }

        // The container the next paint is charged to.
        internal static Layer Now = Layer.Other;
        /// <summary>
        /// Sized to the seven Layer values and indexed by (int)Now, so adding a Layer means growing
        /// this array too.
        /// </summary>
        internal static readonly long[] Handed = new long[7];

        // ---- the silhouette -------------------------------------------------------------
        private static GUIStyle shadeStyle;

        // Paint only during a Repaint event, and not while hidden.
        internal static bool Painting =>
            !Hidden && Event.current != null && Event.current.type == EventType.Repaint;

        internal static bool Hidden;

        // Paints that were skipped because their area lies outside the view.
        internal static long Skipped;

        internal static long Frames;

        // Does the area, widened by room on every side, meet the view rect?
        internal static bool InView(Rect r, float room)
        {
            Rect v = Kit.View;
            // The comparisons are inclusive, so an area that only touches the widened edge still
            // counts as in view.
            return r.yMax + room >= v.yMin && r.y - room <= v.yMax &&
                   r.xMax + room >= v.xMin && r.x - room <= v.xMax;
        }

        // Gate before every paint: the room is eight pixels plus three quarters of the
        // larger extent. Counts the paint against Now, or counts it as skipped.
        internal static bool Hand(Rect r)
        {
            float room = r.width > r.height ? r.width : r.height;
            // Example: a 100x40 rect gets 8 + 0.75 * 100 = 83 pixels of room, so it still paints
            // while partly or wholly just past the view edge.
            if (!InView(r, 8f + 0.75f * room)) { Skipped++; return false; }
            Handed[(int)Now]++;          // passing the gate = reaching the primitive
            return true;
        }

        // The same radius on all four corners, clamped to half the short side.
        private static Vector4 Round(Rect r, float radius)
        {
            // Example: radius 12 on a 30x10 rect becomes 5; a negative radius becomes 0.
            float k = Mathf.Clamp(radius, 0f, Mathf.Min(r.width, r.height) * 0.5f);
            return new Vector4(k, k, k, k);
        }

        // A filled rounded rectangle: the white texture tinted with the colour.
        internal static void Fill(Rect r, Color c, float radius)
        {
            Image(r, Raster.White, c, radius);
        }

        // A texture drawn inside a rounded rectangle, tinted.
        internal static void Image(Rect r, Texture t, Color c, float radius)
        {
            // Near-transparent colours and sub-pixel rects return before Hand, so they count
            // neither as painted nor as skipped.
            if (!Painting || t == null || c.a <= 0.003f || r.width <= 0.5f || r.height <= 0.5f) return;
            if (!Hand(r)) return;
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true, 0f, c,
                            Vector4.zero, Round(r, radius));
        }

        // A highlight over the upper part of the rect.
        internal static void Shine(Rect r, float part, Color c, float radius)
        {
            Image(r, Raster.ShineOver(part), c, radius);
        }

        // Independent rounding per corner: x=TL y=TR z=BR w=BL, clamped to half
        // the short side so nothing distorts.
        internal static void Corners(Rect r, Color c, Vector4 radii)
        {
            if (!Painting || c.a <= 0.003f || r.width <= 0.5f || r.height <= 0.5f) return;
            if (!Hand(r)) return;
            float half = Mathf.Min(r.width, r.height) * 0.5f;
            radii = new Vector4(Mathf.Min(radii.x, half), Mathf.Min(radii.y, half),
                                Mathf.Min(radii.z, half), Mathf.Min(radii.w, half));
            GUI.DrawTexture(r, Raster.White, ScaleMode.StretchToFill, true, 0f, c,
                            Vector4.zero, radii);
        }

        // No rounding at all.
        internal static void Flat(Rect r, Texture t, Color c)
        {
            if (!Painting || t == null || c.a <= 0.003f) return;
            if (!Hand(r)) return;
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true, 0f, c, 0f, 0f);
        }

        // One piece of a larger texture, drawn flat and tinted.
        internal static void Part(Rect r, Texture t, Rect piece, Color c)
        {
            if (!Painting || t == null || c.a <= 0.003f || r.width <= 0.1f || r.height <= 0.1f) return;
            if (!Hand(r)) return;
            // DrawTextureWithTexCoords takes no colour, so the tint goes through GUI.color and is
            // restored afterwards, keeping later GUI calls untinted.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTextureWithTexCoords(r, t, piece, true);
            GUI.color = prev;
        }

        // A rounded rectangle with a transparent middle: the outline. The widths may
        // differ per side.
        internal static void Line(Rect r, Color c, float width, float radius)
        {
            Line(r, c, new Vector4(width, width, width, width), radius);
        }
        internal static void Line(Rect r, Color c, Vector4 widths, float radius)
        {
            if (!Painting || c.a <= 0.003f || r.width <= 0.5f || r.height <= 0.5f) return;
            if (!Hand(r)) return;
            // Non-zero widths make DrawTexture paint only the band along the edges, leaving the
            // middle empty.
            GUI.DrawTexture(r, Raster.White, ScaleMode.StretchToFill, true, 0f, c,
                            widths, Round(r, radius));
        }

        // An outline drawn with a texture instead of flat white.
        internal static void Rim(Rect r, Texture t, Color c, float width, float radius)
        {
            if (!Painting || t == null || c.a <= 0.003f || r.width <= 0.5f || r.height <= 0.5f) return;
            if (!Hand(r)) return;
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true, 0f, c,
                            new Vector4(width, width, width, width), Round(r, radius));
        }

        // A texture with per-corner rounding, clamped to half the short side.
        internal static void ImageCorners(Rect r, Texture t, Color c, Vector4 radii)
        {
            if (!Painting || t == null || c.a <= 0.003f || r.width <= 0.5f || r.height <= 0.5f) return;
            if (!Hand(r)) return;
            float cap = Mathf.Min(r.width, r.height) * 0.5f;
            radii = new Vector4(Mathf.Min(radii.x, cap), Mathf.Min(radii.y, cap),
                                Mathf.Min(radii.z, cap), Mathf.Min(radii.w, cap));
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true, 0f, c, Vector4.zero, radii);
        }

        // The soft edge under a card, drawn from the shadow texture as a nine-slice.
        internal static void Shadow(Rect r, float spread, float drop, float strength)
        {
            if (!Painting || Raster.Shade == null) return;
            // The cached style is rebuilt only when Raster.Shade is a different texture, so
            // replacing the shadow texture takes effect on the next call.
            if (shadeStyle == null || shadeStyle.normal.background != Raster.Shade)
            {
                shadeStyle = new GUIStyle();
                shadeStyle.normal.background = Raster.Shade;
                // The outer 48 pixels on each side of the texture are not stretched, so the soft
                // corners keep their shape at any size.
                shadeStyle.border = new RectOffset(48, 48, 48, 48);
            }
            // Example: spread 10 and drop 4 on (0, 0, 100, 50) give (-10, -6, 120, 70), the shadow
            // reaching further below than above.
            Rect s = new Rect(r.x - spread, r.y - spread + drop,
                              r.width + spread * 2f, r.height + spread * 2f);
            // The gate tests the spread shadow, not the card, so a shadow can paint while its card
            // is culled.
            if (!Hand(s)) return;
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, strength);
            shadeStyle.Draw(s, false, false, false, false);
            GUI.color = prev;
        }

        internal static Rect Grow(Rect r, float by)
        {
            // A negative amount shrinks the rect on every side.
            return new Rect(r.x - by, r.y - by, r.width + by * 2f, r.height + by * 2f);
        }

        // Scale about the centre.
        internal static Rect Scale(Rect r, float k)
        {
            // Example: k = 0.5 on a 100x40 rect gives 50x20 with the same centre.
            float w = r.width * k, h = r.height * k;
            return new Rect(r.center.x - w * 0.5f, r.center.y - h * 0.5f, w, h);
        }

        internal static Rect Centred(Vector2 middle, float w, float h)
        {
            return new Rect(middle.x - w * 0.5f, middle.y - h * 0.5f, w, h);
        }
    }
}
