/*
 * Drives the running game as host through the Players page: the Overview blocks, the Players Panel
 * and its tabs, kicks and bans, powers and rights, the voice controls and the action log, with Bob
 * and Ann as remote players and others joined when needed. Every click is found by reading the
 * drawn texts. Press searches the whole window, PressIn keeps to one block found by Focus, and
 * Scroll measures how far each wheel turn really moved the page, so PressIn can follow a block as
 * it scrolls. PanelPress and ClosePanel act on the floating panel, found from its title. The
 * checks read the log, the screen and world dumps and the host's aio:grant property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using Xunit;

namespace AllInOneHost.Tests
{
    // The Players page: Overview, rights, bans, voice and the action log, as the host with remote players.
    [Collection("game")]
    public sealed class PlayersTests
    {
        /// <summary>
        /// The shared running game, handed in by xUnit for the "game" collection; every fact acts
        /// on this same instance.
        /// </summary>
        readonly Game game;
        public PlayersTests(Game game) => this.game = game;

        // ---- helpers ----

        // Bob and Ann in a fresh level, the window on Players > Overview, scrolled to the top.
        void Ready(string sub = null)
        {
            // An open panel from an earlier fact is shut first, so its texts do not mix with the
            // texts Press and PressIn search.
            ClosePanel();
            game.Close();
            game.Players("Bob", "Ann");
            game.FreshLevel();
            game.Whole();
            // The level's monsters would hunt the players while a test runs.
            game.Open("Home");
            // Kill All Enemies is on the Home page, pressed from the top of that page.
            Press("Kill All Enemies", fromTop: true);
            game.Open("Players", sub ?? "Overview");
            Top();
            // The result is dropped; the later checks on the log then see only what the fact
            // itself did.
            game.Log();
        }

        // The Players Panel's own texts: drawn from its title up to the window's title.
        List<(string Text, float X, float Y, float W, float H)> Panel()
        {
            // The panel's texts are a slice of the draw order, from its title to the next window
            // title drawn near the top (Y under 70), or to the end when there is none.
            var all = game.Texts();
            int from = all.FindIndex(d => d.Text == "Players Panel");
            // With no panel title drawn the slice is empty, and a PanelPress after it fails.
            if (from < 0) return new List<(string, float, float, float, float)>();
            int to = all.FindIndex(from, d => d.Text == "All In One Host" && d.Y < 70);
            return all.GetRange(from, (to < 0 ? all.Count : to) - from);
        }

        // Clicks the nth text reading label inside the Players Panel.
        void PanelPress(string label, int nth = 1)
        {
            // ElementAt throws when there are fewer than nth matches, so a tab that is not drawn
            // fails here.
            var t = Panel().Where(d => d.Text == label).ElementAt(nth - 1);
            game.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", t.X + t.W / 2, t.Y + t.H / 2));
        }

        // Its close cross sits at the top right: 889 and 27 units from the corner at the window scale
        // of a 1080-high screen (1.045); the title is 18 units in.
        void ClosePanel()
        {
            var title = game.Texts().FirstOrDefault(d => d.Text == "Players Panel");
            // With no title drawn the panel is already shut and nothing is clicked.
            if (title.Text == null) return;
            float left = title.X - 18f * 1.045f, top = title.Y - 18f;
            game.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", left + 889f * 1.045f, top + 27f * 1.045f));
            // The screen dump must no longer list the panel title, which shows that the click hit
            // the cross.
            Assert.DoesNotContain(") Players Panel\n", game.Screen());
        }

        /// <summary>
        /// A large upward wheel turn brings the page to its top, then 20 frames let it redraw.
        /// </summary>
        void Top() => game.Run("wheel 500 500 -200", "frames 20");

        // The performance overlay sits at the left edge over the window and takes the clicks there.
        static bool UnderOverlay(float x, float y) => x < 240 && y > 335 && y < 435;

        // Scrolls the window until the nth text that reads label is whole on screen, clear of the
        // overlay, then clicks its middle. Texts of the window only (not the overlays at the edges).
        void Press(string label, int nth = 1, bool fromTop = false)
        {
            if (fromTop) Top();
            for (int tries = 0; tries < 30; tries++)
            {
                // Only texts reading label, at least 12 high and with Y between 150 and 900, count
                // as matches.
                var hits = game.Texts().Where(d => d.Text == label && d.Y > 150 && d.Y < 900 && d.H >= 12).ToList();
                // The matches are counted in draw order; when the nth is too low or under the
                // overlay, the page moves three notches and the texts are read again.
                if (hits.Count >= nth)
                {
                    var d = hits[nth - 1];
                    float x = d.X + d.W / 2, y = d.Y + d.H / 2;
                    if (y < 640 && !UnderOverlay(x, y))
                    {
                        game.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", x, y));
                        return;
                    }
                }
                game.Run("wheel 500 500 3", "frames 12");
            }
            // After 30 scrolls the label is taken as absent, and the failure carries the screen
            // dump.
            throw new Xunit.Sdk.XunitException("not on screen: " + label + " #" + nth + "\n" + game.Screen());
        }

        // Scrolls from the top until the header of a block (a player's name, a card's title) is in
        // the upper part of the window; returns what is drawn then and that header.
        List<(string Text, float X, float Y, float W, float H)> Focus(string header, out (string Text, float X, float Y, float W, float H) h)
        {
            Top();
            var d = game.Texts();
            h = default;
            // still counts reads in a row where the page hardly moved; three of them are taken as
            // the end of the page.
            for (int i = 0, still = 0; i < 40; i++)
            {
                h = d.FirstOrDefault(t => Head(t, header) && t.Y > 150 && t.Y < 640);
                // A header in the upper part of the window (Y under 300) leaves room below it for
                // its block's rows.
                if (h.Text != null && h.Y < 300) return d;
                d = Scroll(d, out float moved);
                // At the end of the page the header stays where it is.
                still = Math.Abs(moved) < 1f ? still + 1 : 0;
                if (still >= 3)
                {
                    h = d.FirstOrDefault(t => Head(t, header) && t.Y > 150 && t.Y < 640);
                    // At the end of the page a header lower than 300 is accepted, since no scroll
                    // can lift it further.
                    if (h.Text != null) return d;
                }
            }
            // After 40 scrolls without the header, the fact fails with the screen dump.
            if (h.Text == null) throw new Xunit.Sdk.XunitException("no block " + header + "\n" + game.Screen());
            return d;
        }

        // Clicks the nth text reading label inside one block, below its header and above the next
        // header in the same column; scrolls on down while the text is lower than the window.
        void PressIn(string header, string label, int nth = 1)
        {
            var d = Focus(header, out var h);
            // gone adds up how far the page has moved since Focus, so t.Y + gone puts every text
            // back where it was when Focus returned; top is the header's Y at that moment.
            float top = h.Y, gone = 0f;
            int notches = 3, still = 0;
            string trail = "top " + top;
            // Column keeps to texts from 40 left of the header to 500 right of it, so a block in
            // the next column is not searched.
            bool Column(float x) => x >= h.X - 40 && x < h.X + 500;
            for (int i = 0; i < 20; i++)
            {
                // end is the next header in the same column: the first text at least 21 high, with
                // its left edge within 3 of this header's, lying below it. With none, 1e9 leaves
                // the block open to the bottom.
                float end = d.Where(t => t.H >= 21 && Math.Abs(t.X - h.X) < 3 && t.Y + gone > top + 5).Select(t => t.Y + gone).DefaultIfEmpty(1e9f).Min();
                // Matches sort row by row, with Y put in buckets of 4 so texts on one line sort
                // left to right despite small offsets: 401 and 402 both round to 100, 403 to 101.
                var hits = d.Where(t => t.Text == label && t.H >= 8 && Column(t.X) && t.Y + gone > top && t.Y + gone < end)
                    .OrderBy(t => Math.Round((t.Y + gone) / 4)).ThenBy(t => t.X).ToList();
                if (hits.Count >= nth)
                {
                    var t = hits[nth - 1];
                    float x = t.X + t.W / 2, y = t.Y + t.H / 2;
                    // A click needs the text's top below 150, its middle above 640, a height of at
                    // least 12 and a middle clear of the overlay. Texts 8 to 11 high count for nth
                    // but are never clicked.
                    if (t.Y > 150 && y < 640 && t.H >= 12 && !UnderOverlay(x, y))
                    {
                        game.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", x, y));
                        return;
                    }
                }
                d = Scroll(d, out float moved, notches);
                gone += moved;
                // trail records each scroll for the failure message.
                trail += " " + notches + ":" + moved;
                // At the end of the page a text still under the overlay is brought back up.
                still = Math.Abs(moved) < 1f ? still + 1 : 0;
                // After two scrolls that did not move the page, notches flips sign: 3 becomes -3,
                // and the page turns back the other way.
                if (still >= 2) { notches = notches > 0 ? -3 : 3; still = 0; }
            }
            throw new Xunit.Sdk.XunitException("not in " + header + ": " + label + " #" + nth + " (" + trail + ")\n" + game.Screen());
        }

        /// <summary>
        /// A header is a text at least 19 high that is the name alone or the name followed by two
        /// spaces and more; "Bobby" does not match "Bob".
        /// </summary>
        static bool Head((string Text, float X, float Y, float W, float H) t, string header) =>
            t.H >= 19 && (t.Text == header || t.Text.StartsWith(header + "  ", StringComparison.Ordinal));

        /// <summary>
        /// Three pointer spots for the wheel; wheelAt moves to the next spot whenever a scroll
        /// moved nothing, and keeps its place from one call to the next.
        /// </summary>
        static readonly string[] Wheels = { "wheel 500 500 ", "wheel 990 480 ", "wheel 300 600 " };
        int wheelAt;

        // Three notches down; how far the page moved is read off the texts seen before and after.
        List<(string Text, float X, float Y, float W, float H)> Scroll(List<(string Text, float X, float Y, float W, float H)> before, out float moved, int notches = 3)
        {
            // A control under the pointer may take the wheel for itself: the pointer goes elsewhere then.
            game.Run(Wheels[wheelAt % Wheels.Length] + notches, "frames 12");
            var after = game.Texts();
            // Only texts drawn once in each list, with the same left edge, are compared, and only
            // below the tab rows, which stay where they are.
            var shifts = new List<float>();
            foreach (var a in after)
            {
                // A text counts only if its text and left edge (within 1) occur once in both reads
                // and it lies below Y 230 in both; its shift is the old Y minus the new Y.
                var was = before.Where(b => b.Text == a.Text && Math.Abs(a.X - b.X) < 1).ToList();
                if (a.Y > 230 && was.Count == 1 && was[0].Y > 230 && after.Count(c => c.Text == a.Text && Math.Abs(a.X - c.X) < 1) == 1)
                    shifts.Add(was[0].Y - a.Y);
            }
            // The overlays at the screen's edges stay put: only the texts that moved are counted.
            shifts.RemoveAll(x => Math.Abs(x) < 1f);
            shifts.Sort();
            // The median of the shifts is taken, and only when there are three or more: shifts
            // 118, 120, 120 and 300 give 120. With fewer, moved is 0 and the scroll counts as no
            // move.
            moved = shifts.Count >= 3 ? shifts[shifts.Count / 2] : 0f;
            if (Math.Abs(moved) < 1f) wheelAt++;
            return after;
        }

        /// <summary>
        /// The host's aio:grant property as a string, empty when it is unset.
        /// </summary>
        static string Grant() => (string)PhotonNetwork.LocalPlayer.CustomProperties["aio:grant"] ?? "";

        /// <summary>
        /// Null when no player has the name, so a check on someone who has gone does not throw.
        /// </summary>
        static PlayerAvatar Avatar(string name) =>
            GameDirector.instance.PlayerList.FirstOrDefault(p => p != null && p.playerName == name);

        /// <summary>
        /// Null when the player is not in the room; Leave and the joins use this to ask whether
        /// someone is there.
        /// </summary>
        static Photon.Realtime.Player Net(string name) =>
            PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.NickName == name);

        /// <summary>
        /// The world dump lists each player on a line indented by two spaces, with the host marked
        /// (you); First throws when the name is not there.
        /// </summary>
        string PlayerLine(string name) =>
            game.World().Split('\n').First(l => l.StartsWith("  " + name + ":") || l.StartsWith("  " + name + " (you):"));

        // Joins a player once the room lets them in (it is shut while a level loads).
        void JoinWhenOpen(string line)
        {
            for (int i = 0; i < 30; i++)
            {
                // A reply that starts with refused means the room is shut; up to 30 tries are
                // made, 30 frames apart.
                if (!game.Run(line).StartsWith("refused")) return;
                game.Run("frames 30");
            }
            throw new Xunit.Sdk.XunitException("the room never let in: " + line);
        }

        void Leave(string name)
        {
            // Only a player still in the room is sent away, so a finally block can call this after
            // a kick.
            if (Net(name) != null) game.Run("leave " + name);
        }

        // ---- pick targets, fold, the Players Panel ----

        [Fact]
        public void SelectedScopeActsOnlyOnTheTickedPlayer()
        {
            Ready();
            Press("Selected", fromTop: true);                   // the scope
            Press("Kill All", fromTop: true);
            // With the scope on Selected and nobody ticked, Kill All is refused.
            Assert.Contains("Select at least one player first.", game.Log());
            PressIn("Bob", "Selected");                         // Bob's tick
            Press("Kill All", fromTop: true);
            Assert.Contains("dead", PlayerLine("Bob"));
            Assert.Contains("alive", PlayerLine("Ann"));
            Assert.Contains("killed Bob", game.Log());
            // Clear empties the ticks and Select All ticks everyone; Revive All then brings back
            // the one dead player, Bob. Clear and All put the scope back to everyone.
            Press("Clear", fromTop: true);
            Press("Select All");
            Press("Revive All");
            Assert.Contains("Revived 1 player(s)", game.Log());
            Press("Clear");
            Press("All");
            Assert.Contains("Give Upgrades · everyone", game.Screen());
        }

        [Fact]
        public void BlocksFoldAndThePanelOpensWithItsTabs()
        {
            Ready();
            // − folds Bob's block, so Kick is no longer drawn in it and PressIn throws; + unfolds
            // it again.
            PressIn("Bob", "−");
            Assert.Throws<Xunit.Sdk.XunitException>(() => PressIn("Bob", "Kick"));
            PressIn("Bob", "+");
            Press("Collapse All", fromTop: true);
            Assert.Contains("Expand All", game.Screen());
            // With everything collapsed, Ann's Kick cannot be found either.
            Assert.Throws<Xunit.Sdk.XunitException>(() => PressIn("Ann", "Kick"));
            Press("Expand All", fromTop: true);
            PressIn("Ann", "Heal");
            Assert.Contains("Healed Ann", game.Log());
            Press("Open Players Panel", fromTop: true);
            string panel = game.Screen();
            Assert.Contains(") Players Panel\n", panel);
            Assert.Contains(") Close Players Panel\n", panel);
            // Each tab is checked by a text it alone draws: the Ban By Steam ID field, the Player
            // Actions heading and the Lock Size setting.
            PanelPress("Bans");
            Assert.Contains("Ban By Steam ID", game.Screen());
            PanelPress("Player Actions");
            Assert.Contains(") Player Actions\n", game.Screen());
            PanelPress("Settings");
            Assert.Contains(") Lock Size\n", game.Screen());
            PanelPress("Players");
            ClosePanel();
        }

        // ---- heal, revive, kill ----

        [Fact]
        public void HealReviveAndKillForEveryoneAndForOne()
        {
            Ready();
            PressIn("Bob", "Kill");
            PressIn("Ann", "Kill");
            Assert.Contains("dead", PlayerLine("Bob"));
            Assert.Contains("dead", PlayerLine("Ann"));
            Press("Revive All", fromTop: true);
            game.Run("frames 5");
            // Revived with 1 health, so a monster nearby may take them down again: the log tells.
            string log = game.Log();
            Assert.Contains("[player] Bob revived", log);
            Assert.Contains("[player] Ann revived", log);
            Assert.Contains("Revived 2 player(s)", log);
            game.Run("frames 100");
            var ann = Avatar("Ann").playerHealth;
            // If Ann was downed again, she is revived once more so that the heal check has a live
            // player.
            if (ann.health <= 0) { PressIn("Ann", "Revive"); game.Run("frames 100"); }
            // Hurt(40) puts Ann under her maximum, so Heal All has something to restore; its count
            // of 3 takes in the host.
            ann.Hurt(40, false);
            Assert.True(ann.health < ann.maxHealth);
            Press("Heal All", fromTop: true);
            Assert.Equal(ann.maxHealth, ann.health);
            Assert.Contains("Healed 3 player(s)", game.Log());
            PressIn("Bob", "Kill");
            Assert.Contains("dead", PlayerLine("Bob"));
            PressIn("Bob", "Revive");
            log = game.Log();
            Assert.Contains("killed Bob", log);
            Assert.Contains("[player] Bob revived", log);
        }

        // ---- teleports ----

        [Fact]
        public void TeleportTheGroupAndOnePlayer()
        {
            Ready();
            Press("Teleport All To Extraction", fromTop: true);
            game.Run("frames 30");
            string log = game.Log();
            Assert.Contains("[move] to extraction: Bob", log);
            Assert.Contains("[move] to extraction: Ann", log);
            Press("Teleport All To Truck", fromTop: true);
            game.Run("frames 30");
            Assert.Contains("[move] to truck: Bob", game.Log());
            Press("Teleport All To Me", fromTop: true);
            game.Run("frames 30");
            // Teleport All To Me reports 2 of 2: the remote players, not the host.
            Assert.Contains("Teleported 2/2 player(s)", game.Screen());
            PressIn("Bob", "Teleport To Extraction");
            game.Run("frames 10");
            Assert.Contains("to extraction: Bob", game.Log());
            PressIn("Bob", "Ann");                              // Bob's Teleport To Player row
            game.Run("frames 10");
            Assert.Contains("[move] to player: Bob", game.Log());
            var bob = Avatar("Bob").transform.position;
            var ann = Avatar("Ann").transform.position;
            // After Teleport To Player, Bob has to be within 3 m of Ann.
            Assert.True((bob - ann).magnitude < 3f, bob + " vs " + ann);
            PressIn("Bob", "Teleport To Me");
            game.Run("frames 10");
            Assert.Contains("to the host", game.Log());
            PressIn("Ann", "Teleport To Truck");
            game.Run("frames 10");
            Assert.Contains("[move] to truck: Ann", game.Log());
        }

        // ---- upgrades ----

        [Fact]
        public void GiveUpgradesToTheGroupAndLevelsToOnePlayer()
        {
            Ready();
            Press("5", fromTop: true);                          // the amount chip
            // The 5 chip with the single pick on Health gives 5 to everyone.
            Press("Give");
            game.Run("frames 3");
            Assert.Contains("Ann Health +5", game.Log());
            // Multi-Select allows Sprint Speed to be picked as well; the log names it Speed.
            Press("Multi-Select", fromTop: true);
            Press("Upgrade Player Sprint Speed");
            Press("Give");
            Assert.Contains("Bob Speed +5", game.Log());
            Press("Remove");
            Assert.Contains("Bob Speed -5", game.Log());
            // Reset Upgrades clears all three players, so no Health 5 is left in the world dump.
            Press("Reset Upgrades");
            game.Run("frames 3");
            Assert.Contains("Reset 3 player(s)", game.Log());
            Assert.DoesNotContain("Health 5", game.World());
            Press("Multi-Select", fromTop: true);               // back to the single pick
            // The 1 chip sets the amount to 1 before the per-player buttons are pressed.
            Press("1", fromTop: true);
            PressIn("Bob", "+1");
            game.Run("frames 3");
            Assert.Contains("Bob Health +1", game.Log());
            Assert.Contains("upgrades: Health 1", game.World());
            PressIn("Bob", "+1");
            // +1 twice and then −1 leaves Bob at Health 1, which Reset then clears.
            PressIn("Bob", "−1");
            game.Run("frames 3");
            Assert.Contains("Bob Health -1", game.Log());
            PressIn("Bob", "Reset");
            game.Run("frames 3");
            Assert.Contains("Upgrades reset: Bob", game.Log());
            Assert.DoesNotContain("Health 1", game.World());
        }

        // Types into the amount field at the end of the Amount row, after the five chips.
        void TypeAmount(string text, bool erase = true)
        {
            Top();
            var d = game.Texts();
            // The Amount row is the first text reading Amount below the tab rows.
            var row = d.First(t => t.Text == "Amount" && t.Y > 150);
            // The field is the first text on the Amount row (Y within 6 of it) lying more than 20
            // to the right of the 50 chip.
            var field = d.Where(t => Math.Abs(t.Y - row.Y) < 6 && t.X > d.First(c => c.Text == "50" && Math.Abs(c.Y - row.Y) < 6).X + 20).First();
            // The field is clicked 4 in from its left edge; three backspaces clear up to three
            // characters, and with erase false the text is added to what is already there.
            game.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", field.X + 4, field.Y + field.H / 2));
            if (erase) game.Run("key Backspace", "key Backspace", "key Backspace");
            game.Run("type " + text, "frames 2");
        }

        [Fact]
        public void ATypedAmountIsGivenAndTextThatIsNoNumberKeepsIt()
        {
            Ready();
            try
            {
                // With 12 typed, Give hands 12 Health to every player.
                TypeAmount("12");
                Press("Give", fromTop: true);
                game.Run("frames 3");
                string log = game.Log();
                Assert.Contains("Bob Health +12", log);
                Assert.Contains("Ann Health +12", log);
                Assert.Contains("upgrades: Health 12", game.World());
                TypeAmount("x", erase: false);                  // "12x" is no number: 12 stays
                Press("Give", fromTop: true);
                game.Run("frames 3");
                Assert.Contains("Bob Health +12", game.Log());
                // The give used 12 again, so Health adds up to 24.
                Assert.Contains("upgrades: Health 24", game.World());
            }
            finally
            {
                // Reset Upgrades and the 1 chip put back the levels and the amount, since Ready
                // does not restore them.
                Press("Reset Upgrades", fromTop: true);
                Press("1", fromTop: true);                      // the chip: one again, shown in the field
            }
        }

        [Fact]
        public void CrownAPlayer()
        {
            Ready();
            // Crown marks Ann alone.
            PressIn("Ann", "Crown");
            Assert.Contains("crowned", PlayerLine("Ann"));
            Assert.DoesNotContain("crowned", PlayerLine("Bob"));
            Assert.Contains("Crowned Ann", game.Log());
        }

        // ---- kick and ban ----

        [Fact]
        public void KickThenBanAndTheBannedPlayerIsTurnedAway()
        {
            Ready();
            // Dan joins with his own Steam ID; the level load may still keep the room shut, so
            // JoinWhenOpen retries.
            JoinWhenOpen("join Dan 76561190000000044");
            game.Run("frames 10");
            try
            {
                PressIn("Dan", "Kick");
                Assert.Null(Net("Dan"));
                Assert.Contains("kicked Dan", game.Log());
                JoinWhenOpen("join Dan 76561190000000044");
                game.Run("frames 10");
                // Ban first opens a choice; Cancel leaves Dan in the room.
                PressIn("Dan", "Ban");
                PressIn("Dan", "Cancel");
                Assert.NotNull(Net("Dan"));
                PressIn("Dan", "Ban");
                // 7 days bans and kicks him; the ban is written to bans.tsv under
                // BepInEx/config/AllInOneHost as the ID, a tab and the name.
                PressIn("Dan", "7 days");
                Assert.Null(Net("Dan"));
                Assert.Contains("banned Dan for 7 days", game.Log());
                string file = Path.Combine(game.Dir, "BepInEx", "config", "AllInOneHost", "bans.tsv");
                Assert.Contains("76561190000000044\tDan", File.ReadAllText(file));
                // Dan rejoins with the banned ID and is kicked again within 90 frames.
                JoinWhenOpen("join Dan 76561190000000044");
                game.Run("frames 90");
                Assert.Null(Net("Dan"));
                Assert.Contains("Dan is banned and came back: kicked again", game.Log());
            }
            finally
            {
                Leave("Dan");
                // Unban All clears the ban, so the next join of this ID is not turned away.
                Lift();
            }
        }

        // Types into the Ban By Steam ID field, clicked on its right part (its left lies under the
        // performance overlay).
        void Type(string text, int erase = 0)
        {
            var heading = Panel().First(d => d.Text == "Ban By Steam ID");
            // The field lies about 41 below its heading and is clicked 130 right of the heading's
            // left edge.
            game.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", heading.X + 130, heading.Y + 41));
            // The erase backspaces come before any text is typed; an empty text types nothing.
            for (int i = 0; i < erase; i++) game.Run("key Backspace");
            if (text.Length > 0) game.Run("type " + text);
        }

        // Unban All from the Players Panel's Bans tab.
        void Lift()
        {
            game.Close();
            game.Open("Players", "Overview");
            Press("Open Players Panel", fromTop: true);
            PanelPress("Bans");
            // Unban All is pressed only when it is drawn, so with no bans nothing is clicked.
            if (Panel().Any(d => d.Text == "Unban All")) PanelPress("Unban All");
            // Back to the Players tab before shutting, so the panel next opens there.
            PanelPress("Players");
            ClosePanel();
        }

        [Fact]
        public void BanBySteamIdRefusesABadIdAndTheListUnbans()
        {
            Ready();
            Press("Open Players Panel", fromTop: true);
            PanelPress("Bans");
            try
            {
                // The field is empty here, and Ban refuses.
                PanelPress("Ban");                              // empty field
                Assert.Contains("Type a Steam ID (only digits).", game.Log());
                // 12ab holds letters, so Ban shows the same refusal and the list stays at 0.
                Type("12ab");
                PanelPress("Ban");
                Assert.Contains("Type a Steam ID (only digits).", game.Log());
                Assert.Contains(") Bans (0)\n", game.Screen());
                // Four backspaces clear 12ab before the good ID is typed.
                Type("", erase: 4);
                game.Run("type 76561190000000077");
                // With 31 days picked, the entry shows an until date and time.
                PanelPress("31 days");
                PanelPress("Ban");
                string screen = game.Screen();
                Assert.Contains(") Bans (1)\n", screen);
                Assert.Matches(@"\) until \d+ \w+, \d\d:\d\d\n", screen);
                Assert.Contains("banned 76561190000000077 for 31 days", game.Log());
                Type("76561190000000078");
                // Forever gives the second entry a forever line instead of a date.
                PanelPress("Forever");
                PanelPress("Ban");
                Assert.Contains(") forever\n", game.Screen());
                // The first Unban drawn belongs to the 31-day entry, which leaves 1 ban.
                PanelPress("Unban");
                Assert.Contains(") Bans (1)\n", game.Screen());
                Assert.Contains("unbanned 76561190000000077", game.Log());
                PanelPress("Unban All");
                Assert.Contains(") Bans (0)\n", game.Screen());
            }
            finally
            {
                PanelPress("Players");
                ClosePanel();
            }
        }

        // ---- powers for others, own powers, wings ----

        [Fact]
        public void GodModeNoAggroKillLoopForOthersAndOwnPowers()
        {
            Ready();
            try
            {
                PressIn("Host", "God Mode");
                PressIn("Host", "No Knockdown");
                PressIn("Host", "No Aggro Enemies");
                game.Run("frames 3");
                Assert.Contains("god mode", PlayerLine("Host"));
                PressIn("Bob", "God Mode");
                PressIn("Bob", "No Aggro Enemies");
                // The 70 frames let aio:grant catch up before it is read.
                game.Run("frames 70");
                string grant = (string)PhotonNetwork.LocalPlayer.CustomProperties["aio:grant"] ?? "";
                // Bob's row: no rights, marks Unseen (2) and Godly (4) = 6.
                Assert.Contains(Avatar("Bob").steamID + "=0.6", grant);
                Assert.Contains("God Mode only works for players who run this mod.", game.Screen());
                PressIn("Bob", "Kill Loop");
                // One round each Kill Loop Interval: killed, then revived on the next.
                string loop = game.Log();
                // Up to 30 rounds of 30 frames run until Bob's revive shows; each read's text is
                // added to loop, so no line is lost between reads.
                for (int i = 0; i < 30 && !loop.Contains("[player] Bob revived"); i++) loop += game.Run("frames 30") + game.Log();
                Assert.Contains("set a kill loop on Bob", loop);
                Assert.Contains("[player] Bob died", loop);
                Assert.Contains("[player] Bob revived", loop);
                PressIn("Bob", "Kill Loop");
                Assert.Contains("took the kill loop off Bob", game.Log());
            }
            finally
            {
                // Each toggle is pressed once more to turn it off; the checks after the finally
                // block confirm that the host's line and Bob's grant entry are gone.
                foreach (string off in new[] { "God Mode", "No Knockdown", "No Aggro Enemies" }) PressIn("Host", off);
                PressIn("Bob", "God Mode");
                PressIn("Bob", "No Aggro Enemies");
                game.Run("frames 70");
            }
            Assert.DoesNotContain("god mode", PlayerLine("Host"));
            Assert.DoesNotContain(Avatar("Bob").steamID + "=", (string)PhotonNetwork.LocalPlayer.CustomProperties["aio:grant"] ?? "");
        }

        [Fact]
        public void WingsPinkThenBlueThenOff()
        {
            Ready();
            PressIn("Bob", "Wings Pink");
            game.Run("frames 30");
            string log = game.Log();
            if (!log.Contains("[wings] Bob: pink wings"))
            {
                // Bob already wore pink from the host's list: the first press took it off.
                PressIn("Bob", "Wings Pink");
                game.Run("frames 30");
                log = game.Log();
            }
            Assert.Contains("[wings] Bob: pink wings", log);
            PressIn("Bob", "Wings Blue");
            game.Run("frames 30");
            Assert.Contains("[wings] Bob: blue wings", game.Log());
            PressIn("Bob", "Wings Blue");
            game.Run("frames 30");
            // The second Blue press takes the wings off, and no wings warning may be logged.
            Assert.DoesNotContain("[Warning:All In One Host] [wings]", game.Log());
        }

        // ---- rights and their own mods ----

        [Fact]
        public void RightsBubblesAreWrittenIntoTheGrantAndTakenBack()
        {
            game.Close();
            game.Players("Bob", "Ann");
            // Cid joins with the plug-in only when he is not in the room already; Ready comes
            // after, so the fresh level holds him.
            if (Net("Cid") == null) JoinWhenOpen("join Cid 76561190000000033 --plugin");
            try
            {
                Ready();
                PressIn("Cid", "Carry");
                PressIn("Cid", "Spawn");
                PressIn("Cid", "Teleport");                     // every scope: Self, Players, Valuables
                PressIn("Cid", "Players");                      // then Players taken off again
                game.Run("frames 70");
                // Carry 64 + Spawn 512 + Teleport 8 + Self 1 + Valuables 4 = 589, "gd" in base 36.
                Assert.Contains("76561190000000033=gd.0", Grant());
                Assert.Contains("Cid was allowed Carry", game.Log());
                PressIn("Cid", "Full Access");
                game.Run("frames 70");
                Assert.Contains("76561190000000033=gt.0", Grant());   // 589 + Full 16
                // Turning Full Access, Carry, Spawn and Teleport off again empties Cid's rights,
                // and his entry leaves the grant altogether.
                PressIn("Cid", "Full Access");
                PressIn("Cid", "Carry");
                PressIn("Cid", "Spawn");
                PressIn("Cid", "Teleport");
                game.Run("frames 70");
                Assert.DoesNotContain("76561190000000033=", Grant());
                Assert.Contains("Cid is no longer allowed Spawn", game.Log());
            }
            finally
            {
                Leave("Cid");
            }
        }

        [Fact]
        public void TheirOwnModsAreGatedUntilAllowedAndTheWatchMarksThem()
        {
            Ready();
            var bob = Avatar("Bob");
            // What Bob's mod made: a grenade that he created.
            UnityEngine.GameObject Made() => UnityEngine.Object.FindObjectsByType<PhotonView>(UnityEngine.FindObjectsSortMode.None)
                .FirstOrDefault(v => v.name.StartsWith("Item Grenade") && v.CreatorActorNr == Net("Bob").ActorNumber)?.gameObject;
            // Bob's game runs another mod, which puts a key of its own on him.
            Net("Bob").SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["hatmod:hat"] = "top" });
            // The 150 frames give the host time to see Bob's hatmod key before the checks start.
            game.Run("frames 150");
            try
            {
                PressIn("Bob", "Kill");
                Assert.Contains("dead", PlayerLine("Bob"));
                // Bob's mod revives him: the host stops it.
                game.Run("as Bob rpc Bob ReviveRPC false", "frames 5");
                Assert.Contains("dead", PlayerLine("Bob"));
                Assert.Contains("Bob sent ReviveRPC on themselves with their own mod: blocked (not allowed)", game.Log());
                Focus("Bob", out _);
                // Bob's block now shows a CHEAT mark.
                Assert.Contains(") CHEAT: ", game.Screen());
                // Bob's mod spawns a grenade: the host removes it.
                game.Run("as Bob make \"Items/Item Grenade Explosive\"", "frames 30");
                Assert.True(Made() == null);
                Assert.Contains("with their own mod: removed (not allowed)", game.Log());
                // Allow Their Mods opens the gate, then Revive and Spawn are allowed one by one;
                // the same revive and spawn now go through.
                PressIn("Bob", "Allow Their Mods");
                PressIn("Bob", "Allow Revive");
                PressIn("Bob", "Allow Spawn");
                game.Run("as Bob rpc Bob ReviveRPC false", "frames 5");
                Assert.Contains("alive", PlayerLine("Bob"));
                game.Run("as Bob make \"Items/Item Grenade Explosive\"", "frames 30");
                Assert.True(Made() != null);
                string log = game.Log();
                Assert.Contains("Bob was allowed to revive with their own mods", log);
                Assert.Contains("with their own mod (allowed)", log);
                // The allowed grenade is destroyed so that it does not stay in the level.
                PhotonNetwork.Destroy(Made());
                // Bob's mod sends him 60 m off: with Allow Teleport he stays where it put him.
                PressIn("Bob", "Allow Teleport");
                game.Run("frames 330");
                var far = bob.transform.position + new UnityEngine.Vector3(0f, 0f, 60f);
                game.Run("as Bob move by 0 0 60", "frames 60");
                // Bob has to end within 5 m of the spot 60 m along Z from where he started.
                Assert.True(UnityEngine.Vector3.Distance(bob.transform.position, far) < 5f, bob.transform.position.ToString());
                Assert.Contains("Bob teleported themselves 60 m with their own mod (allowed)", game.Log());
            }
            finally
            {
                PressIn("Bob", "Allow Their Mods");
                // Setting the key to null takes it off Bob's properties.
                Net("Bob").SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["hatmod:hat"] = null });
            }
        }

        // ---- voice ----

        [Fact]
        public void VoiceMonitorAndPerPlayerVolume()
        {
            Ready("Mod List");
            // Pressing Disabled turns the Voice Monitor on; the finally block presses Enabled to
            // turn it off.
            PressIn("Voice Monitor", "Disabled");
            try
            {
                Avatar("Bob").voiceChat.Speak(2f);
                game.Run("frames 30");
                // The regex only matches a peak from 0.10 to 0.99 on screen.
                Assert.Matches(@"\) Peak 0\.[1-9]\d", game.Screen());
                Avatar("Bob").voiceChat.Speak(0f);
                game.Run("frames 60");
                PressIn("Voice Monitor", "Reset Peaks");
                game.Run("frames 2");
                Assert.DoesNotMatch(@"\) Peak 0\.[1-9]\d", game.Screen());
                // nth counts within the Player Volume block in row order: 1 is Bob's row, 2 is
                // Ann's.
                PressIn("Player Volume", "Mute", 1);            // Bob's
                game.Run("frames 30");
                Assert.Equal(0f, Avatar("Bob").voiceChat.voiceGain);
                Assert.Contains("[voices] Bob: muted", game.Log());
                PressIn("Player Volume", "Noise Filter", 2);    // Ann's
                game.Run("frames 30");
                Assert.Contains("Ann plays at 100 %, filtered", game.Log());
                PressIn("Player Volume", "Reset", 1);
                PressIn("Player Volume", "Reset", 2);
                game.Run("frames 30");
                // Reset puts Bob's gain back to 0.5.
                Assert.Equal(0.5f, Avatar("Bob").voiceChat.voiceGain);
            }
            finally
            {
                PressIn("Voice Monitor", "Enabled");
            }
        }

        // Drags the slider on the row that reads label, inside the block under header, from the
        // left of its rail to near its right end; the value it shows then.
        string DragSlider(string header, string label)
        {
            var d = Focus(header, out var h);
            // The slider row is the first text reading label below the header and above Y 620.
            var row = d.First(t => t.Text == label && t.Y > h.Y && t.Y < 620);
            var minus = d.First(t => t.Text == "−" && Math.Abs(t.Y - row.Y) < 6);
            float y = row.Y + row.H / 2;
            // The drag starts 240 right of the label, on the rail, and ends 60 left of the −
            // button, near the rail's right end.
            game.Run(string.Format(CultureInfo.InvariantCulture, "drag {0} {1} {2} {1}", row.X + 240, y, minus.X - 60), "frames 5");
            // The value read is the text on the same row between the − button and 80 right of it.
            return game.Texts().First(t => Math.Abs(t.Y - row.Y) < 6 && t.X > minus.X && t.X < minus.X + 80).Text;
        }

        [Fact]
        public void VoiceSlidersDraggedSetTheLoudThresholdAndAPlayersVolume()
        {
            Ready("Mod List");
            PressIn("Voice Monitor", "Disabled");
            try
            {
                Avatar("Bob").voiceChat.Speak(10f);             // talking at 0.2: over the 0.12 threshold
                game.Run("frames 30");
                Assert.Contains("loud for", game.Screen());
                string threshold = DragSlider("Voice Monitor", "Loud Threshold");
                // The value shown has to equal VoiceLoud written with two decimals; dragged near
                // the end, it lies over 0.8.
                Assert.Equal(threshold, Opt.Team.VoiceLoud.Value.ToString("0.00", CultureInfo.InvariantCulture));
                Assert.True(Opt.Team.VoiceLoud.Value > 0.8f, threshold);
                game.Run("frames 10");
                Assert.DoesNotContain("loud for", game.Screen());  // Bob still talks, now under it
                game.Log();
                string volume = DragSlider("Player Volume", "Bob");
                // The volume reads as a percent, and the drag has to have taken it over 170.
                int percent = int.Parse(volume.Replace(" %", ""), CultureInfo.InvariantCulture);
                Assert.True(percent > 170, volume);
                game.Run("frames 5");
                // The gain is the percent over 200, so 100 % gives 0.5, the reset value, and 180 %
                // gives 0.9.
                Assert.Equal(percent / 200f, Avatar("Bob").voiceChat.voiceGain, 2);
                Assert.Contains("[voices] Bob: " + percent + " %", game.Log());
                Assert.Equal(0.5f, Avatar("Ann").voiceChat.voiceGain);   // Ann's stays
            }
            finally
            {
                Avatar("Bob").voiceChat.Speak(0f);
                // VoiceLoud is set straight back to its DefaultValue rather than dragged back.
                Opt.Team.VoiceLoud.BoxedValue = Opt.Team.VoiceLoud.DefaultValue;
                PressIn("Player Volume", "Reset", 1);
                PressIn("Voice Monitor", "Enabled");
            }
        }

        // ---- the action log ----

        [Fact]
        public void TheActionLogListsWhatWasDoneAndClears()
        {
            Ready();
            Press("Open Players Panel", fromTop: true);
            PanelPress("Player Actions");
            game.Run("wheel 500 500 200", "frames 30");        // the panel's list may be long: its Clear is at the end
            // Clear is pressed only when it is drawn; the emptied log reads Nothing yet.
            if (Panel().Any(d => d.Text == "Clear")) PanelPress("Clear");
            Assert.Contains("Nothing yet.", game.Screen());
            PanelPress("Players");
            ClosePanel();
            PressIn("Ann", "Kill");
            PressIn("Ann", "Revive");
            Press("Open Players Panel", fromTop: true);
            PanelPress("Player Actions");
            string screen = game.Screen();
            // Each entry starts with a time as hh:mm:ss, then three spaces, the doer and the
            // action.
            Assert.Matches(@"\d\d:\d\d:\d\d   Host \(host\) killed Ann", screen);
            Assert.Matches(@"\d\d:\d\d:\d\d   Host \(host\) revived Ann", screen);
            PanelPress("Clear");
            Assert.Contains("Nothing yet.", game.Screen());
            PanelPress("Players");
            ClosePanel();
        }
    }
}
