using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Pilot
{
    // Gives everything a cart is carrying weight: the load counts when the cart drives
    // itself, a held cart is lifted by its load, and loose loot is carried along with it.
    internal static class Ballast
    {
        private sealed class Bin
        {
            internal PhysGrabCart Cart;
            internal Rigidbody Body;
            internal PhysGrabObject Grip;
            internal BoxCollider Floor;
            internal float Load;
            internal float People;
            internal Vector3 Was;
            internal bool Known;
            internal float Counted = -99f;
            internal readonly List<Rigidbody> Loot = new List<Rigidbody>();
            internal readonly List<PhysGrabObject> LootGrips = new List<PhysGrabObject>();
        }

        private static readonly Dictionary<int, Bin> Bins = new Dictionary<int, Bin>();

        private const float LoadTimes = 2f;     // kg of carried load per kg of cart
        private const float CatchUp = 12f;      // per second
        private const float UnknownMass = 1.5f;      // a body's weight when its mass cannot be read
        private static float _sweptAt;          // when the bins last stopped counting what is gone
        private static bool _announced;
        private static bool _complained;

        private static bool On
        {
            get { return Opt.Pilot.Enabled != null && Opt.Pilot.Enabled.Value; }
        }

        // Its loot at its true masses, plus anybody standing in it.
        private static Bin BinOf(PhysGrabCart cart)
        {
            int k = cart.GetInstanceID();
            Bin bin;
            if (!Bins.TryGetValue(k, out bin))
            {
                bin = new Bin();
                bin.Cart = cart;
                bin.Body = cart.GetComponent<Rigidbody>();
                bin.Grip = cart.GetComponent<PhysGrabObject>();
                try
                {
                    if (cart.inCart != null)
                    {
                        bin.Floor = cart.inCart.GetComponent<BoxCollider>();
                    }
                }
                catch (Exception)
                {
                }
                Bins[k] = bin;
            }
            // Each cart's load is recounted at most every 0.25 s. Counted starts at -99, so a new
            // bin is counted on its first use.
            if (Time.time - bin.Counted > 0.25f)
            {
                Count(bin);
            }
            return bin;
        }

        private static void Count(Bin bin)
        {
            bin.Counted = Time.time;
            bin.Loot.Clear();
            bin.LootGrips.Clear();
            float m = 0f;
            float p = 0f;
            try
            {
                List<PhysGrabObject> items = bin.Cart.itemsInCart;
                if (items != null)
                {
                    foreach (PhysGrabObject o in items)
                    {
                        if (o == null)
                        {
                            continue;
                        }
                        Rigidbody body = o.GetComponent<Rigidbody>();
                        // The cart's own body is skipped so it never weighs itself.
                        if (body == null || body == bin.Body)
                        {
                            continue;
                        }
                        m += o.massOriginal > 0f ? o.massOriginal : body.mass;
                        // Tumbling players count for weight but are not carried as loot.
                        if (o.GetComponent<PlayerTumble>() == null)
                        {
                            bin.Loot.Add(body);
                            // LootGrips stays index-aligned with Loot, and Carry relies on that.
                            bin.LootGrips.Add(o);
                        }
                    }
                }
                if (bin.Floor != null)
                {
                    foreach (PlayerAvatar player in Game.World.Everyone())
                    {
                        if (player == null || Game.World.Dead(player) || player.isTumbling)
                        {
                            continue;
                        }
                        Vector3 c = player.transform.position + Vector3.up * 0.25f;
                        // A player counts only when a point 0.25 above their position lies inside
                        // the floor box. ClosestPoint then returns that point, so the gap is about
                        // zero.
                        if ((bin.Floor.ClosestPoint(c) - c).sqrMagnitude > 0.0001f)
                        {
                            continue;
                        }
                        p += player.rb != null ? Mathf.Max(0.5f, player.rb.mass) : UnknownMass;
                    }
                }
            }
            catch (Exception)
            {
            }
            bin.Load = m;
            bin.People = p;
        }

        // The speed asked of the cart, raised by the weight of its loot.
        internal static float Heavier(PhysGrabCart cart, float asked)
        {
            try
            {
                // Only loot counts here, not people. For example, asking 5 with 3 kg of loot gives
                // 5 + 3 × 2 = 11.
                return asked + BinOf(cart).Load * LoadTimes;
            }
            catch (Exception)
            {
                return asked;
            }
        }

        internal static void Step()
        {
            try
            {
                if (!On || !Game.World.Host || !Game.World.LevelReady)
                {
                    if (Bins.Count > 0)
                    {
                        Bins.Clear();
                    }
                    return;
                }
                if (!_announced)
                {
                    _announced = true;
                    HostPlugin.Journal.LogInfo("[ballast] on: a loaded cart counts heavier than its load while it drives itself, and its load is carried while a player holds it");
                }
                // Bins for carts that no longer exist are dropped.
                if (Time.time - _sweptAt > 5f)
                {
                    _sweptAt = Time.time;
                    // Keys are copied because removing entries while enumerating the dictionary
                    // throws.
                    List<int> stale = new List<int>(Bins.Keys);
                    foreach (int key in stale)
                    {
                        if (Bins[key].Cart == null)
                        {
                            Bins.Remove(key);
                        }
                    }
                }
                // The speed from position change assumes one Step per physics step.
                float dt = Time.fixedDeltaTime;
                foreach (PhysGrabCart cart in Ghost.CartList())
                {
                    if (cart != null)
                    {
                        Carry(BinOf(cart), dt);
                    }
                }
            }
            catch (Exception e)
            {
                if (_complained)
                {
                    return;
                }
                // Only the first failure is logged.
                _complained = true;
                HostPlugin.Journal.LogWarning("[ballast] " + e);
            }
        }

        private static void Carry(Bin bin, float dt)
        {
            if (bin.Body == null || bin.Body.isKinematic)
            {
                // The next step falls back to the body's velocity instead of a stale position.
                bin.Known = false;
                return;
            }
            Vector3 at = bin.Body.position;
            // On the first step we have only the body's velocity.
            Vector3 v = bin.Known ? (at - bin.Was) / dt : bin.Body.linearVelocity;
            bin.Was = at;
            bin.Known = true;
            float r;
            // A driven cart is neither lifted nor eased. Its position is still recorded first, so
            // the speed stays right when driving stops.
            if (Ghost.Driven(bin.Cart, out r))
            {
                return;
            }
            float load = bin.Load + bin.People;
            // A held cart is lifted by the weight of what it carries.
            if (bin.Grip != null && Game.Moves.Held(bin.Grip) && load > 0f)
            {
                // The upward force is the load's weight, pushed on every step the cart is held.
                // With 10 kg aboard and gravity at -9.81 that is 98.1 N.
                bin.Body.AddForce(Vector3.up * (load * -Physics.gravity.y), ForceMode.Force);
            }
            float speed = v.sqrMagnitude;
            // Only a cart moving between 0.02 and 1 m/s (squared: 0.0004 to 1) eases its loot.
            if (speed < 0.0004f || speed > 1f)
            {
                return;
            }
            Vector3 spin = bin.Body.angularVelocity;
            Vector3 centre = bin.Body.worldCenterOfMass;
            // Loose loot close to the cart's motion is eased towards it, never pulled upward.
            for (int i = 0; i < bin.Loot.Count; i++)
            {
                Rigidbody body = bin.Loot[i];
                if (body == null || body.isKinematic || Game.Moves.Held(bin.LootGrips[i]))
                {
                    continue;
                }
                Vector3 want = v + Vector3.Cross(spin, body.worldCenterOfMass - centre);
                Vector3 has = body.linearVelocity;
                // 2.25 is 1.5 squared. Loot moving more than 1.5 m/s apart from the cart's motion
                // at its spot is left alone.
                if ((has - want).sqrMagnitude > 2.25f)
                {
                    continue;
                }
                // At a 0.02 s step this closes 24% of the gap. If a step is longer than 1/12 s,
                // Lerp clamps and the loot snaps to the cart's motion.
                Vector3 next = Vector3.Lerp(has, want, CatchUp * dt);
                next.y = Mathf.Min(next.y, has.y);
                body.linearVelocity = next;
            }
        }
    }
}
