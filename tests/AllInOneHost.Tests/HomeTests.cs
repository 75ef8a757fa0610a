/*
 * Drives the host window through the one running game every test in the "game" collection shares.
 * Each test builds a level or lobby with simulated players, presses buttons by their labels,
 * advances frames, and then checks both the game's own singletons and the lines the mod writes to
 * its log. Because the game carries over from test to test, each test ends with Done, which closes
 * the window and clears god mode. Tests that change flags, run numbers or the lobby put them back
 * so the next test starts from known ground. Flag, TypeNumber, InLevel and PadDefaults wrap the
 * steps that repeat.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    // The Home page and the Level page's Run sub-tab.
    [Collection("game")]
    public sealed class HomeTests
    {
        /// <summary>
        /// The running game all tests in this collection drive; anything a test leaves set in it is
        /// still there for the next test.
        /// </summary>
        readonly Game game;
        public HomeTests(Game game) => this.game = game;

        // Clicks the flag's label only when the setting is not already as wanted.
        void Flag(string label, ConfigEntry<bool> entry, bool on)
        {
            // A press toggles the flag, so pressing when the entry already holds the wanted value
            // would flip it the wrong way; the assert then checks that the click reached the
            // entry.
            if (entry.Value != on) game.Press(label);
            Assert.Equal(on, entry.Value);
        }

        // Types into the number field left of the "Set" button below the heading, after clearing it
        // when asked.
        void TypeNumber(string heading, string text, bool clear = true)
        {
            // The field has no label of its own, so it is found through the "Set" button on its
            // row: the click at x 90 keeps that button's height and lands left of it, in the
            // field.
            var set = game.Find("Set", after: heading, row: 6f);
            game.Run("click 90 " + set.center.y, "frames 2");
            // Nine Backspace and Delete pairs wipe up to nine characters on either side of the
            // caret. With clear false the loop never runs and the text is appended instead, so
            // typing "k" after "250" leaves "250k".
            for (int i = 0; clear && i < 9; i++) game.Run("key Backspace", "key Delete");
            game.Run("type " + text, "frames 2");
        }

        /// <summary>
        /// First throws when no player has that name, so the players must already have been added
        /// through game.Players.
        /// </summary>
        static PlayerAvatar Avatar(string name) => GameDirector.instance.PlayerList.First(p => p.playerName == name);

        /// <summary>
        /// n counts from 1, so Point(1) is the first entry of the game's extraction point list.
        /// </summary>
        static ExtractionPoint Point(int n) => RoundDirector.instance.extractionPointList[n - 1].GetComponent<ExtractionPoint>();

        // A fresh level with Bob and Ann. Calm keeps the monsters from killing anyone meanwhile
        // (a wiped team ends the level), for tests whose job is not about harm.
        void InLevel(string tab, string sub = null, bool calm = false)
        {
            game.Players("Bob", "Ann");
            game.FreshLevel();
            // Sets godMode on every player, host included, and also clears it when calm is false,
            // so a flag left over from an earlier test cannot carry into this one.
            foreach (var p in GameDirector.instance.PlayerList) p.playerHealth.godMode = calm;
            game.Open(tab, sub);
            // The log is read once here so that later reads in the test start after the setup.
            game.Log();
        }

        // The extraction rules other pages set go back to their defaults, so a haul leaves the way
        // the game sends it.
        static void PadDefaults()
        {
            // BepInEx stores DefaultValue as object, hence the casts; the four pad flags and the
            // auto-after count go back to what the plug-in ships with.
            foreach (var e in new[] { Opt.Run.PadControl, Opt.Run.PadHostOnly, Opt.Run.PadPressCancel, Opt.Run.PadEarly }) e.Value = (bool)e.DefaultValue;
            Opt.Run.PadAutoAfter.Value = (int)Opt.Run.PadAutoAfter.DefaultValue;
        }

        // Closes the window and lets harm count again.
        void Done()
        {
            game.Close();
            // Runs after Close so every player, host included, can be hurt again in the next test.
            foreach (var p in GameDirector.instance.PlayerList) p.playerHealth.godMode = false;
        }

        [Fact]
        public void HealAllAndReviveAll_BringTheDeadBackAndFillEveryBar()
        {
            InLevel("Home");
            var bob = Avatar("Bob");
            var ann = Avatar("Ann");
            // 500 damage is enough to kill Bob, while Ann's 60 leaves her alive but below full
            // health, so the two buttons each have something to do.
            bob.playerHealth.Hurt(500, false);
            ann.playerHealth.Hurt(60, false);
            game.Run("frames 5");
            Assert.True(bob.deadSet);
            game.Press("Revive All");
            // Reviving takes time in the game, hence the long wait before Bob is checked.
            game.Run("frames 200");
            Assert.False(bob.deadSet);
            // The count is only required to be at least one.
            Assert.Matches(@"\[menu\] Revived [1-9] player\(s\)", game.Log());
            game.Press("Heal All");
            game.Run("frames 5");
            Assert.Equal(ann.playerHealth.maxHealth, ann.playerHealth.health);
            // Three counts the host as well as Bob and Ann.
            Assert.Contains("[menu] Healed 3 player(s)", game.Log());
            Done();
        }

        [Fact]
        public void TeleportAll_ToExtractionToTruckAndToMe()
        {
            InLevel("Home", calm: true);
            // Players start a fresh level at the truck, so their starting spots stand for the
            // truck.
            var truck = GameDirector.instance.PlayerList.Select(p => p.transform.position).ToList();
            game.Press("Teleport All To Extraction");
            game.Run("frames 60");
            foreach (var p in GameDirector.instance.PlayerList)
                Assert.True(Enumerable.Range(1, RoundDirector.instance.extractionPointList.Count).Any(n => Vector3.Distance(p.transform.position, Point(n).transform.position) < 6f), p.playerName + " at " + p.transform.position);
            Assert.Contains("[haul] players 3/3", game.Log());
            game.Press("Teleport All To Truck");
            game.Run("frames 60");
            foreach (var p in GameDirector.instance.PlayerList)
                Assert.True(truck.Min(t => Vector3.Distance(t, p.transform.position)) < 3f, p.playerName + " at " + p.transform.position);
            Assert.Contains("[haul] players 3/3", game.Log());
            // The host walks off; All To Me brings the others to him.
            var me = new Vector3(10f, 0f, 5f);
            // Moving only the host leaves Bob and Ann at the truck, so the next button has to
            // bring them across.
            PlayerAvatar.instance.transform.position = me;
            game.Press("Teleport All To Me");
            game.Run("frames 60");
            Assert.True(Vector3.Distance(Avatar("Bob").transform.position, me) < 4f, "Bob at " + Avatar("Bob").transform.position);
            Assert.True(Vector3.Distance(Avatar("Ann").transform.position, me) < 4f, "Ann at " + Avatar("Ann").transform.position);
            Assert.Contains("[haul] players", game.Log());
            Done();
        }

        [Fact]
        public void TeleportEnemiesToMeAndKillAll_ASecondKillFindsNone()
        {
            InLevel("Home");
            game.Press("Teleport Enemies To Me");
            // The pattern needs a count of one or more, so a level with no enemies fails here.
            Assert.Matches(@"\[menu\] Teleported [1-9]\d* enemy\(ies\)", game.Log());
            var me = PlayerAvatar.instance.transform.position;
            // Only spawned enemies are checked; entries in the spawn list that are not spawned
            // have no position worth testing.
            Assert.All(EnemyDirector.instance.enemiesSpawned.Where(e => e.Spawned), e => Assert.True(Vector3.Distance(e.Enemy.transform.position, me) < 6f));
            game.Press("Kill All Enemies");
            Assert.Matches(@"\[menu\] Killed [1-9]\d* enemy\(ies\)", game.Log());
            game.Run("frames 60");
            Assert.DoesNotContain(EnemyDirector.instance.enemiesSpawned, e => e.Spawned);
            game.Press("Kill All Enemies");
            // After the first kill nothing is left, so a second press has to report zero.
            Assert.Contains("[menu] Killed 0 enemy(ies)", game.Log());
            Done();
        }

        [Fact]
        public void BreakAllDoors_BreaksEveryDoorAndThenFindsNone()
        {
            InLevel("Home", calm: true);
            // Every door in the level carries a PhysGrabHinge, so counting hinges counts doors;
            // more than one is needed for a real test.
            int doors = UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None).Length;
            Assert.True(doors > 1);
            game.Press("Break All Doors");
            game.Run("frames 30");
            // The message has to report exactly the number of hinges counted before the press.
            Assert.Contains("[menu] " + doors + " door(s) broken.", game.Log());
            Assert.Empty(UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None));
            game.Press("Break All Doors");
            game.Run("frames 5");
            Assert.Contains("[menu] There are no doors here.", game.Log());
            Done();
        }

        [Fact]
        public void OpenNextExtraction_ThenCompleteAndCancel_ASecondOpenIsRefused()
        {
            InLevel("Home", calm: true);
            // Pad rules that other pages changed could hold the extraction back, so they go back
            // to their defaults first.
            PadDefaults();
            game.Press("Open Next Extraction");
            Assert.Equal(ExtractionPoint.State.Active, Point(1).currentState);
            // With the first point already active, a second open has to be refused.
            game.Press("Open Next Extraction");
            Assert.Contains("[menu] Failed: no extraction point is free", game.Log());
            game.Press("Complete Extraction");
            game.Run("frames 120");
            Assert.Contains("[menu] Extraction finished", game.Log());
            // Any of the three states that follow a finished extraction passes; which one the game
            // reaches depends on how the haul compares with the goal.
            Assert.True(Point(1).currentState is ExtractionPoint.State.Success or ExtractionPoint.State.Warning or ExtractionPoint.State.Surplus, Point(1).currentState.ToString());
            // While the haul waits to leave, the same button reads the haul and cancels it.
            string haul = "$" + Point(1).haulCurrent.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " / $" + Point(1).haulGoal.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            game.Press(haul);
            Assert.Contains("[menu] Stopped: nothing leaves the extraction.", game.Log());
            Assert.Equal(ExtractionPoint.State.Fail, Point(1).currentState);
            // Cancelling leaves nothing counted toward the run's haul.
            Assert.Equal(0, RoundDirector.instance.totalHaul);
            Done();
        }

        [Fact]
        public void CompleteExtraction_PaysTheGoalOut()
        {
            InLevel("Home", calm: true);
            PadDefaults();
            int cash = SemiFunc.StatGetRunCurrency();
            game.Press("Complete Extraction");
            // 600 frames give the extraction time to finish and pay out before its state is read.
            game.Run("frames 600");
            Assert.Equal(ExtractionPoint.State.Complete, Point(1).currentState);
            Assert.True(SemiFunc.StatGetRunCurrency() > cash);
            // The world dump has to count the one completed extraction.
            Assert.Contains("completed 1", game.World());
            Done();
        }

        [Fact]
        public void LaunchNextLevelAndLevelSelect_LoadTheLevel()
        {
            InLevel("Home", calm: true);
            var before = RunManager.instance.levelCurrent;
            game.Press("Launch Next Level");
            Assert.Contains("[menu] Going to the next level...", game.Log());
            game.Settle();
            // Only the level object has to change; which level comes next is left to the game.
            Assert.NotSame(before, RunManager.instance.levelCurrent);
            // "Archive" is pressed under the "Level Select" heading, so a button with the same
            // label elsewhere cannot be taken.
            game.Press("Archive", after: "Level Select", row: 6f);
            game.Settle();
            Assert.Equal("Level - Archive", RunManager.instance.levelCurrent.name);
            Assert.Contains("[menu] Loading Archive", game.Log());
            game.Press("Random Shop");
            game.Settle();
            // The shop is picked at random, so the test only checks that the loaded level is one
            // of the game's shop levels.
            Assert.Contains(RunManager.instance.levelCurrent, RunManager.instance.levelShop);
            Done();
        }

        [Fact]
        public void LaunchNextLevel_WaitsWhileAClaimedCosmeticBoxCoolsDown()
        {
            InLevel("Level", "Run", calm: true);
            PadDefaults();
            // A player carries the level's cosmetic box onto the first extraction, which then completes.
            var box = RoundDirector.instance.cosmeticWorldObjects.First();
            box.GetComponent<PhysGrabObject>().Teleport(Point(1).transform.position + Vector3.up * 0.3f, Quaternion.identity);
            // The Complete Extraction button is on the Home page, while the wait notice is read on
            // the Level page's Run sub-tab.
            game.Run("click \"Home\"", "frames 3");
            game.Press("Complete Extraction");
            game.Run("frames 600");
            Assert.NotEmpty(RoundDirector.instance.cosmeticWorldObjectsExtracted);
            game.Run("click \"Level\"", "frames 3", "click \"Run\"", "frames 3");
            Assert.Matches(@"Next Level waits \d+ s", game.Screen());
            var level = RunManager.instance.levelCurrent;
            game.Press("Launch Next Level");
            Assert.Contains("[menu] Cosmetic boxes were claimed in this level", game.Log());
            game.Run("frames 60");
            // The press is refused: the level stays the same object and no restart begins.
            Assert.Same(level, RunManager.instance.levelCurrent);
            Assert.False(RunManager.instance.restarting);
            // Once the wait is over the next level loads by itself.
            string log = "";
            // Waits up to 20 rounds of 300 frames, 6000 frames in all, gathering the log text from
            // each round, and stops as soon as the cooldown line turns up.
            for (int i = 0; i < 20 && !log.Contains("[launch] box cooldown over"); i++) log += game.Run("frames 300", "log");
            Assert.Contains("[launch] box cooldown over: going to the next level", log);
            game.Settle();
            Assert.NotSame(level, RunManager.instance.levelCurrent);
            Done();
        }

        [Fact]
        public void ReloadTruckLobbyAndReturnToLobby_ChangeTheLevel()
        {
            InLevel("Level", "Run", calm: true);
            var level = RunManager.instance.levelCurrent;
            game.Press("Reload Level");
            Assert.Contains("[menu] Loading the level again.", game.Log());
            game.Settle();
            // Reloading keeps the same level object as the current level.
            Assert.Same(level, RunManager.instance.levelCurrent);
            game.Press("Truck Lobby");
            game.Settle();
            Assert.Same(RunManager.instance.levelLobby, RunManager.instance.levelCurrent);
            game.Press("Return To Lobby");
            game.Settle();
            Assert.Same(RunManager.instance.levelLobbyMenu, RunManager.instance.levelCurrent);
            Assert.Contains("[menu] Back to the lobby.", game.Log());
            game.Press("Return To Lobby");
            // A second press while already in the lobby menu only reports it.
            Assert.Contains("[menu] Already in the lobby.", game.Log());
            Done();
            // The test ends in the lobby, so the fixture's lobby setup runs again for the tests
            // that follow.
            game.Lobby();
        }

        [Fact]
        public void LobbyButtonWhileLoading_TurnsTheLoadToTheLobby()
        {
            InLevel("Level", "Run", calm: true);
            // The test relies on the loading-lobby option being on, which it does not switch
            // itself.
            Assert.True(Opt.Run.LoadingLobby.Value);
            game.Press("Launch Next Level");
            // The LOBBY button and its "LOBBY?" confirmation are clicked while the next level is
            // still loading.
            game.Run("click \"LOBBY\"", "click \"LOBBY?\"");
            game.Settle();
            Assert.Same(RunManager.instance.levelLobbyMenu, RunManager.instance.levelCurrent);
            Assert.Contains("[lobby] the level change under way now goes to the lobby", game.Log());
            Done();
            game.Lobby();
        }

        [Fact]
        public void SaveRunSetCashAndSetLevel_TextThatIsNoNumberIsRefused()
        {
            InLevel("Level", "Run", calm: true);
            // Kept so the run's cash and level number can be put back at the end.
            int cashWas = SemiFunc.StatGetRunCurrency(), levelWas = RunManager.instance.levelsCompleted;
            game.Press("Save Run");
            Assert.Contains("[menu] The run is saved.", game.Log());
            // The saved run has to turn up as a text file whose path contains "SAVE" anywhere
            // under the game's data folder.
            Assert.Contains(System.IO.Directory.GetFiles(Application.persistentDataPath, "*.txt", System.IO.SearchOption.AllDirectories), f => f.Contains("SAVE"));
            TypeNumber("Cash", "250");
            game.Press("Set", after: "Cash", row: 6f);
            Assert.Equal(250, SemiFunc.StatGetRunCurrency());
            game.Press("+100K");
            game.Press("+10K");
            game.Press("−10K");
            // Cash counts in thousands: 250 + 100 + 10 − 10 gives 350.
            Assert.Equal(350, SemiFunc.StatGetRunCurrency());
            // Text that is no number leaves the last number in place.
            TypeNumber("Cash", "k", clear: false);
            game.Press("Set", after: "Cash", row: 6f);
            // Set then falls back to the last accepted number, so the cash goes from 350 back to
            // 250, and the stored value keeps 250.
            Assert.Equal(250, SemiFunc.StatGetRunCurrency());
            Assert.Equal(250, Opt.Run.CashK.Value);
            TypeNumber("Level Number", "5");
            game.Press("Set", after: "Level Number", row: 6f);
            Assert.Contains("[menu] Level 5 is next. The shop is loading.", game.Log());
            game.Settle();
            // Making level 5 the next level means four levels counted as completed.
            Assert.Equal(4, RunManager.instance.levelsCompleted);
            Assert.Contains(RunManager.instance.levelCurrent, RunManager.instance.levelShop);
            // "5x" is refused like "250k": the target stays 5 and the same message appears again.
            TypeNumber("Level Number", "x", clear: false);
            game.Press("Set", after: "Level Number", row: 6f);
            Assert.Equal(5, Opt.Run.LevelTarget.Value);
            Assert.Contains("[menu] Level 5 is next.", game.Log());
            game.Settle();
            Done();
            // The run's cash and level number go back to what they were.
            SemiFunc.StatSetRunCurrency(cashWas);
            RunManager.instance.levelsCompleted = levelWas;
            // The run's level is put back as well as levelsCompleted, and a fresh level loads with
            // them.
            SemiFunc.StatSetRunLevel(levelWas);
            game.FreshLevel();
        }

        [Fact]
        public void LockLobby_RefusesAJoinUntilItIsSwitchedOff()
        {
            // This test starts from the lobby rather than a level, with Bob as the only guest.
            game.Lobby();
            game.Players("Bob");
            game.Open("Home");
            Flag("Lock Lobby", Opt.Room.Locked, true);
            // 90 frames let the flag reach the room before its open state is read.
            game.Run("frames 90");
            Assert.False(Photon.Pun.PhotonNetwork.CurrentRoom.IsOpen);
            // "join Cid" tries to add a third player and returns the refusal text.
            Assert.Contains("refused: the room is closed", game.Run("join Cid"));
            Flag("Lock Lobby", Opt.Room.Locked, false);
            game.Run("frames 90");
            Assert.True(Photon.Pun.PhotonNetwork.CurrentRoom.IsOpen);
            Done();
        }

        [Fact]
        public void LateJoinOffShutsTheRoomInALevelAndMaxPlayersFillsIt()
        {
            game.Lobby();
            game.Players("Bob", "Ann");
            game.FreshLevel();
            game.Open("Home");
            Flag("Late Join", Opt.Room.LateJoin, false);
            game.Run("frames 90");
            Assert.Contains("refused: the room is closed", game.Run("join Cid"));
            Flag("Late Join", Opt.Room.LateJoin, true);
            game.Run("frames 90");
            // An empty reply means Cid got in; he leaves again at once.
            Assert.Equal("", game.Run("join Cid"));
            game.Run("leave Cid");
            int size = Photon.Pun.PhotonNetwork.CurrentRoom.MaxPlayers;
            // Presses "−" once for each seat above 3: a room of 6 takes three presses, leaving
            // room for the host, Bob and Ann only.
            for (int i = size; i > 3; i--) game.Press("−", after: "Max Players", row: 6f);
            game.Run("frames 90");
            Assert.Equal(3, Photon.Pun.PhotonNetwork.CurrentRoom.MaxPlayers);
            // A full room is also shut by the plug-in, so either refusal may come first.
            Assert.Matches("refused: the room is (full|closed)", game.Run("join Cid"));
            // Presses "+" as many times again to bring the room back to its first size.
            for (int i = 3; i < size; i++) game.Press("+", after: "Max Players", row: 6f);
            game.Run("frames 90");
            Assert.Equal(size, Photon.Pun.PhotonNetwork.CurrentRoom.MaxPlayers);
            Done();
        }

        [Fact]
        public void IndestructibleValuablesAndOrbsUnbreakable_KeepLootWholeOnAHardKnock()
        {
            InLevel("Home", calm: true);
            // Killing the enemies leaves their orbs in the level, which the test needs as loot.
            game.Press("Kill All Enemies");
            game.Run("frames 200");
            var orb = UnityEngine.Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None).First().GetComponent<ValuableObject>();
            // Ordinary loot is any valuable that is not an enemy orb.
            var loot = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First(v => v.GetComponent<EnemyValuable>() == null);
            Flag("Indestructible Valuables", Opt.Loot.SafeValuables, true);
            Flag("Enemy Orbs Unbreakable", Opt.Loot.OrbsUnbreakable, true);
            game.Run("frames 120");
            float lootWas = loot.dollarValueCurrent, orbWas = orb.dollarValueCurrent;
            // A knock of 12 on each item; with both flags on, neither value may drop.
            loot.impactDetector.Impact(12f, loot.transform.position);
            orb.impactDetector.Impact(12f, orb.transform.position);
            Assert.Equal(lootWas, loot.dollarValueCurrent);
            Assert.Equal(orbWas, orb.dollarValueCurrent);
            Flag("Indestructible Valuables", Opt.Loot.SafeValuables, false);
            Flag("Enemy Orbs Unbreakable", Opt.Loot.OrbsUnbreakable, false);
            game.Run("frames 60");
            loot.impactDetector.Impact(12f, loot.transform.position);
            // With the flags off the same knock has to cost the loot some of its value.
            Assert.True(loot.dollarValueCurrent < lootWas);
            Done();
        }

        [Fact]
        public void LeaverLoot_PutsWhatALeaverCarriedAtTheTruck()
        {
            InLevel("Home", calm: true);
            Flag("Leaver Loot To Truck", Opt.Team.LeaverLoot, true);
            var bob = Avatar("Bob");
            // Bob's spot at the start of the level stands for the truck.
            var truck = bob.transform.position;
            var hammer = UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None).First(i => i.name.Contains("Hammer"));
            hammer.RequestEquip(0, bob.photonView.ViewID);
            bob.transform.position = new Vector3(10f, 0f, 20f);
            game.Run("frames 30");
            // Checks that the hammer went with Bob and is now more than 10 units from the truck.
            Assert.True(Vector3.Distance(hammer.transform.position, truck) > 10f);
            game.Run("leave Bob", "frames 10");
            Assert.Contains("[leaver loot] 1 item(s) of a player who left are at the truck", game.Log());
            // After Bob leaves, the hammer has to be back within 6 units of the truck.
            Assert.True(Vector3.Distance(hammer.transform.position, truck) < 6f, "hammer at " + hammer.transform.position);
            Flag("Leaver Loot To Truck", Opt.Team.LeaverLoot, false);
            Done();
            // Bob joins again, so the later tests find the team they expect.
            game.Players("Bob");
        }

        [Fact]
        public void ChargingStation_HealsChargesAndKeepsFull()
        {
            InLevel("Home", calm: true);
            var station = ChargingStation.instance;
            Flag("Station Heals", Opt.Run.StationHeals, true);
            Flag("Infinite Charge", Opt.Run.StationInfinite, false);
            Flag("Auto Recharge", Opt.Run.Recharge, false);
            // The trail of positions and the log only feed the failure message, showing where the
            // host was on each step.
            string trail0;
            // The host stands hurt at the station.
            var me = PlayerAvatar.instance;
            me.transform.position = station.transform.position;
            trail0 = me.transform.position + " ";
            me.playerHealth.health = 50;
            string trail = trail0;
            // Thirteen steps of 10 frames, 130 frames in all, with the host's position noted after
            // each one.
            for (int i = 0; i < 13; i++) { game.Run("frames 10"); trail += me.transform.position + " "; }
            trail += game.Log();
            Assert.True(me.playerHealth.health > 50, "health " + me.playerHealth.health + " at " + Vector3.Distance(me.transform.position, station.transform.position) + " heals " + Opt.Run.StationHeals.Value + " range " + Opt.Run.HealRange.Value + " dead " + me.deadSet + " me " + me.transform.position + " station " + station.transform.position + trail);
            var drone = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None).First(b => b.name.Contains("Drone"));
            drone.batteryLife = 10f;
            drone.GetComponent<PhysGrabObject>().Teleport(station.transform.position, Quaternion.identity);
            game.Run("frames 120");
            Assert.True(drone.batteryLife > 10f, "battery " + drone.batteryLife + ", station " + station.chargeFloat);
            // Charging the drone has to draw on the station's own charge, so it must fall below
            // full.
            Assert.True(station.chargeFloat < 1f);
            Flag("Infinite Charge", Opt.Run.StationInfinite, true);
            game.Run("frames 30");
            // With Infinite Charge on, the station is back at 1 within 30 frames.
            Assert.Equal(1f, station.chargeFloat);
            var orb = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None).First(b => b.name.Contains("Orb"));
            orb.batteryLife = 20f;
            Flag("Infinite Battery", Opt.Run.InfiniteBattery, true);
            game.Run("frames 5");
            // Infinite Battery raises the orb from 20 straight to 100.
            Assert.Equal(100f, orb.batteryLife);
            Flag("Infinite Battery", Opt.Run.InfiniteBattery, false);
            Flag("Infinite Charge", Opt.Run.StationInfinite, false);
            // The test ends with Auto Recharge on and the other two charge flags off.
            Flag("Auto Recharge", Opt.Run.Recharge, true);
            Done();
        }

        [Fact]
        public void AutoRecharge_ChargesABatteryInTheTruckOutsideTheStation()
        {
            InLevel("Home", calm: true);
            // The level's kit lies in the truck, away from the station's own area.
            var battery = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None).First(b => b.name.Contains("Drone"));
            Flag("Auto Recharge", Opt.Run.Recharge, false);
            battery.batteryLife = 10f;
            game.Run("frames 120");
            // With Auto Recharge off, 120 frames must leave the battery at 10: nothing else in the
            // truck charges it.
            Assert.Equal(10f, battery.batteryLife);
            Flag("Auto Recharge", Opt.Run.Recharge, true);
            game.Run("frames 180");
            Assert.True(battery.batteryLife > 10f, battery.name + " " + battery.batteryLife);
            Done();
        }

        [Fact]
        public void Weapons_GrenadeChainShotgunOneShotAndNoBattery()
        {
            InLevel("Level", "Run", calm: true);
            Flag("Shotgun One-Shot", Opt.Run.ShotgunOneShot, true);
            Flag("Shotgun No Battery", Opt.Run.ShotgunNoBattery, true);
            // A shotgun lies next to a monster and goes off.
            var enemy = EnemyDirector.instance.enemiesSpawned.First(e => e.Spawned).Enemy;
            // The shot goes to the nearest monster: the others are sent far off.
            foreach (var other in EnemyDirector.instance.enemiesSpawned.Where(e => e.Spawned && e.Enemy != enemy))
                other.Enemy.transform.position += new Vector3(200f, 0f, 0f);
            // The shotgun appears one unit beside the enemy and half a unit up.
            var shotgun = Photon.Pun.PhotonNetwork.InstantiateRoomObject("Items/Item Gun Shotgun", enemy.transform.position + new Vector3(1f, 0.5f, 0f), Quaternion.identity).GetComponent<ItemGun>();
            // One frame lets the new item set itself up before its battery is read.
            game.Run("frames 1");
            float battery = shotgun.itemBattery.batteryLife;
            shotgun.Shoot();
            game.Run("frames 10");
            Assert.True(enemy.Health.healthCurrent <= 0, "enemy health " + enemy.Health.healthCurrent);
            // With No Battery on, the shot leaves the battery where it was.
            Assert.Equal(battery, shotgun.itemBattery.batteryLife);
            Flag("Shotgun One-Shot", Opt.Run.ShotgunOneShot, false);
            Flag("Shotgun No Battery", Opt.Run.ShotgunNoBattery, false);
            // Two grenades lie close together; the first one's blast sets off the second.
            Flag("Grenade Chain", Opt.Run.GrenadeChain, true);
            var me = PlayerAvatar.instance.transform.position;
            var first = Photon.Pun.PhotonNetwork.InstantiateRoomObject("Items/Item Grenade Explosive", me + new Vector3(3f, 0.5f, 0f), Quaternion.identity).GetComponent<ItemGrenade>();
            // The grenades lie one unit apart, 3 and 4 units from the host; only the first one is
            // started.
            var second = Photon.Pun.PhotonNetwork.InstantiateRoomObject("Items/Item Grenade Explosive", me + new Vector3(4f, 0.5f, 0f), Quaternion.identity).GetComponent<ItemGrenade>();
            first.TickStart();
            game.Run("frames 200");
            // The second grenade counts as set off if it has been destroyed or has started its
            // fuse.
            Assert.True(second == null || second.isActive);
            Flag("Grenade Chain", Opt.Run.GrenadeChain, false);
            Done();
        }

        [Fact]
        public void InfiniteCartStorage_TakesEveryValuableIntoOneChest()
        {
            InLevel("Home", calm: true);
            var cart = Game_Carts().First();
            var loot = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Take(3).ToList();
            // The total the one remaining chest has to hold.
            float sum = loot.Sum(v => v.dollarValueCurrent);
            Flag("Infinite Cart Storage", Opt.Carts.Storage, true);
            foreach (var v in loot) v.physGrabObject.Teleport(cart.inCart.position + Vector3.up * 0.3f, Quaternion.identity);
            game.Run("frames 120");
            var log = game.Log();
            Assert.Contains("is now this cart's chest", log);
            Assert.Contains("[cart] stored $", log);
            // Unity objects that were destroyed compare equal to null, so exactly one of the three
            // has to survive.
            Assert.Equal(1, loot.Count(v => v != null));
            // The survivor's value has to equal the three values summed, within 0.5.
            Assert.Equal(sum, loot.First(v => v != null).dollarValueCurrent, 0.5f);
            Flag("Infinite Cart Storage", Opt.Carts.Storage, false);
            Done();
        }

        static System.Collections.Generic.List<PhysGrabCart> Game_Carts() => UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).ToList();

        [Fact]
        public void CartCrushOnImpact_AHeldCartRammingAnEnemyKillsIt()
        {
            InLevel("Home", calm: true);
            var cart = Game_Carts().First();
            var enemy = EnemyDirector.instance.enemiesSpawned.First(e => e.Spawned).Enemy;
            Flag("Cart Crush On Impact", Opt.Carts.CrushOnImpact, true);
            // The window closes before the push, and reopens afterwards only to switch the flag
            // back off.
            game.Close();
            // Bob grips the cart and walks it into the enemy.
            var bob = Avatar("Bob");
            bob.physGrabber.GrabStart(cart.physGrabObject);
            bob.transform.rotation = Quaternion.LookRotation(Vector3.right);
            var start = cart.transform.position;
            // Up to 60 frames: the enemy is held 2 units ahead while the cart moves 0.04 a frame
            // toward it, with Bob 1.5 behind. The cart reaches the enemy's spot on frame 50; the
            // loop stops early once the enemy is dead.
            for (int i = 0; i < 60 && enemy.Health.healthCurrent > 0; i++)
            {
                enemy.transform.position = start + new Vector3(2f, 0f, 0f);
                bob.transform.position = start + new Vector3(0.04f * i - 1.5f, 0f, 0f);
                cart.transform.position = start + new Vector3(0.04f * i, 0f, 0f);
                game.Run("frames 1");
            }
            var log = game.Log();
            Assert.True(enemy.Health.healthCurrent <= 0, "enemy health " + enemy.Health.healthCurrent);
            Assert.Contains("[cart crush] an enemy was crushed", log);
            game.Open("Home");
            Flag("Cart Crush On Impact", Opt.Carts.CrushOnImpact, false);
            Done();
        }
    }
}
