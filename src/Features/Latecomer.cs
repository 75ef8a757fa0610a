/*
 * On the host, brings players who join a running level or the shop up to date, and on guests reads
 * what the host publishes and repairs its own level, all on a one-second beat. A join opens a
 * Newcomer, a Diary and a RoomsOut plan. Step then fires timed steps after the newcomer's game
 * reports loaded, ending with a NewsPlan that tells the running world one Stage per beat. Room
 * properties carry the explored map and the extra-slot list to guests. Hooks block repeat spawns
 * and room set-ups, guard extraction requests, record removed objects and clear the room's stored
 * creates and buffered messages.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AllInOneHost.Game;
using AllInOneHost.Net;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace AllInOneHost.Features
{
    /// <summary>A player who came in while a level was already running. The host sends them what they
    /// missed: the 'loading done' word and the voice links, the rooms, the extraction points, the
    /// walkable area, the explored map and the state of the running world, step by step.</summary>
    internal static partial class Latecomer
    {
        /// <summary>
        /// Seconds a newcomer may stay without a 'loaded' report before the rest is sent anyway; on
        /// a guest it also pushes the next stuck-loading repair further back.
        /// </summary>
        private const float SilentWait = 30f;
        /// <summary>
        /// Seconds after joining after which a newcomer still in the list is dropped, whatever
        /// steps remain.
        /// </summary>
        private const float Forget = 240f;
        /// <summary>
        /// Metres a newcomer may stand from their recorded spawn spot before CheckPlace spawns them
        /// there again.
        /// </summary>
        private const float PlaceSlack = 6f;
        /// <summary>
        /// Set once the bodies present at a host beat in this room were added to StandingHere; only
        /// ForgetArrivals clears it.
        /// </summary>
        private static bool _standingKnown;
        /// <summary>
        /// True only while CheckPlace calls Spawn itself, so BeforeSpawn lets that spawn through
        /// although the actor is already in StandingHere.
        /// </summary>
        private static bool _placingMyself;
        /// <summary>
        /// Count of refused repeat spawns, used to thin the log to the first three and then every
        /// twentieth.
        /// </summary>
        private static int _keptInPlace;

        /// <summary>Every roughly beat second.</summary>
        private const float Beat = 1f;
        /// <summary>
        /// Seconds between a join and sending that player the carried items and the map.
        /// </summary>
        private const float ItemsWait = 4f;
        /// <summary>
        /// Seconds a guest keeps applying a newly read map, so rooms that show up after it arrived
        /// are uncovered too.
        /// </summary>
        private const float MapHold = 40f;
        private static float _beatAt;
        private static bool _levelBefore;
        /// <summary>
        /// Grows with each ShareMap call, so every publish differs and guests re-read it even when
        /// the explored set is unchanged.
        /// </summary>
        private static int _mapRound;
        /// <summary>
        /// Room marks read from the host's map; stays null on the host, which never reads it.
        /// </summary>
        private static HashSet<int> _mapToShow;
        private static float _mapShowUntil;
        /// <summary>
        /// Most messages (in TellGone, most ids tried) one news step may send per call.
        /// </summary>
        private const int StepBudget = 60;
        /// <summary>
        /// Failed news sends across all newcomers; only the first six are logged and the count is
        /// never reset.
        /// </summary>
        private static int _newsErrors;
        /// <summary>
        /// Built on the first call to Stages and then reused.
        /// </summary>
        private static Stage[] _stages;
        /// <summary>
        /// Seconds before vouching starts after a join, before scheduled rooms go out, and after
        /// 'loaded' before the walkable area is sent.
        /// </summary>
        private const float RoomsWait = 1.5f;
        /// <summary>
        /// Seconds the host waits for a 'rooms ready' answer before warning once.
        /// </summary>
        private const float AnswerWait = 20f;
        /// <summary>
        /// Seconds a guest's level may sit in module spawning, short of its target, before its
        /// rooms are repaired.
        /// </summary>
        private const float StuckWait = 8f;
        /// <summary>
        /// Seconds after a guest's level is built before the single last repair look.
        /// </summary>
        private const float LastLookWait = 6f;
        /// <summary>
        /// Grid size in metres of one room tile; a mega piece covers four tiles whose centres lie
        /// HalfTile off its own centre.
        /// </summary>
        private const float Tile = 15f;
        private const float HalfTile = 7.5f;
        /// <summary>
        /// Used both as a distance (two grid points within 2.5 m count as the same spot) and as
        /// seconds in the vouch and voice timings.
        /// </summary>
        private const float Close = 2.5f;
        /// <summary>
        /// Instance id of the level builder RoomsFor belongs to; a different builder clears
        /// RoomsFor.
        /// </summary>
        private static int _roomsLevel;
        /// <summary>
        /// Count of refused room set-ups, for thinning the log.
        /// </summary>
        private static int _skippedSetups;
        /// <summary>
        /// Instance id of the builder the guest's repair state belongs to; 0 when there is none.
        /// </summary>
        private static int _repairLevel;
        private static int _repairedPieces;
        private static bool _lastLookDone;
        private static float _lineLookAt;
        /// <summary>
        /// Cap on how many views have their buffered messages cleared at one level change.
        /// </summary>
        private const int MostClears = 900;
        /// <summary>
        /// Event code raised by ClearCreate together with the remove-from-room-cache option.
        /// </summary>
        private const byte CleanEvent = 202;
        /// <summary>
        /// Shared by ClearCreate and ClearBuffered, so only the first failure of either is logged.
        /// </summary>
        private static bool _storeWarned;
        /// <summary>
        /// Until this time after a level change, views torn down are not cleared one by one, since
        /// the change already cleared them in bulk.
        /// </summary>
        private static float _storeQuietUntil;
        /// <summary>
        /// Objects cleared by BeforeViewGone during play since the last level change; reported and
        /// reset at the next change.
        /// </summary>
        private static int _clearedInPlay;
        private static int _clearedInPlayLogged;

        /// <summary>
        /// Seconds after joining at which diary lines are written; after the sixth line the diary
        /// ends.
        /// </summary>
        private static readonly float[] DiaryAt = { 3f, 8f, 15f, 30f, 60f, 120f };
        /// <summary>
        /// Per actor number, the host's record of a newcomer's timed steps.
        /// </summary>
        private static readonly Dictionary<int, Newcomer> Newcomers = new Dictionary<int, Newcomer>();
        private static readonly Dictionary<int, Diary> Diaries = new Dictionary<int, Diary>();
        /// <summary>
        /// Actors already spawned in the current level; a further spawn request for any of them is
        /// refused.
        /// </summary>
        private static readonly HashSet<int> StandingHere = new HashSet<int>();
        internal static string ArrivalLine = string.Empty;
        /// <summary>
        /// Time of the newest 'loaded' (or forced) start of a newcomer in a running level; -1 until
        /// the first one.
        /// </summary>
        internal static float NewestLevelStart { get; private set; } = -1f;
        /// <summary>
        /// Per actor, the time their carried items and the map go out.
        /// </summary>
        private static readonly Dictionary<int, float> ItemsAt = new Dictionary<int, float>();
        internal static string LastArrival = string.Empty;
        /// <summary>
        /// Five random hex characters fixed per process and put before the map round, so a new
        /// process that starts again at round 1 still gives a token a guest has not seen.
        /// </summary>
        private static readonly string Session = System.Guid.NewGuid().ToString("N").Substring(0, 5);
        /// <summary>
        /// Round token of the last map this guest applied.
        /// </summary>
        private static string _mapSeen = string.Empty;
        /// <summary>
        /// Player ids given extra slots; toggled by GiftSlots and kept across levels.
        /// </summary>
        private static readonly HashSet<string> GiftedTo = new HashSet<string>();
        /// <summary>
        /// Last slot line written, so PublishGifts can skip unchanged writes.
        /// </summary>
        private static string _giftLine = string.Empty;
        /// <summary>
        /// View ids of scene objects the host saw removed in the current level; cleared when a
        /// level becomes ready.
        /// </summary>
        internal static readonly List<int> GoneViews = new List<int>();
        private static readonly Dictionary<int, RoomsOut> RoomsFor = new Dictionary<int, RoomsOut>();
        /// <summary>
        /// Short status text, set by room sending, the rooms-ready answer or a repair.
        /// </summary>
        internal static string RoomsLine = string.Empty;
        private static float _stuckFrom = -1f;
        private static float _builtAt = -1f;
        /// <summary>
        /// Instance ids of long lines already logged for the current level.
        /// </summary>
        private static readonly HashSet<int> LinesSeen = new HashSet<int>();
        /// <summary>
        /// When the message queue was first seen running after its last pause; -1 while it is
        /// paused.
        /// </summary>
        private static float _queueSince = -1f;
        /// <summary>
        /// Instantiation ids cleared at the last level change, so their teardown is not cleared a
        /// second time.
        /// </summary>
        private static HashSet<int> _clearedAtChange = new HashSet<int>();
        /// <summary>
        /// Instantiation ids of objects torn down while the message queue was paused; cleared once
        /// the queue has run for two seconds.
        /// </summary>
        private static readonly HashSet<int> DestroyedWhileLoading = new HashSet<int>();

        /// <summary>
        /// Wires everything: four hook groups, the join event that starts a newcomer's plan on the
        /// host, and Frame as the per-frame callback.
        /// </summary>
        internal static void Attach()
        {
            Hooks.For("Late Join", null);
            HookRooms();
            HookArrival();
            HookNews();
            HookStore();
            Entrance.Landed += Arrived;
            Hub.Join("Late join", Frame, null, null);
        }

        /// <summary>
        /// Throttled to one pass per Beat of unscaled time, so pauses and time scaling do not
        /// change the timings; every later clock comparison uses this same value. Host or guest
        /// upkeep runs first, then the map, rooms, newcomers and the room store. An exception ends
        /// only the current pass.
        /// </summary>
        private static void Frame()
        {
            float clock = Time.unscaledTime;
            if (clock - _beatAt < Beat) return;
            _beatAt = clock;
            try
            {
                // Out of a room, every per-join record is dropped and nothing else runs.
                if (!Wire.InRoom) { LeftRoom(); return; }
                bool ready = World.LevelReady;
                // On the beat a level first becomes ready, removals recorded earlier are
                // forgotten, so TellGone only tells this level's.
                if (ready && !_levelBefore) GoneViews.Clear();
                _levelBefore = ready;
                if (World.Host) HostBeat(clock); else GuestBeat();
                ShowSharedMap(clock);
                RoomsBeat(clock);
                ArrivalBeat(clock);
                StoreBeat(clock);
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] beat: " + ex.Message); }
        }

        private static void LeftRoom()
        {
            ItemsAt.Clear();
            // Extra slots granted on this machine end with the room.
            Pockets.Granted = 0;
            ForgetArrivals();
        }

        // --- coming in, wherever the join happens -----------------------------

        private static void Arrived(int actor, string who)
        {
            try
            {
                // Joins matter only to the host: it starts the room plan and the newcomer's timed
                // steps at once, and queues carried items ItemsWait (4 s) later for HostBeat.
                if (!World.Host) return;
                LastArrival = who;
                HostPlugin.Journal.LogInfo(
                    $"[late] {who} came in; carried items " + (Opt.Room.SyncItems.Value
                        ? "go out shortly" : "are not sent (switch off)") + ", the map is shared");
                RoomsWanted(actor, who);
                ArrivalWanted(actor, who);
                ItemsAt[actor] = Time.unscaledTime + ItemsWait;
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] arrival: " + ex.Message); }
        }

        private static void HostBeat(float clock)
        {
            // The keys are copied because due entries are removed inside the loop.
            foreach (int actor in ItemsAt.Keys.ToList())
            {
                if (clock < ItemsAt[actor]) continue;
                ItemsAt.Remove(actor);
                var body = World.ByActor(actor);
                // A player without a body at that moment loses the entry; items and map are not
                // retried for them.
                if (body == null) continue;
                if (Opt.Room.SyncItems.Value) SendCarried(body);
                // The map is published again once per due newcomer, which also moves the round on,
                // so guests apply it again.
                ShareMap();
            }
            PublishGifts(false);
            // Extra slots count on the host too while anyone is gifted, clamped to 0..7: a
            // SlotCount of 9 gives 7, and an empty GiftedTo gives 0.
            Pockets.Granted = GiftedTo.Count >= 1
                ? Mathf.Clamp(Opt.Me.SlotCount.Value, 0, 7) : 0;
        }

        /// <summary>The equipped items of everybody, told to the target player.</summary>
        internal static int SendCarried(PlayerAvatar target)
        {
            int count = 0;
            try
            {
                // Only the host sends, and never to its own body; each item-state message goes to
                // the target player alone.
                if (!World.Host || target == null || World.Mine(target)) return 0;
                Player who = World.NetOf(target);
                if (who == null) return 0;
                foreach (ItemEquippable item in Object.FindObjectsByType<ItemEquippable>(
                             FindObjectsSortMode.None))
                {
                    // Only items in the Equipped state are told, each with the slot index and
                    // owner id this machine has for it.
                    if (item == null || item.currentState != ItemEquippable.ItemState.Equipped) continue;
                    PhotonView carried = item.GetComponent<PhotonView>();
                    if (carried == null) continue;
                    carried.RPC("RPC_UpdateItemState", who,
                        (int)ItemEquippable.ItemState.Equipped, item.inventorySpotIndex, item.ownerPlayerId);
                    count++;
                }
                HostPlugin.Journal.LogInfo(
                    $"[late] {count} item(s) in slots told to {World.Name(target)}");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] carried items: " + ex.Message); }
            return count;
        }

        // --- the part of the map already found ----------------------------------

        /// <summary>The place of a room in a way both machines agree on: halves of a unit, as a number.</summary>
        private static int RoomMark(RoomVolume room)
        {
            // Coordinates are doubled and rounded, so both machines get the same integers when
            // their positions agree to within a quarter unit: x = 3.26 gives 6.52, rounded to 7.
            Vector3 at = room.transform.position;
            int x = Mathf.RoundToInt(at.x * 2), y = Mathf.RoundToInt(at.y * 2), z = Mathf.RoundToInt(at.z * 2);
            // The three integers are folded into one int with wrapping multiplication; two rooms
            // can end up with the same mark, and a guest then uncovers both.
            unchecked { return (((-324743029 + x) * 486187739 + y) * 486187739) + z; }
        }

        /// <summary>The host publishes the marks of its explored rooms as a room property.</summary>
        internal static int ShareMap()
        {
            try
            {
                if (!World.Host || !Wire.InRoom) return 0;
                // A set, so rooms sharing a mark are sent once.
                var explored = new HashSet<string>();
                foreach (RoomVolume room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
                {
                    // Marks go out as lower-case hex; a negative mark becomes its eight-digit
                    // two's-complement form, which the hex parse in ReadSharedMap turns back into
                    // the same negative int.
                    if (room != null && room.Explored)
                        explored.Add(RoomMark(room).ToString("x", CultureInfo.InvariantCulture));
                }
                _mapRound++;
                // Payload: session and round, a bar, then the hex marks joined by commas; e.g.
                // session a1b2c and round 3 give "a1b2c3|1f,ffffff00", and a level with nothing
                // explored sends just the token and the bar.
                Wire.Put("aio:map", Session + _mapRound + "|" + string.Join(",", explored));
                HostPlugin.Journal.LogInfo($"[late] map shared: {explored.Count} explored room(s)");
                return explored.Count;
            }
            catch (System.Exception ex)
            {
                HostPlugin.Journal.LogWarning("[late] map share: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Each beat a guest first picks up any new map, then, inside the MapHold window, uncovers
        /// every unexplored room whose mark is listed; a room that throws is skipped without a log.
        /// The host never reads, so its _mapToShow stays null and this returns at once.
        /// </summary>
        private static void ShowSharedMap(float clock)
        {
            if (!World.Host) ReadSharedMap(clock);
            if (_mapToShow == null || _mapToShow.Count < 1 || clock > _mapShowUntil) return;
            int uncovered = 0;
            foreach (RoomVolume room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
            {
                if (room == null || room.Explored || !_mapToShow.Contains(RoomMark(room))) continue;
                try { if (room.SetExplored()) uncovered++; }
                catch (System.Exception) { }
            }
            if (uncovered >= 1)
                HostPlugin.Journal.LogInfo($"[late] map: {uncovered} room(s) uncovered from the host's list");
        }

        /// <summary>
        /// Applies only a map with a new round token, so each publish is read once and restarts the
        /// 40 s window.
        /// </summary>
        private static void ReadSharedMap(float clock)
        {
            string line = Wire.Text(Wire.Boss, "aio:map");
            if (string.IsNullOrEmpty(line)) return;
            int bar = line.IndexOf('|');
            // The token is the text before the first bar, which must be at index 1 or more; a
            // leading bar or no bar makes the whole line the token, with no marks.
            string round = bar >= 1 ? line.Substring(0, bar) : line;
            if (round == _mapSeen) return;
            _mapSeen = round;
            _mapToShow = new HashSet<int>();
            foreach (string mark in (bar >= 1 ? line.Substring(bar + 1) : string.Empty).Split(','))
            {
                // Entries that are not hex, including the single empty entry of an empty list, are
                // skipped.
                if (int.TryParse(mark, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
                    _mapToShow.Add(value);
            }
            _mapShowUntil = clock + MapHold;
            HostPlugin.Journal.LogInfo($"[late] the host's map arrived: {_mapToShow.Count} explored room(s)");
        }

        // --- extra slots ----------------------------------------------------------

        internal static void GiftSlots(PlayerAvatar who)
        {
            // A player without an id is ignored.
            string id = World.Id(who);
            // The host itself is never gifted.
            if (string.IsNullOrEmpty(id) || World.Mine(who)) return;
            // A second call for the same player takes the gift back: Add fails when the id is
            // present, so Remove runs.
            if (!GiftedTo.Add(id)) GiftedTo.Remove(id);
            HostPlugin.Journal.LogInfo(
                $"[late] extra slots for {World.Name(who)}: " +
                (GiftedTo.Contains(id) ? "on (" + Opt.Me.SlotCount.Value + ")" : "off") +
                "; they get them once the level is built");
            // Forced write, even when the line equals the last one written.
            PublishGifts(true);
        }

        internal static bool Gifted(PlayerAvatar who)
        {
            string id = World.Id(who);
            return !string.IsNullOrEmpty(id) && GiftedTo.Contains(id);
        }

        /// <summary>
        /// Writes "count|id;id" with ids sorted, so an unchanged set gives an unchanged line:
        /// SlotCount 3 with ids b and a gives "3|a;b". HostBeat calls this every beat without
        /// forcing, so only changes, or a write that failed before, reach the room.
        /// </summary>
        private static void PublishGifts(bool always)
        {
            try
            {
                string line = Opt.Me.SlotCount.Value + "|" + string.Join(";", GiftedTo.OrderBy(id => id));
                if (!always && line == _giftLine) return;
                // With nobody gifted the property is written as null; _giftLine changes only when
                // the write reports success, so a failed write is tried again on the next beat.
                if (Wire.Put("aio:slots", GiftedTo.Count >= 1 ? line : null)) _giftLine = line;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// On a guest, reads the host's slot line each beat and grants the count only when this
        /// player's id is in the list; a missing or malformed line gives 0.
        /// </summary>
        private static void GuestBeat()
        {
            int granted = 0;
            try
            {
                string mine = World.Id(World.Me);
                string line = Wire.Text(Wire.Boss, "aio:slots");
                int bar = string.IsNullOrEmpty(line) ? -1 : line.IndexOf('|');
                // E.g. "5|abc;def" with own id def: the bar is at index 1, the count is 5 and the
                // id is found, so 5 is granted; a count of 12 would be clamped to 7.
                if (bar >= 1 && !string.IsNullOrEmpty(mine) && int.TryParse(line.Substring(0, bar), out int count)
                    && line.Substring(bar + 1).Split(';').Contains(mine))
                    granted = Mathf.Clamp(count, 0, 7);
            }
            catch (System.Exception) { }
            // Logged only on a change, since this runs every beat.
            if (granted != Pockets.Granted)
                HostPlugin.Journal.LogInfo($"[late] the host set your extra slots to {granted}");
            Pockets.Granted = granted;
        }

        // --- newcomers ----------------------------------------------------------

        private static void HookArrival()
        {
            // Spawn is hooked before the game's method, so BeforeSpawn can change the spot or
            // refuse it; the loaded report is hooked after the game's method; extraction requests
            // before it.
            Hooks.On(typeof(PlayerAvatar), "Spawn", typeof(Latecomer), "BeforeSpawn", null, null);
            Hooks.On(typeof(PlayerAvatar), "LoadingLevelAnimationCompletedRPC", typeof(Latecomer), null, "AfterLoaded", null);
            Hooks.On(typeof(RoundDirector), "RequestExtractionPointActivationRPC", typeof(Latecomer), "BeforeExtractionAsk", null, null);
        }

        /// <summary>
        /// -1 when the body, its view or its owner cannot be read.
        /// </summary>
        private static int ActorOf(PlayerAvatar body)
        {
            try { return body.photonView.Owner.ActorNumber; }
            catch (System.Exception) { return -1; }
        }

        /// <summary>
        /// Clearing _standingKnown lets the next host beat record who is standing again.
        /// </summary>
        private static void ForgetArrivals()
        {
            Newcomers.Clear();
            Diaries.Clear();
            StandingHere.Clear();
            _standingKnown = false;
        }

        /// <summary>Whoever already stands in the level keeps their place; a newcomer is placed beside
        /// the host when so chosen, and the place is remembered to check later.</summary>
        private static bool BeforeSpawn(PlayerAvatar __instance, ref Vector3 position, ref Quaternion rotation)
        {
            try
            {
                // Passes straight through while CheckPlace is spawning, when SafeJoin is off, or
                // on a guest.
                if (_placingMyself || !Opt.Room.SafeJoin.Value || !World.Host) return true;
                int actor = ActorOf(__instance);
                if (actor <= -1) return true;
                // While a level is still being built every spawn is the normal start; the actor is
                // only recorded.
                if (!World.LevelReady)
                {
                    StandingHere.Add(actor);
                    return true;
                }
                // A second spawn request for someone already in this level is refused (the false
                // return), so a join does not send the players already standing back to the start.
                if (StandingHere.Contains(actor))
                {
                    _keptInPlace++;
                    // Logged for the first three refusals and then every twentieth.
                    if (_keptInPlace <= 3 || _keptInPlace % 20 == 0)
                        HostPlugin.Journal.LogInfo(
                            $"[late] a joiner asked to send everybody back to the start: {World.Name(__instance)} keeps their place ({_keptInPlace} kept)");
                    return false;
                }
                StandingHere.Add(actor);
                // Outside a running level, e.g. in the shop, the newcomer spawns where the game
                // chose and no spot is recorded.
                if (!World.RunLevel) return true;
                Vector3 spot = position;
                Quaternion facing = rotation;
                // Beside the host only when SpawnPoint is "Host" and a spot was found; otherwise
                // the game's own spot stays.
                bool besideHost = Opt.Room.SpawnPoint.Value == "Host" && SpotBesideHost(out spot, out facing);
                if (besideHost)
                {
                    position = spot;
                    rotation = facing;
                }
                Newcomer guest;
                // The spawn may come before or after the join event; whichever creates the record,
                // the other fills it in.
                if (!Newcomers.TryGetValue(actor, out guest))
                {
                    guest = new Newcomer { CameAt = Time.unscaledTime, Who = World.Name(__instance) };
                    Newcomers[actor] = guest;
                }
                // The final position and rotation, changed or not, are what CheckPlace later
                // compares against.
                guest.Placed = true;
                guest.PlacedAt = position;
                guest.PlacedFacing = rotation;
                HostPlugin.Journal.LogInfo(
                    "[late] " + guest.Who + " appears " + (besideHost ? "beside the host" : "by the truck") + " at " + position);
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] spawn: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Looks for walkable ground 1.4 m to the host's right, left, behind and front, in that
        /// order, taking the first NavMesh point within 0.8 m of the probe and lifting it 0.15 m;
        /// the facing keeps only the host's yaw. With no walkable point the spot is the host's own
        /// position lifted 0.2 m and the result is still true; false only without a local body or
        /// on an exception.
        /// </summary>
        private static bool SpotBesideHost(out Vector3 spot, out Quaternion facing)
        {
            spot = default(Vector3);
            facing = Quaternion.identity;
            try
            {
                PlayerAvatar me = World.Me;
                if (me == null) return false;
                Transform at = me.transform;
                facing = Quaternion.Euler(0f, at.eulerAngles.y, 0f);
                foreach (Vector3 side in new[] { at.right, -at.right, -at.forward, at.forward })
                {
                    if (NavMesh.SamplePosition(at.position + side * 1.4f, out NavMeshHit hit, 0.8f, NavMesh.AllAreas))
                    {
                        spot = hit.position + Vector3.up * 0.15f;
                        return true;
                    }
                }
                spot = at.position + Vector3.up * 0.2f;
                return true;
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// Starts the timed steps for a join into a running level or the shop; joins anywhere else
        /// are ignored. The clock starts now, vouching is due RoomsWait later, and the first diary
        /// line DiaryAt[0] (3 s) later.
        /// </summary>
        private static void ArrivalWanted(int actor, string who)
        {
            try
            {
                if (!World.Host) return;
                bool inLevel = World.LevelReady && World.RunLevel;
                if (!inLevel && !World.Shop) return;
                Newcomer guest;
                if (!Newcomers.TryGetValue(actor, out guest))
                {
                    guest = new Newcomer();
                    Newcomers[actor] = guest;
                }
                float clock = Time.unscaledTime;
                guest.Who = who;
                guest.CameAt = clock;
                guest.InLevel = inLevel;
                guest.VouchAt = clock + RoomsWait;
                // The shop has no rooms, extraction points, placement or walkable area to send, so
                // those steps count as done.
                if (!inLevel)
                {
                    guest.RoomsDone = true;
                    guest.ExtractionDone = true;
                    guest.PlaceDone = true;
                    guest.PathsDone = true;
                }
                Diaries[actor] = new Diary { Who = who, From = clock, NextAt = clock + DiaryAt[0] };
                HostPlugin.Journal.LogInfo(
                    $"[late] {who} came into " + (inLevel ? "a running level" : "the shop") + ": waiting for their game to report 'loaded'");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] arrival: " + ex.Message); }
        }

        /// <summary>The newcomer's own game reports it has loaded.</summary>
        private static void AfterLoaded(PlayerAvatar __instance, PhotonMessageInfo _info)
        {
            try
            {
                if (!World.Host) return;
                int actor = ActorOf(__instance);
                Newcomer guest;
                // Only the first report counts, and only for a known newcomer.
                if (actor < 0 || !Newcomers.TryGetValue(actor, out guest) || guest.LoadedAt >= 0f) return;
                // The report must come from the newcomer's own game, not from another player
                // sending it about that body.
                if (_info.Sender == null || _info.Sender.ActorNumber != actor) return;
                float clock = Time.unscaledTime;
                guest.LoadedAt = clock;
                // Only a level join moves NewestLevelStart; a shop join does not.
                if (guest.InLevel) NewestLevelStart = clock;
                // Vouching is pulled forward to at most 0.3 s from now: due 1.5 s after joining
                // but loaded at 0.9 s, it moves to 1.2 s.
                guest.VouchAt = System.Math.Min(guest.VouchAt, clock + 0.3f);
                Diary diary;
                if (Diaries.TryGetValue(actor, out diary))
                {
                    diary.Loaded = true;
                    diary.LoadedAt = clock;
                }
                HostPlugin.Journal.LogInfo(
                    $"[late] {guest.Who}'s game finished loading, {(clock - guest.CameAt):0.0} s after joining: the level follows shortly");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] loaded: " + ex.Message); }
        }

        /// <summary>Newcomers are a host matter: on a guest the level is not the host's.</summary>
        private static void ArrivalBeat(float clock)
        {
            try
            {
                // Diaries go first; they only exist where ArrivalWanted ran, which is the host.
                WriteDiaries(clock);
                // Whoever is standing when this machine's level comes out is not sent back to the
                // start: they keep where they are. Kept per person by id.
                if (World.Host && !_standingKnown)
                {
                    List<PlayerAvatar> standing = World.Everyone();
                    foreach (PlayerAvatar stood in standing)
                    {
                        int actor = ActorOf(stood);
                        if (actor >= 0) StandingHere.Add(actor);
                    }
                    // Stays unset while no body is found, so the seeding repeats each beat until
                    // at least one body exists.
                    _standingKnown = standing.Count >= 1;
                }
                if (Newcomers.Count == 0) return;
                // A guest keeps no newcomers; anything left is dropped.
                if (!World.Host) { Newcomers.Clear(); return; }
                // The keys are copied because Step may remove its own entry.
                foreach (int actor in Newcomers.Keys.ToList()) Step(actor, Newcomers[actor], clock);
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] arrival beat: " + ex.Message); }
        }

        /// <summary>
        /// Advances one newcomer by one beat. Each step fires once, at a fixed delay after the
        /// 'loaded' time: rooms at 0.1 s, extraction points at 0.6 s, the placement check at 1.0 s,
        /// the walkable area at 1.5 s, then news from 2.2 s. Vouching and voices run alongside.
        /// Step runs once per Beat, so a step really goes out at the first beat past its delay.
        /// </summary>
        private static void Step(int actor, Newcomer guest, float clock)
        {
            Player who = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // The place they joined must still be running: a level join needs a ready running
            // level, a shop join the shop.
            bool inWhere = guest.InLevel ? World.LevelReady && World.RunLevel : World.Shop;
            if (who == null || !inWhere || clock - guest.CameAt > Forget)
            {   // gone again, the run ended, or nothing ever loaded for them
                Newcomers.Remove(actor);
                return;
            }
            bool finish = Opt.Room.FinishLoading.Value;
            // With FinishLoading off, vouching and every voice step count as done, so none of them
            // runs.
            if (!finish) guest.VouchDone = guest.OwnVoiceDone = guest.VoicesDone = guest.VoicesAgainDone = true;
            if (!guest.VouchDone && clock >= guest.VouchAt) VouchRound(actor, who, guest, clock);
            if (finish && guest.LoadedAt >= 0f) VoiceSteps(actor, who, guest, clock);
            if (guest.LoadedAt < 0f)
            {
                // Nothing that follows 'loaded' runs until SilentWait (30 s) has passed without a
                // report.
                if (clock - guest.CameAt < SilentWait) return;
                // Their flow is stuck or broken: send the rest anyway.
                guest.LoadedAt = clock;
                if (guest.InLevel) NewestLevelStart = clock;
                HostPlugin.Journal.LogInfo(
                    $"[late] {guest.Who}: no 'loaded' word after {SilentWait} s, the level goes out anyway");
            }
            float after = clock - guest.LoadedAt;
            if (!guest.RoomsDone && after >= 0.1f) { guest.RoomsDone = true; RoomsNow(actor); }
            if (!guest.ExtractionDone && after >= 0.6f) { guest.ExtractionDone = true; SendExtractions(who, guest.Who); }
            if (!guest.PlaceDone && after >= 1.0f) { guest.PlaceDone = true; CheckPlace(actor, guest); }
            if (!guest.PathsDone && after >= RoomsWait) { guest.PathsDone = true; SendPaths(who, guest.Who); }
            // The state of the running world, step by step.
            if (guest.PathsDone && !guest.NewsDone && after >= 2.2f)
            {
                if (guest.News == null)
                {
                    guest.News = new NewsPlan { InLevel = guest.InLevel, NextAt = clock };
                    HostPlugin.Journal.LogInfo($"[late] {guest.Who}: the running world is told step by step");
                }
                if (TellNext(who, guest.News, guest.Who, clock)) guest.NewsDone = true;
            }
            // All seven flags must be set; OwnVoiceDone and VoicesDone are not checked, but
            // VoicesAgainDone is only ever set after or together with them.
            if (guest.RoomsDone && guest.ExtractionDone && guest.PlaceDone && guest.PathsDone && guest.NewsDone
                && guest.VouchDone && guest.VoicesAgainDone)
            {
                ArrivalLine = guest.Who + ": level sent";
                Newcomers.Remove(actor);
            }
        }

        /// <summary>A few log lines about each newcomer during their first minutes.</summary>
        private static void WriteDiaries(float clock)
        {
            if (Diaries.Count == 0) return;
            Room room = PhotonNetwork.CurrentRoom;
            foreach (int actor in Diaries.Keys.ToList())
            {
                Diary guest = Diaries[actor];
                // A newcomer who left the room, or this machine being out of it, gets a last line
                // and the diary ends.
                if (room?.GetPlayer(actor) == null || !Wire.InRoom)
                {
                    HostPlugin.Journal.LogInfo(
                        $"[late] diary {guest.Who}: left {(clock - guest.From):0} s after joining (loaded word {(guest.Loaded ? "yes" : "NEVER")})");
                    Diaries.Remove(actor);
                    continue;
                }
                // E.g. From at 100 s: lines at 103, 108, 115, 130, 160 and 220 s, then the diary
                // is removed.
                if (clock < guest.NextAt) continue;
                PlayerAvatar body = World.ByActor(actor);
                string state = body == null ? "no body yet"
                    : "body at " + body.transform.position.ToString("0.0") + ", level animation " +
                      (body.levelAnimationCompleted ? "done" : "NOT done") + (World.Dead(body) ? ", dead" : "");
                HostPlugin.Journal.LogInfo(
                    $"[late] diary {guest.Who} after {(clock - guest.From):0} s: loaded word {(guest.Loaded ? "yes (" + (guest.LoadedAt - guest.From).ToString("0.0") + " s)" : "NOT YET")}, " +
                    $"{state}, {room.PlayerCount} player(s) in the room");
                guest.Line++;
                if (guest.Line >= DiaryAt.Length) Diaries.Remove(actor);
                else guest.NextAt = guest.From + DiaryAt[guest.Line];
            }
        }

        /// <summary>
        /// Rounds repeat every Close (2.5 s) until 'loaded' and every 2 s after it. They end 9 s
        /// after 'loaded' or at round 40; since Step treats 30 s of silence as loaded, a silent
        /// newcomer stops near 39 s rather than after 40 × 2.5 = 100 s.
        /// </summary>
        private static void VouchRound(int actor, Player to, Newcomer guest, float clock)
        {
            try
            {
                // The body has to be there first.
                if (World.ByActor(actor) == null) { guest.VouchAt = clock + Beat; return; }
                int players = VouchForOthers(to);
                guest.Rounds++;
                // Logged for the first rounds and every fifth only.
                if (guest.Rounds <= 2 || guest.Rounds % 5 == 0)
                    HostPlugin.Journal.LogInfo(
                        $"[late] to {guest.Who}: 'loading done' and the voice link of {players} player(s) " +
                        $"(round {guest.Rounds}, {clock - guest.CameAt:0} s after joining)");
                guest.VouchAt = clock + (guest.LoadedAt >= 0f ? 2.0f : Close);
                // Read as (loaded and more than 9 s since) or 40 rounds.
                if (guest.LoadedAt >= 0f && clock - guest.LoadedAt > 9f || guest.Rounds >= 40)
                {
                    guest.VouchDone = true;
                    HostPlugin.Journal.LogInfo(
                        $"[late] vouching for {guest.Who} ends after {guest.Rounds} round(s)");
                }
            }
            catch (System.Exception ex)
            {
                HostPlugin.Journal.LogWarning("[late] vouch round: " + ex.Message);
                // A failing round ends vouching instead of repeating the failure each beat.
                guest.VouchDone = true;
            }
        }

        /// <summary>The voice steps: their own voice link and the voices already on their list, a
        /// little after they said they loaded, and the same voices again later.</summary>
        private static void VoiceSteps(int actor, Player to, Newcomer guest, float clock)
        {
            try
            {
                // Counted from 'loaded': after 1 s their own voice link goes to everyone, after
                // 2.5 s the others' links go to them, and after 6 s those links go once more.
                float after = clock - guest.LoadedAt;
                if (!guest.OwnVoiceDone && after >= Beat)
                {
                    guest.OwnVoiceDone = true;
                    int reached = OwnVoiceToEveryone(World.ByActor(actor), to);
                    HostPlugin.Journal.LogInfo($"[late] {guest.Who}'s voice linked on {reached} game(s)");
                }
                if (!guest.VoicesDone && after >= Close)
                {
                    guest.VoicesDone = true;
                    HostPlugin.Journal.LogInfo($"[late] voice links of {VoicesForNewcomer(to)} player(s) sent to {guest.Who}");
                }
                if (!guest.VoicesAgainDone && after >= 6f)
                {
                    guest.VoicesAgainDone = true;
                    VoicesForNewcomer(to);   // once
                }
            }
            catch (System.Exception ex)
            {
                HostPlugin.Journal.LogWarning("[late] voice steps: " + ex.Message);
                // Any failure marks all three done, so Step can still finish the newcomer.
                guest.OwnVoiceDone = guest.VoicesDone = guest.VoicesAgainDone = true;
            }
        }

        /// <summary>Places the newcomer again where they were put on spawn, when they stand too far
        /// from it.</summary>
        private static void CheckPlace(int actor, Newcomer guest)
        {
            try
            {
                // Only spawns that BeforeSpawn recorded are checked.
                if (!Opt.Room.SafeJoin.Value || !guest.Placed) return;
                PlayerAvatar body = World.ByActor(actor);
                if (body == null) return;
                float miss = Vector3.Distance(body.transform.position, guest.PlacedAt);
                // Within PlaceSlack (6 m) nothing moves; e.g. 4.2 m off is only logged.
                if (miss <= PlaceSlack) { HostPlugin.Journal.LogInfo(
                    $"[late] {guest.Who} stands where they should ({miss:0.0} m off)"); return; }
                // Without the flag BeforeSpawn would refuse this spawn, since the actor is already
                // in StandingHere; finally clears it even when Spawn throws.
                _placingMyself = true;
                try { body.Spawn(guest.PlacedAt, guest.PlacedFacing, false); }
                finally { _placingMyself = false; }
                HostPlugin.Journal.LogInfo(
                    $"[late] {guest.Who} stood {miss:0} m from their spot: placed again");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] place check: " + ex.Message); }
        }

        /// <summary>
        /// Sends the extraction state in a fixed order: each point's haul goal, then the active
        /// point through the round director, then the state of every point that is neither Idle nor
        /// Active, then the all-completed message, all to the newcomer alone.
        /// </summary>
        private static void SendExtractions(Player to, string who)
        {
            try
            {
                RoundDirector director = RoundDirector.instance;
                if (director == null) return;
                List<ExtractionPoint> points = Places.Extractions();
                if (points.Count == 0) { HostPlugin.Journal.LogInfo("[late] this level has no extraction points"); return; }
                int stateMessages = 0;
                int goals = 0;
                // The goals first, then the active point, then the rest by their own state.
                foreach (ExtractionPoint point in points)
                {
                    PhotonView view = point.GetComponent<PhotonView>();
                    // Points without a view or with a goal below 1 send no goal.
                    if (view == null || point.haulGoal < 1) continue;
                    view.RPC("HaulGoalSetRPC", to, point.haulGoal);
                    goals++;
                }
                ExtractionPoint current = Places.Current;
                PhotonView director_view = director.GetComponent<PhotonView>();
                PhotonView currentView = current != null ? current.GetComponent<PhotonView>() : null;
                if (director.extractionPointActive && currentView != null && director_view != null)
                {
                    director_view.RPC("ExtractionPointActivateRPC", to, currentView.ViewID);
                    stateMessages++;
                }
                foreach (ExtractionPoint point in points)
                {
                    ExtractionPoint.State state = point.currentState;
                    // Idle and Active points are passed over here; the active one was told just
                    // above.
                    if (state == ExtractionPoint.State.Idle || state == ExtractionPoint.State.Active) continue;
                    PhotonView view = point.GetComponent<PhotonView>();
                    if (view == null) continue;
                    view.RPC("StateSetRPC", to, state);
                    stateMessages++;
                }
                bool completed = director.allExtractionPointsCompleted;
                if (completed && director_view != null)
                {
                    director_view.RPC("ExtractionCompletedAllRPC", to);
                    stateMessages++;
                }
                HostPlugin.Journal.LogInfo(
                    $"[late] to {who}: {points.Count} extraction point(s), {goals} goal(s), {stateMessages} state message(s)" + (completed ? ", all done" : ""));
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] extraction state: " + ex.Message); }
        }

        /// <summary>
        /// Asks the newcomer's level builder to set up its walkable area again; the message goes to
        /// that player alone.
        /// </summary>
        private static void SendPaths(Player to, string who)
        {
            try
            {
                LevelGenerator generator = LevelGenerator.Instance;
                PhotonView view = generator != null ? generator.GetComponent<PhotonView>() : null;
                if (view == null) return;
                view.RPC("NavMeshSetupRPC", to);
                HostPlugin.Journal.LogInfo($"[late] to {who}: walkable area made again");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] paths: " + ex.Message); }
        }

        /// <summary>On the host, a request to start an extraction point is only acted on when the
        /// point is free.</summary>
        private static bool BeforeExtractionAsk(int photonViewID)
        {
            try
            {
                // Guests and unknown views let the request through; only a point in a state other
                // than Idle or Active is refused.
                if (!World.Host) return true;
                PhotonView view = PhotonView.Find(photonViewID);
                ExtractionPoint point = view != null ? view.GetComponent<ExtractionPoint>() : null;
                if (point == null) return true;
                ExtractionPoint.State state = point.currentState;
                if (state == ExtractionPoint.State.Idle || state == ExtractionPoint.State.Active) return true;
                HostPlugin.Journal.LogInfo(
                    $"[late] a request to start extraction point '{point.name}' is ignored: it is not free ({state})");
                return false;
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] extraction guard: " + ex.Message); }
            // An exception also lets the request through.
            return true;
        }

        /// <summary>
        /// Prefers the voice component's own photonView and falls back to a PhotonView on the same
        /// object; null on any error.
        /// </summary>
        private static PhotonView VoiceViewOf(PlayerAvatar body)
        {
            try
            {
                PlayerVoiceChat voice = body.voiceChat;
                if (voice == null) return null;
                return voice.photonView != null ? voice.photonView : voice.GetComponent<PhotonView>();
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>Ownership of views is lent for some messages (2 values per view: view id, new
        /// owner) and given back right after.</summary>
        private static void Lend(IEnumerable<PhotonView> views, Player to, bool lending)
        {
            // Builds the flat pair list OwnershipUpdate takes and sends it to that player only;
            // views this machine owns are left out. Lending names the host's actor as owner,
            // giving back names the owner this machine has for the view. E.g. views 1001 and 1002
            // of actor 3 lent by host actor 1 send [1001,1,1002,1], then [1001,3,1002,3].
            var ids = new List<int>();
            foreach (PhotonView view in views)
            {
                if (view != null && view.ViewID != 0 && !view.IsMine) { ids.Add(view.ViewID); ids.Add(lending ? PhotonNetwork.LocalPlayer.ActorNumber : view.OwnerActorNr); }
            }
            // Nothing is sent when every view was left out.
            if (ids.Count >= 1) PhotonNetwork.OwnershipUpdate(ids.ToArray(), to.ActorNumber);
        }

        /// <summary>
        /// The voice link goes through the body's view and names the voice view's id.
        /// </summary>
        private static void TellVoice(PlayerAvatar body, PhotonView bodyView, PhotonView voiceView, Player to)
        {
            if (voiceView == null || bodyView == null || body.isDisabled) return;   // nobody listens to a disabled voice
            bodyView.RPC("UpdateMyPlayerVoiceChat", to, voiceView.ViewID);
        }

        /// <summary>Tells the newcomer that everybody else has loaded, with their voice links.</summary>
        private static int VouchForOthers(Player newcomer)
        {
            int number = 0;
            if (newcomer == null) return 0;
            foreach (PlayerAvatar other in World.Everyone())
            {
                // A fresh list per body, so finally gives back only what this body lent; a
                // continue before lending runs finally with an empty list, which gives back
                // nothing.
                List<PhotonView> lent = new List<PhotonView>();
                try
                {
                    PhotonView view = other.photonView;
                    // The newcomer's own body is never vouched for.
                    if (view == null || view.ViewID == 0 || view.OwnerActorNr == newcomer.ActorNumber) continue;
                    PhotonView voice = VoiceViewOf(other);
                    lent.Add(view);
                    if (voice != null) lent.Add(voice);
                    Lend(lent, newcomer, true);
                    view.RPC("LoadingLevelAnimationCompletedRPC", newcomer);
                    TellVoice(other, view, voice, newcomer);
                    number++;
                }
                catch (System.Exception ex)
                {
                    HostPlugin.Journal.LogWarning("[late] vouching for " + World.Name(other) + ": " + ex.Message);
                }
                finally
                {
                    try { if (lent.Count >= 1) Lend(lent, newcomer, false); }
                    catch (System.Exception ex)
                    { HostPlugin.Journal.LogWarning("[late] giving " + World.Name(other) + " back: " + ex.Message); }
                }
            }
            return number;
        }

        /// <summary>The other players' voice links, told to the newcomer again.</summary>
        private static int VoicesForNewcomer(Player newcomer)
        {
            // Same lending pattern as VouchForOthers, without 'loading done'; bodies without a
            // voice view, or disabled ones, are skipped before anything is lent.
            int number = 0;
            if (newcomer == null) return 0;
            foreach (PlayerAvatar other in World.Everyone())
            {
                List<PhotonView> lent = new List<PhotonView>();
                try
                {
                    PhotonView body = other.photonView;
                    if (body == null || body.ViewID == 0 || body.OwnerActorNr == newcomer.ActorNumber) continue;
                    PhotonView voice = VoiceViewOf(other);
                    if (voice == null || other.isDisabled) continue;
                    lent.Add(body);
                    lent.Add(voice);
                    Lend(lent, newcomer, true);
                    TellVoice(other, body, voice, newcomer);
                    number++;
                }
                catch (System.Exception ex)
                { HostPlugin.Journal.LogWarning("[late] voice again for " + World.Name(other) + ": " + ex.Message); }
                finally
                {
                    try { if (lent.Count >= 1) Lend(lent, newcomer, false); }
                    catch (System.Exception) { }
                }
            }
            return number;
        }

        /// <summary>The newcomer's own voice link: set on the host directly, and told to every other
        /// player.</summary>
        private static int OwnVoiceToEveryone(PlayerAvatar body, Player newcomer)
        {
            int number = 0;
            if (body == null || newcomer == null) return 0;
            try
            {
                if (body.isDisabled) return 0;
                PhotonView view = body.photonView;
                PhotonView voice = VoiceViewOf(body);
                if (view == null || voice == null) return 0;
                try
                {
                    // On the host the game's voice handler is called directly, with a message info
                    // naming the newcomer as sender, as if their own message had arrived; this
                    // counts as one reach.
                    body.UpdateMyPlayerVoiceChat(voice.ViewID, new PhotonMessageInfo(newcomer, PhotonNetwork.ServerTimestamp, view));
                    number++;
                }
                catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] " + World.Name(body) + "'s voice on the host: " + ex.Message); }
                // The newcomer's body and voice views are then lent to each other player in turn,
                // the link sent and ownership given back; with the newcomer and two more guests
                // the count is 1 for the host plus 2.
                List<PhotonView> lent = new List<PhotonView> { view, voice };
                foreach (Player other in PhotonNetwork.PlayerListOthers)
                {
                    if (other == null || other.ActorNumber == newcomer.ActorNumber) continue;
                    try
                    {
                        Lend(lent, other, true);
                        view.RPC("UpdateMyPlayerVoiceChat", other, voice.ViewID);
                        number++;
                    }
                    catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] " + World.Name(body) + "'s voice for " + other.NickName + ": " + ex.Message); }
                    finally
                    {
                        try { Lend(lent, other, false); }
                        catch (System.Exception) { }
                    }
                }
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] own voice: " + ex.Message); }
            return number;
        }

        // --- the running world, step by step -----------------------------------

        private static void HookNews()
        {
            // Both kinds of grab object record their view id before they are destroyed, for
            // TellGone.
            Hooks.On(typeof(PhysGrabObject), "DestroyPhysGrabObject", typeof(Latecomer), "BeforeGone", null, null);
            Hooks.On(typeof(StaticGrabObject), "DestroyPhysGrabObject", typeof(Latecomer), "BeforeGone", null, null);
        }

        /// <summary>
        /// The list is built once; each Wanted reads its option whenever the stage is reached, so
        /// switching an option affects newcomers still in progress. Level-only stages are skipped
        /// for shop joins. The order is the order of telling: level objects first, then players and
        /// the haul list, then run totals and item state, carried items last.
        /// </summary>
        private static Stage[] Stages()
        {
            if (_stages != null) return _stages;
            System.Func<bool> levelState = () => Opt.Room.SendLevelState.Value;
            System.Func<bool> runStats = () => Opt.Room.SendRunStats.Value;
            System.Func<bool> itemState = () => Opt.Room.SendItemState.Value;
            System.Func<bool> always = () => true;
            _stages = new[]
            {
                new Stage { Title = "loot spots and switches", LevelOnly = true, Wanted = levelState, Work = TellSwitches },
                new Stage { Title = "removed objects", LevelOnly = true, Wanted = levelState, Work = TellGone },
                new Stage { Title = "map rooms", LevelOnly = true, Wanted = always, Work = TellMapRooms },
                new Stage { Title = "doors", LevelOnly = true, Wanted = levelState, Work = TellDoors },
                new Stage { Title = "enemies", LevelOnly = true, Wanted = levelState, Work = TellEnemies },
                new Stage { Title = "balloons", LevelOnly = true, Wanted = levelState, Work = TellBalloons },
                new Stage { Title = "found loot", LevelOnly = true, Wanted = levelState, Work = TellFound },
                new Stage { Title = "decor damage", LevelOnly = true, Wanted = levelState, Work = TellDecor },
                new Stage { Title = "death heads", LevelOnly = true, Wanted = levelState, Work = TellHeads },
                new Stage { Title = "players", LevelOnly = true, Wanted = levelState, Work = TellPlayers },
                new Stage { Title = "haul list", LevelOnly = true, Wanted = levelState, Work = TellHaulList },
                new Stage { Title = "run totals", LevelOnly = false, Wanted = runStats, Work = TellTotals },
                new Stage { Title = "item values", LevelOnly = false, Wanted = itemState, Work = TellValues },
                new Stage { Title = "item names", LevelOnly = false, Wanted = itemState, Work = TellNames },
                new Stage { Title = "batteries", LevelOnly = false, Wanted = itemState, Work = TellBatteries },
                new Stage { Title = "items in slots", LevelOnly = false, Wanted = always, Work = TellSlotItems },
            };
            return _stages;
        }

        /// <summary>One step of the plan per call; true once everything is told.</summary>
        private static bool TellNext(Player to, NewsPlan plan, string who, float clock)
        {
            if (plan.Finished) return true;
            if (clock < plan.NextAt) return false;
            Stage[] stages = Stages();
            // Skipped stages are passed within the same call; the first stage that does work ends
            // the call.
            while (plan.Stage < stages.Length)
            {
                Stage stage = stages[plan.Stage];
                if (stage.LevelOnly && !plan.InLevel || !stage.Wanted())
                {
                    NextStage(plan);
                    continue;
                }
                bool done;
                try { done = stage.Work(to, plan); }
                catch (System.Exception ex)
                {
                    HostPlugin.Journal.LogWarning($"[late] news '{stage.Title}' for {who}: " + ex.Message);
                    // A throwing stage counts as done, so the plan cannot get stuck on it.
                    done = true;
                }
                if (done)
                {
                    HostPlugin.Journal.LogInfo($"[late] news to {who}: {stage.Title}, {plan.Told} message(s)");
                    plan.ToldInAll += plan.Told;
                    plan.Told = 0;
                    NextStage(plan);
                }
                // Whether or not the stage finished, the next call is at least 0.4 s away; Step
                // calls once per beat, so in effect one stage call per second.
                plan.NextAt = clock + 0.4f;
                return false;
            }
            plan.Finished = true;
            HostPlugin.Journal.LogInfo($"[late] {who} is up to date ({plan.ToldInAll} message(s) in all)");
            return true;
        }

        /// <summary>
        /// Cursor and Batch belong to the current stage; each stage starts with an empty list.
        /// </summary>
        private static void NextStage(NewsPlan plan)
        {
            plan.Stage++;
            plan.Cursor = 0;
            plan.Batch = null;
        }

        /// <summary>
        /// The view on the component's own object, else the nearest one above it; null on any
        /// error.
        /// </summary>
        private static PhotonView NetView(Component part)
        {
            try
            {
                if (part == null) return null;
                PhotonView view = part.GetComponent<PhotonView>();
                return view != null ? view : part.GetComponentInParent<PhotonView>();
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Sends one message to one player through the part's view; false when there is no view,
        /// the view id is 0 or the send throws.
        /// </summary>
        private static bool Tell(Component part, string message, Player to, params object[] values)
        {
            PhotonView view = NetView(part);
            if (view == null || view.ViewID == 0) return false;
            try
            {
                view.RPC(message, to, values);
                return true;
            }
            catch (System.Exception ex)
            {
                _newsErrors++;
                if (_newsErrors <= 6)
                    HostPlugin.Journal.LogWarning($"[late] {message} on {part.name}: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// One message to the valuable director; the stage is done after this one call either way.
        /// </summary>
        private static bool TellSwitches(Player to, NewsPlan plan)
        {
            ValuableDirector director = ValuableDirector.instance;
            if (director != null && Tell(director, "VolumesAndSwitchSetupRPC", to)) plan.Told++;
            return true;
        }

        /// <summary>Remembers the scene objects the host saw removed during the level.</summary>
        private static void BeforeGone(Component __instance)
        {
            try
            {
                if (!World.Host) return;
                PhotonView view = NetView(__instance);
                if (view == null) return;
                int id = view.ViewID;
                // Only ids 1..999 are kept, the range PUN gives to scene-owned views; objects
                // created at run time are left out.
                if (id < 1 || id >= 1000) return;
                // Kept in order and without duplicates, so TellGone's cursor can walk it across
                // calls.
                if (!GoneViews.Contains(id)) GoneViews.Add(id);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Tries up to StepBudget recorded ids per call, each attempt counting, and is done once
        /// the cursor reaches the end.
        /// </summary>
        private static bool TellGone(Player to, NewsPlan plan)
        {
            int spent = 0;
            while (plan.Cursor < GoneViews.Count && spent < StepBudget)
            {
                int id = GoneViews[plan.Cursor];
                plan.Cursor++;
                spent++;
                try
                {
                    // An id that resolves on the host is not gone, so nothing is told for it.
                    if (PhotonView.Find(id) != null) continue;
                    // A throwaway object given the vanished view id lets the destroy message go
                    // out under that id; it is destroyed right after, even if the send throws.
                    GameObject stand = new GameObject("aio_gone_" + id);
                    try
                    {
                        PhotonView view = stand.AddComponent<PhotonView>();
                        view.ViewID = id;
                        view.RPC("DestroyPhysGrabObjectRPC", to);
                        plan.Told++;
                    }
                    finally { Object.Destroy(stand); }
                }
                catch (System.Exception ex)
                {
                    _newsErrors++;
                    if (_newsErrors <= 6)
                        HostPlugin.Journal.LogWarning($"[late] removed object {id}: " + ex.Message);
                }
            }
            // GoneViews may grow during the stage; the check uses its count at this moment.
            return plan.Cursor >= GoneViews.Count;
        }

        /// <summary>The host's body is shown in every explored room for a moment, so the newcomer's
        /// map opens them, and then put back.</summary>
        private static bool TellMapRooms(Player to, NewsPlan plan)
        {
            PlayerAvatar me = World.Me;
            // Without a living host body with a view, nothing is told.
            if (me == null || me.photonView == null || World.Dead(me)) return true;
            if (plan.Batch == null)
            {
                var spots = new List<object>();
                // Spots are the centres of explored rooms other than truck and extraction rooms,
                // from a box collider's centre or else any collider's bounds; inactive rooms are
                // included.
                foreach (RoomVolume room in Object.FindObjectsByType<RoomVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (room == null || !room.Explored || room.Truck || room.Extraction) continue;
                    BoxCollider box = room.GetComponentInChildren<BoxCollider>(true);
                    if (box != null)
                        spots.Add(box.transform.TransformPoint(box.center));
                    else
                    {
                        Collider any = room.GetComponentInChildren<Collider>(true);
                        if (any != null) spots.Add(any.bounds.center);
                    }
                }
                plan.Batch = spots;
                // An empty list ends the stage without moving anything.
                if (spots.Count < 1) return true;
                HostPlugin.Journal.LogInfo(
                    $"[late] the host's body is shown in {spots.Count} explored room(s) to the newcomer, so their map opens them");
            }
            // One room per call: the host's body is spawned at the next centre on the newcomer's
            // game only, and the stage stays open; e.g. 12 rooms take 12 calls plus one to put the
            // body back.
            if (plan.Cursor < plan.Batch.Count)
            {
                Vector3 spot = (Vector3)plan.Batch[plan.Cursor];
                plan.Cursor++;
                try
                {
                    me.photonView.RPC("SpawnRPC", to, spot, me.transform.rotation, false);
                    plan.Told++;
                }
                catch (System.Exception ex)
                {
                    _newsErrors++;
                    if (_newsErrors <= 6) HostPlugin.Journal.LogWarning("[late] map room: " + ex.Message);
                    return true;
                }
                return false;
            }
            try
            {
                // The last call spawns the body at the host's real position and rotation, putting
                // it back on the newcomer's screen.
                me.photonView.RPC("SpawnRPC", to, me.transform.position, me.transform.rotation, false);
                plan.Told++;
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] map rooms, putting back: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Tells the newcomer about every object of one kind, a step at a time. The objects are
        /// listed on the first step; each call sends up to StepBudget messages, counting only
        /// what was sent, and skips objects destroyed since. True once every object was seen.
        /// </summary>
        private static bool EachOf<T>(NewsPlan plan, System.Func<T, int> each) where T : Object
        {
            // Inactive objects are included; objects that appear after the first call are not seen
            // by this stage.
            if (plan.Batch == null)
                plan.Batch = new List<object>(Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            int spent = 0;
            while (plan.Cursor < plan.Batch.Count && spent < StepBudget)
            {
                T thing = plan.Batch[plan.Cursor] as T;
                plan.Cursor++;
                if (thing == null) continue;
                int told;
                // One object that throws tells nothing; the rest still go.
                try { told = each(thing); }
                catch (System.Exception) { told = 0; }
                plan.Told += told;
                // E.g. 500 closed doors send nothing, so the whole list can pass in one call.
                spent += told;
            }
            return plan.Cursor >= plan.Batch.Count;
        }

        private static bool TellDoors(Player to, NewsPlan plan)
        {
            return EachOf<PhysGrabHinge>(plan, door =>
            {
                int told = 0;
                // A broken or dead hinge is told broken; a dead one is also told destroyed, so it
                // costs two messages.
                if ((door.broken || door.dead) && Tell(door, "HingeBreakRPC", to)) told++;
                if (door.dead && Tell(door, "DestroyHingeRPC", to)) told++;
                return told;
            });
        }

        private static bool TellEnemies(Player to, NewsPlan plan)
        {
            return EachOf<EnemyParent>(plan, enemy =>
            {
                // Enemies still setting up send nothing; the others are told to spawn or despawn
                // to match the host.
                if (!enemy.SetupDone) return 0;
                return Tell(enemy, enemy.Spawned ? "SpawnRPC" : "DespawnRPC", to) ? 1 : 0;
            });
        }

        private static bool TellBalloons(Player to, NewsPlan plan)
        {
            return EachOf<EnemyBirthdayBoy>(plan, boy =>
            {
                if (boy.balloons == null) return 0;
                int told = 0;
                // Each live balloon is spawned again on the newcomer from its key position, with
                // its current position, scale and speed; popped balloons and ones without a moving
                // part are left out, and one failing balloon does not stop the rest.
                foreach (KeyValuePair<Vector3, GameObject> pair in boy.balloons)
                {
                    try
                    {
                        BirthdayBoyBalloon balloon = pair.Value != null ? pair.Value.GetComponent<BirthdayBoyBalloon>() : null;
                        if (balloon == null || balloon.popped || balloon.moveTransform == null) continue;
                        Transform at = balloon.moveTransform;
                        if (Tell(boy, "SpawnBalloonRPC", to, pair.Key, at.position, at.localScale, balloon.randomSpeed)) told++;
                    }
                    catch (System.Exception) { }
                }
                return told;
            });
        }

        private static bool TellFound(Player to, NewsPlan plan)
        {
            // Only loot already discovered on the host is told.
            return EachOf<ValuableObject>(plan, loot =>
                loot.discovered && Tell(loot, "DiscoverRPC", to) ? 1 : 0);
        }

        private static bool TellDecor(Player to, NewsPlan plan)
        {
            // Every decor piece gets its target health, damaged or not.
            return EachOf<CosmeticWorldObject>(plan, decor =>
                Tell(decor, "HealthUpdateRPC", to, decor.healthAmountTarget) ? 1 : 0);
        }

        private static bool TellHeads(Player to, NewsPlan plan)
        {
            return EachOf<PlayerDeathHead>(plan, head =>
            {
                PlayerAvatar owner = head.playerAvatar;
                // Heads belonging to the newcomer's own body, or to owners still alive, are not
                // told.
                if (owner == null || ActorOf(owner) == to.ActorNumber || !World.Dead(owner) || owner.photonView == null) return 0;
                return Tell(head, "SetupRPC", to, owner.photonView.ViewID) ? 1 : 0;
            });
        }

        /// <summary>
        /// Done in one call for every body except the newcomer's: a death message with -1 as its
        /// value for each dead one, and each one's health and maximum.
        /// </summary>
        private static bool TellPlayers(Player to, NewsPlan plan)
        {
            foreach (PlayerAvatar body in World.Everyone())
            {
                try
                {
                    if (body == null || body.photonView == null || ActorOf(body) == to.ActorNumber) continue;
                    if (World.Dead(body) && Tell(body, "PlayerDeathRPC", to, -1)) plan.Told++;
                    PlayerHealth health = body.playerHealth;
                    if (health != null && Tell(health, "UpdateHealthRPC", to, health.health, health.maxHealth, false, false)) plan.Told++;
                }
                catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] player news: " + ex.Message); }
            }
            return true;
        }

        private static bool TellHaulList(Player to, NewsPlan plan)
        {
            RoundDirector director = RoundDirector.instance;
            if (director == null || director.dollarHaulList == null) return true;
            // The list is copied once, so later additions are not sent; entries without loot or a
            // view pass without counting against the budget.
            if (plan.Batch == null) plan.Batch = director.dollarHaulList.Cast<object>().ToList();
            int spent = 0;
            while (plan.Cursor < plan.Batch.Count && spent < StepBudget)
            {
                GameObject thing = plan.Batch[plan.Cursor] as GameObject;
                plan.Cursor++;
                ValuableObject loot = thing != null ? thing.GetComponent<ValuableObject>() : null;
                if (loot != null && Tell(loot, "AddToDollarHaulListRPC", to))
                {
                    plan.Told++;
                    spent++;
                }
            }
            return plan.Cursor >= plan.Batch.Count;
        }

        private static PhotonView ManagerView()
        {
            PunManager manager = PunManager.instance;
            if (manager == null) return null;
            return manager.photonView != null ? manager.photonView : manager.GetComponent<PhotonView>();
        }

        /// <summary>
        /// Done in one call. Stat tables are copied into Hashtables three per message, the last
        /// message carrying true: 7 tables go as 3, 3 and 1, flagged false, false, true. Then the
        /// haul total goes out, and the cart total only in the shop. Each part fails on its own
        /// without stopping the others.
        /// </summary>
        private static bool TellTotals(Player to, NewsPlan plan)
        {
            PhotonView manager = ManagerView();
            if (manager == null || manager.ViewID == 0) return true;
            try
            {
                StatsManager stats = StatsManager.instance;
                if (stats != null && stats.dictionaryOfDictionaries != null)
                {
                    var chunks = new List<Hashtable>();
                    var chunk = new Hashtable();
                    foreach (KeyValuePair<string, Dictionary<string, int>> table in stats.dictionaryOfDictionaries)
                    {
                        if (table.Key == null || table.Value == null) continue;
                        var copy = new Hashtable();
                        foreach (KeyValuePair<string, int> entry in table.Value)
                        {
                            // Null keys are left out of the copy.
                            if (entry.Key != null) copy[entry.Key] = entry.Value;
                        }
                        chunk[table.Key] = copy;
                        if (chunk.Count >= 3)
                        {
                            chunks.Add(chunk);
                            chunk = new Hashtable();
                        }
                    }
                    if (chunk.Count >= 1) chunks.Add(chunk);
                    for (int i = 0; i < chunks.Count; i++)
                    {
                        manager.RPC("ReceiveSyncData", to, chunks[i], i == chunks.Count - 1);
                        plan.Told++;
                    }
                }
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] stat tables: " + ex.Message); }
            try
            {
                RoundDirector director = RoundDirector.instance;
                if (director != null)
                {
                    manager.RPC("SyncHaul", to, director.totalHaul);
                    plan.Told++;
                }
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] haul total: " + ex.Message); }
            try
            {
                ShopManager shop = ShopManager.instance;
                if (shop != null && World.Shop)
                {
                    manager.RPC("UpdateShoppingCostRPC", to, shop.totalCost);
                    plan.Told++;
                }
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] cart total: " + ex.Message); }
            return true;
        }

        private static bool TellValues(Player to, NewsPlan plan)
        {
            // One list, items first and then loot; items worth 1 or more and loot whose value was
            // set are told, and only sends count against the budget.
            if (plan.Batch == null)
            {
                var things = new List<object>();
                things.AddRange(Object.FindObjectsByType<ItemAttributes>(FindObjectsInactive.Include, FindObjectsSortMode.None));
                things.AddRange(Object.FindObjectsByType<ValuableObject>(FindObjectsInactive.Include, FindObjectsSortMode.None));
                plan.Batch = things;
            }
            int spent = 0;
            while (plan.Cursor < plan.Batch.Count && spent < StepBudget)
            {
                object thing = plan.Batch[plan.Cursor];
                plan.Cursor++;
                if (thing is ItemAttributes item)
                {
                    if (item != null && item.value >= 1 && Tell(item, "GetValueRPC", to, item.value))
                    {
                        plan.Told++;
                        spent++;
                    }
                }
                else if (thing is ValuableObject loot && loot != null && loot.dollarValueSet &&
                         Tell(loot, "DollarValueSetRPC", to, loot.dollarValueCurrent))
                {
                    plan.Told++;
                    spent++;
                }
            }
            return plan.Cursor >= plan.Batch.Count;
        }

        private static bool TellNames(Player to, NewsPlan plan)
        {
            PhotonView manager = ManagerView();
            // Names go through the manager's view, naming the item's view id; items without a name
            // or without a view send nothing.
            if (manager == null || manager.ViewID == 0) return true;
            return EachOf<ItemAttributes>(plan, item =>
            {
                string name = item.instanceName;
                PhotonView view = NetView(item);
                if (string.IsNullOrEmpty(name) || view == null || view.ViewID == 0) return 0;
                try
                {
                    manager.RPC("SetItemNameRPC", to, name, view.ViewID);
                    return 1;
                }
                catch (System.Exception) { return 0; }
            });
        }

        private static bool TellBatteries(Player to, NewsPlan plan)
        {
            return EachOf<ItemBattery>(plan, cell =>
            {
                // Full bars from life: life is clamped to 0..100 and scaled to the bar count, so
                // 55 with 6 bars gives 3.3, rounded to 3; no bars gives 0.
                float life = Mathf.Clamp(cell.batteryLife, 0f, 100f);
                int bars = cell.batteryBars;
                int full = bars < 1 ? 0 : Mathf.Clamp(Mathf.RoundToInt(life / 100f * bars), 0, bars);
                int told = 0;
                // The battery is switched off, updated, then set to the host's on or off state.
                if (Tell(cell, "BatteryToggleRPC", to, false)) told++;
                if (Tell(cell, "BatteryFullPercentChangeRPC", to, full, false, life, false)) told++;
                if (Tell(cell, "BatteryToggleRPC", to, cell.batteryActive)) told++;
                return told;
            });
        }

        private static bool TellSlotItems(Player to, NewsPlan plan)
        {
            // Only equipped items with an owner id of 1 or more, using the same message
            // SendCarried sends.
            return EachOf<ItemEquippable>(plan, item =>
                item.IsEquipped() && item.ownerPlayerId >= 1 &&
                Tell(item, "RPC_UpdateItemState", to, (int)ItemEquippable.ItemState.Equipped, item.inventorySpotIndex, item.ownerPlayerId)
                    ? 1 : 0);
        }

        // --- rooms after the start ---------------------------------------------
        // A second set-up of a room piece opens the wrong sides: the repeats are held back, and
        // whoever is missing rooms is sent them exactly once by the host.

        private static void HookRooms()
        {
            // The normal and the mega set-up messages both pass the same guard.
            Hooks.On(typeof(Module), "ModuleConnectionSetRPC", typeof(Latecomer), "BeforePieceSetup", null, null);
            Hooks.On(typeof(Module), "ModuleConnectionSetMegaRPC", typeof(Latecomer), "BeforePieceSetup", null, null);
        }

        /// <summary>A level's first unit: its own room, present from the start.</summary>
        private static bool IsFirstRoom(Module piece)
        {
            // Any of the three marks counts; an exception counts as not the first room.
            try { return piece.type == Module.Type.Start || piece.StartRoom || piece.GetComponent<StartRoom>() != null; }
            catch (System.Exception) { return false; }
        }

        /// <summary>A room piece that was set up already is not set up a second time.</summary>
        private static bool BeforePieceSetup(Module __instance)
        {
            try
            {
                // Only a piece already set up is refused; the first set-up always passes, and so
                // does anything that throws.
                if (__instance == null || !__instance.SetupDone) return true;
                _skippedSetups++;
                // Logged for the first three and then every 25th.
                if (_skippedSetups <= 3 || _skippedSetups % 25 == 0)
                    HostPlugin.Journal.LogInfo(
                        $"[late] room piece '{__instance.name}' was set up already; a second set-up is skipped, it would open the wrong sides ({_skippedSetups} so far)");
                return false;
            }
            catch (System.Exception) { return true; }
        }

        /// <summary>
        /// A new level builder instance means a new level: plans from the old one are dropped, so
        /// each level sends rooms to a player at most once.
        /// </summary>
        private static void SameLevelOrForget()
        {
            LevelGenerator generator = LevelGenerator.Instance;
            int id = generator == null ? 0 : generator.GetInstanceID();
            if (id == _roomsLevel) return;
            _roomsLevel = id;
            RoomsFor.Clear();
        }

        /// <summary>
        /// On a join into a ready level, schedules one sending RoomsWait (1.5 s) later, unless
        /// rooms already went to this actor in this level. Whichever comes first, this schedule or
        /// RoomsNow, sends; the Sent flag stops the other.
        /// </summary>
        private static void RoomsWanted(int actor, string who)
        {
            try
            {
                if (!Opt.Room.SendLevel.Value || !World.Host) return;
                if (!World.LevelReady)
                { HostPlugin.Journal.LogInfo($"[late] {who} came in while no level runs: no rooms to send"); return; }
                SameLevelOrForget();
                RoomsOut plan;
                // An unsent plan is replaced, which restarts its delay.
                if (RoomsFor.TryGetValue(actor, out plan) && plan.Sent) return;
                RoomsFor[actor] = new RoomsOut { Who = who, SendAt = Time.unscaledTime + RoomsWait };
                HostPlugin.Journal.LogInfo($"[late] {who} came into a running level: the rooms go out once in {RoomsWait:0.0} s");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] rooms: " + ex.Message); }
        }

        /// <summary>The newcomer's game has finished loading: the rooms go out now.</summary>
        private static void RoomsNow(int actor)
        {
            try
            {
                if (!Opt.Room.SendLevel.Value || !World.Host || !World.LevelReady) return;
                SameLevelOrForget();
                RoomsOut plan;
                RoomsFor.TryGetValue(actor, out plan);
                if (plan != null && plan.Sent) return;
                Player to = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
                if (to == null) return;
                // A player without a scheduled plan still gets one here.
                if (plan == null) { plan = new RoomsOut { Who = to.NickName ?? "?" }; RoomsFor[actor] = plan; }
                BeginRooms(to, plan);
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] rooms: " + ex.Message); }
        }

        /// <summary>
        /// Sent is set before the coroutine starts, so no later beat starts a second sending while
        /// the first is still spread over frames.
        /// </summary>
        private static void BeginRooms(Player to, RoomsOut plan)
        {
            plan.Sent = true;
            plan.SentAt = Time.unscaledTime;
            Game.Moves.Run(SendRooms(to, plan));
        }

        private static void RoomsBeat(float clock)
        {
            try
            {
                if (World.Host) HostRooms(clock); else RepairBeat(clock);
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] rooms beat: " + ex.Message); }
        }

        /// <summary>
        /// Drops plans of players who left, starts due sendings, and then watches each sent plan
        /// until that player's game reports its rooms ready.
        /// </summary>
        private static void HostRooms(float clock)
        {
            if (RoomsFor.Count == 0) return;
            SameLevelOrForget();
            // Plans end with the level.
            if (!World.LevelReady) { RoomsFor.Clear(); return; }
            Room room = PhotonNetwork.CurrentRoom;
            foreach (int actor in new List<int>(RoomsFor.Keys))
            {
                RoomsOut plan = RoomsFor[actor];
                Player who = room?.GetPlayer(actor);
                if (who == null) { RoomsFor.Remove(actor); continue; }
                // Unsent plans wait for their time.
                if (!plan.Sent)
                {
                    if (clock >= plan.SendAt) BeginRooms(who, plan);
                    continue;
                }
                // The rooms are never sent twice.
                if (plan.Answered || plan.SentAt < 0f) continue;
                // The builder's ready list holds the players whose rooms are ready; being listed
                // ends the watch.
                if (RoomsReady(who))
                {
                    plan.Answered = true;
                    RoomsLine = $"{plan.Who}: {plan.Pieces} room(s) set up";
                    HostPlugin.Journal.LogInfo(
                        $"[late] {plan.Who}'s game reports every room ready, {clock - plan.SentAt:0.0} s after sending");
                }
                else if (!plan.Warned && clock - plan.SentAt > AnswerWait)
                {
                    // After AnswerWait (20 s) without an answer, one warning; the plan is left as
                    // it is.
                    plan.Warned = true;
                    HostPlugin.Journal.LogWarning(
                        $"[late] {plan.Who}'s game has not reported 'rooms ready' {AnswerWait:0} s after sending (not sent again: twice would open the wrong sides)");
                }
            }
        }

        private static bool RoomsReady(Player who)
        {
            try
            {
                LevelGenerator generator = LevelGenerator.Instance;
                return generator != null && generator.ModulesReadyPlayerList != null &&
                       generator.ModulesReadyPlayerList.Contains(who);
            }
            catch (System.Exception) { return false; }
        }

        /// <summary>Every room the host has set up, except the start room, spread over frames.</summary>
        private static IEnumerator SendRooms(Player to, RoomsOut plan)
        {
            int sent = 0;
            int big = 0;
            int passedOver = 0;
            int broke = 0;
            int done = 0;
            Module[] units = null;
            try { units = Object.FindObjectsByType<Module>(FindObjectsSortMode.None); }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] room list: " + ex.Message); }
            if (units == null) yield break;
            foreach (Module piece in units)
            {
                try
                {
                    // The start room and pieces the host has not set up are passed over.
                    if (piece != null && (IsFirstRoom(piece) || !piece.SetupDone))
                    {
                        passedOver++;
                    }
                    else if (piece != null)
                    {
                        PhotonView view = piece.GetComponent<PhotonView>();
                        if (view == null)
                        {
                            passedOver++;
                        }
                        else if (piece.type == Module.Type.Mega)
                        {
                            // Mega pieces carry eight side flags, two per edge, normal ones four;
                            // both end with the First flag.
                            view.RPC("ModuleConnectionSetMegaRPC", to,
                                piece.ConnectingTopRight, piece.ConnectingTopLeft, piece.ConnectingRightTop,
                                piece.ConnectingRightBot, piece.ConnectingBottomRight, piece.ConnectingBottomLeft,
                                piece.ConnectingLeftTop, piece.ConnectingLeftBot, piece.First);
                            big++;
                            sent++;
                        }
                        else
                        {
                            view.RPC("ModuleConnectionSetRPC", to,
                                piece.ConnectingTop, piece.ConnectingBottom, piece.ConnectingRight,
                                piece.ConnectingLeft, piece.First);
                            sent++;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    broke++;
                    if (broke <= 3) HostPlugin.Journal.LogWarning("[late] a room message failed: " + ex.Message);
                }
                done++;
                // Every sixth piece, including passed-over and failed ones, waits a frame; 40
                // pieces yield after 6, 12, 18, 24, 30 and 36, so they spread over seven frames.
                if (done % 6 == 0) yield return null;
            }
            plan.Pieces = sent;
            RoomsLine = $"{plan.Who}: {sent} room(s) sent once ({big} big)";
            HostPlugin.Journal.LogInfo(
                $"[late] rooms to {plan.Who}: {sent} sent once ({big} big), {passedOver} passed over (start room / not set up), {broke} failed");
        }

        // --- repairs on a guest -------------------------------------------------

        /// <summary>On a guest: a level whose loading waits too long for its rooms, and once more a
        /// little after the level is built, gets its unset rooms built from their neighbours.</summary>
        private static void RepairBeat(float clock)
        {
            LevelGenerator generator = LevelGenerator.Instance;
            if (generator == null) { _repairLevel = 0; return; }
            int id = generator.GetInstanceID();
            // A new builder resets every repair and line-watch value.
            if (id != _repairLevel)
            {
                _repairLevel = id;
                _stuckFrom = -1f;
                _builtAt = -1f;
                _lastLookDone = false;
                _repairedPieces = 0;
                LinesSeen.Clear();
                _lineLookAt = 0f;
            }
            if (!generator.Generated)
            {
                bool stuck = false;
                try
                {
                    // Stuck means spawning modules, with the count received, and still short of
                    // the target.
                    stuck = generator.State == LevelGenerator.LevelState.ModuleSpawn && generator.moduleAmountReceived &&
                            generator.ModulesSpawned < generator.ModulesSpawnedTarget;
                }
                catch (System.Exception) { }
                if (!stuck) { _stuckFrom = -1f; return; }
                // The first stuck beat only starts the clock.
                if (_stuckFrom < 0f) { _stuckFrom = clock; return; }
                if (clock - _stuckFrom < StuckWait) return;
                // Setting the start SilentWait ahead delays the next repair: if still stuck, it
                // comes StuckWait + SilentWait = 38 s later.
                _stuckFrom = clock + SilentWait;
                Repair($"loading waited {StuckWait:0} s for the rooms");
                return;
            }
            // The first built beat records the time; the line watch and the single late repair
            // count from it.
            if (_builtAt < 0f) { _builtAt = clock; return; }
            LookForLongLines(clock);
            // One repair LastLookWait (6 s) after building, once per level.
            if (_lastLookDone || clock - _builtAt < LastLookWait) return;
            _lastLookDone = true;
            Repair("look after loading");
        }

        /// <summary>Logs long visible lines during the first minutes of a level.</summary>
        private static void LookForLongLines(float clock)
        {
            // Runs for 180 s after the build, at most every 5 s, and stops once more than 40 lines
            // were logged.
            if (clock - _builtAt > 180f || clock < _lineLookAt) return;
            _lineLookAt = clock + 5f;
            if (LinesSeen.Count > 40) return;
            try
            {
                foreach (LineRenderer line in Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None))
                {
                    if (line == null || !line.enabled || line.positionCount < 2) continue;
                    Vector3 from = line.GetPosition(0);
                    Vector3 till = line.GetPosition(line.positionCount - 1);
                    if (!line.useWorldSpace)
                    {
                        from = line.transform.TransformPoint(from);
                        till = line.transform.TransformPoint(till);
                    }
                    float length = Vector3.Distance(from, till);
                    // Lines of 8 m or more, each logged once per level.
                    if (length < 8f || !LinesSeen.Add(line.GetInstanceID())) continue;
                    MonoBehaviour owner = null;
                    // The first MonoBehaviour on the line's object or above it names the owner in
                    // the log.
                    foreach (MonoBehaviour part in line.GetComponentsInParent<MonoBehaviour>(true))
                    {
                        if (part != null) { owner = part; break; }
                    }
                    Color colour = Color.white;
                    try
                    {
                        colour = line.startColor;
                        // A material colour, when present, replaces the line's start colour.
                        if (line.sharedMaterial != null && line.sharedMaterial.HasProperty("_Color"))
                            colour = line.sharedMaterial.color;
                    }
                    catch (System.Exception) { }
                    HostPlugin.Journal.LogInfo(
                        "[late] long visible line " + length.ToString("0.0") + " m: '" + Trail(line.transform) + "' (" +
                        (owner != null ? owner.GetType().Name : "") + "), " + from.ToString("0.0") + " to " +
                        till.ToString("0.0") + ", colour " + colour);
                }
            }
            catch (System.Exception ex)
            {
                HostPlugin.Journal.LogWarning("[late] line look: " + ex.Message);
                // After an error the watch waits 60 s.
                _lineLookAt = clock + 60f;
            }
        }

        /// <summary>
        /// Adds up to four parents: an object e under root/a/b/c/d gives "a/b/c/d/e", with root
        /// left out.
        /// </summary>
        private static string Trail(Transform at)
        {
            string trail = at.name;
            for (int i = 0; i < 4 && at.parent != null; i++)
            {
                at = at.parent;
                trail = at.name + "/" + trail;
            }
            return trail;
        }

        /// <summary>Sets up every unset room from the rooms around it, as the host's messages would.</summary>
        private static void Repair(string reason)
        {
            try
            {
                // First pass: every piece except the start room adds its tile centre on the x–z
                // plane, a mega piece four centres HalfTile (7.5 m) off its own, whether set up or
                // not, so unset neighbours still open sides.
                var spots = new List<Vector2>();
                var unset = new List<Module>();
                foreach (Module piece in Object.FindObjectsByType<Module>(FindObjectsSortMode.None))
                {
                    if (piece == null || IsFirstRoom(piece)) continue;
                    Vector2 at = Flat(piece.transform.position);
                    if (piece.type == Module.Type.Mega)
                    {
                        spots.Add(at + new Vector2(-HalfTile, HalfTile));
                        spots.Add(at + new Vector2(-HalfTile, -HalfTile));
                        spots.Add(at + new Vector2(HalfTile, HalfTile));
                        spots.Add(at + new Vector2(HalfTile, -HalfTile));
                    }
                    else spots.Add(at);
                    if (!piece.SetupDone) unset.Add(piece);
                }
                if (unset.Count == 0) return;
                Player master = PhotonNetwork.MasterClient;
                // A piece within Close of this point is the first piece, and its bottom side is
                // forced open.
                Vector2 truck = new Vector2(0f, HalfTile);
                int built = 0;
                int failed = 0;
                foreach (Module piece in unset)
                {
                    try
                    {
                        // The set-up methods are called directly, with the master client as
                        // sender, as the host's message would arrive.
                        var info = new PhotonMessageInfo(master, PhotonNetwork.ServerTimestamp, piece.GetComponent<PhotonView>());
                        Vector2 at = Flat(piece.transform.position);
                        if (piece.type == Module.Type.Mega)
                        {
                            Vector2 topLeft = at + new Vector2(-HalfTile, HalfTile);
                            Vector2 bottomLeft = at + new Vector2(-HalfTile, -HalfTile);
                            Vector2 topRight = at + new Vector2(HalfTile, HalfTile);
                            Vector2 bottomRight = at + new Vector2(HalfTile, -HalfTile);
                            // A side is open when another tile centre lies one Tile (15 m) past
                            // that side, within Close (2.5 m); e.g. a quadrant centre at (22.5,
                            // 7.5) has its right side open when a centre lies near (37.5, 7.5).
                            bool topRightOpen = Used(spots, topRight + new Vector2(0f, Tile));
                            bool topLeftOpen = Used(spots, topLeft + new Vector2(0f, Tile));
                            bool rightTopOpen = Used(spots, topRight + new Vector2(Tile, 0f));
                            bool rightBotOpen = Used(spots, bottomRight + new Vector2(Tile, 0f));
                            bool bottomRightOpen = Used(spots, bottomRight + new Vector2(0f, -Tile));
                            bool bottomLeftOpen = Used(spots, bottomLeft + new Vector2(0f, -Tile));
                            bool leftTopOpen = Used(spots, topLeft + new Vector2(-Tile, 0f));
                            bool leftBotOpen = Used(spots, bottomLeft + new Vector2(-Tile, 0f));
                            // A mega piece is first when any quadrant is near that point; only a
                            // bottom-left or bottom-right quadrant there forces its bottom side
                            // open.
                            bool first = Near(topLeft, truck) || Near(bottomLeft, truck) || Near(topRight, truck) || Near(bottomRight, truck);
                            if (first && Near(bottomLeft, truck)) bottomLeftOpen = true;
                            else if (first && Near(bottomRight, truck)) bottomRightOpen = true;
                            piece.ModuleConnectionSetMegaRPC(topRightOpen, topLeftOpen, rightTopOpen, rightBotOpen,
                                bottomRightOpen, bottomLeftOpen, leftTopOpen, leftBotOpen, first, info);
                        }
                        else
                        {
                            // E.g. a piece at (0.4, 8) is within 2.5 m of (0, 7.5), so it is first
                            // and its bottom opens whatever lies below.
                            bool first = Near(at, truck);
                            piece.ModuleConnectionSetRPC(
                                Used(spots, at + new Vector2(0f, Tile)),
                                Used(spots, at + new Vector2(0f, -Tile)) | first,
                                Used(spots, at + new Vector2(Tile, 0f)),
                                Used(spots, at + new Vector2(-Tile, 0f)),
                                first, info);
                        }
                        // Success is judged by SetupDone afterwards, not by the call returning.
                        if (piece.SetupDone) built++; else failed++;
                    }
                    catch (System.Exception ex)
                    {
                        failed++;
                        if (failed <= 3)
                            HostPlugin.Journal.LogWarning($"[late] repair of '{(piece != null ? piece.name : "?")}': " + ex.Message);
                    }
                }
                _repairedPieces += built;
                RoomsLine = $"{built} room(s) repaired here";
                HostPlugin.Journal.LogInfo(
                    $"[late] {reason}: {built} of {unset.Count} unset room(s) built here from their neighbours" +
                    (failed >= 1 ? $", {failed} failed" : ""));
                // The walkable area is rebuilt only when at least one piece was built.
                if (built >= 1) RebuildPaths();
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] repair: " + ex.Message); }
        }

        /// <summary>
        /// Calls the builder's walkable-area set-up directly, as if the master client had sent it.
        /// </summary>
        private static void RebuildPaths()
        {
            try
            {
                LevelGenerator generator = LevelGenerator.Instance;
                if (generator == null) return;
                PhotonView view = generator.PhotonView != null ? generator.PhotonView : generator.GetComponent<PhotonView>();
                generator.NavMeshSetupRPC(new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, view));
                HostPlugin.Journal.LogInfo("[late] own walkable area made again after the repair");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] paths: " + ex.Message); }
        }

        /// <summary>
        /// Drops the height: rooms are compared on the x–z plane.
        /// </summary>
        private static Vector2 Flat(Vector3 at) => new Vector2(at.x, at.z);

        /// <summary>
        /// Strictly closer than 2.5 m; points exactly 2.5 m apart are not near.
        /// </summary>
        private static bool Near(Vector2 one, Vector2 other) => (one - other).sqrMagnitude < Close * Close;

        /// <summary>
        /// A linear scan over every spot.
        /// </summary>
        private static bool Used(List<Vector2> used, Vector2 spot)
        {
            foreach (Vector2 taken in used)
            {
                if (Near(taken, spot)) return true;
            }
            return false;
        }

        // --- the room's stored messages -----------------------------------------
        // The host clears what the room stores for objects of an old level and for objects broken
        // during play, so a joiner does not get them.

        private static void HookStore()
        {
            // Level change, builder start and the destruction of any PhotonView each get a hook
            // that runs before the game's method.
            Hooks.On(typeof(RunManager), "ChangeLevel", typeof(Latecomer), "BeforeLevelSwap", null, null);
            Hooks.On(typeof(LevelGenerator), "Start", typeof(Latecomer), "BeforeBuild", null, null);
            Hooks.On(typeof(PhotonView), "OnDestroy", typeof(Latecomer), "BeforeViewGone", null, null);
        }

        /// <summary>
        /// Only the master client in a room clears the room store.
        /// </summary>
        private static bool StoreDuty
        {
            get
            {
                try { return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient; }
                catch (System.Exception) { return false; }
            }
        }

        /// <summary>
        /// Asks for the stored create of one instantiation id to be dropped: it writes the id into
        /// PhotonNetwork's shared removal filter under its key, sets the shared options to remove
        /// from the room cache and raises CleanEvent reliably. True once the event was raised; ids
        /// below 1 and a missing filter or options give false.
        /// </summary>
        private static bool ClearCreate(int instantiationId)
        {
            if (instantiationId < 1) return false;
            try
            {
                Hashtable filter = PhotonNetwork.removeFilter;
                RaiseEventOptions options = PhotonNetwork.ServerCleanOptions;
                if (filter == null || options == null) return false;
                filter[PhotonNetwork.keyByteSeven] = instantiationId;
                options.CachingOption = EventCaching.RemoveFromRoomCache;
                PhotonNetwork.RaiseEventInternal(CleanEvent, filter, options, SendOptions.SendReliable);
                return true;
            }
            catch (System.Exception ex)
            {
                // Only the first failure of this or ClearBuffered is logged.
                if (!_storeWarned)
                {
                    _storeWarned = true;
                    HostPlugin.Journal.LogWarning("[late] a stored create could not be cleared: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Removes the room's buffered messages for one view: all of them when onlyMethod is null,
        /// else only that method's; view id 0 is ignored.
        /// </summary>
        private static void ClearBuffered(int viewId, string onlyMethod)
        {
            if (viewId == 0) return;
            try { PhotonNetwork.RemoveBufferedRPCs(viewId, onlyMethod, null); }
            catch (System.Exception ex)
            {
                if (_storeWarned) return;
                _storeWarned = true;
                HostPlugin.Journal.LogWarning("[late] stored messages could not be cleared: " + ex.Message);
            }
        }

        /// <summary>
        /// The run manager's view, which the bulk clear at a level change leaves out.
        /// </summary>
        private static PhotonView RunView()
        {
            try
            {
                RunManagerPUN run = RunManager.instance != null ? RunManager.instance.runManagerPUN : null;
                return run != null ? run.GetComponent<PhotonView>() : null;
            }
            catch (System.Exception) { return null; }
        }

        private static void BeforeLevelSwap()
        {
            try
            {
                if (!StoreDuty) return;
                // Nothing is cleared when going to a menu level or while the run restarts.
                if (SemiFunc.MenuLevel() || RunManager.instance != null && RunManager.instance.restarting) return;
                PhotonView runView = RunView();
                var sceneViews = new List<PhotonView>();
                var madeViews = new List<PhotonView>();
                foreach (PhotonView view in Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (view == null) continue;
                    // Objects in scenes without a build index, such as Unity's DontDestroyOnLoad
                    // scene, outlive the change and keep their stored messages; so does the run
                    // view.
                    if (view.gameObject.scene.buildIndex == -1 || view == runView) continue;
                    // Objects created at run time and objects placed in the scene are kept apart.
                    if (view.isRuntimeInstantiated) madeViews.Add(view); else sceneViews.Add(view);
                }
                var cleared = new HashSet<int>();
                int creates = 0;
                int objects = 0;
                foreach (PhotonView view in madeViews)
                {
                    // Only the root view of an instantiation, whose view id equals its
                    // instantiation id, has a stored create to clear.
                    if (view.InstantiationId >= 1 && view.ViewID == view.InstantiationId && ClearCreate(view.InstantiationId))
                    {
                        creates++;
                        cleared.Add(view.InstantiationId);
                    }
                }
                // Objects torn down while the level loaded are cleared now too, except those just
                // cleared.
                int leftovers = ClearLoadingLeftovers(cleared);
                // Buffered messages of scene objects go first, then those of created ones, up to
                // MostClears (900) in all; 850 scene views leave room for 50 created ones.
                foreach (PhotonView view in sceneViews)
                {
                    if (objects >= MostClears) break;
                    ClearBuffered(view.ViewID, null);
                    objects++;
                }
                foreach (PhotonView view in madeViews)
                {
                    if (objects >= MostClears) break;
                    ClearBuffered(view.ViewID, null);
                    objects++;
                }
                if (runView != null)
                {
                    // The run view keeps its other messages; only the level-update and all-dead
                    // messages are removed.
                    ClearBuffered(runView.ViewID, "UpdateLevelRPC");
                    ClearBuffered(runView.ViewID, "AllPlayersDeadRPC");
                }
                // The ids cleared now are remembered, and views torn down in the next 8 s are not
                // cleared one by one.
                _clearedAtChange = cleared;
                _storeQuietUntil = Time.unscaledTime + 8f;
                HostPlugin.Journal.LogInfo(
                    $"[late] level change: {creates} stored create(s) and the stored messages of {objects} object(s) of the old level cleared" +
                    (objects >= MostClears ? " (cap reached)" : "") +
                    $"; {_clearedInPlay} object(s) broken during play were cleared earlier" +
                    (leftovers >= 1 ? $"; {leftovers} broken while loading" : ""));
                _clearedInPlay = 0;
                _clearedInPlayLogged = 0;
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] level change clean-up: " + ex.Message); }
        }

        private static void BeforeBuild(LevelGenerator __instance)
        {
            try
            {
                // Only a builder that has not generated yet, on the master client; its old
                // buffered messages are removed before it starts.
                if (!StoreDuty || __instance == null || __instance.Generated) return;
                PhotonView view = __instance.GetComponent<PhotonView>();
                if (view == null || view.ViewID == 0) return;
                ClearBuffered(view.ViewID, null);
                HostPlugin.Journal.LogInfo("[late] new level: the builder's old stored messages are cleared");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[late] builder clean-up: " + ex.Message); }
        }

        private static int ClearLoadingLeftovers(HashSet<int> skip)
        {
            int cleared = 0;
            try
            {
                foreach (int id in DestroyedWhileLoading)
                {
                    // Skips ids the caller just cleared, ids cleared at the last change, and ids
                    // whose view exists again.
                    if (skip != null && skip.Contains(id) || _clearedAtChange.Contains(id)) continue;
                    if (PhotonView.Find(id) != null) continue;
                    // Buffered messages are cleared only after the create was.
                    if (!ClearCreate(id)) continue;
                    ClearBuffered(id, null);
                    cleared++;
                }
            }
            catch (System.Exception) { }
            // The set is emptied whether or not each id was cleared, so failures are not tried
            // again.
            DestroyedWhileLoading.Clear();
            return cleared;
        }

        private static void StoreBeat(float clock)
        {
            try
            {
                // A paused queue, as during loading, resets the timer.
                if (!PhotonNetwork.IsMessageQueueRunning) { _queueSince = -1f; return; }
                if (_queueSince < 0f) _queueSince = clock;
                // Leftovers are cleared only once the queue has run for 2 s.
                if (DestroyedWhileLoading.Count == 0 || clock - _queueSince < 2f) return;
                // A guest has no store duty and just drops the list.
                if (!StoreDuty) { DestroyedWhileLoading.Clear(); return; }
                int cleared = ClearLoadingLeftovers(null);
                if (cleared >= 1)
                    HostPlugin.Journal.LogInfo($"[late] {cleared} object(s) broken while the level loaded are cleared from the room");
            }
            catch (System.Exception) { }
        }

        private static void BeforeViewGone(PhotonView __instance)
        {
            try
            {
                PhotonView view = __instance;
                if (view == null || !StoreDuty) return;
                // Only the root view of a run-time instantiation has a stored create.
                if (view.InstantiationId < 1 || view.ViewID != view.InstantiationId || !view.isRuntimeInstantiated) return;
                // Views already taken off the local list are skipped.
                if (view.removedFromLocalViewList) return;
                if (view.gameObject.scene.buildIndex == -1) return;
                if (_clearedAtChange.Contains(view.InstantiationId)) return;
                // While the queue is paused, as during loading, the id is only queued for
                // StoreBeat.
                if (!PhotonNetwork.IsMessageQueueRunning)
                {
                    DestroyedWhileLoading.Add(view.InstantiationId);
                    return;
                }
                // Within 8 s after a level change the bulk clear has covered it.
                if (Time.unscaledTime < _storeQuietUntil) return;
                // Only objects in the active scene are cleared here.
                if (view.gameObject.scene != SceneManager.GetActiveScene()) return;
                // If the create cannot be cleared, its buffered messages are left as well.
                if (!ClearCreate(view.InstantiationId)) return;
                _clearedInPlay++;
                ClearBuffered(view.ViewID, null);
                _clearedInPlayLogged++;
                // Logging stops after six per level; the count resets at the level change.
                if (_clearedInPlayLogged <= 6)
                    HostPlugin.Journal.LogInfo(
                        $"[late] '{view.gameObject.name}' (view {view.ViewID}) was broken by the game: its stored create is cleared, so a joiner does not get it");
            }
            catch (System.Exception) { }
        }

        // --- data -----------------------------------------------------------------

        private sealed class Newcomer
        {
            /// <summary>
            /// Unscaled time of the join, the base for SilentWait and Forget.
            /// </summary>
            internal float CameAt;
            /// <summary>
            /// Time the next vouch round is due.
            /// </summary>
            internal float VouchAt;
            internal bool RoomsDone;
            internal bool ExtractionDone;
            internal bool PlaceDone;
            internal bool PathsDone;
            internal bool NewsDone;
            internal bool VouchDone;
            internal bool OwnVoiceDone;
            internal bool VoicesDone;
            internal bool VoicesAgainDone;
            /// <summary>
            /// Vouch rounds sent so far; reaching 40 ends vouching.
            /// </summary>
            internal int Rounds;
            internal bool Placed;
            /// <summary>
            /// Spawn spot recorded by BeforeSpawn, meaningful only when Placed is set.
            /// </summary>
            internal Vector3 PlacedAt;
            /// <summary>
            /// Created at the first news call; null before it.
            /// </summary>
            internal NewsPlan News;
            internal string Who = "?";
            /// <summary>
            /// -1 until 'loaded' or the SilentWait fallback.
            /// </summary>
            internal float LoadedAt = -1f;
            /// <summary>
            /// False for a shop join, which skips every level-only step and stage.
            /// </summary>
            internal bool InLevel = true;
            internal Quaternion PlacedFacing = Quaternion.identity;
        }

        private sealed class Diary
        {
            internal float From;
            internal float NextAt;
            /// <summary>
            /// Index of the next DiaryAt offset to use.
            /// </summary>
            internal int Line;
            internal bool Loaded;
            internal string Who = "?";
            /// <summary>
            /// Time of the 'loaded' report, used only when Loaded is set.
            /// </summary>
            internal float LoadedAt = -1f;
        }

        internal sealed class NewsPlan
        {
            /// <summary>
            /// Index into the array Stages returns.
            /// </summary>
            internal int Stage;
            /// <summary>
            /// Position in Batch, or in GoneViews for TellGone.
            /// </summary>
            internal int Cursor;
            /// <summary>
            /// Messages of the current stage, added to ToldInAll when the stage ends.
            /// </summary>
            internal int Told;
            internal int ToldInAll;
            internal float NextAt;
            /// <summary>
            /// Objects listed by the current stage on its first call; null between stages.
            /// </summary>
            internal List<object> Batch;
            internal bool Finished;
            /// <summary>
            /// Copied from the newcomer, so level-only stages are skipped for a shop join.
            /// </summary>
            internal bool InLevel;
        }

        private sealed class Stage
        {
            internal string Title;
            internal bool LevelOnly;
            /// <summary>
            /// Asked each time the stage is reached.
            /// </summary>
            internal System.Func<bool> Wanted;
            /// <summary>
            /// Returns true once the stage has nothing left to tell.
            /// </summary>
            internal NewsStep Work;
        }

        private sealed class RoomsOut
        {
            /// <summary>
            /// Time the scheduled sending is due.
            /// </summary>
            internal float SendAt;
            internal bool Sent;
            internal bool Answered;
            internal bool Warned;
            /// <summary>
            /// Rooms actually sent, set when the coroutine ends.
            /// </summary>
            internal int Pieces;
            internal string Who = "?";
            /// <summary>
            /// -1 until BeginRooms runs; HostRooms only watches plans with a real sending time.
            /// </summary>
            internal float SentAt = -1f;
        }

        /// <summary>
        /// Signature shared by every stage's work: tell the player, move the plan on, report
        /// whether the stage is finished.
        /// </summary>
        private delegate bool NewsStep(Player to, NewsPlan plan);
    }
}
