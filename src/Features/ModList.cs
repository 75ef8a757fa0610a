using System;
using System.Collections.Generic;
using System.Text;
using AllInOneHost.Game;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AllInOneHost.Features {
    /// <summary>
    /// Who is running which mods in this lobby.
    ///
    /// Our own list is read from the game's list and the loader's list. A player running us can
    /// share that list with the lobby through their player properties, and always hands it to the
    /// host by one event. For players who do not run us, network traffic the game does not define
    /// is recorded and traced back to the mod that handles it where that can be found.
    /// </summary>
    internal static class ModList {
        internal sealed class Mod {
            internal string Name = "";
            internal string Version = "";
            internal string Guid = "";
        }

        /// <summary>What one player's properties say: their mods, and everything else running there.</summary>
        internal sealed class Person {
            internal string Id = "";
            internal string Name = "";
            internal bool Me;
            internal bool RunsUs;
            internal string Version = "";
            internal List<Mod> Mods = new List<Mod>();
            /// <summary>Properties that are not ours and not the game's - another mod, running without us.</summary>
            internal List<string> OtherKeys = new List<string>();
            /// <summary>Properties the game itself writes.</summary>
            internal List<string> GameKeys = new List<string>();
            /// <summary>What they were heard sending that the game does not define - see <see cref="HeardFrom"/>.</summary>
            internal List<string> Heard = new List<string>();
        }

        internal const byte ToBossCode = 151;

        /// <summary>
        /// Properties the game writes itself, so they are not counted as a mod's.
        /// </summary>
        internal static readonly Dictionary<string, string> GameOwn = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "PUNPersistentObjects", "Written by the game on every player while connecting to the Photon server. Not a mod." },
        };

        private static List<Mod> _mine;
        private static string _heardRoom = "";

        /// <summary>Who handed us their list, by actor number - kept by the host.</summary>
        private static readonly Dictionary<int, KeyValuePair<string, List<Mod>>> Handed =
            new Dictionary<int, KeyValuePair<string, List<Mod>>>();

        /// <summary>What each actor was heard sending, with the view it named (-1 for none).</summary>
        private static readonly Dictionary<int, Dictionary<string, int>> Traffic =
            new Dictionary<int, Dictionary<string, int>>();

        /// <summary>Resolved once: viewId/call -> the plugin whose assembly holds that method, "" for the game.</summary>
        private static readonly Dictionary<string, string> Traced = new Dictionary<string, string>();

        private static readonly HashSet<byte> GameCodes = new HashSet<byte> { 124, 123 };
        private static string _bossAddress = "";
        /// <summary>
        /// Both timers start well in the past, so the first call is never held back.
        /// </summary>
        private static float _bossSentAt = -1000f;
        private static string _writtenRoom = "";
        private static string _writtenChoice = "";
        private static bool _listening;
        private static int _partsWritten;
        private static List<Clash> _clashes;
        private static float _clashesAt = -100f;

        /// <summary>
        /// Everyone's mod names, by network id - rebuilt at most every two seconds.
        /// </summary>
        private static readonly Dictionary<string, List<string>> NamesSeen = new Dictionary<string, List<string>>();

        private static readonly List<string> NoNames = new List<string>();
        private static float _namesAt = -100f;

        // ------------------------------------------------------------------
        // What WE are - read once per session, from the game's list and the loader's.
        // ------------------------------------------------------------------

        internal static List<Mod> Mine(bool fresh = false) {
            // Read once and cached; pass fresh to rebuild.
            if (_mine != null && !fresh) return _mine;
            var found = new List<Mod>();
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The game's own list first; the loader's list then adds every plugin it lacks.
            try {
                foreach (ModdedCheck.ModData d in ModdedCheck.GetLoadedMods()) {
                    if (d == null) continue;
                    found.Add(new Mod { Name = d.modName ?? "", Version = d.modVersion ?? "", Guid = d.modGuid ?? "" });
                    // The game's GUIDs, ignoring case, keep the loader from adding the same mod
                    // twice. An entry with no GUID blocks nothing.
                    if (!string.IsNullOrEmpty(d.modGuid)) have.Add(d.modGuid);
                }
            } catch (Exception ex) { HostPlugin.Journal.LogWarning("[mods] game list: " + ex.Message); }

            try {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values) {
                    if (info == null || info.Metadata == null) continue;
                    string guid = info.Metadata.GUID ?? "";
                    // Only the first loader plugin with an empty GUID is kept, since "" joins the
                    // set.
                    if (have.Contains(guid)) continue;
                    have.Add(guid);
                    found.Add(new Mod {
                        Name = string.IsNullOrEmpty(info.Metadata.Name) ? guid : info.Metadata.Name,
                        Version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : "",
                        Guid = guid,
                    });
                }
            } catch (Exception ex) { HostPlugin.Journal.LogWarning("[mods] loader list: " + ex.Message); }
            // Sorted by name, ignoring case.
            found.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            _mine = found;
            return _mine;
        }

        // ------------------------------------------------------------------
        // Encoding - Photon property values must be basic types, so a list goes in as ONE string
        // made of characters that cannot collide with anything a mod is called. A mod's NAME is
        // allowed to contain them, so they are cut out first rather than trusted not to.
        // ------------------------------------------------------------------

        private const char RecordMark = '\u001E';
        private const char FieldMark = '\u001F';

        /// <summary>How many characters go in one property; a longer list is written in parts.</summary>
        private const int PartLength = 200;

        private const string Part = "aio:mods#";
        private const string PartCount = "aio:modsN";
        private const string Version = "aio:ver";
        private const int MostMods = 500;

        private static string Bare(string s) { return (s ?? "").Replace(RecordMark, ' ').Replace(FieldMark, ' '); }

        private static string Pack(List<Mod> mods) {
            var sb = new StringBuilder();
            foreach (Mod m in mods) {
                // The separator goes only between records, so an empty list packs to "" and
                // unpacks to nothing.
                if (sb.Length > 0) sb.Append(RecordMark);
                sb.Append(Bare(m.Name)).Append(FieldMark).Append(Bare(m.Version));
            }
            return sb.ToString();
        }

        private static void Unpack(string text, List<Mod> into, int most) {
            if (string.IsNullOrEmpty(text)) return;
            string[] records = text.Split(RecordMark);
            foreach (string r in records) {
                // Empty records are skipped. A record without a field mark is taken as a name with
                // no version.
                if (r.Length == 0) continue;
                int cut = r.IndexOf(FieldMark);
                into.Add(cut < 0 ? new Mod { Name = r } : new Mod { Name = r.Substring(0, cut), Version = r.Substring(cut + 1) });
                // The count stops at the cap, even if more records follow.
                if (into.Count >= most) return;
            }
        }

        // ------------------------------------------------------------------
        // Hearing - events other players send that the game does not define
        // ------------------------------------------------------------------

        private static void Listen() {
            // Subscribed once for the whole session, not once per room.
            if (_listening) return;
            try {
                PhotonNetwork.NetworkingClient.EventReceived += Arrived;
                _listening = true;
            } catch (Exception ex) { HostPlugin.Journal.LogWarning("[mods] listen: " + ex.Message); }
        }

        private static void Arrived(ExitGames.Client.Photon.EventData data) {
            try {
                if (data == null) return;
                int sender = data.Sender;
                if (sender <= 0) return;                                                // -1 is the server: a ping or a room message
                // Our own events are not counted.
                if (PhotonNetwork.LocalPlayer != null && sender == PhotonNetwork.LocalPlayer.ActorNumber) return;
                // A room is a session, so what was heard in the last one must not be read about
                // this one: room numbers get handed out again, and the player behind a number in a
                // new room is not the player whose traffic it was.
                string inRoom = Net.Wire.RoomName;
                if (inRoom != _heardRoom) { _heardRoom = inRoom; Traffic.Clear(); }

                // This check must come before the unknown-code branch below. The code is under
                // 200, so otherwise the handed list would be recorded as a mod's own message.
                if (data.Code == ToBossCode) { TakeHanded(sender, data.CustomData); return; }

                // Code 200 is a network call by name, traced later to whatever handles it; any
                // other code the game does not use is a mod's own message.
                if (data.Code == 200 && data.CustomData is ExitGames.Client.Photon.Hashtable h) {
                    // In PUN's call event, key 0 holds the view id and key 3 the method name. A
                    // call sent by its shortcut index carries no name here and is not recorded.
                    string what = h[(byte)3] as string;
                    if (!string.IsNullOrEmpty(what)) { object ph = h[(byte)0]; Hear(sender, "call:" + what, ph is int ? (int)ph : -1); }
                } else if (data.Code < 200 && !GameCodes.Contains(data.Code)) {
                    Hear(sender, "code:" + data.Code, -1);
                }
            } catch { }
        }

        /// <summary>The host keeps the list a player handed over.</summary>
        private static void TakeHanded(int from, object content) {
            // Only the host keeps handed lists. A payload that is not an array of at least two
            // items is dropped.
            if (!World.Host) return;
            if (!(content is object[] p) || p.Length < 2) return;
            var mods = new List<Mod>();
            Unpack(p[1] as string, mods, MostMods);
            // Each hand-over replaces the last one from that actor. The map is cleared only when
            // we leave a room.
            Handed[from] = new KeyValuePair<string, List<Mod>>(p[0] as string ?? "", mods);
        }

        private static void Hear(int actor, string what, int view) {
            if (!Traffic.TryGetValue(actor, out var seen)) { seen = new Dictionary<string, int>(); Traffic[actor] = seen; }
            if (seen.Count >= 200 || seen.ContainsKey(what)) return;   // a mod cannot make us remember without end, and keep the first time we saw it
            seen[what] = view;

            try {
                // An actor not yet in the room's player list is named by number.
                Photon.Realtime.Player p = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
                string name = p != null ? p.NickName : "actor " + actor;
                // "call:" and "code:" are both five characters, so Substring(5) strips either
                // prefix.
                bool by_name = what.StartsWith("call:", StringComparison.Ordinal);
                HostPlugin.Journal.LogInfo("[mods] " + name + " sent "
                    + (by_name ? "a network call the game does not have: " + what.Substring(5)
                               : "a network message with code " + what.Substring(5) + ", which the game does not use"));
            } catch { }
        }

        /// <summary>
        /// What came in from one actor, named by the mod it belongs to where that can be found.
        /// </summary>
        internal static List<string> HeardFrom(int actor) {
            var from = new List<string>();
            if (!Traffic.TryGetValue(actor, out var seen)) return from;
            // The loop walks a copy of the entries rather than the live map.
            foreach (var x in new List<KeyValuePair<string, int>>(seen)) {
                string owner = x.Key.StartsWith("call:", StringComparison.Ordinal) ? Trace(x.Key.Substring(5), x.Value) : "unknown mod (network message " + x.Key.Substring(5) + ")";
                if (owner != null && !from.Contains(owner)) from.Add(owner);
            }
            from.Sort(StringComparer.OrdinalIgnoreCase);
            return from;
        }

        /// <summary>
        /// What a call would RUN, found by looking rather than asking: the first component on the
        /// named view that has a method of that name is what the call lands in, and its assembly
        /// names the mod. null means the game's own code. Nothing is cached while the view cannot
        /// be found, because it may simply not exist yet.
        /// </summary>
        private static string Trace(string call, int viewId) {
            string key = viewId + "/" + call;
            // "" in the cache stands for the game's own code, which callers receive as null.
            if (Traced.TryGetValue(key, out string done)) return done == "" ? null : done;

            // An empty answer is the game's own code.
            string mod = "unknown mod (network call " + call + ")";
            bool answered = false;
            try {
                PhotonView view = viewId > 0 ? PhotonView.Find(viewId) : null;
                if (view != null) {
                    answered = true;
                    foreach (MonoBehaviour b in view.GetComponents<MonoBehaviour>()) {
                        if (b == null) continue;
                        Type t = b.GetType();
                        // An overloaded method name makes GetMethod throw. The catch then leaves
                        // the unknown-mod text, and it is cached because the view was found.
                        if (t.GetMethod(call, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                                | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static) != null) {
                            System.Reflection.Assembly asm = t.Assembly;
                            // A method in the game's assembly or in PUN's own assembly counts as
                            // the game's, stored as "".
                            if (asm == typeof(PlayerAvatar).Assembly || asm == typeof(PhotonView).Assembly) { mod = ""; break; }
                            // With no loaded plugin built from this assembly, the assembly's own
                            // name is shown.
                            mod = PluginIn(asm) ?? asm.GetName().Name;
                            break;
                        }
                    }
                }
            } catch { }
            if (answered) Traced[key] = mod;     // a view that has gone says nothing - ask again

            return mod != "" ? mod : null;
        }

        private static string PluginIn(System.Reflection.Assembly asm) {
            try {
                foreach (PluginInfo info in Chainloader.PluginInfos.Values) {
                    // The first plugin whose instance comes from this assembly names it.
                    if (info == null || info.Instance == null || info.Instance.GetType().Assembly != asm) continue;
                    return info.Metadata != null ? info.Metadata.Name : null;
                }
            } catch { }
            return null;
        }

        // ------------------------------------------------------------------
        // The host gets our list by one event to them alone, whether or not it is shared with
        // the lobby.
        // ------------------------------------------------------------------

        private static void HandToBoss() {
            try {
                if (!Net.Wire.InRoom || PhotonNetwork.IsMasterClient) return;
                Photon.Realtime.Player boss = Net.Wire.Boss;
                if (boss == null) return;
                // Sent once per host and room, and again after a minute at the most.
                string address = Net.Wire.RoomName + "#" + boss.ActorNumber;
                // The address is room name plus host actor, e.g. "Lobby#1". A new room or a new
                // host sends at once; the same one is resent at most every 60 seconds.
                if (address == _bossAddress && Time.unscaledTime - _bossSentAt < 60f) return;
                bool fresh = address != _bossAddress;
                var to = new RaiseEventOptions { TargetActors = new int[] { boss.ActorNumber } };
                // The payload is {version, packed list}; TakeHanded reads them back as p[0] and
                // p[1]. It is sent reliably to the host's actor only.
                PhotonNetwork.RaiseEvent(ToBossCode, new object[] { "1.0.0", Pack(Mine()) }, to, ExitGames.Client.Photon.SendOptions.SendReliable);
                _bossAddress = address;
                _bossSentAt = Time.unscaledTime;
                if (fresh)
                    HostPlugin.Journal.LogInfo("[mods] handed my list of " + Mine().Count + " mods to the host alone");
            } catch (Exception ex) { HostPlugin.Journal.LogWarning("[mods] to host: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // Putting it on the table - once a lobby, in our player properties
        // ------------------------------------------------------------------

        internal static void Keep() {
            try {
                Listen();
                // Leaving a room forgets what was written and handed, so the next room gets a
                // fresh write and hand-over.
                if (!Net.Wire.InRoom) { _writtenRoom = ""; _bossAddress = ""; Handed.Clear(); return; }
                HandToBoss();
                bool share = Opt.Team.ShareMods.Value;
                string choice = share ? "shared" : "kept";
                string inRoom = Net.Wire.RoomName;
                // Properties are written only when the room or the share choice changes.
                if (inRoom == _writtenRoom && choice == _writtenChoice) return;

                // A list too long for one property is written in parts the reader stitches back
                // (see ReadBag); parts left over from a longer list are cleared.
                var props = new ExitGames.Client.Photon.Hashtable();
                int parts = 0;
                if (share) {
                    string packed = Pack(Mine());
                    // Worked example: a packed list of 450 characters becomes "aio:mods#0" and
                    // "aio:mods#1" of 200 each plus "aio:mods#2" of 50, with PartCount 3.
                    for (int cut = 0; cut < packed.Length; cut += PartLength) {
                        props[Part + parts] = packed.Substring(cut, Math.Min(PartLength, packed.Length - cut));
                        parts++;
                    }
                    props[PartCount] = parts;
                } else props[PartCount] = null;
                // Parts beyond this write are nulled, which removes them from Photon properties.
                // With 5 parts before and 2 now, parts 2 to 4 are cleared. When not sharing, parts
                // is 0, so every earlier part goes.
                for (int i = parts; i < _partsWritten; i++) props[Part + i] = null;
                // On failure nothing below is recorded, so the next Keep tries the whole write
                // again.
                if (!Net.Wire.Put(props)) return;
                _partsWritten = parts;
                _writtenRoom = inRoom;
                _writtenChoice = choice;
                // This call's HandToBoss ran before the write, so clearing the address makes the
                // next Keep resend at once instead of waiting out the minute.
                _bossAddress = "";                      // hand it to the host again
                HostPlugin.Journal.LogInfo(share
                    ? "[mods] my list of " + Mine().Count + " mods is shared with the lobby"
                    : "[mods] my mod list stays private (the host still gets it)");
            } catch (Exception ex) { HostPlugin.Journal.LogWarning("[mods] keep: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // Reading - everyone in the room, running ours or not
        // ------------------------------------------------------------------

        internal static List<Person> Everyone() {
            var list = new List<Person>();
            foreach (PlayerAvatar p in World.Everyone()) {
                var who = new Person { Name = World.Name(p), Id = World.Id(p) ?? "", Me = World.Mine(p) };
                try {
                    Photon.Realtime.Player sp = World.NetOf(p);
                    ExitGames.Client.Photon.Hashtable bag = Net.Wire.Bag(sp);
                    if (bag != null) ReadBag(bag, who);
                    // This is used only when the properties gave no mods, as for a player who
                    // keeps their list private. RunsUs may already be true from their version key.
                    if (World.Host && sp != null && who.Mods.Count == 0 && Handed.TryGetValue(sp.ActorNumber, out var h)) {
                        // A player who keeps their list private still hands it to the host.
                        who.RunsUs = true;
                        // The version is the one sent in the handed event; "1.0.0" is what
                        // HandToBoss sends.
                        who.Version = h.Key;
                        who.Mods = new List<Mod>(h.Value);
                    }
                    // For a player not running ours, what they were heard sending. An actor not
                    // yet in the player list is null and has nothing to look up.
                    if (!who.RunsUs && !who.Me && sp != null) who.Heard = HeardFrom(sp.ActorNumber);
                } catch (Exception ex) { HostPlugin.Journal.LogWarning("[mods] read " + who.Name + ": " + ex.Message); }
                // Our own row always shows our own list, whether or not it was shared.
                if (who.Me && who.Mods.Count == 0) {
                    who.RunsUs = true;
                    who.Version = "1.0.0";
                    who.Mods = new List<Mod>(Mine());
                }
                list.Add(who);
            }
            return list;
        }

        private static void ReadBag(ExitGames.Client.Photon.Hashtable bag, Person into) {
            // The parts may arrive in any order; they are glued back in index order, which is
            // the order they were cut in.
            var glued = new SortedDictionary<int, string>();
            foreach (object raw in bag.Keys) {
                if (!(raw is string key)) continue;
                if (key.StartsWith(Part, StringComparison.Ordinal)) {
                    // Only keys of the form "aio:mods#N" are parts. PartCount ("aio:modsN") lacks
                    // the '#' and falls through to the "aio:" skip. Sorting by the parsed number
                    // puts part 10 after 9, where a text sort would put it after 1.
                    if (bag[key] is string piece && int.TryParse(key.Substring(Part.Length), out int at)) glued[at] = piece;
                    continue;
                }
                if (key == Version) { into.RunsUs = true; into.Version = bag[key] != null ? bag[key].ToString() : ""; continue; }
                // Our other keys, such as PartCount, are neither a mod's nor the game's.
                if (key.StartsWith("aio:", StringComparison.Ordinal)) continue;
                if (GameOwn.ContainsKey(key)) into.GameKeys.Add(key); else into.OtherKeys.Add(key);
            }
            var whole = new StringBuilder();
            foreach (string piece in glued.Values) whole.Append(piece);
            Unpack(whole.ToString(), into.Mods, MostMods);
            into.OtherKeys.Sort(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Every name we have for them - what they sent, and what they were heard sending.</summary>
        internal static List<string> AllNames(Person who) {
            var names = new List<string>();
            if (who == null) return names;
            foreach (Mod m in who.Mods) if (!string.IsNullOrEmpty(m.Name)) names.Add(m.Name);
            names.AddRange(who.OtherKeys);
            foreach (string h in who.Heard) if (!names.Contains(h)) names.Add(h);
            return names;
        }

        // ------------------------------------------------------------------
        // Mods that patch the same game methods as ours.
        // ------------------------------------------------------------------

        internal sealed class Clash {
            internal string Mod = "";                  // what the LOADER calls it
            internal List<string> Methods = new List<string>();
            internal int Risk;
            /// <summary>Which of OUR areas it is entangled with, among those switched on.</summary>
            internal List<string> Ours = new List<string>();
            internal string Reason => "Both mods change " + Methods.Count + " game method" + (Methods.Count == 1 ? "" : "s") + ".";
        }

        /// <summary>Every other mod that patches at least two of the methods we patch - recomputed at most every 5 seconds, because it walks Harmony's whole table.</summary>
        internal static List<Clash> Clashes() {
            // Five seconds, because each rebuild walks Harmony's whole patch table.
            if (_clashes != null && Time.unscaledTime - _clashesAt < 5f) return _clashes;
            var by_mod = new Dictionary<string, List<string>>();
            var list = new List<Clash>();
            try {
                foreach (System.Reflection.MethodBase method in Harmony.GetAllPatchedMethods()) {
                    Patches info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    // A set, so a mod with several patch kinds on one method counts it once.
                    var seen = new HashSet<string>();
                    foreach (Patch p in info.Prefixes) seen.Add(p.owner);
                    foreach (Patch p in info.Postfixes) seen.Add(p.owner);
                    foreach (Patch p in info.Transpilers) seen.Add(p.owner);
                    foreach (Patch p in info.Finalizers) seen.Add(p.owner);
                    // Only methods we patch count. Our own owner is taken out so we never clash
                    // with ourselves.
                    if (!seen.Remove("AllInOneHost")) continue;
                    string what = Hooks.Key(method);
                    foreach (string mod in seen) {
                        if (string.IsNullOrEmpty(mod)) continue;
                        if (!by_mod.TryGetValue(mod, out var names)) { names = new List<string>(); by_mod[mod] = names; }
                        names.Add(what);
                    }
                }
                foreach (var kv in by_mod) {
                    if (kv.Value.Count < 2) continue;     // one method alongside us is just a mod we share a door with
                    var areas = new List<string>();
                    bool unowned = false;
                    foreach (string m in kv.Value) {
                        // A method with no recorded area of ours keeps the clash listed even when
                        // every known area is off.
                        if (!Hooks.Owners.TryGetValue(m, out string area) || string.IsNullOrEmpty(area)) unowned = true;
                        else if (!areas.Contains(area)) areas.Add(area);
                    }
                    List<string> live = areas.FindAll(AreaOn);
                    // Worked example: methods in area "A" only, with A switched off, give no
                    // clash. Add one unowned method and it stays.
                    if (!unowned && areas.Count > 0 && live.Count == 0) continue;   // every area of ours involved is switched off
                    // Two shared methods are medium risk; three or more are high.
                    list.Add(new Clash { Mod = Readable(kv.Key), Methods = new List<string>(kv.Value), Risk = kv.Value.Count >= 3 ? Risk_high : Risk_medium, Ours = live });
                }
                // Higher risk first, then by name ignoring case.
                list.Sort((a, b) => b.Risk != a.Risk ? b.Risk.CompareTo(a.Risk) : string.Compare(a.Mod, b.Mod, StringComparison.OrdinalIgnoreCase));
            } catch (Exception ex) {
                HostPlugin.Journal.LogWarning("[mods] clash list: " + ex.Message);
                // A failure keeps the last good list. With none yet, whatever was gathered is
                // cached for five seconds.
                if (_clashes != null) return _clashes;
            }
            _clashes = list;
            _clashesAt = Time.unscaledTime;
            return _clashes;
        }

        /// <summary>The mod names seen for one player, other than ours. Cached for two seconds, because it walks every player's properties.</summary>
        internal static List<string> OthersOf(PlayerAvatar p) {
            string id = World.Id(p);
            if (string.IsNullOrEmpty(id)) return NoNames;
            // _namesAt starts at -100, so the first call always builds the map (0 - (-100) = 100 >
            // 2).
            if (Time.unscaledTime - _namesAt > 2f) {
                _namesAt = Time.unscaledTime;
                NamesSeen.Clear();
                foreach (Person who in Everyone()) {
                    if (string.IsNullOrEmpty(who.Id)) continue;
                    var names = AllNames(who);
                    // Our own mod is never one of the others.
                    names.RemoveAll(n => n.Equals("All In One Host", StringComparison.OrdinalIgnoreCase) || n.Equals("AllInOneHost", StringComparison.OrdinalIgnoreCase));
                    NamesSeen[who.Id] = names;
                }
            }
            // NoNames is shared by every caller and must not be changed.
            return NamesSeen.TryGetValue(id, out List<string> seen) ? seen : NoNames;
        }

        internal static string RiskName(int risk) { return risk == Risk_high ? "High risk" : risk == Risk_medium ? "Medium risk" : risk == Risk_minor ? "Low risk" : "No risk"; }

        /// <summary>
        /// The human name for a patcher's GUID - what the loader calls it, which is the only thing
        /// the player will recognise. Failing that, the text after the GUID's last dot, tidied.
        /// </summary>
        internal static string Readable(string owner) {
            try {
                if (owner != null && Chainloader.PluginInfos.TryGetValue(owner, out PluginInfo info) && info != null && info.Metadata != null && !string.IsNullOrEmpty(info.Metadata.Name))
                    return info.Metadata.Name;
                // Case-insensitive too: a Harmony owner need not match the GUID's case.
                foreach (var kv in Chainloader.PluginInfos)
                    if (string.Equals(kv.Key, owner, StringComparison.OrdinalIgnoreCase) && kv.Value != null && kv.Value.Metadata != null && !string.IsNullOrEmpty(kv.Value.Metadata.Name))
                        return kv.Value.Metadata.Name;
            } catch { }
            string s = owner ?? "";
            // Worked example: "com.someone.fast_revive" gives "Fast revive". A trailing dot leaves
            // the text whole, and an empty result falls back to the owner as given.
            int cut = s.LastIndexOf('.');
            if (cut >= 0 && cut + 1 < s.Length) s = s.Substring(cut + 1);
            s = s.Replace('_', ' ').Trim();
            return s.Length == 0 ? (owner ?? "") : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>False only when the area has a toggle and that toggle is off - so turning a feature off takes its clash off the list (nothing of ours is firing there any more), and a question we cannot answer leaves the clash standing.</summary>
        private static bool AreaOn(string area) {
            if (string.IsNullOrEmpty(area) || !Hooks.Live.TryGetValue(area, out Func<bool> live)) return true;
            try { return live(); } catch { return true; }
        }

        /// <summary>Three or more methods shared with another mod.</summary>
        internal const int Risk_high = 3;

        /// <summary>Two methods shared with another mod.</summary>
        private const int Risk_medium = 2;

        internal const int Risk_minor = 1;

        internal static void InstallGate() {
            Hooks.For("Their Mods");
            // The game's network calls the gate sits on.
            foreach (string name in new[] { "PlayerDeathRPC", "ReviveRPC", "FinalHealRPC" })
                Hooks.On(typeof(PlayerAvatar), name, typeof(ModList), "Gate");
        }

        private static readonly Dictionary<string, float> GateSaidAt = new Dictionary<string, float>();

        private const float GateWindow = 2f;

        /// <summary>
        /// Whether something may be said about this player's call now - at most once per
        /// <see cref="GateWindow"/> seconds for each player and call.
        /// </summary>
        private static bool MaySay(string id, string call) {
            string key = id + "/" + call;
            // Said at most once per 2 seconds for each player and call.
            if (GateSaidAt.TryGetValue(key, out float at) && Time.unscaledTime - at < GateWindow) return false;
            // Past 200 keys the whole map is dropped to bound its size, so a dropped key may speak
            // again early.
            if (GateSaidAt.Count > 200) GateSaidAt.Clear();
            GateSaidAt[key] = Time.unscaledTime;
            return true;
        }

        /// <summary>
        /// On the host, before the game's death, revive and heal calls: its own calls and the
        /// master's pass, and so does a guest's word that they died themselves. A guest's revive
        /// or heal passes only when the host allowed them to revive with their own mods, and
        /// never for a player who is alive; a guest's call on anyone else's death never does.
        /// What is stopped is told once per <see cref="GateWindow"/>.
        /// </summary>
        private static bool Gate(PlayerAvatar __instance, PhotonMessageInfo _info, System.Reflection.MethodBase __originalMethod) {
            try {
                Player sender = _info.Sender;
                if (!World.Host || __instance == null || sender == null || sender.IsLocal || sender.IsMasterClient) return true;
                string call = __originalMethod != null ? __originalMethod.Name : "call";
                Player owner = World.NetOf(__instance);
                bool self = owner != null && owner.ActorNumber == sender.ActorNumber;
                bool death = call == "PlayerDeathRPC";
                if (death && self) return true;
                string name;
                string id = World.Id(Watchman.AvatarOf(sender.ActorNumber, out name));
                // A revive for a player who is alive is never let through.
                bool living = call == "ReviveRPC" && !World.Dead(__instance) && Opt.Room.LivingReviveGuard.Value;
                if (!death && !living && Net.Rights.TheirsMay(id, Net.Rights.TheirRevive)) return true;
                if (MaySay(id ?? "#" + sender.ActorNumber, call)) {
                    string what = call + " on " + (self ? "themselves" : World.Name(__instance));
                    ActionLog.Add(name + " sent " + what + " with their own mod: blocked (not allowed)");
                    Watchman.Report(id, name, "mod call blocked (" + what + ")");
                }
                return false;
            } catch { return true; }
        }
    }
}
