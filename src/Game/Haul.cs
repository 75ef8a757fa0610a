/*
 * Runs bulk teleports of players and objects as coroutines handed to Moves.Run, moving PerStep
 * items and then waiting StepPause seconds so the work spreads across frames. All jobs share one
 * set of static fields: Begin resets Busy, Done, Total, Label, Status and _stop at the start of a
 * job, and other code can read them for progress. The public entry points start nothing while Busy
 * is set, so only one job runs at a time. Each job clears Busy in a finally block, so an early
 * yield break also releases it. Cancel or Esc sets _stop, which the loops check before each player
 * or batch; whatever has already moved stays where it is, and "Cancelled - " is put in front of
 * the final Status.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Game
{
    // Bulk moves, spread across frames so a big lobby does not hitch.
    internal static class Haul
    {
        internal enum Send { ToMe, ToTruck, ToExtraction }
        internal enum To { Me, Cart, Extraction, Scatter, Truck }
        /// <summary>
        /// KindsJob indexes this array with (int)dest, so its order has to match the order of To.
        /// </summary>
        internal static readonly string[] ToNames = { "Me", "Cart", "Extraction", "Scatter", "Truck" };

        /// <summary>
        /// Only Begin sets Busy, and only the jobs' finally blocks clear it. Done counts successful
        /// moves out of Total, and Total stays 0 until a job knows how many items it has.
        /// </summary>
        internal static bool Busy;
        internal static int Done, Total;
        internal static string Label = "", Status = "";
        /// <summary>
        /// Set only while a job is running, and cleared again by Begin, so a stale Esc cannot
        /// cancel the next job.
        /// </summary>
        private static bool _stop;

        // Stops a bulk move already under way; it keeps what it has done.
        internal static void Cancel() { if (Busy) _stop = true; }

        // Esc cancels a running bulk move.
        internal static void Pressed(KeyCode key) { if (key == KeyCode.Escape && Busy) _stop = true; }

        /// <summary>
        /// Kept at least 1: with a batch size of zero the inner loops would never advance and the
        /// while loops would spin forever, and PlayersJob's modulo would divide by zero.
        /// </summary>
        private static int PerStep { get { return Mathf.Max(1, Opt.Loot.BatchSize.Value); } }

        /// <summary>
        /// A fresh wait is built on each call, so a change to StepPause takes effect from the next
        /// batch on.
        /// </summary>
        private static WaitForSeconds Pause() { return new WaitForSeconds(Opt.Loot.StepPause.Value); }

        private static void Begin(string label)
        { Busy = true; _stop = false; Done = 0; Total = 0; Status = ""; Label = label; }

        private static string Stopped { get { return _stop ? "Cancelled - " : ""; } }

        // only: move just these players instead of everyone in the lobby.
        internal static void Players(Send where, ExtractionPoint ep = null, List<PlayerAvatar> only = null)
        { if (!Busy) Moves.Run(PlayersJob(where, ep, only)); }

        private static IEnumerator PlayersJob(Send where, ExtractionPoint ep, List<PlayerAvatar> only)
        {
            Begin(where == Send.ToTruck ? "Teleporting players to the truck"
                : where == Send.ToExtraction ? "Teleporting players to the extraction" : "Teleporting players to you");
            // Timed only for the log line at the end.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var me = World.Me;
                if (!me) { Status = "Your own player was not found."; yield break; }
                // Bringing players to the host works anywhere; the truck and extraction
                // destinations need a loaded level.
                if (where != Send.ToMe && !World.LevelReady) { Status = "Only works inside a level."; yield break; }

                List<Pose> seats = null;
                if (where == Send.ToTruck)
                {
                    seats = Places.TruckSeats();
                    if (seats.Count == 0) { Status = "No truck in this scene."; yield break; }
                }
                Pose point;
                // This only checks that an extraction point exists before anything moves. Each
                // player is placed later by Deeds.ToExtraction, with his queue index as the slot.
                if (where == Send.ToExtraction && !Places.Middle(ep, out point))
                { Status = "There is no extraction point."; yield break; }

                // The host goes last, and only when the destination is not the host himself.
                var queue = new List<PlayerAvatar>();
                // The host is the destination of ToMe, so he is queued only for the other
                // destinations, and then always at the end.
                bool wantMe = where != Send.ToMe;
                if (only != null)
                {
                    // When the host is among the ticked players he is not queued in list order; he
                    // is appended after everyone else.
                    bool meTicked = false;
                    foreach (var p in only)
                        if (p) { if (p == me || World.Mine(p)) meTicked = true; else queue.Add(p); }
                    if (wantMe && meTicked) queue.Add(me);
                    if (queue.Count == 0)
                    { Status = where == Send.ToMe ? "Tick at least one other player first." : "Tick at least one player first."; yield break; }
                }
                else
                {
                    foreach (var p in World.Everyone()) if (p != me && !World.Mine(p)) queue.Add(p);
                    if (wantMe) queue.Add(me);
                    if (queue.Count == 0) { Status = "No other players in the lobby."; yield break; }
                }

                Total = queue.Count;
                for (int i = 0; i < queue.Count && !_stop; i++)
                {
                    var p = queue[i];
                    if (!p) continue;

                        bool ok;
                        if (where == Send.ToTruck)
                        {
                            // Seats wrap by queue index: with 3 seats, players 0, 1 and 2 take
                            // seats 0, 1 and 2, and player 3 shares seat 0.
                            var seat = seats[i % seats.Count];   // every player his own seat, on top of each other otherwise
                            ok = Moves.Player(p, seat.At, seat.Facing, "to truck", exact: true);
                        }
                        else if (where == Send.ToExtraction) ok = Deeds.ToExtraction(p, ep, i);
                        else
                        {
                            // Players form a ring of radius 1.5 around the host, split evenly by
                            // queue size. With 4 queued they stand at 0, 90, 180 and 270 degrees.
                            // Skipped null entries still hold their angle.
                            Vector3 off = Quaternion.AngleAxis(360f / Mathf.Max(1, queue.Count) * i, Vector3.up) * new Vector3(0f, 0f, 1.5f);
                            ok = Moves.Player(p, me.transform.position + off, me.transform.rotation, "bring", exact: false);
                        }
                        if (ok) Done++;
                    // Pauses after every PerStep queue entries, counted by index, so skipped ones
                    // count too. With PerStep 3 the pauses come after entries 2, 5, 8 and so on.
                    if ((i + 1) % PerStep == 0) yield return Pause();
                }
                string ending = where == Send.ToTruck ? " to the truck." : where == Send.ToExtraction ? " to the extraction point." : " to you.";
                Status = Stopped + "Teleported " + Done + "/" + Total + " player(s)" + ending;
                // Whatever reason Moves.Why holds is shown only when some moves failed.
                if (Done < Total && Moves.Why.Length > 0) Status += " (" + Moves.Why + ")";
                HostPlugin.Journal.LogInfo("[haul] players " + Done + "/" + Total + " in " + clock.ElapsedMilliseconds + " ms");
            }
            finally { Busy = false; }
        }

        // Every valuable of the chosen sizes drops in front of the host.
        internal static void Pull()
        { if (!Busy) Moves.Run(ValuablesJob(World.Me, Opt.Loot.PullSize.Value, Opt.Loot.PullAmount.Value, mine: true)); }

        // Same movement, aimed at someone chosen in the list.
        internal static void PullTo(PlayerAvatar who, int size, int amount)
        { if (!Busy && who != null) Moves.Run(ValuablesJob(who, size, amount, mine: false)); }

        private static IEnumerator ValuablesJob(PlayerAvatar who, int size, int amount, bool mine)
        {
            Begin(mine ? "Teleporting valuables" : "Teleporting valuables to " + World.Name(who));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // The longest batch in milliseconds, kept for the log only.
            long slowest = 0;
            try
            {
                if (who == null) { Status = "No local player found."; yield break; }
                if (!World.LevelReady) { Status = "Only works inside a level."; yield break; }
                var objs = new List<PhysGrabObject>();

                // Everything of that size that nobody holds and that is not stored away.
                foreach (var o in Loot.Valuables(size, false))
                {
                    if (o == null || Moves.Held(o) || Moves.Stored(o)) continue;
                    objs.Add(o);
                }
                // One frame passes between gathering the objects and sorting and moving them.
                yield return null;

                // Nearest first; the amount limit keeps the closest ones.
                Vector3 from = who.transform.position;
                // Sorted by squared distance from the target's position at this moment, which
                // gives the same order as true distance.
                objs.Sort(delegate (PhysGrabObject a, PhysGrabObject b)
                { return (a.transform.position - from).sqrMagnitude.CompareTo((b.transform.position - from).sqrMagnitude); });
                // An amount of zero or less means no limit. With 30 found and amount 10, the 10
                // nearest remain.
                if (amount > 0 && objs.Count > amount) objs.RemoveRange(amount, objs.Count - amount);

                Total = objs.Count;
                if (Total == 0) { Status = "No valuables of that size were found."; yield break; }

                // The facing is taken once, so the layout direction stays fixed even if the target
                // turns. His position, however, is read again for each item.
                Vector3 ahead = Ahead(who);
                var lay = Layout.Before(who, 1.5f);                 // walk towards it, it lands just in front
                // Size 1 is packed tighter, at 0.6 instead of 1.
                float spacing = size == 1 ? 0.6f : 1f;
                var step = new System.Diagnostics.Stopwatch();
                int i = 0;
                while (i < objs.Count && !_stop)
                {
                    step.Reset();
                    step.Start();
                    // Both k and i advance for skipped objects as well, so a skip uses up a batch
                    // slot and the other items keep the index Layout.Spot would have given them.
                    for (int k = 0; k < PerStep && i < objs.Count; k++, i++)
                    {
                        var o = objs[i];
                        if (o == null || Moves.Held(o)) continue;
                        if (Moves.Thing(o, Layout.Spot(lay, o, who.transform.position, ahead, i, spacing))) Done++;
                    }
                    if (step.ElapsedMilliseconds > slowest) slowest = step.ElapsedMilliseconds;
                    yield return Pause();                     // let each teleport's velocity settle before the next batch
                }
                Status = Stopped + "Teleported " + Done + "/" + Total + " valuable(s) to "
                         + (mine ? "you." : World.Name(who) + ".");
                HostPlugin.Journal.LogInfo("[haul] valuables to " + World.Name(who) + " " + Done + "/" + Total
                                           + " in " + clock.ElapsedMilliseconds + " ms, slowest step "
                                           + slowest + " ms, " + PerStep + " per step");
            }
            finally { Busy = false; }
        }

        // Where the target is looking: the camera's flat direction for the local player, the body's
        // flat facing for anyone else.
        private static Vector3 Ahead(PlayerAvatar who)
        {
            // For the local player the camera direction decides, not his body.
            if (World.Mine(who)) return World.LookFlat();
            Vector3 f = who.transform.forward;
            f.y = 0f;
            // A forward vector that is nearly vertical has almost no flat part, so it falls back
            // to world forward.
            return f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
        }

        // Move every object matching the chosen categories. sized only matters for valuables.
        internal static void Kinds(IEnumerable<string> kinds, To dest, bool sized = true)
        {
            // The categories are copied now, so the coroutine does not read the caller's
            // enumerable later, after it may have changed.
            var chosen = kinds == null ? new List<string>() : new List<string>(kinds);
            if (!Busy) Moves.Run(KindsJob(chosen, dest, sized));
        }

        private static IEnumerator KindsJob(List<string> kinds, To dest, bool sized)
        {
            var names = new List<string>();
            foreach (string k in kinds) names.Add(Loot.KindName(k).ToLowerInvariant());
            string joined = string.Join(", ", names.ToArray());
            Begin("Teleporting " + joined + " to " + ToNames[(int)dest].ToLowerInvariant());
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var me = World.Me;
                if (me == null || !World.LevelReady) { Status = "Only works inside a level."; yield break; }
                // Checked after Begin, so the reason shows up in Status.
                if (kinds.Count == 0) { Status = "Pick at least one category first."; yield break; }

                // Defaults to the host's position. It is replaced for Extraction and Truck, and
                // those two use it as the centre of the spiral below.
                Vector3 centre = me.transform.position;
                PhysGrabCart cart = null;
                // The level's own points, for scattering.
                var points = new List<Vector3>();

                if (dest == To.Extraction)
                {
                    Pose eSpot;
                    if (!Places.Middle(null, out eSpot)) { Status = "There is no extraction point."; yield break; }
                    centre = eSpot.At;
                }
                if (dest == To.Truck)
                {
                    Pose tSpot;
                    if (!Places.Truck(out tSpot)) { Status = "No truck found."; yield break; }
                    centre = tSpot.At;
                }
                if (dest == To.Cart)
                {
                    // The cart nearest to the host at the start of the job.
                    cart = Carts.Nearest(me.transform.position);
                    if (!cart) { Status = "This level has no cart."; yield break; }
                }
                if (dest == To.Scatter)
                {
                    // Any failure while reading level points is swallowed, and the empty check
                    // that follows reports it.
                    try { foreach (var lp in SemiFunc.LevelPointsGetAll()) if (lp != null) points.Add(lp.transform.position); }
                    catch { }
                    if (points.Count == 0) { Status = "No level points found to scatter on."; yield break; }
                }

                // Every object of each chosen category, once, that nobody holds.
                var objs = new List<PhysGrabObject>();
                // An object that falls under two chosen categories is added only once.
                foreach (var kind in kinds)
                    foreach (var o in Loot.OfKind(kind, sized))
                        if (o != null && !Moves.Held(o) && !objs.Contains(o)) objs.Add(o);
                yield return null;

                // The cart is an object too: leave it out of anything sent to it.
                if (cart != null) objs.Remove(cart.GetComponent<PhysGrabObject>());
                // Leave out what has already arrived at a cart, truck or extraction zone.
                int before = objs.Count;
                if (dest == To.Cart || dest == To.Extraction || dest == To.Truck)
                {
                    // A zero-size box at the centre that is used only if ZoneOf succeeds. For Cart
                    // and Truck, haveZone stays false.
                    UnityEngine.Bounds zone = new UnityEngine.Bounds(centre, Vector3.zero);
                    bool haveZone = dest == To.Extraction && ZoneOf(out zone);
                    objs.RemoveAll(o => Arrived(o, dest, cart, centre, zone, haveZone));
                }
                // Counted for the messages, and also to offset the cart slots for new items.
                int already = before - objs.Count;
                // Nearest first, so what is at hand goes before anything across the level.
                Vector3 from = me.transform.position;
                objs.Sort(delegate (PhysGrabObject a, PhysGrabObject b)
                { return (a.transform.position - from).sqrMagnitude.CompareTo((b.transform.position - from).sqrMagnitude); });
                Total = objs.Count;
                if (Total == 0)
                {
                    Status = already > 0
                        ? "Everything is already there (" + already + ")."
                        : "Nothing found in: " + joined + ".";
                    yield break;
                }

                // Scatter drops each piece on a random level point. Seeded once per job.
                System.Random dice = new System.Random();
                Vector3 ahead = World.LookFlat();
                // A layout is built only for To.Me; every other case works out its spot without
                // one.
                Layout lay = dest == To.Me ? Layout.Before(me, 1.5f) : null;    // pour them out at your feet
                int index = 0;
                while (index < objs.Count && !_stop)
                {
                    for (int k = 0; k < PerStep && index < objs.Count; k++, index++)
                    {
                        var o = objs[index];
                        if (o == null || Moves.Held(o)) continue;
                        Vector3 where;
                        switch (dest)
                        {
                            // Slot numbers continue after the items already in the cart: with 4
                            // already there, the first new item goes to slot 4.
                            case To.Cart: where = CartPlace(cart, index + already); break;
                            // Each item gets a random level point, 0.6 above it; several items can
                            // land on the same point.
                            case To.Scatter: where = points[dice.Next(points.Count)] + Vector3.up * 0.6f; break;
                            case To.Me: where = Layout.Spot(lay, o, me.transform.position, ahead, index, 0.8f); break;
                            default:
                                // A golden-angle spiral: 137.5 degrees per item, a radius that
                                // cycles from 1.5 to 2.7, and a height that rises 0.5 every 12
                                // items. Item 13 goes to 347.5 degrees, radius 2.4, height 1.1.
                                Vector3 off = Quaternion.AngleAxis(137.5f * index, Vector3.up) * new Vector3(0f, 0f, 1.5f + (index % 5) * 0.3f);
                                where = centre + off + Vector3.up * (0.6f + (index / 12) * 0.5f);
                                break;
                        }
                        if (Moves.Thing(o, where)) Done++;
                    }
                    // The pause also follows the last batch, before the final status is written.
                    yield return Pause();
                }
                Status = Stopped + "Teleported " + Done + "/" + Total + " item(s) (" + joined + ")."
                         + (already > 0 ? " " + already + " already there." : "");
                HostPlugin.Journal.LogInfo("[haul] " + joined + " to " + ToNames[(int)dest] + " " + Done + "/" + Total
                                            + " in " + clock.ElapsedMilliseconds + " ms");
            }
            finally { Busy = false; }
        }

        // The extraction point's zone as a box: the current point, or else the first one listed.
        private static bool ZoneOf(out UnityEngine.Bounds zone)
        {
            // Set first so the out parameter has a value on every return path, the catch included.
            zone = default(UnityEngine.Bounds);
            try
            {
                // The current extraction point is preferred; if there is none, the first one
                // listed is used.
                var ep = Places.Current;
                if (!ep)
                {
                    var eps = Places.Extractions();
                    if (eps.Count > 0) ep = eps[0];
                }
                var col = ep != null && ep.extractionArea != null
                    ? ep.extractionArea.GetComponentInChildren<Collider>(true) : null;
                if (!col) return false;
                zone = col.bounds;
                // The box grows by 0.6 in total size, 0.3 on each face, so things resting on the
                // floor seam still count as inside.
                zone.Expand(0.6f);   // the seam between zone and floor is no wall
                return true;
            }
            catch (System.Exception) { return false; }
        }

        // True once an object has made it to wherever it had to go, so a job that
        // repeats itself does not keep picking up where it finished.
        private static bool Arrived(PhysGrabObject o, To dest, PhysGrabCart cart, Vector3 centre,
                                    UnityEngine.Bounds zone, bool haveZone)
        {
            try
            {
                if (!o) return false;
                Vector3 at = o.transform.position;
                // Horizontal distance only; height is checked separately for each case.
                float dx = Vector2.Distance(new Vector2(at.x, at.z), new Vector2(centre.x, centre.z));
                switch (dest)
                {
                    case To.Cart:
                        if (!cart) return false;
                        if (cart.itemsInCart != null && cart.itemsInCart.Contains(o)) return true;
                        // Inside the cart's volume counts too.
                        Vector3 local = cart.transform.InverseTransformPoint(at);
                        // The box is taken in the cart's own frame, so it turns with the cart:
                        // half-widths 0.8 sideways and 1.3 lengthwise, from 0.5 below to 1.6 above
                        // its origin.
                        return Mathf.Abs(local.x) < 0.8f && Mathf.Abs(local.z) < 1.3f && local.y > -0.5f && local.y < 1.6f;
                    case To.Extraction:
                        // Inside the zone when there is one, otherwise near the point.
                        return haveZone ? zone.Contains(at)
                            : dx < 3f && Mathf.Abs(at.y - centre.y) < 3f;
                    case To.Truck:
                        // Within 3 across and 2.5 up or down of the truck spot.
                        return dx < 3f && Mathf.Abs(at.y - centre.y) < 2.5f;
                }
            }
            catch { }
            // Reached for To.Me, for Scatter, and after any exception, so those cases never count
            // as already arrived.
            return false;
        }

        // Three wide and three deep above the cart's shelf, then a layer higher every nine items.
        private static Vector3 CartPlace(PhysGrabCart cart, int index)
        {
            // The shelf is the inCart transform when it exists, otherwise 0.8 above the cart's
            // origin.
            var shelf = cart.inCart != null ? cart.inCart.position : cart.transform.position + Vector3.up * 0.8f;
            float side = (index % 3 - 1) * 0.25f;
            float depth = (index / 3 % 3 - 1) * 0.3f;
            // Slot 0 sits at side -0.25, depth -0.3 and height 0.25. Slot 13 sits in the middle of
            // the second layer, at side 0, depth 0 and height 0.55.
            float lift = 0.25f + (index / 9) * 0.3f;
            return shelf + cart.transform.right * side + cart.transform.forward * depth + Vector3.up * lift;
        }
    }
}
