/*
 * Patches the host's end-of-level and next-level ready checks so that one slow player does not
 * hold up the others. A prefix on RunManager.RestartScene marks lagging avatars as done with their
 * outro and records the actor numbers of those still loading in PassedOver. A postfix on
 * LevelGenerator.PlayersReadyCheck reads that record to turn a failing check into a pass. Both use
 * unscaled time and do nothing unless this client is the master client. Every exception is
 * swallowed, so the game's own flow continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AllInOneHost.Guards
{
    // At the end of a level the host does not wait for a player whose game
    // is still loading, nor for anyone longer than the patience allows. A
    // player passed over this way is not waited for by the next level's
    // ready check for the following five minutes either.
    internal static class LevelExit
    {
        /// <summary>
        /// Seconds to wait at either stage before going on without a player.
        /// </summary>
        private const float Patience = 60f;
        /// <summary>
        /// Seconds for which a passed-over actor is excused at the next ready check.
        /// </summary>
        private const float Remembered = 300f;
        /// <summary>
        /// Time of the last ready-check log line. Lines are at least 5 s apart.
        /// </summary>
        private static float _readyNoteAt;
        /// <summary>
        /// Start of the current level exit. -1 means no exit is under way.
        /// </summary>
        private static float _exitSince = -1f;
        /// <summary>
        /// Actor number mapped to the time that player was passed over while still loading.
        /// </summary>
        private static readonly Dictionary<int, float> PassedOver = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by the list reference. A new list instance starts a new timer. An entry is removed
        /// only when the check passes on its own.
        /// </summary>
        private static readonly Dictionary<List<Player>, float> WaitingSince = new Dictionary<List<Player>, float>();

        internal static void Attach()
        {
            Features.Hooks.For("Level end");
            Features.Hooks.On(typeof(RunManager), "RestartScene", typeof(LevelExit),
                nameof(BeforeRestart), null, null);
            Features.Hooks.On(typeof(LevelGenerator), "PlayersReadyCheck", typeof(LevelExit),
                null, nameof(AfterReadyCheck), null);
        }

        private static void BeforeRestart(RunManager __instance)
        {
            try
            {
                if (__instance == null || !PhotonNetwork.IsMasterClient || GameDirector.instance == null)
                {
                    return;
                }
                float now = Time.unscaledTime;
                // While not restarting, the start time is refreshed on every call. The patience
                // clock therefore begins at the last call before restarting began.
                if (!__instance.restarting)
                {
                    _exitSince = now;
                    return;
                }
                // Once restarting is done, the exit is over and the clock is reset.
                if (__instance.restartingDone)
                {
                    _exitSince = -1f;
                    return;
                }
                // Covers a restart that is first seen after a reset.
                if (_exitSince < 0f)
                {
                    _exitSince = now;
                }
                bool fail = now - _exitSince > Patience;
                foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                {
                    if (avatar == null || avatar.outroDone)
                    {
                        continue;
                    }
                    // A player still loading is passed over at once. A player who has finished
                    // loading is passed over only after the patience has run out.
                    bool missing = !avatar.levelAnimationCompleted;
                    if (!missing && !fail)
                    {
                        continue;
                    }
                    // Setting outroDone also makes later calls skip this avatar.
                    avatar.outroDone = true;
                    if (missing)
                    {
                        try
                        {
                            Player whose = avatar.photonView != null ? avatar.photonView.Owner : null;
                            if (whose != null)
                            {
                                // Remembered by actor number, so the next level's ready check can
                                // excuse this player.
                                PassedOver[whose.ActorNumber] = now;
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                        HostPlugin.Journal.LogInfo("[join] end of level: not waiting for " + Game.World.Name(avatar)
                            + ", whose game is still loading; the next scene loads for that player too");
                    }
                    else
                    {
                        HostPlugin.Journal.LogInfo("[join] end of level: " + Game.World.Name(avatar)
                            + " did not finish the outro in " + Patience.ToString() + " s; going on");
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        // The ready check passes when every player it still waits for was
        // passed over at the end of the last level, or when it has waited
        // longer than the patience allows.
        private static void AfterReadyCheck(List<Player> _players, ref bool __result)
        {
            try
            {
                if (_players == null || !PhotonNetwork.IsMasterClient)
                {
                    return;
                }
                if (__result)
                {
                    // A check that passes on its own ends the wait for this list.
                    WaitingSince.Remove(_players);
                    return;
                }
                Room room = PhotonNetwork.CurrentRoom;
                if (room == null)
                {
                    return;
                }
                float now = Time.unscaledTime;
                float since;
                if (!WaitingSince.TryGetValue(_players, out since))
                {
                    since = now;
                    WaitingSince[_players] = now;
                }
                bool fail = now - since > Patience;
                // Players in the room who are absent from the list passed in.
                List<Player> behind = room.Players.Values.Where(player => !_players.Contains(player)).ToList();
                // With nobody outside the list, the game's failing result is left alone.
                if (!behind.Any())
                {
                    return;
                }
                foreach (Player player in behind)
                {
                    float at;
                    // One player who is neither passed over within the last 300 s nor covered by
                    // the timeout keeps the check failing. Example: passed over at 100 s, now 350
                    // s gives 250 s, which is under 300, so the player is excused.
                    if (!(PassedOver.TryGetValue(player.ActorNumber, out at) && now - at < Remembered) && !fail)
                    {
                        return;
                    }
                }
                // The check is turned into a pass for everyone else.
                __result = behind.Count >= 1;
                if (now - _readyNoteAt <= 5f)
                {
                    return;
                }
                _readyNoteAt = now;
                string who = string.Join(", ", behind.Select(player => player.NickName));
                // The timeout reason is given whenever patience ran out, even if some players were
                // also passed over.
                string why = fail ? "no answer for " + Patience.ToString() + " s" : "that game was still loading when the last level ended";
                HostPlugin.Journal.LogInfo("[join] next level: not waiting for " + who + " (" + why
                    + "); the level is built for the others");
            }
            catch (System.Exception)
            {
            }
        }
    }
}
