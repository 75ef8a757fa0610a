using System;
using System.Collections.Generic;
using AllInOneHost.Game;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Features
{
    /// <summary>
    /// The host's watch over the lobby. It keeps the last floor each player stood on and puts a
    /// player who falls out of the level back there; it is told which moves and kills were the
    /// host's own, so those are never taken for anything else; and it keeps what the guards
    /// report about other players - a kick or a host change that was not the host's, a mod's
    /// spawn or teleport - as offences, one line per player and kind with a count, until the
    /// host clears them.
    /// </summary>
    internal static class Watchman
    {
        /// <summary>One kind of offence by one player, and how often it came.</summary>
        internal sealed class Offence
        {
            internal string Id = "";
            internal string Name = "";
            internal string What = "";
            internal int Times = 1;
        }

        internal static readonly List<Offence> Offences = new List<Offence>();
        /// <summary>Beyond 60 lines the oldest go first.</summary>
        private const int Most = 60;

        // The event code a kick is sent with (see Bans.Kick); only the host sends it.
        private const byte KickCode = 199;
        // Seconds after a move of the host's in which a player is left alone.
        private const float MoveGrace = 3f;
        // Seconds a kill of the host's stays known as the host's.
        private const float KillMemory = 10f;
        // Metres below the last floor, with nothing under him, that make a player fallen out.
        private const float FallDepth = 20f;

        // By player id: the last floor stood on, when the host last moved him, when the host
        // last killed him.
        private static readonly Dictionary<string, Vector3> Floors = new Dictionary<string, Vector3>();
        private static readonly Dictionary<string, float> MovedAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> KilledAt = new Dictionary<string, float>();

        private static bool _listening;
        private static bool _wasHost;
        private static string _room = "";
        private static float _lookAt;

        internal static void Attach()
        {
            Listen();
        }

        // Subscribed once for the whole session, as ModList does; tried again each frame until
        // the network is there.
        private static void Listen()
        {
            if (_listening) return;
            try
            {
                PhotonNetwork.NetworkingClient.EventReceived += Heard;
                _listening = true;
            }
            catch (Exception) { }
        }

        /// <summary>A move the host made of this player, so it is not taken for a fall.</summary>
        internal static void Note(PlayerAvatar who, string what)
        {
            string id = World.Id(who);
            if (string.IsNullOrEmpty(id)) return;
            MovedAt[id] = Time.unscaledTime;
            // The floor he was put on is learned again once he stands there.
            Floors.Remove(id);
        }

        /// <summary>Called just before the host kills this player himself.</summary>
        internal static void MarkOurKill(PlayerAvatar who)
        {
            string id = World.Id(who);
            if (!string.IsNullOrEmpty(id)) KilledAt[id] = Time.unscaledTime;
        }

        /// <summary>
        /// The last floor this player stood on. False when none is known, or when the host killed
        /// him himself a moment ago: that death was no fall, and he stays where he is.
        /// </summary>
        internal static bool LastSafeFloor(string id, out Vector3 floor)
        {
            floor = Vector3.zero;
            if (string.IsNullOrEmpty(id)) return false;
            if (KilledAt.TryGetValue(id, out float killed) && Time.unscaledTime - killed < KillMemory) return false;
            return Floors.TryGetValue(id, out floor);
        }

        /// <summary>The player behind a network actor, with a name even when he has no body here.</summary>
        internal static PlayerAvatar AvatarOf(int actor, out string name)
        {
            PlayerAvatar body = World.ByActor(actor);
            if (body != null) { name = World.Name(body); return body; }
            Photon.Realtime.Player net = null;
            try { net = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null; }
            catch (Exception) { }
            name = net != null && !string.IsNullOrEmpty(net.NickName) ? net.NickName : "actor " + actor;
            return null;
        }

        /// <summary>Writes down an offence. The same kind again from the same player only counts up.</summary>
        internal static void Report(string id, string name, string what)
        {
            string key = string.IsNullOrEmpty(id) ? name ?? "" : id;
            foreach (Offence o in Offences)
            {
                if (o.Id != key || o.What != what) continue;
                o.Times++;
                o.Name = name ?? o.Name;
                return;
            }
            Offences.Add(new Offence { Id = key, Name = name ?? "?", What = what ?? "" });
            while (Offences.Count > Most) Offences.RemoveAt(0);
            HostPlugin.Journal.LogInfo("[watch] " + name + ": " + what);
        }

        internal static bool Offended(PlayerAvatar who)
        {
            string id = World.Id(who);
            if (string.IsNullOrEmpty(id)) return false;
            foreach (Offence o in Offences) if (o.Id == id) return true;
            return false;
        }

        /// <summary>Every offence of this player, for the line in his header.</summary>
        internal static string Why(PlayerAvatar who)
        {
            string id = World.Id(who);
            var said = new List<string>();
            foreach (Offence o in Offences)
                if (o.Id == id) said.Add(o.What + (o.Times > 1 ? " ×" + o.Times : ""));
            return string.Join(", ", said.ToArray());
        }

        internal static void Forgive()
        {
            Offences.Clear();
            HostPlugin.Journal.LogInfo("[watch] offences cleared");
        }

        internal static void Frame()
        {
            Listen();
            bool host = World.Host, inRoom = Net.Wire.InRoom;
            string room = inRoom ? Net.Wire.RoomName : "";
            // The host left in the same room means another player took it.
            if (_wasHost && inRoom && !host && room == _room && Opt.Room.HostStealGuard.Value)
            {
                Photon.Realtime.Player boss = Net.Wire.Boss;
                if (boss != null && !boss.IsLocal)
                {
                    string name;
                    PlayerAvatar thief = AvatarOf(boss.ActorNumber, out name);
                    Report(World.Id(thief), name, "took the host");
                }
            }
            _wasHost = host && inRoom;
            _room = room;

            if (!host || !World.LevelReady || World.Loading)
            {
                Floors.Clear();
                return;
            }
            // Four looks a second are enough to know where everyone stands.
            float now = Time.unscaledTime;
            if (now < _lookAt) return;
            _lookAt = now + 0.25f;
            foreach (PlayerAvatar p in World.Everyone())
            {
                try { Look(p, now); }
                catch (Exception) { }
            }
        }

        // Learns the floor a player stands on, or puts him back on it when he has fallen out.
        private static void Look(PlayerAvatar p, float now)
        {
            string id = World.Id(p);
            if (string.IsNullOrEmpty(id) || World.Dead(p) || World.Seated(p)) return;
            if (MovedAt.TryGetValue(id, out float moved) && now - moved < MoveGrace) return;
            var tumble = p.tumble;
            // On somebody's back or rolling about is no floor of his own.
            if (tumble != null && (tumble.isTumbling || CarryOnBack.IsRiding(tumble))) return;
            // Flying or in noclip by this plug-in's own power is no fall.
            if (World.Mine(p) && Powers.Flying) return;
            Vector3 here = p.transform.position;
            if (Physics.Raycast(here + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                Floors[id] = hit.point + Vector3.up * 0.25f;
                return;
            }
            if (!Opt.Room.FallRescue.Value || !Floors.TryGetValue(id, out Vector3 floor)) return;
            // Well below the last floor with nothing at all beneath him: out of the level.
            if (here.y > floor.y - FallDepth || Physics.Raycast(here, Vector3.down, 500f, ~0, QueryTriggerInteraction.Ignore)) return;
            bool back = Moves.Player(p, floor, p.transform.rotation, "fell out of the level", true);
            ActionLog.Add(World.Name(p) + " fell out of the level: " + (back ? "put back on the last floor they stood on" : "could not be put back"));
        }

        // A kick that did not come from the host.
        private static void Heard(ExitGames.Client.Photon.EventData data)
        {
            try
            {
                if (data == null || data.Code != KickCode || !Opt.Room.FakeKickGuard.Value) return;
                Photon.Realtime.Player from = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(data.Sender) : null;
                if (from == null || from.IsMasterClient || from.IsLocal) return;
                string name;
                PlayerAvatar sender = AvatarOf(data.Sender, out name);
                Report(World.Id(sender), name, "sent a kick (only the host may)");
            }
            catch (Exception) { }
        }
    }
}
