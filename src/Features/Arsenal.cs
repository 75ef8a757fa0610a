/*
 * Adds host-side item tweaks: batteries kept full, grenades that set off nearby grenades, and
 * shotguns that one-shot enemies or shoot without draining the battery. Attach picks methods of
 * this class by name for Hooks.On on the game's battery, grenade and gun methods, each grouped
 * under a Hooks.For label with a condition. Most effects run only when Game.World.Host is true.
 * BeforeShot shares GunDrainBefore across shots: it saves a shotgun's drain settings before
 * zeroing them, and puts them back on the next shot after the option is off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Features
{
    internal static class Arsenal
    {
        internal static void Attach()
        {
            // Grenade chain and both shotgun options are switched off each time Attach runs, while
            // the two infinite battery options keep their stored values.
            foreach (ConfigEntry<bool> c in new ConfigEntry<bool>[] { Opt.Run.GrenadeChain, Opt.Run.ShotgunOneShot, Opt.Run.ShotgunNoBattery })
                if (c.Value) c.Value = false;
            // TickStart is looked up by reflection whether public or not; if it isn't found, _fuse
            // stays null and AfterBlast does nothing.
            _fuse = typeof(ItemGrenade).GetMethod("TickStart", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            // The lambda reads the options when it is called, so later changes to them change its
            // result without attaching again.
            Hooks.For("Infinite Battery", () => Opt.Run.InfiniteBattery.Value || Opt.Me.InfiniteBattery.Value);
            Hooks.On(typeof(ItemBattery), "Update", typeof(Arsenal), null, "AfterBatteryStep");

            Hooks.For("Grenade Chain", () => Opt.Run.GrenadeChain.Value);
            Hooks.On(typeof(ItemGrenade), "TickEndRPC", typeof(Arsenal), null, "AfterBlast");

            Hooks.For("Shotgun One-Shot", () => Opt.Run.ShotgunOneShot.Value || Opt.Run.ShotgunNoBattery.Value);
            Hooks.On(typeof(ItemGun), "ShootBulletRPC", typeof(Arsenal), null, "AfterBullet");
            Hooks.On(typeof(ItemGun), "ShootRPC", typeof(Arsenal), "BeforeShot");
        }

        /// <summary>
        /// Matches the object name without regard to case. For example, "Gun Shotgun(Clone)" lowers
        /// to "gun shotgun(clone)" and contains "shotgun". A blank configured name is skipped,
        /// because Contains("") would match every gun.
        /// </summary>
        internal static bool IsShotgun(ItemGun gun)
        {
            if (gun == null) return false;
            string name = gun.name.ToLowerInvariant();
            string asked = (Opt.Make.ShotgunName.Value ?? string.Empty).Trim().ToLowerInvariant();
            return name.Contains("shotgun") || name.Contains("boomstick") || (asked.Length > 0 && name.Contains(asked));
        }

        static void AfterBatteryStep(ItemBattery __instance)
        {
            try
            {
                // A battery at or above 100 is left alone, so a full one is not written to again.
                if (__instance == null || __instance.batteryLife >= 100f) return;
                // The host applies the run option to every battery; any other player applies their
                // own option only to batteries whose photonView is theirs.
                bool keep = Game.World.Host ? Opt.Run.InfiniteBattery.Value : (Opt.Me.InfiniteBattery.Value && __instance.photonView != null && __instance.photonView.IsMine);
                if (keep) __instance.batteryLife = 100f;
            }
            catch (Exception) { }
        }

        static void AfterBlast(ItemGrenade __instance)
        {
            try
            {
                if (__instance == null || !Game.World.Host || !Opt.Run.GrenadeChain.Value || _fuse == null) return;
                Vector3 from = __instance.transform.position;
                float radius = Opt.Run.GrenadeRadius.Value;
                int most = Opt.Run.GrenadeMost.Value;

                foreach (ItemGrenade g in UnityEngine.Object.FindObjectsByType<ItemGrenade>(FindObjectsSortMode.None))
                {
                    // most caps how many grenades one blast sets off; zero or less sets off none.
                    if (most < 1) break;
                    // Skips the grenade that just went off and any already active, so none is
                    // started twice.
                    if (g == null || g == __instance || g.isActive) continue;
                    // Compares squared distances. With radius 5 the limit is 25, so a grenade
                    // offset by (3, 4, 0) has 25 and is still included.
                    if ((g.transform.position - from).sqrMagnitude > radius * radius) continue;
                    _fuse.Invoke(g, null);
                    most--;
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[grenade chain] " + e.Message); }
        }

        static void AfterBullet(ItemGun __instance)
        {
            try
            {
                if (!Game.World.Host || !Opt.Run.ShotgunOneShot.Value || !IsShotgun(__instance)) return;
                // Set after each shotgun bullet and never restored here.
                if (__instance.hurtCollider != null) __instance.hurtCollider.enemyDamage = 99999;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keyed by GetInstanceID. Each array holds batteryDrain, batteryDrainFullBar as 1 or 0,
        /// and batteryDrainFullBars, so the mixed fields fit in one float array.
        /// </summary>
        static readonly Dictionary<int, float[]> GunDrainBefore = new Dictionary<int, float[]>();

        static void BeforeShot(ItemGun __instance)
        {
            try
            {
                if (__instance == null || !Game.World.Host) return;
                int key = __instance.GetInstanceID();
                if (Opt.Run.ShotgunNoBattery.Value && IsShotgun(__instance))
                {
                    // Saved only when no entry exists yet, so later shots with zeroed values don't
                    // overwrite the originals.
                    if (!GunDrainBefore.ContainsKey(key)) GunDrainBefore[key] = new float[] { __instance.batteryDrain, __instance.batteryDrainFullBar ? 1f : 0f, __instance.batteryDrainFullBars };
                    __instance.batteryDrain = 0f;
                    __instance.batteryDrainFullBar = false;
                    __instance.batteryDrainFullBars = 0;
                    return;
                }
                // Reached when the option is off or the gun is not a shotgun. Only guns that were
                // zeroed have an entry, so other guns are left unchanged.
                float[] was;
                if (!GunDrainBefore.TryGetValue(key, out was)) return;
                __instance.batteryDrain = was[0];
                // The flag comes back from its 1 or 0 form, and the bar count is cast back to int.
                __instance.batteryDrainFullBar = was[1] > 0.5f;
                __instance.batteryDrainFullBars = (int)was[2];
                GunDrainBefore.Remove(key);
            }
            catch (Exception) { }
        }

        static MethodInfo _fuse;
    }
}
