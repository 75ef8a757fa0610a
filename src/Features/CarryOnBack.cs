/*
 * Lets a player lift a tumbling or lying player, or a dead player's head, onto another player's
 * back, and keeps it there while the carrier moves. A key hold on any machine ends in a Deed: on
 * the host, Send runs it at once through Asked; on a guest, it goes to the host as a request. The
 * host alone keeps Ride records, checks and steers every one each physics step, and ends them
 * through Finish. The host publishes its rides as one text line under "aio:carry", and guests
 * parse it into Seats to draw riders and switch collisions off locally. Collisions between rider
 * and bearer are switched off pair by pair and switched back a moment after a ride ends, and a
 * small on-screen pill shows holds, notes and prompts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Photon.Pun;
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Ui;
using UnityEngine;

namespace AllInOneHost.Features
{
    /// <summary>
    /// Carry a player on your back.
    ///
    /// A player who is lying down or tumbling, or a dead player's head, can be lifted onto a back
    /// and carried around. The host keeps the list of rides and moves every rider each physics
    /// step; a guest reads the host's list and draws the riders on the backs it knows of.
    /// </summary>
    internal static class CarryOnBack
    {
        /// <summary>
        /// The host's live rides, filled only by Lift and emptied by Finish (a guest clears it in
        /// Step). Order matters: PlaceOf seats a bearer's riders in list order, so the oldest ride
        /// takes the first place in the fan.
        /// </summary>
        private static readonly List<Ride> Rides = new List<Ride>();
        /// <summary>
        /// Pending checks on riders who were stood up after a ride; LandingsDue handles each one
        /// once its Due time passes, from every physics step.
        /// </summary>
        private static readonly List<Landing> Landings = new List<Landing>();

        /// <summary>
        /// The last "room#line" mark that was published or deliberately left unsaid; null means
        /// this machine has nothing of its own published.
        /// </summary>
        private static string _told;
        /// <summary>
        /// Seconds after Began during which JustLifted and JustLoaded say true and Snatched ignores
        /// the bearer's own hand.
        /// </summary>
        private const float FirstMoments = 1.5f;
        /// <summary>
        /// Time.time at which HostRound next rebuilds every ride's collision pairs, moved forward
        /// by ShieldEvery each pass.
        /// </summary>
        private static float _reshieldAt;
        private const float ShieldEvery = 1f;
        private const float ShieldLinger = 1.5f;
        /// <summary>
        /// Used both as the speed cap in metres per second for sent rider transforms and as the
        /// reach in metres of Pick's ray and nearest-player search.
        /// </summary>
        private const float SendCap = 3.5f;
        /// <summary>
        /// Unscaled time of the next Tick, so Tick runs about ten times a second whatever the time
        /// scale.
        /// </summary>
        private static float _tickAt;
        /// <summary>
        /// Makes the Tumble Wings notice log only once; nothing here sets it back to false.
        /// </summary>
        private static bool _wingsSaid;

        /// <summary>
        /// The key hold in progress on this machine; None when no hold runs. Begin starts one,
        /// Holding advances and completes it, and any cancel sets it back to None.
        /// </summary>
        private static Act _act;
        /// <summary>
        /// View-number copy of the rides: the host rebuilds it from Rides in HostRound, a guest
        /// parses it from the host's line in ReadHost. The prompts, Summary and guest drawing read
        /// only this list.
        /// </summary>
        private static readonly List<Seat> Seats = new List<Seat>();
        /// <summary>
        /// Ignored collision pairs waiting to be switched back on; ReleasePairs drains each entry
        /// every frame once its Due time has passed.
        /// </summary>
        private static readonly List<Undo> Restore = new List<Undo>();
        /// <summary>
        /// The key whose hold is being timed; Holding cancels the act when Deck reports it is no
        /// longer down.
        /// </summary>
        private static KeyCode _holdKey;
        private static float _held;
        private static bool _holdPinned;
        /// <summary>
        /// View number of the standing player this machine wants to climb onto, sent with
        /// CarryClimb when the hold completes.
        /// </summary>
        private static int _climbView;
        /// <summary>
        /// Set when this player completed a climb hold; OffKeys lets the ride key get them off
        /// while it is set. Tick clears it six seconds after they are no longer on a back.
        /// </summary>
        private static bool _climbed;
        private static float _climbedAt;
        /// <summary>
        /// The object aimed at when a lift hold began, with its kind; LiftNow sends its view number
        /// when the hold completes.
        /// </summary>
        private static PhysGrabObject _holdThing;
        private static Load _holdWhat;
        /// <summary>
        /// What Tick last found in the middle of the screen; _aimAt is when that search last ran,
        /// and LineFor ignores an aim older than 0.3 seconds.
        /// </summary>
        private static PhysGrabObject _aim;
        private static Load _aimWhat;
        private static float _aimAt;
        /// <summary>
        /// Unscaled time each LookKey was first looked at; the pick prompt for that key hides
        /// LineSeconds later. Nothing here removes entries, so a prompt shows only in its first
        /// seconds.
        /// </summary>
        private static readonly Dictionary<string, float> FirstLook = new Dictionary<string, float>();
        private static readonly HashSet<string> Warned = new HashSet<string>();

        private static float _guestShieldAt;
        /// <summary>
        /// On a guest, the collision pairs this machine switched off, keyed by the carried thing's
        /// view number, so they can be queued for restoring once that seat disappears.
        /// </summary>
        private static readonly Dictionary<int, List<KeyValuePair<Collider, Collider>>> MyPairs =
            new Dictionary<int, List<KeyValuePair<Collider, Collider>>>();

        /// <summary>
        /// Seconds that a rider or carrier line (through Briefly) and a pick prompt (through
        /// FirstLook) stay on screen.
        /// </summary>
        private const float LineSeconds = 4f;
        private static string _noteText = "";
        private static float _noteEnds;
        private static string _lineKey = "";
        private static float _lineSince;

        /// <summary>
        /// True only while this class itself calls TumbleSet to tip a rider over; a finally block
        /// resets it even when the call throws.
        /// </summary>
        internal static bool Knocking { get; private set; }
        /// <summary>
        /// Recomputed in Tick from Seats, and logged whenever it flips.
        /// </summary>
        internal static bool MeOnBack { get; private set; }
        /// <summary>
        /// On the host, the local option decides; on a guest, the first field of the host's last
        /// published line does.
        /// </summary>
        internal static bool Allowed => !World.Host ? _hostOn : Opt.Team.Carry.Value;

        private static bool _hostOn;

        /// <summary>
        /// Registers the game patches and the frame, GUI, key, physics-step and end-of-frame
        /// callbacks, all under the feature's name.
        /// </summary>
        internal static void Attach()
        {
            Hooks.For("Carry Player On Back", () => Opt.Team.Carry.Value);
            // Each hurt from a HurtCollider passes through Unarmed, which can cancel hurts dealt
            // by something on a back.
            Hooks.On(typeof(HurtCollider), "PlayerHurt", typeof(CarryOnBack), nameof(Unarmed));
            Hooks.On(
                typeof(ItemUpgradePlayerTumbleWingsLogic),
                "FixedUpdate",
                typeof(CarryOnBack),
                nameof(WingsWait));
            // Throttle runs before and Unthrottle after a transform view serializes; the Slip made
            // by the first reaches the second through Harmony's __state.
            Hooks.On(
                typeof(PhotonTransformView),
                nameof(PhotonTransformView.OnPhotonSerializeView),
                typeof(CarryOnBack),
                nameof(Throttle),
                nameof(Unthrottle));

            // Frame runs every frame, Gui draws the pill, and Pressed receives each key press.
            Hub.Join(
                "Carry Player On Back",
                Frame,
                Gui,
                Pressed);
            // Step does the physics work; DrawOnBacks repositions riders on a guest after the
            // frame's other updates.
            Hub.EveryStep("Carry Player On Back", Step);
            Hub.FrameEnd("Carry Player On Back", DrawOnBacks);
        }

        // ------------------------------------------------------------------ the public answers

        /// <summary>True while this tumble's body is on somebody's back.</summary>
        internal static bool IsRiding(PlayerTumble t)
        {
            // Any exception while looking this up counts as not riding.
            try
            {
                return t != null && t.physGrabObject != null && OnABack(t.physGrabObject);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True when this thing is on somebody's back, as far as our list or the host's says.</summary>
        internal static bool OnABack(PhysGrabObject thing)
        {
            if (thing == null)
            {
                return false;
            }

            // The host answers from its live Rides by object identity; a guest can only compare
            // view numbers against the host's last published Seats.
            if (World.Host)
            {
                return Rides.Exists(r => r.Thing == thing);
            }

            // A thing without a PhotonView gets view 0, which never matches, so on a guest it
            // never counts as carried.
            var view = ViewId(thing);
            return view != 0 && Seats.Exists(s => s.Thing == view);
        }

        /// <summary>True for a short spell after a tumble is put on somebody's back.</summary>
        internal static bool JustLifted(PlayerTumble t)
        {
            if (t == null || Rides.Count == 0)
            {
                return false;
            }

            // Only rides started within FirstMoments count: a ride that began at 10.0 s answers
            // true at 11.2 s and false at 11.6 s. On a guest Rides is empty, so this is false
            // there.
            var now = Time.time;
            return Rides.Exists(r => r.Fallen == t && now - r.Began < FirstMoments);
        }

        /// <summary>True for a short spell after another player is put on this player's back.</summary>
        internal static bool JustLoaded(PlayerAvatar bearer)
        {
            if (bearer == null || Rides.Count == 0)
            {
                return false;
            }

            var now = Time.time;
            return Rides.Exists(r => r.Bearer == bearer && now - r.Began < FirstMoments);
        }

        internal static string Summary()
        {
            if (Seats.Count == 0)
            {
                return Tr.T("Nobody is carrying anyone at the moment.");
            }

            // One "bearer carries thing" entry per seat, joined with three spaces; a view that no
            // longer resolves shows as "?".
            var parts = new List<string>();
            foreach (var seat in Seats)
            {
                var bearer = AvatarByView(seat.Bearer);
                var thing = ThingByView(seat.Thing);
                parts.Add(Tr.F("{0} carries {1}",
                    bearer != null ? World.Name(bearer) : "?",
                    thing != null ? LabelOf(thing, seat.What) : "?"));
            }
            return string.Join("   ", parts.ToArray());
        }

        /// <summary>Somebody's asked the host.</summary>
        internal static string Asked(PlayerAvatar who, Deed deed, int view)
        {
            // Every branch returns a line that explains the outcome; a lift and a lock differ only
            // in whether the rider is held down. An unrecognised deed changes nothing.
            switch (deed)
            {
                case Deed.CarryLift: return Lift(who, view, false, false);
                case Deed.CarryPin: return Lift(who, view, true, false);
                case Deed.CarryDrop: return SetDown(who);
                case Deed.CarryClimb: return ClimbOn(who, view);
                case Deed.CarryLeave: return LetOff(who);
            }
            return "nothing to do";
        }

        private static string Refuse(string line)
        {
            // Refusals go to the log and back to the caller as the same text.
            Log(line);
            return line;
        }

        /// <summary>
        /// Runs the checks in a fixed order and stops at the first that fails: option on, thing
        /// liftable, bearer able, thing not taken, bearer not itself a rider, bearer under the
        /// limit, then within 5 m. Only then is a Ride made, shielded, added and announced.
        /// </summary>
        private static string Lift(PlayerAvatar bearer, int view, bool pinned, bool climbed)
        {
            if (bearer == null)
            {
                return "nobody asked";
            }

            var name = World.Name(bearer);
            if (!Opt.Team.Carry.Value)
            {
                return Refuse(name + " wanted to carry, but Carry Player On Back is switched off");
            }
            var thing = ThingByView(view);
            Load what;
            // Liftable also sets what, Body or Head, which chooses the fields filled below.
            if (!Liftable(thing, bearer, out what))
            {
                return Refuse(name + ": only a player or a dead player's head fits on a back");
            }
            if (Out(bearer) || bearer.isTumbling)
            {
                return Refuse(name + " is down or dead and cannot carry");
            }
            // One thing can ride on only one back at a time.
            if (Rides.Exists(r => r.Thing == thing))
            {
                return Refuse(name + ": someone is carrying that already");
            }
            // A bearer who is riding can't carry: riders never stack into towers.
            if (Rides.Exists(r => r.Fallen != null && r.Fallen.playerAvatar == bearer))
            {
                return Refuse(name + " rides on a back and cannot carry");
            }

            // With CarryMax at 2, a bearer with two rides is refused here; with one ride, the new
            // one makes a total of 2.
            var carrying = Rides.FindAll(r => r.Bearer == bearer).Count;
            var limit = Opt.Team.CarryMax.Value;
            if (carrying >= limit)
            {
                return Refuse(name + " carries " + carrying + " already (the limit is " + limit + ")");
            }
            // Measured between transform positions, so a player standing 5.3 m from the body is
            // refused with "5.3 m".
            var apart = Vector3.Distance(bearer.transform.position, thing.transform.position);
            if (apart > 5f)
            {
                return Refuse(name + " stands too far away (" + apart.ToString("0.0", CultureInfo.InvariantCulture) + " m)");
            }

            // View numbers are stored now so Announce can publish the ride without looking the
            // objects up again. Climbed is only ever true for a body, never a head.
            var ride = new Ride
            {
                Bearer = bearer, Thing = thing, What = what,
                Fallen = what == Load.Body ? thing.GetComponent<PlayerTumble>() : null,
                Skull = what == Load.Head ? thing.GetComponent<PlayerDeathHead>() : null,
                // A climbing rider is always held on.
                Pinned = pinned || climbed, Climbed = climbed && what == Load.Body,
                BearerView = ViewNumber(bearer), ThingView = ViewId(thing),
                Began = Time.time, Label = LabelOf(thing, what),
            };
            // Collisions with the bearer and the bearer's other loads are switched off before the
            // ride joins Rides. The other loads' own pairs only take in this one when HostRound
            // renews every shield.
            Shield(ride);
            Rides.Add(ride);
            // A rider who is still standing is tipped over first.
            if (ride.Fallen != null && !ride.Fallen.isTumbling)
            {
                KnockOver(ride);
            }
            // carrying was counted before this ride was added, hence the plus one.
            var total = carrying + 1;
            var line = name + " carries " + ride.Label + " (" + total + " on this back, limit " + limit + ")";
            Log(line);
            if (ride.Fallen != null)
            {
                Watchman.Note(ride.Fallen.playerAvatar, "lifted onto the back of " + name);
            }
            // Guests learn of the new ride right away instead of waiting for the next Tick.
            Announce();
            return line;
        }

        private static void KnockOver(Ride ride)
        {
            var tumble = ride.Fallen;
            // Knocking marks the one TumbleSet call made on the rider's behalf; the finally clears
            // it even if the call throws.
            Knocking = true;
            try
            {
                tumble.TumbleSet(true, false, false);
            }
            finally
            {
                Knocking = false;
            }
            // The pairs are gathered afresh now that the rider is tumbling.
            Shield(ride);
            Log(World.Name(tumble.playerAvatar) + " stood upright and was tipped over to ride");
        }

        private static string SetDown(PlayerAvatar bearer)
        {
            var name = World.Name(bearer);
            // Ends every ride whose bearer is this player; a zero count means there was nothing to
            // set down.
            var left = UnloadAll(bearer, "set down by " + name);
            if (left != 0)
            {
                return name + " set " + left + " down";
            }
            return Refuse(name + " held the key, but nothing rides on that back");
        }

        /// <summary>
        /// The rider asks to ride, so the roles swap: Lift is called with the chosen player as
        /// bearer and the rider's own tumble body as the thing, pinned and climbed.
        /// </summary>
        private static string ClimbOn(PlayerAvatar rider, int bearerView)
        {
            if (rider == null)
            {
                return "nobody asked";
            }
            var name = World.Name(rider);
            // The bearer is found among all players by view number, never the rider themselves.
            var bearer = World.Everyone().Find(p => p != rider && ViewNumber(p) == bearerView);
            if (bearer == null)
            {
                return Refuse(name + " wanted a ride, but that player has gone");
            }
            var tumble = rider.tumble;
            if (Out(rider) || tumble == null || tumble.physGrabObject == null)
            {
                return Refuse(name + " is dead and cannot ride");
            }
            // A carrier can't climb onto someone else while their own riders are on.
            if (Rides.Exists(r => r.Bearer == rider))
            {
                return Refuse(name + " carries someone and cannot ride");
            }
            Log(name + " climbs onto the back of " + World.Name(bearer) + " with the ride key");
            return Lift(bearer, ViewId(tumble.physGrabObject), true, true);
        }

        private static string LetOff(PlayerAvatar rider)
        {
            // Only ends rides where this player is the carried body; a head ride never matches.
            var name = World.Name(rider);
            // Somebody the host carries without having climbed on stays on.
            var me = World.Me;
            var left = 0;
            // Walking backwards lets Finish remove the current entry; the bounds check skips an
            // index if the list has shrunk by more than one in the meantime.
            for (var i = Rides.Count - 1; i >= 0; i--)
            {
                if (i >= Rides.Count)
                {
                    continue;
                }
                var r = Rides[i];
                if (r.What != Load.Body || r.Fallen == null || r.Fallen.playerAvatar != rider)
                {
                    continue;
                }
                // A rider the host lifted, rather than one who climbed on, can't free themselves
                // from the host's back with this request.
                if (!r.Climbed && r.Bearer == me)
                {
                    Log(name + " held the off key, but the host is carrying them");
                    continue;
                }
                Finish(r, name + " held their key");
                left++;
            }
            return left > 0 ? name + " got off" : name + " stays on";
        }

        /// <summary>
        /// The host's own way off: every ride carrying the host's body ends, whoever the bearer is
        /// and whether or not it was pinned.
        /// </summary>
        private static void HostGetsOff(string how)
        {
            var mine = World.Me;
            for (var i = Rides.Count - 1; i >= 0; i--)
            {
                if (i >= Rides.Count)
                {
                    continue;
                }
                var r = Rides[i];
                if (r.What == Load.Body && r.Fallen != null && r.Fallen.playerAvatar == mine)
                {
                    Finish(r, World.Name(mine) + " " + how);
                }
            }
        }

        /// <summary>
        /// Returns how many rides ended, which SetDown uses to tell "set down" apart from "nothing
        /// on that back".
        /// </summary>
        private static int UnloadAll(PlayerAvatar bearer, string why)
        {
            var left = 0;
            for (var i = Rides.Count - 1; i >= 0; i--)
            {
                if (i >= Rides.Count || Rides[i].Bearer != bearer)
                {
                    continue;
                }
                Finish(Rides[i], why);
                left++;
            }
            return left;
        }

        /// <summary>
        /// Runs every physics step on every machine; the cart floor and landings work on guests
        /// too, while the ride steering below is host-only.
        /// </summary>
        private static void Step()
        {
            FollowCartFloor();
            if (Landings.Count > 0)
            {
                LandingsDue();
            }

            if (Rides.Count == 0)
            {
                return;
            }

            // A guest steers nothing: its view of the rides lives in Seats, so any Ride records
            // left over are dropped.
            if (!World.Host)
            {
                Rides.Clear();
                return;
            }

            // The step length is floored at 5 ms, so the 0.3 / dt gain in Steer never grows past
            // 60.
            var dt = Mathf.Max(Time.fixedDeltaTime, 0.005f);
            for (var i = Rides.Count - 1; i >= 0; i--)
            {
                if (i >= Rides.Count)
                {
                    continue;
                }
                var r = Rides[i];
                // Broken returns a reason when the ride must end, or null while it may go on.
                var gone = Broken(r);
                if (gone != null)
                {
                    Finish(r, gone);
                    continue;
                }
                int place, of;
                // Each ride's place is worked out against the current list, so the fan closes up
                // the moment a neighbour leaves.
                PlaceOf(r, out place, out of);
                try
                {
                    Steer(r, place, of, dt);
                }
                catch (Exception e)
                {
                    // A ride that throws while being steered is ended instead of retried every
                    // step.
                    Finish(r, "error " + e.Message);
                }
            }
        }

        /// <summary>Where this rider sits among the bearer's riders, and how many share the back.</summary>
        private static void PlaceOf(Ride ride, out int place, out int of)
        {
            // Counts the bearer's rides in list order and records how many came before this one:
            // with rides A, B and C on one back, B gets place 1 of 3.
            place = 0;
            of = 0;
            foreach (var other in Rides)
            {
                if (other.Bearer != ride.Bearer)
                {
                    continue;
                }
                if (other == ride)
                {
                    place = of;
                }
                of++;
            }
        }

        /// <summary>
        /// Checks run bearer first, then the thing, then the kind-specific rules, and the first
        /// failure names the reason Finish logs.
        /// </summary>
        private static string Broken(Ride r)
        {
            var bearer = r.Bearer;
            if (bearer == null || !bearer.gameObject.activeInHierarchy)
            {
                return "the carrier left";
            }
            if (Out(bearer))
            {
                return "the carrier died";
            }
            var thing = r.Thing;
            if (thing == null || !thing.gameObject.activeInHierarchy || thing.rb == null)
            {
                return "it is gone";
            }

            if (r.What == Load.Body)
            {
                var rider = r.Fallen;
                if (rider == null || rider.playerAvatar == null)
                {
                    return "the player left";
                }
                if (Out(rider.playerAvatar))
                {
                    return "the player died";
                }
                // A rider who stood up ends an unpinned ride, but a pinned one is tipped back over
                // and rides on.
                if (!rider.isTumbling)
                {
                    if (!r.Pinned)
                    {
                        return "the player got down (stood up)";
                    }
                    KnockAgain(rider);
                }
                if (Snatched(r))
                {
                    return "someone took it off the back";
                }
                // Once the carry has settled, a rider left far behind is let go.
                if (Time.time - r.Began > 2f && Vector3.Distance(bearer.transform.position, thing.transform.position) > 12f)
                {
                    return "too far from the carrier";
                }
                return null;
            }

            // A head: it is taken off when it is no longer a dead player's head.
            var skull = r.Skull;
            if (skull == null || skull.playerAvatar == null)
            {
                return "the head is gone";
            }
            var dead = skull.playerAvatar;
            // A head rides only while its owner is dead or disabled; once they are back, the ride
            // ends.
            if (!World.Dead(dead) && !dead.isDisabled)
            {
                return "the player lives again";
            }
            return null;
        }

        /// <summary>True when somebody has their hands on the thing being carried.</summary>
        private static bool Snatched(Ride r)
        {
            // A thing that can't be checked counts as not snatched.
            try
            {
                var grabbers = r.Thing.playerGrabbing;
                if (grabbers == null || grabbers.Count == 0)
                {
                    return false;
                }
                // past the first moments any hand counts; before that the bearer may still be letting go
                if (Time.time - r.Began > FirstMoments)
                {
                    return true;
                }
                return grabbers.Exists(g => g != null && g.playerAvatar != r.Bearer);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>A pinned rider who stood up is tipped back over.</summary>
        private static void KnockAgain(PlayerTumble rider)
        {
            // Pins the tumble with tumbleOverride before tipping it; any exception is swallowed so
            // Broken carries on.
            try
            {
                rider.tumbleOverride = true;
                Knocking = true;
                try
                {
                    rider.TumbleSet(true, false, false);
                }
                finally
                {
                    Knocking = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>Keep one ride where it belongs on the bearer's back.</summary>
        private static void Steer(Ride r, int place, int of, float dt)
        {
            // Works out where this rider belongs, then either pins a head there or drives a body
            // towards it with velocities, teleporting it only when it is far off.
            var thing = r.Thing;
            var body = thing.rb;

            // The host uses its own CarryHeight option; guests draw with the height the host
            // published.
            var height = Opt.Team.CarryHeight.Value;
            Vector3 middle;
            Quaternion turn;
            PlaceRider(r.Bearer, r.What == Load.Head, place, of, height, out middle, out turn);

            // A body is not its root: the spot held is where its middle will be.
            var goal = BodyRoot(thing, middle, turn);

            if (r.What == Load.Head)
            {
                HoldHead(r, thing, body, goal, turn);
                return;
            }

            // A kinematic body can't be driven by velocities, so it is left where it is.
            if (body.isKinematic)
            {
                return;
            }

            // The overrides below are short timers, and renewing them each step keeps them alive
            // only while the ride lasts.
            thing.OverrideZeroGravity(0.2f);
            Mute(thing);

            var rider = r.Fallen;
            if (rider != null)
            {
                // A pinned rider's tumble is held so they can't stand up from the back.
                if (r.Pinned)
                {
                    rider.tumbleOverride = true;
                    rider.OverrideTumbleHold(0.3f);
                }
                rider.DisableCustomGravity(0.2f);
                rider.OverrideEnemyHurt(0.25f);
                rider.hurtColliderPauseTimer = 0.25f;
                rider.overrideDisableLookAtCamera = 0.25f;
                rider.OverrideDisableTumbleMoveSound(0.25f);
            }
            // Checked again after the rider calls above; if the body is kinematic by now, it is
            // left alone.
            if (body.isKinematic)
            {
                return;
            }

            var apart = goal - body.position;
            var far = apart.magnitude;
            // The body stops touching anything once per ride; Arrived turns detection back on when
            // the ride ends.
            if (r.What == Load.Body && !r.Ghosting)
            {
                body.detectCollisions = false;
                r.Ghosting = true;
                Log((r.Label ?? "?") + " rides without touching anything");
            }
            // too far to be damped back: put them there, with the spot's own turn
            if (far > 3f)
            {
                thing.Teleport(goal, turn);
                return;
            }
            // Follow the carrier rather than chase the spot outright, and never past a cap.
            var bearerMoves = r.Bearer.rbVelocityRaw;
            // The carrier's velocity is dropped when it isn't finite or its speed is over 30 m/s
            // (900 is 30 squared).
            if (!Moves.Finite(bearerMoves) || bearerMoves.sqrMagnitude > 900f)
            {
                bearerMoves = Vector3.zero;
            }
            // Example: with 0.3 m still to go and dt at 0.02 s, the correction is 0.3 × 15 = 4.5
            // m/s towards the spot, added to the carrier's own velocity; the correction never
            // exceeds 14 m/s.
            body.linearVelocity = bearerMoves + Vector3.ClampMagnitude(apart * (0.3f / dt), 14f);
            Twist(body, turn);
        }

        private static void Twist(Rigidbody body, Quaternion turn)
        {
            // The rotation still needed to reach turn; ToAngleAxis gives 0 to 360 degrees, so
            // anything over 180 is wrapped to the shorter, negative way round.
            var difference = turn * Quaternion.Inverse(body.rotation);
            float angle;
            Vector3 axis;
            difference.ToAngleAxis(out angle, out axis);
            if (angle > 180f)
            {
                angle -= 360f;
            }
            // A near-zero or non-finite axis means no usable turn, and the spin is stopped
            // instead.
            var steady = Moves.Finite(axis) && axis.sqrMagnitude > 0.0001f;
            // 8 rad/s per radian left, capped at 12: a 90-degree error asks for 1.57 × 8 ≈ 12.6
            // and gets 12.
            body.angularVelocity = steady
                ? Vector3.ClampMagnitude(axis.normalized * (angle * Mathf.Deg2Rad * 8f), 12f)
                : Vector3.zero;
        }

        /// <summary>A head is put in place and held still while it is carried.</summary>
        private static void HoldHead(Ride r, PhysGrabObject thing, Rigidbody body, Vector3 goal, Quaternion turn)
        {
            // Only a head this ride made kinematic counts as held; a body that was already
            // kinematic is never moved here, since HeldStill stays false.
            if (!body.isKinematic)
            {
                body.isKinematic = true;
                r.HeldStill = true;
            }
            if (!r.HeldStill)
            {
                return;
            }
            thing.OverrideZeroGravity(0.2f);
            Mute(thing);
            // Rigidbody and transform are both set so the head shows at the spot in the same
            // frame.
            body.position = goal;
            body.rotation = turn;
            thing.transform.SetPositionAndRotation(goal, turn);
        }

        /// <summary>Stop a held rigidbody making the impact sounds it makes when it is put in place by hand.</summary>
        private static void Mute(PhysGrabObject thing)
        {
            // Any failure while muting is ignored; the sounds are only a nuisance.
            try
            {
                var detector = thing.impactDetector;
                if (detector != null)
                {
                    detector.ImpactDisable(0.25f);
                }
            }
            catch { }
        }

        /// <summary>Collisions are back on for a ride that has ended.</summary>
        private static void Arrived(Ride r, string why)
        {
            // Finish calls this while the ride is still in Rides, so Shield gathers the pairs once
            // more and Finish then queues exactly that fresh set for restoring.
            r.OnTheWay = false;
            // Only a body that was ghosting had detection switched off, so heads and never-steered
            // bodies return here.
            if (!r.Ghosting)
            {
                return;
            }
            r.Ghosting = false;
            try
            {
                var body = r.Thing != null ? r.Thing.rb : null;
                if (body != null) body.detectCollisions = true;
            }
            catch { }
            if (Rides.Contains(r))
            {
                Shield(r);
            }
            Log((r.Label ?? "?") + " collides normally again (" + why + ")");
        }

        /// <summary>
        /// Ends one ride: collisions back, removed from the list, the thing put down or let coast,
        /// the ignored pairs queued for a delayed restore, a body stood up, and guests told.
        /// </summary>
        private static void Finish(Ride r, string why)
        {
            Arrived(r, "the carry ended");
            Rides.Remove(r);
            if (r.What == Load.Head)
            {
                LayHeadDown(r);
            }
            else
            {
                Coast(r);
            }
            // The ignored collision pairs are switched back a moment later.
            if (r.Pairs.Count > 0)
            {
                // A copy of the pairs is queued with a 1.5-second delay, so the rider has moved
                // clear of the bearer before they can collide again.
                Restore.Add(new Undo { Due = Time.time + 1.5f, Pairs = new List<KeyValuePair<Collider, Collider>>(r.Pairs) });
            }
            Log((r.Label ?? "?") + " left the back: " + why);
            if (r.What == Load.Body)
            {
                StandUp(r, why);
            }
            Announce();
        }

        /// <summary>Put a carried head back in the normal world once the carry ends.</summary>
        private static void LayHeadDown(Ride r)
        {
            // A missing thing or body means there is nothing to put down.
            var thing = r.Thing;
            if (thing == null || thing.rb == null)
            {
                return;
            }
            try
            {
                // Only a head this ride made kinematic is handed back to physics.
                if (r.HeldStill)
                {
                    thing.rb.isKinematic = false;
                    r.HeldStill = false;
                }
                var bearer = r.Bearer;
                if (bearer == null || !bearer.gameObject.activeInHierarchy)
                {
                    return;
                }
                // The head is set 0.6 m above the carrier's feet, facing the carrier's way, with
                // no speed, so it drops there instead of staying at the back spot.
                thing.Teleport(bearer.transform.position + Vector3.up * 0.6f, Yaw(bearer));
                thing.rb.linearVelocity = Vector3.zero;
                thing.rb.angularVelocity = Vector3.zero;
            }
            catch { }
        }

        /// <summary>Some of the carrier's speed stays with it a moment, capped.</summary>
        private static void Coast(Ride r)
        {
            // A kinematic body keeps whatever motion it has.
            try
            {
                var body = r.Thing != null ? r.Thing.rb : null;
                if (body == null || body.isKinematic)
                {
                    return;
                }
                var pace = r.Bearer != null ? r.Bearer.rbVelocityRaw : Vector3.zero;
                // Half the carrier's speed, capped at 3 m/s: a carrier running at 8 m/s leaves the
                // rider moving at 3, one walking at 4 leaves it at 2.
                body.linearVelocity = Vector3.ClampMagnitude(0.5f * pace, 3f);
                body.angularVelocity = Vector3.zero;
            }
            catch { }
        }

        /// <summary>A tumble that was put over is brought back to standing once it is off the back.</summary>
        private static void StandUp(Ride r, string why)
        {
            // Standing up is skipped for a rider who is gone, dead or no longer tumbling, and any
            // failure is swallowed so Finish completes.
            try
            {
                var rider = r.Fallen;
                var player = rider != null ? rider.playerAvatar : null;
                if (player == null || Out(player) || !rider.isTumbling)
                {
                    return;
                }
                // a forced tumble that still has time left would refuse to stand
                rider.tumbleOverrideTimer = 0f;
                // Brings the tumble back to standing on the host's copy; the queued landing below
                // then checks where the player really stands.
                rider.TumbleSet(false, true, false);
                Log((r.Label ?? "?") + " is back on their feet");
                Watchman.Note(player, "taken off a back (" + why + ") and stood up");
                // A moment later they are checked and, if they stand far off, set beside the carrier.
                if (r.Bearer != null)
                {
                    // Checked 0.6 seconds later by LandingsDue, which moves the player only if
                    // they stand over 3 m from this spot.
                    Landings.Add(new Landing { Who = player, Spot = BehindOf(r.Bearer), Facing = Yaw(r.Bearer), Due = Time.time + 0.6f });
                }
            }
            catch { }
        }

        /// <summary>Straight down under somewhere just behind the carrier, where the floor is.</summary>
        private static Vector3 BehindOf(PlayerAvatar bearer)
        {
            // Starts 0.8 m behind the carrier along their facing and 0.15 m up; the ray is cast
            // from 1 m above that, 3 m down, on the Default layer only.
            var spot = bearer.transform.position - Yaw(bearer) * Vector3.forward * 0.8f + Vector3.up * 0.15f;
            RaycastHit hit;
            if (Physics.Raycast(spot + Vector3.up, Vector3.down, out hit, 3f, LayerMask.GetMask(new[] { "Default" }), QueryTriggerInteraction.Ignore))
            {
                // On a hit, the spot is 5 cm above the floor; with no hit, the unadjusted spot is
                // kept.
                spot = hit.point + Vector3.up * 0.05f;
            }
            return spot;
        }

        private static void LandingsDue()
        {
            // Each landing is removed as soon as it is due, whether or not the player ends up
            // being moved, so it runs at most once.
            for (var i = Landings.Count - 1; i >= 0; i--)
            {
                var l = Landings[i];
                if (Time.time < l.Due)
                {
                    continue;
                }
                Landings.RemoveAt(i);
                try
                {
                    var p = l.Who;
                    // A player who is gone, dead, disabled or tumbling again isn't moved.
                    if (p == null || Out(p) || p.isTumbling)
                    {
                        continue;
                    }
                    var now = Vector3.Distance(p.transform.position, l.Spot);
                    // Within 3 m of the spot counts as landed well enough.
                    if (now <= 3f)
                    {
                        continue;
                    }
                    var moved = Moves.Player(p, l.Spot, l.Facing, "put down", true);
                    Log(World.Name(p) + " got up " + now.ToString("0.0", CultureInfo.InvariantCulture) +
                        " m from the carrier (their game kept the old spot): " +
                        (moved ? "set beside the carrier" : "could not be moved, " + Moves.Why));
                }
                catch { }
            }
        }

        /// <summary>
        /// Works out the spot and the turn for one rider. A single rider sits 0.8 m straight behind
        /// the bearer, turned to face back (180 degrees).
        /// </summary>
        private static void PlaceRider(PlayerAvatar bearer, bool head, int place, int of, float height,
            out Vector3 middle, out Quaternion turn)
        {
            var yaw = Yaw(bearer);
            float side = 0f, back = 0.8f, twist = 180f;
            // Several riders fan out around the back. Example, 3 riders at place 0: far is 0.85
            // (the Lerp factor stays 0 up to 5 riders), the angle is (0 − 0.5) × 100 = −50
            // degrees, so side ≈ −0.65, back ≈ 0.55 and twist = 207.5; place 2 mirrors it at +50.
            if (of > 1)
            {
                // The fan's distance grows from 0.85 m at 5 riders to 2.2 m at 20 or more.
                var far = Mathf.Lerp(0.85f, 2.2f, Mathf.Clamp01((of - 5) / 15f));
                var angle = (place / (float)(of - 1) - 0.5f) * FanWidth(of);
                var sideways = angle * Mathf.Deg2Rad;
                side = far * Mathf.Sin(sideways);
                back = far * Mathf.Cos(sideways);
                twist = 180f - 0.55f * angle;
            }
            // A head sits 0.3 m higher than a body and isn't pitched; a body leans 15 degrees.
            var raised = head ? height + 0.3f : height;
            middle = bearer.transform.position + yaw * new Vector3(side, 0f, -back) + Vector3.up * raised;
            turn = yaw * Quaternion.Euler(head ? 0f : 15f, twist, 0f);
        }

        /// <summary>More angle between the outer riders as more share one back, up to half a circle.</summary>
        private static float FanWidth(int of)
        {
            // From 6 riders up, 3 more degrees per rider: 10 riders get 150, and 20 or more reach
            // the 180 cap.
            switch (of)
            {
                case 2: return 70f;
                case 3: return 100f;
                case 4: return 120f;
                case 5: return 135f;
                default: return Mathf.Min(180f, 135f + 3f * (of - 5));
            }
        }

        /// <summary>Where the body's own root has to be so that its middle is at the given spot.</summary>
        private static Vector3 BodyRoot(PhysGrabObject thing, Vector3 middle, Quaternion turn)
        {
            try
            {
                // The middle offset is scaled by the object's world scale and turned with it, so
                // an offset of (0, 0.5, 0) with no rotation puts the root 0.5 m below the middle.
                var offset = Vector3.Scale(thing.midPointOffset, thing.transform.lossyScale);
                return middle - turn * offset;
            }
            catch
            {
                return middle;
            }
        }

        private static Quaternion Yaw(PlayerAvatar who)
        {
            // Only the heading is kept, so pitch and roll of the avatar never tilt the riders.
            var angles = who.transform.eulerAngles;
            return Quaternion.Euler(0f, angles.y, 0f);
        }

        /// <summary>The bearer's colliders: their avatar, their controller when it is ours, and their tumble.</summary>
        private static Collider[] BearerParts(PlayerAvatar bearer)
        {
            // A set removes duplicates between the three sources, and each source is read on its
            // own so one failing doesn't lose the others.
            var parts = new HashSet<Collider>();
            try { parts.UnionWith(bearer.GetComponentsInChildren<Collider>(true)); } catch { }
            // the local player controller keeps its own colliders outside the avatar
            try
            {
                if (World.Mine(bearer) && PlayerController.instance != null)
                {
                    parts.UnionWith(PlayerController.instance.GetComponentsInChildren<Collider>(true));
                }
            }
            catch { }
            try
            {
                if (bearer.tumble != null)
                {
                    parts.UnionWith(bearer.tumble.GetComponentsInChildren<Collider>(true));
                }
            }
            catch { }
            // Any null that got in is removed before the array is made.
            parts.Remove(null);
            return new List<Collider>(parts).ToArray();
        }

        /// <summary>A carried player's colliders: the body, the tumble and the avatar.</summary>
        private static Collider[] RiderParts(PhysGrabObject thing)
        {
            // A null thing has no colliders; otherwise the object's, its tumble's (children and
            // list) and its avatar's colliders are merged.
            var parts = new HashSet<Collider>();
            if (thing == null)
            {
                return new Collider[0];
            }
            try { parts.UnionWith(thing.GetComponentsInChildren<Collider>(true)); } catch { }
            try
            {
                var tumble = thing.GetComponent<PlayerTumble>();
                var player = tumble != null ? tumble.playerAvatar : null;
                if (tumble != null)
                {
                    parts.UnionWith(tumble.GetComponentsInChildren<Collider>(true));
                    if (tumble.colliders != null)
                    {
                        parts.UnionWith(tumble.colliders);
                    }
                }
                if (player != null)
                {
                    parts.UnionWith(player.GetComponentsInChildren<Collider>(true));
                    // and the local controller's own colliders, which are not under the avatar either
                    if (World.Mine(player) && PlayerController.instance != null)
                    {
                        parts.UnionWith(PlayerController.instance.GetComponentsInChildren<Collider>(true));
                    }
                }
            }
            catch { }
            parts.Remove(null);
            return new List<Collider>(parts).ToArray();
        }

        /// <summary>Collisions off between every pair of colliders, each pair kept for undoing.</summary>
        private static void IgnoreBetween(Collider[] first, Collider[] second, List<KeyValuePair<Collider, Collider>> keep)
        {
            // Every collider in first is paired with every one in second, so 10 by 20 colliders
            // make up to 200 pairs; a pair is recorded only when the ignore call didn't throw.
            for (var i = 0; i < first.Length; i++)
            {
                for (var j = 0; j < second.Length; j++)
                {
                    var a = first[i];
                    var b = second[j];
                    if (a == null || b == null || a == b)
                    {
                        continue;
                    }
                    try
                    {
                        Physics.IgnoreCollision(a, b, true);
                        keep.Add(new KeyValuePair<Collider, Collider>(a, b));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Pairs is rebuilt from scratch on each call; a body's rider parts include its avatar and
        /// tumble, while a head uses only its own colliders.
        /// </summary>
        private static void Shield(Ride ride)
        {
            try
            {
                ride.Pairs.Clear();
                // A failure is logged as a warning and leaves whatever pairs were recorded before
                // it.
                var from = ride.What == Load.Body ? RiderParts(ride.Thing) : ride.Thing.GetComponentsInChildren<Collider>(true);
                IgnoreBetween(from, BearerParts(ride.Bearer), ride.Pairs);
                // and with every other thing this bearer is currently carrying
                foreach (var other in Rides)
                {
                    if (other == ride || other.Bearer != ride.Bearer || other.Thing == null)
                    {
                        continue;
                    }
                    IgnoreBetween(from, other.Thing.GetComponentsInChildren<Collider>(true), ride.Pairs);
                }
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[carry] collisions: " + e.Message);
            }
        }

        private static void ReleasePairs()
        {
            // Restores each due entry in full and drops it, walking backwards so RemoveAt doesn't
            // shift entries still to be checked.
            for (var i = Restore.Count - 1; i >= 0; i--)
            {
                var r = Restore[i];
                if (Time.time < r.Due)
                {
                    continue;
                }
                foreach (var pair in r.Pairs)
                {
                    try
                    {
                        if (pair.Key != null && pair.Value != null)
                        {
                            Physics.IgnoreCollision(pair.Key, pair.Value, false);
                        }
                    }
                    catch { }
                }
                Restore.RemoveAt(i);
            }
        }

        // ------------------------------------------------------------------ game patches

        // A hurt collider that belongs to something on a back hurts no player.
        private static bool Unarmed(HurtCollider __instance)
        {
            // With nothing carried anywhere, every hurt goes through untouched.
            if (Seats.Count == 0 && Rides.Count == 0)
            {
                return true;
            }
            try
            {
                // As a Harmony prefix, returning false skips the game's PlayerHurt, so a collider
                // whose PhysGrabObject parent rides on a back hurts no one.
                var thing = __instance != null ? __instance.GetComponentInParent<PhysGrabObject>() : null;
                return thing == null || !OnABack(thing);
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static bool WingsWait(ItemUpgradePlayerTumbleWingsLogic __instance)
        {
            // Only the host steers rides, so only there is the flight held back.
            if (Rides.Count == 0 || __instance == null || !World.Host)
            {
                return true;
            }
            try
            {
                var player = __instance.playerAvatar;
                if (player == null || !IsRiding(player.tumble))
                {
                    return true;
                }
                if (!_wingsSaid)
                {
                    _wingsSaid = true;
                    Log(World.Name(player) + " rides on a back: the game's Tumble Wings flight waits until they are off");
                }
                // Returning false skips the wings' FixedUpdate for this rider while they are on a
                // back.
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // A rider's speed is capped while its transform is written out, and put back afterwards.
        private static void Throttle(PhotonTransformView __instance, PhotonStream stream, out Slip __state)
        {
            // __state stays null unless a speed was actually capped, so Unthrottle does nothing in
            // every other case.
            __state = null;
            if (Rides.Count == 0 || stream == null || !stream.IsWriting || __instance == null)
            {
                return;
            }
            try
            {
                // Looks for the body ride whose transform view is the one being written; the first
                // match ends the search, whether or not it gets capped.
                foreach (var ride in Rides)
                {
                    if (ride.What != Load.Body || ride.Thing == null || ride.Thing.photonTransformView != __instance)
                    {
                        continue;
                    }
                    var body = ride.Thing.rb;
                    if (body == null || body.isKinematic)
                    {
                        return;
                    }
                    var speed = body.linearVelocity;
                    if (speed.magnitude <= SendCap)
                    {
                        return;
                    }
                    // Example: a rider moving at 7 m/s is written out at 3.5 m/s in the same
                    // direction, and Unthrottle puts 7 back once the view has been written.
                    __state = new Slip { Body = body, Speed = speed };
                    body.linearVelocity = speed.normalized * SendCap;
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Carries a rigidbody and its true velocity from Throttle to Unthrottle.
        /// </summary>
        internal sealed class Slip
        {
            internal Rigidbody Body;
            internal Vector3 Speed;
        }

        private static void Unthrottle(Slip __state)
        {
            if (__state == null || __state.Body == null)
            {
                return;
            }
            try
            {
                // A body that became kinematic in between keeps its velocity untouched.
                if (!__state.Body.isKinematic)
                {
                    __state.Body.linearVelocity = __state.Speed;
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------ telling the guests

        private static void Announce()
        {
            // Publishes the host's switch, height and rides as one line, and skips the send when
            // nothing changed in this room.
            try
            {
                // A guest, or a host outside a room, publishes nothing, and the cleared mark makes
                // the next host pass publish afresh.
                if (!World.Host || !Wire.InRoom)
                {
                    _told = null;
                    return;
                }
                var allowed = Opt.Team.Carry.Value;
                var held = new List<string>();
                foreach (var ride in Rides)
                {
                    // A ride whose bearer or thing has no view number can't be resolved by guests,
                    // so it is left out.
                    if (ride.BearerView == 0 || ride.ThingView == 0)
                    {
                        continue;
                    }
                    // bearer, thing, and what the thing is
                    held.Add(ride.BearerView + ":" + ride.ThingView + ":" + (int)ride.What);
                }
                // Shape of the line: "1|1.25|1001:2005:1,1001:2007:2" means allowed, height 1.25,
                // and one bearer carrying a body and a head.
                var line = (allowed ? "1" : "0") + "|" +
                    Opt.Team.CarryHeight.Value.ToString("0.00", CultureInfo.InvariantCulture) + "|" +
                    string.Join(",", held.ToArray());
                var room = Wire.RoomName;
                // The room name is part of the mark, so the same line is sent again after moving
                // to another lobby.
                var mark = room + "#" + line; // a new one every lobby
                if (mark == _told)
                {
                    return;
                }
                // Off and empty with nothing told yet in this room: nothing to say.
                if ((_told == null || !_told.StartsWith(room + "#", StringComparison.Ordinal)) && !allowed && held.Count == 0)
                {
                    _told = mark;
                    return;
                }
                // The mark is kept only when Put reports success, so a failed send is retried on
                // the next call.
                if (Wire.Put("aio:carry", line))
                {
                    _told = mark;
                }
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[carry] publish: " + e.Message);
            }
        }

        /// <summary>
        /// Clears this machine's own published line, which matters when it hosted before and is now
        /// a guest.
        /// </summary>
        private static void Withdraw()
        {
            if (_told == null)
            {
                return;
            }
            if (Wire.InRoom)
            {
                Wire.Put("aio:carry", null);
            }
            _told = null;
        }

        private static void ReadHost()
        {
            // Seats and the host switch are reset first, so a missing or empty line means off with
            // nobody carried.
            Seats.Clear();
            _hostOn = false;
            var line = Wire.Text(Wire.Boss, "aio:carry");
            if (string.IsNullOrEmpty(line))
            {
                return;
            }
            var parts = line.Split('|');
            _hostOn = parts[0] == "1";
            float height;
            // The height is kept from the last line that parsed, and never reset by an empty one.
            if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out height))
            {
                _hostHeight = height;
            }
            if (parts.Length < 3 || parts[2].Length == 0)
            {
                return;
            }
            // Each entry must be three whole numbers with a kind of Body or Head; a malformed
            // entry is skipped without stopping the rest.
            foreach (var one in parts[2].Split(','))
            {
                var bits = one.Split(':');
                int bearer, thing, what;
                if (bits.Length == 3 && int.TryParse(bits[0], out bearer) && int.TryParse(bits[1], out thing)
                    && int.TryParse(bits[2], out what) && (what == (int)Load.Body || what == (int)Load.Head))
                {
                    Seats.Add(new Seat { Bearer = bearer, Thing = thing, What = (Load)what });
                }
            }
        }

        /// <summary>
        /// The height guests draw with until a host line says otherwise.
        /// </summary>
        private static float _hostHeight = 1.25f;

        // ------------------------------------------------------------------ the frame

        private static void Frame()
        {
            // Ten ticks a second in unscaled time, so slow motion or a pause doesn't stop the
            // host's round or a guest's reading.
            if (Time.unscaledTime >= _tickAt)
            {
                _tickAt = Time.unscaledTime + 0.1f;
                Tick();
            }

            // Restoring pairs and timing key holds run every frame, not only on ticks.
            ReleasePairs();

            Holding();
        }

        private static void Tick()
        {
            // The host refreshes and publishes its rides; a guest reads the host's line and then
            // switches its own collisions to match it.
            if (World.Host)
            {
                HostRound();
            }
            else
            {
                Withdraw(); // somebody else may host this lobby now
                if (Wire.InRoom)
                {
                    ReadHost();
                }
                else
                {
                    Seats.Clear();
                    _hostOn = false;
                }
                GuestShield();
            }

            var me = World.Me;
            Seat seat;
            // On a back means a Body seat whose thing resolves to this player.
            var on = me != null && SeatOf(me, out seat);
            // _climbed outlives the ride by six seconds, so a short gap in the seats right after
            // climbing doesn't lose it.
            if (!on && _climbed && Time.unscaledTime - _climbedAt > 6f)
            {
                _climbed = false;
            }
            if (on != MeOnBack)
            {
                MeOnBack = on;
                Log(on
                    ? "you ride on a back: the camera looks from behind"
                    : "you are off the back: your own camera again");
            }

            var mine = World.Me;
            // No aim search runs while the feature isn't allowed or the deck is shown, and _aim is
            // then cleared.
            var aiming = mine != null && Allowed && !Deck.Shown;
            _aim = aiming ? Pick(mine, out _aimWhat) : null;
            if (aiming)
            {
                _aimAt = Time.unscaledTime;
            }
        }

        // ------------------------------------------------------------------ the host's round

        private static void HostRound()
        {
            // When the level is no longer ready, everyone riding is taken off first.
            if (!World.LevelReady && Rides.Count > 0)
            {
                // The level-end pass runs backwards, since each Finish removes its own entry.
                for (var i = Rides.Count - 1; i >= 0; i--)
                {
                    Finish(Rides[i], "the level ended");
                }
            }

            // Colliders may come and go while riding: the shield is renewed now and then.
            if (Rides.Count > 0 && Time.time >= _reshieldAt)
            {
                // Every ride with a live thing and bearer gets its pairs rebuilt once a second.
                _reshieldAt = Time.time + ShieldEvery;
                foreach (var ride in Rides)
                {
                    if (ride.Thing != null && ride.Bearer != null)
                    {
                        Shield(ride);
                    }
                }
            }

            Announce();

            // Seats mirrors Rides in the same order, so a host draws its prompts from the same
            // list a guest reads.
            Seats.Clear();
            foreach (var ride in Rides)
            {
                Seats.Add(new Seat { Bearer = ride.BearerView, Thing = ride.ThingView, What = ride.What });
            }
        }

        // ------------------------------------------------------------------ players

        private static bool Out(PlayerAvatar p) => p == null || World.Dead(p) || p.isDisabled;

        /// <summary>
        /// The out value defaults to Body and changes only for an accepted head.
        /// </summary>
        private static bool Liftable(PhysGrabObject thing, PlayerAvatar bearer, out Load what)
        {
            what = Load.Body;
            if (thing == null)
            {
                return false;
            }
            var tumble = thing.GetComponent<PlayerTumble>();
            // A body can be lifted when its player exists, isn't the bearer and isn't dead or
            // disabled.
            if (tumble != null)
            {
                var player = tumble.playerAvatar;
                return player != null && player != bearer && !Out(player);
            }
            // A head can be lifted only while its owner is dead or disabled.
            var skull = thing.GetComponent<PlayerDeathHead>();
            if (skull == null || skull.playerAvatar == null)
            {
                return false;
            }
            var dead = skull.playerAvatar;
            if (!World.Dead(dead) && !dead.isDisabled)
            {
                return false; // the head of a player who lives again is not carried around
            }
            what = Load.Head;
            return true;
        }

        private static string LabelOf(PhysGrabObject thing, Load what)
        {
            // A body is named after its player, a head as "name (head)"; anything unreadable is
            // "?".
            try
            {
                if (what == Load.Body)
                {
                    var tumble = thing.GetComponent<PlayerTumble>();
                    return tumble != null && tumble.playerAvatar != null ? World.Name(tumble.playerAvatar) : "?";
                }
                var skull = thing.GetComponent<PlayerDeathHead>();
                return skull != null && skull.playerAvatar != null ? Tr.F("{0} (head)", World.Name(skull.playerAvatar)) : Tr.T("a head");
            }
            catch (Exception)
            {
                return "?";
            }
        }

        // ------------------------------------------------------------------ photon views, by number

        private static int ViewId(Component c)
        {
            // View number 0 stands for "no view" everywhere in this class, and any failure returns
            // it.
            try
            {
                var pv = c != null ? c.GetComponent<PhotonView>() : null;
                return pv != null ? pv.ViewID : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The player's view comes from World.ViewOf instead of the component lookup used by
        /// ViewId.
        /// </summary>
        private static int ViewNumber(PlayerAvatar p)
        {
            var pv = World.ViewOf(p);
            return pv != null ? pv.ViewID : 0;
        }

        private static int MyView() => ViewNumber(World.Me);

        private static PlayerAvatar AvatarByView(int view)
        {
            try
            {
                // A zero view is never looked up.
                var pv = view != 0 ? PhotonView.Find(view) : null;
                return pv != null ? pv.GetComponent<PlayerAvatar>() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static PhysGrabObject ThingByView(int view)
        {
            try
            {
                var pv = view != 0 ? PhotonView.Find(view) : null;
                return pv != null ? pv.GetComponent<PhysGrabObject>() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The player whose tumble body has this view, or null when the view isn't a player's body.
        /// </summary>
        private static PlayerAvatar RiderOf(int view)
        {
            var thing = ThingByView(view);
            var tumble = thing != null ? thing.GetComponent<PlayerTumble>() : null;
            return tumble != null ? tumble.playerAvatar : null;
        }

        private static void Log(string line) => HostPlugin.Journal.LogInfo("[carry] " + line);

        // ------------------------------------------------------------------ this player's own keys and actions

        private static float HoldTime => Mathf.Max(0f, Opt.Team.CarryHold.Value);

        // Lifting a head takes half the hold.
        private static float Needed()
        {
            // Example: with a 1-second hold, lifting a head needs 0.5 seconds; climbing, locking,
            // dropping and getting off need the full second.
            return _act == Act.Lift && _holdWhat == Load.Head ? HoldTime * 0.5f : HoldTime;
        }

        /// <summary>A key counts for nothing when it is the pick key itself.</summary>
        private static KeyCode Spare(KeyCode key, KeyCode main)
        {
            // With the ride key set to the same key as the pick key, it becomes None, and that key
            // acts only as the pick key.
            return key == main ? KeyCode.None : key;
        }

        private static void Begin(Act act, KeyCode key)
        {
            _held = 0f;
            _act = act;
            _holdKey = key;
        }

        /// <summary>
        /// Decides which hold a key press starts; nothing happens without a pick key, with the deck
        /// or chat open, or without a local player.
        /// </summary>
        private static void Pressed(KeyCode key)
        {
            var pick = Opt.Team.CarryKey.Value;
            if (pick == KeyCode.None || key == KeyCode.None || Deck.Shown || World.ChatIsOpen())
            {
                return;
            }
            var me = World.Me;
            if (me == null)
            {
                return;
            }
            var climb = Spare(Opt.Team.RideKey.Value, pick);
            var lockKey = Spare(Opt.Team.CarryLockKey.Value, pick);
            Seat seat;
            // While on a back, only a permitted off key starts a hold; every other key press is
            // ignored.
            if (SeatOf(me, out seat))
            {
                bool byClimb, byPin;
                OffKeys(seat, out byClimb, out byPin);
                if (byClimb && climb != KeyCode.None && key == climb) { Begin(Act.Leave, key); return; }
                if (byPin && lockKey != KeyCode.None && key == lockKey) { Begin(Act.Leave, key); return; }
                return;
            }
            // Off a back, the ride key is checked first, then the pick key, then the lock key.
            if (climb != KeyCode.None && key == climb) { AimClimb(me, key); return; }
            if (key == pick) { AimCarry(me, key, false); return; }
            if (lockKey != KeyCode.None && key == lockKey) { AimCarry(me, key, true); }
        }

        private static void AimClimb(PlayerAvatar me, KeyCode key)
        {
            // The act is cleared first, so a failed aim leaves no hold running.
            _act = Act.None;
            Load what;
            var thing = Pick(me, out what);
            var tumble = thing != null && what == Load.Body ? thing.GetComponent<PlayerTumble>() : null;
            var player = tumble != null ? tumble.playerAvatar : null;
            // Only a standing player can be climbed onto; a tumbling one would be lifted instead.
            if (player != null && player != me && !player.isTumbling && player.photonView != null)
            {
                if (!Allowed)
                {
                    Tell(Tr.T("Carry Player On Back is off in this lobby"));
                }
                else if (Seats.Exists(s => s.Bearer == MyView()))
                {
                    Tell(Tr.T("Set your riders down first"));
                }
                else
                {
                    _climbView = player.photonView.ViewID;
                    Begin(Act.Climb, key);
                }
                return;
            }
            if (Allowed)
            {
                Tell(Tr.T("Look at a player first"));
            }
        }

        /// <summary>
        /// The same key lifts what is in view or, with nothing in view, sets down what this player
        /// carries.
        /// </summary>
        private static void AimCarry(PlayerAvatar me, KeyCode key, bool pinned)
        {
            _act = Act.None;
            _holdPinned = pinned;
            Load what;
            var thing = Pick(me, out what);
            // A thing in view always wins over setting down, even while carrying.
            if (thing != null)
            {
                if (!Allowed)
                {
                    Tell(Tr.T("Carry Player On Back is off in this lobby"));
                }
                else
                {
                    _holdThing = thing;
                    _holdWhat = what;
                    Begin(Act.Lift, key);
                }
                return;
            }
            var view = MyView();
            if (Seats.Exists(s => s.Bearer == view))
            {
                Begin(Act.Drop, key);
                return;
            }
            if (Allowed)
            {
                Tell(Tr.T("Look at a player first"));
            }
        }

        private static void Holding()
        {
            // Runs every frame while a hold is active, and cancels it the moment any condition
            // below fails.
            if (_act == Act.None)
            {
                return;
            }
            // Opening the deck, a text field, game typing or chat cancels the hold.
            if (Opt.Team.CarryKey.Value == KeyCode.None || Deck.Shown || Kit.InField || Deck.GameIsTyping() || World.ChatIsOpen())
            {
                _act = Act.None;
                return;
            }
            var me = World.Me;
            Seat seat;
            var riding = me != null && SeatOf(me, out seat);
            // A Leave hold needs the player to be riding, every other hold needs them not riding,
            // and the held key must still be down.
            if (me == null || riding != (_act == Act.Leave) || !Deck.IsDown(_holdKey))
            {
                _act = Act.None; // left, or the key came up early
                return;
            }
            // Unscaled time, so a slowed game doesn't stretch the hold.
            _held += Time.unscaledDeltaTime;
            if (_held < Needed())
            {
                return;
            }
            // The act is cleared before it runs, so each completed hold fires exactly once.
            var act = _act;
            _act = Act.None;
            switch (act)
            {
                case Act.Leave:
                    GetOff("held " + _holdKey);
                    return;
                case Act.Climb:
                    _climbed = true;
                    _climbedAt = Time.unscaledTime;
                    Send(Deed.CarryClimb, _climbView);
                    return;
                case Act.Lift:
                    LiftNow(me);
                    return;
                case Act.Drop:
                    Send(Deed.CarryDrop, 0);
                    return;
            }
        }

        private static void LiftNow(PlayerAvatar me)
        {
            var thing = _holdThing;
            // Nothing is sent if the aimed thing is gone or has meanwhile been put on a back.
            if (thing == null || OnABack(thing))
            {
                return;
            }
            try
            {
                var grabber = me.physGrabber;
                // This player's own hand is taken off the thing first; after FirstMoments,
                // Snatched would end the ride for any hand on it, the bearer's included.
                if (grabber != null && grabber.grabbed && grabber.grabbedPhysGrabObject == thing)
                {
                    grabber.ReleaseObject(ViewId(thing), 0.5f);
                }
            }
            catch { }
            Send(_holdPinned ? Deed.CarryPin : Deed.CarryLift, ViewId(thing));
        }

        private static void Send(Deed deed, int view)
        {
            // The host doesn't ask itself: it runs the deed at once as its own player and ignores
            // the reply.
            if (World.Host)
            {
                Asked(World.Me, deed, view);
                return;
            }
            // Only a lift needs the right to carry; getting off is always open.
            if ((deed == Deed.CarryLift || deed == Deed.CarryPin) && _hostOn && !Rights.ICarry)
            {
                Tell(Tr.T("The host has not given you Carry Player On Back"));
                return;
            }
            // A failed send tells the player to try again; nothing is retried automatically.
            if (Asks.Send(deed, "", view))
            {
                Log("asked the host: " + deed);
            }
            else
            {
                Tell(Tr.T("The host did not get that, try again"));
            }
        }

        private static void GetOff(string how)
        {
            // The host frees its own body directly instead of sending a request.
            if (World.Host)
            {
                HostGetsOff(how);
                return;
            }
            if (Asks.Send(Deed.CarryLeave, "", 0))
            {
                Log("asked the host to get off the back (" + how + ")");
            }
            else
            {
                Tell(Tr.T("The host did not get that, try again"));
            }
        }

        /// <summary>Which of the two keys lets this rider get off.</summary>
        private static void OffKeys(Seat seat, out bool byClimb, out bool byPin)
        {
            // An unresolvable bearer counts as not the master client.
            var bearer = AvatarByView(seat.Bearer);
            // A bearer who is the master client holds a locked rider down.
            var bearerPicks = false;
            try
            {
                bearerPicks = bearer != null && bearer.photonView != null &&
                    bearer.photonView.Owner != null && bearer.photonView.Owner.IsMasterClient;
            }
            catch { }
            // The ride key frees a player who climbed on; the lock key frees anyone unless the
            // bearer is the master client. The host can always use both.
            byClimb = _climbed || World.Host;
            byPin = World.Host || !bearerPicks;
        }

        /// <summary>
        /// Finds the first Body seat whose thing resolves to this player; heads never match.
        /// </summary>
        private static bool SeatOf(PlayerAvatar who, out Seat seat)
        {
            foreach (var s in Seats)
            {
                if (s.What != Load.Body || RiderOf(s.Thing) != who)
                {
                    continue;
                }
                seat = s;
                return true;
            }
            seat = default(Seat);
            return false;
        }

        private struct Seat
        {
            internal int Bearer;
            internal int Thing;
            internal Load What;
        }

        // ------------------------------------------------------------------ what are you looking at?

        private static int Nearer(RaycastHit a, RaycastHit b)
        {
            // Orders ray hits nearest first for the sort in Pick.
            return a.distance.CompareTo(b.distance);
        }

        /// <summary>Whatever is in the middle of the screen, what is already on a back excluded.</summary>
        private static PhysGrabObject Pick(PlayerAvatar me, out Load what)
        {
            // Finds what the carry keys would act on: first what this player holds, then the ray,
            // then the nearest player in a narrow cone.
            what = Load.Body;
            try
            {
                var grabber = me.physGrabber;
                var held = grabber != null && grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
                // A liftable thing held in the hand is chosen before anything the camera looks at.
                if (held != null && !OnABack(held) && Liftable(held, me, out what))
                {
                    return held;
                }

                var cam = me.localCamera != null
                    ? me.localCamera.transform
                    : Camera.main != null ? Camera.main.transform : null;
                if (cam == null)
                {
                    return null;
                }

                // Reaches SendCap (3.5 m) on the Default, Player and PhysGrabObject layers,
                // ignoring triggers, and keeps at most the 16 hits the shared Hits buffer holds.
                var hits = Physics.RaycastNonAlloc(cam.position, cam.forward, Hits, SendCap,
                    LayerMask.GetMask(new[] { "Default", "Player", "PhysGrabObject" }), QueryTriggerInteraction.Ignore);
                // RaycastNonAlloc doesn't order its hits, so only the filled part of the buffer is
                // sorted by distance.
                Array.Sort(Hits, 0, hits, Comparer<RaycastHit>.Create(ByDistance));
                for (var i = 0; i < hits; i++)
                {
                    var hit = Hits[i].collider;
                    if (hit == null)
                    {
                        continue;
                    }
                    var obj = hit.GetComponentInParent<PhysGrabObject>();
                    if (obj != null && OnABack(obj))
                    {
                        continue;
                    }
                    if (hit.transform.IsChildOf(me.transform))
                    {
                        continue; // our own avatar: not a thing to carry
                    }

                    // A dead player's head under the ray wins as soon as it can be lifted.
                    var ragdoll = hit.GetComponentInParent<PlayerDeathHead>();
                    if (ragdoll != null && ragdoll.physGrabObject != null && Liftable(ragdoll.physGrabObject, me, out what))
                    {
                        return ragdoll.physGrabObject;
                    }
                    // A player is found through the avatar or, failing that, the tumble above the
                    // hit collider.
                    var player = hit.GetComponentInParent<PlayerAvatar>();
                    if (player == null)
                    {
                        var tumble = hit.GetComponentInParent<PlayerTumble>();
                        if (tumble != null)
                        {
                            player = tumble.playerAvatar;
                        }
                    }
                    if (player == me)
                    {
                        continue;
                    }
                    var body = player != null && player.tumble != null ? player.tumble.physGrabObject : null;
                    // The first hit that isn't a liftable player ends the ray search, so a wall or
                    // object in front blocks anything behind it.
                    if (body == null || OnABack(body) || !Liftable(body, me, out what))
                    {
                        break;
                    }
                    return body;
                }

                // The ray missed: the player nearest the look direction, within a few degrees.
                PlayerAvatar near = null;
                // The fallback takes the living player whose chest point, 0.8 m above their
                // position, is within 3.5 m and closest to the look direction, and never more than
                // 20 degrees off it.
                var best = 20f; // degrees off the look ray
                foreach (var other in World.Everyone())
                {
                    if (other == me || Out(other) || other.tumble == null || other.tumble.physGrabObject == null || OnABack(other.tumble.physGrabObject))
                    {
                        continue;
                    }
                    var to = other.transform.position + Vector3.up * 0.8f - cam.position;
                    if (to.magnitude > SendCap)
                    {
                        continue;
                    }
                    var angle = Vector3.Angle(cam.forward, to);
                    if (angle < best)
                    {
                        best = angle;
                        near = other;
                    }
                }
                if (near != null)
                {
                    what = Load.Body;
                    return near.tumble.physGrabObject;
                }
            }
            catch { }
            // A failure anywhere in the search means nothing is picked.
            return null;
        }

        // ------------------------------------------------------------------ the guest's shield

        /// <summary>
        /// On a guest, collisions are switched off between each rider and bearer this player is part
        /// of, renewed every second, and switched back a moment after the ride ends.
        /// </summary>
        private static void GuestShield()
        {
            var mine = MyView();
            var me = World.Me;

            // Maps each carried thing's view to its bearer's view, for the seats where this player
            // is the bearer or the carried body.
            var pretend = new Dictionary<int, int>();
            if (mine != 0 && me != null)
            {
                foreach (var seat in Seats)
                {
                    if (seat.Bearer == mine || (seat.What == Load.Body && RiderOf(seat.Thing) == me))
                    {
                        pretend[seat.Thing] = seat.Bearer;
                    }
                }
            }
            // Seats that vanished have their pairs queued for restoring after 1.5 seconds, as on
            // the host.
            var gone = new List<int>(MyPairs.Keys);
            foreach (var view in gone)
            {
                if (!pretend.ContainsKey(view))
                {
                    Restore.Add(new Undo { Due = Time.time + 1.5f, Pairs = MyPairs[view] });
                    MyPairs.Remove(view);
                }
            }
            // New seats are shielded at once; existing ones are rebuilt once a second, replacing
            // their stored pairs.
            var newPass = Time.time >= _guestShieldAt;
            if (newPass)
            {
                _guestShieldAt = Time.time + ShieldEvery;
            }
            foreach (var pair in pretend)
            {
                if (!newPass && MyPairs.ContainsKey(pair.Key))
                {
                    continue;
                }
                var thing = ThingByView(pair.Key);
                // This player's own bearer view is resolved to World.Me directly.
                var bearer = pair.Value == mine ? me : AvatarByView(pair.Value);
                if (thing == null || bearer == null)
                {
                    continue;
                }
                var keep = new List<KeyValuePair<Collider, Collider>>();
                IgnoreBetween(RiderParts(thing), BearerParts(bearer), keep);
                MyPairs[pair.Key] = keep;
            }
        }

        // ------------------------------------------------------------------ drawing

        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        private static readonly Comparison<RaycastHit> ByDistance = Nearer;

        /// <summary>On a guest, the riders the host reports are drawn on their bearers' backs.</summary>
        private static void DrawOnBacks()
        {
            // The host steers real bodies in Step, so only guests draw riders here.
            if (World.Host || Seats.Count == 0)
            {
                return;
            }
            // Seats are grouped per bearer in list order, so each rider's place and count match
            // what PlaceOf gives on the host.
            var byBearer = new Dictionary<int, List<Seat>>();
            foreach (var seat in Seats)
            {
                List<Seat> riders;
                if (!byBearer.TryGetValue(seat.Bearer, out riders))
                {
                    byBearer[seat.Bearer] = riders = new List<Seat>();
                }
                riders.Add(seat);
            }
            foreach (var pair in byBearer)
            {
                var bearer = AvatarByView(pair.Key);
                if (bearer == null)
                {
                    continue;
                }
                var riders = pair.Value;
                for (var i = 0; i < riders.Count; i++)
                {
                    // Place i of riders.Count feeds the same PlaceRider layout the host uses.
                    PutOnBack(bearer, riders[i], i, riders.Count);
                }
            }
        }

        private static void PutOnBack(PlayerAvatar bearer, Seat seat, int place, int of)
        {
            try
            {
                var thing = ThingByView(seat.Thing);
                if (thing == null)
                {
                    return;
                }
                Vector3 middle;
                Quaternion turn;
                PlaceRider(bearer, seat.What == Load.Head, place, of, _hostHeight, out middle, out turn);
                var goal = BodyRoot(thing, middle, turn);
                // more than two metres off: left to the host's own updates
                if ((thing.transform.position - goal).sqrMagnitude > 4f)
                {
                    return;
                }
                // Only the transform is set; the rigidbody is left alone on a guest.
                thing.transform.SetPositionAndRotation(goal, turn);
                var tumble = seat.What == Load.Body ? thing.GetComponent<PlayerTumble>() : null;
                if (tumble == null)
                {
                    return;
                }
                // The carried body's hurt colliders stay paused while it is drawn on a back.
                tumble.hurtColliderPauseTimer = 0.25f;
                var controller = PlayerController.instance;
                // Only this player's own carried body brings the local controller along.
                if (tumble.playerAvatar == null || !World.Mine(tumble.playerAvatar) || controller == null)
                {
                    return;
                }
                // our own controller goes along with our carried body
                var spot = tumble.transform.position + Vector3.down * 0.3f;
                controller.transform.position = spot;
                if (controller.rb != null && controller.rb.isKinematic)
                {
                    controller.rb.position = spot;
                }
            }
            catch (Exception e)
            {
                // Drawing failures are logged once per session under the "draw" key.
                WarnOnce("draw", "[carry] drawing a rider: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ the line and the pill

        private static void Tell(string text)
        {
            // A note shows for three seconds and outranks the riding, carrying and prompt lines.
            _noteText = text;
            _noteEnds = Time.unscaledTime + 3f;
        }

        /// <summary>The same line is shown for a few seconds, then hidden until it changes.</summary>
        private static string Briefly(string key, string text)
        {
            // A new key restarts the clock. Example: the line "c1001" shows for 4 seconds and then
            // hides, and when the rider becomes locked the key "c1001L" makes it show again.
            if (key != _lineKey)
            {
                _lineKey = key;
                _lineSince = Time.unscaledTime;
            }
            return Time.unscaledTime - _lineSince < LineSeconds ? text : null;
        }

        private static string KeyTag(KeyCode key)
        {
            // An unset key gives an empty tag, which LineFor uses to drop the pick prompt.
            return key != KeyCode.None ? "[" + key + "] " : "";
        }

        private static void Gui()
        {
            // Nothing is drawn while the deck is shown or outside the GUI paint pass.
            if (Deck.Shown || !Draw.Painting)
            {
                return;
            }
            // With nothing to say this frame, the line search is skipped.
            if (Seats.Count == 0 && _aim == null && _act == Act.None && Time.unscaledTime >= _noteEnds)
            {
                return;
            }
            var me = World.Me;
            if (me == null)
            {
                return;
            }
            float bar;
            var text = LineFor(me, out bar);
            if (!string.IsNullOrEmpty(text))
            {
                Pill(text, bar);
            }
        }

        /// <summary>Which line, if any: a hold in progress, a note, riding, carrying, or the pick prompt, in that order.</summary>
        private static string LineFor(PlayerAvatar me, out float bar)
        {
            bar = -1f;
            // The bar is filled only while a hold runs and takes time; −1 tells Pill to draw no
            // bar.
            if (_act != Act.None && HoldTime > 0f)
            {
                var needed = Needed();
                // Example: 0.3 seconds into a 0.5-second head lift the bar reads 0.6.
                bar = needed > 0f ? Mathf.Clamp01(_held / needed) : 0f;
                if (_act == Act.Lift)
                {
                    return Tr.T(_holdPinned ? "Lock" : "Carry") + " " + (_holdThing != null ? LabelOf(_holdThing, _holdWhat) : "?");
                }
                if (_act == Act.Climb)
                {
                    var there = AvatarByView(_climbView);
                    return Tr.T("Ride") + " " + (there != null ? World.Name(there) : "?");
                }
                return _act == Act.Leave ? Tr.T("Getting off") : Tr.T("Put down");
            }

            if (Time.unscaledTime < _noteEnds)
            {
                return _noteText;
            }

            var pickTag = KeyTag(Opt.Team.CarryKey.Value);
            Seat seat;
            if (SeatOf(me, out seat))
            {
                return RiderLine(me, seat);
            }

            // Carrying somebody shows who, and which key puts them down.
            var view = MyView();
            var mine = Seats.FindAll(s => s.Bearer == view);
            if (mine.Count > 0)
            {
                return CarrierLine(mine, pickTag);
            }

            // Clearing the key lets a later riding or carrying line start its full 4 seconds.
            _lineKey = "";
            // The prompt needs a pick key, an aim found within the last 0.3 seconds and the
            // feature allowed.
            if (pickTag.Length == 0 || _aim == null || Time.unscaledTime - _aimAt >= 0.3f || !Allowed)
            {
                return null;
            }
            // The prompt shows for the first few seconds a player or head is looked at.
            var key = LookKey(_aim, _aimWhat);
            float first;
            if (!FirstLook.TryGetValue(key, out first))
            {
                first = Time.unscaledTime;
                FirstLook[key] = first;
            }
            if (Time.unscaledTime - first >= LineSeconds)
            {
                return null;
            }
            return pickTag + Tr.T("Carry") + " " + LabelOf(_aim, _aimWhat);
        }

        private static string RiderLine(PlayerAvatar me, Seat seat)
        {
            // Chooses between "press these keys to get off", "Locked" and the jump hint, from the
            // keys OffKeys permits and whether this player's tumble is held by the override.
            var bearer = AvatarByView(seat.Bearer);

            var locked = false;
            try { locked = me.tumble != null && me.tumble.tumbleOverride; } catch { }
            bool byClimb, byPin;
            OffKeys(seat, out byClimb, out byPin);
            var keys = (byClimb ? KeyTag(Opt.Team.RideKey.Value) : "") + (byPin ? KeyTag(Opt.Team.CarryLockKey.Value) : "");
            string kept;
            // The listed keys are offered when the ride key applies, or when the lock key applies
            // and the rider is locked.
            if (keys.Length > 0 && (byClimb || (byPin && locked)))
            {
                kept = keys + Tr.T("get off");
            }
            else if (locked)
            {
                kept = Tr.T("Locked");
            }
            else
            {
                // An unlocked rider with no usable keys is pointed at Jump instead.
                kept = "[" + Tr.T("Jump") + "] " + Tr.T("get off");
            }

            var who = bearer != null ? World.Name(bearer) : "?";
            // Keyed by bearer and locked state, so changing bearer or becoming locked shows the
            // line again.
            return Briefly("c" + seat.Bearer + (locked ? "L" : ""), who + "   " + kept);
        }

        private static string CarrierLine(List<Seat> mine, string carryKey)
        {
            var names = new List<string>();
            var ids = new List<string>();
            foreach (var seat in mine)
            {
                var thing = ThingByView(seat.Thing);
                names.Add(thing != null ? LabelOf(thing, seat.What) : "?");
                ids.Add(seat.Thing.ToString());
            }
            // Up to two riders are named; three or more are shown as a count.
            var who = names.Count <= 2 ? string.Join(", ", names.ToArray()) : Tr.F("{0} players", names.Count);
            // The key lists every carried view, so each change of riders shows the line again for
            // LineSeconds.
            return Briefly("m" + string.Join(",", ids.ToArray()), who + "   " + carryKey + Tr.T("put down"));
        }

        /// <summary>What this look is about: keyed to the player where there is one, else to the object.</summary>
        private static string LookKey(PhysGrabObject thing, Load what)
        {
            try
            {
                PlayerAvatar player = null;
                if (what == Load.Body)
                {
                    var tumble = thing.GetComponent<PlayerTumble>();
                    if (tumble != null) player = tumble.playerAvatar;
                }
                else
                {
                    var head = thing.GetComponent<PlayerDeathHead>();
                    if (head != null) player = head.playerAvatar;
                }
                var id = player != null ? World.Id(player) : null;
                // Falls back to the object's instance id when no player id is available, and to
                // "kind/?" on failure.
                return ((int)what) + "/" + (string.IsNullOrEmpty(id) ? thing.GetInstanceID().ToString() : id);
            }
            catch
            {
                return ((int)what) + "/?";
            }
        }

        private static void Pill(string text, float bar)
        {
            Ink.Prepare();
            // Text size is a fiftieth of the screen height, rounded and kept between 14 and 34:
            // 1080 pixels give 22.
            var size = Mathf.Round(Mathf.Clamp(Screen.height / 50f, 14f, 34f));
            var words = Ink.Measure(text, size, true);
            var sidePad = size * 1.2f;
            var stack = size * 0.55f;
            var holding = bar >= 0f;
            var barHeight = holding ? Mathf.Max(6f, size * 0.38f) : 0f;
            var gap = holding ? size * 0.45f : 0f;
            var width = Mathf.Min(Screen.width * 0.9f, words.x + 2f * sidePad);
            var height = words.y + 2f * stack + barHeight + gap;
            // The pill is centred horizontally at 74% of the screen height and at most 90% of the
            // screen width.
            var pill = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.74f, width, height);
            var round = Mathf.Min(height * 0.5f, size * 1.4f);
            var outline = Palette.B;
            Draw.Fill(Draw.Grow(pill, 1f), Palette.Fade(outline, 0.55f), round + 1f);
            Draw.Fill(pill, new Color(0.11f, 0.11f, 0.125f, 0.82f), round);
            Ink.Put(new Rect(pill.x, pill.y + stack * 0.6f, pill.width, words.y + stack * 0.8f), text, size,
                new Color(0.97f, 0.97f, 1f, 1f), true, TextAnchor.MiddleCenter, false);
            if (!holding)
            {
                return;
            }
            var track = new Rect(pill.x + sidePad, pill.yMax - stack * 0.9f - barHeight, pill.width - 2f * sidePad, barHeight);
            Draw.Fill(track, new Color(1f, 1f, 1f, 0.18f), barHeight * 0.5f);
            // An empty bar shows only its track.
            if (bar <= 0f)
            {
                return;
            }
            // The fill is never narrower than the bar's height, so a barely started hold still
            // shows a rounded dot.
            Draw.Fill(new Rect(track.x, track.y, Mathf.Max(barHeight, track.width * Mathf.Clamp01(bar)), track.height),
                Palette.Fade(outline, 1f), barHeight * 0.5f);
        }

        // ------------------------------------------------------------------ small helpers

        private static void WarnOnce(string key, string text)
        {
            // HashSet.Add returns false for a key already seen, so each key warns once per
            // session.
            if (Warned.Add(key))
            {
                HostPlugin.Journal.LogWarning(text);
            }
        }

        private static bool InsideCart(Vector3 local)
        {
            // A box in the cart's local space: 1.5 m wide, 2.5 m long, from 0.7 m below the cart's
            // origin to 1.4 m above it.
            return Mathf.Abs(local.x) < 0.75f && Mathf.Abs(local.z) < 1.25f && local.y > -0.7f && local.y < 1.4f;
        }

        // ------------------------------------------------------------------ riding along on a cart's floor

        private static PhysGrabCart _floorCart;
        /// <summary>
        /// Cart list refreshed at most once a second; the first pass refreshes at once, since
        /// _floorListAt starts at −10.
        /// </summary>
        private static readonly List<PhysGrabCart> FloorCarts = new List<PhysGrabCart>();
        private static float _floorListAt = -10f;
        /// <summary>
        /// Where the player stood last step, in the cart's local space, with the cart's pose at
        /// that time.
        /// </summary>
        private static Vector3 _floorSpot;
        private static Vector3 _floorCartAt;
        private static Quaternion _floorCartTurn;
        private static bool _floorSaid;

        /// <summary>The local player standing in a moving cart is carried along by its floor.</summary>
        private static void FollowCartFloor()
        {
            // Moves the local player by how far the floor point under them moved with the cart
            // since the last step; any failure forgets the cart.
            try
            {
                var body = PlayerController.instance != null ? PlayerController.instance.rb : null;
                var me = World.Me;
                // Only a live, standing, non-kinematic local player in a ready level rides the
                // floor; otherwise the tracked cart is forgotten.
                if (body == null || me == null || body.isKinematic || !World.LevelReady || World.Dead(me) || me.isTumbling)
                {
                    _floorCart = null;
                    return;
                }
                if (Time.unscaledTime - _floorListAt > 1f)
                {
                    _floorListAt = Time.unscaledTime;
                    FloorCarts.Clear(); // one enumeration a second
                    FloorCarts.AddRange(Carts.All());
                }
                var at = body.position;
                PhysGrabCart cart = null;
                // The first listed cart whose box contains the player's body is used.
                foreach (var c in FloorCarts)
                {
                    if (c != null && InsideCart(c.transform.InverseTransformPoint(at)))
                    {
                        cart = c;
                        break;
                    }
                }
                if (cart == null)
                {
                    _floorCart = null;
                    return;
                }
                var track = cart.transform;
                // The first step inside a cart only records it; movement is applied from the
                // second step onwards.
                if (_floorCart == cart)
                {
                    // How far the spot the player stands on has moved with the cart since last step.
                    var push = track.position + track.rotation * _floorSpot - (_floorCartAt + _floorCartTurn * _floorSpot);
                    var sq = push.sqrMagnitude;
                    // Pushes under 2 mm (0.000004 is 0.002 squared) or of 1 m or more are skipped.
                    if (sq > 0.000004f && sq < 1f)
                    {
                        // Upward push is held to 6 cm per step and downward push is dropped, so
                        // the cart never pulls the player down.
                        push.y = Mathf.Clamp(push.y, 0f, 0.06f);
                        body.MovePosition(at + push);
                        at += push;

                        if (!_floorSaid)
                        {
                            _floorSaid = true;
                            Log("you ride along on a moving cart (carried by its floor, smoothed)");
                        }
                    }
                }
                // The pose and local spot are stored every step, after any push has been applied
                // to at.
                _floorCart = cart;
                _floorCartAt = track.position;
                _floorCartTurn = track.rotation;
                _floorSpot = Quaternion.Inverse(_floorCartTurn) * (at - _floorCartAt);
            }
            catch
            {
                _floorCart = null;
            }
        }

        // ------------------------------------------------------------------ records

        private sealed class Ride
        {
            /// <summary>
            /// The avatar whose back this ride is on.
            /// </summary>
            internal PlayerAvatar Bearer;
            internal PhysGrabObject Thing;
            /// <summary>
            /// Set for a body ride only; Skull is set for a head ride only.
            /// </summary>
            internal PlayerTumble Fallen;
            internal PlayerDeathHead Skull;
            internal Load What;
            /// <summary>
            /// A pinned rider is tipped back over when they stand up, instead of the ride ending.
            /// </summary>
            internal bool Pinned;
            /// <summary>
            /// True only for a body that climbed on by itself; it lets that rider get off the
            /// host's back through LetOff.
            /// </summary>
            internal bool Climbed;
            /// <summary>
            /// View numbers captured at lift time for publishing; 0 keeps the ride out of the
            /// announced line.
            /// </summary>
            internal int BearerView;
            internal int ThingView;
            /// <summary>
            /// Time.time at the lift, used for FirstMoments and the two-second distance grace.
            /// </summary>
            internal float Began;
            /// <summary>
            /// True only while this ride made a head kinematic; LayHeadDown hands it back to
            /// physics.
            /// </summary>
            internal bool HeldStill;
            /// <summary>
            /// True while this body has collision detection switched off by Steer; Arrived switches
            /// it back on.
            /// </summary>
            internal bool Ghosting;
            internal string Label;
            internal bool OnTheWay = true;
            /// <summary>
            /// The collider pairs currently ignored for this ride, rebuilt by every Shield call.
            /// </summary>
            internal readonly List<KeyValuePair<Collider, Collider>> Pairs = new List<KeyValuePair<Collider, Collider>>();
        }

        /// <summary>
        /// A batch of ignored pairs and the Time.time after which ReleasePairs switches them back
        /// on.
        /// </summary>
        private sealed class Undo
        {
            internal float Due;
            internal List<KeyValuePair<Collider, Collider>> Pairs;
        }

        /// <summary>
        /// A player to check after being stood up, with the spot behind the carrier and the facing
        /// to move them to.
        /// </summary>
        private sealed class Landing
        {
            internal PlayerAvatar Who;
            internal Vector3 Spot;
            internal Quaternion Facing;
            internal float Due;
        }

        /// <summary>
        /// The kinds of key hold; None means no hold is in progress.
        /// </summary>
        private enum Act
        {
            None = 0,
            Lift = 1,
            Drop = 2,
            Climb = 3,
            Leave = 4,
        }

        /// <summary>
        /// The two kinds of load; their numbers are sent as the third field of each announced
        /// entry, and ReadHost accepts only these two.
        /// </summary>
        private enum Load
        {
            Body = 1,
            Head = 2,
        }
    }
}
