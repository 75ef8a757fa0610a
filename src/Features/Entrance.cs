using System;
using System.Collections;
using System.Collections.Generic;
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Ui;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using UI = UnityEngine.UI;

namespace AllInOneHost.Features
{
    /// <summary>
    /// Who may walk in.
    ///
    /// The game opens and shuts the lobby at several points: when Start is
    /// pressed, when a level change starts, when the game asks Steam to lock
    /// its lobby. This keeps both the Photon room and the Steam lobby joinable
    /// for as long as Late Join is on and Lock Lobby is off, and keeps the
    /// lobby size at what the player chose.
    ///
    /// "Open" means not just "lock not pressed" but "the level has been
    /// generated, and no new one is being built": someone joining while the
    /// level is being generated would walk into a world that is not there yet.
    /// </summary>
    internal static class Entrance
    {
        // --------------------------------------------------------------------
        // The doorbell.
        //
        // A tone synthesised in memory rather than a file. Two strikes, the
        // second a fifth higher a little later, each with a soft onset and
        // then pure decay, and faded out at the end so it finishes cleanly.
        // --------------------------------------------------------------------
        private const int BellRate = 44100;
        private const float BellLength = 0.55f;

        private static AudioClip _bell;
        private static AudioSource _bellSpeaker;

        private static void AttachBell()
        {
            Board.Joined += _ => Ring(false);
        }

        private static AudioClip Bell()
        {
            // Built once and reused. When building fails, _bell stays null and the next ring tries
            // again.
            if (_bell != null)
                return _bell;
            try
            {
                // About 24,255 samples of mono at 44.1 kHz.
                int samples = Mathf.CeilToInt(BellRate * BellLength);
                float[] wave = new float[samples];

                // The strike, then a second one a fifth higher a beat later.
                Stroke(wave, 0f, 880f, 0.42f);
                // 1318.51 / 880 is about 1.498, a fifth. The strike starts 0.12 s in, at sample
                // 5292.
                Stroke(wave, 0.12f, 1318.51f, 0.38f);

                // Faded at the end, so that the last sample is taken at a graze
                // above nothing.
                int tail = Mathf.Min(samples, (int)(BellRate * 0.02f));
                for (int i = 0; i < tail; i++)
                    wave[samples - 1 - i] *= i / (float)tail;

                // And kept out of clipping, since the two strikes can stack above
                // unity for a few milliseconds.
                float peak = 0f;
                for (int i = 0; i < samples; i++) peak = Mathf.Max(peak, Mathf.Abs(wave[i]));
                // Example: a peak of 1.2 is scaled by 0.75, so the loudest sample sits at 0.9.
                if (peak > 0.9f)
                {
                    float g = 0.9f / peak;
                    for (int i = 0; i < samples; i++) wave[i] *= g;
                }

                AudioClip clip = AudioClip.Create("All In One Host bell", samples, 1, BellRate, false);
                clip.SetData(wave, 0);
                _bell = clip;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[bell] the bell could not be made: " + ex.Message);
            }
            return _bell;
        }

        /// <summary>
        /// A bell strike: a short attack, an exponential decay, and a small
        /// second harmonic so the note has shape to it rather than being a sine.
        /// </summary>
        private static void Stroke(float[] wave, float startSeconds, float pitch, float strength)
        {
            int begin = Mathf.RoundToInt(startSeconds * BellRate);
            // Phase step per sample. At 880 Hz and 44,100 Hz it is about 0.125 radians.
            float step = 2f * Mathf.PI * pitch / BellRate;
            const float attackSeconds = 0.004f;
            const float decay = 7.5f;
            for (int i = begin; i < wave.Length; i++)
            {
                float t = (i - begin) / (float)BellRate;
                // The envelope rises linearly over the first 4 ms, then decays by e^(-7.5 t). That
                // halves about every 92 ms and is near 1.6 % by the end of the 0.55 s.
                float envelope = (t < attackSeconds ? t / attackSeconds : 1f) * Mathf.Exp(-decay * t);
                float phase = step * (i - begin);
                wave[i] += strength * envelope * (Mathf.Sin(phase) + 0.25f * Mathf.Sin(2f * phase));
            }
        }

        /// <summary>
        /// Rung when a newcomer joins. Skipped while the join sound is off; a
        /// test ignores that switch, which is the whole point of the button.
        /// </summary>
        internal static void Ring(bool test)
        {
            try
            {
                // A test ring plays even with the join sound switched off, but a volume of zero
                // silences both.
                if (!test && !Opt.Room.JoinSound.Value)
                    return;
                float volume = Mathf.Clamp01(Opt.Room.JoinVolume.Value);
                if (volume <= 0.001f)
                    return;
                AudioClip clip = Bell();
                if (clip == null)
                    return;
                if (_bellSpeaker == null)
                {
                    // Its own object and one plain source, outliving whatever
                    // level the room moves on to, and flat: a doorbell should be as
                    // loud on the other side of the map as next to the door.
                    GameObject holder = new GameObject("All In One Host bell");
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    _bellSpeaker = holder.AddComponent<AudioSource>();
                    _bellSpeaker.playOnAwake = false;
                    _bellSpeaker.spatialBlend = 0f;
                    // The bell plays even while the audio listener is paused.
                    _bellSpeaker.ignoreListenerPause = true;
                    _bellSpeaker.bypassEffects = true;
                    _bellSpeaker.bypassListenerEffects = true;
                    _bellSpeaker.bypassReverbZones = true;
                }
                _bellSpeaker.PlayOneShot(clip, volume);
                HostPlugin.Journal.LogInfo("[bell] rang at volume " + volume.ToString("0.00"));
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[bell] " + ex.Message);
            }
        }
        // --------------------------------------------------------------------
        // Size
        // --------------------------------------------------------------------

        /// <summary>
        /// The server's own limit, once it has said one; 0 until an answer has
        /// been heard.
        /// </summary>
        internal static int ServerCap { get; private set; }

        internal static int Max;
        internal const int Ceiling = 35;

        /// <summary>
        /// Raised when a new player's body appears in the room: the actor number
        /// and the player's name.
        /// </summary>
        internal static event Action<int, string> Landed;
        private const float Beat = 1f;
        /// <summary>How long the lobby stays shut after a level change begins,
        /// whatever the new level's generator says.</summary>
        private const float BuildHold = 4f;
        private const float SizeRetry = 5f;
        private const float SizeBeat = 5f;
        private const float SceneGrace = 4f;

        /// <summary>
        /// First look at a late joiner's Steam membership, in seconds after his
        /// body appeared.
        /// </summary>
        private const float FirstSteamLook = 25f;
        /// <summary>Wait before asking again while the joiner's Steam id is not
        /// known yet.</summary>
        private const float SteamIdWait = 4f;
        private const float SteamAfterSend = 20f;

        private const string SceneKey = "curScn";

        internal static int Size()
        {
            // Max is 0 outside a room or before LookAtRoom has read the room. The game's own
            // number is used then, and 6 when there is no GameManager.
            int n = Max;
            if (n > 0)
                return n;
            GameManager gm = GameManager.instance;
            return gm != null ? gm.maxPlayers : 6;
        }

        /// <summary>The highest lobby size that may be chosen: the ceiling, or
        /// the server's own limit when that is lower.</summary>
        internal static int SizeTop()
        {
            // Example: ServerCap 0 gives 35; ServerCap 20 gives 20; ServerCap 40 still gives 35.
            return ServerCap <= 1 ? Ceiling : Mathf.Min(Ceiling, ServerCap);
        }

        /// <summary>
        /// Set the lobby size and remember it as the player's choice.
        /// </summary>
        internal static void SetSize(int wanted)
        {
            try
            {
                // Example: asking for 50 with a server cap of 20 gives 20. Asking for 1 gives 2.
                // The clamped number is what gets stored as the choice.
                int n = Mathf.Clamp(wanted, 2, SizeTop());
                Resize(n);
                Opt.Room.MaxPlayers.Value = n;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[room] lobby size: " + ex.Message);
            }
        }

        internal static void Resize(int n)
        {
            var notes = new List<string>();

            // Before the limit is worked out: a server that has already refused a
            // number must never be handed one again.
            ListenToServer();
            // ServerCap of 0 or 1 means no usable answer yet, so the number passes unchanged.
            if (ServerCap > 1 && n > ServerCap)
            {
                notes.Add("held to the server's " + ServerCap);
                n = ServerCap;
            }

            GameManager gm = null;
            try { gm = GameManager.instance; }
            catch { }
            if (gm != null)
            {
                // The game's own top is raised first, so that SetMaxPlayers
                // accepts the number.
                if (gm.maxPlayersPhoton < n)
                {
                    gm.maxPlayersPhoton = n;
                    notes.Add("game top raised to " + n);
                }
                try { gm.SetMaxPlayers(n); notes.Add("game set"); }
                catch (Exception ex) { notes.Add("game refused: " + ex.Message); }
            }

            try
            {
                Room room = Current;
                if (room == null) notes.Add("no room");
                else { room.MaxPlayers = n; notes.Add("room " + n); }
            }
            catch (Exception ex) { notes.Add("room refused: " + ex.Message); }

            try
            {
                if (HasSteamLobby())
                {
                    Steam.currentLobby.MaxMembers = n;
                    notes.Add("Steam " + n);
                }
                else
                    notes.Add("no Steam lobby");
            }
            catch (Exception ex) { notes.Add("Steam refused: " + ex.Message); }

            HostPlugin.Journal.LogInfo("[room] limit " + n + " -> " + string.Join(", ", notes.ToArray()));
            // This refreshes Max from the room. Frame and Watch compare Max with the stored
            // choice, so a refused number is tried again.
            LookAtRoom();
        }

        /// <summary>
        /// Listens for the server's objection to a lobby limit. Only the number
        /// is taken from it.
        /// </summary>
        private static void ListenToServer()
        {
            if (_listenServer) return;
            try
            {
                PhotonNetwork.NetworkingClient.OpResponseReceived += ServerAnswered;
                _listenServer = true;
            }
            catch { }
        }
        private static bool _listenServer;

        private static void ServerAnswered(ExitGames.Client.Photon.OperationResponse answer)
        {
            try
            {
                if (answer == null || answer.ReturnCode == 0)
                    return;
                string said = answer.DebugMessage ?? string.Empty;
                string low = said.ToLowerInvariant();
                if (!low.Contains("max players") && !low.Contains("maxplayers"))
                    return;

                // The number comes after the last ':' and is stopped at its own
                // last digit.
                int cap = 20;
                // Example: a message ending "max players: 16 (limit)" gives tail "16 (limit)",
                // digits up to index 2, so cap 16. If no number above 1 follows the last colon,
                // the cap stays at 20.
                int colon = said.LastIndexOf(':');
                if (colon >= 0)
                {
                    string tail = said.Substring(colon + 1).Trim();
                    int end = 0;
                    while (end < tail.Length && char.IsDigit(tail[end])) end++;
                    int found;
                    if (end > 0 && int.TryParse(tail.Substring(0, end), out found) && found > 1)
                        cap = found;
                }

                // A number already remembered is not news.
                if (cap == ServerCap)
                    return;
                // Remembering the cap before calling Resize means Resize clamps to it. A refusal
                // of the same number then returns at the check above instead of resizing again.
                ServerCap = cap;
                HostPlugin.Journal.LogWarning("[room] the game server takes at most " + cap +
                    " players in one room (" + said + "); the limit stays at " + cap + ".");

                GameManager gm = GameManager.instance;
                if (gm != null)
                    gm.maxPlayersPhoton = cap;

                // What the host asked for is set at once, inside what the server
                // takes.
                if (!World.Host || !PhotonNetwork.InRoom)
                    return;
                // Example: a stored choice of 30 with a cap of 20 resizes to 20. A stored 0 means
                // no choice was made, so the room takes the cap itself.
                int wanted = Opt.Room.MaxPlayers.Value;
                Resize(Mathf.Min(wanted > 0 ? wanted : cap, cap));
            }
            catch { }
        }

        // --------------------------------------------------------------------
        // Steam
        // --------------------------------------------------------------------

        private static Room Current
        {
            get
            {
                if (!Wire.InRoom)
                    return null;
                return PhotonNetwork.CurrentRoom;
            }
        }

        private static SteamLobbyManager Steam
        {
            get
            {
                try { return SteamLobbyManager.instance; }
                catch { return null; }
            }
        }

        private static bool HasSteamLobby()
        {
            try
            {
                SteamLobbyManager s = Steam;
                return s != null && s.currentLobby.Id.IsValid && s.currentLobby.Id.Value != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Lock or unlock the Steam lobby through the game; true when it
        /// was done. The call is marked as ours, so the lock hook lets it through.</summary>
        private static bool SetSteamShut(bool shut)
        {
            SteamLobbyManager s = Steam;
            if (s == null) return false;
            try
            {
                // Set around the game's call so that BeforeSteamLock and BeforeSteamUnlock, which
                // run inside it, can tell the call is ours. The finally block clears it even when
                // the call throws.
                _ownCall = true;
                if (shut) s.LockLobby();
                else s.UnlockLobby(_openPublic);
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[room] the Steam lobby call failed: " + ex.Message);
                return false;
            }
            finally { _ownCall = false; }
            // Recorded only after the call returned without an exception. A failed call leaves the
            // previous state, so Open tries again.
            _steamShut = shut;
            return true;
        }

        private static bool StaysOpen()
        {
            return Opt.Room.LateJoin.Value && !Opt.Room.Locked.Value;
        }

        /// <summary>Opens the Steam friends window to invite someone into the
        /// lobby; true when it opened.</summary>
        internal static bool Invite()
        {
            try
            {
                SteamLobbyManager s = Steam;
                if (s == null)
                {
                    HostPlugin.Journal.LogInfo("[room] invite: the game has no Steam lobby manager (offline or solo?).");
                    return false;
                }
                if (!HasSteamLobby())
                {
                    HostPlugin.Journal.LogInfo("[room] invite: there is no Steam lobby to invite into.");
                    return false;
                }
                s.OpenSteamOverlayToInvite();
                HostPlugin.Journal.LogInfo("[room] invite: Steam friends window opened.");
                return true;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[room] invite failed: " + ex.Message);
                return false;
            }
        }

        internal static bool CanInvite
        {
            get
            {
                try { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && HasSteamLobby(); }
                catch { return false; }
            }
        }

        /// <summary>
        /// True once a level has been generated, no level change is being held,
        /// the generator is not the one from before the last level change, and
        /// the game is running or ending the level.
        /// </summary>
        private static float _buildingUntil;
        private static object _oldBuilder;

        internal static bool ReadyForNewcomers()
        {
            try
            {
                if (UnityEngine.Time.unscaledTime < _buildingUntil)
                    return false;
                LevelGenerator lg = LevelGenerator.Instance;
                // The generator from before the level change may still be the current instance.
                // Its Generated flag then describes the old level, so that instance never counts
                // as ready. The comparison is by reference.
                if (lg == null || !lg.Generated || lg == _oldBuilder)
                    return false;
                GameDirector gd = GameDirector.instance;
                if (gd == null)
                    return false;
                GameDirector.gameState state = gd.currentState;
                return state == GameDirector.gameState.Main
                    || state == GameDirector.gameState.Ending;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool BeforeSteamLock()
        {
            try
            {
                // Our own SetSteamShut calls pass straight through. Returning false skips the
                // game's lock. Returning true lets it run and records the lobby as shut.
                if (_ownCall)
                    return true;
                if (World.Host && StaysOpen() && ReadyForNewcomers())
                {
                    // The game asked on its own; the lobby stays open so friends
                    // and invites still work.
                    HostPlugin.Journal.LogInfo("[room] the game asked to lock the Steam lobby; left open so friends and invites still work.");
                    return false;
                }
                _steamShut = true;
            }
            catch { }
            return true;
        }

        private static bool _ownCall;
        private static bool _steamShut;
        private static bool _openPublic = true;
        private static bool _steamComplained;

        private static void BeforeSteamUnlock(bool _open)
        {
            if (_ownCall)
                return;
            // This returns nothing, so the game's unlock always runs. Only its public/private
            // argument is kept, so that our own later unlocks pass the same one.
            _openPublic = _open;
            _steamShut = false;
        }

        /// <summary>What ended up on screen, shown on the General page.</summary>
        internal static string Status = string.Empty;

        /// <summary>The room's own visibility in the server list, kept for as
        /// long as the host may want back in once the game lets it out again.</summary>
        private static bool _shownInList = true;

        private static string _letterSent = string.Empty;

        /// <summary>
        /// Someone pressed Start. Remember what the room was showing in the list
        /// before we hide it: the host may have kept the room out on purpose.
        /// </summary>
        private static void BeforeStart()
        {
            try
            {
                Room r = Current;
                // Read only while the room is open. A shut room may have been hidden by
                // Open(false), and its visibility then says nothing about the host's choice.
                if (r != null && r.IsOpen)
                    _shownInList = r.IsVisible;
            }
            catch { }
        }

        private static void AfterStart()
        {
            try
            {
                if (!World.Host || !StaysOpen())
                    return;
                if (ReadyForNewcomers())
                    Open(true, "Start pressed");
                else
                    HostPlugin.Journal.LogInfo("[room] Start pressed; the lobby stays shut until the truck is built.");
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[room] after Start: " + ex.Message);
            }
        }

        private static void BeforeLevelChange()
        {
            try
            {
                if (!World.Host || !PhotonNetwork.InRoom)
                    return;
                // Held even while the feature is off.
                _buildingUntil = UnityEngine.Time.unscaledTime + BuildHold;
                // Kept so that ReadyForNewcomers can refuse this generator until a new one has
                // replaced it.
                _oldBuilder = LevelGenerator.Instance;
                // The hold and the remembered generator are set before this check. Switching Late
                // Join on in the middle of a build therefore still waits for the build to finish.
                if (!StaysOpen())
                    return;
                Open(false, "a new level is loading; shut until it is built");
                Publish("b");
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[room] level change: " + ex.Message);
            }
        }

        /// <summary>Somebody went; look at the room again at once.</summary>
        private static void AfterSomeoneLeft()
        {
            if (World.Host)
                _beatAt = 0f;
        }

        private static void Publish(string letter)
        {
            string line = Wire.RoomName + "/" + letter;
            // The letter is written only when it changes for this room name, so the same letter is
            // not re-sent every beat. A new room name sends it again.
            if (line == _letterSent)
                return;
            // When the write fails, _letterSent is not updated, so the same letter is tried again
            // on the next beat.
            if (Wire.Put("aio:lobby", letter))
                _letterSent = line;
        }

        // --------------------------------------------------------------------

        internal static void Open(bool open, string reason)
        {
            var notes = new List<string>();
            try
            {
                Room room = Current;
                if (room != null)
                {
                    // Open runs every beat, so each flag is written only when it differs from what
                    // the room already has.
                    if (room.IsOpen != open) { room.IsOpen = open; notes.Add(open ? "room open" : "room shut"); }
                    // Shut also means out of the server list; opening puts the
                    // room back the way the host had it.
                    if (open)
                    {
                        if (room.IsVisible != _shownInList) { room.IsVisible = _shownInList; notes.Add(_shownInList ? "back in the server list" : "kept out of the server list"); }
                    }
                    else if (room.IsVisible)
                    {
                        // A room that is visible at the moment it is shut was in the list, so
                        // opening puts it back in the list.
                        _shownInList = true;
                        room.IsVisible = false;
                        notes.Add("out of the server list");
                    }
                }
            }
            catch (Exception ex) { notes.Add("room failed: " + ex.Message); }

            try
            {
                // Steam is touched only when its recorded state disagrees with the one asked for.
                // _steamShut == open means it is shut while opening is wanted, or open while
                // shutting is wanted. When it already agrees, nothing is called, so running this
                // every beat costs nothing.
                if (HasSteamLobby() && _steamShut == open)
                {
                    if (SetSteamShut(!open))
                        notes.Add(open ? "Steam joinable" : "Steam locked");
                    else
                    {
                        notes.Add("Steam call not available");
                        // Only on the first failure is the wanted state recorded as reached. That
                        // stops the call from being repeated every beat. After that, failures
                        // leave _steamShut as it was, so the call is tried again on the next beat.
                        if (!_steamComplained) { _steamComplained = true; _steamShut = !open; }
                    }
                }
            }
            catch (Exception ex) { notes.Add("Steam failed: " + ex.Message); }

            if (notes.Count > 0)
                HostPlugin.Journal.LogInfo("[room] " + reason + " -> " + string.Join(", ", notes.ToArray()));
        }

        /// <summary>The actors whose bodies have already been seen, so a body is
        /// looked over when it appears and never again for the same join.</summary>
        private static readonly HashSet<int> Bodies = new HashSet<int>();
        private static bool _bodiesKnown;

        private static readonly Dictionary<int, float> SteamCheckAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> SteamTries = new Dictionary<int, int>();

        /// <summary>Notes the bodies that have newly appeared and schedules a
        /// Steam membership check for each.</summary>
        private static void WatchBodies()
        {
            List<PlayerAvatar> all = World.Everyone();
            if (!_bodiesKnown)
            {
                // Whoever is already here is known, not new.
                foreach (PlayerAvatar body in all)
                    Bodies.Add(ActorNumber(body));
                // The seeding counts only once some body exists. With none yet, it repeats on the
                // next beat, so players already present are never announced as arrivals.
                _bodiesKnown = all.Count > 0;
                return;
            }

            foreach (PlayerAvatar body in all)
            {
                int actor = ActorNumber(body);
                // HashSet.Add returns false for an actor already seen, so each body is announced
                // once. Our own body and unknown actors (-1) are never announced.
                if (actor < 0 || World.Mine(body) || !Bodies.Add(actor))
                    continue;

                string who = World.Name(body);
                // Example: a body first seen at 100 s is looked at from 125 s.
                SteamCheckAt[actor] = UnityEngine.Time.unscaledTime + FirstSteamLook;
                SteamTries[actor] = 0;
                if (Landed != null)
                {
                    try { Landed(actor, who); }
                    catch (Exception ex) { HostPlugin.Journal.LogWarning("[room] arrival of " + who + ": " + ex.Message); }
                }
            }
        }

        private static int ActorNumber(PlayerAvatar body)
        {
            try { return body.photonView != null ? body.photonView.OwnerActorNr : -1; }
            catch (Exception) { return -1; }
        }

        private static void Drop(int actor)
        {
            SteamCheckAt.Remove(actor);
            SteamTries.Remove(actor);
        }

        /// <summary>
        /// A late joiner who is still outside the Steam lobby when his check is
        /// due is sent the lobby id once more; once, not again after that. While
        /// his Steam id is not known yet, the check is retried a few times.
        /// </summary>
        private static void CheckSteamMembers()
        {
            if (SteamCheckAt.Count == 0)
                return;
            float clock = UnityEngine.Time.unscaledTime;
            // A copy of the keys is taken because the loop removes and rewrites entries.
            foreach (int actor in new List<int>(SteamCheckAt.Keys))
            {
                if (clock < SteamCheckAt[actor])
                    continue;

                Room room = PhotonNetwork.CurrentRoom;
                Player them = room == null ? null : room.GetPlayer(actor);
                // Someone who has left, or a room with no Steam lobby, ends the check for that
                // actor.
                if (them == null || !HasSteamLobby())
                {
                    Drop(actor);
                    continue;
                }
                string who = them.NickName ?? "?";

                ulong steam;
                if (!ulong.TryParse(World.Id(World.ByActor(actor)) ?? string.Empty, out steam))
                {
                    SteamTries[actor] = SteamTries[actor] + 1;
                    // Six failed lookups, 4 s apart, give up. With the first look at 25 s, the
                    // last is about 45 s after the body appeared.
                    if (SteamTries[actor] >= 6)
                        Drop(actor);
                    else
                        SteamCheckAt[actor] = clock + SteamIdWait;
                    continue;
                }

                if (InSteamLobby(steam))
                {
                    HostPlugin.Journal.LogInfo("[room] " + who + " is in the Steam lobby.");
                    Drop(actor);
                    continue;
                }

                int tried = SteamTries[actor];
                // The id has been sent once already, so the joiner is not asked again.
                if (tried >= 1)
                {
                    // Left as it is rather than asked again.
                    HostPlugin.Journal.LogInfo("[room] " + who + " is still outside the Steam lobby; left as it is.");
                    Drop(actor);
                    continue;
                }

                bool sent = ResendLobbyId(them);
                HostPlugin.Journal.LogInfo("[room] " + who + " was outside the Steam lobby: the lobby id " + (sent ? "went out once more." : "could not be sent."));
                SteamTries[actor] = tried + 1;
                // After a resend, the next look comes 20 s later. That look either finds the
                // joiner inside or drops the check.
                SteamCheckAt[actor] = clock + SteamAfterSend;
            }
        }

        private static bool InSteamLobby(ulong steamNumber)
        {
            try
            {
                // Any exception here counts as "not in the lobby".
                foreach (Friend friend in Steam.currentLobby.Members)
                    if (friend.Id.Value == steamNumber)
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The game's own message, aimed at one client.
        /// </summary>
        private static bool ResendLobbyId(Player them)
        {
            try
            {
                ulong lobby = Steam.currentLobby.Id.Value;
                if (lobby == 0)
                    return false;
                // The RunManagerPUN is taken from RunManager first, and searched for in the scene
                // only if that is missing.
                RunManagerPUN m = RunManager.instance != null ? RunManager.instance.runManagerPUN : null;
                if (m == null)
                    m = UnityEngine.Object.FindObjectOfType<RunManagerPUN>();
                PhotonView pv = m == null ? null : m.photonView != null ? m.photonView : m.GetComponent<PhotonView>();
                if (pv == null)
                    return false;
                // Aimed at one player, not the whole room. The method name must match the game's
                // RPC exactly, and the lobby id goes out as a decimal string.
                pv.RPC("JoinSteamLobbyRPC", them, lobby.ToString());
                return true;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[room] the Steam lobby id could not be sent: " + ex.Message);
                return false;
            }
        }

        private static float _sceneWrongFrom;

        /// <summary>
        /// Keeps the room's advertised scene in line with the level the game is
        /// running now; late joiners only ever see the room's copy.
        /// </summary>
        private static void MendScene(Room room)
        {
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                if (!World.LevelReady || !scene.isLoaded)
                {
                    _sceneWrongFrom = 0f;
                    return;
                }
                object had = null;
                if (room.CustomProperties != null)
                    room.CustomProperties.TryGetValue(SceneKey, out had);
                string should = had as string;
                if (should == scene.name)
                {
                    _sceneWrongFrom = 0f;
                    return;
                }

                // Only corrected once it has been wrong for a while, so that a
                // scene change still on its way is not answered with the old name.
                float clock = UnityEngine.Time.unscaledTime;
                // 0 marks "not seen wrong yet". The first wrong reading only starts the clock.
                if (_sceneWrongFrom <= 0f)
                {
                    _sceneWrongFrom = clock;
                    return;
                }
                // Example: first seen wrong at 10 s, the scene is corrected on the first beat at
                // or after 14 s. With one-second beats, that is 4 to 5 s after it first went
                // wrong.
                if (clock - _sceneWrongFrom < SceneGrace)
                    return;
                _sceneWrongFrom = 0f;

                // Only the scene key is sent; other room properties are left as they are.
                ExitGames.Client.Photon.Hashtable hashtable = new ExitGames.Client.Photon.Hashtable();
                hashtable[SceneKey] = scene.name;
                room.SetCustomProperties(hashtable, null, null);
                HostPlugin.Journal.LogInfo("[room] the room said scene '" + (should ?? "none") + "' while the game runs '" + scene.name + "'; corrected for late joiners.");
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[room] scene check: " + ex.Message);
            }
        }

        private static void LookAtRoom()
        {
            try
            {
                Room room = Current;
                // Max is cleared outside a room, so Size falls back to the game's own number.
                if (room == null) { Status = string.Empty; Max = 0; return; }
                int n = room.MaxPlayers;
                Max = n;
                string steam = string.Empty;
                if (HasSteamLobby())
                    steam = Tr.F(", Steam limit {0}", Steam.currentLobby.MaxMembers) + (_steamShut ? Tr.T(", Steam locked") : Tr.T(", Steam open"));
                Status = Tr.F("{0}, {1} in, room limit {2}", room.IsOpen ? Tr.T("open") : Tr.T("closed"), room.PlayerCount, n) + steam;
            }
            catch { }
        }

        /// <summary>
        /// Every added entry's name starts with this. That lets AddEntries find it again with Find,
        /// and keeps it out of Arrange's measurements.
        /// </summary>
        private const string MenuMark = "AIO_";
        private const float UsualStep = 32f;
        private static bool _pauseWarned;

        private sealed class Entry
        {
            internal string Id;
            internal Func<string> Caption;
            internal Action Clicked;
            internal Func<bool> Shown;
        }

        private static readonly List<Entry> PauseEntries = new List<Entry>();

        private static void AttachPause()
        {
            // Cleared first, so running this a second time does not add each entry twice.
            PauseEntries.Clear();

            Entry invite = new Entry();
            invite.Id = MenuMark + "Invite";
            invite.Caption = () => Tr.T("INVITE");
            invite.Clicked = () => Invite();
            invite.Shown = () => Opt.Room.InviteButton.Value && CanInvite;
            PauseEntries.Add(invite);

            Hooks.For("Invite Button", () => Opt.Room.InviteButton.Value);
            Hooks.On(typeof(MenuPageEsc), "Start", typeof(Entrance), null, "AfterPauseBuilt");
        }

        private static void AfterPauseBuilt(MenuPageEsc __instance)
        {
            try
            {
                if (__instance != null)
                    __instance.StartCoroutine(NextFrameEntries(__instance));
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pause] " + ex.Message);
            }
        }

        /// <summary>One frame after the page builds, so the buttons being copied
        /// are already set up.</summary>
        private static IEnumerator NextFrameEntries(MenuPageEsc page)
        {
            yield return null;
            try { AddEntries(page); }
            catch (Exception ex)
            {
                if (!_pauseWarned)
                {
                    _pauseWarned = true;
                    HostPlugin.Journal.LogWarning("[pause] the extra entries could not be added: " + ex.Message);
                }
            }
        }

        private static string Squeezed(string caption)
        {
            return (caption ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        }

        /// <summary>Found by caption first, then by the page's own field, then by
        /// any caption containing QUIT.</summary>
        private static MenuButton QuitOf(MenuPageEsc page, MenuButton[] buttons)
        {
            MenuButton loose = null;
            foreach (MenuButton b in buttons)
            {
                if (b == null)
                    continue;
                string text = Squeezed(b.buttonTextString);
                // Spaces are removed and the text upper-cased before comparing, so "Quit game"
                // matches. An exact match wins over the page's field, and the field wins over any
                // caption merely containing QUIT.
                if (text == "QUITGAME")
                    return b;
                if (loose == null && text.IndexOf("QUIT", StringComparison.Ordinal) >= 0)
                    loose = b;
            }
            return page.quitButton != null ? page.quitButton : loose;
        }

        private static void AddEntries(MenuPageEsc page)
        {
            if (!page)
                return;

            MenuButton[] buttons = page.GetComponentsInChildren<MenuButton>(true);
            MenuButton quit = QuitOf(page, buttons);
            if (quit == null)
            {
                if (!_pauseWarned)
                {
                    _pauseWarned = true;
                    HostPlugin.Journal.LogWarning("[pause] Quit Game is not in the pause menu; no extra entries.");
                }
                return;
            }
            Transform list = quit.transform.parent;
            if (!list)
                return;

            var ours = new List<Transform>();
            bool placeOurs = false;
            foreach (Entry entry in PauseEntries)
            {
                bool shown = false;
                try { shown = entry.Shown(); }
                catch { }

                // The pause page can start again with our entries still under it. An entry still
                // wanted is reused; one no longer shown is removed.
                Transform existing = list.Find(entry.Id);
                if (!shown)
                {
                    if (existing != null)
                        UnityEngine.Object.Destroy(existing.gameObject);
                    continue;
                }
                if (existing != null)
                {
                    ours.Add(existing);
                    continue;
                }

                Transform copy = CopyOf(quit, list, entry);
                if (copy == null)
                    continue;
                ours.Add(copy);
                // Arrange runs only when a new copy was made, so a page that already holds the
                // same entries is not shifted again.
                placeOurs = true;
            }

            // The entries come out at the game's own pitch, with Quit Game after
            // them.
            if (placeOurs && ours.Count > 0)
                Arrange(list, quit.transform, ours);
        }

        /// <summary>
        /// One looking exactly like the button next to it: its parts, its
        /// caption and its colour, because only a copy does all of that. Its
        /// popup is left off.
        /// </summary>
        private static Transform CopyOf(MenuButton quit, Transform list, Entry entry)
        {
            GameObject copy = UnityEngine.Object.Instantiate(quit.gameObject, list);
            copy.name = entry.Id;
            copy.SetActive(true);
            string caption = entry.Caption();

            MenuButtonPopUp copiedPopUp = copy.GetComponent<MenuButtonPopUp>();
            if (copiedPopUp != null)
                UnityEngine.Object.Destroy(copiedPopUp);

            // The localization parts would write the original caption back, so
            // they are removed from the copy.
            foreach (Component part in copy.GetComponentsInChildren<Component>(true))
            {
                if (part == null)
                    continue;
                // Object.Destroy takes effect at the end of the frame. The parts are still present
                // while the caption is set below, and are gone before they can write it back.
                if ((part.GetType().Namespace ?? string.Empty).StartsWith("UnityEngine.Localization", StringComparison.Ordinal))
                    UnityEngine.Object.Destroy(part);
            }
            MenuButton brain = copy.GetComponent<MenuButton>();
            if (brain != null)
            {
                brain.buttonTextString = caption;
                brain.originalText = caption;
                // The popup component was destroyed above, so the button's reference to it is
                // cleared as well.
                brain.menuButtonPopUp = null;
            }

            // Every text part of the copy gets the caption, and StickyCaption
            // keeps it there.
            foreach (TMPro.TMP_Text label in copy.GetComponentsInChildren<TMPro.TMP_Text>(true))
                label.text = caption;
            copy.AddComponent<StickyCaption>().Caption = caption;

            UI.Button plain = copy.GetComponent<UI.Button>();
            if (plain != null)
            {
                // The clone's listeners belong to the button it was cloned
                // from; they are replaced, and the button is switched on.
                UI.Button.ButtonClickedEvent clicked = new UI.Button.ButtonClickedEvent();
                // Guarded logs an exception from the entry's action instead of letting it escape
                // into the UI event.
                clicked.AddListener(Guarded(entry.Clicked, caption));
                plain.onClick = clicked;
                plain.enabled = true;
                plain.interactable = true;
            }
            return copy.transform;
        }

        private static UnityAction Guarded(Action work, string caption)
        {
            return new UnityAction(delegate() {
                try { work(); }
                catch (Exception ex) { HostPlugin.Journal.LogWarning("[pause] " + caption + ": " + ex.Message); }
            });
        }

        /// <summary>
        /// The entries at the pitch the buttons already on the page have, and
        /// Quit Game below the last of them. The pitch is measured, not assumed.
        /// </summary>
        private static void Arrange(Transform list, Transform quit, List<Transform> ours)
        {
            float below = quit.localPosition.y;
            var existing = new List<Transform>();
            foreach (Transform kid in list)
            {
                if (kid == null || kid == quit || !kid.gameObject.activeSelf)
                    continue;
                if (ours.Contains(kid) || kid.name.StartsWith(MenuMark, StringComparison.Ordinal))
                    continue;
                if (kid.GetComponent<MenuButton>() == null)
                    continue;
                // Only active game buttons above Quit Game, with more than 1 unit of gap, are
                // measured. Our own entries and hidden buttons are left out.
                if (kid.localPosition.y > below + 1f)
                    existing.Add(kid);
            }
            if (existing.Count == 0)
                return;

            // Sorted from highest to lowest, so the last one is the button just above Quit Game.
            existing.Sort(delegate(Transform upper, Transform lower) {
                return lower.localPosition.y.CompareTo(upper.localPosition.y);
            });

            var pitches = new List<float>();
            for (int i = 0; i + 1 < existing.Count; i++)
            {
                float step = existing[i].localPosition.y - existing[i + 1].localPosition.y;
                if (step > 1f)
                    pitches.Add(step);
            }
            Transform top = existing[existing.Count - 1];
            float topGap = top.localPosition.y - below;
            if (topGap > 1f)
                pitches.Add(topGap);

            float pitch = UsualStep;
            if (pitches.Count > 0)
            {
                pitches.Sort();
                // The median gap is used, so one odd gap does not set the pitch. Example: buttons
                // at y 100, 68, 36 and Quit at 0 give gaps 32, 32, 36, so the pitch is 32.
                pitch = pitches[pitches.Count / 2];
            }

            float x = quit.localPosition.x;
            float y = top.localPosition.y;
            // Quit Game keeps the gap it had below the buttons. Only when that gap is under 1 does
            // it take the pitch.
            float quitStep = topGap > 1f ? topGap : pitch;

            for (int i = 0; i < ours.Count; i++)
                Shift(ours[i], x, y - pitch * (i + 1));
            // Continuing the example with two entries: they land at 4 and -28, and Quit Game at 36
            // - 64 - 36 = -64.
            Shift(quit, x, y - pitch * ours.Count - quitStep);

            // Sibling order: the entries first, then Quit Game.
            foreach (Transform kid in ours)
                kid.SetSiblingIndex(quit.GetSiblingIndex());

            var names = new List<string>();
            foreach (Transform kid in ours)
                names.Add(kid.name);
            HostPlugin.Journal.LogInfo("[pause] " + ours.Count + " entr" + (ours.Count == 1 ? "y" : "ies") + " added (" +
                string.Join(", ", names.ToArray()) + "), spacing " + pitch.ToString("0.0") + ", Quit Game sat " + quitStep.ToString("0.0") + " under '" + top.name + "'.");
        }

        private static void Shift(Transform t, float x, float y)
        {
            Vector3 pos = t.localPosition;
            pos.x = x;
            pos.y = y;
            t.localPosition = pos;

            // The button's stored original position is moved along with it, not left at the spot
            // it was cloned from.
            MenuButton brain = t.GetComponent<MenuButton>();
            if (brain != null)
                brain.originalButtonPosition = new Vector2(x, y);
        }

        // ====================================================================
        // Saves and server names
        //
        // Create Server can show the save screen first, so a public server
        // runs on a new save or on one picked from the list. Public and
        // matchmaking lobbies can be added to the kinds the game saves, and
        // kept when the game would delete the save. The server name box can
        // offer the name typed last time.
        // ====================================================================
        private const string CreateHeader = "Create Server";
        private static MenuPageSaves _pickPage;
        private static bool _publicAdded;
        private static bool _matchAdded;
        private static bool _saveWarned;

        private static bool PublicSaves
        {
            get { return Opt.Room.SavePublic.Value; }
        }

        private static void AttachSaves()
        {
            Hooks.For("Save Public Lobbies", () => Opt.Room.SavePublic.Value);
            Hooks.On(typeof(MenuPageServerList), "ButtonCreateNew", typeof(Entrance), "BeforeCreateServer");
            Hooks.On(typeof(MenuPageSaves), "OnNewGame", typeof(Entrance), "BeforeNewGame");
            Hooks.On(typeof(MenuPageSaves), "OnLoadGame", typeof(Entrance), "BeforeLoadGame");
            Hooks.On(typeof(MenuPageSaves), "OnGoBack", typeof(Entrance), "BeforeSavesBack");
            Hooks.On(typeof(StatsManager), "SaveFileSave", typeof(Entrance), "BeforeSaving");
            Hooks.On(typeof(DataDirector), "SaveDeleteCheck", typeof(Entrance), "BeforeDeleteCheck");
            Hooks.For("Remember Server Name", () => Opt.Room.RememberName.Value);
            Hooks.On(typeof(MenuManager), "PagePopUpTextInput", typeof(Entrance), "BeforeTextBox");
        }

        private static bool BeforeCreateServer(MenuPageServerList __instance)
        {
            if (!PublicSaves || !Opt.Room.ChooseSave.Value)
                return true;
            try
            {
                // A click during a server search is swallowed; neither the save screen nor the
                // game's Create Server opens.
                if (__instance.searchInProgress)
                    return false;
                SemiFunc.MainMenuSetMultiplayer();
                MenuManager menu = MenuManager.instance;
                menu.PageCloseAll();
                // Remembered so that the saves hooks divert only this page. A saves page opened
                // any other way keeps the game's own behaviour.
                _pickPage = menu.PageOpen(MenuPageIndex.Saves, false).GetComponent<MenuPageSaves>();
                HostPlugin.Journal.LogInfo("[save] Create Server: the save screen comes first.");
                return false;
            }
            catch (Exception ex)
            {
                _pickPage = null;
                HostPlugin.Journal.LogWarning("[save] the save screen could not open; the game's own Create Server runs: " + ex.Message);
                return true;
            }
        }

        private static bool PickedHere(MenuPageSaves page)
        {
            return _pickPage != null && page == _pickPage;
        }

        private static bool BeforeNewGame(MenuPageSaves __instance)
        {
            if (!PickedHere(__instance))
                return true;
            try
            {
                int count = __instance.saveFiles != null ? __instance.saveFiles.Count : 0;
                // When every save slot is taken, the game's own New Game handling runs.
                if (__instance.maxSaveFiles > 0 && count >= __instance.maxSaveFiles)
                    return true;
                AskServerName(null, null);
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[save] new game: " + ex.Message);
            }
            // Returning false skips the game's New Game. The name box started above continues
            // instead, and does so even if it threw.
            return false;
        }

        private static bool BeforeLoadGame(MenuPageSaves __instance)
        {
            if (!PickedHere(__instance))
                return true;
            try
            {
                string saveName = __instance.currentSaveFileName;
                HostPlugin.Journal.LogInfo("[save] picked save: " + saveName);
                AskServerName(saveName, __instance.currentSaveFileBackups);
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[save] load save: " + ex.Message);
            }
            return false;
        }

        private static bool BeforeSavesBack(MenuPageSaves __instance)
        {
            if (!PickedHere(__instance))
                return true;
            try
            {
                _pickPage = null;
                MenuManager menu = MenuManager.instance;
                menu.PageCloseAll();
                menu.PageOpen(MenuPageIndex.ServerList, false);
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[save] back: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Asks for the server name, then starts a public server on a new save
        /// (no save name) or on the save picked.
        /// </summary>
        private static void AskServerName(string saveName, List<string> backups)
        {
            UnityAction<string> confirmed = delegate(string typed)
            {
                try
                {
                    // The steps run in this order. The name is set before the level change, and
                    // the save is created or loaded before ChangeLevel. lobbyJoin is set after it.
                    DataDirector.instance.networkServerName = typed;
                    RunManager run = RunManager.instance;
                    GameManager gm = GameManager.instance;
                    run.ResetProgress();
                    gm.SetConnectRandom(true);
                    gm.SetLobbyType(GameManager.LobbyTypes.Public);
                    bool fresh = string.IsNullOrEmpty(saveName);
                    if (fresh)
                        SemiFunc.SaveFileCreate();
                    else
                        SemiFunc.SaveFileLoad(saveName, backups);
                    HostPlugin.Journal.LogInfo("[save] public server '" + typed + "' runs on " + (fresh ? "a new save." : "save '" + saveName + "'."));
                    gm.localTest = false;
                    run.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
                    run.lobbyJoin = true;
                    // Cleared only on success; after a failure, the saves page still counts as
                    // ours.
                    _pickPage = null;
                }
                catch (Exception ex)
                {
                    HostPlugin.Journal.LogWarning("[save] making the server failed: " + ex);
                }
            };
            // Uses CreateHeader, the header BeforeTextBox looks for. This box is therefore also
            // offered the last name and remembers the new one.
            MenuManager.instance.PagePopUpTextInput(CreateHeader, null, new Color(1f, 0.55f, 0f), "Enter a server name", null, string.Empty, "Confirm", null, false, 60, false, confirmed, null);
        }

        /// <summary>
        /// The Create Server name box: offers the name typed last time and
        /// remembers the one confirmed now.
        /// </summary>
        private static void BeforeTextBox(string popUpHeader, ref string defaultText, ref UnityAction<string> confirmEvent)
        {
            try
            {
                if (popUpHeader != CreateHeader || !Opt.Room.RememberName.Value)
                    return;
                string previous = Opt.Room.PreviousServerName.Value;
                // A default text the game supplied itself is kept; the last name only fills an
                // empty box.
                if (string.IsNullOrEmpty(defaultText) && !string.IsNullOrEmpty(previous))
                    defaultText = previous;
                UnityAction<string> gameStep = confirmEvent;
                // The confirm action is wrapped so the name is noted first. A failure in NoteName
                // never stops the game's own step.
                confirmEvent = delegate(string typed)
                {
                    try { NoteName(typed); }
                    catch { }
                    if (gameStep != null)
                        gameStep(typed);
                };
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[save] name box: " + ex.Message);
            }
        }

        private static void NoteName(string typed)
        {
            if (string.IsNullOrWhiteSpace(typed))
                return;
            string name = typed.Trim();
            // An unchanged name is not written back to the setting.
            if (Opt.Room.PreviousServerName.Value == name)
                return;
            Opt.Room.PreviousServerName.Value = name;
        }

        internal static void ForgetName()
        {
            Opt.Room.PreviousServerName.Value = string.Empty;
        }

        private static void BeforeSaving()
        {
            SyncSavedKinds();
        }

        /// <summary>The lobby kinds the game saves follow the settings.</summary>
        internal static void SyncSavedKinds()
        {
            try
            {
                StatsManager stats = StatsManager.instance;
                List<GameManager.LobbyTypes> kinds = stats != null ? stats.savedLobbyTypes : null;
                if (kinds == null)
                    return;
                Align(kinds, GameManager.LobbyTypes.Public, PublicSaves, ref _publicAdded);
                Align(kinds, GameManager.LobbyTypes.Matchmaking, Opt.Room.SaveMatchmaking.Value, ref _matchAdded);
            }
            catch (Exception ex)
            {
                if (_saveWarned)
                    return;
                _saveWarned = true;
                HostPlugin.Journal.LogWarning("[save] " + ex.Message);
            }
        }

        /// <summary>Adds the kind when it is wanted; removes it only if it was
        /// added here.</summary>
        private static void Align(List<GameManager.LobbyTypes> kinds, GameManager.LobbyTypes kind, bool wanted, ref bool ours)
        {
            bool has = kinds.Contains(kind);
            if (wanted && !has)
            {
                kinds.Add(kind);
                ours = true;
                HostPlugin.Journal.LogInfo("[save] " + kind + " lobbies are saved from now on.");
                return;
            }
            // A kind is removed only if this class added it, so a kind the game already saved
            // stays saved when the setting is turned off.
            if (!wanted && ours && has)
            {
                kinds.Remove(kind);
                ours = false;
                HostPlugin.Journal.LogInfo("[save] " + kind + " lobbies are not saved any more.");
            }
        }

        private static bool BeforeDeleteCheck()
        {
            try
            {
                GameManager gm = GameManager.instance;
                if (!Opt.Room.KeepOnWipe.Value || gm == null)
                    return true;
                GameManager.LobbyTypes kind = gm.lobbyType;
                bool kept = (kind == GameManager.LobbyTypes.Public && PublicSaves)
                    || (kind == GameManager.LobbyTypes.Matchmaking && Opt.Room.SaveMatchmaking.Value);
                if (!kept)
                    return true;
                HostPlugin.Journal.LogInfo("[save] the save stays (a saved " + kind + " lobby).");
                // Returning false skips the game's delete check, so the save of a kept lobby kind
                // survives.
                return false;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[save] delete check: " + ex.Message);
                return true;
            }
        }

        internal static void Attach()
        {
            Hooks.For("Late Join", () => Opt.Room.LateJoin.Value);
            Hooks.On(typeof(SteamLobbyManager), "LockLobby", typeof(Entrance), "BeforeSteamLock");
            Hooks.On(typeof(SteamLobbyManager), "UnlockLobby", typeof(Entrance), "BeforeSteamUnlock");
            Hooks.On(typeof(MenuPageLobby), "ButtonStart", typeof(Entrance), "BeforeStart", "AfterStart");
            Hooks.On(typeof(RunManager), "ChangeLevel", typeof(Entrance), "BeforeLevelChange");
            Hooks.On(typeof(NetworkManager), "OnPlayerLeftRoom", typeof(Entrance), null, "AfterSomeoneLeft");

            AttachSaves();
            AttachPause();
            AttachBell();

            Hub.Join("Lobby access", Frame);
        }

        /// <summary>
        /// Keeps the game running when its window loses focus, while the
        /// setting asks for it.
        /// </summary>
        private static void KeepRunningUnfocused()
        {
            try
            {
                if (!Opt.Room.Background.Value || Application.runInBackground)
                    return;
                Application.runInBackground = true;
            }
            catch { }
        }

        private static float _chores;

        private static void Frame()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (now >= _chores)
            {
                _chores = now + Beat;
                KeepRunningUnfocused();
                // The saved lobby kinds are kept in line with the settings.
                SyncSavedKinds();
            }

            // Leaving the room clears everything tied to it. The next room then starts by seeding
            // its bodies afresh instead of greeting everyone already in it.
            if (!Wire.InRoom)
            {
                Status = string.Empty;
                Max = 0;
                _steamShut = false;
                Bodies.Clear();
                _bodiesKnown = false;
                SteamCheckAt.Clear();
                SteamTries.Clear();
                return;
            }
            // Only the host opens, shuts, sizes or watches the room.
            if (!World.Host)
                return;

            if (now >= _sizeBeatAt)
            {
                // Every SizeBeat seconds. SetSize stores the clamped number back as the choice, so
                // once a server cap is known the wanted size drops to it and this stops firing.
                _sizeBeatAt = now + SizeBeat;
                int want = Opt.Room.MaxPlayers.Value;
                if (want > 0 && Max != want)
                    SetSize(want);
            }
            // AfterSomeoneLeft sets _beatAt to 0, which makes this check pass on the next frame.
            if (now - _beatAt < Beat)
                return;
            _beatAt = now;
            try
            {
                WatchBodies();
                Watch(now);
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[room] check: " + ex.Message);
            }
        }

        private static void Watch(float clock)
        {
            Room room = PhotonNetwork.CurrentRoom;
            bool locked = Opt.Room.Locked.Value;
            bool late = Opt.Room.LateJoin.Value;
            // The room's own visibility, remembered while it is meant to be
            // in the list: the host may have kept it out on purpose.
            if (room != null && room.IsOpen && !locked)
                _shownInList = room.IsVisible;

            // While the lobby menu is up, newcomers may come in without a built
            // level.
            bool menu = World.LobbyMenu;

            // With Late Join off, the room is shut whenever the lobby menu is not up. This return,
            // like the ones below it, skips the Steam checks and the size retry at the end.
            if (!late && !menu)
            {
                Open(false, "Late Join is off");
                Publish("j");
                return;
            }

            int count = room == null ? 0 : room.PlayerCount;
            int top = room == null ? 0 : room.MaxPlayers;
            // A full room is shut whatever the other settings say. It opens again on the first
            // beat after someone leaves.
            if (top > 0 && count >= top)
            {
                Open(false, "full, " + count + " of " + top);
                Publish("f");
                return;
            }

            if (locked)
            {
                Open(false, "Lock Lobby");
                Publish("l");
            }
            else if (late && (clock < _buildingUntil || (!menu && !ReadyForNewcomers())))
            {
                // The hold from BeforeLevelChange applies even on the lobby menu. The generator
                // check is skipped there, since newcomers may come in on the menu without a level.
                Open(false, "a level is being built; nobody can join until it is ready");
                Publish("b");
            }
            else if (late)
            {
                Open(true, "kept open, the level is ready");
                Publish("o");
                if (room != null)
                    MendScene(room);
            }
            else if (_wasLocked)
            {
                // Late Join is off here, so the room is reopened only once, on the beat Lock Lobby
                // is switched off. After that its state is left to the game.
                Open(true, "Lock Lobby off");
                Publish("o");
            }
            else if (room != null)
                Publish(room.IsOpen ? "o" : "l");

            // Set only on beats that reach this point; the early returns above leave it unchanged.
            _wasLocked = locked;
            LookAtRoom();
            CheckSteamMembers();

            // The game can refuse a new number for some instants after settling
            // a level, so this is retried on an interval rather than once.
            int wanted = Opt.Room.MaxPlayers.Value;
            // Tried at most once every SizeRetry seconds, and only while the room's limit differs
            // from a stored choice.
            if (wanted <= 0 || Max == wanted || clock - _sizeTriedAt <= SizeRetry)
                return;
            _sizeTriedAt = clock;
            Resize(wanted);
        }

        private static float _beatAt;
        private static float _sizeTriedAt;
        private static float _sizeBeatAt;

        private static bool _wasLocked;
    }
}
