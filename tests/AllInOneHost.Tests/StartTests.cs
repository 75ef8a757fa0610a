/*
 * Checks the mod's start-up against the shared game fixture: the boot log's hook counts, that
 * every tab and sub-tab draws, that a joined player shows up in a freshly built level, and that
 * the settings file exists. The "game" collection hands every test the one Game instance, so state
 * carries over between tests, and tests in that collection do not run in parallel.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AllInOneHost.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        readonly Game game;
        public StartTests(Game game) => this.game = game;

        [Fact]
        public void EveryPartStartsAndEveryHookIsPlaced()
        {
            // The placed count must exceed 100 and the missing count must read exactly 0; the
            // whole boot log becomes the failure message when the ready line is absent.
            var ready = Regex.Match(game.BootLog, @"ready: (\d+) hooks placed, (\d+) missing");
            Assert.True(ready.Success, game.BootLog);
            Assert.True(int.Parse(ready.Groups[1].Value) > 100);
            Assert.Equal("0", ready.Groups[2].Value);
            Assert.DoesNotContain("could not start", game.BootLog);
        }

        [Fact]
        public void EveryTabAndSubTabDraws()
        {
            game.Log();
            foreach (var tab in new[] { "Me", "Home", "Players", "Spawn", "Level", "Valuables", "Carts", "Lobby", "Settings" })
                Assert.Contains(") " + tab + "\n", game.Open(tab));
            var subs = new[] { ("Players", "Overview"), ("Players", "Sharing Upgrades"), ("Players", "Rules / Auto Revive"),
                ("Players", "Carry Player On Back"), ("Players", "Mod List"), ("Level", "Run"), ("Level", "Extraction"),
                ("Level", "Enemies"), ("Level", "Map"), ("Level", "Shop/Truck"), ("Settings", "Interface"), ("Settings", "Mods"), ("Settings", "All Settings") };
            foreach (var (tab, sub) in subs)
                Assert.Contains(") " + sub + "\n", game.Open(tab, sub));
            Assert.DoesNotContain("[Error", game.Log());
            game.Close();
        }

        [Fact]
        public void AJoinedPlayerIsListedAndALevelIsBuilt()
        {
            game.Players("Bob");
            Assert.Contains("Bob", game.Open("Players"));
            game.Close();
            game.FreshLevel();
            string world = game.World();
            Assert.Contains("Bob", world);
            // Each count must begin with a digit from 1 to 9, so a level holding zero of anything
            // fails.
            Assert.Matches(@"Enemies: [1-9]", world);
            Assert.Matches(@"Valuables: [1-9]", world);
            Assert.Matches(@"Carts: [1-9]", world);
            Assert.Matches(@"Extraction points: [1-9]", world);
        }

        [Fact]
        public void TheSettingsFileIsWrittenUnderTheGameFolder()
        {
            string cfg = Path.Combine(game.Dir, "BepInEx", "config", "AllInOneHost.cfg");
            Assert.True(File.Exists(cfg));
            Assert.Contains("[Interface]", File.ReadAllText(cfg));
        }
    }
}
