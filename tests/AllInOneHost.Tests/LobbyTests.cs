/*
 * Drives the host's Lobby page through the shared game fixture and checks what each option does to
 * the running game. A typical test sets the scene with Players, Lobby or FreshLevel, opens the
 * page with Page, taps a row, runs frames so the change can take effect, then checks Opt.Room
 * values, the Photon room, the log, the screen text or the world dump. A bare game.Log() call
 * empties the log, so the next read holds only what follows it. Every test shares one game, so
 * each finally block puts its options and room state back for the tests after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AllInOneHost.Features;
using AllInOneHost.Ui;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    /// <summary>The Lobby page: who may come in, the invite, the status board, the join sound, the map,
    /// the saves, running in the background and the watch's offences.</summary>
    [Collection("game")]
    public sealed class LobbyTests
    {
        /// <summary>
        /// One game shared by every test in the "game" collection; whatever a test changes stays
        /// for the next test unless its finally block undoes it.
        /// </summary>
        readonly Game game;
        public LobbyTests(Game game) => this.game = game;

        // ---- lobby access ----

        [Fact]
        public void LateJoinLetsANewcomerIntoARunningLevelAndOffShutsTheRoom()
        {
            game.Players("Bob");
            Assert.True(Opt.Room.LateJoin.Value);
            game.FreshLevel();
            // A fresh level holds the room shut for a few seconds, so wait until it takes
            // newcomers before joining.
            Open();
            try
            {
                game.Log();
                // A join that goes through returns an empty string; a turned-away one starts with
                // "refused:".
                Assert.Equal("", game.Run("join Cat"));
                // The map goes out after the carried items, 4 s on.
                string log = "";
                // Each "log" run empties the log, so its lines are added up here. The loop stops
                // once the map line appears, or after 20 × 30 = 600 frames.
                for (int i = 0; i < 20 && !log.Contains("[late] map shared"); i++) log += game.Run("frames 30", "log");
                Assert.Contains("  Cat: alive", game.World());
                Assert.Contains("[late] Cat appears by the truck", log);
                Assert.Contains("[late] Cat came in", log);
                // The collected log is the failure message, so a missing step shows what did
                // happen.
                Assert.True(log.Contains("[late] map shared"), log);

                // Off: the room shuts during the level and the next one is turned away.
                Page();
                game.Tap("Late Join");
                Assert.False(Opt.Room.LateJoin.Value);
                // The room follows the option over a few frames, so give it 90 before reading
                // IsOpen.
                game.Run("frames 90");
                Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
                Assert.StartsWith("refused:", game.Run("join Dan"));
                // A leaver is not taken for a newcomer.
                game.Log();
                // Cat already came in above; a second "came in" here would mean a leaver was
                // counted as a newcomer.
                game.Run("leave Cat", "frames 90");
                Assert.DoesNotContain("came in", game.Log());
            }
            finally { Opt.Room.LateJoin.Value = true; game.Run("leave Cat", "frames 90"); }
            // Once the finally block turns Late Join back on, the room must reopen.
            Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
        }

        // The doors broken before a newcomer came are told to him, once his game counts as loaded
        // (a remote player here never says so: after 30 s of silence).
        [Fact]
        public void ANewcomerIsToldOfTheDoorsBrokenBeforeHeCame()
        {
            game.Players("Bob");
            game.FreshLevel();
            game.Open("Level", "Enemies");
            game.Press("Kill All Enemies", times: 2);          // none back for a minute or more
            // Hinges are counted before the doors break. Each broken door gives two messages, so 7
            // hinges are reported as "14 message(s)".
            int doors = UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).Length;
            game.Open("Home");
            game.Press("Break All Doors");
            game.Close();
            Open();
            try
            {
                game.Log();
                string log = game.Run("join Kim");
                // At most 50 × 60 = 3000 frames, ending early once Kim's door news shows up.
                for (int i = 0; i < 50 && !log.Contains("news to Kim: doors"); i++) log += game.Run("frames 60", "log");
                Assert.True(log.Contains("[late] news to Kim: doors, " + 2 * doors + " message(s)"), log);
            }
            finally { game.Run("leave Kim", "frames 30"); }
        }

        [Fact]
        public void LockLobbyAndMaxPlayersTurnNewcomersAway()
        {
            game.Players("Bob");
            game.Lobby();
            Page();
            try
            {
                // Each tap flips the option: on here, off again a few lines down.
                game.Tap("Lock Lobby");
                Assert.True(Opt.Room.Locked.Value);
                game.Run("frames 90");
                Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
                Assert.Contains("Steam locked", game.Log());
                Assert.StartsWith("refused:", game.Run("join Cat"));
                game.Tap("Lock Lobby");
                game.Run("frames 90");
                Assert.True(PhotonNetwork.CurrentRoom.IsOpen);

                // Max Players down to the two already in: full, so shut.
                int others = PhotonNetwork.PlayerListOthers.Length;
                // Taps "−" until the limit equals the host plus the others, with a cap of 10 taps.
                // With one other player and a limit of 6, four taps bring it to 2.
                for (int i = 0; i < 10 && PhotonNetwork.CurrentRoom.MaxPlayers > others + 1; i++) game.TapRow("Max Players", "−");
                game.Run("frames 90");
                Assert.Equal(others + 1, PhotonNetwork.CurrentRoom.MaxPlayers);
                Assert.Equal(others + 1, Opt.Room.MaxPlayers.Value);
                // A room at its limit is shut even with Lock Lobby off.
                Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
                Assert.StartsWith("refused:", game.Run("join Cat"));
            }
            finally
            {
                Opt.Room.Locked.Value = false;
                // Puts the size straight back to 6; the asserts after the finally block check it,
                // along with the room opening again.
                Entrance.SetSize(6);
                game.Run("frames 90");
            }
            Assert.Equal(6, PhotonNetwork.CurrentRoom.MaxPlayers);
            Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
        }

        [Fact]
        public void WithSpawnPointHostALateJoinerAppearsBesideTheHost()
        {
            game.FreshLevel();
            Open();
            Page();
            try
            {
                // "Host" and "Truck" are the two Spawn Point choices; tapping one selects it.
                game.Tap("Host");
                Assert.Equal("Host", Opt.Room.SpawnPoint.Value);
                // The host's place is taken before Eve joins, so her distance from it can be
                // measured.
                var me = PlayerAvatar.instance.transform.position;
                game.Log();
                Assert.Equal("", game.Run("join Eve"));
                game.Run("frames 120");
                Assert.Contains("[late] Eve appears beside the host", game.Log());
                var eve = GameDirector.instance.PlayerList.First(p => p.playerName == "Eve");
                // The message gives both positions if she lands more than 4 units away.
                Assert.True(Vector3.Distance(eve.transform.position, me) < 4f, eve.transform.position + " vs " + me);
                game.Tap("Truck");
                Assert.Equal("Truck", Opt.Room.SpawnPoint.Value);
            }
            finally { Opt.Room.SpawnPoint.Value = "Truck"; game.Run("leave Eve", "frames 30"); }
        }

        // ---- invite ----

        [Fact]
        public void InviteOpensTheFriendsWindowAndTheInviteButtonJoinsThePauseMenu()
        {
            game.Lobby();
            Page();
            // The overlay counter is compared with its value here, because earlier tests may
            // already have opened the window.
            int before = Steamworks.SteamFriends.InviteOverlays;
            game.Tap("Invite");
            Assert.Equal(before + 1, Steamworks.SteamFriends.InviteOverlays);
            Assert.Contains("[room] invite: Steam friends window opened.", game.Log());

            try
            {
                game.Tap("Invite Button");
                Assert.True(Opt.Room.InviteButton.Value);
                game.Close();
                // Escape opens the pause menu, which must now list INVITE.
                game.Run("key Escape", "frames 10");
                // Screen lines read ") LABEL\n", so the paren and newline match only a whole
                // INVITE entry.
                Assert.Contains(") INVITE\n", game.Screen());
                game.Run("click \"INVITE\"", "frames 5");
                Assert.Equal(before + 2, Steamworks.SteamFriends.InviteOverlays);
                // Closes the pause menu, so the next Escape opens it afresh after the option goes
                // off.
                game.Run("key Escape", "frames 5");
                // Off: the pause menu has no INVITE.
                Opt.Room.InviteButton.Value = false;
                game.Run("key Escape", "frames 10");
                Assert.DoesNotContain(") INVITE\n", game.Screen());
            }
            finally { Opt.Room.InviteButton.Value = false; if (MenuManager.instance.currentPage != null) game.Run("key Escape", "frames 5"); }
        }

        // ---- the status board ----

        [Fact]
        public void TheStatusBoardShowsTheRoomAtItsSizeAndServerTagBadgesTheListedName()
        {
            game.Lobby();
            Open();
            var room = PhotonNetwork.CurrentRoom;
            try
            {
                game.Close();
                game.Run("frames 90");      // the board lays its rows out again once a second
                // The row pitch at the default size, compared after the size goes up.
                float row = Row();
                string board = game.Screen();
                Assert.True(board.Contains(") OPEN\n"), board);

                Page();
                game.TapRow("Lobby Status Size", "+");
                // One "+" step takes the size from its default 1.2 to 1.3, checked to two
                // decimals; the finally block sets 1.2 again.
                Assert.Equal(1.3f, Opt.Room.StatusSize.Value, 2);
                game.Run("frames 60");
                Assert.True(Row() > row, "the board's rows did not grow");

                // A listed server name gets the badge, and loses it when Server Tag goes off.
                room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["server_name"] = "Friday" });
                // The tag is applied on a later pass, so wait 240 frames before reading the room's
                // property.
                game.Run("frames 240");
                Assert.Equal("[ALL IN ONE HOST] Friday", room.CustomProperties["server_name"]);
                // Server Tag goes off here, and the name must come back without the badge.
                game.Tap("Server Tag");
                game.Run("frames 240");
                Assert.Equal("Friday", room.CustomProperties["server_name"]);

                game.Tap("Lobby Status");
                Assert.False(Opt.Room.Status.Value);
                // With Lobby Status off, the board's status line is gone from the screen.
                Assert.DoesNotContain(") Status: \n", game.Screen());
            }
            finally
            {
                Opt.Room.Status.Value = true; Opt.Room.ServerTag.Value = true; Opt.Room.StatusSize.Value = 1.2f;
                // In Photon, setting a custom property to null removes it from the room.
                room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["server_name"] = null });
            }
        }

        // The board's row pitch: from its "Lobby: " line to its "Status: " line.
        float Row()
        {
            // Last picks the most recently drawn item with each text. The pitch is status y minus
            // lobby y, so lines at y 100 and 124 give 24.
            var d = game.Drawn();
            var lobby = d.Last(x => x.Text == "Lobby: ").Rect.y;
            var status = d.Last(x => x.Text == "Status: ").Rect.y;
            return status - lobby;
        }

        // ---- the join sound ----

        [Fact]
        public void TestRingsTheBellAtTheVolumeAndAJoinRingsItOnlyWithJoinSoundOn()
        {
            game.Lobby();
            Open();
            Page();
            try
            {
                // One "−" step takes the volume from 0.8 to 0.75; the finally block sets 0.8
                // again.
                game.TapRow("Volume", "−");
                game.Log();
                game.Tap("Test");
                Assert.Equal(0.75f, Opt.Room.JoinVolume.Value, 2);
                string rang = game.Log();
                Assert.True(rang.Contains("[bell] rang at volume 0.75"), rang);

                // A successful join, then 90 frames for the bell to sound.
                Assert.Equal("", game.Run("join Fay", "frames 90"));
                Assert.Contains("[bell] rang", game.Log());
                game.Run("leave Fay", "frames 30");

                // Join Sound goes off, so the next join must stay silent.
                game.Tap("Join Sound");
                Assert.False(Opt.Room.JoinSound.Value);
                game.Log();
                Assert.Equal("", game.Run("join Fay", "frames 90"));
                Assert.DoesNotContain("[bell] rang", game.Log());
                // The test button rings even so.
                game.Tap("Test");
                Assert.Contains("[bell] rang", game.Log());
            }
            finally { Opt.Room.JoinSound.Value = true; Opt.Room.JoinVolume.Value = 0.8f; game.Run("leave Fay", "frames 30"); }
        }

        // ---- sync map ----

        [Fact]
        public void SyncMapPublishesTheExploredRooms()
        {
            game.Players("Bob");
            game.FreshLevel();
            // Counts the explored rooms before Sync Map, which must report the same number; a
            // fresh level must already have some.
            int explored = UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None).Count(r => r.Explored);
            Assert.True(explored > 0);
            Page();
            game.Log();
            game.Tap("Sync Map");
            Assert.Contains("[late] map shared: " + explored + " explored room(s)", game.Log());
            Assert.Contains("Map shared: " + explored + " explored room(s)", game.Screen());
            // The host's own properties carry it to everyone.
            var mark = PhotonNetwork.LocalPlayer.CustomProperties["aio:map"] as string;
            Assert.NotNull(mark);
            // The rooms are listed after the first '|' and split on commas, with empty entries
            // dropped. For "x|a,b,c" that gives 3.
            Assert.Equal(explored, mark.Split('|')[1].Split(',', StringSplitOptions.RemoveEmptyEntries).Length);
        }

        // ---- the save rules ----

        [Fact]
        public void TheSaveRulesSaveMatchmakingLobbiesKeepTheSaveOnAWipeAndForgetTheName()
        {
            game.Lobby();
            var stats = StatsManager.instance;
            var gm = GameManager.instance;
            var kind = gm.lobbyType;
            Page();
            try
            {
                // Matchmaking lobbies start out unsaved; each tap and 70 frames adds the type to
                // savedLobbyTypes or takes it out.
                Assert.DoesNotContain(GameManager.LobbyTypes.Matchmaking, stats.savedLobbyTypes);
                game.Tap("Matchmaking Lobbies");
                game.Run("frames 70");
                Assert.Contains(GameManager.LobbyTypes.Matchmaking, stats.savedLobbyTypes);
                game.Tap("Matchmaking Lobbies");
                game.Run("frames 70");
                Assert.DoesNotContain(GameManager.LobbyTypes.Matchmaking, stats.savedLobbyTypes);
                // Public lobbies are saved while Public Lobbies is on.
                Assert.Contains(GameManager.LobbyTypes.Public, stats.savedLobbyTypes);
                game.Tap("Public Lobbies");
                game.Run("frames 70");
                Assert.DoesNotContain(GameManager.LobbyTypes.Public, stats.savedLobbyTypes);
                game.Tap("Public Lobbies");
                game.Run("frames 70");
                Assert.Contains(GameManager.LobbyTypes.Public, stats.savedLobbyTypes);

                // A public lobby's save at the end of a wiped run: the game deletes it, Keep Save On Wipe keeps it.
                gm.lobbyType = GameManager.LobbyTypes.Public;
                RunManager.instance.gameOver = true;
                stats.saveFileCurrent = "SAVE - lobby wipe";
                stats.SaveFileSave();
                game.Tap("Keep Save On Wipe");
                // SaveDeleteCheck is the game's own wipe check. With Keep Save On Wipe on, the
                // current save is left as it is.
                DataDirector.instance.SaveDeleteCheck();
                Assert.Equal("SAVE - lobby wipe", stats.saveFileCurrent);
                Assert.Contains("[save] the save stays", game.Log());
                game.Tap("Keep Save On Wipe");
                DataDirector.instance.SaveDeleteCheck();
                // With the option off, the check clears the current save name and removes the file
                // from the list of saves.
                Assert.Equal("", stats.saveFileCurrent);
                Assert.DoesNotContain(stats.SaveFileGetAll(), f => f.name == "SAVE - lobby wipe");

                Opt.Room.PreviousServerName.Value = "Friday";
                game.Tap("Forget Name");
                Assert.Equal("", Opt.Room.PreviousServerName.Value);
                Assert.Contains("The server name is forgotten.", game.Screen());
            }
            finally
            {
                // The defaults the other tests expect: matchmaking saves off, keep-on-wipe off,
                // public saves on.
                Opt.Room.SaveMatchmaking.Value = false; Opt.Room.KeepOnWipe.Value = false; Opt.Room.SavePublic.Value = true;
                gm.lobbyType = kind; RunManager.instance.gameOver = false;
                stats.SaveFileDelete("SAVE - lobby wipe"); stats.saveFileCurrent = "";
            }
        }

        [Fact]
        public void CreateServerShowsTheSavesFirstAndItsNameBoxOffersTheLastName()
        {
            var gm = GameManager.instance;
            var stats = StatsManager.instance;
            var kind = gm.lobbyType;
            // Creating a server changes these game fields, so they are kept here and restored
            // afterwards.
            bool random = gm.connectRandom, local = gm.localTest;
            game.Close();
            try
            {
                game.Lobby();
                // Leaves the lobby for the main menu, where Host Game is offered.
                game.Run("key Escape", "frames 5", "click \"Main Menu\"");
                game.Settle();
                // Choose Save off and Remember Name off: the game's own empty name box at once.
                Opt.Room.ChooseSave.Value = false;
                Opt.Room.RememberName.Value = false;
                Opt.Room.PreviousServerName.Value = "Friday";
                // Host Game, then Create Server, with a few frames between clicks for each page to
                // open.
                game.Run("click \"Host Game\"", "frames 5", "click \"Create Server\"", "frames 5");
                string box = game.Screen();
                Assert.Contains(") Enter a server name\n", box);
                Assert.DoesNotContain(") New Game\n", box);
                // With Remember Name off, the stored name must not be filled in.
                Assert.DoesNotContain(") Friday\n", box);
                game.Run("click \"Cancel\"", "frames 5");

                // Both on: the saves first, then the box with last time's name; the new name is kept.
                Opt.Room.ChooseSave.Value = true;
                Opt.Room.RememberName.Value = true;
                game.Run("click \"Create Server\"", "frames 5");
                Assert.Contains(") New Game\n", game.Screen());
                game.Run("click \"New Game\"", "frames 5");
                Assert.Contains(") Friday\n", game.Screen());
                // "2" is typed after the filled-in "Friday", so the name that is kept becomes
                // "Friday2".
                game.Run("type 2", "frames 2", "click \"Confirm\"");
                game.Settle();
                Assert.Equal("Friday2", Opt.Room.PreviousServerName.Value);
                Assert.Contains("[save] public server 'Friday2' runs on a new save.", game.Log());
                Assert.Contains("lobby menu", game.World());
                Assert.Equal(GameManager.LobbyTypes.Public, gm.lobbyType);
                Assert.Equal("[ALL IN ONE HOST] Friday2", PhotonNetwork.CurrentRoom.CustomProperties["server_name"]);   // its room lists it, badged
            }
            finally
            {
                Opt.Room.ChooseSave.Value = true; Opt.Room.RememberName.Value = true; Opt.Room.PreviousServerName.Value = "";
                gm.lobbyType = kind; gm.connectRandom = random; gm.localTest = local;
                // Removes whatever save the new game created, so no file is left for later save
                // tests.
                if (!string.IsNullOrEmpty(stats.saveFileCurrent)) stats.SaveFileDelete(stats.saveFileCurrent);
                stats.saveFileCurrent = "";
                MenuManager.instance.PageCloseAll();
                // Returns to the lobby, the state the other tests start from.
                game.Lobby();
            }
        }

        // ---- load a save ----

        [Fact]
        public void RefreshListsTheSavesAndLoadSaveTakesEveryoneToTheLobbyWithIt()
        {
            game.Lobby();
            var stats = StatsManager.instance;
            // A folder for a hand-made save, created beside the game's own saves.
            string dir = Path.Combine(Application.persistentDataPath, "saves", "SAVE - lobby broken");
            string team = stats.teamName;
            try
            {
                // Two real saves, each with its own team name, so the list's entries can be told
                // apart.
                foreach (var name in new[] { "one", "two" })
                {
                    stats.saveFileCurrent = "SAVE - lobby " + name;
                    stats.teamName = "Team " + name;
                    stats.SaveFileSave();
                }
                // Clears the current save and restores the team so the game does not keep writing
                // to the last test save.
                stats.saveFileCurrent = ""; stats.teamName = team;
                // A save whose level is not a number is damaged.
                Directory.CreateDirectory(dir);
                // Its level line is not a number, so the entry is marked damaged. With no team
                // read from it, the entry is listed under the save's own name.
                File.WriteAllText(Path.Combine(dir, "SAVE - lobby broken.txt"), "dict.runStats.level=x\n");
                Page();
                game.Tap("Refresh");
                game.Run("frames 60");
                Assert.Contains(SavedGames.Found, e => e.Team == "Team one" && !e.Damaged);
                Assert.Contains(SavedGames.Found, e => e.Team == "Team two" && e.Players.Contains("Host"));
                Assert.Contains(SavedGames.Found, e => e.Team == "SAVE - lobby broken" && e.Damaged);
                // The damaged one says so and offers no Load Save.
                var broken = game.Show("SAVE - lobby broken");
                // Items drawn within 60 px below the damaged save's heading belong to its entry.
                var below = game.Drawn().Where(d => d.Rect.y > broken.y && d.Rect.y < broken.y + 60f).ToList();
                Assert.Contains(below, d => d.Text.StartsWith("This save is damaged."));
                Assert.DoesNotContain(below, d => d.Text.Trim() == "Load Save");

                var pick = game.Show("Team two");
                // The first Load Save below the Team two heading belongs to that save.
                var load = game.Drawn().Where(d => d.Text.Trim() == "Load Save" && d.Rect.y > pick.y).OrderBy(d => d.Rect.y).First().Rect;
                // If Game.Clear says the button's centre cannot be clicked, scroll the page and
                // find the button again.
                if (!Game.Clear(load.center)) { game.Run("wheel 500 400 2", "frames 30"); load = game.Drawn().Where(d => d.Text.Trim() == "Load Save" && d.Rect.y > game.Show("Team two").y).OrderBy(d => d.Rect.y).First().Rect; }
                game.Click(load.center.x, load.center.y);
                game.Settle();
                Assert.Contains("[load] loaded save 'SAVE - lobby two'", game.Log());
                Assert.Contains("save: SAVE - lobby two", game.World());
                Assert.Contains("lobby menu", game.World());
            }
            finally
            {
                // All three test saves are deleted, including the hand-made one.
                stats.SaveFileDelete("SAVE - lobby one"); stats.SaveFileDelete("SAVE - lobby two"); stats.SaveFileDelete("SAVE - lobby broken");
                stats.saveFileCurrent = ""; stats.teamName = team;
                // The list is read again so it stops showing the deleted saves.
                SavedGames.ReadAgain();
                game.Run("frames 30");
            }
        }

        // ---- run in background ----

        [Fact]
        public void RunInBackgroundKeepsTheGameRunningUnfocusedOnlyWhenOn()
        {
            Page();
            try
            {
                // The option starts on, so this tap turns it off.
                game.Tap("Run In Background");
                Assert.False(Opt.Room.Background.Value);
                // Cleared by hand, so that finding it true later can only be the option's work
                // once it is turned back on.
                Application.runInBackground = false;
                game.Run("frames 90");
                Assert.False(Application.runInBackground);
                game.Tap("Run In Background");
                game.Run("frames 90");
                Assert.True(Application.runInBackground);
            }
            finally { Opt.Room.Background.Value = true; Application.runInBackground = true; }
        }

        // ---- offences ----

        [Fact]
        public void AKickFromAGuestIsListedAsAnOffenceUntilClearOffences()
        {
            game.Players("Bob");
            game.Lobby();
            // Forgets earlier offences, so only this test's kicks are counted.
            Watchman.Forgive();
            // Two kicks from Bob make a single entry marked ×2.
            game.Run("as Bob event 199", "as Bob event 199");
            // The host's own kick is no offence.
            LocalRoom.Deliver(PhotonNetwork.MasterClient, 199, null);
            Page();
            // Finds the Clear Offences row before the screen is read for the entry.
            game.Show("Clear Offences");
            Assert.Contains(") Bob: sent a kick (only the host may)  ×2\n", game.Screen());
            // One entry: Bob's two kicks count together, and the host's kick adds none.
            Assert.Single(Watchman.Offences);
            game.Tap("Clear Offences");
            Assert.Empty(Watchman.Offences);
            Assert.DoesNotContain("sent a kick", game.Screen());
        }

        // ---- helpers ----

        // Waits until the room takes newcomers again (a new level holds it shut for a few seconds).
        void Open()
        {
            // At most 60 × 10 = 600 frames before giving up with a failed assert.
            for (int i = 0; i < 60 && !PhotonNetwork.CurrentRoom.IsOpen; i++) game.Run("frames 10");
            Assert.True(PhotonNetwork.CurrentRoom.IsOpen, "the room stays shut");
        }

        // The Lobby page, open at its top.
        void Page()
        {
            // Opens the Lobby page and scrolls it to the top, so the rows are found from a known
            // position.
            game.Open("Lobby");
            game.Top();
        }

    }
}
