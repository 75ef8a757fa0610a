/*
 * Builds and caches the textures that an immediate-mode UI draws with: icon stencils rasterised
 * from shape tests, three-stop gradients, soft glows, and pill-shaped glass cards with inset light
 * and drop shadows. Ready must run before anything is drawn. It paints the fixed set once, while
 * White is still null, and repaints the palette-driven fills whenever Palette.Stamp changes. Icons
 * are built from Piece predicates sampled on a 24-unit grid. Card faces are painted on demand by
 * Lay for each coat and quarter-pixel height, under a per-frame time budget, and drawn as
 * horizontally stretched GUIStyles. Two-colour rings are cached under quantised colour keys and
 * evicted oldest first.
 */
using System.Diagnostics;
using UnityEngine;

namespace AllInOneHost.Ui;

internal static class Raster
{
    /// <summary>
    /// Edge length in pixels of the textures that Picture draws fresh; their shapes are laid out in
    /// the 24-unit space that Stencil scales to this size.
    /// </summary>
    private const int PictureSize = 40;

    /// <summary>
    /// A 4 by 4 opaque white texture. Ready also treats it as the flag for the fixed set: while it
    /// is null, or destroyed, PaintFixed runs again.
    /// </summary>
    internal static Texture2D White;

    /// <summary>A soft circle, fading out towards its rim.</summary>
    internal static Texture2D Soft;

    /// <summary>The colour wheel: five colours round a centre.</summary>
    internal static Texture2D Conic;

    /// <summary>
    /// Tick through Person, apart from the themed Sweep and Slant, are painted once by PaintFixed.
    /// The stencils among them are white with the shape held in alpha, so GUI.color sets their
    /// colour when drawn.
    /// </summary>
    internal static Texture2D Tick;
    internal static Texture2D Cross;
    /// <summary>
    /// A black square 97 pixels wide whose alpha is 1 at the centre and falls off smoothly to
    /// nearly 0 at 48 pixels out.
    /// </summary>
    internal static Texture2D Shade;
    internal static Texture2D Grip;
    internal static Texture2D Arrow;
    internal static Texture2D Lens;
    internal static Texture2D Corner;
    /// <summary>
    /// A 128 by 1 strip running through palette colours A, B and C from its first column to its
    /// last, repainted in place by PaintThemed.
    /// </summary>
    internal static Texture2D Sweep;
    /// <summary>
    /// A 32 by 32 tile with the same three palette stops as Sweep at a 135 degree slant, repainted
    /// in place by PaintThemed.
    /// </summary>
    internal static Texture2D Slant;
    internal static Texture2D Infinity;
    internal static Texture2D Wings;
    internal static Texture2D Calm;
    internal static Texture2D Bolt;
    internal static Texture2D Shield;
    internal static Texture2D Aim;
    internal static Texture2D Person;

    /// <summary>
    /// The sweep's pixels, kept so a fresh palette repaints into them instead of allocating again.
    /// </summary>
    private static Color[] sweepPixels;

    /// <summary>The window's tint, kept for the same reason as <see cref="sweepPixels"/>.</summary>
    private static Color[] slantPixels;

    /// <summary>The heading's bloom, kept for the same reason as <see cref="sweepPixels"/>.</summary>
    private static Color[] bloomPixels;

    /// <summary>
    /// A 64 pixel square that is clear inside 55% of its half-width and rises smoothly to full
    /// alpha at the edge midpoints and beyond.
    /// </summary>
    internal static Texture2D Inner;

    /// <summary>One heading's wash, at the palette's own three colours.</summary>
    internal static Texture2D Bloom;

    /// <summary>
    /// A 32 by 1 strip fading from nearly solid at column 0 to nearly clear at the last column.
    /// </summary>
    internal static Texture2D Trail;

    /// <summary>
    /// The card's reference height in card units. PaintCast scales by height / Tall, so a 46 pixel
    /// card is painted at one pixel per unit, and Ends paints Tall * Fine rows.
    /// </summary>
    internal const float Tall = 46f;

    /// <summary>
    /// The horizontal offset, in card units, of the right end strip. Ends covers 46 units (92
    /// pixels at Fine), so the right strip spans units 40 to 86, the card's full length.
    /// </summary>
    private const float Run = 40f;
    /// <summary>
    /// Shadow room, in card units at the reference height, that PaintCast adds on every side of a
    /// shadowed coat. It is scaled with the cast, so a 23 pixel card gets 14 pixels.
    /// </summary>
    internal const float Room = 28f;

    /// <summary>
    /// Pixels per card unit for the fixed card pictures (ends and feet), and the starting value of
    /// density.
    /// </summary>
    private const int Fine = 2;

    /// <summary>
    /// Soft light strips for the card's two rounded ends, painted by Ends and drawn by LayEnds.
    /// </summary>
    internal static Texture2D RimLeft;
    internal static Texture2D RimRight;

    /// <summary>The glass's hot spot, in its own coordinates.</summary>
    internal static Texture2D Glint;
    /// <summary>
    /// A 128 by 64 glow whose peak, 0.85, sits past the texture's corner, so only a fading lobe
    /// reaches into it.
    /// </summary>
    internal static Texture2D Spot;

    /// <summary>One glass front; see <see cref="Ready(Coat, float)"/>.</summary>
    internal enum Coat
    {
        UnderRest,
        UnderPressed,
        UnderLight,
        FaceRest,
        FacePressed,
        FaceLight,
    }
    /// <summary>
    /// A 64 by 16 opaque gradient over the palette, mixed with Palette.Veil, repainted on each
    /// palette change.
    /// </summary>
    internal static Texture2D Main;
    /// <summary>
    /// 96 by 32 translucent card fills, repainted on each palette change into darkPixels and
    /// lightPixels.
    /// </summary>
    internal static Texture2D CardDark;
    internal static Texture2D CardLight;
    /// <summary>
    /// One-column vertical falloffs for shadows under a card, painted once by Foot.
    /// </summary>
    internal static Texture2D FootDark;
    internal static Texture2D FootLight;
    internal static Texture2D Sill;

    /// <summary>
    /// Pixel buffers kept alongside Main, CardDark and CardLight so each palette repaint writes
    /// into the same arrays.
    /// </summary>
    private static Color[] mainPixels;
    private static Color[] darkPixels;
    private static Color[] lightPixels;

    /// <summary>
    /// The palette stamp that the themed textures were last painted for. int.MinValue forces the
    /// first repaint, and Ready resets it after a fixed repaint.
    /// </summary>
    private static int paintedFor = int.MinValue;

    /// <summary>One toolbar picture per index into Palette.Tabs.</summary>
    internal static readonly Texture2D[] Glyph = new Texture2D[9];

    /// <summary>
    /// Gradient squares, 32 pixels each, one per tab colour. PaintFixed reads Palette.Tabs[0] to
    /// [8] for them, and PaintThemed never repaints them.
    /// </summary>
    internal static readonly Texture2D[] Tile = new Texture2D[9];

    /// <summary>
    /// One gradient strip per palette entry, rebuilt only when the number of entries changes.
    /// </summary>
    internal static Texture2D[] Chips = new Texture2D[0];
    /// <summary>
    /// Shine textures keyed by whole percent, 1 to 100, filled in by ShineOver and kept.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Texture2D> Shines = new();

    /// <summary>The named picture, drawn fresh for the names not painted up front; null when unknown.</summary>
    internal static Texture2D Picture(string name)
    {
        // Names held in fields or Glyph return the shared texture, which is null until Ready has
        // painted it. Every other name builds a new 40 pixel texture on each call, which nothing
        // here keeps or destroys, so a caller that asks often should hold on to the result.
        switch (name)
        {
            case "tick":
                return Tick;
            case "cross":
                return Cross;
            case "lens":
                return Lens;
            case "infinity":
                return Infinity;
            case "wings":
                return Wings;
            case "calm":
                return Calm;
            case "bolt":
                return Bolt;
            case "shield":
                return Shield;
            case "aim":
                return Aim;
            case "person":
                return Person;
            case "house":
                return Glyph[1];
            case "people":
                return Glyph[2];
            case "spark":
                return Glyph[3];
            case "door":
                return Glyph[4];
            case "gem":
                return Glyph[5];
            case "cart":
                return Glyph[6];
            case "globe":
                return Glyph[7];
            case "heart":
                // Two discs over a downward triangle. Shape coordinates have Y growing downwards,
                // so the tip at y 20.8 is the bottom.
                return Stencil(PictureSize,
                    Dot(8.4f, 9f, 4.7f),
                    Dot(15.6f, 9f, 4.7f),
                    Shape(3.9f, 10.6f, 20.1f, 10.6f, 12f, 20.8f));
            case "medic":
                return Stencil(PictureSize,
                    Seg(12f, 4f, 12f, 20f, 5.6f),
                    Seg(4f, 12f, 20f, 12f, 5.6f));
            case "skull":
                // One predicate does the whole skull, because Stencil only adds pieces together:
                // holes such as eyes and teeth have to be cut out inside a single test.
                return Stencil(PictureSize, Of((x, y) =>
                {
                    // Squared radii are compared to avoid a square root: 60.84 is 7.8 squared for
                    // the cranium, and 5.29 is 2.3 squared for each eye.
                    bool head = Sq(x - 12f) + Sq(y - 10.5f) <= 60.840004f
                                || (x >= 8f && x <= 16f && y >= 14f && y <= 20.8f);
                    bool eyes = Sq(x - 9f) + Sq(y - 11f) <= 5.29f || Sq(x - 15f) + Sq(y - 11f) <= 5.29f;
                    // Two thin vertical gaps, 0.9 units wide, cut into the jaw below y 17.6.
                    bool teeth = y > 17.6f && (Mathf.Abs(x - 10.6f) < 0.45f || Mathf.Abs(x - 13.4f) < 0.45f);
                    return head && !eyes && !teeth;
                }));
            case "arrow":
                return Stencil(PictureSize,
                    Seg(3.5f, 12f, 16f, 12f, 2.8f),
                    Shape(12.5f, 5.8f, 21f, 12f, 12.5f, 18.2f));
            case "truck":
                return Stencil(PictureSize,
                    Shape(1.8f, 6.5f, 14f, 6.5f, 14f, 16.8f, 1.8f, 16.8f),
                    Shape(15f, 9.5f, 19.4f, 9.5f, 22.2f, 13.2f, 22.2f, 16.8f, 15f, 16.8f),
                    Dot(6.4f, 18.4f, 2.3f),
                    Dot(17.6f, 18.4f, 2.3f));
            case "tube":
                return Stencil(PictureSize,
                    RingAt(12f, 12f, 8.6f, 2.2f),
                    Seg(12f, 6.8f, 12f, 13f, 2.4f),
                    Shape(8.4f, 12.2f, 15.6f, 12.2f, 12f, 17.2f));
            case "crown":
                return Stencil(PictureSize,
                    Shape(2.8f, 7.5f, 7.6f, 12.6f, 12f, 4.4f, 16.4f, 12.6f, 21.2f, 7.5f, 19.2f, 19f, 4.8f, 19f));
            case "dumbbell":
                return Stencil(PictureSize,
                    Seg(6f, 12f, 18f, 12f, 2.6f),
                    Shape(3.6f, 6.6f, 7.6f, 6.6f, 7.6f, 17.4f, 3.6f, 17.4f),
                    Shape(16.4f, 6.6f, 20.4f, 6.6f, 20.4f, 17.4f, 16.4f, 17.4f),
                    Part(Shape(1.4f, 9.2f, 3.6f, 9.2f, 3.6f, 14.8f, 1.4f, 14.8f), 0.8f),
                    Part(Shape(20.4f, 9.2f, 22.6f, 9.2f, 22.6f, 14.8f, 20.4f, 14.8f), 0.8f));
            case "jump":
                return Stencil(PictureSize,
                    Seg(5f, 12.5f, 12f, 5.5f, 3f),
                    Seg(12f, 5.5f, 19f, 12.5f, 3f),
                    Part(Seg(5f, 19.5f, 12f, 12.5f, 3f), 0.7f),
                    Part(Seg(12f, 12.5f, 19f, 19.5f, 3f), 0.7f));
            case "speed":
                return Stencil(PictureSize,
                    Shape(9.5f, 4.5f, 21.5f, 12f, 9.5f, 19.5f, 12.5f, 12f),
                    Part(Seg(2f, 8f, 8.5f, 8f, 2.2f), 0.8f),
                    Part(Seg(1f, 12f, 9f, 12f, 2.2f), 0.8f),
                    Part(Seg(2f, 16f, 8.5f, 16f, 2.2f), 0.8f));
            case "throw":
                return Stencil(PictureSize,
                    Of((x, y) =>
                    {
                        // A band between radius 7.8 (60.84) and 10.2 (104.04) around (12, 17),
                        // kept only above y 16 and left of x 19 so that it forms an arc ending at
                        // the arrow head.
                        float d = Sq(x - 12f) + Sq(y - 17f);
                        return y <= 16f && x <= 19f && d <= 104.03999f && d >= 60.840004f;
                    }),
                    Shape(16.4f, 13.8f, 22.6f, 15.6f, 19f, 20.6f),
                    Dot(4.6f, 18.2f, 2.6f));
            case "map":
                return Stencil(PictureSize,
                    Shape(2.5f, 6f, 8.5f, 4f, 8.5f, 18f, 2.5f, 20f),
                    Part(Shape(8.5f, 4f, 15.5f, 6f, 15.5f, 20f, 8.5f, 18f), 0.55f),
                    Shape(15.5f, 6f, 21.5f, 4f, 21.5f, 18f, 15.5f, 20f));
            case "gear":
            {
                System.Collections.Generic.List<Piece> pieces = new() { RingAt(12f, 12f, 5.2f, 3.4f) };
                for (int tooth = 0; tooth < 8; tooth++)
                {
                    // Teeth sit every 45 degrees. For example, tooth 2 has turn π/2, so its
                    // segment runs from (12, 18.4) to (12, 21.4), straight down in this Y-down
                    // space.
                    float turn = tooth * Mathf.PI / 4f;
                    pieces.Add(Seg(12f + (Mathf.Cos(turn) * 6.4f), 12f + (Mathf.Sin(turn) * 6.4f),
                        12f + (Mathf.Cos(turn) * 9.4f), 12f + (Mathf.Sin(turn) * 9.4f), 3.2f));
                }
                return Stencil(PictureSize, pieces.ToArray());
            }
            case "trash":
                return Stencil(PictureSize,
                    Shape(6f, 8.2f, 18f, 8.2f, 16.8f, 21f, 7.2f, 21f),
                    Seg(4f, 6f, 20f, 6f, 2.2f),
                    Seg(10f, 3.6f, 14f, 3.6f, 2.2f));
            case "reset":
                return Stencil(PictureSize,
                    Of((x, y) =>
                    {
                        float d = Sq(x - 12f) + Sq(y - 12.5f);
                        // A ring between radius 5.8 and 8.4, with the part right of x 12 and above
                        // y 9.5 removed to leave the gap that the arrow head fills.
                        return d <= 70.55999f && d >= 33.640003f && (!(x > 12f) || !(y < 9.5f));
                    }),
                    Shape(12.2f, 1.8f, 19.4f, 5f, 13.2f, 10.2f));
            case "lock":
                return Stencil(PictureSize,
                    Of((x, y) => x >= 5.4f && x <= 18.6f && y >= 10.6f && y <= 21f
                                 && Sq(x - 12f) + Sq(y - 15.4f) > 3.2399998f),
                    Of((x, y) =>
                    {
                        float d = Sq(x - 12f) + Sq(y - 10.6f);
                        return y <= 10.6f && d <= 38.44f && d >= 14.44f;
                    }));
            case "ban":
                return Stencil(PictureSize,
                    RingAt(12f, 12f, 8.2f, 2.8f),
                    Seg(6.4f, 17.6f, 17.6f, 6.4f, 2.8f));
            case "exit":
                return Stencil(PictureSize,
                    Seg(4f, 4f, 4f, 20f, 2.4f),
                    Seg(4f, 4f, 11f, 4f, 2.4f),
                    Seg(4f, 20f, 11f, 20f, 2.4f),
                    Seg(8.5f, 12f, 17f, 12f, 2.6f),
                    Shape(15f, 7f, 21.5f, 12f, 15f, 17f));
            case "coin":
                return Stencil(PictureSize,
                    RingAt(12f, 12f, 8.6f, 2.2f),
                    Seg(12f, 6.2f, 12f, 17.8f, 2f),
                    Seg(15f, 8.8f, 9.4f, 8.8f, 1.9f),
                    Seg(9.4f, 8.8f, 9.4f, 12f, 1.9f),
                    Seg(9.4f, 12f, 14.6f, 12f, 1.9f),
                    Seg(14.6f, 12f, 14.6f, 15.2f, 1.9f),
                    Seg(14.6f, 15.2f, 9f, 15.2f, 1.9f));
            case "eye":
                return Stencil(PictureSize,
                    Oval(12f, 12f, 9.6f, 5.4f, 2.2f),
                    Dot(12f, 12f, 3f));
            case "speaker":
                return Stencil(PictureSize,
                    Shape(2.6f, 9f, 6.8f, 9f, 11.6f, 4.4f, 11.6f, 19.6f, 6.8f, 15f, 2.6f, 15f),
                    Of((x, y) =>
                    {
                        float d = Sq(x - 12f) + Sq(y - 12f);
                        // The sound waves are two concentric bands, radius 3.8 to 5.6 and 7.6 to
                        // 9.4, kept right of x 14.
                        return x >= 14f && ((d <= 31.359999f && d >= 14.44f) || (d <= 88.35999f && d >= 57.76f));
                    }));
            case "clock":
                return Stencil(PictureSize,
                    RingAt(12f, 12f, 8.6f, 2.3f),
                    Seg(12f, 12f, 12f, 6.6f, 2.3f),
                    Seg(12f, 12f, 16f, 14.2f, 2.3f));
            case "plus":
                return Stencil(PictureSize,
                    Seg(12f, 4.6f, 12f, 19.4f, 3.6f),
                    Seg(4.6f, 12f, 19.4f, 12f, 3.6f));
            case "minus":
                return Stencil(PictureSize, Seg(4.6f, 12f, 19.4f, 12f, 3.6f));
            case "key":
                return Stencil(PictureSize,
                    RingAt(7.4f, 12f, 4.2f, 2.5f),
                    Seg(11.6f, 12f, 21.4f, 12f, 2.5f),
                    Seg(17.2f, 12f, 17.2f, 16.4f, 2.4f),
                    Seg(20.4f, 12f, 20.4f, 15.2f, 2.4f));
            case "bomb":
                return Stencil(PictureSize,
                    Dot(10.8f, 14f, 7.2f),
                    Seg(15.4f, 8.4f, 18.6f, 5.2f, 2.2f),
                    Part(Dot(19.8f, 4f, 2f), 0.85f));
            case "gun":
                return Stencil(PictureSize,
                    Shape(1.8f, 7.6f, 20.2f, 7.6f, 20.2f, 11.6f, 9.6f, 11.6f, 8.4f, 18f, 4f, 18f, 5f, 11.6f, 1.8f, 11.6f),
                    Seg(20f, 8.8f, 22.6f, 8.8f, 1.6f));
            case "monster":
                return Stencil(PictureSize,
                    Shape(4.6f, 3.6f, 9f, 8.6f, 6.2f, 10.4f),
                    Shape(19.4f, 3.6f, 15f, 8.6f, 17.8f, 10.4f),
                    Of((x, y) =>
                    {
                        bool head = Sq(x - 12f) + Sq(y - 13.6f) <= 54.760002f;
                        bool eyes = Sq(x - 9f) + Sq(y - 12.4f) <= 2.89f || Sq(x - 15f) + Sq(y - 12.4f) <= 2.89f;
                        bool mouth = y >= 16.4f && y <= 17.8f && x >= 8.6f && x <= 15.4f;
                        return head && !eyes && !mouth;
                    }));
            case "bell":
                return Stencil(PictureSize,
                    Dome(12f, 15.6f, 6.6f, 10f, 16.4f),
                    Seg(4.2f, 16.8f, 19.8f, 16.8f, 2.2f),
                    Dot(12f, 20f, 2f),
                    Dot(12f, 4.4f, 1.5f));
            case "resize":
                return Stencil(PictureSize,
                    Seg(6f, 18f, 18f, 6f, 2.4f),
                    Shape(12.6f, 3.6f, 20.4f, 3.6f, 20.4f, 11.4f),
                    Shape(3.6f, 12.6f, 3.6f, 20.4f, 11.4f, 20.4f));
            case "shrink":
                return Stencil(PictureSize,
                    Seg(15.4f, 8.6f, 20.6f, 3.4f, 2.4f),
                    Shape(13.2f, 10.8f, 13.2f, 3.6f, 20.4f, 10.8f),
                    Seg(8.6f, 15.4f, 3.4f, 20.6f, 2.4f),
                    Shape(10.8f, 13.2f, 3.6f, 13.2f, 10.8f, 20.4f));
            case "drop":
                return Stencil(PictureSize,
                    Dot(12f, 15f, 6.2f),
                    Shape(12f, 2.4f, 17.4f, 12.4f, 6.6f, 12.4f));
            case "star":
            {
                float[] points = new float[20];
                for (int corner = 0; corner < 10; corner++)
                {
                    // Ten corners 36 degrees apart, starting at -π/2, which points up in Y-down
                    // space. Even corners reach 9.6 units and odd ones 4.2, which gives five
                    // points.
                    float turn = (-Mathf.PI / 2f) + (corner * Mathf.PI / 5f);
                    float reach = corner % 2 == 0 ? 9.6f : 4.2f;
                    points[corner * 2] = 12f + (Mathf.Cos(turn) * reach);
                    points[(corner * 2) + 1] = 12.8f + (Mathf.Sin(turn) * reach);
                }
                return Stencil(PictureSize, Shape(points));
            }
            case "box":
                return Stencil(PictureSize,
                    Part(Shape(12f, 3f, 21f, 7.5f, 12f, 12f, 3f, 7.5f), 0.6f),
                    Shape(3f, 7.5f, 12f, 12f, 12f, 21.5f, 3f, 17f),
                    Part(Shape(21f, 7.5f, 12f, 12f, 12f, 21.5f, 21f, 17f), 0.82f));
            case "bag":
                return Stencil(PictureSize,
                    Shape(4.4f, 8.4f, 19.6f, 8.4f, 18.2f, 21f, 5.8f, 21f),
                    Of((x, y) =>
                    {
                        float d = Sq(x - 12f) + Sq(y - 8.4f);
                        return y <= 8.4f && d <= 25f && d >= 10.240001f;
                    }));
            case "flag":
                return Stencil(PictureSize,
                    Seg(5.2f, 3f, 5.2f, 21f, 2.4f),
                    Shape(6.2f, 4f, 19.6f, 4f, 15.8f, 8.6f, 19.6f, 13.2f, 6.2f, 13.2f));
            case "list":
                return Stencil(PictureSize,
                    Dot(4.6f, 6.2f, 1.8f),
                    Dot(4.6f, 12f, 1.8f),
                    Dot(4.6f, 17.8f, 1.8f),
                    Seg(8.6f, 6.2f, 20.4f, 6.2f, 2.4f),
                    Seg(8.6f, 12f, 20.4f, 12f, 2.4f),
                    Seg(8.6f, 17.8f, 20.4f, 17.8f, 2.4f));
            case "fall":
                return Stencil(PictureSize,
                    Seg(12f, 2.8f, 12f, 12.6f, 2.8f),
                    Shape(6.4f, 10.4f, 17.6f, 10.4f, 12f, 16.8f),
                    Seg(4f, 20.6f, 20f, 20.6f, 2.4f));
            case "mail":
                return Stencil(PictureSize,
                    Seg(3f, 6f, 21f, 6f, 2f),
                    Seg(3f, 18f, 21f, 18f, 2f),
                    Seg(3f, 6f, 3f, 18f, 2f),
                    Seg(21f, 6f, 21f, 18f, 2f),
                    Seg(3.6f, 6.8f, 12f, 13.4f, 2f),
                    Seg(12f, 13.4f, 20.4f, 6.8f, 2f));
            case "tag":
            {
                Piece body = Shape(2.6f, 12f, 8.8f, 5f, 21f, 5f, 21f, 19f, 8.8f, 19f);
                // The tag's polygon with a round hole of radius 1.9 (3.61) at (8.4, 12).
                return Stencil(PictureSize, Of((x, y) => body.Test(x, y) && Sq(x - 8.4f) + Sq(y - 12f) > 3.61f));
            }
            case "sword":
                return Stencil(PictureSize,
                    Seg(7.6f, 16.4f, 18.4f, 5.6f, 3.2f),
                    Shape(16.6f, 4.2f, 21.4f, 2.6f, 19.8f, 7.4f),
                    Seg(4.4f, 13.4f, 10.6f, 19.6f, 2.4f),
                    Seg(6.6f, 17.4f, 3.6f, 20.4f, 2.6f),
                    Dot(2.9f, 21.1f, 1.8f));
            case "staff":
                return Stencil(PictureSize,
                    Seg(4f, 21f, 14.6f, 10.4f, 2.4f),
                    Shape(17f, 2.4f, 21.6f, 7f, 17f, 11.6f, 12.4f, 7f));
            case "drone":
                return Stencil(PictureSize,
                    Seg(1.6f, 5.6f, 8f, 5.6f, 1.9f),
                    Seg(16f, 5.6f, 22.4f, 5.6f, 1.9f),
                    Seg(4.8f, 5.6f, 8f, 11f, 1.8f),
                    Seg(19.2f, 5.6f, 16f, 11f, 1.8f),
                    Of((x, y) => x >= 6.4f && x <= 17.6f && y >= 9.6f && y <= 18.4f
                                 && Sq(x - 12f) + Sq(y - 14f) > 4f));
            case "crystal":
            {
                Piece stone = Shape(12f, 1.8f, 18.8f, 9f, 12f, 22.2f, 5.2f, 9f);
                // Two cut lines: a horizontal gap 1.1 units tall at y 9, and below it a vertical
                // gap 1 unit wide down the middle.
                return Stencil(PictureSize, Of((x, y) => stone.Test(x, y) && Mathf.Abs(y - 9f) > 0.55f
                                                         && (!(y > 9f) || !(Mathf.Abs(x - 12f) < 0.5f))));
            }
            case "wrench":
                return Stencil(PictureSize,
                    Seg(4.6f, 19.4f, 13.6f, 10.4f, 3.4f),
                    Of((x, y) => Sq(x - 16.4f) + Sq(y - 7.6f) <= 31.359999f && Sq(x - 19.2f) + Sq(y - 4.8f) > 9f));
            case "gauge":
                return Stencil(PictureSize,
                    Of((x, y) =>
                    {
                        float d = Sq(x - 12f) + Sq(y - 15f);
                        return y <= 15.6f && d <= 92.16f && d >= 51.839996f;
                    }),
                    Seg(12f, 15f, 17f, 8.6f, 2.2f),
                    Dot(12f, 15f, 2.4f),
                    Part(Seg(3.4f, 19.6f, 20.6f, 19.6f, 2f), 0.7f));
            case "moon":
                return Stencil(PictureSize,
                    Of((x, y) => Sq(x - 11f) + Sq(y - 12.6f) <= 70.55999f && Sq(x - 15.6f) + Sq(y - 8.8f) > 46.24f),
                    Part(Dot(18.4f, 15.6f, 1.2f), 0.8f));
            case "mic":
                return Stencil(PictureSize,
                    Seg(12f, 5.4f, 12f, 11f, 6.4f),
                    Of((x, y) =>
                    {
                        float d = Sq(x - 12f) + Sq(y - 11.2f);
                        return y >= 11.2f && d <= 60.840004f && d >= 36f;
                    }),
                    Seg(12f, 18.6f, 12f, 20.6f, 2.1f),
                    Seg(8.2f, 21f, 15.8f, 21f, 2.2f));
            case "camera":
            {
                Piece body = Shape(2.4f, 7.6f, 7.8f, 7.6f, 9.6f, 4.6f, 14.4f, 4.6f, 16.2f, 7.6f, 21.6f, 7.6f, 21.6f, 19.4f, 2.4f, 19.4f);
                return Stencil(PictureSize, Of((x, y) =>
                {
                    float d = Sq(x - 12f) + Sq(y - 13.4f);
                    return body.Test(x, y) && (!(d <= 23.04f) || !(d >= 7.8399997f));
                }));
            }
            case "dice":
                return Stencil(PictureSize, Of((x, y) =>
                {
                    // The distance outside a square of half-size 6.4, compared with 2.6 squared,
                    // gives a square with rounded corners. Five pips of radius about 1.55 are then
                    // cut from it.
                    float ox = Mathf.Max(0f, Mathf.Abs(x - 12f) - 6.4f);
                    float oy = Mathf.Max(0f, Mathf.Abs(y - 12f) - 6.4f);
                    bool face = (ox * ox) + (oy * oy) <= 6.7599993f;
                    bool pips = Sq(x - 8f) + Sq(y - 8f) <= 2.4f
                                || Sq(x - 16f) + Sq(y - 16f) <= 2.4f
                                || Sq(x - 12f) + Sq(y - 12f) <= 2.4f
                                || Sq(x - 16f) + Sq(y - 8f) <= 2.4f
                                || Sq(x - 8f) + Sq(y - 16f) <= 2.4f;
                    return face && !pips;
                }));
            case "stack":
                return Stencil(PictureSize,
                    Shape(12f, 2.6f, 21.4f, 7.4f, 12f, 12.2f, 2.6f, 7.4f),
                    Seg(3f, 12f, 12f, 16.6f, 2.2f),
                    Seg(12f, 16.6f, 21f, 12f, 2.2f),
                    Seg(3f, 16.6f, 12f, 21.2f, 2.2f),
                    Seg(12f, 21.2f, 21f, 16.6f, 2.2f));
            case "gift":
                return Stencil(PictureSize,
                    Part(Shape(4.4f, 11f, 19.6f, 11f, 19.6f, 21.4f, 4.4f, 21.4f), 0.7f),
                    Shape(3f, 7.4f, 21f, 7.4f, 21f, 10.6f, 3f, 10.6f),
                    Seg(12f, 7.4f, 12f, 21.4f, 2.6f),
                    RingAt(9.2f, 4.8f, 2.2f, 1.5f),
                    RingAt(14.8f, 4.8f, 2.2f, 1.5f));
            case "percent":
                return Stencil(PictureSize,
                    Seg(5.6f, 19.4f, 18.4f, 4.6f, 2.4f),
                    RingAt(7f, 7.2f, 2.7f, 1.9f),
                    RingAt(17f, 16.8f, 2.7f, 1.9f));
            case "folder":
                return Stencil(PictureSize,
                    Part(Shape(2.4f, 5.4f, 9.4f, 5.4f, 11.4f, 8f, 21.6f, 8f, 21.6f, 11f, 2.4f, 11f), 0.7f),
                    Shape(2.4f, 10.4f, 21.6f, 10.4f, 21.6f, 19.6f, 2.4f, 19.6f));
            case "pin":
            {
                Piece tip = Shape(6.4f, 12.2f, 17.6f, 12.2f, 12f, 21.8f);
                return Stencil(PictureSize, Of((x, y) =>
                    (Sq(x - 12f) + Sq(y - 9.2f) <= 43.559998f || tip.Test(x, y))
                    && Sq(x - 12f) + Sq(y - 9.2f) > 6.7599993f));
            }
            case "swap":
                return Stencil(PictureSize,
                    Seg(3.6f, 7.8f, 16.4f, 7.8f, 2.4f),
                    Shape(14.8f, 3.8f, 20.8f, 7.8f, 14.8f, 11.8f),
                    Seg(20.4f, 16.2f, 7.6f, 16.2f, 2.4f),
                    Shape(9.2f, 12.2f, 3.2f, 16.2f, 9.2f, 20.2f));
            case "signal":
                return Stencil(PictureSize,
                    Shape(3f, 16.4f, 6.4f, 16.4f, 6.4f, 20.6f, 3f, 20.6f),
                    Shape(8.2f, 12.4f, 11.6f, 12.4f, 11.6f, 20.6f, 8.2f, 20.6f),
                    Shape(13.4f, 8.2f, 16.8f, 8.2f, 16.8f, 20.6f, 13.4f, 20.6f),
                    Shape(18.6f, 3.8f, 22f, 3.8f, 22f, 20.6f, 18.6f, 20.6f));
            case "ghost":
                return Stencil(PictureSize, Of((x, y) =>
                {
                    bool body = Sq(x - 12f) + Sq(y - 10f) <= 51.839996f
                                || (x >= 4.8f && x <= 19.2f && y >= 10f && y <= 20.8f);
                    // A sawtooth with a 4.8 unit period. Below y 18.4 the hem removes a V that
                    // widens by 0.9 units per unit of depth, giving the ghost its wavy lower edge.
                    float wave = Mathf.Repeat(x - 4.8f, 4.8f);
                    bool hem = y > 18.4f && Mathf.Abs(wave - 2.4f) < (y - 18.4f) * 0.9f;
                    bool eyes = Sq(x - 9.4f) + Sq(y - 10f) <= 2.5600002f || Sq(x - 14.6f) + Sq(y - 10f) <= 2.5600002f;
                    return body && !hem && !eyes;
                }));
            case "pen":
                return Stencil(PictureSize,
                    Seg(6.2f, 17.8f, 16.6f, 7.4f, 3.6f),
                    Shape(2.6f, 21.4f, 4f, 16.4f, 7.6f, 20f),
                    Of((x, y) =>
                    {
                        // The point is rotated 45 degrees about (16.6, 7.4). along runs up the
                        // pen's axis, and the other term is the distance across it, so the cap is
                        // a short strip 3.6 units wide.
                        float along = ((x - 16.6f) * 0.7071f) - ((y - 7.4f) * 0.7071f);
                        return Mathf.Abs(((x - 16.6f) * 0.7071f) + ((y - 7.4f) * 0.7071f)) <= 1.8f
                               && along >= 0.9f && along <= 4.4f;
                    }));
            case "merge":
                return Stencil(PictureSize,
                    Seg(4.4f, 4.4f, 12f, 12f, 2.4f),
                    Seg(19.6f, 4.4f, 12f, 12f, 2.4f),
                    Seg(12f, 12f, 12f, 16.4f, 2.4f),
                    Shape(7.6f, 15.6f, 16.4f, 15.6f, 12f, 21.6f));
            // Unknown names give null, so callers must check for it.
            default:
                return null;
        }
    }

    /// <summary>Paints the fixed pictures once, and the themed ones whenever the palette has changed.</summary>
    internal static void Ready()
    {
        // A null White means the fixed set was never painted or was destroyed. Once it is
        // repainted, paintedFor is cleared so that the themed set follows in the same call.
        if (White == null)
        {
            PaintFixed();
            paintedFor = int.MinValue;
        }
        // Only the palette stamp decides a themed repaint, so the same stamp never repaints twice.
        if (paintedFor != Palette.Stamp)
        {
            PaintThemed();
            paintedFor = Palette.Stamp;
        }
    }

    internal static Texture2D Blank(int w, int h)
    {
        // Every texture here comes from this method: RGBA32 with no mipmaps, clamped and bilinear.
        // HideAndDontSave keeps it out of the hierarchy and out of scene saving, and Unity does
        // not unload such objects on its own.
        Texture2D t = new(w, h, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    /// <summary>One shine per percentage, kept once made.</summary>
    internal static Texture2D ShineOver(float part)
    {
        // The part is rounded to a whole percent and floored at 1, which keeps dusk above zero for
        // the division below. For example, 0.004 and 0.01 share the 1% texture, and any part above
        // 1 uses 100%.
        int percent = Mathf.Clamp(Mathf.RoundToInt(part * 100f), 1, 100);
        // The null check also catches a cached texture that was destroyed elsewhere, which is then
        // built again.
        if (Shines.TryGetValue(percent, out Texture2D cached) && cached != null)
        {
            return cached;
        }
        Texture2D t = Blank(4, 64);
        Color[] px = new Color[256];
        float dusk = percent / 100f;
        float lit = 1f - dusk;
        for (int y = 0; y < 64; y++)
        {
            // Row 0 is the bottom row of a Unity texture. For example, at 25% (lit 0.75) every row
            // below three quarters of the height is clear, and the top row, at 0.992, reaches
            // stage 0.969 and alpha about 0.94.
            float fromBottom = (y + 0.5f) / 64f;
            float stage = fromBottom <= lit ? 0f : (fromBottom - lit) / dusk;
            for (int x = 0; x < 4; x++)
            {
                px[(y * 4) + x] = new Color(1f, 1f, 1f, stage * stage);
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        Shines[percent] = t;
        return t;
    }

    /// <summary>
    /// An opaque, very dark colour that UnderLight uses for its shadow instead of black.
    /// </summary>
    private static readonly Color PaperShade = new(0.05882353f, 0.09411765f, 0.14117648f, 1f);

    /// <summary>The card's glass, close to solid so words keep their contrast whatever lies behind them.</summary>
    private static readonly Color LightGlass = new(0.9015686f, 0.9164706f, 0.9388235f, 0.91f);

    /// <summary>One captured ring per pair of colours, at five bits a channel.</summary>
    private static readonly System.Collections.Generic.Dictionary<long, Texture2D> Rings = new();
    /// <summary>
    /// Once this many rings exist, Ring evicts the oldest before adding another.
    /// </summary>
    private const int RingsKept = 160;
    /// <summary>
    /// The order in which keys were created, so that eviction is first in, first out.
    /// </summary>
    private static readonly System.Collections.Generic.Queue<long> RingsMade = new();

    /// <summary>The ring's two anchors for the ramp being captured; see <see cref="RingAt(float, float)"/>.</summary>
    private static Color ringStart;
    /// <summary>
    /// RingAt(u, v) reads these while Painted runs, so Ring must set them immediately before
    /// painting. One ring is painted at a time.
    /// </summary>
    private static Color ringEnd;
    /// <summary>
    /// Bound to the two-float RingAt overload once, so Ring does not create a new delegate on every
    /// call.
    /// </summary>
    private static readonly Shade2 RingPaint = RingAt;
    /// <summary>
    /// A single scratch buffer shared by every ring. Each ring still gets its own texture, because
    /// Ring passes a null texture to Painted.
    /// </summary>
    private static Color[] ringPixels;

    /// <summary>One paint per coat.</summary>
    private static readonly Shade2[] CoatPaint = new Shade2[6];

    private static void PaintFixed()
    {
        White = Blank(4, 4);
        // Sixteen opaque white pixels, filling the 4 by 4 texture.
        Color32[] lit = new Color32[16];
        for (int x = 0; x < lit.Length; x++)
        {
            lit[x] = new Color32(255, 255, 255, 255);
        }
        White.SetPixels32(lit);
        White.Apply(false, false);
        Soft = Radial(64);
        Conic = Wheel(64);
        // Shade uses CastsKept (48) as its falloff width in pixels.
        Shade = Blur(97, CastsKept);
        // The small pictures here are CastsKept pixels square, 48, unlike the 40 pixel ones from
        // Picture and the 64 pixel Glyph entries.
        Cross = Stencil(CastsKept,
            Seg(7f, 7f, 17f, 17f, 2f),
            Seg(17f, 7f, 7f, 17f, 2f));
        Tick = Stencil(CastsKept,
            Seg(5f, 12.5f, 9.5f, 17f, 3.6f),
            Seg(9.5f, 17f, 19f, 7f, 3.6f));
        Grip = Stencil(CastsKept,
            Seg(20f, 9f, 9f, 20f, 1.8f),
            Seg(20f, 14.5f, 14.5f, 20f, 1.8f));
        Corner = Stencil(CastsKept, Shape(22.5f, 3.5f, 22.5f, 22.5f, 3.5f, 22.5f));
        Arrow = Stencil(CastsKept,
            Seg(7f, 9.5f, 12f, 14.5f, 2.2f),
            Seg(12f, 14.5f, 17f, 9.5f, 2.2f));
        Lens = Stencil(CastsKept,
            RingAt(10.5f, 10.5f, 5.6f, 2.1f),
            Seg(14.6f, 14.6f, 19.5f, 19.5f, 2.2f));
        // The head and shoulders are shared by Glyph[0] and Person. Dome cuts the shoulders flat
        // at y 20.6.
        Piece[] figure = { Dot(12f, 7.6f, 3.7f), Dome(12f, 20.6f, 7.2f, 6.4f, 20.6f) };
        // A house outline with slightly bevelled bottom corners and a doorway notch cut into its
        // lower edge between x 9.2 and 14.8.
        Piece house = Shape(12f, 3.2f, 21f, 10.5f, 21f, 20f, 20.71f, 20.71f, 20f, 21f, 14.8f, 21f, 14.8f, 15.2f, 9.2f, 15.2f, 9.2f, 21f, 4f, 21f, 3.29f, 20.71f, 3f, 20f, 3f, 10.5f);
        Glyph[0] = Stencil(64, figure);
        Glyph[1] = Stencil(64, house);
        Glyph[2] = Stencil(64,
            Part(Dot(16.6f, 8.4f, 2.8f), 0.6f),
            Part(Dome(17f, 20.54f, 4.7f, 4.6f, 19.6f), 0.6f),
            Dot(9f, 8f, 3.4f),
            Dome(9f, 20.6f, 6.6f, 6.2f, 20.6f));
        Glyph[3] = Stencil(64,
            Shape(10.5f, 4f, 12.4f, 9.6f, 18f, 11.5f, 12.4f, 13.4f, 10.5f, 19f, 8.6f, 13.4f, 3f, 11.5f, 8.6f, 9.6f),
            Part(Shape(18.4f, 2.6f, 19.2f, 4.8f, 21.4f, 5.6f, 19.2f, 6.4f, 18.4f, 8.6f, 17.6f, 6.4f, 15.4f, 5.6f, 17.6f, 4.8f), 0.7f));
        Glyph[4] = Stencil(64, Door());
        Glyph[5] = Stencil(64,
            Part(Shape(7f, 4f, 17f, 4f, 21.5f, 9.5f, 2.5f, 9.5f), 0.65f),
            Shape(2.5f, 9.5f, 21.5f, 9.5f, 12f, 20.5f));
        Glyph[6] = Stencil(64,
            Shape(3f, 5.5f, 21f, 5.5f, 18.6f, 15f, 5.4f, 15f),
            Dot(8f, 18.8f, 2f),
            Dot(16f, 18.8f, 2f));
        Glyph[7] = Stencil(64,
            RingAt(12f, 12f, 8.4f, 2.1f),
            Oval(12f, 12f, 3.6f, 8.4f, 1.9f),
            Seg(3.8f, 12f, 20.2f, 12f, 1.9f),
            Part(Seg(5.6f, 7.6f, 18.4f, 7.6f, 1.5f), 0.8f),
            Part(Seg(5.6f, 16.4f, 18.4f, 16.4f, 1.5f), 0.8f));
        Glyph[8] = Stencil(64,
            Seg(4.2f, 6.2f, 19.8f, 6.2f, 2.4f),
            Seg(4.2f, 12.2f, 19.8f, 12.2f, 2.4f),
            Seg(4.2f, 18.2f, 19.8f, 18.2f, 2.4f),
            Dot(8f, 6.2f, 2.6f),
            Dot(15.5f, 12.2f, 2.6f),
            Dot(10f, 18.2f, 2.6f));
        Infinity = Stencil(CastsKept, RingAt(7.6f, 12f, 4.2f, 2.4f), RingAt(16.4f, 12f, 4.2f, 2.4f));
        Wings = Stencil(CastsKept,
            Shape(10.6f, 12.5f, 6f, 6f, 2.2f, 5.4f, 1.8f, 9.6f, 3.4f, 13f, 2.6f, 16.4f, 6.4f, 17.6f, 10.6f, 15f),
            Shape(13.4f, 12.5f, 18f, 6f, 21.8f, 5.4f, 22.2f, 9.6f, 20.6f, 13f, 21.4f, 16.4f, 17.6f, 17.6f, 13.4f, 15f),
            Dot(12f, 13.2f, 1.6f));
        Calm = Stencil(CastsKept,
            Seg(3.5f, 11f, 7.5f, 14.2f, 2f),
            Seg(7.5f, 14.2f, 16.5f, 14.2f, 2f),
            Seg(16.5f, 14.2f, 20.5f, 11f, 2f),
            Seg(7f, 15.4f, 5.8f, 18.6f, 1.7f),
            Seg(12f, 15.8f, 12f, 19.2f, 1.7f),
            Seg(17f, 15.4f, 18.2f, 18.6f, 1.7f),
            Part(Seg(15f, 3.6f, 19.6f, 3.6f, 1.5f), 0.85f),
            Part(Seg(19.6f, 3.6f, 15f, 8.2f, 1.5f), 0.85f),
            Part(Seg(15f, 8.2f, 19.6f, 8.2f, 1.5f), 0.85f));
        Bolt = Stencil(CastsKept, Shape(13.5f, 2f, 5f, 13.5f, 11f, 13.5f, 9.5f, 22f, 19f, 9.8f, 13f, 9.8f, 15.5f, 2f));
        Shield = Stencil(CastsKept, Shape(12f, 2.4f, 20.2f, 5.4f, 19.2f, 13.2f, 12f, 21.6f, 4.8f, 13.2f, 3.8f, 5.4f));
        Aim = Stencil(CastsKept,
            RingAt(12f, 12f, 6.4f, 2f),
            Dot(12f, 12f, 1.9f),
            Seg(12f, 2f, 12f, 6.2f, 2f),
            Seg(12f, 17.8f, 12f, 22f, 2f),
            Seg(2f, 12f, 6.2f, 12f, 2f),
            Seg(17.8f, 12f, 22f, 12f, 2f));
        Person = Stencil(CastsKept, figure);
        Inner = EdgeGlow(64);
        Trail = FadeAcross(32);
        // PaintLiquid also throws away every cached cast, because it assigns the coat paints
        // afresh.
        PaintLiquid();
        for (int index = 0; index < Tile.Length; index++)
        {
            Color stop = Palette.Tabs[index];
            // Each tile runs at 160 degrees from a Palette.Toward variant of its tab colour,
            // through the colour itself at 60%, to a second variant.
            Tile[index] = Linear(32, 32, 160f,
                Palette.Toward(stop, 0.38f, 1f), stop, Palette.Toward(stop, 0.28f, 0f), 0.6f);
        }
    }

    /// <summary>Repainted whenever the palette changes.</summary>
    private static void PaintThemed()
    {
        // These calls pass the existing textures and buffers, so a repaint reuses them once they
        // exist.
        Sweep = Linear(Sweep, ref sweepPixels, 128, 1, 90f, Palette.A, Palette.B, Palette.C, 0.5f);
        Slant = Linear(Slant, ref slantPixels, 32, 32, 135f, Palette.A, Palette.B, Palette.C, 0.55f);
        Bloom = ThemeBloom(Bloom, ref bloomPixels, 64);
        PaintLiquidThemed();
        // Only a change in the number of palette entries rebuilds the chips. A palette that
        // changes colours but keeps its count leaves them as they were.
        if (Chips.Length != Palette.Names.Length)
        {
            Chips = new Texture2D[Palette.Names.Length];
            for (int index = 0; index < Chips.Length; index++)
            {
                Palette.StopsOf(index, out Color a, out Color b, out Color c);
                Chips[index] = Linear(CastsKept, 1, 90f, a, b, c, 0.5f);
            }
        }
    }

    /// <summary>Three stops along an axis, the middle one at <paramref name="middle"/>.</summary>
    internal static Color Blend3(float t, Color a, Color b, Color c, float middle)
    {
        // Each side is its own linear blend. With middle 0.5, t 0.25 gives the midpoint of a and
        // b, and t 0.75 the midpoint of b and c. The guards stop a division by zero when middle is
        // 0 or 1.
        return t <= middle
            ? Color.Lerp(a, b, middle <= 0f ? 1f : t / middle)
            : Color.Lerp(b, c, middle >= 1f ? 1f : (t - middle) / (1f - middle));
    }

    /// <summary>A fill running across the whole picture at a slant, three stops long.</summary>
    private static Texture2D Linear(int w, int h, float angle, Color a, Color b, Color c, float middle)
    {
        // Always makes a new texture and a throwaway buffer; the overload below reuses both when
        // they are passed in.
        Color[] unused = null;
        return Linear(null, ref unused, w, h, angle, a, b, c, middle);
    }
    private static Texture2D Linear(Texture2D t, ref Color[] px, int w, int h, float angle, Color a, Color b, Color c, float middle)
    {
        if (t == null)
        {
            t = Blank(w, h);
        }
        if (px == null || px.Length != w * h)
        {
            px = new Color[w * h];
        }
        // The direction vector is (sin, cos) in pixel space. 0 degrees follows the row index and
        // 90 degrees the column index.
        float radians = angle * Mathf.Deg2Rad;
        float along = Mathf.Sin(radians);
        float down = Mathf.Cos(radians);
        // Half-range of the projection, so that opposite corners land near 0 and 1. For example, a
        // 128 by 1 strip at 90 degrees has reach 128: column 0 gives t about 0.004, and column 127
        // about 0.996.
        float reach = (Mathf.Abs(w * along) + Mathf.Abs(h * down));
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float cx = x + 0.5f - (w * 0.5f);
                float cy = y + 0.5f - (h * 0.5f);
                // reach is only zero when the texture has no extent, and then the middle stop
                // fills it.
                float t01 = reach <= 0f ? 0.5f : ((cx * along) + (cy * down)) / reach + 0.5f;
                px[(y * w) + x] = Blend3(Mathf.Clamp01(t01), a, b, c, middle);
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }


    private static Texture2D Radial(int size)
    {
        Texture2D t = Blank(size, size);
        Color[] px = new Color[size * size];
        float centre = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Distance is measured in half-widths, so it is 1 at the edge midpoints and the
                // corners beyond are clear. a * a * (3 - 2a) is smoothstep, which gives the rim a
                // soft edge.
                float d = Mathf.Sqrt(Sq(x + 0.5f - centre) + Sq(y + 0.5f - centre)) / centre;
                float a = Mathf.Clamp01(1f - d);
                px[(y * size) + x] = new Color(1f, 1f, 1f, a * a * (3f - 2f * a));
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    /// <summary>
    /// Five colours round a centre, the last one meeting the first again so the seam does not show.
    /// </summary>
    private static Texture2D Wheel(int size)
    {
        // Six entries: the last repeats the first, so interpolating the final segment closes the
        // loop.
        Color[] hue = new[]
        {
            Palette.Hex("#84d64a"),
            Palette.Hex("#2ec4b0"),
            Palette.Hex("#49b2f2"),
            Palette.Hex("#9f86ff"),
            Palette.Hex("#ff9a3c"),
            Palette.Hex("#84d64a"),
        };
        Texture2D t = Blank(size, size);
        Color[] px = new Color[size * size];
        float centre = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - centre;
                float dy = y + 0.5f - centre;
                // Atan2(dx, dy) measures from the +y axis. Dividing by 2π gives -0.5 to 0.5, and
                // the wrap below moves that to 0 to 1.
                float around = Mathf.Atan2(dx, dy) / (Mathf.PI * 2f);
                if (around < 0f)
                {
                    around += 1f;
                }
                // f runs from 0 to 5. For example, around 0.5 gives f 2.5, halfway between hue[2]
                // and hue[3]. The Min keeps f = 5 on the last segment at full weight instead of
                // reading past the array.
                float f = around * (hue.Length - 1);
                int at = Mathf.Min((int)f, hue.Length - 2);
                px[(y * size) + x] = Color.Lerp(hue[at], hue[at + 1], f - at);
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    private static Texture2D Blur(int size, int edge)
    {
        Texture2D t = Blank(size, size);
        Color[] px = new Color[size * size];
        float centre = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The distance is taken from a one-pixel core at the centre, so the central pixels
                // are fully dark. It is then mapped through 1 - gap / edge and smoothstep.
                float gap = Mathf.Sqrt(Sq(Mathf.Max(0f, Mathf.Abs(x + 0.5f - centre) - 0.5f))
                                       + Sq(Mathf.Max(0f, Mathf.Abs(y + 0.5f - centre) - 0.5f)));
                float l = Mathf.Clamp01(1f - gap / edge);
                px[(y * size) + x] = new Color(0f, 0f, 0f, l * l * (3f - 2f * l));
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    /// <summary>
    /// A coverage test in the 24-unit Y-down space, with a strength from 0 to 1 that scales how
    /// much ink it lays.
    /// </summary>
    internal struct Piece
    {
        internal Inside Test;
        internal float Strength;
    }

    private static Piece Part(Piece p, float strength)
    {
        // Piece is a struct, so this changes and returns a copy, and the caller's piece is
        // untouched.
        p.Strength = strength;
        return p;
    }

    internal delegate bool Inside(float x, float y);

    private delegate float Mask2(float u, float v);

    private delegate Color Shade2(float x, float y);

    private static Piece Of(Inside f)
    {
        return new Piece { Test = f, Strength = 1f };
    }

    private static Piece Dot(float cx, float cy, float r)
    {
        // A filled disc. The lambda keeps the centre and radius, so each Piece carries its own
        // geometry.
        return Of((x, y) => Sq(x - cx) + Sq(y - cy) <= r * r);
    }

    private static Piece RingAt(float cx, float cy, float r, float width)
    {
        // A band of the given width centred on radius r. For example, RingAt(12, 12, 8.6, 2.2)
        // covers radius 7.5 to 9.7.
        float outer = r + (width * 0.5f);
        float inner = r - (width * 0.5f);
        return Of((x, y) =>
        {
            float d = Sq(x - cx) + Sq(y - cy);
            return d <= outer * outer && d >= inner * inner;
        });
    }

    /// <summary>An elliptical outline <paramref name="width"/> wide.</summary>
    private static Piece Oval(float cx, float cy, float rx, float ry, float width)
    {
        float half = width * 0.5f;
        return Of((x, y) =>
        {
            float outer = Sq((x - cx) / (rx + half)) + Sq((y - cy) / (ry + half));
            // Max(0.1) keeps the divisor positive when the width exceeds a radius, which leaves
            // the inner ellipse tiny instead of dividing by zero or less.
            float inner = Sq((x - cx) / Mathf.Max(0.1f, rx - half)) + Sq((y - cy) / Mathf.Max(0.1f, ry - half));
            return outer <= 1f && inner >= 1f;
        });
    }

    /// <summary>
    /// A filled ellipse cut off past <paramref name="floor"/>, so the result is a rounded lump rather than a disc.
    /// </summary>
    private static Piece Dome(float cx, float cy, float rx, float ry, float floor)
    {
        // With Y growing downwards, floor removes everything below it, so a Dome placed low draws
        // only its upper half.
        return Of((x, y) => y <= floor && Sq((x - cx) / rx) + Sq((y - cy) / ry) <= 1f);
    }

    private static Piece Seg(float ax, float ay, float bx, float by, float width)
    {
        float half = width * 0.5f;
        return Of((x, y) =>
        {
            float dx = bx - ax;
            float dy = by - ay;
            float span = (dx * dx) + (dy * dy);
            // The point is projected onto the segment and clamped to its ends, which gives a
            // capsule of the given width. A zero-length segment becomes a disc at its start.
            float t = span <= 0f ? 0f : Mathf.Clamp01((((x - ax) * dx) + ((y - ay) * dy)) / span);
            return Sq(x - (ax + (dx * t))) + Sq(y - (ay + (dy * t))) <= half * half;
        });
    }

    private static Piece Shape(params float[] xy)
    {
        return Of((x, y) =>
        {
            bool inside = false;
            // Even-odd ray casting over the vertex list, with j trailing i so the last vertex
            // pairs with the first. An odd trailing number is ignored by the integer division.
            int points = xy.Length / 2;
            for (int i = 0, j = points - 1; i < points; j = i++)
            {
                float ax = xy[i * 2];
                float ay = xy[(i * 2) + 1];
                float bx = xy[j * 2];
                float by = xy[(j * 2) + 1];
                // The division only runs when the edge straddles y, so ay and by differ and the
                // denominator is never zero.
                if (((ay > y) != (by > y))
                    && x < ((bx - ax) * (y - ay) / (by - ay)) + ax)
                {
                    inside = !inside;
                }
            }
            return inside;
        });
    }

    private static Piece Door()
    {
        return Of((x, y) =>
        {
            // A rectangle topped by a half-disc of radius 5.5, with a round handle of radius 1.2
            // cut out.
            bool body = (x >= 6.5f && x <= 17.5f && y >= 9f && y <= 21f)
                        || (y <= 9f && Sq(x - 12f) + Sq(y - 9f) <= 30.25f);
            bool slit = Sq(x - 14.2f) + Sq(y - 14f) <= 1.44f;
            return body && !slit;
        });
    }

    /// <summary>
    /// Renders pieces drawn in a 24-unit space, Y pointing down, into a canvas <paramref name="size"/>
    /// pixels square. Each pixel is tested four by four, so every edge arrives with its coverage worked out.
    /// </summary>
    private static Texture2D Stencil(int size, params Piece[] pieces)
    {
        Texture2D t = Blank(size, size);
        Color32[] px = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pieces are combined with the over rule. Two pieces each covering half a pixel
                // give 0.5, then 0.5 + 0.5 * 0.5 = 0.75. Overlaps therefore never subtract, and
                // holes must be cut inside a single piece.
                float ink = 0f;
                foreach (Piece p in pieces)
                {
                    int count = 0;
                    for (int sy = 0; sy < 4; sy++)
                    {
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Four by four sample points per pixel. uy is flipped because row 0 is
                            // the bottom of a Unity texture, while shapes are drawn with Y
                            // downwards, so row 0 lands at uy near 24.
                            float ux = ((x + ((sx + 0.5f) / 4f)) / size) * 24f;
                            float uy = 24f - ((y + ((sy + 0.5f) / 4f)) / size) * 24f;
                            if (p.Test(ux, uy))
                            {
                                count++;
                            }
                        }
                    }
                    // The cost grows with size squared times pieces times 16 tests. A 40 pixel
                    // icon of two pieces is 51,200 tests, which is why only the fixed pictures are
                    // painted up front.
                    float draw = p.Strength * count / 16f;
                    ink += draw * (1f - ink);
                }
                // The colour stays white and only alpha carries coverage, so GUI.color fully
                // decides the drawn colour.
                px[(y * size) + x] = new Color32(255, 255, 255,
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(ink) * 255f));
            }
        }
        t.SetPixels32(px);
        t.Apply(false, false);
        return t;
    }

    private static float Sq(float v)
    {
        return v * v;
    }

    /// <summary>One line fading from solid at its left edge to nothing at its right.</summary>
    private static Texture2D FadeAcross(int w)
    {
        Texture2D t = Blank(w, 1);
        Color[] px = new Color[w];
        for (int x = 0; x < w; x++)
        {
            // Alpha is sampled at pixel centres: a 32 wide strip starts at about 0.984 and ends at
            // about 0.016.
            float a = 1f - ((x + 0.5f) / w);
            px[x] = new Color(1f, 1f, 1f, a);
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    /// <summary>Clear at the middle, a soft glow towards the edge.</summary>
    private static Texture2D EdgeGlow(int size)
    {
        Texture2D t = Blank(size, size);
        Color[] px = new Color[size * size];
        float centre = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f - centre) / centre;
                float dy = (y + 0.5f - centre) / centre;
                // Distances below 0.55 of the half-width map to 0, and the remaining 0.45 ramps to
                // 1. Corners lie beyond a distance of 1 and clamp to full.
                float l = Mathf.Clamp01((Mathf.Sqrt((dx * dx) + (dy * dy)) - 0.55f) / 0.45f);
                px[(y * size) + x] = new Color(1f, 1f, 1f, l * l * (3f - 2f * l));
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }
    /// <summary>The heading's wash: the palette's three colours spread out from its centre.</summary>
    private static Texture2D ThemeBloom(Texture2D t, ref Color[] px, int size)
    {
        if (t == null)
        {
            t = Blank(size, size);
        }
        if (px == null || px.Length != size * size)
        {
            px = new Color[size * size];
        }
        float centre = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float g = Mathf.Sqrt(Sq(x + 0.5f - centre) + Sq(y + 0.5f - centre)) / centre;
                // The colour runs from A at the centre, through B at 45% of the radius, to C at
                // the rim. Alpha falls smoothly to zero at the rim, so C barely shows.
                Color hue = Blend3(Mathf.Clamp01(g), Palette.A, Palette.B, Palette.C, 0.45f);
                float l = Mathf.Clamp01(1f - g);
                hue.a = l * l * (3f - 2f * l);
                px[(y * size) + x] = hue;
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    /// <summary>The card's coats, ends, glints and feet.</summary>
    private static void PaintLiquid()
    {
        // Face coats are premultiplied white light. A sharp inset, shifted 1.5 units, lies under a
        // 12-unit blurred inset whose spread of -6 pushes its edge beyond the card. The light
        // variant only raises both alphas.
        CoatPaint[(int)Coat.FaceRest] = (x, y) => Over(Lit(Inset(x, y, 0f, 1.5f, 0f, 0f, 0.9f)), Lit(Inset(x, y, 0f, -7f, 12f, -6f, 0.45f)));
        CoatPaint[(int)Coat.FaceLight] = (x, y) => Over(Lit(Inset(x, y, 0f, 1.5f, 0f, 0f, 0.95f)), Lit(Inset(x, y, 0f, -7f, 12f, -6f, 0.7f)));
        // The pressed face darkens with a blurred inset shifted 3 units and keeps a weaker light
        // inset above it.
        CoatPaint[(int)Coat.FacePressed] = (x, y) => Over(Dark(Inset(x, y, 0f, 3f, 8f, 0f, 0.28f)), Lit(Inset(x, y, 0f, -4f, 8f, -6f, 0.4f)));
        // The ends are painted here, while density still holds Fine, because Inset reads density
        // and PaintCast swaps it only while a cast is being painted.
        RimLeft = Ends(true);
        RimRight = Ends(false);
        // Under coats are drop shadows drawn outside the card only. OverDark keeps the shadow
        // colour in fully clear texels, so bilinear filtering at the shadow's edge blends towards
        // the shadow colour instead of white.
        CoatPaint[(int)Coat.UnderRest] = (x, y) => OverDark(Tint(Color.black, Outer(x, y, 0f, 3f, 0f, -1f, 0.22f)), Tint(Color.black, Outer(x, y, 0f, 7f, 14f, 0f, 0.24f)), Color.black);
        CoatPaint[(int)Coat.UnderPressed] = (x, y) => OverDark(Tint(Color.black, Outer(x, y, 0f, 2f, 6f, 0f, 0.2f)), Color.clear, Color.black);
        CoatPaint[(int)Coat.UnderLight] = (x, y) => OverDark(Tint(PaperShade, Outer(x, y, 0f, 3f, 0f, -1f, 0.16f)), Tint(PaperShade, Outer(x, y, 0f, 7f, 14f, 0f, 0.16f)), PaperShade);
        // The coat paints were just reassigned, so every earlier cast is dropped and repainted on
        // demand.
        ForgetCasts();
        // The glint's ellipse centre lies outside the 0 to 1 square, so only its fading side
        // crosses the texture. The peak would be 0.62, reaching zero at 0.62 of the ellipse
        // radius.
        Glint = Square(128, 64, (u, v) => 0.62f * Mathf.Max(0f, 1f - (Oval(u, v, 0.32f, -0.38f, 0.7f, 0.9f) / 0.62f)));
        Spot = Square(128, 64, (u, v) => 0.85f * Mathf.Max(0f, 1f - Oval(u, v, 0.88f, 1.08f, 0.18f, 0.4f)));
        // Foot maps 88 rows over 44 units. At the first row, FootDark is 0.4 * Phi(-0.22), about
        // 0.165, and FootLight is 0.5 * Phi(0) = 0.25. Both fade as distance grows.
        FootDark = Foot(44 * Fine, 44f, d => 0.4f * Phi(-(2f + d) / 9f));
        FootLight = Foot(44 * Fine, 44f, d => 0.5f * Phi(-d / 10f));
        // Sill falls off faster: 64 rows over 38 units, starting near 0.35 and close to zero well
        // before the last row.
        Sill = Foot(32 * Fine, 38f, d => 0.7f * Phi(-d / 4f));
    }

    /// <summary>Themed fills, repainted when the palette changes.</summary>
    private static void PaintLiquidThemed()
    {
        // The last argument selects the painter in Fill: 0 for MainAt, 1 for DarkCardAt, and
        // anything else for LightCardAt.
        Fill(ref Main, ref mainPixels, 64, 16, 0);
        Fill(ref CardDark, ref darkPixels, 96, 32, 1);
        Fill(ref CardLight, ref lightPixels, 96, 32, 2);
    }
    /// <summary>One card fill over a pool of pixels, which the next repaint reuses rather than allocating afresh.</summary>
    private static void Fill(ref Texture2D t, ref Color[] buffer, int w, int h, int which)
    {
        if (t == null)
        {
            t = Blank(w, h);
        }
        if (buffer == null || buffer.Length != w * h)
        {
            buffer = new Color[w * h];
        }
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                // v is flipped so that v is 1 at row 0, the texture's bottom row, and near 0 at
                // the top row.
                float v = 1f - ((y + 0.5f) / h);
                buffer[(y * w) + x] = which switch { 0 => MainAt(u, v), 1 => DarkCardAt(u, v), _ => LightCardAt(u, v) };
            }
        }
        t.SetPixels(buffer);
        t.Apply(false, false);
    }

    private static Color MainAt(float u, float v)
    {
        Color veil = Palette.Veil;
        Color colour = Blend3(Along(u, v, 4f, 110f), Palette.A, Palette.B, Palette.C, 0.52f);
        // The veil's alpha sets its weight. A veil with alpha 0.3 leaves 70% gradient and 30% veil
        // colour, and the result is then forced opaque.
        colour = Color.Lerp(colour, new Color(veil.r, veil.g, veil.b, 1f), veil.a);
        colour.a = 1f;
        return colour;
    }
    /// <summary>
    /// The dark card and the glass fill beneath it, composited one layer at a time, bottom to top.
    /// </summary>
    private static Color DarkCardAt(float u, float v)
    {
        // Layers are composited in premultiplied form so that their alphas add correctly. They
        // start from a dark translucent base at 0.86 alpha.
        Color colour = Premul(new Color(0.14901961f, 0.18039216f, 0.21960784f, 0.86f));
        // The palette gradient, passed through Palette.Fade with 0.14, then a 6% white film.
        colour = OverPremul(Premul(Palette.Fade(Blend3(Along(u, v, 3f, 135f),
            Palette.A, Palette.B, Palette.C, 0.55f), 0.14f)), colour);
        colour = OverPremul(Premul(new Color(1f, 1f, 1f, 0.06f)), colour);
        // A palette C glow centred past the card's corner at (0.96, 1.06). It is 0.16 at its
        // centre, 0.08 at 0.375 of its radii, and gone from 0.75 on.
        float blob = 0.16f * Mathf.Max(0f, 1f - (Oval(u, v, 0.96f, 1.06f, 0.28f, 0.38f) / 0.75f));
        colour = OverPremul(Premul(Palette.Fade(Palette.C, blob)), colour);
        float gleam = 0.18f * Mathf.Max(0f, 1f - (Oval(u, v, 0.25f, -0.2f, 0.6f, 0.5f) / 0.7f));
        colour = OverPremul(Premul(new Color(1f, 1f, 1f, gleam)), colour);
        // The straight colour goes back to Fill, which stores it in the texture.
        return Straight(colour);
    }

    /// <summary>The light card, layered the same way as <see cref="DarkCardAt"/>.</summary>
    private static Color LightCardAt(float u, float v)
    {
        Color colour = Premul(LightGlass);
        colour = OverPremul(Premul(Palette.Fade(Blend3(Along(u, v, 3f, 135f),
            Palette.A, Palette.B, Palette.C, 0.5f), 0.4f)), colour);
        // Unlike the dark card, the gleam and blob here are not divided by a falloff radius, so
        // each fades to zero right at its ellipse rim.
        float gleam = 0.28f * Mathf.Max(0f, 1f - Oval(u, v, 0.25f, -0.2f, 0.42f, 0.35f));
        colour = OverPremul(Premul(new Color(1f, 1f, 1f, gleam)), colour);
        float blob = 0.4f * Mathf.Max(0f, 1f - Oval(u, v, 0.96f, 1.06f, 0.4f, 0.55f));
        colour = OverPremul(Premul(Palette.Fade(Palette.C, blob)), colour);
        return Straight(colour);
    }

    /// <summary>One sweep drawn between one from colour and one to colour, 64 by 16 at five bits a channel.</summary>
    internal static Texture2D Ring(Color own, Color near)
    {
        // Each channel is snapped to 32 levels. For example, 0.5 becomes round(15.5) = 16, and
        // values outside 0 to 1 clamp to 0 or 31.
        int a = Grid(own.r); int b = Grid(own.g); int c = Grid(own.b);
        int d = Grid(near.r); int e = Grid(near.g); int f = Grid(near.b);
        long key = ((long)a << 25) | ((long)b << 20) | ((long)c << 15) | ((long)d << 10) | ((long)e << 5) | f;
        // The saved != null check also catches a ring texture that was destroyed elsewhere, which
        // is then painted again.
        if (Rings.TryGetValue(key, out Texture2D saved) && saved != null)
        {
            return saved;
        }
        // Oldest keys go first until there is room. Each evicted texture is destroyed, so a caller
        // must not keep a ring across many new colour pairs.
        while (RingsMade.Count > 0 && Rings.Count >= RingsKept)
        {
            long old = RingsMade.Dequeue();
            if (Rings.TryGetValue(old, out Texture2D stale))
            {
                if (stale != null)
                {
                    Object.Destroy(stale);
                }
                Rings.Remove(old);
            }
        }
        // The ramp uses the snapped colours, not the ones passed in, so every pair that maps to
        // this key gets the same texture.
        ringStart = new Color(a / 31f, b / 31f, c / 31f, 1f);
        ringEnd = new Color(d / 31f, e / 31f, f / 31f, 1f);
        // A null texture makes Painted create a fresh one, while ringPixels is reused.
        Texture2D t = null;
        Painted(ref t, ref ringPixels, 64, 16, RingPaint);
        Rings[key] = t;
        RingsMade.Enqueue(key);
        return t;
    }

    private static int Grid(float channel)
    {
        // channel * 31, rounded and clamped. For example, 1.2 gives 37, which clamps to 31.
        return Mathf.Clamp(Mathf.RoundToInt(channel * 31f), 0, 31);
    }

    /// <summary>
    /// The ring at one point along: from its start colour to white at 30%, fading white at 55%,
    /// and its end colour from 85%.
    /// </summary>
    private static Color RingAt(float u, float v)
    {
        // Position along a 115 degree gradient on a 4:1 strip. The three stops are blended in
        // premultiplied form, so the fading white does not darken the colours next to it.
        float a = Along(u, v, 4f, 115f);
        Color colour;
        if (a <= 0.3f)
        {
            // For example, a 0.15 is halfway between the start colour and 95% white.
            colour = Color.Lerp(Premul(ringStart), Premul(new Color(1, 1, 1, 0.95f)), a / 0.3f);
        }
        else if (a <= 0.55f)
        {
            colour = Color.Lerp(Premul(new Color(1, 1, 1, 0.95f)), Premul(new Color(1, 1, 1, 0.4f)), (a - 0.3f) / 0.25f);
        }
        else if (a <= 0.85f)
        {
            colour = Color.Lerp(Premul(new Color(1, 1, 1, 0.4f)), Premul(ringEnd), (a - 0.55f) / 0.3f);
        }
        else
        {
            colour = Premul(ringEnd);
        }
        return Straight(colour);
    }

    /// <summary>
    /// Draws one captured card to fit <paramref name="r"/>, tinted by <paramref name="tint"/>.
    /// </summary>
    internal static void Lay(Rect r, Coat coat, Color tint)
    {
        // Nothing is drawn outside a repaint pass, for an almost clear tint, or for a rectangle a
        // pixel or less in either direction.
        if (!Draw.Painting || tint.a <= 0.003f || r.width <= 1f || r.height <= 1f)
        {
            return;
        }
        // The cast for this coat at r's height rounded to a quarter pixel, or the nearest existing
        // one of that coat when this frame's budget is spent.
        Cast pair = CastFor(coat, r.height);
        if (pair == null)
        {
            return;
        }
        pair.Seen = Time.frameCount;
        // Texture rows scale by r.height over the height the cast was painted for, so a substitute
        // from Nearest still fits. Shadowed casts are taller than r by their shadow room.
        float ratio = r.height / pair.Height;
        float height = pair.Rows * ratio;
        // Straight middle length plus both caps. For example, a 200 by 46 UnderRest has caps of 51
        // and 102 rows, so the placed rect is 256 by 102 and extends 28 pixels past r on every
        // side.
        float width = Mathf.Max(0f, r.width - r.height) + pair.Cap * 2f;
        Rect placed = new(r.center.x - (width * 0.5f), r.center.y - (height * 0.5f), width, height);
        // When Draw.Hand returns false nothing is drawn, and no pressed variant is prepared.
        if (!Draw.Hand(placed))
        {
            return;
        }
        // GUI.color is restored after drawing so that the tint does not leak into later draws.
        Color was = GUI.color;
        GUI.color = tint;
        // The style's left and right borders hold the caps, so GUIStyle.Draw stretches only the
        // middle columns across the width.
        pair.Style.Draw(placed, false, false, false, false);
        GUI.color = was;
        // After a resting coat is drawn, its pressed variant at the same height is painted ahead,
        // so the first press does not pay for painting it.
        if (coat == Coat.UnderRest)
        {
            Ready(Coat.UnderPressed, r.height);
        }
        else if (coat == Coat.FaceRest)
        {
            Ready(Coat.FacePressed, r.height);
        }
    }

    /// <summary>
    /// Makes sure the pressed card exists before the frame it is first needed, unless this frame has
    /// already spent time painting.
    /// </summary>
    private static void Ready(Coat coat, float height)
    {
        // The same quarter-pixel key as CastFor. Heights are clamped to 2 to 2047.75 pixels so the
        // quarter stays below CastKey. For example, 46 gives quarter 184.
        int quarter = Mathf.Clamp(Mathf.RoundToInt(height * 4f), 8, 8191);
        if (Casts.ContainsKey(((int)coat * CastKey) + quarter))
        {
            return;
        }
        // Any painting already done this frame defers the warm-up to a later frame, so drawing
        // stays ahead of it.
        if (Time.frameCount == castFrame && castSpent > 0)
        {
            return;
        }
        CastFor(coat, height);
    }

    private static Cast CastFor(Coat coat, float height)
    {
        // The key is the coat times 8192 plus the quarter. For example, FacePressed (4) at height
        // 46 gives 4 * 8192 + 184 = 32952.
        int quarter = Mathf.Clamp(Mathf.RoundToInt(height * 4f), 8, 8191);
        int key = ((int)coat * CastKey) + quarter;
        // A saved cast whose texture was destroyed is treated as missing, and is painted again and
        // overwritten.
        if (Casts.TryGetValue(key, out Cast saved) && saved != null && saved.Picture != null)
        {
            return saved;
        }
        // Over this frame's budget, reuse the nearest shadow of the same face instead of painting one.
        if (Time.frameCount != castFrame)
        {
            castFrame = Time.frameCount;
            castSpent = 0;
        }
        // The budget is checked only before painting, so one paint can take the frame past it.
        // When no cast of this coat exists yet, painting goes ahead anyway.
        if (castSpent > CastBudget)
        {
            Cast close = Nearest(coat, quarter);
            if (close != null)
            {
                return close;
            }
        }
        long mark = Stopwatch.GetTimestamp();
        // The height is rebuilt from the quarter, so 46.1 and 46.0 both paint at 46.0 and share
        // one cast.
        saved = PaintCast(coat, quarter * 0.25f);
        castSpent += Stopwatch.GetTimestamp() - mark;
        if (saved == null)
        {
            return null;
        }
        // Tidy removes only casts unseen for more than 600 frames, so the count can stay above
        // CastsKept while every cast is in recent use.
        if (Casts.Count >= CastsKept)
        {
            Tidy();
        }
        Casts[key] = saved;
        return saved;
    }

    /// <summary>The shadow of the same face with the nearest height, when this one is out of budget.</summary>
    private static Cast Nearest(Coat coat, int quarter)
    {
        Cast close = null;
        int distance = int.MaxValue;
        foreach (System.Collections.Generic.KeyValuePair<int, Cast> entry in Casts)
        {
            // The key divided by CastKey recovers the coat, and the remainder the quarter height.
            // On a tie in distance, the cast found first is kept.
            if (entry.Key / CastKey == (int)coat && entry.Value != null && entry.Value.Picture != null)
            {
                int gap = Mathf.Abs((entry.Key % CastKey) - quarter);
                if (gap < distance)
                {
                    distance = gap;
                    close = entry.Value;
                }
            }
        }
        return close;
    }
    /// <summary>
    /// Casts keyed by coat and quarter height, as built in CastFor.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Cast> Casts = new();
    /// <summary>
    /// The cache size at which CastFor calls Tidy. It also sets the size of the small pictures and
    /// Shade.
    /// </summary>
    private const int CastsKept = 48;
    /// <summary>
    /// The key stride per coat. It is larger than the biggest clamped quarter, 8191, so coats never
    /// collide.
    /// </summary>
    private const int CastKey = 8192;
    /// <summary>
    /// -1 matches no frame, so the first call starts a new budget.
    /// </summary>
    private static int castFrame = -1;
    /// <summary>
    /// Stopwatch ticks spent painting casts in castFrame.
    /// </summary>
    private static long castSpent;
    /// <summary>
    /// One millisecond in Stopwatch ticks.
    /// </summary>
    private static readonly long CastBudget = Stopwatch.Frequency / 1000L;
    /// <summary>
    /// Pixels per card unit, used by Cover and by the sharp edges in Inset and Outer for
    /// antialiasing. PaintCast swaps in its own scale while painting.
    /// </summary>
    private static float density = Fine;
    /// <summary>
    /// The card is 86 by 46 units with corner radius HalfTall, so both ends are full half-circles.
    /// </summary>
    private const float HalfLong = 43f;
    private const float HalfTall = 23f;

    /// <summary>
    /// One painted coat at one height. Height is the height it was painted for, Cap the border
    /// width in pixels on each side, Rows the texture's height, and Seen the last frame it was
    /// drawn.
    /// </summary>
    private sealed class Cast
    {
        internal Texture2D Picture;
        internal GUIStyle Style;
        internal float Height;
        internal int Cap;
        internal int Rows;
        internal int Seen;
    }
    /// <summary>
    /// Keys are collected here first, because a Dictionary cannot be changed while it is being
    /// enumerated. The list is reused to avoid allocating.
    /// </summary>
    private static readonly System.Collections.Generic.List<int> CastsGone = new();

    /// <summary>Drops the casts nobody has looked at in 600 frames.</summary>
    private static void Tidy()
    {
        CastsGone.Clear();
        foreach (System.Collections.Generic.KeyValuePair<int, Cast> entry in Casts)
        {
            // Seen is set when a cast is made and each time Lay draws it. A cast that Ready warmed
            // but that was never drawn also ages out.
            if (Time.frameCount - entry.Value.Seen > 600)
            {
                CastsGone.Add(entry.Key);
            }
        }
        foreach (int gone in CastsGone)
        {
            if (Casts[gone].Picture != null)
            {
                Object.Destroy(Casts[gone].Picture);
            }
            Casts.Remove(gone);
        }
    }

    /// <summary>Every cast is thrown away, to be built afresh from the next ask.</summary>
    private static void ForgetCasts()
    {
        // Textures are destroyed as well as unlisted, since they are HideAndDontSave and would
        // otherwise stay in memory.
        foreach (Cast pair in Casts.Values)
        {
            if (pair != null && pair.Picture != null)
            {
                Object.Destroy(pair.Picture);
            }
        }
        Casts.Clear();
    }

    /// <summary>
    /// One coat at one exact height, painted half by half and mirrored, with room around it for a shadow.
    /// </summary>
    private static Cast PaintCast(Coat coat, float height)
    {
        Shade2 paint = CoatPaint[(int)coat];
        if (paint == null)
        {
            return null;
        }
        // Only the three under coats are shadows that spread past the card, so only they get room
        // around it.
        bool shadowed = coat <= Coat.UnderLight;
        // Pixels per card unit at this height. For example, height 23 gives 0.5.
        float rows = height / Tall;
        float fall = shadowed ? Room * rows : 0f;
        float half = height * 0.5f;
        // Each cap covers half the card height plus the shadow room. For height 46 on an under
        // coat: fall 28, cap 51, rowTotal 102 and across 106.
        int cap = Mathf.CeilToInt(half + fall);
        int rowTotal = Mathf.CeilToInt(height + (fall * 2f));
        // Four centre columns sit between the mirrored caps. The card's straight section has the
        // same vertical profile everywhere, so stretching these columns rebuilds it at any length.
        int across = (cap * 2) + 4;
        Color[] px = new Color[across * rowTotal];
        // Column offset where card unit 0 begins. The centre column, cap, then samples about unit
        // 23, where the end's half-circle meets the straight section.
        float from = cap - half;
        float above = (rowTotal - height) * 0.5f;
        // density must match this cast's scale, or Cover would antialias over the wrong number of
        // pixels. It is put back in finally so that a throwing paint cannot leave it changed.
        float was = density;
        density = rows;
        try
        {
            int halfColumns = cap + 2;
            for (int y = 0; y < rowTotal; y++)
            {
                // Rows map into card units with v growing towards row 0. The shadow room above and
                // below is centred by above, which is 28 rows for the 46 pixel example.
                float v = ((rowTotal - y - 0.5f) - above) / rows;
                for (int x = 0; x < halfColumns; x++)
                {
                    Color pixel = paint(((x + 0.5f) - from) / rows, v);
                    px[(y * across) + x] = pixel;
                    // Each computed pixel is written twice, once on each side, so only half the
                    // columns are painted. This works because every coat is symmetric left to
                    // right.
                    px[(y * across) + across - 1 - x] = pixel;
                }
            }
        }
        finally
        {
            density = was;
        }
        Texture2D face = Blank(across, rowTotal);
        face.SetPixels(px);
        face.Apply(false, false);
        GUIStyle style = new();
        style.normal.background = face;
        // Only the sides get borders, so GUIStyle scales rows evenly and stretches only the middle
        // horizontally.
        style.border = new RectOffset(cap, cap, 0, 0);
        return new Cast { Picture = face, Style = style, Height = height, Cap = cap, Rows = rowTotal, Seen = Time.frameCount };
    }

    internal static void LayEnds(Rect r, Color left, Color right)
    {
        if (!Draw.Painting || r.width <= 1f || r.height <= 1f)
        {
            return;
        }
        // Each end gets between half and all of the rectangle's height in width, tracking r.width
        // - r.height / 2. For example, a 50 by 40 rect gets 30 pixels per end, showing 75% of each
        // strip.
        float width = Mathf.Clamp(r.width - r.height * 0.5f,
            r.height * 0.5f, r.height);
        // The end textures are as wide as they are tall (92 pixels for 46 units), so width over
        // height is directly the fraction of the texture to show.
        float u = width / r.height;
        // The left end shows the texture from its left edge, and the right end shows the rightmost
        // part, so the visible parts face outwards.
        Draw.Part(new Rect(r.x, r.y, width, r.height), RimLeft, new Rect(0f, 0f, u, 1f), left);
        Draw.Part(new Rect(r.xMax - width, r.y, width, r.height), RimRight,
            new Rect(1f - u, 0f, u, 1f), right);
    }

    private static Texture2D Ends(bool left)
    {
        const int wide = 92;
        // Tall * Fine rows, 92, matching the 92 columns, so the strip is square.
        int rows = Mathf.RoundToInt(Tall * Fine);
        Texture2D t = Blank(wide, rows);
        Color[] px = new Color[wide * rows];
        // The light inset is shifted 9 units towards the end being painted, so it gathers at that
        // end.
        float shift = left ? 9f : -9f;
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < wide; x++)
            {
                float v = (rows - y - 0.5f) / Fine;
                float u = left ? (x + 0.5f) / Fine : Run + ((x + 0.5f) / Fine);
                float inside = Inset(u, v, shift, 0f, 12f, -9f, 1f);
                // The same inset, sampled at the card's horizontal centre on this row. Subtracting
                // it keeps only what the shift adds near the end, so the strip fades to clear
                // towards the middle.
                float edge = Inset(HalfLong, v, shift, 0f, 12f, -9f, 1f);
                float kept = Mathf.Max(0f, inside - edge);
                px[(y * wide) + x] = new Color(1f, 1f, 1f, kept);
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    // ----- Shadows -----------------------------------------------------------------------------
    // Box shadows, expressed as an erf of the signed distance to a rounded box the same size and
    // corner radius as the whole card.

    private static Texture2D Square(int w, int h, Mask2 mask)
    {
        // v is flipped as in Fill, with 1 at row 0, and the mask's result is clamped into alpha.
        Texture2D t = Blank(w, h);
        Color[] px = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float u = (x + 0.5f) / w;
                float v = 1f - ((y + 0.5f) / h);
                px[(y * w) + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(mask(u, v)));
            }
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    private static Texture2D Foot(int rows, float reach, System.Func<float, float> light)
    {
        Texture2D t = Blank(1, rows);
        Color[] px = new Color[rows];
        for (int v = 0; v < rows; v++)
        {
            // Row v sits at distance (v + 0.5) / rows * reach card units. For FootDark that is
            // 0.25 units at row 0 and 43.75 at row 87.
            float u = (v + 0.5f) / rows * reach;
            px[v] = new Color(1f, 1f, 1f, Mathf.Clamp01(light(u)));
        }
        t.SetPixels(px);
        t.Apply(false, false);
        return t;
    }

    private static void Painted(ref Texture2D t, ref Color[] buffer, int w, int h, Shade2 paint)
    {
        // The same reuse pattern as Fill, but for any painter. Ring passes a null texture so that
        // each ring gets its own texture while sharing the buffer.
        if (t == null)
        {
            t = Blank(w, h);
        }
        if (buffer == null || buffer.Length != w * h)
        {
            buffer = new Color[w * h];
        }
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                buffer[(y * w) + x] = paint((x + 0.5f) / w, 1f - ((y + 0.5f) / h));
            }
        }
        t.SetPixels(buffer);
        t.Apply(false, false);
    }

    /// <summary>
    /// 0..1 along a linear gradient at <paramref name="angle"/> degrees (CSS convention: 0deg is up the
    /// card, measured clockwise) over a card <paramref name="aspect"/>:<c>1</c> wide to its height.
    /// </summary>
    private static float Along(float u, float v, float aspect, float angle)
    {
        // sy is -cos, so 0 degrees runs up the card, since v grows downwards. The extent divides
        // so that the card's corners reach 0 and 1. For example, at 90 degrees with aspect 4, u 0
        // gives 0 and u 1 gives 1.
        float r = angle * Mathf.Deg2Rad;
        float sx = Mathf.Sin(r);
        float sy = -Mathf.Cos(r);
        float extent = Mathf.Abs(aspect * sx) + Mathf.Abs(sy);
        return Mathf.Clamp01((((u - 0.5f) * aspect * sx) + ((v - 0.5f) * sy)) / extent + 0.5f);
    }

    /// <summary>How far from an ellipse's centre this point is: 0 at the middle, 1 on the rim.</summary>
    private static float Oval(float u, float v, float cu, float cv, float ru, float rv)
    {
        // Distance is measured in radii along each axis, so it exceeds 1 outside the ellipse. The
        // callers' 1 - d / k then fades to zero at d = k.
        float dx = (u - cu) / ru;
        float dy = (v - cv) / rv;
        return Mathf.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>An inset (inner) shadow: inside the card only, fading like erf, shifted and spread.</summary>
    private static float Inset(float x, float y, float dx, float dy, float blur, float spread, float alpha)
    {
        // keep is the card's own antialiased coverage, so an inset never reaches past the card.
        float keep = Cover(Box(x, y, HalfLong, HalfTall, HalfTall));
        if (keep <= 0f)
        {
            return 0f;
        }

        // A negative spread enlarges the shifted box and its corner radius. Spread -6 makes it 49
        // by 29 half-units with radius 29, so the light shows only near the card's rim.
        float radius = Mathf.Max(0f, HalfTall - spread);
        float distance = Box(x - dx, y - dy, HalfLong - spread, HalfTall - spread, radius);
        // Positive distance means outside the shifted box. A zero blur gives a one-pixel ramp at
        // density, and otherwise Phi(d / (blur / 2)). With blur 12, 0.5 at the box edge and about
        // 0.84 six units outside it.
        float falloff = blur <= 0f
            ? Mathf.Clamp01(0.5f + (distance * density))
            : Phi(distance / (blur * 0.5f));
        return alpha * falloff * keep;
    }
    private static float Outer(float x, float y, float dx, float dy, float blur, float spread, float alpha)
    {
        // The opposite of Inset: only outside the card, so a drop shadow never darkens the glass
        // above it.
        float keep = 1f - Cover(Box(x, y, HalfLong, HalfTall, HalfTall));
        if (keep <= 0f)
        {
            return 0f;
        }
        float radius = Mathf.Max(0f, HalfTall + spread);
        float distance = Box(x - dx, y - dy, HalfLong + spread, HalfTall + spread, radius);
        // The sign is flipped, so the shadow is near 1 inside the expanded box and fades outside
        // it.
        float falloff = blur <= 0f
            ? Mathf.Clamp01(0.5f - (distance * density))
            : Phi(-distance / (blur * 0.5f));
        return alpha * falloff * keep;
    }

    /// <summary>Distance to a rounded rectangle centred on the card, negative inside.</summary>
    private static float Box(float x, float y, float halfW, float halfH, float radius)
    {
        // A signed distance to a rounded rectangle centred at (HalfLong, HalfTall). At the card's
        // centre with the full card: dx -20, dy 0, so the result is 0 + 0 - 23 = -23, which is 23
        // units inside.
        float dx = Mathf.Abs(x - HalfLong) - (halfW - radius);
        float dy = Mathf.Abs(y - HalfTall) - (halfH - radius);
        float outsideX = Mathf.Max(dx, 0f);
        float outsideY = Mathf.Max(dy, 0f);
        return Mathf.Sqrt((outsideX * outsideX) + (outsideY * outsideY))
               + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
    }

    private static float Cover(float d)
    {
        // Antialiased coverage: 0.5 on the boundary, reaching 0 or 1 half a pixel out at the
        // current density. At density 2, d of -0.25 units gives 1.
        return Mathf.Clamp01(0.5f - (d * density));
    }

    internal static float Phi(float x)
    {
        // Abramowitz & Stegun 7.1.26 over x*sqrt(2)/2.
        float z = Mathf.Abs(x) * 0.70710677f;
        float t = 1f / (1f + (0.3275911f * z));
        float poly = (((((1.0614054f * t) - 1.4531521f) * t + 1.4214138f) * t - 0.28449672f) * t + 0.2548296f);
        float erf = 1f - (poly * t * Mathf.Exp(-z * z));
        return x >= 0f ? 0.5f * (1f + erf) : 0.5f * (1f - erf);
    }

    private static Color Lit(float a)
    {
        // Premultiplied white at alpha a, ready for OverPremul.
        return new Color(a, a, a, a);
    }

    private static Color Dark(float a)
    {
        // Black is the same premultiplied or straight, since its colour channels are zero.
        return new Color(0f, 0f, 0f, a);
    }

    private static Color Tint(Color c, float a)
    {
        // Premultiplies c's colour by the given alpha and ignores c's own alpha.
        return new Color(c.r * a, c.g * a, c.b * a, a);
    }

    private static Color Premul(Color c)
    {
        return new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
    }

    private static Color Over(Color top, Color under)
    {
        // Both inputs must already be premultiplied. The result is straight, ready to store in a
        // texture.
        return Straight(OverPremul(top, under));
    }

    /// <summary>
    /// Composites a shadow over what lies under it; where nothing is left, the result is clear but
    /// keeps the colour of <paramref name="ink"/>.
    /// </summary>
    private static Color OverDark(Color top, Color under, Color ink)
    {
        Color colour = OverPremul(top, under);
        return colour.a <= 0.0001f ? new Color(ink.r, ink.g, ink.b, 0f) : Straight(colour);
    }

    private static Color OverPremul(Color top, Color under)
    {
        // Porter–Duff over on premultiplied colours: the layer below shows through only where the
        // top layer's alpha leaves room.
        float remaining = 1f - top.a;
        return new Color(top.r + under.r * remaining, top.g + under.g * remaining, top.b + under.b * remaining,
            top.a + under.a * remaining);
    }

    private static Color Straight(Color p)
    {
        // A fully clear result becomes clear white, which avoids dividing by an alpha of zero.
        if (p.a <= 0.0001f)
        {
            return new Color(1f, 1f, 1f, 0f);
        }
        return new Color(Mathf.Clamp01(p.r / p.a), Mathf.Clamp01(p.g / p.a), Mathf.Clamp01(p.b / p.a),
            Mathf.Clamp01(p.a));
    }
}
