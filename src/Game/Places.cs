using AllInOneHost.Game;
using BepInEx.Logging;
using UnityEngine;

namespace AllInOneHost.Game
{
    /// <summary>
    /// PLACES AND TRIPS. Spots a player can be put in (the truck's seats, the extraction area and
    /// the floor around it) and trips to other levels through the game's own level change.
    /// </summary>
    internal static class Places
    {
        internal const float FrontReach = 4f;

        /// <summary>
        /// One entry of Levels(): the level, its name with a leading "Level - " removed, and the
        /// list it came from.
        /// </summary>
        internal sealed class Stop
        {
            internal Level Level;
            internal string Label;
            /// <summary>Which of the game's own lists the level came from.</summary>
            internal string Kind;
        }

        /// <summary>
        /// The truck's own seats, best first: the truck's safety spawn point, then the spawn
        /// points within ten metres of it, nearest first. Without a safety spawn point every
        /// spawn point is used as found.
        /// </summary>
        internal static System.Collections.Generic.List<Pose> TruckSeats()
        {
            // Always returns a list, never null; an empty list means no seat was found.
            var spots = new System.Collections.Generic.List<Pose>();
            try
            {
                var seats = new System.Collections.Generic.List<SpawnPoint>();
                foreach (var sp in Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
                {
                    // Spawn points flagged as debug are never offered as seats.
                    if (sp != null && !sp.debug) { seats.Add(sp); }
                }
                var safety = TruckSafetySpawnPoint.instance;
                // Without a safety point the seats stay in FindObjectsByType order, which with
                // FindObjectsSortMode.None is not fixed from one call to the next.
                if (safety)
                {
                    Vector3 centre = safety.transform.position;
                    // The safety point is always the first seat and is raised 0.3 m; the other
                    // seats are raised 0.15 m.
                    spots.Add(new Pose(centre + Vector3.up * 0.3f, safety.transform.rotation));
                    // Squared distances are compared: 100 is 10 m squared, so a seat exactly 10 m
                    // away is already dropped.
                    seats.RemoveAll(sp => (sp.transform.position - centre).sqrMagnitude >= 100f);
                    seats.Sort((a, b) => (a.transform.position - centre).sqrMagnitude
                                       .CompareTo((b.transform.position - centre).sqrMagnitude));
                }
                foreach (var sp in seats)
                {
                    spots.Add(new Pose(sp.transform.position + Vector3.up * 0.15f,
                                       sp.transform.rotation));
                }
            }
            catch (System.Exception exc) { HostPlugin.Journal.LogWarning("[places] truck: " + exc.Message); }
            // Why is set only on failure and is not cleared on success, so it can still hold an
            // earlier reason.
            if (spots.Count == 0) { Why = "no truck here (this works inside a level)"; }
            return spots;
        }

        /// <summary>The truck's main seat.</summary>
        internal static bool Truck(out Pose seat)
        {
            var seats = TruckSeats();
            // The zero pose is only a placeholder; callers must check the return value before
            // using the seat.
            seat = seats.Count > 0 ? seats[0] : new Pose(Vector3.zero, Quaternion.identity);
            return seats.Count > 0;
        }

        // ==================================================================================
        // THE EXTRACTION AREA
        // ==================================================================================

        internal static string Why = "";

        /// <summary>Every extraction point the round knows about, in the round's own order.</summary>
        internal static System.Collections.Generic.List<ExtractionPoint> Extractions()
        {
            var points = new System.Collections.Generic.List<ExtractionPoint>();
            try
            {
                var round = RoundDirector.instance;
                // No round director, or no list yet, gives an empty list rather than null.
                if (round == null || round.extractionPointList == null) { return points; }
                foreach (var go in round.extractionPointList)
                {
                    // Unity's bool check also skips entries whose object has been destroyed.
                    if (!go) { continue; }
                    var ep = go.GetComponent<ExtractionPoint>();
                    if (ep != null) { points.Add(ep); }
                }
            }
            catch (System.Exception exc) { HostPlugin.Journal.LogWarning("[places] extractions: " + exc.Message); }
            return points;
        }

        /// <summary>The point the round is using now, or null before one is created.</summary>
        internal static ExtractionPoint Current
        {
            get
            {
                try { return RoundDirector.instance != null ? RoundDirector.instance.extractionPointCurrent : null; }
                catch { return null; }
            }
        }

        /// <summary>The state the round has the point in.</summary>
        internal static ExtractionPoint.State StateOf(ExtractionPoint ep)
        {
            // A missing point reads as Idle, so a null point cannot be told apart from an idle one
            // here.
            try { return ep != null ? ep.currentState : ExtractionPoint.State.Idle; }
            catch { return ExtractionPoint.State.Idle; }
        }

        /// <summary>
        /// Order of choice: the given point, then the round's current point, then the first one
        /// listed; null only when there is none.
        /// </summary>
        private static ExtractionPoint Choose(ExtractionPoint ep)
        {
            if (ep != null) { return ep; }
            ep = Current;
            if (ep != null) { return ep; }
            var all = Extractions();
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// Where the middle of the extraction area is, standing on it. The middle is taken from
        /// the area's collider, or the area's position if that cannot be had.
        /// </summary>
        internal static bool Middle(ExtractionPoint ep, out Pose spot)
        {
            spot = new Pose(Vector3.zero, Quaternion.identity);
            ep = Choose(ep);
            if (ep == null) { Why = "no extraction point"; return false; }
            Vector3 centre = ep.transform.position;
            try
            {
                if (ep.extractionArea)
                {
                    var col = ep.extractionArea.GetComponentInChildren<Collider>(true);
                    // The bottom of the bounds is used for height so the spot is at floor level,
                    // not halfway up the collider. A disabled or inactive collider falls back on
                    // the area's own position.
                    centre = col != null && col.enabled && col.gameObject.activeInHierarchy
                        ? new Vector3(col.bounds.center.x, col.bounds.min.y, col.bounds.center.z)
                        : ep.extractionArea.transform.position;
                }
                // If that is far from the point it belongs to, the point itself is used.
                if ((centre - ep.transform.position).sqrMagnitude > 20f * 20f)
                {
                    // 20f * 20f is 400, so an area centre more than 20 m from its point is
                    // ignored.
                    centre = ep.transform.position;
                }
            }
            catch { }
            // If reading the collider threw, the centre found so far is kept and a spot is still
            // returned.
            spot = new Pose(Moves.Standing(centre), ep.transform.rotation);
            return true;
        }

        /// <summary>
        /// A place on the floor IN FRONT of the extraction area, looking back at it. "In front" is
        /// the direction the point faces with its up part removed.
        ///
        /// Spots are lined up across the width, and a spot with a wall between it and the point is
        /// refused, so a body is not dropped behind a wall near the pad.
        /// </summary>
        internal static bool Front(ExtractionPoint ep, int slot, PlayerAvatar who, out Pose spot)
        {
            spot = new Pose(Vector3.zero, Quaternion.identity);
            try
            {
                ep = Choose(ep);
                if (ep == null) { Why = "no extraction point"; return false; }
                Vector3 ahead = new Vector3(ep.transform.forward.x, 0f, ep.transform.forward.z);
                // A point facing straight up or down has no front; this returns false without
                // setting Why.
                if (ahead.sqrMagnitude < 0.01f) { return false; }
                ahead.Normalize();
                // Ahead turned a quarter to the right on the ground: ahead (0,0,1) gives across
                // (1,0,0).
                Vector3 across = new Vector3(ahead.z, 0f, -ahead.x);
                Vector3 pad = ep.transform.position;

                // Floors are looked for only on Default.
                int floors = LayerMask.GetMask("Default");
                // Room for a body is also checked against grabbable objects, so loose props block
                // a spot too.
                int walls = floors | LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectHinge");

                // A ray comes down 4 m in front of the point. If nothing is within a metre and a
                // half of the pad's own height there is no floor in that direction.
                Vector3 ground;
                if (!FloorNear(pad + ahead * FrontReach, pad.y, floors, out ground)) { return false; }

                // A wall between the pad and this spot rules the whole front out.
                if (WallBetween(pad + Vector3.up, ground + Vector3.up, ep, floors)) { return false; }

                // Every spot faces back toward the pad.
                Quaternion facing = Quaternion.LookRotation(-ahead);
                // Unscaled time, so the four-second hold below is not stretched or stopped by the
                // game's time scale.
                float now = Time.unscaledTime;
                // Earlier spots stop counting after a moment, so bodies that are gone do not leave
                // later ones refused for ever.
                Handed.RemoveAll(h => now - h.Value > 4f);

                // Rows going outward, each lined up across alternating right and left of the middle.
                int first = Mathf.Max(0, slot) % 15;
                // Fifteen spots, three rows of five, each tried once, starting at the slot's own
                // spot and wrapping round.
                for (int n = 0; n < 15; n++)
                {
                    int i = (first + n) % 15;
                    int depth = i / 5;
                    int band = i % 5;
                    // Band 0 is the middle, 1 is 0.8 m right, 2 is 0.8 m left, 3 is 1.6 m right, 4
                    // is 1.6 m left. Example: i = 8 gives depth 1 and band 3, so the spot is 0.9 m
                    // further out and 1.6 m to the right.
                    float offset = band == 0 ? 0f : ((band % 2 == 1 ? 1f : -1f) * ((band + 1) / 2) * 0.8f);

                    Vector3 at;
                    if (!FloorNear(ground + ahead * (depth * 0.9f) + across * offset,
                                   pad.y, floors, out at)) { continue; }
                    // Measured from the first floor found 4 m out, not from the pad.
                    if (Mathf.Abs(at.y - ground.y) > 0.6f) { continue; }                  // down a step
                    // A capsule from 0.45 m to 1.6 m up, radius 0.3 m, must be free of level
                    // geometry and props.
                    if (Physics.CheckCapsule(at + Vector3.up * 0.45f, at + Vector3.up * 1.6f,
                                             0.3f, walls, QueryTriggerInteraction.Ignore)) { continue; }
                    // Checked from the first floor point, so every spot sees both the pad and the
                    // middle of the front.
                    if (WallBetween(ground + Vector3.up, at + Vector3.up, ep, floors))
                    {
                        continue;                                                         // behind a wall
                    }
                    if (Taken(at, who)) { continue; }

                    // Claimed for a while, so the next body in the same lot is lined up beside it.
                    Handed.Add(new System.Collections.Generic.KeyValuePair<Vector3, float>(at, now));
                    // The claimed position is the floor point; the returned spot is 0.3 m above
                    // it.
                    spot = new Pose(at + Vector3.up * 0.3f, facing);
                    return true;
                }
                return false;
            }
            catch (System.Exception exc)
            {
                // On an error no spot is given and Why is left unchanged.
                HostPlugin.Journal.LogWarning("[places] front of extraction: " + exc.Message);
                return false;
            }
        }

        /// <summary>The floor straight below a point, if it is within a metre and a half of the given height.</summary>
        private static bool FloorNear(Vector3 around, float level, int mask, out Vector3 floor)
        {
            // On failure the out value is the point that was asked about, not a floor.
            floor = around;
            // The ray starts 2 m above the given height and is 4 m long, so it reaches 2 m below
            // it. The first surface hit counts, so a low ceiling 1.8 m above the height is hit
            // first and refused by the 1.5 m test.
            if (!Physics.Raycast(new Vector3(around.x, level + 2f, around.z), Vector3.down,
                out RaycastHit hit, 4f, mask, QueryTriggerInteraction.Ignore)) { return false; }
            if (Mathf.Abs(hit.point.y - level) > 1.5f) { return false; }
            floor = hit.point;
            return true;
        }

        /// <summary>True when something that is not part of the extraction point lies on the line.</summary>
        private static bool WallBetween(Vector3 from, Vector3 to, ExtractionPoint ep, int mask)
        {
            Vector3 line = to - from;
            float length = line.magnitude;
            // Two points at the same place never have a wall between them.
            if (length < 0.01f) { return false; }
            foreach (var hit in Physics.RaycastAll(from, line / length, length, mask, QueryTriggerInteraction.Ignore))
            {
                var col = hit.collider;
                // Colliders under this extraction point are ignored. Any other hit counts as a
                // wall, whatever order RaycastAll returns the hits in.
                if (col && col.GetComponentInParent<ExtractionPoint>() != ep) { return true; }
            }
            return false;
        }

        /// <summary>True when a spot was just handed out there, or another player stands on it.</summary>
        private static bool Taken(Vector3 floor, PlayerAvatar who)
        {
            // Spots handed out in the last four seconds block within 0.6 m on the ground, whatever
            // the height.
            foreach (var h in Handed)
            {
                if (Across(h.Key, floor) < 0.6f) { return true; }
            }
            foreach (var p in World.Everyone())
            {
                // The player being placed never blocks their own spot.
                if (p == who) { continue; }
                // Players must also be within 2 m in height, so someone on a floor above or below
                // does not block.
                if (Across(p.transform.position, floor) < 0.6f
                    && Mathf.Abs(p.transform.position.y - floor.y) < 2f) { return true; }
            }
            return false;
        }

        /// <summary>Distance on the ground, height left out.</summary>
        private static float Across(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// A spot on the ground just outside the extraction pad, facing it. Returns false only
        /// when there is no extraction point; otherwise it is true, with the middle of the area
        /// as the answer when no spot outside the pad is found.
        ///
        /// A spot is thrown out if there is a wall between it and the middle of the pad.
        /// </summary>
        internal static bool Beside(ExtractionPoint ep, int slot, out Pose spot)
        {
            // Middle sets Why when there is no point. Its spot is also the fallback answer if
            // nothing outside the pad is found.
            if (!Middle(ep, out spot)) { return false; }
            try
            {
                ep = Choose(ep);
                if (!ep) { return true; }

                // The area's own bounds, or two metres round the middle if it has none.
                Vector3 stand = spot.At;
                // A 2 m cube, which reaches 1 m to each side of the middle.
                Bounds pad = new Bounds(stand, Vector3.one * 2f);
                try
                {
                    var col = ep.extractionArea != null ? ep.extractionArea.GetComponentInChildren<Collider>(true) : null;
                    if (col != null) { pad = col.bounds; }
                }
                catch { }

                // The point's own solid colliders near the middle that are no wider than 8 m are
                // added to the pad.
                foreach (var col in ep.GetComponentsInChildren<Collider>(true))
                {
                    // Colliders on rigidbodies belong to moving things and are left out, as are
                    // disabled ones.
                    if (!col || col.attachedRigidbody || !col.enabled) { continue; }
                    var bounds = col.bounds;
                    // 7f * 7f is 49. A collider wider than 8 m or centred more than 7 m from the
                    // middle would make the pad too large.
                    if (Mathf.Max(bounds.size.x, bounds.size.z) > 8f) { continue; }
                    if ((bounds.center - stand).sqrMagnitude > 7f * 7f) { continue; }
                    pad.Encapsulate(bounds);
                }

                // Only the level's own geometry counts as a wall.
                int mask = LayerMask.GetMask("Default");

                Vector3 ahead = new Vector3(ep.transform.forward.x, 0f, ep.transform.forward.z);
                // Unlike Front, a point with no flat facing still gets spots here, measured from
                // world +Z.
                if (ahead.sqrMagnitude < 0.01f) { ahead = Vector3.forward; }
                ahead.Normalize();
                Vector3 centre = new Vector3(pad.center.x, stand.y, pad.center.z);
                for (int i = 0; i < 16; i++)
                {
                    // round the pad in steps of 22.5 degrees, starting from the slot's own step
                    float angle = ((i + slot) % 16) * 22.5f;
                    Vector3 outward = Quaternion.Euler(0f, angle, 0f) * ahead;
                    // how far the pad's bounds reach in that direction
                    float reach = Mathf.Abs(outward.x) > 0.001f
                        ? pad.extents.x / Mathf.Abs(outward.x)
                        : float.MaxValue;
                    float reachZ = Mathf.Abs(outward.z) > 0.001f
                        ? pad.extents.z / Mathf.Abs(outward.z)
                        : float.MaxValue;
                    // Distance from the centre to the edge of the box in that direction. Example:
                    // extents x 2 and z 3 at 45 degrees gives 2 / 0.707 = 2.83 and 3 / 0.707 =
                    // 4.24, so the edge is 2.83 m out.
                    float edge = Mathf.Min(reach, reachZ);

                    // The spot is 0.9 m past the edge. The ray starts 1.5 m up, reaches 6 m down,
                    // and hits every layer.
                    if (!Physics.Raycast(centre + outward * (edge + 0.9f) + Vector3.up * 1.5f,
                        Vector3.down, out RaycastHit hit, 6f, ~0,
                        QueryTriggerInteraction.Ignore)) { continue; }
                    Vector3 placed = hit.point + Vector3.up * 0.3f;
                    // Compared with the raised spot, so the floor may be at most 1.2 m above or
                    // 1.8 m below the middle.
                    if (Mathf.Abs(placed.y - stand.y) > 1.5f) { continue; }

                    // still over the pad
                    if (placed.x > pad.min.x && placed.x < pad.max.x
                        && placed.z > pad.min.z && placed.z < pad.max.z) { continue; }

                    // Room for a body is checked against level geometry only, with radius 0.35 m.
                    if (Physics.CheckCapsule(placed + Vector3.up * 0.45f,
                        placed + Vector3.up * 1.6f, 0.35f, mask,
                        QueryTriggerInteraction.Ignore)) { continue; }

                    // no wall between the spot and the middle of the pad, other than the point's own
                    if (Physics.Linecast(centre + Vector3.up, placed + Vector3.up,
                        out RaycastHit wall, mask, QueryTriggerInteraction.Ignore))
                    {
                        if (wall.collider.GetComponentInParent<ExtractionPoint>() != ep) { continue; }
                    }

                    // Face the extraction point.
                    Vector3 look = centre - placed;
                    look.y = 0f;
                    // A spot directly over the centre keeps the middle's facing.
                    spot = new Pose(placed, look.sqrMagnitude > 0.01f
                        ? Quaternion.LookRotation(look) : spot.Facing);
                    return true;
                }
            }
            catch (System.Exception exc)
            {
                HostPlugin.Journal.LogWarning("[places] beside extraction: " + exc.Message);
            }
            // Also reached after an error, so this returns true whenever Middle found a point.
            return true;             // fell back on the middle of the area
        }

        /// <summary>
        /// Every level the game can be taken to: campaign maps, shops, arenas and the lobby.
        /// </summary>
        internal static System.Collections.Generic.List<Stop> Levels()
        {
            var stops = new System.Collections.Generic.List<Stop>();
            try
            {
                var run = RunManager.instance;
                if (run == null) { return stops; }
                // Order in the list: maps, shops, arenas, then the lobby.
                AddLevels(stops, run.levels, "Maps");
                AddLevels(stops, run.levelShop, "Shops");
                AddLevels(stops, run.levelArena, "Arena");
                if (run.levelLobby != null) { AddLevels(stops, new System.Collections.Generic.List<Level> { run.levelLobby }, "Other"); }
            }
            catch (System.Exception exc) { HostPlugin.Journal.LogWarning("[places] levels: " + exc.Message); }
            return stops;
        }

        private static void AddLevels(System.Collections.Generic.List<Stop> into,
            System.Collections.Generic.IEnumerable<Level> from, string kind)
        {
            if (from == null) { return; }
            foreach (var level in from)
            {
                if (level == null) { continue; }
                // Example: "Level - Manor" is labelled "Manor"; names without the prefix are kept
                // as they are.
                into.Add(new Stop { Level = level, Label = System.Text.RegularExpressions.Regex.Replace(level.name, "^Level - ", ""), Kind = kind });
            }
        }

        /// <summary>
        /// Asks the game to switch to this level through the game's own change-level routine.
        /// </summary>
        internal static bool Travel(Level level)
        {
            var run = RunManager.instance;
            if (run == null || level == null) { return false; }
            try
            {
                // RunManager.ChangeLevel takes the debug level when one is set; it is set for this
                // one call only.
                run.debugLevel = level;
                // The finally clears the debug level even if ChangeLevel throws, so later level
                // changes are not forced to this level.
                try { run.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal); }
                finally { run.debugLevel = null; }
                return true;
            }
            catch (System.Exception exc) { HostPlugin.Journal.LogError("[places] level change: " + exc); return false; }
        }

        /// <summary>
        /// Loads the level that is already loaded again, so everything in it starts fresh.
        /// </summary>
        internal static bool Again()
        {
            // False outside a level; otherwise whatever Travel returns.
            var level = Game.World.CurrentLevel;
            if (level == null) { return false; }
            HostPlugin.Journal.LogInfo("[places] loading " + level.name + " again");
            return Travel(level);
        }

        /// <summary>
        /// Floor points handed out by Front, each with the unscaled time it was handed out. They
        /// are pruned only when Front runs, after four seconds.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Vector3, float>> Handed
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Vector3, float>>();
    }
}
