/*
 * Prefix on CosmeticWorldObject.HealthUpdateRPC that rewrites an out-of-range health share before
 * the game method reads it. Values from -1 to 1 pass untouched. A non-finite value makes the
 * prefix return false, so the game method is skipped. Larger values are scaled against the box's
 * maximum health. Each box is logged at most once, and logging stops after 40 boxes.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Guards
{
    // A box's health share from the host is meant to lie between -1 and 1.
    // A value above that is read as health points and turned into a share of
    // the box's maximum; NaN and infinity are dropped.
    internal static class BoxBar
    {
        /// <summary>
        /// Instance IDs of boxes already logged, with 0 used for a missing box. Capped at 40.
        /// </summary>
        private static readonly HashSet<int> Told = new HashSet<int>();

        internal static void Attach()
        {
            Features.Hooks.For("Box health bar");
            Features.Hooks.On(typeof(CosmeticWorldObject), "HealthUpdateRPC", typeof(BoxBar),
                nameof(BeforeShare), null, null);
        }

        /// <summary>
        /// Harmony prefix: returning false skips the game method, and changing the ref argument
        /// changes the value it receives.
        /// </summary>
        private static bool BeforeShare(CosmeticWorldObject __instance, ref float _healthAmount)
        {
            try
            {
                float amount = _healthAmount;
                if (amount >= -1f && amount <= 1f)
                {
                    return true;
                }
                if (float.IsNaN(amount) || float.IsInfinity(amount))
                {
                    Note(__instance, amount, "dropped");
                    return false;
                }
                // The maximum falls back to 0 when the box or its notValuableObject is missing.
                float healthMax = __instance == null || __instance.notValuableObject == null ? 0f
                    : __instance.notValuableObject.healthMax;
                // Above 1 with a known maximum, the value is divided by the maximum and capped at
                // 1. Otherwise it is clamped to -1..1. Examples: 150 with a maximum of 300 gives
                // 0.5; 450 gives 1; -3 gives -1; 5 with no maximum gives 1.
                float fraction = amount > 1f && healthMax > 0f
                    ? Mathf.Min(amount / healthMax, 1f) : Mathf.Clamp(amount, -1f, 1f);
                _healthAmount = fraction;
                Note(__instance, amount, "used as " + fraction.ToString("0.00"));
            }
            catch (System.Exception)
            {
            }
            // After any exception, the game method still runs, with whatever value the argument
            // holds at that point.
            return true;
        }

        private static void Note(CosmeticWorldObject box, float sent, string done)
        {
            int id = box == null ? 0 : box.GetInstanceID();
            if (Told.Count >= 40 || !Told.Add(id))
            {
                return;
            }
            HostPlugin.Journal.LogInfo("[boxes] the host sent " + sent.ToString("0.##")
                + " as a box's health share (the game uses 0 to 1, the bar would stretch): " + done);
        }
    }
}
