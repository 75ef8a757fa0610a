using System;
using System.IO;
using Start;
using Xunit;

namespace AllInOneHost.Tests
{
    /// <summary>
    /// The plug-in keeps static state and places its hooks once, so every test shares one game,
    /// booted the way the start program boots it.
    /// </summary>
    public sealed class Game
    {
        public readonly Host Host = new Host();
        public readonly string BootLog;

        public Game()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aio-tests-" + Guid.NewGuid().ToString("N"));
            BootLog = Host.Boot(dir);
        }

        public string Run(params string[] lines)
        {
            string output = "";
            foreach (var line in lines) output += Host.Run(line);
            return output;
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
