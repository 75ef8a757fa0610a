// Stand-in for the Unity engine: hands each frame's GUI events to OnGUI and keeps the texts drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class GuiFrame
    {
        static readonly List<Event> Pending = new();
        static readonly Dictionary<MonoBehaviour, int> Depths = new(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<Type, MethodInfo> OnGuis = new();
        static Vector2 mouse;
        static bool painting;

        sealed class Mark { public string Text; public Rect Full, Seen; }
        static readonly List<Mark> Marks = new();
        static List<(string Text, Rect Rect)> drawn = new();

        // What the last Repaint wrote: each text with the part of its box seen on screen.
        public static IReadOnlyList<(string Text, Rect Rect)> Drawn => drawn;

        // An input event with mousePosition in screen GUI space (origin top-left).
        public static void Queue(Event e)
        {
            if (e == null) return;
            if (e.isMouse || e.rawType == EventType.ScrollWheel) mouse = e.screen;
            Pending.Add(e);
        }

        // Once a frame: Layout, every queued event, then Repaint, to every OnGUI caller.
        // Input goes to the lowest GUI.depth first; Repaint draws the highest depth first, so the
        // lowest ends on top.
        public static void Run(IReadOnlyList<MonoBehaviour> withOnGui)
        {
            // One Layout opens the frame (so state set on Layout holds for the input that follows),
            // then the queued input, then one Repaint.
            var events = new List<Event> { new Event { type = EventType.Layout, screen = mouse } };
            events.AddRange(Pending);
            Pending.Clear();
            events.Add(new Event { type = EventType.Repaint, screen = mouse });
            foreach (MonoBehaviour b in new List<MonoBehaviour>(Depths.Keys)) if (b == null) Depths.Remove(b);
            try
            {
                foreach (Event e in events)
                {
                    var order = new List<MonoBehaviour>(withOnGui);
                    int sign = e.type == EventType.Repaint ? -1 : 1;
                    Stable(order, withOnGui, sign);
                    painting = e.type == EventType.Repaint;
                    if (painting) { Marks.Clear(); GuiState.SeenWindows.Clear(); }
                    foreach (MonoBehaviour b in order) Call(b, e);
                    if (painting)
                    {
                        drawn = Marks.ConvertAll(m => (m.Text, m.Seen));
                        foreach (int id in new List<int>(GuiState.WindowRects.Keys))
                            if (!GuiState.SeenWindows.Contains(id)) { GuiState.WindowRects.Remove(id); GuiState.Order.Remove(id); }
                    }
                }
            }
            finally
            {
                painting = false;
                Event.current = null;
                GuiState.Reset(null, 0);
                GuiState.Masked = false;
            }
        }

        static int Depth(MonoBehaviour b) => Depths.TryGetValue(b, out int d) ? d : 0;

        // By depth; callers with the same depth keep the order they came in.
        static void Stable(List<MonoBehaviour> order, IReadOnlyList<MonoBehaviour> given, int sign)
        {
            var index = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < given.Count; i++) if (given[i] is not null) index.TryAdd(given[i], i);
            order.RemoveAll(b => b is null);
            order.Sort((a, b) =>
            {
                int c = sign * Depth(a).CompareTo(Depth(b));
                return c != 0 ? c : index[a].CompareTo(index[b]);
            });
        }

        static void Call(MonoBehaviour b, Event e)
        {
            if (b == null || !b.isActiveAndEnabled) return;
            MethodInfo m = Find(b.GetType());
            if (m == null) return;
            GuiState.Reset(b, Depth(b));
            // Outside windows, a press, wheel turn or move over a window reaches the caller as Ignore.
            GuiState.Masked = false;
            if (e.type is EventType.MouseDown or EventType.ScrollWheel or EventType.MouseMove && GuiState.Covered(0, e.screen))
            {
                e.Mask(EventType.Ignore);
                GuiState.Masked = true;
            }
            Event.current = e;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException x) { Debug.LogException(x.InnerException ?? x); }
            catch (Exception x) { Debug.LogException(x); }
            finally
            {
                if (GuiState.Masked && e.type == EventType.Ignore) e.Mask(e.rawType);
                GuiState.Masked = false;
                Depths[b] = GuiState.Depth;
            }
        }

        static MethodInfo Find(Type t)
        {
            if (OnGuis.TryGetValue(t, out MethodInfo m)) return m;
            for (Type k = t; k != null && m == null; k = k.BaseType)
                m = k.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return OnGuis[t] = m;
        }

        // Records a text drawn in a local rect during Repaint: its box by the style's alignment,
        // through the clips and the matrix to the screen. Text not seen at all is left out; the
        // same text drawn again over the same box (slices, shadows) is joined into one entry.
        internal static void Text(Rect position, string text, GUIStyle style, Color colour)
        {
            if (!painting || Event.current == null || Event.current.type != EventType.Repaint) return;
            string plain = style.Plain(text);
            if (plain.Trim().Length == 0 || colour.a * GuiState.Colour.a <= 0.003f) return;
            Rect box = style.Place(position, text);
            Rect full = GuiState.ToScreen(box);
            Rect seen = GuiState.Meet(full, GuiState.Visible);
            if (style.clipping == TextClipping.Clip) seen = GuiState.Meet(seen, GuiState.ToScreen(position));
            if (Screen.width > 0 && Screen.height > 0) seen = GuiState.Meet(seen, new Rect(0, 0, Screen.width, Screen.height));
            if (seen.width < 0.5f || seen.height < 0.5f) return;
            foreach (Mark m in Marks)
            {
                if (m.Text != plain || Math.Abs(m.Full.x - full.x) > 1.5f || Math.Abs(m.Full.y - full.y) > 1.5f
                    || Math.Abs(m.Full.width - full.width) > 1.5f || Math.Abs(m.Full.height - full.height) > 1.5f) continue;
                m.Seen = Rect.MinMaxRect(Math.Min(m.Seen.xMin, seen.xMin), Math.Min(m.Seen.yMin, seen.yMin),
                    Math.Max(m.Seen.xMax, seen.xMax), Math.Max(m.Seen.yMax, seen.yMax));
                return;
            }
            Marks.Add(new Mark { Text = plain, Full = full, Seen = seen });
        }
    }
}
