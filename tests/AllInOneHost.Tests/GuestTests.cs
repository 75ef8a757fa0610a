using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    // The guest's side: the test's game hosts and serves its room, a second start program joins it as a
    // guest with the plug-in and is driven through its own commands; the host keeps playing meanwhile.
    [Collection("game")]
    public class GuestTests
    {
        readonly Game game;
        public GuestTests(Game game) { this.game = game; }

        // The guest is seen with its stamp, and asks the host (Players page, "Teleport To Player"): the host does it.
        // The same ask again 40 of the guest's frames later, while the host's game stood still: the host does it too.
        [Fact]
        public void GuestJoinsTheServedRoomAndItsAskIsCarriedOutOnTheHost()
        {
            using var gus = Guest.Join(game, "Gus");
            Assert.True(PhotonNetwork.IsMasterClient);
            Assert.False(gus.Net.IsMasterClient);
            Assert.Contains("Gus", game.World());
            Assert.Equal("1.0.0", gus.Net.CustomProperties["aio:ver"]);
            gus.Run("key F5", "click \"Players\"", "frames 5");
            Vector2 at = default, was;
            do { was = at; at = gus.Shown(30).First(t => t.Text == "Teleport To Player" && !float.IsNaN(t.At.x)).At; } while (at != was);
            string click = "click " + Game.Shot(at.x) + " " + Game.Shot(at.y);
            gus.Run(click);
            Assert.Contains("[asks] Gus (allowed) teleported to", HostLogUntil("[asks] Gus (allowed) teleported to"));
            gus.Run(false, "frames 40", click);
            Assert.Contains("[asks] Gus (allowed) teleported to", HostLogUntil("[asks] Gus (allowed) teleported to"));
        }

        // The host gives pink wings to a guest who runs the plug-in and never chose his own: the guest's game draws them.
        [Fact]
        public void TheHostsWingsHoldOnAGuestWhoNeverChoseHisOwn()
        {
            using var gus = Guest.Join(game, "Gus");
            try
            {
                gus.Run("frames 60");
                PressFor("Gus", "Wings Pink", "Gus  · All In One Host");
                Assert.Contains("[wings] Gus: pink wings", gus.LogUntil("[wings] Gus: pink wings"));
            }
            finally
            {
                PressFor("Gus", "Wings Pink", "Gus  · All In One Host");
                game.Close();
            }
        }

        // Dead on the host, the guest has no Revive to ask with until the host grants it on its Players page;
        // then his page shows it, he asks and is told so, and the host stands him up. Alive, the same ask is
        // refused on the host; taken back, the control leaves the guest's page.
        [Fact]
        public void AGuestRevivesHimselfOnceTheHostGrantsRevive()
        {
            using var guy = Guest.Join(game, "Guy");
            Avatar("Guy").PlayerDeath(-1);
            game.Run("frames 10");
            Assert.Contains("Guy: dead", game.World());
            guy.Run("key F5", "click \"Me\"", "frames 60");
            Assert.Empty(guy.Inside("Revive"));
            PressFor("Guy", "Revive");
            Assert.Contains("Rights: Guy gets Revive", game.Log());
            guy.Tap("Revive");
            Assert.Contains("[menu] Asked the host.", guy.Run("log"));
            Assert.Contains("[asks] Guy (allowed) revived themselves", HostLogUntil("[asks] Guy"));
            Assert.Contains("Guy: alive", game.World());
            guy.Tap("Revive");
            Assert.Contains("[asks] Guy asked for something that was not possible", HostLogUntil("[asks] Guy"));
            PressFor("Guy", "Revive");
            Assert.Contains("Rights: Guy loses Revive", game.Log());
            game.Close();
            for (int i = 0; i < 40 && guy.Inside("Revive").Count > 0; i++) guy.Run("frames 30");
            Assert.Empty(guy.Inside("Revive"));
        }

        // What the host puts on the room reads back on the guest: its map of explored rooms (Lobby page, Sync
        // Map), its mod list once shared (the guest's Mod List page), and its voice choices (a player who came
        // in after the guest, muted for everyone, is muted on the guest's machine too, until the host resets him).
        [Fact]
        public void TheHostsMapModListAndVoicesReadBackOnTheGuest()
        {
            AllInOneHost.Opt.Team.ShareMods.Value = false;
            using var gil = Guest.Join(game, "Gil");
            try
            {
                gil.Run("log");
                game.Open("Lobby");
                game.Top();
                game.Tap("Sync Map");
                string shared = Regex.Match(game.Log(), @"\[late\] map shared: (\d+) explored room").Groups[1].Value;
                Assert.NotEqual("", shared);
                Assert.Contains("[late] the host's map arrived: " + shared + " explored room(s)", gil.LogUntil("the host's map arrived"));

                gil.Run("key F5", "click \"Players\"", "frames 5", "click \"Mod List\"", "frames 30");
                Assert.Equal("No mods seen.", gil.After("Host  · All In One Host 1.0.0"));
                game.Open("Players", "Mod List");
                game.Press("Share My Mod List");
                Assert.Contains("[mods] my list of", game.Log());
                string line = "";
                for (int i = 0; i < 40 && !line.Contains("AllInOneHost"); i++) line = gil.After("Host  · All In One Host 1.0.0");
                Assert.Contains("AllInOneHost", line);

                Assert.Equal("", game.Run("join Bea"));
                Assert.Contains("\n  Bea: alive", gil.WorldUntil(w => w.Contains("\n  Bea: alive")));
                PressBelow("Player Volume", "Bea", "Mute");
                Assert.Contains("[voices] Bea: muted", HostLogUntil("[voices] Bea"));
                Assert.Contains("[voices] here: Bea plays at muted", gil.LogUntil("here: Bea"));
                PressBelow("Player Volume", "Bea", "Reset");
                Assert.Contains("[voices] here: Bea is back at this PC's own volume", gil.LogUntil("here: Bea"));
                game.Run("leave Bea");
                Assert.DoesNotContain("Bea", gil.WorldUntil(w => !w.Contains("Bea")));
            }
            finally
            {
                AllInOneHost.Opt.Team.ShareMods.Value = false;
                if (PhotonNetwork.PlayerListOthers.Any(p => p.NickName == "Bea")) game.Run("leave Bea");
                game.Close();
            }
        }

        // Granted Wings, the guest gives the host pink wings from his Players page: the host's game shows them
        // out, and the guest's draws them from the host's wings table; the same tick again takes them back.
        [Fact]
        public void AGuestGrantedWingsGivesTheHostWingsThatBothSidesShow()
        {
            using var gwen = Guest.Join(game, "Gwen");
            gwen.Run("key F5", "click \"Players\"", "frames 60");
            Assert.Empty(gwen.Inside("Wings Pink"));
            PressFor("Gwen", "Wings");
            Assert.Contains("Rights: Gwen gets Wings", game.Log());
            try
            {
                gwen.Tap("Host  (host)  · All In One Host", "Wings Pink");
                Assert.Contains("[asks] Gwen (allowed) gave Host pink wings", HostLogUntil("[asks] Gwen"));
                string world = "";
                for (int i = 0; i < 40 && !world.Contains("wings out (pink)"); i++) { game.Run("frames 10"); world = game.World(); }
                Assert.Matches(@"Host \(you\): [^\n]*wings out \(pink\)", world);
                Assert.Contains("[wings] Host: pink wings", gwen.LogUntil("[wings] Host: pink wings"));
                gwen.Tap("Host  (host)  · All In One Host", "Wings Pink");
                Assert.Contains("[asks] Gwen (allowed) gave Host no wings", HostLogUntil("[asks] Gwen"));
                for (int i = 0; i < 40 && world.Contains("wings out"); i++) { game.Run("frames 10"); world = game.World(); }
                Assert.DoesNotMatch(@"Host \(you\): [^\n]*wings out", world);
            }
            finally
            {
                PressFor("Gwen", "Wings");
                game.Close();
            }
        }

        // Granted Spawn, the guest's Spawn page shows the catalogue instead of the host-only note; an entry
        // pressed there is spawned by the host in its level.
        [Fact]
        public void AGuestGrantedSpawnHasTheHostSpawnAnEntry()
        {
            using var gia = Guest.Join(game, "Gia");
            game.FreshLevel();
            game.Calm();
            gia.Run("key F5", "click \"Spawn\"", "frames 60");
            Assert.NotEmpty(gia.Inside("Only the host can change this."));
            PressFor("Gia", "Spawn");
            Assert.Contains("Rights: Gia gets Spawn", game.Log());
            try
            {
                for (int i = 0; i < 40 && gia.Inside("Refresh").Count == 0; i++) gia.Run("frames 30");
                gia.Run("click \"Search\" 2", "type tranq", "frames 5");
                int before = Regex.Matches(game.World(), "Item Gun Tranq,").Count;
                gia.Tap("Gun Tranq");
                Assert.Contains("[asks] Gia (allowed) spawned 1x Gun Tranq", HostLogUntil("[asks] Gia"));
                game.Run("frames 20");
                Assert.Equal(before + 1, Regex.Matches(game.World(), "Item Gun Tranq,").Count);
            }
            finally
            {
                PressFor("Gia", "Spawn");
                game.Close();
            }
        }

        // Granted Teleport (its Valuables scope), the guest's Valuables page offers Teleport To Me: the host
        // brings the level's valuables of the size the guest picked (Small) to him, whatever size the host's own page says.
        [Fact]
        public void AGuestGrantedTeleportPullsTheValuablesToHimOnTheHost()
        {
            using var gal = Guest.Join(game, "Gal");
            game.FreshLevel();
            game.Calm();
            gal.Run("key F5", "click \"Valuables\"", "frames 60");
            Assert.Empty(gal.Inside("Teleport To Me"));
            Assert.NotEmpty(gal.Inside("Only the host can change this."));
            PressFor("Gal", "Teleport");
            Assert.Contains("Rights: Gal gets Teleport", game.Log());
            try
            {
                int Near(bool small) => UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Count(v => (int)v.volumeType <= 2 == small && Vector3.Distance(v.transform.position, Avatar("Gal").transform.position) < 4f);
                int small = Near(true), big = Near(false);
                AllInOneHost.Opt.Loot.PullSize.Value = 2;
                gal.Tap("Small");
                gal.Tap("Amount", "Teleport To Me");
                Assert.Contains("[asks] Gal (allowed) teleported valuables to themselves", HostLogUntil("[asks] Gal"));
                for (int i = 0; i < 60 && Near(true) <= small; i++) game.Run("frames 10");
                Assert.True(Near(true) > small, game.World());
                Assert.Equal(big, Near(false));
            }
            finally
            {
                AllInOneHost.Opt.Loot.PullSize.Value = 0;
                PressFor("Gal", "Teleport");
                game.Close();
            }
        }

        // Granted Ghost Pilot, the guest's Carts page shows the host's pilot line (the room's aio:pilot) and
        // its buttons: Call Cart sends the host's cart on its way to him, Stop halts it.
        [Fact]
        public void AGuestGrantedGhostPilotCallsAndStopsTheHostsCart()
        {
            using var gus = Guest.Join(game, "Gus");
            game.FreshLevel();
            game.Calm();
            AllInOneHost.Opt.Pilot.Enabled.Value = true;
            gus.Run("key F5", "click \"Carts\"", "frames 60");
            Assert.NotEmpty(gus.Inside("The host has not allowed you to use Ghost Pilot."));
            PressFor("Gus", "Ghost Pilot");
            Assert.Contains("Rights: Gus gets Pilot", game.Log());
            try
            {
                game.Open("Carts");
                game.Press("Cart 1");
                Assert.StartsWith("idle (cart 1", AllInOneHost.Pilot.Ghost.Status);
                string line = "";
                for (int i = 0; i < 40 && line.Length == 0; i++) line = gus.Shown(20).Select(t => t.Text).FirstOrDefault(t => t == AllInOneHost.Pilot.Ghost.Status) ?? "";
                Assert.Equal(AllInOneHost.Pilot.Ghost.Status, line);
                gus.Tap("Call Cart");
                Assert.Contains("[asks] Gus (allowed) Ghost Pilot: Cart ", HostLogUntil("[asks] Gus"));
                Assert.True(AllInOneHost.Pilot.Ghost.Active(AllInOneHost.Pilot.Errand.Call), AllInOneHost.Pilot.Ghost.Status);
                gus.Tap("Stop");
                Assert.Contains("[asks] Gus (allowed) stopped the cart", HostLogUntil("[asks] Gus"));
                Assert.StartsWith("idle", AllInOneHost.Pilot.Ghost.Status);
            }
            finally
            {
                AllInOneHost.Pilot.Ghost.Halt("test");
                AllInOneHost.Opt.Pilot.Enabled.Value = false;
                PressFor("Gus", "Ghost Pilot");
                game.Close();
            }
        }

        // Granted Teleport (its Self scope), the guest's Me page offers Teleport To Extraction and To Truck:
        // the host moves him to a point and back to the truck.
        [Fact]
        public void AGuestGrantedTeleportIsSentToAnExtractionAndBackToTheTruck()
        {
            using var gus = Guest.Join(game, "Gus");
            game.FreshLevel();
            game.Calm();
            Vector3 truck = Avatar("Gus").transform.position;
            gus.Run("key F5", "click \"Me\"", "frames 60");
            Assert.Empty(gus.Inside("Teleport To Truck"));
            PressFor("Gus", "Teleport");
            Assert.Contains("Rights: Gus gets Teleport", game.Log());
            try
            {
                gus.Tap("Teleport To Extraction");
                Assert.Contains("[asks] Gus (allowed) teleported to an extraction", HostLogUntil("[asks] Gus"));
                game.Run("frames 30");
                var gusAt = Avatar("Gus").transform.position;
                Assert.True(RoundDirector.instance.extractionPointList.Any(p => Vector3.Distance(p.transform.position, gusAt) < 6f), "Gus at " + gusAt);
                gus.Tap("Teleport To Truck");
                Assert.Contains("[asks] Gus (allowed) teleported to the truck", HostLogUntil("[asks] Gus"));
                game.Run("frames 30");
                Assert.True(Vector3.Distance(truck, Avatar("Gus").transform.position) < 3f, "Gus at " + Avatar("Gus").transform.position);
            }
            finally
            {
                PressFor("Gus", "Teleport");
                game.Close();
            }
        }

        // Granted Teleport and Kill, the guest acts on another player from his Players page: Teleport To Me
        // brings Bob to him on the host, Kill kills Bob there. Bob is not the host: the host's block offers neither.
        [Fact]
        public void AGuestGrantedTeleportAndKillActsOnAnotherPlayer()
        {
            game.Players("Bob");
            using var gus = Guest.Join(game, "Gus");
            game.FreshLevel();
            game.Calm();
            Avatar("Bob").transform.position = new Vector3(10f, 0f, 20f);
            PressFor("Gus", "Teleport");
            PressFor("Gus", "Kill");
            Assert.Contains("Rights: Gus gets Kill", game.Log());
            try
            {
                gus.Run("key F5", "click \"Players\"", "frames 150");     // his game has loaded the level (seconds)
                Assert.NotEmpty(gus.Below("Host  (host)  · All In One Host", "Teleport To Player"));
                Assert.Empty(gus.Below("Host  (host)  · All In One Host", "Kill"));
                gus.Tap("Bob", "Teleport To Me");
                Assert.Contains("[asks] Gus (allowed) teleported Bob to themselves", HostLogUntil("[asks] Gus"));
                game.Run("frames 30");
                Assert.True(Vector3.Distance(Avatar("Bob").transform.position, Avatar("Gus").transform.position) < 3f, game.World());
                gus.Tap("Bob", "Kill");
                Assert.Contains("[asks] Gus (allowed) killed Bob", HostLogUntil("[asks] Gus"));
                game.Run("frames 10");
                Assert.Contains("Bob: dead", game.World());
            }
            finally
            {
                if (Avatar("Bob").deadSet) { Avatar("Bob").Revive(false); game.Run("frames 10"); }
                PressFor("Gus", "Teleport");
                PressFor("Gus", "Kill");
                game.Close();
            }
        }

        // Granted Full Access, the guest kicks another player from his Players page: the host sends him out,
        // and the guest's game sees him go.
        [Fact]
        public void AGuestGrantedFullAccessKicksAnotherPlayer()
        {
            using var gus = Guest.Join(game, "Gus");
            Assert.Equal("", game.Run("join Dex"));
            try
            {
                gus.Run("key F5", "click \"Players\"", "frames 60");
                Assert.NotEmpty(gus.Below("Dex", "Teleport To Player"));
                Assert.Empty(gus.Below("Dex", "Kick"));
                PressFor("Gus", "Full Access");
                Assert.Contains("Rights: Gus gets Full", game.Log());
                gus.Tap("Dex", "Kick");
                Assert.Contains("[asks] Gus (allowed) kicked Dex", HostLogUntil("[asks] Gus"));
                Assert.DoesNotContain(PhotonNetwork.PlayerListOthers, p => p.NickName == "Dex");
                Assert.DoesNotContain("Dex", gus.WorldUntil(w => !w.Contains("Dex")));
            }
            finally
            {
                if (PhotonNetwork.PlayerListOthers.Any(p => p.NickName == "Dex")) game.Run("leave Dex");
                PressFor("Gus", "Full Access");
                game.Close();
            }
        }

        // The guest's own No Aggro Enemies and No Knockdown need no grant: ticked on his Me page, the host keeps
        // them for him and marks them in its table; unticked, they go again.
        [Fact]
        public void AGuestsNoAggroAndNoKnockdownAreKeptByTheHost()
        {
            using var gus = Guest.Join(game, "Gus");
            string row = Start.Host.SteamIdOf("Gus") + "=";
            string Table() => PhotonNetwork.LocalPlayer.CustomProperties["aio:grant"] as string ?? "";
            gus.Run("key F5", "click \"Me\"", "frames 30");
            gus.Tap("No Aggro Enemies");
            Assert.Contains("[asks] Gus (allowed) switched No Aggro Enemies on for themselves", HostLogUntil("[asks] Gus"));
            gus.Tap("No Knockdown");
            gus.Run("frames 90");                          // told the host on its once-a-second round
            Assert.Contains("[asks] Gus (allowed) switched No Knockdown on for themselves", HostLogUntil("[asks] Gus"));
            for (int i = 0; i < 200 && !Table().Contains(row + "0.3"); i++) game.Run("frames 5");
            Assert.Contains(row + "0.3", Table());        // Steady 1 + Unseen 2, no rights
            gus.Tap("No Aggro Enemies");
            Assert.Contains("[asks] Gus (allowed) switched No Aggro Enemies off for themselves", HostLogUntil("[asks] Gus"));
            gus.Tap("No Knockdown");
            gus.Run("frames 90");
            Assert.Contains("[asks] Gus (allowed) switched No Knockdown off for themselves", HostLogUntil("[asks] Gus"));
            for (int i = 0; i < 200 && Table().Contains(row); i++) game.Run("frames 5");
            Assert.DoesNotContain(row, Table());
        }

        // A monster's hit on the host lands in the guest's own program: his health drops on both machines until he ticks
        // his own God Mode (Me page); then a deadly hit leaves him as he was.
        [Fact]
        public void AGuestsOwnGodModeKeepsTheHostsHitsOffHim()
        {
            using var gus = Guest.Join(game, "Gus");
            game.FreshLevel();
            game.Calm();
            var health = Avatar("Gus").playerHealth;
            var hurt = new Regex(@"Gus \(you\): alive, health [1-9]\d/100");
            health.Hurt(30, false, 0);
            Assert.Matches(hurt, gus.WorldUntil(hurt.IsMatch));
            for (int i = 0; i < 100 && health.health == 100; i++) game.Run("frames 5");
            Assert.True(health.health < 100);
            gus.Run("key F5", "click \"Me\"", "frames 30");
            gus.Tap("God Mode");
            Assert.Contains("[god] own god mode on", gus.LogUntil("[god] own god mode"));
            health.Hurt(999, false, 0);
            Assert.Contains("Gus (you): alive", gus.Run("frames 30", "world"));
            Assert.Contains("Gus: alive", game.World());
        }

        // A guest who keeps his mod list private hands it to the host alone (an event of the plug-in's own): the host's
        // Mod List shows it under his name.
        [Fact]
        public void AGuestsPrivateModListReachesTheHostsModList()
        {
            using var gus = Guest.Join(game, "Gus");
            Assert.Contains("[mods] handed my list of 1 mods to the host alone", gus.LogUntil("[mods] handed my list"));
            game.Open("Players", "Mod List");
            string mods = "";
            for (int i = 0; i < 20 && mods != "AllInOneHost"; i++)
            {
                Rect head = game.Find("Gus  · All In One Host 1.0.0");
                mods = game.Drawn().Where(d => d.Rect.y > head.yMax - 1f && Mathf.Abs(d.Rect.x - head.x) < 3f).OrderBy(d => d.Rect.y).Select(d => d.Text.Trim()).FirstOrDefault();
                game.Run("frames 30");
            }
            Assert.Equal("AllInOneHost", mods);
            game.Close();
        }

        // A guest who joins while the host plays a level (Late Join) plays that level: what the room keeps brings him
        // there with its things, and the host's plug-in tells him the rest (the open point) until he is up to date.
        [Fact]
        public void AGuestWhoJoinsMidLevelPlaysTheHostsLevel()
        {
            game.FreshLevel();
            game.Calm();
            game.Open("Level", "Extraction");
            game.Press("Open Next Extraction");
            game.Close();
            using var lia = Guest.Join(game, "Lia", here: true);
            Assert.Contains("[late] Lia is up to date", HostLogUntil("[late] Lia is up to date"));
            var host = game.World();
            string world = lia.Run("world");
            Assert.Contains(Regex.Match(host, "Valuables: .*").Value, world);
            Assert.Contains(Regex.Match(host, @"Extraction Point 1: Active, goal \$[\d,]+").Value, world);
        }

        // A guest's personal cap holds his own upgrades on his own machine (Me page): what he gave himself in his own
        // room (All Upgrades +5) is held at Max Level 2 once he plays in the host's room.
        [Fact]
        public void AGuestsPersonalCapHoldsHisOwnUpgradesInTheHostsRoom()
        {
            using var pia = Guest.Alone(game, "Pia");
            pia.Run("key F5", "click \"Me\"", "frames 30");
            pia.Tap("All Upgrades +5");
            pia.Tap("Personal Upgrades Cap", "Disabled");
            pia.TapRow("Max Level", "+");
            pia.TapRow("Max Level", "+");
            Assert.Contains("upgrades: Health 5,", pia.Run("world"));     // in his own room he is the host: nothing is held
            pia.Connect();
            Assert.Contains("[personal cap] Upgrade Player Health: the lobby gave 5, held at 2 (only here)", pia.LogUntil("[personal cap] Upgrade Player Health"));
            Assert.Contains("upgrades: Health 2,", pia.Run("world"));
        }

        // A guest's own battery items stay full under Infinite Battery (Mine) (Me page): the gun he picks up in the host's
        // level is his; its shots drain it until the switch is on, then it is topped up on his machine.
        [Fact]
        public void AGuestsOwnGunStaysChargedUnderInfiniteBatteryMine()
        {
            using var pia = Guest.Join(game, "Pia");
            game.FreshLevel();
            game.Calm();                                                 // nothing to hurt her or to get in reach
            PressFor("Pia", "Teleport");
            PressFor("Pia", "Spawn");
            try
            {
                pia.Run("key F5", "click \"Me\"", "frames 30");
                pia.Tap("Teleport To Extraction");                       // away from the truck's other items
                pia.WorldUntil(w => Regex.IsMatch(w, @"Pia \(you\): [^\n]*, [12]\d\.\d\)"));
                pia.Run("click \"Spawn\"", "frames 30");
                for (int i = 0; i < 40 && pia.Inside("Refresh").Count == 0; i++) pia.Run("frames 30");
                pia.Run("click \"Search\" 2", "type handgun", "frames 5");
                pia.Tap("Gun Handgun");
                pia.WorldUntil(w => Regex.IsMatch(w, @"Item Gun Handgun, battery 100%, on the floor \([^\n]*, [12]\d\.\d\)"));
                pia.Run("key F5", "frames 30", "key G", "frames 5");
                Assert.Contains("Item Gun Handgun, battery 80%, held", pia.Run("key E", "frames 5", "key E", "frames 20", "world"));
                pia.Run("key F5", "click \"Me\"", "frames 10");
                pia.Tap("Infinite Battery (Mine)");
                Assert.Contains("Item Gun Handgun, battery 100%, held", pia.Run("key F5", "key E", "frames 20", "world"));
            }
            finally { PressFor("Pia", "Teleport"); PressFor("Pia", "Spawn"); game.Close(); }
        }

        // In the lobby of a host without the plug-in, a guest moves himself once Self Teleport is on (Lobby page):
        // beside another player (Players page) and to the truck (Me page); before that the control is not there.
        [Fact]
        public void AGuestOfAHostWithoutThePlugInTeleportsHimselfOnceSelfTeleportIsOn()
        {
            int port = Guest.FreePort();
            using var hal = Guest.Alone(game, "Hal", "--no-plugin", "--host-room", "127.0.0.1:" + port);
            Assert.Contains("serving", hal.Run("frames 1"));
            hal.Pumped();
            using var gwen = Guest.Alone(game, "Gwen");
            Assert.StartsWith("joined", gwen.Run("connect 127.0.0.1:" + port + " Gwen"));
            gwen.Run("key F5", "click \"Players\"", "frames 60");
            Assert.Empty(gwen.Inside("Teleport To Player"));
            gwen.Run("click \"Lobby\"", "frames 10");
            gwen.Tap("Self Teleport");
            gwen.Run("click \"Players\"", "frames 30");
            gwen.Tap("Teleport To Player");
            Assert.Contains("[menu] Teleported to Hal", gwen.LogUntil("[menu] Teleported"));
            string world = gwen.Run("world");
            Vector3 At(string who)
            {
                var m = Regex.Match(world, Regex.Escape(who) + @": [^\n]* at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
                return new Vector3(Guest.F(m.Groups[1].Value), Guest.F(m.Groups[2].Value), Guest.F(m.Groups[3].Value));
            }
            Assert.InRange(Vector3.Distance(At("Gwen (you)"), At("Hal")), 0.5f, 1.5f);
            gwen.Run("click \"Me\"", "frames 10");
            gwen.Tap("Teleport To Truck");
            Assert.Contains("[move] self to the truck", gwen.LogUntil("[move] self to the truck"));
        }

        // A player who dies in the host's game lies dead in the guest's too (the game's RPCs on a player's own
        // objects cross the room server); granted Revive, the guest asks for him on his Players page and the host
        // stands him up, on both machines.
        [Fact]
        public void AGuestGrantedReviveBringsAnotherPlayerBack()
        {
            using var rex = Guest.Join(game, "Rex");
            game.Run("join Dot");
            try
            {
                rex.WorldUntil(w => w.Contains("Dot: alive"));
                Avatar("Dot").PlayerDeath(-1);
                Assert.Contains("Dot: dead", rex.WorldUntil(w => w.Contains("Dot: dead")));
                rex.Run("key F5", "click \"Players\"", "frames 60");
                Assert.Empty(rex.Inside("Revive"));
                PressFor("Rex", "Revive");
                rex.Tap("Dot", "Revive");
                Assert.Contains("[asks] Rex (allowed) revived Dot", HostLogUntil("[asks] Rex"));
                Assert.Contains("Dot: alive", game.World());
                Assert.Contains("Dot: alive", rex.WorldUntil(w => w.Contains("Dot: alive")));
            }
            finally { game.Run("leave Dot"); game.Close(); }
        }

        // The carry key works from a guest's machine: looking at a player in front of him, the guest holds it and
        // the host, once it allows carrying and grants him Carry, lifts that player onto his back.
        [Fact]
        public void AGuestsCarryKeyLiftsThePlayerInFrontOfHimOntoHisBack()
        {
            using var cal = Guest.Join(game, "Cal");
            game.Run("join Dot");
            try
            {
                cal.WorldUntil(w => w.Contains("Dot: alive"));
                // The host puts Dot in front of Cal, who stands where the host placed him, facing ahead: on both machines.
                Vector3 front = Avatar("Cal").transform.position + Vector3.forward * 1.5f;
                Avatar("Dot").photonView.RPC("SpawnRPC", Photon.Pun.RpcTarget.All, front, Quaternion.identity, false);
                string at = string.Format(CultureInfo.InvariantCulture, "Dot: alive, health 100/100, at ({0:0.0}, {1:0.0}, {2:0.0})", front.x, front.y, front.z);
                Assert.Contains(at, cal.WorldUntil(w => w.Contains(at)));
                game.Open("Players", "Carry Player On Back");
                game.Tap("Disabled");
                PressFor("Cal", "Carry");
                game.Close();
                cal.Run("frames 90", "down X", "frames 45", "up X", "frames 30");
                Assert.Contains("[asks] Cal (allowed) Carry Player On Back: Cal carries Dot", HostLogUntil("[asks] Cal"));
                Assert.Matches(@"Dot: alive, .*, tumbling", game.World());
            }
            finally
            {
                AllInOneHost.Opt.Team.Carry.Value = false;
                game.Run("leave Dot");
                game.Close();
            }
        }

        // The guest's game follows the host's level (its rooms built alike, the room's objects made over the network);
        // with Full Access his Level page acts on the host's: a point opened, himself sent to it, its completion begun.
        [Fact]
        public void AGuestWithFullAccessWorksTheHostsExtractionPointsFromHisLevelPage()
        {
            using var lex = Guest.Join(game, "Lex");
            try
            {
                PressFor("Lex", "Full Access");
                game.Close();
                game.FreshLevel();
                Assert.Contains("Extraction Point 1: Idle", lex.WorldUntil(w => w.Contains("Extraction Point 1: Idle") && w.Contains("Item Cart Medium")));
                lex.Run("key F5", "click \"Level\"", "frames 10", "click \"Extraction\"", "frames 30");
                lex.Tap("Point 1", "Open");
                Assert.Contains("[asks] Lex (allowed) opened an extraction", HostLogUntil("[asks] Lex"));
                Assert.Contains("Extraction Point 1: Active", game.World());
                Assert.Contains("Extraction Point 1: Active", lex.WorldUntil(w => w.Contains("Extraction Point 1: Active")));
                lex.TapRow("Open", "Teleport Me There");
                Assert.Contains("[asks] Lex (allowed) teleported to an extraction", HostLogUntil("[asks] Lex"));
                string there = lex.WorldUntil(w => Regex.IsMatch(w, @"Lex \(you\): [^\n]*, [23]\d\.\d\)"));
                Assert.True(Regex.IsMatch(there, @"Lex \(you\): alive, [^\n]* at \(-?\d+\.\d, -?0\.\d, [23]\d\.\d\)"), there + game.World());
                lex.Tap("Point 1", "Complete Extraction");
                Assert.Contains("[asks] Lex (allowed) started finishing an extraction", HostLogUntil("[asks] Lex"));
            }
            finally { PressFor("Lex", "Full Access"); game.Close(); }
        }

        // A monster of the host's level is one on the guest's too, under the same number: with Full Access the
        // guest's Level page kills it on the host, and it lies dead on both machines.
        [Fact]
        public void AGuestWithFullAccessKillsOneOfTheHostsMonstersFromHisLevelPage()
        {
            using var lex = Guest.Join(game, "Lex");
            try
            {
                PressFor("Lex", "Full Access");
                game.Close();
                game.FreshLevel();
                var beast = EnemyDirector.instance.enemiesSpawned.First(e => e.Spawned);
                string name = AllInOneHost.Game.Beasts.Label(beast);
                lex.WorldUntil(w => w.Contains("[" + beast.name + "]"));
                lex.Run("key F5", "click \"Level\"", "frames 10", "click \"Enemies\"", "frames 30");
                lex.Tap(name, "Kill");
                string said = HostLogUntil("[asks] Lex");
                Assert.True(said.Contains("[asks] Lex (allowed) killed " + name), said + lex.Run("log"));
                Assert.False(beast.Spawned && beast.Enemy.Health.healthCurrent > 0);
                string gone = lex.WorldUntil(w => Regex.IsMatch(w, Regex.Escape("[" + beast.name + "]") + " [^\n]*(dead|despawned)"));
                Assert.True(Regex.IsMatch(gone, Regex.Escape("[" + beast.name + "]") + " [^\n]*(dead|despawned)"), gone);
            }
            finally { PressFor("Lex", "Full Access"); game.Close(); }
        }

        // ---- helpers ----

        static PlayerAvatar Avatar(string name) => GameDirector.instance.PlayerList.First(p => p.playerName == name);

        // Runs the host until its log shows the text; all it logged meanwhile.
        string HostLogUntil(string text)
        {
            string log = "";
            for (int i = 0; i < 3000 && !log.Contains(text); i++) { game.Host.Step(1); log += game.Log(); Thread.Sleep(2); }
            return log;
        }

        // Clicks the text that reads label in the host's Players page (Overview) block of one player: in its
        // column, under its Permissions heading or another of its texts (a block is taller than the page shows at once).
        void PressFor(string who, string label, string heading = "Permissions")
        {
            game.Open("Players", "Overview");
            float col = game.Find(who + "  · All In One Host").x;
            Rect last = default;
            for (int i = 0; i < 40; i++)
            {
                var shown = game.Drawn().Where(d => d.Rect.y > 230f && d.Rect.center.y < 630f && d.Rect.height >= 12f && d.Rect.x >= col - 40f && d.Rect.x < col + 480f).ToList();
                var perm = shown.FirstOrDefault(d => d.Text.Trim() == heading);
                var hit = perm.Text == null ? default : shown.Where(d => d.Text.Trim() == label && d.Rect.y > perm.Rect.y).OrderBy(d => d.Rect.y).FirstOrDefault();
                if (hit.Text != null)
                {
                    if (hit.Rect == last) { game.Click(last.center.x, last.center.y); game.Run("frames 3"); return; }
                    last = hit.Rect;
                    game.Run("frames 5");
                    continue;
                }
                game.Run("wheel 400 450 2", "frames 30");
            }
            throw new Xunit.Sdk.XunitException("no " + label + " under " + who + ":\n" + game.Screen());
        }

        // Clicks the text that reads the last label, below the texts that read the ones before it, all shown at once.
        void PressBelow(params string[] chain)
        {
            game.Find(chain[0]);
            Rect last = default;
            for (int i = 0; i < 40; i++)
            {
                var shown = game.Drawn().Where(d => d.Rect.y > 230f && d.Rect.center.y < 630f && d.Rect.height >= 12f).ToList();
                float below = 0f;
                (string Text, Rect Rect) hit = default;
                foreach (string label in chain)
                {
                    hit = shown.Where(d => d.Text.Trim() == label && d.Rect.y > below).OrderBy(d => d.Rect.y).FirstOrDefault();
                    if (hit.Text == null) break;
                    below = hit.Rect.y + 1f;
                }
                if (hit.Text != null)
                {
                    if (hit.Rect == last) { game.Click(last.center.x, last.center.y); game.Run("frames 3"); return; }
                    last = hit.Rect;
                    game.Run("frames 5");
                    continue;
                }
                game.Run("wheel 990 480 2", "frames 30");
            }
            throw new Xunit.Sdk.XunitException("no " + string.Join(" > ", chain) + ":\n" + game.Screen());
        }

        // A second start program that joins the served room; its commands run while the host plays on.
        sealed class Guest : IDisposable
        {
            readonly Game game;
            readonly Process proc;
            readonly string dir = Path.Combine(Path.GetTempPath(), "aio-guest-" + Guid.NewGuid().ToString("N"));
            readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            readonly string nick;
            int marks;
            public Photon.Realtime.Player Net;

            // A start program that runs as the Steam user nick, with the start's other flags.
            Guest(Game game, string nick, params string[] flags)
            {
                this.game = game;
                this.nick = nick;
                var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (string a in new[] { StartDll(), "--dir", dir, "--name", nick }.Concat(flags)) info.ArgumentList.Add(a);
                proc = Process.Start(info);
                proc.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
                proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }

            public static int FreePort()
            {
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                return port;
            }

            // A start program in a room of its own: a guest to be, or (with --no-plugin --host-room) a host without the plug-in.
            public static Guest Alone(Game game, string nick, params string[] flags) => new Guest(game, nick, flags);

            // The host in its lobby (or, here, where it plays; open to newcomers) while the guest boots, joins and stamps itself.
            public static Guest Join(Game game, string nick, bool here = false)
            {
                int port = Serve(game, here);
                var g = new Guest(game, nick, "--join-room", "127.0.0.1:" + port);
                try { return g.Stamped(); }
                catch { g.Dispose(); throw; }
            }

            // This start program, having played in its own room, joins the host's as a guest.
            public void Connect()
            {
                Assert.StartsWith("joined", Run("connect 127.0.0.1:" + Serve(game) + " " + nick));
                Stamped();
            }

            static int Serve(Game game, bool here = false)
            {
                game.Close();
                if (!here) game.Lobby();
                for (int i = 0; i < 600 && !PhotonNetwork.CurrentRoom.IsOpen; i++) game.Host.Step(1);
                int port = FreePort();
                Assert.StartsWith("serving", game.Run("serve 127.0.0.1:" + port));
                return port;
            }

            Guest Stamped()
            {
                for (int i = 0; i < 3000 && (Net == null || !Net.CustomProperties.ContainsKey("aio:ver")) && !proc.HasExited; i++)
                {
                    game.Host.Step(1);
                    Net = PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.NickName == nick);
                    Thread.Sleep(5);
                }
                Assert.True(Net != null && Net.CustomProperties.ContainsKey("aio:ver"), nick + " did not join:\n" + string.Join("\n", lines));
                // What the room keeps (its level changes) brings his game to the host's level.
                string level = game.World().Split('\n')[0];
                Assert.StartsWith(level, WorldUntil(w => w.StartsWith(level)));
                game.Log();
                return this;
            }

            // Keeps this program's frames going by themselves (a host that others join) until it is gone.
            public Guest Pumped()
            {
                new Thread(() => { while (!proc.HasExited) { Say("frames 5"); Thread.Sleep(20); } }) { IsBackground = true }.Start();
                return this;
            }

            void Say(string text)
            {
                lock (proc)
                {
                    try { proc.StandardInput.Write(text + "\n"); proc.StandardInput.Flush(); }
                    catch (IOException) { }
                }
            }

            // Runs the guest's commands and returns what it printed, the host stepping meanwhile (or standing still).
            public string Run(params string[] commands) => Run(true, commands);

            public string Run(bool hostSteps, params string[] commands)
            {
                string mark = "mark" + (++marks);
                Say(string.Join("\n", commands) + "\n" + mark);
                var said = new StringBuilder();
                for (int i = 0; i < 20000 && !proc.HasExited; i++)
                {
                    if (hostSteps) game.Host.Step(1);
                    while (lines.TryTake(out string l, i < 5 ? 0 : 2))
                    {
                        if (l == "unknown command: " + mark) return said.ToString();
                        said.Append(l).Append('\n');
                    }
                }
                throw new Xunit.Sdk.XunitException("the guest did not answer " + string.Join(", ", commands) + ":\n" + said);
            }

            // Runs the guest until its log shows the text; all it logged meanwhile.
            public string LogUntil(string text)
            {
                string log = "";
                for (int i = 0; i < 60 && !log.Contains(text); i++) log += Run("frames 20", "log");
                return log;
            }

            // The guest's world once it reads as wanted (or at the end of a generous wait).
            public string WorldUntil(Func<string, bool> wanted)
            {
                string world = "";
                for (int i = 0; i < 60 && !wanted(world = Run("frames 5", "world")); i++) { }
                return world;
            }

            // The text the guest's screen draws next after the one that reads row.
            public string After(string row)
            {
                var texts = Run("frames 20", "screen").Split('\n').Select(l => Line.Match(l)).Where(m => m.Success).Select(m => m.Groups[5].Value.Trim()).ToList();
                int at = texts.IndexOf(row);
                return at >= 0 && at + 1 < texts.Count ? texts[at + 1] : "";
            }

            static readonly Regex Line = new Regex(@"^\((-?\d+),(-?\d+) (\d+)x(\d+)\) (.*)$");

            // The texts the guest's page shows, in drawing order, each with a point to click it at: its middle,
            // or its top edge where the performance meter (a window in front of the page) covers the middle
            // (none, NaN, where it covers both).
            public List<(string Text, Rect Rect, Vector2 At)> Shown(int frames = 0)
            {
                var all = new List<(string Text, Rect Rect)>();
                foreach (string l in Run("frames " + frames, "screen").Split('\n'))
                {
                    var m = Line.Match(l);
                    if (m.Success) all.Add((m.Groups[5].Value.Trim(), new Rect(F(m.Groups[1].Value), F(m.Groups[2].Value), F(m.Groups[3].Value), F(m.Groups[4].Value))));
                }
                var meter = all.Where(t => Regex.IsMatch(t.Text, @"^\d+ FPS|^Ping |^All In One Host \d")).Select(t => t.Rect).ToList();
                bool Under(Vector2 c) => meter.Count > 0 && c.x < meter.Max(r => r.xMax) + 8f && c.y > meter.Min(r => r.yMin) - 8f && c.y < meter.Max(r => r.yMax) + 8f;
                var shown = new List<(string, Rect, Vector2)>();
                foreach (var (text, r) in all)
                {
                    if (r.y <= 230f || r.center.y >= 630f || r.height < 12f) continue;
                    Vector2 at = Under(r.center) ? new Vector2(r.center.x, r.y + 2f) : r.center;
                    shown.Add((text, r, Under(at) ? new Vector2(float.NaN, float.NaN) : at));
                }
                return shown;
            }

            // Where the guest's page shows a text that reads label in the block headed by the one that reads above:
            // its column, down to the next header there.
            public List<Rect> Below(string above, string label)
            {
                var shown = Shown();
                var top = shown.FirstOrDefault(t => t.Text == above);
                if (top.Text == null) return new List<Rect>();
                var next = shown.Where(t => t.Rect.y > top.Rect.y + 1f && t.Rect.height >= 15f && Mathf.Abs(t.Rect.x - top.Rect.x) < 3f).Select(t => t.Rect.y).DefaultIfEmpty(1e9f).Min();
                return shown.Where(t => t.Text == label && t.Rect.y > top.Rect.y && t.Rect.y < next && t.Rect.x >= top.Rect.x - 40f && t.Rect.x < top.Rect.x + 480f).Select(t => t.Rect).ToList();
            }

            // Where the guest's page shows a text that reads label.
            public List<Rect> Inside(string label) => Shown().Where(t => t.Text == label).Select(t => t.Rect).ToList();

            // Scrolls the guest's page from the top until the text that reads the last label (below the ones
            // before it, in the column of the first) shows standing still, then clicks it.
            public void Tap(params string[] chain) => TapWhere(string.Join(" > ", chain), shown =>
            {
                var hits = new List<(string Text, Rect Rect, Vector2 At)>();
                float below = 0f;
                float? left = null;
                foreach (string label in chain)
                {
                    hits = shown.Where(t => t.Text == label && t.Rect.y > below && (left == null || (t.Rect.x >= left - 40f && t.Rect.x < left + 480f))).OrderBy(t => t.Rect.y).ToList();
                    if (hits.Count == 0) break;
                    below = hits[0].Rect.y + 1f;
                    left ??= hits[0].Rect.x;
                }
                return hits.FirstOrDefault();
            });

            // The same for the text that reads label on the row that the text reading row heads (a slider's + or -).
            public void TapRow(string row, string label) => TapWhere(row + " > " + label, shown =>
            {
                var head = shown.FirstOrDefault(t => t.Text == row);
                return head.Text == null ? default : shown.FirstOrDefault(t => t.Text == label && Mathf.Abs(t.Rect.center.y - head.Rect.center.y) < 6f);
            });

            void TapWhere(string what, Func<List<(string Text, Rect Rect, Vector2 At)>, (string Text, Rect Rect, Vector2 At)> find)
            {
                Run("wheel 400 450 -300", "frames 30");
                Rect last = default;
                for (int i = 0; i < 40; i++)
                {
                    var hit = find(Shown());
                    if (hit.Text != null && !float.IsNaN(hit.At.x))
                    {
                        if (hit.Rect == last) { Run("click " + Game.Shot(hit.At.x) + " " + Game.Shot(hit.At.y), "frames 3"); return; }
                        last = hit.Rect;
                        Run("frames 5");
                        continue;
                    }
                    Run("wheel 400 450 2", "frames 30");
                }
                throw new Xunit.Sdk.XunitException("no \"" + what + "\" on the guest's page:\n" + Run("screen"));
            }

            public static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

            public void Dispose()
            {
                try { proc.Kill(true); } catch (InvalidOperationException) { }
                proc.WaitForExit(5000);
                RoomLink.Stop();
                for (int i = 0; i < 400 && PhotonNetwork.PlayerListOthers.Any(p => p.NickName == nick); i++) { game.Host.Step(1); Thread.Sleep(5); }
                try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                Assert.False(PhotonNetwork.PlayerListOthers.Any(p => p.NickName == nick), nick + " is still in the room");
            }

            // The start program next to the tests, or the one its own build put beside them.
            static string StartDll()
            {
                string here = Path.GetDirectoryName(typeof(Start.Host).Assembly.Location);
                if (File.Exists(Path.Combine(here, "Start.runtimeconfig.json"))) return Path.Combine(here, "Start.dll");
                return Path.GetFullPath(Path.Combine(here, "..", "..", "Start", "debug", "Start.dll"));
            }
        }
    }
}
