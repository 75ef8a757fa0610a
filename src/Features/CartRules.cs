using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AllInOneHost.Features
{
    // carts and the truck: carts crush enemies in their bin, near a
    // driven cart, or rammed or touched while held; a cart that would be
    // destroyed, falls out of the world or sits in a death pit goes back
    // to the truck; and what a player who left was holding goes there too.
    internal static class CartRules
    {
        // the least flat speed at which a held cart counts as ramming
        private const float RamSpeed = 0.4f;
        // a few checks a second
        private static float _crushAt;
        // each cart's position at the last crush check
        private static readonly Dictionary<int, UnityEngine.Vector3> CartWasAt = new Dictionary<int, UnityEngine.Vector3>();
        // the carts, asked for again every frame for the lifted check
        private static readonly List<PhysGrabCart> HeldCarts = new List<PhysGrabCart>();
        // a cart's own pieces, asked of the game once a cart — never again
        private static readonly Dictionary<int, Collider[]> CartShapes = new Dictionary<int, Collider[]>();
        // the sweep of the touch check, kept between the frames it asks
        private static readonly Collider[] Near = new Collider[256];
        // the bodies and the enemies a touch check has already met this time round
        private static readonly HashSet<int> SeenBodies = new HashSet<int>();
        private static readonly HashSet<int> GoneNow = new HashSet<int>();
        // rescue: once a second
        private static float _rescueAt;
        // pit rescue: a few checks a second
        private static float _pitAt;
        // when the pits were last looked for — asked again every ten
        // seconds while none were found
        private static float _pitsLookedAt = -100f;
        private static bool _pitsKnown;
        // the pits in this level, collected once — the markers do not move
        private static readonly List<Collider> PitShapes = new List<Collider>();
        private static readonly List<ItemVehicle> RideList = new List<ItemVehicle>();
        private static readonly List<HurtCollider> PitList = new List<HurtCollider>();
        // the number of pits last told, and the level they were told for
        private static int _pitsTold = -1;
        private static LevelGenerator _pitsToldIn;
        // the carts to watch, asked again every two seconds — they come and go
        private static float _pitCartsAt = -100f;
        private static readonly List<PhysGrabObject> Rollers = new List<PhysGrabObject>();
        // the ones among them that are a vehicle
        private static readonly HashSet<int> Rides = new HashSet<int>();
        // each cart seen inside a pit, and how many checks in a row —
        // taken off the moment one is out again
        private static readonly Dictionary<int, int> PitLooks = new Dictionary<int, int>();
        // until when a cart just thrown back is left alone
        private static readonly Dictionary<int, float> PitRest = new Dictionary<int, float>();

        internal static void Attach()
        {
            Hooks.For("Cart Recovery", () => Opt.Carts.CartRecovery.Value);
            Hooks.On(typeof(PhysGrabObjectImpactDetector), "DestroyObject", typeof(CartRules), nameof(BeforeDestroy));
            Hooks.For("Leaver Loot To Truck", () => Opt.Team.LeaverLoot.Value);
            Hooks.On(typeof(NetworkManager), nameof(NetworkManager.OnPlayerLeftRoom), typeof(CartRules), null, nameof(AfterLeft));
            Hub.Join("Cart rules", Frame);
        }

        private static bool OffLimits => Game.World.Shop || Game.World.Arena;

        private static void Frame()
        {
            var clock = Time.unscaledTime;
            // At most four crush checks a second. The time since the last one is handed on for the
            // speed.
            if (clock - _crushAt >= 0.25f)
            {
                var was = clock - _crushAt;
                _crushAt = clock;
                Crush(was);
            }
            Lifted();
            Recover(clock);
            Pits(clock);
        }

        // whether a body touches a cart: one of its solid pieces meets the
        // cart's solid pieces grown a little, or its own root point lies
        // inside them
        private static bool Touches(PhysGrabCart cart, Transform body)
        {
            try
            {
                if (body == null || cart == null) return false;
                // A new Bounds sits at the origin, so the first solid piece replaces it rather
                // than being encapsulated. Otherwise the hull would stretch back to the world
                // origin.
                var hull = new Bounds();
                var first = false;
                foreach (var box in cart.GetComponentsInChildren<Collider>())
                {
                    if (box == null || box.isTrigger) continue;
                    if (first) hull.Encapsulate(box.bounds);
                    else
                    {
                        hull = box.bounds;
                        first = true;
                    }
                }
                if (!first) return false;
                hull.Expand(0.3f);
                var met = body.GetComponentsInChildren<Collider>().Any(piece => piece != null && !piece.isTrigger
                    && hull.Intersects(piece.bounds));
                if (met) return true;
                // This catches a body whose colliders are all triggers but whose root lies in the
                // grown hull.
                return hull.Contains(body.position);
            }
            catch (Exception) { return false; }
        }

        // kills an enemy inside a cart's bin, near or touching a driven
        // cart, or rammed by a held cart moving fast enough
        private static void Crush(float since)
        {
            try
            {
                if (!Game.World.Host || !Game.World.LevelReady)
                {
                    // Outside a ready level as host, the per-cart caches are emptied. Instance ids
                    // and colliders from one level are then not reused in the next.
                    CartWasAt.Clear();
                    CartShapes.Clear();
                    return;
                }
                var carts = Game.Carts.All();
                var director = EnemyDirector.instance;
                if (carts == null || carts.Count == 0 || director == null || director.enemiesSpawned == null) return;
                var bins = Opt.Carts.CrushInside.Value;
                var ram = Opt.Carts.CrushOnImpact.Value;
                foreach (var cart in carts)
                {
                    if (cart == null) continue;
                    var id = cart.GetInstanceID();
                    var now = cart.transform.position;
                    var velocity = Vector3.zero;
                    // A cart seen for the first time has no earlier position, so its measured
                    // speed stays zero until the next check.
                    if (CartWasAt.TryGetValue(id, out var before))
                        // the speed over the time since the last check
                        velocity = (now - before) / Mathf.Max(0.05f, Mathf.Min(since, 1f));
                    CartWasAt[id] = now;
                    var driven = Pilot.Ghost.Driven(cart, out var pushed);
                    var gripped = false;
                    // the flat speed: the larger of the measured one and the cart's own
                    var flat = new Vector3(velocity.x, 0f, velocity.z);
                    try
                    {
                        var owner = cart.physGrabObject != null ? cart.physGrabObject : cart.GetComponent<PhysGrabObject>();
                        // At least one player grips the cart; the speed test is made separately
                        // against RamSpeed.
                        gripped = owner != null && owner.playerGrabbing != null && owner.playerGrabbing.Count > 0;
                        var motion = new Vector3(cart.actualVelocity.x, 0f, cart.actualVelocity.z);
                        if (motion.sqrMagnitude > flat.sqrMagnitude) flat = motion;
                    }
                    catch (Exception) { }
                    // The bin is swept once per cart, not once per enemy.
                    var bin = bins ? InBin(cart) : null;
                    // Walks a copy, so a change to the spawned list while enemies are killed does
                    // not break the loop.
                    foreach (var parent in director.enemiesSpawned.ToList())
                    {
                        if (parent == null) continue;
                        Enemy enemy = null;
                        try { enemy = parent.GetComponentInChildren<Enemy>(true); } catch (Exception) { }
                        if (enemy == null || enemy.transform == null) continue;
                        var body = enemy.transform;
                        // Both ids are tried, since the bin sweep may meet a collider under either
                        // the parent or the enemy.
                        var inBin = bin != null && (bin.Contains(parent.GetInstanceID()) || bin.Contains(enemy.GetInstanceID()));
                        var hit = inBin;
                        // A driven cart never takes the ram branch below. It kills anything within
                        // 2.2 m (4.84 squared) or touching it, whatever its speed or direction.
                        if (!hit && driven) hit = (body.position - now).sqrMagnitude < 2.2f * 2.2f || Touches(cart, body);
                        else if (!hit && ram && gripped && flat.magnitude >= RamSpeed)
                        {
                            // only a body ahead of the cart's motion, and touching it, is rammed
                            var to = body.position - now; to.y = 0f;
                            // Dot > 0 means the body lies within 90° of the flat motion. A body
                            // within 0.1 m of the cart's point (0.01 squared) counts as ahead in
                            // any direction.
                            hit = (to.sqrMagnitude < 0.01f || Vector3.Dot(flat, to) > 0f) && Touches(cart, body);
                            if (hit) HostPlugin.Journal.LogInfo($"[cart crush] rammed by a held cart at {flat.magnitude:0.00} m/s (needs held + {RamSpeed:0.0})");
                        }
                        if (!hit) continue;
                        Kill(enemy, inBin ? "in the bin" : "run over");
                    }
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning($"[cart crush] {e.Message}"); }
        }

        // a cart held off its handle — lifted, from the side or on top —
        // kills whatever enemy it touches; a driven one is left to Crush
        private static void Lifted()
        {
            try
            {
                if (!Opt.Carts.CrushOnImpact.Value || !Game.World.Host || !Game.World.LevelReady) return;
                var director = EnemyDirector.instance;
                if (director == null || director.enemiesSpawned == null || director.enemiesSpawned.Count == 0) return;
                Game.Carts.Fill(HeldCarts);
                foreach (var cart in HeldCarts)
                {
                    if (cart == null || !HeldOffHandle(cart)) continue;
                    // Driven carts are already handled by Crush.
                    if (Pilot.Ghost.Driven(cart, out _)) continue;
                    TouchKills(cart, director);
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning($"[cart crush] {e.Message}"); }
        }

        // a cart held by at least one grip that is not on its handle
        private static bool HeldOffHandle(PhysGrabCart cart)
        {
            var body = cart.physGrabObject;
            if (body == null || body.playerGrabbing == null || body.playerGrabbing.Count == 0) return false;
            var handle = cart.physGrabObjectGrabArea;
            foreach (var grip in body.playerGrabbing)
            {
                if (grip == null || grip.physGrabPoint == null) continue;
                // One grip off the handle is enough. A cart with no handle area makes every grip
                // count as off its handle.
                if (!OnHandle(handle, grip.physGrabPoint.position)) return true;
            }
            return false;
        }

        // whether a grip point sits on one of the handle's grab colliders
        // (if there are any)
        private static bool OnHandle(PhysGrabObjectGrabArea handle, Vector3 point)
        {
            if (handle == null || handle.grabAreas == null) return false;
            foreach (var area in handle.grabAreas)
            {
                if (area == null || area.grabAreaColliders == null) continue;
                foreach (var collider in area.grabAreaColliders)
                    if (collider != null && collider.ClosestPoint(point) == point) return true;
            }
            return false;
        }

        // a cart's solid pieces, gathered once — work on them every frame
        // means asking them every frame
        private static Collider[] ShapesOf(PhysGrabCart cart)
        {
            var key = cart.GetInstanceID();
            if (CartShapes.TryGetValue(key, out var shapes)) return shapes;
            // Inactive pieces are gathered too. Whether a piece is enabled and active is checked
            // on every sweep instead.
            shapes = cart.GetComponentsInChildren<Collider>(true).Where(part => part != null && !part.isTrigger).ToArray();
            CartShapes[key] = shapes;
            return shapes;
        }

        // how far past a cart's piece a touch still counts
        private const float TouchRoom = 0.08f;
        // the enemy and grabbable layers, asked once
        private static int _touchMask;

        // each solid piece of the cart, grown by TouchRoom, is swept for
        // enemies; each body and each enemy is met once per check
        private static void TouchKills(PhysGrabCart cart, EnemyDirector director)
        {
            // Zero stands for "not asked yet". If both layers gave an empty mask, it would simply
            // be asked again next time.
            if (_touchMask == 0) _touchMask = LayerMask.GetMask("Enemy") | SemiFunc.LayerMaskGetPhysGrabObject();
            SeenBodies.Clear();
            GoneNow.Clear();
            var ownBody = cart.rb;
            foreach (var box in ShapesOf(cart))
            {
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                int count;
                if (box is BoxCollider own)
                {
                    var part = own.transform;
                    var sizing = part.lossyScale;
                    var half = new Vector3(
                        Mathf.Abs(own.size.x * sizing.x), Mathf.Abs(own.size.y * sizing.y), Mathf.Abs(own.size.z * sizing.z)) * 0.5f
                        + new Vector3(TouchRoom, TouchRoom, TouchRoom);
                    // An oriented box matching the piece: size times world scale, made positive
                    // for mirrored parts, halved, plus TouchRoom. Example: size 1×0.5×2 at scale 1
                    // gives half extents 0.58×0.33×1.08.
                    count = Physics.OverlapBoxNonAlloc(part.TransformPoint(own.center), half, Near, part.rotation, _touchMask, QueryTriggerInteraction.Ignore);
                }
                else
                {
                    var bounds = box.bounds;
                    // Any other shape is swept by its world-aligned bounds, which can be larger
                    // than the piece.
                    count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents + new Vector3(TouchRoom, TouchRoom, TouchRoom), Near,
                        Quaternion.identity, _touchMask, QueryTriggerInteraction.Ignore);
                }
                for (var i = 0; i < count; i++)
                {
                    var touching = Near[i];
                    // The shared buffer slot is emptied as it is read, so no collider from this
                    // sweep lingers into a later one.
                    Near[i] = null;
                    if (touching == null) continue;
                    var pushed = touching.attachedRigidbody;
                    // The cart's own body is skipped. Each other body is handled once per check,
                    // even when several pieces or colliders meet it. Colliders without a body are
                    // not deduplicated here.
                    if (pushed != null && (pushed == ownBody || !SeenBodies.Add(pushed.GetInstanceID()))) continue;
                    var parent = touching.GetComponentInParent<EnemyParent>();
                    // The enemy is marked before the spawned-list test. Either way it is then not
                    // looked at again by another piece this check.
                    if (parent == null || !GoneNow.Add(parent.GetInstanceID()) || !director.enemiesSpawned.Contains(parent)) continue;
                    var enemy = parent.GetComponentInChildren<Enemy>(true);
                    if (enemy == null) continue;
                    var health = enemy.GetComponentInChildren<EnemyHealth>(true);
                    // An enemy already dead or dying is passed over, so it is not hurt or logged
                    // twice.
                    if (health == null || health.dead || health.deadImpulse) continue;
                    Kill(enemy, "touched by a cart held off its handle (lifted, side or top)");
                }
            }
        }

        // the enemies inside a cart's bin (its inCart box), by the ids of
        // both their parent and the enemy itself; none if it has no bin
        private static HashSet<int> InBin(PhysGrabCart cart)
        {
            var bin = cart.inCart;
            if (bin == null) return null;
            var found = new HashSet<int>();
            try
            {
                // The bin box is the inCart transform's own scale, centred and turned with it. The
                // sweep is on all layers.
                foreach (var collider in Physics.OverlapBox(bin.position, bin.localScale / 2f, bin.rotation))
                {
                    if (collider == null) continue;
                    var parent = collider.GetComponentInParent<EnemyParent>();
                    if (parent != null) found.Add(parent.GetInstanceID());
                    var enemy = collider.GetComponentInParent<Enemy>();
                    if (enemy != null) found.Add(enemy.GetInstanceID());
                }
            }
            catch (Exception) { }
            return found;
        }

        private static void Kill(Enemy enemy, string how)
        {
            try
            {
                var health = enemy.GetComponentInChildren<EnemyHealth>(true);
                if (health == null) return;
                health.Hurt(99999, Vector3.zero);
                HostPlugin.Journal.LogInfo($"[cart crush] an enemy was crushed ({how})");
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning($"[cart crush] {e.Message}"); }
        }

        // things named as vehicles
        private static bool IsVehicle(GameObject thing)
        {
            if (thing == null) return false;
            var name = thing.name.ToLowerInvariant();
            // A lowercase substring test, so an instance named "Hauler(Clone)" matches.
            return new[] { "hauler", "scout", "semiscooter", "vehicle" }.Any(name.Contains);
        }

        private static bool Saves(PhysGrabObject thing)
        {
            try
            {
                // Only the host saves anything, and never in the shop or the arena.
                if (thing == null || !Game.World.Host || OffLimits) return false;
                return thing.GetComponent<PhysGrabCart>() != null || IsVehicle(thing.gameObject);
            }
            catch (Exception) { return false; }
        }

        // sets a thing down just above the truck, stopped and for a few
        // seconds indestructible
        internal static bool ToTruck(PhysGrabObject thing)
        {
            try
            {
                if (thing == null || !Game.Places.Truck(out var truck)) return false;
                // Spread up to 0.6 m around the truck point, then raised 0.6. The result lands
                // between 0 and 1.2 m above the truck point's height.
                var aim = truck.At + UnityEngine.Random.insideUnitSphere * 0.6f;
                aim.y += 0.6f;
                var rb = thing.GetComponent<Rigidbody>();
                // Stopped before the teleport, so a falling cart does not carry its speed to the
                // truck.
                if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                thing.Teleport(aim, Quaternion.identity);
                // Failing to make it indestructible still counts as a return.
                try { thing.OverrideIndestructible(4f); } catch (Exception) { }
                HostPlugin.Journal.LogInfo($"[cart recovery] '{thing.name}' is back at the truck");
                return true;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning($"[cart recovery] {e.Message}"); return false; }
        }

        // before a cart or vehicle is destroyed: put it back at the truck
        // instead — and skip that destroy
        private static bool BeforeDestroy(PhysGrabObjectImpactDetector __instance)
        {
            try
            {
                // Returning true lets the original destroy run.
                if (__instance == null || !Opt.Carts.CartRecovery.Value) return true;
                var thing = __instance.GetComponent<PhysGrabObject>() ?? __instance.GetComponentInParent<PhysGrabObject>();
                // Harmony skips the original destroy only when this prefix returns false. That
                // happens only for a cart or vehicle that really reached the truck. Anything else,
                // or a failed teleport, is destroyed as usual.
                return !Saves(thing) || !ToTruck(thing);
            }
            catch (Exception) { return true; }
        }

        // a cart that has fallen out of the world underneath goes back
        // to the truck; checked once a second
        private static void Recover(float clock)
        {
            try
            {
                if (!Opt.Carts.CartRecovery.Value || !Game.World.Host || !Game.World.LevelReady || OffLimits) return;
                // Throttled to once a second.
                if (clock - _rescueAt < 1f) return;
                _rescueAt = clock;
                // Rollers is filled by Pits every two seconds and emptied outside a level, the
                // shop or the arena.
                foreach (var cart in Rollers)
                {
                    if (cart == null) continue;
                    // Only a cart more than 40 m below the world's zero height counts as fallen
                    // out.
                    if (cart.transform.position.y >= -40f) continue;
                    ToTruck(cart);
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning($"[cart recovery] {e.Message}"); }
        }

        // the death pit areas in this level; their number is told once a
        // level, or again when it has changed
        private static void FindPits()
        {
            // It is marked as looked for before the search, so a search that throws is not
            // repeated on every check.
            _pitsKnown = true;
            _pitsLookedAt = Time.unscaledTime;
            PitShapes.Clear();
            Game.Census.Fill(PitList);
            foreach (var pit in PitList)
            {
                if (pit == null || !pit.deathPit) continue;
                var shape = pit.Collider != null ? pit.Collider : pit.GetComponent<Collider>();
                if (shape != null) PitShapes.Add(shape);
            }
            // The level is compared by its LevelGenerator instance. The same count in a new level
            // is still logged once.
            if (PitShapes.Count == _pitsTold && ReferenceEquals(_pitsToldIn, LevelGenerator.Instance)) return;
            _pitsTold = PitShapes.Count;
            _pitsToldIn = LevelGenerator.Instance;
            HostPlugin.Journal.LogInfo($"[pit rescue] {PitShapes.Count} death pit area(s) in this level");
        }

        // inside a pit area: within its bounds, and for anything but a
        // concave mesh, within the shape itself
        private static bool InPit(Vector3 point)
        {
            foreach (var shape in PitShapes)
            {
                if (shape == null || !shape.enabled || !shape.gameObject.activeInHierarchy) continue;
                if (!shape.bounds.Contains(point)) continue;
                // Physics.ClosestPoint does not take a concave mesh collider, so for one the
                // bounds test alone decides.
                if (shape is MeshCollider md && !md.convex) return true;
                try
                {
                    var near = Physics.ClosestPoint(point, shape, shape.transform.position, shape.transform.rotation);
                    // 0.0004 is 0.02 squared: the closest point lies within 2 cm, which in
                    // practice means the point is inside.
                    if ((near - point).sqrMagnitude < 0.0004f) return true;
                }
                catch (Exception) { return true; }
            }
            return false;
        }

        // a cart or vehicle that is not held and is found in a death pit
        // two checks in a row (a vehicle: one) goes back to the truck, and
        // is then left alone for three seconds
        private static void Pits(float clock)
        {
            try
            {
                // Leaving a level drops the pits and carts, so the next level looks for its own.
                if (!Game.World.Host || !Game.World.LevelReady || OffLimits)
                {
                    PitLooks.Clear();
                    _pitsKnown = false;
                    PitShapes.Clear();
                    Rollers.Clear();
                    Rides.Clear();
                    return;
                }
                if (clock - _pitAt < 0.25f) return;
                _pitAt = clock;
                // The -100 starting value makes the first check in a level fill the list at once.
                if (clock - _pitCartsAt > 2f)
                {
                    _pitCartsAt = clock;
                    Rollers.Clear();
                    Rides.Clear();
                    foreach (var cart in Game.Carts.All())
                    {
                        var owner = cart != null ? cart.GetComponent<PhysGrabObject>() : null;
                        if (owner != null) Rollers.Add(owner);
                    }
                    Game.Census.Fill(RideList);
                    foreach (var ride in RideList)
                    {
                        var owner = ride != null ? ride.GetComponent<PhysGrabObject>() ?? ride.GetComponentInParent<PhysGrabObject>() : null;
                        if (owner == null) continue;
                        // A vehicle that is also a cart is listed once.
                        if (!Rollers.Contains(owner)) Rollers.Add(owner);
                        Rides.Add(owner.GetInstanceID());
                    }
                }
                // The cart list above is refreshed even with pit rescue off, because Recover reads
                // it too.
                if (!Opt.Carts.PitRescue.Value) { PitLooks.Clear(); return; }
                // the pits are looked for once a level, and again every ten seconds while none were found
                if (!_pitsKnown || (PitShapes.Count == 0 && clock - _pitsLookedAt > 10f)) FindPits();
                if (PitShapes.Count == 0) return;
                foreach (var cart in Rollers)
                {
                    if (cart == null) continue;
                    var id = cart.GetInstanceID();
                    // A cart just thrown back is skipped until its rest runs out.
                    if (PitRest.TryGetValue(id, out var rest) && clock < rest) continue;
                    var held = cart.grabbed || (cart.playerGrabbing != null && cart.playerGrabbing.Count > 0);
                    var body = cart.GetComponent<Rigidbody>();
                    // The centre of mass is tested rather than the pivot, where a body has one.
                    var point = body != null ? body.worldCenterOfMass : cart.transform.position;
                    // Being held or out of the pit resets the count, which is what makes the
                    // checks "in a row".
                    if (held || !InPit(point)) { PitLooks.Remove(id); continue; }
                    PitLooks.TryGetValue(id, out var looks);
                    // A cart must be seen in a pit on two checks 0.25 s apart. A vehicle goes back
                    // on the first.
                    if (++looks < (Rides.Contains(id) ? 1 : 2)) { PitLooks[id] = looks; continue; }
                    PitLooks.Remove(id);
                    // The rest is set before the teleport, so even a failed one is not retried for
                    // three seconds.
                    PitRest[id] = clock + 3f;
                    if (ToTruck(cart)) HostPlugin.Journal.LogInfo($"[pit rescue] '{cart.name}' was in a death pit and is back at the truck");
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning($"[pit rescue] {e.Message}"); }
        }

        // someone who has left the game is not coming back for what they
        // were holding: every item they had equipped goes to the truck
        private static void AfterLeft(Player otherPlayer)
        {
            try
            {
                // The arena is not excluded here, only the shop.
                if (otherPlayer == null || !Opt.Team.LeaverLoot.Value || !Game.World.Host || Game.World.Shop) return;
                if (!Game.Places.Truck(out var truck)) return;
                var gathered = 0;
                foreach (var tool in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
                {
                    if (tool == null || !tool.IsEquipped()) continue;
                    PlayerAvatar owner = null;
                    try { owner = tool.GetOwnerPlayerAvatar(); } catch (Exception) { }
                    var view = owner != null ? owner.GetComponent<PhotonView>() : null;
                    // The item's owner is matched to the leaver by the Photon actor number of the
                    // avatar's view.
                    if (view == null || view.Owner == null || view.Owner.ActorNumber != otherPlayer.ActorNumber) continue;
                    var body = tool.GetComponent<PhysGrabObject>() ?? tool.GetComponentInParent<PhysGrabObject>();
                    if (body == null) continue;
                    var aim = truck.At + UnityEngine.Random.insideUnitSphere * 0.8f;
                    // Unlike ToTruck, every item is set at exactly 0.8 m above the truck point,
                    // with only the horizontal spread random.
                    aim.y = truck.At.y + 0.8f;
                    // An item counts as gathered only if both the teleport and the indestructible
                    // call went through.
                    try { body.Teleport(aim, Quaternion.identity); body.OverrideIndestructible(4f); gathered++; } catch (Exception) { }
                }
                if (gathered > 0) HostPlugin.Journal.LogInfo($"[leaver loot] {gathered} item(s) of a player who left are at the truck");
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning($"[leaver loot] {e.Message}"); }
        }
    }
}
