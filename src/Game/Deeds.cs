using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Game
{
    // Actions on a player: heal, revive, kill, throw in the truck or at the extraction point, gather
    // their heads.
    internal static class Deeds
    {
        /// <summary>
        /// Checked every frame by KeepGodFlag, on the host and on a guest alike.
        /// </summary>
        internal static bool GodSelf;   // The local player's own wish for the in-game god flag.

        internal static bool Heal(PlayerAvatar who)
        {
            try
            {
                var ph = who != null ? who.playerHealth : null;
                if (ph == null) return false;
                // Asks for a full bar's worth whatever he holds now. Returns false only when there
                // is no health component or the call throws.
                ph.HealOther(ph.maxHealth, true);
                return true;
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[deeds] heal: " + ex.Message); return false; }
        }

        internal static bool Revive(PlayerAvatar who)
        {
            try
            {
                // A living player is left alone and reported as not revived, so GodRound lifts
                // only players this call actually stood up.
                if (!World.Dead(who)) return false;
                who.Revive(false);
                // The revive leaves him low: give it a beat to take, then raise him to the
                // configured health, capped at what he can hold.
                Moves.Run(TopUpAfterRevive(who, Opt.Team.ReviveHealth.Value));
                return true;
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[deeds] revive: " + ex.Message); return false; }
        }

        private static readonly WaitForSeconds AfterOneSecond = new WaitForSeconds(1f);
        private static readonly WaitForSeconds AfterHalfSecond = new WaitForSeconds(0.5f);

        // Two passes, after one second and then another second and a half. The second pass lands
        // only if he is alive and still short of what was asked.
        private static System.Collections.IEnumerator TopUpAfterRevive(PlayerAvatar who, int wanted)
        {
            float[] pauses = { 1f, 1.5f };
            for (int pass = 0; pass < pauses.Length; pass++)
            {
                yield return new WaitForSeconds(pauses[pass]);
                // He may have left or died again during the pause. Either ends both passes.
                if (who == null || who.playerHealth == null || World.Dead(who)) yield break;
                try
                {
                    int now = who.playerHealth.health, cap = who.playerHealth.maxHealth;
                    int goal = wanted;
                    if (Opt.Team.ReviveByPercent.Value)  // share of each player's own cap
                        goal = Mathf.Max(1, Mathf.RoundToInt(cap * Opt.Team.RevivePercent.Value / 100f));
                    // The goal never exceeds his cap. A cap of 0 or below is treated as 1.
                    goal = Mathf.Min(goal, Mathf.Max(1, cap));
                    // Already at or above the goal: this pass does nothing, and the next one still
                    // checks.
                    if (goal <= now) continue;
                    // Heals by the difference, for example 30 - 8 = 22, not to an absolute value.
                    who.playerHealth.HealOther(goal - now, false);
                    HostPlugin.Journal.LogInfo("[deeds] revive top-up: " + World.Name(who) + " " + now
                                               + " -> " + goal + " of " + cap);
                }
                catch { }
            }
            // Log what he holds a second later.
            yield return AfterOneSecond;
            try
            {
                if (who != null && who.playerHealth != null && !World.Dead(who))
                    HostPlugin.Journal.LogInfo("[deeds] after revive " + World.Name(who) + " holds "
                        + who.playerHealth.health + " of " + who.playerHealth.maxHealth);
            }
            catch { }
        }

        // Kill: mark it as ours for the watchman first.
        internal static bool Kill(PlayerAvatar who)
        {
            try
            {
                if (who == null) return false;
                // Marked before the death call, so the watchman already knows the kill is ours
                // when the death reaches it.
                Features.Watchman.MarkOurKill(who);
                who.PlayerDeath(-1);
                return true;
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[deeds] kill: " + ex.Message); return false; }
        }

        // Throw in the truck: every player has their own seat, in order.
        internal static bool ToTruck(PlayerAvatar who, int seatIndex = 0)
        {
            var seats = Places.TruckSeats();
            // Moves.Why carries the reason on to the caller, who only gets false.
            if (seats.Count == 0) { Moves.Why = Places.Why; return false; }
            // Seat index 5 with 2 seats gives seat 1. A negative index counts like its positive.
            var seat = seats[Mathf.Abs(seatIndex) % seats.Count];
            return Moves.Player(who, seat.At, seat.Facing, "to truck", exact: true);
        }

        // Carry to the extraction point: in front of it, or beside it if that fails.
        internal static bool ToExtraction(PlayerAvatar who, ExtractionPoint ep = null, int slot = 0)
        {
            Pose spot;
            // Beside is only tried when Front fails. Both failing leaves Places' reason in
            // Moves.Why.
            if (!Places.Front(ep, slot, who, out spot) && !Places.Beside(ep, slot, out spot))
            { Moves.Why = Places.Why; return false; }
            return Moves.Player(who, spot.At, spot.Facing, "to extraction", exact: true);
        }

        // The numbered extraction points, counted from 1 in the order the level lists them.
        internal static ExtractionPoint PointNumbered(int number)
        {
            if (number < 1) return null;
            var eps = Places.Extractions();
            // 0, negatives and numbers past the count give null, never an exception.
            return number <= eps.Count ? eps[number - 1] : null;
        }

        // Who carries the in-game god flag: constant heal, and a revive for a player already on the floor.
        // Ids, not entities: the flag list has to survive levels and bodies.
        internal static readonly HashSet<string> Godly = new HashSet<string>();
        private static readonly Dictionary<string, float> LastGodRevive = new Dictionary<string, float>();

        internal static bool In(HashSet<string> set, PlayerAvatar who)
        {
            string id = World.Id(who);
            // A player without an id yet is never in any set.
            return !string.IsNullOrEmpty(id) && set.Contains(id);
        }

        internal static void Flip(HashSet<string> set, PlayerAvatar who)
        {
            string id = World.Id(who);
            if (string.IsNullOrEmpty(id)) return;
            if (set.Contains(id)) set.Remove(id); else set.Add(id);
            // Each toggle marks the shared state dirty so guests learn of it.
            AllInOneHost.Net.Link.Dirty();
        }

        // Whether this player's own client runs the mod.
        internal static bool RunsMod(PlayerAvatar who) { return Net.Wire.Runs(World.NetOf(who)); }

        // True when this player is on the god list and his own client runs the mod.
        internal static bool GodFor(PlayerAvatar who)
        { return Godly.Count > 0 && In(Godly, who) && RunsMod(who); }

        // Called each frame: keeps the local player's god flag where it should be. A guest also
        // gets it when the host has granted it to him.
        internal static void KeepGodFlag()
        {
            try
            {
                var me = World.Me;
                if (!(me && me.playerHealth)) return;
                bool want = GodSelf;
                if (!World.Host)
                {
                    // A guest honours both his own wish and the host's grant. The host follows
                    // only GodSelf.
                    want = GodSelf || Net.Rights.IGodly;
                    if (want != _guestGodShown)
                    {
                        _guestGodShown = want;
                        HostPlugin.Journal.LogInfo("[god] own god mode " + (want ? "on" : "off")
                            + (want && !GodSelf ? ", given by the host" : ""));
                    }
                }
                // Written only on change, so the per-frame call does not touch the flag otherwise.
                if (me.playerHealth.godMode != want) me.playerHealth.godMode = want;
            }
            catch { }
        }
        private static bool _guestGodShown;   // The log line above, once per change.

        // The host's hand on the god list: every round, revive anyone listed who has died, and keep everyone
        // listed at full health. A player whose own client does not run the mod gets the revive only
        // with God Mode Revive, and the full health only with God Mode Full Health.
        internal static void GodRound()
        {
            if (!World.Host || Godly.Count == 0) return;
            try
            {
                foreach (var p in World.Everyone())
                {
                    // The host's own player is skipped here, because KeepGodFlag handles him.
                    if (World.Mine(p) || p.playerHealth == null || !In(Godly, p)) continue;
                    bool ours = RunsMod(p);
                    if (World.Dead(p))
                    {
                        // A player held in the death loop stays down.
                        if ((ours || Opt.Team.GodRevive.Value) && !In(Looping, p) && Revive(p)) Moves.Run(LiftOutOfPit(p, World.Id(p)));
                    }
                    else if (ours || Opt.Team.GodTopUp.Value)
                    {
                        int gap = p.playerHealth.maxHealth - p.playerHealth.health;
                        // Heals only the missing gap. A player at full health is not touched.
                        if (gap > 0) p.playerHealth.HealOther(gap, false);
                    }
                }
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[god] round: " + ex.Message); }
        }

        // A god-flagged player stands up on his last safe floor; one revived again within fifteen
        // seconds is sent to the truck instead, so he does not fall again.
        private static System.Collections.IEnumerator LiftOutOfPit(PlayerAvatar who, string id)
        {
            float last;
            // Read before the timestamp below is overwritten. A second revive 10 s after the first
            // counts as quick.
            bool quick = LastGodRevive.TryGetValue(id, out last) && Time.unscaledTime - last < 15f;
            // Stamped on every god revive, whether or not he is moved afterwards.
            LastGodRevive[id] = Time.unscaledTime;
            yield return AfterHalfSecond;   // let the revive take
            if (who == null || World.Dead(who)) yield break;

            bool moved = false;
            Vector3 safe;
            // Within 2 m of the safe floor he stays where he stood up.
            if (!quick && Features.Watchman.LastSafeFloor(id, out safe) && Vector3.Distance(safe, who.transform.position) > 2f)
                moved = Moves.Player(who, safe, who.transform.rotation, "god mode: back to safe floor", exact: true);
            // A quick revive goes to the truck. If that fails, he stays where he is.
            if (!moved && quick) moved = ToTruck(who);
            if (moved) HostPlugin.Journal.LogInfo("[god] " + World.Name(who) + " revived by god mode and moved "
                                                  + (quick ? "to the truck" : "to the last safe floor"));
        }

        // The IDs the host holds in a death loop. Every frame is not needed: the check below
        // runs every KillLoopStep seconds.
        internal static readonly HashSet<string> Looping = new HashSet<string>();
        private static float _loopAt;

        internal static void LoopRound()
        {
            if (!World.Host || Looping.Count == 0) return;
            // Unscaled time, so a paused or slowed game does not stretch the step. The gap must
            // exceed the step, not just equal it.
            if (Time.unscaledTime - _loopAt <= Opt.Team.KillLoopStep.Value) return;
            _loopAt = Time.unscaledTime;
            try
            {
                foreach (var p in World.Everyone())
                {
                    if (!In(Looping, p)) continue;
                    // A listed player alternates: revived on one round, killed on the next, one
                    // step apart.
                    if (World.Dead(p)) p.Revive(false);   // the death loop takes a standing body, nothing else
                    else
                    {
                        // Marked, like every kill the host's own hands make.
                        Features.Watchman.MarkOurKill(p);
                        p.PlayerDeath(-1);
                    }
                }
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[loop] " + ex.Message); }
        }

        // Move every dead player's head object together, in a ring around a point.
        internal static int GatherHeads(Vector3 centre)
        {
            int moved = 0;
            try
            {
                foreach (var p in World.Everyone())
                {
                    if (!World.Dead(p) || p.playerDeathHead == null) continue;
                    var pgo = p.playerDeathHead.physGrabObject;
                    if (pgo == null) continue;
                    // 72 degrees gives five places on a 1.5 m ring. The sixth head lands on the
                    // first head's place.
                    Vector3 off = Quaternion.AngleAxis(moved * 72f, Vector3.up) * new Vector3(0f, 0f, 1.5f);
                    // 0.6 m up, so the head drops onto the floor rather than into it.
                    pgo.Teleport(centre + off + new Vector3(0f, 0.6f, 0f), Quaternion.identity);
                    moved++;
                }
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[heads] " + ex.Message); }
            // On an exception partway through, the count covers only the heads already moved.
            return moved;
        }

        // Tells every client who wears the crown and puts the icon on now; the pick is saved so
        // KeepCrown can hold it there.
        internal static bool Crown(PlayerAvatar who)
        {
            try
            {
                if (!World.Host) { Moves.Why = "only the host can do this"; return false; }
                string id = World.Id(who);
                if (string.IsNullOrEmpty(id)) { Moves.Why = "this player has no Steam id yet"; return false; }
                if (PunManager.instance == null) { Moves.Why = "the game is not ready"; return false; }
                // Clients are told first. Then the local stats, then the saved pick that KeepCrown
                // reads.
                PunManager.instance.CrownPlayerSync(id);
                if (StatsManager.instance != null) StatsManager.instance.UpdateCrown(id);
                Opt.Team.CrownedId.Value = id;
                HostPlugin.Journal.LogInfo("[crown] " + World.Name(who) + " wears the crown now");
                return true;
            }
            catch (System.Exception ex) { Moves.Why = ex.Message; HostPlugin.Journal.LogWarning("[crown] " + ex.Message); return false; }
        }

        // Keeps the crown on the host's pick. Not in an arena, and only while the chosen player
        // is present.
        internal static void KeepCrown()
        {
            try
            {
                string want = Opt.Team.CrownedId.Value;
                if (string.IsNullOrEmpty(want) || World.Arena) return;
                if (SessionManager.instance == null || PunManager.instance == null || StatsManager.instance == null) return;
                // The chosen player is not here.
                if (World.ById(want) == null) return;
                // Only touch the crown map when it holds anything but the chosen player alone.
                var map = StatsManager.instance.playerHasCrown;
                int own;
                // A map holding exactly {chosen: 1} is left alone. Anything else, such as extra
                // entries or a missing one, is rewritten.
                if (!(map.Count == 1 && map.TryGetValue(want, out own) && own == 1))
                    StatsManager.instance.UpdateCrown(want);
                // The session already names the holder, so nothing needs sending.
                if (SessionManager.instance.crownedPlayerSteamID == want) return;
                PunManager.instance.CrownPlayerSync(want);
                HostPlugin.Journal.LogInfo("[crown] the game had dropped the crown; it is back on its holder");
            }
            catch (System.Exception ex) { HostPlugin.Journal.LogWarning("[crown] keep: " + ex.Message); }
        }
    }
}
