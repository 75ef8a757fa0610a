using System;
using System.Linq;
using AllInOneHost.Features;
using AllInOneHost.Game;
using Photon.Pun;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace AllInOneHost.Tests
{
    // The game fixes (Mending): each fault made to happen the way the game would meet it, and the fix seen acting.
    [Collection("game")]
    public sealed class MendingTests
    {
        readonly Game game;
        public MendingTests(Game game) => this.game = game;

        void InLevel()
        {
            game.Players("Bob", "Ann");
            if (!SemiFunc.RunIsLevel()) game.FreshLevel();
            game.Whole();
            game.Calm();
            game.Close();
            game.Log();
        }

        // A newcomer joins the running level once the room has opened again after the level was built.
        void Join(string nick)
        {
            for (int i = 0; i < 60 && !PhotonNetwork.CurrentRoom.IsOpen; i++) game.Run("frames 10");
            Assert.Equal("", game.Run("join " + nick));
        }

        static bool Told(string text) => BepInEx.Logging.ManualLogSource.Lines.Any(l => l.Contains(text));

        static PlayerAvatar Body(string nick) => GameBoot.Avatar(PhotonNetwork.PlayerListOthers.First(p => p.NickName == nick));

        // A monster spawned the way the Spawn page does it; its body.
        Enemy Monster(string raw)
        {
            Moves.Run(Maker.Spawn(Maker.Ready.First(e => e.Raw == raw), 1, _ => { }));
            game.Run("frames 5");
            return Maker.Spawned.Last(m => m.Go != null && m.Kind == Maker.Kind.Enemy).Go.GetComponentInChildren<Enemy>(true);
        }

        [Fact]
        public void EnemiesAndPlayersAreIntroducedToEachOtherAsEitherArrives()
        {
            InLevel();
            // The session beat gave the room's connection the longer timeout.
            var peer = (ExitGames.Client.Photon.PhotonPeer)PhotonNetwork.NetworkingClient.LoadBalancingPeer;
            Assert.Equal(30000, peer.DisconnectTimeout);
            var duck = Monster("Enemy - Duck");
            // Its sight checks know every player from the start, not only the one it saw.
            foreach (var p in World.Everyone()) Assert.True(duck.Vision.VisionTriggered.ContainsKey(p.photonView.ViewID));
            // Asked whether Bob sees it, its on-screen check gets an entry for him first.
            var bob = Body("Bob");
            var onScreen = duck.GetComponent<EnemyOnScreen>();
            onScreen.OnScreenPlayer.Remove(bob.photonView.ViewID);
            onScreen.GetOnScreen(bob);
            Assert.True(onScreen.OnScreenPlayer.ContainsKey(bob.photonView.ViewID));
            try
            {
                Join("Mia");
                game.Run("frames 70");
                var mia = Body("Mia");
                Assert.True(duck.Vision.VisionTriggered.ContainsKey(mia.photonView.ViewID));
                string log = game.Log();
                Assert.Contains("[mend] a new player was introduced to", log);
                Assert.Contains($"x {World.Everyone().Count} player(s) introduced", log);
            }
            finally { game.Run("leave Mia"); game.Calm(); }
        }

        [Fact]
        public void MonstersAndAReviveItemLetGoOfAPlayerWhoLeft()
        {
            InLevel();
            try
            {
                Join("Mia");
                Join("Ned");
                var mia = Body("Mia");
                var ned = Body("Ned");
                var tumbler = Monster("Enemy - Tumbler").GetComponent<EnemyTumbler>();
                var thrower = Monster("Enemy - Valuable Thrower").GetComponent<EnemyValuableThrower>();
                tumbler.enemy.SetChaseTarget(mia);
                thrower.enemy.SetChaseTarget(mia);
                // Ned dies; a revive item lies by his head and takes him as its target.
                ned.PlayerDeath(-1);
                Moves.Run(Maker.Spawn(Maker.Ready.First(e => e.Raw == "Item Revive"), 1, _ => { }));
                game.Run("frames 5");
                var reviver = UnityEngine.Object.FindObjectsByType<ItemReviveItem>(FindObjectsSortMode.None).Last();
                reviver.transform.position = ned.playerDeathHead.transform.position;
                game.Run("frames 5");
                Assert.True(reviver.hasTarget);
                Assert.Equal(EnemyTumbler.State.Attack, tumbler.currentState);
                game.Log();
                int miaView = mia.photonView.ViewID;
                game.Run("leave Mia", "leave Ned", "frames 3");
                // A grab link naming Mia comes in late, twice: the throw is named once, then only counted.
                var loot = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).First().GetComponent<PhysGrabObject>();
                loot.photonView.RPC("GrabLinkRPC", RpcTarget.All, miaView);
                loot.photonView.RPC("GrabLinkRPC", RpcTarget.All, miaView);
                // The thrower's game asks it to fetch a valuable for its (gone) target.
                thrower.StateGetValuable();
                // Both monsters were calmed by the fix (a calm state holds the chase off for two seconds).
                Assert.True(tumbler.enemy.DisableChaseTimer > 1f);
                Assert.Equal(EnemyValuableThrower.State.Idle, thrower.currentState);
                Assert.True(thrower.enemy.DisableChaseTimer > 1f);
                Assert.False(reviver.hasTarget);
                string log = game.Log();
                Assert.DoesNotContain("Exception", log.Replace("threw NullReferenceException", ""));
                // Each of these is told once a session (an earlier test may have told it first).
                Assert.True(Told("[mend] a Tumbler's target left the game: it stops chasing"));
                Assert.True(Told("[mend] a Valuable Thrower's target left the game: it goes back to idle"));
                Assert.True(Told("[mend] a revive item's dead player left the game"));
                Assert.Single(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("[mend] PhysGrabObject.GrabLinkRPC threw NullReferenceException; caught"));
            }
            finally { game.Run("leave Mia", "leave Ned"); game.Calm(); }
        }

        [Fact]
        public void AGnomeWithAStaleNumberGetsAFreshOne()
        {
            InLevel();
            // Its repair is told at most once per ten seconds of the game's clock.
            while (Time.unscaledTime < 11f) game.Run("frames 60");
            Moves.Run(Maker.Spawn(Maker.Ready.First(e => e.Raw == "Enemy Group - 3 Gnome"), 1, _ => { }));
            game.Run("frames 30");
            var gnome = UnityEngine.Object.FindObjectsByType<EnemyGnome>(FindObjectsSortMode.None).First();
            var director = EnemyGnomeDirector.instance;
            // A number from before the level, which its director never gave out.
            director.gnomes.Remove(gnome);
            gnome.directorIndex = 42;
            game.Run("frames 5");
            Assert.Equal(gnome, director.gnomes[gnome.directorIndex]);
            Assert.True(director.destinations.Count >= director.gnomes.Count);
            Assert.Contains("[mend] a Gnome held number 42 while its director knew", game.Log());
            game.Calm();
        }

        [Fact]
        public void TheHostsPupilMessageGoesOutAtMostTenTimesASecond()
        {
            InLevel();
            var me = PlayerAvatar.instance;
            game.Run("frames 10");
            me.OverridePupilSize(1.3f, 0.5f);
            me.OverridePupilSize(2f, 0.5f);      // again within the same frame: held back
            Assert.Equal(1.3f, me.pupilSizeMultiplier);
            Assert.True(float.IsNaN(me.overridePupilNetworkTime));
            game.Run("frames 10");
            me.OverridePupilSize(2f, 0.5f);
            Assert.Equal(2f, me.pupilSizeMultiplier);
            // A remote body is never held back.
            var bob = Body("Bob");
            bob.OverridePupilSizeActivate(1.3f, 0.5f);
            bob.OverridePupilSizeActivate(2f, 0.5f);
            Assert.Equal(2f, bob.pupilSizeMultiplier);
        }

        [Fact]
        public void AMicSliderHidesItsPointerWhileASteamButtonOfItsRowIsPointedAt()
        {
            game.Players("Bob", "Ann");
            game.LobbyMenu();
            game.Close();
            var sliders = UnityEngine.Object.FindObjectsByType<MenuSliderPlayerMicGain>(FindObjectsSortMode.None).ToList();
            MenuSlider Of(string nick) => sliders.First(g => g.playerAvatar != null && g.playerAvatar.playerName == nick).GetComponent<MenuSlider>();
            var bob = Of("Bob");
            var ann = Of("Ann");
            var host = sliders.First(g => g.playerAvatar == PlayerAvatar.instance).GetComponent<MenuSlider>();
            // The pointer is over Bob's steam button on his slider, and over the steam button of Ann's row.
            bob.GetComponentInChildren<MenuElementSliderPlayerMicGainSteam>().GetComponent<MenuElementHover>().isHovering = true;
            ann.GetComponentInParent<MenuPlayerListed>().GetComponentInChildren<MenuPlayerListedSteam>().GetComponent<MenuElementHover>().isHovering = true;
            game.Run("frames 2");
            Assert.False(bob.barPointer.gameObject.activeSelf);
            Assert.Equal(-999f, bob.barPointer.localPosition.x);
            Assert.False(ann.barPointer.gameObject.activeSelf);
            Assert.True(host.barPointer.gameObject.activeSelf);
            Assert.Equal(host.value * 100f, host.barPointer.localPosition.x, 3);
        }

        [Fact]
        public void AStartRequestForAPointAlreadyOpenIsIgnored()
        {
            game.Players("Bob", "Ann");
            game.FreshLevel();
            game.Calm();
            game.Log();
            var round = RoundDirector.instance;
            var points = round.extractionPointList.Select(g => g.GetComponent<ExtractionPoint>()).Where(p => p.currentState == ExtractionPoint.State.Idle).ToList();
            var first = points[0];
            round.RequestExtractionPointActivation(first.photonView.ViewID);
            game.Run("frames 3");
            Assert.Equal(ExtractionPoint.State.Active, first.currentState);
            // A second request for the point already open (a press that came in late) is not carried out.
            round.RequestExtractionPointActivation(first.photonView.ViewID);
            game.Run("frames 3");
            Assert.Equal(ExtractionPoint.State.Active, first.currentState);
            Assert.Contains($"[mend] extraction point {first.photonView.ViewID} is 'Active': the start request is ignored", game.Log());
            game.FreshLevel();
        }

        [Fact]
        public void AJoinRefusedAsFullIsAskedAgainFourTimesThenLeftToTheGame()
        {
            var connect = UnityEngine.Object.FindObjectsByType<NetworkConnect>(FindObjectsSortMode.None).First();
            var data = DataDirector.instance;
            string was = data.networkJoinServerName;
            data.networkJoinServerName = "Friends Room";
            connect.joinFailed = false;
            game.Log();
            try
            {
                // Photon answers the join: the room is full.
                for (int i = 0; i < 4; i++) connect.OnJoinRoomFailed(32765, "Game full");
                Assert.False(connect.joinFailed);
                string log = game.Log();
                Assert.Contains("[mend] joining 'Friends Room' was refused (32765): try 1 of 4 in 5 s", log);
                Assert.Contains("try 4 of 4 in 5 s", log);
                connect.OnJoinRoomFailed(32765, "Game full");
                Assert.True(connect.joinFailed);
                // Any other answer is the game's at once.
                connect.joinFailed = false;
                connect.OnJoinRoomFailed(32758, "Game does not exist");
                Assert.True(connect.joinFailed);
            }
            finally { data.networkJoinServerName = was; connect.joinFailed = false; }
        }

        [Fact]
        public void AnItemKeptInAnExtraSlotGoesBackIntoItWhenItIsNamedAgain()
        {
            InLevel();
            var bob = Body("Bob");
            var items = UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None)
                .Where(i => !i.isEquipped && i.photonView != null && i.GetComponent<ItemAttributes>() != null).Take(2).ToList();
            string kept = "Item Mend Kept/1", plain = "Item Mend Plain/1";
            // The game saves what Bob carries: one item in his fourth slot, one in his first.
            StatsManager.instance.PlayerInventoryUpdate(bob.steamID, kept, 3);
            StatsManager.instance.PlayerInventoryUpdate(bob.steamID, plain, 0);
            try
            {
                // The next level names its items.
                PunManager.instance.SetItemName(kept, items[0].photonView.ViewID);
                PunManager.instance.SetItemName(plain, items[1].photonView.ViewID);
                game.Run("frames 200");
                Assert.True(items[0].isEquipped);
                Assert.Equal(3, items[0].inventorySpotIndex);
                Assert.Equal(bob.photonView.ViewID, items[0].ownerPlayerId);
                Assert.False(items[1].isEquipped);
                Assert.Contains("[mend] 'Item Mend Kept/1' went back into slot 4", game.Log());
            }
            finally
            {
                StatsManager.instance.PlayerInventoryUpdate(bob.steamID, "", 3);
                StatsManager.instance.PlayerInventoryUpdate(bob.steamID, "", 0);
                if (items[0].isEquipped) items[0].RequestUnequip();
            }
        }

        [Fact]
        public void KinematicVelocityWarningsAreDroppedAndPlainLinesCarryNoTrace()
        {
            game.Log();
            // The engine's warning for a velocity set on a kinematic body, and another warning.
            Debug.LogWarning("Setting linear velocity of a kinematic body is not supported.");
            Debug.LogWarning("Setting up the level took long.");
            string log = game.Log();
            Assert.DoesNotContain("kinematic body", log);
            Assert.Contains("Setting up the level took long.", log);
            Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
            Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Warning));
        }

        [Fact]
        public void ADroppedVoiceConnectionGetsTheMicrophoneRestartedWhenItIsBack()
        {
            InLevel();
            var mine = PlayerVoiceChat.instance;
            var voice = mine.recorder.voice;
            PunVoiceClient.Instance.Drop(Photon.Realtime.DisconnectCause.ServerTimeout);
            game.Run("frames 200");
            string log = game.Log();
            Assert.Contains("[mend] voice chat dropped (ServerTimeout) and is back: the microphone restarted so the others hear you again", log);
            Assert.NotSame(voice, mine.recorder.voice);
            Assert.True(mine.recorder.IsRecording);
            // Photon Voice's own lines are written by the fix: stamped, with the level spelled out.
            Assert.Contains("[Info] [VoiceConnection] [VoiceConnection] Voice client state Joined -> Disconnected", log);
            Assert.DoesNotContain("[PV]", log);
        }

        [Fact]
        public void ASpeakerThatHearsNothingOfATalkingPlayerIsMended()
        {
            InLevel();
            var link = PunVoiceClient.Instance;
            PlayerVoiceChat Chat(string nick) => RunManager.instance.voiceChats.First(v => v != null && v.photonView.Owner != null && v.photonView.Owner.NickName == nick);
            var bob = Chat("Bob");
            var ann = Chat("Ann");
            var bobSpeaker = bob.GetComponent<Speaker>();
            var annSpeaker = ann.GetComponent<Speaker>();
            Assert.True(bobSpeaker.IsLinked && annSpeaker.IsLinked);
            // Bob's voice restarts: a new stream arrives while his speaker still plays the old one.
            var old = bobSpeaker.RemoteVoice;
            link.AddRemoteVoice(old.PlayerId, bob.photonView.ViewID);
            Assert.NotSame(old, bobSpeaker.RemoteVoice);
            Assert.True(bobSpeaker.IsPlaying);
            Assert.Contains("[mend] Bob restarted their voice before the old stream ended: the new one plays", game.Log());
            // Both talk; Bob's playback has stopped and Ann's speaker lost its stream.
            bob.Speak(8f);
            ann.Speak(8f);
            bobSpeaker.StopPlayback();
            annSpeaker.Unlink();
            game.Run("frames 280");
            Assert.True(bobSpeaker.IsPlaying);
            Assert.True(annSpeaker.IsLinked);
            string log = game.Log();
            Assert.Contains("[mend] Bob's voice arrived but did not play: playback restarted", log);
            Assert.Contains("[mend] Ann talked but could not be heard: their current voice stream is linked", log);
        }

        [Fact]
        public void ABodyWhoseVoiceObjectWasReplacedIsLinkedToTheNewOne()
        {
            InLevel();
            var bob = Body("Bob");
            var old = bob.voiceChat;
            Assert.NotNull(old);
            // Bob's voice object is made again: the old one goes as the new one comes.
            UnityEngine.Object.Destroy(old.gameObject);
            GameBoot.AddPlayer(bob.photonView.Owner);
            game.Run("frames 3");
            Assert.True(bob.voiceChat != null);
            Assert.NotSame(old, bob.voiceChat);
            Assert.Same(bob, bob.voiceChat.playerAvatar);
            Assert.Contains("[mend] Bob's body lost its voice object: linked to the current one", game.Log());
        }
    }
}
