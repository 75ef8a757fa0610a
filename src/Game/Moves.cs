using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using AllInOneHost.Features;

namespace AllInOneHost.Game;

// Moving a player, an object, or yourself around the level.
//
// They are three different jobs:
//   Player  makes a player appear somewhere through the game's own spawn
//           message, then checks that he arrived.
//   Myself  moves the local player; the host uses the normal teleport.
//   Thing   moves an object, guarding it before and after the move.
internal static class Moves
{
    // How long the after-check waits before looking.
    static readonly WaitForSeconds CheckDelay = new(0.8f);
    /// <summary>
    /// This is the wait between the arrival check and standing the player up.
    /// </summary>
    static readonly WaitForSeconds StandDelay = new(0.6f);
    // How high above the found floor a player is put down.
    static readonly Vector3 AboveFloor = new(0f, 0.3f, 0f);

    // What Player and Myself refused to do, for a message.
    internal static string Why = "";
    /// <summary>
    /// Only the Default layer counts as solid for Beside.
    /// </summary>
    static readonly int Solid = LayerMask.GetMask("Default");

    /// <summary>
    /// Moves a player.
    ///
    /// A living player is sent the game's own spawn message; a dead player
    /// has his death head moved instead. Unless the move is a tow, a check
    /// runs a little later that the player arrived, moves the body by hand
    /// if he did not, and stands him up again if the move left him lying.
    /// </summary>
    internal static bool Player(PlayerAvatar who, Vector3 target, Quaternion facing, string reason, bool exact = false)
    {
        if (who == null) { Why = "player missing"; return false; }
        if (!World.Host) { Why = "not the host"; return false; }
        var want = target;       // what was asked, before the floor fit
        // The Finite check comes after the fit, because OntoFloor hands back a spot it cannot fit
        // unchanged.
        if (!exact) target = OntoFloor(target);
        if (!Finite(target)) { Why = "bad position"; return false; }

        // A tow lands every step; that is not worth a line of its own.
        bool tow = reason == "tow";
        Flags.Excuse(who, 5f);
        if (!tow) HostPlugin.Journal.LogInfo($"[move] {reason}: " + World.Name(who) + " to " + target + " (asked " + want + ")");

        // Whether he is dead is read once, before the move. Follow keeps this value, so it retries
        // and skips the stand-up by the state at send time.
        bool dead = World.Dead(who);
        bool sent;
        if (dead)
        {
            // A dead player is moved by his death head.
            sent = ShiftBody(who, target, facing, true, out _);
        }
        else sent = SpawnMessage(who, target, facing);
        // Why stays set after a failure and is cleared only on success.
        if (!sent) { Why = "could not move " + World.Name(who); return false; }

        if (!tow)
        {
            Watchman.Note(who, "move '" + reason + "'");
            Run(Follow(who, target, facing, reason, dead));
        }
        Why = "";
        return true;
    }

    /// <summary>
    /// Starts a coroutine on the always-on component and returns it, or null
    /// when that component is not alive or the start fails.
    /// </summary>
    internal static Coroutine Run(IEnumerator job)
    {
        // A coroutine that fails to start is dropped silently.
        try { return Deck.Instance != null ? Deck.Instance.StartCoroutine(job) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Sends the one message that puts a player at a spot, through the game's
    /// own path: to every machine when online, or called directly offline.
    /// </summary>
    static bool SpawnMessage(PlayerAvatar who, Vector3 at, Quaternion facing)
    {
        try
        {
            if (World.Online && who.photonView != null)
            {
                who.photonView.RPC("SpawnRPC", RpcTarget.All, at, facing, false);
                // RpcTarget.All includes this host, so the RPC is the only call; calling SpawnRPC
                // directly as well would run it twice here.
                return true;   // sent to every machine, this host's own too
            }
            who.SpawnRPC(at, facing, false);
            return true;
        }
        catch (System.Exception e) { HostPlugin.Journal.LogWarning("[move] spawn message: " + e.Message); return false; }
    }

    /// <summary>
    /// Moves the body, for when the spawn message has no effect.
    ///
    /// A dead player's death head is moved. A living player's tumble body is
    /// moved; a standing player is put down first, and knocked tells that.
    /// The body's speed is cleared afterwards.
    /// </summary>
    static bool ShiftBody(PlayerAvatar who, Vector3 at, Quaternion facing, bool dead, out bool knocked)
    {
        knocked = false;
        try
        {
            PhysGrabObject body;
            if (dead)
            {
                body = who.playerDeathHead != null ? who.playerDeathHead.GetComponent<PhysGrabObject>() : null;
                if (body == null) return false;
                // The death head is lifted 0.4 m and the tumble body 0.3 m.
                body.Teleport(at + Vector3.up * 0.4f, facing);
            }
            else
            {
                PlayerTumble t = who.tumble;
                if (t == null) return false;
                body = t.GetComponent<PhysGrabObject>() ?? t.physGrabObject;
                if (body == null) return false;
                // A standing player is put down before his body is moved.
                if (!t.isTumbling)
                {
                    t.TumbleSet(true, false, false);
                    knocked = true;
                }
                body.Teleport(at + Vector3.up * 0.3f, facing);
            }
            // Speed is cleared only on a non-kinematic body.
            if (body.rb != null && !body.rb.isKinematic)
            {
                body.rb.linearVelocity = Vector3.zero;
                body.rb.angularVelocity = Vector3.zero;
            }
            return true;
        }
        catch (System.Exception e) { HostPlugin.Journal.LogWarning("[move] body: " + e.Message); return false; }
    }

    /// <summary>
    /// Waits, then checks the player arrived.
    ///
    /// A player who is still away is moved by hand: the local controller
    /// when it is this machine's own living player, and the body with
    /// ShiftBody. A living player who lies down afterwards is stood up again.
    /// </summary>
    static IEnumerator Follow(PlayerAvatar who, Vector3 at, Quaternion facing, string reason, bool dead)
    {
        yield return CheckDelay;
        if (who == null) yield break;
        // Within 4 m counts as arrived. Gap gives float.MaxValue when the position cannot be read,
        // so that case is always retried.
        float now = Gap(who, at);
        if (now <= 4f)
        {
            if (Opt.Tune.TeleportLog.Value) HostPlugin.Journal.LogInfo($"[move] {World.Name(who)} arrived ({now:0.0} m off)");
        }
        else
        {
            HostPlugin.Journal.LogWarning($"[move] {reason}: {World.Name(who)} is still {now:0.0} m away; moving the body instead");
            try
            {
                bool knocked;
                // PlayerController.instance is this machine's own controller, so it is moved only
                // for the local living player.
                if (World.Mine(who) && !dead && PlayerController.instance != null)
                {
                    PlayerController.instance.transform.position = at;
                    Rigidbody r = PlayerController.instance.rb;
                    if (r != null && !r.isKinematic) r.linearVelocity = Vector3.zero;
                }
                ShiftBody(who, at, facing, dead, out knocked);
                Watchman.Note(who, "move '" + reason + "' by body");
            }
            catch (System.Exception e) { HostPlugin.Journal.LogWarning("[move] body try: " + e.Message); }
            // The second look only logs; there is no third try.
            yield return CheckDelay;
            if (who != null)
            {
                now = Gap(who, at);
                if (now <= 4f) HostPlugin.Journal.LogInfo($"[move] {World.Name(who)} arrived on the second try");
                else
                    HostPlugin.Journal.LogWarning($"[move] {World.Name(who)} stays {now:0.0} m away; something keeps moving this player back");
            }
        }

        // Dead players are never stood up.
        if (dead) yield break;

        // Whoever was standing is stood up again.
        yield return StandDelay;
        if (who == null) yield break;
        try
        {
            PlayerTumble t = who.tumble;
            // Dead and Seated are read again because either can change during the two delays. Any
            // living, unseated player still tumbling is stood up, whether or not the move put him
            // down.
            if (t != null && t.isTumbling && !World.Dead(who) && !World.Seated(who))
            {
                t.TumbleSet(false, false, false);
                Watchman.Note(who, "stood up after '" + reason + "'");
                HostPlugin.Journal.LogInfo($"[move] {World.Name(who)} lay down from the move and is stood up again");
            }
        }
        catch (System.Exception e) { HostPlugin.Journal.LogWarning("[move] stand up: " + e.Message); }
    }

    static float Gap(PlayerAvatar who, Vector3 at)
    {
        try { return Vector3.Distance(who.transform.position, at); }
        catch { return float.MaxValue; }
    }

    internal static bool Finite(Vector3 v) =>
        !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
        !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);

    /// <summary>
    /// Moves the local player, when not the host and Self Teleport is on.
    ///
    /// The controller's transform and body are set directly, then the same
    /// arrival check as for any player runs.
    /// </summary>
    internal static bool Myself(Vector3 at, Quaternion facing, string reason)
    {
        if (World.Host) { Why = "you are the host; the normal teleport is used"; return false; }
        if (!Opt.Room.SelfTeleport.Value) { Why = "Turn Self Teleport on first"; return false; }
        PlayerAvatar me = World.Me;
        PlayerController c = PlayerController.instance;
        if (me == null || c == null) { Why = "no local player"; return false; }
        if (!Finite(at)) { Why = "bad position"; return false; }

        HostPlugin.Journal.LogInfo($"[move] self {reason} to {at}");
        // The transform is always set. The rigidbody's position and speed are set only when it is
        // not kinematic.
        c.transform.position = at;
        if (c.rb != null && !c.rb.isKinematic)
        {
            c.rb.position = at;
            c.rb.linearVelocity = Vector3.zero;
        }
        // The facing is not applied to the controller here; only the by-body retry in Follow uses
        // it.
        Run(Follow(me, at, facing, reason, false));
        Why = "";
        return true;
    }

    internal static bool MyselfToTruck()
    {
        var seats = Places.TruckSeats();
        if (seats.Count == 0) { Why = "no truck here"; return false; }
        // Only the first truck seat is used.
        return Myself(seats[0].At, seats[0].Facing, "to the truck");
    }

    /// <summary>Moves the local player next to another player, not on top of him.</summary>
    internal static bool MyselfTo(PlayerAvatar other)
    {
        // Going to yourself is refused like going to nobody.
        if (other == null || World.Mine(other)) { Why = "pick another player"; return false; }
        return Myself(Beside(other), other.transform.rotation, "to " + World.Name(other));
    }

    /// <summary>
    /// A spot beside a player that is on the floor, for going to someone.
    ///
    /// Beside means his right, left, back or front, first at one metre and
    /// then closer; a side is kept only if nothing is in the way at chest
    /// and head height, there is a floor near his own level under it, and
    /// there is room to stand. If every side is blocked the spot is his own.
    /// </summary>
    internal static Vector3 Beside(PlayerAvatar other)
    {
        Vector3 at = other.transform.position;
        float ground = at.y;
        // Without a hit within 30 m, his own height stands as the floor.
        if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit below, 30f, Solid, QueryTriggerInteraction.Ignore))
            ground = below.point.y;
        at = new Vector3(at.x, ground, at.z);

        Vector3 right = Flat(other.transform.right, Vector3.right);
        Vector3 ahead = Flat(other.transform.forward, Vector3.forward);
        // The side under his hand first, then the other three.
        Vector3[] sides = { right, -right, -ahead, ahead };
        // All four sides are tried at 1 m before any is tried at 0.6 m.
        foreach (float reach in new[] { 1f, 0.6f })
            foreach (Vector3 side in sides)
            {
                Vector3 spot = at + side * reach;
                // The path to the spot is checked at chest and head height.
                if (Physics.Linecast(at + Vector3.up * 0.8f, spot + Vector3.up * 0.8f, Solid, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Linecast(at + Vector3.up * 1.5f, spot + Vector3.up * 1.5f, Solid, QueryTriggerInteraction.Ignore)) continue;
                // The ray reaches from 1.2 m above the spot to 1.2 m below it.
                if (!Physics.Raycast(spot + Vector3.up * 1.2f, Vector3.down, out below, 2.4f, Solid, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(below.point.y - ground) > 0.6f) continue;
                // With its 0.3 m radius, the capsule checks from 0.2 m to 1.8 m above the found
                // floor.
                if (Physics.CheckCapsule(below.point + Vector3.up * 0.5f, below.point + Vector3.up * 1.5f, 0.3f, Solid, QueryTriggerInteraction.Ignore)) continue;
                return below.point + AboveFloor;
            }
        // This is his floor height plus 0.3 m, or his own height when no floor was found within 30
        // m.
        return at + AboveFloor;   // nothing free beside him: his own spot
    }

    static Vector3 Flat(Vector3 v, Vector3 fallback)
    {
        v = Vector3.ProjectOnPlane(v, Vector3.up);
        // Below 0.1 m of flat length, as when facing straight up or down, the fallback axis is
        // used.
        return v.sqrMagnitude < 0.01f ? fallback : v.normalized;
    }

    /// <summary>
    /// The ground under a point, a little higher.
    ///
    /// Looks down from just above the point first, then from higher up; if
    /// neither finds a floor the point is used as given.
    /// </summary>
    internal static Vector3 OntoFloor(Vector3 at)
    {
        try
        {
            // Looks from 0.6 m above down to 4.4 m below, then from 3 m above down to 7 m below.
            // The second ray can stop on something up to 3 m above the point. All layers are hit,
            // triggers ignored, unlike Beside's Default-only mask.
            if (Physics.Raycast(at + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 5f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.25f;
            // Nothing close below: look for a floor from higher up.
            if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out hit, 10f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.25f;
            HostPlugin.Journal.LogWarning($"[move] no floor below {at}; the spot is used as given");
        }
        catch (System.Exception e) { HostPlugin.Journal.LogWarning("[move] floor: " + e.Message); }
        // The point comes back unchanged when no floor is found or the raycast throws.
        return at;
    }

    /// <summary>
    /// The same spot, lifted onto whatever it stands on, or half a metre
    /// higher when nothing is found below.
    /// </summary>
    internal static Vector3 Standing(Vector3 at)
    {
        try
        {
            // The hit can be as high as 1.5 m above the point. The result is 0.3 m over the hit,
            // or 0.5 m over the point when nothing is found.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 6f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.3f;
        }
        catch { }
        return at + Vector3.up * 0.5f;
    }

    /// <summary>
    /// Moves an object, keeping its rotation, and guards it before and after
    /// the move.
    /// </summary>
    internal static bool Thing(PhysGrabObject item, Vector3 at)
    {
        try
        {
            // The object is guarded on both sides of the Teleport.
            Guard(item);
            item.Teleport(at, item.transform.rotation);
            Guard(item);
            return true;
        }
        catch (System.Exception e) { HostPlugin.Journal.LogWarning("[move] object: " + e.Message); return false; }
    }

    internal static void Guard(PhysGrabObject item)
    {
        // With Shield off, or with no object, nothing is guarded.
        if (item == null || !Opt.Loot.Shield.Value) return;
        try
        {
            item.OverrideIndestructible(Opt.Loot.ShieldSeconds.Value);
        }
        catch { }
    }

    /// <summary>
    /// Where item number index of a group goes, counted from origin.
    ///
    /// Rows of six across, eight rows ahead; the first layer is put on the
    /// floor, each further layer of 48 is raised above it.
    /// </summary>
    internal static Vector3 Grid(Vector3 origin, Vector3 ahead, int index, float spacing)
    {
        // Index 13 with spacing 1 gives row 1, column 2, tier 0: 4 m ahead and 1.5 m across to one
        // side. Rows spread from -2.5 to +2.5 spacings about the origin line.
        int row = index % 6;
        int column = (index / 6) % 8;
        int tier = index / 48;
        // Spacing is in metres only when ahead is a flat unit vector. A vertical ahead gives a
        // zero across, and every row lands on one line.
        Vector3 across = Vector3.Cross(Vector3.up, ahead);
        Vector3 spot = origin + ahead * (2f + column * spacing)
                              + across * ((row - 2.5f) * spacing);
        // Only the first layer is fitted to the floor. Tier 1 sits 1.4 m and tier 2 sits 2.2 m
        // above the origin's height.
        if (tier == 0) return OntoFloor(spot + Vector3.up * 0.2f);
        return spot + Vector3.up * (0.6f + tier * 0.8f);
    }

    internal static bool Held(PhysGrabObject item)
    {
        try { return item.grabbed || (item.playerGrabbing != null && item.playerGrabbing.Count > 0); }
        catch { return false; }
    }

    /// <summary>
    /// True while an object is in a cart or in an extraction point.
    /// </summary>
    internal static bool Stored(PhysGrabObject item)
    {
        try
        {
            if (item == null) return false;
            if (item.impactDetector != null && item.impactDetector.inCart) return true;
            return item.roomVolumeCheck != null && item.roomVolumeCheck.inExtractionPoint;
        }
        catch { return false; }
    }
}
