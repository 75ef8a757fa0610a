/*
 * Patches grab beams, levers and door hinges, and watches Mentalist attacks on the host. The Beams
 * handlers are registered through Features.Hooks, and their names and parameters show when each
 * runs: AfterBeamDrawn after a beam's LateUpdate, BeforeLeverUpdate before a lever's Update, and
 * the two "Failed" handlers as finalizers that see the exception the hooked message threw. Beams
 * keeps two pieces of shared state: per-beam timers in Odd, and a capped set of log keys in Noted
 * that every handler writes through Note. Floaters runs from a Features.Hub callback, limits
 * itself to one check a second, and only checks levels where a Mentalist has been found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Guards
{
    // Grab beams that stay on screen after they should be off, and grab and
    // break messages that throw for a player who left or joined late.
    internal static class Beams
    {
        /// <summary>
        /// Maps a beam's instance ID to the unscaled time at which it was first seen in a suspect
        /// state. An entry is cleared once the beam looks right again, turns off, or is hidden.
        /// </summary>
        private static readonly Dictionary<int, float> Odd = new Dictionary<int, float>();
        /// <summary>
        /// Log keys already written. Once it holds 200 keys, nothing more is logged.
        /// </summary>
        private static readonly HashSet<string> Noted = new HashSet<string>();

        /// <summary>
        /// Registers four patches. The slot a handler's name takes (fourth, fifth or sixth
        /// argument) decides whether it runs before the game method, after it, or as a finalizer.
        /// </summary>
        internal static void Attach()
        {
            Features.Hooks.For("Grab beams");
            Features.Hooks.On(typeof(PhysGrabBeam), "LateUpdate", typeof(Beams),
                null, nameof(AfterBeamDrawn), null);
            Features.Hooks.On(typeof(PhysGrabber), "PhysGrabBeamDeactivateRPC", typeof(Beams),
                null, null, nameof(OffMessageFailed));
            Features.Hooks.On(typeof(StaticGrabObject), "Update", typeof(Beams),
                nameof(BeforeLeverUpdate), null, null);
            Features.Hooks.On(typeof(PhysGrabHinge), "HingeBreakRPC", typeof(Beams),
                null, null, nameof(BreakMessageFailed));
        }

        private static void Note(string key, string line)
        {
            // The count is checked first, so the set stops growing at 200. A key already present
            // is not logged again, so each kind of event is logged once per session.
            if (Noted.Count >= 200 || !Noted.Add(key))
            {
                return;
            }
            HostPlugin.Journal.LogInfo("[beams] " + line);
        }

        /// <summary>
        /// Turns off the main line renderer and, if there is one, the overcharge renderer. Both
        /// callers check lineRenderer for null before calling.
        /// </summary>
        private static void Hide(PhysGrabBeam beam)
        {
            beam.lineRenderer.enabled = false;
            if (beam.lineRendererOverCharge != null)
            {
                beam.lineRendererOverCharge.enabled = false;
            }
        }

        /// <summary>
        /// The first call for a key only stores the clock and returns false. Later calls return
        /// true once the given seconds have passed since that first call. Example: first seen at
        /// 10.0 with 0.5 s allowed gives false at 10.3 and true at 10.5. Only the callers remove
        /// the entry, so the timer keeps running across frames.
        /// </summary>
        private static bool WrongFor(int key, float seconds, float clock)
        {
            float since;
            if (!Odd.TryGetValue(key, out since))
            {
                Odd[key] = clock;
                return false;
            }
            return clock - since >= seconds;
        }

        // A beam on this screen is hidden when a point of its line is
        // missing, when its grabber says it is off, when it is our own and
        // nothing has been held for half a second (its grabber is switched
        // off too), or when it belongs to another player and has been longer
        // than a grab can reach for a second.
        private static void AfterBeamDrawn(PhysGrabBeam __instance)
        {
            try
            {
                // Mirror-client beams are left alone.
                if (__instance == null || __instance.mirrorClient)
                {
                    return;
                }
                int key = __instance.GetInstanceID();
                LineRenderer line = __instance.lineRenderer;
                // A beam that is already off drops its timer, so any later suspicion is timed from
                // scratch.
                if (line == null || !line.enabled)
                {
                    Odd.Remove(key);
                    return;
                }
                PlayerAvatar avatar = __instance.playerAvatar;
                PhysGrabber grabber = avatar == null ? null : avatar.physGrabber;
                // Without a grabber there is nothing to judge the beam against. Any timer is left
                // as it stands.
                if (grabber == null)
                {
                    return;
                }
                // Unscaled time keeps the timers running even when the game's time scale changes.
                float now = Time.unscaledTime;
                bool ours = grabber.isLocal;
                string why;
                bool switchOff = false;
                // The cases are tried in order. A missing point or a grabber that reports the beam
                // off hides it at once, with no waiting. The other two cases must persist before
                // anything happens.
                if (__instance.PhysGrabPoint == null || __instance.PhysGrabPointOrigin == null
                    || __instance.PhysGrabPointPuller == null)
                {
                    why = "a point of the line is missing";
                }
                else if (!grabber.physGrabBeamActive)
                {
                    why = "its grabber says it is off";
                }
                else if (ours && !grabber.grabbed)
                {
                    // Our own beam with nothing grabbed gets 0.5 s before it counts as wrong.
                    if (!WrongFor(key, 0.5f, now))
                    {
                        return;
                    }
                    why = "nothing is held";
                    switchOff = true;
                }
                else if (!ours)
                {
                    // The beam's length is the distance from its grab point to its origin. The
                    // limit is the larger of 12 m and three times the grab range. For example, a
                    // range of 5 gives 15 m, while a range of 3 gives 12 m. Within the limit, the
                    // timer is cleared.
                    float length = Vector3.Distance(__instance.PhysGrabPoint.position,
                        __instance.PhysGrabPointOrigin.position);
                    if (length <= Mathf.Max(12f, 3f * grabber.grabRange))
                    {
                        Odd.Remove(key);
                        return;
                    }
                    // A beam that is too long must stay too long for a full second before it is
                    // hidden.
                    if (!WrongFor(key, 1f, now))
                    {
                        return;
                    }
                    why = "it was " + length.ToString("0") + " m long, a grab reaches "
                        + grabber.grabRange.ToString("0.0") + " m";
                }
                else
                {
                    // Our own beam that is holding something is fine, so its timer is cleared.
                    Odd.Remove(key);
                    return;
                }
                Hide(__instance);
                // The timer goes once the beam is hidden, so a beam that shows again is timed
                // afresh.
                Odd.Remove(key);
                // Only the own-beam, nothing-held case also calls the grabber's deactivate method,
                // so the grabber's state matches the hidden line. Any exception from that call is
                // ignored.
                if (switchOff && grabber.physGrabBeamActive)
                {
                    try
                    {
                        grabber.PhysGrabBeamDeactivate();
                    }
                    catch (System.Exception)
                    {
                    }
                }
                // The log key is the first word of the reason plus own or other. For example,
                // "beam nothing own" or "beam it other". So each case is logged once per owner
                // kind.
                Note("beam " + why.Split(' ', 2)[0] + (ours ? " own" : " other"), "a grab beam of "
                    + Game.World.Name(avatar) + " still showed (" + why + "): switched off");
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Finalizer for the beam-off message. With no exception it does nothing. Otherwise it does
        /// the switching-off by hand.
        /// </summary>
        private static System.Exception OffMessageFailed(System.Exception __exception,
            PhysGrabber __instance)
        {
            if (__exception == null)
            {
                return null;
            }
            try
            {
                // Hides the line and clears physGrabBeamActive directly, even though the message
                // itself failed.
                PhysGrabBeam beam = __instance == null ? null : __instance.physGrabBeamScript;
                if (beam != null && beam.lineRenderer != null)
                {
                    Hide(beam);
                }
                if (__instance != null)
                {
                    __instance.physGrabBeamActive = false;
                }
                Note("off message", "PhysGrabber.PhysGrabBeamDeactivateRPC threw " + __exception.GetType().Name
                    + " (a player leaving): the beam went off anyway");
            }
            catch (System.Exception)
            {
            }
            // Returning null swallows the exception, even when the recovery steps above also
            // threw.
            return null;
        }

        // A lever keeps a list of who holds it; grabbers of players who left
        // the game are taken off that list.
        private static void BeforeLeverUpdate(StaticGrabObject __instance)
        {
            try
            {
                List<PhysGrabber> holders = __instance == null ? null : __instance.playerGrabbing;
                if (holders == null || holders.Count == 0)
                {
                    return;
                }
                // The negated Unity object test is true for destroyed grabbers as well as null
                // ones. Grabbers that no longer have a grab point are removed too.
                int removed = holders.RemoveAll(grabber => !grabber
                    || grabber.physGrabPoint == null);
                if (removed >= 1)
                {
                    // Keyed by the lever's name, so each lever name is logged once.
                    Note("lever " + ((UnityEngine.Object)__instance).name, removed + " player(s) who left no longer hold "
                        + ((UnityEngine.Object)__instance).name);
                }
            }
            catch (System.Exception)
            {
            }
        }

        // A door's break message from the host that throws a
        // NullReferenceException (a player who joined after the door broke):
        // its steps are carried out one by one, each on its own, so one
        // failing step does not keep the rest away.
        private static System.Exception BreakMessageFailed(System.Exception __exception,
            PhysGrabHinge __instance, PhotonMessageInfo _info)
        {
            // A null door, any exception other than NullReferenceException, or no exception at all
            // is passed through unchanged.
            if (__instance == null || !(__exception is System.NullReferenceException))
            {
                return __exception;
            }
            bool fromHost = false;
            try
            {
                // If the host check itself throws, fromHost stays false and the original exception
                // is kept.
                fromHost = SemiFunc.MasterOnlyRPC(_info);
            }
            catch (System.Exception)
            {
            }
            if (!fromHost)
            {
                return __exception;
            }
            PhysGrabHinge door = __instance;
            // Each step runs inside its own try. In order: heavy break impulse, impact detector
            // flags, broken, wall tag, then the layer change.
            Quietly(() =>
            {
                if (door.physGrabObject != null)
                {
                    door.physGrabObject.heavyBreakImpulse = true;
                }
            });
            Quietly(() => MarkKnocks(door.impactDetector));
            Quietly(() => door.broken = true);
            Quietly(() => door.WallTagSet());
            // Relayer changes the door and only its direct children, because iterating a Transform
            // visits only its immediate children.
            Quietly(() => Relayer(door.transform,
                LayerMask.NameToLayer("PhysGrabObject")));
            Note("door", "a door broken before this player joined threw on its break message: marked broken anyway");
            // Returning null swallows the NullReferenceException once the door has been marked
            // broken.
            return null;
        }

        /// <summary>
        /// Runs one step and discards any exception it throws.
        /// </summary>
        private static void Quietly(System.Action step)
        {
            try { step(); }
            catch (System.Exception) { }
        }

        /// <summary>
        /// A missing impact detector is skipped. Otherwise it is flagged as a broken hinge and no
        /// longer a hinge, with particles left enabled.
        /// </summary>
        private static void MarkKnocks(PhysGrabObjectImpactDetector knocks)
        {
            if (knocks == null)
            {
                return;
            }
            knocks.isHinge = false;
            knocks.isBrokenHinge = true;
            knocks.particleDisable = false;
        }

        private static void Relayer(Transform door, int layer)
        {
            door.gameObject.layer = layer;
            foreach (Transform child in door)
            {
                child.gameObject.layer = layer;
            }
        }
    }

    // On the host, once a second, a Mentalist attack that runs on with no
    // living Mentalist behind it is ended; its state is logged when it changes.
    internal static class Floaters
    {
        /// <summary>
        /// The LevelGenerator in which a Mentalist was last found. It lets LevelHasOne skip
        /// rescanning for the rest of that level.
        /// </summary>
        private static LevelGenerator _seenIn;

        internal static void Attach()
        {
            // Hands Look to Features.Hub under this name. Look throttles itself to one check a
            // second.
            Features.Hub.Join("Mentalist watch", Look, null, null);
        }

        /// <summary>
        /// A reused buffer filled by Game.Census.Fill on each check.
        /// </summary>
        private static readonly List<FloaterAttackLogic> Spells = new List<FloaterAttackLogic>();

        /// <summary>
        /// The unscaled time before which Look returns at once.
        /// </summary>
        private static float _lookAt;

        private static void Look()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (now < _lookAt)
            {
                return;
            }
            // The next check time is advanced before the host and level tests, so non-hosts are
            // also limited to one test a second.
            _lookAt = now + 1f;
            if (!AllInOneHost.Game.World.Host || !AllInOneHost.Game.World.LevelReady)
            {
                return;
            }
            // With no Mentalist in the level, the last logged lines are forgotten, so summaries
            // start fresh when one appears.
            if (!LevelHasOne())
            {
                if (LastLine.Count >= 1)
                {
                    LastLine.Clear();
                }
                return;
            }
            try
            {
                AllInOneHost.Game.Census.Fill(Spells);
                foreach (FloaterAttackLogic attack in Spells)
                {
                    if (attack != null)
                    {
                        Check(attack);
                    }
                }
            }
            catch (System.Exception exception)
            {
                // Any failure during the sweep is logged as a warning with only its message.
                HostPlugin.Journal.LogWarning("[mentalist] " + exception.Message);
            }
        }

        // The last line logged for each attack, so only changes are logged.
        private static readonly Dictionary<int, string> LastLine = new Dictionary<int, string>();

        /// <summary>
        /// Logs a summary when it differs from the last one for this attack. It ends the attack
        /// when no active, living Mentalist backs it.
        /// </summary>
        private static void Check(FloaterAttackLogic attack)
        {
            int id = attack.GetInstanceID();
            FloaterAttackLogic.FloaterAttackState state = attack.state;
            // An attack in the Destroy state is forgotten and left alone.
            if (state == FloaterAttackLogic.FloaterAttackState.Destroy)
            {
                LastLine.Remove(id);
                return;
            }
            EnemyFloater controller = attack.controller;
            Enemy enemy = controller == null ? null : controller.enemy;
            EnemyParent parent = enemy == null ? null : enemy.EnemyParent;
            // Health is looked up among the enemy's children, inactive ones included.
            EnemyHealth health = enemy == null ? null : enemy.GetComponentInChildren<EnemyHealth>(true);
            bool living = parent != null && parent.gameObject.activeInHierarchy && parent.Spawned;
            // A missing health component counts as not dead.
            bool dead = health != null && (health.dead || health.healthCurrent <= 0);
            // Active means the controller exists and is active and enabled, the parent is spawned
            // and active in the hierarchy, and the enemy is not dead.
            bool active = (controller != null && controller.isActiveAndEnabled) && living && !dead;
            int held = attack.capturedPlayerAvatars == null ? 0 : attack.capturedPlayerAvatars.Count;
            // The summary includes state, health and the lifted count, so any change in these
            // produces a new log line.
            string summary = "attack " + state + ", mentalist "
                + (controller == null ? "missing" : controller.currentState.ToString())
                + ", spawned " + living + ", dead " + dead + ", health " + (health == null ? "?" : health.healthCurrent.ToString())
                + ", lifted " + held;
            string last;
            if (!LastLine.TryGetValue(id, out last) || last != summary)
            {
                LastLine[id] = summary;
                HostPlugin.Journal.LogInfo("[mentalist] " + summary);
            }
            if (active)
            {
                return;
            }
            // This call and its log line repeat on every check in which the attack is still not
            // backed and has not reached Destroy.
            attack.StateSet(FloaterAttackLogic.FloaterAttackState.End);
            HostPlugin.Journal.LogInfo("[mentalist] an attack ran on with no living Mentalist behind it: ended, "
                + held + " player(s) let go");
        }

        // A level with a Mentalist in it is remembered; a level with none is
        // looked at again on the next check.
        private static bool LevelHasOne()
        {
            LevelGenerator level = LevelGenerator.Instance;
            // A match with the cached level skips the scan. A new LevelGenerator instance forces a
            // fresh search.
            if (level != null && _seenIn == level)
            {
                return true;
            }
            try
            {
                EnemyDirector director = EnemyDirector.instance;
                if (director == null || director.enemiesSpawned == null)
                {
                    return false;
                }
                foreach (EnemyParent enemy in director.enemiesSpawned)
                {
                    // The search includes inactive children of each spawned enemy.
                    if (enemy != null && enemy.GetComponentInChildren<EnemyFloater>(true) != null)
                    {
                        _seenIn = level;
                        return true;
                    }
                }
                return false;
            }
            catch (System.Exception)
            {
                // Never dismiss what could not be looked at.
                return true;
            }
        }
    }
}
