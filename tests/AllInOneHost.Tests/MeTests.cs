/*
 * Drives the host's Me page through the shared Game fixture: each test clicks its buttons, runs
 * frames, then checks the game objects directly and the lines the host writes about itself in the
 * world text, the log and the settings file. Helpers put the host in a level with Bob and Ann,
 * alive and whole, and find or press rows by their labels. Every test runs against the same game,
 * one after another, so each turns its toggles back off and puts back the values it changed,
 * leaving the page as it found it for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    // The Me page: your own powers, moves, upgrades, looks, slots, camera, microphone, tokens and overlay.
    [Collection("game")]
    public sealed class MeTests
    {
        /// <summary>
        /// Shared by every test in the "game" collection. xUnit hands it to the constructor and
        /// runs these tests one at a time, so whatever one test leaves behind reaches the next.
        /// </summary>
        readonly Game game;
        public MeTests(Game game) => this.game = game;

        // Clicks the button (text what) on the row whose label reads label.
        void PressBeside(string label, string what, int times = 1)
        {
            // The row's rectangle. Only its vertical centre is used, to match the button on the
            // same line.
            var row = game.Find(label);
            // Takes the first drawn element whose trimmed text is exactly what and whose centre
            // lies within 8 units of the row's centre height; First throws when there is none. The
            // minus buttons are matched with the typographic minus sign, so a hyphen finds
            // nothing.
            var button = game.Host.Drawn.First(d => d.Text.Trim() == what && Mathf.Abs(d.Rect.center.y - row.center.y) < 8f).Rect;
            // Each press is a click at the button's centre followed by 3 frames, so every press
            // takes effect before the next one.
            for (int t = 0; t < times; t++) game.Run("click " + button.center.x + " " + button.center.y, "frames 3");
        }

        void InLevel()
        {
            game.Players("Bob", "Ann");
            game.FreshLevel();
            game.Whole();
            game.Open("Me");
            // Start alive and whole, whatever the test before left.
            if (Host.deadSet) game.Press("Revive");
            // The health check comes after any revive, so a host brought back below full health is
            // healed too.
            if (Host.playerHealth.health < Host.playerHealth.maxHealth) game.Press("Heal");
            game.Log();
        }

        // The host's own lines in the world text: name, health, place, state; upgrades; inventory.
        string Me()
        {
            var lines = game.World().Split('\n');
            // If no line matches, FindIndex gives -1 and Skip(-1) skips nothing, so the first
            // three lines of the world text come back instead.
            int at = Array.FindIndex(lines, l => l.Contains("Host (you)"));
            return string.Join("\n", lines.Skip(at).Take(3));
        }

        /// <summary>
        /// Read afresh on every access, so after a new level the current avatar is used.
        /// </summary>
        static PlayerAvatar Host => PlayerAvatar.instance;

        // Pulls the monsters to the host again and again until the host is dead.
        // A blow from nowhere (the game's own damage call), dealt again while a grace time after a revive stops it.
        void Hit(int damage)
        {
            int before = Host.playerHealth.health;
            // Stops at the first change of health or at death, trying at most 100 times with 5
            // frames between; a blow the game ignores leaves health as it was and is simply dealt
            // again. If all 100 fail, the method returns quietly and the caller's own checks
            // report it.
            for (int i = 0; i < 100 && Host.playerHealth.health == before && !Host.deadSet; i++) { Host.playerHealth.Hurt(damage, false); game.Run("frames 5"); }
        }

        void UntilDead()
        {
            game.Calm();
            // 999 is far above the full 100 health the other tests assert, so the first blow that
            // lands kills.
            Hit(999);
            Assert.True(Host.deadSet, "the host did not die:\n" + Me());
            game.Run("frames 150");   // the death settles (what is dropped falls then)
        }

        // Monsters beside the host, away from the truck where Bob and Ann stand.
        void EnemiesToMeAtTheExtraction()
        {
            // The host goes to an extraction point first, then the Home page brings the monsters
            // there; the page is left on Home.
            game.Open("Me");
            game.Press("Teleport To Extraction");
            game.Open("Home");
            game.Run("click \"Teleport Enemies To Me\"", "frames 3");
        }

        // ---- powers ----------------------------------------------------------------------------

        [Fact]
        public void GodMode_MonstersBesideYouTakeNoHealth()
        {
            InLevel();
            // The same press turns God Mode on here and off again below; the world text carries
            // "god mode" only while it is on.
            game.Press("God Mode", x: 700f);
            game.Open("Home");
            // 300 frames give the monsters time to attack; full health after them shows that no
            // blow counted.
            game.Run("click \"Teleport Enemies To Me\"", "frames 300");
            Assert.Contains("alive, health 100/100", Me());
            Assert.Contains("god mode", Me());
            game.Open("Me");
            game.Press("God Mode", x: 700f);
            Assert.DoesNotContain("god mode", Me());
            game.Close();
        }

        [Fact]
        public void InfiniteEnergy_SprintingKeepsTheBarFull()
        {
            InLevel();
            game.Press("Infinite Energy", x: 700f);
            game.Close();
            // Off to the left, clear of the cart in front of his seat.
            game.Run("down LeftShift", "down A", "frames 200", "up A", "up LeftShift");
            // A full 40 of 40 after 200 frames of sprinting, with x below −12 showing the sprint
            // really moved him.
            Assert.Contains("energy 40/40", Me());
            Assert.True(Host.transform.position.x < -12f, "did not sprint: " + Host.transform.position);
            game.Open("Me");
            game.Press("Infinite Energy", x: 700f);
            game.Close();
            game.Run("down LeftShift", "down A", "frames 200", "up A", "up LeftShift");
            // The same run with the power off: energy must now have dropped below the full 40.
            Assert.True(PlayerController.instance.EnergyCurrent < 40f);
        }

        [Fact]
        public void NoAggroEnemies_MonstersPassYouOver()
        {
            InLevel();
            game.Press("No Aggro Enemies", x: 700f);
            // The toggle is confirmed in the log, naming the host.
            Assert.Contains("No Aggro Enemies on for the host", game.Log());
            game.Open("Home");
            game.Run("click \"Teleport Enemies To Me\"", "frames 300");
            Assert.Contains("alive, health 100/100", Me());
            // After 300 frames beside the monsters, no line of the world text may show one chasing
            // the host.
            Assert.DoesNotContain("chasing Host", game.World());
            game.Open("Me");
            game.Press("No Aggro Enemies", x: 700f);
            Assert.Contains("No Aggro Enemies off for the host", game.Log());
            game.Close();
        }

        [Fact]
        public void NoOvercharge_AHeldMonsterStaysInTheBeamUntilItIsOff()
        {
            InLevel();
            // God Mode keeps the monsters at the extraction point from killing the host while he
            // holds one.
            game.Press("God Mode", x: 700f);
            game.Press("No Overcharge", x: 700f);
            EnemiesToMeAtTheExtraction();
            game.Close();
            // G grabs; after 400 frames the beam must still hold a body, and the log must credit
            // No Overcharge.
            game.Run("key G", "frames 400");
            Assert.Contains("holding Rigidbody", Me());
            Assert.Contains("No Overcharge kept your grab beam calm", game.Log());
            game.Open("Me");
            game.Press("No Overcharge", x: 700f);
            game.Close();
            // With the power off, the same hold must end within another 400 frames.
            game.Run("frames 400");
            Assert.DoesNotContain("holding", Me());
            game.Open("Me");
            game.Press("God Mode", x: 700f);
            game.Close();
        }

        // Takes the grenade from beside the truck and sets it off in the hands: its blast throws
        // everyone near it to the ground for a moment.
        void GrenadeInHand()
        {
            game.Press("Teleport To Truck");
            game.Close();
            // Back, a little to the right, then G grabs the grenade; the moves rely on where
            // Teleport To Truck puts the host.
            game.Run("down S", "frames 50", "up S", "down D", "frames 24", "up D", "key G", "frames 3");
            Assert.Contains("holding Item Grenade", Me());
            // E sets it off, and the frames after let the blast come while it is still held.
            game.Run("key E", "frames 182");
        }

        [Fact]
        public void NoKnockdown_ABlastLeavesYouStanding()
        {
            InLevel();
            game.Press("God Mode", x: 700f);
            game.Press("No Knockdown", x: 700f);
            GrenadeInHand();
            // Ten checks 3 frames apart right after the blast: the host must not tumble at any of
            // them.
            for (int i = 0; i < 10; i++) { game.Run("frames 3"); Assert.False(Host.isTumbling); }
            Assert.Contains("No Knockdown kept them standing", game.Log());
            // A fresh level before the second grenade, which again comes from beside the truck.
            game.FreshLevel();
            game.Open("Me");
            game.Press("No Knockdown", x: 700f);
            GrenadeInHand();
            bool fell = false;
            // The loop stops at the first tumble; one is enough to show the blast knocks him down
            // without the power.
            for (int i = 0; i < 10 && !fell; i++) { game.Run("frames 3"); fell = Host.isTumbling; }
            Assert.True(fell, "without No Knockdown the blast did not knock the host over");
            game.Open("Me");
            game.Press("God Mode", x: 700f);
            game.Close();
        }

        [Fact]
        public void OneShotEnemies_OneShotKillsAMonster()
        {
            InLevel();
            game.Press("One-Shot Enemies", x: 700f);
            game.Press("God Mode", x: 700f);
            game.Press("Teleport To Truck");
            game.Close();
            // A step aside past Ann, then back to the gun.
            game.Run("down D", "frames 10", "up D", "down S", "frames 50", "up S", "key G", "frames 3");
            Assert.Contains("holding Item Gun", Me());
            game.Open("Home");
            game.Run("click \"Teleport Enemies To Me\"", "frames 3");   // a monster in range
            game.Close();
            // The grabbed object is the gun, and the target is the nearest monster within 25 units
            // of it.
            var gun = Host.physGrabber.grabbedPhysGrabObject;
            var target = ItemUse.NearestEnemy(gun.transform.position, 25f);
            Assert.NotNull(target);
            target.Enemy.Health.health = target.Enemy.Health.healthCurrent = 500;   // far more than one bullet takes
            // One shot with E and 10 frames must kill it.
            game.Run("key E", "frames 10");
            Assert.True(target.Enemy.Health.dead);
            // G again lets go of the gun.
            game.Run("key G", "frames 3");
            game.Open("Me");
            game.Press("One-Shot Enemies", x: 700f);
            game.Press("God Mode", x: 700f);
            game.Close();
        }

        [Fact]
        public void FlyAtItsSpeed_NoclipGoesThroughTheFloor_OnlyAFallWithoutThemIsRescued()
        {
            InLevel();
            game.Press("Fly");
            PressBeside("Fly", "+", 2);    // 10.0 -> 11.0
            game.Close();
            // Space held for 60 frames climbs; at speed 11 the height must land between 9.5 and
            // 12.5.
            game.Run("down Space", "frames 60", "up Space");
            Assert.InRange(Host.transform.position.y, 9.5f, 12.5f);
            // Control held for 200 frames brings him down, and without noclip the floor stops him
            // within 0.05 of zero.
            game.Run("down LeftControl", "frames 200", "up LeftControl");
            Assert.InRange(Host.transform.position.y, -0.05f, 0.05f);
            game.Open("Me");
            game.Press("Noclip", x: 700f);
            game.Close();
            // Well below the floor on purpose: the fall rescue leaves him there.
            game.Run("down LeftControl", "frames 150", "up LeftControl", "frames 30");
            // With noclip, a shorter descent must still pass below −22.
            Assert.True(Host.transform.position.y < -22f, "noclip stopped at " + Host.transform.position);
            game.Open("Me");
            game.Press("Noclip", x: 700f);
            // Two minus presses put the speed back at 10.0 before Fly is turned off.
            PressBeside("Fly", "−", 2);
            game.Press("Fly");
            game.Close();
            // Without them he falls on, out of the level, and is put back on the floor.
            game.Run("frames 60");
            // After 60 frames of falling, the rescue must have put him back between −0.5 and 1,
            // and the log must say so.
            Assert.InRange(Host.transform.position.y, -0.5f, 1f);
            Assert.Contains("Host fell out of the level: put back", game.Log());
        }

        // ---- your own body --------------------------------------------------------------------

        [Fact]
        public void HealAndRevive_Yourself_ReviveWhileAliveIsRefused()
        {
            InLevel();
            game.Press("Revive");
            // While the host is alive, Revive is refused with this message on the screen.
            Assert.Contains("Failed: not possible right now", game.Screen());
            game.Calm();
            // A blow of 40 lowers health; Heal must bring it back to the full 100.
            Hit(40);
            game.Press("Heal");
            Assert.Contains("health 100/100", Me());
            UntilDead();
            game.Open("Me");
            game.Press("Revive");
            Assert.Contains("Host (you): alive", Me());
            Assert.Contains("revived themselves", game.Log());
            game.Close();
        }

        [Fact]
        public void TeleportToExtractionAndToTruck()
        {
            InLevel();
            game.Press("Teleport To Extraction");
            var pads = RoundDirector.instance.extractionPointList.Select(p => p.transform.position).ToList();
            // Any extraction point within 6 units counts, since the list can hold several.
            Assert.Contains(pads, p => Vector3.Distance(p, Host.transform.position) < 6f);
            game.Press("Teleport To Truck");
            // The truck teleport must land within 3 units of the truck's safety spawn point.
            Assert.True(Vector3.Distance(TruckSafetySpawnPoint.instance.transform.position, Host.transform.position) < 3f);
            Assert.Contains("Teleported to the truck", game.Log());
            game.Close();
        }

        [Fact]
        public void GiveYourselfUpgrades_ButtonsTypedNumberAndReset_TextThatIsNoNumberIsNotTaken()
        {
            InLevel();
            game.Press("All Upgrades +5");
            // +5 to every upgrade shows as Health 5.
            Assert.Contains("Health 5,", Me());
            game.Press("5", x: null, after: "All Upgrades +20");   // the number box
            // The box holds 5; Backspace and 3 make it 3, and Add gives 5 + 3 = 8.
            game.Run("key Backspace", "type 3", "frames 3");
            game.Press("Add");
            Assert.Contains("Health 8,", Me());
            game.Press("3", after: "All Upgrades +20");
            // Now the box holds x, which is no number: Add still adds the last number taken, 3, so
            // Health goes from 8 to 11.
            game.Run("key Backspace", "type x", "frames 3");
            game.Press("Add");
            Assert.Contains("Health 11,", Me());
            // Reset clears every upgrade at once.
            game.Press("Reset");
            Assert.Contains("upgrades: none", Me());
            game.Close();
        }

        [Fact]
        public void PersonalCap_SettingsAreSavedAndThePerUpgradeRowsShow()
        {
            InLevel();
            // The cap's button shows its current state, so pressing Disabled turns it on.
            game.Press("Disabled", x: 700f, after: "Personal Upgrades Cap");
            PressBeside("Max Level", "+", 3);
            // The per-upgrade rows must be on the page once the cap is on.
            game.Find("Per upgrade");
            string cfg = Config();
            Assert.Contains("Personal Cap = true", cfg);
            Assert.Contains("Personal Cap Max Level = 3", cfg);
            // The max level goes back down by 3 and the cap is turned off, so the next test meets
            // the settings as they were.
            PressBeside("Max Level", "−", 3);
            game.Press("Enabled", x: 700f, after: "Personal Upgrades Cap");
            Assert.True(Config().Contains("Personal Cap = false"), game.Screen());
            game.Close();
        }

        // The settings file, written half a second after a change.
        string Config()
        {
            // 45 frames are waited first, so the delayed write has happened before the file is
            // read.
            game.Run("frames 45");
            // The file read is whichever .cfg under BepInEx/config mentions Personal Cap; First
            // throws if none does.
            var file = Directory.GetFiles(Path.Combine(game.Dir, "BepInEx", "config"), "*.cfg").First(f => File.ReadAllText(f).Contains("Personal Cap"));
            return File.ReadAllText(file);
        }

        [Fact]
        public void ExtraSlots_TheCountTakesEffectOnTheNextLevel()
        {
            InLevel();
            // The count applies only from the next level, so one is loaded before it is checked.
            PressBeside("Extra Slots", "+");
            game.FreshLevel();
            Assert.Contains("2 extra slot(s) added", game.Log());
            // Five non-null slots after one press, and back to four after the minus press.
            Assert.Equal(5, Inventory.instance.inventorySpots.Count(s => s != null));
            game.Open("Me");
            PressBeside("Extra Slots", "−");
            game.FreshLevel();
            Assert.Equal(4, Inventory.instance.inventorySpots.Count(s => s != null));
        }

        // Puts the drone battery (next to the host at the start of a level) in slot 1.
        void BatteryInSlot()
        {
            game.Close();
            // G picks up the battery, and the 1 key stores it in slot 1.
            game.Run("key G", "frames 3", "key Alpha1", "frames 5");
            Assert.Contains("inventory: 1: Item Drone Battery", Me());
        }

        [Fact]
        public void KeepInventory_TheSlotsSurviveDeathAndRevive_OffTheyAreDropped()
        {
            InLevel();
            // Keep Inventory is on at the start here, so the slot survives both the death and the
            // revive.
            BatteryInSlot();
            UntilDead();
            Assert.Contains("inventory: 1: Item Drone Battery", Me());
            game.Open("Me");
            game.Press("Revive");
            Assert.Contains("inventory: 1: Item Drone Battery", Me());

            // A fresh level and a whole team before the second half.
            game.FreshLevel();
            game.Whole();
            game.Calm();   // Bob and Ann live: with everybody dead the level would end
            game.Open("Me");
            // This press turns it off, as the settings file must confirm.
            game.Press("Keep Inventory", x: 700f);
            Assert.Contains("Keep Inventory = false", Config());
            BatteryInSlot();
            UntilDead();
            // With it off, the slots are empty after the death; on failure the log is shown.
            Assert.True(Me().Contains("inventory: empty"), game.Log());
            game.Open("Me");
            // Turned back on for the tests after.
            game.Press("Keep Inventory", x: 700f);
            game.Close();
        }

        [Fact]
        public void SlotViewer_OpenShowsEveryPlayersSlots_CloseHidesThem()
        {
            InLevel();
            game.Press("Slot Viewer", x: 700f);
            if (game.Screen().Contains("Slot Viewer  (")) game.Press("Close Slot Viewer");   // its key may have opened it before
            game.Press("Open Slot Viewer");
            string screen = game.Screen();
            Assert.Contains("Slot Viewer  (", screen);
            // Bob must have his own section, and a slot 4 must read empty.
            Assert.Contains(") Bob\n", screen);
            Assert.Contains("[4] empty", screen);
            game.Press("Close Slot Viewer");
            Assert.DoesNotContain("Slot Viewer  (", game.Screen());
            game.Press("Slot Viewer", x: 700f);
            game.Close();
        }

        // ---- looks ----------------------------------------------------------------------------

        [Fact]
        public void EyeColourAndEyeCycle()
        {
            InLevel();
            game.Press("Red");
            game.Run("frames 20");
            // After 20 frames the world text shows red eyes; on failure the host lines, screen and
            // log are printed.
            Assert.True(Me().Contains("eyes Red"), Me() + "\n" + game.Screen() + game.Log());
            game.Press("Red/Green");
            var seen = new HashSet<string>();
            // Takes 20 samples of the eye override, 20 frames apart; the cycle passes if Green is
            // among them.
            for (int i = 0; i < 20; i++) { game.Run("frames 20"); seen.Add(Host.playerHealth.eyeOverride.ToString()); }
            Assert.Contains("Green", seen);
            // A second press stops the cycle, and None clears the colour so no eyes entry is left.
            game.Press("Red/Green");
            game.Press("None");
            game.Run("frames 30");
            Assert.DoesNotContain("eyes", Me());
            game.Close();
        }

        [Fact]
        public void OwnWings_PinkThenBlueThenOff()
        {
            InLevel();
            game.Press("No Aggro Enemies", x: 700f);   // no blows that knock the host over meanwhile
            // Pink's toggle must show "wings out (pink)" after 120 frames.
            game.Press("Wings Pink", x: 700f);
            game.Run("frames 120");
            Assert.Contains("wings out (pink)", Me());
            game.Press("Wings Blue", x: 700f);
            game.Run("frames 120");
            // Blue shows plain "wings out," with no colour note.
            Assert.Contains("wings out,", Me());
            game.Press("Wings Blue", x: 700f);
            // Pressing Blue again takes the wings away; 300 frames let them go before the check.
            game.Run("frames 300");
            Assert.DoesNotContain("wings out", Me());
            game.Press("No Aggro Enemies", x: 700f);
            game.Close();
        }

        // ---- camera -----------------------------------------------------------------------------

        [Fact]
        public void ThirdPerson_TheCameraSitsBehindYouAtTheSetDistance()
        {
            InLevel();
            game.Press("No Aggro Enemies", x: 700f);   // no monster fells the host meanwhile (a dead host has no camera of his own)
            // The Third Person button shows its current state, so pressing Disabled turns it on.
            game.Press("Disabled", x: 700f, after: "Third Person");
            game.Close();
            game.Run("frames 10");
            var cam = Camera.main.transform.position;
            // The eyes are taken as 1.5 units above the host's position.
            var eyes = Host.transform.position + Vector3.up * 1.5f;
            Assert.True(Vector3.Distance(cam, eyes) > 2f, "camera at " + cam + ", eyes at " + eyes);
            // A dot product below −2 with the host's forward direction means the camera is more
            // than 2 units behind him, not just far away.
            Assert.True(Vector3.Dot(cam - eyes, Host.transform.forward) < -2f, "camera not behind: " + cam);
            game.Open("Me");
            PressBeside("Distance", "+", 5);    // 3.2 -> 3.7
            game.Close();
            game.Run("frames 10");
            var eyesNow = Host.transform.position + Vector3.up * 1.5f;
            // The longer distance must exceed the first one by more than 0.3.
            Assert.True(Vector3.Distance(Camera.main.transform.position, eyesNow) > Vector3.Distance(cam, eyes) + 0.3f,
                "distance " + Vector3.Distance(Camera.main.transform.position, eyesNow) + " after " + Vector3.Distance(cam, eyes) + "; " + Me());
            game.Open("Me");
            PressBeside("Distance", "−", 5);
            game.Press("NONE", after: "Offset");          // its key: the picker waits for one
            // F7 becomes the key. Once the page is closed, F7 switches to first person (camera
            // within 0.5 of the eyes), and a second press puts the camera behind him again.
            game.Run("key F7", "frames 3");
            game.Close();
            game.Run("key F7", "frames 10");
            Assert.True(Vector3.Distance(Camera.main.transform.position, Host.transform.position + Vector3.up * 1.5f) < 0.5f, "still behind: " + Camera.main.transform.position);
            game.Run("key F7", "frames 10");
            Assert.True(Vector3.Distance(Camera.main.transform.position, Host.transform.position + Vector3.up * 1.5f) > 2f);
            game.Open("Me");
            // Pressing the key's button and then Escape clears the binding.
            game.Press("F7", after: "Offset");
            game.Run("key Escape", "frames 3");
            // Enabled turns third person off, and the camera must end at the eyes.
            game.Press("Enabled", x: 700f, after: "Third Person");
            game.Press("No Aggro Enemies", x: 700f);
            game.Close();
            game.Run("frames 10");
            Assert.True(Vector3.Distance(Camera.main.transform.position, Host.transform.position + Vector3.up * 1.5f) < 0.5f);
        }

        // ---- microphone -------------------------------------------------------------------------

        // A 4 s microphone file: steady hiss, and a tone (the voice) in every other half second.
        static string MicFile()
        {
            // The same temp path on every run, so the file is overwritten.
            string path = Path.Combine(Path.GetTempPath(), "aio-me-mic.wav");
            // 48000 samples a second for 4 seconds gives 192000 mono samples.
            const int rate = 48000, n = rate * 4;
            // A fixed seed makes the hiss the same on every run.
            var rnd = new System.Random(1);
            using var w = new BinaryWriter(File.Create(path));
            // A standard PCM WAVE header: the RIFF size is 36 plus the data bytes, and the fmt
            // chunk is 16 bytes long.
            w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVEfmt "u8.ToArray());
            // PCM format 1, one channel, the sample rate, rate × 2 bytes a second, a 2-byte block
            // and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            // The data chunk holds n samples of 2 bytes each.
            w.Write("data"u8.ToArray()); w.Write(n * 2);
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / rate, hiss = (rnd.NextDouble() * 2 - 1) * 0.08;
                // The tone sounds where the count of whole half seconds is even: at t = 0.2 it is
                // 0 and the tone plays, at t = 0.7 it is 1 and only hiss remains.
                double voice = (int)(t * 2) % 2 == 0 ? 0.3 * Math.Sin(2 * Math.PI * 220 * t) : 0;
                // Hiss of at most 0.08 plus a 0.3 tone never passes 1, so the clamp is only a
                // guard; the sum is scaled to a 16-bit sample.
                w.Write((short)(Math.Clamp(hiss + voice, -1, 1) * 32767));
            }
            return path;
        }

        // The microphone's summed level before and after the voice's processors over about 2 s.
        (float In, float Out) Levels(Photon.Voice.Unity.Recorder mic)
        {
            float a = 0f, b = 0f;
            // Adds 120 single-frame readings of the level going in and coming out; the sums are
            // only compared with each other, as ratios.
            for (int i = 0; i < 120; i++) { game.Run("frames 1"); a += mic.LevelIn; b += mic.LevelOut; }
            return (a, b);
        }

        [Fact]
        public void NoiseFilter_OnTheMicrophoneFile_MetersStrengthAndMicTest()
        {
            InLevel();
            // The recorder that is already recording is taken as the host's microphone.
            var mic = UnityEngine.Object.FindObjectsByType<Photon.Voice.Unity.Recorder>(FindObjectsSortMode.None).First(r => r.IsRecording);
            Photon.Voice.Unity.Recorder.MicrophoneFile = MicFile();   // as the start program is given one
            try
            {
                // Restarting makes the recorder pick up the file.
                mic.RestartRecording();
                var on = Levels(mic);
                // With the filter on, the output sum must be at least 10% below the input.
                Assert.True(on.Out < on.In * 0.9f, "filter on: in " + on.In + ", out " + on.Out);
                // The page must report a positive whole number of dB taken out.
                game.Find(t => Regex.IsMatch(t, @"^Noise taken out: [1-9]\d* dB"), "Noise taken out: N dB");

                PressBeside("Strength", "−", 85);    // 85 -> 0: nothing taken out
                var none = Levels(mic);
                // At strength 0, both sums must agree within 2%.
                Assert.True(Mathf.Abs(none.Out - none.In) < none.In * 0.02f, "strength 0: in " + none.In + ", out " + none.Out);
                PressBeside("Strength", "+", 85);

                game.Press("Mic Test", x: 700f);
                game.Run("frames 30");
                // The mic test plays through an AudioSource whose clip has this name.
                var echo = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).FirstOrDefault(a => a.clip != null && a.clip.name == "All In One Host mic test");
                Assert.True(echo != null && echo.isPlaying, "the filtered microphone does not play back");
                game.Press("Mic Test", x: 700f);
                game.Run("frames 10");
                Assert.False(echo.isPlaying);

                // Enabled turns suppression off, and input and output must again agree within 2%;
                // Disabled turns it back on.
                game.Press("Enabled", x: 700f, after: "Noise Suppression");
                var off = Levels(mic);
                Assert.True(Mathf.Abs(off.Out - off.In) < off.In * 0.02f, "filter off: in " + off.In + ", out " + off.Out);
                game.Press("Disabled", x: 700f, after: "Noise Suppression");
            }
            finally
            {
                // The file is cleared and the recorder restarted even when a check fails, so later
                // tests record as usual.
                Photon.Voice.Unity.Recorder.MicrophoneFile = null;
                mic.RestartRecording();
            }
            game.Close();
        }

        // ---- cosmetic tokens --------------------------------------------------------------------

        static List<int> Tokens => MetaManager.instance.cosmeticTokens;

        [Fact]
        public void OwnTokens_AddAndRemoveByRarityAndAmount_RemovingAColourYouLackIsRefused()
        {
            InLevel();
            // Token values 0 and 1 count Common and Uncommon; the counts from before are kept to
            // compare with.
            int common = Tokens.Count(t => t == 0), uncommon = Tokens.Count(t => t == 1);
            game.Press("Uncommon");
            game.Press("1", after: "Add / Remove");       // the amount box
            // The box holds 1; Backspace and 2 make the amount 2.
            game.Run("key Backspace", "type 2", "frames 3");
            game.Press("Add", after: "Add / Remove");
            Assert.True(uncommon + 2 == Tokens.Count(t => t == 1), game.Screen() + game.Log());
            Assert.Equal(common, Tokens.Count(t => t == 0));
            // Remove takes the same 2 back, leaving Common untouched.
            game.Press("Remove", after: "Add / Remove");
            Assert.Equal(uncommon, Tokens.Count(t => t == 1));
            Assert.Contains("Took 2 cosmetic token(s) away", game.Screen());
            game.Press("Rare");
            // Removing Rare while the host holds none is refused with a message.
            game.Press("Remove", after: "Add / Remove");
            Assert.Contains("You have none of that colour.", game.Screen());
            // The amount box goes back to 1 and the colour to Common, which the next test relies
            // on.
            game.Press("2", after: "Add / Remove");
            game.Run("key Backspace", "type 1", "frames 3");
            game.Press("Common");
            game.Close();
        }

        [Fact]
        public void ClaimAll_OnePressAtTheMachineSpendsTheChosenAmountAndTheMachineShowsEachCosmetic()
        {
            game.Players("Bob", "Ann");
            // The lobby, where CosmeticShopMachine.instance is read below.
            game.Lobby();
            game.Open("Me");
            if (Host.deadSet) game.Press("Revive");
            // Amount 1 and Common, left by the test before, make these two presses add two Common
            // tokens.
            game.Press("Add", after: "Add / Remove", times: 2);                  // two Common tokens
            game.Press("Uncommon");
            game.Press("Add", after: "Add / Remove", times: 3);                  // three Uncommon
            // Counts after adding, to compare with once the claim is done.
            int common = Tokens.Count(t => t == 0), uncommon = Tokens.Count(t => t == 1);
            game.Press("Claim All", x: 700f);                                    // Uncommon (Blue), 2 of it
            PressBeside("Amount per colour", "−", 3);
            game.Close();
            var machine = CosmeticShopMachine.instance.transform.position;
            // W held for 70 frames must walk him within 3 units of the machine.
            game.Run("down W", "frames 70", "up W");   // up to the machine, in front of the truck
            Assert.True(Vector3.Distance(Host.transform.position, machine) < 3f, "not at the machine: " + Host.transform.position + " / " + machine);
            game.Log();
            string log = game.Run("key E", "frames 600", "log");
            // Waits up to ten more batches of 300 frames for the done line, adding each read of
            // the log.
            for (int i = 0; i < 10 && !log.Contains("claim all done"); i++) log += game.Run("frames 300", "log");
            Assert.Contains("[tokens] claim all done", log);
            // Only the chosen colour is spent, by 2; Common is untouched and the machine is ready
            // again.
            Assert.Equal(uncommon - 2, Tokens.Count(t => t == 1));
            Assert.Equal(common, Tokens.Count(t => t == 0));
            Assert.Equal(CosmeticShopMachine.State.StateReady, CosmeticShopMachine.instance.stateCurrent);
            game.Open("Me");
            // Settings go back: the amount up by 3, Claim All off, Common chosen.
            PressBeside("Amount per colour", "+", 3);
            game.Press("Claim All", x: 700f);
            game.Press("Common");
            game.Close();
        }

        // ---- FPS overlay ------------------------------------------------------------------------

        Rect FpsBox() => game.Host.Drawn.First(d => Regex.IsMatch(d.Text, @"^\d+ FPS")).Rect;

        [Fact]
        public void FpsOverlay_OnOffSizeKeyAndResetPosition()
        {
            InLevel();
            // The box's place and size with the overlay on, used as the reference below.
            Rect home = FpsBox();
            // One press hides the overlay and a second shows it again.
            game.Press("Performance Overlay", x: 700f);
            Assert.DoesNotMatch(@"\d+ FPS", game.Screen());
            game.Press("Performance Overlay", x: 700f);
            Assert.Matches(@"\d+ FPS", game.Screen());

            PressBeside("Size", "+", 3);
            // Three size presses must grow its height by more than 3.
            Assert.True(FpsBox().height > home.height + 3f, "size: " + FpsBox() + " from " + home);
            PressBeside("Size", "−", 3);

            // Dragged from its centre to 700, 800; it must have moved down by over 200.
            game.Run("drag " + home.center.x + " " + home.center.y + " 700 800", "frames 5");
            Assert.True(FpsBox().y > home.y + 200f, "not dragged: " + FpsBox());
            game.Press("Reset Position");
            // Reset Position must bring it back within 2 of its first height.
            Assert.True(Mathf.Abs(FpsBox().y - home.y) < 2f, "not back: " + FpsBox());

            game.Press("NONE", after: "Size");           // the key picker waits for a key
            game.Run("key F8", "frames 3");
            game.Close();
            // With the page closed, F8 hides the overlay and a second press shows it.
            game.Run("key F8", "frames 3");
            Assert.DoesNotMatch(@"\d+ FPS", game.Screen());
            game.Run("key F8", "frames 3");
            Assert.Matches(@"\d+ FPS", game.Screen());
            game.Open("Me");
            game.Press("F8", after: "Size");
            game.Run("key Escape", "frames 3");      // Escape clears the key
            // The key's button must read NONE again.
            game.Find("NONE", after: "Size");
            game.Close();
        }
    }
}
