using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AllInOneHost.Game;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using UnityEngine;

namespace AllInOneHost.Features
{
    /// <summary>
    /// The game's own per-frame problems, caught where they happen instead of repeating every frame:
    ///
    /// - EnemyOnScreen.GetOnScreen looks up a sight check per player and throws if the check was never
    ///   made for that player. Every player is introduced to every enemy's sight checks instead.
    /// - EnemyBang / EnemyGnome keep an index into their director's lists. An index the director never
    ///   gave out, or one from before the latest level, throws every frame.
    /// - EnemyTumbler keeps chasing its targetPlayer after that player left the game, and throws on it.
    /// - EnemyValuableThrower goes after playerTarget while that one is gone.
    /// - ItemReviveItem keeps a target whose body was destroyed, and throws on it.
    /// - CosmeticShopMachineAnimator.TokenLogic reads the inserting player before the machine has one.
    /// - a player's pupil event is sent every frame. It is sent at most ten times a second.
    /// - the microphone slider of a listed player reacts while its steam button is pointed at.
    /// - a player's voice can come back while the game still names the dead connection's object in
    ///   PlayerVoiceChat.instance. The old connection's leftovers are thrown away, and so are the
    ///   double voice objects that RunManager keeps for one view.
    /// </summary>
    internal static class Mending
    {
        /// <summary>
        /// Log times for Bangers and Gnomes: each kind writes one line per ten seconds.
        /// </summary>
        private static float _bangerToldAt;
        private static float _gnomeToldAt;

        private static void AttachBeasts()
        {
            // Every player becomes known to every enemy of the level as it joins, so the throwing sight
            // checks stop existing at all: a player is added under its own view id, exactly as on a join.
            Hooks.On(typeof(PlayerAvatar), "Awake", typeof(Mending), after: "AfterBodyMade");
            Hooks.On(typeof(EnemyVision), "Awake", typeof(Mending), after: "AfterVisionMade");
            Hooks.On(typeof(EnemyOnScreen), "Awake", typeof(Mending), after: "AfterScreenCheckMade");
            // The enemy is asking about this player right now.
            Hooks.On(typeof(EnemyOnScreen), "GetOnScreen", typeof(Mending), before: "BeforeScreenCheck");

            Hooks.On(typeof(EnemyTumbler), "Update", typeof(Mending), before: "BeforeTumblerFrame");
            Hooks.On(typeof(EnemyBang), "Update", typeof(Mending), before: "BeforeBangerFrame");
            Hooks.On(typeof(EnemyGnome), "Update", typeof(Mending), before: "BeforeGnomeFrame");
            Hooks.On(typeof(EnemyValuableThrower), "StateGetValuable", typeof(Mending), before: "BeforeThrowerFetch");
            Hooks.On(typeof(EnemyValuableThrower), "PlayerLookAt", typeof(Mending), before: "BeforeThrowerLook");
            Hooks.On(typeof(ItemReviveItem), "Update", typeof(Mending), before: "BeforeReviverFrame");
            Hooks.On(typeof(ItemReviveItem), "FixedUpdate", typeof(Mending), before: "BeforeReviverFrame");
            Hooks.On(typeof(CosmeticShopMachineAnimator), "TokenLogic", typeof(Mending), before: "BeforeMachineTokens");
            Hooks.On(typeof(PhysGrabber), "LateStart", typeof(Mending), after: "AfterGrabberStart");
            Hooks.On(typeof(PlayerAvatar), "OverridePupilSizeActivate", typeof(Mending), before: "BeforePupilMessage");
            Hooks.On(typeof(MenuSlider), "PointerLogic", typeof(Mending), before: "BeforeSliderPointer");
            QuietLog();
        }

        /// <summary>
        /// Each player is introduced on its own, so a player the enemy already knows does not stop
        /// the rest. No director or list means nothing is done.
        /// </summary>
        private static void IntroduceEveryone(Action<int> introduce)
        {
            GameDirector director = GameDirector.instance;
            if (director == null) return;
            if (director.PlayerList == null) return;
            foreach (PlayerAvatar player in director.PlayerList)
            {
                if (player == null) continue;
                if (player.photonView == null) continue;
                try
                {
                    introduce(player.photonView.ViewID);
                }
                catch (Exception) { /* already known */ }
            }
        }

        private static void AfterVisionMade(EnemyVision __instance)
        {
            try
            {
                IntroduceEveryone(__instance.PlayerAdded);
            }
            catch (Exception) { /* these still check for themselves */ }
        }

        private static void AfterScreenCheckMade(EnemyOnScreen __instance)
        {
            try
            {
                IntroduceEveryone(__instance.PlayerAdded);
            }
            catch (Exception) { /* these still check for themselves */ }
        }

        /// <summary>
        /// The asking player is added just before the lookup so it finds an entry; an add for a
        /// known player throws and is ignored.
        /// </summary>
        private static void BeforeScreenCheck(EnemyOnScreen __instance, PlayerAvatar _playerAvatar)
        {
            try
            {
                if (_playerAvatar == null) return;
                if (_playerAvatar.photonView == null) return;
                __instance.PlayerAdded(_playerAvatar.photonView.ViewID);
            }
            catch (Exception) { /* the original check keeps its own answer */ }
        }

        private static void AfterBodyMade(PlayerAvatar __instance)
        {
            try
            {
                if (__instance == null) return;
                if (__instance.photonView == null) return;
                GameDirector director = GameDirector.instance;
                if (director == null) return;
                // Only bodies already in the director's list are introduced.
                if (!director.PlayerList.Contains(__instance)) return;

                int viewId = __instance.photonView.ViewID;
                int met = 0;
                // Inactive enemies are included, so they know the player once they become active.
                foreach (EnemyVision vision in UnityEngine.Object.FindObjectsByType<EnemyVision>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (vision == null) continue;
                    try { vision.PlayerAdded(viewId); met++; }
                    catch (Exception) { /* already known */ }
                }
                foreach (EnemyOnScreen visual in UnityEngine.Object.FindObjectsByType<EnemyOnScreen>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (visual == null) continue;
                    try { visual.PlayerAdded(viewId); met++; }
                    catch (Exception) { /* already known */ }
                }
                if (met >= 1)
                {
                    // Keyed by view id, so each view is reported once.
                    Note($"met{viewId}", $"a new player was introduced to {met} enemy sight check(s) at once");
                }
            }
            catch (Exception) { /* the original Awake is untouched */ }
        }

        private static void BeforeBangerFrame(EnemyBang __instance)
        {
            try
            {
                EnemyBangDirector director = EnemyBangDirector.instance;
                if (director == null) return;
                if (!director.setup) return;
                if (__instance == null) return;
                // Its own number is kept while the directors still agree: the per frame cost of this
                // patch is the two list reads on top of the original, nothing more.
                int mine = __instance.directorIndex;
                // The fast path needs the index inside both lists and pointing back at this
                // Banger. Only then does the original update run untouched.
                if (mine >= 0 && mine < director.destinations.Count && mine < director.units.Count && director.units[mine] == __instance) return;

                // Read before SetupSingle so the log line shows the count the stale index was
                // checked against.
                int numbers = director.units.Count;
                // No number yet, or one this director never gave out: it gets a fresh one.
                if (!director.units.Contains(__instance)) director.SetupSingle(__instance);
                int got = director.units.IndexOf(__instance);
                // SetupSingle may still leave it out of the list: the original update then runs as
                // it would have.
                if (got < 0) return;
                __instance.directorIndex = got;
                // A number reused from before the latest level has no destination of its own yet.
                while (director.destinations.Count <= got) director.destinations.Add(__instance.transform.position);

                // One line per 10 seconds of unscaled time for all Bangers together; the repair
                // itself runs every time.
                if (Time.unscaledTime - _bangerToldAt <= 10f) return;
                _bangerToldAt = Time.unscaledTime;
                HostPlugin.Journal.LogInfo($"[mend] a Banger held number {mine} while its director knew {numbers} Banger(s) and {director.destinations.Count} spot(s): it is number {got} now (no more error every frame)");
            }
            catch (Exception) { /* the original update still carries its own answer */ }
        }

        private static void BeforeGnomeFrame(EnemyGnome __instance)
        {
            try
            {
                EnemyGnomeDirector director = EnemyGnomeDirector.instance;
                if (director == null) return;
                if (!director.setup) return;
                if (__instance == null) return;
                int mine = __instance.directorIndex;
                // Same rule as the Banger: a valid index that points back at this Gnome skips
                // everything below.
                if (mine >= 0 && mine < director.destinations.Count && mine < director.gnomes.Count && director.gnomes[mine] == __instance) return;

                int numbers = director.gnomes.Count;
                if (!director.gnomes.Contains(__instance)) director.SetupSingle(__instance);
                int got = director.gnomes.IndexOf(__instance);
                if (got < 0) return;
                __instance.directorIndex = got;
                while (director.destinations.Count <= got) director.destinations.Add(__instance.transform.position);

                if (Time.unscaledTime - _gnomeToldAt <= 10f) return;
                _gnomeToldAt = Time.unscaledTime;
                HostPlugin.Journal.LogInfo($"[mend] a Gnome held number {mine} while its director knew {numbers} Gnome(s) and {director.destinations.Count} spot(s): it is number {got} now (no more error every frame)");
            }
            catch (Exception) { /* the original update still carries its own answer */ }
        }

        private static void BeforeTumblerFrame(EnemyTumbler __instance)
        {
            try
            {
                EnemyTumbler.State state = __instance.currentState;
                // Only the states that follow a target are checked. Any other state runs the
                // original update without a look.
                if (state != EnemyTumbler.State.Investigate && state != EnemyTumbler.State.Notice && state != EnemyTumbler.State.Tell && state != EnemyTumbler.State.Attack) return;
                // Only the side that owns enemy state changes it.
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                PlayerAvatar target = __instance.targetPlayer;
                // Unity's bool conversion reads a destroyed avatar or part as false, so a gone
                // target or one without a vision transform falls through.
                if (target && target.PlayerVisionTarget && target.PlayerVisionTarget.VisionTransform) return;
                // An attack ends in Lost and the earlier chase states end in Idle.
                EnemyTumbler.State calmer = state == EnemyTumbler.State.Attack ? EnemyTumbler.State.Lost : EnemyTumbler.State.Idle;
                __instance.UpdateState(calmer);
                Note("tumbler", $"a Tumbler's target left the game: it stops chasing ({state} to {calmer})");
            }
            catch (Exception) { /* the original update still carries its own answer */ }
        }

        private static bool BeforeThrowerFetch(EnemyValuableThrower __instance)
        {
            try
            {
                if (__instance.playerTarget != null) return true;
                if (SemiFunc.IsMasterClientOrSingleplayer()) __instance.UpdateState(EnemyValuableThrower.State.Idle);
                Note("thrower", "a Valuable Thrower's target left the game: it goes back to idle");
                // false skips StateGetValuable on every client. Only the master client or single
                // player moves the Thrower to Idle.
                return false;
            }
            catch (Exception) { return true; }
        }

        private static bool BeforeThrowerLook(EnemyValuableThrower __instance)
        {
            try
            {
                // PlayerLookAt runs only while a target exists, and any error lets the original
                // run.
                return __instance.playerTarget != null;
            }
            catch (Exception) { return true; }
        }

        private static void BeforeReviverFrame(ItemReviveItem __instance)
        {
            try
            {
                if (__instance == null) return;
                if (!__instance.hasTarget) return;
                PlayerAvatar dead = __instance.playerTarget;
                // Each link is checked with Unity's existence test. A destroyed player, head, grab
                // object or rigidbody all mean the body is gone.
                PlayerDeathHead head = dead ? dead.playerDeathHead : null;
                PhysGrabObject body = head ? head.physGrabObject : null;
                if (body && body.rb) return;                 // Still a real body: the original logic runs.

                __instance.playerTarget = null;
                __instance.hasTarget = false;
                // In multiplayer the master client also tells every client; -1 names no target.
                // Single player only clears locally.
                if (SemiFunc.IsMultiplayer() && SemiFunc.IsMasterClientOrSingleplayer() && __instance.photonView != null)
                {
                    __instance.photonView.RPC("UpdatePlayerTargetRPC", RpcTarget.All, -1);
                }
                Note("reviver", "a revive item's dead player left the game: it lets go and looks for another one");
            }
            catch (Exception) { /* the original logic still carries its own answer */ }
        }

        private static bool BeforeMachineTokens(CosmeticShopMachineAnimator __instance)
        {
            try
            {
                CosmeticShopMachine machine = __instance != null ? __instance.controller : null;
                if (machine == null) return true;
                CosmeticShopMachine.State state = machine.stateCurrent;
                bool waitingForALuckyOne = state == CosmeticShopMachine.State.Launch || state == CosmeticShopMachine.State.Charge
                    || state == CosmeticShopMachine.State.Spin || state == CosmeticShopMachine.State.Prize;
                // In Launch, Charge, Spin and Prize, TokenLogic runs only once the machine has an
                // inserting player. In every other state it always runs.
                return !waitingForALuckyOne || machine.interactingPlayer != null;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// LateStart is a coroutine whose body only runs when its enumerator is stepped, so
        /// wrapping the returned enumerator holds back the whole game body until the steam id is
        /// known or the wait ends.
        /// </summary>
        private static void AfterGrabberStart(PhysGrabber __instance, ref IEnumerator __result)
        {
            if (__result == null) return;
            if (!SemiFunc.IsMultiplayer()) return;
            __result = AfterSteamId(__instance, __result);
        }

        private static IEnumerator AfterSteamId(PhysGrabber grabber, IEnumerator gameStart)
        {
            // Scaled game time: 30 seconds at normal speed. After that the game body runs even
            // without a steam id.
            float giveUp = Time.time + 30f;
            while (Time.time < giveUp)
            {
                PlayerAvatar avatar = grabber ? grabber.playerAvatar : null;
                if (avatar && !string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar))) break;
                yield return new WaitForSeconds(0.2f);
            }
            while (gameStart.MoveNext()) yield return gameStart.Current;
        }

        private static float _pupilFreeAt;

        private static bool BeforePupilMessage(PlayerAvatar __instance)
        {
            try
            {
                if (__instance == null) return true;
                if (!SemiFunc.IsMultiplayer()) return true;
                if (!__instance.isLocal) return true;
                float now = Time.realtimeSinceStartup;
                // At most one send per 0.1 s of real time, ten a second. Remote bodies and single
                // player are never held back.
                if (now >= _pupilFreeAt) { _pupilFreeAt = now + 0.1f; return true; }
                __instance.overridePupilNetworkTime = float.NaN;   // not again this frame
                return false;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// An inactive button, or one without a hover component, is never pointed at.
        /// </summary>
        private static bool Pointed(Component button)
        {
            if (button == null) return false;
            if (!button.gameObject.activeInHierarchy) return false;
            MenuElementHover hover = button.GetComponent<MenuElementHover>();
            try { return hover != null && hover.isHovering; } catch (Exception) { return false; }
        }

        /// <summary>
        /// The microphone slider of a listed player: while its steam button is pointed at, the slider's
        /// own pointer is hidden and its pointer logic is skipped.
        /// </summary>
        private static bool BeforeSliderPointer(MenuSlider __instance)
        {
            try
            {
                // Only the microphone-gain slider of a listed player is affected; every other
                // slider runs as before.
                if (__instance.GetComponent<MenuSliderPlayerMicGain>() == null) return true;
                bool onSteam = Pointed(__instance.GetComponentInChildren<MenuElementSliderPlayerMicGainSteam>());
                if (!onSteam)
                {
                    MenuPlayerListed listed = __instance.GetComponentInParent<MenuPlayerListed>();
                    onSteam = listed != null && Pointed(listed.GetComponentInChildren<MenuPlayerListedSteam>());
                }
                if (!onSteam) return true;
                Transform pointer = __instance.barPointer;
                if (pointer != null && pointer.gameObject.activeSelf)
                {
                    // The pointer is moved aside as well as hidden.
                    pointer.localPosition = new Vector3(-999f, pointer.localPosition.y, pointer.localPosition.z);
                    pointer.gameObject.SetActive(false);
                }
                return false;
            }
            catch (Exception) { return true; }
        }

        private static readonly System.Collections.Generic.HashSet<string> Told = new System.Collections.Generic.HashSet<string>();

        private static void Note(string key, string line)
        {
            // At most 300 distinct keys are ever kept. Past that, new notes are dropped and known
            // keys stay silent.
            if (Told.Count >= 300) return;
            // Each key is written once per game session.
            if (!Told.Add(key)) return;
            HostPlugin.Journal.LogInfo($"[mend] {line}");
        }

        // --- the game's own loudness, kept where it matters -------------------------------------

        /// <summary>
        /// Drops Unity's "Setting ... velocity of a kinematic body is not supported." warnings before
        /// they reach the log, and writes log and warning lines without their stack trace.
        /// </summary>
        private static void QuietLog()
        {
            try
            {
                // Looked up by name, so a missing BepInEx type passes a null method to Hooks.On
                // along with the display name.
                Type source = AccessTools.TypeByName("BepInEx.Logging.UnityLogSource");
                Hooks.On(source != null ? AccessTools.Method(source, "OnUnityLogMessageReceived") : null, "UnityLogSource.OnUnityLogMessageReceived", typeof(Mending), before: "BeforeUnityLine");
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning($"[mend] log filter: {ex.Message}");
            }
            try
            {
                // Plain log and warning lines stay one line each, without a trace.
                Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
                Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            }
            catch (Exception) { /* the default trace stays: the quiet filter above still applies */ }
        }

        private static readonly string KinematicTail = "velocity of a kinematic body is not supported.";

        private static bool BeforeUnityLine(string message, LogType type)
        {
            // Only warnings are filtered, and false drops the line. "Setting linear velocity of a
            // kinematic body is not supported." matches both ends.
            if (type != LogType.Warning || message == null) return true;
            return !(message.StartsWith("Setting ", StringComparison.Ordinal) && message.EndsWith(KinematicTail, StringComparison.Ordinal));
        }

        // ------------------------------------------------------------------------------------------
        // The session checks: once a second while in a room, the connection timeout is raised and
        // every player is introduced to every enemy whenever the players or the enemies change.
        // Guarded game methods that throw are named once and counted after that.
        // ------------------------------------------------------------------------------------------

        private const float Beat = 1f;             // the session checks run once a second
        private const float FullLook = 5f;         // re-walk every enemy of a level at least this often
        private static float _beatAt = 0f;
        private static int _playersMark = 0;
        private static int _enemiesMark = 0;
        private static float _searchedAt = 0f;

        /// <summary>
        /// Installs every game fix and runs the session checks from <see cref="Frame"/>.
        /// </summary>
        internal static void Attach()
        {
            // GetOnScreen gets a finalizer here and a prefix in AttachBeasts. The prefix
            // introduces the player, and the finalizer still answers if the lookup throws.
            Hooks.For("Game fixes", null);
            Hooks.On(typeof(EnemyOnScreen), "GetOnScreen", typeof(Mending), cleanup: "SightFailed");
            Hooks.On(typeof(RoundDirector), "RequestExtractionPointActivationRPC", typeof(Mending), before: "BeforeExtractionStart");
            Hooks.On(typeof(StatsManager), "PlayerInventoryUpdate", typeof(Mending), after: "AfterSlotSaved");
            Hooks.On(typeof(StatsManager), "ResetAllStats", typeof(Mending), after: "AfterStatsReset");
            Hooks.On(typeof(PunManager), "SetItemNameLOGIC", typeof(Mending), after: "AfterItemNamed");
            Hooks.On(typeof(NetworkConnect), "OnJoinRoomFailed", typeof(Mending), before: "BeforeJoinRefused");
            GuardNoisyMethods();
            AttachBeasts();
            AttachVoice();
            // Frame runs through the hub; the beat check inside keeps the work to once a second.
            Hub.Join("Game fixes", Frame);
        }

        private static void Frame()
        {
            float clock = Time.unscaledTime;
            // Unscaled time, so pausing or slowing the game does not slow the beat.
            if (clock - _beatAt < Beat) return;
            _beatAt = clock;
            // Outside a room the timeout flag resets, so every new room gets the longer timeout
            // again.
            if (!PhotonNetwork.InRoom) { _timeoutDone = false; return; }
            try
            {
                LongerTimeout();
                RegisterPlayersWithEnemies(clock);
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning($"[mend] beat: {ex.Message}");
            }
        }

        private static void RegisterPlayersWithEnemies(float clock)
        {
            // Leaving a level zeroes both marks, so the first beat of the next level always
            // introduces everyone.
            if (!World.LevelReady) { _enemiesMark = 0; _playersMark = 0; return; }
            List<int> ids = new List<int>();
            // Order-sensitive fingerprint of the players' view ids that wraps on overflow in the
            // default unchecked context. Views 1001 then 2001: 23*37+1001 = 1852, then
            // 1852*37+2001 = 70525.
            int mark = 23;
            foreach (PlayerAvatar player in World.Everyone())
            {
                try
                {
                    int view = player.photonView.ViewID;
                    ids.Add(view);
                    mark = mark * 37 + view;
                }
                catch (Exception) { /* a player without a view yet */ }
            }
            // Same players, same number of spawned enemies and a recent walk: nothing to do.
            int spawned = -1;
            try
            {
                EnemyDirector director = EnemyDirector.instance;
                if (director != null && director.enemiesSpawned != null) spawned = director.enemiesSpawned.Count;
            }
            catch (Exception) { /* the clock is enough */ }
            // Nothing runs while the players, the spawned count and a walk younger than FullLook
            // all agree. A full walk therefore happens at least every 5 seconds. The spawned count
            // is -1 without a director and starts at -2, so the first beat never matches.
            if (mark == _playersMark && spawned == _spawnedCount && clock - _searchedAt < FullLook) return;
            _playersMark = mark;
            _spawnedCount = spawned;
            _searchedAt = clock;
            List<Enemy> beings = Beings;
            Census.Fill<Enemy>(beings);
            int enemyMark = mark;
            // Seeded with the player mark, so a change in either players or enemies changes it. A
            // walk that finds the same set makes no PlayerAdded calls.
            foreach (Enemy being in beings) if (being != null) enemyMark = enemyMark * 37 + being.GetInstanceID();
            if (enemyMark == _enemiesMark) return;
            _enemiesMark = enemyMark;
            foreach (Enemy enemy in beings)
            {
                if (enemy == null) continue;
                foreach (int view in ids)
                {
                    try { enemy.PlayerAdded(view); }
                    catch (Exception) { /* already known */ }
                }
            }
            HostPlugin.Journal.LogInfo($"[mend] enemies: {beings.Count} enemy(ies) x {ids.Count} player(s) introduced");
        }

        /// <summary>
        /// The sight check throws for a player it never heard of: the check then answers "not on
        /// screen" instead.
        /// </summary>
        private static Exception SightFailed(Exception __exception, ref bool __result)
        {
            if (__exception == null) return null;
            __result = false;
            Note("sight", "an enemy asked about a player it never met: answered 'not on screen'");
            return null;
        }

        /// <summary>
        /// On the host, a request to start an extraction point that is no longer idle is ignored;
        /// every other request runs as before.
        /// </summary>
        private static bool BeforeExtractionStart(int photonViewID)
        {
            try
            {
                // Only the host filters; an unknown view id lets the request run.
                if (!World.Host) return true;
                ExtractionPoint point = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
                    .FirstOrDefault((p) => p != null && p.photonView != null && p.photonView.ViewID == photonViewID);
                if (point == null) return true;
                // Only an idle point may start.
                if (point.currentState == ExtractionPoint.State.Idle) return true;
                Note("extract" + photonViewID, $"extraction point {photonViewID} is '{point.currentState}': the start request is ignored");
                return false;
            }
            catch (Exception) { return true; }
        }

        private static readonly System.Collections.Generic.List<Enemy> Beings = new System.Collections.Generic.List<Enemy>();
        private static int _spawnedCount = -2;

        /// <summary>
        /// Game methods that can throw on their own and are called again every frame: each throw is
        /// caught, named once and counted after that.
        /// </summary>
        private static readonly string[] Noisy =
        {
            "PhysGrabBeam.DrawCurve",        // IndexOutOfRangeException with no anchor yet
            "SpectateCamera.StopSpectate",   // NullReferenceException in ClearTarget
            "SlowWalkerAttack.SuckInListPlayerUpdate", // Collider.ClosestPoint null from gone parts
            "PlayerHealth.Update",
            "ItemReviveItem.Update",         // target already revived/gone
            "ItemReviveItem.FixedUpdate",    // velocity of a kinematic body
            "EnemySlowMouthAttached.Update", // mouthball already gone
            "PhysGrabHinge.Update",          // kinematic angular velocity
            "PhysGrabHinge.FixedUpdate",     // null joint/hinge branch
            "EnvironmentDirector.AmbientLightLogic",
            "EnvironmentDirector.FogLogic",          // Camera.main not ready
            "PlayerEyes.ClosestPhysGrabPoint", // no point held
            "PlayerEyes.LookAtTransform",          // Camera.main not ready
            "PlayerDeathEffects.GetColors",
            "EnemyDirector.Start",
            "PhysGrabber.ObjectTurning",
            "PhysGrabber.OverrideDisableGrabLookAt",
            "PhysGrabObject.PhysicsGrabbingManipulation", // grabber not settled yet
            "PlayerNameChecker.Update",      // no steam id yet
            "ItemGunTranq.SlowDownVoiceRPC", // no player avatar behind the RPC
            "PhysGrabObject.GrabLinkRPC",    // nothing physical behind the request
            "StaticGrabObject.GrabLinkRPC",
            "ItemGun.Misfire",
        };

        private static void GuardNoisyMethods()
        {
            System.Reflection.Assembly game = typeof(Enemy).Assembly;
            foreach (string spot in Noisy)
            {
                int split = spot.IndexOf('.');
                // Split at the first dot and looked up as a full name in the game assembly, so
                // each entry must name a type with no namespace.
                Type type = game.GetType(spot.Substring(0, split));
                // A type the game lacks skips only its own entry.
                if (type == null) { HostPlugin.Journal.LogWarning($"[mend] the game has no {spot.Substring(0, split)} any more: that guard is skipped"); continue; }
                Hooks.On(type, spot.Substring(split + 1), typeof(Mending), cleanup: "CatchRepeat");
            }
        }

        /// <summary>How often each guarded method threw.</summary>
        private static readonly Dictionary<string, int> Caught = new Dictionary<string, int>();

        /// <summary>
        /// Swallows the throw of a guarded method, names it once and counts the repeats. A revive item
        /// drops its target, and a mouth whose enemy is gone is removed.
        /// </summary>
        private static Exception CatchRepeat(Exception __exception, System.Reflection.MethodBase __originalMethod, object __instance)
        {
            if (__exception == null) return null;
            try
            {
                string key = Hooks.Key(__originalMethod);
                Caught.TryGetValue(key, out int seen);
                Caught[key] = seen + 1;
                if (seen < 1) HostPlugin.Journal.LogInfo($"[mend] {key} threw {__exception.GetType().Name}; caught (repeats are only counted)");
                // The revive item's target is cleared on this client only, with no message to the
                // others. The mouth component itself is destroyed, not its GameObject.
                if (__instance is ItemReviveItem reviver) { reviver.hasTarget = false; reviver.playerTarget = null; }
                else if (__instance is EnemySlowMouthAttached mouth && mouth.enemySlowMouth == null) UnityEngine.Object.Destroy(mouth);
            }
            catch (Exception) { /* the original throw already happened */ }
            return null;
        }

        private const int LongTimeout = 30;        // s

        private static bool _timeoutDone = false;

        /// <summary>
        /// Gives the connection of a session a disconnect timeout of half a minute, once per room.
        /// </summary>
        private static void LongerTimeout()
        {
            // Set before the attempt, so a failure is not retried until the room is left.
            if (_timeoutDone) return;
            _timeoutDone = true;
            try
            {
                PhotonPeer peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
                // Seconds to milliseconds: 30 becomes 30000.
                peer.DisconnectTimeout = LongTimeout * 1000;
                peer.SentCountAllowance = 10;
                HostPlugin.Journal.LogInfo($"[mend] connection timeout set to {LongTimeout} s");
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning($"[mend] timeout: {ex.Message}");
            }
        }

        private const short RoomFull = 32765;
        private const short RoomClosed = 32764;
        private const int MostRetries = 4;
        private static int _retries;
        private static string _retryRoom = string.Empty;

        /// <summary>
        /// A join refused because the room is full or closed is asked again in five seconds, at most
        /// four times for the same room name; every other answer stays the game's.
        /// </summary>
        private static bool BeforeJoinRefused(short returnCode)
        {
            try
            {
                // Only the full and closed answers are retried. Any other answer resets the count
                // and stays the game's.
                if (returnCode != RoomFull && returnCode != RoomClosed) { _retries = 0; return true; }
                string room = DataDirector.instance != null ? DataDirector.instance.networkJoinServerName : null;
                if (string.IsNullOrEmpty(room)) return true;
                // A new room name starts a new count.
                if (room != _retryRoom) { _retryRoom = room; _retries = 0; }   // a new name, a new count
                // After four retries the fifth refusal goes to the game and the count resets. A
                // room refused five times is asked again four times.
                if (_retries >= MostRetries) { _retries = 0; return true; }    // the join gives up for real
                _retries++;
                HostPlugin.Journal.LogInfo($"[mend] joining '{room}' was refused ({returnCode}): try {_retries} of {MostRetries} in 5 s");
                Moves.Run(JoinAgain(room));
                return false;
            }
            catch (Exception) { return true; }
        }

        private static System.Collections.IEnumerator JoinAgain(string room)
        {
            // Real time, so a paused or slowed game does not stretch the wait.
            yield return new WaitForSecondsRealtime(5f);
            try
            {
                // Skipped when the connection is gone or a room was joined in the meantime.
                if (PhotonNetwork.IsConnected && !PhotonNetwork.InRoom) PhotonNetwork.JoinRoom(room);
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning($"[mend] join again: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------------------------------
        // Items in the extra backpack slots. The host remembers which item name each player keeps in
        // a slot from index 3 on; when an item of that name is named again, it is put back into its
        // slot three seconds later through the item's own equip request.
        // ------------------------------------------------------------------------------------------

        /// <summary>Item names per steam id, slot index kept: only slots from index 3 on.</summary>
        private static readonly Dictionary<string, Dictionary<int, string>> _extraSlot = new Dictionary<string, Dictionary<int, string>>();

        private static void AfterSlotSaved(string _steamID, string itemName, int spot)
        {
            try
            {
                // Slots 0 to 2 are never tracked, and only the host tracks. An empty item name
                // clears that slot.
                if (spot < 3 || string.IsNullOrEmpty(_steamID) || !World.Host) return;
                if (!_extraSlot.TryGetValue(_steamID, out Dictionary<int, string> held)) { held = new Dictionary<int, string>(); _extraSlot[_steamID] = held; }
                if (string.IsNullOrEmpty(itemName)) held.Remove(spot); else held[spot] = itemName;
            }
            catch (Exception) { /* tracking only; the game keeps its own calls */ }
        }

        private static void AfterStatsReset()
        {
            // New stats forget every remembered slot.
            _extraSlot.Clear();
        }

        private static void AfterItemNamed(string _name, int photonViewID)
        {
            try
            {
                if (!World.Host || _extraSlot.Count == 0 || string.IsNullOrEmpty(_name)) return;
                foreach (KeyValuePair<string, Dictionary<int, string>> owner in _extraSlot)
                {
                    // If one owner keeps the same name in two slots, one of them is taken, as the
                    // dictionary enumerates.
                    int slot = owner.Value.Where((pair) => pair.Value == _name).Select((pair) => pair.Key).DefaultIfEmpty(-1).First();
                    if (slot < 0) continue;
                    PlayerAvatar player = World.ById(owner.Key);
                    if (player == null) continue;              // none here: another saved session may own it
                    // The entry is removed before the move, so each remembered slot is refilled at
                    // most once.
                    owner.Value.Remove(slot);
                    Moves.Run(BackInSlot(photonViewID, slot, player.photonView.ViewID, _name));
                    // The first owner found takes the item; later owners with the same name wait
                    // for another item.
                    return;
                }
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning($"[mend] slot item: {ex.Message}");
            }
        }

        private static System.Collections.IEnumerator BackInSlot(int itemView, int slot, int ownerView, string name)
        {
            // Scaled time: three seconds of game time after the item is named.
            yield return new WaitForSeconds(3f);
            try
            {
                PhotonView view = PhotonView.Find(itemView);
                ItemEquippable equipment = view != null ? view.GetComponent<ItemEquippable>() : null;
                if (equipment == null) yield break;
                equipment.RequestEquip(slot, ownerView);       // the item's own move: server keeps, all follow
                // The log counts slots from 1; the request uses the index.
                HostPlugin.Journal.LogInfo($"[mend] '{name}' went back into slot {slot + 1}");
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning($"[mend] back in slot: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------------------------------
        // Voices that go silent. A speaker of a talking player that played nothing for four seconds
        // is linked to that player's newest stream, or its playback is restarted. The own microphone
        // is restarted after the voice connection dropped and joined again. Voice objects of an old
        // connection, or doubled for one view, are thrown away.
        // ------------------------------------------------------------------------------------------

        private sealed class Listening
        {
            /// <summary>
            /// Seconds of silence so far, in scaled time.
            /// </summary>
            internal float Silent;
            /// <summary>
            /// Unscaled time before which no new fix is tried.
            /// </summary>
            internal float NextFixAt;
            /// <summary>
            /// Decoded-frame count at the start of the silence.
            /// </summary>
            internal int FramesBefore;
            internal PhotonView View;
            internal Speaker Speaker;
            internal AudioSource Source;
        }

        /// <summary>
        /// Keyed by the voice object's instance id.
        /// </summary>
        private static readonly Dictionary<int, Listening> Listeners = new Dictionary<int, Listening>();

        private static void AttachVoice()
        {
            Hooks.On(typeof(Speaker), "Link", typeof(Mending), before: "BeforeSpeakerLink");
            Hooks.On(typeof(PlayerVoiceChat), "Update", typeof(Mending), after: "AfterVoiceFrame");
            // Whose connection the voice objects still belong to: the game fills
            // PlayerVoiceChat.instance with the last one spawned, and a rejoining player gets a new
            // object while the old one is still in the game.
            Hooks.On(typeof(NetworkManager), "Start", typeof(Mending), before: "BeforeNetworkStart");
            Hooks.On(typeof(PlayerVoiceChat), "Awake", typeof(Mending), before: "BeforeVoiceAwake");
            Hooks.On(typeof(PlayerVoiceChat), "Start", typeof(Mending), before: "BeforeVoiceStart", after: "AfterVoiceStart");
            Hooks.On(typeof(PlayerAvatar), "Update", typeof(Mending), before: "BeforeBodyFrame");
            Hooks.On(typeof(VoiceConnection), "OnVoiceStateChanged", typeof(Mending), after: "AfterVoiceState");
            Hooks.On(typeof(Photon.Voice.Unity.UnityLogger), nameof(Photon.Voice.Unity.UnityLogger.Log), typeof(Mending), before: nameof(BeforeVoiceLog));
        }

        /// <summary>
        /// Writes Photon Voice's log lines in place of its own logger: the message is formatted with
        /// the invariant culture, stamped in UTC and passed to Unity at its own level.
        /// </summary>
        private static bool BeforeVoiceLog(Photon.Voice.LogLevel level, UnityEngine.Object obj, string tag, string objName, string fmt, object[] args)
        {
            try
            {
                // A null format becomes an empty line.
                string text = fmt ?? string.Empty;
                if (args != null && args.Length > 0)
                {
                    try { text = string.Format(System.Globalization.CultureInfo.InvariantCulture, text, args); }
                    catch (FormatException) { text = text + " [" + string.Join(", ", Array.ConvertAll(args, (part) => part != null ? part.ToString() : "null")) + "]"; }
                }
                string stamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
                string line = "[" + stamp + "] [" + level.ToString() + "] [" + tag + "] [" + objName + "] " + text;
                if (level == Photon.Voice.LogLevel.Error) UnityEngine.Debug.LogError(line, obj);
                else if (level == Photon.Voice.LogLevel.Warning) UnityEngine.Debug.LogWarning(line, obj);
                else UnityEngine.Debug.Log(line, obj);
            }
            catch (Exception) { /* the message is lost, like every message this client could not write */ }
            // Always false, so Photon Voice's own logger never runs, even when writing failed.
            return false;
        }

        private static VoiceConnection VoiceLink
        {
            get
            {
                try { return PunVoiceClient.Instance; }
                catch (Exception) { return null; }
            }
        }

        private static string Speaking(UnityEngine.Component part)
        {
            try
            {
                // Name from the player body, then the view owner's nickname, then "a player".
                PlayerVoiceChat chat = part ? part.GetComponent<PlayerVoiceChat>() : null;
                if (chat && chat.playerAvatar) return SemiFunc.PlayerGetName(chat.playerAvatar);
                PhotonView view = part ? part.GetComponent<PhotonView>() : null;
                return view != null && view.Owner != null ? view.Owner.NickName : "a player";
            }
            catch (Exception) { return "a player"; }
        }

        private static void LetGo(Speaker speaker)
        {
            // Each step has its own guard, so a failing stop still unlinks.
            try { speaker.StopPlayback(); } catch (Exception) { /* no AudioSource behind it */ }
            try { speaker.Unlink(); } catch (Exception) { /* already nothing to link */ }
        }

        private static void BeforeSpeakerLink(Speaker __instance, RemoteVoiceLink stream)
        {
            try
            {
                // The same player's new stream arrives while the speaker still plays the old one:
                // let go of the old one first.
                RemoteVoiceLink playing = __instance.RemoteVoice;
                // Only a different stream of the same player triggers the release. A first link, a
                // relink of the same stream or another player's stream goes straight on.
                if (playing == null || stream == null || playing == stream || playing.PlayerId != stream.PlayerId) return;
                LetGo(__instance);
                Note("restart" + stream.PlayerId, $"{Speaking(__instance)} restarted their voice before the old stream ended: the new one plays");
            }
            catch (Exception) { /* the game links by its own rules, as before */ }
        }

        private static readonly Dictionary<RemoteVoiceLink, int> FramesIn = new Dictionary<RemoteVoiceLink, int>();

        private static int FramesOf(RemoteVoiceLink stream)
        {
            if (stream == null) return 0;
            // Every stream is counted from its first lookup, so the first call returns 0.
            if (FramesIn.TryGetValue(stream, out int count)) return count;
            FramesIn[stream] = 0;
            // The handlers check the entry, so a frame decoded after removal does not add it
            // again.
            stream.FloatFrameDecoded += (frame) => { if (FramesIn.ContainsKey(stream)) FramesIn[stream]++; };
            stream.RemoteVoiceRemoved += () => FramesIn.Remove(stream);
            return 0;
        }

        private static float _micRestartAt;

        private static void AfterVoiceFrame(PlayerVoiceChat __instance)
        {
            try
            {
                int key = __instance.GetInstanceID();
                if (!Listeners.TryGetValue(key, out Listening view))
                {
                    // Past 128 entries the whole cache is dropped and rebuilt from the next
                    // frames.
                    if (Listeners.Count > 128) Listeners.Clear();     // a finished game's chats come back new anyway
                    view = new Listening
                    {
                        View = __instance.GetComponent<PhotonView>(),
                        Speaker = __instance.GetComponent<Speaker>(),
                        Source = __instance.GetComponent<AudioSource>(),
                    };
                    Listeners[key] = view;
                }
                Speaker speaker = view.Speaker;
                // Only remote voices are watched, only in a room, and only with an active speaker.
                if (view.View != null && !view.View.IsMine && PhotonNetwork.InRoom && speaker != null && speaker.isActiveAndEnabled)
                {
                    // Playing audio or a muted player counts as not silent and resets the stretch.
                    if (speaker.IsPlaying || __instance.toggleMute)
                    {
                        view.Silent = 0f;
                    }
                    else if (__instance.isTalking)
                    {
                        // The decoded-frame count is taken at the start of each silent stretch.
                        if (view.Silent <= 0f) view.FramesBefore = FramesOf(speaker.RemoteVoice);
                        // Silence is summed in scaled time, while the 20 s pause below uses
                        // unscaled time.
                        view.Silent += Time.deltaTime;
                        // Four silent seconds while the player talks: the hearing is fixed, at most once
                        // every 20 seconds.
                        float now = Time.unscaledTime;
                        if (view.Silent >= 4f && now >= view.NextFixAt)
                        {
                            // Frames decoded during the silence. With 120 before and 170 now, 50
                            // arrived, so the stream is live and only playback is restarted.
                            int arrived = FramesOf(speaker.RemoteVoice) - view.FramesBefore;
                            view.Silent = 0f;
                            view.NextFixAt = now + 20f;
                            FixHearing(__instance, speaker, view.View, arrived, view.Source);
                        }
                    }
                }
            }
            catch (Exception) { /* the game keeps its own listener rules */ }
            // The own microphone after the voice connection dropped: once the voice client has joined
            // its room again, the recorder is restarted one time. A client's own disconnect or quit is
            // not a drop.
            try
            {
                // Zero means no restart is pending. AfterVoiceState sets the time one second after
                // a rejoin.
                if (_micRestartAt <= 0f || Time.unscaledTime < _micRestartAt) return;
                // Only the own voice object's frame handles the restart, so it is tried once and
                // not once per voice object.
                if (__instance != PlayerVoiceChat.instance) return;
                DisconnectCause down = _voiceDrop;
                // Cleared before the connection checks, so a drop gets one attempt. If the voice
                // client is not joined by then, the drop is forgotten.
                _micRestartAt = 0f;
                _voiceDrop = DisconnectCause.None;
                VoiceConnection link = VoiceLink;
                if (link == null || link.Client == null || link.Client.State != ClientState.Joined || !PhotonNetwork.InRoom) return;
                // The voice object's own recorder is preferred, with the connection's primary
                // recorder as the fallback.
                Recorder recorder = __instance.recorder != null ? __instance.recorder : link.PrimaryRecorder;
                if (recorder != null && recorder.RestartRecording()) HostPlugin.Journal.LogInfo($"[mend] voice chat dropped ({down}) and is back: the microphone restarted so the others hear you again");
            }
            catch (Exception) { /* the connection state is re-checked every frame */ }
        }

        /// <summary>
        /// A speaker that heard nothing of a voice that is talking. If the voice server holds a newer
        /// stream of this player, that one is linked; otherwise, when frames arrived but the audio
        /// does not play, the playback is restarted.
        /// </summary>
        private static void FixHearing(PlayerVoiceChat chat, Speaker speaker, PhotonView view, int arrived, AudioSource source)
        {
            string name = Speaking(chat);
            VoiceConnection link = VoiceLink;
            RemoteVoiceLink newest = link != null ? NewestStreamOf(link, view, speaker.RemoteVoice) : null;
            // A newer stream of this player is tried before any playback restart.
            if (newest != null && newest != speaker.RemoteVoice)
            {
                if (speaker.IsLinked) LetGo(speaker);
                link.LinkSpeaker(speaker, newest);
                HostPlugin.Journal.LogInfo($"[mend] {name} talked but could not be heard: their current voice stream is linked");
                return;
            }
            // Playback is restarted only when frames arrived during the silence, the speaker is
            // linked and its AudioSource is not playing.
            if (arrived < 1 || !speaker.IsLinked) return;
            if (source != null && source.isPlaying) return;
            speaker.RestartPlayback();
            HostPlugin.Journal.LogInfo($"[mend] {name}'s voice arrived but did not play: playback restarted");
        }

        private static RemoteVoiceLink NewestStreamOf(VoiceConnection link, PhotonView view, RemoteVoiceLink current)
        {
            if (link.cachedRemoteVoices == null) return null;
            string user = view.Owner != null ? view.Owner.UserId : null;
            Room room = link.Client != null ? link.Client.CurrentRoom : null;
            // view.ViewID is the id the game wrote into the stream's user data when the voice was created;
            // the UserId is the connection's player id, which never changes while it lives.
            for (int i = link.cachedRemoteVoices.Count - 1; i >= 0; i--)
            {
                RemoteVoiceLink stream = link.cachedRemoteVoices[i];
                if (stream == null || !object.Equals(stream.VoiceInfo.UserData, view.ViewID)) continue;
                string streamUser = room != null ? room.GetPlayer(stream.PlayerId)?.UserId : null;
                // The condition groups as (user unknown || stream user unknown) ? same PlayerId as
                // current : same UserId, because || binds tighter than ?:. With both ids known
                // only the UserId decides; with either missing, only a stream of the current
                // speaker's PlayerId is accepted.
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(streamUser) ? current != null && current.PlayerId == stream.PlayerId : user == streamUser) return stream;
            }
            return null;
        }

        /// <summary>
        /// The cause of the voice connection's last drop while in a room (see <see cref="AfterVoiceFrame"/>);
        /// None when there is nothing to answer.
        /// </summary>
        private static DisconnectCause _voiceDrop = DisconnectCause.None;

        private static void AfterVoiceState(VoiceConnection __instance, ClientState toState)
        {
            try
            {
                if (__instance != VoiceLink) return;
                if (toState == ClientState.Disconnected)
                {
                    DisconnectCause cause = __instance.Client != null ? __instance.Client.DisconnectedCause : DisconnectCause.None;
                    // A client logging out or quitting is not a drop to answer.
                    bool dropped = cause != DisconnectCause.None && cause != DisconnectCause.DisconnectByClientLogic && cause != DisconnectCause.ApplicationQuit;
                    // Drops outside a game room, and a client's own logout or quit, leave the
                    // pending state as it is.
                    if (!PhotonNetwork.InRoom || !dropped) return;
                    _voiceDrop = cause;
                    // A new drop cancels a restart still pending from an earlier one until the
                    // next join.
                    _micRestartAt = 0f;
                }
                else if (toState == ClientState.Joined && _voiceDrop != DisconnectCause.None)
                {
                    // The restart waits one unscaled second after the join.
                    _micRestartAt = Time.unscaledTime + 1f;
                }
            }
            catch (Exception) { /* nothing of this state is required by the game */ }
        }

        /// <summary>
        /// The game's list of voice objects, or null without a run manager.
        /// </summary>
        private static List<PlayerVoiceChat> AllVoices
        {
            get { return RunManager.instance != null ? RunManager.instance.voiceChats : null; }
        }

        private static PhotonView ChatView(PlayerVoiceChat chat)
        {
            // The cached photonView is preferred, with the component on the object as the
            // fallback.
            return chat.photonView != null ? chat.photonView : chat.GetComponent<PhotonView>();
        }

        /// <summary>
        /// True when a voice object belongs to an earlier connection: its view is gone or owned by
        /// another actor, or it is the remembered own voice of another actor number or another room.
        /// </summary>
        private static bool FromOldConnection(PlayerVoiceChat chat)
        {
            if (PhotonNetwork.LocalPlayer == null || !PhotonNetwork.InRoom) return false;
            PhotonView links = ChatView(chat);
            // Not in a room, nothing counts as old. A view that is missing or owned by another
            // actor does.
            if (links == null || links.OwnerActorNr != PhotonNetwork.LocalPlayer.ActorNumber) return true;
            if (chat != _ownVoice) return false;
            // Same actor number but another room name: also an earlier connection's.
            if (_ownVoiceActor == PhotonNetwork.LocalPlayer.ActorNumber) return _ownVoiceRoom != PhotonNetwork.CurrentRoom?.Name;
            // The remembered own voice of another actor number: an earlier connection's.
            return true;
        }

        private static PlayerVoiceChat _ownVoice;
        private static string _ownVoiceRoom;
        private static int _ownVoiceActor;

        /// <summary>
        /// Throws away the game's own "my voice" (PlayerVoiceChat.instance) when it is an earlier
        /// connection's object and not the one to keep.
        /// </summary>
        private static void DropOldOwnVoice(PlayerVoiceChat keep)
        {
            // The object being kept, or one not from an earlier connection, stays.
            PlayerVoiceChat own = PlayerVoiceChat.instance;
            if (own == null || own == keep || !FromOldConnection(own)) return;
            // The slot and list entry are cleared before Destroy, because Unity only destroys at
            // the end of the frame and the object would still be found until then.
            PlayerVoiceChat.instance = null;
            AllVoices?.Remove(own);
            _ownVoice = null;
            UnityEngine.Object.Destroy(own.gameObject);
            HostPlugin.Journal.LogInfo("[mend] your voice object from before the rejoin was still loaded (tied to the old connection): it is thrown away and a fresh one is used");
        }

        /// <summary>
        /// True when both objects carry the same non-zero view id.
        /// </summary>
        private static bool SameVoiceView(PlayerVoiceChat one, PlayerVoiceChat other)
        {
            PhotonView left = ChatView(one);
            PhotonView right = ChatView(other);
            // View id 0 is an unassigned view and never matches.
            return left != null && right != null && left.ViewID != 0 && left.ViewID == right.ViewID;
        }

        /// <summary>
        /// Before the network manager starts a multiplayer game, an own voice object left from an
        /// earlier connection is thrown away.
        /// </summary>
        private static void BeforeNetworkStart()
        {
            try { if (GameManager.instance != null && GameManager.instance.gameMode == 1) DropOldOwnVoice(null); }
            catch (Exception) { /* the old object stays */ }
        }

        /// <summary>
        /// A new voice object arrives: destroyed entries leave the game's list, and older objects of
        /// the same view leave the list and the "my voice" slot, so only the new copy stays.
        /// </summary>
        private static void BeforeVoiceAwake(PlayerVoiceChat __instance)
        {
            try
            {
                List<PlayerVoiceChat> all = AllVoices;
                int ended = 0;
                if (all != null)
                {
                    // A destroyed Unity object reads as null: it names no voice object any more.
                    all.RemoveAll((chat) => chat == null);
                    // Only same-view removals are counted. Destroyed entries removed just above
                    // are not.
                    ended += all.RemoveAll((chat) => chat != null && chat != __instance && SameVoiceView(chat, __instance));
                }
                // An older object of the same view may still be the game's "my voice".
                PlayerVoiceChat lost = PlayerVoiceChat.instance;
                // Clearing the game's "my voice" here lets the new copy take the slot.
                if (lost != null && lost != __instance && SameVoiceView(lost, __instance))
                {
                    PlayerVoiceChat.instance = null;
                    ended++;
                }
                if (ended >= 1) HostPlugin.Journal.LogInfo("[mend] a voice object arrived twice: the new copy stays (the game would drop both)");
                // A new own voice object: an own voice of an earlier connection goes.
                PhotonView links = __instance.GetComponent<PhotonView>();
                // Only the local player's own new voice object can push out an old own voice.
                if (links != null && links.IsMine) DropOldOwnVoice(__instance);
            }
            catch (Exception) { /* nothing was removed: the original Awake still runs */ }
        }

        /// <summary>
        /// The same check at Start: an own voice object of an earlier connection goes before the
        /// game's Start runs for the new one.
        /// </summary>
        private static void BeforeVoiceStart(PlayerVoiceChat __instance)
        {
            try
            {
                PhotonView links = ChatView(__instance);
                if (links != null && links.IsMine) DropOldOwnVoice(__instance);
            }
            catch (Exception) { /* nothing was removed */ }
        }

        /// <summary>
        /// Remembers the own voice object with the room and actor number it started in.
        /// </summary>
        private static void AfterVoiceStart(PlayerVoiceChat __instance)
        {
            try
            {
                // Remembers it only once the game has made this object its "my voice" inside a
                // room.
                if (PlayerVoiceChat.instance != __instance || !PhotonNetwork.InRoom) return;
                _ownVoice = __instance;
                _ownVoiceRoom = PhotonNetwork.CurrentRoom?.Name;
                _ownVoiceActor = PhotonNetwork.LocalPlayer.ActorNumber;
            }
            catch (Exception) { /* nothing to remember: the game's own lines still run */ }
        }

        private static readonly System.Collections.Generic.HashSet<PlayerAvatar> WaitingForVoice = new System.Collections.Generic.HashSet<PlayerAvatar>();

        /// <summary>
        /// A player body whose voice object was destroyed is linked again to its current one; a body
        /// still waiting for one is looked up again every 30 frames.
        /// </summary>
        private static void BeforeBodyFrame(PlayerAvatar __instance)
        {
            if (!__instance.voiceChatFetched)
            {
                // Only bodies that found no voice object before are looked up again here.
                if (WaitingForVoice.Count == 0 || Time.frameCount % 30 != 0) return;
                // Removed before the retry, so LinkVoiceAgain puts it back only if there is still
                // no match.
                if (!WaitingForVoice.Remove(__instance)) return;
                // Bodies destroyed while waiting are dropped from the set.
                WaitingForVoice.RemoveWhere((body) => body == null);
                try { LinkVoiceAgain(__instance); } catch (Exception) { /* the game's own fetch still runs */ }
                return;
            }
            PlayerVoiceChat voice = __instance.voiceChat;
            // A reference that was never set, or one naming a live object, leaves the body alone.
            // Only a destroyed voice object is relinked.
            if (object.ReferenceEquals(voice, null) || voice) return;   // nothing linked yet, or the link still names a live object
            // If relinking throws, the body is marked unfetched.
            try { LinkVoiceAgain(__instance); } catch (Exception) { __instance.voiceChatFetched = false; }
        }

        /// <summary>
        /// Finds the voice object whose view has the same owner as this body and links the two the
        /// way the game does; without one, the body waits for the next look.
        /// </summary>
        private static void LinkVoiceAgain(PlayerAvatar body)
        {
            PhotonView links = body.GetComponent<PhotonView>();
            // Without a view, owner 0 searches nothing and the body waits.
            int owner = links != null ? links.OwnerActorNr : 0;
            PlayerVoiceChat match = null;
            List<PlayerVoiceChat> all = AllVoices;
            if (all != null && owner != 0)
            {
                foreach (PlayerVoiceChat chat in all)
                {
                    PhotonView chatLinks = chat ? ChatView(chat) : null;
                    if (chatLinks == null) continue;
                    // The first voice object of the same owner actor in the game's list is used.
                    if (chatLinks.OwnerActorNr == owner) { match = chat; break; }
                }
            }
            if (match == null)
            {
                body.voiceChatFetched = false;
                // At most 64 bodies wait. Beyond that a body is not queued again.
                if (WaitingForVoice.Count < 64) WaitingForVoice.Add(body);
                return;
            }
            body.voiceChatFetched = true;
            body.voiceChat = match;
            // Linked both ways, body to voice object and back.
            match.playerAvatar = body;
            // The text-to-speech voice follows the body too.
            try { if (match.TTSinstantiated && match.ttsVoice != null) match.ttsVoice.playerAvatar = body; }
            catch (Exception) { /* no text-to-speech voice */ }
            if (!SemiFunc.MenuLevel()) match.ToggleMixer(false, false);
            HostPlugin.Journal.LogInfo($"[mend] {(links != null && links.Owner != null ? links.Owner.NickName : "a player")}'s body lost its voice object: linked to the current one");
        }
    }
}
