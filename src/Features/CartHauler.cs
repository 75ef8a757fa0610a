/*
 * Once a second, while this client is host and a level is ready, the Hauler / Scout settings are
 * pushed onto the carts that Game.Census.Fill puts into Boxes. With No Limit on, each cart's
 * limits are saved the first time it is seen, then raised to the configured cap and size. Any full
 * cart that is now under the cap is reopened. With No Limit off, the saved limits are written back
 * and forgotten. Entering a level drops the saved limits and the last logged state, and Tell logs
 * a line only when the state key changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using AllInOneHost.Game;

namespace AllInOneHost.Features
{
    //
    //  Once a second the carts (ItemValuableBox) are told about the Hauler /
    //  Scout switch: No Limit lifts the worth a cart can carry and the largest
    //  size it takes, two settings pick which ones, and switching it off hands
    //  back what the carts had when it came on. A cart standing on full below a
    //  cap that went up is reopened. No Limit is applied on the host only.
    //
    internal static class CartHauler
    {
        private const float NoCeiling = 1e9f;
        /// <summary>
        /// Unscaled time of the last pass, so the once-a-second throttle ignores the game's time
        /// scale.
        /// </summary>
        private static float _lookAt;
        private static bool _wasInLevel;
        private static string _toldState = string.Empty;
        /// <summary>
        /// Each cart's limits as they were before its first raise, keyed by instance ID; an entry
        /// is never overwritten, so the originals survive every later pass.
        /// </summary>
        private static readonly Dictionary<int, Before> FirstValues = new Dictionary<int, Before>();
        private static readonly List<ItemValuableBox> Boxes = new List<ItemValuableBox>();

        //  StateSet is the game's own open/close.
        private static readonly MethodInfo SetState = typeof(ItemValuableBox).GetMethod(
            "StateSet", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private sealed class Before
        {
            internal float Value;
            internal ValuableVolume.Type Size;
        }

        internal static void Attach()
        {
            Hub.Join("Hauler", Frame);
        }

        private static void Frame()
        {
            float now = Time.unscaledTime;
            if (now - _lookAt < 1f)
            {
                return;
            }
            _lookAt = now;
            bool inLevel = World.LevelReady;
            // Instance IDs saved in the previous level no longer match any cart, so stepping into
            // a level starts fresh and logs its state again.
            if (inLevel && !_wasInLevel)
            {
                FirstValues.Clear();
                _toldState = string.Empty;
            }
            _wasInLevel = inLevel;
            if (World.Host && inLevel)
            {
                Apply();
            }
        }

        private static void Apply()
        {
            try
            {
                bool noLimit = Opt.Carts.HaulerNoLimit.Value;
                string sizes = Opt.Carts.HaulerSizes.Value ?? "All";
                // A negative setting is clamped to 0, and 0 below means no cap (NoCeiling).
                int thousands = Mathf.Max(0, Opt.Carts.HaulerCapThousands.Value);
                Game.Census.Fill(Boxes);
                if (Boxes.Count < 1)
                {
                    return;
                }
                if (!noLimit)
                {
                    // This is empty once everything has been restored, so later passes with No
                    // Limit off do nothing.
                    if (FirstValues.Count == 0)
                    {
                        return;
                    }
                    foreach (ItemValuableBox b in Boxes)
                    {
                        Before saved;
                        // A cart with no saved entry was never raised, so it is left alone.
                        if (b == null || !FirstValues.TryGetValue(b.GetInstanceID(), out saved))
                        {
                            continue;
                        }
                        try
                        {
                            b.valueLimit = saved.Value;
                            b.typeLimit = saved.Size;
                        }
                        catch (Exception) { }
                        // The entry is removed even if writing failed, so a restore is tried only
                        // once per cart.
                        FirstValues.Remove(b.GetInstanceID());
                    }
                    Tell("off", "[hauler] No Limit is off: the game's own limits are back");
                    return;
                }
                // Any setting other than "SmallOnly", including a null one read as "All", gives
                // VeryTall.
                ValuableVolume.Type smallestSize = sizes == "SmallOnly" ? ValuableVolume.Type.Small : ValuableVolume.Type.VeryTall;
                // For example, 50 gives 50000f and 0 gives 1e9f.
                float most = thousands > 0 ? thousands * 1000f : NoCeiling;
                foreach (ItemValuableBox b in Boxes)
                {
                    if (b == null)
                    {
                        continue;
                    }
                    int key = b.GetInstanceID();
                    if (!FirstValues.ContainsKey(key))
                    {
                        FirstValues[key] = new Before { Value = b.valueLimit, Size = b.typeLimit };
                    }
                    try
                    {
                        b.valueLimit = most;
                        b.typeLimit = smallestSize;
                    }
                    catch (Exception) { }
                    // This runs after the cap is raised, so the check compares the cart against
                    // the new limit.
                    Reopen(b, most);
                }
                // The key, such as "All/50", changes when either setting changes, and that logs a
                // new line.
                Tell(sizes + "/" + thousands,
                    "[hauler] No Limit is on (sizes " + sizes + ", most "
                    + (thousands > 0 ? "$" + (thousands * 1000).ToString("N0") : "no limit") + ")");
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[hauler] " + e.Message);
            }
        }

        private static void Tell(string state, string line)
        {
            if (state == _toldState)
            {
                return;
            }
            _toldState = state;
            HostPlugin.Journal.LogInfo(line);
        }

        //
        //  A cart standing on full whose value is now below the cap is set back
        //  to idle so it opens again.
        //
        private static void Reopen(ItemValuableBox box, float most)
        {
            try
            {
                // For example, under a 50000 cap a full cart worth 30000 reopens, while one worth
                // 60000 stays full.
                if (SetState == null || box.currentState != ItemValuableBox.State.Full
                    || box.CurrentValue >= most)
                {
                    return;
                }
                SetState.Invoke(box, new object[] { ItemValuableBox.State.Idle });
                HostPlugin.Journal.LogInfo("[hauler] a Hauler / Scout stood on full at $"
                    + box.CurrentValue.ToString("N0") + " under the new limit: open again");
            }
            catch (Exception) { }
        }
    }
}
