using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace AllInOneHost.Ui;

internal static class Window
{
    internal const float DesignWidth = 1020f;
    internal const float DesignHeight = 620f;

    internal static Page[] Pages = Array.Empty<Page>();
    internal static int TabIndex;
    private static readonly int[] SubIndex = new int[9];

    private static Rect box;
    private static string query = "";
    private static readonly Dictionary<string, float> Scroll = new();
    private static readonly Dictionary<string, float> ScrollGoal = new();
    private static readonly Dictionary<string, float> Content = new();
    private static bool moving, sizing, barDrag, raise = true;
    private static Vector2 grabOffset, sizeGrab;
    /// <summary>
    /// In unscaled units, like the stored width and height.
    /// </summary>
    private const float MinWidth = 420f, MinHeight = 320f;
    private static readonly GUI.WindowFunction InsideCall = Inside;
    private static float barGrabY, barGrabScroll;
    private static float paintedScale = -1f;
    private static bool overCrest, replayed;
    private static float pageAreaH = 0f;

    /// <summary>
    /// The same id ties GUI.Window to the bring-to-front and focus calls in Paint.
    /// </summary>
    internal const int Id = 1095323441;

    // Where the window is and how big, in screen pixels.
    internal static Rect Box => box;

    private static Rect barScreen;
    private static float barMax, barThumb;
    private static string barKey;

    private static float areaScreenLeft, areaScreenTop;
    private static string goToKey, goToName;

    private const string VersionShown = "v1.0.0";

    /// <summary>The drawn units.  The header row is its own so the crest and the words line up.</summary>
    internal const float HeaderRow = 52.5f;

    private const float Emblem      = 52.5f;  // the crest's WxH

    private const float TitleSize  = 22.4f;
    private const float VersionSize= 16.1f;
    private const float PlaceSize  = 18.2f;
    private const float Grown      = 1.4f;   // the version set lower

    /// <summary>
    /// The sweep of bright across the title after the crest is replayed, in seconds.
    /// </summary>
    private const float ShineTime = 1.5f;
    // The sweep covers the whole width plus this many times the size of the letters either side.
    private const float ShineReach = 1.3f;
    private const float ShinePower = 3.75f;
    private const float ShineStrength = 1f;
    // The round of brightness set behind each letter.
    private const float ShineHalo = 0.285f;
    private const float ShineBlur = 6f;

    /// <summary>
    /// How long the crest takes to settle; a hover replays it only after this.
    /// </summary>
    private const float Settled = 3.7f;

    private const float TitleSpread = 2.327273f;
    private const float TitleHop = 0.36f;
    private const float TitleRest = TitleSpread + TitleHop;

    internal static void Show(int tab, int sub = -1)
    {
        if (tab < 0 || tab >= Pages.Length) return;
        if (tab != TabIndex) Motion.Mark("tile");   // the page head's tile pops in again
        TabIndex = tab;
        // A sub of -1 keeps the tab's remembered sub-page.
        if (sub >= 0) SubIndex[tab] = sub;
    }

    internal static void Seek(string text) { query = text ?? ""; Search.Seeking = null; }

    internal static int SubOf(int tab) => tab < 0 || tab >= SubIndex.Length ? 0 : SubIndex[tab];

    internal static void Restore()
    {
        var name = HostPlugin.Prefs.Tab.Value;
        if (name == "Player") name = "Me";
        if (name == "Start") name = "Home";
        // With no match TabIndex keeps its value. If two pages share a name, the last one wins.
        for (var tab = 0; tab < Pages.Length; tab++)
            if (Pages[tab].Name == name) TabIndex = tab;
    }

    // The computed part of the size: the largest the window could be at this resolution, by
    // height and by width, whichever is reached first.
    internal static float AutoScale()
    {
        // At 1920×1080, by height is 0.6 × 1080 / 620 ≈ 1.045 and by width is 0.8 × 1920 / 1020 ≈
        // 1.506, so 1.045 is used. The result stays within 0.75 to 3.
        var byHeight = 0.6f * Screen.height / DesignHeight;
        var byWidth = 0.8f * Screen.width / DesignWidth;
        return Mathf.Clamp(Mathf.Min(byHeight, byWidth), 0.75f, 3f);
    }

    internal static float CurrentScale()
    {
        // The player's factor is held to 0.75–2, and taken as 1 before preferences exist.
        var scale = HostPlugin.Prefs != null ? Mathf.Clamp(HostPlugin.Prefs.Scale.Value, 0.75f, 2f) : 1f;
        return AutoScale() * scale;
    }

    internal static void Raise() => raise = true;

    /// <summary>True while the window is being moved, resized or one of its bars is held.</summary>
    internal static bool Busy => moving || sizing || barDrag || Kit.CardHeld;

    internal static void Paint()
    {
        var prefs = HostPlugin.Prefs;
        Kit.Calm();
        Raster.Ready();
        Ink.Prepare();
        Kit.S = CurrentScale();
        // paintedScale starts at -1, so only a later change of scale snaps the animations.
        if (!Mathf.Approximately(paintedScale, Kit.S))
        {
            if (paintedScale > 0f) Motion.Snap();   // a new size jumps its animations to their ends
            paintedScale = Kit.S;
        }
        var scale = Kit.S;
        // Width and height in prefs are unscaled units, capped 8 pixels short of the screen. Left
        // and Top are screen pixels, clamped so the whole box stays on screen. A width of 1020 at
        // scale 1.5 is 1530 pixels, so on a 1920 screen Left can be at most 390.
        var width = Mathf.Min(prefs.Width.Value * scale, Screen.width - 8f);
        var height = Mathf.Min(prefs.Height.Value * scale, Screen.height - 8f);
        var left = Mathf.Clamp(prefs.Left.Value, 0f, Mathf.Max(0f, Screen.width - width));
        var top = Mathf.Clamp(prefs.Top.Value, 0f, Mathf.Max(0f, Screen.height - height));
        box = new Rect(left, top, width, height);
        var e = Event.current;
        GUI.Window(Id, box, InsideCall, GUIContent.none, GUIStyle.none);
        // raise starts true, so the first paint brings the window forward; Raise asks for it
        // again.
        if (raise)
        {
            GUI.BringWindowToFront(Id);
            GUI.FocusWindow(Id);
            raise = false;
        }
        // Follow treats the pointer as screen pixels, so it works even once the pointer has left
        // the window's rect.
        Follow(e, prefs);
    }

    private static void Inside(int id)
            {
        var began = Stopwatch.GetTimestamp();
        try  { Contents(); }
        catch (Exception e) { HostPlugin.Journal.LogError("window: " + e); }
        // Charged after the catch, so a pass that throws is still timed.
        Guards.Meter.Charge("Menu", Stopwatch.GetTimestamp() - began);
    }

    private static void Contents()
    {
        var e = Event.current;
        // Layout and MouseMove passes draw and test nothing. Layout only clears the remembered
        // release.
        if (e.type == EventType.Layout || e.type == EventType.MouseMove) { if (e.type == EventType.Layout) Kit.ForgetRelease(); return; }
        if (e.type == EventType.Repaint) Draw.Frames++;
        var prefs = HostPlugin.Prefs;
        Kit.S = CurrentScale();
        var w = box.width;
        var h = box.height;
        var here = new Rect(0, 0, w, h);
        // An unbounded view at window level. Body narrows it to the page while the page group is
        // open and sets this back after.
        Kit.View = new Rect(-100000, -100000, 200000, 200000);
        Draw.Now = Draw.Layer.Frame;
        var glass = Backdrop.Glass(Backdrop.Main, w, h, prefs.Brightness.Value, prefs.Opacity.Value);
        Draw.Image(here, glass, Color.white, U(24f));
        Draw.Line(here, new Color(1f, 1f, 1f, 0.16f), Mathf.Max(1f, U(1f)), U(24f));
        Draw.Line(Draw.Grow(here, -Mathf.Max(1f, U(1f))), new Color(1f, 1f, 1f, 0.25f),
            new Vector4(0f, Mathf.Max(1f, U(1f)), 0f, 0f), U(23f));

        var margin = U(16f);
        Draw.Now = Draw.Layer.Header;
        Header(here, margin);
        var under = margin + U(HeaderRow) + U(12f);   // header and its trailing gap

        var top = Tabs(here, under) + U(12f);
        var pageTop = PageHead(here, top);
        // The page sits 20 units in from each side, 10 below the page head and 20 above the
        // bottom.
        var local = new Rect(U(20f), pageTop + U(10f), w - U(40f), h - pageTop - U(10f) - U(20f));
        pageAreaH = local.height;
        Draw.Now = Draw.Layer.Other;

        if (e.type == EventType.MouseDown) Grip(here);   // a press on the corner is taken before the page sees it
        Body(local);
        Draw.Now = Draw.Layer.Frame;
        Toast(here);
        // Otherwise the grip paints after the page, so it sits on top.
        if (e.type != EventType.MouseDown) Grip(here);
        Kit.PaintTip(here);
        Draw.Now = Draw.Layer.Other;
        var faceRect = new Rect(0, 0, w, margin + U(HeaderRow));   // the header row moves the window
        if (e.type == EventType.MouseDown && e.button == 0 && faceRect.Contains(e.mousePosition))
        {
            // grabOffset is the pointer in the window's own coordinates, and Follow keeps that
            // point under the pointer. A grab at (100, 30) with the pointer at (600, 230) on
            // screen gives Left 500 and Top 200.
            moving = true; grabOffset = e.mousePosition;
                e.Use();
        }

        // A release inside the window that no control took gives up the keyboard focus.
        if (e.rawType == EventType.MouseUp && Kit.Active != null && e.type != EventType.Used
            && !Busy && here.Contains(e.mousePosition))
            Kit.Active = null;

        if (e.type == EventType.Repaint) Kit.SettleTyping();

        // Mouse and wheel events over the window are the mod's, so the game beneath does not see them.
        if ((e.isMouse || e.type == EventType.ScrollWheel) && here.Contains(e.mousePosition))
        {
            // While a move, resize, bar or card hold runs, only presses are used here. Drags stay
            // unused so Follow, which runs after GUI.Window in Paint, still sees them as
            // MouseDrag.
            if (!Busy || e.type == EventType.MouseDown) e.Use();
        }
        }

    private static void Follow(Event e, Prefs p)
    {
        if (!Busy) return;
        if (e.type == EventType.MouseDrag)
        {
            var m = e.mousePosition;
            if (moving)
            {
                p.Left.Value = Mathf.Clamp(m.x - grabOffset.x, 0f, Mathf.Max(0f, Screen.width - box.width));
                p.Top.Value = Mathf.Clamp(m.y - grabOffset.y, 0f, Mathf.Max(0f, Screen.height - box.height));
            }
            else if (sizing)
            {
                // Drags are read outside the window's own edges, so the grab keeps
                // its spot and the size keeps following the pointer.
                var right = Mathf.Min(m.x + sizeGrab.x, Screen.width - 4f);
                var bottom = Mathf.Min(m.y + sizeGrab.y, Screen.height - 4f);
                // Width is stored unscaled. With S at 1.5, box.x at 100 and right at 1000 it
                // becomes 600, and it is held within 420 to 4000.
                p.Width.Value = Mathf.Clamp((right - box.x) / Kit.S, MinWidth, 4000f);
                p.Height.Value = Mathf.Clamp((bottom - box.y) / Kit.S, MinHeight, 3000f);
            }
            else if (barDrag && barKey != null)
            {
                // The thumb travels spare pixels while the content travels barMax, so each pixel
                // of drag moves barMax / spare. An area of 400, a thumb of 100 and a max of 1200
                // give 4 per pixel. The floor of 1 avoids dividing by zero when the thumb fills
                // the track.
                var spare = Mathf.Max(1f, barScreen.height - barThumb);
                var position = Mathf.Clamp(barGrabScroll + (m.y - barGrabY) * (barMax / spare), 0f, barMax);
                Scroll[barKey] = position; ScrollGoal[barKey] = position;
            }
            else if (Kit.CardHeld)
            {
                // A lifted card tracks the pointer while it is held.
                Kit.FollowCard(m);
            }
            e.Use();
        }
        // rawType catches the release even when a control has used it, so any mouse-up ends every
        // hold and drops the focus.
        if (e.rawType == EventType.MouseUp) { moving = false; sizing = false; barDrag = false; if (Kit.CardHeld) Kit.ReleaseCard(); Kit.Active = null; }
    }

    /// <summary>The window's unit, grown with the player's size (1 at the minimum).</summary>
    private static float U(float v) => v * Kit.S;

    private static void Header(Rect local, float top)
    {
        var h = U(HeaderRow);
        var clock = Crest.Clock();
        var e = U(Emblem);
        float fsTitle = U(TitleSize), fsVersion = U(VersionSize), fsPlace = U(PlaceSize);
        var pad = U(20f);
        var cy = top + (h - e) * 0.5f;
        float title = pad + e + U(14f);
        var tw = Ink.Measure("All In One Host", fsTitle, true);
        // Hovering the crest or the title once the crest has settled plays it again.
        if (Draw.Painting)
        {
            var over = new Rect(pad, cy, title + tw.x - pad, e);
            var m = Event.current.mousePosition;
            var on = over.Contains(m);
            // Plays again on entering the area, not while the pointer stays on it. Before Settled
            // a hover does nothing.
            if (on && !overCrest && clock >= Settled)
            {
                Crest.Replay();
                clock = 0f;
                // replayed stays set, so later frames draw the shine rather than the letter intro.
                replayed = true;
            }
            overCrest = on;
        }
        Crest.Show(new Rect(pad, cy, e, e), clock);


        TitleInTheme(new Rect(title, top, tw.x + U(4), h), fsTitle, clock);
        var right = title + tw.x;
        var vx = right + U(TitleSize * 0.5f);
        var vmeasure = Ink.Measure(VersionShown, fsVersion, true);
        Ink.Put(new Rect(vx, top + U(Grown), vmeasure.x + U(4), h), VersionShown, fsVersion, Palette.Fade(Kit.Body, 0.75f), true, TextAnchor.MiddleLeft);
        var after = vx + vmeasure.x;


        var closeRect = new Rect(local.width - U(20f) - U(28f), top + (h - U(28f)) * 0.5f, U(28f), U(28f));
        if (Kit.Hit("win.close", closeRect)) Deck.Hide();
        Kit.RoundButton("win.close", closeRect, Raster.Cross);

        // The search field beside the close button; the place is left off where the space runs out.
        var sizeW = Mathf.Min(U(190f), closeRect.x - after - U(24));
        var place = AllInOneHost.Game.World.MapName;
        if (place.Length > 0)
        {
            var placeX = after + U(19.6f);
            // The place must end 14 units before the search lens, which sits 18 left of the field,
            // or before the close button when there is no field.
            var rest = (sizeW > U(80f) ? closeRect.x - U(10f) - sizeW - U(18f) : closeRect.x) - U(14f);
            var placeMeasure = Ink.Measure(place, fsPlace, true);
            // The place and the level are dropped whole, never cut short. The level shows only
            // after a shown place.
            if (placeX + placeMeasure.x <= rest)
            {
                var quiet = Palette.Fade(Kit.Body, 0.25f);
                if (Kit.OnLight) quiet = Ink.OnPaper(quiet);
                var dividerH = U(19.6f);
                var dividerY = top + (h - dividerH) * 0.5f;
                Draw.Fill(new Rect(after + U(9.8f), dividerY, Mathf.Max(1f, U(1f)), dividerH), quiet, 0f);
                Ink.Put(new Rect(placeX, top, placeMeasure.x + U(4), h), place, fsPlace, Palette.Fade(Kit.Body, 0.8f), true, TextAnchor.MiddleLeft);

                // The level, when a run is on, after the place.
                var level = LevelShown();
                var second = placeX + placeMeasure.x + U(19.6f);
                var levelMeasure = Ink.Measure(level, fsPlace, true);
                if (level.Length > 0 && second + levelMeasure.x <= rest)
                {
                    Draw.Fill(new Rect(placeX + placeMeasure.x + U(9.8f), dividerY, Mathf.Max(1f, U(1f)), dividerH), quiet, 0f);
                    Ink.Put(new Rect(second, top, levelMeasure.x + U(4), h), level, fsPlace, Palette.Fade(Kit.Body, 0.8f), true, TextAnchor.MiddleLeft);
                }
            }
        }

        if (sizeW > U(80f))
        {
            // Kit's layout position is borrowed for the field and put back after it.
            var (px, py, pw) = (Kit.X, Kit.Y, Kit.W);
            Kit.X = closeRect.x - U(10f) - sizeW;
            Kit.W = sizeW;
            var fh = Ink.Line(U(12.5f)) + U(10f);
            Kit.Y = top + (h - fh) * 0.5f;
            Draw.Flat(new Rect(Kit.X - U(18f), top + (h - U(12f)) * 0.5f, U(12f), U(12f)), Raster.Lens, new Color(1f, 1f, 1f, 0.45f));
            var typed = Kit.Field("search", query, "Search");
            if (typed != query) { query = typed; Search.Seeking = null; }
            (Kit.X, Kit.Y, Kit.W) = (px, py, pw);
        }
    }

    // The title in slices, each in its own colour along the theme's gradient, lightened
    // until it reads against the header's ground.
    private static void TitleInTheme(Rect at, float fs, float clock)
    {
        if (!Draw.Painting) return;
        // Slice colours are built again only when Palette.Stamp changes.
        if (titleStamp != Palette.Stamp)
        {
            for (var i = 0; i < TitleSlices; i++)
            {
                // Each slice takes the colour at its centre along A to B to C. Slice 0 sits at
                // 0.03125 and slice 8 at 0.53125, just past B.
                var along = (i + 0.5f) / TitleSlices;
                var colour = along < 0.5f
                    ? Color.Lerp(Palette.A, Palette.B, along * 2f)
                    : Color.Lerp(Palette.B, Palette.C, (along - 0.5f) * 2f);
                colour.a = 1f;
                // Up to 24 steps of 12% toward white, until contrast with HeaderGround reaches
                // 4.5. A colour that never gets there keeps its last step.
                for (var step = 0; step < 24 && Hues.Contrast(colour, HeaderGround) < 4.5f; step++)
                    colour = Color.Lerp(colour, Color.white, 0.12f);
                TitleInk[i] = colour;
            }
            titleStamp = Palette.Stamp;
        }
        // Cuts are rounded, so neighbouring clips share pixel edges and no column is drawn twice
        // or missed.
        for (var i = 0; i <= TitleSlices; i++) TitleCut[i] = Mathf.Round(at.x + at.width * i / TitleSlices);
        // The letter intro runs only until TitleRest, and never after a hover replay; a replay
        // gets the shine instead.
        if (!replayed && clock < TitleRest) { TitleIntro(at, fs, clock); return; }
        for (var i = 0; i < TitleSlices; i++)
        {
            var width = TitleCut[i + 1] - TitleCut[i];
            if (width <= 0f) continue;
            GUI.BeginClip(new Rect(TitleCut[i], at.y, width, at.height));
            // Inside each clip the whole string is placed at at.x minus the cut, so the slices
            // join into one line of text.
            Ink.Put(new Rect(at.x - TitleCut[i], 0f, at.width, at.height), "All In One Host", fs, TitleInk[i], true, TextAnchor.MiddleLeft);
            GUI.EndClip();
        }
        if (replayed && clock < ShineTime) TitleShine(at, fs, clock / ShineTime);
    }

    private static float edgesFor = -1f;          // the type size the edges were measured at
    private static Font edgesFace;                // and the face

    private const int TitleSlices = 16;
    private static readonly Color[] TitleInk = new Color[TitleSlices];
    private static readonly float[] TitleCut = new float[TitleSlices + 1];
    private static int titleStamp = -1;
    private static readonly Color HeaderGround = new Color(0.3137255f, 0.3137255f, 0.40784314f, 1f);

    // Where the shine's brightness falls to each of ten levels, as a share of its reach,
    // nearest edge first.
    private static readonly float[] ShineEdge = ShineEdges();
    // The right edge of each letter of the title, measured from its start.
    private static readonly float[] LetterEdge = new float["All In One Host".Length + 1];

    /// <summary>
    /// Inverts ShineAt. Brightness cos(x·π/2)^(2·ShinePower) falls to level L at x =
    /// acos(L^(1/(2·ShinePower)))/(π/2). The levels run 0.95, 0.85 and on down to 0.05. With a
    /// power of 3.75 the first edge sits near 0.074 of the reach.
    /// </summary>
    private static float[] ShineEdges()
    {
        var edges = new float[10];
        for (var i = 0; i < edges.Length; i++)
        {
            var level = 0.95f - 0.1f * i;
            edges[i] = Mathf.Acos(Mathf.Pow(level, 1f / (ShinePower * 2f))) / (Mathf.PI * 0.5f);
        }
        return edges;
    }

    private static float ShineAt(float off) =>
        ShineStrength * Mathf.Pow(Mathf.Cos(Mathf.Clamp(off, -1f, 1f) * Mathf.PI * 0.5f), ShinePower * 2f);

    private static void TitleShine(Rect at, float fs, float run)
    {
        var eased = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(run));
        var reach = fs * ShineReach;
        // The centre runs from one reach before the title to one reach past it, so the sweep
        // starts and ends fully off the letters. SmoothStep eases both ends.
        var centre = at.x - reach + (at.width + reach * 2f) * eased;
        const string text = "All In One Host";
        Letters(fs);
        var blur = U(ShineBlur);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == ' ') continue;
            var left = at.x + LetterEdge[i];
            var right = at.x + LetterEdge[i + 1];
            var glow = ShineAt(((left + right) * 0.5f - centre) / reach);
            if (glow < 0.02f) continue;
            Draw.Flat(Draw.Centred(new Vector2((left + right) * 0.5f, at.center.y), right - left + blur * 2f, fs * 0.75f + blur * 2f),
                Raster.Soft, new Color(1f, 1f, 1f, ShineHalo * glow));
        }
        // The core between ±ShineEdge[0] is drawn at full strength. Each band between neighbouring
        // edges is then drawn at the brightness of its middle, once on each side.
        var core = ShineEdge[0] * reach;
        ShineStrip(at, fs, centre - core, centre + core, ShineAt(0f));
        for (var i = 0; i + 1 < ShineEdge.Length; i++)
        {
            var inner = ShineEdge[i] * reach;
            var outer = ShineEdge[i + 1] * reach;
            var glow = ShineAt((ShineEdge[i] + ShineEdge[i + 1]) * 0.5f);
            ShineStrip(at, fs, centre - outer, centre - inner, glow);
            ShineStrip(at, fs, centre + inner, centre + outer, glow);
        }
    }

    private static void ShineStrip(Rect at, float fs, float from, float to, float glow)
    {
        // Rounded to whole pixels and kept inside the title. Empty or nearly invisible strips are
        // skipped.
        var left = Mathf.Max(at.x, Mathf.Round(from));
        var right = Mathf.Min(at.xMax, Mathf.Round(to));
        if (right <= left || glow < 0.02f) return;
        GUI.BeginClip(new Rect(left, at.y, right - left, at.height));
        Ink.Put(new Rect(at.x - left, 0f, at.width, at.height), "All In One Host", fs, new Color(1f, 1f, 1f, glow), true, TextAnchor.MiddleLeft);
        GUI.EndClip();
    }

    private static void Letters(float fs)
    {
        // Edges are measured again only when the size or the font changes.
        if (Mathf.Approximately(edgesFor, fs) && edgesFace == Ink.Face) return;
        const string text = "All In One Host";
        LetterEdge[0] = 0f;
        for (var i = 1; i <= text.Length; i++)
            LetterEdge[i] = Mathf.Max(LetterEdge[i - 1], Ink.Measure(text.Substring(0, i), fs, true).x);
        edgesFor = fs;
        edgesFace = Ink.Face;
    }

    // Each letter hops in turn, from white into its slice's colour, with a soft glow under it.
    private static void TitleIntro(Rect at, float fs, float clock)
    {
        const string text = "All In One Host";
        var count = text.Length;
        Letters(fs);
        var lift = U(8.4f);
        var blur = U(10.64f);
        var room = lift + U(2f);
        for (var i = 0; i < count; i++)
        {
            var order = count > 1 ? (float)i / (count - 1) : 0f;
            // Letter i starts at its share of TitleSpread and hops for TitleHop seconds. Of the 15
            // letters, the eighth starts at about 1.16 s and the last ends at TitleRest, about
            // 2.69 s.
            var run = Mathf.Clamp01((clock - order * TitleSpread) / TitleHop);
            // hop rises and falls once. settle eases out cubically from white to the slice colour.
            var hop = Mathf.Sin(Mathf.PI * run);
            var rise = hop * lift;
            var settle = 1f - (1f - run) * (1f - run) * (1f - run);
            // The first and last letters reach the title's outer cuts, so no edge strip is left
            // undrawn.
            var left = i == 0 ? TitleCut[0] : Mathf.Round(at.x + LetterEdge[i]);
            var right = i == count - 1 ? TitleCut[TitleSlices] : Mathf.Round(at.x + LetterEdge[i + 1]);
            if (right <= left) continue;
            if (hop > 0.01f && text[i] != ' ')
            {
                // The glow takes the colour of the slice under the letter's centre.
                var tint = TitleInk[Mathf.Clamp((int)(((left + right) * 0.5f - at.x) / at.width * TitleSlices), 0, TitleSlices - 1)];
                Draw.Flat(Draw.Centred(new Vector2((left + right) * 0.5f, at.center.y - rise), right - left + blur * 2f, fs * 0.75f + blur * 2f),
                    Raster.Soft, Palette.Fade(tint, 0.45f * hop));
            }
            for (var slice = 0; slice < TitleSlices; slice++)
            {
                var from = Mathf.Max(left, TitleCut[slice]);
                var to = Mathf.Min(right, TitleCut[slice + 1]);
                if (to <= from) continue;
                // The clip reaches up by room, so a raised letter is not cut off.
                GUI.BeginClip(new Rect(from, at.y - room, to - from, at.height + room));
                Ink.Put(new Rect(at.x - from, room - rise, at.width, at.height), text, fs,
                    Color.Lerp(Color.white, TitleInk[slice], settle), true, TextAnchor.MiddleLeft);
                GUI.EndClip();
            }
        }
    }

    private static string levelText = "";
    private static int levelNumber = -1, levelLanguage = -1;   // the line is rebuilt only when its inputs change

    private static string LevelShown()
    {
        if (!AllInOneHost.Game.World.RunLevel) return "";
        var number = AllInOneHost.Game.World.LevelNumber;
        if (number <= 0) return "";
        // Built again only when the level number or the language changes.
        if (number != levelNumber || Tr.Language != levelLanguage)
        {
            levelNumber = number; levelLanguage = Tr.Language;
            levelText = Tr.T("Level") + " " + number.ToString(CultureInfo.InvariantCulture);
        }
        return levelText;
    }

    private static float[] tabWidths = Array.Empty<float>();
    private static Rect[] tabCells = Array.Empty<Rect>();
    private static float[] rowEnds = Array.Empty<float>();
    // Control names are read for every tab every frame — allocated once, rebuilt only when
    // the number of pages changes.
    private static string[] tabIds = Array.Empty<string>(), tabTints = Array.Empty<string>(), tabPresses = Array.Empty<string>();
    private static void TabNames(int n)
    {
        // Built again only when the page count changes.
        if (tabIds.Length == n) return;
        tabIds = new string[n]; tabTints = new string[n]; tabPresses = new string[n];
        for (var i = 0; i < n; i++) { tabIds[i] = "tab." + i; tabTints[i] = "tabtint." + i; tabPresses[i] = "tabpress." + i; }
        tabWidths = new float[n]; tabCells = new Rect[n]; rowEnds = new float[n];
    }

    private static float Tabs(Rect local, float top)
    {
        var n = Pages.Length;
        if (n == 0) return top;
        TabNames(n);
        var fs = U(13f);
        var icon = U(18f);

        // One height, the tallest of them, so the row is straight whatever the words do.
        var tabH = 0f;
        for (var i = 0; i < n; i++)
        {
            var title = Ink.Measure(Pages[i].Title, fs, true);
            tabWidths[i] = title.x + icon + U(28f);
            tabH = Mathf.Max(tabH, Mathf.Max(title.y, icon) + U(12f));
        }
        var pad = U(3f);
        var edge = local.width - U(20f);
        var x = U(20f) + pad;
        // Cells wrap onto a new row between cells, never through one.
        var y = top + pad;
        var li = 0;
        for (var i = 0; i < n; i++)
        {
            // A cell wraps only when it is not the first on its row, so a cell wider than the row
            // sits alone rather than leaving an empty row.
            if (x > U(20f) + pad + 0.5f && x + tabWidths[i] > edge - pad)
            {
                // Rows step by tabH, padding on both sides, and a 6-unit gap, the same step the
                // row pills use.
                li++; x = U(20f) + pad; y += tabH + pad * 2 + U(6f);
            }
            tabCells[i] = new Rect(x, y, tabWidths[i], tabH);
            rowEnds[li] = tabCells[i].xMax;
            x += tabWidths[i] + U(2f);
        }
        var lineCount = li + 1;

        // A pill per tab row, ending where its last tab's cell does.
        var rowTop = top;
        for (var li2 = 0; li2 < lineCount; li2++)
        {
            var pill = new Rect(U(20f), rowTop, rowEnds[li2] - U(20f) + pad, tabH + pad * 2);
            Draw.Fill(pill, new Color(0f, 0f, 0f, 0.3f), pill.height * 0.5f);
            Draw.Line(pill, new Color(1f, 1f, 1f, 0.12f), Mathf.Max(1f, U(1f)), pill.height * 0.5f);
            rowTop += tabH + pad * 2 + U(6f);
        }
        var bottom = rowTop - U(6f); // drop the spacing below the last row

        // TabIndex must lie within Pages here.
        var goal = tabCells[TabIndex];
        // The chosen tab's pill glides to its cell on springs.
        var pillX   = Motion.Spring("pill.x", goal.x);
        var pillW   = Motion.Spring("pill.w", goal.width);
        var pillY   = Motion.Spring("pill.y", goal.y);
        pillX.Tension = pillW.Tension = pillY.Tension = 480;
        pillX.Friction = pillW.Friction = pillY.Friction = 38;
        pillX.Goal = goal.x; pillW.Goal = goal.width; pillY.Goal = goal.y;
        HeaderPill(new Rect(pillX.Value, pillY.Value, Mathf.Max(U(10f), pillW.Value), tabH));

        for (var i = 0; i < n; i++)
        {
            var id = tabIds[i];
            var tabPress = tabCells[i];
            // Choosing a tab clears the search and stores the page's name for Restore.
            if (Kit.Hit(id, tabPress) && TabIndex != i) { Show(i, -1); query = ""; Search.Seeking = null; HostPlugin.Prefs.Tab.Value = Pages[i].Name; }

            var hot = i == TabIndex;
            var tintA = Motion.Ease(tabTints[i], hot ? 1f : 0f, 0.25f);
            var ink = Color.Lerp(new Color(1f, 1f, 1f, 0.8f), Color.white, tintA);
            var press = Motion.Press(tabPresses[i], Kit.Held(id), 0.88f);
            var saved = GUI.matrix;
            // The press scale applies only while painting, and the matrix is put back after each
            // tab, so later tabs draw unscaled.
            if (Draw.Painting && !Mathf.Approximately(press, 1f))
                GUIUtility.ScaleAroundPivot(new Vector2(press, press), tabPress.center);

            var iconRect = new Rect(tabPress.x + U(9f), tabPress.center.y - icon * 0.5f, icon, icon);
            // Tabs past the palette's length reuse its last colour.
            Glass(iconRect, Mathf.Clamp(i, 0, Palette.Tabs.Length - 1), false);
            Ink.Put(new Rect(iconRect.xMax + U(5f), tabPress.y, tabPress.xMax - iconRect.xMax - U(9f), tabPress.height),
                Pages[i].Title, fs, ink, true, TextAnchor.MiddleCenter);
            GUI.matrix = saved;
        }
        return bottom;
    }

    /// <summary>The moving pill: a soft halo under it, a sweep, a shine and an outline.</summary>
    private static void HeaderPill(Rect pill)
    {
        var radius = pill.height * 0.5f;
        if (Draw.Painting) Draw.Flat(Draw.Grow(new Rect(pill.x, pill.y + U(2f), pill.width, pill.height),
            U(12f)), Raster.Soft, Palette.Fade(Palette.Halo, 0.35f));
        Draw.Image(pill, Raster.Sweep, new Color(1f, 1f, 1f, 0.6f), radius);
        Draw.Shine(pill, 0.55f, new Color(1f, 1f, 1f, 0.28f), radius);
        Draw.Line(pill, new Color(1f, 1f, 1f, 0.45f), Mathf.Max(1f, U(1f)), radius);
    }

    /// <summary>One tile: its own colour, a highlight on top and a shadow below, its glyph over a faint drop shadow.</summary>
    private static void Glass(Rect t, int index, bool glow)
    {
        var palette = Palette.Tabs;
        var colour = palette[index];
        var radius = t.width * 0.32f;
        if (glow)
            Draw.Flat(Draw.Grow(new Rect(t.x, t.y + U(2f), t.width, t.height), U(6f)),
                Raster.Soft, Palette.Fade(colour, 0.45f));
        Draw.Image(t, Raster.Tile[index], Color.white, radius);
        // The bordering line: a highlight up top, a shadow below.
        Draw.Line(t, new Color(1f, 1f, 1f, 0.5f), new Vector4(0f, Mathf.Max(1f, U(1f)), 0f, 0f), radius);
        Draw.Line(t, new Color(0f, 0f, 0f, 0.18f), new Vector4(0f, 0f, 0f, Mathf.Max(1f, U(1f))), radius);
        // The glyph over a dark copy one unit lower, so it reads as resting above the tile.
        var glyphRect = Draw.Scale(t, 0.66f);
        Draw.Flat(new Rect(glyphRect.x, glyphRect.y + Mathf.Max(1f, U(1f)), glyphRect.width, glyphRect.height),
            Raster.Glyph[index], new Color(0f, 0f, 0f, 0.22f));
        Draw.Flat(glyphRect, Raster.Glyph[index], Color.white);
    }

    private static Rect[] SubCells = new Rect[12];

    /// <summary>The page's own header: its glyph and its name, then its sub-tabs beneath.</summary>
    private static float PageHead(Rect local, float top)
    {
        var page = Pages[TabIndex];
        var index = Mathf.Clamp(TabIndex, 0, Palette.Tabs.Length - 1);
        var fs = U(16f);
        float tile = U(28f), tileY = top + tile * 0.5f;
        var open = Motion.Pop(Motion.Since("tile"), 0.5f);   // the tile pops in when the tab was chosen
        Glass(Draw.Centred(new Vector2(U(22f) + tile * 0.5f, tileY), tile * open, tile * open), index, true);
        var label = page.Title;
        var ink = Ink.Measure(label, fs, true);
        Ink.Put(new Rect(U(22f) + tile + U(10f), top, ink.x + U(4), tile), label, fs, Kit.Body, true, TextAnchor.MiddleLeft);

        var subs = page.Subs;
        if (subs == null || subs.Length == 0) return top + tile;

        var sfs = U(13f);
        var sy = top + tile + U(8f);
        var sleft = U(20f);
        var sright = local.width - U(20f);
        var spad = U(3f);

        // One height for every cell, so the row is straight whatever the words do.
        var barH = Ink.Line(sfs, true) + U(12f);
        var rowGap = barH + spad * 2 + U(6f);
        var cellX = sleft + spad;
        var row = sy + spad;
        // A stored sub index out of range shows the nearest end.
        var chosen = Mathf.Clamp(SubIndex[TabIndex], 0, subs.Length - 1);
        // Cells are laid out again every pass.
        if (SubCells.Length < subs.Length) SubCells = new Rect[subs.Length * 2];
        for (var i = 0; i < subs.Length; i++)
        {
            var glyph = Icons.For(subs[i]);
            var cellWidth = Ink.Measure(Tr.T(subs[i]), sfs, true).x + (glyph.Any ? Icons.Side(sfs) + U(6f) : 0f) + U(28f);
            if (cellX > sleft + spad + 0.5f && cellX + cellWidth > sright - spad) { cellX = sleft + spad; row += rowGap; }
            SubCells[i] = new Rect(cellX, row, cellWidth, barH);
            cellX += cellWidth + U(2f);
        }
        // One tracked rect per row of cells.
        var hitStart = 0;
        for (var i = 1; i <= subs.Length; i++)
        {
            // A row ends where the next cell's y differs, or at the last cell. Each row is tracked
            // as one rect, from the left edge to its last cell.
            if (i >= subs.Length || !Mathf.Approximately(SubCells[i].y, SubCells[hitStart].y))
            {
                Kit.Track(new Rect(sleft, SubCells[hitStart].y - spad,
                    SubCells[i - 1].xMax - sleft + spad, barH + spad * 2));
                hitStart = i;
            }
        }

        // The pill behind the chosen word, sliding from its old place to its new.
        var subNames = SubNames(TabIndex, subs.Length);
        var goal = SubCells[chosen];
        // Springs hold places relative to the sub-tab area and are named per tab, so each tab's
        // pill keeps its own place.
        var subsx = Motion.Spring(subNames[0], goal.x - sleft);
        var subsy = Motion.Spring(subNames[1], goal.y - sy);
        var subsWidth = Motion.Spring(subNames[2], goal.width);
        subsx.Tension = subsy.Tension = subsWidth.Tension = 480;
        subsx.Friction = subsy.Friction = subsWidth.Friction = 38;
        subsx.Goal = goal.x - sleft; subsy.Goal = goal.y - sy; subsWidth.Goal = goal.width;
        HeaderPill(new Rect(sleft + subsx.Value, sy + subsy.Value, Mathf.Max(U(10f), subsWidth.Value), goal.height));

        for (var i = 0; i < subs.Length; i++)
        {
            var select = SubCells[i];
            var hot = i == chosen;
            // subNames holds the three spring names first, then three names per cell: its id, its
            // press and its tint.
            var shId = subNames[3 + i * 3];
            if (Kit.Hit(shId, select) && !hot) { SubIndex[TabIndex] = i; Search.Seeking = null; }

            // Each cell keeps its own press and colour animations.
            var innerId = subNames[4 + i * 3];
            var hue = subNames[5 + i * 3];
            var press = Motion.Press(innerId, Kit.Held(shId), 0.88f);
            var shine = Motion.Ease(hue, hot ? 1f : 0f, 0.25f);
            var tint = Color.Lerp(new Color(1f, 1f, 1f, 0.8f), Color.white, shine);
            Kit.Label(Draw.Scale(select, press), Tr.T(subs[i]), Icons.For(subs[i]), tint, sfs * press, true, false);
        }
        return SubCells[subs.Length - 1].yMax + spad;
    }

    /// <summary>Names kept per tab for the whole run, so they are not rebuilt on every header draw.</summary>
    private static readonly Dictionary<int, string[]> SubNameSets = new();
    private static readonly Dictionary<int, string> SheetNames = new();   // per (tab,sub): the Kit.BeginSheet key
    private static readonly Dictionary<int, string> ScrollKeys = new();   // per (tab,sub): the scroll key

    private static string[] SubNames(int tab, int count)
    {
        // Kept while the count matches. A different count builds a new set.
        if (SubNameSets.TryGetValue(tab, out var set) && set.Length == 3 + count * 3) return set;
        set = new string[3 + count * 3];
        var pillPrefix = "subpill." + tab;
        set[0] = pillPrefix + ".px"; set[1] = pillPrefix + ".py"; set[2] = pillPrefix + ".pw";
        for (var i = 0; i < count; i++)
        {
            var shId = "sub." + tab + "#" + i;
            set[3 + i * 3] = shId; set[4 + i * 3] = "subpress." + shId; set[5 + i * 3] = "subtint." + shId;
        }
        SubNameSets[tab] = set;
        return set;
    }
    private static string NameOf(Dictionary<int, string> kept, int tab, int sub, bool sheet)
    {
        // tab × 64 + sub is unique while sub stays under 64. Sheet names use the page Name and
        // scroll keys use the index.
        var key = tab * 64 + sub;
        if (!kept.TryGetValue(key, out var name)) kept[key] = name = sheet
            ? Pages[tab].Name + "." + sub
            : tab + "." + sub;
        return name;
    }

    private static void Body(Rect area)
    {
        GoToNow(area.width);
        var page = Pages[TabIndex];
        var sub = SubIndex[TabIndex];
        areaScreenLeft = area.x;
        areaScreenTop = area.y;
        // All searches share one scroll key. Each tab and sub-page keeps its own.
        var key = string.IsNullOrEmpty(query) ? NameOf(ScrollKeys, TabIndex, sub, false) : "search";
        var sheet = NameOf(SheetNames, TabIndex, sub, true);
        Scroll.TryGetValue(key, out var position);
        if (!ScrollGoal.TryGetValue(key, out var target)) target = position;
        Content.TryGetValue(key, out var content);
        // This max comes from the content stored on the previous pass, so the wheel is clamped
        // against last frame's height. It is worked out again from the new content further down.
        var max = Mathf.Max(0f, content - area.height);
        var e = Event.current;
        if (e.type == EventType.ScrollWheel && area.Contains(e.mousePosition))
        {
            target = Mathf.Clamp(target + e.delta.y * U(18f), 0f, max); e.Use();
        }
        // The glide advances only on Repaint, once a frame, by unscaled time, so Time.timeScale
        // does not slow it.
        if (e.type == EventType.Repaint)
        position = Glide.Toward(position, target, Time.unscaledDeltaTime);

        // A held card may scroll the page; the goal moves by the same amount.
        if (string.IsNullOrEmpty(query))
        {
            var landed = position;
            position = Kit.CardScroll(sheet, position, max, area.height);
            // The goal shifts by the card's scroll too, so the glide does not pull the page back.
            target += position - landed;
        }

        GUI.BeginGroup(area);
        Kit.View = new Rect(0f, 0f, area.width, area.height);   // positions below are the page's own, relative to its clip

        if (!string.IsNullOrEmpty(query))
        {
            content = Results(area.width, -position);
        }
        else
        {
            Search.FoundY = float.NaN;
            Kit.BeginSheet(sheet, 0f, -position, area.width - U(16f), new Vector2(Box.x + area.x, Box.y + area.y));
            try { page.Body(sub); }
            catch (Exception ex) { Kit.Raw("Error: " + ex.Message, Kit.Bad, 12.5f, false); HostPlugin.Journal.LogError(ex); }
            content = Kit.EndSheet();
            if (Kit.NeedsSolo())
            {
                Kit.BeginSolo(0f, -position, area.width - U(16f));
                try { page.Body(sub); }
                catch (Exception ex) { HostPlugin.Journal.LogError(ex); }
                finally { Kit.EndSolo(); }
            }

            // A looked-up entry outside the visible area is scrolled into view.
            if (Search.Seeking != null && !float.IsNaN(Search.FoundY))
            {
                var desired = Search.FoundY + position - U(12f);
                // Only an entry above the top, or within 40 units of the bottom, scrolls. It lands
                // 12 units below the top edge.
                if (Search.FoundY < 0f || Search.FoundY > area.height - U(40f)) position = target = Mathf.Max(0f, desired);
            }
        }
        // EndSheet and Results return the bottom in a view that began at -position, so adding
        // position back gives the full height. A bottom of 300 at position 500 makes 806 with the
        // 6-unit pad.
        content += position + U(6f);
        Content[key] = content;
        max = Mathf.Max(0f, content - area.height);

        // A bar beside the content, shown only when there is somewhere to scroll.
        if (max > 1f)
        {
            // The thumb is the visible share of the track, at least 30 units: an area of 400 with
            // content of 1600 gives 100.
            var thumb = Mathf.Max(U(30f), area.height * area.height / content);
            var where = (area.height - thumb) * Mathf.Clamp01(position / max);
            var track = new Rect(area.width - U(6f), 0f, U(6f), area.height);
            var thumbRect = new Rect(track.x, where, track.width, thumb);
            var hitbox = new Rect(area.width - U(14f), 0f, U(14f), area.height);
            var hot = hitbox.Contains(e.mousePosition);
            if (e.type == EventType.MouseDown && e.button == 0 && hot)
            {
                // A track press moves the screen to where it is pressed, then holding drags on from there.
                if (e.mousePosition.y < thumbRect.y || e.mousePosition.y > thumbRect.yMax)
                {
                    // A press on the track centres the thumb on the pointer. The drag then goes on
                    // from there.
                    position = Mathf.Clamp((e.mousePosition.y - thumb * 0.5f)
                        / Mathf.Max(1f, area.height - thumb) * max, 0f, max);
                    target = position;
                    where = (area.height - thumb) * (position / max);
                    thumbRect.y = where;
                }
                barDrag = true; barKey = key;
                // Kept in screen pixels (the group offset plus the window's place), because Follow
                // reads the drag outside the window.
                barGrabY = e.mousePosition.y + Box.y + areaScreenTop;
                barGrabScroll = position;
                barMax = max; barThumb = thumb;
                barScreen = new Rect(Box.x + areaScreenLeft, Box.y + areaScreenTop, area.width, area.height);
                e.Use();
            }
            // The draggable range is kept current while the hold runs.
            if (barDrag && barKey == key) { barMax = max; barThumb = thumb; }
            Draw.Fill(track, new Color(1f, 1f, 1f, hot || barDrag ? 0.08f : 0.04f), U(3f));
            Draw.Fill(thumbRect, new Color(1f, 1f, 1f, barDrag || hot ? 0.42f : 0.24f), U(3f));
        }

        GUI.EndGroup();

        Kit.View = new Rect(-100000f, -100000f, 200000f, 200000f);
        // Stored clamped, so a page that shrank keeps no offset past its end.
        Scroll[key] = Mathf.Clamp(position, 0f, max);
        ScrollGoal[key] = Mathf.Clamp(target, 0f, max);
    }

    /// <summary>Builds the search index by running every page's every sub-page into an off-screen sheet.</summary>
    private static void Index(float width)
    {
        Search.Rebuild((tab, sub) =>
        {
            Kit.BeginSheet("index", 0f, 0f, width, default(Vector2));
            Pages[tab].Body(sub);
        }, Pages.Length, tab => Pages[tab].Subs == null ? 1 : Pages[tab].Subs.Length);
    }

    internal static void GoTo(string controlKey, string name)
    {
        goToKey = controlKey; goToName = name;
    }

    // A destination picked with GoTo is resolved on the next body draw; if its control is
    // not found, its name is searched for instead.
    private static void GoToNow(float width)
    {
        // The keys are cleared before Index runs the pages, so a GoTo issued while indexing lasts
        // to the next draw.
        if (goToKey == null) return;
        var key = goToKey;
        var name = goToName;
        goToName = null;
        goToKey = null;
        Index(width);
        if (!Search.ByKey(key, out var hit)) { Seek(name); return; }
        Jump(hit);
    }

    // Shows the destination's page, opens its card, and asks the visible pass to find the entry.
    private static void Jump(Search.Entry hit)
    {
        Show(hit.Tab, hit.Sub);
        HostPlugin.Prefs.Tab.Value = Pages[hit.Tab].Name;
        query = "";
        Kit.Unfocus();
        if (!string.IsNullOrEmpty(hit.CardKey))
        {
            var folded = NameOf(SheetNames, hit.Tab, hit.Sub, true) + "/" + hit.CardKey;
            // Built the same way as the sheet name handed to Kit.BeginSheet, joined to the card
            // key.
            if (Order.Folded(folded)) Order.Fold(folded, false);
        }
        Search.Go(hit);
    }

    private static float Results(float width, float top)
    {
        Index(width);
        // At most 80 results are listed.
        var hits = Search.Find(query, 80);
        // top is -position, so the results scroll with the page.
        var y = top;
        var rowHeight = Ink.Line(U(13f));
        if (hits.Count == 0)
        {
            Ink.Put(new Rect(0f, y + U(6f), width, rowHeight), Tr.T("Nothing found."), U(13f), Kit.Soft, false, TextAnchor.MiddleLeft);
            return y + rowHeight + U(12f);
        }
        for (var i = 0; i < hits.Count; i++)
        {
            var hit = hits[i];
            var press = new Rect(0f, y, width - U(8f), rowHeight + U(14f));
            var key = "found." + i;
            if (Kit.Over(press)) Draw.Fill(press, new Color(1f, 1f, 1f, 0.06f), U(10f));
            if (Kit.Hit(key, press)) Jump(hit);
            // The entry's name on the left, where it lives on the right.
            Ink.Put(new Rect(press.x + U(10f), press.y, press.width * 0.5f, press.height), hit.Label, U(13f), Kit.Body, false, TextAnchor.MiddleLeft);
            var location = Pages[hit.Tab].Title;
            var subs = Pages[hit.Tab].Subs;
            if (subs != null && hit.Sub < subs.Length) location += "  ›  " + Tr.T(subs[hit.Sub]);
            if (!string.IsNullOrEmpty(hit.Card)) location += "  ›  " + hit.Card;
            Ink.Put(new Rect(press.x + press.width * 0.45f, press.y, press.width * 0.55f - U(10f), press.height),
                location, U(11.5f), Kit.Soft, false, TextAnchor.MiddleRight);
            y += press.height + U(2f);
        }
        return y;
    }

    private static void Toast(Rect local)
    {
        var age = Motion.Now - Kit.SaidAt;
        if (string.IsNullOrEmpty(Kit.Said) || age > 3.4f) return;
        // Fades in over 0.15 s, holds until 2.9 s and is gone by 3.4 s. While it appears it rises
        // 8 units into place.
        var show = age < 0.15f ? age / 0.15f : 1f - Mathf.Clamp01((age - 2.9f) / 0.5f);
        var ink = Ink.Measure(Kit.Said, U(12f), true);
        var width = Mathf.Min(ink.x + U(28f), local.width - U(60f));
        var pill = new Rect((local.width - width) * 0.5f, local.height - U(14f) - ink.y - U(12f) + U(8f) * (1f - show), width, ink.y + U(12f));
        Draw.Fill(pill, new Color(0.06f, 0.07f, 0.09f, 0.92f * show), pill.height * 0.5f);
        Draw.Line(pill, Palette.Fade(Palette.B, 0.8f * show), Mathf.Max(1f, U(1f)), pill.height * 0.5f);
        Ink.Put(pill, Kit.Said, U(12f), new Color(1f, 1f, 1f, show), true, TextAnchor.MiddleCenter);
    }

    // The resize handle in the bottom-right corner, unless the size is locked.
    private static void Grip(Rect local)
    {
        // A lock also ends a resize already under way.
        if (HostPlugin.Prefs.LockSize.Value) { sizing = false; return; }
        var handle = new Rect(local.width - U(28f), local.height - U(28f), U(22f), U(22f));
        // The press area reaches 6 units past the drawn handle on each side.
        var reach = Draw.Grow(handle, U(6f));
        var e = Event.current;
        var hot = sizing || reach.Contains(e.mousePosition);
        Draw.Flat(handle, Raster.Corner, new Color(0.36f, 0.86f, 0.42f, hot ? 1f : 0.78f));
        if (e.type == EventType.MouseDown && e.button == 0 && reach.Contains(e.mousePosition))
        {
            sizing = true;
            // The gap from the pointer to the bottom-right corner, which Follow keeps while
            // sizing.
            sizeGrab = new Vector2(local.width - e.mousePosition.x, local.height - e.mousePosition.y);
            e.Use();
        }
    }

    internal static void ResetSize()
    {
        HostPlugin.Prefs.Width.Value = DesignWidth;
        HostPlugin.Prefs.Height.Value = DesignHeight;
        HostPlugin.Prefs.Left.Value = 24f;
        HostPlugin.Prefs.Top.Value = 24f;
    }

    // The window over the whole screen but for a 10-pixel border.
    private static void Fill()
    {
        var scale = CurrentScale();
        // Stored unscaled so that width times scale is the screen less 20. A 1920-wide screen at
        // scale 1.045 stores about 1818.
        HostPlugin.Prefs.Width.Value = (Screen.width - 20f) / scale;
        HostPlugin.Prefs.Height.Value = (Screen.height - 20f) / scale;
        HostPlugin.Prefs.Left.Value = 10f;
        HostPlugin.Prefs.Top.Value = 10f;
    }

    /// <summary>
    /// The note's nine fields are: 0–3 the earlier left, top, width and height, 4 the size lock as
    /// 1 or 0, and 5–8 the filled place and size. This is true only while the prefs still match the
    /// filled part within 0.01.
    /// </summary>
    internal static bool Filled()
    {
        var p = HostPlugin.Prefs;
        if (p == null || p.OwnWindow == null) return false;
        var note = p.OwnWindow.Value ?? "";
        // The note is parsed again only when a different string instance is read, so repeated
        // calls with the same note do no splitting.
        if (!ReferenceEquals(note, _noteRead))
        {
            _noteRead = note;
            var from = note.Split(';');
            _noteHolds = from.Length == 9
                && AsNumber(from[5], out _filledLeft) && AsNumber(from[6], out _filledTop)
                && AsNumber(from[7], out _filledWidth) && AsNumber(from[8], out _filledHeight);
        }
        if (!_noteHolds) return false;
        return Mathf.Abs(p.Left.Value - _filledLeft) < 0.01f
            && Mathf.Abs(p.Top.Value - _filledTop) < 0.01f
            && Mathf.Abs(p.Width.Value - _filledWidth) < 0.01f
            && Mathf.Abs(p.Height.Value - _filledHeight) < 0.01f;
    }

    private static string _noteRead;           // the note last parsed
    private static bool _noteHolds;            // its filled size parsed
    private static float _filledLeft, _filledTop, _filledWidth, _filledHeight;

    /// <summary>
    /// Toggles between the window filling the screen and the size and place it had before.
    /// The note holds the earlier size, the size lock, and the filled size.
    /// </summary>
    internal static void Maximize()
    {
        var p = HostPlugin.Prefs;
        var from = p.OwnWindow.Value.Split(';');
        string note;
        // Restores only while the place and size still match the filled ones. Once the window is
        // moved or resized after filling, the next call fills again and writes a new note. An
        // empty note splits into one field and also fills.
        if (from.Length == 9 && AsNoted(p, from, 5))
        {
            // Put back what filling displaced.
            if (AsNumber(from[0], out var left) && AsNumber(from[1], out var top)
                && AsNumber(from[2], out var widthValue) && AsNumber(from[3], out var heightValue))
            {
                p.Width.Value = widthValue;
                p.Height.Value = heightValue;
                p.Left.Value = left;
                p.Top.Value = top;
            }
            else ResetSize();
            p.LockSize.Value = from[4] == "1";
            p.OwnWindow.Value = "";
        }
        else
        {
            // The earlier part is taken before Fill changes the prefs. Where after it records the
            // filled size, giving nine fields in all.
            note = (Filling(p) ? ";;;" : Where(p)) + (p.LockSize.Value ? ";1" : ";0");
            Fill();
            p.OwnWindow.Value = note + ";" + Where(p);
        }
    }

    /// <summary>True when the window already fills the screen.</summary>
    private static bool Filling(Prefs p)
    {
        var scale = CurrentScale();
        // Tolerances of half a pixel and one pixel absorb rounding in the scaled size.
        return Mathf.Abs(p.Left.Value - 10f) < 0.5f
            && Mathf.Abs(p.Top.Value - 10f) < 0.5f
            && Mathf.Abs(p.Width.Value * scale - (Screen.width - 20f)) < 1f
            && Mathf.Abs(p.Height.Value * scale - (Screen.height - 20f)) < 1f;
    }

    private static string Where(Prefs p)
        => string.Format(CultureInfo.InvariantCulture, "{0:R};{1:R};{2:R};{3:R}",
            p.Left.Value, p.Top.Value, p.Width.Value, p.Height.Value);

    private static bool AsNoted(Prefs p, string[] note, int from) =>
        AsNumber(note[from], out var left) && AsNumber(note[from + 1], out var top)
        && AsNumber(note[from + 2], out var width) && AsNumber(note[from + 3], out var height)
        && Mathf.Abs(p.Left.Value - left) < 0.01f && Mathf.Abs(p.Top.Value - top) < 0.01f
        && Mathf.Abs(p.Width.Value - width) < 0.01f && Mathf.Abs(p.Height.Value - height) < 0.01f;

    private static bool AsNumber(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
