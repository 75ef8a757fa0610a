/*
 * Keeps monsters from noticing, chasing, touching or hurting any player that Powers reports as
 * unseen, by hooking game methods through Hooks. Attach installs three layers of hooks. The first
 * filters the results of the player searches and skips target-setting, hurt and touch calls that
 * involve an unseen player. The second runs every covered monster-script method with
 * GameDirector.PlayerList narrowed to seen players, or with every player marked disabled when
 * nobody is seen. The third is Frame, handed to Hub, which on timers maintains the director's
 * no-vision list, resets hunting monsters and switches per-script state machines to a calm state,
 * queuing a later Leave; static caches carry state between these passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using AllInOneHost.Game;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace AllInOneHost.Features
{
    /// <summary>
    /// No Aggro Enemies: monsters leave alone every player marked unseen.
    /// Such a player is dropped from the target searches, cannot be hurt,
    /// touched or grabbed by a monster, and a monster already hunting one
    /// gives up and walks off.
    /// </summary>
    internal static class Calm
    {
        /// <summary>
        /// Upper bound on how many methods CoverBrains hooks. The check runs before each method and
        /// only stops once the count passes 4500, so at most 4501 hooks are made and the rest of
        /// the scan is abandoned.
        /// </summary>
        private const int MethodCap = 4500;
        /// <summary>
        /// Only instance members declared on the type itself, public or not; inherited and static
        /// methods are left out, so each method is hooked once, on the class that declares it.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// _visionAt and _rescanAt hold the next unscaled time at which Frame runs KeepNoVision and
        /// Rescan; both start at zero, so the first Frame runs both passes.
        /// </summary>
        private static float _visionAt;
        private static float _rescanAt;
        /// <summary>
        /// Depth of nested monster steps running while every player is marked disabled; only the
        /// outermost Unblindfold undoes the marking.
        /// </summary>
        private static int _nesting;
        /// <summary>
        /// Powers.AnyUnseen as cached by Hide for the frame in _askedOn, so the many covered
        /// monster methods ask it at most once per frame.
        /// </summary>
        private static bool _anyOn;
        /// <summary>
        /// Set when play-dead mode is first logged and never reset, so that note appears once while
        /// the process runs.
        /// </summary>
        private static bool _deadNoted;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first Hide call of any frame refreshes the
        /// cache; _builtOn plays the same role for Visible.
        /// </summary>
        private static int _askedOn = -1;
        private static int _builtOn = -1;
        /// <summary>
        /// Starts far in the past so the first shadow release is logged at once; later ones wait
        /// out 3 seconds.
        /// </summary>
        private static float _shadowNoteAt = -100f;

        // Shared monster parts: hooking these would touch every monster at once.
        private static readonly HashSet<string> Shared = new HashSet<string>(StringComparer.Ordinal)
        {
            "Enemy", "EnemyType", "EnemyState", "EnemySetup", "EnemyParent", "EnemyDirector", "EnemyChecklist",
            "EnemyFakeDebugDummy", "EnemyStateSpawn", "EnemyStateRoaming", "EnemyStateInvestigate", "EnemyStateSneak",
            "EnemyStateLookUnder", "EnemyStateStunned", "EnemyStateChaseBegin", "EnemyStateChase", "EnemyStateChaseSlow",
            "EnemyStateChaseEnd", "EnemyStateDespawn", "EnemyHealth", "EnemyRigidbody", "EnemyVision", "EnemyOnScreen",
            "EnemyNavMeshAgent", "EnemyGrounded", "EnemyJump", "EnemyJumpSurface", "EnemyPitCheck", "EnemyPlayerDistance",
            "EnemyPlayerRoom", "EnemyTriggerAttack", "EnemyAttackStuckPhysObject", "EnemyValuable", "EnemyValuableExplosion"
        };

        /// <summary>
        /// Lifecycle, serialization and gizmo callbacks that Thinks skips, so setup and teardown of
        /// a monster never run behind the narrowed player list.
        /// </summary>
        private static readonly HashSet<string> Housekeeping = new HashSet<string>(StringComparer.Ordinal)
        {
            "Awake", "Start", "OnEnable", "OnDisable", "OnDestroy", "OnPhotonSerializeView", "OnDrawGizmos", "OnDrawGizmosSelected"
        };

        /// <summary>
        /// Parallel to ReactionGates: the method named at index i is hooked with the gate at the
        /// same index, and that index is also the how code that gate passes to Felt, 0 to 3.
        /// </summary>
        private static readonly string[] Reactions = { "OnTouchPlayer", "OnTouchPlayerGrabbedObject", "OnGrabbed", "OnObjectHurt" };
        private static readonly string[] ReactionGates = { "FeltTouch", "FeltHeldThing", "FeltGrab", "FeltThrow" };

        /// <summary>
        /// Last log time per Say key, in unscaled seconds.
        /// </summary>
        private static readonly Dictionary<string, float> SaidAt = new Dictionary<string, float>();
        /// <summary>
        /// Reused list that Hide puts into GameDirector.PlayerList; its identity, not its contents,
        /// is what tells Hide that the list is already narrowed.
        /// </summary>
        private static readonly List<PlayerAvatar> Visible = new List<PlayerAvatar>();
        /// <summary>
        /// Players whose isDisabled flag Hide turned on, so WakeUp turns off only those and leaves
        /// players that were disabled already.
        /// </summary>
        private static readonly List<PlayerAvatar> PlayingDead = new List<PlayerAvatar>();
        /// <summary>
        /// Never filled; returned as the saved state only to tell Unblindfold that the step ran in
        /// play-dead mode rather than with a swapped list.
        /// </summary>
        private static readonly List<PlayerAvatar> FlagToken = new List<PlayerAvatar>();
        /// <summary>
        /// Per script type, its own or inherited field named enemy of an Enemy type, or null when
        /// there is none; null is cached as well, so the reflection lookup runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> BodyFields = new Dictionary<Type, FieldInfo>();
        /// <summary>
        /// Last petting time per duck instance id, for the 1.5 second cooldown in Pet.
        /// </summary>
        private static readonly Dictionary<int, float> PettedAt = new Dictionary<int, float>();
        /// <summary>
        /// Last stun log time per EnemyHealth instance id; StruckByUnseen logs at most every 4
        /// seconds for each.
        /// </summary>
        private static readonly Dictionary<int, float> StunNoteAt = new Dictionary<int, float>();
        /// <summary>
        /// Ids this code put on the director's no-vision list during the last pass, so KeepNoVision
        /// can take off its own entries once they stop being unseen.
        /// </summary>
        private static readonly HashSet<string> PutOnList = new HashSet<string>();

        /// <summary>
        /// Case-sensitive substrings of a state name that mark it as going after a player. Settle
        /// treats a state as hostile only if it contains one of these and none of HandsOffWords:
        /// ChaseBegin qualifies through Chase, while a name such as StunAttack does not, because
        /// Stun is a hands-off word.
        /// </summary>
        private static readonly string[] AttackWords =
        {
            "Notice", "GoTo", "Goto", "PlayerGoTo", "MoveToPlayer", "GetPlayer", "Chase", "Follow", "Seek", "Search",
            "Target", "Retarget", "Spotted", "Stare", "LookAround", "LookUnder", "Sneak", "Aggro", "Angry", "Frustrated",
            "Yell", "Tell", "Lure", "Attack", "Melee", "Charge", "Dive", "Jump", "Bite", "Chomp", "Slap", "Throw", "Aim",
            "Shoot", "BackAway", "Wreak", "Roulette"
        };

        /// <summary>
        /// States containing any of these are never switched by Settle, even when they also hold an
        /// attack word; at most their unseen targets are cleared, and only for exact QuietStates
        /// names.
        /// </summary>
        private static readonly string[] HandsOffWords =
        {
            "Spawn", "Despawn", "Leave", "Death", "Dead", "Disabled", "Hidden", "Done", "Outro", "Snatch", "Kidnap",
            "Pickup", "PickUp", "Grab", "Wrestle", "Attached", "PlayerMove", "PlayerRelease", "Release", "Drop",
            "Explode", "Fuse", "Stun", "Tumble", "Transform", "Pet", "Teleport", "RideVehicle", "RunAway", "Investigate",
            "BackToNavmesh", "BackToNavMesh", "FlyBack", "MoveBack", "Hover", "Rise", "Fall", "Land", "Rest", "Recover",
            "Placement", "PlaceBalloon"
        };

        /// <summary>
        /// Exact state names in which Settle drops unseen players from the target fields without
        /// changing the state.
        /// </summary>
        private static readonly string[] QuietStates = { "Idle", "Roam", "Investigate", "Spawn", "Leave" };

        /// <summary>
        /// Per script type, what Measure found, or null when the type has no usable shape.
        /// </summary>
        private static readonly Dictionary<Type, Shape> Shapes = new Dictionary<Type, Shape>();
        /// <summary>
        /// Per EnemyParent instance id, its MonoBehaviour children and when they were read; Forget
        /// rereads them once the cached array is older than 5 seconds.
        /// </summary>
        private static readonly Dictionary<int, MonoBehaviour[]> Parts = new Dictionary<int, MonoBehaviour[]>();
        private static readonly Dictionary<int, float> PartsRead = new Dictionary<int, float>();
        /// <summary>
        /// Scripts that Settle calmed, each with the unscaled time after which WalkOffDue may
        /// switch it to Leave.
        /// </summary>
        private static readonly Dictionary<MonoBehaviour, float> WalkOffAt = new Dictionary<MonoBehaviour, float>();

        /// <summary>
        /// Installs every hook, logs how many monster methods and reactions were covered, and
        /// registers Frame with Hub. The hook bodies give way as soon as Powers.AnyUnseen is false,
        /// so they leave the game untouched while nobody is unseen.
        /// </summary>
        internal static void Attach()
        {
            Hooks.For("No Aggro Enemies", Powers.AnyUnseen);
            var me = typeof(Calm);

            // The target searches: unseen players are taken out of the results.
            Hooks.On(typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRange", me, after: "Prune");
            Hooks.On(typeof(SemiFunc), "PlayerGetAllPlayerAvatarWithinRangeAndVision", me, after: "Prune");
            Hooks.On(typeof(SemiFunc), "PlayerGetNearestPlayerAvatarWithinRange", me, after: "NextClosest");
            Hooks.On(typeof(EnemyOnScreen), "GetOnScreen", me, after: "OffScreen");

            // These before-hooks return false for an unseen player, which under Harmony skips the
            // original call, so the monster never takes that player as its target or sights them.
            Hooks.On(typeof(EnemyThinMan), "SetTarget", me, "PassOver");
            Hooks.On(typeof(EnemyVision), "VisionTrigger", me, "Unsighted");
            Hooks.On(typeof(Enemy), "SetChaseTarget", me, "PassOver");
            Hooks.On(typeof(EnemyDirector), "SetInvestigate", me, "Unheard");

            // Every monster script's own methods run with the player list narrowed to seen players.
            int brains = CoverBrains();
            // EnemyPlayerDistance.Logic is a coroutine, and Thinks skips methods that return
            // IEnumerator because calling one only creates the iterator. Its body runs in the
            // enumerator's MoveNext, so that is hooked with the same Blindfold and Unblindfold
            // pair; when Logic is not found a null target is passed on to Hooks.On.
            var distanceTick = AccessTools.Method(typeof(EnemyPlayerDistance), "Logic");
            Hooks.On(distanceTick == null ? null : AccessTools.EnumeratorMoveNext(distanceTick), "EnemyPlayerDistance.Logic",
                     me, "Blindfold", null, "Unblindfold");

            // Harm from monsters.
            Hooks.On(typeof(HurtCollider), "PlayerHurt", me, "ZoneHarm");
            // Only hurts that carry a non-negative enemyIndex are checked by MonsterHarm, so
            // damage with a negative index still reaches unseen players.
            Hooks.On(typeof(PlayerHealth), "Hurt", me, "MonsterHarm");
            int reactions = CoverReactions();

            // Somewhere to walk off to when nobody is seen.
            Hooks.On(typeof(SemiFunc), "LevelPointGetFurthestFromPlayer", me, after: "FarSpot");
            // FarSpot fills in a point only when these calls come back with null; a point they
            // found themselves is kept.
            Hooks.On(typeof(SemiFunc), "LevelPointGetPlayerDistance", me, after: "FarSpot");

            // Monsters that keep their target in their own way.
            Hooks.On(typeof(EnemyDuck), "OnHurt", me, "DuckKeepsCalm");
            Hooks.On(typeof(EnemyElsa), "Update", me, after: "DogCheck");
            // ChaseCheck runs after every Enemy.Update but acts only on that monster's OnBeat
            // frame.
            Hooks.On(typeof(Enemy), "Update", me, after: "ChaseCheck");
            Hooks.On(typeof(EnemyHealth), "Hurt", me, after: "StruckByUnseen");
            Hooks.On(typeof(EnemyHunter), "InvestigateTransformGet", me, after: "HunterFeels");
            Hooks.On(typeof(EnemyTriggerAttack), "OnTriggerStay", me, "ZoneEntered");
            Hooks.On(typeof(EnemyTricycle), "IsPlayerBlockingNavmeshPath", me, after: "BellPath");
            Hooks.On(typeof(EnemySnatcher), "BackKickHitApply", me, "PassOver");
            Hooks.On(typeof(EnemySnatcher), "FrontPunchHitApply", me, "PassOver");
            Hooks.On(typeof(EnemySnatcher), "DeathZapPlayerApply", me, "PassOver");
            Hooks.On(typeof(EnemyHeartHugger), "PlayerInGas", me, "PassOver");
            Hooks.On(typeof(EnemyShadow), "GetAnnoyed", me, "PassOver");
            Hooks.On(typeof(EnemyShadow), "Update", me, after: "ShadowCheck");
            Hooks.On(typeof(EnemyBirthdayBoy), "CheckForPoppedBalloons", me, "BalloonCheck");
            Hooks.On(typeof(EnemyBombThrowerHead), "Update", me, "HeadForgets");

            HostPlugin.Journal.LogInfo("[no aggro] monster methods behind the list gate: " + brains + ", touch reactions gated: " + reactions);
            Hub.Join("No Aggro Enemies", Frame, null, null);
        }

        private static IEnumerable<Type> MonsterScripts()
        {
            Type[] types;
            // When some types fail to load, GetTypes throws and the exception's partial array,
            // holding nulls for the failed types, is used instead; that is why each entry is
            // checked for null below.
            try
            {
                types = typeof(Enemy).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types;
            }
            var scripts = new List<Type>();
            foreach (var type in types)
            {
                if (type != null && type.Name.StartsWith("Enemy", StringComparison.Ordinal) && typeof(MonoBehaviour).IsAssignableFrom(type))
                    scripts.Add(type);
            }
            return scripts;
        }

        /// <summary>
        /// A method gets the narrowed player list only if it has a body, is not a property, event
        /// or operator accessor, is not generic, is not a lifecycle callback and does not return an
        /// iterator.
        /// </summary>
        private static bool Thinks(MethodInfo method)
        {
            if (method.IsAbstract || method.IsSpecialName || method.IsGenericMethod || Housekeeping.Contains(method.Name))
                return false;
            return !typeof(IEnumerator).IsAssignableFrom(method.ReturnType);
        }

        /// <summary>
        /// Hooks each thinking method of every monster script except the Shared parts, with
        /// Blindfold before and Unblindfold after, and returns how many hooks succeeded. An
        /// exception ends the scan, but the hooks already made stay in place and the count so far
        /// is returned.
        /// </summary>
        private static int CoverBrains()
        {
            int count = 0;
            try
            {
                foreach (var kind in MonsterScripts())
                {
                    if (Shared.Contains(kind.Name))
                        continue;
                    foreach (var method in kind.GetMethods(Declared))
                    {
                        if (count > MethodCap)
                            return count;
                        if (Thinks(method) && Hooks.Try(method, typeof(Calm), "Blindfold", null, "Unblindfold"))
                            count++;
                    }
                }
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[no aggro] monster scripts: " + exception.Message);
            }
            return count;
        }

        /// <summary>
        /// For each monster script, looks up the four reaction methods by name, parameterless and
        /// declared on that type only, and hooks each with its gate; a script lacking one is
        /// skipped. The count is of successful hooks.
        /// </summary>
        private static int CoverReactions()
        {
            int count = 0;
            try
            {
                foreach (var kind in MonsterScripts())
                {
                    for (int i = 0; i < Reactions.Length; i++)
                    {
                        var method = kind.GetMethod(Reactions[i], Declared, null, Type.EmptyTypes, null);
                        if (method != null && !method.IsAbstract && Hooks.Try(method, typeof(Calm), ReactionGates[i], null, null))
                            count++;
                    }
                }
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[no aggro] touch reactions: " + exception.Message);
            }
            return count;
        }

        private static bool Unseen(PlayerAvatar who)
        {
            return Powers.IsUnseen(who);
        }

        /// <summary>
        /// Compares squared distances: with metres 3 the reach is 9, so an unseen player 2.5 m away
        /// (6.25) counts and one exactly 3 m away does not.
        /// </summary>
        private static bool UnseenNear(Vector3 spot, float metres)
        {
            float reach = metres * metres;
            foreach (var player in World.Everyone())
            {
                if (Unseen(player) && (player.transform.position - spot).sqrMagnitude < reach)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True as soon as one player is not unseen; false when World.Everyone yields nobody.
        /// </summary>
        private static bool SomeoneSeen()
        {
            foreach (var player in World.Everyone())
            {
                if (!Unseen(player))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Spreads per-frame checks so each object acts on one frame in six, staggered by instance
        /// id. Ids may be negative, yet the remainder still hits zero once every six frames: frame
        /// 100 with id -4 gives 96, which divides by 6.
        /// </summary>
        private static bool OnBeat(Object thing)
        {
            return (Time.frameCount + thing.GetInstanceID()) % 6 == 0;
        }

        /// <summary>
        /// Logs under a key at most once per quiet seconds; unscaled time keeps the throttle
        /// counting while the time scale is zero.
        /// </summary>
        private static void Say(string key, float quiet, string text)
        {
            float now = Time.unscaledTime;
            if (SaidAt.TryGetValue(key, out float last) && now - last < quiet)
                return;
            SaidAt[key] = now;
            HostPlugin.Journal.LogInfo("[no aggro] " + text);
        }

        /// <summary>
        /// Removes unseen players from the returned list in place, so the caller receives the
        /// shortened list. An exception is swallowed and leaves whatever the list held.
        /// </summary>
        private static void Prune(ref List<PlayerAvatar> __result)
        {
            if (__result == null || __result.Count == 0 || !Powers.AnyUnseen())
                return;
            try
            {
                __result.RemoveAll(Unseen);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// When the nearest player found is unseen, picks instead the nearest seen player within
        /// range of position, or null if there is none. best starts at range squared and the test
        /// is &lt;=, so with range 10 a seen player 8 m away (64) is taken and one at exactly 10 m
        /// still qualifies.
        /// </summary>
        private static void NextClosest(float range, Vector3 position, ref PlayerAvatar __result)
        {
            if (__result == null || !Powers.AnyUnseen() || !Unseen(__result))
                return;
            PlayerAvatar closest = null;
            float best = range * range;
            foreach (var player in World.Everyone())
            {
                if (Unseen(player))
                    continue;
                float distance = (player.transform.position - position).sqrMagnitude;
                if (distance <= best)
                {
                    best = distance;
                    closest = player;
                }
            }
            __result = closest;
        }

        /// <summary>
        /// Only ever turns true into false, for an unseen player; it never makes a monster count as
        /// on screen.
        /// </summary>
        private static void OffScreen(PlayerAvatar _playerAvatar, ref bool __result)
        {
            if (__result && Powers.AnyUnseen() && Unseen(_playerAvatar))
                __result = false;
        }

        /// <summary>
        /// __0 is the first argument by position, so one gate serves several methods whose player
        /// parameter has different names; it must be a PlayerAvatar. Returning false skips the
        /// original.
        /// </summary>
        private static bool PassOver(PlayerAvatar __0)
        {
            return !Powers.AnyUnseen() || !Unseen(__0);
        }

        private static bool Unsighted(PlayerAvatar player)
        {
            return !Powers.AnyUnseen() || !Unseen(player);
        }

        /// <summary>
        /// Investigate events with a radius over 60 always go through. Smaller ones are dropped
        /// when any unseen player stands within 3 m of the spot, even if a seen player is close by
        /// as well.
        /// </summary>
        private static bool Unheard(Vector3 position, float radius)
        {
            if (radius > 60f || !Powers.AnyUnseen())
                return true;
            return !UnseenNear(position, 3f);
        }

        /// <summary>
        /// Runs before each covered monster method; whatever Hide returns travels as Harmony's
        /// __state to Unblindfold, which runs after the method.
        /// </summary>
        private static void Blindfold(ref List<PlayerAvatar> __state)
        {
            __state = Hide();
        }

        /// <summary>
        /// Returns null when nothing needs undoing, the real player list after Visible took its
        /// place, or FlagToken after every player was marked disabled. A nested covered call finds
        /// PlayerList already equal to Visible and returns null, so only the outer call restores
        /// the list. Any exception also yields null.
        /// </summary>
        private static List<PlayerAvatar> Hide()
        {
            try
            {
                int frame = Time.frameCount;
                // Both caches key on the frame number, so the cost of asking Powers and rebuilding
                // Visible is paid once per frame however many monster methods run.
                if (_askedOn != frame)
                {
                    _askedOn = frame;
                    _anyOn = Powers.AnyUnseen();
                }
                if (!_anyOn)
                    return null;
                var director = GameDirector.instance;
                var players = director == null ? null : director.PlayerList;
                if (players == null || ReferenceEquals(players, Visible))
                    return null;
                if (_builtOn != frame)
                {
                    _builtOn = frame;
                    Visible.Clear();
                    for (int i = 0; i < players.Count; i++)
                    {
                        if (players[i] != null && !Unseen(players[i]))
                            Visible.Add(players[i]);
                    }
                }
                // Equal counts mean nothing was filtered out, so the real list stays and there is
                // nothing to restore.
                if (Visible.Count == players.Count)
                    return null;
                // The real list is returned so Unblindfold can put it back after the monster
                // method.
                if (Visible.Count > 0)
                {
                    director.PlayerList = Visible;
                    return players;
                }

                // Nobody is seen: everyone counts as down for the monster's step.
                if (_nesting == 0)
                    PlayDead(players);
                // Only the outermost play-dead call marks players; nested calls find the real list
                // still in place and Visible empty again, and just deepen _nesting. If every
                // player was already disabled, nothing was marked, so there is nothing to undo and
                // null is returned.
                if (PlayingDead.Count == 0)
                    return null;
                _nesting++;
                return FlagToken;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Marks each present player that is not yet disabled as disabled and remembers them in
        /// PlayingDead; the first time any player is marked, a single note is logged.
        /// </summary>
        private static void PlayDead(List<PlayerAvatar> everyone)
        {
            for (int i = 0; i < everyone.Count; i++)
            {
                var player = everyone[i];
                if (player != null && !player.isDisabled)
                {
                    player.isDisabled = true;
                    PlayingDead.Add(player);
                }
            }
            if (PlayingDead.Count == 0 || _deadNoted)
                return;
            _deadNoted = true;
            HostPlugin.Journal.LogInfo("[no aggro] all " + everyone.Count + " player(s) are unseen: during each monster step they count as down for that monster");
        }

        /// <summary>
        /// FlagToken means the method ran in play-dead mode and leads to WakeUp; any other non-null
        /// state is the real list to put back; null means Hide changed nothing.
        /// </summary>
        private static void Unblindfold(List<PlayerAvatar> __state)
        {
            if (ReferenceEquals(__state, FlagToken))
            {
                WakeUp();
                return;
            }
            if (__state != null)
                PutBack(__state);
        }

        private static void PutBack(List<PlayerAvatar> real)
        {
            try
            {
                var director = GameDirector.instance;
                if (director != null)
                    director.PlayerList = real;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Leaves one nesting level; only when the count reaches zero are the marked players
        /// re-enabled and the list cleared. A count that fell below zero is clamped back to zero,
        /// and the list is cleared then too.
        /// </summary>
        private static void WakeUp()
        {
            try
            {
                _nesting--;
                if (_nesting > 0)
                    return;
                foreach (var player in PlayingDead)
                {
                    if (player != null)
                        player.isDisabled = false;
                }
            }
            catch (Exception)
            {
            }
            _nesting = Math.Max(_nesting, 0);
            if (_nesting == 0)
                PlayingDead.Clear();
        }

        /// <summary>
        /// Skips a hurt zone's damage to an unseen player when the zone belongs to a monster: it
        /// has an enemyHost, or an Enemy or EnemyParent above it. Zones of other origin, and any
        /// failure during these checks, let the damage through.
        /// </summary>
        private static bool ZoneHarm(HurtCollider __instance, PlayerAvatar _player)
        {
            if (__instance == null || !Powers.AnyUnseen() || !Unseen(_player))
                return true;
            try
            {
                return !(__instance.enemyHost != null
                         || __instance.GetComponentInParent<Enemy>() != null
                         || __instance.GetComponentInParent<EnemyParent>() != null);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Blocks a hurt that carries a non-negative enemyIndex when the hurt player is unseen.
        /// </summary>
        private static bool MonsterHarm(PlayerHealth __instance, int enemyIndex)
        {
            if (enemyIndex < 0 || __instance == null || !Powers.AnyUnseen())
                return true;
            return !Unseen(__instance.playerAvatar);
        }

        /// <summary>
        /// Runs before a monster's attack trigger handles a collider inside it; a collider whose
        /// PlayerTrigger belongs to an unseen player is ignored, while colliders without a
        /// PlayerTrigger pass on unchanged.
        /// </summary>
        private static bool ZoneEntered(Collider other)
        {
            if (other == null || !Powers.AnyUnseen())
                return true;
            var trigger = other.GetComponent<PlayerTrigger>();
            return trigger == null || !Unseen(trigger.PlayerAvatar);
        }

        /// <summary>
        /// The four gates differ only in the how code they pass to Felt, in the same order as
        /// Reactions.
        /// </summary>
        private static bool FeltTouch(MonoBehaviour __instance)
        {
            return Felt(__instance, 0);
        }

        private static bool FeltHeldThing(MonoBehaviour __instance)
        {
            return Felt(__instance, 1);
        }

        private static bool FeltGrab(MonoBehaviour __instance)
        {
            return Felt(__instance, 2);
        }

        private static bool FeltThrow(MonoBehaviour __instance)
        {
            return Felt(__instance, 3);
        }

        // how: 0 touch, 1 grabbed object, 2 grabbed, 3 hurt by a thrown object.
        private static bool Felt(MonoBehaviour monster, int how)
        {
            // Returns true to let the monster react; a missing monster or body, a seen player and
            // any exception all let it react.
            if (monster == null || !Powers.AnyUnseen())
                return true;
            try
            {
                var body = BodyOf(monster);
                if (body == null)
                    return true;
                // The player behind the event is read from the monster's Enemy: the health's
                // object-hurt player for how 3, otherwise the rigidbody's touching player, the
                // player holding the touching object, or the grabbing player.
                PlayerAvatar who = null;
                if (how == 3)
                {
                    who = body.Health == null ? null : body.Health.onObjectHurtPlayer;
                }
                else if (body.Rigidbody != null)
                {
                    if (how == 0)
                        who = body.Rigidbody.onTouchPlayerAvatar;
                    else if (how == 1)
                        who = body.Rigidbody.onTouchPlayerGrabbedObjectAvatar;
                    else
                        who = body.Rigidbody.onGrabbedPlayerAvatar;
                }
                if (!Unseen(who))
                    return true;
                // EnemyElsa still reacts to being grabbed by an unseen player; a grabbed duck is
                // petted instead and its reaction skipped.
                if (how == 2 && monster is EnemyElsa)
                    return true;
                if (how == 2 && monster is EnemyDuck duck)
                    Pet(duck, body);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Prefers the script's field named enemy, found once per type, and falls back to the
        /// nearest Enemy among the parents when that field is missing, not an Enemy type, or
        /// currently null.
        /// </summary>
        private static Enemy BodyOf(MonoBehaviour monster)
        {
            var kind = monster.GetType();
            if (!BodyFields.TryGetValue(kind, out var field))
            {
                field = FieldUp(kind, "enemy");
                if (field != null && !typeof(Enemy).IsAssignableFrom(field.FieldType))
                    field = null;
                BodyFields[kind] = field;
            }
            var body = field == null ? null : field.GetValue(monster) as Enemy;
            return body != null ? body : monster.GetComponentInParent<Enemy>();
        }

        /// <summary>
        /// Walks from the type up toward MonoBehaviour and returns the first declared field with
        /// that name, so a field on a script base class is found; MonoBehaviour and its own bases
        /// are never searched.
        /// </summary>
        private static FieldInfo FieldUp(Type kind, string name)
        {
            for (var type = kind; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var field = type.GetField(name, Declared);
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// At most once per 1.5 s per duck. Only the host makes the duck release its grab, while
        /// the hearts appear 0.9 m above the duck whether or not this is the host.
        /// </summary>
        private static void Pet(EnemyDuck duck, Enemy body)
        {
            int id = duck.GetInstanceID();
            float now = Time.unscaledTime;
            if (PettedAt.TryGetValue(id, out float last) && now - last < 1.5f)
                return;
            PettedAt[id] = now;
            if (World.Host && body.Rigidbody != null)
                body.Rigidbody.GrabRelease(false, 1f);
            HeartPuff.Pop(duck.transform.position + new Vector3(0f, 0.9f, 0f));
        }

        /// <summary>
        /// Only replaces a null result. __0 is the reference position and __1 is used as a minimum
        /// distance raised to at least 15: with __1 of 10, points 15 m or more away qualify. Points
        /// in truck rooms are skipped and one qualifying point is picked at random; if none qualify
        /// the result stays null.
        /// </summary>
        private static void FarSpot(ref LevelPoint __result, Vector3 __0, float __1)
        {
            if (__result != null || !Powers.AnyUnseen())
                return;
            try
            {
                var generator = LevelGenerator.Instance;
                if (generator == null || generator.LevelPathPoints == null)
                    return;
                float minimum = Mathf.Max(15f, __1);
                var candidates = new List<LevelPoint>();
                foreach (var point in generator.LevelPathPoints)
                {
                    if (point == null)
                        continue;
                    if (point.Room != null && point.Room.Truck)
                        continue;
                    if (Vector3.Distance(point.transform.position, __0) >= minimum)
                        candidates.Add(point);
                }
                if (candidates.Count == 0)
                    return;
                __result = candidates[Random.Range(0, candidates.Count)];
                Say("walk-off", 5f, "a monster had nowhere to walk off to (nobody seen); it was given a distant point");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Skips the duck's hurt reaction when its current target is unseen.
        /// </summary>
        private static bool DuckKeepsCalm(EnemyDuck __instance)
        {
            return __instance == null || !Powers.AnyUnseen() || !Unseen(__instance.playerTarget);
        }

        /// <summary>
        /// Every sixth frame, when the dog's target is unseen: states numbered 18 to 23, which this
        /// code calls angry, switch to state 25, and 5 to 8 or 14, called following, switch to
        /// state 1, with the anger timer zeroed. Any other state is left alone.
        /// </summary>
        private static void DogCheck(EnemyElsa __instance)
        {
            if (__instance == null || !Powers.AnyUnseen() || !OnBeat(__instance))
                return;
            try
            {
                if (!Unseen(__instance.playerTarget))
                    return;
                var state = __instance.currentState;
                bool angry = (int)state >= 18 && (int)state <= 23;
                bool following = (int)state >= 5 && (int)state <= 8 || (int)state == 14;
                if (!angry && !following)
                    return;
                __instance.angryTimer = 0f;
                __instance.UpdateState(angry ? (EnemyElsa.State)25 : (EnemyElsa.State)1);
                HostPlugin.Journal.LogInfo("[no aggro] the dog dropped an unseen player while in " + state);
            }
            catch (Exception exception)
            {
                Say("dog", 5f, "dog check: " + exception.Message);
            }
        }

        /// <summary>
        /// Ends a chase on an unseen target: a running chase timer is zeroed and chasing stays
        /// disabled for at least 1.5 s, keeping any longer disable already set.
        /// </summary>
        private static void ChaseCheck(Enemy __instance)
        {
            if (__instance == null || !Powers.AnyUnseen() || !OnBeat(__instance))
                return;
            if (!Unseen(__instance.TargetPlayerAvatar))
                return;
            if (__instance.ChaseTimer > 0f)
                __instance.ChaseTimer = 0f;
            __instance.DisableChaseTimer = Mathf.Max(__instance.DisableChaseTimer, 1.5f);
        }

        /// <summary>
        /// After a monster is hurt by an object from an unseen player, stuns it for 5 s when it has
        /// a stunned state. The log line is limited to once per 4 s per health component.
        /// </summary>
        private static void StruckByUnseen(EnemyHealth __instance)
        {
            if (__instance == null || !Powers.AnyUnseen())
                return;
            try
            {
                var hitter = __instance.onObjectHurtPlayer;
                if (!Unseen(hitter))
                    return;
                var body = __instance.enemy;
                if (body == null || !body.HasStateStunned || body.StateStunned == null)
                    return;
                body.StateStunned.Set(5f);
                int id = __instance.GetInstanceID();
                if (StunNoteAt.TryGetValue(id, out float last) && Time.unscaledTime - last <= 4f)
                    return;
                StunNoteAt[id] = Time.unscaledTime;
                HostPlugin.Journal.LogInfo("[no aggro] " + body.name + " is stunned: hit by " + World.Name(hitter) + ", whom monsters do not see");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drops the investigate point when it sits under an unseen player, or, when no player owns
        /// the transform, when an unseen player stands within 2 m of it.
        /// </summary>
        private static void HunterFeels(EnemyHunter __instance)
        {
            if (__instance == null || !Powers.AnyUnseen())
                return;
            try
            {
                var spot = __instance.investigatePointTransform;
                if (spot == null)
                    return;
                var owner = spot.GetComponentInParent<PlayerAvatar>();
                bool unseen = owner != null ? Unseen(owner) : UnseenNear(spot.position, 2f);
                if (!unseen)
                    return;
                __instance.investigatePointHasTransform = false;
                __instance.investigatePointTransform = null;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// When the blocking player is unseen, reports the path as clear and empties both the
        /// blocked flag and the blocking avatar field as well as the result.
        /// </summary>
        private static void BellPath(EnemyTricycle __instance, ref bool __result)
        {
            if (!__result || __instance == null || !Powers.AnyUnseen())
                return;
            if (!Unseen(__instance.isBlockedByPlayerAvatar))
                return;
            __instance.isBlockedByPlayer = __result = false;
            __instance.isBlockedByPlayerAvatar = null;
        }

        /// <summary>
        /// Acts every sixth frame in states 1, 3, 5, 6 and 7. It lets go when either target field
        /// holds an unseen player, and in state 1 also when no player at all is seen. Letting go
        /// clears the annoyance and the actual target and switches to state 8.
        /// </summary>
        private static void ShadowCheck(EnemyShadow __instance)
        {
            if (__instance == null || !Powers.AnyUnseen() || !OnBeat(__instance))
                return;
            try
            {
                var state = __instance.currentState;
                bool first = (int)state == 1;
                if (!(first || (int)state == 3 || (int)state == 5 || (int)state == 6 || (int)state == 7))
                    return;
                if (!Unseen(__instance.playerTarget) && !Unseen(__instance.actualPlayerTarget))
                {
                    if (!first || SomeoneSeen())
                        return;
                }
                __instance.annoyed = false;
                __instance.actualPlayerTarget = null;
                __instance.UpdateState((EnemyShadow.State)8);
                if (Time.unscaledTime - _shadowNoteAt <= 3f)
                    return;
                _shadowNoteAt = Time.unscaledTime;
                HostPlugin.Journal.LogInfo("[no aggro] the shadow let an unseen player go (was " + state + ") and leaves");
            }
            catch (Exception exception)
            {
                Say("shadow", 5f, "shadow check: " + exception.Message);
            }
        }

        /// <summary>
        /// Before the popped-balloon check, removes every balloon popped by an unseen player, so
        /// the check never sees them. Keys are gathered first because removing from the dictionary
        /// while enumerating it would throw.
        /// </summary>
        private static void BalloonCheck(EnemyBirthdayBoy __instance)
        {
            if (__instance == null || !Powers.AnyUnseen())
                return;
            try
            {
                var balloons = __instance.balloons;
                if (balloons == null || balloons.Count == 0)
                    return;
                List<Vector3> popped = null;
                foreach (var pair in balloons)
                {
                    if (pair.Value == null)
                        continue;
                    var balloon = pair.Value.GetComponentInChildren<BirthdayBoyBalloon>();
                    if (balloon != null && balloon.popped && Unseen(balloon.popper))
                    {
                        if (popped == null)
                            popped = new List<Vector3>();
                        popped.Add(pair.Key);
                    }
                }
                if (popped == null)
                    return;
                foreach (var key in popped)
                    __instance.RemoveBalloon(key, true);
                Say("balloons", 4f, popped.Count + " balloon(s) popped by an unseen player were cleared as if they faded");
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[no aggro] balloons: " + exception.Message);
            }
        }

        /// <summary>
        /// Before each head Update, clears an unseen target from the head and from its controller.
        /// </summary>
        private static void HeadForgets(EnemyBombThrowerHead __instance)
        {
            if (__instance == null || !Powers.AnyUnseen())
                return;
            if (Unseen(__instance.playerTarget))
                __instance.playerTarget = null;
            var controller = __instance.controller;
            if (controller != null && Unseen(controller.playerTarget))
                controller.playerTarget = null;
        }

        /// <summary>
        /// Runs the two periodic passes on unscaled time: the no-vision list once per second and
        /// the monster rescan every 0.2 s.
        /// </summary>
        private static void Frame()
        {
            float now = Time.unscaledTime;
            if (now >= _visionAt)
            {
                _visionAt = now + 1f;
                KeepNoVision();
            }
            if (now >= _rescanAt)
            {
                _rescanAt = now + 0.2f;
                Rescan();
            }
        }

        // The director's no-vision list follows the unseen players; only entries put there by this are taken off.
        private static void KeepNoVision()
        {
            // Only the host edits the list, and only once the level is ready.
            if (!World.Host || !World.LevelReady)
                return;
            try
            {
                var director = EnemyDirector.instance;
                var list = director == null ? null : director.debugNoVision;
                if (list == null)
                    return;
                // With last pass's PutOnList {a} and unseen ids now {b}: b is added, a is removed
                // because it was put on by this code and is no longer unseen, and PutOnList
                // becomes {b}. The removal reads the old PutOnList, so it must run before the set
                // is replaced.
                foreach (var id in Powers.Unseen)
                {
                    if (!list.Contains(id))
                        list.Add(id);
                }
                list.RemoveAll(id => PutOnList.Contains(id) && !Powers.Unseen.Contains(id));
                PutOnList.Clear();
                PutOnList.UnionWith(Powers.Unseen);
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[no aggro] no-vision list: " + exception.Message);
            }
        }

        /// <summary>
        /// States numbered 3 to 5, 7 and 8 count as hunting for Rescan.
        /// </summary>
        private static bool Hunting(EnemyState mood)
        {
            int value = (int)mood;
            return value >= 3 && value <= 5 || value == 7 || value == 8;
        }

        /// <summary>
        /// Fires due walk-offs first, then for each spawned monster settles its scripts and, if its
        /// Enemy targets an unseen player in a hunting state, disables chasing for 3 s and sets
        /// state 6. ToArray takes a copy, so the spawned list can change during the pass.
        /// </summary>
        private static void Rescan()
        {
            if (!Powers.AnyUnseen() || !World.LevelReady)
                return;
            try
            {
                WalkOffDue();
                var director = EnemyDirector.instance;
                if (director == null || director.enemiesSpawned == null)
                    return;
                foreach (var parent in director.enemiesSpawned.ToArray())
                {
                    if (parent == null || !parent.Spawned)
                        continue;
                    Forget(parent);
                    var enemy = parent.Enemy;
                    if (enemy != null && Unseen(enemy.TargetPlayerAvatar) && Hunting(enemy.CurrentState))
                    {
                        enemy.DisableChase(3f);
                        enemy.CurrentState = (EnemyState)6;
                    }
                }
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[no aggro] rescan: " + exception.Message);
            }
        }

        /// <summary>
        /// Measures each type once; a type that throws while measured is cached as null and never
        /// retried.
        /// </summary>
        private static Shape ShapeOf(Type kind)
        {
            if (Shapes.TryGetValue(kind, out var shape))
                return shape;
            try
            {
                shape = Measure(kind);
            }
            catch (Exception)
            {
                shape = null;
            }
            Shapes[kind] = shape;
            return shape;
        }

        // A monster script with player fields and a state enum it switches through UpdateState.
        private static Shape Measure(Type kind)
        {
            string name = kind.Name;
            if (kind.Assembly != typeof(Enemy).Assembly)
                return null;
            if (!name.StartsWith("Enemy", StringComparison.Ordinal) && !name.StartsWith("BirthdayBoy", StringComparison.Ordinal))
                return null;
            // EnemyElsa and EnemyShadow are handled by DogCheck and ShadowCheck instead.
            if (Shared.Contains(name) || name == "EnemyElsa" || name == "EnemyShadow")
                return null;
            // PlayerAvatar fields are collected from the type and each base below MonoBehaviour;
            // currentState is taken from the most derived type that declares it.
            var targets = new List<FieldInfo>();
            FieldInfo state = null;
            for (var type = kind; type != null && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(Declared))
                {
                    if (field.FieldType == typeof(PlayerAvatar))
                        targets.Add(field);
                }
                if (state == null)
                    state = type.GetField("currentState", Declared);
            }
            // A shape needs at least one player field and an enum currentState. Switch can still
            // stay null when no UpdateState takes exactly that enum, and Settle then leaves the
            // state alone.
            if (targets.Count == 0 || state == null || !state.FieldType.IsEnum)
                return null;
            var shape = new Shape { Targets = targets.ToArray(), State = state, Names = Enum.GetNames(state.FieldType) };
            foreach (var method in kind.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                var parameters = method.Name == "UpdateState" ? method.GetParameters() : null;
                if (parameters != null && parameters.Length == 1 && parameters[0].ParameterType == state.FieldType)
                {
                    shape.Switch = method;
                    break;
                }
            }
            return shape;
        }

        /// <summary>
        /// Ordinal, so case-sensitive: Chase matches ChaseBegin but not chasing.
        /// </summary>
        private static bool Mentions(string state, string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                if (state.IndexOf(words[i], StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the monster's MonoBehaviours, inactive ones included, at most every 5 seconds per
        /// EnemyParent, and settles each one still present; an exception is logged and ends this
        /// monster's pass.
        /// </summary>
        private static void Forget(EnemyParent parent)
        {
            try
            {
                int id = parent.GetInstanceID();
                bool fresh = Parts.TryGetValue(id, out var parts) && PartsRead.TryGetValue(id, out float readAt)
                             && Time.unscaledTime - readAt <= 5f;
                if (!fresh)
                {
                    parts = parent.GetComponentsInChildren<MonoBehaviour>(true);
                    Parts[id] = parts;
                    PartsRead[id] = Time.unscaledTime;
                }
                foreach (var part in parts)
                {
                    if (part != null)
                        Settle(part);
                }
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[no aggro] forget: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the first target field holding an unseen player, or null.
        /// </summary>
        private static PlayerAvatar HeldUnseen(Shape shape, MonoBehaviour part)
        {
            foreach (var field in shape.Targets)
            {
                var player = field.GetValue(part) as PlayerAvatar;
                if (player != null && Unseen(player))
                    return player;
            }
            return null;
        }

        /// <summary>
        /// Nulls every target field that holds an unseen player; fields holding seen players keep
        /// them.
        /// </summary>
        private static void ClearUnseen(Shape shape, MonoBehaviour part)
        {
            foreach (var field in shape.Targets)
            {
                var player = field.GetValue(part) as PlayerAvatar;
                if (player != null && Unseen(player))
                    field.SetValue(part, null);
            }
        }

        /// <summary>
        /// The empty string, for a null value or a failed read, makes Settle stop.
        /// </summary>
        private static string StateName(Shape shape, MonoBehaviour part)
        {
            try
            {
                object value = shape.State.GetValue(part);
                return value == null ? "" : value.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the first wanted name the enum defines, in the order given, so Idle is chosen
        /// over Roam.
        /// </summary>
        private static string FirstKnown(string[] names, params string[] wanted)
        {
            foreach (var name in wanted)
            {
                if (Array.IndexOf(names, name) >= 0)
                    return name;
            }
            return null;
        }

        /// <summary>
        /// Works only on scripts holding an unseen player. A state that is not hostile is left as
        /// it is, except that exact QuietStates names lose their unseen targets. A hostile one, on
        /// the host only, has its unseen targets cleared and switches to Idle, else Roam, else
        /// Leave.
        /// </summary>
        private static void Settle(MonoBehaviour part)
        {
            var shape = ShapeOf(part.GetType());
            var held = shape == null ? null : HeldUnseen(shape, part);
            string state = held == null ? "" : StateName(shape, part);
            if (state.Length < 1)
                return;
            if (!Mentions(state, AttackWords) || Mentions(state, HandsOffWords))
            {
                if (Array.IndexOf(QuietStates, state) >= 0)
                    ClearUnseen(shape, part);
                return;
            }
            if (shape.Switch == null || !World.Host)
                return;
            // Example: a script in ChaseBegin whose enum has Idle and Leave goes to Idle, gets a
            // 0.25 s stun, and is queued to switch to Leave 0.7 s later.
            string calm = FirstKnown(shape.Names, "Idle", "Roam");
            if (calm == null)
                calm = FirstKnown(shape.Names, "Leave");
            if (calm == null)
                return;
            try
            {
                ClearUnseen(shape, part);
                shape.Switch.Invoke(part, new object[] { Enum.Parse(shape.State.FieldType, calm) });
                bool stunned = ShortStun(part);
                // When the calm state is Leave itself the entry is still queued, but WalkOffDue
                // ignores it since the state is then neither Idle nor Roam.
                if (Array.IndexOf(shape.Names, "Leave") >= 0)
                    WalkOffAt[part] = Time.unscaledTime + 0.7f;
                string kind = part.GetType().Name;
                Say(kind, 4f, kind + " let go of " + World.Name(held) + " (" + state + " to " + calm
                              + (stunned ? ", with a short stun to reset its pose" : "") + "), it walks off next");
            }
            catch (Exception exception)
            {
                HostPlugin.Journal.LogWarning("[no aggro] " + part.GetType().Name + " stayed in " + state + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Stuns the monster for 0.25 s when an EnemyStateStunned exists under its EnemyParent,
        /// inactive objects included, and reports whether it did.
        /// </summary>
        private static bool ShortStun(MonoBehaviour part)
        {
            try
            {
                var parent = part.GetComponentInParent<EnemyParent>();
                var stun = parent == null ? null : parent.GetComponentInChildren<EnemyStateStunned>(true);
                if (stun == null)
                    return false;
                stun.Set(0.25f);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Host only. Due entries are gathered before removal because the dictionary cannot change
        /// while enumerated. Each is removed whether or not it acts; a destroyed or inactive script
        /// is dropped, and one that has moved out of Idle and Roam is not forced to Leave.
        /// </summary>
        private static void WalkOffDue()
        {
            if (WalkOffAt.Count == 0 || !World.Host)
                return;
            float now = Time.unscaledTime;
            var due = new List<MonoBehaviour>();
            foreach (var pair in WalkOffAt)
            {
                if (now >= pair.Value)
                    due.Add(pair.Key);
            }
            foreach (var part in due)
            {
                WalkOffAt.Remove(part);
                if (part == null || !part.isActiveAndEnabled)
                    continue;
                try
                {
                    var shape = ShapeOf(part.GetType());
                    if (shape == null || shape.Switch == null)
                        continue;
                    string state = StateName(shape, part);
                    if (state != "Idle" && state != "Roam")
                        continue;
                    shape.Switch.Invoke(part, new object[] { Enum.Parse(shape.State.FieldType, "Leave") });
                    string kind = part.GetType().Name;
                    Say("leave " + kind, 4f, kind + " is calm again and walks off");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// PlayerAvatar target fields, the currentState field, the UpdateState method taking that
        /// enum, which may be null, and the enum's names.
        /// </summary>
        private sealed class Shape
        {
            internal FieldInfo[] Targets;
            internal FieldInfo State;
            internal MethodInfo Switch;
            internal string[] Names;
        }

        /// <summary>
        /// A one-off burst of heart particles; after any failure it stops trying for the rest of
        /// the run.
        /// </summary>
        private static class HeartPuff
        {
            private static Material _paint;
            private static bool _broken;

            internal static void Pop(Vector3 where)
            {
                if (_broken)
                    return;
                try
                {
                    var material = Paint();
                    if (material == null)
                        return;
                    var holder = new GameObject("AIO hearts");
                    holder.transform.position = where;
                    var particles = holder.AddComponent<ParticleSystem>();
                    // The new particle system is stopped and cleared first because Unity does not
                    // allow main.duration to change while the system plays.
                    particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                    var main = particles.main;
                    main.duration = 1f;
                    main.loop = false;
                    main.playOnAwake = false;
                    main.maxParticles = 12;
                    main.startLifetime = 1.6f;
                    main.startSpeed = 0.5f;
                    main.startSize = 0.28f;
                    // Negative gravity makes the hearts drift slowly upward.
                    main.gravityModifier = -0.08f;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.25f, 0.45f), new Color(1f, 0.55f, 0.7f));

                    var emission = particles.emission;
                    emission.enabled = true;
                    emission.rateOverTime = 0f;
                    // No continuous emission; a single burst of 6 particles at the start.
                    emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)6) });

                    var shape = particles.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.45f;

                    var fade = new Gradient();
                    // Alpha stays full until 60% of each particle's lifetime and then fades to
                    // zero.
                    fade.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
                    var overLifetime = particles.colorOverLifetime;
                    overLifetime.enabled = true;
                    overLifetime.color = new ParticleSystem.MinMaxGradient(fade);

                    var renderer = holder.GetComponent<ParticleSystemRenderer>();
                    renderer.renderMode = ParticleSystemRenderMode.Billboard;
                    renderer.sharedMaterial = material;
                    particles.Play();
                    // Destroyed after 3.5 s, beyond the 1 s duration plus the 1.6 s particle
                    // lifetime.
                    Object.Destroy(holder, 3.5f);
                }
                catch (Exception exception)
                {
                    _broken = true;
                    HostPlugin.Journal.LogWarning("[no aggro] hearts: " + exception.Message);
                }
            }

            /// <summary>
            /// Builds the heart material once and caches it; a missing shader sets _broken, so
            /// later calls return null at once.
            /// </summary>
            private static Material Paint()
            {
                if (_paint != null || _broken)
                    return _paint;
                Shader shader = null;
                // The first of these shaders that exists is used.
                foreach (var name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default" })
                {
                    shader = Shader.Find(name);
                    if (shader != null)
                        break;
                }
                if (shader == null)
                {
                    _broken = true;
                    return null;
                }
                var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                var pixels = new Color32[4096];
                // Each pixel takes four samples on a 2 by 2 grid at quarter offsets, mapped to
                // -1..1; alpha is the share inside the heart, so 0, 63, 127, 191 or 255. For
                // column 0, sample 0, u is 0.25/64*2-1, about -0.992.
                for (int row = 0; row < 64; row++)
                {
                    for (int column = 0; column < 64; column++)
                    {
                        int hits = 0;
                        for (int sample = 0; sample < 4; sample++)
                        {
                            float u = (column + 0.25f + 0.5f * (sample & 1)) / 64f * 2f - 1f;
                            float v = (row + 0.25f + 0.5f * (sample >> 1)) / 64f * 2f - 1f;
                            if (InHeart(u, v))
                                hits++;
                        }
                        pixels[row * 64 + column] = new Color32(255, 255, 255, (byte)(hits * 255 / 4));
                    }
                }
                texture.SetPixels32(pixels);
                // makeNoLongerReadable true uploads the pixels and frees the CPU copy, so the
                // texture cannot be read or edited afterwards.
                texture.Apply(false, true);
                _paint = new Material(shader);
                _paint.mainTexture = texture;
                return _paint;
            }

            /// <summary>
            /// Two circles of radius 0.46 (0.2116 is its square) centred at u ±0.44, v 0.3 form the
            /// lobes; below them a triangle narrows from half-width 0.8632 at v 0.3 to a point at v
            /// -0.9. At u 0, v 0.3 the lobe test gives 0.1936, inside. Texture rows count from the
            /// bottom, so the point faces down.
            /// </summary>
            private static bool InHeart(float u, float v)
            {
                float x = Mathf.Abs(u) - 0.44f;
                float y = v - 0.3f;
                if (x * x + y * y <= 0.2116f)
                    return true;
                if (v > 0.3f || v < -0.9f)
                    return false;
                float halfWidth = (v - -0.9f) / 1.2f * 0.8632f;
                return Mathf.Abs(u) <= halfWidth;
            }
        }
    }
}
