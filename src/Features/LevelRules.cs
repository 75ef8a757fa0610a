namespace AllInOneHost.Features;

using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using AllInOneHost.Game;
using static HostPlugin;

/// <summary>
/// The level rules.
/// God mode: the host checks the hit when a player hurts another player
/// (PlayerHealth.HurtOther) and lets none through to a godded player other
/// than the host itself.
/// Safe goodies: the host keeps valuables, cosmetic crates, cash bags, soul
/// orbs, items, weapons and carts from breaking.
/// Revive: a player who is down gets back up after <c>Opt.Team.ReviveDelay</c>.
/// Shop revive: a player who dies in the shop is brought back after
/// <c>Opt.Run.ShopReviveDelay</c>, while the game's all-players-dead check is held off.
/// Opt.Run.MachineSpeed speeds the cosmetics shop machine up (1 = normal):
/// after the game's CosmeticShopMachine.Update the host takes the frame's time
/// off the state timer again per extra speed.
/// Physics tuning and far items put to sleep run here as well.
/// </summary>
internal static class LevelRules
{
    private static readonly List<PhysGrabObject> Guarded = new();
    private static readonly Dictionary<string, float> DiedAt = new();
    private static float _guardAt;
    private static float _guardListAt;
    private static float _wipedToldAt = -100f;  // when the wiped-team line was last written

    internal static void Attach()
    {
        // the god check only matters while somebody is godded
        Hooks.For("God Mode", () => Game.Deeds.Godly.Count > 0);
        Hooks.On(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther), typeof(LevelRules), nameof(BeforeHurtOther));
        // the shop machine speed only matters while the slider is off normal
        Hooks.For("Cosmetic Machine Speed", () => Opt.Run.MachineSpeed.Value > 1.01f);
        Hooks.On(typeof(CosmeticShopMachine), "Update", typeof(LevelRules), null, nameof(AfterMachineStep));
        Hub.Join("Level rules", Frame);
    }

    /// <summary>
    /// HurtOther runs once per hit: prefix it cheaply and skip it only when the
    /// hurt player is not the host's own and that player is godded.
    /// </summary>
    private static bool BeforeHurtOther(PlayerHealth __instance)
    {
        try
        {
            // Only the host filters hits. Clients always run the game's code.
            if (__instance == null || Game.Deeds.Godly.Count == 0 || !Game.World.Host) return true;
            var player = __instance.playerAvatar;
            // Returning false skips the game's HurtOther. A hurt player with no avatar is let
            // through.
            return player == null || Game.World.Mine(player) || !Game.Deeds.GodFor(player);
        }
        catch { return true; }
    }

    private static void Frame()
    {
        // This runs every frame, ahead of the 0.25 s and 1 s gates, because it adds up each
        // frame's delta.
        ShopRevive();

        var clock = Time.unscaledTime;
        // safe goodies and sleeping items stay cheap: a few checks a second
        if (clock - _guardAt >= 0.25f)
        {
            _guardAt = clock;
            KeepWhole(clock);
            SleepFar(clock);
        }

        if (clock - _secondAt < 1f) return;
        _secondAt = clock;

        if (Game.World.Host)
        {
            var overEnd = Game.World.LevelReady && !Game.World.Shop && Game.World.TeamWiped();
            // _wipedToldAt starts at -100, so the first message is written at once and then at
            // most every 10 s.
            if (overEnd && clock - _wipedToldAt > 10f)  // the revive is off: the game ends the level by itself
            {
                _wipedToldAt = clock;
                HostPlugin.Journal.LogInfo("[revive] everybody is dead: no auto revive, the game ends the level");
            }
            // When the whole team is dead in a level, no one is revived, so the game can end the
            // level.
            if (Opt.Team.Revive.Value && !Game.World.Shop && !overEnd) ReviveLate();
            // revive at a spot: the head sits in the truck/cart/next to the host, or in an extraction area
            if (Opt.Team.ReviveSpots.Value && Game.World.LevelReady && !Game.World.Shop && !overEnd) ReviveAtSpots();
            Game.Deeds.KeepCrown();
        }
        TunePhysics();
    }

    /// <summary>
    /// Keep loot from breaking. The host rebuilds the lists every 1.5 s and
    /// makes each entry indestructible for another 0.6 s on every pass.
    /// </summary>
    private static void KeepWhole(float clock)
    {
        if (!(Opt.Loot.SafeValuables.Value || Opt.Loot.SafeCosmetics.Value || Opt.Loot.SafeCash.Value
            || Opt.Loot.OrbsUnbreakable.Value || Opt.Loot.SafeItems.Value || Opt.Loot.SafeWeapons.Value || Opt.Loot.SafeCarts.Value)) return;
        if (!Game.World.LevelReady || !Game.World.Host) return;
        if (clock - _guardListAt > 1.5f)
        {
            _guardListAt = clock;
            // The rebuild picks up loot spawned since the last one. Entries destroyed in between
            // are skipped by the null check below.
            Guarded.Clear();
            if (Opt.Loot.SafeValuables.Value) Guarded.AddRange(Game.Loot.Valuables(0));
            if (Opt.Loot.SafeCosmetics.Value) Guarded.AddRange(Game.Loot.Crates());
            if (Opt.Loot.SafeCash.Value) Guarded.AddRange(Game.Loot.CashBags());
            if (Opt.Loot.OrbsUnbreakable.Value) Guarded.AddRange(Game.Loot.SoulOrbs());
            if (Opt.Loot.SafeItems.Value)
                Guarded.AddRange(Game.Loot.Items("ShopOrbs"));
            if (Opt.Loot.SafeItems.Value)
                Guarded.AddRange(Game.Loot.Items("Other"));
            if (Opt.Loot.SafeWeapons.Value)
                Guarded.AddRange(Game.Loot.Items("Weapons"));
            if (Opt.Loot.SafeCarts.Value)
                Guarded.AddRange(Game.Loot.Items("Carts"));
        }
        foreach (var item in Guarded)
            if (item != null) item.OverrideIndestructible(0.6f);
    }

    // ---------- Revive ----------

    /// <summary>Bring back anybody the host has seen be down for Opt.Team.ReviveDelay seconds.</summary>
    private static void ReviveLate()
    {
        foreach (var player in Game.World.Everyone())
        {
            var id = Game.World.Id(player); if (string.IsNullOrEmpty(id)) continue;
            if (!Game.World.Dead(player))
            {
                DiedAt.Remove(id);
                continue;
            }
            if (!DiedAt.TryGetValue(id, out var downAt))
            {
                DiedAt[id] = Time.unscaledTime;
                continue;
            }
            // ReviveLate runs once a second and starts the clock at the first sighting. With a 10
            // s delay and a sighting at t=5, the revive comes on the first pass after t=15.
            if (Time.unscaledTime - downAt <= Opt.Team.ReviveDelay.Value) continue;
            // The entry is dropped before reviving, so a failed revive starts a fresh wait at the
            // next sighting.
            DiedAt.Remove(id);
            if (!Game.Deeds.Revive(player)) continue;
            Flags.Excuse(player, 4f);
            var place = Opt.Team.RevivePlace.Value;  // "Me" | "Extraction" | "Truck"
            var me = Game.World.Me;
            if (place == "Truck") Game.Deeds.ToTruck(player);
            else if (place == "Extraction") Game.Deeds.ToExtraction(player);
            else if (place == "Me" && me != null && player != me)
                Game.Moves.Player(player, me.transform.position + me.transform.forward * 1.5f, me.transform.rotation, "revived at the host");
            HostPlugin.Journal.LogInfo($"[revive] {Game.World.Name(player)} is back ({place})");
        }
    }

    // ---------- Revive at a spot ----------

    // when each player was revived at a spot, over the last minute
    private static readonly Dictionary<string, List<float>> SpotRevives = new();
    // when the revive loop warning was last written per player
    private static readonly Dictionary<string, float> LoopToldAt = new();

    // one revive attempt per head every 5 s
    private static readonly Dictionary<int, float> HeadRest = new();

    /// <summary>
    /// Revive every dead player whose head lies in one of the enabled revive
    /// places and is not held by anybody.
    /// </summary>
    private static void ReviveAtSpots()
    {
        try
        {
            List<PhysGrabCart>? carts = null;  // fetched once per pass
            var host = Game.World.Me;
            var clock = Time.unscaledTime;
            foreach (var player in Game.World.Everyone())
            {
                if (!Game.World.Dead(player)) continue;
                var head = player.playerDeathHead;
                var skull = head != null ? head.physGrabObject : null;
                if (skull == null) continue;
                var id = skull.GetInstanceID();
                if (HeadRest.TryGetValue(id, out var rest) && clock < rest) continue;
                if (CarryOnBack.OnABack(skull)) continue;  // a head carried on a back is left alone
                // a head somebody holds is left alone too
                try { if (skull.playerGrabbing != null && skull.playerGrabbing.Count > 0) continue; } catch { }
                var at = SpotOf(head!, skull, host, player, ref carts);
                if (at == null) continue;
                // This is set before the loop check, so a head held back by that check also waits
                // 5 s.
                HeadRest[id] = clock + 5f;
                // more than 2 revives inside a minute: wait before the next one
                var key = Game.World.Id(player) ?? Game.World.Name(player);
                if (!SpotRevives.TryGetValue(key, out var log)) SpotRevives[key] = log = new List<float>();
                log.RemoveAll(when => clock - when > 60f);
                // Entries are added only after a successful revive. Three revives inside 60 s
                // block a fourth until the oldest is more than a minute old.
                if (log.Count > 2)  // told at most every 30 s
                {
                    if (!LoopToldAt.TryGetValue(key, out var told) || clock - told > 30f)
                    {
                        LoopToldAt[key] = clock;
                        HostPlugin.Journal.LogWarning($"[revive spots] {Game.World.Name(player)} came back 3 times in 60 s and died again each time: waiting before the next one");
                    }
                    continue;
                }
                if (!Game.Deeds.Revive(player)) continue;
                log.Add(clock);
                Flags.Excuse(player, 4f);
                HostPlugin.Journal.LogInfo($"[revive spots] {Game.World.Name(player)}'s head is at {at}");
            }
        }
        catch (System.Exception ex)
        {
            HostPlugin.Journal.LogWarning($"[revive spots] {ex.Message}");
        }
    }

    /// <summary>
    /// The first revive place (the enabled ones in order: the truck, an extraction
    /// point, a cart, near the host) a dead player's head lies in, or null when
    /// there is none.
    /// </summary>
    private static string? SpotOf(PlayerDeathHead head, PhysGrabObject skull, PlayerAvatar? host, PlayerAvatar dead, ref List<PhysGrabCart>? carts)
    {
        var room = head.roomVolumeCheck;
        // Places are checked in this order, and the first match names the spot in the log.
        if (room != null && Opt.Team.SpotTruck.Value && room.inTruck) return "the truck";
        if (room != null && Opt.Team.SpotExtraction.Value && room.inExtractionPoint) return "an extraction point";
        var middle = skull.centerPoint;
        if (Opt.Team.SpotCart.Value)
        {
            // Carts are fetched only when a head gets this far. The list is then shared with the
            // rest of the pass through the ref.
            carts ??= Game.Carts.All();
            // A cart counts when the head's centre is within 0.8 m of the cart's origin. The host
            // counts within 2 m, and only while alive.
            if (carts.Any(cart => cart != null && Vector3.Distance(middle, cart.transform.position) <= 0.8f))
                return "a cart";
        }
        if (Opt.Team.SpotHost.Value && host != null && dead != host && !Game.World.Dead(host)
            && Vector3.Distance(middle, host.transform.position) <= 2f
        ) return "the host";
        return null;
    }

    // ---------- Shop revive ----------

    private static readonly Dictionary<string, float> DeadInShop = new();
    private static bool _holdingRestart;

    private static void ShopRevive()
    {
        try
        {
            // while holding, the game's all-players-dead check is off
            var holding = Opt.Run.ShopRevive.Value && Game.World.Host && Game.World.Shop;
            var run = RunManager.instance;
            if (run != null)
            {
                if (holding || _holdingRestart)
                {
                    // The game's flag is written only while holding, or once on the pass where
                    // holding ends, to set it back to false. After that, _holdingRestart is false
                    // and the flag is left to the game.
                    if (run.allPlayersDeadCheckDisabled != holding) run.allPlayersDeadCheckDisabled = holding;
                    _holdingRestart = holding;
                }
            }
            if (!holding)
            {
                if (DeadInShop.Count > 0) DeadInShop.Clear();
                return;
            }
            foreach (var player in Game.World.Everyone())
            {
                var id = Game.World.Id(player); if (string.IsNullOrEmpty(id)) continue;
                if (!Game.World.Dead(player)) { DeadInShop.Remove(id); continue; }
                // This sums frame times rather than storing a start time, so only time spent dead
                // while holding counts. A new entry starts at 0. For example, a 3 s delay at 60
                // fps takes about 180 frames.
                var down = DeadInShop.GetValueOrDefault(id) + Time.unscaledDeltaTime;
                if (down < Opt.Run.ShopReviveDelay.Value)
                {
                    DeadInShop[id] = down;
                    continue;
                }
                DeadInShop.Remove(id);
                var done = Game.Deeds.Revive(player);
                HostPlugin.Journal.LogInfo($"[shop revive] {Game.World.Name(player)} was dead {down:0.0} s in the shop: {(done ? "revived" : "the revive failed")}");
            }
        }
        catch (System.Exception) { /* the shop revive may not run this pass */ }
    }

    // ---------- Shop machine speed ----------

    private static void AfterMachineStep(CosmeticShopMachine __instance)
    {
        try
        {
            var speed = Opt.Run.MachineSpeed.Value;
            // The game has already taken one frame's time off the timer. Taking (speed - 1) more
            // gives speed times in all: at speed 3 and a 0.02 s frame, the game takes 0.02 and the
            // host takes 0.04. A timer that has already run out is left to the game.
            if (speed <= 1.01f || __instance == null || !Game.World.Host || __instance.stateTimer <= 0f) return;
            __instance.stateTimer -= Time.deltaTime * (speed - 1f);
        }
        catch (System.Exception) { }
    }

    // ---------- Physics tuning ----------

    private static float _secondAt;

    private static bool _tuned;

    // the original tuning values, on for the session only
    private static float _restBefore;
    private static float _stepBefore;
    private static float _catchUpBefore;
    private static int _solverBefore;
    private static int _velocityBefore;

    private static void TunePhysics()
    {
        try
        {
            var on = Opt.Tune.Physics.Value;
            // This acts only when the switch changes. The originals are captured as tuning turns
            // on and are put back as it turns off. Slider changes made while tuning is on apply
            // only after switching it off and on again.
            if (on == _tuned) return;
            if (on)
            {
                _restBefore = Physics.sleepThreshold;
                _solverBefore = Physics.defaultSolverIterations;
                _velocityBefore = Physics.defaultSolverVelocityIterations;
                _stepBefore = Time.fixedDeltaTime;
                _catchUpBefore = Time.maximumDeltaTime;
                Physics.sleepThreshold = Opt.Tune.SleepThreshold.Value;
                Physics.defaultSolverIterations = Opt.Tune.Solver.Value;
                Physics.defaultSolverVelocityIterations = Opt.Tune.Velocity.Value;
                Time.maximumDeltaTime = Opt.Tune.MaxDelta.Value;
                // The tick rate is floored at 20, so the step is at most 0.05 s. A rate of 50
                // gives 0.02 s.
                Time.fixedDeltaTime = 1f / Mathf.Max(20f, Opt.Tune.TickRate.Value);
            }
            else
            {
                Physics.sleepThreshold = _restBefore;
                Physics.defaultSolverIterations = _solverBefore;
                Physics.defaultSolverVelocityIterations = _velocityBefore;
                Time.fixedDeltaTime = _stepBefore;
                Time.maximumDeltaTime = _catchUpBefore;
            }
            _tuned = on;
            HostPlugin.Journal.LogInfo("[physics] tuning " + (on ? "on" : "off"));
        }
        catch (System.Exception ex)
        {
            HostPlugin.Journal.LogWarning($"[physics] {ex.Message}");
        }
    }

    // ---------- Sleep far items ----------

    private static float _sleepListAt;

    // valuables and items, rebuilt every 4 s and walked 30 at a time
    private static List<PhysGrabObject> _restList = new();

    private static int _restNext;

    /// <summary>
    /// Put every free, awake rigid that is out of reach of all living players
    /// to sleep.
    /// </summary>
    private static void SleepFar(float clock)
    {
        try
        {
            if (!Opt.Tune.SleepFar.Value || !Game.World.LevelReady || !Game.World.Host) return;
            if (clock - _sleepListAt > 4f)
            {
                _sleepListAt = clock;
                _restList = Game.Loot.Valuables(0, true);
                _restList.AddRange(Game.Loot.Items("Other"));
                _restNext = 0;
            }
            var living = Game.World.Everyone()
                .Where(player => !Game.World.Dead(player))
                .Select(player => player.transform.position)
                .ToList();
            // With nobody alive, nothing is put to sleep. Otherwise Any would be false for every
            // item.
            if (living.Count == 0) return;
            var reach = Opt.Tune.SleepDistance.Value;
            // This handles 30 entries per 0.25 s pass. The list is rebuilt after 4 s with the
            // index reset, so each list gets about 16 passes, roughly 480 entries.
            for (var left = 30; left > 0 && _restNext < _restList.Count; left--)
            {
                var item = _restList[_restNext++];
                if (item == null || item.grabbed) continue;
                if (item.playerGrabbing != null && item.playerGrabbing.Count > 0) continue;
                var at = item.transform.position;
                // Squared lengths are compared, so no square root is taken per player.
                if (living.Any(spot => (spot - at).sqrMagnitude < reach * reach)) continue;
                var body = item.GetComponent<Rigidbody>();
                // Kinematic bodies and bodies that are already asleep are left as they are.
                if (body != null && !body.isKinematic && !body.IsSleeping()) body.Sleep();
            }
        }
        catch (System.Exception ex)
        {
            HostPlugin.Journal.LogWarning($"[sleep far] {ex.Message}");
        }
    }
}
