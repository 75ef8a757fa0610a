/*
 * Tracks valuable orbs that enemies drop. It can lift each enemy's orb ceiling, switch off orb
 * explosions, and, on the host, merge two touching orbs into one that carries their summed value.
 * Attach installs three hooks: after EnemyHealth.Awake the ceiling is saved and raised, after
 * EnemyValuable.Start the explosion is cleared and the orb is followed, and before an impact
 * detector's OnCollisionStay a contact between two followed orbs is queued. Frame runs from the
 * hub. It resets on a scene change, rescans once a second, drains a few queued pairs per beat, and
 * every half second tests all armed pairs by geometry. Records are indexed three ways so hooks and
 * the per-frame pass find the same Orb.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using AllInOneHost.Game;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace AllInOneHost.Features
{
    /// <summary>Valuables that enemies leave behind as orbs.  Their ceiling can be
    /// lifted, their explosion switched off, and the host can merge orbs that
    /// touch into one that carries both values.</summary>
    internal static class Orbs
    {
        /// <summary>
        /// Minimum seconds between merge passes in Frame, and the rest added to Next after a merge
        /// or a refused merge.
        /// </summary>
        private const float Beat = 0.05f;    // a lap of merging
        /// <summary>
        /// An orb is not Armed until this long after Born, the time it was first followed.
        /// </summary>
        private const float Settle = 0.2f;   // a new orb may always help again
        private const float Rest = 0.05f;    // and then a short breather
        /// <summary>
        /// Nearest accepts a squared gap up to Gap*Gap (0.0004), so shells closer than 0.02 count
        /// as touching.
        /// </summary>
        private const float Gap = 0.02f;     // how close counts as a meeting
        /// <summary>
        /// Seconds between the all-pairs scan in Frame that catches contacts the engine never
        /// reported.
        /// </summary>
        private const float Recheck = 0.5f;  // a round over every resting orb
        /// <summary>
        /// Seconds between refreshes of Kept in LookForKeepers.
        /// </summary>
        private const float ShieldLook = 0.5f;
        /// <summary>
        /// Seconds after Guard with sparks during which Frame keeps calling Spark.
        /// </summary>
        private const float Glow = 5f;       // red aura after an impact
        /// <summary>
        /// While glowing, Spark runs again at most this often, so an orb sparks about twice in a 5
        /// second glow.
        /// </summary>
        private const float SparkEvery = 2.4f;
        /// <summary>
        /// At most eight queued pairs are examined per beat; the rest wait in Waiting for later
        /// beats.
        /// </summary>
        private const int PairsPerBeat = 8;

        /// <summary>
        /// One followed orb with its components cached once by Follow. Merges counts the merges
        /// that built it, Next is the earliest time it may be Armed again, and GlowEnds and SparkAt
        /// drive the aura.
        /// </summary>
        private sealed class Orb
        {
            internal EnemyValuable Soul;
            internal ValuableObject Worth;
            internal PhysGrabObject Body;
            internal PhysGrabObjectImpactDetector Knocks;
            internal PhotonView View;
            internal Rigidbody Mass;
            /// <summary>
            /// Solid colliders only, as read by ReadShell; Alive re-reads it when it is empty.
            /// </summary>
            internal readonly List<Collider> Shell = new();
            /// <summary>
            /// The Photon view id when it is at least 1, otherwise the game object's instance id.
            /// </summary>
            internal int Id;
            internal int Merges;
            internal float Born, Next, GlowEnds, SparkAt;
        }

        /// <summary>
        /// Three indexes onto the same records: by Id for queued pairs, by impact detector and by
        /// rigidbody for BeforeTouch.
        /// </summary>
        private static readonly Dictionary<int, Orb> ById = new();
        private static readonly Dictionary<PhysGrabObjectImpactDetector, Orb> ByKnocks = new();
        private static readonly Dictionary<Rigidbody, Orb> ByMass = new();
        /// <summary>
        /// Pair keys from PairKey in arrival order; Queued mirrors it so a pair sits in the queue
        /// at most once until it is dequeued.
        /// </summary>
        private static readonly Queue<long> Waiting = new();
        private static readonly HashSet<long> Queued = new();
        /// <summary>
        /// Bodies that shield items currently hold, refilled by LookForKeepers; Keeper prefers
        /// these.
        /// </summary>
        private static readonly HashSet<PhysGrabObject> Kept = new();
        /// <summary>
        /// Reused lists that Census.Fill refills, so the lookup allocates no new list each time.
        /// </summary>
        private static readonly List<ItemOrbIndestructible> OrbHolders = new();
        private static readonly List<ItemDroneIndestructible> DroneHolders = new();
        /// <summary>
        /// Enemy instance id to the spawnValuableMax seen before it was raised, so the ceiling can
        /// be put back when the options go off.
        /// </summary>
        private static readonly Dictionary<int, int> GameCeiling = new();
        /// <summary>
        /// Keys already warned about; TellOnce logs each key once and nothing here clears it.
        /// </summary>
        private static readonly HashSet<string> Told = new();
        private static string _sceneName = string.Empty;
        /// <summary>
        /// Recomputed at the top of every Frame; true only with the merge option on and World.Host
        /// true.
        /// </summary>
        private static bool _merging;
        private static float _beatAt, _scanAt, _recheckAt, _shieldAt;

        internal static void Attach()
        {
            Hooks.For("Enemy Orbs",
                () => Opt.Loot.OrbsMerge.Value
                   || Opt.Loot.OrbsUnlimited.Value
                   || Opt.Loot.OrbsNoExplosion.Value);

            Hooks.On(typeof(EnemyHealth), nameof(EnemyHealth.Awake), typeof(Orbs),
                after: nameof(AfterEnemyAwake));
            Hooks.On(typeof(EnemyValuable), nameof(EnemyValuable.Start), typeof(Orbs),
                after: nameof(AfterOrbStart));
            Hooks.On(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay",
                typeof(Orbs), before: nameof(BeforeTouch));

            // Merging only has meaning on top of an even ceiling.
            if (Opt.Loot.OrbsMerge.Value && !Opt.Loot.OrbsUnlimited.Value)
                Opt.Loot.OrbsUnlimited.Value = true;

            // Changing an option re-applies it to everything already in the scene at once, not
            // only to enemies and orbs that spawn later.
            Opt.Loot.OrbsUnlimited.SettingChanged += (_, _) => CeilingForAll();
            Opt.Loot.OrbsMerge.SettingChanged += (_, _) => CeilingForAll();
            Opt.Loot.OrbsNoExplosion.SettingChanged += (_, _) => BlastForAll();

            Hub.Join("Enemy orbs", Frame);
        }

        private static bool NoCeiling =>
            Opt.Loot.OrbsUnlimited.Value || Opt.Loot.OrbsMerge.Value;

        /// <summary>
        /// HashSet.Add returns false for a key already present, so a repeated failure is logged
        /// only the first time.
        /// </summary>
        private static void TellOnce(string key, string line)
        {
            if (Told.Add(key))
                HostPlugin.Journal.LogWarning("[orbs] " + line);
        }

        /// <summary>
        /// Records the game's ceiling before overwriting it; int.MaxValue stands for no ceiling.
        /// Any exception is swallowed, so the game's own Awake is not disturbed.
        /// </summary>
        private static void AfterEnemyAwake(EnemyHealth __instance)
        {
            try
            {
                if (!__instance) return;
                GameCeiling[__instance.GetInstanceID()] = __instance.spawnValuableMax;
                if (NoCeiling)
                    __instance.spawnValuableMax = int.MaxValue;
            }
            catch (Exception) { }
        }

        /// <summary>Asked once when it is switched, so nothing has to ask every frame.</summary>
        private static void CeilingForAll()
        {
            // Includes inactive enemies, so ones spawned but not yet shown are set as well.
            try
            {
                bool any = NoCeiling;
                int hit = 0;
                foreach (EnemyHealth enemy in Object
                    .FindObjectsByType<EnemyHealth>(FindObjectsInactive.Include,
                                                    FindObjectsSortMode.None))
                {
                    if (enemy == null) continue;
                    int key = enemy.GetInstanceID();
                    // An enemy first seen here, not in Awake, has its current value recorded. If
                    // that is already int.MaxValue, 3 is recorded as the value to restore. For
                    // example, a cap of 2 is stored as 2 and comes back as 2 when the options go
                    // off.
                    if (!GameCeiling.TryGetValue(key, out int game))
                    {
                        game = enemy.spawnValuableMax == int.MaxValue
                            ? 3 : enemy.spawnValuableMax;
                        GameCeiling[key] = game;
                    }
                    enemy.spawnValuableMax = any ? int.MaxValue : game;
                    hit++;
                }
                HostPlugin.Journal.LogInfo("[orbs] no orb ceiling "
                    + (any ? "on" : "off") + " for " + hit + " enemy(ies) in this scene");
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[orbs] ceiling: " + e.Message);
            }
        }

        /// <summary>
        /// Clears the explosion of a newly started orb, and while merging follows it at once
        /// instead of waiting up to a second for the scan.
        /// </summary>
        private static void AfterOrbStart(EnemyValuable __instance)
        {
            try
            {
                if (!__instance) return;
                if (Opt.Loot.OrbsNoExplosion.Value)
                    __instance.hasExplosion = false;
                if (_merging) Follow(__instance);
            }
            catch (Exception) { }
        }

        /// <summary>Asked once when it is switched, so nothing has to ask every frame.</summary>
        private static void BlastForAll()
        {
            try
            {
                // Turning the option off gives back an explosion only when MoonLevel is 4 or more;
                // if MoonLevel throws, the explosion stays off.
                bool none = Opt.Loot.OrbsNoExplosion.Value;
                bool below;
                try
                {
                    below = SemiFunc.MoonLevel() >= 4;
                }
                catch (Exception)
                {
                    below = false;
                }
                int hit = 0;
                foreach (EnemyValuable orb in Object
                    .FindObjectsByType<EnemyValuable>(FindObjectsInactive.Include,
                                                      FindObjectsSortMode.None))
                {
                    if (orb == null) continue;
                    orb.hasExplosion = below && !none;
                    hit++;
                }
                HostPlugin.Journal.LogInfo("[orbs] orbs without explosion "
                    + (none ? "on" : "off") + " for " + hit + " orb(s) in this scene");
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[orbs] explosion: " + e.Message);
            }
        }

        /// <summary>
        /// A collider counts only when enabled, not a trigger and active in the hierarchy.
        /// </summary>
        private static bool Solid(Collider part) =>
            part != null && part.enabled && !part.isTrigger
                && part.gameObject.activeInHierarchy;

        /// <summary>
        /// Reads children including inactive ones, then keeps only those Solid at this moment, so
        /// parts enabled later need another read.
        /// </summary>
        private static void ReadShell(Orb orb)
        {
            orb.Shell.Clear();
            if (orb.Soul == null) return;
            orb.Shell.AddRange(orb.Soul.GetComponentsInChildren<Collider>(true)
                                       .Where(Solid));
        }

        /// <summary>
        /// Returns the existing record when the id is already followed, so repeated calls from
        /// AfterOrbStart and the scan are harmless. Returns null without a ValuableObject or
        /// PhysGrabObject.
        /// </summary>
        private static Orb Follow(EnemyValuable soul)
        {
            if (soul == null || !soul.gameObject.scene.IsValid()) return null;
            PhotonView view = soul.GetComponent<PhotonView>();
            int id = view != null && view.ViewID >= 1
                ? view.ViewID : soul.gameObject.GetInstanceID();
            if (ById.TryGetValue(id, out Orb orb)) return orb;

            ValuableObject worth = soul.GetComponent<ValuableObject>();
            PhysGrabObject body = soul.GetComponent<PhysGrabObject>();
            if (worth == null || body == null) return null;

            orb = new Orb
            {
                Soul = soul,
                Worth = worth,
                Body = body,
                Knocks = soul.GetComponent<PhysGrabObjectImpactDetector>(),
                View = view,
                Mass = body.rb,
                Id = id,
                Born = Time.time
            };
            ReadShell(orb);
            ById[id] = orb;
            // An orb without a detector or rigidbody is not indexed here, so BeforeTouch never
            // sees it, but the all-pairs scan in Frame still can.
            if (orb.Knocks != null) ByKnocks[orb.Knocks] = orb;
            if (orb.Mass != null) ByMass[orb.Mass] = orb;
            return orb;
        }

        /// <summary>
        /// Pairs naming this id may stay in Waiting; Frame discards them when the ById lookup
        /// fails.
        /// </summary>
        private static void Drop(Orb orb)
        {
            ById.Remove(orb.Id);
            if (orb.Knocks != null) ByKnocks.Remove(orb.Knocks);
            if (orb.Mass != null) ByMass.Remove(orb.Mass);
            if (orb.Body != null) Kept.Remove(orb.Body);
        }

        /// <summary>
        /// GameCeiling and Told survive, so ceilings can still be restored after a scene change.
        /// </summary>
        private static void ForgetAll()
        {
            ById.Clear();
            ByKnocks.Clear();
            ByMass.Clear();
            Waiting.Clear();
            Queued.Clear();
            Kept.Clear();
        }

        /// <summary>
        /// Orders the two ids so (7,3) and (3,7) give one key: 3 &lt;&lt; 32 | 7 = 12884901895. The
        /// uint casts keep a negative id from sign-extending over the high half, and Frame reverses
        /// them the same way.
        /// </summary>
        private static long PairKey(int one, int two)
        {
            int low = Math.Min(one, two);
            int high = Math.Max(one, two);
            return ((long)(uint)low << 32) | (uint)high;
        }

        /// <summary>Runs before the game handles a contact.  A contact between
        /// two followed orbs is queued for merging and kept from the game.</summary>
        /// <returns>True when the hit may go ahead, false when it is ours.</returns>
        private static bool BeforeTouch(PhysGrabObjectImpactDetector __instance,
                                        Collision collision)
        {
            // With merging off, or with anything missing, every contact goes to the game
            // unchanged.
            if (!_merging || __instance == null || collision == null) return true;
            try
            {
                // Contacts of detectors that belong to no followed orb pass through.
                if (!ByKnocks.TryGetValue(__instance, out Orb struck)) return true;
                Rigidbody part = collision.rigidbody;
                if (part == null || !ByMass.TryGetValue(part, out Orb other)
                    || other == struck) return true;

                long pair = PairKey(struck.Id, other.Id);
                // Returns false even when the pair is already queued, so every orb-on-orb contact
                // is withheld, not only the first one.
                if (Queued.Add(pair)) Waiting.Enqueue(pair);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>Checked before an orb may be looked at, because an orb's
        /// object may be gone while our record of it has not caught up.  One
        /// test, applied before every use rather than trusted.</summary>
        private static bool Alive(Orb orb)
        {
            // Unity's null test also catches destroyed components, so a record left behind by a
            // destroyed orb fails here.
            if (orb == null || orb.Soul == null || orb.Worth == null
                || orb.Body == null) return false;
            var gone = orb.Soul.gameObject;
            if (!gone.scene.IsValid() || !gone.activeInHierarchy) return false;
            if (orb.Body.dead) return false;
            // An empty shell is read again, and an orb with no solid collider counts as dead and
            // is dropped at the next scan.
            if (orb.Shell.Count == 0) ReadShell(orb);
            return orb.Shell.Count >= 1;
        }

        /// <summary>
        /// For example, an orb born at 10.0 is armed from 10.2, and after a merge at time t it
        /// rests until t + 0.05.
        /// </summary>
        private static bool Armed(Orb orb)
        {
            float now = Time.time;
            return Alive(orb) && now >= orb.Born + Settle && now >= orb.Next;
        }

        private static void Frame()
        {
            try
            {
                _merging = Opt.Loot.OrbsMerge.Value && World.Host;
                if (!_merging)
                {
                    // Leaving merge mode empties every record, so switching back rebuilds them
                    // from the next scan.
                    if (ById.Count >= 1) ForgetAll();
                    return;
                }

                // A fresh level keeps no orb from the last one.
                string scene = SceneManager.GetActiveScene().name;
                if (scene != _sceneName)
                {
                    _sceneName = scene;
                    ForgetAll();
                }
                if (!World.LevelReady
                    || (RunManager.instance != null && RunManager.instance.restarting))
                    return;

                float clock = Time.time;

                // Spark moves SparkAt forward, so this loop triggers each glowing orb once per
                // SparkEvery.
                foreach (Orb orb in ById.Values)
                    if (orb.GlowEnds > clock && orb.SparkAt <= clock) Spark(orb);

                // Once a second, new orbs are followed and dead ones dropped; ToList is needed
                // because Drop changes ById while it is enumerated.
                if (clock >= _scanAt)
                {
                    _scanAt = clock + 1f;
                    foreach (var soul in Object.FindObjectsByType<EnemyValuable>(
                        FindObjectsInactive.Include, FindObjectsSortMode.None))
                        Follow(soul);
                    foreach (Orb gone in ById.Values.Where(orb => !Alive(orb)).ToList())
                        Drop(gone);
                }
                // Everything below runs at most once per Beat.
                if (clock < _beatAt) return;
                _beatAt = clock + Beat;

                LookForKeepers(clock);

                // What the engine reported, a few pairs per beat.
                for (int done = 0; done < PairsPerBeat && Waiting.Count >= 1; done++)
                {
                    // Removing the key from Queued lets a later contact queue the same pair again.
                    long pair = Waiting.Dequeue();
                    Queued.Remove(pair);
                    int one = (int)(uint)(pair >> 32), two = (int)(uint)(pair & 0xFFFFFFFFu);
                    // Pairs that are unknown or not armed are discarded, not re-queued; an ongoing
                    // contact queues them again through BeforeTouch. Merge returning true, even
                    // for a refusal, ends this beat, so at most one merge happens per beat.
                    if (ById.TryGetValue(one, out Orb struckOrb)
                        && ById.TryGetValue(two, out Orb struckHit)
                        && Armed(struckOrb) && Armed(struckHit)
                        && Merge(struckOrb, struckHit)) return;
                }
                if (clock < _recheckAt) return;
                _recheckAt = clock + Recheck;

                // Now and then every armed pair is looked over, for contacts
                // the engine never reported.
                List<Orb> rest = ById.Values.Where(Armed).ToList();
                // Tests every armed pair once, n(n-1)/2 of them, stopping at the first merge or
                // refusal.
                for (int one = 0; one < rest.Count - 1; one++)
                for (int two = one + 1; two < rest.Count; two++)
                {
                    if (Armed(rest[one]) && Armed(rest[two])
                        && Touch(rest[one], rest[two])
                        && Merge(rest[one], rest[two])) return;
                }
            }
            catch (Exception e)
            {
                TellOnce("frame", e.Message);
            }
        }

        /// <summary>Every solid part's own box, joined.</summary>
        private static bool Outline(Orb orb, out Bounds all)
        {
            // The first solid part seeds the box. Encapsulating into the default Bounds would
            // stretch it out to the world origin.
            all = default;
            bool any = false;
            foreach (Collider part in orb.Shell)
            {
                if (!Solid(part)) continue;
                if (any) all.Encapsulate(part.bounds);
                else { all = part.bounds; any = true; }
            }
            return any;
        }

        /// <summary>
        /// Finds an approximate closest pair of points: the point on one part nearest the other
        /// part's box centre, then the point on the other part nearest that. Distances stay
        /// squared, and here and there stay zero when no solid pair exists.
        /// </summary>
        private static bool Nearest(Orb one, Orb two, out Vector3 here, out Vector3 there)
        {
            here = Vector3.zero;
            there = Vector3.zero;
            float best = float.PositiveInfinity;
            foreach (Collider part in one.Shell)
            {
                if (!Solid(part)) continue;
                foreach (Collider other in two.Shell)
                {
                    if (!Solid(other)) continue;
                    Vector3 on = part.ClosestPoint(other.bounds.center);
                    Vector3 at = other.ClosestPoint(on);
                    float gap = (at - on).sqrMagnitude;
                    if (gap >= best) continue;
                    best = gap;
                    here = on;
                    there = at;
                }
            }
            return best <= Gap * Gap;
        }

        /// <summary>Cheapest filter first: the distance of the two shells' joined
        /// boxes, then the boxes grown a little, then the closest points of
        /// their pieces.</summary>
        private static bool Touch(Orb one, Orb two)
        {
            if (!Outline(one, out Bounds bounds) || !Outline(two, out Bounds clump))
                return false;
            // Rough sphere test: if the centres are further apart than both half-diagonals plus
            // Gap, they cannot touch. For example, 0.3 + 0.3 + 0.02 = 0.62 rejects centres 1 m
            // apart, since 1 > 0.3844.
            float near = bounds.extents.magnitude + clump.extents.magnitude + Gap;
            if ((bounds.center - clump.center).sqrMagnitude > near * near)
                return false;

            // Bounds.Expand grows the size by this amount, so each face moves out 0.02 before the
            // intersection test.
            const float grow = 0.04f;
            bounds.Expand(grow);
            clump.Expand(grow);
            return bounds.Intersects(clump) && Nearest(one, two, out _, out _);
        }

        /// <summary>Where a merge shows up.  The middle of the two closest
        /// pieces, so the sparks land between the orbs.</summary>
        private static Vector3 MeetingPoint(Orb one, Orb two)
        {
            try
            {
                Nearest(one, two, out Vector3 on, out Vector3 at);
                // Both points zero means Nearest found no solid pair, so the midpoint of the body
                // centres is used. Nearest's own result is ignored, so a point is given even
                // beyond Gap.
                if (on != Vector3.zero || at != Vector3.zero)
                    return Vector3.Lerp(on, at, 0.5f);
                return Vector3.Lerp(one.Body.centerPoint, two.Body.centerPoint, 0.5f);
            }
            catch (Exception)
            {
                return one.Soul != null ? one.Soul.transform.position : Vector3.zero;
            }
        }

        /// <summary>Sets an orb's value on this machine.</summary>
        private static void WriteWorth(ValuableObject worth, float value)
        {
            // Writes only on this machine; Merge follows it with an RPC so clients see the new
            // value.
            worth.dollarValueOriginal = value;
            worth.dollarValueCurrent = value;
            worth.dollarValueSet = true;
        }

        /// <returns>True when these two orbs left the world as one.</returns>
        private static bool Merge(Orb one, Orb two)
        {
            if (!Alive(one) || !Alive(two)) return false;
            // Values are floored and clamped at zero, so 123.9 and 50.2 add up to 173.
            int worthOne = Mathf.Max(0, Mathf.FloorToInt(one.Worth.dollarValueCurrent));
            int worthTwo = Mathf.Max(0, Mathf.FloorToInt(two.Worth.dollarValueCurrent));
            int sum = worthOne + worthTwo;
            int round = 1 + Math.Max(one.Merges, two.Merges);
            int limit = Opt.Loot.OrbsMergeValue.Value;
            int heaps = Opt.Loot.OrbsMergeLimit.Value;

            // Too rich or merged too often: both are only protected and rested.
            bool tooRich = limit >= 1 && (sum > limit || Math.Max(worthOne, worthTwo) >= limit);
            bool tooLong = heaps >= 1 && (round > heaps || Math.Max(one.Merges, two.Merges) >= heaps);
            // A refusal protects both orbs without sparks and rests them one beat; returning true
            // ends Frame's pass like a merge.
            if (tooRich || tooLong)
            {
                Guard(one, false);
                Guard(two, false);
                one.Next = Time.time + Beat;
                two.Next = one.Next;
                return true;
            }

            // The one that is guarded, held or worth more keeps the body.
            Orb keep = Keeper(one, two);
            Orb give = keep == one ? two : one;

            try
            {
                Vector3 meet = MeetingPoint(keep, give);
                bool many = SemiFunc.IsMultiplayer();
                WriteWorth(keep.Worth, sum);

                // AllBuffered stores the call, so clients that join later also receive the summed
                // value.
                if (many && keep.View != null)
                    keep.View.RPC("DollarValueSetRPC", RpcTarget.AllBuffered,
                                  (float)sum);

                // The survivor is made indestructible and starts its aura before the other orb is
                // removed.
                Guard(keep, true);
                try
                {
                    if (many && keep.View != null)
                        keep.View.RPC("ImpactEffectRPC", RpcTarget.All, meet);
                    else if (AssetManager.instance != null)
                        AssetManager.instance.PhysImpactEffect(meet);
                }
                catch (Exception) { }

                // The given orb is zeroed, taken out of the haul list and dropped from every index
                // before it is destroyed, so no later pass finds it.
                WriteWorth(give.Worth, 0f);
                GameObject taken = give.Soul.gameObject;
                try
                {
                    RoundDirector.instance?.dollarHaulList?.Remove(taken);
                }
                catch (Exception) { }
                Drop(give);
                // In multiplayer the network destroy removes it on every client; alone, a local
                // destroy is enough.
                if (many) PhotonNetwork.Destroy(taken);
                else Object.Destroy(taken);

                keep.Merges = round;
                keep.Next = Time.time + Beat;
                HostPlugin.Journal.LogInfo("[orbs] merged $" + worthOne + " and $"
                    + worthTwo + " into $" + sum + " (merge " + round + ")");
                return true;
            }
            catch (Exception e)
            {
                // A failure returns false, so Frame goes on to the next pair in the same beat.
                HostPlugin.Journal.LogWarning("[orbs] merge: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Counts as held when either grab flag is set or any player is listed as grabbing it.
        /// </summary>
        private static bool Holding(Orb orb)
        {
            var body = orb.Body;
            if (body == null) return false;
            return body.grabbed || body.grabbedLocal
                || (body.playerGrabbing != null && body.playerGrabbing.Count >= 1);
        }

        /// <summary>
        /// Protected when a shield item holds the body or the detector reports it indestructible.
        /// </summary>
        private static bool Protected(Orb orb)
        {
            if (orb.Body != null && Kept.Contains(orb.Body)) return true;
            return orb.Knocks != null && orb.Knocks.isIndestructible;
        }

        /// <summary>
        /// Priority is protected, then held, then higher value, then lower Id. For example, two
        /// free orbs worth 120 and 80 keep the 120 body, and two worth 50 each keep the one with
        /// the smaller Id.
        /// </summary>
        private static Orb Keeper(Orb one, Orb two)
        {
            bool guardedOne = Protected(one), guardedTwo = Protected(two);
            if (guardedOne != guardedTwo) return guardedOne ? one : two;
            bool heldOne = Holding(one), heldTwo = Holding(two);
            if (heldOne != heldTwo) return heldOne ? one : two;
            float valueOne = one.Worth.dollarValueCurrent;
            float valueTwo = two.Worth.dollarValueCurrent;
            if (valueOne != valueTwo) return valueOne > valueTwo ? one : two;
            return two.Id < one.Id ? two : one;
        }

        /// <summary>The shields make objects safe themselves, so now and then ask
        /// them which bodies they are holding and remember those.</summary>
        private static void LookForKeepers(float clock)
        {
            if (clock < _shieldAt) return;
            _shieldAt = clock + ShieldLook;
            // Cleared and refilled each time, so bodies a shield has let go drop out within
            // ShieldLook seconds.
            Kept.Clear();
            // With one orb or none no merge can happen, so Kept is left empty.
            if (ById.Count <= 1) return;
            try
            {
                Census.Fill(OrbHolders);
                foreach (var holder in OrbHolders)
                {
                    if (holder == null || !holder.gameObject.activeInHierarchy) continue;
                    ItemOrb orb = holder.itemOrb != null
                        ? holder.itemOrb : holder.GetComponent<ItemOrb>();
                    if (orb == null || !orb.itemActive || orb.objectAffected == null) continue;
                    foreach (PhysGrabObject taken in orb.objectAffected)
                        if (taken != null) Kept.Add(taken);
                }
            }
            catch (Exception) { }
            // Each holder type has its own try, so a failure with orb items still lets drones be
            // read.
            try
            {
                Census.Fill(DroneHolders);
                foreach (var holder in DroneHolders)
                {
                    if (holder == null || !holder.gameObject.activeInHierarchy) continue;
                    ItemDrone drone = holder.itemDrone != null
                        ? holder.itemDrone : holder.GetComponent<ItemDrone>();
                    if (drone == null || !drone.itemActivated || !drone.magnetActive
                        || drone.magnetTargetPhysGrabObject == null) continue;
                    Kept.Add(drone.magnetTargetPhysGrabObject);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Makes an orb briefly indestructible and shows its protected
        /// look.</summary>
        /// <param name="sparks">True when something just happened, which starts the
        /// aura and its sparks.  False only protects the orb.</param>
        private static void Guard(Orb orb, bool sparks)
        {
            try
            {
                if (orb == null || orb.Soul == null || orb.Knocks == null) return;

                var knocks = orb.Knocks;
                // Sets brief indestructible windows on the detector and body, plus the orb's own 5
                // second timer.
                knocks.destroyDisable = true;
                knocks.indestructibleSpawnTimer = 0.1f;

                orb.Body?.OverrideIndestructible(0.1f);

                EnemyValuable soul = orb.Soul;
                soul.indestructibleTimer = 5f;
                soul.indestructibleLerp = 0f;

                // The material is taken here when the orb has none yet.
                if (soul.outerMaterial == null && soul.outerMeshRenderer != null)
                    soul.outerMaterial = soul.outerMeshRenderer.material;
                Material wear = soul.outerMaterial;
                if (wear != null)
                {
                    wear.SetFloat(Shader.PropertyToID("_FresnelPower"),
                                  soul.fresnelPowerIndestructible);
                    wear.SetColor(Shader.PropertyToID("_FresnelColor"),
                                  soul.fresnelColorIndestructible);
                }
                // Zero ends any running aura, so Frame's spark loop skips the orb.
                orb.GlowEnds = sparks ? Time.time + Glow : 0f;
                if (!sparks) return;
                // Resetting SparkAt lets the first spark fire right away; Spark then schedules the
                // next one.
                orb.SparkAt = 0f;
                Spark(orb);
            }
            catch (Exception e)
            {
                TellOnce("guard", "protection: " + e.Message);
            }
        }

        /// <summary>
        /// Shows the spark effect on a live orb and sets the next spark SparkEvery seconds later;
        /// any error is ignored.
        /// </summary>
        private static void Spark(Orb orb)
        {
            try
            {
                if (!Alive(orb)) return;
                orb.Body.DeathPitEffectCreate();
                orb.SparkAt = Time.time + SparkEvery;
            }
            catch (Exception) { }
        }
    }
}
