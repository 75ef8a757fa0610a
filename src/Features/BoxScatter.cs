/*
 * Controls how many cosmetic boxes the host's level set-up places. Attach rewrites the set-up
 * coroutine so that its one 0..100 chance roll goes through Chance, then hooks the set-up start to
 * roll a goal, the loop-count getters to set the game's pass counts, and each box spawn to steer
 * its rarity and count the boxes that really appeared. The fields _levelOn, _goal and _made carry
 * that state between the hooks, and BeforeLevelLoot resets them per level. PlaceAgain removes
 * untouched boxes mid-level and spawns a fresh goal through the same hooked spawn method. During
 * an extraction, the clamped loop count comes from ExtractCeiling, and clients read the host's
 * shared on/off flag in AllCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using AllInOneHost.Game;
using AllInOneHost.Net;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Features
{
    // Cosmetics On Map: the host decides how many cosmetic boxes each level gets.
    // The game's 0..100 chance roll in the set-up is swapped for Chance, and the loop
    // counts are steered so that the level gets exactly its goal.
    internal static class BoxScatter
    {
        // What the game itself owns per level.
        internal const int Most = 10;

        // A box further than this from its spawn position has been carried away
        private const float Moved = 2f;

        /// <summary>
        /// True only while the current level is being steered; BeforeLevelLoot sets it per level
        /// and PlaceAgain switches it on.
        /// </summary>
        private static bool _levelOn;

        /// <summary>
        /// Whether the chance-roll rewrite succeeded; when false, Attach installs none of the other
        /// hooks, and AllCount and ShareFlag report the feature as off.
        /// </summary>
        private static bool _rewritten;

        // While GameLoops asks, the clamped count is the game's own
        private static bool _plainCount;

        // While a box is extracted, the clamped count comes from ExtractCeiling
        private static bool _extracting;

        // The goal for this level, and how many boxes were placed towards it
        private static int _goal;
        /// <summary>
        /// Counts only spawns that raised the director's target amount (see AfterBox), so failed
        /// placements do not use up the goal.
        /// </summary>
        private static int _made;

        /// <summary>
        /// The set-up method itself; the enumerator's MoveNext is looked up from it, because the
        /// chance roll sits in the coroutine body, not in SetupHost.
        /// </summary>
        private static MethodBase _setupHost;
        private static MethodBase _setupSteps;
        private static MethodBase _spawnOne;

        /// <summary>
        /// Lets callers outside this class see whether the rewrite took hold.
        /// </summary>
        internal static bool Ready => _rewritten;

        internal static void Attach()
        {
            // Registers the feature with its switch before any patching, so it is known even when
            // the rewrite fails below.
            Hooks.For("Cosmetics On Map", () => Opt.Run.MapBoxes.Value);

            _setupHost = AccessTools.Method(typeof(ValuableDirector), "SetupHost");
            // MoveNext is only looked up when SetupHost was found; a null here is passed on to
            // Hooks.Rewrite.
            _setupSteps = _setupHost != null ? AccessTools.EnumeratorMoveNext(_setupHost) : null;
            _spawnOne = AccessTools.Method(typeof(ValuableDirector), "SpawnCosmeticWorldObject");

            _rewritten = Hooks.Rewrite(_setupSteps, "ValuableDirector.SetupHost (steps)",
                typeof(BoxScatter), nameof(SwapChanceRoll));

            // Without the rewrite, the chance roll can't be steered, so none of the other hooks
            // are installed and the game keeps its own spawning.
            if (!_rewritten)
            {
                HostPlugin.Journal.LogWarning("[boxes] the game's box spawning was not found: "
                    + "Cosmetics On Map stays the game's own");
                return;
            }

            Hooks.On(_setupHost, "ValuableDirector.SetupHost", typeof(BoxScatter),
                nameof(BeforeLevelLoot));
            Hooks.On(typeof(ValuableDirector), "CosmeticWorldObjectLevelLoopsGet",
                typeof(BoxScatter), after: nameof(AfterLoops));
            Hooks.On(typeof(ValuableDirector), nameof(ValuableDirector.CosmeticWorldObjectLevelLoopsClampedGet),
                typeof(BoxScatter), after: nameof(AfterClampedLoops));
            Hooks.On(_spawnOne, "ValuableDirector.SpawnCosmeticWorldObject", typeof(BoxScatter),
                nameof(BeforeBox), nameof(AfterBox));
            // A finalizer is used rather than a postfix so that _extracting is cleared even when
            // ExtractRPC throws.
            Hooks.On(typeof(CosmeticWorldObject), "ExtractRPC",
                typeof(BoxScatter), nameof(BeforeExtract), cleanup: nameof(AfterExtract));
            // A change of the switch mid-room is shared at once; ShareFlag itself skips values
            // already sent for this room.
            Opt.Run.MapBoxes.SettingChanged += (sender, args) => ShareFlag();
        }

        /// <summary>
        /// Steering also needs host status at call time, so a client never alters rolls or counts
        /// even if _levelOn stayed set.
        /// </summary>
        private static bool Steering => _levelOn && Game.World.Host;

        // A goal between the configured minimum and maximum, both clamped to 0..Most
        private static int RollGoal()
        {
            var low = Mathf.Clamp(Opt.Run.MapBoxMin.Value, 0, Most);
            var high = Mathf.Clamp(Opt.Run.MapBoxMax.Value, 0, Most);
            if (high < low)
            {
                var swap = low;
                low = high;
                high = swap;
            }
            // The int Random.Range excludes its upper bound, hence high + 1. Example: min 3 and
            // max 12 clamp to 3..10, and the roll gives 3 to 10 inclusive.
            return Mathf.Clamp(UnityEngine.Random.Range(low, high + 1), 0, Most);
        }

        private static void BeforeLevelLoot()
        {
            try
            {
                // _made is reset before the early returns, so a stale count from the previous
                // level never carries over.
                _made = 0;
                // Runs on every level set-up, so a host that has just entered a room shares the
                // flag even when the feature is off.
                ShareFlag();
                _levelOn = Game.World.Host && Opt.Run.MapBoxes.Value;
                if (!_levelOn) return;

                // When another mod patches any of the same three methods, this level is left to
                // the game rather than combining both changes.
                if (Hooks.OthersOn(_setupSteps) || Hooks.OthersOn(_setupHost) || Hooks.OthersOn(_spawnOne))
                {
                    _levelOn = false;
                    HostPlugin.Journal.LogInfo("[boxes] another mod changes the same box spawning: "
                        + "Cosmetics On Map stays out of this level");
                    return;
                }

                _goal = RollGoal();
                HostPlugin.Journal.LogInfo($"[boxes] this level gets {_goal} cosmetic box(es) "
                    + $"({Opt.Run.MapBoxMin.Value} to {Opt.Run.MapBoxMax.Value})");
            }
            catch (Exception) { _levelOn = false; }
        }

        // The set-up's single Random.Range(0, 100) call becomes a call to Chance
        private static IEnumerable<HarmonyLib.CodeInstruction> SwapChanceRoll(IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            // The instruction list is materialised so that each call can be checked against the
            // two instructions that come before it.
            var steps = instructions.ToList();
            var randomRange = AccessTools.Method(typeof(UnityEngine.Random), nameof(UnityEngine.Random.Range),
                new[] { typeof(int), typeof(int) });
            var gate = AccessTools.Method(typeof(BoxScatter), nameof(Chance));

            var rolls = new List<int>();
            // Starts at 2 because each candidate call needs two preceding instructions that load
            // its arguments.
            for (var i = 2; i < steps.Count; i++)
            {
                if (!steps[i].Calls(randomRange)) continue;
                // Only a call with literal arguments 0 and 100 counts; arguments loaded in any
                // other way give null from Constant and are skipped.
                if (Constant(steps[i - 2]) != 0 || Constant(steps[i - 1]) != 100) continue;
                rolls.Add(i);
            }
            // Zero or several matches throw, so the rewrite is never applied to a guessed call
            // site.
            if (rolls.Count != 1)
                throw new InvalidOperationException("SetupHost holds " + rolls.Count + " chance rolls of 0-100 (one expected)");

            // Chance has the same (int, int) to int signature as Random.Range, so only the call
            // target changes and the stack stays as it was.
            steps[rolls[0]].operand = gate;
            return steps;
        }

        /// <summary>
        /// Reads an int literal from the three load forms handled here; any other opcode, including
        /// the short forms for 1 to 8 and -1, gives null.
        /// </summary>
        private static int? Constant(HarmonyLib.CodeInstruction step)
        {
            if (step.opcode == OpCodes.Ldc_I4_0) return 0;
            if (step.opcode == OpCodes.Ldc_I4_S) return Convert.ToInt32(step.operand);
            if (step.opcode == OpCodes.Ldc_I4) return Convert.ToInt32(step.operand);
            return null;
        }

        // Below the goal every roll wins, at the goal every roll loses
        internal static int Chance(int lowest, int highest)
        {
            // The game's roll is always drawn first, so the random sequence advances the same way
            // whether steering is on or off.
            var own = UnityEngine.Random.Range(lowest, highest);
            if (!Steering) return own;
            // 99999 lies above, and lowest - 1 (that is -1 for 0..100) below, every value the
            // game's own roll can return.
            if (_made >= _goal) return 99999;
            return lowest - 1;
        }

        private static void AfterLoops(ref int __result)
        {
            // The goal is replaced before clamping; for example, goal 5 gives 4, and goal 0 gives
            // -1.
            if (Steering) __result = _goal - 1;
        }

        private static void AfterClampedLoops(ValuableDirector __instance, ref int __result)
        {
            // Checked first because ExtractCeiling calls GameLoops, which re-enters this getter;
            // without this check, the call would recurse into ExtractCeiling.
            if (_plainCount) return;
            // This branch does not depend on Steering, so it also applies on clients and on levels
            // that are not steered.
            if (_extracting)
            {
                __result = ExtractCeiling(__instance);
                return;
            }
            // Example: goal 4 gives 11, and goal 0 gives -1.
            if (Steering) __result = _goal < 1 ? -1 : _goal * 3 - 1;
        }

        /// <summary>
        /// Harmony binds these parameters by name to the spawn method's own arguments; the ref on
        /// the rarity lets ChooseKind change the kind before the game uses it.
        /// </summary>
        private static void BeforeBox(ValuableDirector __instance, ref SemiFunc.Rarity _cosmeticRarity,
            int[] _volumeIndex, List<ValuableVolume>[] _volumes, out int __state)
        {
            // The target amount before the spawn goes to AfterBox through __state, so that
            // AfterBox can tell whether this call placed a box.
            __state = __instance == null ? 0 : __instance.cosmeticWorldObjectTargetAmount;
            try
            {
                ChooseKind(__instance, ref _cosmeticRarity, _volumeIndex, _volumes);
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning($"[boxes] kind of box: {e.Message}; the game's own pick stays");
            }
        }

        private static void AfterBox(ValuableDirector __instance, int __state)
        {
            try
            {
                // A spawn that found no spot leaves the target amount unchanged and is not
                // counted.
                if (!Steering || __instance == null || __instance.cosmeticWorldObjectTargetAmount <= __state) return;
                _made++;
                HostPlugin.Journal.LogInfo($"[boxes] cosmetic box {_made} of {_goal} placed");
            }
            catch (Exception) { }
        }

        // The configured weight per rarity, 0..100
        private static int WeightFor(int kind)
        {
            if (kind == 0) return UnityEngine.Mathf.Clamp(Opt.Run.WeightCommon.Value, 0, 100);
            if (kind == 1) return UnityEngine.Mathf.Clamp(Opt.Run.WeightUncommon.Value, 0, 100);
            if (kind == 2) return UnityEngine.Mathf.Clamp(Opt.Run.WeightRare.Value, 0, 100);
            if (kind == 3) return UnityEngine.Mathf.Clamp(Opt.Run.WeightLegendary.Value, 0, 100);
            return 0;
        }

        // Whether the volume type of this kind still has a free spot
        private static bool RoomFor(ValuableDirector loot, int kind, int[] used,
            List<ValuableVolume>[] spots)
        {
            try
            {
                // The cast to object compares the plain reference instead of going through Unity's
                // overloaded null check.
                var setups = (object)loot != null ? loot.cosmeticWorldObjectSetups : null;
                if (setups == null || used == null || spots == null
                    || kind < 0 || kind >= setups.Count || setups[kind] == null) return false;

                // The setup's volume type is the index into both spots and used; used[volume] is
                // the number already taken from spots[volume], so room means that number is below
                // the list's length.
                var volume = (int)setups[kind].volume;
                return volume >= 0 && volume < spots.Length && volume < used.Length
                    && spots[volume] != null && used[volume] >= 0 && used[volume] < spots[volume].Count;
            }
            catch (Exception) { return false; }
        }

        // The kind: weighted when the weights are on, otherwise the game's pick, and
        // a kind without a free spot falls back to the first one that has room
        private static void ChooseKind(ValuableDirector loot, ref SemiFunc.Rarity kind,
            int[] used, List<ValuableVolume>[] spots)
        {
            // Once the goal is reached, the game's own pick stays, since Chance already refuses
            // further boxes.
            if (!Steering || _made >= _goal || loot == null || used == null || spots == null) return;
            var setups = loot.cosmeticWorldObjectSetups;
            if (setups == null) return;

            if (Opt.Run.MapBoxWeights.Value)
            {
                var weighted = new List<System.Collections.Generic.KeyValuePair<int, int>>();
                var totalWeight = 0;
                // The setup index doubles as the rarity value, and only the first four setups have
                // a configured weight.
                for (int i = 0; i < Math.Min(4, setups.Count); i++)
                {
                    var weight = WeightFor(i);
                    if (weight < 1 || !Enum.IsDefined(typeof(SemiFunc.Rarity), i)
                        || setups[i] == null || !RoomFor(loot, i, used, spots)) continue;
                    weighted.Add(new System.Collections.Generic.KeyValuePair<int, int>(i, weight));
                    totalWeight += weight;
                }
                if (weighted.Count >= 1 && totalWeight >= 1)
                {
                    // Walks the cumulative weights. Example: weights 50, 30, 20 give a total of
                    // 100; a roll of 65 is not below 50, leaves 15, which is below 30, so the
                    // second entry is chosen.
                    var roll = UnityEngine.Random.Range(0, totalWeight);
                    // Default to the last candidate; with roll below totalWeight, the loop always
                    // breaks first.
                    var chosen = weighted[weighted.Count - 1].Key;
                    foreach (var pair in weighted)
                    {
                        if (roll < pair.Value) { chosen = pair.Key; break; }
                        roll -= pair.Value;
                    }
                    kind = (SemiFunc.Rarity)chosen;
                    return;
                }
            }

            // Without usable weights, the game's pick stays if its volume type still has a free
            // spot; otherwise the first defined rarity with room is taken, and if none has room
            // the kind is left unchanged.
            if (RoomFor(loot, (int)kind, used, spots)) return;
            for (int i = 0; i < setups.Count; i++)
            {
                if (!Enum.IsDefined(typeof(SemiFunc.Rarity), i) || setups[i] == null) continue;
                if (RoomFor(loot, i, used, spots)) { kind = (SemiFunc.Rarity)i; return; }
            }
        }

        private static void BeforeExtract()
        {
            _extracting = true;
        }

        private static Exception AfterExtract(System.Exception __exception)
        {
            _extracting = false;
            // Returning the caught exception, rather than null, lets Harmony rethrow it, so the
            // finalizer only resets the flag.
            return __exception;
        }

        // On the host its own setting, on a client what the host has shared
        internal static bool AllCount()
        {
            try
            {
                if (Game.World.Host) return _rewritten && Opt.Run.MapBoxes.Value;
                // A client reads the value that ShareFlag writes under the same key; any failure
                // counts as off.
                return Wire.Text(Wire.Boss, "aio:boxfree") == "1";
            }
            catch (Exception) { return false; }
        }

        // The host shares whether the feature is on, once per room and value
        internal static void ShareFlag()
        {
            try
            {
                if (!Game.World.Host || !Wire.InRoom) return;
                var flag = _rewritten && Opt.Run.MapBoxes.Value ? "1" : "0";
                // The key pairs room and value, so a new room or a changed switch sends again,
                // while repeated calls in the same state do nothing. Example: room A with the
                // feature on gives A/1.
                var sent = Wire.RoomName + "/" + flag;
                if (sent == _flagSent) return;
                _flagSent = sent;
                Wire.Put("aio:boxfree", flag);
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning($"[boxes] flag: {e.Message}"); }
        }

        // The game's own clamped loop count, without the steering
        internal static int GameLoops(ValuableDirector loot)
        {
            // The try/finally resets the flag even when the getter throws, so later calls are
            // steered again.
            _plainCount = true;
            try
            {
                return loot != null ? loot.CosmeticWorldObjectLevelLoopsClampedGet() : 0;
            }
            catch (Exception) { return 0; }
            finally { _plainCount = false; }
        }

        private static int ExtractCeiling(ValuableDirector loot)
        {
            // 1073741823 is effectively no limit
            if (AllCount() || ShopClaim.CountsHere) return 1073741823;
            // Without the no-limit case, the ceiling is the larger of the game's own count and
            // target - 1. Example: game loops 2 and target 5 give 4.
            var gameLoops = GameLoops(loot);
            var target = loot != null ? loot.cosmeticWorldObjectTargetAmount : 0;
            if (target >= 1) return Math.Max(gameLoops, target - 1);
            return gameLoops;
        }

        private static bool InCart(CosmeticWorldObject box, List<PhysGrabCart> carts)
        {
            try
            {
                var grab = box.physGrabObject;
                foreach (var cart in carts)
                {
                    if (!cart) continue;
                    // A box counts as in a cart when the cart lists its grab object, or when a
                    // collider under it overlaps the cart's inner box.
                    if (grab != null && cart.itemsInCart != null && cart.itemsInCart.Contains(grab)) return true;

                    var inside = cart.inCart;
                    if (!inside) continue;
                    // OverlapBox takes half extents, hence half the local scale of the cart's
                    // inner transform.
                    foreach (var hit in Physics.OverlapBox(inside.position, inside.localScale * 0.5f, inside.rotation))
                    {
                        if (hit != null && hit.GetComponentInParent<CosmeticWorldObject>() == box) return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        // Why a box stays where it is, or null when it may be replaced
        private static string StaysBecause(CosmeticWorldObject box, List<PhysGrabCart> carts)
        {
            // The checks run in a fixed order, so each kept box is counted under only the first
            // reason that applies.
            if (box.inExtraction) return "extraction";
            if (InCart(box, carts)) return "cart";
            var grab = box.physGrabObject;
            if (grab != null && grab.playerGrabbing != null && grab.playerGrabbing.Count >= 1) return "held";
            // Squared distances avoid a square root; moving more than 2 units, that is a squared
            // distance above 4, marks the box as claimed.
            if ((box.transform.position - box.spawnPosition).sqrMagnitude > Moved * Moved) return "claimed";
            return null;
        }

        // The button: takes away boxes nobody uses and places a freshly rolled goal
        internal static string PlaceAgain()
        {
            try
            {
                if (!Game.World.Host) return "Only the host can do this.";
                if (!_rewritten) return "Not available in this game version (details in the log).";
                if (!Opt.Run.MapBoxes.Value) return "Switch on Cosmetics On Map first.";

                var loot = ValuableDirector.instance;
                if (loot == null || !Game.World.LevelReady || !Game.World.RunLevel)
                    return "Only works inside a level.";
                if (_spawnOne == null || loot.cosmeticWorldObjectSetups == null
                    || loot.cosmeticWorldObjectSetups.Count == 0)
                    return "Not available in this game version (details in the log).";

                // The new goal follows the same min/max rules as at level start.
                var planned = RollGoal();
                // The target before removal is kept so that the final count can be rebuilt from
                // it, taken and made.
                var before = Mathf.Max(0, loot.cosmeticWorldObjectTargetAmount);

                var carts = Game.Carts.All().Where(cart => cart != null).ToList();
                var staying = new List<CosmeticWorldObject>();
                var because = new Dictionary<string, int>
                    { { "extraction", 0 }, { "cart", 0 }, { "held", 0 }, { "claimed", 0 } };

                var taken = 0;
                foreach (var box in UnityEngine.Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None))
                {
                    if (!box) continue;

                    string reason;
                    try { reason = StaysBecause(box, carts); }
                    catch (Exception) { reason = "claimed"; }
                    if (reason != null)
                    {
                        staying.Add(box);
                        because[reason] += 1;
                        continue;
                    }

                    try
                    {
                        // A box without a grab object can't be destroyed this way; it stays but is
                        // not counted in because, so kept in the log omits it.
                        if (box.physGrabObject == null) staying.Add(box);
                        else { box.physGrabObject.DestroyPhysGrabObject(); taken++; }
                    }
                    catch (Exception e)
                    {
                        staying.Add(box);
                        HostPlugin.Journal.LogWarning($"[boxes] apply now, a box stayed: {e.Message}");
                    }
                }

                // Free spots are computed after removal, so that the destroyed boxes no longer
                // block their spots.
                var spare = FreeSpots(staying);
                var used = new int[spare.Length];

                // Sets the steering state, so that the hooked spawn below goes through ChooseKind
                // and AfterBox exactly as during set-up; _levelOn stays on afterwards.
                _levelOn = true;
                _goal = planned;
                _made = 0;

                var made = 0;
                var tries = 0;
                // Up to three tries per planned box, so spawns that place nothing still end the
                // loop.
                while (made < planned && tries < planned * 3)
                {
                    tries++;
                    ValuableDirector.CosmeticWorldObjectSetup picked = null;
                    float best = -1f;
                    foreach (var setup in loot.cosmeticWorldObjectSetups)
                    {
                        if (setup == null) continue;
                        // Each setup's chance is its curve at 1 times 100, rounded; the highest
                        // roll in 0..chance-1 wins, and with equal rolls the earlier setup stays.
                        int chance = setup.chanceCurve != null
                            ? Mathf.RoundToInt(setup.chanceCurve.Evaluate(1f) * 100f) : 0;
                        // With a chance of 0 or less, Range(0, 0) returns 0, so such a setup still
                        // takes part, and as the first one it beats the initial best of -1.
                        int roll = UnityEngine.Random.Range(0, Mathf.Max(chance, 0));
                        if (roll <= best) continue;
                        best = roll;
                        picked = setup;
                    }
                    if (picked == null) break;
                    var stepped = loot.cosmeticWorldObjectTargetAmount;
                    loot.SpawnCosmeticWorldObject(picked.rarity, used, spare);
                    if (loot.cosmeticWorldObjectTargetAmount > stepped) made++;
                }
                // Example: a target of 6 before, 4 taken and 3 made give 5; Max keeps the removed
                // part from going below zero.
                loot.cosmeticWorldObjectTargetAmount = Mathf.Max(0, before - taken) + made;

                try
                {
                    // In multiplayer, the corrected target goes to every client, including the
                    // host; a failure there is only logged.
                    if (loot.PhotonView != null && SemiFunc.IsMultiplayer())
                        loot.PhotonView.RPC("CosmeticWorldObjectTargetSetRPC", RpcTarget.All,
                            loot.cosmeticWorldObjectTargetAmount);
                }
                catch (Exception e) { HostPlugin.Journal.LogWarning($"[boxes] apply now, count to everybody: {e.Message}"); }

                var kept = because.Values.Sum();
                HostPlugin.Journal.LogInfo($"[boxes] apply now: goal {planned}, {taken} taken away, {kept} kept "
                    + $"(extraction {because["extraction"]}, cart {because["cart"]}, held {because["held"]}, "
                    + $"carried away {because["claimed"]}), {made} new on the map");

                var keptNote = kept >= 1 ? ", kept " + kept + " (extraction / cart / picked up)" : "";
                // The no-free-spot message is shown only when boxes were planned but none was
                // placed.
                return planned >= 1 && made == 0
                    ? "Took " + taken + " box(es) away" + keptNote + ", but found no free spot for new boxes."
                    : "Took " + taken + " box(es) away" + keptNote + ", put " + made
                        + " new on the map (goal " + planned + ").";
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning($"[boxes] apply now: {e}");
                return "That did not work (details in the log).";
            }
        }

        // Free spots per volume type, in a random order
        private static List<ValuableVolume>[] FreeSpots(List<CosmeticWorldObject> staying)
        {
            // One list per volume type value, indexed by the type's int value, as RoomFor and
            // ChooseKind expect.
            var kinds = Enum.GetValues(typeof(ValuableVolume.Type)).Length;
            var open = new List<ValuableVolume>[kinds];
            for (int i = 0; i < kinds; i++) open[i] = new List<ValuableVolume>();

            // The subjects already on the map: loot, boxes which stay, and items
            var things = new List<Vector3>();
            things.AddRange(UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
                .Where(loot => loot != null).Select(loot => loot.transform.position));
            things.AddRange(staying.Where(box => box != null).Select(box => box.transform.position));
            things.AddRange(UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
                .Where(item => item != null).Select(item => item.transform.position));

            foreach (var spot in UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
            {
                if (spot == null) continue;
                var at = spot.transform.position;
                int type = (int)spot.VolumeType;
                if (type < 0 || type >= kinds) continue;
                // A volume within 1 unit of any valuable, kept box or item is treated as taken.
                if (things.Any(thing => (thing - at).sqrMagnitude < 1f)) continue;
                open[type].Add(spot);
            }

            // A random visit order per kind
            foreach (var volumes in open)
                for (int i = volumes.Count - 1; i >= 1; i--)
                {
                    // Fisher–Yates shuffle: each position swaps with a random earlier-or-same
                    // index, so every order is equally likely and later spawns draw spots in
                    // random order.
                    var j = UnityEngine.Random.Range(0, i + 1);
                    var swap = volumes[i]; volumes[i] = volumes[j]; volumes[j] = swap;
                }
            return open;
        }

        /// <summary>
        /// The last room and value sent by ShareFlag, compared before each new send.
        /// </summary>
        private static string _flagSent = string.Empty;
    }
}
