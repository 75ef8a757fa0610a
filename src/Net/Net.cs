/*
 * A player's machine sends a request to the host by writing its session mark, ticket, deed number,
 * target and extra number under "aio:ask" with Wire.Put, and the host reads each other player's
 * "aio:ask" back through Current. The host polls every 0.2 seconds, compares each request's
 * fingerprint with the last one it saw for that player, and carries out new ones only after
 * checking the sender's rights again on its own side. Link.Pump ties this together every frame. On
 * the host it publishes the marks table and pilot status and calls Asks.Serve; on other machines
 * it clears those keys once and calls Asks.KeepSteady. Leaving or changing room, or gaining or
 * losing the host role, resets what was last sent so everything goes out again.
 */
using AllInOneHost.Features;
using AllInOneHost.Game;
using AllInOneHost.Pilot;
using ExitGames.Client.Photon;
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace AllInOneHost.Net
{
    /// <summary>Requests sent to the host, and the host carrying them out.</summary>
    static class Asks
    {
        // ─── A player asking the host for something ───────────────────────

        // The mark on each request, so the host can tell a new request from
        // one it has already seen.
        static readonly string Session = Guid.NewGuid().ToString("N").Remove(6);
        /// <summary>
        /// Goes up by one with each request sent, so two requests from the same session never share
        /// a fingerprint, even when they repeat the same deed and target.
        /// </summary>
        static int _ticket;
        /// <summary>
        /// Starting at -10 lets the half-second gap check in Send pass on the first request.
        /// </summary>
        static float _sentAt = -10f;
        /// <summary>
        /// Serve returns at once until unscaled time reaches this; each poll moves it 0.2 seconds
        /// ahead.
        /// </summary>
        static float _nextPoll;

        /// <summary>The last verdict the host gave, and when.</summary>
        internal static string Reply = "";
        /// <summary>
        /// Set together with Reply in Say; the starting -100 lies well before any unscaled time.
        /// </summary>
        internal static float ReplyAt = -100f;

        /// <summary>A player only asks for what the rights it holds allow.</summary>
        static bool MayAsk(Deed deed)
        {
            // This only filters what this machine sends. Carry checks the rights again on the
            // host, using the sender's id.
            switch (deed)
            {
                // These are always sendable; on the host, MeFriend needs only a different subject,
                // and Steady and Unseen need only a sender that is not the host's own avatar.
                case Deed.MeFriend: case Deed.Steady: case Deed.Unseen: return true;
                case Deed.MeTruck: case Deed.MePad: return Rights.IAccess;
                case Deed.Fetch: case Deed.FriendTruck: case Deed.FriendPad: return Rights.IOthers;
                case Deed.PullLoot: return Rights.ILoot;
                case Deed.PadOpen: case Deed.PadFinish:
                case Deed.Boot:
                case Deed.BeastSlay: case Deed.BeastFetch: case Deed.BeastGone:
                    return Rights.IFull;
                case Deed.RaiseMe: case Deed.RaiseFriend: return Rights.IRevive;
                case Deed.Slay: return Rights.IKill;
                case Deed.Wings: return Rights.IWings;
                case Deed.Exile: return Rights.IBan;
                case Deed.Make: return Rights.ISpawn;
                case Deed.CarryLift: case Deed.CarryPin: return Rights.ICarry;
                // Dropping, climbing or leaving a carry needs no right.
                case Deed.CarryDrop: case Deed.CarryClimb: case Deed.CarryLeave: return true;
                // Deeds not listed, such as PilotCall, PilotPad, PilotTruck, PilotEnter, PilotNext
                // and PilotHalt, need the pilot right.
                default: return Rights.IPilot;
            }
        }

        /// <summary>Send a request to the host, when this machine is not the
        /// host, is in a room and may ask for it.
        /// `arg` is the extra number some requests carry, such as the number
        /// of an extraction point. Asking twice within half a second sends
        /// once, so holding a button down does not repeat the request.</summary>
        internal static bool Send(Deed deed, string target = "", int arg = -1)
        {
            try
            {
                // The host never sends to itself, a machine outside a room has nowhere to write,
                // and MayAsk drops deeds this player lacks the right for.
                if (World.Host || !Wire.InRoom || !MayAsk(deed)) return false;
                // Example: a send at 3.2 s blocks one at 3.5 s (0.3 < 0.5) without touching the
                // ticket, and one at 3.8 s passes.
                if (Time.unscaledTime - _sentAt < 0.5f) return false;
                // The ticket goes up before Put. If Put fails, that number is skipped, which does
                // no harm because the host only checks that the fingerprint differs.
                _ticket++;
                // Session and ticket together tell the host this request is a
                // new one.
                object[] ask = { Session, _ticket, (int)deed, target ?? "", arg };
                // _sentAt is stamped only after a successful Put, so a failed write does not start
                // the half-second wait.
                if (!Wire.Put("aio:ask", ask)) return false;
                _sentAt = Time.unscaledTime;
                HostPlugin.Journal.LogInfo("[asks] asked the host: " + deed);
                return true;
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[asks] send: " + ex.Message); return false; }
        }

        // ─── Asking the host to grant him things ──────────────────────────

        static bool? _steadyTold;       // What the host last heard from here.
        /// <summary>
        /// The next unscaled time KeepSteady may run its check, which gives the once-a-second pace.
        /// </summary>
        static float _steadyAt;

        /// <summary>Mark the switch as changed, so the host is told again.</summary>
        internal static void SteadyFlipped(bool now)
        {
            // Storing the opposite of the new value makes the equality test in KeepSteady fail, so
            // it sends on the next check. Example: now = true gives _steadyTold = false, and keep
            // = true then differs.
            _steadyTold = !now;
        }

        /// <summary>
        /// The room the setting was last checked in. It is null while hosting or out of a room, so
        /// the next room always counts as new.
        /// </summary>
        static string _steadyRoom;

        /// <summary>Tells the host this player's No Knockdown setting when it
        /// changes and again in each new room, checked at most once a second.</summary>
        internal static void KeepSteady()
        {
            try
            {
                // Clearing the room here makes a return to a room as a non-host go through the
                // new-room branch.
                if (World.Host || !Wire.InRoom) { _steadyRoom = null; return; }
                if (Time.unscaledTime < _steadyAt) return;
                // The next check is pushed a second ahead before the early returns below, so
                // waiting for the player or the host is also paced once a second.
                _steadyAt = Time.unscaledTime + 1f;
                // Wait for this player and for the host to be there.
                if (World.Me == null || !Rights.HostRuns) return;

                // A new room has to hear the setting again.
                string room = Wire.RoomName;
                // The No Knockdown switch as it is now on this machine.
                bool keep = Opt.Me.StandBackUp.Value;
                // A new host knows nothing of the old one's state.
                if (room != _steadyRoom)
                {
                    _steadyRoom = room;
                    // A value that matched is cleared so the new room hears it again. If keep is
                    // false, the branch below then records false without sending, because the new
                    // host has nothing to undo.
                    if (_steadyTold.HasValue && _steadyTold.Value == keep) _steadyTold = null;
                }

                // The host has already heard the current value.
                if (_steadyTold.HasValue && _steadyTold.Value == keep) return;
                // Off and never told: there is nothing for the host to undo.
                if (!_steadyTold.HasValue && !keep)
                {
                    // Recording false makes a later switch to on count as a change.
                    _steadyTold = false;
                    return;
                }
                // Already granted: nothing to ask for.
                if (keep && Rights.ISteady) { _steadyTold = true; return; }

                // Send can refuse, for example inside its half-second gap. _steadyTold then stays
                // unchanged, so the check a second later tries again.
                if (!Send(Deed.Steady, "", keep ? 1 : 0)) return;
                // Only a request that was actually written updates what the host is taken to know.
                _steadyTold = keep;
                HostPlugin.Journal.LogInfo("[asks] told the host: No Knockdown " + (keep ? "on" : "off") + " for me");
            }
            catch { }
        }

        /// <summary>The request one player currently has up, if any, read
        /// from the player's properties.</summary>
        static object[] Current(PlayerAvatar who)
        {
            // Gives null when the player has no such key or the value is not an object array.
            return Wire.Get(World.NetOf(who), "aio:ask") as object[];
        }

        /// <summary>What tells one request from the next: its session and
        /// ticket.</summary>
        static string Fingerprint(object[] ask)
        {
            // Gives an empty string for a missing or short array, which Serve treats as no
            // request. For session S and ticket 7 the fingerprint is "S:7".
            if (ask == null || ask.Length < 2) return "";
            return (ask[0] as string) + ":" + (ask[1] != null ? ask[1].ToString() : "");
        }

        /// <summary>Last value seen per player, so one that has come back is
        /// not taken for one that has never left.</summary>
        static readonly Dictionary<string, string> Seen = new Dictionary<string, string>();

        /// <summary>Take a player's current request as already seen, so it is
        /// not carried out.</summary>
        internal static void Forget(PlayerAvatar who)
        {
            // Records the current fingerprint, even an empty one, so Serve acts only on a later,
            // different request.
            string id = World.Id(who);
            // Ids that are null or empty are not stored, matching Serve, which skips such players.
            if (!string.IsNullOrEmpty(id)) Seen[id] = Fingerprint(Current(who));
        }

        /// <summary>Forget every player's requests and when they were last
        /// carried out.</summary>
        internal static void ForgetAll()
        {
            // After this, the next Serve pass only remembers each player's current request again
            // without carrying it out.
            Seen.Clear();
            DoneAt.Clear();
        }

        /// <summary>
        /// The unscaled time the host last carried out a request for each player id; it spaces
        /// requests at least 0.4 seconds apart.
        /// </summary>
        static readonly Dictionary<string, float> DoneAt = new Dictionary<string, float>();

        /// <summary>On the host: carry out each other player's new request,
        /// at most one per player every 0.4 seconds.</summary>
        internal static void Serve()
        {
            try
            {
                // Only the host in a room serves, scanning at most every 0.2 seconds.
                if (!World.Host || !Wire.InRoom) return;
                if (Time.unscaledTime < _nextPoll) return;
                _nextPoll = Time.unscaledTime + 0.2f;
                foreach (PlayerAvatar sender in World.Everyone())
                {
                    // The host's own avatar is skipped, because the host acts on its own choices
                    // directly and never sends requests.
                    if (World.Mine(sender)) continue;
                    string senderId = World.Id(sender);
                    if (string.IsNullOrEmpty(senderId)) continue;
                    object[] current = Current(sender);
                    string now = Fingerprint(current);
                    // The first value seen for a player is only remembered, so
                    // a request left up from before is not carried out.
                    string last;
                    // The first sight of a player is only remembered, so a request left up from an
                    // earlier session or room is not run.
                    if (!Seen.TryGetValue(senderId, out last)) { Seen[senderId] = now; continue; }
                    // An empty or unchanged fingerprint means there is nothing new.
                    if (now.Length == 0 || now == last) continue;
                    float flared;
                    // A request inside the 0.4-second gap is skipped without updating Seen, so it
                    // still counts as new on a later poll. Example: done at 10.0, seen at 10.2 and
                    // skipped, run at 10.4 unless the player has replaced it by then.
                    if (DoneAt.TryGetValue(senderId, out flared) &&
                        Time.unscaledTime - flared < 0.4f) continue;
                    // Seen and DoneAt are updated before Carry, so a request that throws is not
                    // retried on every poll.
                    Seen[senderId] = now;
                    DoneAt[senderId] = Time.unscaledTime;
                    Carry(sender, current);
                }
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[asks] poll: " + ex.Message); }
        }

        /// <summary>What came of a request: kept as the Reply and written to
        /// the log.</summary>
        static void Say(string line)
        {
            // Every outcome, including lines from coroutines started by PadFinish and Make,
            // replaces the last Reply.
            Reply = line;
            ReplyAt = Time.unscaledTime;
            HostPlugin.Journal.LogInfo("[asks] " + line);
        }

        static void Carry(PlayerAvatar sender, object[] ask)
        {
            // The name is read before the try so the catch can use it in its warning.
            string name = World.Name(sender);
            try
            {
                // Index 2 (the deed) and index 4 (the extra number) must be boxed ints. An array
                // that fails this is logged and dropped without a Reply.
                if (ask.Length < 5 || !(ask[2] is int) || !(ask[4] is int))
                { HostPlugin.Journal.LogWarning("[asks] " + name + " sent a request this version cannot read"); return; }
                // A number that matches no deed falls through the switch with done still false.
                Deed deed = (Deed)(int)ask[2];
                string target = ask[3] as string ?? "";
                int arg = (int)ask[4];
                string senderId = World.Id(sender);
                // The subject is null when no target was sent or no player has that id; deeds that
                // need a subject then come to nothing.
                PlayerAvatar subject = target.Length > 0 ? World.ById(target) : null;
                // done records whether anything was carried out, and did holds the text of what
                // came of it.
                bool done = false;
                string did = string.Empty;
                switch (deed)
                {
                    case Deed.MeTruck:
                        // The host checks the sender's own rights here, whatever the sender's
                        // machine believed.
                        if (Rights.Scope(senderId, Right.Access)) { done = Deeds.ToTruck(sender); did = "teleported to the truck"; }
                        break;
                    case Deed.MePad:
                        // arg picks the extraction through Deeds.PointNumbered.
                        if (Rights.Scope(senderId, Right.Access)) { done = Deeds.ToExtraction(sender, Deeds.PointNumbered(arg)); did = "teleported to an extraction"; }
                        break;
                    case Deed.MeFriend:
                        // There is no rights check here, matching MayAsk; only a subject other
                        // than the sender is needed.
                        if (subject != null && subject != sender)
                        { done = Moves.Player(sender, Moves.Beside(subject), subject.transform.rotation, "allowed: to player", true);
                          did = "teleported to " + World.Name(subject); }
                        break;
                    case Deed.PilotCall: case Deed.PilotPad: case Deed.PilotTruck: case Deed.PilotEnter:
                        if (Rights.PilotOf(senderId))
                        {
                            // Any pilot deed other than truck, pad or call becomes Errand.Enter.
                            Errand what = deed == Deed.PilotTruck ? Errand.Truck
                                : deed == Deed.PilotPad ? Errand.Pad
                                : deed == Deed.PilotCall ? Errand.Call : Errand.Enter;
                            // done is true whatever text Ghost.Press gives back.
                            did = "Ghost Pilot: " + Ghost.Press(what, sender);
                            done = true;
                        }
                        break;
                    case Deed.PilotNext:
                        if (Rights.PilotOf(senderId)) { did = "Ghost Pilot: " + Ghost.NextFor(sender); done = true; }
                        break;
                    case Deed.PilotHalt:
                        if (Rights.PilotOf(senderId)) { Ghost.Halt("stopped by " + name); did = "stopped the cart"; done = true; }
                        break;
                    case Deed.Steady: case Deed.Unseen:
                        // arg 1 adds the sender's id to the set and any other value removes it.
                        // Link.Dirty makes the changed marks go out on the next Pump rather than
                        // within a second.
                        if (!string.IsNullOrEmpty(senderId) && !World.Mine(sender))
                        {
                            HashSet<string> marks = deed == Deed.Unseen ? Powers.Unseen : Powers.Steady;
                            if (arg == 1) marks.Add(senderId);
                            else marks.Remove(senderId);
                            Link.Dirty();
                            did = "switched " + (deed == Deed.Unseen ? "No Aggro Enemies" : "No Knockdown") + (arg == 1 ? " on" : " off") + " for themselves";
                            done = true;
                        }
                        break;
                    case Deed.RaiseMe:
                        if (Rights.ReviveOf(senderId)) { done = Deeds.Revive(sender); did = "revived themselves"; }
                        break;
                    case Deed.RaiseFriend:
                        if (Rights.ReviveOf(senderId) && subject != null) { done = Deeds.Revive(subject); did = "revived " + World.Name(subject); }
                        break;
                    case Deed.Boot:
                        // No one can kick themselves or the host.
                        if (Rights.FullOf(senderId) && subject != null && subject != sender && !World.Mine(subject))
                        { string n = World.Name(subject); done = Bans.Kick(subject);
                          // When the kick fails, the reason is taken from Moves.Why.
                          did = done ? "kicked " + n : "could not kick " + n + " (" + Moves.Why + ")"; }
                        break;
                    case Deed.Slay:
                        // Players who are already dead are skipped, as are the sender and the
                        // host.
                        if (Rights.KillOf(senderId) && subject != null && subject != sender
                            && !World.Mine(subject) && !World.Dead(subject))
                        { done = Deeds.Kill(subject); did = (done ? "killed " : "could not kill ") + World.Name(subject); }
                        break;
                    case Deed.Wings:
                        if (Rights.WingsOf(senderId) && subject != null)
                        { TumbleWings.Give(subject, arg, sender); did = "gave " + World.Name(subject) + (arg == 2 ? " pink wings" : arg == 1 ? " blue wings" : " no wings"); done = true; }
                        break;
                    case Deed.CarryLift: case Deed.CarryPin:
                        if (Rights.CarryOf(senderId))
                        { did = "Carry Player On Back: " + CarryOnBack.Asked(sender, deed, arg); done = true; }
                        break;
                    case Deed.CarryDrop: case Deed.CarryClimb: case Deed.CarryLeave:
                        // Dropping, climbing and leaving need no right here either, matching
                        // MayAsk.
                        did = "Carry Player On Back: " + CarryOnBack.Asked(sender, deed, arg); done = true;
                        break;
                    case Deed.BeastSlay: case Deed.BeastFetch: case Deed.BeastGone:
                    {
                        // target carries the creature's tag.
                        if (Rights.FullOf(senderId))
                        {
                            int what;
                            // A target that is not a number, or is 0, gives no creature, so done
                            // stays false.
                            EnemyParent beast = int.TryParse(target, out what) && what != 0
                                ? Beasts.ByTag(what) : null;
                            if (beast != null)
                            {
                                string named = Beasts.Label(beast);
                                if (deed == Deed.BeastSlay) { done = Beasts.Kill(beast); did = "killed " + named; }
                                else if (deed == Deed.BeastFetch)
                                { done = Beasts.Pull(beast, sender.transform.position + sender.transform.forward * 3f);
                                  did = "teleported " + named + " to themselves"; }
                                else { done = Beasts.SendAway(beast); did = "sent away " + named; }
                            }
                        }
                        break;
                    }
                    case Deed.Fetch:
                        if (Rights.Scope(senderId, Right.Others) && subject != null && subject != sender && !World.Mine(subject))
                        { done = Moves.Player(subject, sender.transform.position + sender.transform.forward * 1.5f, sender.transform.rotation, "allowed: bring", false);
                          did = "teleported " + World.Name(subject) + " to themselves"; }
                        break;
                    case Deed.FriendTruck:
                        if (Rights.Scope(senderId, Right.Others) && subject != null && !World.Mine(subject))
                        { done = Deeds.ToTruck(subject); did = "teleported " + World.Name(subject) + " to the truck"; }
                        break;
                    case Deed.FriendPad:
                        if (Rights.Scope(senderId, Right.Others) && subject != null && !World.Mine(subject))
                        { done = Deeds.ToExtraction(subject, Deeds.PointNumbered(arg));
                          did = "teleported " + World.Name(subject) + " to an extraction"; }
                        break;
                    case Deed.PullLoot:
                        // target holds the size the sender picked; if it is not a number, the
                        // host's own PullSize is used. arg above 0 is the amount, otherwise 0 is
                        // passed. done is true whatever Haul does.
                        if (Rights.Scope(senderId, Right.Loot)) { Haul.PullTo(sender, int.TryParse(target, out int size) ? size : Opt.Loot.PullSize.Value, arg > 0 ? arg : 0); did = "teleported valuables to themselves"; done = true; }
                        break;
                    case Deed.PadOpen:
                        // When opening fails, done is false, so the final Say reports the request
                        // as not possible and leaves out this reason, which does not begin with
                        // "asked".
                        if (Rights.FullOf(senderId)) { string why; done = Pads.Open(Deeds.PointNumbered(arg), out why); did = done ? "opened an extraction" : "could not open it: " + why; }
                        break;
                    case Deed.PadFinish:
                        // Finish runs as a coroutine, and its progress lines reach Say with the
                        // sender's name in front, so later Replies replace this one.
                        if (Rights.FullOf(senderId)) { Moves.Run(Pads.Finish(Deeds.PointNumbered(arg), line => Say(name + ": " + line))); did = "started finishing an extraction (no money)"; done = true; }
                        break;
                    case Deed.Exile:
                        if (Rights.BanOf(senderId) && subject != null && subject != sender && !World.Mine(subject))
                        { string n = World.Name(subject); done = Bans.Ban(subject, 1); did = done ? "banned " + n + " for 1 day" : "could not ban " + n; }
                        break;
                    case Deed.Make:
                        if (Rights.SpawnOf(senderId))
                        {
                            // An unknown key leaves done false, and because did begins with
                            // "asked", the final Say adds it to the reply.
                            Maker.Entry what = Maker.ByKey(target);
                            if (what == null) did = "asked to spawn something the host's list does not have";
                            else
                            {
                                // Example: arg -1 spawns 1 and arg 40 spawns 25.
                                int many = Mathf.Clamp(arg, 1, 25);
                                Moves.Run(Maker.Spawn(what, many, line => Say(name + ": " + line), sender));
                                did = "spawned " + many + "x " + what.Label; done = true;
                            }
                        }
                        break;
                }
                // Only requests that were carried out go into the ActionLog.
                if (done) ActionLog.Add(name + " (allowed) " + did);
                // Failures add did only in the unknown-spawn case; other failure texts, such as a
                // failed kick, stay out of the Reply.
                Say(done ? name + " (allowed) " + did
                         : name + " asked for something that was not possible" + (did.Length > 0 && did.StartsWith("asked", StringComparison.Ordinal) ? ": " + did : ""));
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[asks] " + name + ": " + ex.Message); }
        }
    }

    /// <summary>Publishes the table of marks and the pilot status from the
    /// host, withdraws them on other machines, and drives the requests.</summary>
    static class Link
    {
        /// <summary>
        /// Starting dirty makes the first Pump publish as host, or clear the keys as a non-host.
        /// </summary>
        static bool _dirty = true;
        /// <summary>
        /// When Publish last ran; Pump runs it again after one second even when nothing is marked
        /// dirty.
        /// </summary>
        static float _checkAt;
        /// <summary>
        /// An empty string while outside a room, so any room entered counts as new.
        /// </summary>
        static string _lastRoom = "";
        /// <summary>
        /// What was last written; null forces the next Publish to write again.
        /// </summary>
        static string _sentTable;
        static string _sentPilot;
        /// <summary>
        /// The host role seen on the last Pump, used to notice when it changes.
        /// </summary>
        static bool _wasBoss;

        /// <summary>Something changed — an answer arrived, or the host changed
        /// a choice. Publish now rather than wait for the next check.</summary>
        internal static void Dirty() => _dirty = true;

        /// <summary>Every mark one player carries.</summary>
        static Mark MarksOf(string id)
        {
            // Example: an id in both Steady and Godly gives Mark.Steady | Mark.Godly.
            Mark mine = Mark.None;
            if (Powers.Steady.Contains(id)) mine |= Mark.Steady;
            if (Powers.Unseen.Contains(id)) mine |= Mark.Unseen;
            if (Deeds.Godly.Contains(id)) mine |= Mark.Godly;
            return mine;
        }

        /// <summary>Everyone who carries a mark, named once for each kind of
        /// mark they carry.</summary>
        static System.Collections.Generic.IEnumerable<string> Marked()
        {
            // An id in several sets is yielded once for each set; Compose gets the sequence as it
            // is.
            foreach (string id in Powers.Steady) yield return id;
            foreach (string id in Powers.Unseen) yield return id;
            foreach (string id in Deeds.Godly) yield return id;
        }

        /// <summary>Runs every frame: the host publishes and serves requests,
        /// everyone else withdraws what it published and keeps the host told.</summary>
        internal static void Pump()
        {
            try
            {
                if (!Wire.InRoom)
                {
                    // Leaving the room clears what was sent, so the next room starts from nothing.
                    _lastRoom = "";
                    _sentPilot = null;
                    _sentTable = null;
                    return;
                }
                string room = Wire.RoomName;
                if (room != _lastRoom)
                {
                    _lastRoom = room;
                    _sentPilot = null;
                    _sentTable = null;
                    _dirty = true;
                    // Rights.Stale is called on every room change, whatever the role.
                    Rights.Stale();
                }
                // Runs every frame in a room, for the host and for everyone else.
                Wire.KeepStamp();
                bool boss = World.Host;
                // A new host must publish and a former host must clear its keys, so both cases
                // mark dirty.
                if (boss != _wasBoss)
                {
                    _wasBoss = boss;
                    _dirty = true;
                }
                if (boss)
                {
                    // Publish runs when something is dirty or a second has passed since it last
                    // ran.
                    if (_dirty || Time.unscaledTime - _checkAt >= 1f) Publish();
                    Asks.Serve();
                }
                else
                {
                    // Withdraw runs once per room or role change; if Put fails, _dirty stays true
                    // and it tries again next frame.
                    if (_dirty) Withdraw();
                    Asks.KeepSteady();
                }
            }
            catch (Exception ex) { HostPlugin.Journal.LogWarning("[link] " + ex.Message); }
        }

        /// <summary>Puts the table and the pilot status on the room when they
        /// changed.</summary>
        static void Publish()
        {
            // Stamped even when nothing ends up being sent, which keeps the unprompted checks a
            // second apart.
            _checkAt = Time.unscaledTime;
            string table = Rights.Compose(MarksOf, Marked());
            // The pilot status goes out only while someone holds the pilot or full right;
            // otherwise it is empty, which clears the key.
            string pilot = Rights.AnyoneMay(Right.Pilot) || Rights.AnyoneMay(Right.Full)
                ? Ghost.Status ?? "" : "";
            // Nothing is written unless something is dirty or the table or status has changed.
            if (!_dirty && table == _sentTable && pilot == _sentPilot) return;
            // Empty values are put as null, which removes the key from Photon custom properties
            // instead of leaving an empty string.
            if (!Wire.Put(new Hashtable
            {
                ["aio:grant"] = table.Length > 0 ? table : null,
                ["aio:pilot"] = pilot.Length > 0 ? pilot : null
            })) return;
            // These are recorded only after a successful Put, so a failed write is retried on the
            // next Pump.
            _sentTable = table;
            _sentPilot = pilot;
            _dirty = false;
        }

        /// <summary>Clears what this machine may have published as the host.</summary>
        static void Withdraw()
        {
            // Both keys are cleared together; _dirty is reset only when the write goes through.
            if (Wire.Put(new Hashtable { ["aio:grant"] = null, ["aio:pilot"] = null }))
                _dirty = false;
        }
    }
}
