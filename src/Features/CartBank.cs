using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Features
{
    // A haul cart normally holds only what fits in it. With storage on, the host lets a cart
    // swallow valuables: the first valuable that has rested in the cart long enough becomes the
    // cart's chest, is hidden and pinned to the cart, and every later valuable's price is added
    // to that chest while the valuable itself is wiped. The chest's price is announced to every
    // player, so the value screens and selling agree.
    //
    // Cosmetic boxes that lie in a cart are parked out of sight instead (see Stash), handed back
    // into the cart while it stands in an extraction, and released when the round ends.
    internal static class CartBank
    {
        // How often the supervisor looks at the carts, in seconds.
        private const float Gap = 0.1f;

        // The money all carts are holding right now.
        internal static int Banked;

        // The moment the next look is due.
        private static float _due;

        /// <summary>
        /// Set by the first error in a pass. Later errors are swallowed without a log line, but
        /// Frame keeps running each pass.
        /// </summary>
        private static bool _faulted;

        // On loading the plugin. The value screen of a cart shows the money its chest holds.
        internal static void Attach()
        {
            // The feature counts as on while either loot storage or box storage is on.
            Hooks.For("Infinite Cart Storage", () => Opt.Carts.Storage.Value
                || Opt.Carts.StoreCosmetics.Value);
            Hooks.On(typeof(ValueScreen), "UpdateValue", typeof(CartBank), "ScreenShows");
            Hub.Join("Infinite cart storage", Frame);
        }

        // The pass: sweep stray map markers of parked boxes, then look at the carts. The first
        // error is logged once and the storage stops reporting after that.
        private static void Frame()
        {
            try
            {
                Stash.SweepMap();
                Step();
            }
            catch (Exception e)
            {
                if (_faulted)
                    return;
                _faulted = true;
                HostPlugin.Journal.LogWarning("[cart] storage stopped on an error: " + e.Message);
            }
        }

        // Whether any cart holds a parked cosmetic box right now.
        internal static bool AnyParked
        {
            // Null rows are skipped, and an empty row counts as nothing parked.
            get { return Shelf.Values.Any(row => row != null && row.Count > 0); }
        }

        // The money a cart's chest holds, or zero when the cart has none.
        internal static float BankedFor(PhysGrabCart which)
        {
            if (which == null)
                return 0f;
            Account account;
            // Accounts are keyed by the cart's instance id, so a cart without an entry reads as
            // zero.
            return !Accounts.TryGetValue(which.GetInstanceID(), out account) ? 0f : account.Sum;
        }

        // Whether a thing must never be stored: a player or part of one, a player's death head,
        // an enemy, a cart, or an item.
        internal static bool NeverBank(PhysGrabObject thing)
        {
            if (thing == null)
                return true;
            try
            {
                var g = thing.gameObject;
                bool player = g.GetComponent<PlayerTumble>() != null
                    || g.GetComponentInParent<PlayerAvatar>() != null;
                bool corpse = g.GetComponent<PlayerDeathHead>() != null;
                bool enemy = g.GetComponentInParent<EnemyRigidbody>() != null
                    || g.GetComponentInParent<EnemyParent>() != null;
                bool cart = g.GetComponent<PhysGrabCart>() != null;
                // Anything carrying ItemAttributes is excluded, whatever else it is.
                bool isItem = g.GetComponent<ItemAttributes>() != null;
                return player || corpse || enemy || cart || isItem;
            }
            catch
            {
                // A thing whose check throws counts as storable.
                return false;
            }
        }

        // --- The money --------------------------------------------------------------------------

        // The chest is no longer in the cart's own list, so the value the cart's screen shows
        // gets the chest's money added back.
        private static void ScreenShows(ValueScreen __instance, ref int newValue)
        {
            try
            {
                // Only the host adds money, and only while loot storage is on. With storage off,
                // the screen shows the game's own value even if a chest still exists.
                if (__instance == null || !Opt.Carts.Storage.Value || !AllInOneHost.Game.World.Host)
                    return;
                var cart = __instance.GetComponentInParent<PhysGrabCart>();
                float due = BankedFor(cart);
                // Sums under one dollar add nothing. Otherwise the sum is rounded, so 1234.6 adds
                // 1235.
                if (due >= 1f)
                    newValue += Mathf.RoundToInt(due);
            }
            catch
            {
                // the screen shows the game's own value until the next redraw
            }
        }

        // Has the cart's value screen draw its haul again, so the stored money shows at once.
        private static void Redraw(PhysGrabCart cart)
        {
            try
            {
                // UpdateValue runs the patched path again, so ScreenShows adds the chest's money
                // on top of the haul.
                if (cart.valueScreen != null)
                    cart.valueScreen.UpdateValue(cart.haulCurrent);
            }
            catch
            {
                // the screen catches up on its next own update
            }
        }

        // Level left or no longer host: every parked box is released and the books are cleared.
        private static void Forget()
        {
            // The keys are copied first because ReturnAll removes its row from Shelf during the
            // loop.
            foreach (int key in new List<int>(Shelf.Keys))
                ReturnAll(key);
            // Clears rows whose removal was skipped when ReturnAll met no row.
            Shelf.Clear();
            Accounts.Clear();
            FirstTouch.Clear();
            Visible.Clear();
            Banked = 0;
        }

        // One pass: keep each cart's chest pinned, move its parked boxes, take anything loose in
        // the cart that may be stored, and sum what all carts hold.
        private static void Step()
        {
            // Out of a level or not host, the books are dropped once. The count check keeps Forget
            // from running every frame on empty books.
            if (!AllInOneHost.Game.World.LevelReady || !AllInOneHost.Game.World.Host)
            {
                if (Accounts.Count > 0 || Shelf.Count > 0 || FirstTouch.Count > 0 || Banked != 0)
                    Forget();
                return;
            }
            bool takeLoot = Opt.Carts.Storage.Value;
            bool takeBoxes = Opt.Carts.StoreCosmetics.Value;
            // With both options off and nothing held, only the timers are dropped. Existing chests
            // and parked boxes keep being tended after an option is turned off.
            if (!takeLoot && !takeBoxes && Accounts.Count == 0 && Shelf.Count == 0)
            {
                FirstTouch.Clear();
                return;
            }
            // Unscaled time, so the 0.1 second rhythm holds even when the game's time scale is
            // changed.
            if (Time.unscaledTime < _due)
                return;
            _due = Time.unscaledTime + Gap;

            // A negative delay is treated as zero.
            float wait = Mathf.Max(0f, Opt.Carts.StoreDelay.Value);
            // things lying loose in a cart this pass, for the first-touch timer
            var touching = new HashSet<int>();
            // which carts still stand, so vanished ones are dropped from the visible set
            var here = new HashSet<int>();

            foreach (var cart in AllInOneHost.Game.Carts.All())
            {
                if (!cart)
                    continue;
                int cid = cart.GetInstanceID();
                here.Add(cid);
                bool redraw = KeepChest(cart, cid);
                bool atPad = InExtraction(cart);
                MoveParked(cart, cid, atPad);
                if (cart.itemsInCart != null)
                {
                    // Iterates a copy, because Take removes the new chest from itemsInCart.
                    foreach (var thing in new List<PhysGrabObject>(cart.itemsInCart))
                    {
                        if (Take(cart, cid, thing, atPad, takeLoot, takeBoxes, wait, touching))
                            redraw = true;
                    }
                }
                // a cart seen for the first time that already holds money gets its screen redrawn
                if (Visible.Add(cid) && Opt.Carts.PocketKeeps.Value && BankedFor(cart) > 0f)
                    redraw = true;
                if (redraw)
                    Redraw(cart);
            }

            // carts that are gone are forgotten
            Visible.RemoveWhere(id => !here.Contains(id));

            // A thing that left the cart restarts its wait.
            var letGo = new List<int>();
            // Stale keys are gathered first, since a dictionary cannot change while it is
            // enumerated.
            foreach (int seen in FirstTouch.Keys)
                if (!touching.Contains(seen))
                    letGo.Add(seen);
            foreach (int id in letGo)
                FirstTouch.Remove(id);

            float sum = 0f;
            foreach (Account account in Accounts.Values)
                sum += account.Sum;
            // Rounded once over all carts: 1500.4 + 250.3 = 1750.7 gives 1751.
            Banked = Mathf.RoundToInt(sum);
        }

        // Keeps a cart's chest pinned to the cart and its sum up to date. Returns whether the
        // chest is gone, so the cart's screen is drawn again.
        private static bool KeepChest(PhysGrabCart cart, int cid)
        {
            Account account;
            if (!Accounts.TryGetValue(cid, out account))
                return false;
            // A destroyed chest compares equal to null under Unity's check. Its account goes, and
            // the screen is redrawn without the money.
            if (account.Chest == null)
            {
                Accounts.Remove(cid);
                if (account.Sum >= 1f)
                    HostPlugin.Journal.LogInfo("[cart] a cart's chest of $" + account.Sum.ToString("0") + " is gone (extracted or destroyed)");
                return true;
            }
            Pin(cart, account.Chest);
            // The sum follows the chest's current price, so any change the game makes to it shows.
            account.Sum = account.Chest.dollarValueCurrent;
            return false;
        }

        // Whether the cart stands in an extraction point, read from its room volume check.
        private static bool InExtraction(PhysGrabCart cart)
        {
            try
            {
                var room = cart.GetComponent<RoomVolumeCheck>();
                if (room == null)
                    room = cart.GetComponentInChildren<RoomVolumeCheck>();
                return room != null && room.inExtractionPoint;
            }
            catch
            {
                return false;
            }
        }

        // Whether a thing is a cosmetic box: it carries a cosmetic world object, or it is no
        // valuable and is marked as not valuable.
        private static bool IsCosmetic(PhysGrabObject thing, ValuableObject worth)
        {
            // Inactive children count too.
            if (thing.GetComponentInChildren<CosmeticWorldObject>(true) != null)
                return true;
            if (thing.GetComponentInParent<CosmeticWorldObject>() != null)
                return true;
            return worth == null && thing.GetComponent<NotValuableObject>() != null;
        }

        // Takes one thing into a cart if the rules allow: never a held thing or one that must
        // never be stored, a cosmetic box only when boxes may be kept and the cart is not in an
        // extraction, a valuable only when loot may be kept.
        // Returns whether the cart's money changed, so the screen is drawn again.
        private static bool Take(PhysGrabCart cart, int cid, PhysGrabObject thing,
            bool atPad, bool takeLoot, bool takeBoxes, float wait, HashSet<int> touching)
        {
            // Held things are never taken, so a player carrying something over a cart keeps it.
            if (thing == null || Game.Moves.Held(thing) || NeverBank(thing))
                return false;
            Account account;
            Accounts.TryGetValue(cid, out account);
            // Compared by game object, so the chest is skipped even though it is pinned inside the
            // cart.
            if (account != null && account.Chest != null
                && thing.gameObject == account.Chest.gameObject)
                return false; // the cart's own chest is never taken again
            var worth = thing.GetComponent<ValuableObject>();
            bool isBox = IsCosmetic(thing, worth);
            if (!isBox && worth == null)
                return false;
            // Reported.Add is true once per box, so each box is logged once for the session.
            if (isBox && Reported.Add(thing.GetInstanceID()))
                HostPlugin.Journal.LogInfo("[cart] cosmetic box '" + thing.name + "' lies in a cart; boxes are " + (takeBoxes ? "stored" : "not stored"));
            // Boxes in an extraction are left alone so the game can take them there.
            if (isBox && (!takeBoxes || atPad))
                return false;
            if (!isBox && !takeLoot)
                return false;

            // A thing must lie in the cart for the set delay before it is taken. The timer
            // restarts whenever the thing leaves the cart.
            int key = thing.GetInstanceID();
            // Marked before the wait check; otherwise the timer of every waiting thing would be
            // dropped at the end of the pass.
            touching.Add(key);
            float firstSeen;
            if (!FirstTouch.TryGetValue(key, out firstSeen))
            {
                // Scaled game time. With a delay of 2 and a first sighting at 10.0, the thing is
                // taken on the first pass at 12.0 or later.
                firstSeen = Time.time;
                FirstTouch[key] = firstSeen;
            }
            if (Time.time - firstSeen < wait)
                return false;
            // Cleared even when the thing is then refused, so an unpriced valuable waits the full
            // delay again.
            FirstTouch.Remove(key);

            if (isBox)
            {
                // Returns false because a box carries no money.
                Park(cid, thing.gameObject); // a box carries no money, nothing is counted
                return false;
            }

            float amount = worth.dollarValueCurrent;
            if (amount <= 0f)
                return false; // a valuable not priced yet is looked at again on a later pass
            // No live chest: this valuable becomes the chest and keeps its own price as the
            // starting sum.
            if (account == null || account.Chest == null)
            {
                account = new Account { Chest = worth, Sum = amount };
                Accounts[cid] = account;
                cart.itemsInCart.Remove(thing); // the chest's money is added to the screen by ScreenShows
                Pin(cart, worth);
                Price(worth, amount);
                HostPlugin.Journal.LogInfo("[cart] '" + thing.name + "' is now this cart's chest, holding $" + amount.ToString("0"));
                return true;
            }
            // Adds to the chest's current price. A chest at 800 taking a 150 valuable becomes 950.
            float total = account.Chest.dollarValueCurrent + amount;
            Price(account.Chest, total);
            account.Sum = total;
            // Wiped only after the chest is repriced, so the worth is never lost in between.
            Maker.Wipe(thing.gameObject); // its worth now lives in the chest
            HostPlugin.Journal.LogInfo("[cart] stored $" + amount.ToString("0") + ", the cart now holds $" + total.ToString("0"));
            return true;
        }

        // Sets a chest's price, and in multiplayer on the master client announces it to the other
        // players with the game's own RPC.
        private static void Price(ValuableObject chest, float dollars)
        {
            if (chest == null)
                return;
            // Original and current are set to the same number, so the chest stands at its full
            // price.
            chest.dollarValueOriginal = dollars;
            chest.dollarValueCurrent = dollars;
            chest.dollarValueSet = true;
            try
            {
                var view = chest.photonView != null ? chest.photonView : chest.GetComponent<PhotonView>();
                // Only the master client announces. The others get the price, and the host has
                // already set it locally.
                if (view != null && SemiFunc.IsMultiplayer() && PhotonNetwork.IsMasterClient)
                    view.RPC("DollarValueSetRPC", RpcTarget.Others, dollars);
            }
            catch
            {
                // the other players keep the old price until the next change
            }
        }

        // The chest the cart keeps: moved to the cart's bed, hidden, without collision, frozen
        // and asleep, and kept from breaking on impact.
        private static void Pin(PhysGrabCart cart, ValuableObject chest)
        {
            try
            {
                var go = chest.gameObject;
                var at = cart.inCart != null ? cart.inCart.position : cart.transform.position;
                // Within the payout range of the active extraction the chest is put there instead,
                // so all of it comes out at the extraction.
                var pad = AllInOneHost.Game.Places.Current;
                if (pad != null && Vector3.Distance(pad.transform.position, cart.transform.position) <= Opt.Carts.PayoutRange.Value)
                    at = pad.transform.position;
                // Moved only when more than 0.01 units off, so a chest already in place is not
                // rewritten every pass.
                if ((go.transform.position - at).sqrMagnitude > 0.0001f)
                    go.transform.position = at;
                foreach (var view in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (view != null)
                        view.enabled = false;
                }
                foreach (var solid in go.GetComponentsInChildren<Collider>(true))
                {
                    if (solid != null)
                        solid.enabled = false;
                }
                foreach (var body in go.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (!body)
                        continue;
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.useGravity = false;
                    // Kinematic so physics no longer moves it; gravity is off as well.
                    body.isKinematic = true;
                    body.interpolation = RigidbodyInterpolation.None;
                    body.Sleep();
                }
                // keeps the chest indestructible, so no impact costs it value
                var impact = chest.impactDetector != null ? chest.impactDetector
                    : go.GetComponent<PhysGrabObjectImpactDetector>();
                if (impact != null)
                    impact.indestructibleSpawnTimer = 1f;
            }
            catch
            {
                // a chest whose pinning failed is pinned again on the next pass
            }
        }

        // --- Cosmetic boxes ---------------------------------------------------------------------

        // Parks a cosmetic box on the cart's shelf: it is moved out of sight for every player
        // and its map marker is dropped.
        private static void Park(int key, GameObject go)
        {
            try
            {
                if (!go)
                    return;
                var carried = go.GetComponent<PhysGrabObject>();
                // Checked again here, so a thing that must never be stored is not parked by any
                // caller.
                if (carried != null && NeverBank(carried))
                    return;
                List<GameObject> row;
                if (!Shelf.TryGetValue(key, out row))
                {
                    row = new List<GameObject>();
                    Shelf[key] = row;
                }
                // A box already on the row is not parked twice.
                if (row.Contains(go))
                    return;
                row.Add(go);
                Stash.Put(go);
                HostPlugin.Journal.LogInfo("[cart] a cosmetic box is stored in a cart (parked out of sight for every player)");
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[cart] parking a box: " + e.Message);
            }
        }

        // Where the k-th stored box sits over the cart's bed: rows of three across the cart,
        // each row a little higher than the last.
        private static Vector3 Spot(Transform centre, int k)
        {
            // k % 3 - 1 gives -1, 0 or 1, so the columns sit 0.25 left, centred and 0.25 right.
            float column = 0.25f * (k % 3 - 1);
            // Integer division stacks rows: boxes 0 to 2 sit 0.3 up, and boxes 3 to 5 sit 0.65 up.
            float height = 0.3f + 0.35f * (k / 3);
            return centre.position + centre.right * column + Vector3.up * height;
        }

        // Keeps a cart's parked boxes where they belong: docked over the cart's bed while the cart
        // stands in an extraction, so the game can take them, and back in the yard otherwise.
        private static void MoveParked(PhysGrabCart cart, int cid, bool atPad)
        {
            List<GameObject> row;
            if (!Shelf.TryGetValue(cid, out row) || row.Count == 0)
                return;
            // Destroyed boxes are dropped first, so the remaining boxes take the lowest spots.
            row.RemoveAll(go => go == null);
            var bed = cart.inCart;
            int held = 0;
            for (int k = 0; k < row.Count; k++)
            {
                var go = row[k];
                if (atPad && bed != null)
                {
                    // Counts only boxes that are newly docked, so the log line appears when the
                    // cart arrives rather than every pass.
                    if (!Stash.IsDocked(go))
                        held++;
                    // Spot gives a world point. It is stored relative to the bed, so the box keeps
                    // its place as the cart moves.
                    var at = bed.InverseTransformPoint(Spot(bed, k));
                    Stash.Dock(go, bed, at);
                }
                else
                {
                    // Undocking sends the box to a fresh spot in the yard.
                    Stash.Undock(go);
                }
            }
            if (held > 0)
                HostPlugin.Journal.LogInfo("[cart] cart in an extraction: " + held + " stored box(es) held inside it so the game can take them");
        }

        // Releases every box a cart has parked: over the cart's bed when the cart still stands,
        // where it waited otherwise.
        private static void ReturnAll(int cid)
        {
            List<GameObject> row;
            if (!Shelf.TryGetValue(cid, out row))
                return;
            Transform bed = null;
            // Finds the live cart by its id. A cart that is gone leaves bed null, and its boxes
            // stay where they waited.
            foreach (var cart in AllInOneHost.Game.Carts.All())
            {
                if (cart != null && cart.GetInstanceID() == cid)
                {
                    bed = cart.inCart;
                    break;
                }
            }
            // Counts only live boxes, so the returned boxes fill the spots without gaps.
            int n = 0;
            foreach (var go in row)
            {
                if (!go)
                    continue;
                try
                {
                    Vector3? to = null;
                    if (bed != null)
                        to = Spot(bed, n);
                    n++;
                    Stash.Release(go, to);
                }
                catch
                {
                    // a box that fails to come back is left where it is
                }
            }
            Shelf.Remove(cid);
        }

        // One cart's books.
        private sealed class Account
        {
            internal ValuableObject Chest;
            internal float Sum;
        }

        // One account per cart: its chest and the sum it holds.
        private static readonly Dictionary<int, Account> Accounts = new Dictionary<int, Account>();
        // The cosmetic boxes parked by each cart, keyed by the cart.
        private static readonly Dictionary<int, List<GameObject>> Shelf = new Dictionary<int, List<GameObject>>();
        // The time a thing first lay loose in a cart, keyed by the thing.
        private static readonly Dictionary<int, float> FirstTouch = new Dictionary<int, float>();
        // The cosmetic boxes already logged, so the log names each one once.
        private static readonly HashSet<int> Reported = new HashSet<int>();
        // The carts seen so far, so a newly seen cart gets its screen redrawn once.
        private static readonly HashSet<int> Visible = new HashSet<int>();
    }
}
