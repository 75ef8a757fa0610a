/*
 * Runs a lobby status overlay for a Photon room and keeps a badge on the room's listed
 * "server_name" property. Born adds the badge when a room is created. KeepBadge runs later as a
 * fallback and republishes the name with the badge added or removed. Frame runs at most every 0.4
 * s: it resets all per-lobby state when the room changes, copies open/count/limit, logs state on
 * the master client, and diffs the player list into join/leave notes and a loading list.
 * PaintBoard rebuilds Rows through Lay, RoomRows and Measure at most every 0.25 s, then draws them
 * in the lower-left corner. All of it shares static fields, so the two callbacks handed to Hub
 * must run on one thread.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;

namespace AllInOneHost.Features
{
    /// <summary>
    /// Everything the lobby wants to tell you, and everything it calls itself.
    ///
    /// Two halves, one picture. The sign is what other people read in the server
    /// list: the tag puts a badge in front of the listed server name, and takes it
    /// off again when the tag is switched off.
    /// The board is what YOU read: the server's name, public or private, whether the
    /// lobby is really open RIGHT NOW, notices, who just joined or left, and who is
    /// still loading in.
    ///
    /// Facts shown here come from what the network and the game say.
    /// </summary>
    internal static class Board
    {
        /// <summary>
        /// Prefix put in front of the listed server name; StartsWithBadge and Untagged match it
        /// case-insensitively, so a differently cased copy is never doubled.
        /// </summary>
        internal const string Badge = "[ALL IN ONE HOST] ";

        // ---- the board ----
        static readonly Color Plain = Color.white;
        /// <summary>
        /// Green, used for "Joined" notes and for a status that is accepting players.
        /// </summary>
        static readonly Color Good = new(0.35f, 0.95f, 0.45f);
        /// <summary>
        /// Red, used for "Left" notes and for a status that is not accepting players.
        /// </summary>
        static readonly Color Bad = new(1f, 0.30f, 0.30f);
        static readonly Color Amber = new(1f, 0.72f, 0.25f);
        static readonly Color Lilac = new(0.85f, 0.8f, 1f);
        static readonly Color Sky = new(0.45f, 0.80f, 1f);
        static readonly Color Sand = new(1f, 0.9f, 0.4f);
        /// <summary>
        /// Nearly opaque black, drawn one pixel down and right of each text piece as a shadow.
        /// </summary>
        static readonly Color Rim = new(0f, 0f, 0f, 0.85f);

        /// <summary>
        /// One timed line on the board; RoomRows turns it into a row, and Frame drops it once Now
        /// passes Until.
        /// </summary>
        sealed class Note
        {
            internal string Lead;
            internal string Who;
            /// <summary>
            /// Sprite name looked up through Faces; null means the row has no face.
            /// </summary>
            internal string Face;
            /// <summary>
            /// When true and Who is set, the name is drawn first in plain white and Lead follows in
            /// Tint; otherwise Lead comes first in plain white and Who takes the tint.
            /// </summary>
            internal bool NameFirst;
            internal Color Tint;
            /// <summary>
            /// Absolute Time.unscaledTime at which the note expires.
            /// </summary>
            internal float Until;
        }
        /// <summary>
        /// At most MostNotes entries, oldest first; Push drops from the front.
        /// </summary>
        static readonly List<Note> Notes = new();
        const int MostNotes = 6;

        /// <summary>
        /// Actor number to display name, as of the last Survey; compared against the new player
        /// list to find joins and leaves.
        /// </summary>
        static readonly Dictionary<int, string> Roster = new();
        /// <summary>
        /// Actor number to the time a player was first seen joining; it feeds the "Loading" rows
        /// and is pruned once their avatar shows, they leave, or LoadingLimit passes.
        /// </summary>
        static readonly Dictionary<int, float> FirstSeen = new();
        /// <summary>
        /// False after a reset, so the first Survey in a lobby records everyone silently instead of
        /// announcing them all as joined.
        /// </summary>
        static bool _rosterReady;
        static readonly List<string> Arriving = new();
        /// <summary>
        /// The laid-out board, rebuilt by Lay and read by PaintBoard every frame in between.
        /// </summary>
        static readonly List<Row> Rows = new();

        /// <summary>
        /// Copies of the room's IsOpen, PlayerCount and MaxPlayers, taken in Frame and read by
        /// RoomRows.
        /// </summary>
        static bool _open;
        static int _count, _limit;

        /// <summary>
        /// Seconds between surveys of the room in Frame.
        /// </summary>
        const float LookEvery = 0.4f;
        /// <summary>
        /// Seconds between KeepBadge checks.
        /// </summary>
        const float BadgeEvery = 3f;
        /// <summary>
        /// Seconds a layout is reused before Lay rebuilds it.
        /// </summary>
        const float LayoutEvery = 0.25f;
        /// <summary>
        /// Seconds Title reuses its cached name before reading it again.
        /// </summary>
        const float NameEvery = 2f;
        /// <summary>
        /// Seconds after joining that a player without an avatar is still listed as loading.
        /// </summary>
        const float LoadingLimit = 60f;

        /// <summary>
        /// Name of the room the tracked state belongs to; empty when not in a room.
        /// </summary>
        static string _roomNow = "";
        static float _lookAt;
        /// <summary>
        /// A time far in the past, so the first paint lays out at once; assigning it elsewhere
        /// forces the same.
        /// </summary>
        static float _layoutAt = -10f;
        static float _badgeAt;
        /// <summary>
        /// Number of republish attempts for the current room and tag setting; 3 means it already
        /// gave up and logged that.
        /// </summary>
        static int _badgeTries;
        static float _stateSaidAt = -1000f;
        /// <summary>
        /// Set far in the past so the first Title call reads the name instead of returning the
        /// empty cache.
        /// </summary>
        static float _nameAt = -10f;
        static string _stateSaid = "";
        /// <summary>
        /// _badgeFor holds the room name plus "|on" or "|off", so changing room or switching the
        /// tag starts the attempt count again.
        /// </summary>
        static string _title = "", _badgeFor = "";
        /// <summary>
        /// Layout mode of the last paint; a change forces a relayout.
        /// </summary>
        static bool _wasSolo;
        /// <summary>
        /// Text size of the last layout; -1 never matches a real size, so the first paint measures.
        /// </summary>
        static float _px = -1f;

        // How long a join or leave note stays on the board.
        const float ArrivalShown = 20f;

        /// <summary>
        /// Unscaled time keeps expiries and throttles moving while the game's time scale is slowed
        /// or zero.
        /// </summary>
        static float Now => Time.unscaledTime;

        /// <summary>Fires once for anyone entering the roster. A listener that throws
        /// is logged and the others still run.</summary>
        internal static event Action<string> Joined;

        /// <summary>
        /// Registers the room-creation handlers and the board callbacks; the three Photon overloads
        /// are found by their exact parameter-type lists, so only those overloads get Born.
        /// </summary>
        internal static void Attach()
        {
            Hooks.For("Server Tag", () => Opt.Room.ServerTag.Value);

            Type pn = typeof(PhotonNetwork);
            Type[] four = { typeof(string), typeof(RoomOptions), typeof(TypedLobby), typeof(string[]) };
            Hooks.On(AccessTools.Method(pn, "CreateRoom", four), "PhotonNetwork.CreateRoom",
                     typeof(Board), nameof(Born));
            Hooks.On(AccessTools.Method(pn, "JoinOrCreateRoom", four), "PhotonNetwork.JoinOrCreateRoom",
                     typeof(Board), nameof(Born));

            // JoinRandomOrCreateRoom is matched by its eight-parameter overload; Born is attached
            // to it too, since it can create a room.
            Type[] eight = { typeof(ExitGames.Client.Photon.Hashtable), typeof(byte), typeof(MatchmakingMode),
                             typeof(TypedLobby), typeof(string), typeof(string), typeof(RoomOptions), typeof(string[]) };
            Hooks.On(AccessTools.Method(pn, "JoinRandomOrCreateRoom", eight), "PhotonNetwork.JoinRandomOrCreateRoom",
                     typeof(Board), nameof(Born));

            Hub.Join("Lobby status", Frame, PaintBoard);
        }

        /// <summary>A plain line on the board for a number of seconds.</summary>
        internal static void Notice(string text, Color tint, float seconds)
        {
            // Empty or null text adds no note.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Seconds is added to the current time; a zero or negative value makes the note expire
            // at the next Frame.
            Push(new Note { Lead = text, Tint = tint, Until = Now + seconds });
        }

        /// <summary>A kick or a ban, with the person's name in front of it.</summary>
        internal static void Moderated(bool banned, int forDays, string name)
        {
            // Two trailing spaces separate the name from the text that follows it, since these
            // notes put the name first.
            string who = string.IsNullOrEmpty(name) ? null : name + "  ";
            if (!banned)
            {
                Push(new Note { Lead = AllInOneHost.Ui.Tr.T("KICKED FROM LOBBY"), Who = who, NameFirst = true, Tint = Amber, Until = Now + 10f, Face = "cryinglaughing" });
                return;
            }
            // Days of zero or less read as permanent, exactly one gets the singular wording, and
            // anything else is formatted with the count, e.g. 7 gives "BANNED FOR 7 DAYS".
            string lead = forDays <= 0 ? AllInOneHost.Ui.Tr.T("BANNED FOR GOOD")
                : forDays == 1 ? AllInOneHost.Ui.Tr.T("BANNED FOR 1 DAY")
                : AllInOneHost.Ui.Tr.F("BANNED FOR {0} DAYS", forDays);
            Push(new Note { Lead = lead, Who = who, NameFirst = true, Tint = new Color(1f, 0.22f, 0.22f), Until = Now + 14f, Face = "creepycrying" });
        }

        /// <summary>
        /// Appends a note, trims the list to the newest MostNotes, and forces a relayout so the
        /// board shows the change on the next paint.
        /// </summary>
        static void Push(Note note)
        {
            Notes.Add(note);
            // With six notes present, a seventh add removes the oldest one at index 0.
            while (Notes.Count > MostNotes)
            {
                Notes.RemoveAt(0);
            }
            _layoutAt = -10f;
        }

        /// <summary>On the room maker: put the badge in front of the listed server
        /// name (the "server_name" property), never the room's own name.</summary>
        static void Born(RoomOptions roomOptions)
        {
            try
            {
                // Runs before the tag checks, so the lock is cleared for every new room even when
                // the tag is off or the options carry no name.
                if (Opt.Room.Locked.Value)
                {
                    // A lock left on from an earlier lobby is switched off for the new one.
                    Opt.Room.Locked.Value = false;
                    HostPlugin.Journal.LogInfo("[status] Lock Lobby was left on from an earlier lobby; it is off again for this new one.");
                }

                // Only changes a name that is already in the options; with no "server_name" entry,
                // nothing is added.
                if (!Opt.Room.ServerTag.Value || roomOptions == null || roomOptions.CustomRoomProperties == null)
                {
                    return;
                }
                if (!roomOptions.CustomRoomProperties.TryGetValue("server_name", out object v))
                {
                    return;
                }

                string name = v as string;
                // An already-badged name is left as it is, so calling this twice never gives a
                // double prefix.
                if (string.IsNullOrEmpty(name) || StartsWithBadge(name))
                {
                    return;
                }

                // Changes the options object in place before Photon reads it, so the room is
                // listed with the badge from the start; e.g. "Foo" becomes "[ALL IN ONE HOST]
                // Foo".
                roomOptions.CustomRoomProperties["server_name"] = Badge + name;
                HostPlugin.Journal.LogInfo($"[status] the new lobby is listed as '{Badge}{name}'.");
            }
            catch (Exception e)
            {
                // Any failure is logged and room creation goes on with the options as they were.
                HostPlugin.Journal.LogWarning($"[status] new lobby: {e.Message}");
            }
        }

        /// <summary>Last-resort cover: if the listed name is already on the network
        /// without the badge, put it on and re-publish. Tried twice per lobby, then
        /// left alone.</summary>
        static void KeepBadge()
        {
            // Only the master client can usefully set the room's properties, so other clients do
            // nothing.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || room.CustomProperties == null)
            {
                return;
            }
            if (!room.CustomProperties.TryGetValue("server_name", out object v) || v == null)
            {
                return;
            }

            string current = v.ToString();
            if (current.Length == 0)
            {
                return;
            }

            // Switching the tag off puts the bare name back.
            bool tag = Opt.Room.ServerTag.Value;
            // Computed from the bare name in both cases: tag on turns "Foo" into the badged form,
            // tag off turns the badged form back into "Foo".
            string want = tag ? Badge + Untagged(current) : Untagged(current);
            if (want == current)
            {
                // Once the name matches, the count starts again, so a later revert gets two new
                // attempts.
                _badgeTries = 0;
                return;
            }

            string badgeKey = room.Name + (tag ? "|on" : "|off");
            if (badgeKey != _badgeFor)
            {
                _badgeFor = badgeKey;
                _badgeTries = 0;
            }
            // Counts 0 and 1 each publish and increment; at 2 the warning is logged once and the
            // count moves to 3, which then returns silently until the room or the tag setting
            // changes.
            if (_badgeTries >= 2)
            {
                if (_badgeTries == 2)
                {
                    _badgeTries = 3;
                    HostPlugin.Journal.LogWarning("[status] the listed server name keeps being changed back; Server Tag leaves it alone in this lobby.");
                }
                return;
            }
            _badgeTries++;

            // Only "server_name" is sent, so other room properties are left untouched.
            var add = new ExitGames.Client.Photon.Hashtable();
            add["server_name"] = want;
            room.SetCustomProperties(add);
            HostPlugin.Journal.LogInfo($"[status] listed name '{current}' becomes '{want}'.");
        }

        /// <summary>The server's public name: the room's "server_name" property, or
        /// else what the DataDirector holds. Checked every couple of seconds only.</summary>
        static string Title()
        {
            // Within NameEvery seconds of the last read the cached value is returned, which may be
            // empty.
            if (Time.unscaledTime - _nameAt < NameEvery)
            {
                return _title;
            }
            _nameAt = Now;
            try
            {
                Room room = PhotonNetwork.CurrentRoom;
                if (room != null && room.CustomProperties != null
                    && room.CustomProperties.TryGetValue("server_name", out object v) && v != null)
                {
                    // The room's own property wins and is shown without the badge.
                    string name = v.ToString();
                    if (name.Length > 0)
                    {
                        _title = Untagged(name);
                        return _title;
                    }
                }
                DataDirector data = DataDirector.instance;
                if (data != null)
                {
                    // Falls back to networkServerName, then networkJoinServerName; if both are
                    // empty the previous _title is kept.
                    string network = !string.IsNullOrEmpty(data.networkServerName) ? data.networkServerName : data.networkJoinServerName;
                    if (!string.IsNullOrEmpty(network))
                    {
                        _title = Untagged(network);
                    }
                }
            }
            catch
            {
            }
            return _title;
        }

        static bool StartsWithBadge(string name)
            => name != null && name.StartsWith(Badge, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null becomes "", an empty string stays empty, and only a leading badge is removed, e.g.
        /// "[ALL IN ONE HOST] Foo" gives "Foo".
        /// </summary>
        internal static string Untagged(string name)
            => string.IsNullOrEmpty(name) ? (name ?? "") : (StartsWithBadge(name) ? name.Substring(Badge.Length) : name);

        /// <summary>Public or private, as far as the game can tell.</summary>
        static string Kind()
        {
            try
            {
                // The host can read the Steam lobby's private flag directly.
                if (PhotonNetwork.IsMasterClient && SteamLobbyManager.instance != null)
                {
                    return SteamLobbyManager.instance.privateLobby ? "PRIVATE" : "PUBLIC";
                }
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null)
                {
                    return "";
                }
                // Other clients guess: a non-empty listed name means PUBLIC, no name means
                // PRIVATE.
                return room.CustomProperties != null
                       && room.CustomProperties.TryGetValue("server_name", out object v)
                       && v != null && v.ToString().Length > 0
                    ? "PUBLIC" : "PRIVATE";
            }
            catch (Exception)
            {
                // An empty result makes RoomRows leave out the Lobby row.
                return "";
            }
        }

        /// <summary>What the host said under "aio:lobby".</summary>
        static string HostSays()
        {
            // Read from the host's data in Net.Wire; RoomRows treats the single-letter values it
            // knows as reasons and ignores anything else.
            return Net.Wire.Text(Net.Wire.Boss, "aio:lobby");
        }

        /// <summary>Everything this tracks is about ONE lobby; leaving it or entering
        /// another starts it all over.</summary>
        static void Forget()
        {
            Roster.Clear();
            FirstSeen.Clear();
            Notes.Clear();
            Arriving.Clear();
            _rosterReady = false;
            _count = _limit = 0;
            _roomNow = "";
            _title = "";
        }

        // ---- watching ----

        static void Frame()
        {
            // Runs every frame, but the work below happens at most once per LookEvery.
            float now = Time.unscaledTime;
            if (now < _lookAt)
            {
                return;
            }
            _lookAt = now + LookEvery;

            // The badge check runs before the in-room test; KeepBadge returns by itself when there
            // is no room.
            if (now - _badgeAt > BadgeEvery)
            {
                _badgeAt = now;
                try
                {
                    KeepBadge();
                }
                catch (Exception e)
                {
                    HostPlugin.Journal.LogWarning($"[status] Server Tag: {e.Message}");
                }
            }

            if (!Net.Wire.InRoom)
            {
                // Only resets when something is still held, so this does not run again every tick
                // outside a room.
                if (_roomNow.Length > 0 || Notes.Count > 0 || _rosterReady)
                {
                    Forget();
                }
                return;
            }

            Room room = PhotonNetwork.CurrentRoom;
            // A different room name means a new lobby, so everything is reset before tracking it.
            if (room.Name != _roomNow)
            {
                Forget();
                _roomNow = room.Name;
            }

            _open = room.IsOpen;
            _count = room.PlayerCount;
            _limit = room.MaxPlayers;

            if (PhotonNetwork.IsMasterClient)
            {
                // Only the master client writes the state to the log.
                SayState(room, now);
            }

            Survey(now);

            // Expired notes leave here; PaintBoard only sees that at the next layout.
            Notes.RemoveAll(n => now > n.Until);
        }

        /// <summary>Logs the lobby state with a timestamp whenever it changes, and
        /// again every two minutes while it stays the same.</summary>
        static void SayState(Room room, float now)
        {
            // Gives a line such as "open | in the server list | 3 of 6"; any change to it is
            // logged at once.
            string state = (room.IsOpen ? "open" : "CLOSED") + " | "
                + (room.IsVisible ? "in the server list" : "NOT in the server list") + " | "
                + room.PlayerCount + " of " + room.MaxPlayers;
            // The same state is logged again once more than 120 seconds have passed since it was
            // last logged.
            if (state == _stateSaid && now - _stateSaidAt <= 120f)
            {
                return;
            }
            _stateSaid = state;
            _stateSaidAt = now;
            HostPlugin.Journal.LogInfo($"[status] lobby {state} at {DateTime.Now:HH:mm:ss}");
        }

        /// <summary>Who is in the lobby, who just came, who left, and who has joined
        /// but has no avatar behind them yet.</summary>
        static void Survey(float now)
        {
            var present = new Dictionary<int, string>();
            foreach (Player p in PhotonNetwork.PlayerList)
            {
                if (p != null)
                {
                    // Players without a nickname get "Player " plus their actor number, e.g.
                    // "Player 7", so every entry has a name.
                    present[p.ActorNumber] = string.IsNullOrEmpty(p.NickName) ? "Player " + p.ActorNumber : p.NickName;
                }
            }

            // Joins and leaves are only reported after the first survey in a lobby has filled the
            // roster.
            if (_rosterReady)
            {
                foreach (KeyValuePair<int, string> kv in present)
                {
                    if (!Roster.ContainsKey(kv.Key))
                    {
                        // Only players who arrive after that first survey get a FirstSeen time, so
                        // those already present never show as loading.
                        FirstSeen[kv.Key] = now;
                        Push(new Note { Lead = AllInOneHost.Ui.Tr.T("Joined: "), Who = kv.Value, Tint = Good, Until = now + ArrivalShown });
                        AllInOneHost.Guards.Strain.Note(kv.Value + " joining");
                        // A local copy of the delegate is invoked inside try, so an exception from
                        // a listener is logged and the survey goes on.
                        Action<string> joined = Joined;
                        if (joined != null)
                        {
                            try { joined(kv.Value); } catch (Exception e) { HostPlugin.Journal.LogWarning($"[status] join listener: {e.Message}"); }
                        }
                    }
                }
                foreach (KeyValuePair<int, string> kv in Roster)
                {
                    if (!present.ContainsKey(kv.Key))
                    {
                        // A player who leaves stops counting as loading at once.
                        FirstSeen.Remove(kv.Key);
                        Push(new Note { Lead = AllInOneHost.Ui.Tr.T("Left: "), Who = kv.Value, Tint = Bad, Until = now + ArrivalShown });
                        AllInOneHost.Guards.Strain.Note(kv.Value + " leaving");
                    }
                }
            }

            // The roster is replaced by this survey's list, to be compared with the next one.
            Roster.Clear();
            foreach (KeyValuePair<int, string> kv in present)
            {
                Roster[kv.Key] = kv.Value;
            }
            _rosterReady = true;

            // In the roster but with no avatar behind them yet, matched by name.
            // Once their avatar shows up, or after a minute, they are no longer shown.
            var named = new HashSet<string>();
            // Collects the names of all current avatars; a loading player counts as arrived when
            // an avatar with their exact name exists.
            foreach (PlayerAvatar a in AllInOneHost.Game.World.Everyone())
            {
                named.Add(AllInOneHost.Game.World.Name(a));
            }
            Arriving.Clear();
            var stale = new List<int>();
            foreach (KeyValuePair<int, float> kv in FirstSeen)
            {
                // An entry is dropped when the player has left, their avatar has appeared, or more
                // than LoadingLimit seconds have passed; e.g. someone seen at 100 s with no avatar
                // is listed until about 160 s.
                if (!present.TryGetValue(kv.Key, out string who) || named.Contains(who)
                    || now - kv.Value > LoadingLimit)
                {
                    stale.Add(kv.Key);
                }
                else
                {
                    Arriving.Add(who);
                }
            }
            foreach (int key in stale)
            {
                FirstSeen.Remove(key);
            }
        }

        // ---- the board ----

        /// <summary>Single player: no online room, but the local avatar is there.</summary>
        static bool Alone()
        {
            // Outside a room, the board is only drawn when the local avatar exists.
            return !Net.Wire.InRoom && Game.World.Me != null;
        }

        static void PaintBoard()
        {
            // Draws nothing unless Ui.Draw.Painting is true and the status option is on.
            if (!Ui.Draw.Painting || !Opt.Room.Status.Value)
            {
                return;
            }
            bool solo = !Net.Wire.InRoom;
            if (solo && !Alone())
            {
                return;
            }
            if (solo != _wasSolo)
            {
                _wasSolo = solo;
                // The single-player layout has two rows while the room layout has more, so the old
                // rows must not be reused.
                _layoutAt = -10f; // the two layouts are not the same height
            }
            Ui.Ink.Prepare();

            // The text size follows the board's size setting, kept within bounds.
            float px = Mathf.Round(14f * Mathf.Clamp(Opt.Room.StatusSize.Value, 0.7f, 2.5f));
            float rowH = px + 8f;
            if (!Mathf.Approximately(px, _px))
            {
                _px = px;
                _layoutAt = -10f; // the strings were measured at the old size
            }
            if (Time.unscaledTime - _layoutAt > LayoutEvery)
            {
                Lay(solo, px);
            }

            // The GUI matrix and color are saved and set to identity and white so the board draws
            // in plain screen pixels; the finally block restores them even if drawing throws.
            Matrix4x4 its = GUI.matrix;
            Color col = GUI.color;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
            GUI.color = Plain;
            try
            {
                float height = Rows.Count * rowH + 12f;
                // Puts the block's bottom edge near the screen's bottom edge; e.g. 4 rows at 22 px
                // give a height of 100, so the first row starts at Screen.height - 104.
                float y = Screen.height - 10f - height + 6f;

                foreach (Row row in Rows)
                {
                    float x = 21f;
                    foreach (Bit b in row.Bits)
                    {
                        // Each piece is drawn twice: first the shadow one pixel down and right,
                        // then the tinted text on top.
                        Ui.Ink.Put(new Rect(x + 1f, y + 1f, b.Wide + 6f, rowH), b.Words, px, Rim, true);
                        Ui.Ink.Put(new Rect(x, y, b.Wide + 6f, rowH), b.Words, px, b.Tint, true);
                        // The next piece starts at this piece's measured width; the extra 6 px
                        // only widens the draw rect.
                        x += b.Wide;
                    }
                    if (row.Face != null)
                    {
                        // The face is a square one row high less 2 px, placed 6 px after the last
                        // piece.
                        float s = rowH - 2f;
                        GUI.DrawTextureWithTexCoords(new Rect(x + 6f, y + 1f, s, s), row.Face, row.FaceCut);
                    }
                    y += rowH;
                }
            }
            finally
            {
                GUI.matrix = its;
                GUI.color = col;
            }
        }

        /// <summary>
        /// Rebuilds every row from the current state and remeasures it; the time is stamped first,
        /// so the next rebuild waits for LayoutEvery.
        /// </summary>
        static void Lay(bool solo, float px)
        {
            _layoutAt = Now;
            Rows.Clear();

            if (!solo)
            {
                RoomRows();
            }
            else
            {
                // Single player has no room data, so a fixed "OFFLINE" status with 1/1 players is
                // shown.
                Rows.Add(new Row().Then(AllInOneHost.Ui.Tr.T("Server: "), Lilac).Then(AllInOneHost.Ui.Tr.T("single player, no online lobby"), AllInOneHost.Ui.Palette.Halo));
                Rows.Add(new Row().Then(AllInOneHost.Ui.Tr.T("Status: "), Plain).Then(AllInOneHost.Ui.Tr.T("OFFLINE"), Amber)
                         .Then("   1/1 ", Plain).Then(AllInOneHost.Ui.Tr.T("players"), Plain));
            }
            Measure(px);
        }

        static void RoomRows()
        {
            string kind = Kind();
            string title = Title();
            // When no name is known, a placeholder chosen by lobby kind is shown instead.
            if (string.IsNullOrEmpty(title))
            {
                title = kind == "PRIVATE" ? AllInOneHost.Ui.Tr.T("(private, no public name)") : AllInOneHost.Ui.Tr.T("(unnamed)");
            }
            Rows.Add(new Row().Then(AllInOneHost.Ui.Tr.T("Server: "), Lilac).Then(title, AllInOneHost.Ui.Palette.Halo));
            if (kind.Length > 0)
            {
                Rows.Add(new Row().Then(AllInOneHost.Ui.Tr.T("Lobby: "), Plain).Then(AllInOneHost.Ui.Tr.T(kind), kind == "PRIVATE" ? Amber : Sky));
            }

            // A limit of zero never counts as full, e.g. 6 of 6 is full, while 6 of 0 is not.
            bool full = _limit > 0 && _count >= _limit;

            bool accepting = _open && !full;
            // Without a word from the host: a closed room reads CLOSED, an open full room reads
            // FULL, and otherwise OPEN.
            string word = !_open ? "CLOSED" : full ? "FULL" : "OPEN";
            Color tint;

            // The host's own reason, where there is one.
            string why = HostSays();
            switch (why)
            {
                case "o":
                // The host's "o" or "f" rebuilds the status from the player count alone and
                // ignores the room's IsOpen.
                case "f": word = full ? "FULL" : "OPEN"; accepting = !full; break;
                // "l" gives the host a plain CLOSED, while other clients see that the host locked
                // it.
                case "l": word = Game.World.Host ? "CLOSED" : "CLOSED: LOCKED BY THE HOST"; accepting = false; break;
                case "j": word = "CLOSED: LATE JOIN IS OFF"; accepting = false; break;
                case "b": word = "CLOSED: LEVEL IS LOADING"; accepting = false; break;
                default: break; // nobody has said a word: the room's own state stands
            }

            // Green only when accepting players, so FULL and every CLOSED form show red.
            tint = accepting ? Good : Bad;
            Rows.Add(new Row()
                .Then(AllInOneHost.Ui.Tr.T("Status: "), Plain).Then(AllInOneHost.Ui.Tr.T(word), tint)
                .Then("   ", Plain).Then(_count + "/" + _limit + " ", tint)
                .Then(AllInOneHost.Ui.Tr.T("players"), Plain));

            // Who is inside but has no avatar behind their name yet.
            foreach (string who in Arriving)
            {
                Rows.Add(new Row().Then(AllInOneHost.Ui.Tr.T("Loading: "), Plain).Then(who, Sand));
            }

            foreach (Note n in Notes)
            {
                // Each note row carries its face name; Measure turns that into a texture.
                var row = new Row { FaceName = n.Face };
                if (n.Who != null && n.NameFirst)
                {
                    row.Then(n.Who, Plain).Then(n.Lead, n.Tint);
                }
                else if (n.Who != null)
                {
                    row.Then(n.Lead, Plain).Then(n.Who, n.Tint);
                }
                else
                {
                    row.Then(n.Lead, n.Tint);
                }
                Rows.Add(row);
            }
        }

        /// <summary>
        /// Fills in each piece's pixel width at the given size and resolves note faces; it runs
        /// after every layout because the rows are new objects.
        /// </summary>
        static void Measure(float px)
        {
            foreach (Row row in Rows)
            {
                for (int i = 0; i < row.Bits.Count; i++)
                {
                    Bit b = row.Bits[i];
                    // Bit is a struct, so the changed copy is written back into the list; setting
                    // b.Wide alone would not change the stored piece.
                    b.Wide = Ui.Ink.Measure(b.Words, px, true).x;
                    row.Bits[i] = b;
                }
                if (row.FaceName != null)
                {
                    Faces.Lookup(row.FaceName, out row.Face, out row.FaceCut);
                }
            }
        }

        /// <summary>The game's own emoji faces (TMP sprites), found by NAME in the
        /// loaded sprite assets. The UVs are the sprite's own rectangle inside its
        /// sheet; if no sheet has the face, nothing is drawn.</summary>
        static class Faces
        {
            struct Cut
            {
                internal Texture Sheet;
                internal Rect Uv;
            }

            static readonly Dictionary<string, Cut> Found = new();
            static float _triedAt = -100f;
            static bool _told;

            /// <summary>
            /// Reads a face from the cache or searches for it; with nothing found it returns false
            /// with a null sheet and a full 0..1 rect.
            /// </summary>
            internal static bool Lookup(string name, out Texture sheet, out Rect uv)
            {
                sheet = null;
                uv = new Rect(0f, 0f, 1f, 1f);
                if (!Found.TryGetValue(name, out Cut have))
                {
                    // Failed lookups are not cached, and a new search happens at most every 5 s;
                    // that timer is shared by all names, so two missing faces do not search on
                    // alternate calls.
                    if (Time.unscaledTime - _triedAt < 5f)
                    {
                        return false; // not there yet; the sprites load with the game, keep asking
                    }
                    _triedAt = Time.unscaledTime;
                    if (!Search(name, out have))
                    {
                        return false;
                    }
                    Found[name] = have;
                }
                sheet = have.Sheet;
                uv = have.Uv;
                // Returns false when the cached entry has no texture, so callers can rely on the
                // result.
                return sheet != null;
            }

            // Any failure is logged once and the face simply does not show.
            static bool Search(string name, out Cut cut)
            {
                // The game's default TMP sprite asset is tried first, then every loaded asset that
                // is not already in the list.
                cut = default;
                try
                {
                    var assets = new List<TMPro.TMP_SpriteAsset>();
                    TMPro.TMP_SpriteAsset def = TMPro.TMP_Settings.defaultSpriteAsset;
                    if (def != null)
                    {
                        assets.Add(def);
                    }
                    foreach (TMPro.TMP_SpriteAsset a in Resources.FindObjectsOfTypeAll<TMPro.TMP_SpriteAsset>())
                    {
                        if (a != null && !assets.Contains(a))
                        {
                            assets.Add(a);
                        }
                    }
                    foreach (TMPro.TMP_SpriteAsset asset in assets)
                    {
                        Texture sheet = asset.spriteSheet;
                        if (sheet == null || sheet.width <= 0 || sheet.height <= 0
                            || asset.spriteCharacterTable == null)
                        {
                            continue;
                        }
                        // The index is checked against the character table, since a name can map
                        // to an index outside it.
                        int index = asset.GetSpriteIndexFromName(name);
                        if (index < 0 || index >= asset.spriteCharacterTable.Count)
                        {
                            continue;
                        }
                        TMPro.TMP_SpriteCharacter character = asset.spriteCharacterTable[index];
                        if (character == null || character.glyph == null)
                        {
                            continue;
                        }
                        UnityEngine.TextCore.GlyphRect g = character.glyph.glyphRect;
                        if (g.width <= 0 || g.height <= 0)
                        {
                            continue;
                        }
                        float w = sheet.width, h = sheet.height;
                        // The glyph's pixel rectangle is divided by the sheet size; e.g. a 64x64
                        // glyph at (128, 0) on a 512x512 sheet gives (0.25, 0, 0.125, 0.125).
                        cut = new Cut { Sheet = sheet, Uv = new Rect(g.x / w, g.y / h, g.width / w, g.height / h) };
                        HostPlugin.Journal.LogInfo($"[status] face '{name}' comes from the game's sprite sheet '{asset.name}'.");
                        return true;
                    }
                    // _told is shared by all names and both failure paths, so only the first miss
                    // or exception is logged.
                    if (!_told)
                    {
                        _told = true;
                        HostPlugin.Journal.LogInfo($"[status] the game's sprite sheets have no '{name}' yet ({assets.Count} sheets loaded); the line shows without a face until it turns up.");
                    }
                }
                catch (Exception e)
                {
                    if (!_told)
                    {
                        _told = true;
                        HostPlugin.Journal.LogWarning($"[status] faces: {e.Message}");
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// One coloured piece of text in a row; Wide is 0 until Measure sets it.
        /// </summary>
        struct Bit
        {
            internal string Words;
            internal Color Tint;
            internal float Wide;
        }
        /// <summary>
        /// One line of the board, built by chaining Then; Face and FaceCut stay empty until Measure
        /// resolves FaceName.
        /// </summary>
        sealed class Row
        {
            internal readonly List<Bit> Bits = new();
            internal string FaceName;
            internal Texture Face;
            internal Rect FaceCut;
            /// <summary>
            /// A null piece becomes "" so measuring and drawing never see null, and the same row is
            /// returned so calls can be chained.
            /// </summary>
            internal Row Then(string words, Color tint) { Bits.Add(new Bit { Words = words ?? "", Tint = tint }); return this; }
        }
    }
}
