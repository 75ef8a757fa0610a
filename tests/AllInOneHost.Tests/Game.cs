using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AllInOneHost.Ui;
using Start;
using UnityEngine;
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
            UnityEngine.Random.InitState(7);   // the same monsters' and level's draws each run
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
            // A change already under way (everybody dead sends the run to the arena) is let finish first.
            if (RunManager.instance.restarting) Settle();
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
        /// Sends the level's monsters away (despawned, for ten minutes: a test with a guest's game
        /// runs long), so none wanders near the players while a test that is not about them runs.
        /// </summary>
        public void Calm()
        {
            if (EnemyDirector.instance == null) return;
            foreach (var enemy in EnemyDirector.instance.enemiesSpawned.ToList())
            {
                if (enemy == null) continue;
                if (enemy.Spawned) enemy.Despawn();
                enemy.DespawnedTimer = 600f;
            }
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

        // ---- finding and clicking what the window draws ----

        public static string Shot(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        public void Click(float x, float y) => Run("click " + Shot(x) + " " + Shot(y));

        public List<(string Text, Rect Rect)> Drawn()
        {
            Run("frames 1");
            return Host.Drawn.ToList();
        }

        /// <summary>The page back at its top.</summary>
        public void Top() => Run("wheel 500 400 -200", "frames 40");

        // A text is clickable in the header, or inside the page area and out from under the plug-in's
        // FPS overlay (screen x 8-230, y 345-425). The page area is laid out in the window's units.
        public static float PageTop => Window.Box.y + 219f * Kit.S / 1.04516f + 8f;
        public static float PageBottom => Window.Box.yMax - 25f * Kit.S / 1.04516f;
        public static bool Clear(Vector2 c) => c.y < PageTop - 30f * Kit.S || (c.y > PageTop && c.y < PageBottom && !(c.x < 240f && c.y > 335f && c.y < 435f));

        /// <summary>Scrolls the page until the nth text inside the window that reads label is in the clear; its place.</summary>
        public Rect Show(string label, int nth = 1)
        {
            bool fromTop = false;
            for (int i = 0; i < 40; i++)
            {
                var all = Inside(Drawn(), label);
                if (all.Count >= nth)
                {
                    var c = all[nth - 1].center;
                    // A text still gliding (a card settling, the page scrolling) is waited for.
                    var again = Inside(Drawn(), label);
                    if (again.Count < nth || (again[nth - 1].center - c).magnitude > 0.5f) { Run("frames 10"); continue; }
                    if (Clear(c)) return all[nth - 1];
                    float goal = PageTop + 50f;
                    if (c.x < 240f && goal > 320f && goal < 450f) goal = 465f;
                    int units = Mathf.RoundToInt((c.y - goal) / (18f * Kit.S));
                    if (units == 0) units = c.y > goal ? 1 : -1;
                    Run("wheel 500 400 " + units, "frames 30");
                    continue;
                }
                if (!fromTop) { Top(); fromTop = true; continue; }
                Run("wheel 500 400 8", "frames 30");
            }
            throw new InvalidOperationException("no \"" + label + "\" to show:\n" + Screen());
        }

        // The board and other overlays draw outside the window; only the window's own texts count.
        public static List<Rect> Inside(List<(string Text, Rect Rect)> d, string label)
        {
            var box = Window.Box;
            return d.Where(x => x.Text.Trim() == label && box.Contains(x.Rect.center)).Select(x => x.Rect).ToList();
        }

        public void Tap(string label, int nth = 1)
        {
            var c = Show(label, nth).center;
            Click(c.x, c.y);
            Run("frames 2");
        }

        /// <summary>Clicks the control on the same row as a label (a slider's − or +).</summary>
        public void TapRow(string label, string control)
        {
            var row = Show(label);
            var hit = Drawn().Where(d => d.Text.Trim() == control && Mathf.Abs(d.Rect.center.y - row.center.y) < 12f).Select(d => d.Rect).First();
            Click(hit.center.x, hit.center.y);
            Run("frames 2");
        }

        /// <summary>
        /// Scrolls the page from its top until the nth text that reads label (below the text reading
        /// after, or on its row when row is its height) is fully shown inside the page, clear of the
        /// performance meter and standing still (a scroll still gliding would carry a click onto
        /// another control); its place.
        /// </summary>
        public Rect Find(string label, int nth = 1, string after = null, float row = 0f) => Find(t => t == label, label, nth, after, row);

        public Rect Find(Func<string, bool> reads, string label, int nth = 1, string after = null, float row = 0f)
        {
            Run("wheel 400 450 -300", "frames 30");
            Rect last = default;
            for (int i = 0; i < 80; i++)
            {
                var shown = Host.Drawn.Where(d => d.Rect.y > 225f && d.Rect.yMax < 652f && d.Rect.height >= 12f).ToList();
                float below = 0f;
                if (after != null)
                {
                    var anchor = shown.FirstOrDefault(d => d.Text.Trim() == after);
                    below = anchor.Text != null ? anchor.Rect.y - row : float.MaxValue;
                }
                var hits = shown.Where(d => reads(d.Text.Trim()) && d.Rect.y > below).ToList();
                if (hits.Count >= nth && !UnderMeter(hits[nth - 1].Rect))
                {
                    if (hits[nth - 1].Rect == last) return last;
                    last = hits[nth - 1].Rect;
                    Run("frames 5");
                    continue;
                }
                last = default;
                Run("wheel 400 450 2", "frames 30");
            }
            throw new Xunit.Sdk.XunitException("\"" + label + "\" not found on the page:\n" + Screen());
        }

        /// <summary>Clicks the nth text that reads label (see Find) so many times: at its middle, or at x for a whole-row switch.</summary>
        public void Press(string label, int nth = 1, string after = null, float? x = null, int times = 1, float row = 0f)
        {
            var r = Find(label, nth, after, row);
            for (int t = 0; t < times; t++) Run("click " + Shot(x ?? r.center.x) + " " + Shot(r.center.y), "frames 3");
        }

        static readonly Regex Line = new Regex(@"^\((-?\d+),(-?\d+) (\d+)x(\d+)\) (.*)$");

        /// <summary>Each text on the screen with its rectangle, read from the screen command's lines.</summary>
        public List<(string Text, float X, float Y, float W, float H)> Texts()
        {
            var all = new List<(string, float, float, float, float)>();
            foreach (string l in Screen().Split('\n'))
            {
                var m = Line.Match(l);
                if (m.Success) all.Add((m.Groups[5].Value.Trim(), F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value), F(m.Groups[4].Value)));
            }
            return all;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // The performance meter is a window of its own in front of the page and takes the clicks there.
        bool UnderMeter(Rect r)
        {
            var parts = Host.Drawn.Where(d => Regex.IsMatch(d.Text, @"^\d+ FPS|^Ping |^All In One Host \d")).Select(d => d.Rect).ToList();
            Vector2 c = r.center;
            return parts.Count > 0 && c.x < parts.Max(p => p.xMax) + 8f && c.y > parts.Min(p => p.yMin) - 8f && c.y < parts.Max(p => p.yMax) + 8f;
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
