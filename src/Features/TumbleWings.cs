using System;
using System.Collections.Generic;
using System.Globalization;
using AllInOneHost.Game;
using AllInOneHost.Net;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using World = AllInOneHost.Game.World;

namespace AllInOneHost.Features
{
    /// <summary>
    /// Pink or blue copies of the game's wing model on chosen players. The host decides from its
    /// saved list plus gifts from clients, a player's own pick wins over both, and every machine
    /// running this draws the copies itself.
    /// </summary>
    internal static class TumbleWings
    {
        private static readonly Color PinkBase = new Color(0.5f, 0.1f, 0.4f, 1f);
        private static readonly Color PinkRim = new Color(1f, 0.1f, 0.4f, 1f);
        private const string PinkLook = "Pink";
        private const string BlueLook = "Original";
        /// <summary>
        /// For this many seconds after new bodies appear, the scan, recolour and silence run on
        /// their short intervals.
        /// </summary>
        private const float BurstSeconds = 10f;

        // The host's saved list (Id -> pink).
        private static readonly Dictionary<string, bool> Listed = new Dictionary<string, bool>();

        // Gifts from clients, by actor number (Id -> pink), and the players' own picks.
        private static readonly Dictionary<int, Dictionary<string, bool>> Gifts =
            new Dictionary<int, Dictionary<string, bool>>();
        private static readonly Dictionary<string, string> OwnPicks = new Dictionary<string, string>();

        // What this client has asked the host for, by Id (absent = nothing asked; the value is pink).
        private static readonly Dictionary<string, bool> Sent = new Dictionary<string, bool>();

        /// <summary>
        /// Replaced as a whole by each Draw. Hush reads it to decide whether a body's game sound is
        /// muted.
        /// </summary>
        private static Dictionary<string, bool> _wearing = new Dictionary<string, bool>(); // Id -> pink
        /// <summary>
        /// Ids that just left the wearing list and are kept muted until the game's own wing visuals
        /// go off.
        /// </summary>
        private static readonly HashSet<string> Folding = new HashSet<string>();
        private static readonly Dictionary<int, HashSet<string>> SilencedFor =
            new Dictionary<int, HashSet<string>>(); // remote actor -> ids already silenced for them
        /// <summary>
        /// Rebuilt by every host round. When it is empty, AfterLogic and AfterNumbersSent skip
        /// their work.
        /// </summary>
        private static Dictionary<string, bool> _table = new Dictionary<string, bool>();
        private static readonly Dictionary<int, FlapMotion> Copies = new Dictionary<int, FlapMotion>();
        private static readonly Dictionary<int, Renderer[]> GameParts = new Dictionary<int, Renderer[]>();
        private static readonly Dictionary<int, bool> WasDown = new Dictionary<int, bool>();
        private static readonly HashSet<string> SaidOnce = new HashSet<string>();
        private static GameObject _model;
        /// <summary>
        /// Color.clear means the game's colour has not been read yet, and blue copies are then left
        /// unpainted.
        /// </summary>
        private static Color _gameBase = Color.clear;
        private static Color _gameRim = Color.clear;
        private static string _leftPath;
        private static string _rightPath;
        private static float _height = 0.25f;
        private static float _depth = -0.2f;
        private static float _scale = 1f;
        private static float _workAt;
        private static float _burstUntil;
        private static float _recolourAt;
        private static float _hushAt;
        /// <summary>
        /// Sorted instance ids of all bodies, joined by commas, so any join, leave or scene reload
        /// changes the text.
        /// </summary>
        private static string _bodies = "";
        private static string _hostListSeen = "";
        private static string _sentList;
        private static string _sentPlace;
        private static string _sentOwn;
        /// <summary>
        /// Starts at "?", which never equals a real place text, so the first SettlePlace always
        /// parses.
        /// </summary>
        private static string _placeSeen = "?";
        private static string _placeLogged = "";
        private static string _savedSig = "";
        private static string _giftRoom = "";

        internal static void Attach()
        {
            LoadMemory();
            Hooks.For("Tumble Wings", () => Copies.Count > 0 || _wearing.Count > 0 || Listed.Count > 0);

            var logic = typeof(ItemUpgradePlayerTumbleWingsLogic);
            Hooks.On(logic, "LoopSound", typeof(TumbleWings), nameof(Hush));
            Hooks.On(logic, "Update", typeof(TumbleWings), null, nameof(AfterLogic));
            Hooks.On(AccessTools.Method(typeof(PunManager), "SyncAllDictionaries", new[] { typeof(bool) }), "PunManager.SyncAllDictionaries", typeof(TumbleWings), null, nameof(AfterNumbersSent));
            Hub.Join("Tumble Wings", Frame);
        }

        // The host's saved verdict for a player: 0 not listed, 1 blue, 2 pink.
        internal static int HostMode(PlayerAvatar who)
        {
            var id = World.Id(who);
            // 0 when there is no Id or no row, otherwise 2 for pink and 1 for blue.
            return NoId(id) || !Listed.TryGetValue(id, out bool pink) ? 0 : pink ? 2 : 1;
        }

        // Host only: write the player in or out of the saved list. Picking the colour a player already
        // has takes them out.
        internal static void Toggle(PlayerAvatar who, bool pink)
        {
            var id = World.Id(who);
            if (NoId(id))
            {
                return;
            }
            // The same colour again removes the row. The other colour overwrites it, so a blue
            // player toggled pink becomes pink.
            if (Listed.TryGetValue(id, out bool had) && had == pink)
            {
                Listed.Remove(id);
            }
            else
            {
                Listed[id] = pink;
            }
            // Zeroing the timers makes the next Frame scan and recolour at once.
            Hurry();
            SaveMemory();
        }

        // Host only: add a gift from one client as they sent it (mode 0 takes it back).
        internal static void Give(PlayerAvatar who, int mode, PlayerAvatar from)
        {
            var id = World.Id(who);
            var player = World.NetOf(from);
            if (NoId(id) || player == null)
            {
                return;
            }
            if (!Gifts.TryGetValue(player.ActorNumber, out var bag))
            {
                bag = new Dictionary<string, bool>();
                Gifts[player.ActorNumber] = bag;
            }
            // Only 1 and 2 store a gift. Any other mode, out-of-range values included, removes it.
            if (mode == 1 || mode == 2)
            {
                bag[id] = mode == 2;
            }
            else
            {
                bag.Remove(id);
            }
            Hurry();
        }

        // How a player wears the wings as the host sees them: on the host its own list, on a client
        // the host's list from "aio:wings".
        internal static int ModeOf(PlayerAvatar who)
        {
            try
            {
                if (World.Host)
                {
                    return HostMode(who);
                }
                var id = World.Id(who);
                if (NoId(id) || !Wire.InRoom)
                {
                    return 0;
                }
                var from = new Dictionary<string, bool>();
                // The host's list is parsed again on each call. A missing property gives an empty
                // map and so 0.
                ReadList(Wire.Text(Wire.Boss, "aio:wings"), from);
                return from.TryGetValue(id, out bool pink) ? (pink ? 2 : 1) : 0;
            }
            catch (Exception)
            {
                // Any failure reading the room counts as not listed.
                return 0;
            }
        }

        // How this client has asked the host to show a player: 0 nothing, 1 blue, 2 pink.
        internal static int SentTo(PlayerAvatar who)
        {
            var id = World.Id(who);
            return NoId(id) || !Sent.TryGetValue(id, out bool pink) ? 0 : (pink ? 2 : 1);
        }

        // This client: ask the host to show (or take away) the wings on a player. Returns whether the
        // ask was handed over; the host's ruling shows up in the host's list.
        internal static bool Send(PlayerAvatar who, bool pink)
        {
            string id = World.Id(who);
            if (NoId(id))
            {
                return false;
            }
            int toMode = pink ? 2 : 1;
            // Asking again for the colour already asked sends mode 0, which takes the ask back.
            int mode = SentTo(who) == toMode ? 0 : toMode;
            if (!Asks.Send(Deed.Wings, id, mode))
            {
                return false;
            }
            // Sent changes only after the ask was handed over, so a failed hand-over leaves the
            // previous ask on record.
            if (mode == 0)
            {
                Sent.Remove(id);
            }
            else
            {
                Sent[id] = pink;
            }
            HostPlugin.Journal.LogInfo("[wings] asked the host for " + World.Name(who) + ": " + Describe(mode));
            return true;
        }

        // What wings this client wears on its own avatar: the host's list, or its own choice once made.
        internal static int OwnMode()
        {
            var me = World.Me;
            if (World.Host)
            {
                return HostMode(me);
            }
            // With no choice made, the host's list decides. Once a choice is made, the saved value
            // rules and is clamped to 0..2.
            return OwnCode() == null
                ? me == null ? 0 : ModeOf(me)
                : Mathf.Clamp(Opt.Me.Wings.Value, 0, 2);
        }

        internal static void ChooseOwn(bool pink)
        {
            var me = World.Me;
            if (World.Host)
            {
                if (me != null)
                {
                    Toggle(me, pink);
                }
                return;
            }
            int picked = pink ? 2 : 1;
            int mode = OwnMode() == picked ? 0 : picked;
            Opt.Me.Wings.Value = mode;
            // After this, OwnCode never returns null again, so mode 0 goes out as "0" (off by
            // choice) instead of handing back to the host's list.
            Opt.Me.WingsChosen.Value = true;
            // Clearing the sent signature makes ShareOwn publish even if the room and code look
            // unchanged.
            _sentOwn = null;
            Hurry();
            HostPlugin.Journal.LogInfo("[wings] own choice: " + Describe(mode) + "; a host's list no longer changes it");
        }

        // Whether a player is wearing a copy of the wings.
        internal static bool Wears(PlayerAvatar who)
        {
            return who != null
                && Copies.TryGetValue(who.GetInstanceID(), out var copy)
                && copy != null;
        }

        private static string Describe(int mode)
        {
            return mode == 2 ? "pink" : mode == 1 ? "blue" : "off";
        }

        private static bool NoId(string id)
        {
            return id == null || id.Length == 0;
        }

        // A choice has just changed: look at the scene now instead of waiting for the next look at it.
        private static void Hurry()
        {
            _workAt = 0f;
            _recolourAt = 0f;
        }

        // "id:p;id:b" into a map of Id -> pink; broken entries are skipped.
        private static void ReadList(string text, Dictionary<string, bool> into)
        {
            if (text == null)
            {
                return;
            }
            foreach (string one in text.Split(';'))
            {
                // The last colon splits, so an Id that contains colons stays whole: "a:b:p" gives
                // Id "a:b", pink.
                int at = one.LastIndexOf(':');
                // A colon at the start (empty Id) or at the end (empty value) skips the entry. Any
                // value other than "p" counts as blue.
                if (at > 0 && at < one.Length - 1)
                {
                    into[one.Substring(0, at)] = one.Substring(at + 1) == "p";
                }
            }
        }

        // The list as sorted text, the form it is saved and sent in.
        private static string Signature(Dictionary<string, bool> list)
        {
            var ids = new List<string>(list.Keys);
            // Ordinal sort gives one text per content whatever the insertion order. For example,
            // {y pink, x blue} always becomes "x:b;y:p", and an empty list becomes "".
            ids.Sort(StringComparer.Ordinal);
            var parts = new string[ids.Count];
            for (int i = 0; i < ids.Count; i++)
            {
                parts[i] = ids[i] + (list[ids[i]] ? ":p" : ":b");
            }
            return string.Join(";", parts);
        }

        private static void LoadMemory()
        {
            try
            {
                Listed.Clear();
                ReadList(Opt.Me.WingsMemory.Value, Listed);
                // Remembering what was read lets SaveMemory write only on a real change.
                _savedSig = Signature(Listed);
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[wings] saved list: " + e.Message);
            }
        }

        private static void SaveMemory()
        {
            try
            {
                string text = Signature(Listed);
                if (text != _savedSig)
                {
                    _savedSig = text;
                    Opt.Me.WingsMemory.Value = text;
                }
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[wings] save list: " + e.Message);
            }
        }

        // Where the wings sit, in one piece ("0.25|-0.20|1.00"): height, depth and size.
        private static string PlaceSig()
        {
            // Invariant culture with two decimals, so host and clients parse the same text
            // whatever their locale. Height 0.25, depth -0.2 and size 1 give "0.25|-0.20|1.00".
            return Opt.Me.WingsHeight.Value.ToString("0.00", CultureInfo.InvariantCulture)
                + "|" + Opt.Me.WingsBack.Value.ToString("0.00", CultureInfo.InvariantCulture)
                + "|" + Opt.Me.WingsSize.Value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static bool Number(string text, out float value)
        {
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static void SettlePlace()
        {
            try
            {
                // A client takes the host's numbers once the host has put them up. The host, or a
                // client before that, uses its own settings.
                string text = !World.Host && Wire.InRoom ? Wire.Text(Wire.Boss, "aio:wingpos") : null;
                if (string.IsNullOrEmpty(text))
                {
                    text = PlaceSig();
                }
                // The text is parsed only when it changes. A malformed text is remembered too, so
                // it is not parsed again until it changes, and the previous numbers stay.
                if (text != _placeSeen)
                {
                    _placeSeen = text;
                    string[] part = text.Split('|');
                    if (part.Length == 3 && Number(part[0], out var h) && Number(part[1], out var d) && Number(part[2], out var s))
                    {
                        // The clamps bound what a host can send. For example, height 3 becomes 1
                        // and size 0.1 becomes 0.4.
                        _height = Mathf.Clamp(h, -0.5f, 1f);
                        _depth = Mathf.Clamp(d, -0.6f, 0.3f);
                        _scale = Mathf.Clamp(s, 0.4f, 2f);
                    }
                    if (_placeLogged != text)
                    {
                        _placeLogged = text;
                        HostPlugin.Journal.LogInfo(
                            "[wings] wings sit at height " + _height.ToString("0.00")
                            + ", depth " + _depth.ToString("0.00")
                            + ", size " + _scale.ToString("0.00")
                            + (World.Host ? "" : " (the host's numbers once the host sends them)"));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Frame()
        {
            // Once every half second, and every fifth of a second while new bodies are appearing.
            if (!World.Host)
            {
                // Clients check the host's list on every frame, ahead of the half-second throttle.
                WatchHostList();
            }
            float t = Time.unscaledTime;
            if (t < _workAt)
            {
                return;
            }
            // With the burst running until t=20, a pass at t=12 sets the next one for 12.2. A pass
            // at t=25 sets it for 25.5.
            _workAt = t + (t < _burstUntil ? 0.2f : 0.5f);
            Work();
        }

        // The wings on screen follow the host's list the moment it changes, not when the next scan runs.
        private static void WatchHostList()
        {
            try
            {
                // Outside a room the text is "", so leaving a room counts as a change and redraws.
                string text = Wire.InRoom ? Wire.Text(Wire.Boss, "aio:wings") ?? "" : "";
                if (text == _hostListSeen)
                {
                    return;
                }
                _hostListSeen = text;
                Draw();
            }
            catch (Exception)
            {
            }
        }

        private static void Work()
        {
            try
            {
                // Out of a room with nothing granted there is nothing to do.
                if (!Wire.InRoom && Listed.Count == 0)
                {
                    return;
                }
                bool host = World.Host;
                NoticeNewBodies(host);
                if (host)
                {
                    HostRound();
                }
                ShareOwn();
                Draw();
            }
            catch (Exception e)
            {
                WarnFirst("work", "[wings] " + e.Message);
            }
        }

        // New bodies since the last look (a scene just loaded or a player joined): open the burst again
        // and send everything again.
        private static void NoticeNewBodies(bool host)
        {
            var ids = new List<int>();
            foreach (var avatar in World.Everyone())
            {
                ids.Add(avatar.GetInstanceID());
            }
            // Sorting makes the signature independent of the order in which bodies are listed.
            ids.Sort();
            string now = string.Join(",", ids.ConvertAll(k => k.ToString(CultureInfo.InvariantCulture)).ToArray());
            if (now == _bodies)
            {
                return;
            }
            _bodies = now;
            // An empty scene is remembered but opens no burst, so the bodies that appear later do
            // open one.
            if (ids.Count == 0)
            {
                return;
            }
            _burstUntil = Time.unscaledTime + BurstSeconds;
            // Clearing these makes every silence, colour, list and host-list check go out again on
            // this pass.
            SilencedFor.Clear();
            _recolourAt = 0f;
            _sentList = null;
            _hostListSeen = "";
            string text = host
                ? "host list " + (Listed.Count == 0 ? "empty" : Signature(Listed).Replace(":p", " pink").Replace(":b", " blue"))
                : "the list follows the host";
            HostPlugin.Journal.LogInfo("[wings] new bodies in the scene (" + ids.Count + " players), " + text
                + ": wings and colours go on again");
        }

        // The host's round: read the picks and gifts, build the table, switch the game's wings on for
        // every living, standing player in it, then send the colours, the silence and the list.
        private static void HostRound()
        {
            // Picks and gifts must be read before the table is built, because WantedMode reads
            // OwnPicks and _table.
            ReadOwnPicks();
            ForgetGoneGivers();
            _table = HostTable();
            foreach (PlayerAvatar who in World.Everyone())
            {
                int mode = WantedMode(who);
                if (mode == 0)
                {
                    continue;
                }
                if (World.Dead(who))
                {
                    continue;
                }
                if (IsDown(who))
                {
                    // A tumbling body's wings are the game's until it stands again.
                    continue;
                }
                try
                {
                    // This is called on every round for each listed standing player. A failure is
                    // warned about once and the round goes on.
                    who.OverrideTumbleWings(mode == 2, 1.5f);
                }
                catch (Exception e)
                {
                    WarnFirst("override", "[wings] the game's wings did not switch on: " + e.Message);
                }
                Probe(who);
            }
            Recolour();
            HushPlainClients();
            PublishHost();
        }

        // The host's decision for a player: the player's own pick first, failing that the table.
        private static int WantedMode(PlayerAvatar who)
        {
            var id = World.Id(who);
            if (NoId(id))
            {
                return 0;
            }
            // A player's own pick beats the table, and pick "0" gives 0 even for a listed player.
            return OwnPicks.TryGetValue(id, out var pick) ? (pick == "p" ? 2 : pick == "b" ? 1 : 0)
                : _table.TryGetValue(id, out bool pink) ? (pink ? 2 : 1) : 0;
        }

        // "aio:wing" on all other avatars: what each player picked for itself.
        private static void ReadOwnPicks()
        {
            OwnPicks.Clear();
            foreach (var avatar in World.Everyone())
            {
                // The host's own avatar is skipped, so it never has an entry here.
                if (World.Mine(avatar))
                {
                    continue;
                }
                var id = World.Id(avatar);
                var pick = Wire.Text(World.NetOf(avatar), "aio:wing");
                if (NoId(id) || pick == null)
                {
                    continue;
                }
                // Only the three known codes are taken. Anything else falls back to the table.
                if (pick == "p" || pick == "b" || pick == "0")
                {
                    OwnPicks[id] = pick;
                }
            }
        }

        // Gifts from a client that is not in the room anymore: their actor number may be handed to a new
        // player.
        private static void ForgetGoneGivers()
        {
            string room = Wire.RoomName;
            // Gifts are keyed by actor number, which only means something within one room, so a
            // new room starts them afresh.
            if (room != _giftRoom)
            {
                _giftRoom = room;
                Gifts.Clear();
            }
            if (Gifts.Count == 0 || !Wire.InRoom)
            {
                return;
            }
            var gone = new List<int>();
            // Actor numbers are collected first and removed after, because the dictionary cannot
            // change while it is being enumerated.
            foreach (int actor in Gifts.Keys)
            {
                if (Equals(PhotonNetwork.CurrentRoom.GetPlayer(actor), null))
                {
                    gone.Add(actor);
                }
            }
            foreach (int actor in gone)
            {
                Gifts.Remove(actor);
            }
        }

        // The host's list with every gift added in (the host's list wins).
        private static Dictionary<string, bool> HostTable()
        {
            // A copy, so gifts never leak into the saved list.
            var table = new Dictionary<string, bool>(Listed);
            if (Gifts.Count == 0)
            {
                return table;
            }
            foreach (var avatar in World.Everyone())
            {
                var player = World.NetOf(avatar);
                // A gift counts only while its giver's avatar is in the scene.
                if (Equals(player, null) || !Gifts.TryGetValue(player.ActorNumber, out var bag))
                {
                    continue;
                }
                foreach (var row in bag)
                {
                    // Rows already present win. The host's list beats every gift, and between
                    // givers the first avatar visited wins.
                    if (!table.ContainsKey(row.Key))
                    {
                        table[row.Key] = row.Value;
                    }
                }
            }
            return table;
        }

        // Down: the game's tumble logic is flying its wings right now.
        private static bool IsDown(PlayerAvatar who)
        {
            try
            {
                return who != null && who.tumble != null && who.tumble.isTumbling;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Everyone's colour sent again to all clients, at a slow beat.
        private static void Recolour()
        {
            float t = Time.unscaledTime;
            if (t < _recolourAt || !Wire.InRoom)
            {
                return;
            }
            // The colour is sent again every second during the burst and every 6 seconds after it.
            _recolourAt = t + (t < _burstUntil ? 1f : 6f);
            foreach (PlayerAvatar who in World.Everyone())
            {
                int mode = WantedMode(who);
                if (mode == 0 || World.Dead(who) || IsDown(who))
                {
                    continue;
                }
                // Only bodies whose game wing visuals are already active get their colour sent
                // again.
                if (!who.upgradeTumbleWingsVisualsActive)
                {
                    continue;
                }
                try
                {
                    PhotonView view = World.ViewOf(who);
                    if (view != null)
                    {
                        view.RPC("UpgradeTumbleWingsVisualsActiveRPC", RpcTarget.All, true, mode == 2);
                    }
                }
                catch (Exception e)
                {
                    WarnFirst("recolour", "[wings] could not send the colour again: " + e.Message);
                }
            }
        }

        // Players without the mod: for every listed player who owns the real upgrade, the wings' sound
        // number on their side is sent down, at a slow beat (and at once for a row not sent yet).
        private static void HushPlainClients()
        {
            if (!Wire.InRoom || PunManager.instance == null)
            {
                return;
            }
            float t = Time.unscaledTime;
            // When the slow beat is due, every row goes out again. Between beats only rows not yet
            // sent for a player go out.
            bool now = t >= _hushAt;
            if (now)
            {
                _hushAt = t + (t < _burstUntil ? 1.5f : 5f);
            }
            try
            {
                var strangers = new List<Player>();
                foreach (var avatar in World.Everyone())
                {
                    var player = World.NetOf(avatar);
                    // Strangers are remote players that Wire.Runs does not report as running this
                    // mod.
                    if (World.Mine(avatar) || Equals(player, null) || player.IsLocal || Wire.Runs(player))
                    {
                        continue;
                    }
                    // Each player is listed once even if several avatars map to them.
                    if (!strangers.Contains(player))
                    {
                        strangers.Add(player);
                    }
                }
                if (strangers.Count == 0)
                {
                    return;
                }
                var view = PunManager.instance.photonView
                    ?? PunManager.instance.GetComponent<PhotonView>();
                if (view == null)
                {
                    return;
                }
                foreach (var avatar in World.Everyone())
                {
                    var id = World.Id(avatar);
                    // The silence is sent only for players who are wanted with wings and who own
                    // the real upgrade at a level above 0.
                    if (WantedMode(avatar) == 0 || NoId(id) || RealLevel(id) <= 0)
                    {
                        continue;
                    }
                    int hushed = 0;
                    foreach (var player in strangers)
                    {
                        if (!SilencedFor.TryGetValue(player.ActorNumber, out var rowDone))
                        {
                            rowDone = new HashSet<string>();
                            SilencedFor[player.ActorNumber] = rowDone;
                        }
                        if (!now && rowDone.Contains(id))
                        {
                            continue;
                        }
                        view.RPC("TesterUpgradeCommandRPC", player, id, "TumbleWings", -999);
                        // A row is marked sent for that player only after its RPC call returned.
                        rowDone.Add(id);
                        hushed++;
                    }
                    if (hushed > 0)
                    {
                        LogFirst("hush " + id, "[wings] " + World.Name(avatar)
                            + " owns the real Tumble Wings upgrade: the flapping is silenced for "
                            + strangers.Count + " player(s) without the mod (only the sound number on their side becomes 0)");
                    }
                }
            }
            catch (Exception e)
            {
                WarnFirst("hush", "[wings] could not silence the wings for players without the mod: " + e.Message);
            }
        }

        // After the game has sent its upgrade numbers: the silence goes out again.
        private static void AfterNumbersSent()
        {
            try
            {
                if (World.Host)
                {
                    // Clearing makes every row count as unsent, so all of them go out again right
                    // after the game's own sync.
                    SilencedFor.Clear();
                    // With nothing granted or picked there is nothing to send.
                    if (_table.Count > 0 || OwnPicks.Count > 0)
                    {
                        HushPlainClients();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // The player's real Tumble Wings level from the game's stats, 0 when unknown.
        private static int RealLevel(string id)
        {
            try
            {
                StatsManager stats = StatsManager.instance;
                return stats != null && stats.playerUpgradeTumbleWings.TryGetValue(id, out int level) ? level : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // The host's list and the wings' place on the room properties, each sent once per change.
        private static void PublishHost()
        {
            if (!Wire.InRoom)
            {
                return;
            }
            string room = Wire.RoomName;
            string list = Signature(_table);
            // The room name is in the signature, so the same list is published again in a new
            // room.
            string listSig = room + "#" + list;
            // The signature is stored only when Put succeeds, so a failed put is tried again next
            // round. An empty list is handed over as null.
            if (listSig != _sentList && Wire.Put("aio:wings", list.Length == 0 ? null : list)) _sentList = listSig;
            // The place is sent only while the host's list is not empty.
            string sig = PlaceSig();
            string placeSig = room + "#" + sig;
            // This tests the saved list, not the table, so gifts alone never send the place.
            if (Listed.Count > 0 && placeSig != _sentPlace && Wire.Put("aio:wingpos", sig)) _sentPlace = placeSig;
        }

        // --- Sharing the choice. ----------------------------------------------

        // This client's own pick: "p", "b", "0" for none by choice, or null when nothing was chosen.
        private static string OwnCode()
        {
            int mode = Opt.Me.Wings == null ? 0 : Opt.Me.Wings.Value;
            // Null while no choice was ever made. After one, mode 2 gives "p", mode 1 gives "b" and
            // any other value gives "0".
            if (Opt.Me.WingsChosen == null || !Opt.Me.WingsChosen.Value) return null;
            return mode == 2 ? "p" : mode == 1 ? "b" : "0";
        }

        // "aio:wing" on this client's own avatar: "p"/"b"/"0" is its own choice, absent is the host's
        // list speaking for it. The host keeps this off.
        private static void ShareOwn()
        {
            if (!Wire.InRoom)
            {
                _sentOwn = null;
                return;
            }
            // The host always shares "", and a client with no choice shares "" too. Both are put
            // as null.
            string code = World.Host ? "" : OwnCode() ?? "";
            string sig = Wire.RoomName + "|" + code;
            if (sig == _sentOwn)
            {
                return;
            }
            if (!Wire.Put("aio:wing", code.Length == 0 ? null : code))
            {
                return;
            }
            _sentOwn = sig;
            HostPlugin.Journal.LogInfo("[wings] own wings: " + (code == "p" ? "pink" : code == "b" ? "blue" : code == "0" ? "off by choice" : "as the host decides") + " (drawn by everyone running this mod)");
        }

        // --- Looking, on every machine. ---------------------------------------

        private static void Draw()
        {
            SettlePlace();
            // Host: who wears them, from the table. Client: from the host's list, plus the own choices.
            var wear = new Dictionary<string, bool>();
            // The host draws from the freshly built table. A client outside a room starts from an
            // empty map.
            if (World.Host)
            {
                foreach (var row in HostTable())
                {
                    wear[row.Key] = row.Value;
                }
            }
            else if (Wire.InRoom)
            {
                ReadList(Wire.Text(Wire.Boss, "aio:wings"), wear);
            }
            LayOwnChoices(wear);
            // A wing that just dropped out of the list is folding; a returned one is not.
            foreach (var was in _wearing.Keys)
            {
                if (!wear.ContainsKey(was))
                {
                    Folding.Add(was);
                }
            }
            if (Folding.Count > 0)
            {
                // An id that came back into the list stops folding.
                foreach (var now in wear.Keys)
                {
                    Folding.Remove(now);
                }
            }
            _wearing = wear;
            var keep = new HashSet<int>();
            foreach (var who in World.Everyone())
            {
                // A dead player wears no copy; the row stays, so the wings come back with the body.
                if (World.Dead(who))
                {
                    continue;
                }
                var id = World.Id(who);
                if (NoId(id) || !wear.TryGetValue(id, out bool pink))
                {
                    continue;
                }
                int key = who.GetInstanceID();
                keep.Add(key);
                try
                {
                    Dress(who, key, pink);
                }
                catch (Exception e)
                {
                    WarnFirst("dress", "[wings] " + e.Message);
                }
            }
            // Runs after dressing, so only copies of bodies not dressed this pass go.
            Undress(keep);
        }

        // Each player's own pick wins over the list ("0" takes the wings off). The host's own avatar
        // has no pick here.
        private static void LayOwnChoices(Dictionary<string, bool> wear)
        {
            foreach (var who in World.Everyone())
            {
                try
                {
                    var id = World.Id(who);
                    if (NoId(id))
                    {
                        continue;
                    }
                    // The own avatar on a client uses the local choice directly instead of waiting
                    // for its own room property to come back.
                    var pick = World.Mine(who)
                        ? World.Host ? null : OwnCode()
                        : Wire.Text(World.NetOf(who), "aio:wing");
                    if (pick == "0")
                    {
                        // "0" removes the row even when the host listed the player.
                        wear.Remove(id);
                    }
                    else if (pick == "p" || pick == "b")
                    {
                        wear[id] = pick == "p";
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Dress(PlayerAvatar who, int key, bool pink)
        {
            PlayerAvatarVisuals look = who.playerAvatarVisuals;
            if (look == null)
            {
                return;
            }
            // Falls back to the visuals' root when the body-top transform is missing.
            var anchor = look.bodyTopUpTransform != null ? look.bodyTopUpTransform : look.transform;
            if (!Copies.TryGetValue(key, out var copy) || copy == null)
            {
                copy = Hatch(who, look, anchor);
                if (copy == null)
                {
                    return;
                }
                Copies[key] = copy;
            }
            var t = copy.transform;
            // worldPositionStays is false, so the local values set below apply directly.
            if (t.parent != anchor)
            {
                t.SetParent(anchor, false);
            }
            // These are set on every pass, so changed place settings reach existing copies.
            t.localPosition = new Vector3(0f, _height, _depth);
            t.localRotation = Quaternion.identity;
            t.localScale = new Vector3(_scale, _scale, _scale);
            Tint(who, copy, pink);
        }

        private static FlapMotion Hatch(PlayerAvatar who, PlayerAvatarVisuals look, Transform anchor)
        {
            if (!MakeModel())
            {
                WarnFirst("no model", "[wings] the game's wing model is not loaded yet; trying again shortly");
                return null;
            }
            // Once a model exists, a later failure can warn again.
            SaidOnce.Remove("no model");
            var wings = UnityEngine.Object.Instantiate(_model, anchor, false);
            wings.name = "AIO Wings";
            wings.SetActive(true);
            // The copy takes the layer of the body's first enabled non-particle renderer. At -1
            // the model's own layers stay.
            int layer = BodyLayer(look);
            if (layer >= 0)
            {
                foreach (var part in wings.GetComponentsInChildren<Transform>(true))
                {
                    part.gameObject.layer = layer;
                }
            }
            var motion = wings.AddComponent<FlapMotion>();
            motion.Owner = World.Name(who);
            motion.LeftWing = Below(wings.transform, _leftPath);
            motion.RightWing = Below(wings.transform, _rightPath);
            // Where the copy hangs, for the log.
            var where = new List<string>();
            // At most six ancestor names, just for the log line.
            for (var p = anchor; p != null && where.Count < 6; p = p.parent)
            {
                where.Add(p.name);
            }
            HostPlugin.Journal.LogInfo("[wings] wings on " + motion.Owner + " (at " + string.Join(" < ", where.ToArray())
                + "), wing parts " + (motion.LeftWing == null || motion.RightWing == null ? "missing" : "found"));
            return motion;
        }

        private static int BodyLayer(PlayerAvatarVisuals look)
        {
            try
            {
                foreach (var renderer in look.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null && renderer.enabled && !(renderer is ParticleSystemRenderer))
                    {
                        return renderer.gameObject.layer;
                    }
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }

        // The transform at `path` under `root`: an empty path is the root itself, no path is null.
        private static Transform Below(Transform root, string path)
        {
            // An empty path, which PathTo gives when the part is the root itself, is the root.
            return path == null ? null : path.Length == 0 ? root : root.Find(path);
        }

        // The slash-joined route from `root` down to `part`, null when `part` is not below it.
        private static string PathTo(Transform root, Transform part)
        {
            var names = new List<string>();
            var at = part;
            for (; at != null && at != root; at = at.parent)
            {
                names.Insert(0, at.name);
            }
            // If the loop ran out at null without meeting root, the part was not under root.
            return at == root ? string.Join("/", names.ToArray()) : null;
        }

        // --- The game's own model, borrowed once. -----------------------------

        // Find a live tumble logic, copy its wings onto a hidden shelf, strip the copy to meshes, and keep
        // it as the model every player's copy is made from.
        private static bool MakeModel()
        {
            // The model is built once. While no live tumble logic exists this returns false, and
            // Hatch tries again on a later pass.
            if (_model != null)
            {
                return true;
            }
            ItemUpgradePlayerTumbleWingsLogic logic = null;
            foreach (var avatar in World.Everyone())
            {
                var found = avatar.upgradeTumbleWingsLogic;
                if (found != null && found.transformWings != null)
                {
                    logic = found;
                    break;
                }
            }
            if (logic == null)
            {
                return false;
            }
            var wings = logic.transformWings;
            // Paths are relative to the wings root, so they also resolve inside every copy made
            // from the model.
            _leftPath = PathTo(wings, logic.transformWingLeft);
            _rightPath = PathTo(wings, logic.transformWingRight);
            _gameBase = logic.originalWingBaseColor;
            _gameRim = logic.originalWingFresnelColor;
            var shelf = new GameObject("AIO Wings Shelf");
            // The inactive shelf keeps the model itself out of sight while its copies are active.
            // DontDestroyOnLoad keeps it across scene loads.
            shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shelf);
            var model = UnityEngine.Object.Instantiate(wings.gameObject, shelf.transform, false);
            model.name = "AIO Wings Model";
            Strip(model);
            // A second pass takes components that could not be destroyed while another component
            // still required them.
            Strip(model);
            model.SetActive(true);
            // The game may have its wings scaled down. The model is reset to 1, so size comes only
            // from _scale.
            model.transform.localScale = Vector3.one;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers and children the game had switched off are turned on in the model, so
                // every copy starts fully visible.
                renderer.enabled = true;
            }
            foreach (var child in model.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.SetActive(true);
            }
            _model = model;
            // If the game's colour was never read, the model keeps whatever colour it was copied
            // with.
            if (_gameBase != Color.clear)
            {
                Paint(model, _gameBase, _gameRim);
            }
            HostPlugin.Journal.LogInfo("[wings] copied the game's wing model: " + model.GetComponentsInChildren<Renderer>(true).Length
                + " parts, left wing " + (_leftPath == null ? "not found" : "'" + _leftPath + "'")
                + ", right wing " + (_rightPath == null ? "not found" : "'" + _rightPath + "'")
                + ", model at " + wings.localPosition + " under '" + (wings.parent == null ? "-" : wings.parent.name) + "'");
            return true;
        }

        // Everything but the visible parts goes: Transforms, Renderers and MeshFilters stay.
        private static void Strip(GameObject root)
        {
            foreach (var c in root.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform || c is Renderer || c is MeshFilter)
                {
                    continue;
                }
                try
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                catch (Exception)
                {
                }
            }
        }

        // --- Copies' appearance, every frame. ---------------------------------

        // Each copy is painted the colour it is meant to be, again whenever its paint did not take.
        private static void Tint(PlayerAvatar who, FlapMotion copy, bool pink)
        {
            string look = pink ? PinkLook : BlueLook;
            Color want = pink ? PinkBase : _gameBase;
            // Shows reports true when it finds nothing to compare, so a copy without a _BaseColor
            // material is not painted again each pass.
            bool misread = want != Color.clear && !Shows(copy.gameObject, want);
            if (copy.Look == look && !misread)
            {
                return;
            }
            // The log line is written only when the colour changes, not when repainting the same
            // colour.
            if (copy.Look != look)
            {
                HostPlugin.Journal.LogInfo("[wings] " + World.Name(who) + ": " + (pink ? "pink" : "blue") + " wings");
            }
            copy.Look = look;
            if (pink)
            {
                Paint(copy.gameObject, PinkBase, PinkRim);
            }
            else if (_gameBase != Color.clear)
            {
                Paint(copy.gameObject, _gameBase, _gameRim);
            }
        }

        // Whether the copy's first painted material shows the wanted colour.
        private static bool Shows(GameObject root, Color want)
        {
            try
            {
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    var material = renderer.sharedMaterial;
                    if (material == null || !material.HasProperty("_BaseColor"))
                    {
                        continue;
                    }
                    Color now = material.GetColor("_BaseColor");
                    // Each channel must be within 0.02 of the wanted value, and alpha is ignored.
                    return Mathf.Abs(now.r - want.r) < 0.02f
                        && Mathf.Abs(now.g - want.g) < 0.02f
                        && Mathf.Abs(now.b - want.b) < 0.02f;
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        private static void Paint(GameObject root, Color body, Color rim)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // renderer.material gives this renderer its own material instance, so painting one
                // copy leaves the model and the other copies alone.
                Material material = renderer.material;
                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", body);
                }
                if (material.HasProperty("_FresnelColor"))
                {
                    material.SetColor("_FresnelColor", rim);
                }
            }
        }

        // Copies whose player no longer wears them are destroyed, and their player's game wings
        // shown again.
        private static void Undress(HashSet<int> keep)
        {
            var gone = new List<int>();
            foreach (var key in Copies.Keys)
            {
                if (!keep.Contains(key))
                {
                    gone.Add(key);
                }
            }
            foreach (var key in gone)
            {
                // The dictionary entry may hold a destroyed copy, so the null test comes before
                // Destroy.
                var copy = Copies[key];
                if (copy != null)
                {
                    UnityEngine.Object.Destroy(copy.gameObject);
                }
                Copies.Remove(key);
                // The player's own game wings are turned back on after their copy goes.
                ShowGameWings(key);
            }
        }

        // The game's wings of that player drawn again, and their remembered parts forgotten.
        private static void ShowGameWings(int avatarKey)
        {
            try
            {
                foreach (var who in World.Everyone())
                {
                    if (who.GetInstanceID() != avatarKey)
                    {
                        continue;
                    }
                    var logic = who.upgradeTumbleWingsLogic;
                    if (logic == null)
                    {
                        continue;
                    }
                    if (logic.transformWings != null)
                    {
                        foreach (var renderer in logic.transformWings.GetComponentsInChildren<Renderer>(true))
                        {
                            if (renderer != null)
                            {
                                renderer.enabled = true;
                            }
                        }
                    }
                    // The renderer cache is dropped, so AfterLogic reads the parts again if a copy
                    // returns.
                    GameParts.Remove(logic.GetInstanceID());
                }
            }
            catch (Exception)
            {
            }
        }

        // --- The game's own logic, every frame. --------------------------------

        // The game's wing sound is silenced while a standing player wears a copy, or while a copy is
        // folding and the game's wings are still active; otherwise the game's loop runs as usual.
        private static bool Hush(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            try
            {
                PlayerAvatar who = __instance.playerAvatar;
                AudioSource sound = __instance.localAudioSource;
                var id = World.Id(who);
                bool mute = false;
                // A tumbling body is never muted: its wings and their sound are the game's while
                // it is down.
                if (who != null && !NoId(id) && !IsDown(who))
                {
                    if (_wearing.Count > 0 && _wearing.ContainsKey(id))
                    {
                        mute = true;
                    }
                    else if (Folding.Count > 0 && Folding.Contains(id))
                    {
                        if (who.upgradeTumbleWingsVisualsActive)
                        {
                            mute = true;
                        }
                        else
                        {
                            // Once the game's visuals are off, the folding id is dropped and its
                            // sound runs as usual again.
                            Folding.Remove(id);
                        }
                    }
                }
                if (!mute)
                {
                    if (sound != null && sound.mute)
                    {
                        sound.mute = false;
                    }
                    // True lets the game's LoopSound run. False skips it.
                    return true;
                }
                if (__instance.soundWingsLoop != null)
                {
                    __instance.soundWingsLoop.Stop();
                }
                if (sound != null)
                {
                    if (!sound.mute)
                    {
                        sound.mute = true;
                    }
                    if (sound.isPlaying)
                    {
                        sound.Stop();
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // On any error, the game's sound runs.
                return true;
            }
        }

        // After the game's logic: the game's wing renderers are kept on, and the copy is shown only while
        // the game's own wings are not out.
        private static void AfterLogic(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            try
            {
                // Nothing is worn, granted or picked, so the game's logic is left untouched.
                if (Copies.Count == 0 && _table.Count == 0 && OwnPicks.Count == 0)
                {
                    return;
                }
                PlayerAvatar who = __instance.playerAvatar;
                if (who == null)
                {
                    return;
                }
                // This runs before the copy check, so tumbling is tracked for listed players who
                // have no copy yet.
                LetGameFly(who);
                if (!Copies.TryGetValue(who.GetInstanceID(), out var copy) || copy == null)
                {
                    return;
                }
                var wings = __instance.transformWings;
                if (wings == null)
                {
                    return;
                }
                var key = __instance.GetInstanceID();
                Renderer[] parts;
                // The cache is filled again when it is empty or its first renderer was destroyed.
                if (!GameParts.TryGetValue(key, out parts) || parts == null || parts.Length == 0 || parts[0] == null)
                {
                    parts = wings.GetComponentsInChildren<Renderer>(true);
                    GameParts[key] = parts;
                }
                // The game's wings count as out only when they are active and their x scale is
                // above 0.5.
                bool on = wings.gameObject.activeInHierarchy && wings.localScale.x > 0.5f;
                foreach (var renderer in parts)
                {
                    if (renderer != null && !renderer.enabled)
                    {
                        renderer.enabled = true;
                    }
                }
                // SetActive is called only on a mismatch, and the copy shows exactly when the
                // game's wings are not out.
                if (copy.gameObject.activeSelf == on)
                {
                    copy.gameObject.SetActive(!on);
                }
            }
            catch (Exception)
            {
            }
        }

        // Host only, on a change of a listed body's tumbling: down resets the game's wing timers, up
        // asks for the next round at once.
        private static void LetGameFly(PlayerAvatar who)
        {
            if (!World.Host || WantedMode(who) == 0)
            {
                return;
            }
            int key = who.GetInstanceID();
            bool down = IsDown(who);
            // A body with no entry reads as standing.
            WasDown.TryGetValue(key, out bool was);
            if (was == down)
            {
                return;
            }
            WasDown[key] = down;
            if (!down)
            {
                // Standing again makes the next Frame run a host round at once.
                _workAt = 0f;
                return;
            }
            who.upgradeTumbleWingsVisualsTimer = 0f;
            who.upgradeTumbleWingsPinkTimer = 0f;
            LogFirst("fly " + key, "[wings] " + World.Name(who) + " tumbles: the game's wings are the game's until they stand again (Tumble Wings flies as usual)");
        }

        // Diagnostics: what the game's tumble logic finds, once per player name.
        private static void Probe(PlayerAvatar who)
        {
            string name = World.Name(who);
            // One probe per player name for the whole session.
            if (!SaidOnce.Add("probe " + name))
            {
                return;
            }
            try
            {
                var logic = who.upgradeTumbleWingsLogic;
                var wings = logic == null ? null : logic.transformWings;
                string seen = wings == null ? "missing" : wings.gameObject.activeInHierarchy ? "visible" : "hidden (under " + (wings.parent == null ? "-" : wings.parent.name) + ")";
                HostPlugin.Journal.LogInfo("[wings] " + name + ": the game's wing logic " + (logic == null ? "was not found" : "is there") + ", its wings " + seen);
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[wings] probe: " + e.Message);
            }
        }

        /// <summary>
        /// SaidOnce is cleared only for "no model", so each key logs at most once.
        /// </summary>
        private static void LogFirst(string key, string text)
        {
            if (SaidOnce.Add(key))
            {
                HostPlugin.Journal.LogInfo(text);
            }
        }

        private static void WarnFirst(string key, string text)
        {
            if (SaidOnce.Add(key))
            {
                HostPlugin.Journal.LogWarning(text);
            }
        }
    }
}
