using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AllInOneHost.Ui
{
    // A small drawing kit: a card with a raised rim and an open face, rows that sit
    // in the card or on its face, a toggle ring view, a checkbox and a slider.
    // Widths and heights inside a card come from the space that is free.
    internal static class Kit
    {
        internal static readonly Color Topic = new Color(0.68f, 0.85f, 1f, 1f);

        // A card keeps open from one paint to the next; each draws from the top.
        private static readonly Dictionary<string, Sheet> Sheets = new Dictionary<string, Sheet>();
        private static Sheet sheet;
        private static string sheetName;
        private static float sheetX, sheetY, sheetW, colW;
        private static int cols;
        private static readonly float[] ColBottom = new float[AllColumns];
        private static readonly float[] Tall = new float[AllColumns];
        private static readonly List<string> SavedCards = new List<string>();
        private static readonly List<int> SavedColumns = new List<int>();
        private static readonly List<string> Without = new List<string>();
        private static readonly List<string> Lanes = new List<string>();
        internal static float S = 1f;
        private const float CardGap = 12f;
        private const float ColumnLeast = 634f;
        internal const int AllColumns = 8;

        // The height everything has laid itself out into, where no card is held or moving.
        internal static float SheetBottom;

        private const float Pace = 1f;
        private const float Softness = 0.55f;
        private const float Wobble = 0.25f;

        // How long a card is held down before it is taken up.
        private const float HoldToLift = 0.3f;

        // Card draws from here: a settled toggle leaf, then the folded groups
        // that sit underneath it.
        private static float cardTop;
        private static float cardBand;

        // How much of a shut card shows.
        private static float cardOpen = 1f;

        // How long a tray takes to open and to close, and how long the swell
        // after closing lasts.
        private const float UnfoldOpen = 0.44f;
        private const float UnfoldClose = 0.32f;
        private const float UnfoldSwell = 0.07f;

        // How much of the plain ease a closing tray keeps at mid-travel: above 1
        // it holds together and collapses at the end, below 1 it yields from the start.
        private const float CloseBend = 0.85f;

        // How far a card grows as it is carried.
        private const float Rise = 0.03f;
        private const float SwellSize = 0.04f;

        // How far a card grows while the button is held, before it is taken up.
        private const float Pressed = 0.985f;

        // The springs a card glides home on, follows the cursor on, and swells on.
        private const float GlideTension = 300f;
        private static readonly float GlideFriction = 1.675f * Mathf.Sqrt(GlideTension);
        private const float FollowTension = 808f;
        private static readonly float FollowFriction = 1.6f * Mathf.Sqrt(FollowTension);
        private const float SwellTension = 320f;
        private static readonly float SwellFriction = 1.675f * Mathf.Sqrt(SwellTension);

        // The card being drawn, and the card taken up with the last pinch.
        private static string cardName, dragging, dragId, dragSheet, dragKey;

        // What the pinched card had been folded to, when the pinch began: a pinch
        // on a folded title unfolds exactly once, at the moment the button is let go.
        private static string foldedAtPress;

        // The screen point the pinch began at; past a few points, the card is carried.
        private static Vector2 dragFrom, holdView;

        // Where in its own title the card was pinched, so it stays under the
        // cursor as it turns toward the order.
        private static Vector2 grab;
        private static float pressedAt;
        private static bool cardMoving, dragMoved, orderMoved, clipping;

        // A card that has let go keeps its targets for a few seconds, so it can
        // ease back into its place.
        private static string lifted, liftedSheet;
        private static float liftedSince;
        private static Rect cardWindow;
        private static bool solo;
        internal static string Active;
        internal static string Capturing;

        // While a group is being read rather than laid out, no controls are drawn.
        internal static bool Indexing;

        // While a change has no place in the pack, the controls on it are still
        // shown, but none of them can be pressed.
        internal static bool Locked;
        private static Vector2 pressAt;
        internal static float X;
        internal static float Y;
        internal static float W;

        private static bool rowAbove;

        // Two columns inside a card: a column reserves its height first, so a panel
        // of switches and sliders never leaves its right side short.
        private static float colTop, colLow, colBaseX, colBaseW, colEach, colGap;
        private static int colIndex;
        private static bool columning;

        // Controls laid in a row that wraps back under itself, carried on while
        // their widths last, and re-centred once the row's width is known.
        private static bool flowing, centring;
        private static readonly Dictionary<string, float> RowWidths = new Dictionary<string, float>();
        private static float flowX, flowY, flowRow, rowRight, rowShift;
        private static int flowNumber, flowLine;
        private static string flowName;
        private static float[] flowTall;
        private static readonly Dictionary<string, float[]> RowTall = new Dictionary<string, float[]>();
        private static readonly HashSet<string> MixedFlows = new HashSet<string>();
        private static bool cellFlow, cellItem;
        private static int cellCols, cellAt;
        private static float cellW;
        private static readonly Dictionary<string, string> SliderTyped = new Dictionary<string, string>();

        // Pills for a bar, built while it is read: the width each one needs, and
        // the place each one turns out to sit at. Kept between frames, the way
        // rows' widths are, so a bar costs one layout and a paint with no arrays.
        private static float[] barWidth = new float[16];
        private static Rect[] barCell = new Rect[16];

        private static readonly HashSet<string> Shut = new HashSet<string>();
        private static bool gridding;
        private static int gridCols;
        private static int gridIndex;
        private static float gridTop;
        private static float gridRow;
        private static readonly HashSet<string> TypedThisFrame = new HashSet<string>();

        // Last frame: a slider let go of after being taken.
        private static string releasedSlider;

        // A tint for the next slider's label and fill.
        internal static Color? NextTint;

        // A control that is always a full card wide, tall as its label needs.
        internal static bool FullWidth;

        // A button that takes one standard cell when its label fits.
        internal static bool OneCell;
        private static string nextTip;

        // Set while a text box has focus, and gone the frame focus is given up.
        internal static bool InField;

        // GUI keeps unique ids for its controls, so a text box is drawn behind a
        // name, and that is how the frame knows it has focus.
        private static bool typingSeen;

        // KeyCode.None is taken for a bind cleared, so the picker waiting for a key
        // is shown with a different stand-in.
        private const KeyCode KeyWaiting = (KeyCode)(-1);

        internal const string MenuPicker = "set.key.menu";

        // The press being checked before anything runs, and when it was asked.
        private static string asking;
        private static float askedAt;

        // A control hovered this frame carrying a hint is remembered, so a tooltip
        // can be painted over the panel on repaint.
        private static string tipKey, tipText;
        private static float tipSince;
        private static int tipFrame;
        private static Vector2 tipScreen;
        private static List<string> tipNames;

        // The last line said to the player.
        internal static string Said;

        // Whether the active card is on a light surface, and whether the controls are
        // tucked together small.
        internal static bool OnLight, Compact;

        // A run of controls dealt into a fixed number of columns.
        private static int evenCols, evenIndex;

        // From this card width on, a slider is laid out as a single row.
        private const float WideRow = 520f;

        // Slopes for the tray shapes, fitted on first use.
        private static float[] _rightSlopes;
        private static float[] _leftSlopes;
        private static float[] _tallSlopes;

        // How wide the neck covers, as a share of the pill, and how far it reaches
        // past the two shapes touching, as a share of the pill.
        private const float NeckSpread = 0.5f;
        private const float NeckReach = 0.02f;

        // The peak of the closing shake, found on first use.
        private static float _swellPeak;

        internal static readonly Color Body = new Color(0.949f, 0.961f, 0.973f, 1f);
        internal static readonly Color Soft = new Color(1f, 1f, 1f, 0.62f);
        internal static readonly Color Faint = new Color(1f, 1f, 1f, 0.4f);
        internal static readonly Color Amber = new Color(1f, 0.835f, 0.604f, 1f);
        internal static readonly Color AmberEdge = new Color(1f, 0.745f, 0.431f, 0.5f);
        internal static readonly Color Bad = new Color(1f, 0.47f, 0.47f, 1f);
        internal static readonly Color Good = new Color(0.62f, 0.9f, 0.5f, 1f);

        // Joined keys are kept, so a frame does not build the same strings again.
        private static readonly Dictionary<string, Dictionary<string, string>> Fronted = new Dictionary<string, Dictionary<string, string>>();
        private static readonly Dictionary<string, Dictionary<string, string>> Backed = new Dictionary<string, Dictionary<string, string>>();
        private static readonly Dictionary<string, string[]> Counted = new Dictionary<string, string[]>();
        private static readonly Dictionary<string, string[]> Lined = new Dictionary<string, string[]>();
        private static readonly Dictionary<float, string> ValueTexts = new Dictionary<float, string>();
        private static readonly Dictionary<int, string> WholeTexts = new Dictionary<int, string>();
        private static readonly Func<float, string> WholeShow = v => WholeText(Mathf.RoundToInt(v));
        private static readonly Dictionary<Func<int, string>, Func<float, string>> WholeShows = new Dictionary<Func<int, string>, Func<float, string>>();

        internal static Rect View = new Rect(-100000f, -100000f, 200000f, 200000f);
        private static float fadeAll = 1f;

        private static readonly Dictionary<string, KeyCode> Caught = new Dictionary<string, KeyCode>();
        private static readonly Dictionary<int, string> KeyTexts = new Dictionary<int, string>();
        private static int keyTextsLanguage = -1;
        private static readonly Dictionary<string, float> KeyNameRoom = new Dictionary<string, float>();
        private static int keyNamesLanguage = -1;
        private static float keyNamesScale = -1f;

        private static readonly Dictionary<string, string> Warnings = new Dictionary<string, string>
        {
            ["Launch Next Level"] = "This launches the next level for everyone right away.",
            ["Reload Level"] = "This loads this level again for everyone right away.",
            ["Return To Lobby"] = "This sends everyone back to the lobby right away.",
            ["Truck Lobby"] = "This sends everyone to the truck right away.",
            ["Change Now"] = "This changes the map for everyone right away.",
            ["Kill All"] = "This kills these players right away: everyone, or only the selected ones.",
            ["Kill All Enemies"] = "This kills every enemy in the level right away.",
            ["Break All Doors"] = "This breaks every door in the level right away.",
            ["Complete Extraction"] = "This completes the extraction right away.",
            ["Load Save"] = "This sends everyone to the lobby with this save right away."
        };

        internal static float SaidAt = -100f;

        internal static readonly Color GlassGreen = Rgb(14, 160, 63);
        internal static readonly Color GlassBlue = Rgb(31, 111, 255);
        internal static readonly Color GlassOrange = Rgb(214, 90, 0);
        internal static readonly Color GlassRed = Rgb(240, 32, 60);
        internal static readonly Color GlassGrey = Rgb(205, 215, 230);
        internal static readonly Color GlassViolet = Rgb(122, 61, 255);
        private static readonly Color NearGreen = Rgb(40, 220, 190);
        private static readonly Color NearBlue = Rgb(140, 100, 255);
        private static readonly Color NearOrange = Rgb(240, 50, 70);
        private static readonly Color NearRed = Rgb(255, 90, 170);
        private static readonly Color NearGrey = Rgb(170, 200, 235);
        private static readonly Color NearViolet = Rgb(60, 140, 255);
        internal static readonly Color GlassGold = Rgb(240, 205, 70);
        internal static readonly Color GlassCyan = Rgb(80, 215, 240);
        internal static readonly Color PaperInk = Rgb(15, 24, 36);

        // Colours deepened until their words read, and the grounds they are read against.
        private static readonly Dictionary<int, Color> Mended = new Dictionary<int, Color>();
        private static readonly Color Behind = new Color(0.47f, 0.47f, 0.47f, 1f);
        private static readonly Color Paper = Rgb(231, 122, 213);

        // The names a pill's springs keep.
        private static readonly Dictionary<string, Moves> MoveNames = new Dictionary<string, Moves>();
        private static readonly Vector2[] Around = {
            new Vector2(1,0), new Vector2(0.7071f,0.7071f), new Vector2(0,1), new Vector2(-0.7071f,0.7071f),
            new Vector2(-1,0), new Vector2(-0.7071f,-0.7071f), new Vector2(0,-1), new Vector2(0.7071f,-0.7071f)
        };

        // The tray's right edge, left edge and height over its unfold, as shares of
        // the chip, run through on one monotone tangent (Fritsch-Carlson).
        private static readonly float[] TrayRight = { -0.1f, 0.15f, 0.33f, 0.62f, 0.99f, 1.29f, 1.62f, 1.75f, 1.88f, 2f, 2f, 2f };
        private static readonly float[] TrayLeft = { -0.45f, -0.35f, -0.26f, -0.13f, -0.13f, -0.13f, 0.04f, 0.2f, 0.22f, 0.29f, 0.33f, 0.33f };
        private static readonly float[] TrayTall = { 0.3f, 0.5f, 0.55f, 0.6f, 0.85f, 0.9f, 0.95f, 1f, 1f, 1f, 1f, 1f };

        // Everything the holder keeps about one control's tray.
        private static readonly Dictionary<string, Tray> Folds = new Dictionary<string, Tray>();

        // The neck outline and the scratch its rows are filled from.
        private static readonly Vector2[] NeckShape = new Vector2[2 * 13];
        private static readonly float[] Crossings = new float[32];
        private static readonly float[] SubWidths = new float[8];

        internal struct Mark
        {
            internal Texture2D Picture;
            internal Color Tint;
        }

        // Everything one sheet keeps: its cards, their order, places and heights.
        private sealed class Sheet
        {
            internal int Cols;
            internal bool Gliding;
            internal Vector2 Screen;
            internal readonly List<string> Drawn = new List<string>();
            internal readonly List<string> Last = new List<string>();
            internal readonly HashSet<string> OnPage = new HashSet<string>();
            internal readonly List<string> Order = new List<string>();
            internal readonly Dictionary<string, int> Column = new Dictionary<string, int>();
            internal readonly Dictionary<string, Rect> Place = new Dictionary<string, Rect>();
            internal readonly Dictionary<string, float> Height = new Dictionary<string, float>();
            internal readonly Dictionary<string, float> Real = new Dictionary<string, float>();
            internal readonly Dictionary<string, int> Span = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> Lane = new Dictionary<string, int>();
            internal readonly Dictionary<string, Leaf> Leaves = new Dictionary<string, Leaf>();

            // The era of the order the page was last arranged in.
            internal int Era = -1;
        }

        private sealed class Leaf
        {
            internal readonly string Full;
            internal readonly string Title;
            internal readonly string Open;
            internal readonly string Turn;
            internal readonly string AcrossName;
            internal readonly string DownName;
            internal readonly string SwellName;

            internal Leaf(string sheet, string key)
            {
                Full = sheet + "/" + key;
                Title = "title:" + Full;
                Open = "cardopen:" + Full;
                Turn = "fold:" + Full;
                AcrossName = "cardx:" + Full;
                DownName = "cardy:" + Full;
                SwellName = "cardswell:" + Full;
            }
        }

        // The names held against one piece: one pill and its liquid.
        private sealed class Moves
        {
            internal string Lift;
            internal string Size;
            internal string Dent;
            internal string PillX;
            internal string PillY;
            internal string PillW;
        }

        // One tray: where its unfold stands (0 shut, 1 opening, 2 open, 3 closing),
        // the picture it shows, and the scratch it paints into.
        private sealed class Tray
        {
            internal bool Want;
            internal int Mode;
            internal float Since;
            internal Texture2D Picture;
            internal Color32[] Pixels;
            internal float[] Cover;
            internal float[] Body;
            internal int PicW, PicH;
            internal float MadeTau = -1, MadeOn = -1, MadeChipW, MadeChipH, MadeTrayW;
            internal bool MadeLight;
        }

        private struct Recipe
        {
            internal Color Own;
            internal Color Near;
            internal float Colour;
            internal float Smoke;
            internal bool Main;
        }

        internal static Mark MarkOf(string english)
        {
            switch (english)
            {
                case "Unlimited":
                case "Infinite Charge":
                case "Infinite Battery":
                case "Infinite Battery (Mine)":
                case "Infinite Cart Storage":
                case "No Limit": return new Mark { Picture = Raster.Infinity, Tint = new Color(0.45f, 0.85f, 1f) };
                case "Fly": return new Mark { Picture = Raster.Wings, Tint = new Color(0.62f, 0.82f, 1f) };
                case "No Aggro Enemies": return new Mark { Picture = Raster.Calm, Tint = new Color(0.78f, 0.66f, 1f) };
                case "Personal Upgrades Cap":
                case "Individual Upgrades":
                case "Individual Variables": return new Mark { Picture = Raster.Person, Tint = new Color(0.6f, 0.9f, 0.55f) };
                case "Infinite Energy": return new Mark { Picture = Raster.Bolt, Tint = new Color(1f, 0.86f, 0.3f) };
                case "God Mode": return new Mark { Picture = Raster.Shield, Tint = new Color(1f, 0.82f, 0.4f) };
                case "One-Shot Enemies": return new Mark { Picture = Raster.Aim, Tint = new Color(1f, 0.5f, 0.45f) };
            }
            // No mark means Picture is null, and callers then fall back to Icons.
            return default;
        }

        internal static bool SeenWhole(Rect r)
        {
            Rect view = View;
            if (r.x < view.x || r.xMax > view.xMax || r.y < view.y || r.yMax > view.yMax) return false;
            // Inside a partly open card, a rect must also lie within the card's visible window.
            return !clipping || (r.x >= cardWindow.x && r.xMax <= cardWindow.xMax &&
                                 r.y >= cardWindow.y && r.yMax <= cardWindow.yMax);
        }

        internal static bool SeenAtAll(Rect r)
        {
            Rect view = View;
            if (r.xMax <= view.x || r.x >= view.xMax || r.yMax <= view.y || r.y >= view.yMax) return false;
            return !clipping || (r.xMax > cardWindow.x && r.x < cardWindow.xMax &&
                                 r.yMax > cardWindow.y && r.y < cardWindow.yMax);
        }

        // A card is kept under its sheet's name as well, since the same title can
        // appear elsewhere and each place holds its own set of springs.
        private static Leaf LeafOf(string key)
        {
            if (!sheet.Leaves.TryGetValue(key, out Leaf leaf))
            {
                leaf = new Leaf(sheetName, key);
                sheet.Leaves[key] = leaf;
            }
            return leaf;
        }

        internal static void BeginSheet(string name, float x, float y, float width, Vector2 screen = default)
        {
            Tidy();
            sheetName = name;
            if (!Sheets.TryGetValue(name, out sheet)) Sheets[name] = sheet = new Sheet();
            // The solo pass keeps the screen offset the normal pass set, which FollowCard uses to
            // turn the cursor into sheet coordinates.
            if (!solo) sheet.Screen = screen;
            Draw.Hidden = solo;
            sheetX = x;
            sheetY = y;
            sheetW = width;
            float gap = U(CardGap);
            // Makes as many columns as fit at least ColumnLeast wide with gaps between, from 1 to
            // 8. For example, at S = 1 and width 1300: (1300 + 12) / (634 + 12) ≈ 2.03, giving 2
            // columns of (1300 − 12) / 2 = 644.
            cols = Mathf.Clamp(Mathf.FloorToInt((width + gap) / (U(ColumnLeast) + gap)),
                1, ColBottom.Length);
            colW = (width - gap * (cols - 1)) / cols;
            // The solo pass only lays out again. It never lets go, rearranges, lifts or retargets.
            if (solo) return;

            // A card that was taken up and then turned away is given back.
            if (dragging != null && Active != dragId) LetGo();

            // A card that has let go keeps its targets for a few seconds.
            if (lifted != null && dragging == null && Motion.Now - liftedSince > 2f) lifted = null;
            // Arrange runs before lifting and retargeting, so both see this frame's order.
            // Retarget is skipped on a frame the order was rebuilt.
            bool saved = Arrange();
            // Lifting and retargeting happen at most once a frame, on repaint, and only in the
            // sheet the pinch began in.
            if (dragSheet == name && Event.current.type == EventType.Repaint)
            {
                // A card pinched and held long enough is taken up even without moving.
                if (dragging != null && !dragMoved && !Order.LayoutLocked &&
                    Motion.Now - pressedAt >= HoldToLift) Lift();

                // A card carried across is offered to another place each frame.
                if (Carrying && !saved) Retarget();
            }
            // Lay comes last, so this frame's places reflect any reorder above.
            Lay();
        }

        // The order is rebuilt when the column count or the era changes: a saved
        // layout wins, otherwise cards are dealt from their saved reading order.
        private static bool Arrange()
        {
            // The order is rebuilt when the column count changed, when Order's era moved on, or
            // when the order is empty but cards were drawn last frame.
            bool saved = sheet.Cols != cols || sheet.Era != Order.Era || (sheet.Order.Count == 0 && sheet.Last.Count > 0);
            if (saved)
            {
                // Cards glide to their new places only when there was an old order to glide from.
                // A first layout appears in place.
                bool glide = sheet.Order.Count > 0;
                sheet.Cols = cols;
                sheet.Era = Order.Era;
                sheet.Order.Clear();
                sheet.Column.Clear();

                if (Order.LaidOut(sheetName, cols, SavedCards, SavedColumns))
                {
                    for (int i = 0; i < SavedCards.Count; i++)
                    {
                        string key = SavedCards[i];
                        // Saved cards not on the page are skipped, a card listed twice keeps its
                        // first place, and saved columns are clamped into range.
                        if (!sheet.OnPage.Contains(key) || sheet.Column.ContainsKey(key)) continue;
                        sheet.Order.Add(key);
                        sheet.Column[key] = Mathf.Clamp(SavedColumns[i], 0, cols - 1);
                    }
                }
                else
                {
                    Order.Reading(sheetName, SavedCards);
                    foreach (string key in SavedCards)
                        if (sheet.OnPage.Contains(key) && !sheet.Order.Contains(key)) sheet.Order.Add(key);
                    // Cards drawn last frame but missing from the saved reading order go at the
                    // end, then everything is dealt fresh.
                    foreach (string key in sheet.Last)
                        if (!sheet.Order.Contains(key)) sheet.Order.Add(key);
                    Deal(sheet.Order);
                }
                sheet.Gliding = glide && sheet.Order.Count > 0;
            }

            // A card that has come back since last frame, with nowhere saved for it,
            // is put next to its group's cards rather than at the end of the page.
            foreach (string key in sheet.Last)
                if (!sheet.Column.ContainsKey(key)) LetIn(key);
            return saved;
        }

        private static void Deal(List<string> order)
        {
            // Tall is scratch shared with Lowest, so it is cleared before each use.
            Array.Clear(Tall, 0, Tall.Length);
            float gap = U(CardGap);

            // A card with a lane goes onto that column and nowhere else, once there
            // are at least three columns.
            bool foldToAll = cols >= 3;
            Lanes.Clear();
            if (foldToAll)
            {
                foreach (string key in order)
                {
                    int lane = LaneOf(key);
                    // A lane outside the current columns is ignored, and the card is dealt like
                    // any other.
                    if (lane < 0 || lane >= cols) continue;
                    Tall[lane] += FullHeight(key) + gap;
                    sheet.Column[key] = lane;
                    Lanes.Add(key);
                }
            }

            // Every other card takes the stretch of columns, as wide as it spans,
            // whose deepest column is shallowest.
            foreach (string key in order)
            {
                if (Lanes.Contains(key)) continue;
                int span = SpanOf(key);
                int start = 0;
                float best = float.MaxValue;
                for (int at = 0; at + span <= cols; at++)
                {
                    float height = 0;
                    for (int c = at; c < at + span; c++) height = Mathf.Max(height, Tall[c]);
                    // A stretch must be more than half a unit shallower to win, so ties and
                    // near-ties go to the leftmost stretch.
                    if (height >= best - 0.5f) continue;
                    best = height;
                    start = at;
                }
                // Every column under the card rises to the same bottom, so a wide card leaves no
                // hole beside it.
                for (int c = start; c < start + span; c++) Tall[c] = best + FullHeight(key) + gap;
                sheet.Column[key] = start;
            }

            // The lane cards hold the tops of their columns.
            if (Lanes.Count == 0) return;
            // Walking backward and inserting at 0 moves the lane cards to the front while keeping
            // their order among themselves.
            for (int i = Lanes.Count - 1; i >= 0; i--)
            {
                order.Remove(Lanes[i]);
                order.Insert(0, Lanes[i]);
            }
        }

        // A card has no place in the current order. Its saved order is followed to
        // find what to sit before, and without a saved column the column with the
        // least on it wins for the card's width.
        private static void LetIn(string card)
        {
            // A card with no saved trace at all goes at the end.
            int position = sheet.Order.Count;
            int column = -1;
            if (Order.LaidOut(sheetName, cols, SavedCards, SavedColumns))
            {
                int found = SavedCards.IndexOf(card);
                if (found >= 0)
                {
                    position = Before(SavedCards, found);
                    column = Mathf.Clamp(SavedColumns[found], 0, cols - 1);
                }
            }
            if (column < 0)
            {
                Order.Reading(sheetName, SavedCards);
                int found = SavedCards.IndexOf(card);
                if (found >= 0) position = Before(SavedCards, found);
                // Unlike Deal, Lowest measures with the heights cards show now, not their open
                // heights.
                column = Lowest(SpanOf(card));
            }
            sheet.Order.Insert(position, card);
            sheet.Column[card] = column;
        }

        // The place the next saved card stands, or the end of the page.
        private static int Before(List<string> list, int i)
        {
            for (int n = i + 1; n < list.Count; n++)
            {
                int most = sheet.Order.IndexOf(list[n]);
                if (most >= 0) return most;
            }
            return sheet.Order.Count;
        }

        // The left column with the least on it, for laying a card when one is not known.
        private static int Lowest(int span)
        {
            Array.Clear(Tall, 0, Tall.Length);
            float gap = U(CardGap);
            foreach (string key in sheet.Order)
            {
                if (!sheet.OnPage.Contains(key)) continue;
                int span2 = SpanOf(key);
                // The start column is clamped, so a card whose span no longer fits from its saved
                // column is pulled left.
                int start = Mathf.Clamp(ColumnOf(key), 0, cols - span2);
                float at = 0;
                for (int c = start; c < start + span2; c++) at = Mathf.Max(at, Tall[c]);
                for (int c = start; c < start + span2; c++) Tall[c] = at + ShownHeight(key) + gap;
            }
            int best = 0;
            float height = float.MaxValue;
            for (int at = 0; at + span <= cols; at++)
            {
                float left = 0;
                for (int c = at; c < at + span; c++) left = Mathf.Max(left, Tall[c]);
                if (left >= height - 0.5f) continue;
                height = left;
                best = at;
            }
            return best;
        }

        // Lays the whole order out before it is drawn, so a gesture can move a card
        // without waiting for a paint.
        private static void Lay()
        {
            // Every column starts again from the top. The order decides stacking, and each card
            // goes under whatever is already in its columns.
            for (int i = 0; i < ColBottom.Length; i++) ColBottom[i] = 0;
            sheet.Place.Clear();
            foreach (string key in sheet.Order)
            {
                if (!sheet.OnPage.Contains(key)) continue;
                sheet.Place[key] = PlaceCard(SpanOf(key), ShownHeight(key), ColumnOf(key));
            }
        }

        // The height a card takes when open: what it last measured, or what it
        // was last shown at, at least a default.
        private static float FullHeight(string card)
        {
            if (sheet.Real.TryGetValue(card, out float real)) return real;
            // A card never measured open counts as at least 120 units when dealing.
            return sheet.Height.TryGetValue(card, out float asked) ? Mathf.Max(asked, U(120)) : U(120);
        }

        // How tall a card stands where the layout currently puts it: the height it
        // last settled into, or a default.
        private static float ShownHeight(string card)
        {
            return sheet.Height.TryGetValue(card, out float height) ? height : U(60);
        }

        /// <summary>
        /// A span is clamped into 1..cols, so a card spanning 3 on a 2-column page takes both
        /// columns.
        /// </summary>
        private static int SpanOf(string card) =>
            sheet.Span.TryGetValue(card, out int span) ? Mathf.Clamp(span, 1, cols) : 1;

        private static int ColumnOf(string card) => sheet.Column.TryGetValue(card, out int col) ? col : -1;
        private static int LaneOf(string card) => sheet.Lane.TryGetValue(card, out int lane) ? lane : -1;

        // The bottom of the deepest column, for how tall the scroll is to be.
        internal static float EndSheet()
        {
            Tidy();
            if (!solo)
            {
                sheet.Last.Clear();
                sheet.Last.AddRange(sheet.Drawn);
                sheet.OnPage.Clear();
                foreach (string key in sheet.Drawn) sheet.OnPage.Add(key);
                // Gliding stops only on a repaint with nothing of this sheet carried and every
                // drawn card at rest, so a move is never cut short.
                if (sheet.Gliding && Event.current.type == EventType.Repaint
                    && !(Carrying && dragSheet == sheetName) && AllRest())
                    sheet.Gliding = false;
            }
            float end = sheetY;
            foreach (string key in sheet.Last)
                if (sheet.Place.TryGetValue(key, out Rect r) && sheet.Height.TryGetValue(key, out float height))
                    end = Mathf.Max(end, sheetY + r.y + height);
            if (!solo) SheetBottom = end;
            Draw.Hidden = false;
            // Drawn is emptied for the next frame. OnPage and Last keep what this frame drew, for
            // the next Arrange and Lay.
            if (!solo) sheet.Drawn.Clear();
            return end;
        }

        private static bool AllRest()
        {
            foreach (string key in sheet.Drawn)
            {
                Leaf leaf = LeafOf(key);
                // The carried card follows the cursor and never rests, so it is left out here and
                // does not keep the sheet gliding.
                if (lifted == leaf.Full && Carrying) continue;
                if (!Rests(Motion.Peek(leaf.AcrossName)) || !Rests(Motion.Peek(leaf.DownName))) return false;
            }
            return true;
        }

        /// <summary>
        /// "At rest" means within half a unit of its goal and slower than U(20). A spring that does
        /// not exist counts as at rest.
        /// </summary>
        private static bool Rests(Bounce b) => b == null ||
            (Mathf.Abs(b.Value - b.Goal) < 0.5f && Mathf.Abs(b.Speed) < U(20));

        internal static void Calm()
        {
            clipping = false;
            OnLight = false;
            Draw.Hidden = false;
        }

        private static void Tidy()
        {
            // A clip left open by a partly open card is closed here, since every BeginClip needs
            // its EndClip before anything else is drawn.
            if (clipping)
            {
                GUI.EndClip();
                clipping = false;
            }
            OnLight = false;
            Draw.Hidden = solo;
        }

        private static Rect PlaceCard(int span, float height, int column)
        {
            span = Mathf.Clamp(span, 1, cols);
            int start = 0;
            float top = float.MaxValue;
            if (column >= 0)
            {
                // A known column is kept, pulled left just far enough for the span to fit.
                start = Mathf.Clamp(column, 0, cols - span);
                top = 0f;
                for (int c = start; c < start + span; c++) top = Mathf.Max(top, ColBottom[c]);
            }
            else
            {
                for (int at = 0; at + span <= cols; at++)
                {
                    float low = 0f;
                    for (int c = at; c < at + span; c++) low = Mathf.Max(low, ColBottom[c]);
                    // Uses the same half-unit tolerance as Deal, so ties go left.
                    if (low < top - 0.5f)
                    {
                        top = low;
                        start = at;
                    }
                }
            }
            // A spanning card covers its columns and the gaps between them, but is never wider
            // than the sheet.
            float width = span == 1 ? colW : Mathf.Min(sheetW, colW * span + U(CardGap) * (span - 1));
            for (int c = start; c < start + span; c++) ColBottom[c] = top + height + U(CardGap);
            return new Rect(start * (colW + U(CardGap)), top, width, height);
        }

        private static float Openness(Leaf leaf, bool folded)
        {
            // The spring can overshoot, so its value is clamped and the shown height never passes
            // the card's real height.
            Bounce open = Motion.Spring(leaf.Open, folded ? 0f : 1f);
            open.Tension = 190f;
            open.Friction = 28f;
            open.Goal = folded ? 0f : 1f;
            return Mathf.Clamp01(open.Value);
        }

        internal static bool Card(string key, string title, int span = 1, int lane = -1)
        {
            Icon icon = Icons.For(title);
            title = Tr.T(title);
            if (Indexing)
            {
                Search.Card = title;
                Search.CardKey = key;
                Search.Group = null;
                X = 0f;
                Y = 0f;
                W = U(300);
                return true;
            }
            Tidy();
            if (!solo)
            {
                sheet.Drawn.Add(key);
                sheet.Span[key] = span;
                sheet.Lane[key] = lane;
            }
            // A card not laid out yet is placed with a 60-unit guess until it measures itself in
            // End.
            if (!sheet.Place.TryGetValue(key, out Rect place))
            {
                place = PlaceCard(span, U(60), ColumnOf(key));
                sheet.Place[key] = place;
            }
            Leaf leaf = LeafOf(key);
            // mine means this card is the one lately lifted in this sheet. carried means it is
            // still being dragged. pressed means it is held but not yet lifted.
            bool mine = lifted != null && lifted == leaf.Full && liftedSheet == sheetName;
            bool carried = mine && Carrying && dragging == leaf.Full;
            bool pressed = !mine && dragging == leaf.Full;
            Glide(leaf, place.position, mine, carried, out Bounce across, out Bounce down);
            float swell = Swell(leaf, carried ? 1.03f : pressed ? Pressed : 1f, carried || pressed);
            if (mine && !carried && !solo)
            {
                // The lifted state ends once the card has settled home with its swell back to 1,
                // or after 2 seconds at the latest.
                if (Rests(across) && Rests(down) && Mathf.Abs(swell - 1f) < 0.002f || Motion.Now - liftedSince > 2f)
                {
                    lifted = null;
                    mine = false;
                }
            }
            Vector2 puff = new Vector2(swell, swell);
            if (mine) Stretch(across, down, ref puff);
            // raised goes from 0 to 1 as the swell goes from 1 to 1 + Rise; at a swell of 1.015 it
            // is 0.5.
            float raised = Mathf.Clamp01((swell - 1f) / Mathf.Max(0.005f, Rise));
            place.x = sheetX + across.Value;
            place.y = sheetY + down.Value;
            // The lifted card is hidden in the normal pass and drawn only in the solo pass, so it
            // paints over every other card.
            Draw.Hidden = solo ? !mine : mine;
            OnLight = Palette.Paper >= 0.5f;
            cardName = key;
            cardTop = place.y;
            bool folded = Order.Folded(leaf.Full);
            float arrow = Ink.Line(U(15), true);
            Rect band = new Rect(place.x, place.y, place.width, arrow + U(20));
            if (!sheet.Height.TryGetValue(key, out float height)) height = place.height;
            if (!sheet.Real.TryGetValue(key, out float real)) real = Mathf.Max(height, band.height);
            float open = Openness(leaf, folded);
            // Within 0.002 of either end, the card is drawn as settled, so spring jitter does not
            // keep a clip open.
            bool shut = folded && open < 0.002f;
            bool whole = !folded && open > 0.998f;
            // While moving, the shown height runs from the title band alone at open 0 to band plus
            // body at open 1.
            float shown = band.height + Mathf.Max(0f, real - band.height) * open;
            Rect back = new Rect(place.x, place.y, place.width, shut ? band.height : whole ? Mathf.Max(height, band.height) : shown);
            Rect drawn = back;
            if (Mathf.Abs(puff.x - 1f) > 0.0001f || Mathf.Abs(puff.y - 1f) > 0.0001f)
            {
                float w = back.width * puff.x;
                float h = back.height * puff.y;
                drawn = new Rect(back.center.x - w * 0.5f, back.center.y - h * 0.5f, w, h);
            }
            Draw.Layer layer = Draw.Now;
            Draw.Now = Draw.Layer.Cards;
            CardGlass(drawn, raised);
            bool over = Over(band);
            TitleShell(band, over);
            Draw.Fill(new Rect(band.x + U(14), band.center.y - U(8), U(4), U(16)), Palette.B, U(2));
            Draw.Now = layer;
            Rect words = new Rect(place.x + U(26), band.y, place.width - U(40), band.height);
            Label(words, title, icon, Color.white, U(15), true, true);
            float turn = Motion.Ease(leaf.Turn, folded ? -90f : 0f, 0.18f);
            Rect arrowAt = new Rect(words.xMax - arrow, band.center.y - arrow * 0.5f, arrow, arrow);
            if (Draw.Painting)
            {
                Matrix4x4 matrix = GUI.matrix;
                // The arrow turns about its own centre, and the matrix is put back right after so
                // nothing else is rotated.
                if (Mathf.Abs(turn) > 0.01f) GUIUtility.RotateAroundPivot(turn, arrowAt.center);
                Draw.Flat(arrowAt, Raster.Arrow, Mist(new Color(1f, 1f, 1f, over ? 0.85f : 0.55f)));
                GUI.matrix = matrix;
            }
            Search.Mark(title, back);
            TitleInput(leaf, key, band, new Vector2(across.Value, down.Value));
            X = place.x + U(16);
            W = place.width - U(32);
            Y = band.yMax + U(4);
            ResetCursor();
            cardBand = band.height;
            cardOpen = open;
            cardMoving = !whole;
            // A shut card keeps only its band as its height and returns false, so its body is
            // skipped.
            if (shut)
            {
                if (!solo) sheet.Height[key] = band.height;
                Tidy();
                return false;
            }
            // A card between shut and open clips its body to the part showing, so rows below the
            // fold do not spill over the cards beneath. Tidy closes the clip.
            if (!whole)
            {
                Rect window = new Rect(back.x, band.yMax, back.width, Mathf.Max(0f, shown - band.height));
                GUI.BeginClip(window, -window.position, Vector2.zero, false);
                clipping = true;
                cardWindow = window;
            }
            return true;
        }

        private static void Glide(Leaf leaf, Vector2 target, bool mine, bool carried, out Bounce across, out Bounce down)
        {
            across = Motion.Spring(leaf.AcrossName, target.x);
            down = Motion.Spring(leaf.DownName, target.y);
            if (carried)
            {
                // The carried card aims at the cursor less the grab offset, so the point pinched
                // stays under the cursor.
                Vector2 at = holdView - new Vector2(sheetX, sheetY) - grab;
                across.Tension = down.Tension = FollowTension;
                across.Friction = down.Friction = FollowFriction;
                across.Goal = at.x;
                down.Goal = at.y;
                return;
            }
            across.Tension = down.Tension = GlideTension;
            across.Friction = down.Friction = GlideFriction;
            across.Goal = target.x;
            down.Goal = target.y;
            // A card that is not lifted, on a sheet that is not gliding, jumps straight to its
            // place with no speed left over, so ordinary relayout shows no motion.
            if (mine || sheet.Gliding) return;
            across.Value = target.x;
            across.Speed = 0f;
            down.Value = target.y;
            down.Speed = 0f;
        }

        private static float Swell(Leaf leaf, float goal, bool busy)
        {
            // A swell spring is created only while the card is pressed or carried. Otherwise an
            // existing spring is left to settle, and none is made.
            Bounce swell = busy ? Motion.Spring(leaf.SwellName, 1f) : Motion.Peek(leaf.SwellName);
            if (swell == null) return 1f;
            swell.Tension = SwellTension;
            swell.Friction = SwellFriction;
            swell.Goal = goal;
            return swell.Value;
        }

        private static void Stretch(Bounce across, Bounce down, ref Vector2 puff)
        {
            float sideways = across.Speed;
            float upways = down.Speed;
            float speed = Mathf.Sqrt(sideways * sideways + upways * upways);
            if (speed <= U(1)) return;
            // The stretch grows with speed up to SwellSize: at S = 1, a speed of 180 gives 0.02.
            // The card lengthens along its motion and narrows by half as much across it.
            float amount = Mathf.Min(SwellSize, speed / (9000f * Mathf.Max(0.01f, S)));
            float along = Mathf.Abs(sideways) / speed;
            float up = Mathf.Abs(upways) / speed;
            puff.x *= 1f + amount * along - amount * 0.5f * up;
            puff.y *= 1f + amount * up - amount * 0.5f * along;
        }

        private static void CardGlass(Rect back, float raised)
        {
            if (!Draw.Painting) return;
            float light = Mathf.Clamp01(Palette.Paper);
            float dark = 1f - light;
            float corner = U(20);
            float hair = Mathf.Max(1f, U(1));
            float spread = 24f + U(16) * raised;
            float pad = Mathf.Max(0f, 97f - (back.height + spread * 2f)) * 0.5f;
            Draw.Shadow(back, spread + pad, U(Mathf.Lerp(10f, 22f, raised)), Mathf.Lerp(0.3f, Mathf.Lerp(0.45f, 0.4f, light), raised));
            if (dark > 0.001f) Draw.Image(back, Raster.CardDark, new Color(1f, 1f, 1f, dark), corner);
            if (light > 0.001f) Draw.Image(back, Raster.CardLight, new Color(1f, 1f, 1f, light), corner);
            if (raised > 0.001f) Draw.Fill(back, new Color(1f, 1f, 1f, 0.1f * raised * dark), corner);
            float rest = 1f - raised;
            if (rest > 0.001f)
            {
                float footTall = Mathf.Min(back.height, U(44));
                Rect foot = new Rect(back.x, back.yMax - footTall, back.width, footTall);
                Vector4 corners = new Vector4(0f, 0f, corner, corner);
                if (dark > 0.001f) Draw.ImageCorners(foot, Raster.FootDark, new Color(1f, 1f, 1f, dark * rest), corners);
                if (light > 0.001f) Draw.ImageCorners(foot, Raster.FootLight, new Color(1f, 1f, 1f, light * rest), corners);
            }
            Draw.Line(back, new Color(1f, 1f, 1f, Mathf.Lerp(0.7f, 0.8f, raised) * dark), new Vector4(0f, hair * 1.5f, 0f, 0f), corner);
            Draw.Line(back, new Color(1f, 1f, 1f, 0.75f * light), new Vector4(0f, hair * 2f, 0f, 0f), corner);
            Draw.Line(back, new Color(1f, 1f, 1f, Mathf.Lerp(0.18f, 0.3f, raised) * dark), hair, corner);
            Draw.Line(back, new Color(1f, 1f, 1f, Mathf.Lerp(0.35f, 0.45f, raised) * light), hair * 1.5f, corner);
        }

        private static void TitleShell(Rect band, bool over)
        {
            if (!Draw.Painting) return;
            Rect shell = new Rect(band.x + U(6), band.y + U(5), band.width - U(12), band.height - U(10));
            float round = shell.height * 0.5f;
            Draw.Fill(shell, Mist(new Color(1f, 1f, 1f, over ? 0.1f : 0.06f)), round);
            Draw.Shine(shell, 0.55f, new Color(1f, 1f, 1f, OnLight ? 0.3f : over ? 0.16f : 0.12f), round);
            Draw.Line(shell, Mist(new Color(1f, 1f, 1f, over ? 0.3f : 0.2f)), Mathf.Max(1f, U(1)), round);
        }

        private static void ResetCursor()
        {
            rowAbove = false;
            flowing = false;
            gridding = false;
            columning = false;
            FullWidth = false;
            Compact = false;
            evenCols = 0;
            flowNumber = 0;
            OneCell = false;
        }

        internal static bool Bare(string key, string title)
        {
            if (Indexing)
            {
                Search.Card = Tr.T(title);
                Search.CardKey = key;
                Search.Group = null;
                X = 0f;
                Y = 0f;
                W = U(600);
                return true;
            }
            Tidy();
            if (!solo)
            {
                sheet.Drawn.Add(key);
                // A bare card spans every column, so it always takes the full width.
                sheet.Span[key] = ColBottom.Length;
                sheet.Lane[key] = -1;
            }
            if (!sheet.Place.TryGetValue(key, out Rect place)) place = PlaceCard(ColBottom.Length, U(60), ColumnOf(key));
            place = new Rect(0f, place.y, sheetW, place.height);
            sheet.Place[key] = place;
            Glide(LeafOf(key), place.position, false, false, out Bounce across, out Bounce down);
            place.x = sheetX + across.Value;
            place.y = sheetY + down.Value;
            cardName = key;
            cardTop = place.y;
            X = place.x + U(4);
            W = place.width - U(8);
            Y = place.y;
            ResetCursor();
            cardBand = 0f;
            cardOpen = 1f;
            cardMoving = false;
            return true;
        }

        internal static void End()
        {
            if (Indexing) return;
            EndColumns();
            FullWidth = false;
            EndFlow();
            EndChecks();
            Compact = false;
            Y += U(7);
            float real = Y - cardTop;
            if (!solo)
            {
                sheet.Real[cardName] = real;
                // While a card opens or closes, the stored height is what shows at this openness,
                // so cards below follow the animation. Real keeps the full body height.
                sheet.Height[cardName] = cardMoving ? cardBand + Mathf.Max(0f, real - cardBand) * cardOpen : real;
            }
            cardMoving = false;
            Tidy();
        }

        internal static bool CardHeld => dragging != null;
        private static bool Carrying => dragging != null && dragMoved;

        // Whether a lifted card of this sheet still has to be drawn on its own, above the others.
        internal static bool NeedsSolo() => !solo && lifted != null && liftedSheet == sheetName &&
                                            Event.current.type == EventType.Repaint;

        internal static void BeginSolo(float x, float y, float width)
        {
            solo = true;
            // Reuses the name of the sheet last begun, so the solo pass must come after that
            // sheet's EndSheet.
            BeginSheet(sheetName, x, y, width);
        }

        internal static void EndSolo()
        {
            EndSheet();
            solo = false;
            Draw.Hidden = false;
        }

        // While the panel's own pinch is being carried, a grab past its zone scrolls
        // it, by an amount that grows with how far past the zone the cursor is.
        internal static float CardScroll(string name, float scroll, float most, float height)
        {
            if (!Carrying || dragSheet != name || Event.current.type != EventType.Repaint ||
                height < U(60)) return scroll;
            float zone = U(50);
            // Frame time is capped at 50 ms, so a hitch does not fling the scroll.
            float seconds = Time.unscaledDeltaTime > 0.05f ? 0.05f : Time.unscaledDeltaTime;
            float point = holdView.y;
            // The scroll speed is the depth into the 50-unit edge zone times 12 per second,
            // counting at most one zone past the edge. At 10 units from the top, that is 40 × 12 =
            // 480 a second; the most is 100 × 12 at S = 1.
            if (point < zone) scroll -= (zone - Mathf.Max(point, -zone)) * CardGap * seconds;
            else if (point > height - zone) scroll += (Mathf.Min(point, height + zone) - (height - zone)) * CardGap * seconds;
            return Mathf.Clamp(scroll, 0, Mathf.Max(0, most));
        }

        internal static void FollowCard(Vector2 screen)
        {
            if (dragging == null || !Sheets.TryGetValue(dragSheet, out Sheet other)) return;
            MoveHeld(screen - other.Screen);
        }

        private static void MoveHeld(Vector2 m)
        {
            holdView = m;
            // A pinch that moves more than 8 units lifts the card. Nothing lifts while Order locks
            // the layout.
            if (!dragMoved && !Order.LayoutLocked && (m - dragFrom).magnitude > U(8)) Lift();
        }

        private static void Lift()
        {
            dragMoved = true;
            orderMoved = false;
            Unfocus();    // A pinch given to a card steals the focus from a text box.
            lifted = dragging;
            liftedSheet = dragSheet;
        }

        // The title is the handle: a pinch on it takes up the whole card, and a
        // click without a drag folds or unfolds it.
        private static void TitleInput(Leaf leaf, string key, Rect hit, Vector2 at)
        {
            if (solo) return;
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && dragging == null && Over(hit))
            {
                dragging = leaf.Full;
                dragId = leaf.Title;
                dragSheet = sheetName;
                dragKey = key;
                Active = dragId;
                dragFrom = e.mousePosition;
                holdView = e.mousePosition;
                // The grab is measured against the card's current drawn spot, so a card caught
                // mid-glide does not jump.
                grab = e.mousePosition - new Vector2(sheetX, sheetY) - at;
                pressedAt = Motion.Now;
                dragMoved = false;
                // With the layout locked, a card can never be carried, so its fold flips at once
                // on press. Marking it here stops the release from flipping it back.
                foldedAtPress = Order.LayoutLocked ? leaf.Full : null;
                if (foldedAtPress != null) Order.Fold(leaf.Full, !Order.Folded(leaf.Full));
                e.Use();
                return;
            }
            if (dragging != leaf.Full) return;
            if (e.type == EventType.MouseDrag) { MoveHeld(e.mousePosition); e.Use(); return; }
            if (e.rawType == EventType.MouseUp) { ReleaseCard(); e.Use(); }
        }

        internal static void ReleaseCard()
        {
            if (dragging == null) return;
            // The button went up, wherever that happens: on the title, off it, or
            // inside a held widget.
            if (!dragMoved && foldedAtPress != dragging) Order.Fold(dragging, !Order.Folded(dragging));
            LetGo();
        }

        private static void LetGo()
        {
            if (dragging == null) return;
            if (dragMoved)
            {
                liftedSince = Motion.Now;
                if (Sheets.TryGetValue(dragSheet, out Sheet s))
                {
                    s.Gliding = true;
                    // The order is saved only when the drag actually changed it, so lifting and
                    // dropping in place writes nothing.
                    if (orderMoved) Save(dragSheet, s);
                }
            }
            // Active is cleared only if it still belongs to this pinch.
            if (Active == dragId) Active = null;
            dragging = dragId = dragSheet = dragKey = foldedAtPress = null;
            dragMoved = orderMoved = false;
        }

        // One frame of the order changing under a held card: where the cursor is,
        // and where among the other cards it falls, in its own sheet.
        private static void Retarget()
        {
            if (!sheet.Height.TryGetValue(dragKey, out float height) ||
                !sheet.Column.TryGetValue(dragKey, out int held)) return;
            Vector2 at = holdView - new Vector2(sheetX, sheetY) - grab;

            // The column the card's left edge is closest to, once it has moved well
            // away from its own.
            int span = SpanOf(dragKey);
            float colStep = colW + U(CardGap);
            int column = Mathf.Clamp(held, 0, cols - span);
            int snapped = Mathf.Clamp(Mathf.FloorToInt(at.x / colStep + 0.5f), 0, cols - span);
            // Moving to a new column needs the card's left edge more than 0.6 of a column step
            // from its own column, so it does not flick back and forth at the midpoint.
            if (snapped != column && Mathf.Abs(at.x - column * colStep) > 0.6f * colStep) column = snapped;

            // Where among the other cards the card lands: before the first card in
            // its columns whose middle lies below the middle of the card.
            float mid = at.y + height * 0.5f;
            Without.Clear();
            foreach (string key in sheet.Order) if (key != dragKey) Without.Add(key);
            int at2 = Without.Count;
            for (int i = 0; i < Without.Count; i++)
            {
                if (!sheet.Place.TryGetValue(Without[i], out Rect r)) continue;
                int span2 = SpanOf(Without[i]);
                int column2 = Mathf.Clamp(ColumnOf(Without[i]), 0, cols - span2);
                if (column2 + span2 - 1 < column || column2 > column + span - 1) continue;
                // Only cards sharing a column with the held card are compared. The first whose
                // middle lies below the held card's middle is the one it goes before.
                if (r.y + r.height * 0.5f <= mid) continue;
                at2 = i;
                break;
            }
            Without.Insert(at2, dragKey);
            // When the order and column come out the same, nothing is written, so a still cursor
            // does not restart the glide.
            bool changed = column != held || Without.Count != sheet.Order.Count;
            for (int i = 0; !changed && i < Without.Count; i++) changed = Without[i] != sheet.Order[i];
            if (!changed) return;

            sheet.Column[dragKey] = column;
            sheet.Order.Clear();
            sheet.Order.AddRange(Without);
            sheet.Gliding = true;
            orderMoved = true;
        }

        // The order as it now reads down the page and across it, so the next pack
        // lays it out the same way rather than reading it back apart again.
        private static void Save(string name, Sheet s)
        {
            List<string> down = new List<string>(s.Place.Count);
            foreach (string key in s.Order)
            {
                if (!s.Place.TryGetValue(key, out Rect r)) continue;
                int i = down.Count;
                while (i > 0)
                {
                    Rect above = s.Place[down[i - 1]];
                    // Sorting by top, then by left for equal tops, gives the reading order: down
                    // the page, then across.
                    if (above.y < r.y || (above.y == r.y && above.x <= r.x)) break;
                    i--;
                }
                down.Insert(i, key);
            }
            Order.Keep(name, s.Cols, s.Order, s.Column, down);
        }

        internal static float U(float v) => v * S;

        internal static string Named(string head, string key)
        {
            // A null key joins as the empty string, so every null shares one entry.
            return Kept(Fronted, head, key ?? "", true);
        }

        internal static string NamedEnd(string key, string tail)
        {
            return Kept(Backed, tail, key ?? "", false);
        }

        private static string Kept(Dictionary<string, Dictionary<string, string>> all, string part, string key, bool front)
        {
            if (!all.TryGetValue(part, out Dictionary<string, string> byKey))
            {
                byKey = new Dictionary<string, string>();
                all[part] = byKey;
            }
            if (byKey.TryGetValue(key, out string joined)) return joined;
            // Past 4096 keys under one part, the whole set for that part is dropped and refilled.
            if (byKey.Count > 4096) byKey.Clear();
            joined = front ? part + key : key + part;
            byKey[key] = joined;
            return joined;
        }

        internal static string Numbered(string key, char mark, int number)
        {
            key = key ?? "";
            // Negative numbers are joined fresh each time and never cached.
            if (number < 0) return key + mark + number;
            var all = mark == '#' ? Counted : Lined;
            if (!all.TryGetValue(key, out string[] parts) || parts.Length <= number)
            {
                if (all.Count > 4096) all.Clear();
                // The array grows to eight past the number asked, so counting up does not regrow
                // on every step. For example, asking "a", '#', 3 builds an array of 11 and caches
                // "a#3".
                var grown = new string[Mathf.Max(8, number + 8)];
                if (parts != null) Array.Copy(parts, grown, parts.Length);
                parts = grown;
                all[key] = parts;
            }
            return parts[number] ?? (parts[number] = key + mark + number);
        }

        private static string ValueText(float v)
        {
            if (!ValueTexts.TryGetValue(v, out string text))
            {
                if (ValueTexts.Count > 2048) ValueTexts.Clear();
                // Shows at most two decimals and drops trailing zeros: 2.456 shows as 2.46 and 3
                // as 3, in the current culture.
                text = v.ToString("0.##");
                ValueTexts[v] = text;
            }
            return text;
        }

        private static string WholeText(int v)
        {
            if (!WholeTexts.TryGetValue(v, out string text))
            {
                if (WholeTexts.Count > 2048) WholeTexts.Clear();
                text = v.ToString();
                WholeTexts[v] = text;
            }
            return text;
        }

        private static Func<float, string> ShowWhole(Func<int, string> show)
        {
            if (show == null) return WholeShow;
            if (!WholeShows.TryGetValue(show, out Func<float, string> byNumber))
            {
                if (WholeShows.Count > 512) WholeShows.Clear();
                // One wrapper is kept per caller's delegate, so passing the same delegate each
                // frame reuses it.
                byNumber = v => show(Mathf.RoundToInt(v));
                WholeShows[show] = byNumber;
            }
            return byNumber;
        }

        internal static bool Over(Rect r)
        {
            // Nothing counts as hovered while a card is carried.
            if (Carrying) return false;
            Vector2 mouse = Event.current.mousePosition;
            // The cursor must also be inside View, so controls scrolled out of the panel cannot be
            // hovered.
            return r.Contains(mouse) && View.Contains(mouse);
        }

        internal static bool Hit(string key, Rect r)
        {
            if (Indexing || Locked) return false;
            Event e = Event.current;
            bool over = Over(r);
            if (e.type == EventType.MouseDown && e.button == 0 && over)
            {
                // A press only claims the control; the click counts on release.
                Active = key;
                pressAt = e.mousePosition;
                Motion.Mark(Named("down:", key));
                Glaze.Ripple(key, pressAt - r.position, r.size);
                e.Use();
                return false;
            }
            // The release is read from rawType, and clears Active wherever it happens. It counts
            // as a click only if the cursor is still over the control.
            if (e.rawType == EventType.MouseUp && e.button == 0 && Active == key)
            {
                Active = null;
                e.Use();
                return over;
            }
            return false;
        }

        internal static bool Held(string key) => Active == key;

        private static Color Dimmed(Color c)
        {
            // Locked controls show at 40% alpha, and fadeAll multiplies on top while a tray's subs
            // fade in.
            if (Locked) c.a *= 0.4f;
            if (fadeAll < 1f) c.a *= fadeAll;
            return c;
        }

        internal static void Gap(float px)
        {
            Y += U(px);
            rowAbove = false;
        }

        internal static void Columns(int count, float gap = 12f)
        {
            EndFlow();
            EndChecks();
            columning = true;
            colIndex = 0;
            colTop = Y;
            colLow = Y;
            colBaseX = X;
            colBaseW = W;
            colGap = U(gap);
            // Each column gets an equal share of the width less the gaps; a count below 1 is
            // treated as 1.
            colEach = (W - colGap * (count - 1)) / Mathf.Max(1, count);
            W = colEach;
        }

        internal static void NextColumn()
        {
            if (!columning) return;
            EndFlow();
            EndChecks();
            // The lowest bottom is tracked so EndColumns resumes under the tallest column.
            colLow = Mathf.Max(colLow, Y);
            colIndex++;
            X = colBaseX + colIndex * (colEach + colGap);
            W = colEach;
            Y = colTop;
        }

        internal static void EndColumns()
        {
            if (!columning) return;
            EndFlow();
            EndChecks();
            columning = false;
            colLow = Mathf.Max(colLow, Y);
            X = colBaseX;
            W = colBaseW;
            Y = colLow + U(4);
            rowAbove = false;
        }

        internal static Rect Take(float height)
        {
            Rect r = new Rect(X, Y, W, height);
            Y += height;
            rowAbove = false;
            return r;
        }

        internal static void Flow(bool centre = false)
        {
            flowing = true;
            centring = centre;
            evenCols = 0;
            flowX = X;
            flowY = Y + U(5);
            flowRow = 0f;
            rowAbove = false;
            flowNumber++;
            flowName = Numbered(cardName, '#', flowNumber);
            RowTall.TryGetValue(flowName, out flowTall);
            flowLine = 0;
            rowRight = X;
            rowShift = ShiftFor(0);
            cellAt = 0;
            // A flow lays controls on a cell grid unless it centres, is compact, or was found
            // before to hold a control that is not a cell item.
            cellFlow = !centre && !Compact && !MixedFlows.Contains(flowName);
            if (cellFlow)
            {
                float gap = U(7);
                // Fits as many OneButton-wide cells as it can, then stretches them to share the
                // width. For example, at S = 1 and W 620: 627 / 157 ≈ 3.99, giving 3 cells of (620
                // − 14) / 3 = 202.
                cellCols = Mathf.Max(1, Mathf.FloorToInt((W + gap) / (OneButton + gap)));
                cellW = (W - gap * (cellCols - 1)) / cellCols;
            }
        }

        private static Rect CellSlot(float w, float h)
        {
            float gap = U(7);
            // A control spans as many cells as its width needs, clamped to the row. Half a unit of
            // slack keeps an exact fit from rounding up.
            int span = Mathf.Clamp(Mathf.CeilToInt((w - 0.5f + gap) / (cellW + gap)), 1, cellCols);
            // A control that does not fit in what is left of the row starts a new row.
            if (cellAt > 0 && cellAt + span > cellCols)
            {
                KeepRow();
                flowY += flowRow + gap;
                flowRow = 0f;
                flowLine++;
                cellAt = 0;
            }
            float x = X + cellAt * (cellW + gap);
            float width = span * cellW + (span - 1) * gap;
            cellAt += span;
            flowX = X + cellAt * (cellW + gap);
            rowRight = Mathf.Max(rowRight, flowX - gap);
            flowRow = Mathf.Max(flowRow, h);
            return new Rect(x, flowY + Middle(h), width, h);
        }

        internal static void EndFlow()
        {
            if (!flowing) return;
            KeepRow();
            flowing = false;
            evenCols = 0;
            Y = flowY + flowRow + U(3);
        }

        private static float ShiftFor(int line)
        {
            if (!centring) return 0f;
            if (!RowWidths.TryGetValue(Numbered(flowName, '.', line), out float width)) return 0f;
            // Centring uses the line's width from last frame, so a new or changed row is
            // off-centre for one frame.
            return Mathf.Max(0f, (W - width) * 0.5f);
        }

        private static void KeepRow()
        {
            // Row measurements are kept only on repaint, and read back next frame by Middle and
            // ShiftFor.
            if (!Draw.Painting) return;
            if (flowTall == null)
            {
                if (RowTall.Count > 2000) RowTall.Clear();
                flowTall = new float[8];
                RowTall[flowName] = flowTall;
            }
            // Only the first eight lines of a flow keep their heights; later lines are not centred
            // vertically.
            if (flowLine < flowTall.Length) flowTall[flowLine] = flowRow;
            if (!centring) return;
            RowWidths[Numbered(flowName, '.', flowLine)] = rowRight - X;
            // Past 4000 entries, every row width is forgotten at once.
            if (RowWidths.Count > 4000) RowWidths.Clear();
        }

        private static float Middle(float h)
        {
            if (flowTall == null || flowLine >= flowTall.Length) return 0f;
            // Centres a control in its line using that line's height from last frame. Before any
            // measurement, the offset is 0.
            return Mathf.Max(0f, (flowTall[flowLine] - h) * 0.5f);
        }

        private static Rect Slot(float w, float h)
        {
            bool cell = cellItem;
            cellItem = false;
            if (!flowing)
            {
                // Outside a flow, the control takes its own row, no wider than the column.
                Rect r = new Rect(X, Y, Mathf.Min(w, W), h);
                Y += h + U(5);
                rowAbove = false;
                return r;
            }
            if (evenCols > 0) return EvenSlot(h);
            if (cellFlow)
            {
                if (cell) return CellSlot(w, h);
                // A control that is not a cell item takes the whole flow off the grid, from here
                // on and in later frames until the set is cleared.
                if (MixedFlows.Count > 4000) MixedFlows.Clear();
                MixedFlows.Add(flowName);
                cellFlow = false;
            }
            float gap = U(7);
            // A line wraps only when something already sits on it, so a lone control wider than
            // the row stays put and is capped to W.
            if (flowX > X + 0.5f && flowX + w > X + W + 0.5f)
            {
                KeepRow();
                flowX = X;
                flowY += flowRow + gap;
                flowRow = 0f;
                flowLine++;
                rowRight = X;
                rowShift = ShiftFor(flowLine);
            }
            Rect place = new Rect(flowX + rowShift, flowY + Middle(h), Mathf.Min(w, W), h);
            flowX += w + gap;
            rowRight = Mathf.Max(rowRight, flowX - gap);
            flowRow = Mathf.Max(flowRow, h);
            return place;
        }

        internal static void Heading(string text)
        {
            Icon icon = Icons.For(text);
            text = Tr.T(text);
            if (Indexing)
            {
                Search.Group = text;
                return;
            }
            float line = Ink.Line(U(12.5f), true);
            Label(new Rect(X, Y + U(8), W, line), text, icon, Dimmed(Topic), U(12.5f), true, true);
            Y += U(8) + line + U(3);
            rowAbove = false;
        }

        internal static void Section(string text, Color dot, bool first, Icon icon = default)
        {
            if (Indexing || string.IsNullOrEmpty(text)) return;
            EndFlow();
            if (!first) Y += U(11);
            float fs = U(12);
            float line = Ink.Line(fs, true);
            float dotSize = U(9);
            float x = X + U(2);
            Rect row = new Rect(x, Y, W - U(2), line);
            if (Draw.Painting)
            {
                if (icon.Picture != null)
                {
                    float side = U(15);
                    Icons.Paint(new Rect(x, row.center.y - side * 0.5f, side, side), icon, Dimmed(Color.white).a);
                    x += side + U(7);
                }
                else
                {
                    Draw.Fill(new Rect(x, row.center.y - dotSize * 0.5f, dotSize, dotSize), Dimmed(dot), dotSize * 0.5f);
                    x += dotSize + U(8);
                }
                float wide = Ink.Measure(text, fs, true).x;
                Ink.Put(new Rect(x, row.y, wide + U(4), line), text, fs, Dimmed(Mist(new Color(1f, 1f, 1f, 0.78f))), true, TextAnchor.MiddleLeft, false);
                x += wide + U(8);
                if (X + W - x > U(16))
                    Draw.Image(new Rect(x, row.center.y, X + W - x, Mathf.Max(1f, U(1))), Raster.Trail, Dimmed(Mist(new Color(1f, 1f, 1f, 0.28f))), 0f);
            }
            Y = row.yMax + U(1);
            rowAbove = false;
        }

        internal static void Note(string text)
        {
            Note(text, Soft);
        }

        internal static void Note(string text, Color colour)
        {
            if (Indexing || string.IsNullOrEmpty(text)) return;
            text = Tr.T(text);
            float tall = Ink.Tall(text, U(12), false, W);
            Ink.Put(new Rect(X, Y + U(3), W, tall), text, U(12), Dimmed(colour), false, TextAnchor.UpperLeft, true);
            Y += tall + U(7);
            rowAbove = false;
        }

        internal static void Raw(string text, Color colour, float size = 12.5f, bool bold = false, bool wrap = true)
        {
            if (Indexing || string.IsNullOrEmpty(text)) return;
            float tall = wrap ? Ink.Tall(text, U(size), bold, W) : Ink.Line(U(size), bold);
            Ink.Put(new Rect(X, Y + U(2), W, tall), text, U(size), Dimmed(colour), bold, TextAnchor.UpperLeft, wrap);
            Y += tall + U(5);
            rowAbove = false;
        }

        internal static void Info(string label, string value, string iconWord = null)
        {
            Icon icon = Icons.For(iconWord ?? label);
            label = Tr.T(label);
            if (Indexing)
            {
                Search.Add(label, null);
                return;
            }
            float line = Ink.Line(U(13), false);
            Rect row = new Rect(X, Y + U(4), Mathf.Min(W, U(420)), line);
            Label(row, label, icon, Dimmed(Soft), U(13), false, true);
            Ink.Put(row, value, U(13), Dimmed(Body), true, TextAnchor.MiddleRight, false);
            Y += line + U(9);
            rowAbove = false;
        }

        internal static void Status(string label, string state, Color hue, Icon mark, string figure)
        {
            Icon icon = Icons.For(label);
            label = Tr.T(label);
            if (Indexing)
            {
                Search.Add(label, null);
                return;
            }
            float fs = U(13);
            float line = Ink.Line(fs, false);
            Rect row = new Rect(X, Y + U(4), Mathf.Min(W, U(420)), line);
            Label(row, label, icon, Dimmed(Soft), fs, false, true);
            float right = row.xMax;
            if (!string.IsNullOrEmpty(figure))
            {
                Ink.Put(row, figure, fs, Dimmed(Body), true, TextAnchor.MiddleRight, false);
                right -= Ink.Measure(figure, fs, true).x;
            }
            if (!string.IsNullOrEmpty(state))
            {
                float wide = Ink.Measure(state, fs, true).x;
                Ink.Put(new Rect(right - wide - U(4), row.y, wide + U(4), line), state, fs, Dimmed(hue), true, TextAnchor.MiddleRight, false);
                right -= wide + U(4);
            }
            if (mark.Any)
            {
                float side = Icons.Side(fs);
                Icons.Paint(new Rect(right - side - U(2), row.center.y - side * 0.5f, side, side), mark, Dimmed(Color.white).a);
            }
            Y += line + U(9);
            rowAbove = false;
        }

        internal static bool Toggle(string key, string name, string about, bool value)
        {
            string english = name;
            name = StateName(name, value);
            Mark mark = MarkOf(name);
            Icon icon = mark.Picture != null ? new Icon { Picture = mark.Picture, Tint = mark.Tint } : Icons.For(name);
            name = Tr.T(name);
            about = string.IsNullOrEmpty(about) ? null : Tr.T(about);
            if (Indexing)
            {
                Search.Add(Tr.T(english), key);
                return value;
            }
            float orb = U(24);
            float iconW = icon.Any ? Icons.Side(U(14)) : 0f;
            float room = W - orb - U(12);
            float nameTall = Ink.Tall(name, U(14), true, room - iconW - (iconW > 0f ? U(6) : 0f));
            float aboutTall = about == null ? 0f : Ink.Tall(about, U(12), false, room);
            float inner = Mathf.Max(nameTall + aboutTall, orb);
            Rect row = new Rect(X, Y, W, inner + U(16));
            // A hairline separates this row from a toggle or option row directly above it.
            if (rowAbove) Draw.Fill(new Rect(X, Y, W, Mathf.Max(1f, U(1))), Mist(new Color(1f, 1f, 1f, 0.07f)), 0f);
            Search.Mark(Tr.T(english), row);
            float top = Y + U(8) + (inner - nameTall - aboutTall) * 0.5f;
            float indent = iconW > 0f ? iconW + U(6) : 0f;
            if (iconW > 0f)
                Icons.Paint(new Rect(X, top + (Ink.Line(U(14), true) - iconW) * 0.5f, iconW, iconW), icon, Locked ? 0.4f : 1f);
            Ink.Put(new Rect(X + indent, top, room - indent, nameTall), name, U(14), Dimmed(Body), true, TextAnchor.UpperLeft, true);
            if (about != null)
                Ink.Put(new Rect(X, top + nameTall, room, aboutTall), about, U(12), Dimmed(Soft), false, TextAnchor.UpperLeft, true);
            Rect ring = new Rect(X + W - orb, Y + U(8) + (inner - orb) * 0.5f, orb, orb);
            if (Hit(key, row))
            {
                value = !value;
                if (value) Motion.Mark(Named("ring:", key));
            }
            Orb(key, ring, value);
            Y += row.height;
            rowAbove = true;
            return value;
        }

        internal static void Orb(string key, Rect r, bool on)
        {
            Draw.Layer layer = Draw.Now;
            Draw.Now = Draw.Layer.Controls;
            float press = Motion.Press(Named("orb:", key), Held(key), 0.8f);
            float lit = Motion.Ease(Named("lit:", key), on ? 1f : 0f, 0.35f);
            Rect ball = Draw.Scale(r, press);
            float round = ball.width * 0.5f;
            if (lit > 0f) Draw.Flat(Draw.Grow(ball, U(12)), Raster.Soft, Dimmed(Palette.Fade(Palette.Halo, 0.55f * lit)));
            float since = Motion.Since(Named("ring:", key));
            if (since < 0.55f && on)
            {
                // The ring eases out over 0.55 s as t = 1 − (1 − s / 0.55)², so it is half grown
                // at s ≈ 0.16 s.
                float t = 1f - (1f - since / 0.55f) * (1f - since / 0.55f);
                float grow = U(10) * t;
                Draw.Line(Draw.Grow(ball, grow), Palette.Fade(Palette.Halo, 0.6f * (1f - t)), grow, round + grow);
            }
            Draw.Fill(ball, Dimmed(Mist(new Color(1f, 1f, 1f, 0.08f))), round);
            if (lit > 0f && Draw.Painting && SeenAtAll(ball))
            {
                // The conic turns once every 3 seconds, but only while the whole ball is in view;
                // a ball partly out of view draws it unturned.
                if (SeenWhole(ball))
                {
                    Matrix4x4 matrix = GUI.matrix;
                    GUIUtility.RotateAroundPivot(Motion.Now / 3f % 1f * 360f, ball.center);
                    Draw.Image(ball, Raster.Conic, Dimmed(new Color(1f, 1f, 1f, lit)), round);
                    GUI.matrix = matrix;
                }
                else
                {
                    Draw.Image(ball, Raster.Conic, Dimmed(new Color(1f, 1f, 1f, lit)), round);
                }
            }
            Draw.Fill(new Rect(ball.x + ball.width * 0.18f, ball.y + ball.height * 0.14f, ball.width * 0.36f, ball.height * 0.23f), Dimmed(new Color(1f, 1f, 1f, 0.6f)), ball.height);
            Draw.Line(ball, Dimmed(Mist(new Color(1f, 1f, 1f, Mathf.Lerp(0.35f, 0.8f, lit)))), U(1.5f), round);
            Draw.Now = layer;
        }

        internal static void Checks(int columns = 2)
        {
            gridding = true;
            gridCols = Mathf.Max(1, columns);
            gridIndex = 0;
            gridTop = Y + U(6);
            gridRow = Mathf.Max(U(17), Ink.Line(U(13), false));
            rowAbove = false;
        }

        internal static void EndChecks()
        {
            if (!gridding) return;
            gridding = false;
            // Rows round up, so 5 checks in 2 columns take 3 rows.
            int rows = (gridIndex + gridCols - 1) / gridCols;
            // Rows are gridRow tall with 7-unit gaps between them, plus 8 after the last.
            Y = gridTop + rows * gridRow + Mathf.Max(0, rows - 1) * U(7) + U(8);
        }

        internal static bool Check(string key, string label, bool value, string iconWord = null)
        {
            Icon icon = Icons.For(iconWord ?? label);
            label = Tr.T(label);
            if (Indexing)
            {
                Search.Add(label, key);
                return value;
            }
            float box = U(16);
            Rect r;
            if (gridding)
            {
                // Cells share the width less 10-unit gaps, but are never wider than 260.
                float cellWidth = Mathf.Min((W - U(10) * (gridCols - 1)) / gridCols, U(260));
                int col = gridIndex % gridCols;
                int row = gridIndex / gridCols;
                r = new Rect(X + col * (cellWidth + U(10)), gridTop + row * (gridRow + U(7)), cellWidth, gridRow);
                gridIndex++;
            }
            else
            {
                r = Slot(box + U(8) + (icon.Any ? Icons.Side(U(13)) + U(6) : 0f) + Ink.Measure(label, U(13), false).x,
                    Mathf.Max(box, Ink.Line(U(13), false)));
            }
            Search.Mark(label, r);
            if (Hit(key, r))
            {
                value = !value;
                if (value) Motion.Mark(Named("pop:", key));
            }
            TickBox(key, new Rect(r.x, r.y + (r.height - box) * 0.5f, box, box), value);
            Label(new Rect(r.x + box + U(8), r.y, r.width - box - U(8), r.height), label, icon, Dimmed(new Color(1f, 1f, 1f, 0.88f)), U(13), false, true);
            return value;
        }

        internal static bool Swatch(string key, string label, bool value, Color colour)
        {
            return Swatch(key, Tr.T(label), value, colour, Icons.For(label));
        }

        internal static bool Swatch(string key, string label, bool value, Color colour, Icon icon)
        {
            if (Indexing)
            {
                Search.Add(label, key);
                return value;
            }
            float fs = U(Compact ? 12.5f : 13f);
            Vector2 size = Ink.Measure(label, fs, true);
            float tick = U(13);
            float iconW = icon.Any ? Icons.Side(fs) + U(6) : 0f;
            // A full-width swatch takes W only outside a flow. OneCell snaps to one cell when 70%
            // of the label plus its icon fits with 36 to spare.
            float width = FullWidth && !flowing ? W
                : OneCell && size.x * 0.7f + iconW <= OneButton - U(36) ? OneButton
                : size.x + tick + iconW + U(34);
            cellItem = true;
            return SwatchIn(Slot(width, ButtonHeight(size.y)), key, label, value, colour, icon, fs, true);
        }

        private static bool SwatchIn(Rect r, string key, string label, bool value, Color colour, Icon icon, float fs, bool live)
        {
            float tick = Mathf.Min(U(13), r.height * 0.5f);
            Search.Mark(label, r);
            if (live && Hit(key, r)) value = !value;
            float lit = Motion.Ease(Named("sw:", key), value ? 1f : 0f, 0.2f);
            Recipe recipe = Mix(colour, lit);
            recipe.Own = Deep(colour, recipe);
            bool over = Over(r) && !Locked;
            Feel(key, over, Held(key), out float lift, out float size, out float dent);
            // Light surfaces get no pressed dent, and LiquidUnder draws only its light coats
            // there.
            if (OnLight) dent = 0f;
            Matrix4x4 matrix = Carry(r, lift, size);
            LiquidUnder(key, r, recipe, dent);
            Color ink = Dimmed(WordsOn(recipe));
            Rect box = new Rect(r.x + U(11), r.center.y - tick * 0.5f, tick, tick);
            if (value) Draw.Flat(box, Raster.Tick, ink);
            else Draw.Line(Draw.Scale(box, 0.8f), new Color(ink.r, ink.g, ink.b, ink.a * 0.7f), Mathf.Max(1f, U(1.5f)), U(4));
            Ink.Keep = true;
            Label(new Rect(box.xMax + U(6), r.y, r.xMax - box.xMax - U(6), r.height), label, icon, ink, fs, true, true);
            Ink.Keep = false;
            LiquidRim(r, recipe);
            GUI.matrix = matrix;
            return value;
        }

        internal static bool LetGo(string key) => releasedSlider == key;

        internal static void ForgetRelease()
        {
            releasedSlider = null;
        }

        internal static float Slider(string key, string label, float value, float min, float max, float step, Func<float, string> show)
        {
            if (W >= U(WideRow)) return SlideRow(key, label, value, min, max, step, show);
            Color? tint = NextTint;
            NextTint = null;
            Icon icon = Icons.For(label);
            label = Tr.T(label);
            if (Indexing)
            {
                Search.Add(label, key);
                return value;
            }
            // LetGo(key) stays true from the release until this slider's next Layout pass.
            if (releasedSlider == key && Event.current.type == EventType.Layout) releasedSlider = null;
            float tall = Mathf.Max(Ink.Line(U(14), true), Ink.Line(U(12.5f), false) + U(10));
            Rect head = new Rect(X, Y + U(6), W, tall);
            Search.Mark(label, new Rect(X, Y, W, U(84)));
            string text = show != null ? show(value) : ValueText(value);
            // Without a step, the buttons move by a hundredth of the range, so 0..50 steps by 0.5.
            float stepBy = step > 0f ? step : (max - min) / 100f;
            float stepW = tall * 1.32f;
            float boxW = Mathf.Max(U(66), Ink.Measure(text, U(12.5f), true).x + U(20));
            float labelFs = U(tint.HasValue ? 15.5f : 14f);
            float labelW = Ink.Measure(label, labelFs, true).x + (icon.Any ? Icons.Side(labelFs) + U(6) : 0f);
            float controls = stepW * 2f + boxW + U(10);
            // The label moves to its own line above the buttons when it would crowd them.
            bool below = labelW > W - controls - U(8);
            float rowY = below ? head.yMax + U(6) : head.y;
            Rect plus = new Rect(X + W - stepW, rowY, stepW, tall);
            Rect box = new Rect(plus.x - U(5) - boxW, rowY, boxW, tall);
            Rect minus = new Rect(box.x - U(5) - stepW, rowY, stepW, tall);
            Label(new Rect(X, head.y, below ? W : minus.x - X - U(8), tall), label, icon, Dimmed(tint ?? Body), labelFs, true, true);
            value = Steps(key, minus, plus, value, min, max, step, stepBy);
            value = TypedValue(key, box, value, min, max, step, text);
            float railY = (below ? plus.yMax : head.yMax) + U(26);
            Rect rail = new Rect(X + U(10), railY, W - U(20), U(22));
            Rect grip = new Rect(rail.x - U(8), rail.y, rail.width + U(16), rail.height);
            Event e = Event.current;
            bool over = !Locked && Over(grip);
            // A press on the rail jumps the value straight to the cursor and drops any half-typed
            // text.
            if (!Locked && e.type == EventType.MouseDown && e.button == 0 && over)
            {
                Active = key;
                e.Use();
                value = Pick(e.mousePosition.x, rail, min, max, step, value);
                SliderTyped.Remove(key);
            }
            else if (Active == key && e.type == EventType.MouseDrag)
            {
                value = Pick(e.mousePosition.x, rail, min, max, step, value);
                e.Use();
            }
            else if (Active == key && e.rawType == EventType.MouseUp)
            {
                Active = null;
                releasedSlider = key;
                e.Use();
            }
            float range = max - min;
            // An empty or inverted range shows the fill at 0 rather than dividing by zero.
            float part = range <= 0f ? 0f : Mathf.Clamp01((value - min) / range);
            Rect track = new Rect(rail.x, rail.y + U(8), rail.width, U(6));
            Draw.Fill(track, Dimmed(Mist(new Color(1f, 1f, 1f, 0.12f))), U(3));
            Draw.Image(new Rect(track.x, track.y, Mathf.Max(U(6), track.width * part), track.height), Raster.Sweep, Dimmed(Color.white), U(3));
            if (tint.HasValue)
                Draw.Fill(new Rect(track.x, track.y, Mathf.Max(U(6), track.width * part), track.height), Dimmed(tint.Value), U(3));
            bool held = Active == key;
            Bounce thumb = Motion.Spring(Named("thumb:", key), 1f);
            thumb.Goal = held ? 1.35f : 1f;
            Vector2 at = new Vector2(rail.x + rail.width * part, rail.y + U(11));
            Rect knob = Draw.Centred(at, U(17) * thumb.Value, U(17) * thumb.Value);
            Draw.Flat(Draw.Grow(new Rect(knob.x, knob.y + U(2), knob.width, knob.height), U(6)), Raster.Soft, Dimmed(new Color(0f, 0f, 0f, 0.4f)));
            Draw.Fill(knob, Dimmed(Color.white), knob.width * 0.5f);
            Bounce bubble = Motion.Spring(Named("bub:", key), 0f);
            bubble.Tension = 420f;
            bubble.Friction = 15f;
            bubble.Goal = held || over ? 1f : 0f;
            float shown = Mathf.Clamp01(bubble.Value);
            if (shown > 0.01f)
            {
                string now = show != null ? show(value) : ValueText(value);
                float grow = Mathf.Lerp(0.6f, 1f, Mathf.Clamp(bubble.Value, 0f, 1.2f));
                Vector2 tagSize = Ink.Measure(now, U(11.5f) * grow, true);
                float tagW = tagSize.x + U(16) * grow;
                float tagH = tagSize.y + U(4) * grow;
                Rect tag = new Rect(at.x - tagW * 0.5f, rail.yMax - U(24) - tagH + U(6) * (1f - shown), tagW, tagH);
                Draw.Fill(tag, new Color(1f, 1f, 1f, shown), U(9) * grow);
                Ink.Put(tag, now, U(11.5f) * grow, new Color(0.051f, 0.102f, 0.078f, shown), true, TextAnchor.MiddleCenter, false);
            }
            Y = rail.yMax + U(8);
            rowAbove = false;
            return value;
        }

        private static float Snap(float v, float min, float step)
        {
            if (step <= 0f) return v;
            // Snapping counts from min, so min 1 with step 2 gives 1, 3, 5.
            return min + Mathf.Round((v - min) / step) * step;
        }

        private static float Steps(string key, Rect minus, Rect plus, float value, float min, float max, float step, float stepBy)
        {
            if (Hit(NamedEnd(key, ".minus"), minus))
            {
                // Clamping after snapping keeps both ends reachable even when the range is not a
                // whole number of steps.
                value = Mathf.Clamp(Snap(value - stepBy, min, step), min, max);
                releasedSlider = key;
                SliderTyped.Remove(key);
                Motion.Mark(Named("val:", key));
            }
            if (Hit(NamedEnd(key, ".plus"), plus))
            {
                value = Mathf.Clamp(Snap(value + stepBy, min, step), min, max);
                releasedSlider = key;
                SliderTyped.Remove(key);
                Motion.Mark(Named("val:", key));
            }
            Stepper(NamedEnd(key, ".minus"), minus, "−");
            Stepper(NamedEnd(key, ".plus"), plus, "+");
            return value;
        }

        private static void Stepper(string key, Rect r, string sign)
        {
            float press = Motion.Press(Named("btn:", key), Held(key), 0.86f);
            Bounce spring = Motion.Spring(Named("btn:", key), 1f);
            spring.Tension = 300f;
            spring.Friction = 12f;
            spring.HeldTime = 0.09f;
            float since = Motion.Since(Named("down:", key));
            if (since < 0.9f && Draw.Painting && !Locked)
            {
                float t = since / 0.9f;
                float eased = 1f - (1f - t) * (1f - t);
                float size = r.height * Mathf.Lerp(0.8f, 3f, eased);
                float fade = (1f - t) * (1f - t);
                Draw.Flat(Draw.Centred(r.center, size * 1.25f, size), Raster.Bloom, new Color(1f, 1f, 1f, 0.6f * fade));
            }
            Rect face = Draw.Scale(r, press);
            float round = face.height * 0.5f;
            float hair = Mathf.Max(1f, U(1));
            bool over = Over(r);
            Draw.Fill(face, Dimmed(Mist(new Color(1f, 1f, 1f, over ? 0.17f : 0.12f))), round);
            Draw.Fill(face, Dimmed(Mist(new Color(0.86f, 0.92f, 1f, over ? 0.12f : 0.08f))), round);
            Draw.Shine(face, 0.52f, Dimmed(new Color(1f, 1f, 1f, 0.26f)), round);
            Draw.Line(face, Dimmed(Mist(new Color(1f, 1f, 1f, over ? 0.55f : 0.42f))), hair * 1.2f, round);
            Draw.Line(Draw.Grow(face, -hair), Dimmed(new Color(1f, 1f, 1f, 0.5f)), new Vector4(0f, hair, 0f, 0f), Mathf.Max(0f, round - hair));
            Ink.Put(face, sign, U(15) * press, Dimmed(Body), true, TextAnchor.MiddleCenter, false);
        }

        private static float ValueTick(string key)
        {
            float since = Motion.Since(Named("val:", key));
            if (since >= 0.25f) return 1f;
            // A half sine over 0.25 s: the box is 6% larger at 0.125 s and back to size at 0.25 s.
            return 1f + 0.06f * Mathf.Sin(since / 0.25f * Mathf.PI);
        }

        private static float TypedValue(string key, Rect box, float value, float min, float max, float step, string shown)
        {
            string name = Named("aioh.v.", key);
            bool focused = GUI.GetNameOfFocusedControl() == name;
            Rect face = Draw.Scale(box, ValueTick(key));
            Draw.Fill(face, Dimmed(Mist(new Color(1f, 1f, 1f, 0.08f))), face.height * 0.5f);
            Draw.Fill(face, Dimmed(new Color(0f, 0f, 0f, 0.12f)), face.height * 0.5f);
            Draw.Line(face, focused ? Palette.Fade(Palette.B, 0.95f) : Dimmed(Mist(new Color(1f, 1f, 1f, 0.3f))), Mathf.Max(1f, U(1)), face.height * 0.5f);
            Rect inner = new Rect(box.x + U(8), box.y, box.width - U(16), box.height);
            if (Locked)
            {
                Ink.Put(inner, shown, U(12.5f), Dimmed(Body), true, TextAnchor.MiddleCenter, false);
                return value;
            }
            // When unfocused, the value is painted as text with an empty, see-through field lying
            // over it under the same name, so a click focuses it and the editing field shows from
            // the next frame.
            if (!focused)
            {
                SliderTyped.Remove(key);
                Ink.Put(inner, shown, U(12.5f), Body, true, TextAnchor.MiddleCenter, false);
                GUI.SetNextControlName(name);
                GUI.TextField(inner, "", Ink.Typing(U(12.5f), new Color(0f, 0f, 0f, 0f), TextAnchor.MiddleLeft));
                return value;
            }
            // Half-typed text is kept per slider while it has focus, so input like "1." survives
            // the frames in between.
            if (!SliderTyped.TryGetValue(key, out string typed)) typed = Plain(value, step);
            GUI.SetNextControlName(name);
            GUIStyle style = Ink.Typing(U(12.5f), Draw.Hidden ? Color.clear : OnLight ? Ink.OnPaper(Body) : Body, TextAnchor.MiddleCenter);
            typed = GUI.TextField(inner, typed, style);
            SliderTyped[key] = typed;
            // Commas read as decimal points; every %, $, K and s is stripped; the rest is parsed
            // in the invariant culture. "1,5K" reads as 1.5.
            string plain = typed.Replace(",", ".").Replace("%", "").Replace("$", "").Replace("K", "").Replace("s", "").Trim();
            if (float.TryParse(plain, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                float clamped = Mathf.Clamp(number, min, max);
                // Only a real change is applied, and it is flagged like a release, so LetGo(key)
                // reports it.
                if (!Mathf.Approximately(clamped, value))
                {
                    value = clamped;
                    releasedSlider = key;
                }
            }
            return value;
        }

        private static string Plain(float v, float step)
        {
            // Whole steps edit as integers; otherwise the value shows up to three decimals, always
            // with a point.
            if (step >= 1f && Mathf.Approximately(step, Mathf.Round(step)))
                return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static float Pick(float mouseX, Rect rail, float min, float max, float step, float old)
        {
            float part = rail.width <= 0f ? 0f : Mathf.Clamp01((mouseX - rail.x) / rail.width);
            float value = min + (max - min) * part;
            if (step > 0f) value = min + Mathf.Round((value - min) / step) * step;
            return Mathf.Clamp(value, min, max);
        }

        internal static int Slider(string key, string label, int value, int min, int max, Func<int, string> show)
        {
            // Whole sliders step by 1 and round the result, and the wrapper shows the rounded
            // value.
            return Mathf.RoundToInt(Slider(key, label, value, min, max, 1f, ShowWhole(show)));
        }

        internal static bool Button(string key, string text, Tone tone = Tone.Plain, string iconWord = null)
        {
            Tone own = Hues.ToneFor(text);
            // A tone from the text itself overrides the one passed in.
            if (own != Tone.Plain) tone = own;
            string english = text;
            Icon icon = Icons.For(iconWord ?? text);
            text = Tr.T(text);
            if (Indexing)
            {
                nextTip = null;
                Search.Add(text, null);
                return false;
            }
            return Press(key, text, tone, false, Color.clear, icon, english);
        }

        internal static bool Button(string key, string text, Color colour, bool raw = true, string iconWord = null)
        {
            Icon icon = Icons.For(iconWord ?? text);
            if (!raw) text = Tr.T(text);
            if (Indexing)
            {
                nextTip = null;
                Search.Add(text, null);
                return false;
            }
            return Press(key, text, Tone.Plain, true, colour, icon, null);
        }

        internal static bool Button(string key, string text, Color colour, Icon icon)
        {
            if (Indexing)
            {
                nextTip = null;
                Search.Add(text, null);
                return false;
            }
            return Press(key, text, Tone.Plain, true, colour, icon, null);
        }

        internal static bool ButtonAs(string key, string shown, Tone tone, string iconWord)
        {
            if (Indexing)
            {
                nextTip = null;
                return false;
            }
            return Press(key, shown, tone, false, Color.clear, Icons.For(iconWord), null);
        }

        private static bool Press(string key, string text, Tone tone, bool tinted, Color colour, Icon icon, string english = null)
        {
            float fs = ButtonText;
            Vector2 size = Ink.Measure(text, fs, true);
            float iconW = icon.Any ? Icons.Side(fs) + U(6) : 0f;
            float width = FullWidth && !flowing ? W
                : OneCell && size.x * 0.7f + iconW <= OneButton - U(14) ? OneButton
                : Standard(size.x, iconW);
            cellItem = true;
            Rect r = Slot(width, ButtonHeight(size.y));
            Search.Mark(text, r);
            bool hit = Hit(key, r);
            if (tinted) Tinted(key, r, text, colour, false, icon);
            else Pill(key, r, text, tone, false, icon);
            string tip = nextTip;
            nextTip = null;
            Warn(key, english, r, tip);
            return hit;
        }

        private static float OneButton => U(150);

        private static float Standard(float words, float picture)
        {
            float width = words + picture + U(30);
            if (Compact) return width;
            float one = OneButton;
            // Short labels take one cell, longer ones take two cells plus the gap, and wider ones
            // take their own width. For example, at S = 1 a 200-wide label with no icon gives 200
            // × 0.85 = 170 > 136, so it takes 2 × 150 + 7 = 307.
            if (words * 0.85f <= one - picture - U(14)) return one;
            float two = one * 2f + U(7);
            return width <= two ? two : width;
        }

        internal static void TipNext(string english)
        {
            nextTip = english;
        }

        internal static void Label(Rect r, string text, Icon icon, Color ink, float fs, bool bold = true, bool left = false)
        {
            float side = icon.Any ? Icons.Side(fs) : 0f;
            float gap = side > 0f ? U(6) : 0f;
            float room = r.width - side - gap - (left ? 0f : U(14));
            // When 70% of the text still does not fit beside the icon, the icon is dropped and its
            // room goes to the words.
            if (side > 0f && !string.IsNullOrEmpty(text) && Ink.Measure(text, fs, bold).x * 0.7f > room)
            {
                room += side + gap;
                side = gap = 0f;
            }
            // A centred label that will not fit even at 70% wraps onto more lines instead of
            // shrinking further.
            bool wrap = !left && !string.IsNullOrEmpty(text) && Ink.Measure(text, fs, bold).x * 0.7f > room + U(1);
            text = Fit(text, ref fs, bold, room);
            float wide = Ink.Measure(text, fs, bold).x;
            // Light ink on a dark surface gets a one-unit drop shadow.
            bool shadow = !OnLight && Hues.Lightness(ink) > 0.3f;
            if (wrap)
            {
                Rect area = new Rect(r.x + U(7), r.y, Mathf.Max(1f, r.width - U(14)), r.height);
                if (shadow)
                    Ink.Put(new Rect(area.x, area.y + Mathf.Max(1f, U(1)), area.width, area.height), text, fs, new Color(0f, 0f, 0f, 0.32f * ink.a), bold, TextAnchor.MiddleCenter, true);
                Ink.Put(area, text, fs, ink, bold, TextAnchor.MiddleCenter, true);
                return;
            }
            float x = left ? r.x : r.center.x - (side + gap + wide) * 0.5f;
            if (side > 0f) Icons.Paint(new Rect(x, r.center.y - side * 0.5f, side, side), icon, ink.a);
            Rect words = new Rect(x + side + gap, r.y, wide + U(4), r.height);
            if (shadow)
                Ink.Put(new Rect(words.x, words.y + Mathf.Max(1f, U(1)), words.width, words.height), text, fs, new Color(0f, 0f, 0f, 0.32f * ink.a), bold, TextAnchor.MiddleLeft, false);
            Ink.Put(words, text, fs, ink, bold, TextAnchor.MiddleLeft, false);
        }

        private static string Fit(string text, ref float fs, bool bold, float room)
        {
            if (string.IsNullOrEmpty(text) || room <= 0f) return text;
            float wide = Ink.Measure(text, fs, bold).x;
            if (wide <= room) return text;
            // The font shrinks to fit the room but never below 70% of its size; text that still
            // does not fit overflows.
            fs = Mathf.Max(fs * 0.7f, fs * room / wide);
            return text;
        }

        internal static void Pill(string key, Rect r, string text, Tone tone, bool chosen, Icon icon = default)
        {
            Recipe recipe = tone == Tone.Main || chosen ? MainRecipe() : Mix(GlassOf(tone), 1f);
            Liquid(key, r, recipe, text, icon, ButtonText);
        }

        internal static void Tinted(string key, Rect r, string text, Color colour, bool chosen, Icon icon = default)
        {
            Recipe recipe = chosen ? MainRecipe() : Mix(colour, 1f);
            if (!chosen) recipe.Own = Deep(colour, recipe);
            Liquid(key, r, recipe, text, icon, ButtonText);
        }

        internal static int Choice(string key, string[] options, int picked)
        {
            return Choice(key, options, picked, null);
        }

        internal static int Choice(string key, string[] options, int picked, Color[] tints)
        {
            int count = options.Length;
            if (Indexing)
            {
                for (int i = 0; i < count; i++) Search.Add(Tr.T(options[i]), key);
                return picked;
            }
            if (count == 0) return picked;
            if (barWidth.Length < count)
            {
                // Scratch arrays grow to twice the count when too small, and are never shrunk.
                barWidth = new float[count * 2];
                barCell = new Rect[count * 2];
            }
            float fs = U(12.5f);
            float pad = U(3);
            float gap = U(2);
            float lineGap = U(5);
            float tall = BarTall();
            float pillTall = tall - pad * 2f;
            float room = W;
            for (int i = 0; i < count; i++)
            {
                Icon icon = Icons.For(options[i]);
                barWidth[i] = Ink.Measure(Tr.T(options[i]), fs, true).x + (icon.Any ? Icons.Side(fs) + U(5) : 0f) + U(22);
                // No pill is wider than the bar's room less its padding.
                barWidth[i] = Mathf.Min(barWidth[i], room - pad * 2f);
            }
            float x = pad;
            float y = pad;
            float widest = 0f;
            int lines = 1;
            for (int i = 0; i < count; i++)
            {
                // A pill that would pass the right edge starts a new line, unless it is first on
                // its line.
                if (x > pad + 0.5f && x + barWidth[i] + pad > room + 0.5f)
                {
                    widest = Mathf.Max(widest, x - gap + pad);
                    x = pad;
                    y += tall + lineGap;
                    lines++;
                }
                barCell[i] = new Rect(x, y, barWidth[i], pillTall);
                x += barWidth[i] + gap;
            }
            widest = Mathf.Max(widest, x - gap + pad);
            float height = lines * tall + (lines - 1) * lineGap;
            Rect bar;
            if (flowing)
            {
                bar = Slot(widest, height);
            }
            else
            {
                bar = new Rect(X, Y + U(4), widest, height);
                Y = bar.yMax + U(8);
                rowAbove = false;
            }
            int lineStart = 0;
            for (int i = 1; i <= count; i++)
            {
                // Each line gets its own track, as wide as its pills. A line ends where the next
                // pill sits at a different y.
                if (i >= count || !Mathf.Approximately(barCell[i].y, barCell[lineStart].y))
                {
                    Rect last = barCell[i - 1];
                    Track(new Rect(bar.x, bar.y + barCell[lineStart].y - pad, last.xMax + pad, tall));
                    lineStart = i;
                }
            }
            // Cells are laid out from the bar's corner, then moved onto the page once the bar's
            // place is known.
            for (int i = 0; i < count; i++) barCell[i].position += bar.position;
            int chosen = picked;
            // A pick out of range draws no sliding pill, though the labels still show.
            if (chosen >= 0 && chosen < count)
                SlidePill(key, bar.position, barCell[chosen], tints == null || chosen >= tints.Length ? default(Color?) : tints[chosen]);
            for (int i = 0; i < count; i++)
            {
                Rect cell = barCell[i];
                string text = Tr.T(options[i]);
                string cellKey = Numbered(key, '#', i);
                Search.Mark(text, cell);
                // Clicking the pill already picked changes nothing.
                if (Hit(cellKey, cell) && picked != i) picked = i;
                Moves moves = NamesOf(cellKey);
                float press = Motion.Press(moves.Size, Held(cellKey), 0.94f);
                Color idle = !OnLight ? new Color(1f, 1f, 1f, Over(cell) ? 0.9f : 0.75f) : Ink.OnPaper(Color.white);
                float dent = Motion.Ease(moves.Dent, i == chosen ? 1f : 0f, 0.3f);
                Color? tint = tints == null || i >= tints.Length ? default(Color?) : tints[i];
                Color ink = Color.Lerp(idle, PillInk(tint), dent);
                Ink.Keep = true;
                Label(Draw.Scale(cell, press), text, Icons.For(options[i]), Dimmed(ink), fs * press, true, false);
                Ink.Keep = false;
            }
            return picked;
        }

        internal static bool Fold(string key, string title, bool startShut = false)
        {
            Icon icon = Icons.For(title);
            string text = Tr.T(title);
            if (Indexing)
            {
                Search.Group = text;
                return true;
            }
            // startShut applies once. The "seen:" marker records that this fold was shut by
            // default, so a later reopen is kept.
            if (startShut && !Shut.Contains(Named("seen:", key)))
            {
                Shut.Add(Named("seen:", key));
                Shut.Add(key);
            }
            bool open = !Shut.Contains(key);
            float line = Ink.Line(U(14), true);
            Rect bar = new Rect(X, Y + U(6), W, line + U(14));
            bool over = Over(bar);
            Draw.Fill(bar, Mist(new Color(1f, 1f, 1f, over ? 0.09f : 0.05f)), U(11));
            Draw.Shine(bar, 0.55f, new Color(1f, 1f, 1f, 0.16f), U(11));
            Draw.Line(bar, Mist(new Color(1f, 1f, 1f, 0.12f)), Mathf.Max(1f, U(1)), U(11));
            Draw.Fill(new Rect(bar.x + U(10), bar.center.y - U(7), U(3), U(14)), Palette.B, U(2));
            Label(new Rect(bar.x + U(20), bar.y, bar.width - U(48), bar.height), text, icon, Topic, U(14), true, true);
            float turn = Motion.Ease(Named("subfold:", key), open ? 0f : -90f, 0.18f);
            Rect arrow = new Rect(bar.xMax - U(12) - line, bar.center.y - line * 0.5f, line, line);
            if (Draw.Painting)
            {
                Matrix4x4 matrix = GUI.matrix;
                GUIUtility.RotateAroundPivot(turn, arrow.center);
                Draw.Flat(arrow, Raster.Arrow, Mist(new Color(1f, 1f, 1f, over ? 0.85f : 0.55f)));
                GUI.matrix = matrix;
            }
            Search.Mark(text, bar);
            if (Hit(Named("fold:", key), bar))
            {
                if (open) Shut.Add(key);
                else Shut.Remove(key);
                open = !open;
            }
            Y = bar.yMax + U(6);
            rowAbove = false;
            return open;
        }

        internal static string Field(string key, string value, string hint, float width = 0f)
        {
            if (Indexing) return value;
            value = value ?? "";
            float fs = U(13);
            float tall = Compact ? U(26) : Ink.Line(fs, false) + U(14);
            Rect box = Slot(width > 0f ? U(width) : flowing ? U(160) : Mathf.Min(W, U(360)), tall);
            string name = Named("aioh.", key);
            bool focused = GUI.GetNameOfFocusedControl() == name;
            Draw.Fill(box, Dimmed(OnLight ? new Color(1f, 1f, 1f, 0.6f) : new Color(0f, 0f, 0f, 0.3f)), tall * 0.5f);
            Draw.Line(box, focused ? Palette.Fade(Palette.B, 0.9f) : Dimmed(Mist(new Color(1f, 1f, 1f, 0.2f))), Mathf.Max(1f, U(1)), tall * 0.5f);
            Rect inner = new Rect(box.x + U(12), box.y, box.width - U(24), box.height);
            if (value.Length == 0 && !focused && !string.IsNullOrEmpty(hint))
                Ink.Put(inner, Tr.T(hint), fs, Dimmed(Faint), false, TextAnchor.MiddleLeft, false);
            if (Locked)
            {
                Ink.Put(inner, value, fs, Dimmed(Body), false, TextAnchor.MiddleLeft, false);
                return value;
            }
            GUI.SetNextControlName(name);
            string typed = GUI.TextField(inner, value, Ink.Typing(fs, Draw.Hidden ? Color.clear : OnLight ? Ink.OnPaper(Body) : Body, TextAnchor.MiddleLeft));
            // Fields focused this frame are noted, so SettleTyping can tell that a text box held
            // focus.
            if (focused) TypedThisFrame.Add(name);
            return typed;
        }

        internal static void SettleTyping()
        {
            string focused = GUI.GetNameOfFocusedControl();
            // Any focused control named with the "aioh." prefix also counts, which covers the
            // slider value boxes named "aioh.v.".
            if (TypedThisFrame.Count > 0 || !string.IsNullOrEmpty(focused) && focused.StartsWith("aioh.", StringComparison.Ordinal))
                typingSeen = true;
            TypedThisFrame.Clear();
        }

        internal static void TypingFrame()
        {
            // InField takes what SettleTyping saw since the last call, then that is reset, so
            // giving up focus reads false on the next frame.
            InField = typingSeen;
            typingSeen = false;
        }

        internal static void Unfocus()
        {
            GUI.FocusControl(null);
            // Both are cleared: FocusControl(null) drops named focus, and keyboardControl = 0
            // drops the focused id.
            GUIUtility.keyboardControl = 0;
        }

        internal static KeyCode Key(string key, string label, KeyCode value)
        {
            Icon icon = Icons.For(label);
            label = Tr.T(label);
            if (Indexing)
            {
                Search.Add(label, key);
                return value;
            }
            EndFlow();
            EndChecks();
            bool waiting = Capturing == key;
            string text = KeyText(waiting ? KeyWaiting : value);
            float fs = ButtonText;
            float labelFs = U(13.5f);
            float tall = ButtonHeight(Ink.Line(fs, true));
            float need = Ink.Measure(label, labelFs, true).x + (icon.Any ? Icons.Side(labelFs) + U(6) : 0f) + U(4);
            float gap = U(12);
            // Label room is the widest label seen on this card, so key pickers line up. It is at
            // least 40, and never so wide that the picker loses its one-button width.
            float labelW = Mathf.Max(U(40), Mathf.Min(KeyNames(need), W - OneButton - gap));
            Rect row = new Rect(X, Y, W, tall);
            Search.Mark(label, row);
            Label(new Rect(X, Y, labelW, tall), label, icon, Dimmed(Body), labelFs, true, true);
            Rect pick = new Rect(X + labelW + gap, Y, Mathf.Min(OneButton, W - labelW - gap), tall);
            // Clicking the picker while it waits cancels the wait.
            if (Hit(key, pick)) Capturing = waiting ? null : key;
            Pill(key, pick, text, Tone.Plain, waiting);
            Y += tall + U(6);
            rowAbove = false;
            // A caught key is handed back once, and the wait ends.
            if (waiting && Caught.TryGetValue(key, out KeyCode caught))
            {
                Caught.Remove(key);
                Capturing = null;
                return caught;
            }
            return value;
        }

        private static string KeyText(KeyCode code)
        {
            // Key names are cached per language, and a language change empties the cache.
            if (keyTextsLanguage != Tr.Language)
            {
                KeyTexts.Clear();
                keyTextsLanguage = Tr.Language;
            }
            if (KeyTexts.TryGetValue((int)code, out string text)) return text;
            text = code == KeyWaiting ? Tr.T("press a key…")
                : code == KeyCode.None ? Tr.T("None").ToUpperInvariant()
                : code.ToString();
            KeyTexts[(int)code] = text;
            return text;
        }

        // The room key labels take on a card, grown to the widest one seen.
        private static float KeyNames(float need)
        {
            // The cache is reset when the language or scale changes, since label widths change
            // with both.
            if (keyNamesLanguage != Tr.Language || !Mathf.Approximately(keyNamesScale, S))
            {
                KeyNameRoom.Clear();
                keyNamesLanguage = Tr.Language;
                keyNamesScale = S;
            }
            string card = cardName ?? "";
            if (!KeyNameRoom.TryGetValue(card, out float room) || need > room)
            {
                room = Mathf.Max(room, need);
                KeyNameRoom[card] = room;
            }
            return room;
        }

        internal static bool Catch(Event e)
        {
            if (Capturing == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return false;
            // Escape clears a bind to None, except on the menu key's picker, where it only cancels
            // the wait and the bind is left as it was.
            if (e.keyCode == KeyCode.Escape)
            {
                if (Capturing == MenuPicker) Capturing = null;
                else Caught[Capturing] = KeyCode.None;
                e.Use();
                return true;
            }
            Caught[Capturing] = e.keyCode;
            e.Use();
            return true;
        }

        internal static bool CatchMouse(KeyCode button)
        {
            // A mouse button is caught only while a picker waits. This never uses up the caller's
            // event.
            if (Capturing == null || button == KeyCode.None) return false;
            Caught[Capturing] = button;
            return true;
        }

        internal static bool Asking(string key)
        {
            // A question left unanswered for 8 seconds lapses.
            if (asking == key && Motion.Now - askedAt > 8f) asking = null;
            return asking == key;
        }

        internal static void Ask(string key)
        {
            asking = key;
            askedAt = Motion.Now;
        }

        internal static void Settle()
        {
            asking = null;
        }

        internal static bool Careful(string key, string text, Tone tone = Tone.Warn)
        {
            if (Indexing)
            {
                Search.Add(Tr.T(text), null);
                return false;
            }
            Tone own = Hues.ToneFor(text);
            if (own != Tone.Plain) tone = own;
            return Press(key, Tr.T(text), tone, false, Color.clear, Icons.For(text), text);
        }

        private static void Warn(string key, string english, Rect r, string own = null)
        {
            string tip = own;
            if (!Draw.Painting || Locked || !Over(r)) return;
            if (tip == null && (english == null || !Warnings.TryGetValue(english, out tip))) return;
            // The hover clock restarts on a new control or after a frame without hover, and the
            // tip shows after 0.35 s of steady hover.
            if (tipKey != key || Time.frameCount - tipFrame > 1)
            {
                tipKey = key;
                tipSince = Motion.Now;
            }
            tipFrame = Time.frameCount;
            if (Motion.Now - tipSince < 0.35f) return;
            tipText = Tr.T(tip);
            // The point is kept in screen space, so PaintTip can place it under whatever GUI
            // matrix it runs in.
            tipScreen = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
        }

        internal static void PaintTip(Rect within)
        {
            if (!Draw.Painting) return;
            List<string> names = tipNames;
            tipNames = null;
            // A list of names wins over a text tip, and both are used up once painted.
            if (names != null && names.Count > 0)
            {
                tipText = null;
                PaintNames(within, names);
                return;
            }
            string text = tipText;
            tipText = null;
            if (text == null) return;
            float fs = U(12);
            float wide = Ink.Measure(text, fs, false).x;
            bool oneLine = wide <= U(280);
            float width = oneLine ? wide : U(280);
            float height = oneLine ? Ink.Line(fs, false) : Ink.Tall(text, fs, false, width);
            Vector2 at = GUIUtility.ScreenToGUIPoint(tipScreen) + new Vector2(U(14), U(18));
            Rect box = new Rect(at.x, at.y, width + U(20), height + U(12));
            if (box.xMax > within.xMax - U(6)) box.x = within.xMax - U(6) - box.width;
            // A tip that would pass the bottom opens above the cursor instead.
            if (box.yMax > within.yMax - U(6)) box.y = at.y - U(26) - box.height;
            Draw.Fill(box, new Color(0.07f, 0.08f, 0.1f, 0.96f), U(8));
            Draw.Line(box, AmberEdge, Mathf.Max(1f, U(1)), U(8));
            Ink.Put(new Rect(box.x + U(10), box.y + U(6), width, height), text, fs, Amber, false, TextAnchor.UpperLeft, !oneLine);
        }

        internal static void Say(string text)
        {
            Said = Tr.T(text);
            SaidAt = Motion.Now;
            HostPlugin.Journal.LogInfo("[menu] " + Said);
        }

        internal static void SayRaw(string text)
        {
            Said = text;
            SaidAt = Motion.Now;
            HostPlugin.Journal.LogInfo("[menu] " + text);
        }

        private static Color Rgb(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        internal static Color GlassOf(Tone tone)
        {
            switch (tone)
            {
                case Tone.Good: return GlassGreen;
                case Tone.Info: return GlassBlue;
                case Tone.Warn: return GlassOrange;
                case Tone.Bad: return GlassRed;
                default: return GlassGrey;
            }
        }

        private static Color Neighbour(Color c)
        {
            if (Same(c, GlassGreen)) return NearGreen;
            if (Same(c, GlassBlue)) return NearBlue;
            if (Same(c, GlassOrange)) return NearOrange;
            if (Same(c, GlassRed)) return NearRed;
            if (Same(c, GlassGrey)) return NearGrey;
            if (Same(c, GlassViolet)) return NearViolet;
            Color.RGBToHSV(c, out float hue, out float saturation, out float brightness);
            if (saturation < 0.15f) return NearGrey;
            // Colours without a fixed partner pair with a nearby hue: +0.08 for hues from 0.2 up
            // to 0.7, −0.06 otherwise, wrapped into 0..1, with brightness at least 0.75.
            hue += hue >= 0.2f && hue < 0.7f ? 0.08f : -0.06f;
            if (hue < 0f) hue++;
            if (hue >= 1f) hue--;
            Color near = Color.HSVToRGB(hue, saturation, Mathf.Max(brightness, 0.75f));
            near.a = 1f;
            return near;
        }

        private static bool Same(Color a, Color b)
        {
            // Channels must match within about one 8-bit step; alpha is ignored.
            return Mathf.Abs(a.r - b.r) < 0.004f && Mathf.Abs(a.g - b.g) < 0.004f && Mathf.Abs(a.b - b.b) < 0.004f;
        }

        private static Recipe Mix(Color c, float full)
        {
            Color.RGBToHSV(c, out _, out float saturation, out _);
            bool grey = saturation < 0.15f;
            Recipe recipe = new Recipe { Own = c, Near = Neighbour(c) };
            if (OnLight)
            {
                recipe.Colour = 0.45f;
                recipe.Smoke = 0f;
            }
            else
            {
                // Greys always mix as clear glass, while other colours go from clear to full
                // colour as full goes from 0 to 1.
                float clear = grey ? 1f : 1f - Mathf.Clamp01(full);
                recipe.Colour = Mathf.Lerp(0.55f, 0.2f, clear);
                recipe.Smoke = Mathf.Lerp(0.3f, 0.32f, clear);
            }
            return recipe;
        }

        private static Recipe MainRecipe()
        {
            return new Recipe { Own = Color.white, Near = Color.white, Main = true };
        }

        // A colour moved, lighter on paper and darker elsewhere, until its words
        // read against it.
        private static Color Deep(Color c, Recipe r)
        {
            Color32 bytes = c;
            // The key packs the colour's bytes with whether it is on light and whether the recipe
            // is under half colour, since each changes the result.
            int hash = bytes.r << 16 | bytes.g << 8 | bytes.b | (OnLight ? 1 << 24 : 0) | (r.Colour < 0.5f ? 1 << 25 : 0);
            if (Mended.TryGetValue(hash, out Color mended)) return mended;
            if (Mended.Count > 512) Mended.Clear();
            mended = c;
            if (OnLight)
            {
                // Takes at most 20 steps, each 12% toward white on paper or 10% darker elsewhere,
                // until contrast reaches 4.5. A colour that never gets there keeps its last step.
                for (int i = 0; i < 20 && Hues.Contrast(PaperInk, BodyOn(mended, r, Paper)) < 4.5f; i++)
                    mended = Color.Lerp(mended, Color.white, 0.12f);
            }
            else
            {
                for (int i = 0; i < 20 && Hues.Contrast(Color.white, BodyOn(mended, r, Behind)) < 4.5f; i++)
                    mended = new Color(mended.r * 0.9f, mended.g * 0.9f, mended.b * 0.9f, 1f);
            }
            mended.a = 1f;
            Mended[hash] = mended;
            return mended;
        }

        private static Color BodyOn(Color c, Recipe r, Color under)
        {
            Color body = Color.Lerp(under, Color.black, r.Smoke);
            body = Color.Lerp(body, c, r.Colour);
            body = Color.Lerp(body, Color.white, 0.06f);
            body.a = 1f;
            return body;
        }

        private static Color BodyFill(Color c, Recipe r)
        {
            // BodyOn folded into one straight-alpha colour: the ground shows through by (1 −
            // Smoke)(1 − Colour) × 0.94, and the rest is 6% white plus 94% of the colour's share.
            // With Smoke 0.3 and Colour 0.55, through ≈ 0.296 and alpha ≈ 0.704.
            float through = (1f - r.Smoke) * (1f - r.Colour) * 0.94f;
            float alpha = 1f - through;
            // A fully see-through body returns clear rather than dividing by zero.
            if (alpha <= 0.0001f) return Color.clear;
            float share = 0.94f * r.Colour;
            return new Color((0.06f + share * c.r) / alpha, (0.06f + share * c.g) / alpha, (0.06f + share * c.b) / alpha, alpha);
        }

        private static Moves NamesOf(string key)
        {
            if (MoveNames.TryGetValue(key, out Moves moves)) return moves;
            if (MoveNames.Count > 4000) MoveNames.Clear();
            moves = new Moves
            {
                Lift = "lift:" + key,
                Size = "size:" + key,
                Dent = "dent:" + key,
                PillX = key + ".px",
                PillY = key + ".py",
                PillW = key + ".pw"
            };
            MoveNames[key] = moves;
            return moves;
        }

        private static void Feel(string key, bool over, bool held, out float lift, out float size, out float dent)
        {
            Moves moves = NamesOf(key);
            Bounce rise = Motion.Spring(moves.Lift, 0f);
            rise.Tension = 260f;
            rise.Friction = 18f;
            rise.Goal = over ? -2f : 0f;
            rise.HeldAt = 2f;
            rise.HeldTime = 0.09f;
            rise.Held = held;
            Bounce grow = Motion.Spring(moves.Size, 1f);
            grow.Tension = 260f;
            grow.Friction = 18f;
            grow.Goal = over ? 1.03f : 1f;
            grow.HeldAt = 0.93f;
            grow.HeldTime = 0.09f;
            grow.Held = held;
            lift = rise.Value;
            size = grow.Value;
            float push = Motion.Ease(moves.Dent, held ? 1f : 0f, held ? 0.09f : 0.2f);
            // The dent eases in on press and out on release along the same curve mirrored, so
            // release is not press run backward.
            dent = held ? Motion.Curve(0.25f, 0.1f, 0.25f, 1f, push) : 1f - Motion.Curve(0.25f, 0.1f, 0.25f, 1f, 1f - push);
        }

        private static Matrix4x4 Carry(Rect r, float lift, float size)
        {
            Matrix4x4 before = GUI.matrix;
            if (!Draw.Painting) return before;
            if (!Mathf.Approximately(size, 1f)) GUIUtility.ScaleAroundPivot(new Vector2(size, size), r.center);
            // The lift scales with the pill's height over 46, so a 23-high pill moves half as far.
            float shift = lift * r.height / 46f;
            // The shift is laid on after the scale, in screen units, and skipped when under a
            // thousandth of a unit.
            if (Mathf.Abs(shift) > 0.001f)
                GUI.matrix = Matrix4x4.TRS(new Vector3(0f, shift, 0f), Quaternion.identity, Vector3.one) * GUI.matrix;
            return before;
        }

        private static void LiquidUnder(string key, Rect r, Recipe recipe, float dent)
        {
            if (!Draw.Painting) return;
            float round = r.height * 0.5f;
            Color white = Dimmed(Color.white);
            if (OnLight)
            {
                Raster.Lay(r, Raster.Coat.UnderLight, white);
            }
            else
            {
                if (dent < 0.999f) Raster.Lay(r, Raster.Coat.UnderRest, Dimmed(new Color(1f, 1f, 1f, 1f - dent)));
                if (dent > 0.001f) Raster.Lay(r, Raster.Coat.UnderPressed, Dimmed(new Color(1f, 1f, 1f, dent)));
            }
            if (recipe.Main) Draw.Image(r, Raster.Main, white, round);
            else Draw.Fill(r, Dimmed(BodyFill(recipe.Own, recipe)), round);
            Raster.LayEnds(r, Dimmed(recipe.Near), Dimmed(recipe.Own));
            if (OnLight)
            {
                Raster.Lay(r, Raster.Coat.FaceLight, white);
            }
            else
            {
                if (dent < 0.999f) Raster.Lay(r, Raster.Coat.FaceRest, Dimmed(new Color(1f, 1f, 1f, 1f - dent)));
                if (dent > 0.001f) Raster.Lay(r, Raster.Coat.FacePressed, Dimmed(new Color(1f, 1f, 1f, dent)));
            }
            Draw.Image(r, Raster.Glint, white, round);
            Draw.Image(r, Raster.Spot, Dimmed(recipe.Near), round);
            Texture ripple = Glaze.Paint(key, r, recipe.Own, recipe.Near);
            if (ripple != null) Draw.Image(r, ripple, white, round);
        }

        private static void LiquidRim(Rect r, Recipe recipe)
        {
            if (!Draw.Painting) return;
            // The rim width scales the same way, never under one pixel.
            float width = Mathf.Max(1f, 1.5f * r.height / 46f);
            Draw.Rim(r, Raster.Ring(recipe.Own, recipe.Near), Dimmed(Color.white), width, r.height * 0.5f);
        }

        private static Color WordsOn(Recipe recipe)
        {
            if (recipe.Main) return Palette.MainInk;
            return !OnLight ? Color.white : PaperInk;
        }

        private static void Liquid(string key, Rect r, Recipe recipe, string text, Icon icon, float fs)
        {
            Draw.Layer layer = Draw.Now;
            Draw.Now = Draw.Layer.Buttons;
            bool over = Over(r) && !Locked;
            Feel(key, over, Held(key), out float lift, out float size, out float dent);
            if (OnLight) dent = 0f;
            Matrix4x4 matrix = Carry(r, lift, size);
            LiquidUnder(key, r, recipe, dent);
            Ink.Keep = true;
            Label(r, text, icon, Dimmed(WordsOn(recipe)), fs, true, false);
            Ink.Keep = false;
            LiquidRim(r, recipe);
            GUI.matrix = matrix;
            Draw.Now = layer;
        }

        internal static void RoundButton(string key, Rect r, Texture picture)
        {
            Recipe recipe = Mix(GlassGrey, 0f);
            bool over = Over(r);
            Feel(key, over, Held(key), out float lift, out float size, out float dent);
            Matrix4x4 matrix = Carry(r, lift, size);
            LiquidUnder(key, r, recipe, dent);
            float side = r.height * 0.5f;
            Draw.Flat(Draw.Centred(r.center, side, side), picture, Color.white);
            LiquidRim(r, recipe);
            GUI.matrix = matrix;
        }

        internal static void Bubble(Rect r, Color? tint)
        {
            if (!Draw.Painting) return;
            float round = r.height * 0.5f;
            float hair = Mathf.Max(1f, U(1));
            if (tint.HasValue)
            {
                Recipe recipe = Mix(tint.Value, 1f);
                Draw.Fill(r, Dimmed(BodyFill(Deep(tint.Value, recipe), recipe)), round);
            }
            else
            {
                Draw.Image(r, Raster.Main, Dimmed(Color.white), round);
            }
            Draw.Image(r, Raster.Sill, Dimmed(Color.white), round);
            Draw.Line(r, Dimmed(new Color(1f, 1f, 1f, 0.95f)), new Vector4(0f, hair * 1.5f, 0f, 0f), round);
            Draw.Line(r, Dimmed(new Color(1f, 1f, 1f, 0.45f)), hair, round);
        }

        internal static void SlidePill(string key, Vector2 home, Rect target, Color? tint)
        {
            Moves moves = NamesOf(key);
            Bounce across = Motion.Spring(moves.PillX, target.x - home.x);
            Bounce down = Motion.Spring(moves.PillY, target.y - home.y);
            Bounce wide = Motion.Spring(moves.PillW, target.width);
            across.Tension = down.Tension = wide.Tension = 480f;
            across.Friction = down.Friction = wide.Friction = 38f;
            across.Goal = target.x - home.x;
            down.Goal = target.y - home.y;
            wide.Goal = target.width;
            // The sliding pill is never narrower than 10 units while it springs.
            Bubble(new Rect(home.x + across.Value, home.y + down.Value, Mathf.Max(U(10), wide.Value), target.height), tint);
        }

        internal static Color Mist(Color c)
        {
            if (!OnLight) return c;
            return new Color(PaperInk.r, PaperInk.g, PaperInk.b, c.a);
        }

        private static Color PillInk(Color? tint)
        {
            if (!tint.HasValue) return Palette.MainInk;
            return !OnLight ? Color.white : PaperInk;
        }

        internal static void Track(Rect r)
        {
            float round = r.height * 0.5f;
            Draw.Fill(r, Dimmed(new Color(0f, 0f, 0f, 0.3f)), round);
            Draw.Line(r, Dimmed(new Color(1f, 1f, 1f, 0.12f)), Mathf.Max(1f, U(1)), round);
        }

        private static float ButtonText => U(Compact ? 12.5f : 13f);

        private static float ButtonHeight(float textHeight)
        {
            return !Compact ? textHeight + U(14) : U(26);
        }

        private static float BarTall()
        {
            return !Compact ? Ink.Line(U(12.5f), true) + U(16) : U(26);
        }

        internal static void Even(int cols)
        {
            Flow(false);
            evenCols = Mathf.Max(1, cols);
            evenIndex = 0;
        }

        internal static void EvenFit(int most, string[] names)
        {
            float widest = 0f;
            for (int i = 0; i < names.Length; i++)
                widest = Mathf.Max(widest, Ink.Measure(Tr.T(names[i]), ButtonText, true).x);
            float gap = U(6);
            float least = Compact ? U(230) : OneButton;
            int count = Mathf.Max(1, most);
            for (; count > 1; count--)
            {
                float each = (W - gap * (count - 1)) / count;
                // Takes the most columns, up to most, whose cells are at least the least width or
                // fit the widest name at 70%; one column if none do.
                if (each >= least || widest * 0.7f <= each - U(14)) break;
            }
            Even(count);
        }

        private static Rect EvenSlot(float h)
        {
            float gap = U(6);
            // Cells share the width, capped at one button, or at 230 when compact.
            float each = Mathf.Min((W - gap * (evenCols - 1)) / evenCols, Compact ? U(230) : OneButton);
            // A new row starts every evenCols controls.
            if (evenIndex > 0 && evenIndex % evenCols == 0)
            {
                flowY += flowRow + gap;
                flowRow = 0f;
            }
            int col = evenIndex % evenCols;
            evenIndex++;
            flowRow = Mathf.Max(flowRow, h);
            return new Rect(X + col * (each + gap), flowY, each, h);
        }

        private static void TickBox(string key, Rect place, bool value)
        {
            float press = Motion.Press(Named("box:", key), Held(key), 0.75f);
            float pop = value ? Motion.Pop(Motion.Since(Named("pop:", key)), 0.45f) : 1f;
            Rect box = Draw.Scale(place, press * pop);
            if (value)
            {
                Draw.Image(box, Raster.Slant, Dimmed(new Color(1f, 1f, 1f, 0.65f)), U(5));
                Draw.Shine(box, 0.55f, Dimmed(new Color(1f, 1f, 1f, 0.3f)), U(5));
                Draw.Flat(Draw.Scale(box, 0.72f), Raster.Tick, Dimmed(Palette.Ink));
                return;
            }
            Draw.Line(box, Dimmed(Mist(new Color(1f, 1f, 1f, 0.4f))), U(1.5f), U(5));
        }

        internal static bool Option(string key, string name, string about, bool value, Color? hue = null, string iconWord = null)
        {
            float unused = 0f;
            return OptionRow(key, name, about, value, hue, iconWord, null, ref unused, 0f, 0f, 0f, null);
        }

        internal static bool Option(string key, string name, string about, bool value, string slideKey, ref float number, float min, float max, float step, Func<float, string> show)
        {
            return OptionRow(key, name, about, value, null, null, slideKey, ref number, min, max, step, show);
        }

        private static bool OptionRow(string key, string name, string about, bool value, Color? hue, string iconWord, string slideKey, ref float number, float min, float max, float step, Func<float, string> show)
        {
            string english = name;
            name = StateName(name, value);
            Mark mark = MarkOf(name);
            Icon icon = mark.Picture != null ? new Icon { Picture = mark.Picture, Tint = mark.Tint } : Icons.For(iconWord ?? name);
            name = Tr.T(name);
            about = string.IsNullOrEmpty(about) ? null : Tr.T(about);
            if (Indexing)
            {
                Search.Add(Tr.T(english), key);
                return value;
            }
            EndChecks();
            float orb = U(22);
            float fs = U(14);
            float line = Mathf.Max(Ink.Line(fs, true), slideKey != null ? U(26) : orb);
            float left = X;
            float right = X + W - orb - U(10);
            float iconW = icon.Any ? Icons.Side(U(13)) : 0f;
            float nameW = Mathf.Min(right - left, Ink.Measure(name, fs, true).x + (iconW > 0f ? iconW + U(6) : 0f) + U(4));
            bool sliding = slideKey != null;
            float slideFrom = left + nameW + U(10);
            bool under = sliding && right - slideFrom < U(150);
            float underTall = under ? U(26) + U(4) : 0f;
            float aboutFs = U(11);
            float aboutTall = about == null ? 0f : Ink.Tall(about, aboutFs, false, right - left);
            Rect row = new Rect(X, Y, W, U(3) + line + underTall + aboutTall + U(5));
            if (rowAbove) Draw.Fill(new Rect(X, Y, W, Mathf.Max(1f, U(1))), Mist(new Color(1f, 1f, 1f, 0.06f)), 0f);
            Search.Mark(Tr.T(english), row);
            float top = Y + U(3);
            Rect slide = default(Rect);
            if (sliding)
            {
                slide = under ? new Rect(left, top + line + U(2), right - left, U(26)) : new Rect(slideFrom, top, right - slideFrom, line);
                number = Inline(slideKey, slide, number, min, max, step, show);
            }
            Event e = Event.current;
            // A press on the inline slider does not toggle the row.
            if (!(sliding && e.type == EventType.MouseDown && Draw.Grow(slide, U(3)).Contains(e.mousePosition)) && Hit(key, row))
            {
                value = !value;
                if (value) Motion.Mark(Named("ring:", key));
            }
            Rect ring = new Rect(X + W - orb, Y + (row.height - orb) * 0.5f, orb, orb);
            Orb(key, ring, value);
            Rect nameAt = new Rect(left, top, nameW, line);
            if (hue.HasValue)
            {
                Color glow = hue.Value;
                glow.a = 1f;
                float lit = Motion.Ease(Named("neon:", key), value ? 1f : 0f, 0.25f);
                if (lit > 0.01f && Draw.Painting && !Locked)
                    Neon(new Rect(left + (icon.Any ? Icons.Side(fs) + U(6) : 0f), top, Ink.Measure(name, fs, true).x + U(4), line), name, fs, glow, lit);
            }
            Label(nameAt, name, icon, Dimmed(Body), fs, true, true);
            if (about != null)
                Ink.Put(new Rect(left, top + line + underTall, right - left, aboutTall), about, aboutFs, Dimmed(Soft), false, TextAnchor.UpperLeft, true);
            Y += row.height;
            rowAbove = true;
            return value;
        }

        private static void Neon(Rect at, string text, float fs, Color hue, float lit)
        {
            Ink.Keep = true;
            for (int ring = 1; ring <= 3; ring++)
            {
                float reach = U(1.5f) * ring;
                float share = ring == 1 ? 0.42f : ring == 2 ? 0.22f : 0.1f;
                Color glow = new Color(hue.r, hue.g, hue.b, lit * share);
                for (int i = 0; i < Around.Length; i++)
                    Ink.Put(new Rect(at.x + Around[i].x * reach, at.y + Around[i].y * reach, at.width, at.height), text, fs, glow, true, TextAnchor.MiddleLeft, false);
            }
            Ink.Keep = false;
        }

        private static string StateName(string english, bool value)
        {
            // An "Enabled" switch that is off reads, and looks up its icon and translation, as
            // "Disabled".
            return english == "Enabled" && !value ? "Disabled" : english;
        }

        internal static float SlideRow(string key, string label, float value, float min, float max, float step, Func<float, string> show)
        {
            Color? tint = NextTint;
            NextTint = null;
            Icon icon = Icons.For(label);
            label = Tr.T(label);
            if (Indexing)
            {
                Search.Add(label, key);
                return value;
            }
            EndChecks();
            if (releasedSlider == key && Event.current.type == EventType.Layout) releasedSlider = null;
            float fs = U(13);
            float tall = U(26);
            float need = Ink.Measure(label, fs, true).x + (icon.Any ? Icons.Side(fs) + U(6) : 0f) + U(4);
            float most = W * 0.42f;
            // A label needing more than 42% of the width, even at 70%, goes on its own line with
            // the slider under it.
            bool stacked = need * 0.7f > most;
            float labelW = stacked ? W : Mathf.Min(W >= U(WideRow) ? Mathf.Max(need, U(200)) : need, most);
            Rect row = new Rect(X, Y + U(3), W, stacked ? tall * 2f + U(2) : tall);
            Search.Mark(label, row);
            Label(new Rect(X, row.y, labelW, tall), label, icon, Dimmed(tint ?? Body), fs, true, true);
            Rect slide = stacked ? new Rect(X, row.y + tall + U(2), W, tall) : new Rect(X + labelW + U(8), row.y, W - labelW - U(8), tall);
            // The tint is handed on through NextTint, which Inline reads and clears.
            NextTint = tint;
            value = Inline(key, slide, value, min, max, step, show);
            NextTint = null;
            Y = row.yMax + U(4);
            rowAbove = false;
            return value;
        }

        internal static int SlideRow(string key, string label, int value, int min, int max, Func<int, string> show)
        {
            return Mathf.RoundToInt(SlideRow(key, label, value, min, max, 1f, ShowWhole(show)));
        }

        private static float Inline(string key, Rect area, float value, float min, float max, float step, Func<float, string> show)
        {
            Color? tint = NextTint;
            NextTint = null;
            string text = show != null ? show(value) : ValueText(value);
            float stepBy = step > 0f ? step : (max - min) / 100f;
            float tall = Mathf.Min(area.height, U(26));
            float stepW = tall * 1.32f;
            float boxW = Mathf.Max(U(44), Ink.Measure(text, U(12), true).x + U(14));
            float top = area.center.y - tall * 0.5f;
            Rect plus = new Rect(area.xMax - stepW, top, stepW, tall);
            Rect box = new Rect(plus.x - U(4) - boxW, top, boxW, tall);
            Rect minus = new Rect(box.x - U(4) - stepW, top, stepW, tall);
            value = Steps(key, minus, plus, value, min, max, step, stepBy);
            value = TypedValue(key, box, value, min, max, step, text);
            Rect rail = new Rect(area.x + U(7), area.y, minus.x - U(10) - area.x - U(7), area.height);
            // With under 30 units for a rail, only the buttons and the box show.
            if (rail.width < U(30)) return value;
            Rect grip = new Rect(rail.x - U(7), rail.y, rail.width + U(14), rail.height);
            Event e = Event.current;
            bool over = !Locked && Over(grip);
            if (!Locked && e.type == EventType.MouseDown && e.button == 0 && over)
            {
                Active = key;
                e.Use();
                value = Pick(e.mousePosition.x, rail, min, max, step, value);
                SliderTyped.Remove(key);
            }
            else if (Active == key && e.type == EventType.MouseDrag)
            {
                value = Pick(e.mousePosition.x, rail, min, max, step, value);
                e.Use();
            }
            else if (Active == key && e.rawType == EventType.MouseUp)
            {
                Active = null;
                releasedSlider = key;
                e.Use();
            }
            float range = max - min;
            float part = range <= 0f ? 0f : Mathf.Clamp01((value - min) / range);
            Rect track = new Rect(rail.x, rail.center.y - U(3), rail.width, U(6));
            Draw.Fill(track, Dimmed(Mist(new Color(1f, 1f, 1f, 0.12f))), U(3));
            Rect filled = new Rect(track.x, track.y, Mathf.Max(U(6), track.width * part), track.height);
            Draw.Image(filled, Raster.Sweep, Dimmed(Color.white), U(3));
            if (tint.HasValue) Draw.Fill(filled, Dimmed(tint.Value), U(3));
            Bounce thumb = Motion.Spring(Named("thumb:", key), 1f);
            thumb.Goal = Active == key ? 1.3f : 1f;
            Rect knob = Draw.Centred(new Vector2(rail.x + rail.width * part, track.center.y), U(14) * thumb.Value, U(14) * thumb.Value);
            Draw.Flat(Draw.Grow(new Rect(knob.x, knob.y + U(2), knob.width, knob.height), U(5)), Raster.Soft, Dimmed(new Color(0f, 0f, 0f, 0.4f)));
            Draw.Fill(knob, Dimmed(Color.white), knob.width * 0.5f);
            return value;
        }

        internal static void Section(string name, string tail, Color tailInk, float size = 16f)
        {
            if (Indexing)
            {
                if (!string.IsNullOrEmpty(name)) Search.Add(name, null);
                return;
            }
            EndChecks();
            float fs = U(size);
            float line = Ink.Line(fs, true) + U(4);
            Rect row = new Rect(X, Y + U(4), W, line);
            Draw.Image(new Rect(X, row.center.y - U(8), U(4), U(16)), Raster.Slant, Dimmed(Color.white), U(2));
            float x = X + U(12);
            float tailFs = U(13);
            float tailW = string.IsNullOrEmpty(tail) ? 0f : Ink.Measure(tail, tailFs, true).x + U(4);
            float room = Mathf.Max(U(40), X + W - x - tailW - U(12));
            float fitFs = fs;
            // Long names shrink to fit before the tail, with at least 40 units of room.
            string shown = Fit(name, ref fitFs, true, room);
            float nameW = Mathf.Min(room, Ink.Measure(shown, fitFs, true).x + U(4));
            Ink.Put(new Rect(x, row.y + Mathf.Max(1f, U(1)), nameW, line), shown, fitFs, new Color(0f, 0f, 0f, 0.3f), true, TextAnchor.MiddleLeft, false);
            Ink.Put(new Rect(x, row.y, nameW, line), shown, fitFs, Dimmed(Body), true, TextAnchor.MiddleLeft, false);
            x += nameW + U(8);
            if (tailW > 0f)
            {
                Ink.Put(new Rect(x, row.y, Mathf.Min(tailW, X + W - x), line), tail, tailFs, Dimmed(tailInk), true, TextAnchor.MiddleLeft, false);
                x += tailW + U(8);
            }
            if (X + W - x > U(16))
                Draw.Image(new Rect(x, row.center.y, X + W - x, Mathf.Max(1f, U(1))), Raster.Trail, Dimmed(Mist(new Color(1f, 1f, 1f, 0.35f))), 0f);
            Y = row.yMax + U(4);
            rowAbove = false;
        }

        internal static void Words(string english, Color ink)
        {
            string text = Tr.T(english);
            if (Indexing)
            {
                Search.Add(text, null);
                return;
            }
            float fs = U(13);
            Vector2 size = Ink.Measure(text, fs, true);
            float tall = BarTall();
            Ink.Put(Slot(size.x + U(4), tall), text, fs, Dimmed(ink), true, TextAnchor.MiddleLeft, false);
        }

        internal static void Rule(float alpha = 0.12f)
        {
            if (Indexing) return;
            EndChecks();
            Draw.Fill(new Rect(X, Y + U(4), W, Mathf.Max(1f, U(1))), Mist(new Color(1f, 1f, 1f, alpha)), 0f);
            Y += U(9);
            rowAbove = false;
        }

        // A switch that, when on, unfolds a tray of smaller switches beside it.
        internal static bool Unfold(string key, string label, bool value, Color colour, string[] subs, bool[] subOn, Color subColour, out int flipped)
        {
            flipped = -1;
            string text = Tr.T(label);
            if (Indexing)
            {
                Search.Add(text, key);
                // Each sub is indexed under the main key plus its index.
                for (int i = 0; i < subs.Length; i++) Search.Add(Tr.T(subs[i]), key + "." + i);
                return value;
            }
            EndFlow();
            EndChecks();
            if (_rightSlopes == null)
            {
                _rightSlopes = Slopes(TrayRight);
                _leftSlopes = Slopes(TrayLeft);
                _tallSlopes = Slopes(TrayTall);
            }
            if (!Folds.TryGetValue(key, out Tray tray))
            {
                // Past 64 trays, every tray and its texture is forgotten at once.
                if (Folds.Count > 64) ForgetFolds();
                // A new tray starts settled in the state it was asked for, with no animation.
                tray = new Tray { Want = value, Mode = value ? 2 : 0 };
                Folds[key] = tray;
            }
            if (tray.Want != value) FoldTo(tray, value);
            float phase = FoldPhase(tray, out bool shows, out float swell);
            // The on state eases on its own over 0.12 s, apart from the tray, and drives the glow.
            float on = Motion.Ease(Named("fold:", key), value ? 1f : 0f, 0.12f);
            float fs = U(Compact ? 12.5f : 13f);
            Icon icon = Icons.For(label);
            Vector2 measure = Ink.Measure(text, fs, true);
            float iconW = icon.Any ? Icons.Side(fs) + U(6) : 0f;
            float chipTall = ButtonHeight(measure.y);
            float chipW = measure.x + U(13) + iconW + U(34);
            float trayTall = chipTall * 1.12f;
            float subTall = chipTall * 0.8f;
            float inset = chipTall * 0.16f;
            float subGap = chipTall * 0.2f;
            float reach = chipTall * 0.33f;
            float subFs = fs * 0.92f;
            int count = Mathf.Min(subs.Length, SubWidths.Length);
            float subsW = 0f;
            for (int i = 0; i < count; i++)
            {
                SubWidths[i] = Ink.Measure(Tr.T(subs[i]), subFs, true).x + Mathf.Min(U(13), subTall * 0.5f) + U(28);
                subsW += SubWidths[i];
            }
            subsW += subGap * Mathf.Max(0, count - 1);
            float room = W - chipW - reach - U(2);
            // Subs shrink to fit beside the chip, down to 60% at least; below that they overflow.
            float fit = room > 0f && subsW + inset * 2f > room ? Mathf.Max(0.6f, (room - inset * 2f) / subsW) : 1f;
            float trayW = subsW * fit + inset * 2f;
            float top = Y + U(5);
            float rowTall = Mathf.Max(chipTall, trayTall);
            Rect chip = new Rect(X, top + (rowTall - chipTall) * 0.5f, chipW, chipTall);
            Y = top + rowTall + U(3);
            rowAbove = false;
            float chipEnd = chip.xMax;
            float middle = chip.center.y;
            float tall = Along(TrayTall, _tallSlopes, phase) * trayTall;
            // The tray widens to the subs' full width only late in the unfold, between phase 0.5
            // and 0.9.
            float late = SmoothStep(0.5f, 0.9f, phase);
            float left = chipEnd + Along(TrayLeft, _leftSlopes, phase) * chipTall;
            float right = chipEnd + Along(TrayRight, _rightSlopes, phase) * chipTall + (reach + trayW - 2f * chipTall) * late;
            // The body is never narrower than it is tall, so a short tray is a circle, not a
            // sliver.
            if (right - left < tall)
            {
                float mid = (left + right) * 0.5f;
                left = mid - tall * 0.5f;
                right = mid + tall * 0.5f;
            }
            Rect body = new Rect(left, middle - tall * 0.5f, right - left, tall);
            if (shows && Draw.Painting)
            {
                Rect area = new Rect(chip.xMax - chipTall, middle - trayTall * 0.5f - U(2), chipTall + reach + trayW + U(3), trayTall + U(4));
                PaintTray(tray, area, chip, body, phase, on, colour);
                if (tray.Picture != null) Draw.Image(area, tray.Picture, Dimmed(Color.white), 0f);
            }
            bool result;
            if (swell > 0.0001f)
            {
                Matrix4x4 matrix = GUI.matrix;
                if (Draw.Painting) GUIUtility.ScaleAroundPivot(new Vector2(1f + swell, 1f + swell), chip.center);
                // After closing, the chip grows by the swell about its own centre.
                result = SwatchIn(chip, key, text, value, colour, icon, fs, true);
                GUI.matrix = matrix;
            }
            else
            {
                result = SwatchIn(chip, key, text, value, colour, icon, fs, true);
            }
            if (shows && count > 0)
            {
                // Subs scale with the body as it grows, but never above the fitted size.
                float scale = Mathf.Min(fit, Mathf.Min((body.width - inset * 2f) / subsW, (body.height - inset * 2f) / subTall));
                float grown = fit > 0f ? scale / fit : 0f;
                if (scale > 0.03f)
                {
                    Matrix4x4 matrix = GUI.matrix;
                    float fade = fadeAll;
                    // Subs fade in once they pass 5% of full size, and are fully shown at 30%.
                    fadeAll = fade * Mathf.Clamp01((grown - 0.05f) * 4f);
                    Vector2 centre = body.center;
                    GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), centre);
                    // Subs can be pressed only when the tray is open and at full size.
                    bool live = tray.Mode == 2 && grown > 0.95f;
                    float along = centre.x - subsW * 0.5f;
                    for (int i = 0; i < count; i++)
                    {
                        Rect sub = new Rect(along, centre.y - subTall * 0.5f, SubWidths[i], subTall);
                        bool was = subOn[i];
                        // flipped reports the last sub whose state changed this frame; the caller
                        // applies it.
                        if (SwatchIn(sub, key + ".sub" + i, Tr.T(subs[i]), was, subColour, Icons.For(subs[i]), subFs, live) != was)
                            flipped = i;
                        along += SubWidths[i] + subGap;
                    }
                    GUI.matrix = matrix;
                    fadeAll = fade;
                }
            }
            return result;
        }

        private static void ForgetFolds()
        {
            // Tray textures are made with HideAndDontSave, so they are destroyed here by hand.
            foreach (Tray tray in Folds.Values)
                if (tray.Picture != null) UnityEngine.Object.Destroy(tray.Picture);
            Folds.Clear();
        }

        private static void FoldTo(Tray fold, bool want)
        {
            if (fold.Want == want) return;
            fold.Want = want;
            float now = Motion.Now;
            if (want)
            {
                float done = 0f;
                if (fold.Mode == 3)
                {
                    float closing = (now - fold.Since) / UnfoldClose;
                    // Reopening mid-close starts the opening clock at the phase the closing curve
                    // had reached, so the tray turns round where it stands instead of snapping
                    // shut first.
                    if (closing < 1f) done = 1f - Mathf.Pow(Mathf.Clamp01(closing), CloseBend);
                }
                fold.Mode = 1;
                // Backdating Since by done × UnfoldOpen makes the next FoldPhase read exactly
                // done.
                fold.Since = now - done * UnfoldOpen;
                return;
            }
            // A tray that is already shut has nothing to close, and no swell is started.
            if (fold.Mode == 0) return;
            float left = 0f;
            if (fold.Mode == 1)
            {
                float opened = Mathf.Clamp01((now - fold.Since) / UnfoldOpen);
                // The closing curve is 1 − c^CloseBend, so this exponent is its reciprocal (1 /
                // 0.85 ≈ 1.1765). It picks the closing time c whose phase equals how far the tray
                // had opened. For example, opened 0.5 gives c ≈ 0.443, and 1 − 0.443^0.85 ≈ 0.5,
                // so the shape does not jump. This exponent and CloseBend must change together.
                left = Mathf.Pow(1f - opened, 1.1764705f);
            }
            fold.Mode = 3;
            fold.Since = now - left * UnfoldClose;
        }

        private static float FoldPhase(Tray fold, out bool shows, out float swell)
        {
            swell = 0f;
            shows = false;
            float now = Motion.Now;
            if (fold.Mode == 1)
            {
                shows = true;
                float opening = (now - fold.Since) / UnfoldOpen;
                if (opening >= 1f)
                {
                    // This is the only place an opening tray becomes open (2). The mode advances
                    // while drawing, so it only moves on when Unfold is drawn.
                    fold.Mode = 2;
                    return 1f;
                }
                return Mathf.Clamp01(opening);
            }
            if (fold.Mode == 3)
            {
                float closing = (now - fold.Since) / UnfoldClose;
                if (closing < 1f)
                {
                    shows = true;
                    return 1f - Mathf.Pow(Mathf.Clamp01(closing), CloseBend);
                }
                // Past the end of closing, time is rescaled into the swell's own 0..1. With
                // UnfoldClose 0.32 and UnfoldSwell 0.07, 0.35 s after closing began gives closing
                // ≈ 1.094 and after ≈ 0.43.
                float after = (closing - 1f) * UnfoldClose / UnfoldSwell;
                if (after >= 1f)
                {
                    fold.Mode = 0;
                    return 0f;
                }
                // Dividing by the curve's own peak caps the chip's growth at SwellSize, so 0.04
                // means a 4% swell at the top of the shake.
                swell = SwellSize * Shake(after) / SwellPeak();
                return 0f;
            }
            // An open tray (2) shows in full, and a shut one (0) shows nothing.
            shows = fold.Mode == 2;
            return shows ? 1f : 0f;
        }

        private static float Shake(float y)
        {
            if (y <= 0f || y >= 1f) return 0f;
            // Rises from 0 at y = 0, peaks early, and returns to 0 at y = 1. The (1 − y)² factor
            // also flattens the slope there, so the swell ends without a visible step.
            return Mathf.Sin(Mathf.PI * y) * (1f - y) * (1f - y);
        }

        private static float SwellPeak()
        {
            if (_swellPeak > 0f) return _swellPeak;
            float peak = 0f;
            // The peak is sampled at 99 interior points and kept once found. A zero peak falls
            // back to 1, so the division in FoldPhase never divides by zero.
            for (int i = 1; i < 100; i++) peak = Mathf.Max(peak, Shake(i / 100f));
            _swellPeak = peak > 0f ? peak : 1f;
            return _swellPeak;
        }

        private static float SmoothStep(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            // Smoothstep 3t² − 2t³, clamped to 0..1. a must differ from b, or the division is by
            // zero.
            return t * t * (3f - (t + t));
        }

        // Monotone tangents for evenly spaced points.
        private static float[] Slopes(float[] ys)
        {
            // Needs at least two points, since chords[n − 2] and the 1 / (n − 1) spacing are
            // undefined below that. Points are taken as evenly spaced over 0..1, the way Along
            // reads them.
            int n = ys.Length;
            float step = 1f / (n - 1);
            float[] chords = new float[n - 1];
            float[] slopes = new float[n];
            for (int i = 0; i < n - 1; i++) chords[i] = (ys[i + 1] - ys[i]) / step;
            slopes[0] = chords[0];
            slopes[n - 1] = chords[n - 2];
            // Where neighbouring chords change sign, or one of them is flat, the tangent is zeroed
            // so the curve cannot overshoot that point.
            for (int i = 1; i < n - 1; i++)
                slopes[i] = chords[i - 1] * chords[i] <= 0f ? 0f : (chords[i - 1] + chords[i]) * 0.5f;
            for (int i = 0; i < n - 1; i++)
            {
                // A flat stretch stays flat: both of its ends get zero slope, so the curve does
                // not bulge between equal values, like the run of 2s that ends TrayRight.
                if (chords[i] == 0f)
                {
                    slopes[i] = 0f;
                    slopes[i + 1] = 0f;
                }
                else
                {
                    float a = slopes[i] / chords[i];
                    float b = slopes[i + 1] / chords[i];
                    float sum = a * a + b * b;
                    // Whenever a² + b² exceeds 9, the tangents are pulled back onto the circle of
                    // radius 3, which keeps each piece monotone. The negated test also sends NaN
                    // through the shrink.
                    if (!(sum <= 9f))
                    {
                        float shrink = 3f / Mathf.Sqrt(sum);
                        slopes[i] = shrink * a * chords[i];
                        slopes[i + 1] = shrink * b * chords[i];
                    }
                }
            }
            return slopes;
        }

        private static float Along(float[] ys, float[] m, float x)
        {
            x = Mathf.Clamp01(x);
            int n = ys.Length;
            float step = 1f / (n - 1);
            // Clamping i to n − 2 lets x = 1 land at t = 1 of the last piece instead of reading
            // past the array.
            int i = Mathf.Min(n - 2, (int)(x / step));
            float t = (x - i * step) / step;
            float t2 = t * t;
            float t3 = t2 * t;
            // This is cubic Hermite: the four basis terms weight the two end values and the two
            // end slopes. The slopes are scaled by the spacing because t runs 0..1 within each
            // piece.
            return (2f * t3 - 3f * t2 + 1f) * ys[i] + (t3 - 2f * t2 + t) * step * m[i] + (-2f * t3 + 3f * t2) * ys[i + 1] + (t3 - t2) * step * m[i + 1];
        }

        private static void PaintTray(Tray fold, Rect area, Rect chip, Rect tray, float tau, float on, Color colour)
        {
            int w = Mathf.Max(1, Mathf.CeilToInt(area.width));
            int h = Mathf.Max(1, Mathf.CeilToInt(area.height));
            bool light = OnLight;
            // The tray is redrawn only when its pixel size, phase, glow, light mode, or chip and
            // tray widths have moved past these tolerances. Otherwise last frame's texture is
            // drawn again.
            if (fold.Picture != null && fold.PicW == w && fold.PicH == h && Mathf.Abs(fold.MadeTau - tau) < 0.0005f &&
                Mathf.Abs(fold.MadeOn - on) < 0.01f && fold.MadeLight == light && Mathf.Abs(fold.MadeChipW - chip.width) < 0.01f &&
                Mathf.Abs(fold.MadeChipH - chip.height) < 0.01f && Mathf.Abs(fold.MadeTrayW - tray.width) < 0.01f) return;
            // The texture and its three scratch arrays are replaced only when the pixel size
            // changes, and the old texture is destroyed first.
            if (fold.Picture == null || fold.PicW != w || fold.PicH != h)
            {
                if (fold.Picture != null) UnityEngine.Object.Destroy(fold.Picture);
                fold.Picture = new Texture2D(w, h, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                fold.Pixels = new Color32[w * h];
                fold.Cover = new float[w * h];
                fold.Body = new float[w * h];
                fold.PicW = w;
                fold.PicH = h;
            }
            fold.MadeTau = tau;
            fold.MadeOn = on;
            fold.MadeLight = light;
            fold.MadeChipW = chip.width;
            fold.MadeChipH = chip.height;
            fold.MadeTrayW = tray.width;
            Rect chipIn = new Rect(chip.x - area.x, chip.y - area.y, chip.width, chip.height);
            Rect trayIn = new Rect(tray.x - area.x, tray.y - area.y, tray.width, tray.height);
            float chipTall = chipIn.height;
            // FillShape adds into Body, so it must start at zero.
            Array.Clear(fold.Body, 0, fold.Body.Length);
            int corners = NeckOutline(new Vector2(chipIn.xMax - chipTall * 0.5f, chipIn.center.y), chipTall * 0.5f,
                new Vector2(trayIn.x + trayIn.height * 0.5f, trayIn.center.y), trayIn.height * 0.5f,
                NeckSpread, NeckReach * chipTall, out float strength);
            if (corners > 2) FillShape(fold.Body, w, h, corners);
            for (int row = 0; row < h; row++)
            {
                float py = row + 0.5f;
                for (int col = 0; col < w; col++)
                {
                    float px = col + 0.5f;
                    int at = row * w + col;
                    float inTray = Mathf.Clamp01(0.5f - Rounded(px, py, trayIn, trayIn.height * 0.5f));
                    float inChip = Mathf.Clamp01(0.5f - Rounded(px, py, chipIn, chipTall * 0.5f));
                    // The shape is the tray plus the neck, and Cover adds the chip. Body then
                    // takes the chip back out, since the chip paints its own glass on top.
                    float shape = Mathf.Max(inTray, Mathf.Clamp01(fold.Body[at]));
                    fold.Cover[at] = Mathf.Max(shape, inChip);
                    fold.Body[at] = shape * (1f - inChip);
                }
            }
            Color ink = light ? new Color(0f, 0f, 0f, 1f) : Color.white;
            float fill = light ? 0.06f : 0.08f;
            float edge = light ? 0.18f : 0.24f;
            float highest = Mathf.Min(chipIn.y, trayIn.y);
            float fall = Mathf.Max(1f, (Mathf.Max(chipIn.yMax, trayIn.yMax) - highest) * 0.6f);
            float glowFrom = chipIn.xMax - 2f;
            float glowW = Mathf.Max(1f, U(12));
            float glow = 0.85f * strength * Mathf.Clamp01(on);
            for (int row = 0; row < h; row++)
            {
                float py = row + 0.5f;
                // The top sheen fades down across the upper 60% of the combined height. There is
                // none on light surfaces and none above the shapes.
                float sheen = light ? 0f : Mathf.Max(0f, 0.16f * (1f - (py - highest) / fall));
                if (py < highest) sheen = 0f;
                for (int col = 0; col < w; col++)
                {
                    int at = row * w + col;
                    float body = fold.Body[at];
                    float near = fold.Cover[at];
                    // A pixel's rim is how much more covered any of its four neighbours is than
                    // itself, so only the outside edge of the whole outline lights.
                    if (col > 0) near = Mathf.Max(near, fold.Cover[at - 1]);
                    if (col < w - 1) near = Mathf.Max(near, fold.Cover[at + 1]);
                    if (row > 0) near = Mathf.Max(near, fold.Cover[at - w]);
                    if (row < h - 1) near = Mathf.Max(near, fold.Cover[at + w]);
                    float rim = Mathf.Max(0f, near - fold.Cover[at]);
                    // The rim fades out within about 1.5 pixels of the chip's outline, leaving
                    // that edge to the chip's own rim.
                    if (rim > 0f) rim *= 1f - Mathf.Clamp01(1.5f - Rounded(col + 0.5f, py, chipIn, chipTall * 0.5f));
                    float alpha = fill * body;
                    alpha += sheen * body * (1f - alpha);
                    float red = ink.r;
                    float green = ink.g;
                    float blue = ink.b;
                    float across = (col + 0.5f - glowFrom) / glowW;
                    if (glow > 0.002f && across >= 0f && across < 1f && body > 0f)
                    {
                        float tint = glow * (1f - across) * body;
                        // Straight-alpha "over" compositing: the glow goes over the body here, and
                        // the rim goes over both below.
                        float total = tint + alpha * (1f - tint);
                        if (total > 0f)
                        {
                            red = (colour.r * tint + red * alpha * (1f - tint)) / total;
                            green = (colour.g * tint + green * alpha * (1f - tint)) / total;
                            blue = (colour.b * tint + blue * alpha * (1f - tint)) / total;
                        }
                        alpha = total;
                    }
                    if (rim > 0f)
                    {
                        float line = edge * Mathf.Clamp01(rim);
                        float total = line + alpha * (1f - line);
                        if (total > 0f)
                        {
                            red = (ink.r * line + red * alpha * (1f - line)) / total;
                            green = (ink.g * line + green * alpha * (1f - line)) / total;
                            blue = (ink.b * line + blue * alpha * (1f - line)) / total;
                        }
                        alpha = total;
                    }
                    // Rows are written bottom-up, because Texture2D pixel rows start at the bottom
                    // while GUI y grows downward.
                    fold.Pixels[(h - 1 - row) * w + col] = new Color32((byte)(red * 255f + 0.5f), (byte)(green * 255f + 0.5f),
                        (byte)(blue * 255f + 0.5f), (byte)(Mathf.Clamp01(alpha) * 255f + 0.5f));
                }
            }
            fold.Picture.SetPixels32(fold.Pixels);
            // Applied with no mipmaps and left readable, so it can be rewritten in place next
            // frame.
            fold.Picture.Apply(false, false);
        }

        // Signed distance from a point to a rounded rectangle.
        private static float Rounded(float x, float y, Rect r, float radius)
        {
            radius = Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f);
            float dx = Mathf.Abs(x - r.center.x) - (r.width * 0.5f - radius);
            float dy = Mathf.Abs(y - r.center.y) - (r.height * 0.5f - radius);
            float outX = Mathf.Max(dx, 0f);
            float outY = Mathf.Max(dy, 0f);
            // Negative inside, zero on the outline, positive outside. Callers take clamp01(0.5 −
            // d) as a one-pixel soft edge, so a pixel centred on the outline gets 0.5. The radius
            // is capped at half the short side, so a thin rect stays a pill.
            return Mathf.Sqrt(outX * outX + outY * outY) + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
        }

        private static Vector2 OnCircle(Vector2 c, float r, float angle)
        {
            return new Vector2(c.x + r * Mathf.Cos(angle), c.y + r * Mathf.Sin(angle));
        }

        private static Vector2 Bend(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float t)
        {
            float u = 1f - t;
            return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
        }

        // The outline of the neck joining two circles, as two cubic bends; returns
        // how many points it wrote, and how strongly the circles pull together.
        private static int NeckOutline(Vector2 c1, float r1, Vector2 c2, float r2, float spread, float reach, out float strength)
        {
            strength = 0f;
            float dx = c2.x - c1.x;
            float dy = c2.y - c1.y;
            float apart = Mathf.Sqrt(dx * dx + dy * dy);
            float most = r1 + r2 + reach;
            // No neck is drawn when the second circle is under half a unit, when the circles are
            // farther apart than their radii plus reach, or when one sits inside the other, where
            // the crossing angles below have no meaning.
            if (r2 < 0.5f || apart >= most || apart <= Mathf.Abs(r1 - r2) + 0.01f) return 0;
            float soft = Mathf.Max(2f, 0.15f * (r1 + r2));
            // Strength falls from 1 to 0 across the last soft units before the circles are too far
            // apart, a band at least 2 units wide. It also scales the glow in PaintTray.
            strength = 1f - SmoothStep(most - soft, most, apart);
            float open = spread * strength;
            if (open < 0.01f) return 0;
            float pi = Mathf.PI;
            float angle = Mathf.Atan2(dy, dx);
            float meet1 = 0f;
            float meet2 = 0f;
            // Where the circles overlap, meet1 and meet2 are the angles at each centre to where
            // the circles cross, from the law of cosines. When the circles are apart, both stay 0.
            if (apart < r1 + r2)
            {
                meet1 = Mathf.Acos(Mathf.Clamp((r1 * r1 + apart * apart - r2 * r2) / (2f * r1 * apart), -1f, 1f));
                meet2 = Mathf.Acos(Mathf.Clamp((r2 * r2 + apart * apart - r1 * r1) / (2f * r2 * apart), -1f, 1f));
            }
            // This is the angle at which one line touches both circles. open blends each neck end
            // from the crossing point toward this tangent point.
            float tangent = Mathf.Acos(Mathf.Clamp((r1 - r2) / apart, -1f, 1f));
            float upper1 = angle + meet1 + (tangent - meet1) * open;
            float lower1 = angle - meet1 - (tangent - meet1) * open;
            float upper2 = angle + pi - meet2 - (pi - meet2 - tangent) * open;
            float lower2 = angle - pi + meet2 + (pi - meet2 - tangent) * open;
            Vector2 p1 = OnCircle(c1, r1, upper1);
            Vector2 q1 = OnCircle(c1, r1, lower1);
            Vector2 p2 = OnCircle(c2, r2, upper2);
            Vector2 q2 = OnCircle(c2, r2, lower2);
            float sum = r1 + r2;
            // The handle length shrinks with the gap between the neck ends and with how close the
            // centres are, so a short neck does not loop over itself.
            float handle = Mathf.Min(open * 2.4f, (p2 - p1).magnitude / sum) * Mathf.Min(1f, apart * 2f / sum);
            Vector2 p1Handle = OnCircle(p1, r1 * handle, upper1 - pi * 0.5f);
            Vector2 p2Handle = OnCircle(p2, r2 * handle, upper2 + pi * 0.5f);
            Vector2 q2Handle = OnCircle(q2, r2 * handle, lower2 - pi * 0.5f);
            Vector2 q1Handle = OnCircle(q1, r1 * handle, lower1 + pi * 0.5f);
            int count = 0;
            // Writes 13 points along the upper bend, then 13 back along the lower one: 26 in all,
            // the size of NeckShape. The polygon closes from the last point to the first.
            for (int i = 0; i <= 12; i++) NeckShape[count++] = Bend(p1, p1Handle, p2Handle, p2, i / 12f);
            for (int i = 0; i <= 12; i++) NeckShape[count++] = Bend(q2, q2Handle, q1Handle, q1, i / 12f);
            return count;
        }

        // Adds the coverage of the neck outline to each pixel, four sub-rows a row.
        private static void FillShape(float[] into, int w, int hgt, int corners)
        {
            float low = float.MaxValue;
            float high = float.MinValue;
            for (int i = 0; i < corners; i++)
            {
                low = Mathf.Min(low, NeckShape[i].y);
                high = Mathf.Max(high, NeckShape[i].y);
            }
            int first = Mathf.Max(0, Mathf.FloorToInt(low));
            int last = Mathf.Min(hgt - 1, Mathf.CeilToInt(high));
            for (int row = first; row <= last; row++)
            {
                for (int sub = 0; sub < 4; sub++)
                {
                    // Each pixel row is sampled at four heights, and each sample adds a quarter of
                    // the covered width, so a pixel covered at all four gets 1.
                    float y = row + (sub + 0.5f) * 0.25f;
                    int hits = 0;
                    for (int i = 0; i < corners && hits < Crossings.Length; i++)
                    {
                        Vector2 a = NeckShape[i];
                        Vector2 b = NeckShape[(i + 1) % corners];
                        // The half-open test on y counts a vertex lying exactly on the sample line
                        // once, so crossings always pair up. The 26-edge outline gives at most 26
                        // crossings, under the 32 that Crossings holds.
                        if ((a.y <= y) != (b.y <= y)) Crossings[hits++] = a.x + (y - a.y) * (b.x - a.x) / (b.y - a.y);
                    }
                    // This is an insertion sort, cheap for a handful of crossings and free of
                    // allocation.
                    for (int i = 1; i < hits; i++)
                    {
                        float value = Crossings[i];
                        int j = i - 1;
                        for (; j >= 0 && Crossings[j] > value; j--) Crossings[j + 1] = Crossings[j];
                        Crossings[j + 1] = value;
                    }
                    // Even–odd fill: sorted crossings pair up into inside spans, clipped to the
                    // picture's width.
                    for (int i = 0; i + 1 < hits; i += 2)
                    {
                        float from = Mathf.Max(0f, Crossings[i]);
                        float to = Mathf.Min(w, Crossings[i + 1]);
                        if (to <= from) continue;
                        for (int x = (int)from, end = Mathf.Min(w - 1, (int)to); x <= end; x++)
                        {
                            // The first and last pixel of a span get only the part they cover, so
                            // edges come out smooth.
                            float cover = Mathf.Min(to, x + 1f) - Mathf.Max(from, x);
                            if (cover > 0f) into[row * w + x] += cover * 0.25f;
                        }
                    }
                }
            }
        }

        internal static void NamesHint(string key, string shown, List<string> names)
        {
            if (Indexing) return;
            float fs = U(12);
            Vector2 size = Ink.Measure(shown, fs, true);
            Rect r = Slot(size.x + U(6), BarTall());
            Ink.Put(r, shown, fs, Dimmed(Soft), true, TextAnchor.MiddleLeft, false);
            if (!Draw.Painting) return;
            float under = r.center.y + size.y * 0.5f + U(1);
            Draw.Fill(new Rect(r.x, under, size.x, Mathf.Max(1f, U(1))), Dimmed(new Color(1f, 1f, 1f, 0.22f)), 0f);
            if (Locked || names == null || names.Count == 0 || !Over(r)) return;
            if (tipKey != key || Time.frameCount - tipFrame > 1)
            {
                tipKey = key;
                tipSince = Motion.Now;
            }
            tipFrame = Time.frameCount;
            if (Motion.Now - tipSince < 0.35f) return;
            tipNames = names;
            tipText = null;
            tipScreen = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
        }

        private static void PaintNames(Rect within, List<string> names)
        {
            int count = names.Count;
            // At least four names go in a column, and at most four columns are made: 10 names make
            // 3 columns of 4, and 30 make 4 columns of 8.
            int perColumn = Mathf.Max(4, Mathf.CeilToInt(count / 4f));
            int columns = Mathf.CeilToInt(count / (float)perColumn);
            float fs = U(12);
            float line = Ink.Line(fs, false);
            float gap = U(18);
            float width = 0f;
            for (int col = 0; col < columns; col++)
            {
                float widest = 0f;
                for (int row = 0; row < perColumn; row++)
                {
                    int i = col * perColumn + row;
                    if (i < count) widest = Mathf.Max(widest, Ink.Measure(names[i], fs, false).x);
                }
                width += widest + (col > 0 ? gap : 0f);
            }
            int rows = Mathf.Min(perColumn, count);
            Vector2 at = GUIUtility.ScreenToGUIPoint(tipScreen) + new Vector2(U(14), U(18));
            Rect box = new Rect(at.x, at.y, width + U(20), rows * line + U(12));
            // The box is pulled left to stay inside, but never past the left edge.
            if (box.xMax > within.xMax - U(6)) box.x = Mathf.Max(within.x + U(6), within.xMax - U(6) - box.width);
            if (box.yMax > within.yMax - U(6)) box.y = at.y - U(26) - box.height;
            Draw.Fill(box, new Color(0.07f, 0.08f, 0.1f, 0.96f), U(8));
            Draw.Line(box, AmberEdge, Mathf.Max(1f, U(1)), U(8));
            float x = box.x + U(10);
            for (int col = 0; col < columns; col++)
            {
                float widest = 0f;
                for (int row = 0; row < perColumn; row++)
                {
                    int i = col * perColumn + row;
                    if (i >= count) break;
                    Ink.Put(new Rect(x, box.y + U(6) + row * line, U(600), line), names[i], fs, Amber, false, TextAnchor.UpperLeft, false);
                    widest = Mathf.Max(widest, Ink.Measure(names[i], fs, false).x);
                }
                x += widest + gap;
            }
        }
    }
}
