using System;
using System.IO;
using System.Linq;
using Start;
using Xunit;

namespace AllInOneHost.Tests
{
    /// <summary>
    /// The plug-in keeps static state and places its hooks once, so every test shares one game,
    /// booted the way the start program boots it. Each test first puts the game into the state it
    /// needs with the helpers below.
    /// </summary>
    public sealed class Game
    {
        public readonly Host Host = new Host();
        public readonly string BootLog;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "aio-tests-" + Guid.NewGuid().ToString("N"));

        public Game()
        {
            BootLog = Host.Boot(Dir);
        }

        public string Run(params string[] lines)
        {
            string output = "";
            foreach (var line in lines) output += Host.Run(line);
            return output;
        }

        public string Screen() => Host.Run("screen");
        public string World() => Host.Run("world");
        public string Log() => Host.Run("log");

        /// <summary>Opens the window on the given tab (and sub-tab), from whatever was open.</summary>
        public string Open(string tab, string sub = null)
        {
            if (!Screen().Contains(") Settings\n")) Run("key F5");
            Run("click \"" + tab + "\"");
            if (sub != null) Run("click \"" + sub + "\"");
            return Screen();
        }

        /// <summary>Closes the window if it is open.</summary>
        public void Close()
        {
            if (Screen().Contains(") Settings\n")) Run("key F5");
        }

        /// <summary>Makes sure these remote players are in the room.</summary>
        public void Players(params string[] names)
        {
            foreach (var name in names)
            {
                if (In(name)) continue;
                Run("join " + name);
                // With Late Join off the room is shut but on the lobby menu, where players come in.
                if (!In(name))
                {
                    LobbyMenu();
                    for (int i = 0; i < 600 && !Photon.Pun.PhotonNetwork.CurrentRoom.IsOpen; i++) Host.Step(1);
                    Run("join " + name);
                }
            }
        }

        static bool In(string name) => Photon.Pun.PhotonNetwork.PlayerListOthers.Any(p => p.NickName == name);

        /// <summary>A fresh normal level, built and running.</summary>
        public void FreshLevel() => Change(RunManager.ChangeLevelType.RunLevel);

        /// <summary>The lobby menu, before a run starts.</summary>
        public void LobbyMenu() => Change(RunManager.ChangeLevelType.LobbyMenu);

        /// <summary>Back to the lobby (the truck).</summary>
        public void Lobby() => Change(RunManager.ChangeLevelType.LobbyMenu, then: RunManager.ChangeLevelType.Normal);

        void Change(RunManager.ChangeLevelType type, RunManager.ChangeLevelType? then = null)
        {
            RunManager.instance.ChangeLevel(false, false, type);
            Settle();
            if (then != null) { RunManager.instance.ChangeLevel(false, false, then.Value); Settle(); }
        }

        /// <summary>
        /// The host alive and at full health, whatever the tests before left: the monsters roam and
        /// hurt or kill him. Revived by the truck, so with his full health.
        /// </summary>
        public void Whole()
        {
            var me = PlayerAvatar.instance;
            if (me == null) return;
            for (int i = 0; i < 60 && me.deadSet; i++) { me.Revive(true); Host.Step(2); }
            if (me.playerHealth.health < me.playerHealth.maxHealth) me.playerHealth.Heal(me.playerHealth.maxHealth);
            Host.Step(2);
        }

        /// <summary>
        /// Sends the level's monsters away (despawned: they come back only after their timer, 20 s
        /// or more), so none wanders near the host while a test that is not about them runs.
        /// </summary>
        public void Calm()
        {
            if (EnemyDirector.instance == null) return;
            foreach (var enemy in EnemyDirector.instance.enemiesSpawned.ToList()) if (enemy != null && enemy.Spawned) enemy.Despawn();
            Host.Step(10);
        }

        /// <summary>Runs frames until the level is built and the game runs.</summary>
        public void Settle()
        {
            for (int i = 0; i < 1200; i++)
            {
                Host.Step(1);
                if (!RunManager.instance.restarting && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                    && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main) break;
            }
            Host.Step(30);
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
