using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace AllInOneHost.Features
{
    // The extraction points of a level, as the host handles them: list them, open one,
    // set its goal, cancel or complete it, and put cash into the extraction.
    internal static class Pads
    {
        /// <summary>
        /// Generation counter: Finish keeps the value it took, and any later increment (a new
        /// Finish or Cancelled) makes the older run stop at its next check.
        /// </summary>
        private static int _job;
        private static ExtractionPoint _jobPoint;
        /// <summary>
        /// True from the moment Finish sees its pad Active until Finish ends or Cancelled runs;
        /// CanCancel relies on it to allow stopping an Active pad.
        /// </summary>
        internal static bool Completing;
        /// <summary>
        /// The surplus a top-up should leave behind, compared by TopUpRound once _checkAt passes.
        /// </summary>
        private static int _expect;
        /// <summary>
        /// -1 means there is nothing to restore; Cancelled only puts back values of 0 or more.
        /// </summary>
        private static int _moneyBefore = -1;
        private static int _goalBefore = -1;
        /// <summary>
        /// -1 means no top-up is waiting for a busy pad; a newer Fill overwrites a waiting amount
        /// rather than adding to it.
        /// </summary>
        private static int _waiting = -1;
        /// <summary>
        /// -1 (any value of 0 or less) means no check is pending.
        /// </summary>
        private static float _checkAt = -1f;

        // One row shown in the menu: where the pad stands and what it is doing.
        internal sealed class Point
        {
            internal ExtractionPoint Ep;
            internal int Number;           // 1..n in the order the game lists them
            internal ExtractionPoint.State State;
            internal bool Locked;
            internal bool Active;          // the current one
            internal int Goal;             // what it asks for, in dollars
        }

        // Every pad of this level, in game order, with its current state.
        internal static List<Point> List()
        {
            var list = new List<Point>();
            try
            {
                ExtractionPoint active = Game.Places.Current;
                int n = 0;
                foreach (ExtractionPoint ep in Game.Places.Extractions())
                {
                    list.Add(new Point
                    {
                        Ep = ep,
                        Number = ++n,
                        State = Game.Places.StateOf(ep),
                        Locked = ep.isLocked,
                        Active = ep == active,
                        Goal = ep.haulGoal,
                    });
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pads] list: " + e.Message); }
            // After an exception this holds the rows gathered before it, possibly none.
            return list;
        }

        // What the row shows as text for the state of a pad.
        internal static string Describe(Point p)
        {
            switch (p.State)
            {
                case ExtractionPoint.State.Warning:
                case ExtractionPoint.State.Extracting: return "Extracting Now";
                case ExtractionPoint.State.Complete: return "Done";
                // An idle pad that is the current one is shown as running, not as ready.
                case ExtractionPoint.State.Idle: return p.Locked ? "Locked" : (p.Active ? "In Progress" : "Ready");
                case ExtractionPoint.State.Active: return "In Progress";
                case ExtractionPoint.State.Success: return "Goal Reached";
                case ExtractionPoint.State.Fail: return "Cancelled";
                case ExtractionPoint.State.Surplus: return "Surplus";
                case ExtractionPoint.State.TaxReturn: return "Tax Return";
                default: return "-";
            }
        }

        // Seconds left on the pad's timer while it counts down in its warning state.
        // 0 means this pad is not counting down right now.
        internal static int Countdown(Point p)
        {
            try
            {
                if (p == null || p.Ep == null || p.State != ExtractionPoint.State.Warning) return 0;
                // Rounds up so the last part of a second still shows 1, never 0, until the timer
                // has run out; a negative timer shows 0.
                return Mathf.Max(0, Mathf.CeilToInt(p.Ep.stateTimer));
            }
            catch (Exception) { return 0; }
        }

        // Start one pad. ep is the pad the host picked in the menu; with none given, the
        // next free pad in game order. Returns true when a pad was started.
        internal static bool Open(ExtractionPoint ep, out string why)
        {
            why = string.Empty;
            try
            {
                if (!Game.World.Host) { why = "only the host can do this"; return false; }
                if (!Game.World.LevelReady) { why = "only inside a level"; return false; }

                // No pad given, or the given one is gone, so the choice falls back to game order.
                if (ep == null || ep.gameObject == null)
                {
                    // first one in game order that is free: not locked, still idle
                    ep = null;
                    foreach (ExtractionPoint e in Game.Places.Extractions())
                    {
                        if (!e.isLocked && Game.Places.StateOf(e) == ExtractionPoint.State.Idle) { ep = e; break; }
                    }
                }
                if (ep == null) { why = "no extraction point is free (one may be open already, or all are finished)"; return false; }
                // Checked again for a pad picked in the menu, which skipped the search above.
                if (ep.isLocked) { why = "it stays locked while another point is open"; return false; }
                ExtractionPoint.State state = Game.Places.StateOf(ep);
                if (state != ExtractionPoint.State.Idle) { why = "it is not idle (" + state + ")"; return false; }

                // The same call the game makes when the pad is clicked.
                ep.OnClick();
                HostPlugin.Journal.LogInfo("[pads] opened an extraction point");
                return true;
            }
            catch (Exception e) { why = e.Message; HostPlugin.Journal.LogWarning("[pads] open: " + e.Message); return false; }
        }

        // Set the money this pad asks for. Returns false when it could not be done, so the caller can say so.
        internal static bool SetGoal(ExtractionPoint ep, int dollars)
        {
            try { ep.HaulGoalSet(dollars); return true; }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pads] goal: " + e.Message); return false; }
        }

        // Whether the pad (or the current one) can be stopped: while Complete waits on it,
        // or while it has reached its goal, counts down or holds a surplus.
        internal static bool CanCancel(ExtractionPoint ep)
        {
            try
            {
                if (!Game.World.Host || !Game.World.LevelReady) return false;
                if (ep == null) ep = Game.Places.Current;
                if (ep == null) return false;
                ExtractionPoint.State state = Game.Places.StateOf(ep);
                if (Completing && _jobPoint == ep && state == ExtractionPoint.State.Active) return true;
                return state == ExtractionPoint.State.Success ||
                       state == ExtractionPoint.State.Warning ||
                       state == ExtractionPoint.State.Surplus;
            }
            catch (Exception) { return false; }
        }

        // Stop the pad in question. Returns a sentence for the status line.
        internal static string Cancel(ExtractionPoint ep)
        {
            try
            {
                if (!Game.World.Host) return "Only the host can do this.";
                if (ep == null) ep = Game.Places.Current;
                if (ep == null) return "No extraction point is running that could be stopped.";

                // still active: only what Complete changed is undone
                ExtractionPoint.State state = Game.Places.StateOf(ep);
                if (state == ExtractionPoint.State.Active)
                {
                    Cancelled(ep);
                    HostPlugin.Journal.LogInfo("[pads] cancel: Complete stopped before the haul left");
                    return "Stopped: the extraction is open again.";
                }
                if (state == ExtractionPoint.State.Success ||
                    state == ExtractionPoint.State.Warning ||
                    state == ExtractionPoint.State.Surplus)
                {
                    ep.StateSet(ExtractionPoint.State.Fail);
                    HostPlugin.Journal.LogInfo("[pads] cancel sent to the extraction point");
                    return "Stopped: nothing leaves the extraction.";
                }
                return "There is nothing to stop, it is not running.";
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pads] cancel: " + e.Message); return "Could not stop it (details in the log)."; }
        }

        // Ends a running Complete and puts back the goal and the money it changed on this pad.
        internal static void Cancelled(ExtractionPoint ep)
        {
            try
            {
                if (!Game.World.Host) return;
                // Any Finish still running sees a different value at its next check and returns
                // without a status line.
                _job++;                 // a running Complete must not go on
                Completing = false;
                // Restores only the pad Finish recorded; for any other pad the saved values are
                // just thrown away.
                if (_jobPoint != null && _jobPoint == ep)
                {
                    if (_goalBefore >= 0)
                    {
                        SetGoal(ep, _goalBefore);
                        HostPlugin.Journal.LogInfo("[pads] cancelled: goal back to $" + _goalBefore);
                    }
                    if (_moneyBefore >= 0)
                    {
                        // SetSurplus sets the amount outright, so this returns the surplus to what
                        // it was before Complete filled it.
                        SetSurplus(_moneyBefore, ep);
                        HostPlugin.Journal.LogInfo("[pads] cancelled: the money Complete put in is taken out again ($" + _moneyBefore + " left)");
                    }
                }
                _jobPoint = null;
                _moneyBefore = -1;
                _goalBefore = -1;
                // Closes the 30-second window Finish opened.
                PadControl.LetGoUntil = 0f;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pads] cancel clean-up: " + e.Message); }
        }

        private static void Abort(Action<string> say, string line)
        {
            // Every early exit after the window is opened must close it again.
            PadControl.LetGoUntil = 0f;
            say(line);
        }

        // Open a pad when needed, wait until it is active, fill the goal with money (or drop
        // the goal to 0 when that does not work) and press the pad's own box.
        internal static IEnumerator Finish(ExtractionPoint target, Action<string> say)
        {
            if (!Game.World.Host) { say("Only the host can do this."); yield break; }
            // Taking a new value also makes any earlier Finish stop at its next check.
            int job = ++_job;
            // Opened before the level check, so every exit below goes through Abort or closes it
            // at the end.
            PadControl.LetGoUntil = Time.unscaledTime + 30f;
            if (!Game.World.LevelReady) { Abort(say, "Only works inside a level."); yield break; }

            ExtractionPoint ep = target ?? Game.Places.Current;
            // nothing to complete when it is already done
            if (ep != null && Game.Places.StateOf(ep) == ExtractionPoint.State.Complete)
            {
                Abort(say, "That extraction point is already done.");
                yield break;
            }
            if (ep == null || Game.Places.StateOf(ep) == ExtractionPoint.State.Idle)
            {
                string why;
                if (!Open(ep, out why)) { Abort(say, "Could not open it: " + why); yield break; }
                // Open chose the pad itself; one frame passes before the polling reads the current
                // pad.
                if (ep == null) yield return null;
                // Polls every 0.1 s for up to about 5 s (50 tries) until the pad reports Active.
                for (float waited = 0f; waited < 5f; waited += 0.1f)
                {
                    ep = target ?? Game.Places.Current;
                    if (ep != null && Game.Places.StateOf(ep) == ExtractionPoint.State.Active) break;
                    yield return new WaitForSeconds(0.1f);
                }
                // A pad that exists but is still not Active goes on; the loop below treats an Idle
                // pad as still waiting.
                if (ep == null) { Abort(say, "The extraction point did not open in time."); yield break; }
            }

            // Records values only when the pad is Active; otherwise Cancelled has nothing of this
            // run to restore.
            if (Game.Places.StateOf(ep) == ExtractionPoint.State.Active)
            {
                _jobPoint = ep;                                   // Cancel restores this pad's money and goal
                _moneyBefore = Surplus();
                _goalBefore = -1;
                Completing = true;
            }
            // let the state land
            yield return new WaitForSeconds(1.2f);

            bool pressed = false, gone = false, dropped = false;
            int added = -1;         // what was put in, $0 = nothing needed, -1 = not done yet
            // 12 passes 0.35 s apart, about 4.2 s in all after the 1.2 s wait.
            for (int round = 0; round < 12; round++)
            {
                // Cancelled or a newer Finish took over; that caller reports the status instead.
                if (job != _job) yield break;                     // cancelled
                if (ep == null) break;
                ExtractionPoint.State state = Game.Places.StateOf(ep);
                // Any other state means the game has taken the extraction further by itself.
                if (state != ExtractionPoint.State.Active && state != ExtractionPoint.State.Idle)
                { gone = true; break; }
                // Filled only once; after a success, added keeps the amount put in.
                if (added < 0) added = FillToGoal(ep);
                // From the fifth pass on (round 4, about 1.4 s in) a fill that still fails drops
                // the goal to 0, and the old goal is kept for Cancelled.
                if (added < 0 && round >= 4) { _goalBefore = ep.haulGoal; SetGoal(ep, 0); dropped = true; }
                // from the second pass on: by then the game has had the goal and the money
                if (round >= 1 && state == ExtractionPoint.State.Active) pressed |= PressBox(ep);
                yield return new WaitForSeconds(0.35f);
            }
            // A cancel during the last wait must not overwrite the status line or clear
            // Completing.
            if (job != _job) yield break;
            Completing = false;
            // Otherwise the window stays open until its 30 seconds run out.
            if (gone || pressed) PadControl.LetGoUntil = 0f;
            say((gone || pressed)
                ? "Extraction finished - the button was pressed for you."
                : "Extraction goal set to $0 - it finishes by itself in a few seconds.");
            HostPlugin.Journal.LogInfo("[pads] complete: "
                + (added >= 0 ? "filled to the goal" : dropped ? "goal dropped to 0 (the game never told it)" : "nothing to fill, it was already leaving")
                + ", box " + (pressed ? "pressed" : "not pressed")
                + ", point " + (gone ? "is running" : "still waiting (" + (ep == null ? "-" : Game.Places.StateOf(ep).ToString()) + ")"));
        }

        // Press the pad's own box. False when there is no box or it would not take it.
        private static bool PressBox(ExtractionPoint ep)
        {
            try
            {
                PadBox box = ep.GetComponent<PadBox>();
                if (box == null || !box.PressForHost()) return false;
                HostPlugin.Journal.LogInfo("[pads] complete: pressed the Extraction Control box");
                return true;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pads] complete, box: " + e.Message); return false; }
        }

        // The money currently in the extraction.
        internal static int Surplus()
        {
            // 0 also when the director does not exist yet or reading it throws.
            try { return RoundDirector.instance != null ? RoundDirector.instance.extractionPointSurplus : 0; }
            catch { return 0; }
        }

        // Fill in what the goal still lacks, counting the current haul and the money already in.
        // A goal that is not fetched yet is not filled. Returns the dollars added now
        // (0 = nothing needed), -1 = could not be done this pass.
        internal static int FillToGoal(ExtractionPoint ep)
        {
            try
            {
                // Before the goal is fetched, haulGoal cannot be relied on, so the pass is
                // reported as not done.
                if (ep == null || !Game.World.Host || !ep.haulGoalFetched) return -1;
                int goal = ep.haulGoal;
                int now = RoundDirector.instance != null ? RoundDirector.instance.currentHaul : 0;
                int inBalance = Surplus();
                // Example: goal $5000, haul $3200, surplus $500 -> missing $1800; the surplus is
                // set to $1800, and $1300 is returned as added.
                int missing = Mathf.Max(0, goal - now);
                // Nothing is written when the surplus already covers what is missing.
                if (missing > inBalance && !SetSurplus(missing, ep)) return -1;
                int add = Mathf.Max(0, missing - inBalance);
                HostPlugin.Journal.LogInfo("[pads] to the goal: goal $" + goal + ", on the pad $" + now + ", money in $" + inBalance + " -> " + (add > 0 ? "$" + add + " added" : "nothing needed"));
                return add;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pads] to the goal: " + e.Message); return -1; }
        }

        private static ExtractionPoint AnyPoint()
        {
            // The surplus is read from RoundDirector, not from a pad, so any pad can carry the
            // RPC; the current one is preferred, then the first listed.
            ExtractionPoint cur = Game.Places.Current;
            if (cur != null) return cur;
            List<ExtractionPoint> all = Game.Places.Extractions();
            return all.Count > 0 ? all[0] : null;
        }

        // Set the money in the extraction, for every player in a multiplayer game.
        internal static bool SetSurplus(int dollars, ExtractionPoint at = null)
        {
            try
            {
                ExtractionPoint ep = at ?? AnyPoint();
                if (ep == null) return false;
                dollars = Math.Max(0, dollars);
                // Offline there is no Photon room to send through, so the RPC method is called
                // directly with an empty message info.
                if (!SemiFunc.IsMultiplayer())
                {
                    ep.ExtractionPointSurplusRPC(dollars, default(PhotonMessageInfo));
                    return true;
                }
                PhotonView view = ep.GetComponent<PhotonView>();
                if (view == null) return false;
                // RpcTarget.All includes this client, so the host applies the same value as
                // everyone else.
                view.RPC("ExtractionPointSurplusRPC", RpcTarget.All, new object[] { dollars });
                return true;
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pads] money: " + e.Message); return false; }
        }

        // A pad that is busy with its goal, countdown, surplus or tax return, or null.
        private static ExtractionPoint BusyPoint()
        {
            foreach (ExtractionPoint ep in Game.Places.Extractions())
            {
                if (ep == null) continue;
                ExtractionPoint.State state = Game.Places.StateOf(ep);
                if (state == ExtractionPoint.State.Success ||
                    state == ExtractionPoint.State.Warning ||
                    state == ExtractionPoint.State.Extracting ||
                    state == ExtractionPoint.State.Surplus ||
                    state == ExtractionPoint.State.TaxReturn)
                    return ep;
            }
            return null;
        }

        // Run regularly: puts in a waiting top-up once no pad is busy, and checks a
        // top-up a moment after it went in.
        internal static void TopUpRound()
        {
            try
            {
                if (!Game.World.Host || !Game.World.LevelReady)
                {
                    _waiting = -1;
                    _checkAt = -1f;
                    return;
                }
                // A waiting top-up only goes in once no pad is busy, and then only one is sent per
                // round.
                if (_waiting >= 0 && BusyPoint() == null)
                {
                    int dollars = _waiting;
                    _waiting = -1;
                    if (SetSurplus(dollars))
                    {
                        _expect = dollars;
                        _checkAt = Time.unscaledTime + 1.5f;
                        HostPlugin.Journal.LogInfo("[pads] top-up: the extraction is free again, $" + dollars + " put in now");
                    }
                }
                // Runs 1.5 s after a top-up went in, leaving time for the RPC to arrive.
                if (_checkAt <= 0f || Time.unscaledTime < _checkAt) return;
                _checkAt = -1f;
                int held = Surplus();
                if (held == _expect)
                {
                    HostPlugin.Journal.LogInfo("[pads] top-up checked: $" + held + " is in the extraction");
                }
                else if (BusyPoint() == null)
                {
                    HostPlugin.Journal.LogWarning("[pads] top-up: the extraction holds $" + held + " instead of $" + _expect + "; put in again");
                    // Sent once more without a new check being scheduled.
                    SetSurplus(_expect);
                }
                else
                {
                    // Handed back to the waiting slot, so the next free round puts it in and
                    // checks again.
                    _waiting = _expect;
                    HostPlugin.Journal.LogInfo("[pads] top-up: a point became busy meanwhile ($" + held + "); $" + _expect + " waits until it is free");
                }
            }
            catch (Exception e) { HostPlugin.Journal.LogWarning("[pads] top-up round: " + e.Message); }
        }

        // Put cash into the extraction and set cosmetic crates of the given rarities around it.
        // While a pad is busy the cash waits for TopUpRound. Returns a sentence for the status line.
        internal static string Fill(int dollars, IEnumerable<SemiFunc.Rarity> rarities)
        {
            if (!Game.World.Host) return "Only the host can do this.";
            if (!Game.World.LevelReady) return "Only works inside a level.";
            ExtractionPoint ep = AnyPoint();
            if (ep == null) return "No extraction point was found.";
            ExtractionPoint busy = BusyPoint();
            if (busy != null)
            {
                // While a pad is busy only the cash is kept for later; no crates are placed.
                _waiting = Mathf.Max(0, dollars);
                HostPlugin.Journal.LogInfo("[pads] top-up: a point is busy (" + Game.Places.StateOf(busy) + "); $" + _waiting + " goes in once it is free");
                return "The extraction is busy right now: $" + _waiting.ToString("N0") + " goes in as soon as it is free.";
            }
            // Cash goes in first; crates are placed only when it succeeded.
            if (!SetSurplus(dollars)) return "The cash could not be added (details in the log).";
            _expect = Mathf.Max(0, dollars);
            _checkAt = Time.unscaledTime + 1.5f;

            int made = 0;
            int most = Opt.Run.FillMost.Value;
            int perRarity = Opt.Run.FillPerRarity.Value;
            Vector3 center = ep.extractionArea != null ? ep.extractionArea.transform.position : ep.transform.position;
            float spacing = 0.9f + Opt.Run.FillSpacing.Value;
            // Example: height 2.0 -> floor(2.5) = 2 layers; any height under 0.8 still gives 1
            // layer.
            int layers = Mathf.Max(1, Mathf.FloorToInt(Opt.Run.FillHeight.Value / 0.8f));
            foreach (SemiFunc.Rarity rarity in rarities)
            {
                // 4 x 4 crates per layer, stacked up to the chosen height
                for (int n = 0; n < perRarity && made < most; made++, n++)
                {
                    // made counts across all rarities, so each rarity carries on in the next free
                    // cell instead of starting over.
                    int cell = made % 16;
                    // Past layers * 16 crates the count wraps back to the bottom layer; with 2
                    // layers, crate 33 sits in the same spot as crate 1.
                    int layer = made / 16 % layers;
                    // With spacing 0.9 the x and z offsets are -1.35, -0.45, 0.45 and 1.35,
                    // centred on the pad.
                    Vector3 offset = new Vector3((cell % 4 - 1.5f) * spacing, 0.5f + 0.8f * layer, (cell / 4 - 1.5f) * spacing);
                    // A failed crate ends only this rarity; the next rarity still tries.
                    if (Maker.Crate(rarity, center + offset) == null) break;
                }
            }
            Maker.SendBoxCount();
            HostPlugin.Journal.LogInfo("[pads] top-up: $" + dollars + " and " + made + " cosmetic box(es)");
            return "Added $" + dollars.ToString("N0") + (made > 0 ? " and " + made + " cosmetic box(es)" : " (cash only)") + " to the extraction.";
        }
    }
}
