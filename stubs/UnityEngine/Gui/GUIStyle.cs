// Stand-in for the Unity engine: GUI styles, contents and fonts, measuring text plainly.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; } = "";
        public static GUIContent none { get; } = new GUIContent();
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public bool dynamic { get; set; }
        public string[] fontNames { get; set; } = new string[0];

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            if (string.IsNullOrEmpty(fontname)) throw new ArgumentException("no font name", nameof(fontname));
            return new Font(fontname) { dynamic = true, fontNames = new[] { fontname } };
        }

        // Glyphs are not rasterised here; the request only checks its arguments.
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            if (characters == null) throw new ArgumentNullException(nameof(characters));
        }
    }

    // Text is measured plainly: every character 0.55 x the font size wide, a line 1.25 x the
    // size high (size 0 means 13), wrapping at spaces; rich-text tags take no room.
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }

        internal float Size => fontSize > 0 ? fontSize : 13f;
        internal float LineHeight => Size * 1.25f;
        float CharWidth => Size * 0.55f;

        static readonly Regex Tags = new Regex("</?(b|i|u|s|color|size|material|quad|mark|sup|sub)(=[^>]*)?>", RegexOptions.IgnoreCase);
        internal string Plain(string text) => text == null ? "" : richText ? Tags.Replace(text, "") : text;

        // The lines the text breaks into; width <= 0 means no wrapping.
        internal List<string> Lines(string text, float width)
        {
            var lines = new List<string>();
            foreach (string para in Plain(text).Split('\n'))
            {
                if (width <= 0f || para.Length * CharWidth <= width) { lines.Add(para); continue; }
                string line = "";
                foreach (string word in para.Split(' '))
                {
                    string tried = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && tried.Length * CharWidth > width) { lines.Add(line); line = word; }
                    else line = tried;
                }
                lines.Add(line);
            }
            return lines;
        }

        internal Vector2 TextSize(string text, float width)
        {
            float widest = 0f;
            List<string> lines = Lines(text, width);
            foreach (string l in lines) widest = Math.Max(widest, l.Length * CharWidth);
            return new Vector2(widest, lines.Count * LineHeight);
        }

        public Vector2 CalcSize(GUIContent content)
        {
            Vector2 s = TextSize(content?.text, 0f);
            return new Vector2(s.x + padding.horizontal, s.y + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width) =>
            TextSize(content?.text, wordWrap ? width - padding.horizontal : 0f).y + padding.vertical;

        // The background is not rendered; the text is recorded for the screen listing.
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            if (content == null || string.IsNullOrEmpty(content.text)) return;
            // The on flag is ignored and one of four states is chosen, focus first, unlike Unity,
            // whose styles also have onNormal, onHover, onActive and onFocused states for a
            // control that is on.
            GUIStyleState state = hasKeyboardFocus ? focused : isActive ? active : isHover ? hover : normal;
            GuiFrame.Text(position, content.text, this, state.textColor);
        }

        // Where the text lands inside a rect, by padding and alignment.
        internal Rect Place(Rect position, string text)
        {
            Rect inner = new Rect(position.x + padding.left, position.y + padding.top,
                position.width - padding.horizontal, position.height - padding.vertical);
            Vector2 s = TextSize(text, wordWrap ? inner.width : 0f);
            int a = (int)alignment;
            float x = (a % 3) switch { 0 => inner.x, 1 => inner.x + (inner.width - s.x) / 2f, _ => inner.xMax - s.x };
            float y = (a / 3) switch { 0 => inner.y, 1 => inner.y + (inner.height - s.y) / 2f, _ => inner.yMax - s.y };
            return new Rect(x, y, s.x, s.y);
        }
    }
}
