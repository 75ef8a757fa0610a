/*
 * Drives the running game through the shared Game fixture to check the Level page's Extraction,
 * Enemies, Map and Shop/Truck controls. Each test builds a level with named players, opens a
 * sub-tab, presses controls by their label, runs frames, then checks the game's own state, the
 * plug-in's log, the screen text or the world dump. Settings are read and written by reflection on
 * the plug-in's static Opt+Run entries, so a test can confirm what a click changed and set values
 * back at the end. Every test in the collection shares one game, so later tests see whatever
 * settings and level earlier ones left.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    // The Level page's Extraction, Enemies, Map and Shop/Truck sub-tabs.
    [Collection("game")]
    public sealed class LevelTests
    {
        /// <summary>
        /// xUnit passes the collection's one Game to every test class instance, so the level,
        /// players and plug-in settings carry over from test to test.
        /// </summary>
        readonly Game game;
        public LevelTests(Game game) => this.game = game;

        // Runs frames until the page has stopped scrolling.
        void Still()
        {
            // Starting from null means the first sample can never match, so at least two samples
            // are always compared.
            string last = null;
            // At most 60 rounds of 3 frames. If the page still moves after that, the method
            // returns anyway without failing.
            for (int i = 0; i < 60; i++)
            {
                game.Run("frames 3");
                // The fingerprint is the y of every drawn item right of x 50 and between y 225 and
                // 652, joined in draw order. Two equal fingerprints in a row mean nothing in that
                // band has moved.
                string now = string.Join("|", game.Host.Drawn.Where(d => d.Rect.x > 50f && d.Rect.y > 225f && d.Rect.y < 652f).Select(d => d.Rect.y));
                if (now == last) return;
                last = now;
            }
        }

        // A setting of the Level page, read from the plug-in's own settings (Opt.Run).
        static object Setting(string field)
        {
            // "Opt+Run" is reflection's name for the nested type Run inside Opt. The field is
            // static, so GetValue takes null. A misspelt field name makes GetField return null,
            // and the next call throws.
            var entry = System.Reflection.Assembly.Load("AllInOneHost").GetType("AllInOneHost.Opt+Run")
                .GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            // The field holds a setting entry object, and its Value property holds the setting's
            // current value.
            return entry.GetType().GetProperty("Value").GetValue(entry);
        }

        // Clicks the flag's label only when the setting is not already as wanted.
        void Flag(string label, string field, bool on)
        {
            // Pressing only on a mismatch keeps the call idempotent. The assert afterwards fails
            // if the label did not flip the setting.
            if ((bool)Setting(field) != on) game.Press(label);
            Assert.Equal(on, (bool)Setting(field));
        }

        // A few steps toward the point the host was teleported to face, so the cube over its
        // button is well within reach, then a grab (G) on it: that is the press.
        void PressCube()
        {
            // W is held for 20 frames to close in on the cube before G is sent. The world must
            // then show the host holding the cube, or the press never happened.
            game.Run("down W", "frames 20", "up W", "frames 5", "key G", "frames 5");
            var world = game.World();
            Assert.True(world.Contains("holding Cosmetic World Object"), world);
        }

        /// <summary>
        /// Points are numbered from 1, so Point(1) is extractionPointList[0].
        /// </summary>
        static ExtractionPoint Point(int n) => RoundDirector.instance.extractionPointList[n - 1].GetComponent<ExtractionPoint>();

        // A fresh level with two guests and the host alive and whole, the page open on the sub-tab.
        // With calm, its enemies are sent away first, so none gets in the way of what the test does.
        void InLevel(string sub, bool calm = false)
        {
            game.Players("Bob", "Ann");
            game.FreshLevel();
            // Calm comes before Whole, so no enemy can harm the host after it has been made whole.
            if (calm) game.Calm();
            game.Whole();
            game.Open("Level", sub);
            // Reading the log here drops the setup's messages, so the test's next read holds only
            // what its own actions caused.
            game.Log();
        }

        [Fact]
        public void ExtractionControl_ThePadCubeSendsShortAndASecondPressCallsItOff()
        {
            InLevel("Extraction", calm: true);
            // Both flags are forced on. Early Send is what lets a press below the goal send; the
            // next test shows a Refuse without it.
            Flag("Early Send", "PadEarly", true);
            Flag("Press To Cancel", "PadPressCancel", true);
            game.Press("Open Next Extraction");
            game.Press("Teleport Me There");
            game.Close();
            PressCube();
            var said = game.Log();
            Assert.True(said.Contains("press while Active: SendShort"), said + game.World());
            // Any of the three sending states is accepted, because the exact one depends on how
            // far the haul has got within these few frames.
            Assert.True(Point(1).currentState is ExtractionPoint.State.Success or ExtractionPoint.State.Surplus or ExtractionPoint.State.Warning);
            // After 70 frames, two more G keys give a second press on the cube while the point is
            // still sending.
            game.Run("frames 70", "key G", "frames 10", "key G", "frames 5");
            said = game.Log();
            // The regex accepts CallOff from whichever sending state the point had reached.
            Assert.True(Regex.IsMatch(said, "press while (Success|Surplus|Warning): CallOff"), said + game.World());
            game.Run("frames 90");
            // 90 frames after the call-off, the point must be open again and back to Active.
            Assert.Equal(ExtractionPoint.State.Active, Point(1).currentState);
            game.Open("Level", "Extraction");
            // Early Send is switched back off, so later tests start without it.
            Flag("Early Send", "PadEarly", false);
            game.Close();
        }

        [Fact]
        public void ExtractionControl_APressBelowTheGoalWithoutEarlySendIsRefused()
        {
            InLevel("Extraction", calm: true);
            game.Press("Open Next Extraction");
            game.Press("Teleport Me There");
            game.Close();
            PressCube();
            // Without Early Send, an empty haul below its goal is refused: nothing is added to
            // totalHaul, and the point ends in Cancel.
            Assert.Contains("press while Active: Refuse", game.Log());
            Assert.Equal(0, RoundDirector.instance.totalHaul);
            Assert.Equal(ExtractionPoint.State.Cancel, Point(1).currentState);
        }

        [Fact]
        public void Points_OpenNextTeleportThereAndCompleteIt_ALockedPointIsRefused()
        {
            InLevel("Extraction");
            game.Press("Open Next Extraction");
            Assert.Equal(ExtractionPoint.State.Active, Point(1).currentState);
            // The second "Open" is point 2's row. It must refuse while point 1 is open, with the
            // reason shown on screen.
            game.Press("Open", 2);
            Assert.Contains("Failed: it stays locked while another point is open", game.Screen());
            game.Press("Teleport Me There", 1);
            // Within 6 units counts as arriving at the point.
            Assert.True(Vector3.Distance(PlayerAvatar.instance.transform.position, Point(1).transform.position) < 6f);
            game.Press("Complete Extraction", 1);
            // Completing takes time in the game, so 400 frames pass before the state and the
            // world's "completed 1" are checked.
            game.Run("frames 400");
            Assert.Equal(ExtractionPoint.State.Complete, Point(1).currentState);
            Assert.Contains("completed 1", game.World());
            game.Close();
        }

        [Fact]
        public void Points_ThePickedPointIsWhereToExtractionSendsPlayers()
        {
            InLevel("Extraction");
            // Picking Point 2 here is what the Run sub-tab's Teleport All To Extraction must
            // follow, rather than the active point.
            game.Press("Point 2");
            game.Run("click \"Run\"", "frames 3");
            game.Press("Teleport All To Extraction");
            game.Run("frames 120");
            // Every player, guests included, must end within 6 units of point 2. A failure names
            // the player and where they stand.
            foreach (var p in GameDirector.instance.PlayerList)
                Assert.True(Vector3.Distance(p.transform.position, Point(2).transform.position) < 6f, p.playerName + " at " + p.transform.position);
            game.Run("click \"Extraction\"", "frames 3");
            // Back on the Extraction sub-tab, Active is pressed so that later tests don't send
            // players to point 2.
            game.Press("Active");
            game.Close();
        }

        [Fact]
        public void HaulTopUp_FillPutsCashAndBoxesInAndClearTakesTheCashOut()
        {
            InLevel("Extraction", calm: true);
            game.Press("Open Next Extraction");
            // Pressing Common under Haul Top-Up turns it off. The remaining list confirms that
            // only that rarity was removed.
            game.Press("Common", after: "Haul Top-Up");
            Assert.Equal("Uncommon,Rare,UltraRare", (string)Setting("FillRarities"));
            game.Press("Fill");
            game.Run("frames 30");
            // The surplus equals the cash amount, 150000, added on top of the haul.
            Assert.Equal(150000, RoundDirector.instance.extractionPointSurplus);
            // Three rarities remain, with one box each, which gives the 3 boxes logged.
            Assert.Matches(@"Added \$150,000 and 3 cosmetic box", game.Log());
            var world = game.World();
            Assert.Contains("Uncommon box, in extraction point Extraction Point 1", world);
            // No Common box may appear, so the toggle really filters what Fill creates.
            Assert.DoesNotContain("Common box, in extraction point", world);
            // Common is switched back on, restoring all four rarities for later tests.
            game.Press("Common", after: "Haul Top-Up");
            Assert.Equal("Common,Uncommon,Rare,UltraRare", (string)Setting("FillRarities"));
            game.Press("Clear");
            game.Run("frames 10");
            Assert.Equal(0, RoundDirector.instance.extractionPointSurplus);
            // Clear removes the surplus without closing the point: it stays Active.
            Assert.Equal(ExtractionPoint.State.Active, Point(1).currentState);
            // Clear also empties the cash field: the default is typed back in.
            game.Press("0", after: "Cash");
            game.Run("type 150000", "key Return", "frames 40");
            // Typing 150000 and pressing Return must store it in FillCash, the value the Fill step
            // above relied on.
            Assert.Equal(150000, (int)Setting("FillCash"));
            game.Close();
        }

        [Fact]
        public void CrushList_NamesThePlayerUnderTheTubeOnlyWhilePlayersAreTicked()
        {
            InLevel("Extraction", calm: true);
            game.Press("Open Next Extraction");
            game.Close();
            // The host is placed on the open point, under its tube, and 60 frames let the card
            // update.
            PlayerAvatar.instance.transform.position = Point(1).transform.position;
            game.Run("frames 60");
            var screen = game.Screen();
            // The card shows a PLAYER heading, followed by a line naming the host.
            Assert.Contains(") PLAYER: \n", screen);
            Assert.Contains(") Host\n", screen);
            game.Open("Level", "Extraction");
            // Unticking Players under Crush List must remove the PLAYER section. The second press
            // at the end ticks it back.
            game.Press("Players", after: "Crush List");
            game.Close();
            game.Run("frames 60");
            Assert.DoesNotContain(") PLAYER: \n", game.Screen());
            game.Open("Level", "Extraction");
            game.Press("Players", after: "Crush List");
            game.Close();
        }

        [Fact]
        public void Enemies_TeleportKillDespawnAndDeleteOneEnemy()
        {
            InLevel("Enemies");
            // Waits up to 20 × 30 frames for the list to show at least one enemy, since a fresh
            // level can start with none.
            for (int i = 0; i < 20 && game.Screen().Contains("Active Enemies (0)"); i++) game.Run("frames 30");
            // Index 1 targets the first enemy row's buttons. Each action is checked only by its
            // log line.
            game.Press("Teleport To Me", 1);
            Assert.Contains("[menu] Teleported ", game.Log());
            game.Press("Kill", 1);
            Assert.Contains("[menu] Killed ", game.Log());
            game.Press("Despawn", 1);
            Assert.Contains("[menu] Despawned ", game.Log());
            game.Press("Delete", 1, times: 2);
            Assert.Contains("[menu] Removed ", game.Log());
            game.Close();
        }

        [Fact]
        public void Enemies_PullAllAndKillAll_KillAllWithNoneLeftKillsNothing()
        {
            InLevel("Enemies");
            game.Press("Teleport Enemies To Me");
            // [1-9]\d* demands at least one enemy pulled, so a level with no enemies fails here.
            Assert.Matches(@"\[enemy\] pulled [1-9]\d* to the host", game.Log());
            var me = PlayerAvatar.instance.transform.position;
            game.Run("frames 60");
            // Each stands on the floor beside the host, not on another monster.
            Assert.All(EnemyDirector.instance.enemiesSpawned.Where(e => e.Spawned), e => Assert.True(Vector3.Distance(e.Enemy.transform.position, me) < 6f && Mathf.Abs(e.Enemy.transform.position.y - me.y) < 0.3f, e.name + "\n" + game.World()));
            game.Press("Kill All Enemies", times: 2);
            Assert.Matches(@"Killed [1-9]\d* enemy", game.Log());
            game.Run("frames 60");
            // 60 frames after the kill, the list must count zero active enemies.
            Assert.Contains("Active Enemies (0)", game.Screen());
            game.Press("Kill All Enemies", times: 2);
            // With none left, a second Kill All still logs, with a count of 0.
            Assert.Contains("Killed 0 enemy(ies)", game.Log());
            game.Close();
        }

        [Fact]
        public void Enemies_RespawnSpeedBringsTheWaitingBackSoonerAndResetPutsItBack()
        {
            InLevel("Enemies");
            // Killing the first enemy puts it on the respawn wait that the speed slider shortens.
            game.Press("Kill", 1);
            game.Run("frames 60");
            // A kill waits 60-120 s; at 10x it comes back within 12 s.
            game.Press("+", 1, times: 18);
            game.Run("frames 780");
            var log = game.Log();
            Assert.Contains("respawn speed 10.0x", log);
            Assert.Contains("returned after", log);
            // At 10x, the game's despawnedDecreaseMultiplier falls to about 1/10, which is under
            // 0.11.
            Assert.True(EnemyDirector.instance.despawnedDecreaseMultiplier < 0.11f);
            game.Press("Reset");
            Assert.Contains("Enemy director timers are reset.", game.Log());
            // Reset must put the multiplier back to exactly 1 and show 1.0 on the slider.
            Assert.Equal(1f, EnemyDirector.instance.despawnedDecreaseMultiplier);
            Assert.Contains(") 1.0\n", game.Screen());
            game.Close();
        }

        [Fact]
        public void Points_ARowsCancelStopsASendingHaulAndThePointOpensAgain()
        {
            InLevel("Extraction", calm: true);
            Flag("Early Send", "PadEarly", true);
            game.Press("Open Next Extraction");
            game.Press("Teleport Me There");
            game.Close();
            PressCube();
            // With Early Send, the cube press on an empty haul moves the point to Success.
            Assert.Equal(ExtractionPoint.State.Success, Point(1).currentState);
            // The window opens again where it was, with the row in sight: its button is clicked
            // at once, before the haul leaves.
            game.Run("key F5");
            Still();
            // The row's button reads either "$haul / $goal" or "Cancel  (n)", depending on timing,
            // so either text is matched. The click goes to its center.
            var stop = game.Host.Drawn.First(d => Regex.IsMatch(d.Text.Trim(), @"^(\$[\d,]+ / \$[\d,]+|Cancel  \(\d+\))$")).Rect.center;
            game.Run("click " + stop.x + " " + stop.y, "frames 3");
            var said = game.Log();
            Assert.True(said.Contains("Stopped: nothing leaves the extraction."), said + game.Screen() + game.World());
            // After 120 frames nothing has been extracted: the point is Active again and totalHaul
            // is still 0.
            game.Run("frames 120");
            Assert.Equal(ExtractionPoint.State.Active, Point(1).currentState);
            Assert.Equal(0, RoundDirector.instance.totalHaul);
            Flag("Early Send", "PadEarly", false);
            game.Close();
        }

        [Fact]
        public void ExtractionControl_AutoExtractSendsAHaulAtItsGoalAfterTheSetTime()
        {
            InLevel("Extraction", calm: true);
            // The first "+" under Extraction Control sets the auto-extract time to 1 s, as the
            // slider's value line confirms.
            game.Press("+", 1, after: "Extraction Control");
            Assert.Contains(") 1 s\n", game.Screen());
            game.Press("Open Next Extraction");
            // Fill brings the haul to its goal, which starts the auto-extract wait.
            game.Press("Fill");
            game.Run("frames 20");
            // 20 frames is less than the set second, so the point must still be Active.
            Assert.Equal(ExtractionPoint.State.Active, Point(1).currentState);
            game.Run("frames 60");
            // After 60 more frames the point must have left Active. A failure prints the world,
            // log and screen.
            Assert.True(Point(1).currentState != ExtractionPoint.State.Active, game.World() + game.Log() + game.Screen());
            // One "−" takes the time back down the step that was added.
            game.Press("−", 1, after: "Extraction Control");
            game.Close();
        }

        [Fact]
        public void NextMap_AKeptChoiceIsUsedForEveryNextLevel()
        {
            InLevel("Map");
            // The first "Archive" picks that map. Keep Choice makes it apply to every following
            // level, not just the next.
            game.Press("Archive", 1);
            game.Press("Keep Choice");
            game.Close();
            game.FreshLevel();
            Assert.Equal("Level - Archive", RunManager.instance.levelCurrent.name);
            game.FreshLevel();
            // A second fresh level checks that the kept choice was not used up by the first.
            Assert.Equal("Level - Archive", RunManager.instance.levelCurrent.name);
            game.Open("Level", "Map");
            game.Press("Next Level Only");
            // Next Level Only and Random undo the kept pick for later tests.
            game.Press("Random");
            game.Close();
        }

        [Fact]
        public void Reveal_SwitchingOffTakesTheValuablesOffTheMapAndOnPutsThemBack()
        {
            InLevel("Map");
            // The valuables are collected once, so the same objects are checked through off and
            // on.
            var loot = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
            Assert.NotEmpty(loot);
            // At the start every valuable is discovered, so reveal is on when the level begins.
            Assert.All(loot, v => Assert.True(v.discovered));
            // The toggle's label reads "Enabled", and pressing it switches reveal off.
            game.Press("Enabled");
            Assert.All(loot, v => Assert.False(v.discovered));
            Assert.Contains("[reveal] off", game.Log());
            game.Press("Disabled", 1);
            Assert.All(loot, v => Assert.True(v.discovered));
            // FindObjectsOfTypeAll also finds inactive MapValuable markers. Each valuable must be
            // the target of one of them, so it is back on the map.
            var marked = Resources.FindObjectsOfTypeAll<MapValuable>().Select(m => m.target).ToList();
            Assert.All(loot, v => Assert.Contains(v, marked));
            game.Close();
        }

        [Fact]
        public void NextMap_ChangeNowGoesToThePickedMap_ANextOnlyPickIsUsedOnce()
        {
            InLevel("Map");
            game.Press("Archive", 1);
            // Change Now must load Archive at once; Settle waits for the load before the name is
            // checked.
            game.Press("Change Now", times: 2);
            game.Settle();
            Assert.Equal("Level - Archive", RunManager.instance.levelCurrent.name);
            game.Open("Level", "Map");
            // A Foundry pick without Keep Choice applies to the next level only.
            game.Press("Foundry", 1);
            game.Close();
            game.FreshLevel();
            Assert.Equal("Level - Foundry", RunManager.instance.levelCurrent.name);
            Assert.Contains("next level uses the picked map Foundry", game.Log());
            game.FreshLevel();
            // The level after that logs no picked map, so the pick was used once.
            Assert.DoesNotContain("picked map", game.Log());
        }

        [Fact]
        public void LevelSelect_LaunchesARandomShopAndTheArena()
        {
            InLevel("Map");
            game.Press("Random Shop");
            game.Settle();
            // The world dump shows the shop in its Main state once the random shop has loaded.
            Assert.Contains("shop, state Main", game.World());
            game.Open("Level", "Map");
            // The second "Arena" is the launch button. levelArena is a collection, and the current
            // level must be in it.
            game.Press("Arena", 2);
            game.Settle();
            Assert.Contains(RunManager.instance.levelCurrent, RunManager.instance.levelArena);
            game.Close();
        }

        [Fact]
        public void UpgradesOnMap_ScatterNowPlacesUpgradePickups()
        {
            InLevel("Map");
            // Upgrades already in the level are counted first, so only the new ones are compared
            // with the log.
            int before = UnityEngine.Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None).Length;
            game.Press("Scatter Now");
            var placed = Regex.Match(game.Log(), @"Placed (\d+) upgrade");
            Assert.True(placed.Success);
            // Worked case: 3 before and "Placed 5" logged means 8 must exist now.
            Assert.Equal(before + int.Parse(placed.Groups[1].Value), UnityEngine.Object.FindObjectsByType<ItemUpgrade>(FindObjectsSortMode.None).Length);
            game.Close();
        }

        [Fact]
        public void UpgradesOnMap_WhenOnEachNewLevelGetsItsPerLevelPickupsOrARandomNumberUpToThem()
        {
            InLevel("Map", calm: true);
            // The label reads Disabled, so pressing it turns Upgrades On Map on.
            game.Press("Disabled", after: "Upgrades On Map");
            // Four "−" presses on the first slider bring the per-level count to the 2 asserted
            // below; 6, the value restored at the end, minus 4 gives 2.
            game.Press("−", 1, times: 4, after: "Upgrades On Map");
            Assert.True((bool)Setting("MapUpgrades"));
            Assert.Equal(2, (int)Setting("MapUpgradesCount"));
            game.Close();
            // With a fixed count, a new level gets exactly that many pickups.
            Assert.Equal(2, Arrive());
            game.Open("Level", "Map");
            game.Press("Random Amount");
            // The slider now reads 2, and that label is clicked so the number can be retyped as
            // 40.
            Retype("2", "Upgrades On Map", "40");
            Assert.True((bool)Setting("MapUpgradesRandom"));
            game.Close();
            // The roll is made from the same seed each run, so it is the same number each time.
            UnityEngine.Random.InitState(11);
            // With the random amount on, the number placed must fall in 0..39.
            Assert.InRange(Arrive(), 0, 39);
            // The settings are restored directly through reflection rather than by clicks.
            Put("MapUpgradesRandom", false);
            Put("MapUpgradesCount", 6);
            Put("MapUpgrades", false);
        }

        // A new level, then how many upgrade pickups the plug-in placed in it.
        int Arrive()
        {
            // This read empties the log, so the next one starts at the level change.
            game.Log();
            game.FreshLevel();
            game.Calm();
            game.Whole();
            // The pickups are placed a while after the level starts: what is logged from the change on.
            string said = game.Log();
            var placed = Regex.Match(said, @"\[upgrades on map\] (\d+) placed");
            // Pickups come some time after the level starts. Up to 60 × 10 frames are polled, and
            // the text is accumulated because each read returns only what is new.
            for (int i = 0; i < 60 && !placed.Success; i++) { game.Run("frames 10"); said += game.Log(); placed = Regex.Match(said, @"\[upgrades on map\] (\d+) placed"); }
            // If no count was ever logged, the assert fails and prints all of the collected text.
            Assert.True(placed.Success, said);
            return int.Parse(placed.Groups[1].Value);
        }

        [Fact]
        public void BoxesOnMap_ApplyNowPlacesNewBoxesAndIsRefusedWhileOff()
        {
            InLevel("Map");
            // Two "+" presses on the first Cosmetics On Map slider set the box goal to 3, which
            // the log must echo.
            game.Press("+", 1, times: 2, after: "Cosmetics On Map");
            game.Press("Apply Now");
            // [1-9] demands between one and nine new boxes.
            Assert.Matches(@"put [1-9] new on the map \(goal 3\)", game.Log());
            game.Press("−", 1, times: 2, after: "Cosmetics On Map");
            // Both sliders are brought down two steps, back to where they started.
            game.Press("−", 2, times: 2, after: "Cosmetics On Map");
            // Pressing "Enabled" turns the feature off, and Apply Now must then refuse with its
            // hint.
            game.Press("Enabled", after: "Cosmetics On Map");
            game.Press("Apply Now");
            Assert.Contains("Switch on Cosmetics On Map first.", game.Log());
            // The label now reads "Disabled", and pressing it turns the feature back on for later
            // tests.
            game.Press("Disabled", after: "Cosmetics On Map");
            game.Close();
        }

        [Fact]
        public void AutoRecharge_ChargesABatteryAwayFromTheStationUnlessItsTickIsOff()
        {
            game.Players("Bob", "Ann");
            game.FreshLevel();
            // The first drone battery found is the one used.
            var battery = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None).First(b => b.name.StartsWith("Item Drone Battery"));
            battery.transform.position = new Vector3(-3f, 0.5f, -15f);   // in the truck, away from the station
            battery.batteryLife = 20f;
            game.Run("frames 300");
            // After 300 frames in the truck away from the station, 20 must become exactly 100.
            Assert.Equal(100f, battery.batteryLife);
            game.Open("Level", "Shop/Truck");
            // Unticking Drone Battery stops its recharge, so a drained battery stays at 20.
            game.Press("Drone Battery");
            battery.batteryLife = 20f;
            game.Run("frames 300");
            Assert.Equal(20f, battery.batteryLife);
            // A second press ticks it again.
            game.Press("Drone Battery");
            game.Close();
        }

        [Fact]
        public void MachineSpeed_RunsTheCosmeticMachineFasterUntilReset()
        {
            game.Players("Bob");
            game.FreshLevel();
            game.Open("Level", "Map");
            game.Press("Random Shop");
            game.Settle();
            var machine = CosmeticShopMachine.instance;
            // stateTimer is set by hand so the passage of time can be measured directly.
            machine.stateTimer = 10f;
            game.Run("frames 60");
            // At normal speed, 60 frames take the timer from 10 to about 9.
            Assert.InRange(machine.stateTimer, 8.9f, 9.1f);
            game.Open("Level", "Shop/Truck");
            // Four "+" presses take the speed from 1.0 to 3.0, which is 0.5 a step.
            game.Press("+", 1, times: 4, after: "Cosmetic Shop Machine");
            Assert.Contains(") 3.0\n", game.Screen());
            machine.stateTimer = 10f;
            game.Run("frames 60");
            // At 3x, the same 60 frames take about 3 off: 10 − 3 = 7, within 6.8..7.2.
            Assert.InRange(machine.stateTimer, 6.8f, 7.2f);
            game.Press("Reset", after: "Cosmetic Shop Machine");
            Assert.Contains(") 1.0\n", game.Screen());
            game.Close();
        }

        // The cube the plug-in holds over a pad's button: its health is the progress bar, as the world shows it.
        [Fact]
        public void ExtractionControl_TheProgressBarFillsWithTheHaulAndReadsFullWhenOff()
        {
            InLevel("Extraction", calm: true);
            game.Press("Open Next Extraction");
            game.Run("frames 90");
            // Bar picks the world line that starts with point 1's name; its end gives the cube's
            // health.
            string Bar() => game.World().Split('\n').First(l => l.Contains(Point(1).name + ":"));
            // An empty haul reads 1/100, the lowest the bar shows.
            Assert.EndsWith(", button cube health 1/100", Bar());
            // The cheapest valuable is placed in the point, so the haul is more likely to stay
            // between empty and the goal.
            var loot = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).OrderBy(v => v.dollarValueCurrent).First();
            loot.transform.position = Point(1).transform.position + Vector3.up * 0.5f;
            game.Run("frames 10");
            // Worked case: a haul of 2500 toward a goal of 10000 gives 25. Max keeps a near-empty
            // haul at 1, matching the empty reading.
            int part = Mathf.Max(1, Mathf.RoundToInt(100f * Point(1).haulCurrent / Point(1).haulGoal));
            // The value must be strictly between 1 and 100, or the bar check would not tell filled
            // from empty or full.
            Assert.True(part > 1 && part < 100, Point(1).haulCurrent + " of " + Point(1).haulGoal);
            Assert.EndsWith(", button cube health " + part + "/100", Bar());
            Flag("Progress Bar", "PadBar", false);
            game.Run("frames 10");
            // With Progress Bar off, the cube shows full health, 100/100.
            Assert.EndsWith(", button cube health 100/100", Bar());
            Flag("Progress Bar", "PadBar", true);
            game.Close();
        }

        [Fact]
        public void LevelSelect_LaunchesTheChosenMapAndTheChosenShop()
        {
            InLevel("Map", calm: true);
            // Foundry under Level Select loads that map; the log's Loading line shows the menu did
            // it.
            game.Press("Foundry", after: "Level Select");
            game.Settle();
            Assert.Equal("Level - Foundry", RunManager.instance.levelCurrent.name);
            Assert.Contains("[menu] Loading Foundry", game.Log());
            game.Open("Level", "Map");
            game.Press("Shop", after: "Shops");
            game.Settle();
            // levelShop is a collection, and the loaded level must be one of its entries.
            Assert.Contains(RunManager.instance.levelCurrent, RunManager.instance.levelShop);
            Assert.Contains("shop, state Main", game.World());
            game.Close();
        }

        [Fact]
        public void AutoRecharge_OncePerVisitLeavesAFullBatteryUntilItHasLeftTheTruck()
        {
            game.Players("Bob", "Ann");
            game.FreshLevel();
            game.Calm();
            game.Open("Level", "Shop/Truck");
            // The flag is forced on for this test and forced off again at the end.
            Flag("Once Per Visit", "RechargeOnce", true);
            game.Close();
            var battery = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None).First(b => b.name.StartsWith("Item Drone Battery"));
            var inTruck = new Vector3(-3f, 0.5f, -15f);
            battery.transform.position = inTruck;
            battery.batteryLife = 20f;
            game.Run("frames 300");
            // The first stay in the truck charges the battery to full.
            Assert.Equal(100f, battery.batteryLife);
            battery.batteryLife = 20f;
            game.Run("frames 300");
            // A second drain during the same visit is not recharged.
            Assert.Equal(20f, battery.batteryLife);
            // Moving the battery out to point 1 for 120 frames counts as leaving the truck.
            battery.transform.position = Point(1).transform.position + Vector3.up;
            game.Run("frames 120");
            battery.transform.position = inTruck;
            game.Run("frames 300");
            // Back in the truck after leaving, it is charged again.
            Assert.Equal(100f, battery.batteryLife);
            game.Open("Level", "Shop/Truck");
            Flag("Once Per Visit", "RechargeOnce", false);
            game.Close();
        }

        // Types into a slider's value box (shown reads its value, below the text after). The
        // monsters are sent away again first: finding each box on a long page takes a while.
        void Retype(string shown, string after, string text)
        {
            game.Calm();
            // The value box is focused by clicking the number it shows below the given heading.
            game.Press(shown, after: after);
            // Six Backspace and Delete pairs clear up to six characters on each side of the caret
            // before the new text is typed.
            for (int i = 0; i < 6; i++) game.Run("key Backspace", "key Delete");
            game.Run("type " + text, "key Return", "frames 5");
        }

        static void Put(string field, object value)
        {
            var entry = System.Reflection.Assembly.Load("AllInOneHost").GetType("AllInOneHost.Opt+Run")
                .GetField(field, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            // The value must have the entry's own type, such as 2.5f for a float. Otherwise
            // reflection's SetValue throws.
            entry.GetType().GetProperty("Value").SetValue(entry, value);
        }

        [Fact]
        public void HaulTopUp_BoxesStackToTheHeightWithTheSpacingUpToMaxAndClearCosmeticsLeavesThemOut()
        {
            InLevel("Extraction", calm: true);
            game.Press("Open Next Extraction");
            // Clear first empties the cash, so the Fill below adds $0 and only boxes.
            game.Press("Clear");
            game.Press("Rare", after: "Haul Top-Up");
            // With Rare and Ultra Rare off, two rarities at 9 each would make 18, and Max Objects
            // 17 caps them at 17.
            game.Press("Ultra Rare", after: "Haul Top-Up");
            Retype("1", "Cosmetics Per Rarity", "9");
            Retype("2.5", "Height", "2");
            Retype("0.05", "Spacing", "0.3");
            Retype("200", "Max Objects", "17");
            // All four retyped values are checked at once as a tuple.
            Assert.Equal((9, 2f, 0.3f, 17), ((int)Setting("FillPerRarity"), (float)Setting("FillHeight"), (float)Setting("FillSpacing"), (int)Setting("FillMost")));
            game.Calm();
            game.Whole();
            game.Press("Fill");
            Assert.Contains("Added $0 and 17 cosmetic box(es)", game.Log());
            var at = Point(1).transform.position;
            // Only boxes within 4 units of the point are kept, as offsets from its position.
            var boxes = RoundDirector.instance.cosmeticWorldObjects.Where(b => b != null && Vector3.Distance(b.transform.position, at) < 4f).Select(b => b.transform.position - at).ToList();
            // A 4 x 4 layer 1.2 apart (0.9 + the spacing), the 17th on a second layer 0.8 higher.
            Assert.Equal(17, boxes.Count);
            // Four boxes across with 1.2 between them span 3 × 1.2 = 3.6, checked to 2 decimals.
            Assert.Equal(3.6f, boxes.Max(b => b.x) - boxes.Min(b => b.x), 2);
            // 16 boxes sit within 0.05 of the lowest box, forming the full first layer.
            Assert.Equal(16, boxes.Count(b => Mathf.Abs(b.y - boxes.Min(o => o.y)) < 0.05f));
            Assert.Equal(0.8f, boxes.Max(b => b.y) - boxes.Min(b => b.y), 2);
            // Clear Cosmetics sets the per-rarity count to 0, so the next Fill is cash only.
            game.Press("Clear Cosmetics");
            Assert.Equal(0, (int)Setting("FillPerRarity"));
            game.Press("Fill");
            Assert.Contains("Added $0 (cash only)", game.Log());
            // Cash was emptied by Clear, and the default is typed back in.
            game.Press("0", after: "Cash");
            game.Run("type 150000", "key Return", "frames 10");
            Put("FillRarities", "Common,Uncommon,Rare,UltraRare");
            Put("FillPerRarity", 1);
            Put("FillHeight", 2.5f);
            Put("FillSpacing", 0.05f);
            Put("FillMost", 200);
            game.Close();
        }

        [Fact]
        public void CrushList_NamesAMonsterUnderTheTubeOnlyWhileTheHostIsInRange()
        {
            InLevel("Extraction", calm: true);
            game.Press("Open Next Extraction");
            // The Range slider reads "anywhere" at 0, and it is set to 5.
            Retype("anywhere", "Range", "5");
            Assert.Equal(5, (int)Setting("CrushRange"));
            game.Close();
            var monster = EnemyDirector.instance.enemiesSpawned.First(e => e != null);
            // One enemy is spawned so that a known monster is there to show up on the card.
            monster.Spawn();
            var at = Point(1).transform.position;
            string Looked()
            {
                // The monster is teleported to the point four times, 10 steps apart, so it is
                // still under the tube when the screen is read.
                for (int i = 0; i < 4; i++) { monster.Enemy.EnemyTeleported(at); game.Host.Step(10); }
                return game.Screen();
            }
            // A precondition: the host must start more than 5 units away, or the first check would
            // prove nothing.
            Assert.True(Vector3.Distance(PlayerAvatar.instance.transform.position, at) > 5f);
            Assert.DoesNotContain(") MONSTER: \n", Looked());
            // Four units along x puts the host inside the range of 5 but not under the tube, so
            // only MONSTER may show.
            PlayerAvatar.instance.transform.position = at + new Vector3(4f, 0f, 0f);
            var screen = Looked();
            Assert.Contains(") MONSTER: \n", screen);
            Assert.DoesNotContain(") PLAYER: \n", screen);
            monster.Despawn();
            // The monster is despawned and the range put back to 0.
            Put("CrushRange", 0);
        }

        /// <summary>
        /// The last drawn item with the heading's text is taken.
        /// </summary>
        static Rect Heading(Game game) => game.Drawn().Last(d => d.Text == "CRUSH LIST").Rect;

        [Fact]
        public void CrushList_TheCardFollowsSizePositionAndFontAndADraggedCardGoesBackOnReset()
        {
            InLevel("Extraction", calm: true);
            var first = Heading(game);
            // The text is 14 px times the size; the card goes 0.6 px lower a step of Position.
            float size = (float)Setting("CrushText");
            // The value box shows the size to one decimal, written with a dot whatever the
            // machine's culture.
            Retype(size.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), "Text Size", "2");
            var sized = Heading(game);
            // Worked case: size 1.0 gives 14 px, and size 2 gives 28 px, so the height doubles.
            Assert.Equal(28f / Mathf.RoundToInt(size * 14f), sized.height / first.height, 1);
            Retype("75", "Position", "200");
            var placed = Heading(game);
            // 75 to 200 is 125 steps, and at 0.6 px a step that moves the card 75 px lower.
            Assert.InRange(placed.y - sized.y, 74f, 77f);
            game.Press("Verdana");
            Assert.Equal("Verdana", (string)Setting("CrushFont"));
            // Switching the font to Verdana must not move or resize the card.
            Assert.Equal(placed, Heading(game));
            // The window is moved aside by its title bar, the card dragged, the window put back.
            game.Run("drag 600 60 1400 60", "frames 3");
            // The card's center, passed through Game.Shot, is dragged down to 300, 700.
            game.Run("drag " + Game.Shot(placed.center.x) + " " + Game.Shot(placed.center.y) + " 300 700", "frames 3");
            var dragged = Heading(game);
            // The card must end below 600 on screen, with a stored CrushY above 500.
            Assert.True(dragged.y > 600f && (float)Setting("CrushY") > 500f, dragged + " " + game.Screen());
            game.Run("drag 1400 60 600 60", "frames 3");
            game.Press("Reset Position");
            // Reset Position stores -1 for CrushX, and the card returns to exactly where it was
            // before the drag.
            Assert.Equal(-1f, (float)Setting("CrushX"));
            Assert.Equal(placed, Heading(game));
            Put("CrushText", size);
            Put("CrushPosition", 75);
            Put("CrushFont", "Default");
            game.Close();
        }

        [Fact]
        public void BoxesOnMap_TheRarityWeightsDecideTheKindOfEachNewBox()
        {
            InLevel("Map", calm: true);
            Flag("Rarity Weights", "MapBoxWeights", true);
            // The three shown weights, 60, 25 and 12, are set to 0 in turn, leaving only Ultra
            // Rare with any weight.
            Retype("60", "Rarity Weights", "0");
            Retype("25", "Rarity Weights", "0");
            Retype("12", "Rarity Weights", "0");
            // Two "+" presses set the box goal to 3, as the log then shows.
            game.Press("+", 1, times: 2, after: "Cosmetics On Map");
            game.Calm();
            game.Whole();
            game.Press("Apply Now");
            Assert.Matches(@"put [1-9] new on the map \(goal 3\)", game.Log());
            var boxes = RoundDirector.instance.cosmeticWorldObjects.Where(b => b != null).ToList();
            Assert.NotEmpty(boxes);
            // Every box on the map must be Ultra Rare, not only the new ones.
            Assert.All(boxes, b => Assert.Equal(SemiFunc.Rarity.UltraRare, b.rarity));
            Put("WeightCommon", 60);
            Put("WeightUncommon", 25);
            Put("WeightRare", 12);
            Put("MapBoxWeights", false);
            // The two "+" presses changed MapBoxMin and MapBoxMax, so both go back to 1.
            Put("MapBoxMin", 1);
            Put("MapBoxMax", 1);
            game.Close();
        }

        [Fact]
        public void ShopPad_APressBuysTheItemAndClaimsTheBoxOnIt_KeepPurchasesPutsALostBuyBack()
        {
            game.Players("Bob");
            game.FreshLevel();
            game.Open("Level", "Map");
            game.Press("Random Shop");
            game.Settle();
            game.Open("Level", "Shop/Truck");
            Flag("Claim Cosmetic Boxes In Shop", "ShopBoxes", true);
            Flag("Keep One-Time-Use Purchases (Defib, Mines & Others)", "KeepPurchases", true);
            game.Close();
            game.Log();
            // An item and a box carried onto the pad, the host next to its button with money to pay.
            var pad = Point(1).transform.position;
            // Any shop item whose name contains Grenade is used. Its item name is the key for the
            // purchase count.
            var ware = UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).First(i => i.shopItem && i.name.Contains("Grenade"));
            string name = ware.item.name;
            ware.transform.position = pad + Vector3.up * 0.3f;
            var setup = ValuableDirector.instance.cosmeticWorldObjectSetups.First(b => b.rarity == SemiFunc.Rarity.Rare);
            // A Rare box is spawned as a room object on the pad, 0.8 to the side of the item.
            Photon.Pun.PhotonNetwork.InstantiateRoomObject(setup.prefab.resourcePath, pad + new Vector3(-0.8f, 0.5f, 0f), Quaternion.identity);
            SemiFunc.StatSetRunCurrency(500);
            // Tokens equal to 2 are counted before, so the claim can be checked as exactly one
            // more.
            int rare = MetaManager.instance.cosmeticTokens.Count(t => t == 2);
            // The host stands 4.5 along x from the pad, within reach of its button, and G is the
            // press.
            PlayerAvatar.instance.transform.position = pad + new Vector3(4.5f, 0f, 0f);
            game.Run("frames 5", "key G", "frames 240");
            var said = game.Log();
            Assert.True(said.Contains("[shop boxes] a Rare box was claimed in the shop"), said + game.World());
            Assert.True(StatsManager.instance.itemsPurchased.TryGetValue(name, out int bought) && bought == 1, said + game.World());
            // The run's money drops by the item's value from the 500 set above.
            Assert.Equal(500 - ware.value, SemiFunc.StatGetRunCurrency());
            // Something other than using it lowers the bought count (another mod, say).
            StatsManager.instance.itemsPurchased[name] = 0;
            game.FreshLevel();
            // On the next level, Keep Purchases finds 0 where one bought item was unused, puts it
            // back, and logs it.
            Assert.Contains("[keep purchases] '" + name + "': the game had 0, bought and unused 1, put back", game.Log());
            Assert.Equal(rare + 1, MetaManager.instance.cosmeticTokens.Count(t => t == 2));   // one token for the box, the shop's end pays none
            Put("ShopBoxes", false);
            Put("KeepPurchases", false);
        }

        [Fact]
        public void ShopRevive_BringsBackAPlayerWhoDiedInTheShopAfterTheDelay()
        {
            game.Players("Bob", "Ann");
            game.FreshLevel();
            game.Open("Level", "Map");
            game.Press("Random Shop");
            game.Settle();
            game.Close();
            var bob = GameDirector.instance.PlayerList.First(p => p.playerName == "Bob");
            // 1000 damage kills Bob outright, which the world dump confirms after 30 frames.
            bob.playerHealth.Hurt(1000, false, -1);
            game.Run("frames 30");
            Assert.Contains("Bob: dead", game.World());
            // The revive comes after a delay, so 800 frames pass before both the log and the world
            // must show Bob alive.
            game.Run("frames 800");
            Assert.Contains("[shop revive] Bob was dead", game.Log());
            Assert.Contains("Bob: alive", game.World());
        }
    }
}
