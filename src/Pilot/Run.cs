/*
 * Drives one physics cart by itself for the host. Command measures the cart, picks a target (the
 * caller, the truck or an extraction) and starts a trip in the Planning stage. Drive then moves
 * the trip forward one step per call, with its velocity changes scaled by Time.fixedDeltaTime.
 * Replan turns Planning into a route, and FollowRoute runs Driving: it steers, holds height, looks
 * for blockers, pits and being stuck, and may switch to BackingUp or back to Planning. Finish ends
 * a trip and, unless a new order took over, restores the cart's material, damping, held loot and
 * lying bodies. All instances share the static Posts table of routes and the static hit buffers,
 * so every query's results are read before another query reuses an array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using AllInOneHost.Game;
using AllInOneHost.Features;

namespace AllInOneHost.Pilot
{
    internal sealed class Run
    {
        /// <summary>
        /// Cached mask for the "Default" layer. A value of -1 means it has not been looked up yet,
        /// so the lookup runs on first use of Walls rather than when the class loads.
        /// </summary>
        private static int _defaultMask = -1;
        /// <summary>
        /// Layer mask for the floor, wall and drop raycasts and the cart-box checks. Only colliders
        /// on the "Default" layer count, so these probes do not see colliders on other layers.
        /// </summary>
        private static int Walls
        {
            get { if (_defaultMask < 0) _defaultMask = LayerMask.GetMask(new[] { "Default" }); return _defaultMask; }
        }

        internal const int Replaced = -1; // Drive(): a new order took the cart over, the line stays as it is
        /// <summary>
        /// Result kinds passed to Finish. Stopped clears the line, Arrived shows the parked line,
        /// and Failed shows the no-route line and records when and where the cart gave up, so
        /// Command can turn down the same order for a moment.
        /// </summary>
        internal const int Stopped = 0; internal const int Arrived = 1; internal const int Failed = 2;
        /// <summary>
        /// Half width used when Measure cannot read the cart's colliders; it is also halfW's
        /// starting value.
        /// </summary>
        internal const float DefaultHalfWidth = 0.62f;
        /// <summary>
        /// Extra gap kept from a followed player. For Call the arrival distance is halfL +
        /// BodyRadius() + PlayerGap, for example 1.13 + 0.4 + 0.5 = 2.03 m from the player's
        /// position.
        /// </summary>
        private const float PlayerGap = 0.5f;
        private const float OpenDistance = 5f;      // the extraction's button is pressed this close to the target
        private const float FrontDistance = 4f;     // how far in front of an extraction the cart lines up
        /// <summary>
        /// Player radius that BodyRadius returns when the standing collider cannot be read or has
        /// an implausible size.
        /// </summary>
        private const float DefaultRadius = 0.4f;
        /// <summary>
        /// Look-ahead used on stairs in place of the speed-based reach, so the aim point stays
        /// close and the cart follows the flight closely.
        /// </summary>
        private const float StairsAim = 0.7f;
        /// <summary>
        /// The lowest pace WantedPace ever returns, so the cart keeps creeping forward even at the
        /// very end of a route.
        /// </summary>
        private const float Crawl = 0.5f;
        /// <summary>
        /// How many times one trip may keep out a spot and plan again because a fixed object or a
        /// failed fit lies on the route. Command resets the count.
        /// </summary>
        private const int PoleFixLimit = 8;
        /// <summary>
        /// Default cart height. LevelPartsOut also uses it, before any cart has been measured, to
        /// decide which laser beams hang low enough to matter.
        /// </summary>
        private const float StandardTall = 1.05f;
        /// <summary>
        /// Marker that HeldBack sets as the blocker description when DropAhead finds a drop.
        /// Describe never produces this text, so comparing against it picks out only that case.
        /// </summary>
        private const string Drop = "a drop";
        /// <summary>
        /// How many times CheckStuck backs straight out of the same narrow spot and tries the same
        /// way again before it plans round the spot.
        /// </summary>
        private const int DoorRetries = 3;
        /// <summary>
        /// Reversing speed in m/s. Each reversing time is a distance divided by this value.
        /// </summary>
        private const float BackSpeed = 1.5f;
        /// <summary>
        /// Bit flags in the per-point tags list filled by Tracer.Tag. One point can carry both
        /// flags.
        /// </summary>
        private const byte DoorTag = 1;
        private const byte NarrowTag = 2;

        /// <summary>
        /// The cart this instance drives for its whole life. body and grab are looked up again on
        /// every Command.
        /// </summary>
        internal readonly PhysGrabCart Cart;
        private Rigidbody body;
        private PhysGrabObject grab;
        /// <summary>
        /// The cart's number shown in notices and log lines; it is read again from Ghost on each
        /// Command.
        /// </summary>
        internal int Number;
        internal int Faults;

        /// <summary>
        /// What the current or last order asked for. Active compares against it, so giving the same
        /// order twice stops the trip.
        /// </summary>
        internal Errand Job;
        /// <summary>
        /// True from a successful Command until Finish is called with any kind other than Replaced.
        /// </summary>
        internal bool Going;
        private Stage stage;
        /// <summary>
        /// Where the trip ends. For Call, every Replan refreshes it from follow. For an extraction,
        /// ReachedEnd moves it from the front spot to the middle and then to the extraction's own
        /// position.
        /// </summary>
        private Vector3 goal;
        /// <summary>
        /// Transform of the followed player for Call, and null for other orders. Most methods use
        /// this to tell a follow trip from the rest.
        /// </summary>
        private Transform follow;
        private PlayerAvatar followWho;
        // the extraction the target point belongs to
        private ExtractionPoint pad;
        private bool padInside;                      // driving onto the extraction now
        private bool padPressed;                     // the button has been pressed for this target
        private bool straightIn;                     // already driving straight into the pad
        private bool frontGoal;       // the target is the spot in front of the extraction
        /// <summary>
        /// When the current Planning stage began. Drive stops waiting for the maps 6 s after it.
        /// </summary>
        private float planStart;
        /// <summary>
        /// Time of the last Replan or queued replan. Many checks wait at least a second after it,
        /// so a replan is not asked for on every step.
        /// </summary>
        private float lastPlan;
        /// <summary>
        /// Retry counters. doorTries and stairTries count stuck events near the same spot
        /// (doorSpot, stairSpot) and go back to 1 when the cart gets stuck somewhere new.
        /// climbTries limits ReachedEnd to three new plans toward a player on another level.
        /// </summary>
        private int doorTries;
        private int stairTries;
        private int climbTries;
        private Vector3 doorSpot;
        private Vector3 stairSpot;
        /// <summary>
        /// While true, Reverse backs up without the alternating wiggle.
        /// </summary>
        private bool reverseStraight;

        /// <summary>
        /// Route points in world space. seg is the index of the leg the cart is on and segT its
        /// fraction from 0 to 1, both set by Progress; AimPoint, LeftToGo and Beyond measure from
        /// that point.
        /// </summary>
        private List<Vector3> path;
        private int seg;
        private float segT;
        /// <summary>
        /// Flat distance from the cart to the nearest nearby leg. Above 1.2 m, FollowRoute plans
        /// again.
        /// </summary>
        private float offPath;
        private float pathHeight;   // the cart's height above the route's height, measured where it is now
        /// <summary>
        /// Planning attempts that returned no points at all. On the third such attempt the trip
        /// fails.
        /// </summary>
        private int rejected;
        // Where the cart last gave up, and when: the same order right away gets the same answer.
        private float failTime;
        private Vector3 failGoal, failPos;
        /// <summary>
        /// Countdown in seconds to the next check of whether the followed player has moved away
        /// from goal.
        /// </summary>
        private float followCheck;
        private string blockerDesc;
        // the cart is driven by its back
        private bool facingBack;
        private bool climbing;
        private float yawWant;
        private float stall;
        private float stepUp;
        internal float AskedSpeed;
        private float nextProbe;
        /// <summary>
        /// blockedSince marks when the Waiting stage began and clearSince when the way was last
        /// seen clear. HeldBack uses the first for its patience and the second for ClearWait.
        /// </summary>
        private float blockedSince;
        private float clearSince;
        private float lastYieldMsg;
        /// <summary>
        /// End time of the current BackingUp stage. Reverse switches to Planning once it passes.
        /// </summary>
        private float reverseUntil;
        private float lastDoor;
        private float lastStraight;
        private Vector3 blockerPos;
        private bool blockerAtGoal;
        /// <summary>
        /// Position and time that CheckStuck measures progress from. They are reset whenever the
        /// asked speed is low or a check window ends.
        /// </summary>
        private Vector3 stuckRef;
        private float stuckRefTime;
        /// <summary>
        /// Stuck events in this trip. More than five ends the trip as failed, while door and stair
        /// retries hand one back.
        /// </summary>
        private int reverses;
        private Vector3 reverseDir;
        private float lastDiag;
        /// <summary>
        /// Whether Glide has put the slippery material on; it keeps Glide from swapping materials
        /// again.
        /// </summary>
        private bool slippery;
        private bool posDrive;       // the body does not answer the pushing, so it is moved directly
        /// <summary>
        /// Seconds the body has not followed its asked speed. Once this passes Push's patience, the
        /// trip switches to moving the body by position.
        /// </summary>
        private float unresp;
        private float diagNext;      // the first seconds of a run are written down for diagnosis
        /// <summary>
        /// Start of the trip's driving. It is reset when the first route is accepted, so
        /// FirstSeconds and Push's short early patience count from the first wheel turn, not from
        /// planning.
        /// </summary>
        private float tripStart;
        private Vector3 diagPos;
        // player bodies on board
        private int riders;
        // the real mass of everyone on board
        private float riderMass;
        /// <summary>
        /// The body whose linear damping NoDrag switched off, and the value it had, so that exact
        /// body gets its damping back.
        /// </summary>
        private Rigidbody dampBody;
        private float dampWas;
        /// <summary>
        /// End of the crawl cap. LiveBlocker renews it for 0.5 s on each probe while something
        /// alive is close ahead.
        /// </summary>
        private float slowUntil;
        private float lastDetour;     // don't swerve round the same body again straight away
        private float crawlSince;
        /// <summary>
        /// Extra allowance in FollowRoute's ends-short test. Every assignment here sets it to 0, so
        /// the test compares against 1 m.
        /// </summary>
        private float endExt;
        // how fast the cart may be going, eased toward the wanted pace
        private float paceWant;
        private float creatureLog;
        private int detours;
        /// <summary>
        /// The largest remaining distance seen in this trip and the current remaining distance,
        /// exposed through LineWhole and LineLeft; lineWhole only grows during a trip.
        /// </summary>
        private float lineWhole;
        private float lineLeft;
        private float lineUntil;
        internal int LineMode;          // 1 driving, 2 arrived, 3 failed
        private float gas;          // rises while the cart is pinned against a step
        /// <summary>
        /// Current sideways shift of the aim point from CentreShift. It eases back to 0 in
        /// doorways.
        /// </summary>
        private float centreOff;
        /// <summary>
        /// Height of the cart's bottom above the floor at which a step-up lift stops.
        /// </summary>
        private float stepCap;
        /// <summary>
        /// Last time ShieldLoot ran; it runs at most every 0.3 s.
        /// </summary>
        private float cargoAt;
        // loot in the cart, held at its spot in the cart's layout while it drives
        private List<Cargo> held;
        private float stuckDiagAt;
        // the cart's own way round a stretch another cart's route takes too
        private bool viaOn;
        /// <summary>
        /// The side point the cart's own way passes through while viaOn is set. OwnWay plans
        /// through it until the cart is within 3 m of it.
        /// </summary>
        private Vector3 via;
        /// <summary>
        /// Last time OwnWay looked for a way round other carts' routes. It looks at most every 3 s.
        /// </summary>
        private float ownRouteAt;
        private int poleFixes;
        /// <summary>
        /// Set once the kept-out spots have been forgotten for a retry, so Replan does that at most
        /// once per trip.
        /// </summary>
        private bool cleanRetry;
        /// <summary>
        /// False until the first route of a trip is accepted, which then resets the diagnostics and
        /// the stuck reference.
        /// </summary>
        private bool wheelsTurning;
        /// <summary>
        /// Filled by Occupied for the blocker it reports. HeldBack, StillThing and LiveBlocker read
        /// them right after FindBlocker.
        /// </summary>
        private bool blockerLiving;
        private Collider blockerCol;
        /// <summary>
        /// Until this time FollowRoute raises the pace to drive through an enemy on purpose.
        /// </summary>
        private float ramUntil;
        private float ramLog;
        private float edgeLog;
        /// <summary>
        /// Where the last drop was found and how often HeldBack has planned round it. A drop more
        /// than 2 m away starts the count again.
        /// </summary>
        private Vector3 dropSpot;
        private int dropTries;
        private float pushLog;
        /// <summary>
        /// trailBack is set when the current reverse follows the cart's own trail; trailGap is how
        /// far that trail point lies.
        /// </summary>
        private bool trailBack;
        private float trailGap;
        // the geometry the cart drives with, measured when it is ordered
        private float halfW = DefaultHalfWidth;
        private float halfL = 1.13f;
        private float tall = StandardTall;
        private float floorY = -0.5f;       // its bottom, relative to the cart's origin
        /// <summary>
        /// Instance ids of grab objects StillThing has already handled. Ignore passes them, so each
        /// heavy object is dealt with only once per trip.
        /// </summary>
        private readonly HashSet<int> ignored = new HashSet<int>();
        /// <summary>
        /// Remaining-route distance at which the trip counts as arrived. Command sets it per order,
        /// and it becomes 0.5 m when driving onto an extraction.
        /// </summary>
        private float arrive = 0.8f;
        private float rest = float.NaN;     // the path height when the trip started
        private readonly HashSet<int> riderIds = new HashSet<int>();
        /// <summary>
        /// Last time CountRiders ran. Starting at -99 makes its first call after Command count
        /// right away.
        /// </summary>
        private float ridersAt = -99f;
        private float slowSpeed = 9f;        // pace allowed near something alive
        private string crawlDesc = "";
        /// <summary>
        /// Per-point door/narrow flags and free room, kept parallel to path. Tagged checks that the
        /// counts still match.
        /// </summary>
        private readonly List<byte> tags = new List<byte>();
        private readonly List<float> room = new List<float>();
        /// <summary>
        /// Name of the map the current route was planned on. TagRoute uses it to get the matching
        /// filter and radius.
        /// </summary>
        private string map = "";
        /// <summary>
        /// Tumbling player bodies held in the cart. The list is replaced with a new one when they
        /// are let go or an error happens.
        /// </summary>
        private List<Lying> lying = new List<Lying>();
        private readonly List<Vector3> trail = new List<Vector3>();   // where the cart has been, newest last
        /// <summary>
        /// Set by WayOut to whether any of its eight directions reached free floor. CheckStuck
        /// falls back to the trail when none did.
        /// </summary>
        private bool escapeFound = true;

        /// <summary>
        /// A player's body radius, cached once it has been read from a plausible standing collider;
        /// -1 means not read yet.
        /// </summary>
        private static float _bodyRadius = -1f;
        /// <summary>
        /// Non-alloc query buffers shared by every Run. Each method reads or clears the entries it
        /// got before another query reuses the array.
        /// </summary>
        private static readonly RaycastHit[] FloorHits = new RaycastHit[8];
        private static readonly float[] Lengthwise = new float[] { 0f, 0.85f, -0.85f };
        private static readonly RaycastHit[] InHits = new RaycastHit[32];
        private static readonly Collider[] Near = new Collider[24];
        private static readonly RaycastHit[] SideHits = new RaycastHit[8];
        private static readonly RaycastHit[] StandHits = new RaycastHit[40];
        /// <summary>
        /// Published routes of all driving carts, keyed by the cart's instance id. OtherRoutes
        /// removes entries whose cart or points are gone.
        /// </summary>
        private static readonly Dictionary<int, Posted> Posts = new Dictionary<int, Posted>();
        private static int _hingeLayer = -1;
        private static int _movingLayers = -1;
        private static readonly Collider[] Fixed = new Collider[64];
        private static readonly Collider[] PadParts = new Collider[256];
        /// <summary>
        /// Whether the kept-out extraction parts are still written to the log one by one. It turns
        /// off after the first pass that finds any.
        /// </summary>
        private static bool _padPartsShown = true;

        // player bodies lying in the cart: their tumble state and the local spot they lie in
        private sealed class Lying
        {
            internal PlayerTumble Body;
            internal Vector3 Spot;
            internal Quaternion Turn;
            /// <summary>
            /// Cart-collider and body-collider pairs with collision turned off, handed to Pins when
            /// the body is let go so the pairs can be dealt with there.
            /// </summary>
            internal readonly List<KeyValuePair<Collider, Collider>> Apart =
                new List<KeyValuePair<Collider, Collider>>();
        }
        // objects the cart holds at a fixed spot in its layout
        private sealed class Cargo
        {
            internal Rigidbody Body;
            internal Vector3 Spot;
            internal Quaternion Turn;
        }
        // a cart publishes its route, so others can keep off the same corridor
        private sealed class Posted
        {
            internal PhysGrabCart Cart;
            /// <summary>
            /// The poster's path list itself, as assigned by PostRoute, so a later replan or swerve
            /// that assigns a new list needs another PostRoute to show.
            /// </summary>
            internal List<Vector3> Points;
        }

        /// <summary>
        /// Idle means no trip. Planning waits for the maps and then calls Replan. Driving follows
        /// the route. Waiting stands still behind a blocker. BackingUp reverses along reverseDir
        /// until reverseUntil.
        /// </summary>
        private enum Stage { Idle, Planning, Driving, Waiting, BackingUp }

        internal Run(PhysGrabCart cart) { Cart = cart; Number = Ghost.NumberOf(cart); }

        internal float HalfWidth { get { return halfW; } }

        internal float LineWhole { get { return lineWhole; } }
        internal float LineLeft { get { return lineLeft; } }
        /// <summary>
        /// The driving line shows for as long as the trip runs. The parked and no-route lines show
        /// until the time Line set.
        /// </summary>
        internal bool LineShown
        {
            get
            {
                if (LineMode == Ghost.LineNone) return false;
                if (LineMode == Ghost.LineDriving) return Going;
                return Time.time <= lineUntil;
            }
        }

        /// <summary>
        /// True only while this cart runs a trip for the same errand, which Command takes as a
        /// request to stop.
        /// </summary>
        internal bool Active(Errand errand) { return Going && Job == errand && stage != Stage.Idle; }

        internal bool Rolling { get { return Going && stage == Stage.Driving; } }

        /// <summary>
        /// Sets the line mode and how long it stays shown after now. A time of 0 suits the driving
        /// line, which LineShown ties to Going instead.
        /// </summary>
        private void Line(int mode, float seconds) { LineMode = mode; lineUntil = Time.time + seconds; }

        private void Tell(string text, bool failure) { Ghost.Notice(text, failure, Number); }
        private void Log(string text) { HostPlugin.Journal.LogInfo("[pilot] cart " + Number + ": " + text); }

        private static Vector3 Flat(Vector3 v) { return Atlas.Flat(v); }
        private static float FlatGap(Vector3 a, Vector3 b) { return Flat(a - b).magnitude; }

        /// <summary>
        /// A player holding the cart. Any exception while reading the grab list counts as not held.
        /// </summary>
        private bool Held()
        {
            try { return grab != null && grab.playerGrabbing != null && grab.playerGrabbing.Count > 0; }
            catch (Exception) { return false; }
        }

        // ------------------------------------------------------------------ background orders

        internal void Command(Errand errand, PlayerAvatar me)
        {
            // Times the whole command for the log. Every early return below leaves a trip that is
            // already running untouched.
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            // The same order on a cart that is already running it stops that trip instead of
            // starting a new one.
            if (Active(errand)) { Finish("stopped by you", Stopped); return; }
            Number = Ghost.NumberOf(Cart);
            body = Cart.GetComponent<Rigidbody>();
            grab = Cart.GetComponent<PhysGrabObject>();
            if (body == null) { Tell("that cart has no physics body", true); return; }
            // A cart someone holds is refused, because Drive would hand control back on its first
            // step anyway.
            if (Held()) { Tell("hands on the cart, can't drive it", true); return; }

            // a new order just takes over: the old trip may end a frame later, and then it
            // has to leave the new order alone instead of switching it off
            if (Going) Finish("new command", Replaced);

            // Measuring comes first, because the arrival distance, the map preparation and every
            // box probe below use halfW, halfL, tall and floorY.
            Measure();
            Job = errand;
            Going = true;
            pad = null;
            padInside = padPressed = straightIn = false;
            // Per-trip memory is cleared: objects already handled, follow target, retry counters,
            // the trail and the forgotten-keepout flag.
            ignored.Clear();
            follow = null;
            followWho = null;
            rejected = reverses = poleFixes = climbTries = 0;
            cleanRetry = false;
            trail.Clear();
            trailBack = false;
            Atlas.ForgetPassing();
            KeepOutPadParts();

            string why;
            // With no target, everything Glide, NoDrag and the holders could have changed is
            // undone directly, since a replaced trip skipped Finish's teardown.
            if (!FindGoal(errand, me, out why))
            {
                Glide(false); LetGoOfCargo(); LetGoOfLying(); NoDrag(false);
                Going = false; stage = Stage.Idle;
                Tell(why, true); Line(Ghost.LineNoRoute, 2.5f);
                return;
            }

            // Repeat-failure guard: within 3 s of a failure, a target within 1 m of the failed one
            // and a cart within 0.5 m of where it stood get the same answer without planning, e.g.
            // a player who moved 0.6 m.
            Vector3 ask = follow != null ? follow.position : goal;
            if (Time.time - failTime < 3f)
            {
                Vector3 sameSpot = ask - failGoal;
                if (sameSpot.magnitude < 1f
                    && (Cart.transform.position - failPos).magnitude < 0.5f)
                {
                    Tell("still no route there", true);
                    Line(Ghost.LineNoRoute, 2.5f);
                    Glide(false); LetGoOfCargo(); LetGoOfLying(); NoDrag(false);
                    Going = false; stage = Stage.Idle; follow = null; followWho = null;
                    return;
                }
            }

            // Arrival distance: just outside a followed player's body, or 0.8 m from any other
            // target.
            arrive = follow != null ? halfL + BodyRadius() + PlayerGap : 0.8f;
            rest = float.NaN;
            path = null;
            lineLeft = lineWhole = 0f;
            // The slippery material and zero damping stay on for the whole trip, until Finish or a
            // failed Command puts them back.
            Glide(true);
            NoDrag(true);
            riders = 0; riderMass = 0f; ridersAt = -99f; // a body that arrived with the order is counted now
            paceWant = 0f;
            endExt = 0f;
            lastDetour = 0f;
            crawlSince = 0f;
            slowUntil = 0f;
            detours = 0;
            // Planning starts now, and Drive replans once the maps for this width are ready or 6 s
            // have passed.
            stage = Stage.Planning;
            planStart = Time.time;
            // First check of whether the followed player has moved comes 2 s into the trip.
            followCheck = 2f;
            stepUp = stall = AskedSpeed = 0f;
            yawWant = 0f;
            facingBack = false;
            viaOn = false;
            ownRouteAt = 0f;
            centreOff = 0f;
            gas = 0f;
            held = null;
            posDrive = false;
            diagNext = unresp = 0f;
            // The stuck check and the diagnostics start counting from here; Replan starts them
            // again when the first route is accepted.
            tripStart = Time.time;
            wheelsTurning = false;
            diagPos = Cart.transform.position;
            blockedSince = 0f;
            clearSince = Time.time;
            ramUntil = 0f;
            dropTries = 0;
            dropSpot = Vector3.zero;
            stuckRef = Cart.transform.position;
            stuckRefTime = Time.time;
            // The driving line shows from now; its time does not matter while Going is true.
            Line(Ghost.LineDriving, 0f);
            Log(Ghost.Contents(Cart) + ", " + Ghost.JobText(errand) + " at " + goal.ToString("0.0") + ", cart " +
                (halfW * 2).ToString("0.00") + " m wide and " + (halfL * 2).ToString("0.00") + " m long");
            // Asks Atlas to prepare for this half width; the Planning stage in Drive calls Prepare
            // again and waits for it.
            Atlas.Prepare(halfW);
            KeepOutPadParts();
            // Low laser beams are kept out with this cart's measured height before the first plan.
            KeepOutLasers();
            HostPlugin.Journal.LogInfo("[pilot] key handled in " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
        }

        // Where the cart is going: the player, the truck, or an extraction.
        private bool FindGoal(Errand errand, PlayerAvatar me, out string why)
        {
            // why stays empty when a target is found and holds the notice text when none is.
            why = string.Empty;
            // For Call the cart follows the player's transform, so goal can be refreshed from it
            // on every replan.
            if (errand == Errand.Call)
            {
                if (me == null) { why = "can't locate you"; return false; }
                followWho = me;
                follow = me.transform;
                goal = me.transform.position;
                return true;
            }

            if (errand == Errand.Truck)
            {
                Pose truck;
                if (!Places.Truck(out truck)) { why = "can't locate the truck"; return false; }
                goal = truck.At;
                return true;
            }

            // Enter asks for the farthest extraction; otherwise the Farthest option decides.
            pad = ChoosePad(errand == Errand.Enter);
            if (pad == null) { why = "no extraction point to go to"; return false; }
            // frontGoal is cleared first and set only when a floored spot in front is found.
            frontGoal = false;
            Vector3 front;
            if (InFrontOf(pad, out front))
            {
                // 4 m out in front of the extraction, and from there it drives straight in
                goal = front;
                frontGoal = true;
            }
            else
            {
                goal = PadMiddle(pad);
            }
            return true;
        }

        // Where a cart is told to stop for an extraction: middle of its platform.
        private static Vector3 PadMiddle(ExtractionPoint ep)
        {
            Pose spot;
            return Places.Middle(ep, out spot) ? spot.At : ep.transform.position;
        }

        // A player's body radius, measured once from the standing collider; DefaultRadius when
        // it cannot be read
        private static float BodyRadius()
        {
            // A cached value is returned directly. A radius outside 0.1 to 1 m is not cached, so
            // it is read again on the next call.
            if (_bodyRadius > 0f) return _bodyRadius;
            try
            {
                PlayerCollisionStand stand = PlayerCollisionStand.instance;
                CapsuleCollider col = stand != null ? stand.Collider : null;
                if (col != null && col.radius > 0.1f && col.radius < 1f)
                {
                    Vector3 scale = col.transform.lossyScale;
                    float ratio = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                    // The radius is scaled by the larger horizontal scale and kept within 0.15 to
                    // 0.8 m; for example a 0.3 m radius at scale 1.2 gives 0.36 m.
                    _bodyRadius = Mathf.Clamp(col.radius * (ratio > 0.01f ? ratio : 1f), 0.15f, 0.8f);
                    HostPlugin.Journal.LogInfo("[pilot] a player is " + _bodyRadius.ToString("0.00") +
                        " m round; a cart stops " + PlayerGap.ToString("0.0") + " m before them");
                    return _bodyRadius;
                }
            }
            catch (Exception) { }
            return DefaultRadius;
        }

        // For an extraction: the spot 4 m out in front of it, if there is floor there at about
        // the extraction's height. The cart drives straight in from there.
        private bool InFrontOf(ExtractionPoint target, out Vector3 lineUp)
        {
            lineUp = Vector3.zero;
            try
            {
                if (target == null) return false;
                // Only the horizontal part of the extraction's facing counts. A facing pointing
                // almost straight up or down gives no front spot.
                Vector3 front = Flat(target.transform.forward);
                if (front.sqrMagnitude < 0.01f) return false;
                front.Normalize();
                // The ray starts 2 m above the spot 4 m ahead and reaches 4 m down, so it finds
                // floor up to 2 m below the spot's height.
                Vector3 spot = target.transform.position + front * FrontDistance + Vector3.up * 2f;
                RaycastHit hit;
                // The floor found must lie within 1.5 m of the extraction's own height; otherwise
                // it is another level, and the middle is used.
                if (!Physics.Raycast(spot, Vector3.down, out hit, 4f, Walls, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(hit.point.y - target.transform.position.y) > 1.5f)
                {
                    Log("no floor 4 m in front of the extraction, so it goes to the middle of it");
                    return false;
                }
                lineUp = hit.point;
                Log("first to 4 m in front of the extraction at " + lineUp.ToString("0.0") + ", then straight in");
                return true;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] in front of the extraction: " + ex.Message);
                return false;
            }
        }

        // Writes every extraction, its state and its distance from the truck to the log.
        private static void ListPads()
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("[pilot] extractions: ");
                Pose truck;
                bool haveTruck = Places.Truck(out truck);
                int number = 0;
                foreach (ExtractionPoint ep in Places.Extractions())
                {
                    // Numbers follow the order Places.Extractions returns, starting at 1.
                    sb.Append('#').Append(++number).Append(' ').Append(Places.StateOf(ep));
                    if (ep.isLocked) sb.Append(" (locked)");
                    if (haveTruck) sb.Append(", ")
                        .Append(Mathf.RoundToInt((ep.transform.position - truck.At).magnitude))
                        .Append(" m from the truck");
                    sb.Append("; ");
                }
                HostPlugin.Journal.LogInfo(sb.ToString());
            }
            catch (Exception) { }
        }

        // The extraction the cart stands at if it is not finished; otherwise an idle one,
        // unlocked ones first: the nearest to the cart, or the farthest from the truck
        private ExtractionPoint ChoosePad(bool farthest)
        {
            ListPads();
            // An extraction the cart already stands at wins unless it is complete, whatever its
            // lock or idle state.
            ExtractionPoint standingOn = Places.Current;
            if (standingOn != null && Places.StateOf(standingOn) != ExtractionPoint.State.Complete) return standingOn;
            List<ExtractionPoint> all = Places.Extractions();
            // Candidates are unlocked idle extractions. Only when there are none are locked idle
            // ones allowed too.
            List<ExtractionPoint> open = all.FindAll(delegate (ExtractionPoint ep)
            { return ep != null && !ep.isLocked && Places.StateOf(ep) == ExtractionPoint.State.Idle; });
            if (open.Count == 0)
                open = all.FindAll(delegate (ExtractionPoint ep)
                { return ep != null && Places.StateOf(ep) == ExtractionPoint.State.Idle; });
            if (open.Count == 0) return null;
            // By default the one nearest the cart is picked. When farthest is asked for, the one
            // farthest from the truck is picked if the truck is found.
            if (!farthest && !Opt.Pilot.Farthest.Value)
                return Extreme(open, Cart.transform.position, false);
            Pose truck;
            if (Places.Truck(out truck)) return Extreme(open, truck.At, true);
            HostPlugin.Journal.LogInfo("[pilot] no truck found; the extraction nearest to the cart is picked");
            return Extreme(open, Cart.transform.position, false);
        }

        /// <summary>
        /// Compares squared distances. On a tie the earlier entry stays; an empty list gives null.
        /// </summary>
        private static ExtractionPoint Extreme(List<ExtractionPoint> list, Vector3 from, bool farthest)
        {
            ExtractionPoint best = null;
            float bestGap = 0f;
            foreach (ExtractionPoint ep in list)
            {
                float gap = (ep.transform.position - from).sqrMagnitude;
                if (best == null || (farthest ? gap > bestGap : gap < bestGap)) { best = ep; bestGap = gap; }
            }
            return best;
        }

        // How wide the cart is across, how long from end to end, how tall, and how far its
        // bottom hangs below its own origin, from the corners of its solid colliders; when
        // a cart cannot be measured the numbers stay at the defaults.
        private void Measure()
        {
            // Defaults are restored first, so a value that fails its range check falls back to
            // them and not to the last cart's size.
            halfW = DefaultHalfWidth;
            halfL = 1.13f;
            tall = StandardTall;
            floorY = -0.5f;
            try
            {
                Transform root = Cart.transform;
                Vector3 scale = root.lossyScale;
                // Start-and-grow bounds: any real corner replaces these sentinels at once.
                Vector3 inside = Vector3.one * 1e9f;
                Vector3 outside = Vector3.one * -1e9f;
                int measured = 0;
                foreach (Collider c in Cart.GetComponentsInChildren<Collider>())
                {
                    if (c == null || c.isTrigger || !c.enabled) continue;
                    Vector3 centre, extent;
                    if (!LocalBox(c, out centre, out extent)) continue;
                    // The three sign bits of i pick each of the box's eight corners.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 sign = new Vector3((i & 1) == 0 ? -1f : 1f,
                                                   (i & 2) == 0 ? -1f : 1f,
                                                   (i & 4) == 0 ? -1f : 1f);
                        // Each corner is taken into the cart's local frame and scaled back by the
                        // cart's scale, so the box is in metres but follows the cart's own axes.
                        Vector3 spot = root.InverseTransformPoint(c.transform.TransformPoint(centre + Vector3.Scale(sign, extent)));
                        Vector3 world = Vector3.Scale(spot, scale);
                        inside = Vector3.Min(inside, world);
                        outside = Vector3.Max(outside, world);
                    }
                    measured++;
                }
                if (measured > 0)
                {
                    // Half spans across x and along z. Each is used only inside its plausible
                    // range, e.g. a width of 1.5 m across gives 0.75, which is kept.
                    float width = (outside.x - inside.x) * 0.5f;
                    float length = (outside.z - inside.z) * 0.5f;
                    float height = outside.y - inside.y;
                    if (width >= 0.3f && width <= 1.3f) halfW = width;
                    if (length >= 0.4f && length <= 2f) halfL = length;
                    if (height >= 0.4f && height <= 2.5f) tall = height;
                    // The lowest corner becomes the cart's bottom relative to its origin, accepted
                    // between 1.5 m below and 0.2 m above the origin.
                    if (inside.y >= -1.5f && inside.y <= 0.2f) floorY = inside.y;
                }
            }
            catch (Exception) { }
            HostPlugin.Journal.LogInfo("[pilot] cart '" + Cart.name + "' measures half width " + halfW.ToString("0.00") +
                ", half length " + halfL.ToString("0.00") + ", height " + tall.ToString("0.00") + ", bottom " + floorY.ToString("0.00"));
        }

        // A collider's box in its own transform: boxes, capsules and meshes
        private static bool LocalBox(Collider part, out Vector3 centre, out Vector3 extent)
        {
            // Returns false for collider types it cannot size, and Measure skips those colliders.
            centre = extent = Vector3.zero;
            BoxCollider box = part as BoxCollider;
            if (box != null) { centre = box.center; extent = box.size * 0.5f; return true; }
            CapsuleCollider cap = part as CapsuleCollider;
            if (cap != null)
            {
                centre = cap.center;
                float r = cap.radius;
                extent = new Vector3(r, r, r);
                // A capsule is its radius in every axis except along its length, where it is half
                // its height but never less than the radius.
                extent[cap.direction] = Mathf.Max(cap.height * 0.5f, r);
                return true;
            }
            MeshCollider mesh = part as MeshCollider;
            if (mesh != null && mesh.sharedMesh != null)
            {
                centre = mesh.sharedMesh.bounds.center;
                extent = mesh.sharedMesh.bounds.extents;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ stopping & pinning

        internal void Finish(string why, int kind)
        {
            try
            {
                // Captured before anything changes, so a Finish on an already stopped cart writes
                // no log line.
                bool wasGoing = Going;
                LeaveRouteList();
                viaOn = false;
                if (wasGoing && kind != Replaced) Log(why);
                // Only failures record the target and position that Command's repeat guard
                // compares against.
                if (kind == Failed)
                {
                    failTime = Time.time;
                    failGoal = follow != null ? follow.position : goal;
                    failPos = Cart != null ? Cart.transform.position : Vector3.zero;
                }
                stage = Stage.Idle;
                // A replacing order keeps Going true, so the new trip this call interrupts is not
                // switched off.
                if (kind != Replaced) Going = false;
                path = null;
                follow = null;
                followWho = null;
                // Horizontal motion and spin are cut, but falling speed is kept so the cart still
                // settles under gravity.
                if (body != null && !body.isKinematic)
                {
                    body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
                    body.angularVelocity = Vector3.zero;
                }
                yawWant = AskedSpeed = 0f;
                // Teardown is skipped for Replaced, because the new trip has already set up the
                // material, damping and holders it needs.
                if (kind != Replaced)
                {
                    Glide(false);
                    LetGoOfCargo();
                    LetGoOfLying();
                    NoDrag(false);
                    riders = 0; riderMass = 0f;
                    riderIds.Clear();
                    slowUntil = 0f;
                    crawlSince = 0f;
                }
                if (kind == Arrived) Line(Ghost.LineParked, 2f);
                else if (kind == Failed) Line(Ghost.LineNoRoute, 3f);
                else if (kind == Stopped) Line(Ghost.LineNone, 0f);
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] stop: " + ex.Message);
            }
        }

        // Glide: the cart's capsule colliders take the slippery material while it is driven.
        // A cart that is no longer standing locked is left to the game's own handling.
        private void Glide(bool on)
        {
            try
            {
                // Does nothing when the material is already in the asked state.
                if (Cart == null || slippery == on) return;
                // Switching off on a cart that is not standing locked only clears the flag and
                // leaves the current materials to the game.
                if (!on && Cart.currentState != PhysGrabCart.State.Locked) { slippery = false; return; }
                PhysicsMaterial mat = on ? Cart.physMaterialSlippery : Cart.physMaterialNormal;
                if (Cart.capsuleColliders != null)
                    foreach (Collider c in Cart.capsuleColliders) if (c != null) c.material = mat;
                slippery = on;
            }
            catch (Exception) { }
        }

        // The cart's linear damping is switched off while it is driven and put back afterwards.
        private void NoDrag(bool drop)
        {
            try
            {
                // Turning it off remembers the body's own damping once. If a different body was
                // damped before, that one is restored first.
                if (drop)
                {
                    if (dampBody != null && dampBody != body) { dampBody.linearDamping = dampWas; dampBody = null; }
                    if (body == null) return;
                    if (dampBody == null) { dampBody = body; dampWas = body.linearDamping; }
                    body.linearDamping = 0f;
                }
                else if (dampBody != null)
                {
                    dampBody.linearDamping = dampWas;
                    dampBody = null;
                }
            }
            catch (Exception) { dampBody = null; }
        }

        // Living players in the cart's footprint, from its floor up: counted with their mass,
        // which the weight assist carries too.
        private void CountRiders()
        {
            // Runs at most every 0.15 s; in between, riders and riderMass keep their last values.
            if (Time.time - ridersAt < 0.15f) return;
            ridersAt = Time.time;
            int count = 0;
            float mass = 0f;
            riderIds.Clear();
            try
            {
                foreach (PlayerAvatar player in Game.World.Everyone())
                {
                    if (player == null || Game.World.Dead(player)) continue;
                    // Players are tested in the cart's local frame: within its footprint plus 5 cm
                    // and from 0.3 m below its bottom to 1.6 m above it.
                    Vector3 spot = Cart.transform.InverseTransformPoint(player.transform.position);
                    if (Mathf.Abs(spot.x) > halfW + 0.05f || Mathf.Abs(spot.z) > halfL + 0.05f) continue;
                    if (spot.y < floorY - 0.3f || spot.y > floorY + 1.6f) continue;
                    count++;
                    riderIds.Add(player.GetInstanceID());
                    Rigidbody limb = player.rb != null ? player.rb : player.GetComponentInChildren<Rigidbody>();
                    // Each rider adds its body's mass, at least 0.5; one with no rigidbody found
                    // counts as 1.5.
                    mass += limb != null ? Mathf.Max(0.5f, limb.mass) : 1.5f;
                }
            }
            catch (Exception) { }
            // Logged only when the rider count changes, so a steady load writes nothing.
            if (count != riders)
                Log(count + " player(s) in the cart" + (count > 0
                    ? ", carried as if weightless (" + mass.ToString("0.0") + " cancelled), a softer pull-away and braking"
                    : ""));
            riders = count;
            riderMass = mass;
        }

        // The cart and a lying body do not collide while it is held in the cart
        private void KeepApart(Lying one)
        {
            try
            {
                // The body's own collider list is used when filled; otherwise all its child
                // colliders, inactive ones included.
                Collider[] bodies = one.Body.colliders != null && one.Body.colliders.Length > 0
                    ? one.Body.colliders : one.Body.GetComponentsInChildren<Collider>(true);
                foreach (Collider part in Cart.GetComponentsInChildren<Collider>(true))
                {
                    if (part == null) continue;
                    foreach (Collider b in bodies)
                    {
                        if (b == null || b == part) continue;
                        Physics.IgnoreCollision(part, b, true);
                        // Every pair is kept, so the collision can be handed back when the body is
                        // let go.
                        one.Apart.Add(new KeyValuePair<Collider, Collider>(part, b));
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reference comparison against the held bodies; called before adding a body, so none is
        /// held twice.
        /// </summary>
        private bool AlreadyLying(PlayerTumble t)
        {
            foreach (Lying one in lying) if (one.Body == t) return true;
            return false;
        }

        /// <summary>
        /// Two passes per call. First, tumbling bodies newly inside the footprint are taken on with
        /// their spot and turn relative to the cart. Then every held body is put back at that spot,
        /// or let go.
        /// </summary>
        private void HoldLying()
        {
            try
            {
                // new bodies that have come to rest in the cart's footprint get a spot in its layout
                foreach (PlayerAvatar player in Game.World.Everyone())
                {
                    if (player == null || Game.World.Dead(player)) continue;
                    PlayerTumble tumble = player.tumble;
                    // Only tumbling bodies are taken; a standing player is a rider, counted by
                    // CountRiders instead.
                    if (tumble == null || !tumble.isTumbling || tumble.rb == null) continue;
                    if (AlreadyLying(tumble)) continue;
                    Vector3 spot = Cart.transform.InverseTransformPoint(tumble.rb.position);
                    if (Mathf.Abs(spot.x) > halfW + 0.1f || Mathf.Abs(spot.z) > halfL + 0.1f) continue;
                    if (spot.y < floorY - 0.3f || spot.y > floorY + 1.8f) continue;
                    // Spot and turn are stored relative to the cart, so later steps can place the
                    // body wherever the cart has moved.
                    Lying one = new Lying { Body = tumble, Spot = spot,
                                            Turn = Quaternion.Inverse(Cart.transform.rotation) * tumble.rb.rotation };
                    KeepApart(one);
                    lying.Add(one);
                    Log(Game.World.Name(player) + " lies in the cart and is held there while it drives " +
                        "(cart and body do not bump, so they can stand up any time)");
                }
                // Walks backwards so RemoveAt does not skip the next entry.
                for (int i = lying.Count - 1; i >= 0; i--)
                {
                    Lying one = lying[i];
                    PlayerTumble t = one.Body;
                    // grabbed, standing up, or gone: the cart lets go of it
                    bool grabbed = t != null && t.physGrabObject != null &&
                        t.physGrabObject.playerGrabbing != null && t.physGrabObject.playerGrabbing.Count > 0;
                    if (t == null || t.rb == null || !t.isTumbling || grabbed ||
                        t.playerAvatar == null || Game.World.Dead(t.playerAvatar))
                    {
                        Pins.Later(one.Apart);
                        lying.RemoveAt(i);
                        continue;
                    }
                    // Position and rotation are set outright each call, and velocities are copied
                    // from the cart so the body does not lag between steps.
                    t.rb.position = Cart.transform.TransformPoint(one.Spot);
                    t.rb.rotation = Cart.transform.rotation * one.Turn;
                    if (!t.rb.isKinematic)
                    {
                        t.rb.linearVelocity = body.linearVelocity;
                        t.rb.angularVelocity = body.angularVelocity;
                    }
                    // a body waking up under its own weight would be dropped off the moving cart
                    PhysGrabObject grab = t.physGrabObject;
                    if (grab != null)
                    {
                        grab.OverrideZeroGravity(0.1f);
                        if (grab.impactDetector != null) grab.impactDetector.ImpactDisable(0.15f);
                    }
                }
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] players lying in the cart: " + ex.Message);
                // On an error the list is replaced rather than repaired, and later steps take
                // bodies on afresh.
                lying = new List<Lying>();
            }
        }

        private void LetGoOfLying()
        {
            try
            {
                foreach (Lying one in lying)
                {
                    PlayerTumble t = one.Body;
                    if (body != null && t != null && t.rb != null && !t.rb.isKinematic)
                        t.rb.linearVelocity = body.linearVelocity;
                    // Bodies still tumbling are handed to Pins.RestInCart with their spot in the
                    // cart; the rest only have their collider pairs passed to Pins.Later.
                    if (Cart != null && t != null && t.isTumbling)
                        Pins.RestInCart(one.Apart, t, Cart.transform, one.Spot, one.Turn);
                    else
                        Pins.Later(one.Apart);
                }
            }
            catch (Exception) { }
            lying = new List<Lying>();
        }

        // the top of the floor under one spot, ignoring whatever belongs to this cart; NaN
        // where there is none
        private float FloorUnder(Vector3 p)
        {
            // The ray starts 1.4 m above the point and is 3.6 m long, so it finds floor from 1.4 m
            // above down to 2.2 m below.
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 1.4f, Vector3.down, FloorHits, 3.6f,
                Walls, QueryTriggerInteraction.Ignore);
            float best = float.NaN;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = FloorHits[i];
                if (hit.collider == null || hit.collider.transform.IsChildOf(Cart.transform)) continue;
                // The highest hit wins, so a step or deck over a lower floor counts as the floor.
                if (float.IsNaN(best) || hit.point.y > best) best = hit.point.y;
            }
            return best;
        }

        /// <summary>
        /// Maximum that ignores NaN: with one reading missing the other is returned, and NaN only
        /// when both are.
        /// </summary>
        private static float Higher(float a, float b)
        {
            if (float.IsNaN(b)) return a;
            return float.IsNaN(a) || b > a ? b : a;
        }

        // The floor the cart stands on: the highest reading along its length. While climbing,
        // the ends and a spot just past its front may raise it by up to a step.
        private float Support()
        {
            // Readings under the centre and at 85% of the half length toward each end, using only
            // the horizontal facing.
            Vector3 near = Cart.transform.position;
            Vector3 dir = Flat(Cart.transform.forward);
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            float best = float.NaN;
            foreach (float s in Lengthwise) best = Higher(best, FloorUnder(near + dir * (halfL * s)));
            // When not climbing, or with no floor found, the plain highest reading is the answer.
            if (!climbing || float.IsNaN(best)) return best;
            Vector3 front = facingBack ? -dir : dir;
            // how far past the cart the front reading lies comes from how fast the cart may be going
            float ahead = Mathf.Clamp(0.25f + 0.2f * AskedSpeed, 0.25f, 0.6f);
            float floor = best;
            foreach (float along in new[] { halfL, -halfL })
                floor = Step(floor, best, FloorUnder(near + dir * along));
            return Step(floor, best, FloorUnder(near + front * (halfL + ahead)));
        }

        // A reading above the floor by more than a stair's rise is a whole deck, not a step
        private static float Step(float top, float floor, float candidate)
        {
            // A reading is taken only if it is above the current top and at most 0.6 m above the
            // base floor. With the floor at 0, a 0.2 m step counts and a 0.8 m deck does not.
            return float.IsNaN(candidate) || candidate <= top || candidate - floor > 0.6f ? top : candidate;
        }

        /// <summary>
        /// The tags stay valid only while their counts match the path. A swerve that swaps the path
        /// without tagging drops them, unless the counts happen to agree.
        /// </summary>
        private bool Tagged { get { return path != null && tags.Count == path.Count && room.Count == path.Count; } }

        // a doorway or a narrow throat within a short way ahead of the cart
        private bool TagAhead(float ahead, byte mask)
        {
            if (!Tagged) return false;
            Vector3 now = Flat(Cart.transform.position);
            // Scans from the current leg, always checking its two points and then going on until a
            // point lies farther than ahead in flat distance.
            for (int i = Mathf.Max(0, seg); i < path.Count; i++)
            {
                if (i > seg + 1 && (Flat(path[i]) - now).magnitude > ahead) break;
                if ((tags[i] & mask) != 0) return true;
            }
            return false;
        }

        private void TagRoute()
        {
            tags.Clear();
            room.Clear();
            if (path == null || path.Count < 2) return;
            // The filter and radius of the map the route came from are used, so tags match the map
            // the route was planned on.
            NavMeshQueryFilter fit = Atlas.FilterOf(map);
            float mapRadius = Atlas.RadiusOf(map);
            Atlas.WithMaps(delegate
            {
                Tracer.Tag(path, fit, halfW, mapRadius, tags, room);
                return tags;
            });
            // Tracer.Tag is expected to fill one entry per point. Anything else clears both lists,
            // so Tagged is false.
            if (!Tagged) { tags.Clear(); room.Clear(); return; }
            int doors = 0;
            int throats = 0;
            foreach (byte t in tags)
            {
                // A point with both flags counts as a door in this tally.
                if ((t & DoorTag) != 0) doors++;
                else if ((t & NarrowTag) != 0) throats++;
            }
            if (doors + throats > 0)
                Log("route tags: " + doors + " point(s) at a door, " + throats + " narrow point(s); slower there");
        }

        // With players inside, the passenger speed caps it.
        private float TopSpeed { get { return riders > 0 ? Mathf.Min(Opt.Pilot.Speed.Value, Opt.Pilot.PassengerSpeed.Value) : Opt.Pilot.Speed.Value; } }

        // ------------------------------------------------------------------ driving

        internal void Drive()
        {
            try
            {
                // Nothing happens without a running trip. Every condition below that ends the trip
                // goes through Finish, so the cart gets its settings back.
                if (!Going || stage == Stage.Idle) return;
                if (!Opt.Pilot.Enabled.Value) { Finish("Ghost Pilot switched off", Stopped); return; }
                if (!Game.World.Host || !Game.World.LevelReady) { Finish("no longer in a level", Stopped); return; }
                if (Cart == null || body == null) { Finish("the cart is gone", Stopped); return; }
                if (Held())
                {
                    Tell("cart grabbed, handing control back", false);
                    Finish("somebody took hold of the cart", Stopped);
                    return;
                }
                // A sleeping body ignores velocity changes, so it is woken before they are
                // applied.
                if (body.IsSleeping()) body.WakeUp();
                CountRiders();
                ShieldLoot();
                PinLoot();
                // The mass override lasts 0.1 s and is renewed each step, so it lapses soon after
                // the trip ends.
                if (grab != null) grab.OverrideMass(Ballast.Heavier(Cart, 4f), 0.1f);
                // Lying bodies are held only while the cart moves or backs up, not while it plans.
                if (stage == Stage.Driving || stage == Stage.BackingUp) HoldLying();
                switch (stage)
                {
                    case Stage.Planning:
                        // Replans when the maps are ready, when they failed with trouble reported,
                        // or after 6 s regardless; until then the cart brakes.
                        bool mapsReady = Atlas.Prepare(halfW) && !Atlas.Waiting;
                        bool mapsFailed = !Atlas.Busy && !Atlas.Ready && Atlas.Trouble.Length > 0;
                        if (mapsReady || mapsFailed || Time.time - planStart > 6f) Replan(false);
                        else Stand();
                        return;
                    case Stage.BackingUp:
                        // Backing up goes on only with a route; without one, the trip falls to the
                        // no-route check and fails.
                        if (path != null && path.Count >= 2) { Reverse(); return; }
                        break;
                }
                if (path == null || path.Count < 2) { Finish("no route", Failed); return; }
                FollowRoute();
            }
            catch (Exception ex)
            {
                // Only the first stack line goes to the log, and the trip stops so a repeating
                // error does not repeat every step.
                string where = ex.StackTrace != null ? ex.StackTrace.Split('\n')[0] : "";
                HostPlugin.Journal.LogWarning("[pilot] cart " + Number + " drive: " + ex.Message + " " + where);
                Finish("an error stopped it", Stopped);
            }
        }

        // the loot in the cart is held at the spot it had in the cart's layout
        private void PinLoot()
        {
            try
            {
                // The first call after a Command takes a snapshot of the loose loot in the cart;
                // later calls put that loot back at its spots.
                if (held == null)
                {
                    held = new List<Cargo>();
                    List<PhysGrabObject> items = Cart.itemsInCart;
                    if (items != null)
                    {
                        foreach (PhysGrabObject item in items)
                        {
                            // Items a player holds, kinematic items and the cart's own body are
                            // left out of the snapshot.
                            if (item == null || Game.Moves.Held(item)) continue;
                            Rigidbody rb = item.GetComponent<Rigidbody>();
                            if (rb == null || rb == body || rb.isKinematic) continue;
                            Quaternion turn = Quaternion.Inverse(Cart.transform.rotation) * rb.rotation;
                            held.Add(new Cargo { Body = rb, Spot = Cart.transform.InverseTransformPoint(rb.position), Turn = turn });
                        }
                    }
                    Log(held.Count + " item(s) held in place while it drives");
                    return;
                }
                for (int i = held.Count - 1; i >= 0; i--)
                {
                    Cargo one = held[i];
                    PhysGrabObject item = one.Body != null ? one.Body.GetComponent<PhysGrabObject>() : null;
                    // An item that is destroyed, turns kinematic or gets grabbed is dropped for
                    // good, without another snapshot.
                    if (one.Body == null || one.Body.isKinematic || (item != null && Game.Moves.Held(item)))
                    {
                        held.RemoveAt(i);
                        continue;
                    }
                    // The item is placed at its stored local spot and turn and given the cart's
                    // velocities, so it rides with the cart.
                    one.Body.position = Cart.transform.TransformPoint(one.Spot);
                    one.Body.rotation = Cart.transform.rotation * one.Turn;
                    one.Body.linearVelocity = body.linearVelocity;
                    one.Body.angularVelocity = body.angularVelocity;
                }
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] holding the loot: " + ex.Message);
                // On an error the snapshot is thrown away and the next call takes a new one.
                held = null;
            }
        }

        private void LetGoOfCargo()
        {
            try
            {
                if (held != null && body != null)
                    foreach (Cargo one in held)
                        if (one.Body != null && !one.Body.isKinematic) one.Body.linearVelocity = body.linearVelocity;
            }
            catch (Exception) { }
            // Cleared even after an error, so the next trip's PinLoot takes a new snapshot.
            held = null;
        }

        // the loot in the cart takes no damage while it drives
        private void ShieldLoot()
        {
            // Runs at most every 0.3 s, and each pass protects the items for 0.8 s, so the
            // protection never lapses while driving.
            if (Time.time - cargoAt < 0.3f) return;
            cargoAt = Time.time;
            try
            {
                List<PhysGrabObject> items = Cart.itemsInCart;
                if (items == null) return;
                foreach (PhysGrabObject item in items)
                    if (item != null) item.OverrideIndestructible(0.8f);
            }
            catch (Exception) { }
        }

        private void Stand()
        {
            Vector3 v = body.linearVelocity;
            // Brakes the horizontal speed at 12 m/s², or 4 with riders on board; at 3 m/s and a
            // 0.02 s step that is 0.24 m/s less per step. Falling speed is kept and spin stops.
            float brake = riders > 0 ? 4f : 12f;
            Vector3 flat = Vector3.MoveTowards(Flat(v), Vector3.zero, brake * Time.fixedDeltaTime);
            body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
            body.angularVelocity = Vector3.zero;
            AskedSpeed = 0f;
        }

        private void FollowRoute()
        {
            // Progress has to run first: every check below reads seg, segT, offPath and
            // pathHeight.
            Progress();
            RecordTrail();
            // More than 1.2 m off the route leads to a new plan, at most every 0.5 s.
            if (offPath > 1.2f && Time.time - lastPlan > 0.5f)
            {
                Log(offPath.ToString("0.0") + " m off the route, planning again");
                Replan(false);
                return;
            }
            if (follow != null)
            {
                followCheck -= Time.fixedDeltaTime;
                if (followCheck < 0f)
                {
                    followCheck = 2f;
                    // Every 2 s, a player who moved more than 3 m from goal leads to a replan that
                    // keeps the old route if the new one is much longer.
                    if (FlatGap(follow.position, goal) > 3f) { Replan(true); return; }
                }
            }
            float left = LeftToGo();
            // A followed player who stands close and at the same height counts as reached, even
            // with route left, unless they are on another level above.
            if (follow != null && FlatGap(follow.position, Cart.transform.position) < arrive + 0.1f
                && Mathf.Abs(follow.position.y - Cart.transform.position.y) < 0.35f && !PlayerOnOtherLevel())
                left = 0f;
            // When the route ends over 1 m short of the goal, the cart drives to the route's end
            // (0.5 m) rather than stopping at the arrival distance.
            bool endsShort = FlatGap(path[path.Count - 1], goal) > 1f + endExt;
            lineLeft = left;
            if (left > lineWhole) lineWhole = left;
            // The extraction's button is pressed once the cart is within OpenDistance of the goal;
            // padPressed keeps it to one press per target.
            if (pad != null && !padPressed && FlatGap(goal, Cart.transform.position) < OpenDistance) PressPad();
            if (left < (endsShort ? 0.5f : arrive)) { ReachedEnd(); return; }

            bool stairs = StepsNearby(1.5f);
            float pace = WantedPace(left, stairs);
            // Pace eases toward the wanted value at max(2.5, 0.8 × top speed) m/s² when speeding
            // up and 70% of that when slowing; top speed 5 gives 4 and 2.8. A pace of 0 jumps
            // straight to the wanted value.
            float change = Mathf.Max(2.5f, TopSpeed * 0.8f);
            if (paceWant <= 0.01f) paceWant = pace;
            else paceWant = Mathf.MoveTowards(paceWant, pace, (pace > paceWant ? change : change * 0.7f) * Time.fixedDeltaTime);
            pace = paceWant;
            if (Time.time < slowUntil)
            {
                // While crawling past something alive, the cap also pulls the eased pace down, so
                // speeding up again starts from the crawl.
                pace = Mathf.Min(pace, slowSpeed);
                paceWant = pace;
            }
            // During a ram the pace is at least min(4, max(top speed, 3)) m/s, so the cart pushes
            // through the enemy.
            if (Time.time < ramUntil) pace = Mathf.Max(pace, Mathf.Min(4f, Mathf.Max(TopSpeed, 3f)));

            bool doorway = !stairs && TagAhead(2.5f, DoorTag);
            // Look-ahead grows with pace, e.g. pace 2 gives 1.8 m, and is limited by the Lookahead
            // setting but never below 3 m.
            float reach = Mathf.Clamp(0.8f + 0.5f * pace, 0.8f, Mathf.Max(Opt.Pilot.Lookahead.Value, 3f));
            if (stairs) reach = StairsAim;
            if (doorway)
            {
                // In a doorway the aim stays between 0.9 and 1.4 m ahead, so the cart lines up
                // with the opening rather than cutting the corner.
                reach = Mathf.Clamp(reach, 0.9f, 1.4f);
                if (Time.time - lastStraight > 2f)
                {
                    lastStraight = Time.time;
                    Log("a doorway ahead: aiming straight at the middle of the opening, no shift to the side");
                }
            }
            Vector3 aim = AimPoint(reach);
            Vector3 dir = Flat(aim - Cart.transform.position);
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Flat(Cart.transform.forward);
            float speed = Flat(body.linearVelocity).magnitude;
            // Climbing while moving under 60% of the asked speed counts as pinned against a step.
            bool pinned = climbing && AskedSpeed > 0.5f && speed < AskedSpeed * 0.6f;
            gas = Mathf.MoveTowards(gas, pinned ? 1f : 0f, Time.fixedDeltaTime * (pinned ? 3f : 1.5f));
            // Gas raises the pace by up to 35%, or 15% with riders, to push up over a step.
            if (gas > 0.01f) pace *= 1f + gas * (riders > 0 ? 0.15f : 0.35f);
            if (doorway) centreOff = Mathf.MoveTowards(centreOff, 0f, 3f * Time.fixedDeltaTime);
            else aim += Vector3.Cross(Vector3.up, dir) * CentreShift(dir, left);
            // While held back the cart neither steers nor checks pits and being stuck; HeldBack
            // brakes it when it is waiting.
            if (HeldBack(dir)) return;
            // The climbing flag is set from stairs or a route rising more than 5 cm over 1.2 m.
            // The steering, height and pit checks below use it; CentreShift above used the
            // previous step's value.
            climbing = stairs || AimPoint(1.2f).y > AimPoint(0f).y + 0.05f;
            Steer(aim, pace);
            KeepHeight();
            // A pit stop returns early, so braking in front of a pit is not taken for being stuck.
            if (KeepOutOfPits(dir)) return;
            CheckStuck(dir);
            FirstSeconds();
            // The status line is written at most every 2 s of real time.
            if (Time.unscaledTime - lastDiag <= 2f) return;
            lastDiag = Time.unscaledTime;
            Log(Ghost.JobText(Job) + ": " + left.ToString("0.0") + " m to go, " +
                Flat(body.linearVelocity).magnitude.ToString("0.0") + " m/s (asked " + AskedSpeed.ToString("0.0") + "), " +
                offPath.ToString("0.0") + " m off the route, " + (facingBack ? "backwards" : "forwards") +
                (climbing ? ", climbing" : "") + (riders > 0 ? ", " + riders + " passenger(s)" : "") +
                (Time.time < slowUntil ? ", crawling past something alive" : ""));
        }

        private void PressPad()
        {
            // Set first, so this target is never pressed again, even when the press fails.
            padPressed = true;
            ExtractionPoint.State now = Places.StateOf(pad);
            bool pressed;
            string how = string.Empty;
            switch (now)
            {
                case ExtractionPoint.State.Idle:
                    pressed = Pads.Open(pad, out how);
                    break;
                case ExtractionPoint.State.Active:
                    pressed = true;
                    how = "it was open already";
                    break;
                case ExtractionPoint.State.Complete:
                    pressed = false;
                    how = "it is finished already";
                    break;
                // An unknown state gets a direct click; a thrown exception becomes the reason
                // shown.
                default:
                    try
                    {
                        pad.OnClick();
                        pressed = true;
                        how = "padNow " + now;
                    }
                    catch (Exception ex)
                    {
                        pressed = false;
                        how = ex.Message;
                    }
                    break;
            }
            Log("at the extraction (" + now + "): " + (pressed ? "button pressed (" + how + ")" : "it does not open (" + how + ")"));
            if (pressed) { Tell("extraction switched on, rolling in", false); return; }
            Tell("extraction won't open: " + how, true);
        }

        /// <summary>
        /// Replaces the route with a straight two-point line onto the extraction. It happens only
        /// once per target, after the cart has been sent inside, and only when 0.3 to OpenDistance
        /// metres remain.
        /// </summary>
        private bool StraightOntoPad()
        {
            try
            {
                if (pad == null || !padInside || straightIn || Cart == null) return false;
                Vector3 at = Cart.transform.position;
                float gap = FlatGap(goal, at);
                if (gap < 0.3f || gap > OpenDistance) return false;
                straightIn = true;
                // The line runs at the height of the route's last point, so the height keeping
                // follows the platform rather than the cart.
                float y = path != null && path.Count > 0 ? path[path.Count - 1].y : at.y;
                DriveLine(new Vector3(at.x, y, at.z), new Vector3(goal.x, y, goal.z));
                Log("the last " + gap.ToString("0.0") + " m straight onto the extraction's platform");
                return true;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] straight onto the extraction: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets a route without planning: the old path is dropped, tags are rebuilt and the blocked
        /// timers restart, so a wait in progress does not carry over.
        /// </summary>
        private void DriveLine(Vector3 from, Vector3 to)
        {
            path = new List<Vector3> { from, to };
            endExt = 0f;
            seg = 0;
            segT = 0f;
            TagRoute();
            blockedSince = 0f;
            clearSince = Time.time;
            stage = Stage.Driving;
        }

        // From the spot in front, straight into the extraction as far as the cart's width is free
        private bool StraightInFromFront()
        {
            try
            {
                if (Cart == null || pad == null) return false;
                // Measured from the cart's bottom, and only for 0.3 to 8 m of flat distance to the
                // extraction.
                Vector3 from = Cart.transform.position + Vector3.up * floorY;
                Vector3 way = Flat(goal - from);
                float gap = way.magnitude;
                if (gap < 0.3f || gap > 8f) return false;
                Vector3 dir = way / gap;
                // The cast box is the cart's width and its height minus 0.3 m, starting 0.3 m
                // above the floor, so low lips do not count as walls.
                float halfTall = Mathf.Max(0.1f, (tall - 0.3f) * 0.5f);
                // The cast reaches 90% of the half length past the goal, so a wall in front of the
                // cart's nose at the goal is found too.
                float reach = gap + halfL * 0.9f;
                int count = Physics.BoxCastNonAlloc(from + Vector3.up * (0.3f + halfTall), new Vector3(halfW, halfTall, 0.05f),
                    dir, InHits, Quaternion.LookRotation(dir), reach, Walls, QueryTriggerInteraction.Ignore);
                float nearest = float.MaxValue;
                Collider wall = null;
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = InHits[i];
                    InHits[i] = default(RaycastHit);
                    Collider c = hit.collider;
                    // Starting overlaps (distance 0), anything with a rigidbody, the cart itself
                    // and living things are skipped; the nearest fixed wall remains.
                    if (c == null || hit.distance <= 0f || c.attachedRigidbody != null) continue;
                    if (c.transform.IsChildOf(Cart.transform) || IsLiving(c) || hit.distance >= nearest) continue;
                    nearest = hit.distance;
                    wall = c;
                }
                float drive = gap;
                if (wall != null)
                {
                    // Stops 0.1 m before the wall with the nose clear. If more than 0.8 m is lost,
                    // the normal planning is used instead; for example a 4 m gap with a wall at
                    // 4.5 m and halfL 1.13 drives 3.38 m.
                    drive = Mathf.Min(gap, nearest - halfL * 0.9f - 0.1f);
                    if (drive < gap - 0.8f)
                    {
                        string parent = wall.transform.parent != null ? wall.transform.parent.name : "";
                        Log("straight in from the front is blocked by '" + wall.name + "' (" + parent + ") after " +
                            nearest.ToString("0.0") + " m; the way in is planned as usual");
                        return false;
                    }
                }
                Vector3 end = from + dir * drive;
                straightIn = true;
                DriveLine(new Vector3(from.x, from.y, from.z), new Vector3(end.x, from.y, end.z));
                Log("from the spot in front straight into the extraction, " + drive.ToString("0.0") +
                    " m (free for the cart's width" +
                    (wall != null ? ", stopping " + (gap - drive).ToString("0.0") + " m before '" + wall.name + "'" : "") + ")");
                return true;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] straight in from the front: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Decides what reaching the route's end means: switch from the front spot to the middle,
        /// fail, press and wait, drive onto the extraction, climb toward a player, or stop.
        /// </summary>
        private void ReachedEnd()
        {
            float gap = FlatGap(goal, Cart.transform.position);
            // If the front spot was not reached within 3 m, the target becomes the middle and the
            // cart plans again instead of failing.
            if (pad != null && !padInside && frontGoal && gap > 3f)
            {
                frontGoal = false;
                goal = PadMiddle(pad);
                Log("the spot in front of the extraction is out of reach, so it goes to the middle of it");
                Replan(false);
                return;
            }
            // Whether this leg went to the front spot is read before the flag is cleared, for the
            // straight-in choice below.
            bool fromFront = frontGoal;
            frontGoal = false;
            if (pad != null && gap > 3f)
            {
                Tell("the extraction is out of reach", true);
                Finish("the extraction is out of the cart's reach", Failed);
                return;
            }
            if (pad != null && !padInside)
            {
                if (!padPressed) PressPad();
                // The Pad order stops outside in front once the button is pressed; other orders
                // drive in.
                if (fromFront && Job == Errand.Pad)
                {
                    Log("at the extraction: button pressed, waiting outside in front of it");
                    Finish("waiting in front of the extraction", Arrived);
                    return;
                }
                padInside = true;
                goal = pad.transform.position;
                // Once inside, the target is the extraction's own position with a tight 0.5 m
                // arrival.
                arrive = 0.5f;
                if (fromFront && StraightInFromFront()) return;
                Replan(false);
                return;
            }
            float toTarget = FlatGap(follow != null ? follow.position : goal, Cart.transform.position);
            // For Call, a player whose floor lies more than 0.35 m above or below the cart's
            // bottom is on another level. The cart makes up to three new plans toward them.
            if (Job == Errand.Call && follow != null && Mathf.Abs(PlayerLevelGap()) > 0.35f && climbTries < 3)
            {
                climbTries++;
                Log("the player stands " + PlayerLevelGap().ToString("0.0") +
                    " m above the cart's floor: not there yet, driving on up (" + climbTries + "/3)");
                goal = follow.position;
                Replan(false);
                return;
            }
            // Ending more than 1 m beyond the arrival distance is short of the target.
            if (toTarget > arrive + 1f)
            {
                // A player whose floor is within 0.6 m of the cart's bottom counts as reached as
                // closely as the floor allows.
                if (follow != null && !FlightWorthIt())
                {
                    Log("the route ends " + toTarget.ToString("0.0") + " m from the player, who stands on the same floor (" +
                        PlayerLevelGap().ToString("0.0") + " m higher): as close as the floor allows");
                    Finish("arrived (as close as the floor allows)", Arrived);
                    return;
                }
                // On an extraction, the straight line may still close the gap before the trip
                // fails.
                if (StraightOntoPad()) return;
                Tell("the route ends short of the target", true);
                Finish("the route ended " + toTarget.ToString("0.0") + " m from the target", Failed);
                return;
            }
            Finish("arrived", Arrived);
        }

        private float WantedPace(float remaining, bool stairs)
        {
            // Starts at the top speed, but not below 0.5 m/s, and only goes down from there.
            float pace = Mathf.Max(0.5f, TopSpeed);
            Vector3 here = AimPoint(0f);
            Vector3 near = AimPoint(2f);
            Vector3 far = AimPoint(5f);
            // The bend is the angle between the next 2 m and the 2 to 5 m after it. The pace moves
            // toward the corner speed in proportion: 45 degrees gives the halfway point, 90
            // degrees or more the full corner speed.
            float bend = Vector3.Angle(Flat(near - here), Flat(far - near));
            pace = Mathf.Lerp(pace, Mathf.Min(pace, Opt.Pilot.CornerSpeed.Value), Mathf.Clamp01(bend / 90f));
            float doorSpeed = Opt.Pilot.DoorSpeed.Value;
            if (stairs) pace = Mathf.Min(pace, Opt.Pilot.StairsSpeed.Value);
            if (HingeNearby(2.5f)) pace = Mathf.Min(pace, doorSpeed);
            if (Tagged)
            {
                int at = Mathf.Clamp(seg, 0, room.Count - 1);
                // Free room at the current point scales the pace from 50% with no room up to 100%
                // at 2 m.
                pace *= Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(room[at] * 0.5f));
                if (TagAhead(2.5f, DoorTag | NarrowTag)) pace = Mathf.Min(pace, doorSpeed);
            }
            // Braking limit sqrt(3.6 × distance past arrival) + 0.4 matches a steady 1.8 m/s²
            // stop; 3 m left with 0.8 m arrival gives about 3.2 m/s.
            float braking = Mathf.Sqrt(3.6f * Mathf.Max(0f, remaining - arrive)) + 0.4f;
            return Mathf.Max(Mathf.Min(pace, braking), Crawl);
        }

        /// <summary>
        /// Stairs are a route slope steeper than 0.22 over the next stretch, e.g. 0.4 m rise over
        /// 1.5 m gives 0.27; a stretch of 0.2 m or less counts as none.
        /// </summary>
        private bool StepsNearby(float ahead)
        {
            Vector3 here = AimPoint(0f);
            Vector3 there = AimPoint(ahead);
            float run = Flat(there - here).magnitude;
            if (run <= 0.2f) return false;
            return Mathf.Abs(there.y - here.y) / run > 0.22f;
        }

        /// <summary>
        /// The cart's mass plus every item listed in it with a rigidbody. An error keeps the sum
        /// reached so far.
        /// </summary>
        private float LoadWeight()
        {
            float mass = body.mass;
            try
            {
                List<PhysGrabObject> items = Cart.itemsInCart;
                if (items != null)
                    foreach (PhysGrabObject item in items)
                    {
                        Rigidbody rb = item != null ? item.GetComponent<Rigidbody>() : null;
                        if (rb != null) mass += rb.mass;
                    }
            }
            catch (Exception) { }
            return mass;
        }

        private void Steer(Vector3 aim, float speed)
        {
            // Steers toward aim using only the horizontal direction; an aim on top of the cart
            // changes nothing.
            Vector3 want = Flat(aim - Cart.transform.position);
            if (want.sqrMagnitude < 0.0001f) return;
            want.Normalize();
            Vector3 forward = Flat(Cart.transform.forward).normalized;
            float angle = Vector3.Angle(forward, want);
            // Hysteresis: the cart starts driving by its back beyond 110 degrees and goes forward
            // again under 70, so it does not flip near 90.
            if (facingBack ? angle < 70f : angle > 110f) facingBack = !facingBack;
            float turn = Vector3.SignedAngle(facingBack ? -forward : forward, want, Vector3.up);
            // Yaw rate is 6 times the heading error in radians, limited to ±4 rad/s before
            // TurnRate applies its own limits.
            TurnRate(Mathf.Clamp(turn * Mathf.Deg2Rad * 6f, -4f, 4f));
            // Speed is full up to a 25 degree heading error and zero from 75 degrees; 50 degrees
            // gives half.
            float straight = Mathf.Clamp01(1f - (Mathf.Abs(turn) - 25f) / 50f);
            AskedSpeed = speed * straight;
            // The push follows the wanted direction, not the cart's facing, so a cart driving by
            // its back still moves toward the aim.
            Push(want * AskedSpeed);
        }

        private void TurnRate(float yaw)
        {
            float speed = Flat(body.linearVelocity).magnitude;
            // The yaw limit is the lower of 1.5 / half length and 3 / speed, e.g. 1.33 rad/s for
            // halfL 1.13 and 1.0 at 3 m/s; riders cap it at 1.2.
            float most = Mathf.Min(1.5f / Mathf.Max(0.5f, halfL), 3f / Mathf.Max(0.1f, speed));
            if (riders > 0) most = Mathf.Min(most, 1.2f);
            yawWant = Mathf.MoveTowards(yawWant, Mathf.Clamp(yaw, -most, most), 4f * Time.fixedDeltaTime);
            // Any pitch or roll spin is replaced, so only the eased yaw is left.
            body.angularVelocity = new Vector3(0f, yawWant, 0f);
        }

        private void Push(Vector3 want)
        {
            Vector3 v = body.linearVelocity;
            float speed = Flat(v).magnitude;
            // Acceleration is 30 m/s² when climbing, otherwise rising from 3 to 10 as speed goes
            // from 0 to 2.5 m/s, for a gentle start.
            float accel = climbing ? 30f : Mathf.Lerp(3f, 10f, Mathf.Clamp01(speed / 2.5f));
            Vector3 flat = Vector3.MoveTowards(Flat(v), want, accel * Time.fixedDeltaTime);
            body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
            float asked = want.magnitude;
            if (!posDrive && riders == 0)
            {
                float moved = FlatGap(Cart.transform.position, diagPos);
                // Counts time when over 1 m/s is asked but the cart moved less than a quarter of
                // that in the last step. Patience is 0.5 s in the first 1.5 s of driving and 1.2 s
                // later.
                bool still = asked > 1f && moved < asked * Time.fixedDeltaTime * 0.25f;
                unresp = still ? unresp + Time.fixedDeltaTime : 0f;
                float patience = Time.time - tripStart < 1.5f ? 0.5f : 1.2f;
                if (unresp > patience)
                {
                    posDrive = true;
                    LogBodyState("the body did not follow its speed");
                    Log("moving the body by position for the rest of this trip");
                }
            }
            // In position mode the body is also moved by one step of the wanted velocity each
            // call. With riders on board neither the check nor the move applies.
            if (posDrive && riders == 0 && asked > 0.05f)
            {
                Vector3 step = Flat(want * Time.fixedDeltaTime);
                body.MovePosition(body.position + step);
            }
            // Stored every call, so the next call measures only one step's movement.
            diagPos = Cart.transform.position;
        }

        private void StuckDiag()
        {
            try
            {
                // Writes at most every 3 s, listing up to eight colliders around the cart apart
                // from its own, on all layers.
                if (Cart == null || Time.time - stuckDiagAt < 3f) return;
                stuckDiagAt = Time.time;
                System.Text.StringBuilder sb = new System.Text.StringBuilder("[pilot] cart " + Number + " stands still at " +
                    Cart.transform.position.ToString("0.0") + ": ");
                Vector3 half = new Vector3(halfW + 0.2f, 0.6f, halfL + 0.3f);
                int count = Physics.OverlapBoxNonAlloc(Cart.transform.position + Vector3.up * 0.3f, half, Near,
                    Cart.transform.rotation, -1, QueryTriggerInteraction.Ignore);
                int shown = 0;
                for (int i = 0; i < count && shown < 8; i++)
                {
                    Collider part = Near[i];
                    if (part == null || part.attachedRigidbody == body || part.transform.IsChildOf(Cart.transform)) continue;
                    bool lyingHere = lying.Exists(one => one.Body != null && part.transform.IsChildOf(one.Body.transform));
                    bool moving = part.attachedRigidbody != null && !part.attachedRigidbody.isKinematic;
                    sb.Append('\'').Append(part.name).Append("' on ").Append(LayerMask.LayerToName(part.gameObject.layer));
                    if (part.transform.parent != null) sb.Append(" under ").Append(part.transform.parent.name);
                    if (moving) sb.Append(" (moving)");
                    if (lyingHere) sb.Append(" (a player lying in this cart)");
                    sb.Append(", in the cart's frame ")
                      .Append(Cart.transform.InverseTransformPoint(part.bounds.center).ToString("0.00")).Append("; ");
                    shown++;
                }
                foreach (Lying one in lying)
                    if (one.Body != null)
                        sb.Append("lying body at ").Append(one.Spot.ToString("0.00"))
                          .Append(" (cart floor ").Append(floorY.ToString("0.00")).Append("); ");
                // Only the slots this query filled are cleared.
                Array.Clear(Near, 0, count);
                HostPlugin.Journal.LogInfo(sb.ToString());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes the body's physics flags, the game's grab timers and what the cart touches, up to
        /// six colliders. Push and FirstSeconds call it when the body seems stuck or a trip starts.
        /// </summary>
        private void LogBodyState(string why)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("[pilot] cart " + Number + " body (" + why + "):");
                sb.Append(" kinematic ").Append(body.isKinematic).Append(", asleep ").Append(body.IsSleeping());
                sb.Append(", constraints ").Append(body.constraints).Append(", gravity ").Append(body.useGravity);
                sb.Append(", mass ").Append(body.mass.ToString("0.0"));
                sb.Append(", drag ").Append(body.linearDamping.ToString("0.00")).Append('/').Append(body.angularDamping.ToString("0.00"));
                sb.Append(", speed ").Append(body.linearVelocity.ToString("0.00")).Append(", interpolation ").Append(body.interpolation);
                sb.Append(", cart state ").Append(Cart.currentState);
                if (grab != null)
                {
                    sb.Append(", held by ").Append(grab.playerGrabbing != null ? grab.playerGrabbing.Count : -1);
                    sb.Append(", frozen ").Append(grab.frozenTimer.ToString("0.00"));
                    sb.Append(", kinematic timer ").Append(grab.overrideKinematicTimer.ToString("0.00"));
                    sb.Append(", deactivate timer ").Append(grab.timerAlterDeactivate.ToString("0.00"));
                    sb.Append(", active ").Append(grab.isActive);
                }
                Vector3 half = new Vector3(halfW + 0.15f, 0.4f, halfL + 0.15f);
                int count = Physics.OverlapBoxNonAlloc(Cart.transform.position + Vector3.up * 0.3f, half, Near,
                    Cart.transform.rotation, -1, QueryTriggerInteraction.Ignore);
                List<string> touching = new List<string>();
                for (int i = 0; i < count && touching.Count < 6; i++)
                {
                    Collider c = Near[i];
                    if (c == null || c.attachedRigidbody == body) continue;
                    bool moving = c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic;
                    touching.Add(moving ? c.name + " (moving)" : c.name);
                }
                Array.Clear(Near, 0, count);
                sb.Append(", touching: ").Append(touching.Count > 0 ? string.Join(", ", touching.ToArray()) : "nothing");
                HostPlugin.Journal.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] body state: " + ex.Message);
            }
        }

        /// <summary>
        /// For the first 5 s of driving, writes speed and turn every 0.25 s, and the full body
        /// state in the first 0.3 s.
        /// </summary>
        private void FirstSeconds()
        {
            float since = Time.time - tripStart;
            if (since > 5f || Time.time < diagNext) return;
            diagNext = Time.time + 0.25f;
            HostPlugin.Journal.LogInfo("[pilot] cart " + Number + " +" + since.ToString("0.00") + " s: asked " +
                AskedSpeed.ToString("0.00") + " m/s, moving " + Flat(body.linearVelocity).magnitude.ToString("0.00") +
                " m/s, turning " + body.angularVelocity.y.ToString("0.00") + ", " +
                (posDrive ? "moved by position" : "moved by speed"));
            if (since < 0.3f) LogBodyState("the trip starts");
        }

        // The vertical speed: follows the route's slope, keeps the cart on its floor, lifts it
        // over a step it stands against, and the weight assist carries part of its load.
        private void KeepHeight()
        {
            Vector3 here = AimPoint(0f);
            Vector3 ahead = AimPoint(1.2f);
            float run = Flat(ahead - here).magnitude;
            // Vertical speed that follows the route's slope at the asked speed, or at least 1 m/s
            // when climbing.
            float rise = (run > 0.05f ? (ahead.y - here.y) / run : 0f) * Mathf.Max(AskedSpeed, climbing ? 1f : 0f);
            // off is how far the cart's height above the route has changed since the trip started.
            // Above 0.15 m it is pushed down at 3 × (off − 0.05), e.g. 0.35 gives −0.9 m/s; below
            // −0.05 m it is lifted at 4 × the shortfall.
            float off = float.IsNaN(rest) ? 0f : pathHeight - rest;
            float correct = 0f;
            if (off > 0.15f) correct = -(off - 0.05f) * 3f;
            else if (off < -0.05f) correct = -off * 4f;
            float wantY = Mathf.Clamp(rise * 1.15f + correct, -2f, 4f);
            float floor = Support();
            float above = float.IsNaN(floor) ? 0f : Cart.transform.position.y + floorY - floor;
            float speed = Flat(body.linearVelocity).magnitude;
            // Stall counts time spent asking over 0.4 m/s while moving under 0.2 m/s.
            stall = AskedSpeed > 0.4f && speed < 0.2f ? stall + Time.fixedDeltaTime : 0f;
            // After 0.5 s of stalling, with no lift running and the cart not riding high, a 0.35 s
            // lift starts. It stops at the measured step height plus 0.1 m, or at 0.5 m when the
            // height is unknown.
            if (stall > 0.5f && stepUp <= 0f && off < 0.3f)
            {
                float height;
                bool known = StepAhead(out height);
                stepUp = 0.35f;
                stall = 0f;
                stepCap = known ? height + 0.1f : 0.5f;
                Log("stood still against a step (" + (known ? height.ToString("0.00") + " m" : "height unknown") +
                    "), stepping up over it");
                StuckDiag();
            }
            if (stepUp > 0f)
            {
                stepUp -= Time.fixedDeltaTime;
                // During a lift the cart rises at least 2 m/s until its bottom clears the cap;
                // reaching it ends the lift early.
                if (above < stepCap) wantY = Mathf.Max(wantY, 2f);
                else stepUp = 0f;
            }
            if (!float.IsNaN(floor) && stepUp <= 0f)
            {
                // Outside a lift, a cart higher above its floor than the slack is pulled down at
                // up to 3 m/s. Level driving also forbids rising while close to the floor.
                float slack = climbing ? 0.35f : 0.12f;
                if (above > slack) wantY = Mathf.Min(wantY, -Mathf.Min((above - 0.05f) * 6f, 3f));
                else if (!climbing && above > -0.02f) wantY = Mathf.Min(wantY, 0f);
            }
            Vector3 v = body.linearVelocity;
            // Vertical speed eases toward the target at 25 m/s² (8 with riders), so gravity and
            // contacts still act.
            float grip = (riders > 0 ? 8f : 25f) * Time.fixedDeltaTime;
            body.linearVelocity = new Vector3(v.x, Mathf.MoveTowards(v.y, wantY, grip), v.z);
            // The weight assist pushes up with load plus riders × gravity × the setting, e.g. 20
            // kg × 9.81 × 0.5 = 98 N. It is off while the cart hangs over 0.15 m above its floor
            // and no lift is running.
            float assist = above > 0.15f && stepUp <= 0f ? 0f : Opt.Pilot.WeightAssist.Value;
            float lift = (LoadWeight() + riderMass) * -Physics.gravity.y * assist;
            body.AddForce(Vector3.up * lift, ForceMode.Force);
        }

        private bool StepAhead(out float height)
        {
            height = 0f;
            Vector3 dir = Flat(AimPoint(0.8f) - Cart.transform.position);
            if (dir.sqrMagnitude < 0.01f) return false;
            // Looks 0.35 m past the front, toward the aim point 0.8 m ahead.
            float top = FloorUnder(Cart.transform.position + dir.normalized * (halfL + 0.35f));
            if (float.IsNaN(top)) return false;
            height = top - (Cart.transform.position.y + floorY);
            // Only a rise between 4 cm and 0.6 m above the cart's bottom counts as a step.
            return height > 0.04f && height < 0.6f;
        }

        /// <summary>
        /// Nearest hit along way within most metres that is not part of the cart; most itself when
        /// nothing is hit.
        /// </summary>
        private float SideGap(Vector3 from, Vector3 way, float most)
        {
            int count = Physics.RaycastNonAlloc(from, way, SideHits, most, Walls, QueryTriggerInteraction.Ignore);
            float gap = most;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = SideHits[i];
                if (hit.collider != null && !hit.collider.transform.IsChildOf(Cart.transform))
                    gap = Mathf.Min(gap, hit.distance);
            }
            return gap;
        }

        // In a tight passage the cart keeps to the middle between the walls on either side
        private float CentreShift(Vector3 dir, float remaining)
        {
            float want = 0f;
            try
            {
                // Only with more than 1.5 m left and not climbing; otherwise the shift eases back
                // to 0.
                if (remaining > 1.5f && !climbing && dir.sqrMagnitude > 0.01f)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, dir);
                    // Side rays start 0.45 m above the cart's bottom, and each gap is measured
                    // from the cart's side rather than its centre.
                    Vector3 from = Cart.transform.position + Vector3.up * (floorY + 0.45f);
                    float left = SideGap(from, -side, 2.2f) - halfW;
                    float right = SideGap(from, side, 2.2f) - halfW;
                    // When either side has under 1.2 m free, the aim moves by half the difference
                    // toward the roomier side, up to 0.5 m; 0.3 m left and 0.9 m right gives 0.3 m
                    // to the right.
                    if (Mathf.Min(left, right) < 1.2f) want = Mathf.Clamp((right - left) * 0.5f, -0.5f, 0.5f);
                }
            }
            catch (Exception) { want = 0f; }
            // The shift changes by at most 1.2 m/s, so the cart does not jerk between walls.
            centreOff = Mathf.MoveTowards(centreOff, want, 1.2f * Time.fixedDeltaTime);
            return centreOff;
        }

        // the nearest walkable surface under a point, leaving out the cart, players and enemies
        private float GroundAt(Vector3 p, float fromHeight, float reach)
        {
            // All layers are searched, so a player standing on a grab object or a crate still gets
            // a floor.
            int count = Physics.RaycastNonAlloc(new Vector3(p.x, fromHeight, p.z), Vector3.down, StandHits, reach, -1,
                QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity;
            float y = float.NaN;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = StandHits[i];
                Collider c = hit.collider;
                // Only upward-facing hits (normal y at least 0.5) count, and the nearest one wins.
                if (c == null || hit.distance >= nearest || hit.normal.y < 0.5f) continue;
                if (c.transform.IsChildOf(Cart.transform)) continue;
                if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<EnemyParent>() != null) continue;
                nearest = hit.distance;
                y = hit.point.y;
            }
            return y;
        }

        /// <summary>
        /// Height of the followed player's floor above the cart's bottom; 0 when no floor is found,
        /// no player is followed, or an error happens.
        /// </summary>
        private float PlayerLevelGap()
        {
            try
            {
                if (follow == null || Cart == null) return 0f;
                Vector3 at = follow.position;
                float ground = GroundAt(at, at.y + 0.4f, 4f);
                return float.IsNaN(ground) ? 0f : ground - (Cart.transform.position.y + floorY);
            }
            catch (Exception) { return 0f; }
        }

        /// <summary>
        /// More than 0.6 m up or down is worth driving on for; less counts as the same floor.
        /// </summary>
        private bool FlightWorthIt() { return Mathf.Abs(PlayerLevelGap()) > 0.6f; }

        private bool PlayerOnOtherLevel()
        {
            try
            {
                if (follow == null) return false;
                Vector3 at = follow.position;
                float ground = GroundAt(at, at.y + 0.4f, 4f);
                if (float.IsNaN(ground)) return false;
                // The player's floor is over 0.6 m above the cart's bottom and the player stands
                // within the arrival distance plus 6 m, so FollowRoute does not stop under a
                // player on a ledge.
                return ground - (Cart.transform.position.y + floorY) > 0.6f
                    && FlatGap(at, Cart.transform.position) < arrive + 6f;
            }
            catch (Exception) { return false; }
        }

        private static float BlockedMemory { get { return Opt.Pilot.BlockedMemory.Value; } }

        // ------------------------------------------------------------------ sharing the way

        private void PostRoute()
        {
            // Stores the current path list under the cart's id, replacing any earlier entry.
            if (Cart != null && path != null)
                Posts[Cart.GetInstanceID()] = new Posted { Cart = Cart, Points = path };
        }

        private void LeaveRouteList()
        {
            if (Cart != null) Posts.Remove(Cart.GetInstanceID());
        }

        // the rest of every other cart's route, from where that cart stands now
        private List<List<Vector3>> OtherRoutes()
        {
            List<List<Vector3>> routes = new List<List<Vector3>>();
            int mine = Cart != null ? Cart.GetInstanceID() : 0;
            // Loops over a copy of the keys, so dead entries can be removed during the loop.
            foreach (int id in new List<int>(Posts.Keys))
            {
                Posted post = Posts[id];
                if (post == null || post.Cart == null || post.Points == null) { Posts.Remove(id); continue; }
                if (id == mine) continue;
                Vector3 where = post.Cart.transform.position;
                int from = 0;
                float nearest = float.MaxValue;
                // Each other route is cut at its point nearest where that cart stands now, so the
                // part it has already driven is left out.
                for (int i = 0; i < post.Points.Count; i++)
                {
                    float gap = FlatGap(post.Points[i], where);
                    if (gap < nearest) { nearest = gap; from = i; }
                }
                routes.Add(post.Points.GetRange(from, post.Points.Count - from));
            }
            return routes;
        }

        // how much of a route runs along the others, away from its two ends
        private static float SharedLength(List<Vector3> mine, List<List<Vector3>> others, Vector3 from, Vector3 to,
            out Vector3 middle, out Vector3 heading)
        {
            // Defaults describe the case with no shared legs; the return value is 0 then.
            middle = Vector3.zero;
            heading = Vector3.forward;
            float shared = 0f;
            List<int> legs = new List<int>();
            for (int i = 0; i + 1 < mine.Count; i++)
            {
                Vector3 half = (mine[i] + mine[i + 1]) * 0.5f;
                // Legs whose midpoint lies within 3 m of the start or goal never count, since
                // carts meeting at a shared goal or start are expected.
                if (FlatGap(half, from) < 3f || FlatGap(half, to) < 3f || !NearAny(half, others)) continue;
                shared += FlatGap(mine[i], mine[i + 1]);
                legs.Add(i);
            }
            if (legs.Count == 0) return shared;
            // middle and heading come from the middle one of the shared legs, not the longest.
            int mid = legs[legs.Count / 2];
            middle = (mine[mid] + mine[mid + 1]) * 0.5f;
            Vector3 dir = Flat(mine[mid + 1] - mine[mid]);
            if (dir.sqrMagnitude > 0.0001f) heading = dir.normalized;
            return shared;
        }

        /// <summary>
        /// Tests every second point of each other route: within 1.5 m in height and 1.3 m flat.
        /// </summary>
        private static bool NearAny(Vector3 spot, List<List<Vector3>> others)
        {
            foreach (List<Vector3> route in others)
                for (int i = 0; i < route.Count; i += 2)
                    if (Mathf.Abs(spot.y - route[i].y) < 1.5f && FlatGap(spot, route[i]) < 1.3f) return true;
            return false;
        }

        // a route through a given point, or null when either half is incomplete or turns back
        private Atlas.Route PlanVia(Vector3 from, Vector3 by, Vector3 to)
        {
            // The second half is planned from the end of the first, not from the via point itself.
            Atlas.Route first = Atlas.Plan(from, by, halfW);
            if (first.Points == null || first.Partial || first.Points.Count < 2) return null;
            Atlas.Route second = Atlas.Plan(first.Points[first.Points.Count - 1], to, halfW);
            if (second.Points == null || second.Partial || second.Points.Count < 2) return null;
            // Both halves must be on the same map, and the "monster" map never gets a via route.
            if (second.Map != first.Map || first.Map == "monster") return null;
            float walked = 0f;
            int mark = 0;
            // Finds the point about 3 m into the second half.
            for (int i = 1; i < second.Points.Count && walked < 3f; i++)
            {
                walked += FlatGap(second.Points[i], second.Points[i - 1]);
                mark = i;
            }
            // If that point lies next to an earlier part of the first half (leaving out its last
            // six points), the route turns back on itself and is refused.
            for (int i = 0; i < first.Points.Count - 6; i++)
                if (FlatGap(first.Points[i], second.Points[mark]) < 0.8f
                    && Mathf.Abs(first.Points[i].y - second.Points[mark].y) < 1f) return null;
            List<Vector3> joined = new List<Vector3>(first.Points);
            for (int i = 1; i < second.Points.Count; i++) joined.Add(second.Points[i]);
            second.Points = joined;
            return second;
        }

        // When a route runs a long way along another cart's, a way round it through a point to
        // either side is taken if it is not much longer
        private Atlas.Route OwnWay(Atlas.Route route, Vector3 from, bool mayLook)
        {
            try
            {
                // Nothing to avoid without a full route or posted routes; the via is dropped too.
                if (route.Points == null || route.Partial || Posts.Count == 0) { viaOn = false; return route; }
                if (viaOn)
                {
                    // A kept via point is dropped once the cart is within 3 m of it; otherwise the
                    // route is planned through it again.
                    if (FlatGap(from, via) < 3f) viaOn = false;
                    else
                    {
                        Atlas.Route kept = PlanVia(from, via, goal);
                        if (kept != null) return kept;
                        viaOn = false;
                    }
                }
                // New searches only when allowed, and at most every 3 s.
                if (!mayLook || Time.time - ownRouteAt < 3f) return route;
                List<List<Vector3>> others = OtherRoutes();
                if (others.Count == 0) return route;
                Vector3 middle, heading;
                float shared = SharedLength(route.Points, others, from, goal, out middle, out heading);
                // Less than 4 m of shared route is accepted as it is.
                if (shared < 4f) return route;
                ownRouteAt = Time.time;
                float length = Atlas.Length(route.Points);
                // A way round may be up to 1.8 times as long or 15 m longer, whichever is more; a
                // 20 m route allows 36 m.
                float longest = Mathf.Max(length * 1.8f, length + 15f);
                Vector3 side = Vector3.Cross(Vector3.up, heading);
                Atlas.Route best = null;
                float bestShared = shared;
                float bestLength = 0f;
                Vector3 bestVia = Vector3.zero;
                // Tries points 5, 9 and 14 m to each side of the middle of the shared stretch,
                // nearest first.
                foreach (float offset in new float[] { 5f, -5f, 9f, -9f, 14f, -14f })
                {
                    Vector3 by = middle + side * offset;
                    Atlas.Route other = PlanVia(from, by, goal);
                    if (other == null) continue;
                    float otherLength = Atlas.Length(other.Points);
                    if (otherLength > longest) continue;
                    Vector3 m, h;
                    float otherShared = SharedLength(other.Points, others, from, goal, out m, out h);
                    // A candidate wins with more than 0.5 m less sharing, or with about the same
                    // sharing and a shorter length.
                    bool less = otherShared < bestShared - 0.5f;
                    bool shorter = best != null && Mathf.Abs(otherShared - bestShared) <= 0.5f && otherLength < bestLength;
                    if (less || shorter)
                    {
                        best = other;
                        bestShared = otherShared;
                        bestLength = otherLength;
                        bestVia = by;
                    }
                }
                // The way round is taken only if it shares at most 60% of the original, e.g. 6 m
                // or less when 10 m was shared.
                if (best == null || bestShared > shared * 0.6f)
                {
                    Log(shared.ToString("0") + " m of its route is another cart's route too; no other way that is not much longer, so it shares");
                    return route;
                }
                viaOn = true;
                via = bestVia;
                Log("its own way: " + shared.ToString("0") + " m ran along another cart's route, now " + bestShared.ToString("0") +
                    " m (" + length.ToString("0") + " m became " + bestLength.ToString("0") + " m)");
                return best;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] own way: " + ex.Message);
                viaOn = false;
                return route;
            }
        }

        // ------------------------------------------------------------------ planning

        private static bool Short(Atlas.Route route, Vector3 target)
        {
            // A route is short when it has no points, or is partial and ends over 1.5 m from the
            // target.
            if (route.Points == null) return true;
            return route.Partial && Vector3.Distance(route.Points[route.Points.Count - 1], target) > 1.5f;
        }

        /// <summary>
        /// Goes back to Planning, so Drive calls Replan once the maps are ready; the cart brakes in
        /// between.
        /// </summary>
        private void PlanAgainSoon()
        {
            stage = Stage.Planning;
            planStart = Time.time;
        }

        private void Replan(bool keepIfWorse)
        {
            // Plans a route for the current goal and either installs it, keeps the old one, waits
            // and plans again, or ends the trip. Every stage that asks for a plan comes through
            // here.
            lastPlan = Time.time;
            Vector3 oldGoal = goal;
            if (follow != null) goal = follow.position;
            // Planning starts from the cart's bottom, not its origin.
            Vector3 from = Cart.transform.position + Vector3.up * floorY;
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            Atlas.Route route = Atlas.Plan(from, goal, halfW);
            // No full route to the front spot: the middle of the extraction is tried at once.
            if (frontGoal && pad != null && !padInside && Short(route, goal))
            {
                frontGoal = false;
                goal = PadMiddle(pad);
                Log("no full route to the spot in front of the extraction, so it goes to the middle of it");
                route = Atlas.Plan(from, goal, halfW);
            }
            // A follow-check replan (keepIfWorse) does not look for new ways round, but still
            // keeps an active via.
            route = OwnWay(route, from, !keepIfWorse);
            RaycastHit under;
            // A player standing over 1 m above the floor below them, with no full route to them,
            // is approached at that floor instead when it can be reached.
            if (follow != null && Short(route, goal)
                && Physics.Raycast(goal + Vector3.up * 0.2f, Vector3.down, out under, 25f, Walls, QueryTriggerInteraction.Ignore)
                && goal.y - under.point.y > 1f)
            {
                Atlas.Route below = Atlas.Plan(from, under.point, halfW);
                if (!Short(below, under.point))
                {
                    Log("the player is up out of reach; it heads for the floor under them at " + under.point.ToString("0.0"));
                    route = below;
                    goal = under.point;
                }
            }
            clock.Stop();
            if (keepIfWorse && path != null && route.Points != null && !route.Partial)
            {
                // A follow-check route is dropped if it is longer than what was left plus how far
                // the goal moved plus 4 m; with 6 m left and 3.5 m moved, over 13.5 m keeps the
                // old route and goal.
                float worth = LeftToGo() + FlatGap(goal, oldGoal) + 4f;
                if (Atlas.Length(route.Points) > worth) { goal = oldGoal; return; }
            }
            if (route.Points == null)
            {
                HostPlugin.Journal.LogWarning("[pilot] cart " + Number + ": no route (" + route.Error + ")");
                // After the third planning call with no points the trip fails; before that,
                // planStart is set 5 s back so the 6 s limit in Drive passes after one more
                // second.
                rejected++;
                if (rejected > 2)
                {
                    Tell("no route fits this cart", true);
                    Finish("no route", Failed);
                    return;
                }
                stage = Stage.Planning;
                planStart = Time.time - 5f;
                return;
            }
            // If a monster-map route still crosses kept-out spots, those spots are forgotten once
            // per trip and planning restarts.
            if (route.Map == "monster" && Atlas.AnyKeepout && !cleanRetry && Atlas.CrossesKeepout(route.Points, halfW + 0.15f))
            {
                cleanRetry = true;
                Log("no cart-sized route with the kept-out spots; they are forgotten and the cart maps tried again");
                Atlas.ForgetKeepouts();
                PlanAgainSoon();
                return;
            }
            if (route.Partial)
            {
                Log("no complete path for the cart; it takes the nearest point (" + route.Gap.ToString("0.0") + " m short)");
                // A partial route under 1 m long with the goal still far away ends the trip,
                // unless the player is on the same floor or the straight line onto an extraction
                // takes over.
                if (Atlas.Length(route.Points) < 1f && FlatGap(goal, Cart.transform.position) > arrive + 1f)
                {
                    if (follow != null && !FlightWorthIt())
                        Log("the player stands on the same floor (" + PlayerLevelGap().ToString("0.0") +
                            " m higher), so this is as close as it gets");
                    else if (StraightOntoPad()) return;
                    Tell("the route ends short of the target", true);
                    Finish("can't get closer", Failed);
                    return;
                }
            }
            // Stairs.Straighten and Tracer.Fit change the route's points in place before it is
            // used.
            Stairs.Straighten(route.Points, halfL);
            if (route.Points.Count >= 2)
            {
                List<Vector3> points = route.Points;
                NavMeshQueryFilter fit = Atlas.FilterOf(route.Map);
                Tracer.FitReport report = Atlas.WithMaps(() => Tracer.Fit(points, fit, halfW, halfL, tall, goal));
                if (report != null)
                {
                    if (report.Slid > 0 || report.Squared > 0)
                        Log("route fitted: " + report.Slid + " point(s) moved off a wall, " + report.Squared + " opening(s) met square");
                    if (report.Failed)
                    {
                        Log("route fitted: the cart's box touches " + report.Why + " and there is no way round it there");
                        bool nearEnds = FlatGap(report.Where, from) < 2.5f || FlatGap(report.Where, goal) < 2.5f;
                        // A failed fit away from both ends keeps out that spot and plans again, up
                        // to PoleFixLimit times; partial and monster-map routes are used as they
                        // are.
                        if (!nearEnds && poleFixes < PoleFixLimit && !route.Partial && route.Map != "monster")
                        {
                            poleFixes++;
                            Log("planning round that spot (" + poleFixes + "/" + PoleFixLimit + ")");
                            Atlas.KeepOut(report.Where, halfW + 0.5f, BlockedMemory, false);
                            PlanAgainSoon();
                            return;
                        }
                    }
                    else
                    {
                        Tracer.DoorReport doors = Atlas.WithMaps(() => Tracer.AlignDoors(points, fit, halfW, halfL, tall, goal));
                        if (doors != null && doors.Lined > 0)
                            Log(doors.Lined + " doorway(s) on the route lined up straight ahead of time (" + doors.First + ")");
                    }
                }
            }
            Vector3 postAt;
            Collider post;
            // A post or pillar found on a complete route is kept out and planning restarts,
            // sharing the same PoleFixLimit count.
            if (poleFixes < PoleFixLimit && !route.Partial && route.Map != "monster" && FixedOnRoute(route.Points, out postAt, out post))
            {
                poleFixes++;
                float size = Mathf.Max(post.bounds.extents.x, post.bounds.extents.z);
                // Keep-out radius is the post's half size plus 0.25 m, at most 2.5 m. If that
                // would come within 0.8 m of the goal, it is widened to the post plus the cart's
                // half width plus 0.1 m, or to the distance to the goal less 0.8 m.
                float keep = Mathf.Min(2.5f, size + 0.25f);
                float toGoal = FlatGap(post.bounds.center, goal);
                if (toGoal - keep < 0.8f) keep = Mathf.Max(size + halfW + 0.1f, toGoal - 0.8f);
                Log("a fixed object on the route at " + postAt.ToString("0.0") + ", " + DescribeDetail(post, null) +
                    "; planning round it (" + poleFixes + "/" + PoleFixLimit + ")");
                Atlas.KeepOut(post.bounds.center, keep, BlockedMemory * 2f, false);
                PlanAgainSoon();
                return;
            }
            // The route is installed and published, and progress starts again from its first leg.
            path = route.Points;
            map = route.Map;
            endExt = 0f;
            seg = 0;
            segT = 0f;
            PostRoute();
            TagRoute();
            // The starting height above the route is recorded only once per trip; KeepHeight
            // corrects drift against it.
            if (float.IsNaN(rest)) rest = Cart.transform.position.y - path[0].y;
            blockedSince = 0f;
            clearSince = Time.time;
            // The first route of a trip restarts the diagnostics and the stuck reference, so the
            // wait for maps does not count as standing still.
            if (!wheelsTurning)
            {
                wheelsTurning = true;
                tripStart = Time.time;
                diagNext = unresp = 0f;
                diagPos = Cart.transform.position;
                stuckRef = Cart.transform.position;
                stuckRefTime = Time.time;
            }
            stage = Stage.Driving;
            lineLeft = LeftToGo();
            if (lineLeft > lineWhole) lineWhole = lineLeft;
            Log("route of " + path.Count + " points, " + Atlas.Length(path).ToString("0.0") + " m on the " + route.Map + " map" +
                (route.Partial ? " (partial)" : "") + ", planned in " + clock.Elapsed.TotalMilliseconds.ToString("0.0") + " ms");
        }

        // the nearest point to p on the flat segment a-b: how far along, and how far off
        private static void Nearest(Vector3 p, Vector3 a, Vector3 b, out float along, out float gap)
        {
            // Flat distance from p, which callers pass already flattened, to the segment. Along is
            // clamped to 0..1, and a zero-length segment gives 0.
            Vector3 start = Flat(a);
            Vector3 leg = Flat(b) - start;
            along = leg.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - start, leg) / leg.sqrMagnitude) : 0f;
            gap = (start + leg * along - p).magnitude;
        }

        private void Progress()
        {
            Vector3 here = Flat(Cart.transform.position);
            // The current leg is searched only forward, up to ten legs ahead, so progress never
            // goes back even when the cart drifts back.
            int last = Mathf.Min(seg + 10, path.Count - 1);
            float nearest = float.MaxValue;
            for (int i = seg; i < last; i++)
            {
                float along, gap;
                Nearest(here, path[i], path[i + 1], out along, out gap);
                if (gap < nearest) { nearest = gap; seg = i; segT = along; }
            }
            float off = float.MaxValue;
            int at = seg;
            float atT = segT;
            // The off-route distance also looks up to four legs back, so a cart that has slipped
            // back does not count as off route.
            for (int i = Mathf.Max(0, seg - 4); i < last; i++)
            {
                float along, gap;
                Nearest(here, path[i], path[i + 1], out along, out gap);
                if (gap < off) { off = gap; at = i; atT = along; }
            }
            offPath = off;
            at = Mathf.Clamp(at, 0, path.Count - 2);
            // The route height is taken at the nearest point, by blending between that leg's two
            // ends.
            pathHeight = Cart.transform.position.y - Mathf.Lerp(path[at].y, path[at + 1].y, atT);
        }

        /// <summary>
        /// Walks ahead from the cart's point on the route by flat distance, blending heights as
        /// well. Past the end it returns the last point.
        /// </summary>
        private Vector3 AimPoint(float ahead)
        {
            int i = Mathf.Min(seg, path.Count - 2);
            if (i < 0) return path[0];
            Vector3 point = Vector3.Lerp(path[i], path[i + 1], segT);
            for (int j = i + 1; j < path.Count; j++)
            {
                float leg = Flat(path[j] - point).magnitude;
                if (leg >= ahead && leg > 0f) return Vector3.Lerp(point, path[j], ahead / leg);
                ahead -= leg;
                point = path[j];
            }
            return path[path.Count - 1];
        }

        /// <summary>
        /// Flat route length from the cart's point on the route to the end; 0 without a usable
        /// route.
        /// </summary>
        private float LeftToGo()
        {
            if (path == null || path.Count < 2) return 0f;
            int i = Mathf.Min(seg, path.Count - 2);
            Vector3 point = Vector3.Lerp(path[i], path[i + 1], segT);
            float left = 0f;
            for (int j = i + 1; j < path.Count; j++)
            {
                left += Flat(path[j] - point).magnitude;
                point = path[j];
            }
            return left;
        }

        // ------------------------------------------------------------------ what is in the way

        private static float WallWait { get { return Opt.Pilot.WallWait.Value; } }
        // bodies and carts move away, so giving way to one has its own wait
        private static float BodyWait { get { return Opt.Pilot.BodyWait.Value; } }

        private static int HingeLayer
        {
            get
            {
                if (_hingeLayer < 0) _hingeLayer = LayerMask.GetMask(new[] { "PhysGrabObjectHinge" });
                return _hingeLayer;
            }
        }

        /// <summary>
        /// A hinge counts only while it is neither broken nor dead.
        /// </summary>
        private static bool Whole(PhysGrabHinge hinge) { return hinge != null && !hinge.broken && !hinge.dead; }

        /// <summary>
        /// Trigger colliders are included so hinge zones are found. Only the first whole hinge is
        /// returned, and every slot used is cleared.
        /// </summary>
        private static PhysGrabHinge HingeAt(Vector3 spot, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(spot, radius, Near, HingeLayer, QueryTriggerInteraction.Collide);
            PhysGrabHinge found = null;
            for (int i = 0; i < count; i++)
            {
                PhysGrabHinge hinge = found == null && Near[i] != null ? Near[i].GetComponentInParent<PhysGrabHinge>() : null;
                if (Whole(hinge)) found = hinge;
                Near[i] = null;
            }
            return found;
        }

        /// <summary>
        /// Checks up to 1 m ahead and at the full distance, each within 1.2 m.
        /// </summary>
        private bool HingeNearby(float ahead)
        {
            try
            {
                return HingeAt(AimPoint(Mathf.Min(1f, ahead)), 1.2f) != null || HingeAt(AimPoint(ahead), 1.2f) != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Looks at most every 0.3 s, just in front of the cart's nose. Any whole hinge there is
        /// destroyed unless RunTools marks it as a keycard door.
        /// </summary>
        private void BreakDoorAhead(Vector3 dir)
        {
            if (Time.time - lastDoor < 0.3f) return;
            lastDoor = Time.time;
            PhysGrabHinge door = HingeAt(Cart.transform.position + dir * (halfL + 0.6f), halfW + 0.3f);
            if (door == null || RunTools.IsKeycardDoor(door)) return;
            Log("breaking door '" + door.name + "'");
            door.DestroyHinge();
        }

        // light loose objects the cart simply shoves along
        private static bool Pushable(Collider part)
        {
            PhysGrabObject thing = part.GetComponentInParent<PhysGrabObject>();
            if (thing == null) return false;
            if (part.GetComponentInParent<PhysGrabCart>() != null || part.GetComponentInParent<PhysGrabHinge>() != null
                || part.GetComponentInParent<EnemyParent>() != null || part.GetComponentInParent<PlayerAvatar>() != null)
                return false;
            Rigidbody rb = thing.GetComponent<Rigidbody>();
            return rb == null || rb.mass <= 15f;
        }

        /// <summary>
        /// Players, enemies and other carts count as living, because they all move away by
        /// themselves.
        /// </summary>
        private static bool IsLiving(Collider part)
        {
            if (part.GetComponentInParent<PlayerAvatar>() != null) return true;
            return part.GetComponentInParent<EnemyParent>() != null || part.GetComponentInParent<PhysGrabCart>() != null;
        }

        /// <summary>
        /// Each contact keeps the ram going for 0.7 s; the log line comes at most every 2 s.
        /// </summary>
        private void Ram(Collider part)
        {
            ramUntil = Time.time + 0.7f;
            if (Time.time - ramLog <= 2f) return;
            ramLog = Time.time;
            Log(Describe(part) + " in the way: driving into it on purpose to crush it");
        }

        // what the cart drives on regardless
        private bool Ignore(Collider part)
        {
            // Enemies are rammed and ignored before any other test.
            if (part.GetComponentInParent<EnemyParent>() != null) { Ram(part); return true; }
            // Fixed things already inside a kept-out spot are ignored, since the route already
            // plans round them.
            if (!IsLiving(part) && Atlas.InKeepout(part.bounds.center)) return true;
            if (part.attachedRigidbody == body || part.transform.IsChildOf(Cart.transform)) return true;
            // Riders and bodies lying in the cart are never blockers.
            if (riderIds.Count > 0)
            {
                PlayerAvatar rider = part.GetComponentInParent<PlayerAvatar>();
                if (rider != null && riderIds.Contains(rider.GetInstanceID())) return true;
            }
            PlayerTumble limp = part.GetComponentInParent<PlayerTumble>();
            if (limp != null)
            {
                if (lying.Exists(one => one.Body == limp)) return true;
                if (limp.playerAvatar != null && riderIds.Contains(limp.playerAvatar.GetInstanceID())) return true;
                // A tumbling body inside the cart's bin, as Ghost.InBin reports, is ignored too.
                if (Ghost.InBin(Cart, limp.transform.position)) return true;
            }
            if (Pushable(part)) return true;
            if (part.GetComponentInParent<PhysGrabHinge>() != null) return true;
            PhysGrabObject thing = part.GetComponentInParent<PhysGrabObject>();
            if (thing != null)
            {
                if (ignored.Contains(thing.GetInstanceID())) return true;
                List<PhysGrabObject> items = Cart.itemsInCart;
                if (items != null && items.Contains(thing)) return true;
            }
            PlayerAvatar player = part.GetComponentInParent<PlayerAvatar>();
            // The followed player is ignored within the arrival distance plus 3 m, so the cart
            // does not wait in front of them.
            return player != null && player == followWho
                && FlatGap(Cart.transform.position, player.transform.position) < arrive + 3f;
        }

        private static string DescribeDetail(Collider part, PhysGrabObject thing)
        {
            try
            {
                List<string> names = new List<string>();
                // Lists the collider's own name and up to four parents, nearest first.
                for (Transform t = part.transform; t != null && names.Count < 5; t = t.parent) names.Add(t.name);
                Rigidbody rb = thing != null ? thing.GetComponent<Rigidbody>() : null;
                string mass = rb == null ? "" : ", mass " + rb.mass.ToString("0.0") + (rb.isKinematic ? ", kinematic" : "");
                return "collider '" + part.name + "' on " + LayerMask.LayerToName(part.gameObject.layer) +
                    " in [" + string.Join(" < ", names.ToArray()) + "]" + mass + ", size " + part.bounds.size.ToString("0.0");
            }
            catch (Exception) { return "no details"; }
        }

        /// <summary>
        /// The text starts with "player", "enemy", "another cart" or "object"; HeldBack picks the
        /// waiting time by these prefixes.
        /// </summary>
        private static string Describe(Collider part)
        {
            PlayerAvatar player = part.GetComponentInParent<PlayerAvatar>();
            if (player != null) return "player '" + Game.World.Name(player) + "'";
            EnemyParent enemy = part.GetComponentInParent<EnemyParent>();
            if (enemy != null) return "enemy '" + enemy.name.Replace("(Clone)", "").Trim() + "'";
            if (part.GetComponentInParent<PhysGrabCart>() != null) return "another cart";
            return "object '" + part.transform.root.name.Replace("(Clone)", "").Trim() + "'";
        }

        /// <summary>
        /// Layers the blocker search looks at, cached on first use.
        /// </summary>
        private static int MovingLayers
        {
            get
            {
                return _movingLayers < 0
                    ? _movingLayers = LayerMask.GetMask("Player", "Enemy", "PhysGrabObject", "PhysGrabObjectCart")
                    : _movingLayers;
            }
        }

        private void KeepOutPadParts()
        {
            int count = PadPartsOut(Cart != null ? Cart.transform : null);
            if (count > 0) Log(count + " part(s) of the extractions (pillars, rails) kept out of the routes");
        }

        /// <summary>
        /// Keeps out extraction parts and low laser beams for the whole level, with no cart to
        /// leave out and the standard height.
        /// </summary>
        internal static void LevelPartsOut()
        {
            PadPartsOut(null);
            int marks;
            LasersOut(StandardTall, out marks);
        }

        // fixed parts around the extractions (pillars, rails) are kept out of the routes
        private static int PadPartsOut(Transform own)
        {
            int count = 0;
            try
            {
                foreach (ExtractionPoint ep in Places.Extractions())
                {
                    if (ep == null) continue;
                    Vector3 centre = ep.transform.position;
                    // Looks within 9 m of each extraction and keeps out at most 60 parts in total,
                    // each with a 0.12 m margin.
                    int found = Physics.OverlapSphereNonAlloc(centre, 9f, PadParts, -1, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < found; i++)
                    {
                        Collider part = PadParts[i];
                        PadParts[i] = null;
                        if (count >= 60 || !PadPart(part, centre, own)) continue;
                        Bounds box = part.bounds;
                        Atlas.KeepOutBox(box.center, box.extents.x + 0.12f, box.extents.z + 0.12f, 150f, true);
                        if (_padPartsShown && count < 8)
                        {
                            string parent = part.transform.parent != null ? part.transform.parent.name : "";
                            HostPlugin.Journal.LogInfo("[pilot]   kept out '" + part.name + "' (" + parent + ") at " +
                                box.center.ToString("0.0") + ", size " + box.size.ToString("0.0"));
                        }
                        count++;
                    }
                }
                // After one pass that found parts, later passes stop listing them one by one.
                if (count > 0) _padPartsShown = false;
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] extraction parts: " + ex.Message);
            }
            return count;
        }

        private static bool PadPart(Collider part, Vector3 centre, Transform own)
        {
            // Only fixed, solid parts of an extraction count, and no parts of the given cart,
            // living things or hinges.
            if (part == null || part.isTrigger || part.attachedRigidbody != null) return false;
            if ((own != null && part.transform.IsChildOf(own)) || IsLiving(part)) return false;
            if (part.GetComponentInParent<ExtractionPoint>() == null || part.GetComponentInParent<PhysGrabHinge>() != null) return false;
            Bounds box = part.bounds;
            // A part must reach at least 0.15 m above the extraction's origin, be at least 0.2 m
            // tall and be at most 4 m across.
            if (box.max.y < centre.y + 0.15f || box.size.y < 0.2f) return false;
            if (Mathf.Max(box.size.x, box.size.z) > 4f) return false;
            // A part whose footprint covers the extraction's centre is its platform and is not
            // kept out.
            return !(Mathf.Abs(centre.x - box.center.x) < box.extents.x && Mathf.Abs(centre.z - box.center.z) < box.extents.z);
        }

        private void KeepOutLasers()
        {
            int marks;
            int count = LasersOut(tall, out marks);
            if (count > 0)
                Log(count + " laser beam(s) kept out of the routes (" + marks + " spot(s)), the route goes round them");
        }

        // laser beams low enough to touch a cart are kept out along their length
        private static int LasersOut(float height, out int marks)
        {
            int count = 0;
            marks = 0;
            try
            {
                // Only active lasers with a first end count; the second end is the other ball, or
                // the hit position when there is none.
                foreach (MuseumLaserLogic laser in UnityEngine.Object.FindObjectsByType<MuseumLaserLogic>(FindObjectsSortMode.None))
                {
                    if (laser == null || !laser.gameObject.activeInHierarchy || laser.laserBall1Transform == null) continue;
                    Vector3 start = laser.laserBall1Transform.position;
                    Vector3 end = start;
                    if (laser.laserBall2Transform != null) end = laser.laserBall2Transform.position;
                    else if (laser.laserHitPosTransform != null) end = laser.laserHitPosTransform.position;
                    float length = Vector3.Distance(start, end);
                    if (length < 0.2f || length > 40f) continue;
                    // Samples the beam at most every 0.7 m, both ends included: a 3 m beam gives 5
                    // steps and 6 samples.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(length / 0.7f));
                    int before = marks;
                    for (int i = 0; i <= steps; i++)
                    {
                        Vector3 spot = Vector3.Lerp(start, end, (float)i / steps);
                        RaycastHit hit;
                        if (!Physics.Raycast(spot + Vector3.up * 0.05f, Vector3.down, out hit, 6f, Walls, QueryTriggerInteraction.Ignore)) continue;
                        // Only samples within the height plus 0.5 m above the floor below them are
                        // kept out.
                        if (spot.y - hit.point.y > height + 0.5f) continue;
                        Atlas.KeepOut(new Vector3(spot.x, hit.point.y, spot.z), 0.55f, 600f, true);
                        marks++;
                    }
                    if (marks > before) count++;
                }
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] lasers: " + ex.Message);
            }
            return count;
        }

        // a fixed, tall and slim thing: a post or a pillar
        private bool PostLike(Collider part)
        {
            // Fixed (no rigidbody), solid, and off the moving layers.
            if (part == null || part.isTrigger || part.attachedRigidbody != null) return false;
            if (((1 << part.gameObject.layer) & MovingLayers) != 0) return false;
            Vector3 size = part.bounds.size;
            // At least 0.9 m tall, at most 1.6 m across, with the thinner side at most 1 m.
            if (size.y < 0.9f || Mathf.Max(size.x, size.z) > 1.6f || Mathf.Min(size.x, size.z) > 1f) return false;
            return !part.transform.IsChildOf(Cart.transform) && part.GetComponentInParent<PhysGrabObject>() == null;
        }

        /// <summary>
        /// Returns the first post-like collider inside a box the cart's width, from 0.45 m above
        /// the floor up to its height minus 0.1 m, and 0.6 m deep along dir.
        /// </summary>
        private Collider PostAt(Vector3 floorSpot, Vector3 dir)
        {
            float top = Mathf.Max(0.8f, tall - 0.1f);
            Vector3 half = new Vector3(Mathf.Max(0.2f, halfW - 0.03f), (top - 0.45f) * 0.5f, 0.3f);
            int count = Physics.OverlapBoxNonAlloc(floorSpot + Vector3.up * (0.45f + half.y), half, Fixed,
                Quaternion.LookRotation(dir), -1, QueryTriggerInteraction.Ignore);
            Collider found = null;
            for (int i = 0; i < count; i++)
            {
                if (found == null && PostLike(Fixed[i])) found = Fixed[i];
                Fixed[i] = null;
            }
            return found;
        }

        /// <summary>
        /// Probes every 0.5 m along each leg and skips spots within 1.2 m of the goal; the first
        /// post found is returned with its spot.
        /// </summary>
        private bool FixedOnRoute(IList<Vector3> route, out Vector3 spotAt, out Collider post)
        {
            spotAt = Vector3.zero;
            post = null;
            if (route == null || route.Count < 2) return false;
            for (int i = 0; i + 1 < route.Count; i++)
            {
                Vector3 a = route[i];
                Vector3 b = route[i + 1];
                float leg = Flat(b - a).magnitude;
                if (leg < 0.05f) continue;
                Vector3 dir = Flat(b - a) / leg;
                for (float along = 0f; along < leg; along += 0.5f)
                {
                    Vector3 spot = Vector3.Lerp(a, b, along / leg);
                    if (FlatGap(spot, goal) < 1.2f) continue;
                    post = PostAt(spot, dir);
                    if (post == null) continue;
                    spotAt = spot;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes up to eight colliders touching a box slightly larger than the cart, with their
        /// details; CheckStuck calls it when backing out.
        /// </summary>
        private void LogSurroundings()
        {
            try
            {
                Vector3 half = new Vector3(halfW + 0.3f, tall * 0.5f + 0.15f, halfL + 0.3f);
                int count = Physics.OverlapBoxNonAlloc(Cart.transform.position + Vector3.up * 0.2f, half, Fixed,
                    Cart.transform.rotation, -1, QueryTriggerInteraction.Ignore);
                for (int shown = 0, i = 0; i < count && shown < 8; i++)
                {
                    Collider c = Fixed[i];
                    if (c == null || c.transform.IsChildOf(Cart.transform) || c.attachedRigidbody == body) continue;
                    PhysGrabObject thing = c.GetComponentInParent<PhysGrabObject>();
                    Log("touches " + DescribeDetail(c, thing) + (c.attachedRigidbody == null ? ", fixed" : ", moving") +
                        ", centre " + c.bounds.center.ToString("0.0") + (PostLike(c) ? ", like a post" : ""));
                    shown++;
                }
                Array.Clear(Fixed, 0, count);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A box slightly wider and longer than the cart, 0.3 m above the spot, is checked on the
        /// moving layers. The first collider Ignore does not pass is the blocker, and its details
        /// are left in blockerLiving and blockerCol.
        /// </summary>
        private bool Occupied(Vector3 spot, Vector3 dir, out string what)
        {
            what = null;
            Vector3 half = new Vector3(halfW + 0.05f, Mathf.Max(0.1f, (tall - 0.3f) * 0.5f), halfL + 0.2f);
            Quaternion turn = Quaternion.LookRotation(dir.sqrMagnitude < 0.0001f ? Vector3.forward : dir);
            int count = Physics.OverlapBoxNonAlloc(spot + Vector3.up * (0.3f + half.y), half, Near, turn, MovingLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider c = Near[i];
                if (c == null || Ignore(c)) continue;
                what = Describe(c);
                blockerLiving = IsLiving(c);
                blockerCol = c;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Probes at 0.5, 1.5, 2.5 m and so on along the route, up to 6 m or the distance left,
        /// facing the route's direction there.
        /// </summary>
        private bool FindBlocker(out string what, out Vector3 spotAt, out float along)
        {
            what = null;
            spotAt = Vector3.zero;
            along = 0f;
            float reach = Mathf.Min(6f, LeftToGo());
            for (float ahead = 0.5f; ahead <= reach; ahead++)
            {
                Vector3 spot = AimPoint(ahead);
                Vector3 dir = Flat(AimPoint(ahead + 0.5f) - spot);
                if (dir.sqrMagnitude < 0.0001f) dir = Flat(Cart.transform.forward);
                if (Occupied(spot, dir.normalized, out what))
                {
                    spotAt = spot;
                    along = ahead;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Floor height under a spot, from 0.6 m above down to 6 m; NaN when none is found.
        /// </summary>
        private static float FloorY(Vector3 spot)
        {
            RaycastHit hit;
            if (!Physics.Raycast(spot + Vector3.up * 0.6f, Vector3.down, out hit, 6f, Walls, QueryTriggerInteraction.Ignore))
                return float.NaN;
            return hit.point.y;
        }

        // floor under the centre and the four corners of the cart standing at centre
        private bool GroundUnder(Vector3 centre, float floorNow, float maxDrop)
        {
            // Uses the cart's current facing to place the corners, whichever way it is tested for.
            Vector3 forward = Flat(Cart.transform.forward);
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            float length = halfL * 0.8f;
            float width = halfW * 0.8f;
            for (int i = 0; i < 5; i++)
            {
                Vector3 spot = centre;
                // i from 1 to 4 picks front and back (i < 3) and the two sides (odd or even), at
                // 80% of the half sizes.
                if (i > 0) spot += forward * (i < 3 ? length : -length) + side * (i % 2 == 1 ? width : -width);
                float y = FloorY(spot);
                if (float.IsNaN(y) || floorNow - y > maxDrop) return false;
            }
            return true;
        }

        /// <summary>
        /// How far the route itself goes down over the given distance; a rise gives 0.
        /// </summary>
        private float RouteDrop(float ahead)
        {
            try { return Mathf.Max(0f, AimPoint(0f).y - AimPoint(ahead).y); }
            catch (Exception) { return 0f; }
        }

        // a pit right in front stops the cart and plans another way; an open edge on one side
        // pushes it away from that side
        private bool KeepOutOfPits(Vector3 dir)
        {
            try
            {
                Vector3 at = Cart.transform.position;
                float floorNow = FloorY(at);
                if (float.IsNaN(floorNow)) return false;
                float reach = halfL + 0.45f;
                // On stairs or while climbing a drop ahead is expected, so no pit check is made.
                if (climbing || StepsNearby(reach + 1f)) return false;
                // The allowed drop is 1.2 m plus 1.3 times the route's own drop; a route going 0.5
                // m down allows 1.85 m.
                float allowed = 1.2f + RouteDrop(reach + 0.5f) * 1.3f;
                Vector3 edge = at + dir * reach;
                float there = FloorY(edge);
                bool pit = float.IsNaN(there) || floorNow - there > allowed;
                // A floor found again within 0.8 m beyond the edge makes it a gap the cart spans,
                // not a pit.
                for (float more = 0.2f; pit && more <= 0.8f; more += 0.2f)
                {
                    float beyond = FloorY(edge + dir * more);
                    if (!float.IsNaN(beyond) && floorNow - beyond <= allowed) pit = false;
                }
                if (pit)
                {
                    Vector3 v = body.linearVelocity;
                    Vector3 flat = Vector3.MoveTowards(Flat(v), Vector3.zero, 25f * Time.fixedDeltaTime);
                    body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
                    AskedSpeed = 0f;
                    if (Time.time - edgeLog > 2f)
                    {
                        edgeLog = Time.time;
                        string depth = float.IsNaN(there) ? "no floor" : (floorNow - there).ToString("0.0") + " m down";
                        Log("a pit ahead at " + edge.ToString("0.0") + " (" + depth + "): not driving in, planning another way");
                    }
                    // Keeps out the edge and plans again at most once per second; it returns true
                    // every step, so CheckStuck does not run while braking.
                    if (Time.time - lastPlan > 1f)
                    {
                        Atlas.KeepOut(edge, halfW + 0.5f, BlockedMemory, false);
                        lastPlan = Time.time;
                        PlanAgainSoon();
                    }
                    return true;
                }
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                float sideReach = Mathf.Max(halfW, 0.4f) + 0.3f;
                float leftY = FloorY(at - side * sideReach);
                float rightY = FloorY(at + side * sideReach);
                bool leftOpen = float.IsNaN(leftY) || floorNow - leftY > allowed;
                bool rightOpen = float.IsNaN(rightY) || floorNow - rightY > allowed;
                // Only one open side pushes; both open or both closed changes nothing.
                if (leftOpen == rightOpen) return false;
                Vector3 away = leftOpen ? side : -side;
                Vector3 vel = body.linearVelocity;
                // Keeps the forward speed and sets at least 0.5 m/s away from the open side,
                // replacing any other sideways motion.
                Vector3 sideways = away * Mathf.Max(0.5f, Vector3.Dot(vel, away));
                Vector3 onward = dir * Vector3.Dot(Flat(vel), dir);
                body.linearVelocity = new Vector3(onward.x + sideways.x, vel.y, onward.z + sideways.z);
                if (Time.time - edgeLog > 2f)
                {
                    edgeLog = Time.time;
                    Log("an open edge on the " + (leftOpen ? "left" : "right") + ", keeping away from it");
                }
            }
            catch (Exception) { }
            return false;
        }

        private bool DropAhead(Vector3 dir)
        {
            try
            {
                // Looks for a drop 1 m past the front. Within the route, it only looks when near
                // the end or when the route itself changes height by more than the allowed drop
                // there.
                if (climbing || StepsNearby(halfL + 1.5f)) return false;
                Vector3 at = Cart.transform.position;
                float floorNow = FloorY(at);
                if (float.IsNaN(floorNow)) return false;
                float reach = halfL + 1f;
                float allowed = 1.2f + RouteDrop(reach + 0.5f) * 1.3f;
                if (LeftToGo() > reach + 1f && Mathf.Abs(AimPoint(reach + 0.5f).y - floorNow) <= allowed) return false;
                float there = FloorY(at + dir * reach);
                if (!float.IsNaN(there) && floorNow - there <= allowed) return false;
                // As in the pit check, floor again within 0.8 m beyond the spot means no drop.
                for (float more = 0.2f; more <= 0.8f; more += 0.2f)
                {
                    float beyond = FloorY(at + dir * (reach + more));
                    if (!float.IsNaN(beyond) && floorNow - beyond <= allowed) return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        // Looks for what blocks the way ahead and decides to wait, swerve, or plan round it;
        // true while the cart is held back
        private bool HeldBack(Vector3 dir)
        {
            // Doors are broken on every call, while the blocker search runs only every 0.1 s.
            BreakDoorAhead(dir);
            if (Time.time >= nextProbe)
            {
                nextProbe = Time.time + 0.1f;
                string what;
                Vector3 at;
                float along;
                bool blocked = FindBlocker(out what, out at, out along);
                if (!blocked && !climbing && DropAhead(dir))
                {
                    blocked = true;
                    what = Drop;
                    at = Cart.transform.position + dir * (halfL + 1f);
                    along = 1f;
                }
                // Each drop spot gets three replans with a keep-out, at most one per second; on
                // the fourth probe the cart drives down it. A drop over 2 m from the last one
                // restarts the count.
                if (blocked && what == Drop)
                {
                    if (FlatGap(at, dropSpot) > 2f)
                    {
                        dropSpot = at;
                        dropTries = 0;
                    }
                    dropTries++;
                    if (dropTries <= 3)
                    {
                        if (Time.time - lastPlan > 1f)
                        {
                            Atlas.KeepOut(at, halfW + 0.5f, BlockedMemory, false);
                            lastPlan = Time.time;
                            PlanAgainSoon();
                            Log("a drop ahead at " + at.ToString("0.0") + ", planning another way (" + dropTries + "/3)");
                        }
                        return true;
                    }
                    if (dropTries == 4) Log("a drop ahead at " + at.ToString("0.0") + " and no way round it: driving down it");
                    blocked = false;
                }
                // A fixed or heavy blocker within 3.5 m goes to StillThing, which holds the cart
                // only while a replan round it was just asked for; otherwise it is not treated as
                // blocking.
                if (blocked && !blockerLiving)
                {
                    if (along <= 3.5f && StillThing(what, at)) return true;
                    blocked = false;
                }
                bool living = blocked && blockerLiving;
                // Something alive, found while not waiting, makes the cart crawl and swerve rather
                // than stop.
                if (living && stage != Stage.Waiting)
                {
                    LiveBlocker(what, at, along);
                    blocked = false;
                }
                else if (!living)
                {
                    crawlSince = 0f;
                }
                // Blocked within 3.5 m, or still blocked while waiting, keeps or starts Waiting
                // and records the blocker for the patience check below.
                if (blocked && (along <= 3.5f || stage == Stage.Waiting))
                {
                    if (stage != Stage.Waiting)
                    {
                        stage = Stage.Waiting;
                        blockedSince = Time.time;
                    }
                    clearSince = 0f;
                    blockerPos = at;
                    blockerDesc = what;
                    blockerAtGoal = FlatGap(at, goal) < 1.5f;
                    if (Time.time - lastYieldMsg > 6f)
                    {
                        lastYieldMsg = Time.time;
                        Tell(blockerAtGoal ? "target spot is taken, waiting" : "giving way to " + what, false);
                        Log("giving way: " + what + " at " + at.ToString("0.0"));
                    }
                }
                else if (stage == Stage.Waiting)
                {
                    if (clearSince <= 0f) clearSince = Time.time;
                    // The way has to stay clear for ClearWait seconds before driving on.
                    if (Time.time - clearSince >= Opt.Pilot.ClearWait.Value)
                    {
                        stage = Stage.Driving;
                        blockedSince = 0f;
                        Log("the way is clear, driving on");
                    }
                }
            }
            if (stage != Stage.Waiting) return false;
            Stand();
            // Bodies and carts move away, so they get BodyWait; anything else gets WallWait.
            float patience = blockerDesc != null && (blockerDesc.StartsWith("another cart") || blockerDesc.StartsWith("player")
                || blockerDesc.StartsWith("enemy")) ? BodyWait : WallWait;
            // After the patience runs out, a blocker away from the goal is kept out and a new
            // route is asked for; a blocker at the goal is waited out.
            if (!blockerAtGoal && Time.time - blockedSince > patience && Time.time - lastPlan > patience)
            {
                Log("blocked for " + (Time.time - blockedSince).ToString("0") + " s, planning round it");
                Atlas.KeepOut(blockerPos, halfW + 0.5f, BlockedMemory, false);
                lastPlan = Time.time;
                PlanAgainSoon();
                blockedSince = Time.time;
            }
            return true;
        }

        // A heavy object in the way, seen for the first time: a door on a hinge is broken,
        // anything else is planned round
        private bool StillThing(string what, Vector3 at)
        {
            // Deals with each object once: when ignored already holds it, this returns false and
            // the cart drives on.
            PhysGrabObject thing = blockerCol != null ? blockerCol.GetComponentInParent<PhysGrabObject>() : null;
            if (thing == null || !ignored.Add(thing.GetInstanceID())) return false;
            Log(what + " in the way at " + at.ToString("0.0") + ": " + DescribeDetail(blockerCol, thing));
            PhysGrabHinge hinge = thing.GetComponentInChildren<PhysGrabHinge>();
            if (hinge == null) hinge = thing.GetComponentInParent<PhysGrabHinge>();
            // A whole hinge that is not a keycard door is destroyed, and the cart drives on.
            if (Whole(hinge) && !RunTools.IsKeycardDoor(hinge))
            {
                Log("it hangs on a hinge ('" + hinge.name + "'), breaking it");
                try { hinge.DestroyHinge(); }
                catch (Exception) { }
                return false;
            }
            // Otherwise the spot is kept out and a new plan asked for, at most once per second;
            // true holds the cart meanwhile.
            if (Time.time - lastPlan <= 1f) return false;
            Atlas.KeepOut(at, halfW + 0.4f, BlockedMemory, false);
            lastPlan = Time.time;
            PlanAgainSoon();
            return true;
        }

        // a parked cart in the way is pushed slowly to the side with more room
        private void PushAside(PhysGrabCart other, float along)
        {
            try
            {
                // Only a cart within 3 m that is not kinematic, not driven by another Run and not
                // held gets pushed.
                if (other == null || along > 3f) return;
                Rigidbody rb = other.GetComponent<Rigidbody>();
                float driven;
                if (rb == null || rb.isKinematic || Ghost.Driven(other, out driven)) return;
                PhysGrabObject otherGrab = other.GetComponent<PhysGrabObject>();
                if (otherGrab != null && otherGrab.playerGrabbing != null && otherGrab.playerGrabbing.Count > 0) return;
                Vector3 dir = Flat(AimPoint(Mathf.Min(1.5f, Mathf.Max(0.3f, LeftToGo()))) - Cart.transform.position);
                if (dir.sqrMagnitude < 0.01f) dir = Flat(Cart.transform.forward);
                dir.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                Vector3 from = other.transform.position + Vector3.up * 0.4f;
                float left = SideGap(from, -side, 3f);
                float right = SideGap(from, side, 3f);
                bool toRight = right >= left;
                // Pushes toward the roomier side at 1.8 m/s with 0.6 m/s forward, changing its
                // velocity by at most 1.2 m/s per call.
                Vector3 want = (toRight ? side : -side) * 1.8f + dir * 0.6f;
                Vector3 v = rb.linearVelocity;
                rb.linearVelocity = new Vector3(Mathf.MoveTowards(v.x, want.x, 1.2f), v.y, Mathf.MoveTowards(v.z, want.z, 1.2f));
                if (Time.time - pushLog <= 3f) return;
                pushLog = Time.time;
                Log("pushing the other cart slowly to the " + (toRight ? "right" : "left") + " (" +
                    Mathf.Max(left, right).ToString("0.0") + " m of room)");
            }
            catch (Exception) { }
        }

        // something alive ahead: crawl, swerve round it, and plan round it if it stays
        private void LiveBlocker(string what, Vector3 at, float ahead)
        {
            // Living blockers over 4.5 m ahead are left alone for now.
            if (ahead > 4.5f) return;
            PhysGrabCart otherCart = blockerCol != null ? blockerCol.GetComponentInParent<PhysGrabCart>() : null;
            if (otherCart == Cart) otherCart = null;
            // Crawl speed grows with distance, from 0.4 m/s within 0.5 m to 1.2 m/s; 2 m ahead
            // gives 0.85 m/s. It holds for 0.5 s and is renewed each probe.
            slowSpeed = Mathf.Clamp(0.4f + 0.3f * Mathf.Max(0f, ahead - 0.5f), 0.4f, 1.2f);
            slowUntil = Time.time + 0.5f;
            if (crawlSince <= 0f)
            {
                crawlSince = Time.time;
                crawlDesc = what;
            }
            // A swerve is tried at most every 0.7 s.
            if (Time.time - lastDetour > 0.7f)
            {
                lastDetour = Time.time;
                Swerve(what, at, ahead);
            }
            if (otherCart != null) PushAside(otherCart, ahead);
            float crawled = Time.time - crawlSince;
            // Crawling past another cart is allowed three times as long as past a player or enemy.
            float patience = otherCart != null ? BodyWait * 3f : BodyWait;
            // After that the spot is kept out for a short time and the cart plans round it, unless
            // the blocker stands at the goal.
            if (crawled > patience && Time.time - lastPlan > BodyWait && FlatGap(at, goal) >= 1.5f)
            {
                Log(what + " still in the way after " + crawled.ToString("0.0") + " s of crawling, planning the route round it");
                Atlas.KeepOut(at, halfW + 0.5f, 4f, false);
                lastPlan = Time.time;
                crawlSince = 0f;
                PlanAgainSoon();
            }
        }

        private void Swerve(string what, Vector3 at, float along)
        {
            try
            {
                if (path == null || path.Count < 2) return;
                // The detour goes round the blocker along the route's direction there and rejoins
                // 2.8 m past it.
                Vector3 before = AimPoint(Mathf.Max(0f, along - 0.5f));
                Vector3 after = AimPoint(along + 0.5f);
                float clearance = halfW + 0.55f;
                float rejoin = along + 2.8f;
                string how;
                List<Vector3> detour = Atlas.Detour(Cart.transform.position, at, Flat(after - before), AimPoint(rejoin), clearance, out how);
                if (detour == null)
                {
                    if (Time.time - creatureLog > 3f)
                    {
                        creatureLog = Time.time;
                        Log(what + " ahead at " + along.ToString("0.0") + " m, no room to swerve: crawling past");
                    }
                    return;
                }
                List<Vector3> joined = new List<Vector3>(detour);
                // The detour is followed by the old route beyond the rejoin point. The path list
                // is replaced without new tags or a new post.
                joined.AddRange(Beyond(rejoin));
                if (joined.Count < 2) return;
                path = joined;
                seg = 0;
                segT = 0f;
                detours++;
                lineWhole = Mathf.Max(lineWhole, LeftToGo());
                Log(what + " ahead at " + along.ToString("0.0") + " m: swerving round it (" + how + ") and crawling past");
            }
            catch (Exception ex)
            {
                HostPlugin.Journal.LogWarning("[pilot] swerve: " + ex.Message);
            }
        }

        // the route's points further along than ahead
        private List<Vector3> Beyond(float ahead)
        {
            // Route points whose walked flat distance from the cart's point on the route is more
            // than ahead.
            List<Vector3> rest = new List<Vector3>();
            int i = Mathf.Min(seg, path.Count - 2);
            Vector3 point = Vector3.Lerp(path[i], path[i + 1], segT);
            float walked = 0f;
            for (int j = i + 1; j < path.Count; j++)
            {
                walked += Flat(path[j] - point).magnitude;
                point = path[j];
                if (walked > ahead) rest.Add(path[j]);
            }
            return rest;
        }

        // ------------------------------------------------------------------ getting unstuck

        private void CheckStuck(Vector3 dir)
        {
            Vector3 at = Cart.transform.position;
            // Asking for little speed (braking, waiting, crawling) never counts as stuck and moves
            // the reference along.
            if (AskedSpeed < 0.4f)
            {
                stuckRef = at;
                stuckRefTime = Time.time;
                return;
            }
            // The check window is the StuckTimeout setting, at least 1.5 s. It drops to 1.5 s when
            // the cart has not moved 0.15 m and touches something fixed.
            float window = Mathf.Max(1.5f, Opt.Pilot.StuckTimeout.Value);
            if (window > 1.5f && Time.time - stuckRefTime >= 1.5f && FlatGap(at, stuckRef) < 0.15f && TouchingFixed())
                window = 1.5f;
            if (Time.time - stuckRefTime < window) return;
            float moved = FlatGap(at, stuckRef);
            stuckRef = at;
            stuckRefTime = Time.time;
            // Moving more than 0.4 m in the window is not stuck.
            if (moved > 0.4f) return;
            reverses++;
            trailBack = false;
            Log("stuck (moved " + moved.ToString("0.00") + " m in " + window.ToString("0.0") + " s), backing out");
            LogSurroundings();
            if (climbing || StepsNearby(2f))
            {
                // On stairs, the first stuck event at a spot lifts the cart over the step, and the
                // second keeps out the corner and backs up 1 s; later ones fall through to the
                // normal handling.
                stairTries = FlatGap(at, stairSpot) > 1.2f ? 1 : stairTries + 1;
                stairSpot = at;
                if (stairTries <= 1)
                {
                    reverses = Mathf.Max(0, reverses - 1);
                    stepUp = 0.6f;
                    stepCap = 0.15f + 0.1f * stairTries;
                    stall = 0f;
                    Log("hangs on the stairs: lifting over the step and driving on, not backing down (" + stairTries + "/1)");
                    return;
                }
                if (stairTries == 2)
                {
                    Vector3 corner = at + dir * (halfL + 0.3f);
                    Atlas.KeepOut(corner, halfW + 0.4f, BlockedMemory * 0.4f, false);
                    BackStraight(dir, 1f);
                    Log("stuck again at the same spot on the stairs (a corner, not a step): " + corner.ToString("0.0") +
                        " kept out, backing up 1 s and planning round it");
                    return;
                }
            }
            // More than five stuck events in one trip ends it.
            if (reverses > 5)
            {
                Tell("wedged in, giving up", true);
                Finish("stuck too many times", Failed);
                return;
            }
            Vector3 ahead = at + dir * (halfL + 0.5f);
            bool narrow = false;
            try
            {
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                Vector3 from = ahead + Vector3.up * 0.4f;
                // Narrow means less than the cart's width plus 1.6 m free across, e.g. 2.84 m for
                // halfW 0.62, or a hinge within 1.5 m ahead.
                narrow = SideGap(from, -side, 3f) + SideGap(from, side, 3f) < halfW * 2f + 1.6f || HingeAt(ahead, 1.5f) != null;
            }
            catch (Exception) { }
            if (narrow)
            {
                doorTries = FlatGap(at, doorSpot) > 1.5f ? 1 : doorTries + 1;
                doorSpot = at;
            }
            trailBack = false;
            // In a narrow passage the cart backs straight out and tries the same way again, up to
            // DoorRetries times per spot, without counting a stuck event.
            if (narrow && doorTries <= DoorRetries)
            {
                Log("caught in a narrow passage (a door): backing straight out and trying the same way again (" +
                    doorTries + "/" + DoorRetries + ")");
                reverses = Mathf.Max(0, reverses - 1);
                BackStraight(dir, 1f);
                // When the trail allows, this replaces the straight-back direction and time with a
                // reverse along the cart's own track.
                AlongOwnTrack();
                return;
            }
            reverseStraight = false;
            // Otherwise the spot ahead is kept out briefly and the cart reverses toward the best
            // way out, for (gap + 0.8) / 1.5 s kept between 1 and 2.6 s; a 1 m gap gives 1.2 s.
            Atlas.KeepOut(ahead, halfW + 0.4f, BlockedMemory * 0.4f, false);
            Vector3 back = -Flat(Cart.transform.forward);
            if (facingBack) back = -back;
            float gap;
            reverseDir = WayOut(back, out gap);
            reverseUntil = Time.time + Mathf.Clamp((gap + 0.8f) / BackSpeed, 1f, 2.6f);
            // With no free direction at all, the cart backs along its own trail instead, if there
            // is one.
            if (!escapeFound && AlongOwnTrack())
            {
                reverseStraight = true;
                Log("no free way out all round: backing " + trailGap.ToString("0.0") + " m along its own track, then trying again");
            }
            stage = Stage.BackingUp;
        }

        /// <summary>
        /// Reverses straight opposite dir for the given time, without wiggling.
        /// </summary>
        private void BackStraight(Vector3 dir, float seconds)
        {
            reverseStraight = true;
            Vector3 back = Flat(-dir);
            reverseDir = back.sqrMagnitude > 0.001f ? back.normalized : -Flat(Cart.transform.forward);
            reverseUntil = Time.time + seconds;
            stage = Stage.BackingUp;
        }

        /// <summary>
        /// Points the reverse at the trail point TrailBack found, with a time of distance / 1.5 s
        /// kept between 1 and 2.6 s. It returns false and changes nothing when there is no such
        /// point.
        /// </summary>
        private bool AlongOwnTrack()
        {
            Vector3 way;
            float howFar;
            if (!TrailBack(out way, out howFar)) return false;
            reverseDir = way;
            reverseUntil = Time.time + Mathf.Clamp(howFar / BackSpeed, 1f, 2.6f);
            trailBack = true;
            trailGap = howFar;
            return true;
        }

        private void RecordTrail()
        {
            if (Cart == null) return;
            Vector3 at = Cart.transform.position;
            // Points are at least 0.3 m apart, and only the newest 30 are kept.
            if (trail.Count > 0 && FlatGap(trail[trail.Count - 1], at) <= 0.3f) return;
            trail.Add(at);
            if (trail.Count > 30) trail.RemoveAt(0);
        }

        // the way back to the newest trail point at least 1.5 m off, if it is within 3.2 m
        private bool TrailBack(out Vector3 way, out float howFar)
        {
            way = Vector3.zero;
            howFar = 0f;
            // Needs at least three points. The newest point at least 1.5 m away is used only if it
            // is within 3.2 m.
            if (Cart == null || trail.Count < 3) return false;
            Vector3 at = Cart.transform.position;
            for (int i = trail.Count - 1; i >= 0; i--)
            {
                float gap = FlatGap(trail[i], at);
                if (gap < 1.5f) continue;
                Vector3 dir = Flat(trail[i] - at);
                if (gap > 3.2f || dir.sqrMagnitude < 0.01f) return false;
                way = dir.normalized;
                howFar = gap;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Half size of the cart's box for the free-space checks, starting 0.25 m above its bottom;
        /// at least 0.15 m half height.
        /// </summary>
        private Vector3 FootHalf()
        {
            return new Vector3(halfW, Mathf.Max(0.15f, (tall - 0.35f) * 0.5f), halfL);
        }

        private Vector3 FootCentre()
        {
            return Cart.transform.position + Vector3.up * (floorY + 0.25f + FootHalf().y);
        }

        private Quaternion FootTurn()
        {
            Vector3 forward = Flat(Cart.transform.forward);
            return Quaternion.LookRotation(forward.sqrMagnitude < 0.0001f ? Vector3.forward : forward.normalized);
        }

        // whether the cart's box, standing at centre, overlaps anything fixed
        private bool FootBlocked(Vector3 centre, float grow)
        {
            // Only fixed colliders count: anything with a rigidbody and the cart itself are
            // skipped.
            int count = Physics.OverlapBoxNonAlloc(centre, FootHalf() + new Vector3(grow, 0f, grow), Fixed, FootTurn(),
                Walls, QueryTriggerInteraction.Ignore);
            bool blocked = false;
            for (int i = 0; i < count; i++)
            {
                Collider c = Fixed[i];
                Fixed[i] = null;
                if (c != null && c.attachedRigidbody == null && !c.transform.IsChildOf(Cart.transform)) blocked = true;
            }
            return blocked;
        }

        private bool TouchingFixed()
        {
            // The box is grown by 0.1 m sideways so near contact counts; an error counts as not
            // touching.
            try { return FootBlocked(FootCentre(), 0.1f); }
            catch (Exception) { return false; }
        }

        // Of eight directions round straight back, the one that soonest reaches free floor,
        // leaning toward the goal
        private Vector3 WayOut(Vector3 back, out float distance)
        {
            // Defaults to 1 m straight back, with escapeFound false, when every direction fails or
            // an error happens.
            distance = 1f;
            escapeFound = false;
            try
            {
                Vector3 centre = FootCentre();
                Vector3 toGoal = Flat(goal - Cart.transform.position);
                toGoal = toGoal.sqrMagnitude > 0.01f ? toGoal.normalized : Vector3.zero;
                float standY = FloorY(Cart.transform.position);
                float maxDrop = climbing ? 2.5f : 0.9f;
                float best = float.MinValue;
                float bestGap = 1f;
                Vector3 bestWay = back;
                System.Text.StringBuilder seen = new System.Text.StringBuilder();
                for (int i = 0; i < 8; i++)
                {
                    Vector3 way = Quaternion.Euler(0f, i * 45f, 0f) * back;
                    float free = FreeAfter(centre, way, standY, maxDrop);
                    seen.Append(i * 45).Append(':').Append(free < 0f ? "x" : free.ToString("0.0")).Append(' ');
                    if (free < 0f) continue;
                    // Score favours a short way to free space and a heading toward the goal, with
                    // a small bonus for straight back. Straight back, free after 1 m and away from
                    // the goal, scores −1.35; sideways, free after 0.5 m, scores −0.5 and wins.
                    float score = 0.5f * Vector3.Dot(way, toGoal) - free + (i == 0 ? 0.15f : 0f);
                    if (score > best)
                    {
                        best = score;
                        bestWay = way;
                        bestGap = free;
                    }
                }
                distance = bestGap;
                escapeFound = best > float.MinValue;
                Log("ways out (degrees from straight back : metres to free floor) " + seen.ToString().Trim() + " -> " +
                    Vector3.Angle(back, bestWay).ToString("0") + " degrees, " + bestGap.ToString("0.0") + " m");
                return bestWay.normalized;
            }
            catch (Exception) { return back; }
        }

        // how far the cart has to move along way before its box is free, or -1 when it never
        // is within 2.5 m or the floor on the way drops away
        private float FreeAfter(Vector3 centre, Vector3 way, float standY, float maxDrop)
        {
            // Free means the box is clear at three positions in a row, 0.25 m apart. The first
            // such distance is checked for floor all along the way, and any drop there rules out
            // the whole direction.
            for (float d = 0.25f; d <= 2.5f; d += 0.25f)
            {
                if (FootBlocked(centre + way * d, 0.05f) || FootBlocked(centre + way * (d + 0.25f), 0.05f)
                    || FootBlocked(centre + way * (d + 0.5f), 0.05f)) continue;
                if (!float.IsNaN(standY))
                    for (float s = 0.25f; s <= d + 0.5f; s += 0.25f)
                        if (!GroundUnder(Cart.transform.position + way * s, standY, maxDrop)) return -1f;
                return d;
            }
            return -1f;
        }

        /// <summary>
        /// Floor 0.5 m ahead and one and two 80% half lengths beyond must not drop more than
        /// allowed; no current floor passes.
        /// </summary>
        private bool MiddleGround(Vector3 at, Vector3 way, float floorNow, float maxDrop)
        {
            if (float.IsNaN(floorNow)) return true;
            foreach (float d in new float[] { 0.5f, 0.5f + halfL * 0.8f, 0.5f + halfL * 1.6f })
            {
                float y = FloorY(at + way * d);
                if (float.IsNaN(y) || floorNow - y > maxDrop) return false;
            }
            return true;
        }

        private void Reverse()
        {
            // When the time runs out the cart plans again from where it stands.
            if (Time.time >= reverseUntil)
            {
                trailBack = false;
                PlanAgainSoon();
                return;
            }
            Vector3 at = Cart.transform.position;
            float floorNow = FloorY(at);
            float maxDrop = climbing ? 2.5f : 0.9f;
            // Trail reverses check the floor further along the way; other reverses check the box's
            // corners 0.5 m back. Either way, an edge stops the reverse and the cart plans again.
            bool edge = trailBack ? !MiddleGround(at, reverseDir, floorNow, maxDrop) : !GroundUnder(at + reverseDir * 0.5f, floorNow, maxDrop);
            if (!float.IsNaN(floorNow) && edge)
            {
                Log("backing out would go over an edge (a pit): stopped, planning again from here");
                Stand();
                reverseUntil = 0f;
                PlanAgainSoon();
                return;
            }
            // From the second stuck event on, non-straight reverses turn at 0.9 rad/s, alternating
            // direction with each event.
            bool wiggle = reverses >= 2 && !reverseStraight;
            body.angularVelocity = wiggle ? new Vector3(0f, reverses % 2 == 0 ? 0.9f : -0.9f, 0f) : Vector3.zero;
            Vector3 v = body.linearVelocity;
            // Speeds toward 1.5 m/s backward at 20 m/s², or 5 with riders on board; falling speed
            // is kept.
            Vector3 flat = Vector3.MoveTowards(Flat(v), reverseDir * BackSpeed, (riders > 0 ? 5f : 20f) * Time.fixedDeltaTime);
            body.linearVelocity = new Vector3(flat.x, v.y, flat.z);
        }
    }
}
