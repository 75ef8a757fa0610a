// Stand-in for the Unity engine: glyph records of the text core.
namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Glyph
    {
        public Glyph() { }
        public Glyph(GlyphRect glyphRect) { this.glyphRect = glyphRect; }
        public GlyphRect glyphRect { get; set; }
    }
}
