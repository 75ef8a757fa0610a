// Stand-in for the Unity engine's TextMeshPro package: text objects holding their text and settings.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Only two alignments exist here, numbered 0 and 1, unlike TextMeshPro, whose many members are
    /// numbered by combined horizontal and vertical flags.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, Center }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    [RequireComponent(typeof(RectTransform))]
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        public Canvas canvas => GetComponentInParent<Canvas>();

        static readonly Regex Tags = new Regex("<[^>]*>");

        // The box the letters take in local space, measured plainly: 0.55 x size a character,
        // 1.25 x size a line; auto sizing fits the rect within the size limits.
        public Bounds textBounds
        {
            get
            {
                string[] lines = Tags.Replace(text ?? "", "").Split('\n');
                int longest = 0;
                foreach (string l in lines) longest = Math.Max(longest, l.Length);
                if (longest == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Vector2 room = rectTransform.sizeDelta;
                float size = fontSize;
                if (enableAutoSizing)
                    size = Mathf.Clamp(Mathf.Min(room.x / (0.55f * longest), room.y / (1.25f * lines.Length)), fontSizeMin, fontSizeMax);
                float w = 0.55f * size * longest, h = 1.25f * size * lines.Length;
                Vector3 mid = alignment == TextAlignmentOptions.Center ? Vector3.zero : new Vector3((w - room.x) / 2f, (room.y - h) / 2f, 0f);
                return new Bounds(mid, new Vector3(w, h, 0f));
            }
        }
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}
