/*
 * Lets the host drive the level's carts on errands and shows how far each one has left to go.
 * CartList gathers the active carts at most every half second. Through NumberCarts it numbers big
 * and pocket carts separately for each level, in order of where they stand, and FillGaps closes
 * the count again when a cart disappears. Each steered cart gets a Run in Trips, keyed by instance
 * id, and _picked is the Run that key presses and requests act on; DriveAll steps the runs on the
 * physics step. Host keys go straight to Command, while a guest's keys become requests sent to the
 * host. Each frame the host publishes the picked cart's line and notice through Wire, guests read
 * it back, and Gui paints one bar per line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using AllInOneHost.Game;
using AllInOneHost.Net;
using AllInOneHost.Ui;

namespace AllInOneHost.Pilot
{
    internal static class Ghost
    {
        // The cart the keys steer.
        private static Run _picked;
        /// <summary>
        /// Set only for the span of Press and cleared in its finally block. Command uses it in
        /// place of World.Me, both to find the nearest cart and as the player passed to the Run.
        /// </summary>
        internal static PlayerAvatar AskedBy;       // the host, a guest, or unknown

        /// <summary>
        /// Read from the option on every call, so toggling the setting takes effect at once.
        /// </summary>
        internal static bool On { get { return Opt.Pilot.Enabled.Value; } }

        internal static void Attach()
        {
            Features.Hooks.For("Ghost Pilot", () => Opt.Pilot.Enabled.Value);
            Features.Hub.Join("Ghost Pilot", Frame, Gui, Pressed);
            // Driving runs on the game's physics step, and so does the ballast.
            Features.Hub.EveryStep("Ghost Pilot", DriveAll);
            Features.Hub.EveryStep("Ballast", Ballast.Step);
        }

        internal static string Status { get { return PickedText(); } }

        /// <summary>
        /// A sample result is "heading for the truck (cart 2, $1,250)" when the picked run is going
        /// on a Truck errand; a picked run that is not going reads "idle (cart 2, empty)".
        /// </summary>
        private static string PickedText()
        {
            if (_picked == null || _picked.Cart == null) return "no cart picked";
            return (_picked.Going ? JobText(_picked.Job) : "idle") + " (cart "
                + _picked.Number + ", " + Contents(_picked.Cart) + ")";
        }

        // The cart being steered right now, shown to the players who run the mod.
        internal static PhysGrabCart PickedCart { get { return _picked == null ? null : _picked.Cart; } }

        internal static bool Active(Errand errand)
        {
            // With nothing picked this is false for every errand; otherwise the picked Run
            // decides.
            return _picked != null && _picked.Active(errand);
        }

        internal static string Label(PhysGrabCart cart)
        {
            if (cart == null) return "-";
            // Settle which cart carries which number before handing one out, so
            // the number printed on a button is the one the click selects.
            CartList();
            // A cart without a number yet, for example one skipped while it sat in an equip slot,
            // is labelled 1 by the Math.Max floor. This English text is for the log and replies;
            // ShownLabel gives the translated form.
            return (cart.isSmallCart ? "Pocket cart " : "Cart ")
                + Math.Max(1, NumberGiven(cart));
        }

        // The same name for the players watching the host's game, translated.
        internal static string ShownLabel(PhysGrabCart cart)
        {
            if (cart == null) return "-";
            // Formatted with the invariant culture so the digits do not depend on the player's
            // locale before the translated pattern is applied.
            string n = NumberOf(cart).ToString(CultureInfo.InvariantCulture);
            return cart.isSmallCart ? Ui.Tr.F("Pocket cart {0}", n) : Ui.Tr.F("Cart {0}", n);
        }

        // The number a wheel prints for a cart; 1 while it has none yet.
        internal static int NumberOf(PhysGrabCart cart)
        {
            return Math.Max(1, NumberGiven(cart));
        }

        // Asked from loot delivery: is this player on a cart being dragged right now?
        internal static bool Carrying(PlayerAvatar who)
        {
            // Any exception while checking counts as not carrying.
            try
            {
                if (who == null) return false;
                // This walks only the listed carts, so pocket carts hidden by the PocketCarts
                // option never count here.
                List<PhysGrabCart> carts = CartList();
                for (int i = 0; i < carts.Count; i++)
                {
                    PhysGrabCart c = carts[i];
                    if (c == null) continue;
                    float asked;
                    // Both tests must hold: the cart's Run is rolling, and the player's position
                    // falls inside the cart's bin box.
                    if (Driven(c, out asked) && InBin(c, who.transform.position)) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        // Is a point over the cart's loot bin, measured in the cart's own frame?
        internal static bool InBin(PhysGrabCart cart, UnityEngine.Vector3 point)
        {
            // The point is converted into the cart's local space, so the box below turns with the
            // cart and is also scaled with its transform.
            UnityEngine.Vector3 local = cart.transform.InverseTransformPoint(point);
            // The box is 1.9 wide on x, 3 long on z, and runs from 1 below to 2.5 above the cart
            // origin. A local point at (0.5, 1, -1.2) is inside; at (1.0, 1, 0) it is outside.
            return Math.Abs(local.x) < 0.95f && Math.Abs(local.z) < 1.5f
                && local.y > -1f && local.y < 2.5f;
        }

        // Is this cart being driven right now, and at what asked speed?
        internal static bool Driven(PhysGrabCart cart, out float asked)
        {
            asked = 0f;                 // out parameter: must be assigned on every path
            Run run;
            // A cart with no Run, or with a Run that is not rolling, counts as not driven, and
            // asked stays 0.
            if (cart == null || !Trips.TryGetValue(cart.GetInstanceID(), out run) || !run.Rolling) return false;
            asked = run.AskedSpeed;
            return true;
        }

        // A press handled on behalf of a player.
        internal static string Press(Errand errand, PlayerAvatar who)
        {
            // The finally block clears AskedBy even if PressNow throws, so a later host key press
            // never acts for a stale player.
            AskedBy = who;
            try { return PressNow(errand); }
            finally { AskedBy = null; }
        }

        internal static string PressNow(Errand errand)
        {
            // The checks run in a fixed order, so the reply names the first unmet need: the
            // feature, then the host role, then a loaded level.
            if (!On) return "Turn Ghost Pilot on first.";
            if (!World.Host) return "Only the host can drive carts.";
            if (!World.LevelReady) return "Start a level first.";
            // The state is read before Command runs because Command changes it. A press on the
            // errand that was already active is then reported as a stop.
            bool was = Active(errand);
            Command(errand);
            if (was) return "Cart stopped.";
            if (Active(errand)) return "Cart " + _picked.Number + ": " + JobText(errand);
            // When nothing started, the current notice is the most specific reason, such as "no
            // cart in reach" set by Command.
            if (!string.IsNullOrEmpty(_notice)) return _notice;
            return "Could not start.";
        }

        // The next cart along, whoever asks.
        internal static string NextFor(PlayerAvatar who)
        {
            // The asking player is not used; every asker moves the same shared pick.
            if (!On) return "Ghost Pilot is off.";
            if (!World.Host || !World.LevelReady) return "Start a level first.";
            return NextCart();
        }

        // Stop the picked cart.
        internal static void Halt(string why)
        {
            // Only the picked Run is finished; other driving carts carry on.
            if (_picked != null) _picked.Finish(why, 0);
        }

        // Stop every driving cart but the picked one.
        internal static void HaltOthers(string why)
        {
            // The loop walks a copy of the runs, so it does not depend on Trips staying unchanged
            // while runs finish.
            foreach (Run run in new List<Run>(Trips.Values))
                if (run != _picked && run.Going) run.Finish(why, 0);
        }

        // The carts besides the picked one that are driving.
        internal static string OthersDriving()
        {
            List<string> names = new List<string>();
            foreach (Run run in Trips.Values)
                if (run != _picked && run.Cart != null && run.Going) names.Add("cart " + run.Number);
            // Gives, for example, "cart 2, cart 3", or an empty string when no other cart is
            // going.
            return string.Join(", ", names.ToArray());
        }

        internal static string JobText(Errand errand)
        {
            if (errand == Errand.Call) return "rolling to you";
            if (errand == Errand.Pad) return "heading for the extraction";
            if (errand == Errand.Truck) return "heading for the truck";
            // Every errand besides Call, Pad and Truck, such as Enter, falls through to this text.
            return "opening the extraction and driving in";
        }

        internal static string Contents(PhysGrabCart cart)
        {
            if (cart == null) return "-";
            // The banked amount plus the current haul, with a negative haul clamped to 0. For
            // example 300 banked and a haul of -5 gives 300.
            float loot = Features.CartBank.BankedFor(cart) + UnityEngine.Mathf.Max(0, cart.haulCurrent);
            // Anything under 1 reads "empty"; otherwise N0 rounds and groups the amount, so 1250.4
            // becomes "$1,250".
            return loot < 1f ? "empty" : "$" + loot.ToString("N0", CultureInfo.InvariantCulture);
        }

        private static int NumberGiven(PhysGrabCart cart)
        {
            Numbered mine;
            // 0 means the cart is null or has not been given a number yet.
            return cart != null && Numbers.TryGetValue(cart.GetInstanceID(), out mine) ? mine.Number : 0;
        }

        // The modes of the shared cart line.
        internal const int LineNone = 0, LineDriving = 1, LineParked = 2, LineNoRoute = 3;

        // Give every cart the next free number, in the order they sit. A cart
        // already numbered keeps the number it has.
        private static void NumberCarts(List<PhysGrabCart> carts)
        {
            // One level at a time: a new level or a new level generator starts
            // the count again.
            int run = 0;
            // The count is levels completed plus one; if the call throws, run stays 0.
            try { run = SemiFunc.RunGetLevelsCompleted() + 1; }
            catch (Exception) { }
            LevelGenerator world = LevelGenerator.Instance;
            // A change in either the level count or the LevelGenerator instance wipes all numbers
            // and restarts both counters at 1.
            if (run != _numberedLevel || !ReferenceEquals(world, _numberedIn))
            {
                _numberedLevel = run;
                _numberedIn = world;
                Numbers.Clear();
                _nextBig = 1;
                _nextPocket = 1;
                _anySeen = false;
            }
            // Gaps are closed first, so carts added in this pass are numbered after the compacted
            // ones.
            FillGaps();
            // Pass 0 handles big carts and pass 1 pocket carts, each with its own counter, so a
            // level can have both a cart 1 and a pocket cart 1.
            for (int form = 0; form < 2; form++)
            {
                bool pocket = form == 1;
                List<KeyValuePair<PhysGrabCart, UnityEngine.Vector3>> fresh =
                    new List<KeyValuePair<PhysGrabCart, UnityEngine.Vector3>>();
                foreach (PhysGrabCart c in carts)
                {
                    if (c == null || c.isSmallCart != pocket) continue;
                    if (Numbers.ContainsKey(c.GetInstanceID())) continue;
                    // An equipped cart gets no number now; it is numbered on a later pass once it
                    // is no longer equipped.
                    if (InSlot(c)) continue;    // carried, not standing
                    fresh.Add(new KeyValuePair<PhysGrabCart, UnityEngine.Vector3>(c, Middle(c)));
                }
                // Only carts new to this pass are sorted, so carts that already have a number keep
                // it. For example, new big carts at x=-5, at (2, z=1) and at (2, z=3) become 1, 2
                // and 3.
                fresh.Sort(ByPlace);
                foreach (KeyValuePair<PhysGrabCart, UnityEngine.Vector3> pair in fresh)
                {
                    // Post-increment: the cart takes the current value and the counter moves on to
                    // the next free number.
                    int n = pocket ? _nextPocket++ : _nextBig++;
                    Numbers[pair.Key.GetInstanceID()] = new Numbered
                        { Cart = pair.Key, Pocket = pocket, Number = n };
                    HostPlugin.Journal.LogInfo("[pilot] " + (pocket ? "pocket cart " : "cart ")
                        + n + " at " + pair.Value.ToString("0.0")
                        + (_anySeen ? ", arrived later in the level" : ""));
                }
            }
            // After the first non-empty pass, carts numbered later are logged as late arrivals.
            if (carts.Count > 0) _anySeen = true;
        }

        // A hauled-out cart leaves a hole in the numbering: close it, so the
        // carts left standing count 1..N again and the next new cart follows them.
        private static void FillGaps()
        {
            // Destroyed Unity objects compare equal to null, so this collects entries whose cart
            // has left the scene.
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, Numbered> pair in Numbers)
                if (pair.Value.Cart == null) gone.Add(pair.Key);
            if (gone.Count == 0) return;
            for (int form = 0; form < 2; form++)
            {
                bool pocket = form == 1;
                List<string> holes = new List<string>();
                foreach (int g in gone)
                    if (Numbers.ContainsKey(g) && Numbers[g].Pocket == pocket) holes.Add(Numbers[g].Number.ToString());
                if (holes.Count == 0) continue;
                foreach (int g in gone)
                    if (Numbers.ContainsKey(g) && Numbers[g].Pocket == pocket) Numbers.Remove(g);
                List<Numbered> left = new List<Numbered>();
                foreach (Numbered n in Numbers.Values)
                    if (n.Pocket == pocket) left.Add(n);
                // Ordering by the old number before renumbering keeps the relative order. For
                // example, if big carts 1, 2, 3 and 4 lose cart 2, carts 1, 3 and 4 become 1, 2
                // and 3, and _nextBig becomes 4.
                left.Sort(delegate(Numbered a, Numbered b) { return a.Number.CompareTo(b.Number); });
                for (int i = 0; i < left.Count; i++) left[i].Number = i + 1;
                // Only the counter of a kind that lost a cart is reset; the other kind keeps its
                // counter.
                if (pocket) _nextPocket = left.Count + 1; else _nextBig = left.Count + 1;
                HostPlugin.Journal.LogInfo("[pilot] " + (pocket ? "pocket cart " : "cart ")
                    + string.Join(", ", holes.ToArray()) + " is gone; the others now count 1 to " + left.Count);
            }
            // Keep a trip's own number in step with the wheel above
            foreach (Run run in Trips.Values)
                if (run.Cart != null) run.Number = NumberOf(run.Cart);
            Renumbered();
        }

        // The next number for each kind of cart in this level.
        private static int _nextBig = 1;
        private static int _nextPocket = 1;
        /// <summary>
        /// Starting at -1, which no computed level value equals, so the first NumberCarts call
        /// always resets.
        /// </summary>
        private static int _numberedLevel = -1;
        private static LevelGenerator _numberedIn;
        private static bool _anySeen;

        /// <summary>
        /// Sorts by world x, then z; height is ignored. Ties fall back to the instance id so the
        /// order stays the same from pass to pass.
        /// </summary>
        private static int ByPlace(
            KeyValuePair<PhysGrabCart, UnityEngine.Vector3> a,
            KeyValuePair<PhysGrabCart, UnityEngine.Vector3> b)
        {
            int by = a.Value.x.CompareTo(b.Value.x); if (by != 0) return by;
            int bz = a.Value.z.CompareTo(b.Value.z); if (bz != 0) return bz;
            return a.Key.GetInstanceID().CompareTo(b.Key.GetInstanceID());
        }

        // The wheel is re-read whenever its cache is due, not every frame
        internal static void RefreshSoon()
        {
            // The cache is backdated by 0.4 s of its 0.5 s lifetime, so the list is rebuilt about
            // 0.1 s later rather than on the very next call.
            _listedAt = UnityEngine.Time.unscaledTime - 0.4f;
        }

        // The middle of a cart's looks: its renderers near the body, else its
        // colliders, else the body itself.
        private static UnityEngine.Vector3 Middle(PhysGrabCart cart)
        {
            // This is the fallback result if nothing better is found or anything throws.
            UnityEngine.Vector3 whole = cart.transform.position;
            try
            {
                // The cart's own physGrabObject field is used first, then a PhysGrabObject
                // component on the cart.
                PhysGrabObject body = cart.physGrabObject != null ? cart.physGrabObject
                    : cart.GetComponent<PhysGrabObject>();
                if (body != null) whole = body.transform.position;
                Numbered owned;
                // Carts without a number yet leave owned null, so their renderers are looked up
                // again on every call.
                Numbers.TryGetValue(cart.GetInstanceID(), out owned);
                // The renderers are found once per numbered cart and reused.
                UnityEngine.Renderer[] looks = owned != null && owned.Looks != null
                    ? owned.Looks : cart.GetComponentsInChildren<UnityEngine.Renderer>(false);
                // The cached array may include renderers that are later turned off; Around skips
                // disabled parts each time it runs.
                if (owned != null) owned.Looks = looks;
                UnityEngine.Vector3 middle;
                if (Around(whole, looks, out middle)) return middle;
                UnityEngine.Vector3 seat;
                // Colliders are not cached and are fetched on each fallback.
                if (Around(whole, cart.GetComponentsInChildren<UnityEngine.Collider>(false), out seat)) return seat;
            }
            catch (Exception) { }
            return whole;
        }

        private static bool Around(UnityEngine.Vector3 anchor, UnityEngine.Renderer[] parts, out UnityEngine.Vector3 middle)
        {
            List<UnityEngine.Bounds> boxes = new List<UnityEngine.Bounds>();
            foreach (UnityEngine.Renderer part in parts)
                if (part != null && part.enabled) boxes.Add(part.bounds);
            return Enclose(anchor, boxes, out middle);
        }

        private static bool Around(UnityEngine.Vector3 anchor, UnityEngine.Collider[] parts, out UnityEngine.Vector3 middle)
        {
            List<UnityEngine.Bounds> boxes = new List<UnityEngine.Bounds>();
            foreach (UnityEngine.Collider part in parts)
                if (part != null && part.enabled) boxes.Add(part.bounds);
            return Enclose(anchor, boxes, out middle);
        }

        // Only parts within 4 m of the anchor, measured flat, count.
        private static bool Enclose(UnityEngine.Vector3 anchor, List<UnityEngine.Bounds> boxes, out UnityEngine.Vector3 middle)
        {
            // middle starts at the anchor, so a false result still leaves a usable value.
            middle = anchor;
            bool found = false;
            UnityEngine.Bounds box = new UnityEngine.Bounds();
            foreach (UnityEngine.Bounds mine in boxes)
            {
                float ax = mine.center.x - anchor.x, az = mine.center.z - anchor.z;
                // The distance is squared and measured on x and z only, so 16 means 4 m flat. With
                // the anchor at the origin, a box centred at (3, y, 2) counts (13 < 16) but one at
                // (4, y, 1) does not (17).
                if (ax * ax + az * az > 16f) continue;
                // The first box in range seeds the union; each later one widens it.
                if (found) box.Encapsulate(mine); else { box = mine; found = true; }
            }
            if (found) middle = box.center;
            return found;
        }

        private static bool InSlot(PhysGrabCart cart)
        {
            try
            {
                // A cart counts as carried when its ItemEquippable reports it is equipped; no
                // component, or an exception, means not carried.
                ItemEquippable frame = cart.GetComponent<ItemEquippable>();
                return frame != null && frame.IsEquipped();
            }
            catch (Exception) { return false; }
        }

        // The carts worth naming. Cached for half a second: the deck asks for
        // them every frame.
        internal static List<PhysGrabCart> CartList()
        {
            try
            {
                float now = UnityEngine.Time.unscaledTime;
                // Within half a second of the last rebuild, the same list instance is returned, so
                // callers must not change it.
                if (now - _listedAt <= 0.5f) return _listed;
                _listedAt = now;
                List<PhysGrabCart> carts = new List<PhysGrabCart>();
                foreach (PhysGrabCart each in Carts.All())
                {
                    // Carts whose object is inactive in the hierarchy are left out and are not
                    // numbered.
                    if (each != null && each.gameObject.activeInHierarchy) carts.Add(each);
                }
                // Numbering sees pocket carts even when the option hides them, so their numbers
                // stay stable when the option is switched.
                NumberCarts(carts);
                bool pockets = Opt.Pilot.PocketCarts.Value;
                List<PhysGrabCart> shown = carts.FindAll(
                    delegate(PhysGrabCart c) { return pockets || !c.isSmallCart; });
                shown.Sort(ByButton);
                _listed = shown;
            }
            catch (Exception) { }
            return _listed;
        }

        // The wheel reads in the order its buttons stand
        private static int ByButton(PhysGrabCart a, PhysGrabCart b)
        {
            // Big carts sort ahead of pocket carts.
            int by = (a.isSmallCart ? 1 : 0).CompareTo(b.isSmallCart ? 1 : 0);
            if (by != 0) return by;
            int na = NumberGiven(a), nb = NumberGiven(b);
            by = (na > 0 ? na : int.MaxValue).CompareTo(nb > 0 ? nb : int.MaxValue);
            // Ties are broken by descending instance id, the reverse of ByPlace.
            return by != 0 ? by : b.GetInstanceID().CompareTo(a.GetInstanceID());
        }

        // Where the picked cart stands on the wheel, counted like the buttons
        internal static int PickedPlace()
        {
            if (_picked == null || _picked.Cart == null) return 0;
            // CartList() settles which cart carries which number first, so the
            // number the ring prints is the one that comes back when it is clicked.
            return CartList().IndexOf(_picked.Cart) + 1;
        }

        private static Run TripOf(PhysGrabCart cart)
        {
            int key = cart.GetInstanceID();
            Run run;
            // One Run per cart instance id, created on first use and reused afterwards, so picking
            // a driving cart again finds its existing trip.
            if (!Trips.TryGetValue(key, out run)) Trips[key] = run = new Run(cart);
            return run;
        }

        // Steer the cart at this position in the wheel.
        internal static string Pick(int place)
        {
            List<PhysGrabCart> carts = CartList();
            // Places are 1-based, matching PickedPlace and the button numbers.
            if (place < 1 || place > carts.Count) return "There is no cart " + place + ".";
            PhysGrabCart chosen = carts[place - 1];
            // Switching away from a going cart does not stop it; that is only written to the log.
            if (_picked != null && _picked.Cart != chosen && _picked.Going)
                HostPlugin.Journal.LogInfo("[pilot] cart " + _picked.Number
                    + " keeps driving on its own");
            _picked = TripOf(chosen);
            // The trip's number is refreshed from the wheel each time the cart is picked.
            _picked.Number = NumberOf(chosen);
            HostPlugin.Journal.LogInfo("[pilot] steering " + Label(chosen) + " (" + Contents(chosen) + ")");
            return Label(chosen) + ": " + Contents(chosen);
        }

        internal static string NextCart()
        {
            List<PhysGrabCart> carts = CartList();
            if (carts.Count == 0) { _picked = null; return "No cart in this level."; }
            // -1 when nothing is picked or the picked cart is not listed, which leads to place 1.
            int at = _picked != null && _picked.Cart != null ? carts.IndexOf(_picked.Cart) : -1;
            // Wraps around the list: with 3 carts and the pick at index 2, (3 % 3) + 1 gives place
            // 1; with nothing picked, (0 % 3) + 1 also gives 1.
            string where = Pick(((at + 1) % carts.Count) + 1);
            // The reply is also shown as a notice, but it is not logged as a failure.
            Notice(where, false, 0);
            return where;
        }

        // The cart nearest a point.
        private static PhysGrabCart NearestCart(UnityEngine.Vector3 from)
        {
            PhysGrabCart closest = null;
            float nearest = float.MaxValue;
            foreach (PhysGrabCart cart in CartList())
            {
                // Full 3D squared distance; null entries get MaxValue and can never win, so the
                // result is null only when the list has no non-null cart.
                float d2 = cart != null ? (cart.transform.position - from).sqrMagnitude : float.MaxValue;
                if (d2 < nearest) { nearest = d2; closest = cart; }
            }
            return closest;
        }

        private static void Command(Errand errand)
        {
            try
            {
                // A press made for a player acts for that player; a direct host key press acts for
                // the local player.
                PlayerAvatar who = AskedBy != null ? AskedBy : World.Me;
                if (_picked == null || _picked.Cart == null)
                {
                    // Only when nothing is picked, or the picked cart is gone, does the nearest
                    // cart to the asker become the pick. With no asker the search starts from the
                    // world origin.
                    PhysGrabCart near = NearestCart(who != null ? who.transform.position : UnityEngine.Vector3.zero);
                    if (near == null) { Notice("no cart in reach", true, 0); return; }
                    _picked = TripOf(near);
                }
                // The Run decides what the errand does, including any toggle of an errand that is
                // already running.
                _picked.Command(errand, who);
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pilot] command: " + e.Message); }
        }

        // Keep each trip's number in step with the wheel.
        private static void Renumbered()
        {
            foreach (Run run in Trips.Values)
                if (run.Cart != null) run.Number = NumberOf(run.Cart);
        }

        // Trips whose cart is gone are dropped; the other driving carts step
        // first and the picked one last.
        private static void DriveAll()
        {
            // Runs whose cart was destroyed are removed first, so nothing below steps a dead cart,
            // and a pick on a dead cart is cleared.
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, Run> pair in Trips)
                if (pair.Value.Cart == null) gone.Add(pair.Key);
            foreach (int k in gone) Trips.Remove(k);
            if (_picked != null && _picked.Cart == null) _picked = null;
            List<Run> list = new List<Run>(Trips.Values);
            // Other runs are stepped only while going. The picked run is stepped last and on every
            // physics step, whether going or not.
            foreach (Run run in list)
                if (run != _picked && run.Going) Step(run);
            if (_picked != null) Step(_picked);
        }

        private static void Step(Run run)
        {
            try { run.Drive(); }
            catch (Exception e)
            {
                // Faults counts every failure but logs only the first three per run: the counts 0,
                // 1 and 2 are logged and later failures are silent.
                if (run.Faults++ < 3)
                    HostPlugin.Journal.LogWarning("[pilot] cart " + run.Number + " step: " + e);
            }
        }

        // --- display ---

        private static void Frame()
        {
            // Pins.Settle runs every frame for host and guest alike, before the role-specific
            // work.
            Pins.Settle();
            if (World.Host) HostFrame(); else GuestFrame();
        }

        private static void HostFrame()
        {
            ShowNotice();
            bool live = On && World.LevelReady;
            // Outside a live level the bake gate is cleared, so the two-second wait starts again
            // once a level is live.
            if (!live) { _inLevelSince = -1f; _bakedAhead = false; }
            // A new level starts the bake gate again.
            int key = LevelKey();
            if (key != _levelKey)
            {
                _levelKey = key;
                _inLevelSince = -1f;
                _bakedAhead = false;
                _bakeTryAt = 0f;
            }
            // Atlas keeps ticking while any cart is still going, even after the feature or level
            // stops being live.
            if (live || AnyGoing()) Atlas.Tick();
            // Keeps the list cache and numbering current while a level is loaded, even with the
            // feature off.
            if (World.LevelReady) CartList();
            // Called before the live check, so an emptied line is still published when driving
            // stops.
            ShareLine();
            if (!live) return;
            BakeAhead();
        }

        private static int LevelKey()
        {
            try
            {
                LevelGenerator generator = LevelGenerator.Instance;
                RunManager runs = RunManager.instance;
                int made = generator != null ? generator.GetInstanceID() : 0;
                int level = runs != null && runs.levelCurrent != null ? runs.levelCurrent.GetInstanceID() : 0;
                int done = runs != null ? runs.levelsCompleted : 0;
                // Ids are mixed into one int only to detect a change; wrap-around in unchecked int
                // arithmetic does not matter for that. Any exception yields 0.
                return made * 31 + level * 7 + done;
            }
            catch (Exception) { return 0; }
        }

        // Start the cart maps two seconds into a level, before anyone presses.
        private static void BakeAhead()
        {
            if (_bakedAhead) return;
            float now = UnityEngine.Time.unscaledTime;
            // The first live frame only records the start time; work begins on later frames.
            if (_inLevelSince < 0f) { _inLevelSince = now; return; }
            // Nothing starts until more than 2 s after the level went live, and a failed try is
            // repeated no more than once a second.
            if (now - _inLevelSince <= 2f || now <= _bakeTryAt || !World.LevelReady) return;
            _bakeTryAt = now + 1f;
            Atlas.ForgetPassing();
            Run.LevelPartsOut();
            // Uses the picked cart's half width if one is picked, else the default.
            Atlas.Prepare(_picked != null ? _picked.HalfWidth : Run.DefaultHalfWidth);
            // If Atlas is neither busy nor ready, the gate stays open and another try follows a
            // second later.
            if (!Atlas.Busy && !Atlas.Ready) return;
            _bakedAhead = true;
            HostPlugin.Journal.LogInfo("[pilot] cart maps started "
                + (now - _inLevelSince).ToString("0.0") + " s into the level, ahead of the first key press");
        }

        private static bool AnyGoing()
        {
            foreach (Run run in Trips.Values)
                if (run.Going) return true;
            return false;
        }

        private static void Pressed(UnityEngine.KeyCode key)
        {
            // Keys are ignored while the deck is shown or chat is open, for host and guest alike.
            if (key == UnityEngine.KeyCode.None || Deck.Shown || World.ChatIsOpen()) return;
            if (!World.Host) { GuestPressed(key); return; }
            if (!On || !World.LevelReady) return;
            // These are separate ifs, not else-ifs, so a key bound to several actions triggers
            // each of them in order.
            if (key == Opt.Pilot.CallKey.Value) Command(Errand.Call);
            if (key == Opt.Pilot.ExtractionKey.Value) Command(Errand.Pad);
            if (key == Opt.Pilot.TruckKey.Value) Command(Errand.Truck);
            if (key == Opt.Pilot.EnterKey.Value) Command(Errand.Enter);
            if (key == Opt.Pilot.NextKey.Value) NextCart();
        }

        // A guest's keys ask the host to drive.
        private static void GuestPressed(UnityEngine.KeyCode key)
        {
            if (!Wire.InRoom || !World.LevelReady) return;
            Deed deed;
            if (key == Opt.Pilot.CallKey.Value) deed = Deed.PilotCall;
            else if (key == Opt.Pilot.ExtractionKey.Value) deed = Deed.PilotPad;
            else if (key == Opt.Pilot.TruckKey.Value) deed = Deed.PilotTruck;
            else if (key == Opt.Pilot.EnterKey.Value) deed = Deed.PilotEnter;
            else if (key == Opt.Pilot.NextKey.Value) deed = Deed.PilotNext;
            else return;
            // Without the right reported by Rights.IPilot, nothing is sent and nothing is logged.
            if (!Rights.IPilot) return;
            // A false return means the request did not go out; it is only logged.
            bool sent = Asks.Send(deed, "", -1);
            HostPlugin.Journal.LogInfo("[pilot] guest key " + key + ": "
                + (sent ? "request sent to the host" : "not sent, wait a moment"));
        }

        internal static void Notice(string text, bool failure, int cart)
        {
            // A null text becomes empty, which NoticeShowing treats as no notice.
            _notice = text ?? "";
            // Timed on scaled game time, unlike the unscaled clocks used for the caches.
            _noticeEnds = UnityEngine.Time.time + NoticeOnScreen;
            if (failure)
                HostPlugin.Journal.LogWarning("[pilot] cart " + (cart > 0 ? cart.ToString() : "-") + ": " + _notice);
        }

        private static bool NoticeShowing
        {
            // True while a non-empty notice is inside its 3 s window.
            get { return _notice.Length > 0 && UnityEngine.Time.time <= _noticeEnds; }
        }

        private static void BigMessage(string text)
        {
            SemiFunc.UIBigMessage(Tr.T("Ghost Pilot:") + " " + Tr.T(text), "{:O}", 20f,
                UnityEngine.Color.white, MessageFlash);
        }

        private static void ShowNotice()
        {
            if (!NoticeShowing) return;
            // If the message call throws, the notice is ended at once, so it does not throw again
            // on every frame.
            try { BigMessage(_notice); }
            catch (Exception) { _noticeEnds = 0f; }
        }

        private static void GuestFrame()
        {
            try
            {
                // Outside a room the remembered host line is cleared, so a later room starts
                // fresh.
                if (!Wire.InRoom) { _seenMode = LineNone; _seenRaw = ""; _seenMessageEnds = 0f; return; }
                // The host's line is read at most every quarter second.
                if (UnityEngine.Time.unscaledTime - _readAt > 0.25f)
                {
                    _readAt = UnityEngine.Time.unscaledTime;
                    // A missing value reads as empty, which ReadHostLine parses as no line.
                    ReadHostLine(Wire.Text(Wire.Boss, "aio:drive") ?? "");
                }
                // The host's notice is shown here on the guest's own timer set in ReadHostLine.
                if (_seenMessage.Length > 0 && UnityEngine.Time.time <= _seenMessageEnds)
                    BigMessage(_seenMessage);
            }
            catch (Exception) { _seenMessageEnds = 0f; }
        }

        /// <summary>
        /// Trips, keyed by cart instance id. Entries outlive a pick, so a cart keeps its trip when
        /// another cart is picked.
        /// </summary>
        private static readonly Dictionary<int, Run> Trips = new Dictionary<int, Run>();
        private static List<PhysGrabCart> _listed = new List<PhysGrabCart>();
        /// <summary>
        /// Set far in the past so the first CartList call always rebuilds.
        /// </summary>
        private static float _listedAt = -99f;

        // The number each cart carries in this level, by instance id.
        private sealed class Numbered
        {
            internal PhysGrabCart Cart;
            internal bool Pocket;
            internal int Number;
            // Found once and reused when the cart's middle is measured again.
            internal UnityEngine.Renderer[] Looks;
        }
        /// <summary>
        /// Numbers, keyed by cart instance id; cleared on each new level or generator.
        /// </summary>
        private static readonly Dictionary<int, Numbered> Numbers = new Dictionary<int, Numbered>();

        /// <summary>
        /// A negative value means the current live stretch of the level has not been seen yet.
        /// </summary>
        private static float _inLevelSince = -1f;
        /// <summary>
        /// The earliest unscaled time of the next bake attempt.
        /// </summary>
        private static float _bakeTryAt;
        private static bool _bakedAhead;
        private static int _levelKey;

        private static string _notice = string.Empty;
        private static float _noticeEnds;
        /// <summary>
        /// Also the length of time a guest shows the host's notice.
        /// </summary>
        private const float NoticeOnScreen = 3f;

        private static readonly UnityEngine.Color MessageFlash = new UnityEngine.Color(1f, 0.55f, 0f, 1f);

        // --- the bars on screen ---

        // One bar on the screen: a cart and how far it still has to go.
        private struct Row
        {
            internal string Label;
            internal float Left;
            internal float Whole;
            /// <summary>
            /// One of the Line constants; ToneOf and Share read it to choose colour and progress.
            /// </summary>
            internal int Mode;
        }

        /// <summary>
        /// Rebuilt from scratch on every repaint.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        private static float _shareCheck;
        private static float _sharedAt;
        /// <summary>
        /// The last line written through Wire; an empty value means nothing shared yet or the line
        /// was cleared.
        /// </summary>
        private static string _shared = "";

        private static void Gui()
        {
            // Only Repaint events draw, so the rows are not rebuilt for layout or input events.
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            try
            {
                Rows.Clear();
                if (World.Host) HostRows();
                else if (_seenMode != LineNone)
                    Rows.Add(new Row { Label = "", Left = _seenLeft, Whole = _seenWhole, Mode = _seenMode });
                if (Rows.Count > 0) PaintRows();
            }
            catch (Exception) { }
            finally { UnityEngine.GUI.color = UnityEngine.Color.white; }
        }

        private static void HostRows()
        {
            // The picked cart comes first and only when its Run shows a line; other carts get a
            // row only while going.
            if (_picked != null && _picked.LineShown) Rows.Add(RowOf(_picked));
            foreach (Run run in Trips.Values)
                if (run != _picked && run.Cart != null && run.Going) Rows.Add(RowOf(run));
        }

        private static Row RowOf(Run run)
        {
            return new Row { Label = ShownLabel(run.Cart), Left = run.LineLeft, Whole = run.LineWhole, Mode = run.LineMode };
        }

        private static void PaintRows()
        {
            Ink.Prepare();
            // Sizes scale with screen height against 1080. At 1920x1080 a row is 500 px wide and
            // starts at x = 710.
            float scale = UnityEngine.Screen.height / 1080f;
            float nameWidth = 110f * scale;
            float barWidth = 260f * scale;
            float rowHeight = 40f * scale;
            float textWidth = 130f * scale;
            float whole = nameWidth + barWidth + textWidth;
            float left = (UnityEngine.Screen.width - whole) * 0.5f;
            float size = UnityEngine.Mathf.Round(20f * scale);
            for (int i = 0; i < Rows.Count; i++)
            {
                Row row = Rows[i];
                // Rows stack downward from 8% of the screen height. At 1080p they sit at 86.4 px,
                // then 130.4 px, and so on.
                float top = UnityEngine.Screen.height * 0.08f + i * (rowHeight + 4f * scale);
                float mid = top + rowHeight * 0.5f;
                UnityEngine.Color tone = ToneOf(row.Mode);
                if (!string.IsNullOrEmpty(row.Label))
                    Shaded(new UnityEngine.Rect(left, top, nameWidth, rowHeight), row.Label, size,
                        new UnityEngine.Color(0.95f, 0.95f, 1f, 1f));
                float thick = 6f * scale;
                UnityEngine.Rect track = new UnityEngine.Rect(left + nameWidth, mid - thick * 0.5f, barWidth - 16f * scale, thick);
                float round = UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Round(thick * 0.5f));
                Draw.Fill(Draw.Grow(track, 2f * scale), new UnityEngine.Color(0f, 0f, 0f, 0.5f), round + 2f);
                Draw.Fill(track, new UnityEngine.Color(1f, 1f, 1f, 0.28f), round);
                float share = Share(row);
                // A fill narrower than the bar is thick is skipped; the knob alone marks the
                // progress.
                if (track.width * share >= thick)
                    Draw.Fill(new UnityEngine.Rect(track.x, track.y, track.width * share, track.height), tone, round);
                float dot = 14f * scale;
                // The knob is centred on the progress point along the track.
                UnityEngine.Rect knob = new UnityEngine.Rect(track.x + track.width * share - dot * 0.5f, mid - dot * 0.5f, dot, dot);
                Draw.Fill(Draw.Grow(knob, 1.5f * scale), new UnityEngine.Color(0f, 0f, 0f, 0.5f),
                    UnityEngine.Mathf.Round((dot + 3f * scale) * 0.5f));
                Draw.Fill(knob, tone, UnityEngine.Mathf.Round(dot * 0.5f));
                string text = row.Mode == LineParked ? Tr.T("Parked")
                    : row.Mode == LineNoRoute ? Tr.T("No route")
                    : Tr.F("{0} m", row.Left.ToString("0", CultureInfo.InvariantCulture));
                Shaded(new UnityEngine.Rect(left + nameWidth + barWidth, top, textWidth, rowHeight), text, size,
                    row.Mode == LineDriving ? new UnityEngine.Color(0.95f, 0.95f, 1f, 1f) : tone);
            }
        }

        private static UnityEngine.Color ToneOf(int mode)
        {
            if (mode == LineParked) return new UnityEngine.Color(0.3f, 0.85f, 0.4f, 1f);
            if (mode == LineNoRoute) return new UnityEngine.Color(0.95f, 0.3f, 0.3f, 1f);
            // Driving and any other mode get orange.
            return new UnityEngine.Color(1f, 0.6f, 0.15f, 1f);
        }

        // How much of the way is done, 0..1.
        private static float Share(Row row)
        {
            if (row.Mode == LineParked) return 1f;
            // A whole distance of 0.1 or less counts as no progress, which also avoids dividing by
            // zero.
            if (row.Mode == LineNoRoute || row.Whole <= 0.1f) return 0f;
            // For example, 30 m left of 120 m gives 1 - 0.25 = 0.75.
            return UnityEngine.Mathf.Clamp01(1f - row.Left / row.Whole);
        }

        private static void Shaded(UnityEngine.Rect r, string text, float size, UnityEngine.Color colour)
        {
            // The dark copy is drawn first, 1.5 px down and right, so it shows as a shadow behind
            // the text.
            Ink.Put(new UnityEngine.Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, size,
                new UnityEngine.Color(0f, 0f, 0f, 0.7f), true, UnityEngine.TextAnchor.MiddleLeft, false);
            Ink.Put(r, text, size, colour, true, UnityEngine.TextAnchor.MiddleLeft, false);
        }

        // The host shares the picked cart's line and its notice with the
        // players who run the mod: mode|metres left|whole metres|notice.
        private static void ShareLine()
        {
            // Runs at most every 0.2 s of unscaled time.
            if (UnityEngine.Time.unscaledTime < _shareCheck) return;
            _shareCheck = UnityEngine.Time.unscaledTime + 0.2f;
            try
            {
                if (!Wire.InRoom || !World.Online) return;
                bool shown = _picked != null && _picked.LineShown;
                string note = NoticeShowing ? _notice : "";
                string line = "";
                // With no line and no notice the text stays empty, which clears the shared value
                // below.
                if (shown || note.Length > 0)
                {
                    int mode = shown ? _picked.LineMode : LineNone;
                    int left = shown ? UnityEngine.Mathf.RoundToInt(_picked.LineLeft) : 0;
                    int whole = shown ? UnityEngine.Mathf.RoundToInt(_picked.LineWhole) : 0;
                    // For example, "1|42|120|Cart stopped." for a driving line with 42 m left of
                    // 120 m.
                    line = mode + "|" + left + "|" + whole + "|" + note;
                }
                // A changed line within 0.5 s of the last write is not dropped; it is sent on a
                // later check once the half second has passed.
                if (line == _shared || UnityEngine.Time.unscaledTime - _sharedAt < 0.5f) return;
                // An empty line is written as null to clear the value. If the write fails, _shared
                // is left as it was, so the same line is tried again on a later check.
                if (!Wire.Put("aio:drive", line.Length > 0 ? line : null)) return;
                // Logged only on the first switch from nothing shared to a line.
                if (_shared.Length == 0 && line.Length > 0)
                    HostPlugin.Journal.LogInfo("[pilot] the cart line is shared with the players who run the mod");
                _shared = line;
                _sharedAt = UnityEngine.Time.unscaledTime;
            }
            catch (Exception) { }
        }

        // The host's cart line as a guest last read it.
        private static string _seenRaw = "";
        private static int _seenMode;
        private static float _seenLeft;
        private static float _seenWhole;
        private static string _seenMessage = "";
        private static float _seenMessageEnds;
        private static float _readAt;

        private static void ReadHostLine(string raw)
        {
            // An unchanged text is not parsed again.
            if (raw == _seenRaw) return;
            if (_seenRaw.Length == 0 && raw.Length > 0)
                HostPlugin.Journal.LogInfo("[pilot] the host's cart line is shown here");
            _seenRaw = raw;
            // At most 4 parts are kept, so a notice that itself contains '|' stays whole in the
            // last part.
            string[] parts = raw.Split(new char[] { '|' }, 4);
            int mode;
            // Each field falls back on its own: a bad mode gives LineNone and bad numbers give 0,
            // so an empty text hides the bar.
            _seenMode = parts.Length > 0 && int.TryParse(parts[0], out mode) ? mode : LineNone;
            float left;
            _seenLeft = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float,
                CultureInfo.InvariantCulture, out left) ? left : 0f;
            float whole;
            _seenWhole = parts.Length > 2 && float.TryParse(parts[2], NumberStyles.Float,
                CultureInfo.InvariantCulture, out whole) ? whole : 0f;
            string message = parts.Length > 3 ? parts[3] : "";
            // Only a new, different message restarts the 3 s display; the same message read again
            // does not extend it.
            if (message.Length > 0 && message != _seenMessage)
                _seenMessageEnds = UnityEngine.Time.time + NoticeOnScreen;
            _seenMessage = message;
        }
    }
}
