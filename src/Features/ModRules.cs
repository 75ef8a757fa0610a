/*
 * Watches what guests do with their own mods while this client hosts, and either logs it as
 * allowed or undoes it. The patched game methods only record: position updates read from the
 * network queue teleports in PutBacks, objects instantiated for guests go into MadeByGuests, and
 * hurt events fill LastStrike. Frame, joined to the hub under the same feature name, then acts. It
 * clears all of this whenever readiness changes, removes or logs queued spawns, moves queued
 * teleporters back, and every quarter second samples who is grabbing each player into LastHold.
 * HitBy and HeldBy let other code ask who recently hurt or held a player.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using AllInOneHost.Game;
using AllInOneHost.Net;

namespace AllInOneHost.Features
{
    // Their Mods. What other players do with their own mods (teleporting
    // themselves, spawning objects) is put back or removed on the host unless
    // they are allowed to; who hurt or held whom is remembered for the log.
    internal static class ModRules
    {
        // 20 m is the least that counts as a jump, so a bounce against a wall
        // is never put back; beyond that, 60 m/s is the ceiling.
        const float LeastJump = 20f;
        /// <summary>
        /// Together with LeastJump this gives the allowed distance between two updates. At 0.5 s
        /// apart that is max(20, 30) = 30 m; at 0.1 s apart it is 20 m.
        /// </summary>
        const float Fastest = 60f;

        // Nothing is believed for this long after the level loads.
        const float SettleTime = 5f;

        /// <summary>
        /// Readiness as last seen by Frame; Heard ignores every stream while this is false.
        /// </summary>
        static bool _wasReady;
        /// <summary>
        /// Starts far in the past, so the settle window does not apply until Frame records a
        /// change.
        /// </summary>
        static float _readySince = -100f;

        struct Fix { internal Vector3 At; internal float When; }
        /// <summary>
        /// Last position and time received for each avatar, keyed by PhotonView ViewID.
        /// </summary>
        static readonly Dictionary<int, Fix> LastFix = new Dictionary<int, Fix>();

        struct Strike { internal HurtCollider From; internal PlayerAvatar By; internal string Kind; internal float At; }
        /// <summary>
        /// Latest hurt per victim, keyed by the victim avatar's Unity instance ID.
        /// </summary>
        static readonly Dictionary<int, Strike> LastStrike = new Dictionary<int, Strike>();

        struct Hold { internal PlayerAvatar By; internal float At; }
        /// <summary>
        /// Latest grab per held player, keyed by instance ID and filled only by Frame's sampling.
        /// </summary>
        static readonly Dictionary<int, Hold> LastHold = new Dictionary<int, Hold>();

        struct PutBack { internal PlayerAvatar Who; internal Vector3 To; internal float Metres; }
        /// <summary>
        /// Teleports queued by Jumped and drained by Frame.
        /// </summary>
        static readonly List<PutBack> PutBacks = new List<PutBack>(4);

        struct Made { internal GameObject Thing; internal int Actor; internal string Label; }
        /// <summary>
        /// Guest-created objects queued by Arrived and settled by Frame.
        /// </summary>
        static readonly List<Made> MadeByGuests = new List<Made>(4);

        /// <summary>
        /// Keyed by player id and not cleared by Frame, so the 3 s cooldown in Jumped carries
        /// across level changes.
        /// </summary>
        static readonly Dictionary<string, float> ActedAt = new Dictionary<string, float>();

        /// <summary>
        /// Earliest time Frame samples holds again.
        /// </summary>
        static float _holdLookAt;

        internal static void Attach()
        {
            Hooks.For("Their Mods");
            Hooks.On(typeof(PlayerAvatar), "OnPhotonSerializeView", typeof(ModRules), null, "Heard");
            Hooks.On(typeof(PlayerAvatar), "SpawnRPC", typeof(ModRules), null, "Placed");
            Hooks.On(typeof(HurtCollider), "PlayerHurt", typeof(ModRules), "Struck");
            Hooks.On(typeof(TruckScreenText), "ChatMessageSend", typeof(ModRules), null, "TruckMessage");
            // If the lookup by exact parameter types fails, m stays null; the string still names
            // the target for Hooks.On.
            System.Reflection.MethodBase m = null;
            try
            {
                m = AccessTools.Method(typeof(PhotonNetwork), "NetworkInstantiate",
                    new[] { typeof(ExitGames.Client.Photon.Hashtable), typeof(Player) });
            }
            catch { }
            // Harmony fills Arrived's __result with the created object and __1 with the method's
            // second argument, the Player.
            Hooks.On(m, "PhotonNetwork.NetworkInstantiate", typeof(ModRules), null, "Arrived");

            Hub.Join("Their Mods", Frame);
        }

        #region hooks

        /// <summary>
        /// Only reading streams count, meaning updates received from another client about this
        /// avatar.
        /// </summary>
        static void Heard(PlayerAvatar __instance, PhotonStream stream)
        {
            try
            {
                if (stream == null || !stream.IsReading || __instance == null || !_wasReady || !World.Host) return;
                var pv = __instance.photonView;
                if (pv == null) return;
                float now = Time.unscaledTime;
                Vector3 at = __instance.clientPosition;
                int viewId = pv.ViewID;

                bool had = LastFix.TryGetValue(viewId, out Fix prev);
                // The new fix is stored before any check, so each update is measured only against
                // the one just before it.
                LastFix[viewId] = new Fix { At = at, When = now };

                // First position seen, or the level has only just loaded.
                if (!had || now - _readySince < SettleTime) return;

                // The gap is floored at 0.04 s. Squared lengths are compared, so no square root is
                // taken unless a jump is found.
                float longest = Mathf.Max(LeastJump, Fastest * Mathf.Max(now - prev.When, 0.04f));
                if ((at - prev.At).sqrMagnitude <= longest * longest) return;
                // Only the previous position is tested, since the new one is already back in the
                // truck.
                if (prev.At.y < -90f)
                {
                    // Past the edge of the world. The game's own snap already
                    // took them back to the truck, so the only thing to record
                    // here is who was holding them.
                    var holder = HeldBy(__instance, 12f);
                    if (holder != null && holder != __instance)
                        ActionLog.Add(World.Name(holder) + " threw " + World.Name(__instance) +
                               " off the map (the game put them back in the truck)");
                    return;
                }

                // The previous position is where the player will be put back.
                Jumped(__instance, prev.At, (at - prev.At).magnitude);
            }
            catch { }
        }

        /// <summary>
        /// Skips the local player, dead players, the arena, loading, players the Deeds check
        /// matches, excused players, seated or riding players, and tumbling or carried ones.
        /// </summary>
        static void Jumped(PlayerAvatar p, Vector3 from, float metres)
        {
            if (World.Mine(p) || World.Dead(p) || World.Arena || World.Loading || Deeds.RunsMod(p)) return;
            string steam = World.Id(p);
            if (string.IsNullOrEmpty(steam) || Flags.Excused(steam) || World.Seated(p) || p.clientPhysRiding) return;
            var tm = p.tumble;
            if (tm != null && (tm.isTumbling || CarryOnBack.IsRiding(tm))) return;

            float now = Time.unscaledTime;
            // The time is stored before the rights check, so allowed teleports also start the 3 s
            // window, and a second jump inside it is neither logged nor put back.
            if (ActedAt.TryGetValue(steam, out float was) && now - was < 3f) return;
            ActedAt[steam] = now;

            if (Rights.TheirsMay(steam, Rights.TheirTeleport))
            {
                // Allowed: nothing to put back.
                ActionLog.Add(World.Name(p) + " teleported themselves " + metres.ToString("0") + " m with their own mod (allowed)");
                return;
            }
            // Frame does the actual move.
            PutBacks.Add(new PutBack { Who = p, To = from, Metres = metres });
        }
        #endregion

        #region Position Jumps
        /// <summary>
        /// A spawn placement ordered by the master client, or with no sender, would look like a
        /// jump. The player is excused for 4 s and their last fix dropped, so the next update
        /// starts a fresh baseline.
        /// </summary>
        static void Placed(PlayerAvatar __instance, PhotonMessageInfo _info)
        {
            try
            {
                if (__instance == null || !World.Host) return;
                Player sender = _info.Sender;
                if (sender != null && !sender.IsMasterClient) return;
                Flags.Excuse(__instance, 4f);
                // With no view this removes key 0.
                LastFix.Remove(__instance.photonView != null ? __instance.photonView.ViewID : 0);
            }
            catch { }
        }

        static void Arrived(GameObject __result, Player __1)
        {
            try
            {
                // Only objects created for other guests, and only while this client hosts a loaded
                // level.
                if (__result == null || __1 == null || __1.IsLocal || __1.IsMasterClient || !World.Host) return;
                if (!World.LevelReady || World.Loading) return;
                // Avatars, tumble bodies, death heads and voice objects are the players' own and
                // are skipped.
                if (__result.GetComponent<PlayerAvatar>() != null || __result.GetComponent<PlayerTumble>() != null
                    || __result.GetComponent<PlayerDeathHead>() != null
                    || __result.GetComponentInChildren<Photon.Voice.PUN.PhotonVoiceView>(true) != null) return;
                MadeByGuests.Add(new Made { Thing = __result, Actor = __1.ActorNumber, Label = Tidy(__result.name) });
            }
            catch { }
        }

        /// <summary>
        /// "Crate(Clone)" becomes "Crate". A name beginning with "(Clone)" gives i = 0 and is kept
        /// whole; null or empty gives "something".
        /// </summary>
        static string Tidy(string name)
        {
            if (string.IsNullOrEmpty(name)) return "something";
            int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i > 0 ? name.Substring(0, i) : name).Trim();
        }

        static void Settle(Made m)
        {
            string name;
            // Runs before the null check, so name is filled even if the object is already gone.
            string steam = World.Id(Watchman.AvatarOf(m.Actor, out name));
            if (m.Thing == null) return;
            if (Rights.TheirsMay(steam, Rights.TheirSpawn))
            {
                ActionLog.Add(name + " spawned " + m.Label + " with their own mod (allowed)");
                return;
            }
            var pv = m.Thing.GetComponent<PhotonView>();
            if (pv == null) return;
            // The instantiation id is used when positive, otherwise the ViewID.
            int id = pv.InstantiationId > 0 ? pv.InstantiationId : pv.ViewID;

            // Drop the creator's cached instantiation from the room cache, then
            // have everyone else destroy the object.
            var refuse = new ExitGames.Client.Photon.Hashtable { [(byte)7] = id };
            var refuseTo = new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache, TargetActors = new[] { m.Actor } };
            PhotonNetwork.RaiseEventInternal(202, refuse, refuseTo, SendOptions.SendReliable);

            var dispose = new ExitGames.Client.Photon.Hashtable { [(byte)0] = id };
            PhotonNetwork.RaiseEventInternal(204, dispose,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);

            // true limits this removal to the host, since the others were told by the event above.
            PhotonNetwork.RemoveInstantiatedGO(m.Thing, true);
            ActionLog.Add(name + " spawned " + m.Label + " with their own mod: removed (not allowed)");
            Watchman.Report(steam, name, "mod spawn removed (" + m.Label + ")");
        }
        #endregion

        #region Holding/Killing Players

        /// <summary>
        /// Records hurts with a causing player, or from a death pit, for HitBy.
        /// </summary>
        static void Struck(HurtCollider __instance, PlayerAvatar _player)
        {
            try
            {
                if (__instance == null || _player == null || !World.Host) return;
                if (__instance.playerCausingHurt == null && !__instance.deathPit) return;
                int id = _player.GetInstanceID();
                // Repeated hits from the same collider only refresh the time, keeping the first
                // attacker and kind.
                if (LastStrike.TryGetValue(id, out Strike was) && was.From == __instance)
                {
                    was.At = Time.unscaledTime;
                    LastStrike[id] = was;
                    return;
                }
                LastStrike[id] = new Strike
                {
                    From = __instance,
                    By = __instance.playerCausingHurt,
                    Kind = KindOf(__instance),
                    At = Time.unscaledTime,
                };
            }
            catch { }
        }

        /// <summary>
        /// Checks run in order and the first match wins; anything unmatched, including a causing
        /// player not in a vehicle, is a "thrown object".
        /// </summary>
        static string KindOf(HurtCollider c)
        {
            if (c.deathPit) return "death pit";
            if (c.GetComponentInParent<ItemGunBullet>() != null) return "gun";
            if (c.GetComponentInParent<ParticlePrefabExplosion>() != null) return "explosion";
            if (c.GetComponentInParent<SlowProjectile>() != null) return "staff shot";
            if (c.GetComponentInParent<ItemMelee>() != null) return "melee weapon";
            if (c.playerCausingHurt != null && ItemVehicle.GetVehicleForPlayer(c.playerCausingHurt) != null) return "vehicle";
            return "thrown object";
        }
        /// <summary>
        /// Returns the attacker if the last strike is at most within seconds old, else null with an
        /// empty kind. For a death pit the attacker may be null while kind is set.
        /// </summary>
        internal static PlayerAvatar HitBy(PlayerAvatar victim, float within, out string kind)
        {
            kind = "";
            if (victim == null || !LastStrike.TryGetValue(victim.GetInstanceID(), out Strike s)
                || Time.unscaledTime - s.At > within) return null;
            kind = s.Kind;
            return s.By;
        }

        /// <summary>
        /// Same time window as HitBy, over the holds sampled by Frame.
        /// </summary>
        internal static PlayerAvatar HeldBy(PlayerAvatar victim, float within)
        {
            if (victim == null || !LastHold.TryGetValue(victim.GetInstanceID(), out Hold h)
                || Time.unscaledTime - h.At > within) return null;
            return h.By;
        }

        #endregion

        #region Truck Message

        /// <summary>
        /// Logs a named player's truck screen message while hosting, and nothing more.
        /// </summary>
        static void TruckMessage(string playerName)
        {
            try
            {
                if (World.Host && !string.IsNullOrEmpty(playerName))
                    ActionLog.Add(playerName + " used the truck screen (the truck message that starts the truck)");
            }
            catch { }
        }
        #endregion

        static void Frame()
        {
            bool ready = World.Host && World.LevelReady && !World.Loading;
            // Clearing on both gaining and losing readiness keeps entries from one level out of
            // the next.
            if (ready != _wasReady)
            {
                _wasReady = ready;
                _readySince = Time.unscaledTime;
                LastFix.Clear();
                LastStrike.Clear();
                LastHold.Clear();
                PutBacks.Clear();
                MadeByGuests.Clear();
            }
            if (!ready) return;

            // Object-Creation-Events
            for (int i = 0; i < MadeByGuests.Count; i++)
            {
                // Each spawn has its own try, so one failure only logs a warning; the list is
                // cleared afterwards either way.
                try { Settle(MadeByGuests[i]); }
                catch (Exception e) { HostPlugin.Journal.LogWarning("[their mods] spawn: " + e.Message); }
            }
            MadeByGuests.Clear();

            // Position Jumps
            for (int i = 0; i < PutBacks.Count; i++)
            {
                var b = PutBacks[i];
                // A destroyed avatar compares equal to null and is skipped.
                if (b.Who == null) continue;
                string name = World.Name(b.Who);
                // The current rotation is kept; ok reports whether Moves.Player managed the move.
                bool ok = Moves.Player(b.Who, b.To, b.Who.transform.rotation,
                    "put back after a teleport of their own mod", true);
                ActionLog.Add(name + " teleported " + b.Metres.ToString("0") + " m with their own mod: " +
                       (ok ? "put back (not allowed)" : "not allowed, could not put back"));
                Watchman.Report(World.Id(b.Who), name, "mod teleport put back");
            }
            PutBacks.Clear();

            // Holds
            if (Time.unscaledTime < _holdLookAt) return;
            // Holds are sampled every 0.25 s, not on every call.
            _holdLookAt = Time.unscaledTime + 0.25f;
            var dir = GameDirector.instance;
            var players = dir != null ? dir.PlayerList : null;
            if (players == null) return;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null || p.tumble == null || p.tumble.physGrabObject == null) continue;
                var grabbers = p.tumble.physGrabObject.playerGrabbing;
                if (grabbers == null) continue;
                for (int j = 0; j < grabbers.Count; j++)
                {
                    var g = grabbers[j];
                    // Self-grabs are skipped, and only the first other grabber is recorded for
                    // each player.
                    if (g == null || g.playerAvatar == null || g.playerAvatar == p) continue;
                    LastHold[p.GetInstanceID()] = new Hold { By = g.playerAvatar, At = Time.unscaledTime };
                    break;
                }
            }
        }

    }
}
