using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace AllInOneHost.Pilot
{
    // The feelers: what stands beside the route, where the navigation mesh
    // alone does not say whether the cart fits.
    internal static class Tracer
    {
        /// <summary>
        /// These are bit flags for Tag, and one point can carry several at once.
        /// </summary>
        internal const byte NearDoor = 1;
        internal const byte Narrow = 2;
        internal const byte OnStairs = 4;

        // How many rays the ring reads the shape round a point with: one every
        // ten degrees.
        private const int RingRays = 36;

        private const int NoWay = 0;

        // How many corners the last smoothing pass moved.
        internal static int LastMoved;

        /// <summary>
        /// -1 marks a mask not yet looked up. Each mask is read once and then kept.
        /// </summary>
        private static int _walls = -1;
        private static int _hinges = -1;
        /// <summary>
        /// The smallest slides are tried first, on alternating sides, up to 0.6 m.
        /// </summary>
        private static readonly float[] SlideSteps = new float[] { 0.2f, -0.2f, 0.4f, -0.4f, 0.6f, -0.6f };

        private static int WallMask
        {
            get
            {
                if (_walls < 0) _walls = LayerMask.GetMask("Default");
                return _walls;
            }
        }

        // What holds a door hinge in this scene.
        private static int HingeMask
        {
            get { if (_hinges < 0) _hinges = LayerMask.GetMask("PhysGrabObjectHinge"); return _hinges; }
        }

        private static Vector3 Flat(Vector3 v) => Atlas.Flat(v);

        // Every inner corner of the route pulled off the nearest wall where
        // there is room, then the route filled in to about one point every
        // half metre.
        internal static List<Vector3> Smooth(List<Vector3> corners, NavMeshQueryFilter map, float extra)
        {
            // Corners are moved in order, so each is pulled against its already moved predecessor.
            // The caller's list is left unchanged.
            List<Vector3> bends = new List<Vector3>(corners);
            int moved = 0;

            for (int n = 1; n + 1 < bends.Count; n++)
            {
                Vector3 before = bends[n - 1];
                Vector3 at = bends[n];
                Vector3 after = bends[n + 1];

                Vector3 wide = OffTheWall(before, at, after, map, extra);
                if ((wide - at).sqrMagnitude > 0.0001f) moved++;
                bends[n] = wide;
            }
            // When nothing moved, LastMoved keeps the count of an earlier pass.
            if (moved > 0) LastMoved = moved;

            // Dense reads bends[0], so an empty list of corners throws.
            return Dense(bends, map);
        }

        // A corner moved away from the nearest edge of the map, up to three
        // times, as long as it gets further from the edge and both legs to it
        // stay on the map.
        private static Vector3 OffTheWall(Vector3 before, Vector3 at, Vector3 after,
                                          NavMeshQueryFilter map, float extra)
        {
            Vector3 drawn = at;

            for (int pull = 0; pull < 3; pull++)
            {
                // The pulling stops once the corner is at least extra from its nearest edge.
                if (!NavMesh.FindClosestEdge(drawn, out NavMeshHit nearestWall, map)
                    || nearestWall.distance >= extra)
                    break;

                // The corner is pushed along the edge's normal by the shortfall, then snapped onto
                // the map within 0.3 m. At 0.2 m from the edge with extra 0.5, it moves 0.3 m.
                if (!NavMesh.SamplePosition(drawn + nearestWall.normal * (extra - nearestWall.distance),
                        out NavMeshHit wider, 0.3f, map))
                    break;

                // A move that brings the corner no further from its nearest edge ends the pulling.
                if (!NavMesh.FindClosestEdge(wider.position, out NavMeshHit right, map)
                    || right.distance <= nearestWall.distance)
                    break;

                // A leg cut on either side keeps the last good spot.
                if (NavMesh.Raycast(before, wider.position, out NavMeshHit strayWall, map)
                    || NavMesh.Raycast(wider.position, after, out strayWall, map))
                    break;

                drawn = wider.position;
            }
            return drawn;
        }

        // The bends spread out to one point about every half metre; the points
        // in between take the floor's height where the map has floor right
        // under them.
        private static List<Vector3> Dense(List<Vector3> bends, NavMeshQueryFilter map)
        {
            List<Vector3> dense = new List<Vector3>(bends.Count * 4) { bends[0] };
            for (int n = 1; n < bends.Count; n++)
            {
                Vector3 from = bends[n - 1];
                Vector3 to = bends[n];
                // There is at least one step. A 1.2 m flat leg gives 3 steps of 0.4 m.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Flat(to - from).magnitude / 0.5f));
                for (int s = 1; s <= steps; s++)
                {
                    Vector3 p = Vector3.Lerp(from, to, (float)s / steps);
                    // The bend itself keeps its height. Floor is sought at the previous point's
                    // height and taken only within 0.2 m across.
                    if (s < steps
                        && NavMesh.SamplePosition(new Vector3(p.x, dense[dense.Count - 1].y, p.z), out NavMeshHit floor, 1f, map)
                        && Flat(floor.position - p).magnitude < 0.2f)
                        p.y = floor.position.y;
                    dense.Add(p);
                }
            }
            return dense;
        }

        // Whether a box the cart's width (times share) and height, raised by
        // lift off the floor, hits a wall on its way from one point to the next.
        private static bool Scrapes(Vector3 from, Vector3 to, float halfW, float height, float lift, float share, out RaycastHit touch)
        {
            touch = default(RaycastHit);
            Vector3 leg = to - from;
            float length = leg.magnitude;
            if (length < 0.01f) return false;
            // The box spans from lift up to height and is at least 0.2 m tall. Height 1.0 and lift
            // 0.3 give a half height of 0.35, centred 0.65 m up.
            float halfH = Mathf.Max(0.1f, (height - lift) * 0.5f);
            Vector3 box = new Vector3(halfW * share, halfH, 0.05f);
            // The box is turned along the leg, slope included. The leg is at least 1 cm long here,
            // so the rotation has a direction.
            return Physics.BoxCast(from + Vector3.up * (lift + halfH), box, leg / length, out touch,
                Quaternion.LookRotation(leg), length, WallMask, QueryTriggerInteraction.Ignore);
        }

        private static bool Free(Vector3 from, Vector3 to, float halfW, float height, float lift, float share)
        {
            return !Scrapes(from, to, halfW, height, lift, share, out RaycastHit touch);
        }

        // Whether the leg from point n to the next climbs more than 22 cm a metre.
        internal static bool Steep(List<Vector3> pts, int n)
        {
            // An index off either end gives false, so callers may pass n - 1 or n + 1 freely. 0.22
            // is about 12 degrees.
            if (n < 0 || n >= pts.Count - 1) return false;
            float over = Flat(pts[n + 1] - pts[n]).magnitude;
            if (over <= 0.05f) return false;
            return Mathf.Abs(pts[n + 1].y - pts[n].y) / over > 0.22f;
        }

        // Every leg the cart would scrape along is fixed by sliding one of its
        // ends sideways, or else by squaring the route up to the opening it
        // passes; what cannot be fixed is reported.
        internal static FitReport Fit(List<Vector3> pts, NavMeshQueryFilter map, float halfW, float halfL, float height, Vector3 goal)
        {
            FitReport report = new FitReport();
            // At most 60 legs get a fixing attempt. n moves on after every leg, whether or not it
            // was fixed.
            for (int tries = 0, n = 0; n + 1 < pts.Count && tries < 60; n++)
            {
                // Near a stair, the box rides 0.45 m up instead of 0.3 m, and is 80% of the cart's
                // width instead of 90%.
                bool steep = Steep(pts, n - 1) || Steep(pts, n) || Steep(pts, n + 1);
                float lift = steep ? 0.45f : 0.3f;
                float share = steep ? 0.8f : 0.9f;
                if (Free(pts[n], pts[n + 1], halfW, height, lift, share)) continue;
                // A first leg under 1.5 m, and a leg ending within 1.2 m of the goal, are let
                // through as they are.
                if (n == 0 && Flat(pts[1] - pts[0]).magnitude < 1.5f) continue;
                if (Flat(pts[n + 1] - goal).magnitude < 1.2f) continue;

                tries++;
                // The far end is tried first. Slide never moves the route's first or last point.
                if (Slide(pts, n + 1, map, halfW, height, lift, share) || Slide(pts, n, map, halfW, height, lift, share))
                {
                    report.Slid++;
                    continue;
                }

                // A failed Slide leaves the points unchanged, so the leg still scrapes and hit
                // gets filled.
                Scrapes(pts[n], pts[n + 1], halfW, height, lift, share, out RaycastHit hit);
                int added = Square(pts, n, hit.point, map, halfW, halfL, height, lift, share, out float opening);
                if (added > 0)
                {
                    report.Squared++;
                    HostPlugin.Journal.LogInfo("[pilot] route fit: squared up to a " + opening.ToString("0.00")
                        + " m opening (cart " + (halfW * 2f).ToString("0.00") + " m wide) near "
                        + hit.point.ToString("0.0") + ", " + added.ToString() + " point(s) added");
                    // Chain already proved the new legs clear. With the loop's step, n lands on
                    // the old far end.
                    n += added;
                    continue;
                }

                // The first leg that cannot be fixed ends the pass, and the legs after it go
                // unchecked.
                report.Failed = true;
                report.Where = (pts[n] + pts[n + 1]) * 0.5f;
                string what = hit.collider != null ? hit.collider.name : "?";
                report.Why = "'" + what + "' at " + hit.point.ToString("0.0");
                if (opening > 0f)
                    report.Why += ", a " + opening.ToString("0.00") + " m opening for a " + (halfW * 2f).ToString("0.00") + " m cart";
                break;
            }
            return report;
        }

        // A point moved sideways across the line of its neighbours, by each of
        // the slide steps in turn, to the first spot both legs to it are clear.
        private static bool Slide(List<Vector3> pts, int at, NavMeshQueryFilter map, float halfW, float height, float lift, float share)
        {
            if (at <= 0 || at >= pts.Count - 1) return false;
            Vector3 before = pts[at - 1];
            Vector3 after = pts[at + 1];
            Vector3 heading = Flat(after - before);
            // Neighbours on the same spot give no side to slide along.
            if (heading.sqrMagnitude < 0.0001f) return false;
            Vector3 side = Vector3.Cross(Vector3.up, heading.normalized);

            foreach (float step in SlideSteps)
            {
                if (!NavMesh.SamplePosition(pts[at] + side * step, out NavMeshHit spot, 0.3f, map)) continue;
                Vector3 moved = spot.position;
                // The moved point must keep both of its legs on the map and clear for the box.
                if (!NavMesh.Raycast(before, moved, out NavMeshHit blocked, map)
                    && !NavMesh.Raycast(moved, after, out blocked, map)
                    && Free(before, moved, halfW, height, lift, share)
                    && Free(moved, after, halfW, height, lift, share))
                {
                    pts[at] = moved;
                    return true;
                }
            }
            return false;
        }

        // The nearest wall round a point, and the nearest wall at least 130
        // degrees round from it: the two sides of the opening the point is in.
        private static bool Ring(Vector3 eye, float reach, out Vector3 nearSide, out Vector3 farSide)
        {
            // On false, both sides stay at eye.
            nearSide = farSide = eye;
            Vector3?[] hits = new Vector3?[RingRays];
            int nearest = -1;
            float nearestDistance = float.MaxValue;
            for (int n = 0; n < RingRays; n++)
            {
                // Ten degrees a ray.
                float angle = n * 0.17453294f;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (Physics.Raycast(eye, dir, out RaycastHit hit, reach, WallMask, QueryTriggerInteraction.Ignore))
                {
                    hits[n] = hit.point;
                    if (hit.distance < nearestDistance)
                    {
                        nearestDistance = hit.distance;
                        nearest = n;
                    }
                }
            }
            if (nearest < 0) return false;

            int opposite = -1;
            float oppositeDistance = float.MaxValue;
            for (int n = 0; n < RingRays; n++)
            {
                if (!hits[n].HasValue) continue;
                int apart = Mathf.Abs(n - nearest);
                // 13 rays make 130 degrees, counted the short way round the ring. Rays 2 and 35
                // are 3 apart.
                if (Mathf.Min(apart, RingRays - apart) < 13) continue;
                float distance = Flat(hits[n].Value - eye).magnitude;
                if (distance < oppositeDistance)
                {
                    oppositeDistance = distance;
                    opposite = n;
                }
            }
            if (opposite < 0) return false;

            nearSide = hits[nearest].Value;
            farSide = hits[opposite].Value;
            return true;
        }

        private static bool OnMap(Vector3 q, NavMeshQueryFilter map, out Vector3 on)
        {
            // A point is found within 0.5 m but kept only within 0.3 m across. Otherwise on is q
            // and the result is false.
            if (NavMesh.SamplePosition(q, out NavMeshHit hit, 0.5f, map) && Flat(hit.position - q).magnitude < 0.3f)
            {
                on = hit.position;
                return true;
            }
            on = q;
            return false;
        }

        private static bool Chain(Vector3 start, Vector3[] middle, Vector3 end, float halfW, float height, float lift, float share)
        {
            Vector3 from = start;
            foreach (Vector3 p in middle)
            {
                if (!Free(from, p, halfW, height, lift, share)) return false;
                from = p;
            }
            return Free(from, end, halfW, height, lift, share);
        }

        // The leg from point n met square on to the opening it scraped in: a
        // point before the opening, one after it, or both, are put in where the
        // cart then clears every leg. Returns how many points were put in.
        private static int Square(List<Vector3> pts, int n, Vector3 touch, NavMeshQueryFilter map, float halfW, float halfL, float height, float lift, float share, out float opening)
        {
            opening = 0f;
            Vector3 from = pts[n];
            Vector3 to = pts[n + 1];
            Vector3 leg = to - from;
            // A default hit has a zero point. In that case, or for a leg under 10 cm, nothing is
            // added.
            if (touch == Vector3.zero || leg.sqrMagnitude < 0.01f) return 0;

            // This is the point on the leg closest to the touch, kept between the leg's ends. The
            // eye above it sits 0.3 m to 1.2 m up, near the touch's height.
            Vector3 foot = from + leg * Mathf.Clamp01(Vector3.Dot(touch - from, leg) / leg.sqrMagnitude);
            Vector3 eye = new Vector3(foot.x, Mathf.Clamp(touch.y, foot.y + 0.3f, foot.y + 1.2f), foot.z);
            if (!Ring(eye, 2f, out Vector3 nearSide, out Vector3 farSide)) return 0;

            opening = Flat(farSide - nearSide).magnitude;
            // An opening narrower than the box cannot be squared up to. opening stays set for the
            // report.
            if (opening < 2f * halfW * share) return 0;

            Vector3 through = Vector3.Cross(Vector3.up, Flat(farSide - nearSide).normalized);
            // The direction is square to the line between the walls and points the way the leg
            // runs.
            if (Vector3.Dot(through, leg) < 0f) through = -through;
            Vector3 middle = (nearSide + farSide) * 0.5f;
            middle.y = foot.y;

            foreach (float back in new[] { halfL + 0.4f, halfL + 0.9f })
            {
                // The spot before must lie more than 0.1 m past from along through. The spot after
                // must lie more than 0.1 m short of to. Neither then turns the route back.
                bool hasIn = OnMap(middle - through * back, map, out Vector3 inSpot) && Vector3.Dot(inSpot - from, through) > 0.1f;
                bool hasOut = OnMap(middle + through * back, map, out Vector3 outSpot) && Vector3.Dot(to - outSpot, through) > 0.1f;
                List<Vector3[]> tries = new List<Vector3[]>(3);
                // Both spots are tried first, then each alone, at the nearer spacing before the
                // farther one. The first set whose every leg is clear is used.
                if (hasIn && hasOut) tries.Add(new[] { inSpot, outSpot });
                if (hasIn) tries.Add(new[] { inSpot });
                if (hasOut) tries.Add(new[] { outSpot });

                foreach (Vector3[] added in tries)
                {
                    if (Chain(from, added, to, halfW, height, lift, share))
                    {
                        pts.InsertRange(n + 1, added);
                        return added.Length;
                    }
                }
            }
            return 0;
        }

        // Every doorway the route goes through at a slant is met straight
        // instead: the route before and after it is laid anew on a line square
        // to the opening.
        internal static DoorReport AlignDoors(List<Vector3> pts, NavMeshQueryFilter map, float halfW, float halfL, float height, Vector3 goal)
        {
            DoorReport report = new DoorReport();
            if (pts == null || pts.Count < 4) return report;

            // With halfW 0.4 and halfL 0.6, walls are felt within 1.3 m and the approach is 2.2 m.
            float feel = halfW + 0.9f;
            float approach = 2f * halfL + 1f;
            // n runs from 2 to Count - 3, so n - 2 and n + 2 exist. At most 12 doorways are lined
            // up.
            for (int n = 2; n < pts.Count - 2 && report.Lined < 12; n++)
            {
                if (Flat(pts[n] - goal).magnitude < 2.5f) continue;
                if (Flat(pts[n] - pts[0]).magnitude < approach) continue;
                if (Steep(pts, n - 2) || Steep(pts, n - 1) || Steep(pts, n) || Steep(pts, n + 1)) continue;

                Vector3 heading = Flat(pts[n + 1] - pts[n - 1]);
                if (heading.sqrMagnitude < 0.0001f) continue;
                Vector3 side = Vector3.Cross(Vector3.up, heading.normalized);

                // The narrowest place along the leg.
                Vector3 narrowest = pts[n];
                float least = float.MaxValue;
                // The leg is sampled at 0, 0.25, 0.5 and 0.75 of its length.
                for (int q = 0; q < 4; q++)
                {
                    Vector3 at = Vector3.Lerp(pts[n], pts[n + 1], 0.25f * q);
                    float across = Across(at, side);
                    if (across < least)
                    {
                        least = across;
                        narrowest = at;
                    }
                }
                // More than twice feel across, or no wall within feel on either side, is no
                // doorway.
                if (least > 2f * feel) continue;

                Vector3 eye = narrowest + Vector3.up * 0.7f;
                if (!Physics.Raycast(eye, side, feel, WallMask, QueryTriggerInteraction.Ignore)
                    || !Physics.Raycast(eye, -side, feel, WallMask, QueryTriggerInteraction.Ignore)
                    || !Ring(eye, 2.5f, out Vector3 nearSide, out Vector3 farSide))
                    continue;

                float open = Flat(farSide - nearSide).magnitude;
                // The opening must be from 90% of the cart's width up to 1.8 m wider than it. For
                // a 0.8 m cart that is 0.72 m to 2.6 m.
                if (open < 0.1f || open < 2f * halfW * 0.9f || open > 2f * halfW + 1.8f) continue;

                Vector3 through = Vector3.Cross(Vector3.up, Flat(farSide - nearSide).normalized);
                if (Vector3.Dot(through, heading) < 0f) through = -through;
                Vector3 middle = (nearSide + farSide) * 0.5f;
                middle.y = pts[n].y;

                // Walls on both sides before the opening make it a corridor, not a door.
                Vector3 behind = middle - through * (halfL + 1f) + Vector3.up * 0.7f;
                Vector3 along = Vector3.Cross(Vector3.up, through);
                float half = open * 0.5f + 0.5f;
                bool wallRight = Physics.Raycast(behind, along, half, WallMask, QueryTriggerInteraction.Ignore);
                bool wallLeft = Physics.Raycast(behind, -along, half, WallMask, QueryTriggerInteraction.Ignore);
                if (wallRight && wallLeft)
                {
                    // With the loop's step, three points are passed over.
                    n += 2;
                    continue;
                }

                // back ends where approach metres of route lie behind point n, or at 0.
                int back = n;
                for (float walked = 0f; back > 0 && walked < approach; back--)
                    walked += Flat(pts[back] - pts[back - 1]).magnitude;
                Vector3 coming = Flat(middle - pts[back]);
                if (coming.sqrMagnitude < 0.01f)
                {
                    n += 2;
                    continue;
                }
                float askew = Vector3.Angle(coming, through);
                // A doorway met within 10 degrees of square is left as it is.
                if (askew < 10f)
                {
                    n += 2;
                    continue;
                }

                int resume = 0;
                // The longest approach is tried first, and the exit stays at halfL + 0.6.
                foreach (float by in new[] { approach, 2f * halfL + 0.5f, halfL + 0.9f })
                {
                    resume = Relay(pts, n, middle, through, by, halfL + 0.6f, map, halfW, height);
                    if (resume > 0) break;
                }
                if (resume <= 0)
                {
                    n += 2;
                    continue;
                }

                report.Lined++;
                if (report.First.Length == 0)
                    report.First = "a " + open.ToString("0.00") + " m opening at " + middle.ToString("0.0")
                        + ", met " + askew.ToString("0") + " degrees askew";
                HostPlugin.Journal.LogInfo("[pilot] route fit: doorway at " + middle.ToString("0.0") + " ("
                    + open.ToString("0.00") + " m open, cart " + (halfW * 2f).ToString("0.00") + " m) was met "
                    + askew.ToString("0") + " degrees askew; the route now runs straight through it");
                // The loop's step then moves past the kept point at the end of the relaid stretch.
                n = resume;
            }
            return report;
        }

        // How wide the room is across a point, each side read up to 3 m.
        private static float Across(Vector3 at, Vector3 side)
        {
            Vector3 eye = new Vector3(at.x, at.y + 0.7f, at.z);
            // No hit counts as 3 m on that side, so the width is at most 6 m.
            float right = Physics.Raycast(eye, side, out RaycastHit rightHit, 3f, WallMask, QueryTriggerInteraction.Ignore) ? rightHit.distance : 3f;
            float left = Physics.Raycast(eye, -side, out RaycastHit leftHit, 3f, WallMask, QueryTriggerInteraction.Ignore) ? leftHit.distance : 3f;
            return right + left;
        }

        // The route round point `at` laid anew: from a point before the opening,
        // through its middle, to a point after it. Returns the index to go on
        // from, or 0 where it cannot be done.
        private static int Relay(List<Vector3> pts, int at, Vector3 middle, Vector3 through, float approach, float exit, NavMeshQueryFilter map, float halfW, float height)
        {
            if (!OnMap(middle - through * approach, map, out Vector3 lineUp)) return NoWay;
            if (!OnMap(middle + through * exit, map, out Vector3 leave)) return NoWay;

            int first = at;
            float walked = 0f;
            // This goes back to the first point at least approach behind the middle, and gives up
            // after approach + 4 m of route.
            for (; first > 0 && Vector3.Dot(Flat(pts[first] - middle), through) > -approach && walked < approach + 4f; first--)
                walked += Flat(pts[first] - pts[first - 1]).magnitude;

            int last = at;
            walked = 0f;
            for (; last < pts.Count - 1 && Vector3.Dot(Flat(pts[last] - middle), through) < exit && walked < exit + 4f; last++)
                walked += Flat(pts[last + 1] - pts[last]).magnitude;

            // The relaid stretch must keep both route ends outside it.
            if (first <= 0 || last >= pts.Count - 1) return NoWay;
            // A line-up point more than 0.3 m behind pts[first] would turn the route back.
            if (Vector3.Dot(Flat(lineUp - pts[first]), through) < -0.3f) return NoWay;

            Vector3 centre = new Vector3(middle.x, Mathf.Lerp(lineUp.y, leave.y, 0.5f), middle.z);
            Vector3[] legs = { pts[first], lineUp, centre, leave, pts[last] };
            for (int k = 0; k + 1 < legs.Length; k++)
            {
                if (NavMesh.Raycast(legs[k], legs[k + 1], out NavMeshHit blocked, map)) return NoWay;
                // Every leg must be on the map and clear of walls for the box at the plain lift
                // and share.
                if (!Free(legs[k], legs[k + 1], halfW, height, 0.3f, 0.9f)) return NoWay;
            }

            List<Vector3> laid = new List<Vector3>(16);
            // Only the first three legs are filled in at half-metre steps. The laid points end at
            // leave, and pts[last] follows it.
            for (int k = 0; k < 3; k++)
            {
                Vector3 from = legs[k];
                Vector3 to = legs[k + 1];
                int steps = Mathf.Max(1, Mathf.CeilToInt(Flat(to - from).magnitude / 0.5f));
                for (int s = 1; s <= steps; s++)
                    laid.Add(Vector3.Lerp(from, to, (float)s / steps));
            }

            pts.RemoveRange(first + 1, last - first - 1);
            pts.InsertRange(first + 1, laid);
            // This is the new index of the old last point. With first 5 and 8 points laid, it is
            // 14.
            return first + 1 + laid.Count;
        }

        // For every point of the route: whether it is near a door, in a narrow
        // place or on a stair, and how much room there is across it.
        internal static void Tag(List<Vector3> pts, NavMeshQueryFilter map, float halfW, float mapRadius, List<byte> tags, List<float> room)
        {
            tags.Clear();
            room.Clear();
            // The margin is twice what mapRadius exceeds halfW, and never below 0. mapRadius 0.5
            // and halfW 0.4 add 0.2 m.
            float margin = 2f * Mathf.Max(0f, mapRadius - halfW);
            for (int last = pts.Count - 1, n = 0; n <= last; n++)
            {
                // End points take their heading from themselves and their one neighbour. With no
                // heading, the width stays 2 m.
                Vector3 heading = Flat(pts[Mathf.Min(n + 1, last)] - pts[Mathf.Max(n - 1, 0)]);
                float width = 2f;
                if (heading.sqrMagnitude > 0.0001f)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, heading.normalized);
                    width = Mathf.Max(0f, Reach(pts[n], side, map) + Reach(pts[n], -side, map) + margin);
                }

                bool hinge = Physics.CheckSphere(pts[n] + Vector3.up * 0.8f, halfW + 0.4f, HingeMask, QueryTriggerInteraction.Ignore);
                byte tag = 0;
                if (hinge) tag |= NearDoor;
                // A point near a hinge always also counts as narrow.
                if (hinge || width < 0.5f) tag |= Narrow;
                // A steep leg into or out of the point counts. Steep(pts, -1) is false.
                if (Steep(pts, n) || Steep(pts, n - 1)) tag |= OnStairs;
                tags.Add(tag);
                room.Add(width);
            }
        }

        private static float Reach(Vector3 at, Vector3 dir, NavMeshQueryFilter map)
        {
            // Each side reads at most 2 m, so the width is at most 4 m plus the margin.
            if (!NavMesh.Raycast(at, at + dir * 2f, out NavMeshHit hit, map)) return 2f;
            return hit.distance;
        }

        /// <summary>
        /// Where and Why describe only the leg that ended a failed pass.
        /// </summary>
        internal sealed class FitReport
        {
            internal int Slid;
            internal int Squared;
            internal bool Failed;
            internal Vector3 Where;
            internal string Why = "";
        }

        internal sealed class DoorReport
        {
            internal int Lined;
            internal string First = "";
        }
    }
}
