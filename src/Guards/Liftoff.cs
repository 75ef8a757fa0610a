/*
 * Handles the cosmetic box cooldown around level changes. On a guest whose host lets every box
 * count, AfterLevelBegins and a quarter-second GuestBeat keep the local RunManager's box cooldown
 * at 0. On the host, NextLevel uses SecondsToWait to either change level at once or start a
 * realtime coroutine that changes it later. The _pending flag blocks repeat requests until the
 * coroutine resumes. _levelBegan, set at every level start, is the base for the wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AllInOneHost.Guards
{
    // The next level waits out the cosmetic box cooldown when a box was
    // claimed in this level and other players are in the game, so no guest
    // is thrown out. A guest whose host lets every box count keeps his own
    // box cooldown at 0.
    internal static class Liftoff
    {
        /// <summary>
        /// Extra seconds added on top of the box cooldown.
        /// </summary>
        private const float Spare = 10f;
        /// <summary>
        /// Unscaled time of the latest level start. -1 until the first one.
        /// </summary>
        private static float _levelBegan = -1f;
        /// <summary>
        /// True from scheduling the delayed change until the coroutine resumes.
        /// </summary>
        private static bool _pending;
        /// <summary>
        /// Makes the guest notice log only once per session.
        /// </summary>
        private static bool _guestNoted;

        internal static void Attach()
        {
            Features.Hooks.For("Box cooldown");
            Features.Hooks.On(typeof(RunManager), "GameDirectorStart", typeof(Liftoff),
                null, nameof(AfterLevelBegins), null);
            Features.Hub.Join("Box cooldown", GuestBeat, null, null);
        }

        /// <summary>
        /// Always false on the host. On a guest it also needs Net.Wire.Runs(Net.Wire.Boss) and
        /// Features.BoxScatter.AllCount().
        /// </summary>
        private static bool HostLetsAllCount
        {
            // The host's own rules, read on a guest who joined somebody
            // else's game.
            get { return !Game.World.Host && Net.Wire.Runs(Net.Wire.Boss) && Features.BoxScatter.AllCount(); }
        }

        private static void AfterLevelBegins(RunManager __instance)
        {
            try
            {
                // Recorded before any check, so it is set on the host and on guests alike.
                _levelBegan = Time.unscaledTime;
                if (__instance == null || !HostLetsAllCount)
                {
                    return;
                }
                __instance.cosmeticWorldObjectCooldown = 0f;
                HostPlugin.Journal.LogInfo("[launch] the host lets every cosmetic box count: your box cooldown is off for this level");
            }
            catch (System.Exception)
            {
            }
        }

        private static float _guestLookAt;

        private static void GuestBeat()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (now < _guestLookAt)
            {
                return;
            }
            // Checked at most every 0.25 s.
            _guestLookAt = now + 0.25f;
            try
            {
                RunManager run = RunManager.instance;
                // Nothing is done when the cooldown is already 0 or the host's rules do not allow
                // it.
                if (run == null || run.cosmeticWorldObjectCooldown <= 0f || !HostLetsAllCount)
                {
                    return;
                }
                run.cosmeticWorldObjectCooldown = 0f;
                if (_guestNoted)
                {
                    return;
                }
                _guestNoted = true;
                HostPlugin.Journal.LogInfo("[launch] the host counts every cosmetic box: your box cooldown stays at 0, so each box you extract gives its token");
            }
            catch (System.Exception)
            {
            }
        }

        internal static string NextLevel()
        {
            if (_pending)
            {
                return "Already waiting to go to the next level.";
            }
            // With nothing to wait for, the level changes at once, and the reply reports whether
            // that worked.
            float wait = SecondsToWait();
            if (wait <= 0f)
            {
                if (!ChangeNow())
                {
                    return "That did not work (details in the log).";
                }
                return "Going to the next level...";
            }
            // Set before the coroutine starts, so a second request in the meantime is refused.
            _pending = true;
            HostPlugin.Journal.LogInfo("[launch] cosmetic boxes were claimed in this level: next level in "
                + wait.ToString("0") + " s, so no guest is thrown out");
            Game.Moves.Run(AfterWaiting(wait));
            // The reply rounds up while the log line rounds to nearest. For example, a wait of
            // 42.3 s logs 42 but replies 43.
            return "Cosmetic boxes were claimed in this level: the next level starts in "
                + Mathf.CeilToInt(wait) + " s, so nobody is thrown out of the lobby.";
        }

        private static IEnumerator AfterWaiting(float wait)
        {
            // Realtime wait, so the delay is unaffected by the time scale. A negative wait becomes
            // 0.
            yield return new UnityEngine.WaitForSecondsRealtime(UnityEngine.Mathf.Max(0f, wait));
            // Cleared before the checks, so a new request is possible even when this change is
            // skipped.
            _pending = false;
            // Skipped if this client is no longer the host or the level is not ready.
            if (!Game.World.Host || !Game.World.LevelReady)
            {
                yield break;
            }
            HostPlugin.Journal.LogInfo("[launch] box cooldown over: going to the next level");
            ChangeNow();
        }

        private static bool ChangeNow()
        {
            try
            {
                // Any exception is logged as a warning and reported as false.
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
                return true;
            }
            catch (System.Exception exception)
            {
                HostPlugin.Journal.LogWarning("[launch] next level: " + exception.Message);
                return false;
            }
        }

        // Seconds still to wait before the level may change: only while a
        // cosmetic box was claimed here and other players are in the game,
        // measured from the later of this level's start and the newest
        // level start a latecomer saw. Zero: nothing to wait for.
        internal static float SecondsToWait()
        {
            try
            {
                RoundDirector round = RoundDirector.instance;
                // Single player, no round director, or no claimed box means no wait.
                if (!SemiFunc.IsMultiplayer() || round == null || round.cosmeticWorldObjectsExtracted.Count == 0)
                {
                    return 0f;
                }
                var others = PhotonNetwork.PlayerListOthers;
                if (others == null || others.Length == 0)
                {
                    return 0f;
                }
                // Without a recorded level start or a valuable director, there is no wait.
                if (_levelBegan < 0f || ValuableDirector.instance == null)
                {
                    return 0f;
                }
                // One minute per game loop from Features.BoxScatter, with at least 60 s. For
                // example, 3 loops give 180 s.
                float cost = UnityEngine.Mathf.Max(60f, Features.BoxScatter.GameLoops(ValuableDirector.instance) * 60f);
                float starts = UnityEngine.Mathf.Max(_levelBegan, Features.Latecomer.NewestLevelStart);
                // Example: a start at 100, a cost of 180 and a spare of 10 give an end at 290. At
                // a time of 250, the result is 40 s.
                return UnityEngine.Mathf.Max(0f, starts + cost + Spare - Time.unscaledTime);
            }
            catch (System.Exception)
            {
                // A failure counts as nothing to wait for, so the level changes at once.
                return 0f;
            }
        }
    }
}
