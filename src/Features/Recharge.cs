/*
 * Lets the host's charging station charge batteries across the lobby or the truck by hooking the
 * station's charge-area check and adding qualifying batteries to its charging list. At most once a
 * second the scene's batteries are gathered and marked as inside: either every battery, or only
 * those in the truck. On each check, inside batteries that are below full and not on the skip list
 * are queued. ID sets track which batteries count as inside, which are charging and which have
 * been announced full, and all of them are cleared when a new level generator appears. The skip
 * words and a catalogue of battery items are cached until their source changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AllInOneHost.Game;
using HarmonyLib;
using UnityEngine;

namespace AllInOneHost.Features
{
    internal static class Recharge
    {
        /// <summary>
        /// Seconds between battery scans, measured on Time.time.
        /// </summary>
        private const float Rescan = 1f;
        /// <summary>
        /// Parsed skip words; set to null whenever the skip setting changes, so the next lookup
        /// reads it again.
        /// </summary>
        private static List<string> _skipped;
        private static List<KeyValuePair<string, string>> _catalogue;
        /// <summary>
        /// The Wares.Stamp value the catalogue was built against.
        /// </summary>
        private static int _catalogueStamp;
        private static float _rescanAt;
        /// <summary>
        /// Instance ID of the last LevelGenerator seen, or 0 when there is none; a change means a
        /// new level.
        /// </summary>
        private static int _levelId;
        /// <summary>
        /// Set by the first error in BeforeCharging, so only that error is logged.
        /// </summary>
        private static bool _complained;

        internal static void Attach()
        {
            Hooks.For("Auto Recharge", () => Opt.Run.Recharge.Value);
            // Hooks BeforeCharging onto ChargingStation.ChargeAreaCheck.
            Hooks.On(typeof(ChargingStation), "ChargeAreaCheck", typeof(Recharge), nameof(BeforeCharging), null, null);
            // Any edit to the skip setting, from the menu or from SetSkipped, drops the cached
            // words.
            Opt.Run.RechargeSkip.SettingChanged += (sender, args) => _skipped = null;
        }

        private static bool Working
        {
            // Runs only for the host, and only with Auto Recharge on.
            get { return Opt.Run.Recharge.Value && World.Host; }
        }

        private static string GameName(ItemBattery battery)
        {
            try
            {
                // The item's asset name is preferred; the scene object's name used as a fallback
                // may carry '(Clone)', which Plain strips.
                var attributes = battery.GetComponent<ItemAttributes>();
                if (attributes != null && attributes.item != null)
                {
                    return attributes.item.name;
                }
            }
            catch (Exception)
            {
                // Falls back to the object's own name.
            }
            return battery.name;
        }

        private static void BeforeCharging(ChargingStation __instance)
        {
            try
            {
                // The shop never recharges; the lobby always does, and a level does only when
                // RechargeInLevels is on.
                if (__instance == null || !Working || SemiFunc.RunIsShop())
                {
                    return;
                }
                var lobby = SemiFunc.RunIsLobby();
                if (!lobby && (!Opt.Run.RechargeInLevels.Value || !SemiFunc.RunIsLevel()))
                {
                    return;
                }

                var level = LevelGenerator.Instance == null ? 0 : LevelGenerator.Instance.GetInstanceID();
                if (level != _levelId)
                {
                    // A new generator instance resets every tracked battery and forces an
                    // immediate scan, so IDs from the previous level are not carried over.
                    _levelId = level;
                    Batteries.Clear();
                    Inside.Clear();
                    Filling.Clear();
                    Topped.Clear();
                    _rescanAt = 0f;
                }
                // Scans at most once per Rescan seconds. In the lobby, or with RechargeTruckOnly
                // off, every battery counts as inside.
                if (Time.time >= _rescanAt)
                {
                    _rescanAt = Time.time + Rescan;
                    LookAround(lobby || !Opt.Run.RechargeTruckOnly.Value);
                }

                var queue = __instance.itemsCharging;
                // When the station has no charge left, nothing is queued, though the scan above
                // still runs.
                if (__instance.chargeFloat <= 0f || queue == null)
                {
                    return;
                }
                // Batteries holds every battery found, not only the inside ones, so Offer can also
                // clear the state of batteries that left.
                foreach (var battery in Batteries)
                {
                    Offer(battery, queue);
                }
            }
            catch (Exception error)
            {
                if (_complained)
                {
                    return;
                }
                _complained = true;
                HostPlugin.Journal.LogWarning("[recharge] " + error.Message);
            }
        }

        /// <summary>
        /// Moves one battery through its states: outside, it is forgotten; below full, it is queued
        /// and marked as filling; on reaching full after filling, it is announced once.
        /// </summary>
        private static void Offer(ItemBattery battery, List<ItemBattery> queue)
        {
            if (battery == null)
            {
                return;
            }
            var id = battery.GetInstanceID();
            // A battery that left the zone loses its Topped and Filling marks, so coming back
            // later starts it fresh.
            if (!Inside.Contains(id))
            {
                Topped.Remove(id);
                Filling.Remove(id);
                return;
            }
            var label = GameName(battery);
            if (IsSkipped(label))
            {
                return;
            }
            var once = Opt.Run.RechargeOnce.Value;
            // Filling.Remove returns false for a battery that was already full when found, so such
            // batteries are neither announced nor marked as topped.
            if (battery.batteryLife >= 100f)
            {
                // Reported once, when a battery that was charging reaches full.
                if (!Filling.Remove(id))
                {
                    return;
                }
                // With RechargeOnce on, a battery that filled up is not queued again while it
                // stays inside, even after it drains; for example, one charged to 100 and then
                // used down to 60 stays at 60 until it leaves the zone and comes back.
                if (once)
                {
                    Topped.Add(id);
                }
                if (Opt.Run.RechargeLog.Value)
                {
                    HostPlugin.Journal.LogInfo("[recharge] " + Maker.ItemLabel(label) + " is full");
                }
                return;
            }
            if (once && Topped.Contains(id))
            {
                return;
            }
            // Checked first so the station's list never holds the same battery twice.
            if (!queue.Contains(battery))
            {
                queue.Add(battery);
            }
            // HashSet.Add is true only the first time, so the charging line is logged once per
            // charge, for example showing 40% for a battery found at 40.
            if (Filling.Add(id) && Opt.Run.RechargeLog.Value)
            {
                HostPlugin.Journal.LogInfo("[recharge] charging " + Maker.ItemLabel(label) + " (" + Mathf.RoundToInt(battery.batteryLife) + "%)");
            }
        }

        private static void LookAround(bool everyBattery)
        {
            // Batteries and Inside are rebuilt on every scan, while Filling and Topped carry over
            // so the once-per-charge messages still work across scans.
            Batteries.Clear();
            Inside.Clear();
            // Census.Fill loads the scene's batteries into the reused Found list; null entries are
            // skipped below.
            Census.Fill(Found);
            foreach (var battery in Found)
            {
                if (battery == null)
                {
                    continue;
                }
                Batteries.Add(battery);
                if (everyBattery || InTruck(battery))
                {
                    Inside.Add(battery.GetInstanceID());
                }
            }
        }

        private static readonly List<ItemBattery> Batteries = new List<ItemBattery>();
        private static readonly List<ItemBattery> Found = new List<ItemBattery>();
        private static readonly HashSet<int> Inside = new HashSet<int>();
        private static readonly HashSet<int> Filling = new HashSet<int>();
        private static readonly HashSet<int> Topped = new HashSet<int>();

        /// <summary>
        /// Normalizes names for skip matching: removes '(Clone)', lowercases, drops a leading 'item
        /// ' and then every space, so 'Item Drone Zap(Clone)' becomes 'dronezap'.
        /// </summary>
        private static string Plain(string raw)
        {
            var word = (raw ?? string.Empty).Replace("(Clone)", string.Empty).Trim().ToLowerInvariant();
            if (word.StartsWith("item ", StringComparison.Ordinal))
            {
                word = word.Remove(0, "item ".Length);
            }
            return word.Replace(" ", string.Empty);
        }

        /// <summary>
        /// Parses the comma-separated skip setting once and caches it, dropping empty pieces and
        /// duplicates that remain after Plain.
        /// </summary>
        private static List<string> Skipped()
        {
            if (_skipped != null)
            {
                return _skipped;
            }
            _skipped = new List<string>();
            foreach (var piece in (Opt.Run.RechargeSkip.Value ?? string.Empty).Split(','))
            {
                var word = Plain(piece);
                if (word.Length >= 1 && !_skipped.Contains(word))
                {
                    _skipped.Add(word);
                }
            }
            return _skipped;
        }

        /// <summary>True when a battery's name contains one of the words
        /// on the host's skip list.</summary>
        internal static bool IsSkipped(string gameName)
        {
            var plain = Plain(gameName);
            // Matching is by substring, so the word 'drone' also skips 'dronezap'; an empty name
            // is never skipped.
            return plain.Length >= 1 && Skipped().Any(word => plain.Contains(word));
        }

        /// <summary>Adds or removes one battery from the host's skip list.</summary>
        internal static void SetSkipped(string gameName, bool skip)
        {
            var plain = Plain(gameName);
            // Every skip word contained in the name is removed, so unskipping 'dronezap' also
            // drops a broader 'drone' entry; skipping first removes those words and then adds the
            // full name.
            var keep = Skipped().Where(word => !plain.Contains(word)).ToList();
            if (skip)
            {
                keep.Add(plain);
            }
            // Stored with ', ' separators; Skipped splits on the commas and Plain trims the
            // pieces.
            Opt.Run.RechargeSkip.Value = string.Join(", ", keep);
            _skipped = null;
        }

        /// <summary>Every item the game has that carries a battery, as pairs of
        /// internal name and shown name sorted by the shown name. The list is
        /// rebuilt only when the game's item list changes.</summary>
        internal static List<KeyValuePair<string, string>> ChargeableItems()
        {
            // A cached empty list is never reused, so the scan repeats until items are found.
            if (_catalogue != null && _catalogue.Count >= 1 && _catalogueStamp == Wares.Stamp)
            {
                return _catalogue;
            }
            var found = new List<KeyValuePair<string, string>>();
            try
            {
                var stats = StatsManager.instance;
                if (stats == null || stats.itemDictionary == null)
                {
                    return found;
                }
                foreach (var item in stats.itemDictionary.Values)
                {
                    GameObject prefab = null;
                    try
                    {
                        // Reading the prefab can throw; items for which it does are left out.
                        prefab = item != null && item.prefab != null ? item.prefab.Prefab : null;
                    }
                    catch (Exception)
                    {
                        prefab = null;
                    }
                    // Inactive children are searched as well, so a battery on a disabled child
                    // still counts.
                    if (prefab != null && prefab.GetComponentInChildren<ItemBattery>(true) != null)
                    {
                        found.Add(new KeyValuePair<string, string>(item.name, Wares.Name(item)));
                    }
                }
                found.Sort((left, right) => string.Compare(left.Value, right.Value, StringComparison.OrdinalIgnoreCase));
                if (found.Count >= 1)
                {
                    HostPlugin.Journal.LogInfo("[recharge] the game has " + found.Count + " item(s) with a battery");
                }
            }
            catch (Exception error)
            {
                HostPlugin.Journal.LogWarning("[recharge] battery items: " + error.Message);
            }
            // Whatever was gathered, even after an error, is cached against the current stamp.
            _catalogue = found;
            _catalogueStamp = Wares.Stamp;
            return found;
        }

        /// <summary>True when the avatar stands within the truck's room.</summary>
        private static bool StandsInTruck(PlayerAvatar who)
        {
            return who != null && who.RoomVolumeCheck != null && who.RoomVolumeCheck.inTruck;
        }

        /// <summary>True when the battery lies in the truck's room, or is held
        /// by a player standing in the truck.</summary>
        private static bool InTruck(ItemBattery battery)
        {
            try
            {
                // The room volume at the battery's position decides first; a failed lookup falls
                // through to the holder checks.
                if (SemiFunc.GetRoomVolumeAtPosition(battery.transform.position, out var room, out _) && room != null && room.Truck)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Decided below from the battery's holder instead.
            }
            try
            {
                var equippable = battery.GetComponent<ItemEquippable>();
                // An equipped battery is matched to its owner by photon view ID, and if that
                // player is found, their position alone decides.
                if (equippable != null && equippable.isEquipped)
                {
                    var owner = equippable.ownerPlayerId;
                    var holder = World.Everyone().FirstOrDefault(p => p != null && p.photonView != null && p.photonView.ViewID == owner);
                    if (holder != null)
                    {
                        return StandsInTruck(holder);
                    }
                }
                // A grabbed battery counts as inside when any player grabbing it stands in the
                // truck.
                var body = battery.GetComponent<PhysGrabObject>();
                if (body != null && body.playerGrabbing != null)
                {
                    if (body.playerGrabbing.Any(hand => hand != null && StandsInTruck(hand.playerAvatar)))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // Undecided: treated as outside the truck.
            }
            return false;
        }
    }
}
