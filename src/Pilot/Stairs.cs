using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace AllInOneHost.Pilot
{
    // Up a stair, the route is a run of low, level ledges with a short step up
    // or down between each. Here every flight in the route is replaced by one
    // straight line through the middle of the stair. A line-up point is put
    // before it and a leave point after it, where there is floor for them. A
    // failure anywhere is logged and ends the straightening.
    internal static class Stairs
    {
        // A leg steeper than this counts as part of a flight.
        private const float SlopeDegrees = 15f;

        // A flight that rises less than this is left as it lies. It is also how
        // far a landing spot may be moved sideways to reach the floor.
        private const float LeastRise = 0.4f;

        // Where the flight laid last begins in the route. Points from there on
        // are not taken out when an earlier flight is laid.
        private static int laidFrom;

        // The head of the flight before the one being laid. Points from there
        // back are not taken out for the line-up point.
        private static int earlierHead;

        private static Vector3 Flat(Vector3 v) => Atlas.Flat(v);

        // Every up or down flight in the route laid as one straight line:
        // returns how many flights were done.
        internal static int Straighten(List<Vector3> route, float halfL)
        {
            int done = 0;
            try
            {
                // A route of fewer than three points holds no flight, and the count is then 0.
                if (route == null || route.Count < 3) return done;

                List<int[]> flights = Flights(route);
                laidFrom = route.Count;
                // Flights are laid from the last back to the first. Lay removes and inserts
                // points, which shifts every index after its flight, so the indices of earlier
                // flights stay valid.
                for (int f = flights.Count - 1; f >= 0; f--)
                {
                    earlierHead = f > 0 ? flights[f - 1][1] : 0;
                    if (Lay(route, flights[f][0], flights[f][1], halfL))
                        done++;
                }
            }
            catch (System.Exception e)
            {
                // Flights laid before the failure stay in the route and stay counted.
                HostPlugin.Journal.LogWarning("[pilot] stairs: " + e.Message);
            }
            return done;
        }

        // The stretches of the route that go up or down a flight: runs of steep
        // legs, with level ground of no more than 0.6 m between them.
        private static List<int[]> Flights(List<Vector3> pts)
        {
            List<int[]> flights = new List<int[]>();
            int first = -1, last = -1;
            float level = 0f;

            for (int n = 0; n + 1 < pts.Count; n++)
            {
                Vector3 leg = pts[n + 1] - pts[n];
                float over = Flat(leg).magnitude;
                // A leg under 1 cm across never counts as steep. 15 degrees is about 27 cm of rise
                // per metre.
                bool rises = over > 0.01f && Mathf.Atan2(Mathf.Abs(leg.y), over) * Mathf.Rad2Deg > SlopeDegrees;

                if (rises)
                {
                    if (first < 0) first = n;
                    last = n + 1;
                    level = 0f;
                }
                else if (first >= 0)
                {
                    level += over;
                    // Level legs add up. More than 0.6 m of them closes the flight at the head of
                    // its last steep leg, so the level stretch is not part of it.
                    if (level > 0.6f)
                    {
                        flights.Add(new[] { first, last });
                        first = -1;
                        level = 0f;
                    }
                }
            }
            // A flight still open at the end of the route runs to the route's last point.
            if (first >= 0) flights.Add(new[] { first, last });
            return flights;
        }

        private static float Along(Vector3 p, Vector3 centre, Vector3 heading)
        {
            return Vector3.Dot(Flat(p) - centre, heading);
        }

        private static Vector3 OnLine(Vector3 centre, Vector3 heading, float along, float height)
        {
            Vector3 p = centre + heading * along;
            return new Vector3(p.x, height, p.z);
        }

        // One flight of the route laid as a straight line: every point of it is
        // moved onto the line, keeping its height, and level points close to the
        // foot and the head are folded into the line-up and leave points.
        private static bool Lay(List<Vector3> pts, int first, int last, float halfL)
        {
            Vector3 foot = pts[first];
            Vector3 head = pts[last];
            float rise = head.y - foot.y;
            if (Mathf.Abs(rise) < LeastRise) return false;

            // The ramp has one heading, from the foot of the stretch to its head.
            Vector3 heading = Flat(head - foot);
            // A flight with under 0.5 m of flat run is left as it lies.
            if (heading.magnitude < 0.5f) return false;
            heading.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, heading);

            // The line through the middle of the flight, eased sideways towards
            // the middle between the edges of the floor on either side.
            NavMeshHit mid;
            if (!NavMesh.SamplePosition((foot + head) * 0.5f, out mid, 1f, NavMesh.AllAreas)) return false;
            Vector3 base0 = mid.position;
            NavMeshHit outHit, inHit;
            // NavMesh.Raycast returns true when it meets an edge. An edge not met within 6 m
            // counts as 6 m.
            float outward = NavMesh.Raycast(base0, base0 - side * 6f, out outHit, NavMesh.AllAreas) ? outHit.distance : 6f;
            float inward = NavMesh.Raycast(base0, base0 + side * 6f, out inHit, NavMesh.AllAreas) ? inHit.distance : 6f;
            // This is half the difference of the two edge distances, capped at 1 m either way.
            // With 2 m to one edge and 1 m to the other, the line moves 0.5 m towards the far
            // edge, leaving 1.5 m on each side.
            float offside = Mathf.Clamp((inward - outward) * 0.5f, -1f, 1f);
            // The line's centre is flat, at height 0, which Along needs because it flattens p
            // before subtracting.
            Vector3 centre = Flat(base0) + side * offside;

            // The line-up point lies before the foot and the leave point beyond
            // the head, on the same line.
            float reach = halfL + 0.8f;
            // With halfL 0.6, the line-up point is 1.4 m before the foot and the leave point 1.1 m
            // beyond the head.
            float exit = halfL + 0.5f;
            float alongFoot = Along(foot, centre, heading);
            float alongHead = Along(head, centre, heading);
            Vector3 landFoot = OnLine(centre, heading, alongFoot - reach, foot.y);
            Vector3 landHead = OnLine(centre, heading, alongHead + exit, head.y);
            // A spot only counts if there is floor right under it.
            bool footLanded = OnFloor(ref landFoot);
            bool headLanded = OnFloor(ref landHead);

            List<Vector3> built = new List<Vector3>(last - first + 3);
            if (footLanded) built.Add(landFoot);
            for (int n = first; n <= last; n++)
                built.Add(OnLine(centre, heading, Along(pts[n], centre, heading), pts[n].y));
            if (headLanded) built.Add(landHead);

            // Level points close to the foot or the head are taken out where a
            // landing spot replaces them.
            int from = first, to = last;
            // from stays above 1 and to stays below Count - 2, so the route's first and last
            // points are never removed. A point goes only within reach or exit of the flight's end
            // and within 0.3 m of its height.
            if (footLanded)
                while (from > 1
                    && from - 1 > earlierHead
                    && Flat(pts[from - 1] - foot).magnitude < reach
                    && Mathf.Abs(pts[from - 1].y - foot.y) < 0.3f)
                    from--;
            if (headLanded)
                while (to < pts.Count - 2
                    && to + 1 < laidFrom
                    && Flat(pts[to + 1] - head).magnitude < exit
                    && Mathf.Abs(pts[to + 1].y - head.y) < 0.3f)
                    to++;

            // The route can grow or shrink here, so later indices move.
            pts.RemoveRange(from, to - from + 1);
            pts.InsertRange(from, built);
            laidFrom = from;
            HostPlugin.Journal.LogInfo("[pilot] stairs " + (rise > 0f ? "up" : "down")
                + ", " + Mathf.Abs(rise).ToString("0.0") + " m high: one straight line through the middle ("
                + offside.ToString("0.00") + " m sideways; line-up point " + (footLanded ? "set" : "no room")
                + ", leave point " + (headLanded ? "set" : "no room") + ")");
            return true;
        }

        private static bool OnFloor(ref Vector3 spot)
        {
            // The floor must lie within 0.8 m, no more than 0.4 m across and 0.5 m up or down. The
            // spot then snaps onto it.
            if (!NavMesh.SamplePosition(spot, out NavMeshHit h, 0.8f, NavMesh.AllAreas)) return false;
            if (Flat(h.position - spot).magnitude > LeastRise) return false;
            if (Mathf.Abs(h.position.y - spot.y) > 0.5f) return false;
            spot = h.position;
            return true;
        }
    }
}
