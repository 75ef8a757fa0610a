using System;
using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Pilot
{
    internal static class Pins
    {
        private static readonly List<Due> Waiting = new List<Due>();

        private static readonly List<Resting> Holding = new List<Resting>();

        private sealed class Due
        {
            internal float At;
            internal List<KeyValuePair<Collider, Collider>> Pairs;
        }

        private sealed class Resting
        {
            internal List<KeyValuePair<Collider, Collider>> Pairs;
            internal PlayerTumble Body;
            internal Transform Cart;
            internal Vector3 Spot;
            internal Quaternion Turn;
            internal float Until;
        }

        internal static void Later(List<KeyValuePair<Collider, Collider>> apart)
        {
            if (apart == null || apart.Count == 0) return;
            // For a release at 12.0 s, the pairs come back on the first Settle at or after 13.0 s.
            Waiting.Add(new Due
            {
                At = Time.time + 1f,
                Pairs = new List<KeyValuePair<Collider, Collider>>(apart),
            });
            // Clear at once: the next body the releaser picks up must start empty.
            apart.Clear();
        }

        // Keeps the rider on the body instead, for as long as it tumbles.
        internal static void RestInCart(List<KeyValuePair<Collider, Collider>> apart,
                                        PlayerTumble body, Transform cart,
                                        Vector3 spot, Quaternion turn)
        {
            // With no tumbling body to hold, the timed restore is used instead.
            if (body == null || body.rb == null || cart == null || !body.isTumbling)
            {
                Later(apart);
                return;
            }
            // The pairs are copied because the caller's list is cleared below. For a hold starting
            // at 5.0 s, it ends at 5.6 s.
            Holding.Add(new Resting
            {
                Pairs = apart != null ? new List<KeyValuePair<Collider, Collider>>(apart)
                                      : new List<KeyValuePair<Collider, Collider>>(),
                Body = body,
                Cart = cart,
                Spot = spot,
                Turn = turn,
                Until = Time.time + 0.6f,
            });
            if (apart != null) apart.Clear();
        }

        private static void Touch(List<KeyValuePair<Collider, Collider>> pairs)
        {
            foreach (KeyValuePair<Collider, Collider> p in pairs)
            {
                // Skips pairs whose collider has been destroyed.
                if (p.Key == null || p.Value == null) continue;
                try { Physics.IgnoreCollision(p.Key, p.Value, false); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Pairs are restored only here, so this must be called regularly, such as once per frame.
        /// </summary>
        internal static void Settle()
        {
            // Back to front so the removal is ours and not the list's.
            for (int i = Holding.Count - 1; i >= 0; i--)
            {
                Resting r = Holding[i];
                try
                {
                    Rigidbody rb = r.Body != null ? r.Body.rb : null;
                    if (rb != null && r.Cart != null && r.Body.isTumbling)
                    {
                        // Only while the body is still tumbling; once it is not,
                        // the pairs are restored and the hold is dropped.
                        rb.position = r.Cart.TransformPoint(r.Spot) + new Vector3(0f, 0.03f, 0f);
                        rb.rotation = r.Cart.rotation * r.Turn;
                        // A dynamic body's velocity is cancelled so it does not
                        // carry its fall while held.
                        if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                        // Once the hold has lasted 0.6 s, a still-tumbling body is placed one last
                        // time this call, then its pairs are restored and the entry dropped.
                        if (Time.time < r.Until) continue;
                    }
                    Touch(r.Pairs);
                }
                catch (Exception) { }
                // Outside the try, so an entry that throws is removed anyway and is not retried on
                // every call.
                Holding.RemoveAt(i);
            }

            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                if (Time.time < Waiting[i].At) continue;
                Touch(Waiting[i].Pairs);
                Waiting.RemoveAt(i);
            }
        }
    }
}
