// Stand-in for the Unity engine: Mathf, Color/Color32, Rect, Bounds, Ray, Random, Hash128.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Infinity = float.PositiveInfinity;
        public const float NegativeInfinity = float.NegativeInfinity;
        public static readonly float Epsilon = float.Epsilon;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(params float[] v) { float m = v.Length > 0 ? v[0] : 0; foreach (float f in v) if (f < m) m = f; return m; }
        public static float Max(params float[] v) { float m = v.Length > 0 ? v[0] : 0; foreach (float f in v) if (f > m) m = f; return m; }
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float MoveTowards(float cur, float target, float maxDelta) => Math.Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color yellow => new Color(1, 0.92156863f, 0.015686275f, 1);
        public static Color cyan => new Color(0, 1, 1, 1);
        public static Color magenta => new Color(1, 0, 1, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1);
        public static Color grey => gray;
        public float this[int i]
        {
            get => i switch { 0 => r, 1 => g, 2 => b, 3 => a, _ => throw new IndexOutOfRangeException() };
            set { switch (i) { case 0: r = value; break; case 1: g = value; break; case 2: b = value; break; case 3: a = value; break; default: throw new IndexOutOfRangeException(); } }
        }
        public static Color Lerp(Color x, Color y, float t) => LerpUnclamped(x, y, Mathf.Clamp01(t));
        public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        public static void RGBToHSV(Color c, out float H, out float S, out float V)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b)), min = Math.Min(c.r, Math.Min(c.g, c.b)), d = max - min;
            V = max;
            S = max > 0 ? d / max : 0;
            if (d <= 0) { H = 0; return; }
            float h = max == c.r ? (c.g - c.b) / d : max == c.g ? 2f + (c.b - c.r) / d : 4f + (c.r - c.g) / d;
            h /= 6f;
            if (h < 0) h += 1f;
            H = h;
        }
        public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);
        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            // With a grey input (S at or below zero), V is returned at once without clamping, even
            // when hdr is false. Unity clamps the channels to 0..1 in that case too, so V = 2 with
            // hdr false gives (2, 2, 2) here but (1, 1, 1) in Unity.
            if (S <= 0) return new Color(V, V, V, 1);
            float h = (H - (float)Math.Floor(H)) * 6f;
            int i = (int)Math.Floor(h) % 6;
            float f = h - (float)Math.Floor(h), p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
            Color c = i switch { 0 => new Color(V, t, p), 1 => new Color(q, V, p), 2 => new Color(p, V, t), 3 => new Color(p, q, V), 4 => new Color(t, p, V), _ => new Color(V, p, q) };
            if (!hdr) { c.r = Mathf.Clamp01(c.r); c.g = Mathf.Clamp01(c.g); c.b = Mathf.Clamp01(c.b); }
            return c;
        }
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static Color operator *(float d, Color x) => x * d;
        public static Color operator /(Color x, float d) => new Color(x.r / d, x.g / d, x.b / d, x.a / d);
        public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => ToString("F3");
        public string ToString(string f) => "RGBA(" + r.ToString(f, CultureInfo.InvariantCulture) + ", " + g.ToString(f, CultureInfo.InvariantCulture) + ", " + b.ToString(f, CultureInfo.InvariantCulture) + ", " + a.ToString(f, CultureInfo.InvariantCulture) + ")";
    }

    public struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public class ColorUtility
    {
        static readonly (string, uint)[] Names =
        {
            ("red", 0xff0000ff), ("cyan", 0x00ffffff), ("blue", 0x0000ffff), ("darkblue", 0x0000a0ff), ("lightblue", 0xadd8e6ff),
            ("purple", 0x800080ff), ("yellow", 0xffff00ff), ("lime", 0x00ff00ff), ("fuchsia", 0xff00ffff), ("white", 0xffffffff),
            ("silver", 0xc0c0c0ff), ("grey", 0x808080ff), ("gray", 0x808080ff), ("black", 0x000000ff), ("orange", 0xffa500ff),
            ("brown", 0xa52a2aff), ("maroon", 0x800000ff), ("green", 0x008000ff), ("olive", 0x808000ff), ("navy", 0x000080ff),
            ("teal", 0x008080ff), ("aqua", 0x00ffffff), ("magenta", 0xff00ffff),
        };
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = new Color(0, 0, 0, 1);
            if (string.IsNullOrEmpty(s)) return false;
            uint v;
            if (s[0] != '#')
            {
                foreach (var (n, c) in Names) if (string.Equals(n, s, StringComparison.OrdinalIgnoreCase)) { color = FromRgba(c); return true; }
                return false;
            }
            string h = s.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char ch in h) sb.Append(ch).Append(ch);
                h = sb.ToString();
            }
            if (h.Length == 6) h += "ff";
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            color = FromRgba(v);
            return true;
        }
        static Color FromRgba(uint v) => new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    public struct Rect : IEquatable<Rect>
    {
        float _x, _y, _w, _h;
        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _w = width; _h = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public Rect(Rect r) : this(r._x, r._y, r._w, r._h) { }
        public static Rect zero => new Rect(0, 0, 0, 0);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _w; set => _w = value; }
        public float height { get => _h; set => _h = value; }
        public Vector2 position { get => new Vector2(_x, _y); set { _x = value.x; _y = value.y; } }
        public Vector2 size { get => new Vector2(_w, _h); set { _w = value.x; _h = value.y; } }
        public Vector2 center { get => new Vector2(_x + _w / 2f, _y + _h / 2f); set { _x = value.x - _w / 2f; _y = value.y - _h / 2f; } }
        public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
        /// <summary>
        /// When width is negative this getter returns the smaller of x and x + width, and xMax
        /// returns the larger. Unity's xMin always returns x and its xMax always returns x + width.
        /// So a rect with negative size is handled differently here: Contains and min/max treat it
        /// as normalized, while Unity's plain Contains finds no point in it.
        /// </summary>
        public float xMin { get => Math.Min(_x, _x + _w); set { float m = xMax; _x = value; _w = m - _x; } }
        public float yMin { get => Math.Min(_y, _y + _h); set { float m = yMax; _y = value; _h = m - _y; } }
        public float xMax { get => Math.Max(_x, _x + _w); set => _w = value - _x; }
        public float yMax { get => Math.Max(_y, _y + _h); set => _h = value - _y; }
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => _x == o._x && _y == o._y && _w == o._w && _h == o._h;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(_x, _y, _w, _h);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", _x, _y, _w, _h);
    }

    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 _c, _e;
        public Bounds(Vector3 center, Vector3 size) { _c = center; _e = size * 0.5f; }
        public Vector3 center { get => _c; set => _c = value; }
        public Vector3 extents { get => _e; set => _e = value; }
        public Vector3 size { get => _e * 2f; set => _e = value * 0.5f; }
        public Vector3 min { get => _c - _e; set => SetMinMax(value, max); }
        public Vector3 max { get => _c + _e; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 mn, Vector3 mx) { _e = (mx - mn) * 0.5f; _c = mn + _e; }
        public bool Contains(Vector3 p) { Vector3 a = min, b = max; return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
        public void Expand(float amount) { _e += new Vector3(amount, amount, amount) * 0.5f; }
        public void Expand(Vector3 amount) { _e += amount * 0.5f; }
        public bool Intersects(Bounds b) { Vector3 a0 = min, a1 = max, b0 = b.min, b1 = b.max; return a0.x <= b1.x && a1.x >= b0.x && a0.y <= b1.y && a1.y >= b0.y && a0.z <= b1.z && a1.z >= b0.z; }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
        public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);
        public bool IntersectRay(Ray ray, out float distance)
        {
            // Slab test; a ray starting inside hits at distance 0.
            float t0 = 0f, t1 = float.MaxValue;
            Vector3 o = ray.origin, d = ray.direction, a = min, b = max;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < a[i] || o[i] > b[i]) return false; continue; }
                float n = (a[i] - o[i]) / d[i], f = (b[i] - o[i]) / d[i];
                if (n > f) { float t = n; n = f; f = t; }
                t0 = Math.Max(t0, n); t1 = Math.Min(t1, f);
                if (t0 > t1) return false;
            }
            distance = t0;
            return true;
        }
        public static bool operator ==(Bounds a, Bounds b) => a._c == b._c && a._e == b._e;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public bool Equals(Bounds o) => _c.Equals(o._c) && _e.Equals(o._e);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(_c, _e);
        public override string ToString() => "Center: " + _c + ", Extents: " + _e;
    }

    public struct Ray
    {
        Vector3 _o, _d;
        public Ray(Vector3 origin, Vector3 direction) { _o = origin; _d = direction.normalized; }
        public Vector3 origin { get => _o; set => _o = value; }
        public Vector3 direction { get => _d; set => _d = value.normalized; }
        public override string ToString() => "Origin: " + _o + ", Dir: " + _d;
    }

    public static class Random
    {
        static System.Random _rng = new System.Random();
        /// <summary>
        /// Seeding makes this stub's sequence repeatable, but it comes from System.Random. The same
        /// seed therefore does not produce the numbers Unity's generator would.
        /// </summary>
        public static void InitState(int seed) { _rng = new System.Random(seed); }
        public static float value => (float)_rng.NextDouble();
        /// <summary>
        /// NextDouble is always below 1, so the maximum itself is never returned here. Unity
        /// documents the maximum of the float overload as inclusive.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_rng.NextDouble() * (maxInclusive - minInclusive);
        // The int overload never returns its maximum (unless min == max).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            return minInclusive < maxExclusive ? _rng.Next(minInclusive, maxExclusive) : maxExclusive + 1 + _rng.Next(0, minInclusive - maxExclusive);
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f || v.sqrMagnitude < 1e-6f);
                return v.normalized;
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);
        public static Quaternion rotation => Quaternion.AngleAxis(Range(0f, 360f), onUnitSphere);
    }

    public struct Hash128 : IEquatable<Hash128>
    {
        ulong _a, _b;
        /// <summary>
        /// Values from this stub will not equal Unity's Hash128.Compute for the same string, so
        /// hashes stored or compared against Unity-produced ones won't match. Here null is hashed
        /// the same as an empty string.
        /// </summary>
        public static Hash128 Compute(string data)
        {
            // Two independent 64-bit FNV-1a passes over the UTF-16 text.
            ulong a = 14695981039346656037UL, b = 1099511628211UL * 31;
            foreach (char ch in data ?? "")
            {
                a = (a ^ ch) * 1099511628211UL;
                b = (b ^ (ulong)(ch * 7919)) * 1099511628211UL + 0x9E3779B97F4A7C15UL;
            }
            return new Hash128 { _a = a, _b = b };
        }
        public static bool operator ==(Hash128 x, Hash128 y) => x.Equals(y);
        public static bool operator !=(Hash128 x, Hash128 y) => !x.Equals(y);
        public bool Equals(Hash128 o) => _a == o._a && _b == o._b;
        public override bool Equals(object o) => o is Hash128 h && Equals(h);
        public override int GetHashCode() => HashCode.Combine(_a, _b);
        public override string ToString() => _a.ToString("x16") + _b.ToString("x16");
    }
}
