/*
 * Draws three host overlays as IMGUI windows: a performance meter, a slot viewer listing each
 * player's slot lines, and a movable, resizable players panel with tabs. Attach registers Measure,
 * DrawOverlay and Pressed with Hub; Measure gathers frame timings into half-second windows and
 * caches the meter's text, and DrawOverlay paints whichever overlays are on while Kit.S holds the
 * window scale. Each overlay's outer method sets the window rect and follows drags that leave the
 * window, and its inside callback paints and starts those drags. The panel shares mouse ownership
 * with Deck through the PanelOpen setter and Deck.OtherNeedsMouse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using AllInOneHost.Features;
using AllInOneHost.Game;
using AllInOneHost.Guards;
using AllInOneHost.Ui;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Pages
{
    internal static class Overlays
    {
        /// <summary>
        /// Cached once, so the GUI.Window calls made during every GUI event do not convert the
        /// method group into a new delegate each time.
        /// </summary>
        private static readonly GUI.WindowFunction MeterCall = MeterInside;
        private static readonly GUI.WindowFunction ViewerCall = ViewerInside;
        /// <summary>
        /// Built by MeasureViewer on Repaint and read by ViewerInside, so the box size and the
        /// drawn rows come from the same list of players.
        /// </summary>
        private static readonly List<KeyValuePair<PlayerAvatar, List<string>>> _viewerRows = new List<KeyValuePair<PlayerAvatar, List<string>>>();
        private static readonly GUI.WindowFunction PanelCall = PanelInside;

        private static readonly string[] PanelTabs = { "Players", "Bans", "Player Actions", "Settings" };
        /// <summary>
        /// Matched to PanelTabs by index; the selected tab's entry names the sheet given to
        /// Kit.CardScroll and Kit.BeginSheet.
        /// </summary>
        private static readonly string[] PanelSheets = { "panel.0", "panel.1", "panel.2", "panel.3" };

        private static bool _panel;

        internal static bool PanelOpen
        {
            get { return _panel; }
            // Setting the current value again does nothing. Opening remembers the mouse only when
            // Deck is hidden, and closing gives it back only then; _raise makes the next Panel
            // call bring the window to front and focus it.
            set
            {
                if (value == _panel) return;
                if (value && !Deck.Shown) Deck.RememberMouse();
                _panel = value;
                if (value) _raise = true;
                if (!value && !Deck.Shown) Deck.GiveMouseBack();
            }
        }

        internal static void Attach()
        {
            // Deck asks this delegate whether the panel still needs the mouse.
            Deck.OtherNeedsMouse = delegate { return _panel; };
            Hub.Join("Overlays", Measure, DrawOverlay, Pressed);
        }

        /// <summary>
        /// An unbound key arrives as KeyCode.None and is ignored. The meter toggle works at any
        /// time, but the panel key only works while hosting.
        /// </summary>
        private static void Pressed(KeyCode key)
        {
            if (key == KeyCode.None) return;
            if (key == Opt.Keys.Overlay.Value) { Opt.Me.Overlay.Value = !Opt.Me.Overlay.Value; return; }
            if (key == Opt.Keys.PlayersPanel.Value && World.Host) PanelOpen = !PanelOpen;
        }

        private static void DrawOverlay()
        {
            // With no current event nothing can be drawn. Kit.S is swapped for the window scale
            // here, and the finally block restores the earlier value after every path, including a
            // thrown exception.
            if (Event.current == null) return;

            Kit.Calm();
            Raster.Ready();
            Ink.Prepare();

            float computed = Kit.S;
            Kit.S = Window.CurrentScale();
            try
            {
                if (Opt.Me.Overlay.Value) Performance();
                if (Pockets.ViewerOpen && Opt.Me.SlotViewer.Value && World.Host) Viewer();
                if (_panel)
                {
                    // Hosting ended, so the panel shuts itself. This goes through the setter so
                    // the mouse is handed back. The finally
                    // block still restores Kit.S.
                    if (!World.Host) { PanelOpen = false; return; }
                    Panel();
                }
            }
            finally
            {
                Kit.S = computed;
            }
        }

        /// <summary>
        /// Running totals for the current half-second window; the shown values below change only
        /// when a window closes.
        /// </summary>
        private static int _frameCount;
        private static float _span;
        private static float _worstNow;

        private static float _worstShown;
        private static float _fps;
        private static float _ms;
        private static float _modMs;
        private static long _modBefore;
        private static long _modSum;
        private static int _ping;

        /// <summary>
        /// The three overlay windows use distinct ids so Unity keeps their order and input apart.
        /// </summary>
        private const int MeterId = 0x41494F34;
        private static bool _dragging;
        private static Vector2 _grab;
        private static Rect _meterBox;

        private static void Measure()
        {
            // While the meter is off, _modBefore keeps pace with Meter.OursEver, so turning it
            // back on does not charge all the time spent meanwhile to the first window.
            if (!Opt.Me.Overlay.Value) { _modBefore = Meter.OursEver; return; }

            float delta = Time.unscaledDeltaTime;
            _frameCount++;
            _span += delta;
            _worstNow = Mathf.Max(_worstNow, delta);

            long ours = Meter.OursEver;
            // Only the growth of Meter.OursEver since the last call is added, so _modSum holds
            // Stopwatch ticks for this window alone.
            _modSum += ours - _modBefore;
            _modBefore = ours;

            // Example: 30 calls totalling 0.5 s give 60 FPS and 16.7 ms. With a Stopwatch
            // frequency of 10,000,000 and 1,500,000 ticks summed, that is 150 ms, or 5 ms per
            // frame.
            if (_span < 0.5f) return;

            _fps = _frameCount / _span;
            _ms = _span * 1000f / _frameCount;
            _modMs = (float)(_modSum * 1000d / Stopwatch.Frequency / _frameCount);
            _worstShown = _worstNow * 1000f;

            // -1 means no ping, because the game is not in a room or the call threw; Lines then
            // leaves the ping text out.
            try { _ping = PhotonNetwork.InRoom ? PhotonNetwork.GetPing() : -1; }
            catch { _ping = -1; }

            // The totals reset and the strings are rebuilt only when a window closes, so the meter
            // text changes at most about twice a second.
            _frameCount = 0;
            _span = 0f;
            _worstNow = 0f;
            _modSum = 0L;
            Lines();
        }

        private static string _first;
        private static string _second;
        private static string _third;

        private static void Lines()
        {
            _first = _fps.ToString("0", CultureInfo.InvariantCulture) + " FPS   " + _ms.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
            _second = (_ping >= 0 ? Tr.T("Ping") + " " + _ping + " ms   " : "")
                + Tr.T("Worst") + " " + _worstShown.ToString("0", CultureInfo.InvariantCulture) + " ms";
            _third = "All In One Host " + _modMs.ToString("0.00", CultureInfo.InvariantCulture) + " ms";
        }

        private static void Performance()
        {
            // Before the first half-second window closes the strings are null, so they are built
            // from the zeroed values.
            if (_first == null) Lines();

            float scale = Opt.Me.OverlaySize.Value;
            float big = 15f * scale;
            float small = 11.5f * scale;
            float width = Mathf.Max(Ink.Measure(_first, big, true).x,
                                    Mathf.Max(Ink.Measure(_second, small, false).x, Ink.Measure(_third, small, false).x)) + 20f * scale;
            float height = Ink.Line(big, true) + Ink.Line(small, false) * 2f + 14f * scale;

            // A negative stored position means no position was saved yet, so the meter sits 8 px
            // from the left edge and 32% down the screen. Clamping keeps it fully on screen, and
            // the Max(0, ...) holds the limit at zero when the box is wider or taller than the
            // screen.
            float left = Opt.Me.OverlayX.Value >= 0f ? Opt.Me.OverlayX.Value : 8f;
            float top = Opt.Me.OverlayY.Value >= 0f ? Opt.Me.OverlayY.Value : Screen.height * 0.32f;
            left = Mathf.Clamp(left, 0f, Mathf.Max(0f, Screen.width - width));
            top = Mathf.Clamp(top, 0f, Mathf.Max(0f, Screen.height - height));

            _meterBox = new Rect(left, top, width, height);

            Event current = Event.current;
            // Drags may only begin while Deck is shown, so one in progress is dropped when Deck
            // hides.
            if (!Deck.Shown) _dragging = false;

            GUI.Window(MeterId, _meterBox, MeterCall, GUIContent.none, GUIStyle.none);

            if (current.type == EventType.Repaint) GUI.BringWindowToFront(MeterId);

            // Here the pointer is in screen space, so it goes straight to Carry; MeterInside adds
            // the window position for the same step. rawType catches the release even after
            // another handler used it.
            if (_dragging && current.type == EventType.MouseDrag)
            {
                Carry(current.mousePosition);
                current.Use();
            }
            if (_dragging && current.rawType == EventType.MouseUp) _dragging = false;
        }

        /// <summary>
        /// The stored position is the top-left corner, found as the pointer minus the grab offset.
        /// Example: grab (20, 5) and pointer (300, 200) store (280, 195). Only the lower bound is
        /// clamped here; Performance clamps the far edges when drawing.
        /// </summary>
        private static void Carry(Vector2 screen)
        {
            Opt.Me.OverlayX.Value = Mathf.Max(0f, screen.x - _grab.x);
            Opt.Me.OverlayY.Value = Mathf.Max(0f, screen.y - _grab.y);
        }

        private static void MeterInside(int id)
        {
            Event current = Event.current;
            Rect bounds = new Rect(0f, 0f, _meterBox.width, _meterBox.height);

            // A left press inside the meter while Deck is shown starts a drag and records the
            // window-local grab point; input is handled before painting, and painting happens only
            // on Repaint.
            if (Deck.Shown && current.type == EventType.MouseDown && current.button == 0 && bounds.Contains(current.mousePosition))
            {
                _dragging = true;
                _grab = current.mousePosition;
                current.Use();
                return;
            }
            if (_dragging && current.type == EventType.MouseDrag)
            {
                Carry(current.mousePosition + _meterBox.position);
                current.Use();
                return;
            }
            if (_dragging && current.rawType == EventType.MouseUp) { _dragging = false; current.Use(); return; }

            if (current.type != EventType.Repaint) return;

            float scale = Opt.Me.OverlaySize.Value;
            float big = 15f * scale;
            float small = 11.5f * scale;
            float lineBig = Ink.Line(big, true);
            float lineSmall = Ink.Line(small, false);

            Draw.Fill(bounds, new Color(0.03f, 0.04f, 0.06f, 0.72f), 8f * scale);
            if (_dragging) Draw.Line(bounds, Palette.Fade(Palette.B, 0.8f), 1f, 8f * scale);

            // The first line is green-like at 50 FPS or above, amber from 30 up to 50, and the bad
            // color below 30.
            Color heat = _fps >= 50f ? Kit.Good : _fps >= 30f ? Kit.Amber : Kit.Bad;
            float inset = 10f * scale;
            float top = 6f * scale;

            Ink.Put(new Rect(inset, top, bounds.width, lineBig), _first, big, heat, true, TextAnchor.MiddleLeft, false);
            Ink.Put(new Rect(inset, top + lineBig, bounds.width, lineSmall), _second, small, Kit.Body, false, TextAnchor.MiddleLeft, false);
            Ink.Put(new Rect(inset, top + lineBig + lineSmall, bounds.width, lineSmall), _third, small, Kit.Soft, false, TextAnchor.MiddleLeft, false);
        }

        private const int ViewerId = 0x41494F32;
        private static Rect _viewerBox;

        private static void Viewer()
        {
            Event current = Event.current;
            // The box is measured only on Repaint, so other events reuse the box from the last
            // repaint. A zero-width box means no repaint has measured it yet, and the window is
            // skipped.
            if (current.type == EventType.Repaint) MeasureViewer();
            if (_viewerBox.width < 1f) return;

            GUI.Window(ViewerId, _viewerBox, ViewerCall, GUIContent.none, GUIStyle.none);
            if (current.type == EventType.Repaint) GUI.BringWindowToFront(ViewerId);
        }

        private static void MeasureViewer()
        {
            _viewerRows.Clear();

            float big = Kit.U(12.5f);
            float small = Kit.U(11f);
            float lineBig = Ink.Line(big, true);
            float lineSmall = Ink.Line(small, false);
            float inset = Kit.U(10f);

            // Height starts with both insets, the title line and a 4-unit gap. Each player then
            // adds a name line, at least one small line for the "empty" placeholder, and another
            // gap.
            float height = inset * 2f + Ink.Line(Kit.U(12f), true) + Kit.U(4f);
            float width = Kit.U(160f);
            width = Mathf.Max(width, Ink.Measure(ViewerTitle(), Kit.U(12f), true).x + inset * 2f);

            foreach (PlayerAvatar avatar in World.Everyone())
            {
                if (avatar == null) continue;
                List<string> lines = Pockets.SlotLines(avatar);
                _viewerRows.Add(new KeyValuePair<PlayerAvatar, List<string>>(avatar, lines));

                height += lineBig + lineSmall * Mathf.Max(1, lines.Count) + Kit.U(4f);
                width = Mathf.Max(width, Ink.Measure(World.Name(avatar), big, true).x + inset * 2f);
                // Slot lines are drawn indented by two insets and end one inset short of the right
                // edge, so they need three insets of width against two for names.
                foreach (string line in lines) width = Mathf.Max(width, Ink.Measure(line, small, false).x + inset * 3f);
            }

            // In free mode the configured size, scaled by Kit.U, is used as is. Otherwise the
            // measured width is capped at 40% of the screen and the height at the screen height
            // minus 40 px.
            float fittedWidth = Opt.Me.SlotViewerFree.Value ? Kit.U(Opt.Me.SlotViewerWidth.Value) : Mathf.Min(width, Screen.width * 0.4f);
            float fittedHeight = Opt.Me.SlotViewerFree.Value ? Kit.U(Opt.Me.SlotViewerHeight.Value) : Mathf.Min(height, Screen.height - 40f);

            // The box is anchored 12 px from the right edge and 60 px from the top, so it grows
            // leftward as it widens.
            _viewerBox = new Rect(Screen.width - fittedWidth - 12f, 60f, fittedWidth, fittedHeight);
        }

        private static string ViewerTitle()
        {
            return Tr.T("Slot Viewer") + "  (" + Pockets.KeyName(Opt.Keys.SlotViewer.Value) + ")";
        }

        private static void ViewerInside(int id)
        {
            // Only Repaint is drawn; the window takes no input. Kit.S is set again here and
            // Kit.View is replaced by a rect far larger than any screen before drawing.
            if (Event.current.type != EventType.Repaint) return;

            try
            {
                Kit.S = Window.CurrentScale();
                Kit.View = new Rect(-100000f, -100000f, 200000f, 200000f);

                float width = _viewerBox.width;
                Rect box = new Rect(0f, 0f, width, _viewerBox.height);
                float big = Kit.U(12.5f);
                float small = Kit.U(11f);
                float lineBig = Ink.Line(big, true);
                float lineSmall = Ink.Line(small, false);
                float inset = Kit.U(10f);

                Draw.Fill(box, new Color(0.03f, 0.04f, 0.06f, 0.82f), Kit.U(10f));
                Draw.Line(box, new Color(1f, 1f, 1f, 0.12f), 1f, Kit.U(10f));

                float top = inset;
                Ink.Put(new Rect(inset, top, width - inset * 2f, Ink.Line(Kit.U(12f), true)), ViewerTitle(), Kit.U(12f), Kit.Soft, true, TextAnchor.MiddleLeft, false);
                top += Ink.Line(Kit.U(12f), true) + Kit.U(4f);

                foreach (KeyValuePair<PlayerAvatar, List<string>> row in _viewerRows)
                {
                    // Rows that would start below the bottom edge are left out, since the viewer
                    // has no scrolling. Slot lines are cut the same way below.
                    if (top > box.yMax - lineBig) break;

                    Ink.Put(new Rect(inset, top, width - inset * 2f, lineBig), World.Name(row.Key), big, Pockets.TintOf(row.Key), true, TextAnchor.MiddleLeft, false);
                    top += lineBig;

                    // A player with no slot lines gets an "empty" placeholder line, and the loop
                    // after it then draws nothing.
                    if (row.Value.Count == 0)
                    {
                        Ink.Put(new Rect(inset * 2f, top, width - inset * 3f, lineSmall), Tr.T("empty"), small, Kit.Faint, false, TextAnchor.MiddleLeft, false);
                        top += lineSmall;
                    }

                    foreach (string line in row.Value)
                    {
                        if (top > box.yMax - lineSmall) break;
                        Ink.Put(new Rect(inset * 2f, top, width - inset * 3f, lineSmall), line, small, Kit.Body, false, TextAnchor.MiddleLeft, false);
                        top += lineSmall;
                    }
                    top += Kit.U(4f);
                }
            }
            catch (Exception exception) { HostPlugin.Journal.LogError("[slot viewer] " + exception); }
        }

        private const int PanelId = 0x41494F33;
        /// <summary>
        /// _scroll is the offset drawn now and _scrollGoal the target it eases toward. _content is
        /// the page height measured on the last pass, and _moving and _sizing mark a header drag or
        /// a corner-grip drag.
        /// </summary>
        private static int _tab;
        private static float _scroll;
        private static float _scrollGoal;
        private static float _content;
        private static bool _moving;
        private static bool _sizing;
        private static bool _raise;

        private static Vector2 _offset;
        private static Vector2 _sizeGrab;
        private static Rect _panelBox;

        private static void Panel()
        {
            Event current = Event.current;
            float scale = Kit.S;

            // Stored size is unscaled and is multiplied by Kit.S, then capped to the screen minus
            // 8 px. The stored position is clamped so the whole panel stays on screen.
            float width = Mathf.Min(Opt.Team.PanelWidth.Value * scale, Screen.width - 8f);
            float height = Mathf.Min(Opt.Team.PanelHeight.Value * scale, Screen.height - 8f);
            float left = Mathf.Clamp(Opt.Team.PanelLeft.Value, 0f, Mathf.Max(0f, Screen.width - width));
            float top = Mathf.Clamp(Opt.Team.PanelTop.Value, 0f, Mathf.Max(0f, Screen.height - height));
            _panelBox = new Rect(left, top, width, height);

            Deck.TakeMouse();
            GUI.Window(PanelId, _panelBox, PanelCall, GUIContent.none, GUIStyle.none);

            if (_raise)
            {
                GUI.BringWindowToFront(PanelId);
                GUI.FocusWindow(PanelId);
                _raise = false;
            }

            // Drags keep following the pointer here once it leaves the window. A held card is
            // moved by Kit.FollowCard, and otherwise the header drag or the grip drag updates the
            // stored settings.
            if (_moving || _sizing || Kit.CardHeld)
            {
                if (current.type == EventType.MouseDrag)
                {
                    Vector2 mouse = current.mousePosition;
                    if (!_moving && !_sizing) Kit.FollowCard(mouse);
                    else if (_moving)
                    {
                        // _offset is the window-local press point, so the screen pointer minus it
                        // is the new top-left corner.
                        Opt.Team.PanelLeft.Value = Mathf.Clamp(mouse.x - _offset.x, 0f, Mathf.Max(0f, Screen.width - width));
                        Opt.Team.PanelTop.Value = Mathf.Clamp(mouse.y - _offset.y, 0f, Mathf.Max(0f, Screen.height - height));
                    }
                    else
                    {
                        // _sizeGrab is the distance from the press to the bottom-right corner, so
                        // pointer plus grab is the new corner. The size is stored unscaled and
                        // clamped. Example: scale 1.5, left 100, pointer x 1000, grab x 10 give
                        // (1010 - 100) / 1.5 ≈ 607, which is raised to 640.
                        float fitWidth = Mathf.Min(mouse.x + _sizeGrab.x, Screen.width - 4f);
                        float fitHeight = Mathf.Min(mouse.y + _sizeGrab.y, Screen.height - 4f);
                        Opt.Team.PanelWidth.Value = Mathf.Clamp((fitWidth - left) / scale, 640f, 8000f);
                        Opt.Team.PanelHeight.Value = Mathf.Clamp((fitHeight - top) / scale, 420f, 6000f);
                    }
                    current.Use();
                }
                // Releasing ends every drag, drops any held card and clears Kit.Active.
                if (current.rawType == EventType.MouseUp)
                {
                    _moving = false;
                    _sizing = false;
                    if (Kit.CardHeld) Kit.ReleaseCard();
                    Kit.Active = null;
                }
            }
        }

        /// <summary>
        /// Tabs past 2 show the settings. Errors are logged here, so a failing page does not stop
        /// the rest of PanelContents, which calls this once per sheet and again when Kit asks for a
        /// solo pass.
        /// </summary>
        private static void PanelPage()
        {
            try
            {
                if (_tab == 0) PlayersPage.Overview("panel");
                else if (_tab == 1) PlayersPage.Bans("panel");
                else if (_tab == 2) PlayersPage.PlayerActions("panel");
                else PanelSettings();
            }
            catch (Exception exception) { HostPlugin.Journal.LogError("[panel] " + exception); }
        }

        private static void PanelInside(int id)
        {
            // The contents are timed with Stopwatch ticks and charged to Meter under "Players
            // Panel", even when they throw.
            long clock = Stopwatch.GetTimestamp();
            try { PanelContents(); }
            catch (Exception exception) { HostPlugin.Journal.LogError("[panel] " + exception); }
            Meter.Charge("Players Panel", Stopwatch.GetTimestamp() - clock);
        }

        private static void PanelContents()
        {
            Event current = Event.current;
            // Layout and MouseMove are skipped, and Layout also clears Kit's pending release.
            if (current.type == EventType.Layout || current.type == EventType.MouseMove)
            {
                if (current.type == EventType.Layout) Kit.ForgetRelease();
                return;
            }

            Kit.S = Window.CurrentScale();
            float scale = Kit.S;
            float width = _panelBox.width;
            float height = _panelBox.height;
            Rect full = new Rect(0f, 0f, width, height);

            Kit.View = new Rect(-100000f, -100000f, 200000f, 200000f);
            Draw.Image(full, Backdrop.Glass(Backdrop.Side, width, height, HostPlugin.Prefs.Brightness.Value, HostPlugin.Prefs.Opacity.Value), Color.white, 20f * scale);
            Draw.Line(full, new Color(1f, 1f, 1f, 0.16f), 1f, 20f * scale);

            float head = 14f * scale;
            Ink.Put(new Rect(18f * scale, head, width * 0.5f, 26f * scale), Tr.T("Players Panel"), 15f * scale, Kit.Body, true, TextAnchor.MiddleLeft, false);

            Rect close = new Rect(width - 18f * scale - 26f * scale, head, 26f * scale, 26f * scale);
            // The close hit is read before the button is drawn, but the panel only closes at the
            // end, after the rest of the pass has run.
            bool gone = Kit.Hit("panel.close", close);
            Kit.RoundButton("panel.close", close, Raster.Cross);

            Rect grip = new Rect(width - 26f * scale, height - 26f * scale, 20f * scale, 20f * scale);
            // The grip reacts 6 units beyond its drawn square. With the size locked, it is neither
            // drawn nor pressable.
            Rect reach = Draw.Grow(grip, 6f * scale);
            bool sizable = !Opt.Team.PanelLock.Value;
            if (sizable && current.type == EventType.MouseDown && current.button == 0 && reach.Contains(current.mousePosition))
            {
                _sizing = true;
                _sizeGrab = new Vector2(width - current.mousePosition.x, height - current.mousePosition.y);
                current.Use();
            }

            Kit.X = 18f * scale;
            Kit.Y = head + 30f * scale;
            Kit.W = width - 36f * scale;
            _tab = Kit.Choice("panel.tab", PanelTabs, _tab);

            float body = Kit.Y + 6f * scale;
            Rect area = new Rect(14f * scale, body, width - 28f * scale, height - body - 16f * scale);

            // The scroll limit comes from the content height measured on the last pass, so a page
            // that grows catches up one event later.
            float longest = Mathf.Max(0f, _content - area.height);
            if (current.type == EventType.ScrollWheel && area.Contains(current.mousePosition))
            {
                // Each wheel step moves the target by 18 scaled units per unit of delta, within 0
                // and the limit; _scroll eases toward it on Repaint.
                _scrollGoal = Mathf.Clamp(_scrollGoal + current.delta.y * 18f * scale, 0f, longest);
                current.Use();
            }
            if (current.type == EventType.Repaint) _scroll = Glide.Toward(_scroll, _scrollGoal, Time.unscaledDeltaTime);

            string sheet = PanelSheets[Mathf.Clamp(_tab, 0, PanelSheets.Length - 1)];
            float before = _scroll;
            _scroll = Kit.CardScroll(sheet, _scroll, longest, area.height);
            // Whatever change Kit.CardScroll made is added to the target as well, so the easing
            // does not pull the view back. Both values are then clamped.
            _scrollGoal += _scroll - before;
            _scroll = Mathf.Clamp(_scroll, 0f, longest);
            _scrollGoal = Mathf.Clamp(_scrollGoal, 0f, longest);

            GUI.BeginGroup(area);
            Kit.View = new Rect(0f, 0f, area.width, area.height);
            // The sheet starts at -_scroll so content moves up as it scrolls. Its width leaves 12
            // units for the scrollbar, and the area's screen origin is passed along.
            Kit.BeginSheet(sheet, 0f, -_scroll, area.width - 12f * scale, new Vector2(_panelBox.x + area.x, _panelBox.y + area.y));
            PanelPage();
            float used = Kit.EndSheet();
            if (Kit.NeedsSolo())
            {
                Kit.BeginSolo(0f, -_scroll, area.width - 12f * scale);
                try { PanelPage(); } finally { Kit.EndSolo(); }
            }
            // Adding _scroll back cancels the -_scroll start offset, which gives a height that
            // does not depend on scrolling, plus a 6-unit bottom margin.
            _content = used + _scroll + 6f * scale;

            float travel = Mathf.Max(0f, _content - area.height);
            if (travel > 1f)
            {
                // The thumb is sized in proportion to the visible share, with a 30-unit minimum.
                // Example: area 400 and content 1000 give a 160 thumb, travel 600, and at scroll
                // 300 it sits at 240 × 0.5 = 120.
                float thumb = Mathf.Max(30f * scale, area.height * area.height / _content);
                float at = (area.height - thumb) * Mathf.Clamp01(_scroll / travel);
                Draw.Fill(new Rect(area.width - 5f * scale, at, 5f * scale, thumb), new Color(1f, 1f, 1f, 0.24f), 3f * scale);
            }
            GUI.EndGroup();

            Kit.View = new Rect(-100000f, -100000f, 200000f, 200000f);
            Rect handle = new Rect(0f, 0f, width, head + 26f * scale);
            // The header strip, minus the close button, starts a move. A press already used by the
            // page arrives as Used and fails the MouseDown test.
            if (current.type == EventType.MouseDown && current.button == 0 && handle.Contains(current.mousePosition) && !close.Contains(current.mousePosition))
            {
                _moving = true;
                _offset = current.mousePosition;
                current.Use();
            }

            Kit.PaintTip(full);

            if (sizable) Draw.Flat(grip, Raster.Corner, new Color(0.36f, 0.86f, 0.42f, _sizing || reach.Contains(current.mousePosition) ? 1f : 0.78f));

            // A release on the panel that nothing else used, outside any drag, clears the active
            // control.
            if (current.rawType == EventType.MouseUp && Kit.Active != null && current.type != EventType.Used && !_moving && !_sizing && !Kit.CardHeld && full.Contains(current.mousePosition)) Kit.Active = null;

            if (current.type == EventType.Repaint) Kit.SettleTyping();

            // Mouse and wheel events over the panel are used up so they go no further. During a
            // drag only MouseDown is used, so drag and release events still reach the handling in
            // Panel.
            if ((current.isMouse || current.type == EventType.ScrollWheel) && full.Contains(current.mousePosition)
                && (!_moving && !_sizing && !Kit.CardHeld || current.type == EventType.MouseDown)) current.Use();
            if (gone) PanelOpen = false;
        }

        private static void PanelSettings()
        {
            // Kit.End runs only when Kit.Card returned true, so the two calls stay paired.
            if (!Kit.Card("panel.settings", "Settings", 1, -1)) return;
            Bits.KeyRow(Opt.Keys.PlayersPanel, "Hotkey");
            Bits.Flag(Opt.Team.PanelLock, "Lock Size", "The panel keeps its size. Off gives a grip in its corner to resize it.");
            Kit.End();
        }
    }
}
