using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;

namespace AllInOneHost.Features
{
    /// <summary>
    /// A sign on the front and back of a box. It shows an open hand while the run is not ready
    /// and a closed fist once it is. Under the hand are the title of the run, the haul and the
    /// goal, written in the game's own letters where they can be found.
    ///
    /// Nothing moves. The hand is one of two pictures, and the sign only swaps which one it
    /// shows.
    /// </summary>
    internal sealed class PadScreen : MonoBehaviour
    {
        /// <summary>
        /// Pictures made once and shared by every sign, so each face does not keep its own copies.
        /// </summary>
        private static Texture2D _open;
        private static Texture2D _closed;
        private static Texture2D _plain;
        /// <summary>
        /// A shader that paints a picture without adding shadows, lights or a glossy shine, so the
        /// sign reads the same however the box is lit.
        /// </summary>
        private static Shader _paint;
        /// <summary>
        /// Records once that nothing could be painted (no sign shader found), so each box does
        /// not search for one again.
        /// </summary>
        private static bool _broken;

        private readonly List<Side> _sides = new List<Side>();

        private static readonly Color Go = new Color(0.3f, 1f, 0.4f);
        private static readonly Color Wait = new Color(1f, 0.28f, 0.22f);
        private static readonly Color Word = new Color(1f, 0.62f, 0.18f);
        private static readonly Color Cash = new Color(1f, 0.92f, 0.25f);

        /// <summary>Bounds of the box in its own space, taken once.</summary>
        private Bounds _box;
        /// <summary>
        /// The layout of the sign last worked out, and when. The layout is redone every couple of
        /// seconds, not every tick, since each redo fires a ray for the floor.
        /// </summary>
        private float _fittedAt = -10f;
        private string _fit = "";
        /// <summary>
        /// What is being shown, so the sign is only retyped when something changes rather than
        /// rebuilt every tick.
        /// </summary>
        private bool? _wasReady;
        private string _wasTitle;
        private string _wasHaul;
        private string _wasGoal;

        /// <summary>A small picture, white where it is filled and clear elsewhere.</summary>
        private static Texture2D Picture(System.Func<int, int, bool> filled)
        {
            Texture2D t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            // Point filtering keeps the 16 by 16 pixels hard-edged when the picture is stretched
            // across a face.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                    px[y * Size + x] = filled(x, y)
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(255, 255, 255, 0);
            }
            t.SetPixels32(px);
            // No mipmaps, and the copy kept for the CPU is released, so these pixels cannot be
            // read or changed after this.
            t.Apply(false, true);
            return t;
        }

        private const int Size = 16;

        /// <summary>
        /// An open hand, palm to the reader: a palm and four fingers held apart with the thumb
        /// out the side.
        /// </summary>
        private static bool OpenHand(int x, int y)
        {
            bool palm = y >= 2 && y <= 8 && x >= 4 && x <= 12 && !(y == 2 && (x == 4 || x == 12));
            bool fingers = y >= 9 && y <= 14 &&
                           (x == 4 || x == 6 || x == 8 || x == 10) && !(y == 14 && x == 4);
            bool thumb = (y == 6 || y == 7) && x >= 1 && x <= 3;
            return palm || fingers || thumb;
        }

        /// <summary>
        /// A closed fist, about the same size and place as the open hand: a square fist with
        /// knuckles along the top edge, so the swap does not move the sign.
        /// </summary>
        private static bool ClosedHand(int x, int y)
        {
            bool fist = y >= 2 && y <= 10 && x >= 3 && x <= 12 && !((y == 2 || y == 10) && (x == 3 || x == 12));
            bool knuckles = y == 11 && (x == 4 || x == 5 || x == 7 || x == 8 || x == 10 || x == 11);
            bool thumb = y >= 8 && y <= 10 && (x == 6 || x == 9);
            bool wrist = y == 5 && x >= 2 && x <= 8;
            return (fist && !thumb) || knuckles || wrist;
        }

        /// <summary>
        /// Makes the pictures and checks they can be painted. The sign is optional, so when it
        /// cannot be it is simply left off the box this run.
        /// </summary>
        private static bool CanPaint()
        {
            // This is checked before _paint because a failure while making the pictures can leave
            // _paint set with the pictures missing; _broken must still win.
            if (_broken) return false;
            if (_paint != null) return true;
            try
            {
                _paint = Shader.Find("Sprites/Default");
                // Either shader paints the texture with its tint and no lighting; without both of
                // them the sign is given up for the run.
                if (_paint == null) _paint = Shader.Find("UI/Default");
                if (_paint == null)
                {
                    _broken = true;
                    return false;
                }
                _open = Picture(OpenHand);
                _closed = Picture(ClosedHand);
                _plain = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _plain.SetPixel(0, 0, Color.white);
                _plain.Apply(false, true);
                return true;
            }
            catch (System.Exception ex)
            {
                _broken = true;
                HostPlugin.Journal.LogWarning($"[pad screen] not available: {ex.Message}");
                return false;
            }
        }

        /// <summary>The letters the game prints its own big text with.</summary>
        private static TMP_FontAsset GameLetters()
        {
            try
            {
                // When the game's health text is not there yet, null sends the lines to
                // TextMeshPro's default font.
                return HealthUI.instance != null && HealthUI.instance.Text != null
                    ? HealthUI.instance.Text.font
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Puts the sign on the front and back of a box, or returns what is already there.
        /// </summary>
        internal static PadScreen On(GameObject box)
        {
            try
            {
                PadScreen existing = box.GetComponent<PadScreen>();
                // A second call on the same box returns the first sign rather than adding another
                // pair of faces.
                if (existing != null) return existing;
                // This is checked before AddComponent, so a box that cannot be painted is never
                // left with an empty component.
                if (!CanPaint()) return null;
                PadScreen screen = box.AddComponent<PadScreen>();
                screen.Build();
                return screen;
            }
            catch (System.Exception ex)
            {
                HostPlugin.Journal.LogWarning($"[pad screen] {ex.Message}");
                return null;
            }
        }

        private void Build()
        {
            Transform t = transform;
            // Where this box's own parts are standing, measured from them rather than taken on
            // trust.
            _box = new Bounds();
            bool any = false;
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Bounds b = r.localBounds;
                // All eight corners, since a part may be turned within the box and its own
                // extents alone would not say how far it reaches.
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign for x, y and z, so the eight values of i
                    // give every corner once; i = 5 gives (+1, -1, +1).
                    Vector3 corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f,
                        (i & 4) == 0 ? -1f : 1f);
                    // Each corner is carried from the part's own space through the world into the
                    // box's space, so turned or scaled children still land where they really
                    // reach.
                    Vector3 p = t.InverseTransformPoint(r.transform.TransformPoint(b.center +
                        Vector3.Scale(b.extents, corner)));
                    if (!any)
                    {
                        _box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else _box.Encapsulate(p);
                }
            }
            // With no parts, or a face flatter than 0.0001, a one-unit box is used, so the sign
            // never gets a zero width or height.
            if (!any || _box.size.x < 0.0001f || _box.size.y < 0.0001f)
                _box = new Bounds(Vector3.zero, Vector3.one);

            // The letters the game prints its own big text with, so the words on the sign are
            // written in the same face.
            TMP_FontAsset letters = GameLetters();

            // One face on the front of the box and one on the back.
            _sides.Add(MakeSide(true, letters));
            _sides.Add(MakeSide(false, letters));
            Fit(true);
            HostPlugin.Journal.LogInfo($"[pad screen] on the box, {_box.size.x:0.00} by {_box.size.y:0.00}, letters " + (letters != null ? letters.name : "default"));
        }

        private Side MakeSide(bool front, TMP_FontAsset letters)
        {
            GameObject holder = new GameObject(front ? "AIO pad face front" : "AIO pad face back");
            // Sharing the box's layer means the sign is drawn by the same cameras that draw the
            // box.
            holder.layer = gameObject.layer;
            holder.transform.SetParent(transform, false);
            // Back to back, a little outside the box so it does not sit inside it: the face on
            // the front points along the box's own +z and the one on the back along its -z.
            float z = front
                ? _box.max.z + 0.05f
                : _box.min.z - 0.05f;
            holder.transform.localPosition = new Vector3(_box.center.x, _box.center.y, z);
            // Quads and text read from their own -z, so the front face is turned half round to be
            // read from outside the +z side. The back face needs no turn.
            holder.transform.localRotation = front
                ? Quaternion.AngleAxis(180f, Vector3.up)
                : Quaternion.identity;

            // Everything is sized from the face itself, the hand from its shorter side, so boxes
            // of any size get the same proportions.
            float wide = _box.size.x;
            float tall = _box.size.y;
            float shorter = Mathf.Min(wide, tall);
            // A dark backing nearly the size of the face, that the hand and the words sit on.
            Sheet(holder.transform, "backing", _plain, new Color(0.04f, 0.05f, 0.06f, 1f),
                Vector3.zero, wide * 0.94f, tall * 0.94f);

            Side side = new Side();
            // Starting places only; Fit moves and sizes everything from the floor under the box.
            side.Hand = Sheet(holder.transform, "hand", _open, Wait,
                new Vector3(0f, tall * 0.2f, -0.15f), shorter * 0.36f, shorter * 0.36f);
            side.Title = Line(holder.transform, "word", -tall * 0.02f, wide * 0.86f, tall * 0.12f,
                Word, letters);
            side.Haul = Line(holder.transform, "haul", -tall * 0.2f, wide * 0.86f, tall * 0.24f,
                Cash, letters);
            side.Goal = Line(holder.transform, "goal", -tall * 0.37f, wide * 0.86f, tall * 0.09f,
                new Color(Cash.r, Cash.g, Cash.b, 0.7f), letters);
            return side;
        }

        /// <summary>
        /// A flat, unlit picture on a face, with no collider and no shadows.
        /// </summary>
        private static Renderer Sheet(Transform parent, string title, Texture2D picture,
            Color tint, Vector3 at, float wide, float tall)
        {
            GameObject sheet = GameObject.CreatePrimitive(PrimitiveType.Quad);
            sheet.name = title;
            Collider col = sheet.GetComponent<Collider>();
            if (col != null) Destroy(col);
            sheet.layer = parent.gameObject.layer;
            sheet.transform.SetParent(parent, false);
            sheet.transform.localPosition = at;
            sheet.transform.localScale = new Vector3(wide, tall, 1f);
            Renderer r = sheet.GetComponent<Renderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.sharedMaterial = new Material(_paint) { mainTexture = picture, color = tint };
            return r;
        }

        /// <summary>
        /// A centred line of letters on a face, laid along its width. The text is sized from the
        /// line's own box, and the box is set in <see cref="Fit"/> when there is a floor to lay
        /// it out from.
        /// </summary>
        private static TextMeshPro Line(Transform parent, string title, float y, float wide,
            float tall, Color tint, TMP_FontAsset letters)
        {
            GameObject line = new GameObject(title) { layer = parent.gameObject.layer };
            line.transform.SetParent(parent, false);
            // Backing at 0, hand at -0.15 and words at -0.30 each sit nearer the reader in turn,
            // so the layers never share a depth and fight over which shows.
            line.transform.localPosition = new Vector3(0f, y, -0.30f);
            TextMeshPro text = line.AddComponent<TextMeshPro>();
            if (letters != null) text.font = letters;
            text.alignment = TextAlignmentOptions.Center;
            text.color = tint;
            text.enableAutoSizing = true;
            text.fontSizeMin = 0.5f;
            text.fontSizeMax = 400f;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            text.rectTransform.sizeDelta = new Vector2(wide, tall);
            text.text = "";
            return text;
        }

        /// <summary>
        /// Recomputes the sign's lines from the floor the box is stood on, so the hand and the
        /// words only get the space between that floor and the top of the box.
        ///
        /// <para>The floor is found with a ray down through the middle of the box and reported in
        /// the log, so a box where it is not found says so rather than leaving its sign wrong
        /// without a word.</para>
        ///
        /// <para>Runs on the first build and then again from <see cref="Show"/> every couple of
        /// seconds; nothing is moved unless the layout has changed.</para>
        /// </summary>
        private void Fit(bool tell)
        {
            // This is set before the early return, so an unchanged layout still waits another two
            // seconds before the next ray.
            _fittedAt = Time.unscaledTime;
            float tall = _box.size.y;
            float wide = _box.size.x;
            // Without a floor under the box the top 70% of it is used.
            float floor = _box.min.y + tall * 0.3f;
            string found_from = "no floor found, the top 70% is used";
            try
            {
                // One ray straight down through the middle of the box, from a little above its
                // top. The box's own parts and any avatar in the way are not the floor.
                Vector3 origin = transform.TransformPoint(new Vector3(_box.center.x, _box.max.y, _box.center.z))
                                 + Vector3.up * 0.3f;
                float nearest = float.MaxValue;
                Vector3 point = Vector3.zero;
                // Reaching 5 units past the box's height covers the 0.3 start above the top with
                // plenty to spare below the bottom. Hits come in no set order, so the nearest is
                // chosen by distance.
                foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, tall + 5f, -1,
                             QueryTriggerInteraction.Ignore))
                {
                    Collider col = hit.collider;
                    if (col == null) continue;
                    // Destroy on the sheets' colliders only takes effect at the end of the frame,
                    // so the first ray from Build can still meet them; skipping the box's own
                    // children keeps them from being taken for the floor.
                    if (col.transform.IsChildOf(transform)) continue;
                    if (col.GetComponentInParent<PlayerAvatar>() != null) continue;
                    if (hit.distance < nearest)
                    {
                        nearest = hit.distance;
                        point = hit.point;
                    }
                }
                if (nearest < float.MaxValue)
                {
                    float found = transform.InverseTransformPoint(point).y;
                    // A little above the floor, kept within the box and never leaving less than
                    // 40% of it for the sign.
                    floor = Mathf.Clamp(found + tall * 0.04f, _box.min.y, _box.max.y - tall * 0.4f);
                    found_from = $"floor at {found:0.00} (box bottom {_box.min.y:0.00})";
                }
            }
            catch { }

            // Hand, then word, then what you are hauling, then what counts to bank it, laid out
            // from just under the top of the box down to the floor.
            float ceiling = _box.max.y - tall * 0.06f;
            // At least 0.2 is kept, so a floor found near the ceiling still leaves room for the
            // hand and words.
            float measure = Mathf.Max(0.2f, ceiling - floor);
            // The key is rounded to hundredths, so the floor drifting by less than that does not
            // redo the layout. Width is not in the key because _box is fixed once Build has run.
            string fit = measure.ToString("0.00") + "/" + ceiling.ToString("0.00");
            if (fit == _fit) return;
            _fit = fit;
            // The hand stays square, no wider than half the face and small enough to keep off the
            // words below it.
            float scale = Mathf.Min(wide * 0.5f, measure * 0.34f);

            // Places are worked out in the box's space, and the face sits at the box's centre, so
            // each is taken relative to that centre.
            float mid = _box.center.y;
            foreach (Side side in _sides)
            {
                if (side == null || side.Hand == null) continue;
                // Worked through for a box from 0 to 2 with no floor: floor 0.6, ceiling 1.88,
                // measure 1.28, so the hand sits at 1.88 - 0.24 - 1 = 0.64 above the face's
                // centre.
                Lift(side.Hand.transform, ceiling - measure * 0.19f - mid);
                side.Hand.transform.localScale = new Vector3(scale, scale, 1f);
                Place(side.Title, ceiling - measure * 0.41f - mid, wide * 0.86f, measure * 0.11f);
                Place(side.Haul, ceiling - measure * 0.58f - mid, wide * 0.86f, measure * 0.20f);
                Place(side.Goal, ceiling - measure * 0.76f - mid, wide * 0.86f, measure * 0.10f);
            }
            if (tell) HostPlugin.Journal.LogInfo(
                $"[pad screen] layout: {found_from}; {measure:0.00} of {tall:0.00} used");
        }

        private static void Lift(Transform t, float y)
        {
            Vector3 p = t.localPosition;
            t.localPosition = new Vector3(p.x, y, p.z);
        }

        private static void Place(TextMeshPro t, float y, float wide, float tall)
        {
            if (t == null) return;
            Lift(t.transform, y);
            t.rectTransform.sizeDelta = new Vector2(wide, tall);
        }

        /// <summary>
        /// Puts the run's reading on the sign. Only retypes what has changed, so a sign sitting
        /// there costs little while counts roll up.
        /// </summary>
        internal void Show(bool ready, string title, string haul, string goal)
        {
            // The ground under the box may not be in place when the sign is first put up, so the
            // layout is checked again every couple of seconds.
            if (Time.unscaledTime - _fittedAt > 2f) Fit(true);

            bool first = _wasReady == null;
            // On the first call every field is written; after that only what differs is written.
            bool changed = first || _wasReady != ready;
            foreach (Side side in _sides)
            {
                if (side == null || side.Hand == null) continue;
                if (changed)
                {
                    // Each sheet was given its own new Material, so changing sharedMaterial here
                    // alters only this face's hand and leaves the other face and the backing
                    // alone.
                    side.Hand.sharedMaterial.mainTexture = ready ? _closed : _open;
                    side.Hand.sharedMaterial.color = ready ? Go : Wait;
                }
                if (changed || _wasTitle != title)
                {
                    side.Title.text = title;
                    // The title's colour follows ready, so it is retyped when ready changes even
                    // if the words are the same.
                    side.Title.color = ready ? Go : Word;
                }
                // Haul and goal do not depend on ready, so a change of ready alone leaves them as
                // they are.
                if (first || _wasHaul != haul) side.Haul.text = haul;
                if (first || _wasGoal != goal) side.Goal.text = goal;
            }
            _wasReady = ready;
            _wasTitle = title;
            _wasHaul = haul;
            _wasGoal = goal;
        }

        /// <summary>One face, with its hand picture and its lines of words.</summary>
        private sealed class Side
        {
            internal Renderer Hand;
            internal TMPro.TextMeshPro Title;
            internal TMPro.TextMeshPro Haul;
            internal TMPro.TextMeshPro Goal;
        }
    }
}
