using System.Text.RegularExpressions;
using Xunit;

namespace AllInOneHost.Tests
{
    [Collection("game")]
    public sealed class BootTests
    {
        readonly Game game;
        public BootTests(Game game) => this.game = game;

        [Fact]
        public void EveryPartStartsAndEveryHookIsPlaced()
        {
            var ready = Regex.Match(game.BootLog, @"ready: (\d+) hooks placed, (\d+) missing");
            Assert.True(ready.Success, game.BootLog);
            Assert.True(int.Parse(ready.Groups[1].Value) > 100);
            Assert.Equal("0", ready.Groups[2].Value);
            Assert.DoesNotContain("could not start", game.BootLog);
        }
    }
}
