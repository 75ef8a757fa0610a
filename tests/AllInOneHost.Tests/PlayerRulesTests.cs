/*
 * Drives the running game as host through the Players page's upgrade sharing, Upgrade Cap, rules,
 * revives, carrying and mod list, with Bob and Ann as remote players, and Eve for the mod list.
 * Each fact starts from Ready or WithEve. Ready rebuilds the level, strips upgrades, puts the
 * Crowd group choices and the touched config entries back to known values, and opens the wanted
 * sub-page. Press then clicks labels found among the drawn texts, and the asserts read upgrade
 * levels, the log, the world dump and config values. Every fact that changes a setting puts it
 * back in a finally block, because all facts in the "game" collection share one game and the next
 * fact would inherit the setting.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Xunit;

namespace AllInOneHost.Tests
{
    // The Players page's Sharing Upgrades, Rules / Auto Revive, Carry Player On Back and Mod List,
    // and the Upgrade Cap card, as the host with remote players in a level.
    [Collection("game")]
    public sealed class PlayerRulesTests
    {
        /// <summary>
        /// The shared running game, handed in by xUnit for the "game" collection; every fact acts
        /// on this same instance, so state left behind carries over to the next fact.
        /// </summary>
        readonly Game game;
        public PlayerRulesTests(Game game) => this.game = game;

        // ---- helpers ----

        // Bob and Ann in a fresh level with no upgrades, the window on Players > sub.
        void Ready(string sub)
        {
            game.Close();
            // Bob and Ann are asked for before the fresh level loads, so they are in the level
            // that the upgrades are stripped from.
            game.Players("Bob", "Ann");
            game.FreshLevel();
            // Upgrades are stripped after the level loads, so every player starts each fact at
            // level 0 and the exact levels asserted later (2, 1, 21) can only come from the fact's
            // own presses.
            NoUpgrades();
            WholeGroup();
            // An Upgrade Amount of 20 is the base the sharing fact counts on: one press of + turns
            // it into 21.
            Reset("Upgrade Amount", 20); Reset("Sharing Upgrades", true); Reset("Sharing Upgrades Skip", ""); Reset("Upgrade Cap", false);
            game.Open("Players", sub);
            // The result is dropped; the later checks that a log line is absent rely on this read
            // leaving the earlier lines behind.
            game.Log();
        }

        static void NoUpgrades()
        {
            // Everyone() skips null slots, so a player who has gone is never touched here.
            foreach (var p in Everyone())
            {
                // Every stats table whose key starts with playerUpgrade loses this player's
                // steamID entry, so UpgradeLevel then reports 0 for each upgrade; ApplyUpgrades
                // brings the avatar in line with the emptied tables.
                foreach (var t in StatsManager.instance.dictionaryOfDictionaries.Where(d => d.Key.StartsWith("playerUpgrade"))) t.Value.Remove(p.steamID);
                p.ApplyUpgrades();
            }
        }

        // The Players page's group choices back to their start: everyone, one upgrade, Health.
        static void WholeGroup()
        {
            // The Crowd type is looked up through the assembly of the first loaded BepInEx
            // plug-in, which Reset also takes to be this host.
            var crowd = Chainloader.PluginInfos.Values.First().Instance.GetType().Assembly.GetType("AllInOneHost.Pages.Crowd");
            // Put sets a private static field of Crowd by name; if no field has that name,
            // GetField returns null and the SetValue call throws.
            void Put(string field, object value) => crowd.GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, value);
            Put("OnlySelected", false); Put("Several", false); Put("Pick", 0);
        }

        // A setting back to what it was, whatever the test did with it.
        static void Reset(string key, object value) => Chainloader.PluginInfos.Values.First().Instance.Config["Players", key].BoxedValue = value;

        /// <summary>
        /// Null slots in PlayerList are left out; Avatar, built on this list, throws when the name
        /// is not in the level.
        /// </summary>
        static List<PlayerAvatar> Everyone() => GameDirector.instance.PlayerList.Where(p => p != null).ToList();
        static PlayerAvatar Avatar(string name) => Everyone().First(p => p.playerName == name);
        /// <summary>
        /// Levels are read from StatsManager by steamID under the stats' own key names, which can
        /// differ from an item's label: Upgrade Player Energy is checked as Stamina.
        /// </summary>
        static int Level(string name, string upgrade) => StatsManager.instance.UpgradeLevel(upgrade, Avatar(name).steamID);

        // Scrolls the page from the top until the first text reading label that comes after the
        // text reading after (a card's title) is clear to click: inside the window and not under
        // the performance overlay at the left edge. Then clicks its middle.
        void Press(string label, string after = null, bool prefix = false)
        {
            // Scrolls up hard before the search, so the search always runs downward and a label
            // above the current view is still found.
            game.Run("wheel 500 500 -300", "frames 20");
            for (int tries = 0; tries < 40; tries++)
            {
                // Only texts in the window body count: below the tab rows (Y over 150), above Y
                // 900, and right of X 40.
                var d = game.Texts().Where(t => t.Y > 150 && t.Y < 900 && t.X > 40).ToList();
                // FindIndex gives -1 while the card title is not in view; hit then stays empty and
                // the page scrolls on.
                int from = after == null ? 0 : d.FindIndex(t => t.Text == after);
                // The label has to come after the title in draw order, so Press("+", "Max Level")
                // clicks that row's own + and not a + from an earlier card; with prefix, a text
                // that starts with label also counts.
                var hit = from < 0 ? default : d.Skip(after == null ? 0 : from + 1).FirstOrDefault(t => t.Text == label || (prefix && t.Text.StartsWith(label)));
                if (hit.Text != null)
                {
                    float x = hit.X + hit.W / 2, y = hit.Y + hit.H / 2;
                    // The overlay box is X under 240 with Y between 335 and 435; a middle inside
                    // it would land on the overlay.
                    bool underOverlay = x < 240 && y > 335 && y < 435;
                    // A match below Y 640 or under the overlay is not clicked; the page moves
                    // three notches down and the texts are read again.
                    if (y < 640 && !underOverlay)
                    {
                        game.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", x, y), "frames 3");
                        return;
                    }
                }
                game.Run("wheel 500 500 3", "frames 12");
            }
            // After 40 scrolls the label is taken as absent, and the failure carries the screen
            // dump.
            throw new Xunit.Sdk.XunitException("not on screen: " + label + " after " + after + "\n" + game.Screen());
        }

        // ---- jobs ----

        [Fact]
        public void UpgradeCapHoldsEveryPlayerAtTheMaxLevelAndThePerUpgradeLimit()
        {
            // Two presses of + on Max Level, from the 0 the finally block puts back, set the cap
            // to 2. Give Selected then hands out the start amount of 20 Health, and every player
            // stops at 2.
            Ready("Overview");
            try
            {
                Press("Disabled", "Upgrade Cap");
                Press("+", "Max Level");
                Press("+", "Max Level");
                game.Open("Players", "Sharing Upgrades");
                Press("Give Selected");
                Assert.All(new[] { "Host", "Bob", "Ann" }, n => Assert.Equal(2, Level(n, "Health")));
                Assert.Contains("Health 2", game.World());

                // A per-upgrade limit under the general one holds that upgrade lower.
                NoUpgrades();
                game.Open("Players", "Overview");
                // One press on the per-upgrade Health row gives Health its own limit of 1, under
                // the general cap of 2 that is still on, so the same give now stops at 1.
                Press("+", "Upgrade Player Health");
                game.Open("Players", "Sharing Upgrades");
                Press("Give Selected");
                Assert.All(new[] { "Host", "Bob", "Ann" }, n => Assert.Equal(1, Level(n, "Health")));
            }
            finally { Reset("Upgrade Cap", false); Reset("Upgrade Cap Level", 0); Reset("Upgrade Cap Per Upgrade", ""); NoUpgrades(); game.Close(); }
        }

        [Fact]
        public void SharingButtonsGiveAndTakeForEveryone()
        {
            Ready("Sharing Upgrades");
            // From Ready's 20, one + makes the amount 21, the number that the All Upgrades +21
            // label and the level checks then show.
            Press("+", "Amount");
            Press("Give To All (1)");
            Assert.All(new[] { "Host", "Bob", "Ann" }, n => Assert.Equal(21, Level(n, "Health")));
            // Remove Selected takes the same 21 away and brings each player back to 0.
            Press("Remove Selected");
            Assert.All(new[] { "Host", "Bob", "Ann" }, n => Assert.Equal(0, Level(n, "Health")));
            Press("All Upgrades +21");
            Assert.All(new[] { "Host", "Bob", "Ann" }, n => Assert.Equal(21, Level(n, "Speed")));
            Press("Reset Upgrades");
            Assert.All(new[] { "Host", "Bob", "Ann" }, n => Assert.Equal(0, Level(n, "Speed")));
            // Reset Upgrades acts on all three players, the host included.
            Assert.Contains("[menu] Reset 3 player(s)", game.Log());
            // This fact has no finally block, so Upgrade Amount is put back by hand here.
            Reset("Upgrade Amount", 20);
            game.Close();
        }

        // The host picks an upgrade up (grab key, then use key): the others get it too, unless it
        // is ticked to be skipped. A level change is no one leaving: once the skip is ticked off and
        // the join wait is over, nobody is caught up to the host's skipped upgrade as a new joiner.
        [Fact]
        public void AnUpgradePickedUpReachesTheOthersUnlessSkipped()
        {
            Ready("Sharing Upgrades");
            try
            {
                // Ready already loaded a level; loading another one here means the pickups come
                // right after a level change.
                game.FreshLevel();
                PickUp("Item Upgrade Player Health");
                Assert.All(new[] { "Host", "Bob", "Ann" }, n => Assert.Equal(1, Level(n, "Health")));

                // The first press ticks Energy in the Individual Upgrades list and so adds it to
                // Sharing Upgrades Skip; the pickup then lands only on the host.
                Press("Upgrade Player Energy", "Individual Upgrades");
                PickUp("Item Upgrade Player Energy");
                Assert.Equal(1, Level("Host", "Stamina"));
                Assert.Equal(0, Level("Bob", "Stamina"));
                Assert.Contains("is in the skip list: not given to the others", game.Log());
                Press("Upgrade Player Energy", "Individual Upgrades");
                // The second press unticked Energy; 600 frames give any catch-up of Bob to the
                // host's Stamina the time to happen, and Bob must still read 0.
                game.Run("frames 600");
                Assert.Equal(0, Level("Bob", "Stamina"));
            }
            finally { Reset("Sharing Upgrades Skip", ""); NoUpgrades(); game.Close(); }
        }

        void PickUp(string item)
        {
            var me = PlayerAvatar.instance;
            // The item is spawned as a room object half a metre ahead of the host and 1.2 m up,
            // within reach of the grab key.
            Photon.Pun.PhotonNetwork.InstantiateRoomObject("Items/" + item, me.transform.position + me.transform.forward * 0.5f + UnityEngine.Vector3.up * 1.2f, UnityEngine.Quaternion.identity);
            // The window is shut so that G and E go to the game; PickUp opens the Sharing Upgrades
            // page again at the end, ready for the next Press.
            game.Close();
            game.Run("frames 5", "key G", "frames 5", "key E", "frames 30");
            game.Open("Players", "Sharing Upgrades");
        }

        [Fact]
        public void GiveSelectedWithNobodySelectedIsRefused()
        {
            Ready("Overview");
            try
            {
                // Switching the scope to Selected with nobody ticked leaves the group empty; Give
                // Selected has to refuse and give nothing, and WholeGroup in the finally block
                // puts the scope back.
                Press("Selected", "Everyone");
                game.Open("Players", "Sharing Upgrades");
                Press("Give Selected");
                Assert.Contains("Select at least one player first.", game.Screen());
                Assert.All(new[] { "Host", "Bob", "Ann" }, n => Assert.Equal(0, Level(n, "Health")));
            }
            finally { WholeGroup(); game.Close(); }
        }

        // Bob drops out with an item in his slot (his own game put it there): it is set down at the truck.
        [Fact]
        public void LeaverLootGoesToTheTruck()
        {
            Ready("Rules / Auto Revive");
            try
            {
                Press("Leaver Loot To Truck", "Rules");
                // The first handgun found in the level is equipped into Bob's slot 0 through his
                // view ID; the world dump reports the same slot as slot 1.
                var tool = UnityEngine.Object.FindObjectsByType<ItemEquippable>(UnityEngine.FindObjectsSortMode.None).First(i => i.name.StartsWith("Item Gun"));
                tool.RequestEquip(0, Avatar("Bob").photonView.ViewID);
                game.Run("frames 5");
                Assert.Contains("Item Gun Handgun, battery 100%, in slot 1", game.World());
                game.Run("leave Bob", "frames 10");
                Assert.Contains("[leaver loot] 1 item(s) of a player who left are at the truck", game.Log());
                var truck = TruckSafetySpawnPoint.instance.transform.position;
                // Besides the log line, the handgun itself has to lie within 2 m of the truck's
                // safety spawn point.
                Assert.InRange(UnityEngine.Vector3.Distance(tool.transform.position, truck), 0f, 2f);
                Assert.Contains("Item Gun Handgun, battery 100%, on the floor", game.World());
            }
            finally { Reset("Leaver Loot To Truck", false); game.Close(); }
        }

        [Fact]
        public void AutoReviveBringsTheDeadBackAtThePlaceWithTheShareOfHealth()
        {
            Ready("Rules / Auto Revive");
            // The monsters are switched off before anyone dies, so nothing downs the revived
            // players again; Wake in the finally block turns the same objects back on.
            var gone = Quiet();
            try
            {
                // Auto Revive is switched on, its place set to Truck, the delay lowered by three
                // presses from the 5 s the finally block restores, and Use Percent turned on.
                Press("Disabled", "Auto Revive");
                Press("Truck", "Auto Revive");
                for (int i = 0; i < 3; i++) Press("−", "Delay");
                Press("Use Percent", "Auto Revive");
                // PlayerDeath(-1) kills both remote players directly, outside the menu.
                Avatar("Bob").PlayerDeath(-1);
                Avatar("Ann").PlayerDeath(-1);
                // After 60 frames Bob must still be dead, which shows that the revive waits for
                // the delay; 300 more frames leave the revive time to fire.
                game.Run("frames 60");
                Assert.Contains("Bob: dead", game.World());
                game.Run("frames 300");
                string log = game.Log(), world = game.World();
                Assert.Contains("[revive] Bob is back (Truck)", log);
                Assert.Contains("[revive] Ann is back (Truck)", log);
                Assert.Contains("[move] to truck: Bob", log);
                // With Use Percent on, each player comes back at 50 of 100 health.
                Assert.Contains("Bob: alive, health 50/100", world);
                Assert.Contains("Ann: alive, health 50/100", world);
            }
            finally
            {
                Wake(gone);
                Reset("Auto Revive", false); Reset("Auto Revive Delay", 5f); Reset("Auto Revive Place", "InPlace"); Reset("Auto Revive Use Percent", false);
                game.Close();
            }
        }

        [Fact]
        public void AHeadLeftInTheTruckRevivesItsPlayer()
        {
            Ready("Rules / Auto Revive");
            var gone = Quiet();
            try
            {
                // With Manual Revive Spots on, a dead player whose head is at the truck is back
                // alive within 150 frames.
                Press("Manual Revive Spots", "Auto Revive");
                Avatar("Bob").PlayerDeath(-1);
                game.Run("frames 150");
                Assert.Contains("[revive spots] Bob's head is at the truck", game.Log());
                Assert.Contains("Bob: alive", game.World());
            }
            finally { Wake(gone); Reset("Auto Revive Spots", false); game.Close(); }
        }

        [Fact]
        public void ReviveHereBringsTheDeadToTheHostAndHeadsCome()
        {
            Ready("Rules / Auto Revive");
            var gone = Quiet();
            try
            {
                // The label is both the card title and its button, so the button is the first
                // Revive Here after the title; with nobody dead it reports 0.
                Press("Revive Here", "Revive Here");
                Assert.Contains("Revived 0 player(s)", game.Screen());

                Avatar("Bob").PlayerDeath(-1);
                game.Run("frames 30");
                Press("Teleport Death Heads To Me", "Revive Here");
                Assert.Contains("Heads teleported: 1", game.Screen());
                var me = PlayerAvatar.instance.transform;
                // The head has to land 1 to 2.5 m from a point 2 m ahead of the host.
                Assert.InRange(UnityEngine.Vector3.Distance(Avatar("Bob").playerDeathHead.transform.position, me.position + me.forward * 2f), 1f, 2.5f);

                Avatar("Ann").PlayerDeath(-1);
                game.Run("frames 30");
                // Me sets the revive place to the host before Revive Here; the finally block turns
                // it back to In Place. The count of 2 takes in Bob, whose head was moved, and Ann.
                Press("Me", "Revive Here");
                Press("Revive Here", "Revive Here");
                Assert.Contains("Revived 2 player(s)", game.Screen());
                game.Run("frames 60");
                // Both have to stand between 0.5 and 2.5 m from the host: next to the host, not
                // inside.
                Assert.All(new[] { "Bob", "Ann" }, n => Assert.InRange(UnityEngine.Vector3.Distance(Avatar(n).transform.position, me.position), 0.5f, 2.5f));
                Assert.Contains("revived Bob, Ann next to the host", game.Log());
            }
            finally { Wake(gone); Press("In Place", "Revive Here"); game.Close(); }
        }

        // The level's monsters out of the way while the test runs (the next fresh level has them again).
        static List<UnityEngine.GameObject> Quiet()
        {
            // Every EnemyParent's game object is switched off and kept in the returned list, so
            // Wake can turn exactly these back on.
            var gone = UnityEngine.Object.FindObjectsByType<EnemyParent>(UnityEngine.FindObjectsSortMode.None).Select(e => e.gameObject).ToList();
            foreach (var e in gone) e.SetActive(false);
            return gone;
        }

        /// <summary>
        /// Objects destroyed in the meantime compare equal to null under Unity's rules and are
        /// skipped.
        /// </summary>
        static void Wake(List<UnityEngine.GameObject> gone) { foreach (var e in gone) if (e != null) e.SetActive(true); }

        // Puts a player 1.5 m in front of the host, where the host looks (their own game moved them).
        static void InFront(string name)
        {
            var me = PlayerAvatar.instance.transform;
            // Only the transform is moved: the next key held by the host finds this player right
            // ahead.
            Avatar(name).transform.position = me.position + me.forward * 1.5f;
        }

        // Holds a key as long as the hold time asks (0.6 s), with the window shut.
        void Hold(string key) => game.Run("down " + key, "frames 45", "up " + key, "frames 30");

        [Fact]
        public void CarryLiftsLocksRidesAndSetsDown()
        {
            Ready("Carry Player On Back");
            var gone = Quiet();
            try
            {
                // Carrying is switched on and Height raised by five presses from the 1.25 that the
                // finally block restores; the rider is then expected between 1.4 and 1.6 m up.
                Press("Disabled", "Carry Player On Back");
                for (int i = 0; i < 5; i++) Press("+", "Height");
                game.Close();
                InFront("Bob");
                // X is the carry key at its reset value; the log line gives the number of riders
                // and the Max Riders limit, 20 by default.
                Hold("X");
                Assert.Contains("[carry] Host carries Bob (1 on this back, limit 20)", game.Log());
                var bob = Avatar("Bob").transform.position;
                Assert.Matches(@"Bob: alive, .*, tumbling", game.World());
                Assert.True(Avatar("Bob").isTumbling);
                Assert.InRange(bob.y, 1.4f, 1.6f);
                game.Open("Players", "Carry Player On Back");
                Assert.Contains("Host carries Bob", game.Screen());
                game.Close();

                // Looking at nobody, the carry key sets the rider down: he stands up on the floor.
                PlayerAvatar.instance.transform.Rotate(0f, 180f, 0f);
                // After the 180-degree turn the host faces nobody.
                Hold("X");
                Assert.Contains("Bob is back on their feet", game.Log());
                Assert.False(Avatar("Bob").isTumbling);
                // Set down, Bob has to stand on the floor, with Y between -0.01 and 0.05.
                Assert.InRange(Avatar("Bob").transform.position.y, -0.01f, 0.05f);

                // The lock key lifts Ann locked; the ride key climbs the host onto Bob and off again.
                InFront("Ann");
                Hold("C");
                Assert.Contains("Host carries Ann", game.Log());
                Hold("X");
                InFront("Bob");
                // R climbs the host onto Bob, which makes the host the tumbling one; the second R
                // climbs off, and the log names the key as the reason.
                Hold("R");
                Assert.Contains("Bob carries Host", game.Log());
                Assert.True(PlayerAvatar.instance.isTumbling);
                Hold("R");
                Assert.Contains("Host left the back: Host held R", game.Log());
                Assert.False(PlayerAvatar.instance.isTumbling);
            }
            finally
            {
                Wake(gone);
                // The host's facing is put back, because this fact turned it by 180 degrees.
                PlayerAvatar.instance.transform.rotation = UnityEngine.Quaternion.identity;
                Reset("Carry Player On Back", false); Reset("Carry Player On Back Height", 1.25f); game.Close();
            }
        }

        [Fact]
        public void CarryIsRefusedWhenOffTooShortOrOverTheLimit()
        {
            Ready("Carry Player On Back");
            var gone = Quiet();
            try
            {
                game.Close();
                InFront("Bob");
                // Carrying is off at its reset value, so holding X only brings up the
                // off-in-this-lobby notice and no carries line.
                Hold("X");
                Assert.Contains("Carry Player On Back is off in this lobby", game.Screen());
                Assert.DoesNotContain("carries", game.Log());

                game.Open("Players", "Carry Player On Back");
                Press("Disabled", "Carry Player On Back");
                // Clicking the X key button waits for a new key; pressing V binds it, and the
                // screen then reports V.
                Press("X", "Carry Key");
                game.Run("key V", "frames 3");
                Assert.Contains("V: free lift", game.Screen());
                // Nineteen presses take Max Riders from 20 down to 1, the limit the log line below
                // reports.
                for (int i = 0; i < 19; i++) Press("−", "Max Riders");
                game.Close();
                // A tap of V is shorter than the hold, so nothing is lifted.
                game.Run("key V", "frames 30");
                Assert.DoesNotContain("carries", game.Log());
                Hold("V");
                Assert.Contains("Host carries Bob (1 on this back, limit 1)", game.Log());
                InFront("Ann");
                Hold("V");
                // A second rider is refused at the limit of 1.
                Assert.Contains("Host carries 1 already (the limit is 1)", game.Log());
                // Turned away from everyone, holding V sets Bob down before the finally block
                // restores the key, the limit and the switch.
                PlayerAvatar.instance.transform.Rotate(0f, 180f, 0f);
                Hold("V");
            }
            finally
            {
                Wake(gone);
                PlayerAvatar.instance.transform.rotation = UnityEngine.Quaternion.identity;
                Reset("Carry Player On Back", false); Reset("Carry Player On Back Max Riders", 20); Reset("Carry Player On Back Key", UnityEngine.KeyCode.X);
                game.Close();
            }
        }

        // Eve joins with the plug-in and two mods of her own (one holds a word of the mark list);
        // Bob and Ann run no plug-in.
        void WithEve(string sub)
        {
            game.Close();
            game.Players("Bob", "Ann");
            // Eve is only joined when she is absent; any other remote player is sent away first.
            if (!Photon.Pun.PhotonNetwork.PlayerListOthers.Any(p => p.NickName == "Eve"))
            {
                // Room for her: remote players other than Bob and Ann go.
                foreach (var p in Photon.Pun.PhotonNetwork.PlayerListOthers.Where(p => p.NickName != "Bob" && p.NickName != "Ann").ToList())
                    game.Run("leave " + p.NickName);
                // Joining needs an open room: the lobby menu is loaded and the host is stepped one
                // frame at a time, up to 600 frames, until the room reports IsOpen.
                game.LobbyMenu();
                for (int i = 0; i < 600 && !Photon.Pun.PhotonNetwork.CurrentRoom.IsOpen; i++) game.Host.Step(1);
                // Eve joins with the plug-in and the two mods named in the list.
                game.Run("join Eve --plugin \"Speedhack Deluxe,More Lights\"");
            }
            Assert.Contains(Photon.Pun.PhotonNetwork.PlayerListOthers, p => p.NickName == "Eve");
            game.FreshLevel();
            game.Open("Players", sub);
            // Scrolls the page to its top, then the log read takes out whatever the join and the
            // level load wrote.
            game.Run("wheel 500 500 -300", "frames 20");
            game.Log();
        }

        [Fact]
        public void ModListShowsEachPlayersModsAndSharesMine()
        {
            WithEve("Mod List");
            try
            {
                // Eve's line shows the plug-in's name and version, then her full list; Bob runs no
                // plug-in and shows No mods seen.
                string screen = game.Screen();
                Assert.Contains("Eve  · All In One Host 1.0.0", screen);
                Assert.Contains("All In One Host, Speedhack Deluxe, More Lights", screen);
                Assert.Contains(") Bob\n", screen);
                Assert.Contains("No mods seen.", screen);
                // Before sharing, the host has published nothing under aio:mods#0.
                Assert.Null(Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties["aio:mods#0"]);

                Press("Share My Mod List");
                game.Run("frames 10");
                Assert.Contains("[mods] my list of", game.Log());
                // After Share My Mod List, the host's own property aio:mods#0 holds a list that
                // includes AllInOneHost.
                Assert.Contains("AllInOneHost", (string)Photon.Pun.PhotonNetwork.LocalPlayer.CustomProperties["aio:mods#0"]);
            }
            finally { Reset("Share My Mod List", false); game.Run("leave Eve"); game.Close(); }
        }

        [Fact]
        public void AntiCheatMarksAPlayerWhoseModsHoldAWord()
        {
            WithEve("Mod List");
            try
            {
                Press("Notify", "Anti-Cheat");
                // Notify is turned on before the switch itself; the default word list includes
                // speedhack, so Eve is marked for Speedhack Deluxe within 70 frames.
                Press("Disabled", "Anti-Cheat");
                game.Run("frames 70");
                string log = game.Log();
                Assert.Contains("[flags] Eve - runs the mod 'Speedhack Deluxe'", log);
                Assert.Contains("[menu] Eve: runs the mod 'Speedhack Deluxe'", log);
                Assert.Contains("Eve: runs the mod 'Speedhack Deluxe'", game.Screen());

                // With the word list emptied and the marks cleared, nobody is marked again.
                Press("cheat,hack", "Anti-Cheat", prefix: true);
                for (int i = 0; i < 75; i++) game.Run("key Backspace");
                Assert.Equal("", Chainloader.PluginInfos.Values.First().Instance.Config["Players", "Anti-Cheat Words"].BoxedValue);
                Press("Clear", "Anti-Cheat");
                Assert.Contains("Marks cleared.", game.Screen());
                game.Run("frames 70");
                Assert.DoesNotContain("Eve: runs the mod", game.Screen());
                Assert.DoesNotContain("[flags]", game.Log());
                // A new word marks what it names.
                Press("words, comma separated", "Anti-Cheat");
                game.Run("type lights", "frames 70");
                Assert.Contains("[flags] Eve - runs the mod 'More Lights'", game.Log());

                // One press of + takes Kill Loop Interval from the 3 restored at the end to 3.5.
                Press("+", "Kill Loop Interval");
                Assert.Equal(3.5f, Chainloader.PluginInfos.Values.First().Instance.Config["Players", "Kill Loop Interval"].BoxedValue);
            }
            finally
            {
                Reset("Anti-Cheat", false); Reset("Anti-Cheat Notify", false); Reset("Kill Loop Interval", 3f);
                Reset("Anti-Cheat Words", "cheat,hack,trainer,godmode,noclip,flyhack,speedhack,spawner,unlimited");
                game.Run("leave Eve"); game.Close();
            }
        }
    }
}
