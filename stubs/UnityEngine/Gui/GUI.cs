// Stand-in for the Unity engine: immediate-mode GUI calls (groups, clips, windows, text fields).
namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Matrix4x4 matrix { get => GuiState.Matrix; set => GuiState.SetMatrix(value); }
        public static Color color { get => GuiState.Colour; set => GuiState.Colour = value; }
        // Kept per OnGUI caller; GuiFrame orders the callers by it.
        public static int depth { get => GuiState.Depth; set => GuiState.Depth = value; }

        public static void BeginGroup(Rect position) => GuiState.Push(position, Vector2.zero);
        public static void EndGroup() => GuiState.Pop("EndGroup");
        public static void BeginClip(Rect position) => GuiState.Push(position, Vector2.zero);
        /// <summary>
        /// The renderOffset and resetOffset arguments are ignored in this stub, and only
        /// scrollOffset moves the local origin; Unity's overload uses all of them.
        /// </summary>
        public static void BeginClip(Rect position, Vector2 scrollOffset, Vector2 renderOffset, bool resetOffset) =>
            GuiState.Push(position, scrollOffset);
        public static void EndClip() => GuiState.Pop("EndClip");

        // Nothing is rendered to pixels: texture draws leave no trace.
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void SetNextControlName(string name) => GuiState.NextName = name;
        public static string GetNameOfFocusedControl() => GuiState.FocusName ?? "";

        // A name not drawn yet takes the focus when its control shows up; null drops it.
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) { GuiState.Unfocus(); return; }
            GuiState.FocusName = name;
            GuiState.Keyboard = -1;
        }

        public static void BringWindowToFront(int windowID) => GuiState.Front(windowID);
        public static void FocusWindow(int windowID) => GuiState.Front(windowID);

        // The function runs right away with the window's origin applied and its rect as the clip.
        // Presses, wheel turns and moves over a window in front of this one reach it as Ignore;
        // a press inside brings it to the front.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Event e = Event.current;
            if (!GuiState.Order.Contains(id)) GuiState.Order.Insert(0, id);
            GuiState.WindowRects[id] = GuiState.Meet(GuiState.Visible, GuiState.ToScreen(clientRect));
            EventType outer = e == null ? EventType.Ignore : e.type, inner = outer;
            if (e != null)
            {
                if (outer == EventType.Repaint) GuiState.SeenWindows.Add(id);
                bool maskable = e.rawType is EventType.MouseDown or EventType.ScrollWheel or EventType.MouseMove;
                if (maskable && (outer == e.rawType || outer == EventType.Ignore && GuiState.Masked))
                {
                    inner = GuiState.Covered(id, e.screen) ? EventType.Ignore : e.rawType;
                    if (inner == EventType.MouseDown && GuiState.WindowRects[id].Contains(e.screen)) GuiState.Front(id);
                    e.Mask(inner);
                }
            }
            if (content != null && !string.IsNullOrEmpty(content.text))
            {
                GUIStyle s = style ?? GUIStyle.none;
                GuiFrame.Text(new Rect(clientRect.x, clientRect.y, clientRect.width, s.LineHeight), content.text, s, s.normal.textColor);
            }
            int open = GuiState.Open;
            GuiState.Push(clientRect, Vector2.zero);
            try { func?.Invoke(id); }
            finally
            {
                GuiState.PopTo(open);
                if (e != null && e.type == inner) e.Mask(outer);
            }
            // This stub always returns the rect it was given, so a window never moves here; in
            // Unity the returned rect carries any drag made with GUI.DragWindow.
            return clientRect;
        }

        // A one-line text box: a press inside takes the keyboard focus, a press elsewhere or
        // Return/Escape gives it up; while focused, KeyDown characters are typed at the cursor and
        // Backspace, Delete, the arrows, Home and End edit it.
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            text ??= "";
            style ??= GUIStyle.none;
            int id = GuiState.NewId();
            string name = GuiState.NextName;
            GuiState.NextName = null;
            if (name != null && name == GuiState.FocusName) GuiState.Keyboard = id;
            bool focused = GuiState.Keyboard == id && name == GuiState.FocusName;
            Event e = Event.current;
            if (e == null) return text;
            bool inside = position.Contains(GuiState.ToLocal(e.screen)) && GuiState.Visible.Contains(e.screen);
            if (e.type == EventType.MouseDown && e.button == 0 && inside)
            {
                GuiState.Keyboard = id; GuiState.FocusName = name;
                GuiState.EditId = id; GuiState.EditText = text; GuiState.Cursor = text.Length;
                e.Use();
                return text;
            }
            if (!focused) { Show(position, text, style, false); return text; }
            if (e.rawType == EventType.MouseDown && !inside) { GuiState.Unfocus(); Show(position, text, style, false); return text; }
            if (GuiState.EditId != id || GuiState.EditText != text)
            {
                GuiState.EditId = id; GuiState.EditText = text; GuiState.Cursor = text.Length;
            }
            if (e.type == EventType.KeyDown)
            {
                string t = GuiState.EditText;
                int c = Mathf.Clamp(GuiState.Cursor, 0, t.Length);
                KeyCode k = e.keyCode;
                if (k == KeyCode.None)
                    k = e.character switch { '\b' => KeyCode.Backspace, '\r' or '\n' => KeyCode.Return, (char)27 => KeyCode.Escape, (char)127 => KeyCode.Delete, _ => KeyCode.None };
                // This stub offers only these keys and plain typed characters. There is no
                // selection, clipboard, undo or word-wise moves, which Unity's text field editor
                // provides through shift-arrows and the copy, cut and paste shortcuts.
                switch (k)
                {
                    case KeyCode.Backspace: if (c > 0) { t = t.Remove(c - 1, 1); c--; } break;
                    case KeyCode.Delete: if (c < t.Length) t = t.Remove(c, 1); break;
                    case KeyCode.LeftArrow: c = Mathf.Max(0, c - 1); break;
                    case KeyCode.RightArrow: c = Mathf.Min(t.Length, c + 1); break;
                    case KeyCode.Home: c = 0; break;
                    case KeyCode.End: c = t.Length; break;
                    case KeyCode.Return: case KeyCode.KeypadEnter: case KeyCode.Escape:
                        GuiState.Unfocus(); e.Use(); return t;
                    default:
                        if (e.character != '\0' && !char.IsControl(e.character)) { t = t.Insert(c, e.character.ToString()); c++; }
                        break;
                }
                GuiState.EditText = t; GuiState.Cursor = c;
                e.Use();
                return t;
            }
            Show(position, text, style, true);
            return text;
        }

        static void Show(Rect position, string text, GUIStyle style, bool focused)
        {
            if (text.Length == 0 || Event.current.type != EventType.Repaint) return;
            GuiFrame.Text(position, text, style, (focused ? style.focused : style.normal).textColor);
        }
    }

    public static class GUIUtility
    {
        public static int keyboardControl
        {
            get => GuiState.Keyboard;
            set { if (value == 0) GuiState.Unfocus(); else { GuiState.Keyboard = value; GuiState.FocusName = null; } }
        }

        // Screen GUI space (origin top-left) through the open groups, clips, windows and the matrix.
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GuiState.ToScreen(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GuiState.ToLocal(screenPoint);

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) =>
            AroundPivot(Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)), pivotPoint);

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint) =>
            AroundPivot(Matrix4x4.Scale(new Vector3(scale.x, scale.y, 1f)), pivotPoint);

        // The pivot is a GUI point; the turn or scale is laid on around where it lies on screen.
        static void AroundPivot(Matrix4x4 change, Vector2 pivot)
        {
            Vector3 at = GuiState.ToScreen(pivot);
            GuiState.SetMatrix(Matrix4x4.Translate(at) * change * Matrix4x4.Translate(-at) * GuiState.Matrix);
        }
    }
}
