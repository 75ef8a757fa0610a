/*
 * Keeps a ban list and a moderation log in memory, mirrored to two tab-separated files in an
 * AllInOneHost folder under the BepInEx config path. Ready loads both files once and is called
 * first by every member except Kick. Ban stores the Steam id through BanId, then kicks with
 * _hushed set, so the Board shows only the ban notice. Sweep runs at most once a second: it drops
 * expired bans and kicks banned players found in the room again, at most once every four seconds
 * per id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AllInOneHost.Features
{
    internal static class Bans
    {
        internal sealed class Entry
        {
            internal string Id = "", Name = "";
            /// <summary>
            /// Until is in Unix seconds; zero or less means the ban never ends. With Until 1000 the
            /// ban is over from second 1000 on.
            /// </summary>
            internal long Until; internal bool Lasting => Until <= 0; internal bool Over => !Lasting && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= Until;
        }

        internal sealed class Event
        {
            /// <summary>
            /// One moderation line; When is in UTC.
            /// </summary>
            internal DateTime When; internal string Kind = "", Name = "", Id = "", By = ""; internal string Extra = "";
        }

        internal static readonly List<Entry> List = new List<Entry>();
        internal static readonly List<Event> Log = new List<Event>();
        /// <summary>
        /// Set before the read, so a read that fails is not tried again.
        /// </summary>
        static bool _read;
        /// <summary>
        /// While true, Kick sends no Board notice; Ban and Sweep set it around their Kick calls.
        /// </summary>
        static bool _hushed;

        static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "AllInOneHost");
        static string ListFile => Path.Combine(Folder, "bans.tsv");
        static string LogFile => Path.Combine(Folder, "moderation.tsv");

        internal static bool Banned(string id)
        {
            Ready();
            // An empty or null id never counts as banned. Expired entries don't match even before
            // Sweep removes them.
            if (string.IsNullOrEmpty(id)) return false;
            foreach (Entry e in List) if (e.Id == id && !e.Over) return true;
            return false;
        }

        internal static void Ready()
        {
            if (_read) return;
            _read = true;
            try
            {
                Directory.CreateDirectory(Folder);
                if (File.Exists(ListFile))
                {
                    List.Clear();
                    foreach (string line in File.ReadAllLines(ListFile))
                    {
                        string[] p = (line ?? "").Split('\t');
                        // A line needs an id and a name. A missing or unreadable third field
                        // leaves until at 0, which means a lasting ban.
                        if (p.Length < 2 || p[0].Trim().Length == 0) continue;
                        long until = 0; if (p.Length > 2) long.TryParse(p[2], out until);
                        Entry e = new Entry { Id = p[0].Trim(), Name = p[1], Until = until };
                        // Expired bans are dropped while reading, but the file keeps them until
                        // the next WriteList.
                        if (!e.Over) List.Add(e);
                    }
                }
                if (File.Exists(LogFile))
                {
                    Log.Clear();
                    foreach (string line in File.ReadAllLines(LogFile))
                    {
                        string[] p = (line ?? "").Split('\t');
                        if (p.Length < 5) continue;
                        // Lines with fewer than five fields or a time that is not a number are
                        // skipped; the sixth field is optional.
                        long unix; if (!long.TryParse(p[0], out unix)) continue;
                        Log.Add(new Event { When = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime, Kind = p[1], Name = p[2], Id = p[3], By = p[4], Extra = p.Length > 5 ? p[5] : "" });
                    }
                    // Only the newest 500 lines are kept in memory: for example, 620 lines lose
                    // the first 120. The file itself is not trimmed here.
                    if (Log.Count > 500) Log.RemoveRange(0, Log.Count - 500);
                }
                HostPlugin.Journal.LogInfo("[bans] " + List.Count + " ban(s) and " + Log.Count + " moderation line(s) read");
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[bans] read: " + e.Message); }
        }

        static void WriteList()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                List<string> lines = new List<string>();
                // The name is cleaned so a tab or line break in it cannot shift the columns Ready
                // splits on.
                foreach (Entry e in List) lines.Add(e.Id + "\t" + Clean(e.Name) + "\t" + e.Until);
                File.WriteAllLines(ListFile, lines.ToArray());
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[bans] write: " + e.Message); }
        }

        /// <summary>
        /// Null becomes empty, and tabs, carriage returns and line feeds become spaces.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        static void Remember(string kind, string name, string id, string extra = "")
        {
            try
            {
                // The log credits the local player's name, or "Host" when there is no local
                // avatar.
                PlayerAvatar me = Game.World.Me; string by = me != null ? Game.World.Name(me) : "Host";
                Log.Add(new Event { When = DateTime.UtcNow, Kind = kind, Name = name, Id = id, By = by, Extra = extra });
                if (Log.Count > 500) Log.RemoveAt(0);
                Directory.CreateDirectory(Folder);
                // The field order matches what Ready parses: Unix time, kind, name, id, by and
                // extra.
                File.AppendAllText(LogFile, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "\t" + kind + "\t" + Clean(name) + "\t" + id + "\t" + Clean(by) + "\t" + Clean(extra) + Environment.NewLine);
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[bans] log: " + e.Message); }
        }

        /// A kick throws the cat off the table. It is allowed to climb up again.
        internal static bool Kick(PlayerAvatar who)
        {
            string name = who != null ? Game.World.Name(who) : "?";
            try
            {
                // The checks run in order, and the first one that fails sets Game.Moves.Why and
                // returns false.
                if (who == null) { Game.Moves.Why = "player missing"; return false; }
                if (!Game.World.Host) { Game.Moves.Why = "only the host can kick"; return false; }
                if (Game.World.Mine(who)) { Game.Moves.Why = "that is you"; return false; }
                if (!PhotonNetwork.InRoom) { Game.Moves.Why = "not in a lobby"; return false; }
                Player gone = Game.World.NetOf(who);
                if (gone == null) { Game.Moves.Why = "player not found"; return false; }
                if (gone.IsMasterClient || gone.IsLocal) { Game.Moves.Why = "that is the host"; return false; }

                byte DropPlayerEvent = 199;
                // The event is sent reliably, only to the kicked player's actor number.
                PhotonNetwork.RaiseEvent(DropPlayerEvent, null, new RaiseEventOptions { TargetActors = new int[] { gone.ActorNumber } }, ExitGames.Client.Photon.SendOptions.SendReliable);
                // A failure to close the connection is ignored, so the kick is still logged and
                // returns true.
                try { PhotonNetwork.CloseConnection(gone); } catch { }
                Remember("Kicked", name, Game.World.Id(who), "");
                HostPlugin.Journal.LogInfo("[bans] kicked " + name);
                if (!_hushed) Board.Moderated(false, 0, name);
                return true;
            }
            catch (Exception e) { Game.Moves.Why = e.Message; HostPlugin.Journal.LogWarning("[bans] kick " + name + ": " + e.Message); return false; }
        }

        /// A ban is a kick that stays. It ties on the Steam id, not on the name.
        internal static bool Ban(PlayerAvatar who, int days)
        {
            Ready();
            try
            {
                // Returns true even if the kick inside fails, because the ban is stored first and
                // Sweep kicks that player again later.
                if (who == null || !Game.World.Host || Game.World.Mine(who)) { Game.Moves.Why = "not possible"; return false; }
                string id = Game.World.Id(who);
                if (string.IsNullOrEmpty(id)) { Game.Moves.Why = "no Steam id yet, try again in a moment"; return false; }
                BanId(id, Game.World.Name(who), days);
                // finally clears _hushed even if Kick throws.
                _hushed = true; try { Kick(who); } finally { _hushed = false; }
                return true;
            }
            catch (Exception e) { Game.Moves.Why = e.Message; HostPlugin.Journal.LogWarning("[bans] ban: " + e.Message); return false; }
        }

        internal static void BanId(string id, string name, int days)
        {
            Ready();
            if (string.IsNullOrEmpty(id)) return;
            // Old entries for the id are removed first, so a new ban replaces the old length
            // instead of adding a second entry.
            List.RemoveAll(e => e.Id == id);
            // With days = 3, until is now plus three days in Unix seconds; zero or fewer days
            // gives 0, a lasting ban.
            long until = days > 0 ? DateTimeOffset.UtcNow.AddDays(days).ToUnixTimeSeconds() : 0;
            List.Add(new Entry { Id = id, Name = string.IsNullOrEmpty(name) ? id : name, Until = until });
            WriteList();
            Remember("Banned", name, id, days <= 0 ? "forever" : days + " day(s)");
            // Sends the Board notice whatever _hushed holds.
            Board.Moderated(true, days, name);
            HostPlugin.Journal.LogInfo("[bans] banned " + name + " (" + id + ") " + (days <= 0 ? "forever" : "for " + days + " day(s)"));
        }

        internal static void Lift(string id)
        {
            Ready();
            // The name is found before removal, so the log line can show it; an unknown id is
            // logged under the id itself.
            Entry was = null; foreach (Entry e in List) if (e.Id == id) { was = e; break; }
            List.RemoveAll(e => e.Id == id);
            WriteList();
            Remember("Unbanned", was != null ? was.Name : id, id, "");
            HostPlugin.Journal.LogInfo("[bans] unbanned " + id);
        }

        /// <summary>
        /// Unlike Lift, this writes no moderation log line.
        /// </summary>
        internal static void LiftAll()
        {
            Ready();
            List.Clear();
            WriteList();
            HostPlugin.Journal.LogInfo("[bans] every ban lifted");
        }

        static float _nextSweep;

        internal static void Sweep()
        {
            Ready();
            try
            {
                // Uses unscaled time, so the once-a-second pace holds whatever the time scale is.
                if (Time.unscaledTime < _nextSweep) return;
                _nextSweep = Time.unscaledTime + 1f;

                // The file is rewritten only when some expired entry was actually removed.
                if (List.RemoveAll(e => e.Over) > 0) WriteList();
                if (List.Count == 0) return;
                if (!Game.World.Host || !PhotonNetwork.InRoom) return;
                foreach (PlayerAvatar p in Game.World.Everyone())
                {
                    if (Game.World.Mine(p)) continue;
                    string id = Game.World.Id(p);
                    if (!Banned(id)) continue;
                    float was;
                    // A player still present within four seconds of being kicked is skipped, so a
                    // kick is not repeated on every sweep.
                    if (KickedAt.TryGetValue(id, out was) && Time.unscaledTime - was < 4f) continue;
                    KickedAt[id] = Time.unscaledTime;
                    HostPlugin.Journal.LogInfo("[bans] " + Game.World.Name(p) + " is banned and came back: kicked again");
                    _hushed = true; try { Kick(p); } finally { _hushed = false; }
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[bans] sweep: " + e.Message); }
        }

        /// <summary>
        /// Maps a Steam id to the unscaled time of its last sweep kick.
        /// </summary>
        static readonly Dictionary<string, float> KickedAt = new Dictionary<string, float>();
    }
}
