/*
 * Drives the Spawn page through the test host the way a user would: each test rebuilds a fresh
 * level with Ready, then clicks drawn labels, types or presses keys, and compares the world or
 * screen text before and after. Click finds a label with Reach, which scrolls the page with Wheel
 * until the label sits where a click lands, and turns its centre into a click command with At.
 * Lines and Number read counts out of the world text, so most checks compare two readings rather
 * than fixed totals. Options a test turns on are set back in finally blocks, since every test in
 * the collection shares one game.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using AllInOneHost.Features;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    /// The Spawn page: the catalogue, spawning, what was spawned, and the tools under it.
    [Collection("game")]
    public sealed class SpawnTests
    {
        /// <summary>
        /// The one game host shared by the "game" collection; anything a test leaves switched on
        /// carries into the next test.
        /// </summary>
        readonly Game game;
        public SpawnTests(Game game) => this.game = game;

        [Fact]
        public void TheSearchNarrowsTheCatalogueAndAnUnknownWordShowsNothing()
        {
            Ready();
            Kind("All");
            // The second drawn text reading "Search" is clicked; nth counts matches in the order
            // Reach collects them.
            Click("Search", 2);
            game.Run("type shot");
            string screen = game.Screen();
            // Each check takes in the text before the label and the line break after it, so only a
            // row reading exactly that matches, not a longer label that starts the same way.
            Assert.Contains(") 2 shown\n", screen);
            Assert.Contains(") Gun Shotgun\n", screen);
            Assert.Contains(") Huntsman (shotgun grandpa)\n", screen);
            // The shotgun's row takes the brown of its word, not a see-through tint.
            var catalog = (System.Collections.Generic.List<Maker.Entry>)typeof(AllInOneHost.Pages.SpawnPage)
                .GetField("_catalog", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            // The catalogue is a private static field of SpawnPage, so it is read by reflection;
            // the colour is compared component by component as floats.
            Assert.Equal(new Color(0.72f, 0.48f, 0.28f), catalog.Single(e => e.Label == "Gun Shotgun").Shade);
            game.Run("type zzq");
            Assert.Contains(") 0 shown\n", game.Screen());
            // Seven backspaces remove all of "shotzzq" (four letters, then three), so the search
            // is empty again.
            for (int i = 0; i < 7; i++) game.Run("key Backspace");
            game.Run("key Return");
            // The count must start with a digit from 1 to 9, so an empty list fails the check.
            Assert.Matches(@"\) [1-9]\d* shown\n", game.Screen());
            string log = game.Log();
            Assert.DoesNotContain("[Error", log);
            // Only the plug-in's spawn warnings are refused here; other warnings may still appear.
            Assert.DoesNotContain("[Warning:All In One Host] [spawn]", log);
        }

        [Fact]
        public void KindAndTypeChipsNarrowTheCatalogueAndRefreshRebuildsIt()
        {
            Ready();
            Kind("Enemies");
            string screen = game.Screen();
            Assert.Contains(") Huntsman (shotgun grandpa)\n", screen);
            Assert.DoesNotContain(") Gun Tranq\n", screen);
            Kind("Items", "Guns");
            screen = game.Screen();
            Assert.Contains(") 3 shown\n", screen);
            Assert.Contains(") Gun Tranq\n", screen);
            Assert.DoesNotContain(") Melee Sledge Hammer\n", screen);
            Assert.DoesNotContain(") Huntsman (shotgun grandpa)\n", screen);
            game.Log();
            // Refresh rebuilds the catalogue, and the Guns filter picked above still gives the
            // same three rows afterwards.
            Click("Refresh");
            game.Run("frames 30");
            Assert.Contains("[spawn] catalog ready", game.Log());
            Assert.Contains(") 3 shown\n", game.Screen());
        }

        [Fact]
        public void EachKindOfEntrySpawnsInTheLevel()
        {
            Ready();
            string before = game.World();
            Kind("Items", "Guns");
            Click("Gun Tranq");
            // The second drawn text reading "Valuables" is the one clicked.
            Kind("Valuables", nth: 2);
            Click("Ring");
            Kind("Cosmetics");
            Click("Rare cosmetic");
            Kind("Enemies");
            Click("Apex Predator (duck)");
            game.Run("frames 20");
            string after = game.World();
            // Counts are taken relative to the reading before, so items already in the level don't
            // matter; the comma or space after each name keeps longer names from being counted.
            Assert.Equal(Lines(before, "Item Gun Tranq,") + 1, Lines(after, "Item Gun Tranq,"));
            Assert.Equal(Lines(before, "Valuable Ring ") + 1, Lines(after, "Valuable Ring "));
            Assert.Equal(Lines(before, "Rare box,") + 1, Lines(after, "Rare box,"));
            // Number reads the "Enemies: n" heading of the world text.
            Assert.Equal(Number(before, "Enemies") + 1, Number(after, "Enemies"));
            Assert.Contains("Spawned 1x Apex Predator (duck)", game.Screen());
        }

        [Fact]
        public void TheAmountChipsAndFieldSetHowManyOnePressMakes()
        {
            Ready();
            Kind("Items", "Guns");
            Click("3");
            string before = game.World();
            Click("Gun Tranq");
            game.Run("frames 10");
            Assert.Equal(Lines(before, "Item Gun Tranq,") + 3, Lines(game.World(), "Item Gun Tranq,"));
            // The number field: a number past 100 is pulled back to 100, text that is no number
            // leaves the amount as it was.
            Rect field = Reach("3", 2);
            try
            {
                // Backspace removes the "3" in the field, then "400" is typed; the amount is
                // clamped to 100 while the field keeps showing what was typed.
                game.Run(At(field), "key Backspace", "type 400", "frames 2");
                Assert.Equal(100, Opt.Make.Amount.Value);
                game.Run("type x", "frames 2");
                // The field now shows the typed text "400x", yet the amount stays at 100.
                Assert.Contains(") 400x\n", game.Screen());
                Assert.Equal(100, Opt.Make.Amount.Value);
                game.Run("key Return");
            }
            finally { Click("1"); }
            // Clicking the "1" chip in finally puts the amount back to 1, the value Ready expects.
            Assert.Equal(1, Opt.Make.Amount.Value);
        }

        [Fact]
        public void MultiSelectSpawnsEveryPickAndClearSelectionDropsThem()
        {
            Ready();
            Kind("Items", "Guns");
            // Multi-Select toggles: the second click in finally turns it off, which the missing
            // button confirms.
            Click("Multi-Select");
            try
            {
                Click("Gun Handgun");
                Click("Gun Tranq");
                string before = game.World();
                // The button's label carries the number of picks, here 2, so it must be matched
                // exactly.
                Click("Spawn Selected (2)");
                game.Run("frames 10");
                string after = game.World();
                Assert.Equal(Lines(before, "Item Gun Handgun,") + 1, Lines(after, "Item Gun Handgun,"));
                Assert.Equal(Lines(before, "Item Gun Tranq,") + 1, Lines(after, "Item Gun Tranq,"));
                Click("Clear Selection");
                Assert.Contains(") Spawn Selected (0)\n", game.Screen());
            }
            finally { Click("Multi-Select"); }
            Assert.DoesNotContain("Spawn Selected", game.Screen());
        }

        [Fact]
        public void SpawnShotgunPutsTheNamedItemDownAndAnUnknownNameIsRefused()
        {
            Ready();
            string before = game.World();
            Click("Spawn Shotgun");
            Assert.Equal(Lines(before, "Item Gun Shotgun,") + 1, Lines(game.World(), "Item Gun Shotgun,"));
            string name = Opt.Make.ShotgunName.Value;
            Opt.Make.ShotgunName.Value = "no such thing";
            try
            {
                before = game.World();
                Click("Spawn Shotgun");
                Assert.Contains("No item named 'no such thing' (only inside a level).", game.Screen());
                // Counting every line that starts with "Item " shows that the refused name spawned
                // nothing at all.
                Assert.Equal(Lines(before, "Item "), Lines(game.World(), "Item "));
            }
            finally { Opt.Make.ShotgunName.Value = name; }
        }

        [Fact]
        public void SpawnedItemsStayComeBackInTheNextLevelAndTheShopLeavesThemOut()
        {
            Ready();
            const string key = "Item Gun Tranq";
            var stats = StatsManager.instance;
            // TryGetValue leaves owned at 0 when the key has no entry yet.
            stats.itemsPurchased.TryGetValue(key, out int owned);
            Click("Spawned Items Stay");
            try
            {
                Assert.True(Opt.Make.ItemsStay.Value);
                Kind("Items", "Guns");
                Click("Gun Tranq");
                game.Run("frames 10");
                // The shop's count leaves the spawned one out; the bank holds it.
                Assert.Equal(owned + 1, StatsManager.instance.itemsPurchased[key]);
                Assert.Equal(owned, SemiFunc.StatGetItemsPurchased(key));
                game.FreshLevel();
                Assert.Equal(owned + 1, Lines(game.World(), "Item Gun Tranq,"));
            }
            finally
            {
                if (Opt.Make.ItemsStay.Value) Click("Spawned Items Stay");
                // The spawn raised the raw purchase count, so the earlier count is written back.
                StatsManager.instance.itemsPurchased[key] = owned;
            }
            Assert.False(Opt.Make.ItemsStay.Value);
        }

        [Fact]
        public void SpawnedEnemiesStayWhileALevelEnemyLeaves()
        {
            Ready();
            Click("Spawned Enemies Stay");
            try
            {
                Assert.True(Opt.Make.EnemiesStay.Value);
                Kind("Enemies");
                Click("Apex Predator (duck)");
                game.Run("frames 30");
                EnemyParent ours = Maker.Spawned.Last(m => m.Go != null && m.Kind == Maker.Kind.Enemy).Go.GetComponent<EnemyParent>();
                // A level enemy is one that is spawned, isn't ours, and was not made by the Spawn
                // page.
                EnemyParent theirs = EnemyDirector.instance.enemiesSpawned.First(e => e != ours && e.Spawned && !Maker.Ours(e));
                Assert.True(ours.Spawned);
                // Both would leave within a second; nobody is chased, so only the timer counts.
                ours.SpawnedTimer = theirs.SpawnedTimer = 0.3f;
                for (int i = 0; i < 120; i++)
                {
                    // Targets are cleared on every step so neither enemy stays for a chase; 120
                    // steps run in all.
                    ours.Enemy.TargetPlayerAvatar = theirs.Enemy.TargetPlayerAvatar = null;
                    game.Host.Step(1);
                }
                Assert.True(ours.Spawned);
                Assert.False(theirs.Spawned);
            }
            finally { if (Opt.Make.EnemiesStay.Value) Click("Spawned Enemies Stay"); }
            Assert.False(Opt.Make.EnemiesStay.Value);
        }

        [Fact]
        public void ClearLastClearOneKindAndClearAllRemoveWhatWasSpawned()
        {
            Ready();
            // Everything spawned earlier is cleared first, so Clear Last has nothing to remove.
            Click("Clear All");
            Click("Clear Last");
            Assert.Contains("Nothing to remove.", game.Screen());
            string before = game.World();
            Kind("Items", "Guns");
            Click("Gun Tranq");
            Kind("Valuables", nth: 2);
            Click("Ring");
            Kind("Cosmetics");
            Click("Rare cosmetic");
            // Screen scrolls the label into reach before reading, because the count row can sit
            // below the visible part of the page.
            Assert.Contains(") Spawned (3)\n", Screen("Spawned (3)"));
            // The box from the cosmetic was spawned last, so it is the one removed.
            Click("Clear Last");
            Assert.Equal(Lines(before, "Rare box,"), Lines(game.World(), "Rare box,"));
            // The label shows how many items of that kind were spawned, which is 1 after the
            // Tranq.
            Click("Clear Items (1)");
            Assert.Equal(Lines(before, "Item Gun Tranq,"), Lines(game.World(), "Item Gun Tranq,"));
            Assert.Equal(Lines(before, "Valuable Ring ") + 1, Lines(game.World(), "Valuable Ring "));
            Click("Clear All");
            Assert.Equal(Lines(before, "Valuable Ring "), Lines(game.World(), "Valuable Ring "));
            Assert.Contains(") Spawned (0)\n", game.Screen());
        }

        [Fact]
        public void DeleteTargetRemovesWhatTheHostLooksAtAndUndoBringsItBack()
        {
            Ready();
            // The button is located before the target and the world are read, because Reach may
            // scroll and run frames.
            Rect delete = Reach("Delete Target");
            string target = Target(), world = game.World();
            game.Run(At(delete), "frames 2");
            Assert.Contains("Removed " + target, game.Screen());
            Assert.Equal(Lines(world, target) - 1, Lines(game.World(), target));
            // The label includes the countdown, so the click has to come while it still reads 7 s.
            Click("Undo Delete (7 s)");
            Assert.Contains("Brought back " + target, game.Screen());
            Assert.Equal(Lines(world, target), Lines(game.World(), target));
            // Away from everything there is nothing to remove.
            Transform me = global::AllInOneHost.Game.World.Me.transform;
            Vector3 home = me.position;
            // The host is moved far from everything; two frames let the looked-at object update
            // before the click.
            me.position = new Vector3(40f, 0f, 40f);
            try
            {
                game.Run("frames 2");
                Click("Delete Target");
                Assert.Contains("Look at an object first.", game.Screen());
                Assert.Equal(Lines(world, target), Lines(game.World(), target));
            }
            finally { me.position = home; }
        }

        [Fact]
        public void TheDeleteTargetKeyRemovesWhatTheHostLooksAtAndCtrlZBringsItBack()
        {
            Ready();
            game.Calm();   // no monster wanders in front of the host
            // Clicking the binding that shows NONE, then pressing Delete, binds that key, as the
            // next check confirms.
            Click("NONE");
            game.Run("key Delete");
            try
            {
                Assert.Equal(KeyCode.Delete, Opt.Keys.DeleteTarget.Value);
                game.Close();
                game.Log();
                string target = Target(), world = game.World();
                game.Run("key Delete", "frames 2");
                string log = game.Log();
                // The failure message carries the target and the whole log so a failed run can be
                // read.
                Assert.True(log.Contains("[spawn] Removed " + target), target + "\n" + log);
                Assert.True(Lines(world, target) > 0, target + "\n" + world);
                Assert.Equal(Lines(world, target) - 1, Lines(game.World(), target));
                // Control is held down around the Z press so the pair counts as an undo.
                game.Run("down LeftControl", "key Z", "up LeftControl", "frames 2");
                Assert.Contains("[spawn] Brought back " + target, game.Log());
                Assert.Equal(Lines(world, target), Lines(game.World(), target));
            }
            finally { Opt.Keys.DeleteTarget.Value = KeyCode.None; }
        }

        [Fact]
        public void DespawnAllEnemiesEmptiesTheLevelOfEnemies()
        {
            Ready();
            int enemies = Number(game.World(), "Enemies");
            // The level has to hold enemies, or the removal would prove nothing.
            Assert.True(enemies > 0);
            Click("Despawn All Enemies");
            Assert.Equal(0, Number(game.World(), "Enemies"));
            Assert.Contains("Removed " + enemies + " enemy(ies)", game.Screen());
        }

        // A fresh level with two guests, the window on the Spawn page with the catalogue listed.
        void Ready()
        {
            game.FreshLevel();
            // Right after the boot the game may still be loading its first scene and skip the change.
            for (int i = 0; i < 3 && !RunManager.instance.levels.Contains(RunManager.instance.levelCurrent); i++) game.FreshLevel();
            // Guests get in once the plug-in opens the room again after the level is built.
            for (int i = 0; i < 60 && !Photon.Pun.PhotonNetwork.CurrentRoom.IsOpen; i++) game.Run("frames 10");
            game.Players("Bob", "Ann");
            // Exactly two of the guests must be named Bob or Ann.
            Assert.Equal(2, Photon.Pun.PhotonNetwork.PlayerListOthers.Count(p => p.NickName == "Bob" || p.NickName == "Ann"));
            // Monsters wear the host down from test to test.
            game.Whole();
            game.Open("Spawn");
            // A large upward scroll brings the page back to its top.
            Wheel(-300);
            if (Opt.Make.Amount.Value != 1) Click("1");
            // Waits up to 600 frames, in steps of ten, for the catalogue's count row to appear.
            for (int i = 0; i < 60 && !game.Screen().Contains(" shown\n"); i++) game.Run("frames 10");
            Assert.Contains(" shown\n", game.Screen());
            // The log is read here, so later reads show only what the test itself caused.
            game.Log();
        }

        // What the host looks at now, by the name the world lists it under.
        static string Target()
        {
            PhysGrabObject looked = PhysGrabber.instance.currentlyLookingAtPhysGrabObject;
            Assert.NotNull(looked);
            // Unity adds "(Clone)" to instantiated objects; it is removed so the name matches the
            // world text.
            return looked.name.Replace("(Clone)", "").Trim();
        }

        // Picks a kind chip, and a type chip under it if given.
        void Kind(string kind, string type = null, int nth = 1)
        {
            Click(kind, nth);
            if (type != null) Click(type);
        }

        void Click(string label, int nth = 1)
        {
            // Two frames after the click let the page act on it and redraw.
            game.Run(At(Reach(label, nth)), "frames 2");
        }

        /// <summary>
        /// The centre is cut to whole pixels for the click command.
        /// </summary>
        static string At(Rect r) => "click " + (int)r.center.x + " " + (int)r.center.y;

        // The screen once the text is in reach.
        string Screen(string label)
        {
            Reach(label);
            return game.Screen();
        }

        // Scrolls the page until the Nth text reading label is where a click reaches it: inside
        // the window's body and off the FPS meter, which sits over the left of the window.
        Rect Reach(string label, int nth = 1)
        {
            for (int tries = 0; tries < 20; tries++)
            {
                // Drawn texts are compared after trimming, so padding around a label doesn't stop
                // a match.
                var all = game.Host.Drawn.Where(d => d.Text.Trim() == label).ToList();
                // With too few matches, the first try scrolls to the top and later tries scroll
                // down fifteen at a time.
                if (all.Count < nth) { Wheel(tries == 0 ? -300 : 15); continue; }
                Rect r = all[nth - 1].Rect;
                Vector2 c = r.center;
                bool underMeter = c.x < 240 && c.y > 340 && c.y < 430;
                // A centre at y 700 scrolls by ceil(180 / 12) = 15, moving it toward 520; one at y
                // 100 scrolls by floor(-200 / 12) = -17, moving it toward 300.
                if (c.y > 620) Wheel(Mathf.CeilToInt((c.y - 520) / 12f));
                else if (c.y < 190) Wheel(Mathf.FloorToInt((c.y - 300) / 12f));
                else if (underMeter) Wheel(10);
                else return r;
            }
            // After twenty tries the label is taken as unreachable, and the screen is included in
            // the error.
            throw new InvalidOperationException("\"" + label + "\" can not be reached:\n" + game.Screen());
        }

        /// <summary>
        /// The wheel is turned at a fixed point, and 45 frames let the page settle before the next
        /// read.
        /// </summary>
        void Wheel(int dy) => game.Run("wheel 500 500 " + dy, "frames 45");

        /// <summary>
        /// Leading indentation is trimmed and the compare is ordinal, so nested world lines count
        /// as well.
        /// </summary>
        static int Lines(string world, string start) =>
            world.Split('\n').Count(l => l.TrimStart().StartsWith(start, StringComparison.Ordinal));

        /// <summary>
        /// Multiline mode lets ^ match at the start of any line; if the heading is missing the
        /// group is empty and int.Parse throws.
        /// </summary>
        static int Number(string world, string heading) =>
            int.Parse(Regex.Match(world, "^" + heading + @": (\d+)", RegexOptions.Multiline).Groups[1].Value);
    }
}
