// Stand-in for the Unity engine: the IMGUI state shared by GUI, GUIUtility and GuiFrame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class GuiState
    {
        // One open group, clip or window: where its local origin lies in unclipped GUI space,
        // and the part of the screen it lets through.
        struct Clip { public Vector2 Offset; public Rect Screen; }

        static readonly List<Clip> Clips = new();
        internal static Matrix4x4 Matrix = Matrix4x4.identity;
        internal static Color Colour = Color.white;
        internal static int Depth;
        static int ids, idBase;
        internal static string NextName;
        // The event of this OnGUI call was turned into Ignore because a window covers the pointer.
        internal static bool Masked;

        // Keyboard focus: the control id, and the name it was given, which keeps it across frames.
        internal static int Keyboard;
        internal static string FocusName;
        internal static int EditId;
        internal static string EditText = "";
        internal static int Cursor;

        // Windows, front first, with their screen rects from the last time they were placed.
        internal static readonly List<int> Order = new();
        internal static readonly Dictionary<int, Rect> WindowRects = new();
        internal static readonly HashSet<int> SeenWindows = new();

        static readonly Rect Everything = new Rect(-1e7f, -1e7f, 2e7f, 2e7f);

        internal static Vector2 Offset => Clips.Count == 0 ? Vector2.zero : Clips[^1].Offset;
        internal static Rect Visible => Clips.Count == 0 ? Everything : Clips[^1].Screen;

        // Before each OnGUI call, as the engine gives every caller a fresh state.
        internal static void Reset(MonoBehaviour owner, int depth)
        {
            Clips.Clear();
            SetMatrix(Matrix4x4.identity);
            Colour = Color.white;
            Depth = depth;
            NextName = null;
            ids = 0;
            int key = owner == null ? 0 : owner.GetInstanceID();
            idBase = (int)((uint)key % 30000u + 1u) * 65536;
        }

        internal static int NewId() => idBase + ++ids;

        // The pointer goes back through the matrix's flat (x, y) part; a matrix that flattens
        // everything (scale 0) keeps the last inverse.
        static float ia = 1, ib, ic, id = 1, itx, ity;
        internal static void SetMatrix(Matrix4x4 m)
        {
            Matrix = m;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (Math.Abs(det) < 1e-9f) return;
            ia = m.m11 / det; ib = -m.m01 / det; ic = -m.m10 / det; id = m.m00 / det;
            itx = -(ia * m.m03 + ib * m.m13); ity = -(ic * m.m03 + id * m.m13);
        }

        internal static Vector2 ToScreen(Vector2 local)
        {
            Vector3 p = Matrix.MultiplyPoint3x4(new Vector3(local.x + Offset.x, local.y + Offset.y, 0f));
            return new Vector2(p.x, p.y);
        }

        internal static Vector2 ToLocal(Vector2 screen)
        {
            return new Vector2(ia * screen.x + ib * screen.y + itx, ic * screen.x + id * screen.y + ity) - Offset;
        }

        // The screen box that a local rect covers (its corners go through the matrix).
        internal static Rect ToScreen(Rect r)
        {
            Vector2 a = ToScreen(new Vector2(r.xMin, r.yMin)), b = ToScreen(new Vector2(r.xMax, r.yMin));
            Vector2 c = ToScreen(new Vector2(r.xMin, r.yMax)), d = ToScreen(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)),
                Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y)));
        }

        internal static Rect Meet(Rect a, Rect b)
        {
            float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin);
            return Rect.MinMaxRect(x0, y0, Math.Max(x0, Math.Min(a.xMax, b.xMax)), Math.Max(y0, Math.Min(a.yMax, b.yMax)));
        }

        internal static void Push(Rect r, Vector2 scroll)
        {
            Rect seen = Meet(Visible, ToScreen(r));
            Clips.Add(new Clip { Offset = Offset + r.position + scroll, Screen = seen });
        }

        internal static void Pop(string what)
        {
            if (Clips.Count == 0) { Debug.LogError("GUI: " + what + " without a matching begin"); return; }
            Clips.RemoveAt(Clips.Count - 1);
        }

        internal static int Open => Clips.Count;
        internal static void PopTo(int count) { while (Clips.Count > count) Clips.RemoveAt(Clips.Count - 1); }

        // Is the screen point under a window that lies in front of this one (any window, for the
        // GUI outside windows)?
        internal static bool Covered(int window, Vector2 screen)
        {
            foreach (int id in Order)
            {
                if (id == window) return false;
                if (WindowRects.TryGetValue(id, out Rect r) && r.Contains(screen)) return true;
            }
            return false;
        }

        internal static void Front(int id) { Order.Remove(id); Order.Insert(0, id); }

        // Drops the named focus and the edit state.
        internal static void Unfocus() { Keyboard = 0; FocusName = null; EditId = 0; }
    }
}
