/*
 * Drives the mod's window through scripted clicks, drags, keys and typing on the shared game
 * fixture, and checks both what is drawn and what lands in the preferences and the config file.
 * Most tests begin with Settings(), which puts the window back at its home place, size and scale,
 * so the fixed coordinates used in clicks and drags stay valid from one test to the next. Tests
 * that change an option keep the old value and restore it in a finally block, because the fixture
 * carries state across tests. The helpers locate controls by their drawn text and rectangle, then
 * turn those rectangles into input commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AllInOneHost.Ui;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    /// <summary>The window's own jobs (open, move, resize, tabs, scroll, search, cards, toasts) and the Settings page.</summary>
    [Collection("game")]
    public sealed class WindowTests
    {
        readonly Game game;
        public WindowTests(Game game) => this.game = game;

        /// <summary>
        /// Shorthand for the plugin's preferences, read again on every access so it always reflects
        /// the current values.
        /// </summary>
        static Prefs P => HostPlugin.Prefs;

        // ---- the window ----

        [Fact]
        public void TheMenuKeyOpensAndTheCloseButtonShutsTheWindowWhileThePlayerIsHeldStill()
        {
            game.Close();
            game.Whole();
            game.Calm();
            // In play the game keeps the cursor locked and hidden.
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            // The finally block leaves the cursor unlocked and visible whatever the outcome, so
            // later tests never start with a locked cursor.
            try
            {
                game.Run("key F5");
                Assert.True(Deck.Shown);
                Assert.Contains(") Settings\n", game.Screen());
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                // Walk() holds W for 30 frames; less than 0.05 units of travel counts as held
                // still, while after the window shuts more than 0.5 is required.
                Assert.True(Walk() < 0.05f, "the player walked while the window was open");

                var box = Window.Box;
                // The close button is hit at a fixed offset in from the window's right edge and
                // down from its top, both multiplied by Kit.S like the other hit points in this
                // class.
                game.Click(box.x + box.width - 34f * Kit.S, box.y + 42.25f * Kit.S);
                Assert.False(Deck.Shown);
                Assert.DoesNotContain(") Settings\n", game.Screen());
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
                Assert.True(Walk() > 0.5f, "the player could not walk after the window shut");
            }
            finally { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }

        [Fact]
        public void TheMenuKeyTypedIntoAFieldDoesNotShutTheWindow()
        {
            Settings();
            game.Run("click \"Search\"", "key F5");
            Assert.True(Deck.Shown);
            // Choosing a tab gives the focus back; then the key works again.
            game.Run("click \"Settings\"", "key F5");
            Assert.False(Deck.Shown);
        }

        [Fact]
        public void TheHeaderMovesTheWindowAndTheGripResizesItOnlyWhenTheSizeIsNotLocked()
        {
            Settings();
            // The header is dragged 100 right and 100 down, so from the 24, 24 home that
            // Settings() sets, Left and Top both land on 124.
            game.Run("drag 600 40 700 140");
            Assert.Equal(124f, P.Left.Value, 1);
            Assert.Equal(124f, P.Top.Value, 1);
            Assert.Contains("Left = 124", Cfg());

            Assert.True(P.LockSize.Value);
            // With the size locked, which the test expects as the starting state, a grip drag must
            // leave the width at the design width.
            DragGrip(100, 50);
            Assert.Equal(Window.DesignWidth, P.Width.Value, 1);

            game.Tap("Lock Size");
            Assert.False(P.LockSize.Value);
            DragGrip(100, 50);
            // Unlocked, a 100 by 50 pixel drag adds 100 / Kit.S and 50 / Kit.S to the stored size;
            // at Kit.S = 1 that is DesignWidth + 100 and DesignHeight + 50, compared after
            // rounding to whole units.
            Assert.Equal(Window.DesignWidth + 100f / Kit.S, P.Width.Value, 0);
            Assert.Equal(Window.DesignHeight + 50f / Kit.S, P.Height.Value, 0);
            Assert.Contains("Width = " + P.Width.Value.ToString(CultureInfo.InvariantCulture), Cfg());

            // Reset Window followed by relocking restores 24, 24 at design size with the lock on,
            // so later tests find the home layout.
            game.Tap("Reset Window");
            game.Tap("Lock Size");
            Assert.True(P.LockSize.Value);
            Assert.Equal(new Rect(24f, 24f, Window.DesignWidth, Window.DesignHeight), new Rect(P.Left.Value, P.Top.Value, P.Width.Value, P.Height.Value));
        }

        [Fact]
        public void TabsAndSubTabsSwitchAndALongPageScrollsByWheelAndByBar()
        {
            Assert.Contains(") Respawn Speed\n", game.Open("Level", "Enemies"));
            Assert.Equal("Level", P.Tab.Value);
            // Enemies is the third Level sub-tab, so SubOf returns 2 for it; Run is the first and
            // gives 0.
            Assert.Equal(2, Window.SubOf(Window.TabIndex));
            Assert.DoesNotContain(") Respawn Speed\n", game.Open("Level", "Run"));
            Assert.Equal(0, Window.SubOf(Window.TabIndex));
            Settings();
            Assert.Equal("Settings", P.Tab.Value);
            // Top() and a fresh Drawn() snapshot give the baseline positions that Shift() later
            // compares against.
            game.Top();
            var top = game.Drawn();
            game.Run("wheel 500 400 5", "frames 30");
            // Five wheel notches at 500, 400, followed by 30 frames, must move the page up by more
            // than 60 pixels.
            Assert.True(Shift(top, game.Drawn()) > 60f, "the wheel did not scroll");

            game.Top();
            var box = Window.Box;
            float bar = box.x + box.width - 23f * Kit.S;
            // The bar is grabbed at a fixed offset in from the right edge, 15 below PageTop, and
            // dragged down 25; the invariant culture keeps a dot as the decimal point in the
            // command.
            game.Run(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {0} {2}", bar, Game.PageTop + 15f, Game.PageTop + 40f), "frames 2");
            Assert.True(Shift(top, game.Drawn()) > 60f, "the bar did not scroll");
            // The page is left at the top for the next test.
            game.Top();
        }

        [Fact]
        public void TheSearchFindsAControlAndJumpsToIt()
        {
            Settings();
            game.Run("click \"Search\"", "type Teleport Log", "frames 3");
            string found = game.Screen();
            // A match is listed with its path down to the card, the parts joined by ›.
            Assert.Contains("Settings  ›  Interface  ›  Performance", found);
            game.Run("click \"Teleport Log\" 2", "frames 40");
            // The results are gone and the page has scrolled down to the control.
            var row = Find("Teleport Log");
            Assert.NotNull(row);
            // The row must now sit between y 240 and 640, and the Language card near the top of
            // the page must have scrolled out of view.
            Assert.True(row.Value.y > 240f && row.Value.y < 640f);
            Assert.Null(Find("Language"));
            // The page stays on the found control for a moment.
            game.Run("frames 160");
        }

        [Fact]
        public void AnUnknownOrEmptySearchShowsNoResultAndNoError()
        {
            Settings();
            game.Log();
            game.Run("click \"Search\"", "type zzqqx", "frames 3");
            Assert.Contains(") Nothing found.\n", game.Screen());
            // zzqqx has five letters, so five Backspace presses empty the field and the normal
            // Interface page must come back.
            game.Run("key Backspace", "key Backspace", "key Backspace", "key Backspace", "key Backspace", "frames 3");
            string page = game.Screen();
            Assert.DoesNotContain("Nothing found.", page);
            Assert.Contains(") Interface\n", page);
            game.Run("click \"Settings\"");
            Assert.DoesNotContain("[Error", game.Log());
        }

        [Fact]
        public void CardsFoldByTitleAndMoveByDragOnlyWhenTheLayoutIsUnlocked()
        {
            Settings();
            // Unfold first, so every Settings card starts open whatever earlier tests left folded.
            Unfold();
            game.Tap("Lock Layout");
            Assert.False(P.LockLayout.Value);
            game.Top();
            Title("Language");
            Title("Interface", 2);
            Title("Hotkeys");
            // Folds are stored as page.sub/card keys, here Settings.0/set.language; while that
            // card is folded its Deutsch option is not drawn.
            Assert.Contains("Settings.0/set.language", P.Folded.Value);
            Assert.Null(Find("Deutsch"));

            var lang = Find("Language").Value;
            // The Language title is pressed at x 500 and dragged 82 down, which must move it below
            // the Interface card and write the new order into CardOrder and the config file.
            Drag(500, lang.center.y, 500, lang.center.y + 82f);
            game.Run("frames 40");
            Assert.StartsWith("Settings.0=set.interface,set.language", P.CardOrder.Value);
            Assert.True(Find("Language").Value.y > Find("Interface", 2).Value.y);
            Assert.Contains("CardOrder = Settings.0=set.interface,set.language", Cfg());

            // A second title click flips Interface back open before the layout is reset.
            Title("Interface", 2);
            game.Tap("Reset Layout");
            Assert.Equal("", P.CardOrder.Value);
            game.Tap("Lock Layout");
            Assert.True(P.LockLayout.Value);
            game.Top();
            lang = Find("Language").Value;
            Drag(500, lang.center.y, 500, lang.center.y + 82f);
            game.Run("frames 40");
            // Locked, the press only flips the fold.
            Assert.Equal("", P.CardOrder.Value);
            Assert.NotNull(Find("Deutsch"));
            // Hotkeys is still folded and Language was just flipped open, so Unfold clears the
            // folds for later tests.
            Unfold();
        }

        [Fact]
        public void AnActionShowsAToastThatGoesAndADangerousButtonShowsATip()
        {
            Settings();
            game.Tap("Reset Layout");
            Assert.Contains(") Every card is back in its own place.\n", game.Screen());
            game.Run("frames 220");
            // After 220 frames the toast must be gone.
            Assert.DoesNotContain("Every card is back", game.Screen());

            game.Open("Home");
            var launch = Find("Launch Next Level").Value;
            // A wheel of zero at the button's centre places the pointer there without scrolling;
            // after 40 frames the tip must show, and the last zero wheel at 500, 20 moves the
            // pointer off the button.
            game.Run(string.Format(CultureInfo.InvariantCulture, "wheel {0} {1} 0", launch.center.x, launch.center.y), "frames 40");
            Assert.Contains(") This launches the next level for everyone right away.\n", game.Screen());
            game.Run("wheel 500 20 0");
        }

        // ---- the Settings page ----

        [Fact]
        public void ALanguageChosenInTheListIsKept()
        {
            Settings();
            try
            {
                game.Tap("Deutsch");
                Assert.Equal("Deutsch", P.Language.Value);
                Assert.Equal(Array.IndexOf(Tr.Languages, "Deutsch"), Tr.Language);
                Assert.Contains("Language = Deutsch", Cfg());
            }
            finally { game.Tap("English"); }
            Assert.Equal(0, Tr.Language);
        }

        [Fact]
        public void ThemeBrightnessAndOpacityChangeAndResetLookPutsThemBack()
        {
            Settings();
            // The value taken before the switch must differ once Violet is applied and 60 frames
            // have run.
            var before = Palette.B;
            game.Tap("Violet");
            game.Run("frames 60");
            Assert.Equal("Violet", P.Theme.Value);
            Assert.Equal("Violet", Palette.Current);
            Assert.NotEqual(before, Palette.B);
            // One + step raises Brightness from 0 to 0.05 and one − step lowers Opacity from 1 to
            // 0.95, so each button moves the value by 0.05.
            game.TapRow("Background Brightness", "+");
            Assert.Equal(0.05f, P.Brightness.Value, 3);
            game.TapRow("Opacity", "−");
            Assert.Equal(0.95f, P.Opacity.Value, 3);
            Assert.Contains("Opacity = 0.95", Cfg());

            // Reset Look must restore the Aurora theme, brightness 0 and opacity 1.
            game.Tap("Reset Look");
            Assert.Equal("Aurora", P.Theme.Value);
            Assert.Equal(0f, P.Brightness.Value);
            Assert.Equal(1f, P.Opacity.Value);
        }

        [Fact]
        public void TheScaleChipsAndSliderGrowTheWindowAndResetSlidersPutsItBack()
        {
            Settings();
            float width = Window.Box.width;
            game.Tap("1.5x");
            game.Run("frames 10");
            Assert.Equal(1.5f, P.Scale.Value);
            // The width at scale 1 is the baseline; 1.5x must grow it by more than 30%, and 1x
            // must bring it back to the same width when rounded to whole units.
            Assert.True(Window.Box.width > width * 1.3f);
            game.Tap("1x");
            game.Run("frames 10");
            Assert.Equal(1f, P.Scale.Value);
            Assert.Equal(width, Window.Box.width, 0);
            // + on UI Scale steps from 1 to 1.05; Reset Sliders must then put both Scale and
            // Opacity back to 1.
            game.TapRow("UI Scale", "+");
            Assert.Equal(1.05f, P.Scale.Value, 3);
            game.TapRow("Opacity", "−");
            game.Tap("Reset Sliders");
            Assert.Equal(1f, P.Scale.Value);
            Assert.Equal(1f, P.Opacity.Value);
            game.Run("frames 10");
            Assert.Equal(width, Window.Box.width, 0);
        }

        [Fact]
        public void MaximizeFillsTheScreenMinimizeAndResetWindowBringItBack()
        {
            Settings();
            game.Tap("Reset Window");
            game.Tap("Maximize");
            game.Run("frames 5");
            // Maximize leaves a 10-unit margin on every side of the screen; the two rectangles are
            // compared through their string forms.
            Assert.Equal(new Rect(10f, 10f, Screen.width - 20f, Screen.height - 20f).ToString(), Window.Box.ToString());
            game.Tap("Minimize");
            game.Run("frames 5");
            Assert.Equal(24f, Window.Box.x);
            Assert.Equal(Window.DesignWidth * Kit.S, Window.Box.width, 0);
            // Minimize returns to the left edge at 24 and the design width times Kit.S, and
            // OwnWindow must be left empty.
            Assert.Equal("", P.OwnWindow.Value);

            game.Run("drag 600 40 650 60");
            // A header drag of 50 to the right moves x from 24 to 74.
            Assert.Equal(74f, Window.Box.x, 0);
            game.Tap("Reset Window");
            Assert.Equal(24f, Window.Box.x);
            Assert.Equal(24f, Window.Box.y);
        }

        [Fact]
        public void TheMenuKeyRebindsToAKeyAndToAMouseButtonAndAHotkeyRowToAKeyThatDoesItsJob()
        {
            Settings();
            // God's hotkey is kept so finally can restore it along with the F5 menu key.
            KeyCode god = Opt.Keys.God.Value;
            try
            {
                // Tapping the key's own label opens the picker, shown as "press a key…"; the next
                // F6 becomes the menu key, and the two F6 presses after it shut and then reopen
                // the window.
                game.Tap("F5");
                Assert.NotNull(Find("press a key…"));
                game.Run("key F6");
                Assert.Equal(KeyCode.F6, P.MenuKey.Value);
                game.Run("key F6");
                Assert.False(Deck.Shown);
                game.Run("key F6");
                Assert.True(Deck.Shown);

                game.Tap("F6");
                // A mouse button is taken as the menu key in the same way; two frames run after
                // the press before the binding is read.
                game.Run("key Mouse3", "frames 2");
                Assert.Equal(KeyCode.Mouse3, P.MenuKey.Value);
                game.Run("key Mouse3");
                Assert.False(Deck.Shown);
                game.Run("key Mouse3");
                Assert.True(Deck.Shown);
                // A second press on the waiting picker cancels; the key stays.
                game.Tap("Mouse3");
                game.Tap("press a key…");
                Assert.Equal(KeyCode.Mouse3, P.MenuKey.Value);
                Assert.Null(Find("press a key…"));

                // NONE is the God Mode row's unbound hotkey; K is bound to it, then with the
                // window shut by Mouse3 the first K turns god mode on for the host and the second
                // turns it off.
                game.TapRow("God Mode", "NONE");
                game.Run("key K");
                Assert.Equal(KeyCode.K, Opt.Keys.God.Value);
                game.Run("key Mouse3", "key K", "frames 3");
                Assert.Matches(@"Host \(you\): [^\n]*god mode", game.World());
                game.Run("key K", "frames 3");
                Assert.DoesNotMatch(@"Host \(you\): [^\n]*god mode", game.World());
            }
            finally
            {
                Opt.Keys.God.Value = god;
                P.MenuKey.Value = KeyCode.F5;
                game.Run("frames 2");
            }
        }

        [Fact]
        public void PhysicsTuningTeleportLogAndTheSpawnListLimitReachTheGame()
        {
            Settings();
            game.Log();
            // Tuning starts on with Physics.sleepThreshold equal to the setting; switched off, the
            // threshold must be 0.005 and the log must note it, and switching it on again restores
            // the tuned value, with 70 frames run after each tap.
            Assert.True(Opt.Tune.Physics.Value);
            Assert.Equal(Opt.Tune.SleepThreshold.Value, Physics.sleepThreshold);
            game.Tap("Physics Tuning");
            game.Run("frames 70");
            Assert.False(Opt.Tune.Physics.Value);
            Assert.Equal(0.005f, Physics.sleepThreshold);
            Assert.Contains("[physics] tuning off", game.Log());
            game.Tap("Physics Tuning");
            game.Run("frames 70");
            Assert.Equal(Opt.Tune.SleepThreshold.Value, Physics.sleepThreshold);

            // The old limit is kept and typed back afterwards; at 50 the Spawn page must report 50
            // shown out of the total.
            int limit = Opt.Make.ListLimit.Value;
            TypeInRow("Spawn List Limit", "50");
            Assert.Equal(50, Opt.Make.ListLimit.Value);
            game.Open("Spawn");
            Assert.Matches(@"\) 50 shown of \d+", game.Screen());
            Settings();
            TypeInRow("Spawn List Limit", limit.ToString(CultureInfo.InvariantCulture));
            Assert.Equal(limit, Opt.Make.ListLimit.Value);

            game.Tap("Teleport Log");
            Assert.True(Opt.Tune.TeleportLog.Value);
            try
            {
                game.Players("Bob");
                game.Open("Level", "Run");
                game.Tap("Teleport All To Me");
                game.Run("frames 200");
                Assert.Contains("[move] Bob arrived", game.Log());
            }
            finally { Opt.Tune.TeleportLog.Value = false; }
        }

        [Fact]
        public void SleepDistantObjectsPutsLootFarFromEveryPlayerToRest()
        {
            game.FreshLevel();
            Settings();
            Assert.True(Opt.Tune.SleepFar.Value);
            float distance = Opt.Tune.SleepDistance.Value;
            TypeInRow("Sleep Distance", "8");
            Assert.Equal(8f, Opt.Tune.SleepDistance.Value);
            try
            {
                // The body chosen is more than 12 units from every player, past the 8 set as Sleep
                // Distance, so it counts as far; First throws if no valuable qualifies.
                var players = SemiFunc.PlayerGetList().Where(p => p != null).Select(p => p.transform.position).ToList();
                var far = UnityEngine.Object.FindObjectsOfType<ValuableObject>()
                    .Select(v => v.GetComponent<Rigidbody>())
                    .First(b => b != null && players.All(p => (p - b.transform.position).magnitude > 12f));
                // The loot is kept hopping; the list of loot is walked once every 4 s.
                Assert.True(Hops(far, 280), "far loot was never put to rest");
                game.Tap("Sleep Distant Objects");
                Assert.False(Opt.Tune.SleepFar.Value);
                // With the option off, the same body, pushed every frame, must not sleep within
                // 280 frames.
                Assert.False(Hops(far, 280));
            }
            finally
            {
                Opt.Tune.SleepFar.Value = true;
                Opt.Tune.SleepDistance.Value = distance;
            }
        }

        [Fact]
        public void BatchSizeSetsHowManyValuablesEachStepOfATeleportMoves()
        {
            game.FreshLevel();
            Settings();
            int batch = Opt.Loot.BatchSize.Value;
            TypeInRow("Batch Size", "2");
            Assert.Equal(2, Opt.Loot.BatchSize.Value);
            try
            {
                game.Open("Valuables");
                game.Log();
                // The second Teleport To Me on the Valuables page is tapped.
                game.Tap("Teleport To Me", 2);
                game.Run("frames 120");
                // The log line must report at least 3 moved, one digit from 3 to 9 or two or more
                // digits, and 2 per step.
                Assert.Matches(@"\[haul\] valuables to \S+ ([3-9]|\d\d+)/\d+ in \d+ ms, slowest step \d+ ms, 2 per step", game.Log());
            }
            finally { Opt.Loot.BatchSize.Value = batch; }
        }

        [Fact]
        public void ProfilesSaveLoadOverwriteDeleteAndAnEmptyNameIsRefused()
        {
            Settings();
            game.Log();
            game.Tap("Save");
            // Save with an empty name field is refused with a notice, and no profile row appears.
            Assert.Contains("Type a name first.", game.Screen());
            Assert.Null(Find("wt night"));

            game.Tap("Profile name");
            game.Run("type wt night");
            game.Tap("Save");
            game.Tap("Profile name");
            game.Run("type wt day");
            game.Tap("Save");
            string dir = Path.Combine(game.Dir, "BepInEx", "config", "AllInOneHost", "profiles");
            // Profiles are stored as name.profile files in this folder; the failure message lists
            // the files it holds.
            Assert.True(File.Exists(Path.Combine(dir, "wt night.profile")), string.Join(",", Directory.GetFiles(dir)));
            try
            {
                // All Off switches the tuning off; loading the profile puts it back.
                game.Tap("All Off");
                Assert.Contains("Switched off:", game.Screen());
                Assert.False(Opt.Tune.Physics.Value);
                TapUnder("Load", "wt night");
                Assert.True(Opt.Tune.Physics.Value);
                Assert.Contains("Profile 'wt night' loaded", game.Log());

                TapUnder("Overwrite", "wt day");
                Assert.Contains("Profile 'wt day' overwritten", game.Log());
                TapUnder("Delete", "wt day");
                game.Run("frames 2");
                Assert.False(File.Exists(Path.Combine(dir, "wt day.profile")));
                Assert.Null(Find("wt day"));

                Opt.Tune.TeleportLog.Value = true;
                game.Tap("Defaults");
                Assert.Contains("Back to default:", game.Screen());
                // Defaults must switch Teleport Log, set on just before, back off.
                Assert.False(Opt.Tune.TeleportLog.Value);
            }
            finally
            {
                // Cleanup loads wt night before deleting it, so the options All Off changed return
                // to their saved state even when an assert failed midway.
                if (Find("wt night") != null || File.Exists(Path.Combine(dir, "wt night.profile")))
                {
                    TapUnder("Load", "wt night");
                    TapUnder("Delete", "wt night");
                }
            }
            Assert.False(File.Exists(Path.Combine(dir, "wt night.profile")));
        }

        [Fact]
        public void TheModListShowsThePlugInAndRefreshes()
        {
            Assert.Contains(") Installed Mods\n", game.Open("Settings", "Mods"));
            game.Tap("Refresh");
            string screen = game.Screen();
            Assert.Contains(") AllInOneHost\n", screen);
            Assert.DoesNotContain("No mods found.", screen);
            // HarmonySharedState must not be listed among the mods.
            Assert.DoesNotContain("HarmonySharedState", screen);
            // Clicking Interface leaves the Settings page on its first sub-tab for later tests.
            game.Run("click \"Interface\"");
        }

        [Fact]
        public void AllSettingsListsEverySettingAndGoToJumpsToItsControl()
        {
            Assert.Contains(") All Settings\n", game.Open("Settings", "All Settings"));
            game.Top();
            game.Tap("Refresh");
            string list = game.Screen();
            Assert.Contains(") Cart Recovery\n", list);
            TapUnder("Go To", "Cart Recovery");
            game.Run("frames 40");
            Assert.Equal("Carts", P.Tab.Value);
            var row = Find("Cart Recovery");
            Assert.NotNull(row);
            // Go To must switch to the Carts tab and draw the Cart Recovery control there, while
            // the All Settings list, and with it Go To, is no longer drawn.
            Assert.Null(Find("Go To"));
            game.Open("Settings", "Interface");
        }

        // ---- helpers ----

        // The Settings page's first sub-page at the window's own place and size.
        void Settings()
        {
            // The reset runs only when something differs, comparing exact floats against 24, 24,
            // the design size and scale 1, which keeps every fixed coordinate in these tests
            // valid.
            if (P.Left.Value != 24f || P.Top.Value != 24f || P.Width.Value != Window.DesignWidth || P.Height.Value != Window.DesignHeight || P.Scale.Value != 1f)
                { Window.ResetSize(); P.Scale.Value = 1f; }
            game.Open("Settings", "Interface");
            game.Run("frames 3");
        }

        void Drag(float x1, float y1, float x2, float y2) => game.Run("drag " + Game.Shot(x1) + " " + Game.Shot(y1) + " " + Game.Shot(x2) + " " + Game.Shot(y2));

        Rect? Find(string label, int nth = 1)
        {
            // Texts are matched after trimming, in drawn order; nth counts from 1, and null means
            // fewer than nth matches were drawn.
            var all = game.Drawn().Where(d => d.Text.Trim() == label).ToList();
            return all.Count >= nth ? all[nth - 1].Rect : (Rect?)null;
        }

        // How far the page moved up between two frames, read from the texts both show once.
        static float Shift(List<(string Text, Rect Rect)> a, List<(string Text, Rect Rect)> b)
        {
            // Only texts below PageTop that appear exactly once in both snapshots are paired, so
            // repeated labels are never matched to the wrong copy; with moves of 58, 62 and 70 the
            // middle value 62 is returned, and no shared text gives 0.
            var moved = a.Where(x => x.Rect.y > Game.PageTop && a.Count(y => y.Text == x.Text) == 1 && b.Count(y => y.Text == x.Text) == 1)
                .Select(x => x.Rect.y - b.First(y => y.Text == x.Text).Rect.y).OrderBy(v => v).ToList();
            return moved.Count == 0 ? 0f : moved[moved.Count / 2];
        }

        // The first control that reads label under the text name (a profile's Load, a setting's Go To).
        void TapUnder(string label, string name)
        {
            var at = game.Show(name);
            // The nearest control below the name that reads the label is clicked; First throws if
            // there is none.
            var hit = game.Drawn().Where(d => d.Text.Trim() == label && d.Rect.y > at.y).OrderBy(d => d.Rect.y).First().Rect;
            game.Click(hit.center.x, hit.center.y);
            game.Run("frames 2");
        }

        // Clicks a card's title.
        void Title(string label, int nth = 1)
        {
            // The title line is clicked at x 500 and then 60 frames run; Value throws if the title
            // is not drawn.
            var r = Find(label, nth).Value;
            game.Click(500f, r.center.y);
            game.Run("frames 60");
        }

        // Types a number into a slider's value box.
        void TypeInRow(string label, string number)
        {
            var row = game.Show(label);
            // The value box is the first item right of x 900 within 12 units of the row's centre
            // line, skipping the − and + buttons; six Backspaces clear up to six characters, and
            // clicking the second Settings text then leaves the field.
            var box = game.Drawn().Where(d => d.Rect.x > 900f && Mathf.Abs(d.Rect.center.y - row.center.y) < 12f && d.Text != "−" && d.Text != "+").Select(d => d.Rect).First();
            game.Click(box.center.x, box.center.y);
            for (int i = 0; i < 6; i++) game.Run("key Backspace");
            game.Run("type " + number, "frames 2");
            game.Run("click \"Settings\" 2", "frames 2");
        }

        // Drags the corner grip by dx, dy.
        void DragGrip(float dx, float dy)
        {
            var box = Window.Box;
            // The grip is taken at 17 times Kit.S in from the bottom-right corner.
            float x = box.xMax - 17f * Kit.S, y = box.yMax - 17f * Kit.S;
            Drag(x, y, x + dx, y + dy);
        }

        // Walks forward for a moment and back; how far the player got.
        float Walk()
        {
            var pc = PlayerController.instance;
            Vector3 from = pc.transform.position;
            // The walk back for the same number of frames leaves the player near the start; only
            // the forward distance is returned.
            game.Run("down W", "frames 30", "up W", "frames 5");
            float went = (pc.transform.position - from).magnitude;
            game.Run("down S", "frames 30", "up S", "frames 5");
            return went;
        }

        // Keeps a body hopping for up to so many frames; true once it was found asleep.
        bool Hops(Rigidbody body, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // The upward velocity is set again every frame, so the body only sleeps if
                // something outside this loop puts it to rest.
                body.linearVelocity = new Vector3(0f, 1f, 0f);
                game.Host.Step(1);
                if (body.IsSleeping()) return true;
            }
            return false;
        }

        static void Unfold()
        {
            // The five Settings cards are unfolded directly through Order.Fold, without any
            // clicks.
            foreach (var card in new[] { "set.language", "set.interface", "set.keys", "set.perf", "set.profiles" })
                Order.Fold("Settings.0/" + card, false);
        }

        /// <summary>
        /// Runs 40 frames before reading the file, then returns the frame output joined with the
        /// file text; callers only check that a line appears somewhere in it.
        /// </summary>
        string Cfg() => game.Run("frames 40") + File.ReadAllText(Path.Combine(game.Dir, "BepInEx", "config", "AllInOneHost.cfg"));
    }
}
