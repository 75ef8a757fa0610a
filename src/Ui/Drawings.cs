/*
 * Builds small item icons from vector descriptions and turns them into Unity Color32 pixel arrays.
 * Table() builds a dictionary once, mapping an item name to an array of layers. Each layer is one
 * colour plus a list of shapes on a 24-unit grid, and Of looks a name up in that dictionary. Paint
 * takes such a layer array and uses Cover and Inside to turn each layer into per-pixel coverage.
 * It composites the layers with Over and also reports the luminance of the drawing's average
 * colour. The shape helpers and family builders (guns, carts, tiles and the rest) only assemble
 * Bit and Layer values; nothing is rasterised until Paint runs.
 */
namespace AllInOneHost.Ui
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    using UnityEngine;

    /// <summary>
    /// Small vector drawings on a 24 x 24 grid, used as item icons. Each drawing is a few flat layers of simple shapes;
    /// every layer is rasterised to a 40 x 40 texture at 16 subsamples per pixel and composited over the layers before it.
    /// </summary>
    internal static class Drawings
    {
        /// <summary>
        /// Icons are Size pixels square, and Cover stretches the 24-unit grid across them, so one
        /// grid unit is 40/24 ≈ 1.67 pixels.
        /// </summary>
        internal const int Size = 40;

        /// <summary>
        /// Named colours are #rrggbb strings. L parses them into 0..255 channels, and Deep, which
        /// Tile uses, reads exactly the first six hex digits after the '#'.
        /// </summary>
        private const string Wood = "#c98a4b";

        private const string DarkWood = "#8a5a2b";

        private const string Steel = "#cfd8e3";

        private const string Iron = "#6f7b8a";

        private const string Dark = "#2f3540";

        private const string Red = "#ff5a5a";

        private const string Orange = "#ff9a3c";

        private const string Yellow = "#ffd23f";

        private const string Green = "#6fdc6f";

        private const string Lime = "#c6f432";

        private const string Cyan = "#4fd8f0";

        private const string Blue = "#4f8cff";

        private const string Purple = "#a77bff";

        private const string Pink = "#ff7ac0";

        private const string White = "#ffffff";

        private const string Skin = "#f2c79b";

        private const string Brown = "#a0673a";

        private const string Gold = "#ffc83d";

        private const string Olive = "#8faa3c";

        private const string Shade = "#5d4f80";

        /// <summary>The drawings, keyed by item name; built on first use.</summary>
        private static Dictionary<string, Layer[]> table;

        /// <summary>The drawing for a name, or null when there is none.</summary>
        internal static Layer[] Of(string name)
        {
            // Keys are compared ordinally, so lookups are case-sensitive. A null name returns null
            // without touching the table; otherwise the first call here builds the whole table.
            if (name == null || !Table().TryGetValue(name, out Layer[] drawing))
            {
                return null;
            }

            // The array stored in the table is returned itself, so every lookup of the same name
            // gets the same Layer array.
            return drawing;
        }

        // Shapes, in 24x24 coords (y down): 'd' circle {cx,cy,r}; 'e' ellipse {cx,cy,rx,ry}; 'r' ring {cx,cy,r,strokeWidth};
        // 'o' round band {cx,cy,rx,ry,width}; 's' segment {x1,y1,x2,y2,width}; 'p' polygon {x1,y1,...} (even-odd);
        // 'b' rounded box {x,y,w,h,radius}; 'a' arc {cx,cy,r,width,from,to} in degrees; 'm' dome {cx,cy,rx,ry,floor} (y <= floor);
        // 'u' bowl {cx,cy,rx,ry,ceiling} (y >= ceiling).
        private static Bit Make(char kind, params double[] v) => new Bit { Kind = kind, V = v };

        /// <summary>
        /// Each one-letter helper wraps Make with its shape's kind. The argument order must match
        /// what Inside reads from V for that kind; D, for example, stores {cx, cy, r}, and Inside
        /// uses v[2] as the radius.
        /// </summary>
        private static Bit D(double cx, double cy, double r) => Make('d', cx, cy, r);

        private static Bit S(double ax, double ay, double bx, double by, double w) => Make('s', ax, ay, bx, by, w);

        /// <summary>
        /// A double[] passed to a params parameter is used as it stands, so V is the caller's
        /// array. Inside reads it as x,y pairs, and n = length / 2 ignores an odd trailing value.
        /// </summary>
        private static Bit P(params double[] xy) => Make('p', xy);

        private static Bit R(double cx, double cy, double r, double w) => Make('r', cx, cy, r, w);

        private static Bit O(double cx, double cy, double rx, double ry, double w) => Make('o', cx, cy, rx, ry, w);

        private static Bit E(double cx, double cy, double rx, double ry) => Make('e', cx, cy, rx, ry);

        /// <summary>
        /// B takes the top-left corner plus width and height, not a centre. Inside caps the corner
        /// radius at half the smaller side.
        /// </summary>
        private static Bit B(double x, double y, double w, double h, double round) => Make('b', x, y, w, h, round);

        /// <summary>
        /// Angles are Atan2 degrees in y-down coordinates, so they grow clockwise on screen: 0
        /// points right and 270 points up. The range from 180 to 360 is therefore the upper half.
        /// </summary>
        private static Bit A(double cx, double cy, double r, double w, double from, double to) => Make('a', cx, cy, r, w, from, to);

        /// <summary>
        /// When floor equals cy, M keeps only the upper half of the ellipse; U with ceiling equal
        /// to cy keeps the lower half, as the two pieces of e_hearthug use.
        /// </summary>
        private static Bit M(double cx, double cy, double rx, double ry, double floor) => Make('m', cx, cy, rx, ry, floor);

        private static Bit U(double cx, double cy, double rx, double ry, double ceiling) => Make('u', cx, cy, rx, ry, ceiling);

        private static Bit Cut(Bit b)
        {
            // Bit is a struct, so b is a copy and only the returned value is marked; its V array
            // is still shared with the argument. Cover applies a cut only to the coverage built
            // from shapes listed before it in the same layer.
            b.Cut = true;
            return b;
        }

        private static T[] Join<T>(T[] first, params T[] more)
        {
            // The result is a new array holding first's items followed by more's. The Layer
            // objects or Bit arrays inside are shared with the inputs, not cloned.
            var all = new T[first.Length + more.Length];
            Array.Copy(first, all, first.Length);
            Array.Copy(more, 0, all, first.Length, more.Length);
            return all;
        }

        private static Layer L(string hex, params Bit[] bits)
        {
            // Only a leading '#' is stripped, and everything after it is read as two-digit hex
            // fields.
            string h = hex.TrimStart('#');
            // Reads the two hex digits at offset i as a value from 0 to 255.
            double Byte(int i) => Convert.ToInt32(h.Substring(i, 2), 16);
            // Colour channels stay in 0..255, but alpha is scaled to 0..1. An
            // eighth-and-ninth-character pair such as 80 gives 128/255 ≈ 0.5, and a six-digit
            // colour is opaque.
            return new Layer { R = Byte(0), G = Byte(2), B = Byte(4), A = h.Length > 6 ? Byte(6) / 255.0 : 1.0, Bits = bits };
        }

        // A star with the given number of spikes, between the outer radius s and the inner radius.
        private static Bit[] Burst(double x, double y, double s, double inner, int spikes)
        {
            // Each spike needs two points (tip and notch), each with two coordinates, hence spikes
            // * 4 values.
            var xy = new double[spikes * 4];
            for (int i = 0; i < spikes * 2; i++)
            {
                // Starts at -π/2, which is straight up in y-down coordinates, and steps by
                // π/spikes. With 12 spikes that is 15° per point, so tips fall every 30°.
                double angle = -Math.PI / 2 + i * Math.PI / spikes;
                // Even points are tips at radius s; odd points are notches at the inner radius.
                double r = i % 2 == 0 ? s : inner;
                xy[i * 2] = x + Math.Cos(angle) * r;
                xy[i * 2 + 1] = y + Math.Sin(angle) * r;
            }

            // The whole star is returned as a single polygon shape.
            return new[] { P(xy) };
        }

        // A heart around (x, y), s in size.
        private static Bit[] Heart(double x, double y, double s) => new[]
        {
            D(x - 0.4 * s, y - 0.33 * s, 0.52 * s),
            D(x + 0.4 * s, y - 0.33 * s, 0.52 * s),
            P(x - 0.9 * s, y - 0.16 * s, x + 0.9 * s, y - 0.16 * s, x, y + 0.98 * s),
        };

        // A lightning bolt centred on (x, y), s tall.
        private static Bit[] Bolt(double x, double y, double s) => new[] { P(x + 0.2 * s, y - s, x - 0.6 * s, y + 0.12 * s, x - 0.05 * s, y + 0.12 * s, x - 0.25 * s, y + s, x + 0.6 * s, y - 0.16 * s, x + 0.05 * s, y - 0.16 * s) };

        // A shield centred on (x, y), s tall.
        private static Bit[] Guard(double x, double y, double s) => new[] { P(x, y - s, x + 0.85 * s, y - 0.65 * s, x + 0.75 * s, y + 0.25 * s, x, y + s, x - 0.75 * s, y + 0.25 * s, x - 0.85 * s, y - 0.65 * s) };

        // A feather centred on (x, y), s tall: the blade plus the quill.
        private static Bit[] Feather(double x, double y, double s) => new[] { P(x + 0.75 * s, y - s, x + 0.35 * s, y + 0.1 * s, x - 0.55 * s, y + 0.8 * s, x - 0.2 * s, y - 0.25 * s), S(x - 0.85 * s, y + s, x + 0.2 * s, y - 0.2 * s, 0.16 * s) };

        // An arc with an arrowhead.
        private static Bit[] Swirl(double x, double y, double s) => new[] { A(x, y, 0.62 * s, 0.3 * s, 200, 470), P(x + 0.2 * s, y - 0.95 * s, x + 0.75 * s, y - 0.62 * s, x + 0.2 * s, y - 0.25 * s) };

        // A flat band, a stem and an arrowhead pointing up.
        private static Bit[] Float(double x, double y, double s) => new[] { O(x, y + 0.62 * s, 0.8 * s, 0.24 * s, 0.16 * s), S(x, y + 0.45 * s, x, y - 0.35 * s, 0.26 * s), P(x - 0.45 * s, y - 0.25 * s, x + 0.45 * s, y - 0.25 * s, x, y - s) };

        // The "magnet" mark: a horseshoe with two prongs.
        private static Bit[] Magnet(double x, double y, double s) => new[] { A(x, y, 0.55 * s, 0.36 * s, 0, 180), S(x - 0.55 * s, y, x - 0.55 * s, y - 0.85 * s, 0.36 * s), S(x + 0.55 * s, y, x + 0.55 * s, y - 0.85 * s, 0.36 * s) };

        // Two chevrons pointing up.
        private static Bit[] Up(double x, double y, double s) => new[] { S(x - 0.7 * s, y - 0.05 * s, x, y - 0.75 * s, 0.3 * s), S(x, y - 0.75 * s, x + 0.7 * s, y - 0.05 * s, 0.3 * s), S(x - 0.7 * s, y + 0.65 * s, x, y - 0.05 * s, 0.3 * s), S(x, y - 0.05 * s, x + 0.7 * s, y + 0.65 * s, 0.3 * s) };

        // An arrow up and to the right.
        private static Bit[] Aslant(double x, double y, double s) => new[] { S(x - 0.8 * s, y + 0.8 * s, x + 0.2 * s, y - 0.2 * s, 0.3 * s), P(x - 0.15 * s, y - 0.85 * s, x + 0.85 * s, y - 0.85 * s, x + 0.85 * s, y + 0.15 * s) };

        // A ladder: two rails and three rungs.
        private static Bit[] Rungs(double x, double y, double s) => new[] { S(x - 0.5 * s, y - s, x - 0.5 * s, y + s, 0.22 * s), S(x + 0.5 * s, y - s, x + 0.5 * s, y + s, 0.22 * s), S(x - 0.5 * s, y - 0.5 * s, x + 0.5 * s, y - 0.5 * s, 0.2 * s), S(x - 0.5 * s, y, x + 0.5 * s, y, 0.2 * s), S(x - 0.5 * s, y + 0.5 * s, x + 0.5 * s, y + 0.5 * s, 0.2 * s) };

        // A pair of wings.
        private static Bit[] Pinions(double x, double y, double s) => new[] { P(x - 0.1 * s, y + 0.3 * s, x - s, y - 0.7 * s, x - 0.85 * s, y + 0.05 * s, x - 0.45 * s, y + 0.55 * s), P(x + 0.1 * s, y + 0.3 * s, x + s, y - 0.7 * s, x + 0.85 * s, y + 0.05 * s, x + 0.45 * s, y + 0.55 * s) };

        // An arrowhead with two speed lines.
        private static Bit[] Dash(double x, double y, double s) => new[] { P(x - 0.2 * s, y - 0.75 * s, x + s, y, x - 0.2 * s, y + 0.75 * s, x + 0.1 * s, y), S(x - s, y - 0.4 * s, x - 0.45 * s, y - 0.4 * s, 0.2 * s), S(x - s, y + 0.4 * s, x - 0.45 * s, y + 0.4 * s, 0.2 * s) };

        // Two Zs, a large one and a small one.
        private static Bit[] Sleep(double x, double y, double s) => new[]
        {
            P(x - 0.8 * s, y - 0.1 * s, x + 0.1 * s, y - 0.1 * s, x - 0.45 * s, y + 0.55 * s, x + 0.1 * s, y + 0.55 * s, x + 0.1 * s, y + 0.8 * s, x - 0.8 * s, y + 0.8 * s, x - 0.25 * s, y + 0.15 * s, x - 0.8 * s, y + 0.15 * s),
            P(x + 0.2 * s, y - 0.85 * s, x + 0.85 * s, y - 0.85 * s, x + 0.45 * s, y - 0.35 * s, x + 0.85 * s, y - 0.35 * s, x + 0.85 * s, y - 0.15 * s, x + 0.2 * s, y - 0.15 * s, x + 0.6 * s, y - 0.65 * s, x + 0.2 * s, y - 0.65 * s),
        };

        // A dumbbell.
        private static Bit[] Weights(double x, double y, double s) => new[] { S(x - 0.6 * s, y, x + 0.6 * s, y, 0.25 * s), B(x - 0.95 * s, y - 0.55 * s, 0.4 * s, 1.1 * s, 0.1 * s), B(x + 0.55 * s, y - 0.55 * s, 0.4 * s, 1.1 * s, 0.1 * s) };

        // A ball thrown along an arc.
        private static Bit[] Toss(double x, double y, double s) => new[] { A(x, y + 0.5 * s, 0.75 * s, 0.24 * s, 190, 330), P(x + 0.45 * s, y - 0.2 * s, x + s, y - 0.05 * s, x + 0.6 * s, y + 0.4 * s), D(x - 0.75 * s, y + 0.55 * s, 0.25 * s) };

        // Six legs, three on each side of x.
        private static Bit[] Legs(double x, double y) => new[] { S(x - 3, y, x - 7.5, y - 3.5, 1.3), S(x - 3, y + 3, x - 8, y + 3, 1.3), S(x - 3, y + 6, x - 7.5, y + 9, 1.3), S(x + 3, y, x + 7.5, y - 3.5, 1.3), S(x + 3, y + 3, x + 8, y + 3, 1.3), S(x + 3, y + 6, x + 7.5, y + 9, 1.3) };

        // A grenade: the body, the cap and lever, the ring, then the variant's marks.
        private static Layer[] Grenade(string body, params Layer[] mark) => Join(
            new[]
            {
                L(body, E(12, 14.5, 6.6, 6.8)),
                L(Iron, B(9.4, 5.2, 5.2, 3.8, 1), S(13.6, 6.4, 17.4, 10.4, 1.7)),
                L(Gold, R(8, 6.4, 1.9, 1.1)),
            },
            mark);

        // Eight arc sectors round two dots; and a ring with four ticks.
        private static Bit[] Sectors()
        {
            // Eight arcs followed by two dots fill exactly the ten slots.
            var bits = new Bit[10];
            for (int i = 0; i < 8; i++)
            {
                // Each arc covers 28° out of every 45°, leaving 17° gaps. Arc 1, for example, runs
                // from 45° to 73°.
                bits[i] = A(12, 12, 8.6, 1.8, i * 45, i * 45 + 28);
            }

            // The two dots sit on either side of the centre, slightly above it.
            bits[8] = D(9.4, 11, 1.5);
            bits[9] = D(14.6, 11, 1.5);
            return bits;
        }

        /// <summary>
        /// A crosshair: a ring of radius 0.6s plus four ticks on the axes from 0.35s to s out from
        /// (x, y), which cross the ring and leave the middle open.
        /// </summary>
        private static Bit[] Sight(double x, double y, double s) => new[] { R(x, y, 0.6 * s, 0.22 * s), S(x, y - s, x, y - 0.35 * s, 0.2 * s), S(x, y + 0.35 * s, x, y + s, 0.2 * s), S(x - s, y, x - 0.35 * s, y, 0.2 * s), S(x + 0.35 * s, y, x + s, y, 0.2 * s) };

        // A map pin with a hole.
        private static Bit[] Pin(double x, double y, double s) => new[] { D(x, y - 0.3 * s, 0.55 * s), P(x - 0.5 * s, y - 0.1 * s, x + 0.5 * s, y - 0.1 * s, x, y + s), Cut(D(x, y - 0.3 * s, 0.22 * s)) };

        // A skull with cut-out eyes.
        private static Bit[] Skull(double x, double y, double s) => new[] { D(x, y - 0.2 * s, 0.75 * s), B(x - 0.4 * s, y + 0.3 * s, 0.8 * s, 0.6 * s, 0.1 * s), Cut(D(x - 0.3 * s, y - 0.2 * s, 0.2 * s)), Cut(D(x + 0.3 * s, y - 0.2 * s, 0.2 * s)) };

        // A mine: a dark base, a dome, and the variant's coloured light with a highlight.
        private static Layer[] Mine(string col) => new[]
        {
            L(Dark, E(12, 16.5, 9.5, 4.2)),
            L(Iron, M(12, 15.5, 6.5, 5.5, 15.5)),
            L(col, D(12, 12.2, 2.1)),
            L("#ffffffaa", D(11.3, 11.5, 0.7)),
        };

        // A drone: the rotor arms, the body, and the effect's mark in its colour.
        private static Layer[] Drone(string col, Func<double, double, double, Bit[]> mark) => new[]
        {
            L(Iron, S(3, 6.5, 10, 6.5, 1.6), S(14, 6.5, 21, 6.5, 1.6), S(6.5, 6.5, 8.5, 11, 1.5), S(17.5, 6.5, 15.5, 11, 1.5)),
            L(Steel, E(12, 14.5, 8, 5.8)),
            L(col, mark(12, 14.5, 3.8)),
        };

        // An orb: a coloured ball with the effect's mark and a highlight.
        private static Layer[] Orb(string col, Func<double, double, double, Bit[]> mark) => new[]
        {
            L(col, D(12, 12, 8.8)),
            L("#ffffffee", mark(12, 12.6, 4.6)),
            L("#ffffff66", E(8.6, 7.6, 2.4, 1.5)),
        };

        // A staff: the shaft, a gold knob, and a coloured gem with a highlight.
        private static Layer[] Staff(string col) => new[]
        {
            L(Wood, S(4.5, 21.5, 15, 9, 2.4)),
            L(Gold, D(15, 9, 2.2)),
            L(col, P(17.5, 1.5, 21.8, 5.8, 17.5, 10.6, 13.2, 5.8)),
            L("#ffffff88", P(17.5, 1.5, 21.8, 5.8, 17.5, 5.8)),
        };

        // A health pack: a handle, a white case and a red heart.
        private static Layer[] Pack(double x, double y, double w, double h) => new[] { L(Iron, A(12, y, w * 0.2, 1.4, 180, 360)), L(White, B(x, y, w, h, 2.4)), L(Red, Heart(12, y + h / 2, Math.Min(w, h) * 0.32)) };

        // A cart: the handle, the body and two wheels; the large one has two shaded lines on the body.
        private static Layer[] Cart(string col, bool small) => small
            ? new[]
            {
                L(Iron, S(3.5, 9, 5.5, 11, 1.5)),
                L(col, P(5, 11, 20, 11, 18, 17, 7, 17)),
                L(Dark, D(9, 19.5, 1.9), D(16, 19.5, 1.9)),
            }
            : new[]
            {
                L(Iron, S(1, 4.5, 3.4, 7, 1.6)),
                L(col, P(2.6, 7, 22.4, 7, 19.4, 16, 5.6, 16)),
                L("#00000033", S(6, 10, 19, 10, 1), S(6.6, 13, 18.4, 13, 1)),
                L(Dark, D(8, 19, 2.3), D(17, 19, 2.3)),
            };

        // A gun: the body in the given colour, a wooden grip, then any extra layers.
        private static Layer[] Gun(string col, params Layer[] more) => Join(
            new[]
            {
                L(col, P(1.8, 7.6, 20.2, 7.6, 20.2, 11.6, 9.6, 11.6, 8.4, 18, 4, 18, 5, 11.6, 1.8, 11.6)),
                L(DarkWood, P(5, 11.6, 9.6, 11.6, 8.4, 18, 4, 18)),
            },
            more);

        // Upgrade tiles: a rounded square with a shade and a light bevel, the white art burst, and the upgrade's own mark.
        private static Layer[] Tile(string col, Func<double, double, double, Bit[]> mark) => new[]
        {
            L(Dark, B(1.4, 1.4, 21.2, 21.2, 5)),
            L(col, B(2.8, 2.8, 18.4, 18.4, 3.8)),
            L("#ffffff38", B(4.4, 4, 15.2, 2.6, 1.3)),
            L(White, Burst(12, 12.2, 8.8, 6.4, 12)),
            L(Deep(col), mark(12, 12.4, 5.4)),
        };

        // The colour with every channel darkened to 58%.
        private static string Deep(string hex)
        {
            string h = hex.TrimStart('#');
            // Capacity 7 holds the '#' and six hex digits.
            var sb = new StringBuilder("#", 7);
            for (int i = 0; i < 6; i += 2)
            {
                // Each of the three channels is multiplied by 0.58, rounded and written as two
                // lowercase hex digits. A channel of 200 becomes 116, written as 74. Alpha digits
                // in the input are dropped, so the result is always opaque.
                sb.Append(((int)Math.Round(Convert.ToInt32(h.Substring(i, 2), 16) * 0.58)).ToString("x2"));
            }

            return sb.ToString();
        }

        // Eight spokes, each ending in a dot.
        private static Bit[] Spikes()
        {
            // The eight spoke ends as x,y pairs: up, down, left and right first, then the four
            // diagonals.
            var spokes = new double[] { 12, 2.6, 12, 21.4, 2.6, 12, 21.4, 12, 5.4, 5.4, 18.6, 18.6, 5.4, 18.6, 18.6, 5.4 };
            var bits = new Bit[16];
            for (int i = 0; i < 8; i++)
            {
                // Spokes fill slots 0..7 and their end dots fill 8..15. There is no cut among
                // them, so the order within the layer does not change the coverage.
                bits[i] = S(12, 12, spokes[i * 2], spokes[i * 2 + 1], 1.4);
                bits[i + 8] = D(spokes[i * 2], spokes[i * 2 + 1], 1.5);
            }

            return bits;
        }

        private static Dictionary<string, Layer[]> Table()
        {
            // Later calls return the cached dictionary.
            if (table != null)
            {
                return table;
            }

            // The ordinal comparer keeps keys case-sensitive, matching the lookups in Of.
            var t = new Dictionary<string, Layer[]>(StringComparer.Ordinal);

            // Melee weapons.
            t["baseballbat"] = new[] { L(DarkWood, S(5, 19, 9.5, 14.5, 2.2), D(4.4, 19.6, 1.8)), L(Wood, S(9, 15, 17.5, 6.5, 4.4), D(17.8, 6.2, 2.6)), L("#ffffff55", S(11, 12, 17, 6, 1)) };
            // The handle is drawn first so the pan covers its inner end, and the faint arc from
            // 200° to 260° puts a highlight on the upper left of the pan.
            t["fryingpan"] = new[] { L(DarkWood, S(14.5, 14.5, 21.8, 21.8, 3.4)), L(Dark, D(10, 10, 7.4)), L("#4a525e", D(10, 10, 5.6)), L("#ffffff40", A(10, 10, 6.5, 1, 200, 260)) };
            t["inflatablehammer"] = new[] { L(Cyan, S(10, 11, 10, 21.8, 3.4)), L(Yellow, S(4.6, 7.4, 15.4, 7.4, 7.4)), L(Pink, S(3.6, 7.4, 4.8, 7.4, 7.6), S(15.2, 7.4, 16.4, 7.4, 7.6)), L("#ffffff88", S(6, 5.2, 14, 5.2, 1.2)) };
            t["sledgehammer"] = new[] { L(Wood, S(12, 9, 12, 22, 2.6)), L(Iron, B(4, 3.4, 16, 7, 1.4)), L(Steel, B(4, 3.4, 16, 2.4, 1.2)) };
            t["stunbaton"] = new[] { L(Dark, S(4, 20, 15, 9, 3.6)), L(Blue, S(15, 9, 19, 5, 3.6)), L(Yellow, Bolt(19.5, 13.5, 3.6)) };
            t["sword"] = new[] { L(Steel, P(19.5, 2.5, 21.5, 4.5, 9.4, 16.6, 7.4, 14.6)), L(Gold, S(5.2, 13, 11, 18.8, 2.4), D(3, 21, 1.7)), L(Wood, S(7, 17, 3.8, 20.2, 2.4)) };
            t["whip"] = new[] { L(DarkWood, S(3, 21, 8, 16, 2.6)), L(Brown, A(13, 12, 5.5, 1.6, 120, 380), S(18.5, 12, 21, 18, 1.2)) };

            // Guns: the shared silhouette, each variant with its own colour and marks.
            t["handgun"] = Gun(Iron);
            t["revolver"] = Gun(Iron, L(Steel, D(11, 9.6, 2.8)), L(Dark, D(11, 9.6, 1)));
            // The shotgun has its own long barrel and stock rather than the shared gun silhouette.
            t["shotgun"] = new[] { L(Iron, S(4, 9.4, 22.4, 9.4, 2.6)), L(Wood, P(1.4, 9, 8, 9, 8.4, 11.6, 3.4, 16, 1.4, 14.6), S(13, 12, 18.5, 12, 2.2)) };
            t["gunlaser"] = Gun(Purple, L(Cyan, D(21.4, 9.6, 2), S(12, 9.6, 18, 9.6, 1)));
            t["gunshockwave"] = Gun("#2a9fb5", L(Cyan, A(20, 9.6, 2.6, 1.2, -60, 60), A(20, 9.6, 4.6, 1.2, -55, 55)));
            t["gunstun"] = Gun("#c49a1e", L(Yellow, Bolt(19.5, 16, 3.4)));
            t["guntranq"] = Gun("#4fae5a", L(White, S(20, 9.6, 23.4, 9.6, 1.1)), L(Red, D(23, 9.6, 0.9)));

            // Carts: the shared silhouette; the cannon and laser carts add their parts on top.
            t["cartmedium"] = Cart(Gold, false);
            // Passing true selects the smaller body and wheels; the colour is the only other
            // difference between the cart entries.
            t["cartsmall"] = Cart(Gold, true);
            t["pocketcart"] = Cart(Cyan, true);
            // Join places the barrel and muzzle after the cart's layers, so they are painted on
            // top of the body and wheels.
            t["cartcannon"] = Join(Cart(Iron, false), L(Dark, S(10, 9, 20.5, 3, 4)), L(Orange, D(21, 2.8, 1.4)));
            t["cartlaser"] = Join(Cart(Iron, false), L(Purple, B(9, 4, 7, 4.6, 1.2)), L(Cyan, S(16, 6.3, 23, 4, 1.6)));

            // Grenades.
            t["grenadeexplosive"] = Grenade(Olive, L(Red, S(5.6, 14.5, 18.4, 14.5, 2.4)));
            // Each grenade passes only a body colour and its marks; the cap, lever and ring come
            // from Grenade.
            t["grenadestun"] = Grenade(Blue, L(Yellow, Bolt(12, 15, 4)));
            t["grenadeshockwave"] = Grenade("#2a9fb5", L(White, R(12, 14.5, 3.2, 1.3), D(12, 14.5, 1)));
            t["grenadeductaped"] = Grenade(Iron, L(Steel, S(6.5, 11, 17.5, 18, 2.4), S(6.5, 18, 17.5, 11, 2.4)));
            t["grenadehuman"] = Grenade(Skin, L(Dark, D(9.8, 13.5, 1.1), D(14.2, 13.5, 1.1), A(12, 15.5, 2.6, 1, 20, 160)));

            // Mines.
            t["mineexplosive"] = Mine(Red);
            t["mineshockwave"] = Mine(Cyan);
            t["minestun"] = Mine(Yellow);

            // Drones: every body and rig identical; the mark is the effect's icon in its colour.
            t["dronebattery"] = Drone(Yellow, Bolt);
            t["dronefeather"] = Drone(White, Feather);
            t["droneheal"] = Drone(Red, Heart);
            t["droneindestructible"] = Drone(Gold, Guard);
            t["dronetorque"] = Drone(Orange, Swirl);
            t["dronezerogravity"] = Drone(Purple, Float);

            // Orbs, with the effect's icon on them.
            t["orbbattery"] = Orb(Yellow, Bolt);
            t["orbfeather"] = Orb("#9fd3ff", Feather);
            t["orbheal"] = Orb(Red, Heart);
            t["orbindestructible"] = Orb(Gold, Guard);
            t["orbtorque"] = Orb(Orange, Swirl);
            t["orbzerogravity"] = Orb(Purple, Float);
            t["orbmagnet"] = Orb(Blue, Magnet);

            // Staves.
            t["staffvoid"] = Staff(Purple);
            t["stafftorque"] = Staff(Orange);
            t["staffzerogravity"] = Staff(Cyan);

            // Health packs, small to large.
            t["healthpacksmall"] = Pack(7.5, 10, 9, 8);
            t["healthpackmedium"] = Pack(5.5, 8.5, 13, 11);
            t["healthpacklarge"] = Pack(3, 6.5, 18, 14);

            // Upgrade tiles: the effect's icon on its tile.
            t["upgradeplayerhealth"] = Tile("#e0474f", Heart);
            t["upgradeplayerenergy"] = Tile("#e0a21a", Bolt);
            t["upgradeplayerextrajump"] = Tile("#3d7ee6", Up);
            t["upgradeplayertumblelaunch"] = Tile("#e07a2a", Aslant);
            t["upgradeplayertumbleclimb"] = Tile("#3fae5a", Rungs);
            t["upgradeplayertumblewings"] = Tile("#e0569f", Pinions);
            t["upgradeplayersprintspeed"] = Tile("#2fb6c9", Dash);
            t["upgradeplayercrouchrest"] = Tile("#7d5ce0", Sleep);
            t["upgradeplayergrabstrength"] = Tile("#d9552c", Weights);
            t["upgradeplayergrabthrow"] = Tile("#c9a222", Toss);
            // Both keys refer to the same Layer array, not to copies of it.
            t["upgradeplayerthrowstrength"] = t["upgradeplayergrabthrow"];
            t["upgradeplayergrabrange"] = Tile("#7fae2a", Sight);
            t["upgrademapplayercount"] = Tile("#2a9f8f", Pin);
            t["upgradedeathheadbattery"] = Tile("#6b7785", Skull);

            // The trackers: a handheld case with a screen and its mark.
            t["extractiontracker"] = new[] { L(Iron, B(6, 3, 12, 19, 3), S(15, 3.5, 17.5, 0.8, 1.4)), L(Dark, B(8, 5.5, 8, 8, 1.6)), L(Green, A(12, 9.5, 2.4, 1, 180, 360), D(12, 10.2, 1)) };
            // Uses the same case and screen as the extraction tracker; only the mark on the screen
            // differs.
            t["valuabletracker"] = new[] { L(Iron, B(6, 3, 12, 19, 3), S(15, 3.5, 17.5, 0.8, 1.4)), L(Dark, B(8, 5.5, 8, 8, 1.6)), L(Cyan, P(12, 6.8, 14.6, 9.2, 12, 12.4, 9.4, 9.2)) };

            // The rubber duck, and a duck sitting in a bucket.
            t["rubberduck"] = new[] { L(Yellow, E(12.5, 16, 8.5, 5.2), D(9, 8.6, 4.6)), L(Orange, P(2.4, 9.2, 5.6, 7.4, 5.6, 10.8)), L(Dark, D(9.4, 7.6, 1)) };
            // The bucket body is listed after the duck, so it covers the lower part of the duck's
            // head, and its rim is drawn last.
            t["duckbucket"] = new[] { L(Yellow, D(12, 6.4, 3.4)), L(Orange, P(7.4, 6.8, 9.2, 5.8, 9.2, 7.8)), L(Steel, P(4.6, 9.4, 19.4, 9.4, 17.4, 21.6, 6.6, 21.6)), L(Iron, S(4.4, 9.4, 19.6, 9.4, 1.8)) };

            // A wide translucent beam lies under a thin solid one, with the two end posts painted
            // over both.
            t["phasebridge"] = new[] { L("#4fd8f099", S(7, 10.5, 17, 10.5, 4)), L(Cyan, S(7, 10.5, 17, 10.5, 1.2)), L(Iron, B(2.5, 5, 4.6, 15, 1.4), B(16.9, 5, 4.6, 15, 1.4)) };
            t["extendableladder"] = new[] { L(Steel, S(7, 2, 7, 22, 2), S(17, 2, 17, 22, 2), S(7, 6, 17, 6, 1.6), S(7, 10.6, 17, 10.6, 1.6), S(7, 15.2, 17, 15.2, 1.6), S(7, 19.8, 17, 19.8, 1.6)) };
            t["leafblower"] = new[] { L(Iron, S(12, 13, 22, 17, 2.8)), L(Orange, B(2.5, 8, 11, 8, 2.4)), L(Dark, S(5, 8, 8, 4, 1.8), S(8, 4, 11, 8, 1.8)), L(Green, P(18, 6, 22.5, 3, 21, 8.5)) };
            t["walkietalkie"] = new[] { L(Dark, S(9, 6, 9, 1.4, 1.6), B(6.5, 5.5, 11, 17, 2.4)), L(Iron, S(9, 10, 15, 10, 1), S(9, 12.4, 15, 12.4, 1), S(9, 14.8, 15, 14.8, 1)), L(Red, D(12, 18.6, 1.5)) };
            t["hideybox"] = new[] { L(Brown, P(3, 9, 21, 9, 21, 21.5, 3, 21.5)), L(Wood, P(3, 9, 7.6, 3.6, 12, 9), P(12, 9, 16.4, 3.6, 21, 9)), L(White, D(9.4, 14.4, 1.8), D(14.6, 14.4, 1.8)), L(Dark, D(9.8, 14.8, 0.8), D(15, 14.8, 0.8)) };
            t["powercrystal"] = new[] { L(Purple, P(12, 1.6, 18.4, 9, 12, 22.4, 5.6, 9)), L("#d9c8ff", P(12, 1.6, 18.4, 9, 12, 9)), L("#4fd8f088", P(5.6, 9, 12, 9, 12, 22.4)) };

            // The white bolt is drawn last so it sits on top of the green body.
            t["battery"] = new[] { L(Green, B(3, 7, 16, 10, 2)), L(Iron, B(19, 10, 2.8, 4, 0.8)), L(White, Bolt(11, 12, 3.8)) };

            // The hauler and the scout.
            t["hauler"] = new[] { L(Dark, D(5, 18, 3.2), D(19, 18, 3.2)), L(Orange, P(4.6, 17.5, 8.5, 10, 16.5, 10, 19.4, 17.5)), L(Iron, S(16.5, 10, 18, 3.6, 1.8), S(15.6, 3.6, 20.4, 3.6, 1.8)) };
            t["scout"] = new[] { L(Dark, D(6, 18.5, 2.6), D(18, 18.5, 2.6)), L(Cyan, P(5.8, 18, 9, 12, 15.6, 12, 18.2, 18)), L(Iron, S(15.6, 12, 17, 6, 1.6), S(14.8, 6, 19.2, 6, 1.6)) };

            // Enemies.
            t["e_thinman"] = new[] { L(Shade, E(12, 4.8, 2.4, 2.9), S(12, 7, 12, 18.6, 2.4), S(12, 9.6, 7, 16, 1.3), S(12, 9.6, 17, 16, 1.3), S(12, 18.6, 9.6, 23, 1.3), S(12, 18.6, 14.4, 23, 1.3)), L(White, D(11.2, 4.6, 0.6), D(12.8, 4.6, 0.6)) };

            t["e_cleanup"] = new[] { L(Wood, S(5, 2.5, 13, 14.5, 1.8)), L(Steel, P(10.6, 13.6, 18, 11.2, 21.4, 20.8, 13.2, 22.4)), L(Iron, S(11.4, 14.6, 18.6, 12.4, 1.2)) };

            t["e_duck"] = new[] { L(Yellow, D(10.5, 12, 7.5)), L(Orange, P(15.5, 11, 23, 13, 15.5, 16)), L(Dark, D(10.4, 10.4, 1.6), S(6.6, 6.8, 13, 9, 1.6)) };

            t["e_banger"] = new[] { L(Wood, S(15, 7.5, 18.2, 4.2, 1.6)), L(Orange, D(19.2, 3.4, 2.1)), L(Yellow, D(19.2, 3.4, 1)), L(Dark, D(11, 13, 7)), L(Orange, E(7.2, 21.4, 2.8, 1.3), E(14.8, 21.4, 2.8, 1.3)), L(White, D(8.6, 12, 1.4), D(13.4, 12, 1.4)) };

            t["e_animal"] = new[] { L(Brown, E(12, 16, 5.6, 4.8), E(5.6, 10, 2.2, 2.8), E(9.8, 6.2, 2.2, 2.8), E(14.2, 6.2, 2.2, 2.8), E(18.4, 10, 2.2, 2.8)) };

            // e_gnome: a painted garden gnome - red pointed hat (#FF5A5A) and white beard (#FFFFFF):
            t["e_gnome"] = new[] { L(Red, P(12, 1.4, 18.4, 11, 5.6, 11)), L(Skin, D(12, 12.6, 3.6)), L(White, P(6.8, 13, 17.2, 13, 12, 22.6)), L("#ffb3a0", D(12, 13.2, 1.5)) };

            t["e_trudge"] = new[] { L(Wood, S(11.4, 11.6, 3.6, 21.6, 2.4)), L(Steel, S(15, 8, 15, 1.4, 1.6), S(15, 8, 21.6, 8, 1.6), S(15, 8, 19.8, 3.2, 1.6), S(15, 8, 19.8, 12.8, 1.6), S(15, 8, 10.2, 3.2, 1.6)), L(Iron, D(15, 8, 4.4)) };

            // Join merges the six legs and the head into one layer's shape list, so they share one
            // colour and one coverage pass.
            t["e_tick"] = new[] { L(Dark, Join(Legs(12, 10.6), D(12, 6, 2.6))), L(Red, E(12, 14.4, 5.8, 6.8)), L("#ffffff55", E(10, 11.6, 1.4, 2.2)) };

            // e_virus: a green eight-spiked puffball (#6FDC6F sphere, #C6F432 spikes):
            t["e_virus"] = new[] { L(Lime, Spikes()), L(Green, D(12, 12, 6)), L("#ffffff55", D(10, 10, 1.6)) };

            t["e_bella"] = new[]
            {
                L(Dark, R(5.8, 17.4, 3.4, 1.6), R(18.2, 17.4, 3.4, 1.6), S(8.6, 7.6, 12.6, 7.6, 1.8)),
                L(Pink, S(5.8, 17.4, 11, 9, 1.8), S(11, 9, 18.2, 17.4, 1.8), S(11, 9, 13.6, 4.2, 1.6), S(12, 4.2, 15.6, 4.2, 1.6)),
            };

            t["e_birthday"] = new[] { L(White, S(12, 18, 10.4, 22.6, 1)), L(Red, E(12, 9, 6.6, 7.6), P(10.6, 16.2, 13.4, 16.2, 12, 18.2)), L("#ffffff77", E(9.4, 6.4, 1.5, 2.3)) };

            // e_bowtie: a red bow tie (#FF5A5A, knot in #C23A3A):
            t["e_bowtie"] = new[] { L(Red, P(2, 5.6, 11, 10.4, 11, 13.6, 2, 18.4), P(22, 5.6, 13, 10.4, 13, 13.6, 22, 18.4)), L("#c23a3a", B(9.8, 9.2, 4.4, 5.6, 1.2)) };

            // e_chef: a white toque with a grey band:
            t["e_chef"] = new[] { L(White, D(7.6, 8.4, 4), D(12, 6, 4.6), D(16.4, 8.4, 4), B(6.6, 9, 10.8, 10, 1.4)), L(Iron, S(7.4, 15.4, 16.6, 15.4, 1.2)) };

            // e_clown: orange tufts, a white face, dark eyes, a red nose and smile:
            t["e_clown"] = new[]
            {
                L(Orange, D(4.6, 10, 3.4), D(19.4, 10, 3.4)),
                L(White, D(12, 13, 7.2)),
                L(Dark, D(9, 10.6, 1.1), D(15, 10.6, 1.1)),
                L(Red, D(12, 13.6, 2.3), A(12, 14.4, 4, 1.4, 20, 160)),
            };

            // e_elsa: hair down either side of a round face:
            t["e_elsa"] = new[] { L(DarkWood, E(5.4, 10.4, 2.6, 5.2), E(18.6, 10.4, 2.6, 5.2)), L(Wood, D(12, 13, 6.6)), L(Skin, E(12, 16.2, 3.7, 2.8)), L(Dark, D(12, 14.8, 1.4), D(9.5, 11, 1.1), D(14.5, 11, 1.1)) };

            // e_gambit: six coloured wedges, a grey rim and a white hub:
            t["e_gambit"] = new[] { L(Red, A(12, 12, 4.75, 9.5, 0, 60)), L(Yellow, A(12, 12, 4.75, 9.5, 60, 120)), L(Green, A(12, 12, 4.75, 9.5, 120, 180)), L(Cyan, A(12, 12, 4.75, 9.5, 180, 240)), L(Purple, A(12, 12, 4.75, 9.5, 240, 300)), L(Orange, A(12, 12, 4.75, 9.5, 300, 360)), L(Iron, R(12, 12, 9.8, 1.4)), L(White, D(12, 12, 2)) };

            t["e_headgrab"] = new[] { L(Green, P(6.6, 10.6, 0.8, 6.4, 6.6, 15.2), P(17.4, 10.6, 23.2, 6.4, 17.4, 15.2), D(12, 13, 6.2)), L(Yellow, D(9.6, 12, 1.6), D(14.4, 12, 1.6)), L(Dark, S(9.4, 16.6, 14.6, 16.6, 1.2)) };

            t["e_headman"] = new[] { L(Skin, D(12, 11, 8.6)), L(Dark, D(8.6, 10, 1.6), D(15.4, 10, 1.6), E(12, 15.4, 2.2, 1.4)), L("#ffffff66", S(6, 22, 18, 22, 1.2)) };

            // The dome ends at y = 11 and the bowl starts at y = 12.6, which leaves a gap between
            // the jaws where the white teeth are drawn.
            t["e_hearthug"] = new[] { L(Olive, S(12, 18, 12, 23, 1.8)), L(Green, M(12, 11, 9.4, 7.4, 11), U(12, 12.6, 9.4, 6.4, 12.6)), L(White, P(5, 11, 6.6, 12.8, 8.2, 11), P(10.4, 11, 12, 12.8, 13.6, 11), P(15.8, 11, 17.4, 12.8, 19, 11), P(7.6, 12.6, 9.2, 10.8, 10.8, 12.6), P(13.2, 12.6, 14.8, 10.8, 16.4, 12.6)), L(Red, D(12, 5.4, 1.3)) };

            // A single layer: all eight arcs and both dots from Sectors share one colour.
            t["e_hidden"] = new[] { L(Purple, Sectors()) };

            t["e_hunter"] = new[] { L(Skin, D(12, 13.4, 5.2)), L(DarkWood, S(4, 8.4, 20, 8.4, 2.2), B(7.8, 3, 8.4, 5.8, 1.6)), L(White, E(9.6, 16, 2.6, 1.3), E(14.4, 16, 2.6, 1.3)), L(Dark, D(10, 12, 0.9), D(14, 12, 0.9)) };

            t["e_loom"] = new[] { L(Shade, E(8.6, 13, 4, 7.6), E(15.4, 13, 4, 7.6)), L(White, S(12, 1.6, 12, 3.8, 1.2), S(5.6, 3, 7, 5, 1.2), S(18.4, 3, 17, 5, 1.2)) };

            t["e_mentalist"] = new[] { L(Purple, O(12, 19.6, 7, 1.8, 1.4)), L("#8fd0ff", D(12, 10, 6.6)), L(Dark, E(9.4, 11, 1.6, 1.1), E(14.6, 11, 1.6, 1.1)) };

            t["e_oogly"] = new[] { L("#ffffff99", E(6.4, 8.4, 4.2, 2.6), E(17.6, 8.4, 4.2, 2.6)), L(Lime, E(12, 14, 4.6, 6.2)), L(Red, D(10, 9.2, 1.9), D(14, 9.2, 1.9)), L("#00000040", S(8, 14, 16, 14, 1), S(8.4, 17, 15.6, 17, 1)) };

            // The band has the same radii as the eye's ellipse, and its width of 1.2 straddles the
            // ellipse's edge as an outline.
            t["e_peeper"] = new[] { L(White, E(12, 12, 10, 6.6)), L(Red, D(12, 12, 4.2)), L(Dark, D(12, 12, 1.9)), L(Iron, O(12, 12, 10, 6.6, 1.2)) };

            // The arc runs from 125° to 415°, a 290° span. The 70° gap runs from 55° to 125°,
            // centred on 90°, which is straight down in y-down coordinates.
            t["e_pony"] = new[] { L(Steel, A(12, 11, 6.6, 3.4, 125, 415)), L(Dark, D(6.4, 8.4, 0.8), D(12, 5, 0.8), D(17.6, 8.4, 0.8)) };

            t["e_reaper"] = new[] { L(Wood, S(8, 22, 14.4, 3, 1.8)), L(Steel, P(13.4, 3, 22.6, 5, 21.4, 9.6, 18.4, 6)) };
            t["e_robe"] = new[] { L("#3c2f55", P(12, 2, 20, 9.6, 21, 22, 3, 22, 4, 9.6)), L(Dark, E(12, 11, 4, 4.6)), L(Red, D(10.4, 11, 1), D(13.6, 11, 1)) };

            t["e_rugrat"] = new[] { L(Skin, D(12, 12.4, 7)), L(Wood, A(12, 5.4, 2, 1.2, 180, 360)), L(Dark, D(9.4, 11.4, 1), D(14.6, 11.4, 1)), L(Cyan, D(12, 16.4, 2.1)), L(White, D(12, 16.4, 0.8)) };

            t["e_spewer"] = new[] { L(Pink, E(12, 10.6, 9, 6)), L("#7a1f3a", E(12, 11.4, 6.4, 3)), L(White, P(7.4, 9, 8.8, 11, 10.2, 9), P(13.8, 9, 15.2, 11, 16.6, 9)), L(Lime, S(10, 14.4, 10, 20.6, 2), D(10, 21.2, 1.7)) };

            t["e_upscream"] = new[] { L("#e9e3d0", E(12, 12, 7.2, 9.2)), L(Dark, E(12, 15.6, 3, 4.4), E(9, 8.6, 1.4, 2.2), E(15, 8.6, 1.4, 2.2)) };

            // The field is set only after every entry has been added.
            table = t;
            return t;
        }

        // ---- Rasteriser: 16 subsamples per pixel over a clear canvas ----

        private static double Sq(double v) => v * v;

        private static bool Inside(Bit q, double x, double y)
        {
            double[] v = q.V;
            switch (q.Kind)
            {
                // A point on the circle's edge counts as inside.
                case 'd': return Sq(x - v[0]) + Sq(y - v[1]) <= v[2] * v[2];
                case 'e': return Sq((x - v[0]) / v[2]) + Sq((y - v[1]) / v[3]) <= 1;
                // Covers points within w/2 of the circle's line. With r = 1.9 and w = 1.1 that is
                // distances from 1.35 to 2.45.
                case 'r': return Math.Abs(Math.Sqrt(Sq(x - v[0]) + Sq(y - v[1])) - v[2]) <= v[3] / 2;
                case 'o':
                    // The band lies between the ellipse grown by half the width and the ellipse
                    // shrunk by it. For the peeper's O(12, 12, 10, 6.6, 1.2) the outer radii are
                    // 10.6 and 7.2, and the inner ones are 9.4 and 6.0.
                    double softO = v[4] / 2;
                    double outer = Sq((x - v[0]) / (v[2] + softO)) + Sq((y - v[1]) / (v[3] + softO));
                    // The inner radii are floored at 0.1, so a band wider than twice a radius
                    // never divides by zero or a negative radius.
                    double inner = Sq((x - v[0]) / Math.Max(0.1, v[2] - softO)) + Sq((y - v[1]) / Math.Max(0.1, v[3] - softO));
                    return outer <= 1 && inner >= 1;
                case 's':
                    // A segment with round caps.
                    double ax = v[0];
                    double ay = v[1];
                    double bx = v[2] - ax;
                    double by = v[3] - ay;
                    double lenSq = bx * bx + by * by;
                    // Projects the point onto A→B as a fraction of its length. A zero-length
                    // segment uses A, so it draws as a dot of diameter w.
                    double amount = lenSq <= 0 ? 0 : ((x - ax) * bx + (y - ay) * by) / lenSq;
                    // Clamping to 0..1 picks the nearest point on the segment. Past either end
                    // that is the end point itself, which gives round caps.
                    amount = Math.Max(0, Math.Min(1, amount));
                    return Sq(x - (ax + bx * amount)) + Sq(y - (ay + by * amount)) <= Sq(v[4] / 2);
                case 'p':
                    bool inside = false;
                    int n = v.Length / 2;
                    // j trails i and starts at the last vertex, so the closing edge back to the
                    // first vertex is tested too.
                    for (int i = 0, j = n - 1; i < n; j = i++)
                    {
                        double xi = v[i * 2];
                        double yi = v[i * 2 + 1];
                        double xj = v[j * 2];
                        double yj = v[j * 2 + 1];
                        // The condition holds only when the edge straddles y, so yi never equals
                        // yj in the division and horizontal edges are skipped. Each crossing to
                        // the right of the point flips the state, which is the even-odd rule.
                        if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                        {
                            inside = !inside;
                        }
                    }

                    return inside;
                case 'b':
                    double bxr = v[0];
                    double byr = v[1];
                    double bwr = v[2];
                    double bhr = v[3];
                    // The radius is capped at half the smaller side. A radius of 5 on a box 4.4
                    // wide becomes 2.2.
                    double brr = Math.Min(v[4], Math.Min(bwr / 2, bhr / 2));
                    // Points outside the bounding box are rejected first.
                    if (x < bxr || x > bxr + bwr || y < byr || y > byr + bhr)
                    {
                        return false;
                    }

                    // Clamps the point into the box shrunk by the radius. Inside that area the
                    // distance is 0, so only the four corner zones are actually tested against a
                    // quarter circle.
                    double cx = Math.Max(bxr + brr, Math.Min(bxr + bwr - brr, x));
                    double cy = Math.Max(byr + brr, Math.Min(byr + bhr - brr, y));
                    return Sq(x - cx) + Sq(y - cy) <= brr * brr;
                case 'a':
                    double dx = x - v[0];
                    double dy = y - v[1];
                    // The same band test as 'r': within half the width of the arc's radius.
                    if (Math.Abs(Math.Sqrt(dx * dx + dy * dy) - v[2]) > v[3] / 2)
                    {
                        return false;
                    }

                    // C# % keeps the sign of the dividend, so adding 360 and taking % 360 again
                    // maps the offset from 'from' into 0..360. For from = 200, a point at 10°
                    // gives -190, then 170.
                    double deg = (((Math.Atan2(dy, dx) * 180 / Math.PI - v[4]) % 360) + 360) % 360;
                    // The point is inside when its offset is no more than the span. From 200 to
                    // 470 spans 270, so 170 is inside; any span of 360 or more covers the whole
                    // ring.
                    return deg <= v[5] - v[4];
                case 'm':
                    // The floor is inclusive, and only points at or above it in y-down terms are
                    // kept.
                    return y <= v[4] && Sq((x - v[0]) / v[2]) + Sq((y - v[1]) / v[3]) <= 1;
                case 'u':
                    return y >= v[4] && Sq((x - v[0]) / v[2]) + Sq((y - v[1]) / v[3]) <= 1;
                default:
                    // An unknown kind covers nothing.
                    return false;
            }
        }

        // Per-pixel coverage: each shape's share of the pixel's 4x4 subsamples, added over the shapes before it or, for a cut, taken out.
        private static double[] Cover(Bit[] bits)
        {
            // One coverage value per pixel in 0..1, row-major with the top row first.
            var cover = new double[Size * Size];
            const int steps = 4;
            const double step = 1.0 / steps;
            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    double total = 0;
                    foreach (Bit q in bits)
                    {
                        int count = 0;
                        for (int i = 0; i < steps; i++)
                        {
                            for (int j = 0; j < steps; j++)
                            {
                                // Sample points sit at the centres of a 4 x 4 grid inside the
                                // pixel, scaled to grid units. Pixel 0, column 0 samples x = 0.125
                                // / 40 * 24 = 0.075; pixel 39, column 3 samples 23.925.
                                if (Inside(q, ((px + ((j + 0.5) * step)) / Size) * 24, ((py + ((i + 0.5) * step)) / Size) * 24))
                                {
                                    count++;
                                }
                            }
                        }

                        // The shape's share of the pixel, in steps of 1/16.
                        double bit = count / 16.0;
                        // A filled shape adds its share of what is still uncovered: two
                        // half-covering shapes give 0.5, then 0.75. A cut scales the total down,
                        // so a later half-covering cut turns 0.75 into 0.375, and shapes after a
                        // cut can add coverage back.
                        total = q.Cut ? total * (1 - bit) : total + (bit * (1 - total));
                    }

                    cover[py * Size + px] = total;
                }
            }

            return cover;
        }

        // Clamps to 0..255 and rounds half to even.
        private static double Keep(double v) => Math.Round(Math.Max(0, Math.Min(255, v)), MidpointRounding.ToEven);

        // Source-over compositing of one colour onto pixel i, in place.
        private static void Over(double[] px, int i, double r, double g, double b, double a)
        {
            // Pixels are stored as four doubles (R, G, B, A), each in 0..255.
            int c = i * 4;
            // Destination alpha scaled to 0..1.
            double dest = px[c + 3] / 255;
            // The combined alpha of the source over the destination.
            double o = a + (dest * (1 - a));
            // Reached only when both the source and the pixel are fully transparent; returning
            // here avoids dividing by zero.
            if (o <= 0)
            {
                return;
            }

            // Colours are not premultiplied, so the mix is divided by the new alpha. On an empty
            // pixel with a = 0.5 the result is o = 0.5 and the colour is exactly r; the alpha
            // 127.5 rounds to even, giving 128.
            px[c] = Keep((((r * a) + (px[c] * dest * (1 - a))) / o));
            px[c + 1] = Keep((((g * a) + (px[c + 1] * dest * (1 - a))) / o));
            px[c + 2] = Keep((((b * a) + (px[c + 2] * dest * (1 - a))) / o));
            // Alpha is stored back on the 0..255 scale.
            px[c + 3] = Keep(o * 255);
        }

        /// <summary>
        /// R, G and B are 0..255 channels, and A is a 0..1 factor that Paint multiplies into each
        /// pixel's coverage. Bits are the shapes that Cover merges into one coverage map.
        /// </summary>
        internal sealed class Layer
        {
            internal double R;
            internal double G;
            internal double B;
            internal double A;
            internal Bit[] Bits;
        }

        /// <summary>
        /// Kind picks the test in Inside, which reads V by position for that kind. Cut makes the
        /// shape remove coverage instead of adding it.
        /// </summary>
        internal struct Bit
        {
            internal char Kind;
            internal bool Cut;
            internal double[] V;
        }

        /// <summary>
        /// Paints one drawing and reports the luminance of its average colour, or -1 when nothing is drawn. The layers are
        /// drawn over a black shadow of themselves at 40% of their alpha, set two pixels lower, which lifts every glyph off a
        /// dark ground. The rows are returned bottom first, as a texture expects them.
        /// </summary>
        internal static UnityEngine.Color32[] Paint(Layer[] layers, out float luminance)
        {
            // 2.4 rounds to 2, so the shadow sits two rows lower.
            int drop = (int)Math.Round(2.4, MidpointRounding.AwayFromZero);
            // Each layer's coverage is computed once here and reused by all three passes below.
            var covers = new double[layers.Length][];
            for (int i = 0; i < layers.Length; i++)
            {
                covers[i] = Cover(layers[i].Bits);
            }

            // This first canvas composites the layers without the shadow. It is used only to
            // measure the average colour and is not returned.
            var art = new double[Size * Size * 4];
            for (int li = 0; li < layers.Length; li++)
            {
                for (int p = 0; p < Size * Size; p++)
                {
                    // Coverage times the layer's alpha; pixels the layer does not touch are
                    // skipped.
                    double alpha = covers[li][p] * layers[li].A;
                    if (alpha > 0)
                    {
                        Over(art, p, layers[li].R, layers[li].G, layers[li].B, alpha);
                    }
                }
            }

            // Sums colour weighted by final alpha, so a pixel at half alpha counts half as much as
            // an opaque one.
            double r = 0;
            double g = 0;
            double b = 0;
            double weight = 0;
            for (int p = 0; p < Size * Size; p++)
            {
                double a = art[(p * 4) + 3] / 255;
                r += art[p * 4] * a;
                g += art[(p * 4) + 1] * a;
                b += art[(p * 4) + 2] * a;
                weight += a;
            }

            // -1 when every pixel is transparent, for example with an empty layer array. Otherwise
            // the luminance of the weighted mean colour, with channels scaled to 0..1.
            luminance = weight > 0 ? Luminance(r / weight / 255, g / weight / 255, b / weight / 255) : -1;
            // The returned image starts fully transparent, so the shadow is drawn first onto clear
            // pixels.
            var px = new double[Size * Size * 4];
            for (int li = 0; li < layers.Length; li++)
            {
                // Source row y lands on row y + 2. The last two rows of each layer would fall off
                // the canvas, so they cast no shadow.
                for (int y = 0; y + drop < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        // The shadow is black at 40% of the layer's own coverage times alpha.
                        double alpha = covers[li][(y * Size) + x] * 0.4 * layers[li].A;
                        if (alpha > 0)
                        {
                            Over(px, ((y + drop) * Size) + x, 0, 0, 0, alpha);
                        }
                    }
                }
            }

            // All shadows are painted before any colour, so every layer's colour sits above every
            // layer's shadow.
            for (int li = 0; li < layers.Length; li++)
            {
                for (int p = 0; p < Size * Size; p++)
                {
                    double alpha = covers[li][p] * layers[li].A;
                    if (alpha > 0)
                    {
                        Over(px, p, layers[li].R, layers[li].G, layers[li].B, alpha);
                    }
                }
            }

            var icon = new UnityEngine.Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    int i = ((y * Size) + x) * 4;
                    // Row y moves to row Size - 1 - y, so the top row of the drawing ends at index
                    // 39 * 40. Keep has already made every value a whole number in 0..255, so the
                    // byte casts lose nothing.
                    icon[((Size - 1 - y) * Size) + x] = new UnityEngine.Color32((byte)px[i], (byte)px[i + 1], (byte)px[i + 2], (byte)px[i + 3]);
                }
            }

            return icon;
        }

        // Relative luminance: linear light from sRGB channels in 0..1, then the 709 weights.
        internal static float Luminance(double r, double g, double b)
        {
            // White gives 1 and black gives 0.
            return (float)(0.2126 * Linear(r) + (0.7152 * Linear(g)) + (0.0722 * Linear(b)));
        }

        /// <summary>
        /// Values up to 0.03928 use the linear segment; above that, 0.5 maps to ((0.555) /
        /// 1.055)^2.4 ≈ 0.214.
        /// </summary>
        private static double Linear(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}
