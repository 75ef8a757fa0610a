/*
 * Checks the mod's hotkeys in the shared running game. Each test binds a key through With, sends
 * key events with game.Run, and reads the mod's static state (Powers, Deeds, Pockets, Pilot), the
 * screen text or the log. With puts the old binding back in a finally, so a failed assert cannot
 * leave a key bound for later tests. The tests after the hotkeys check parts of the mod that act
 * by themselves: they set up a broken game state by hand, run frames, and expect the mod to have
 * repaired it and logged what it did.
 */
using System;
using System.Linq;
using AllInOneHost.Features;
using AllInOneHost.Game;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    // The hotkeys: each with its default key, again after it is rebound, and none while a text field has focus.
    [Collection("game")]
    public sealed class HotkeyTests
    {
        /// <summary>
        /// The running game these tests share with the rest of the "game" collection.
        /// </summary>
        readonly Game game;
        public HotkeyTests(Game game) => this.game = game;

        void InLevel()
        {
            game.Players("Bob", "Ann");
            game.FreshLevel();
            // The window is closed, so the keys are sent with no window open.
            game.Close();
            game.Log();
        }

        // Binds the key for the work, then puts the old key back.
        void With(ConfigEntry<KeyCode> entry, KeyCode key, Action work)
        {
            // The old key is kept so the finally can bind it again; nested calls put their keys
            // back innermost first.
            KeyCode was = entry.Value;
            entry.Value = key;
            try { work(); }
            finally { entry.Value = was; game.Run("frames 2"); }
        }

        static PlayerController Pc => PlayerController.instance;

        [Fact]
        public void FlyNoclipAndOneShotKeys_UnboundDoNothing_BoundToggle()
        {
            InLevel();
            // The Fly key ships unbound, so F9 alone must do nothing.
            Assert.Equal(KeyCode.None, Opt.Keys.Fly.Value);
            game.Run("key F9", "frames 3");
            Assert.False(Powers.Flying);
            With(Opt.Keys.Fly, KeyCode.F9, () => With(Opt.Keys.Noclip, KeyCode.F10, () => With(Opt.Keys.OneShot, KeyCode.F11, () =>
            {
                game.Run("key F9", "frames 3");
                Assert.True(Powers.Flying && Powers.Ghosting);      // the Fly key also sets noclip
                // Flying turns gravity off on the player's rigidbody, and turning it off turns
                // gravity back on.
                Assert.False(Pc.rb.useGravity);
                game.Run("key F9", "frames 3");
                Assert.False(Powers.Flying || Powers.Ghosting);
                Assert.True(Pc.rb.useGravity);
                game.Run("key F10", "frames 3");
                // The Noclip key also sets flying.
                Assert.True(Powers.Ghosting && Powers.Flying);
                game.Run("key F10", "frames 3");
                Assert.False(Powers.Ghosting);
                game.Run("key F11", "frames 3");
                Assert.True(Powers.Lethal);
                game.Run("key F11", "frames 3");
                Assert.False(Powers.Lethal);
            })));
            // Makes sure the host is not left flying for the next test.
            if (Powers.Flying) Powers.SetFlying(false);
        }

        [Fact]
        public void NoHotkeyFiresWhileATextFieldHasFocus()
        {
            InLevel();
            With(Opt.Keys.Fly, KeyCode.F9, () => With(Opt.Keys.God, KeyCode.F10, () => With(Opt.Keys.Overlay, KeyCode.F11, () =>
            {
                game.Open("Settings");
                // Clicking the search field gives it focus, so the F keys go to the field as text;
                // Escape then leaves it.
                game.Run("click \"Search\"", "key F9", "key F10", "key F11", "key Escape", "frames 3");
                Assert.False(Powers.Flying);
                Assert.False(Deeds.GodSelf);
                // Overlay still on means F11 did not toggle it.
                Assert.True(Opt.Me.Overlay.Value);
                // Clicking the Settings tab takes the focus from the field, so F10 reaches God
                // again.
                game.Run("click \"Settings\"", "frames 2", "key F10", "frames 3");
                Assert.True(Deeds.GodSelf);   // with the focus gone the key works again
                game.Run("key F10", "frames 3");
                Assert.False(Deeds.GodSelf);
            })));
            game.Close();
        }

        [Fact]
        public void MaxUpgradesKeyGivesTheUpgradeAmountOfEveryUpgrade()
        {
            InLevel();
            var me = PlayerAvatar.instance;
            // Clearing the host's upgrades first means the key has to add each one from zero.
            Upgrades.ClearMine(me);
            game.Run("frames 3");
            With(Opt.Keys.MaxUpgrades, KeyCode.F9, () =>
            {
                game.Run("key F9", "frames 10");
                string world = game.World();
                // The host's upgrades are on the line just after "Host (you)" in the world dump.
                string mine = world.Split('\n').SkipWhile(l => !l.Contains("Host (you)")).Skip(1).First();
                Assert.Contains("Health " + Opt.Team.UpgradeAmount.Value, mine);
            });
            Upgrades.ClearMine(me);
            game.Run("frames 3");
        }

        [Fact]
        public void OverlayAndPlayersPanelKeysShowAndHideThem()
        {
            InLevel();
            With(Opt.Keys.Overlay, KeyCode.F9, () => With(Opt.Keys.PlayersPanel, KeyCode.F10, () =>
            {
                // The overlay is on before the key is pressed, so its FPS text is already showing.
                Assert.Contains(" FPS ", game.Screen());
                game.Run("key F9", "frames 2");
                Assert.DoesNotContain(" FPS ", game.Screen());
                game.Run("key F9", "frames 2");
                Assert.Contains(" FPS ", game.Screen());
                game.Run("key F10", "frames 2");
                Assert.Contains("Player Actions", game.Screen());
                game.Run("key F10", "frames 2");
                Assert.DoesNotContain("Player Actions", game.Screen());
            }));
            // The overlay is switched back on for the tests after this one.
            Opt.Me.Overlay.Value = true;
        }

        [Fact]
        public void SlotViewerKeyGAndReboundAndTheExtraSlotKeys()
        {
            InLevel();
            bool viewer = Opt.Me.SlotViewer.Value;
            Opt.Me.SlotViewer.Value = true;
            try
            {
                // Closes the viewer if an earlier test left it open, so that G here opens it.
                if (Pockets.ViewerOpen) game.Run("key G", "frames 2");
                Assert.Equal(KeyCode.G, Opt.Keys.SlotViewer.Value);
                game.Run("key G", "frames 3");
                Assert.Contains("Slot Viewer  (", game.Screen());
                game.Run("key G", "frames 3");
                Assert.DoesNotContain("Slot Viewer  (", game.Screen());
                With(Opt.Keys.SlotViewer, KeyCode.F9, () =>
                {
                    game.Run("key F9", "frames 3");
                    Assert.Contains("Slot Viewer  (", game.Screen());
                    game.Run("key F9", "frames 3");
                    Assert.DoesNotContain("Slot Viewer  (", game.Screen());
                });
                // The battery in hand goes into extra slot 4 by its key, and by the key it is rebound to.
                game.Run("key G", "frames 3", "key Alpha4", "frames 5");
                Assert.Contains("inventory: 4: Item Drone Battery", game.World());
                game.Run("key Alpha4", "frames 5");
                Assert.DoesNotContain("inventory: 4:", game.World());
                // The first entry of SlotKeys belongs to slot 4, so binding it to F9 moves the
                // battery the same way.
                With(Opt.Me.SlotKeys[0], KeyCode.F9, () =>
                {
                    game.Run("key G", "frames 3", "key F9", "frames 5");
                    Assert.Contains("inventory: 4: Item Drone Battery", game.World());
                    game.Run("key F9", "frames 5");
                });
                if (Pockets.ViewerOpen) game.Run("key G", "frames 2");
            }
            finally { Opt.Me.SlotViewer.Value = viewer; }
        }

        [Fact]
        public void EscapeStopsAGroupTeleportPartWay()
        {
            InLevel();
            int batch = Opt.Loot.BatchSize.Value;
            float pause = Opt.Loot.StepPause.Value;
            // One player per batch and a 2-second pause between batches leave time to press Escape
            // after the first teleport.
            Opt.Loot.BatchSize.Value = 1;
            Opt.Loot.StepPause.Value = 2f;
            try
            {
                game.Open("Home");
                game.Run("click \"Teleport All To Extraction\"", "frames 2");
                game.Close();
                // Escape comes two frames into the first pause, so only one of the three players
                // has moved.
                game.Run("key Escape", "frames 150");
                string log = game.Log();
                Assert.True(log.Contains("[haul] players 1/3"), log + Haul.Status);
                // The status line records the cancel and how far the teleport got.
                Assert.StartsWith("Cancelled - Teleported 1/3", Haul.Status);
            }
            finally { Opt.Loot.BatchSize.Value = batch; Opt.Loot.StepPause.Value = pause; game.FreshLevel(); }
        }

        [Fact]
        public void PilotExtractionEnterAndNextCartKeys_DefaultAndRebound()
        {
            InLevel();
            Opt.Pilot.Enabled.Value = true;
            try
            {
                game.Run("key I", "frames 3");
                Assert.Contains("[pilot] steering ", game.Log());
                game.Run("key K", "frames 10");
                Assert.StartsWith("heading for the extraction", Pilot.Ghost.Status);
                // K switches extraction driving off again before U starts opening the extraction
                // and driving in; U is pressed once more afterwards.
                game.Run("key K", "key U", "frames 10");
                Assert.StartsWith("opening the extraction and driving in", Pilot.Ghost.Status);
                game.Run("key U", "frames 3");
                With(Opt.Pilot.ExtractionKey, KeyCode.F9, () =>
                {
                    // Once the extraction key is rebound, K leaves the pilot idle.
                    game.Run("key K", "frames 3");
                    Assert.StartsWith("idle", Pilot.Ghost.Status);
                    game.Run("key F9", "frames 10");
                    Assert.StartsWith("heading for the extraction", Pilot.Ghost.Status);
                    game.Run("key F9", "frames 3");
                });
            }
            finally { Opt.Pilot.Enabled.Value = false; }
        }
            // ---- the parts that act by themselves ----

        [Fact]
        public void MentalistWatchEndsAnAttackWithNoLivingMentalist()
        {
            InLevel();
            // A Mentalist from the spawn list, unless the level has one.
            if (!UnityEngine.Object.FindObjectsByType<FloaterAttackLogic>(FindObjectsSortMode.None).Any())
            {
                // Spawns one Floater from the list of ready spawns when the level has none.
                Moves.Run(Maker.Spawn(Maker.Ready.First(e => e.Raw == "Enemy - Floater"), 1, _ => { }));
                game.Run("frames 20");
            }
            var attack = UnityEngine.Object.FindObjectsByType<FloaterAttackLogic>(FindObjectsSortMode.None).First();
            // Bob's avatar is looked up through his network player.
            var bob = GameBoot.Avatar(Photon.Pun.PhotonNetwork.PlayerListOthers.First(p => p.NickName == "Bob"));
            // Its attack holds Bob up while the Mentalist's mind stops.
            var mind = attack.controller;
            attack.capturedPlayerAvatars.Add(bob);
            attack.StateSet(FloaterAttackLogic.FloaterAttackState.Levitate);
            // Turning the Floater's controller off for 90 frames lets the attack go on with
            // nothing running it.
            mind.enabled = false;
            game.Run("frames 90");
            mind.enabled = true;
            Assert.Equal(FloaterAttackLogic.FloaterAttackState.End, attack.state);
            // Ending the attack also lets go of every player it held.
            Assert.Empty(attack.capturedPlayerAvatars);
            Assert.Contains("[mentalist] an attack ran on with no living Mentalist behind it: ended, 1 player(s) let go", game.Log());
            // A fresh level clears the spawned Mentalist out before the next test.
            game.FreshLevel();
        }

        [Fact]
        public void LevelEndDoesNotWaitForAPlayerStillLoading()
        {
            InLevel();
            var bob = GameBoot.Avatar(Photon.Pun.PhotonNetwork.PlayerListOthers.First(p => p.NickName == "Bob"));
            // Bob is marked as still loading, while Ann is left as she is.
            bob.levelAnimationCompleted = false;   // Bob's game is still loading this level
            game.Open("Home");
            game.Run("click \"Launch Next Level\"");
            game.Close();
            // The game would hold the change for Bob's outro for ten seconds; here it goes at once.
            game.Run("frames 90");
            // The level change must be done or already gone by this point.
            Assert.True(RunManager.instance.restartingDone || !RunManager.instance.restarting);
            game.Settle();
            string log = game.Log();
            Assert.Contains("[join] end of level: not waiting for Bob, whose game is still loading", log);
            // Ann had finished loading, so she must not be named.
            Assert.DoesNotContain("not waiting for Ann", log);
            Assert.Contains("state Main", game.World());
        }
            /// <summary>
            /// Sets the engine frame time by hand and fills Photon's outgoing queue, then checks
            /// the frame meter text and the load warnings each produces.
            /// </summary>
            [Fact]
        public void FrameMeterFiguresAndLoadWatchFollowSlowFramesAndABackedUpNetwork()
        {
            InLevel();
            var peer = Photon.Pun.PhotonNetwork.NetworkingClient.LoadBalancingPeer;
            try
            {
                // Frames of 1/30 s must show 30 FPS and 33.3 ms after 150 frames.
                EngineLoop.FrameSeconds = 1f / 30f;
                game.Run("frames 150");
                Assert.Contains("30 FPS   33.3 ms", game.Screen());
                // 150 queued messages is past the warning size of 100 named in the expected log
                // line.
                peer.QueuedOutgoingCommands = 150;
                // Spawning a grenade is what makes the watch check the load and write its line.
                Moves.Run(Maker.Spawn(Maker.Ready.First(e => e.Raw == "Item Grenade Explosive"), 1, _ => { }));
                game.Run("frames 2");
                Assert.Contains("(network, 150 messages queued (Photon's warning size is 100)); it carries on", game.Log());
                peer.QueuedOutgoingCommands = 0;
                // Half-second frames: past the engine's ceiling, and thirty seconds go by in sixty frames.
                EngineLoop.FrameSeconds = 0.5f;
                game.Run("frames 62");
                Assert.Matches(@"\[perf\] [^\n]*\d", game.Log());
                Moves.Run(Maker.Spawn(Maker.Ready.First(e => e.Raw == "Item Grenade Explosive"), 1, _ => { }));
                game.Run("frames 2");
                Assert.Contains("(game, ", game.Log());
            }
            finally { EngineLoop.FrameSeconds = 1f / 60f; peer.QueuedOutgoingCommands = 0; game.Run("frames 150"); game.FreshLevel(); }
        }
            /// <summary>
            /// Sends health updates to a cosmetic box and checks the share its bar aims for.
            /// </summary>
            [Fact]
        public void BoxHealthBarTakesPointsAsAShareAndDropsNaN()
        {
            InLevel();
            var box = UnityEngine.Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None).First();
            // A health of 50 becomes a share of 0.5.
            box.photonView.RPC("HealthUpdateRPC", Photon.Pun.RpcTarget.All, 50f);
            Assert.Equal(0.5f, box.healthAmountTarget, 3);
            // NaN is dropped: the share stays at 0.5.
            box.photonView.RPC("HealthUpdateRPC", Photon.Pun.RpcTarget.All, float.NaN);
            Assert.Equal(0.5f, box.healthAmountTarget, 3);
            box.photonView.RPC("HealthUpdateRPC", Photon.Pun.RpcTarget.All, 1f);
            Assert.Contains("as a box's health share (the game uses 0 to 1, the bar would stretch): used as 0.50", game.Log());
        }

        [Fact]
        public void TheBangerFixGivesABangerWithAStaleNumberAFreshOne()
        {
            InLevel();
            Moves.Run(Maker.Spawn(Maker.Ready.First(e => e.Raw == "Enemy Group - 2 Bang"), 1, _ => { }));
            game.Run("frames 30");
            var banger = UnityEngine.Object.FindObjectsByType<EnemyBang>(FindObjectsSortMode.None).First();
            var director = EnemyBangDirector.instance;
            // A number from before the level, which its director never gave out.
            director.units.Remove(banger);
            banger.directorIndex = 99;
            game.Run("frames 5");
            // The director's list must now hold the Banger at whatever number it holds.
            Assert.Equal(banger, director.units[banger.directorIndex]);
            Assert.Contains("[mend] a Banger held number 99 while its director knew", game.Log());
            game.FreshLevel();   // no Bangers left beside the host for the next test
        }
            /// <summary>
            /// Checks that a beam still showing for a player whose grabber is off gets hidden.
            /// </summary>
            [Fact]
        public void GrabBeamsHideABeamLeftShowingWhoseGrabberIsOff()
        {
            InLevel();
            var bob = GameBoot.Avatar(Photon.Pun.PhotonNetwork.PlayerListOthers.First(p => p.NickName == "Bob"));
            var beam = bob.GetComponentInChildren<PhysGrabBeam>(true);
            // Bob's grabber is off before the beam is shown.
            Assert.False(bob.physGrabber.physGrabBeamActive);
            // The message that switched Bob's beam off was lost: it still shows here.
            beam.Show(true);
            game.Run("frames 3");
            // Three frames later the beam's line renderer must be off.
            Assert.False(beam.lineRenderer.enabled);
        }
            /// <summary>
            /// Checks that an equipped item whose slot lost its link gets linked to that slot
            /// again.
            /// </summary>
            [Fact]
        public void SlotKeeperLinksAnEquippedItemTheSlotLost()
        {
            InLevel();
            // G opens the viewer and Alpha1 is held down to equip the item in the first slot.
            game.Run("key G", "frames 3", "down Alpha1");
            var spot = Inventory.instance.inventorySpots[0];
            var item = spot.CurrentItem;
            Assert.NotNull(item);
            // The host's answer came, but the slot was not linked to it.
            spot.CurrentItem = null;
            // Releasing the key and waiting 60 frames gives the slot time to be linked again.
            game.Run("up Alpha1", "frames 60");
            Assert.Equal(item, spot.CurrentItem);
            Assert.Contains("was not linked to slot 1 when the host's answer came; linked now", game.Log());
            game.Run("key Alpha1", "frames 5");
        }
            /// <summary>
            /// Checks through reflection that the header emblem was built at boot and that its
            /// clock runs once the window is drawn.
            /// </summary>
            [Fact]
        public void TheHeaderEmblemIsBakedAtBootAndPaintedWithTheWindow()
        {
            // A plain badge in the boot log would mean the emblem was not baked.
            Assert.DoesNotContain("header emblem: drawn as a plain badge", game.BootLog);
            // The Crest type is looked up by name in the plug-in's assembly and its non-public
            // static fields are read.
            var crest = typeof(HostPlugin).Assembly.GetType("AllInOneHost.Ui.Crest");
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            Assert.True((bool)crest.GetField("built", flags).GetValue(null));
            var disc = crest.GetField("disc", flags).GetValue(null);
            // The texture sits in an instance field named Tex on the disc object.
            var tex = (Texture2D)disc.GetType().GetField("Tex", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(disc);
            // Baked and handed to the graphics card (no longer readable), at the emblem's size.
            Assert.True(tex.width > 16 && tex.height == tex.width && !tex.isReadable);
            game.Open("Settings");
            game.Run("frames 3");
            // With the Settings window open for three frames, the emblem's clock must have
            // started.
            Assert.True(AllInOneHost.Ui.Crest.Clock() > 0f);
            game.Close();
        }
    }
}
