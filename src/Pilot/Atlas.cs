/*
 * Builds cart-sized NavMesh variants of the level's own map, keeps spots out of them, and plans
 * routes over them with the level's map as a fallback. Prepare starts a set when the level map or
 * cart half width changes: Begin collects the level sources and bounds, and Queue captures one
 * build batch that includes a modifier box for each keep out. Each Tick call then feeds one
 * sheet's async build, expires keep outs and re-queues when they changed. Plan, Detour and
 * WithMaps add every sheet to the navigation system with LayAll, query it, and remove it again
 * with LiftAll in a finally block. Keep outs are shared state, cleared when the level map changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace AllInOneHost.Pilot
{
    // The maps a pilot can drive on.
    //
    // Each is a NavMesh baked from the level's own sources, with a different
    // agent radius:
    //
    //   roomy        the cart's half width plus SideRoom plus the clearance
    //                option.
    //   snug         the cart's half width plus SideRoom.
    //   last resort  half of the snug radius, never under 0.25 m.
    //   monster      the level's own map, used when none of the others reach.
    internal static class Atlas
    {
        /// <summary>
        /// These labels are stored in Sheet.Label and Option.Map; First, Named and FilterOf find
        /// maps by comparing them, so each must be distinct. Monster has no sheet of its own.
        /// </summary>
        internal const string Roomy = "roomy";
        internal const string Snug = "snug";
        internal const string LastResort = "last resort";
        internal const string Monster = "monster";

        // metres round each corner left free on top of the cart's own half
        // width
        internal const float SideRoom = 0.15f;

        /// <summary>
        /// Agent type id from the level surface's build settings, set in Queue; it is 0 until then.
        /// It is used for the monster try and as the fallback in FilterOf and RadiusOf.
        /// </summary>
        internal static int MonsterAgent;

        /// <summary>
        /// Order matters: Begin sets Reach by index (0 roomy, 1 snug, 2 last resort), Detour takes
        /// index 1 before 0, and Plan's options come out in this order.
        /// </summary>
        private static readonly Sheet[] Sheets =
        {
            new Sheet { Label = Roomy },
            new Sheet { Label = Snug },
            new Sheet { Label = LastResort },
        };

        /// <summary>
        /// Makes Fault log only the first time, while Trouble still takes each new reason.
        /// </summary>
        private static bool _troubleSaid;
        private static float _madeForHalf = -1f;

        /// <summary>
        /// The level map the current keep outs were made for.
        /// </summary>
        private static NavMeshData _keptFor;

        internal static string Trouble = "";

        private static readonly List<Keepout> Keepouts = new List<Keepout>();

        /// <summary>
        /// Index of the next sheet Feed will build; int.MaxValue means nothing is queued, so Busy
        /// ignores it. Queue resets it to 0.
        /// </summary>
        private static int _queued = int.MaxValue;

        /// <summary>
        /// The clearance option, added to the roomy radius and, clamped to 0.2–0.5, used as the
        /// smoothing push in Plan.
        /// </summary>
        private static float Extra => Opt.Pilot.Clearance.Value;

        // the level's own map, the one the monsters use
        private static Unity.AI.Navigation.NavMeshSurface LevelSurface()
        {
            LevelGenerator level = LevelGenerator.Instance;
            // The generator's surface field is preferred; the component on the generator is the
            // fallback.
            if (level == null || level.Generated == false)
                return null;

            Unity.AI.Navigation.NavMeshSurface surface = level.NavMeshSurface;
            return surface != null ? surface : level.GetComponent<Unity.AI.Navigation.NavMeshSurface>();
        }

        private static void Fault(string why)
        {
            Trouble = why;

            if (_troubleSaid)
                return;

            _troubleSaid = true;
            HostPlugin.Journal.LogWarning("[pilot] no cart-sized map (" + why + "); routes come from the monsters' map");
        }

        /// <summary>
        /// A sheet whose build was never started counts as not baking.
        /// </summary>
        private static bool Baking(Sheet s)
        {
            return (s.Work != null && s.Work.isDone == false);
        }

        /// <summary>
        /// True between Queue and the last Feed (while _queued is under 3), and while any started
        /// build is unfinished.
        /// </summary>
        internal static bool Busy
        {
            get
            {
                if (_queued < Sheets.Length)
                    return true;

                return Array.Exists(Sheets, Baking);
            }
        }

        internal static bool Ready
        {
            get
            {
                // Since Busy is false here, every started build has finished; before the first
                // Begin this is false.
                if (_begun == false || Busy)
                    return false;

                return Array.TrueForAll(Sheets, delegate(Sheet s)
                {
                    return s.Map != null && s.Work != null && s.Agent >= 0;
                });
            }
        }

        /// <summary>
        /// Set when keep outs change; Tick re-queues a bake once the current set is Ready.
        /// </summary>
        private static bool _redo;

        // a new level map drops the keep outs made for the old one
        private static void SameLevel(NavMeshData levelMap)
        {
            // Compared by reference, so a rebuilt level map, even if equal in content, drops all
            // keep outs.
            if (ReferenceEquals(levelMap, _keptFor))
                return;

            _keptFor = levelMap;
            Keepouts.Clear();
        }

        internal static bool Waiting { get { return _redo; } }
        internal static bool AnyKeepout { get { return Keepouts.Count > 0; } }

        /// <summary>
        /// Returns true only when the maps are built for this level map and about this half width.
        /// The first call starts a bake and returns false, so the caller polls. A change of up to
        /// 0.03 m keeps the maps: 0.50 to 0.52 reuses them, 0.50 to 0.54 rebakes. Any exception
        /// goes to Fault and gives false.
        /// </summary>
        internal static bool Prepare(float halfWidth)
        {
            try
            {
                Unity.AI.Navigation.NavMeshSurface surface = LevelSurface();
                if (surface == null)
                    return false;

                NavMeshData levelMap = surface.navMeshData;
                if (levelMap == null)
                    return false;

                // nothing is scrapped while a queued build is still running
                if ((_begun == false || !ReferenceEquals(levelMap, _madeFrom) ||
                     Mathf.Abs(halfWidth - _madeForHalf) > 0.03f) && !Busy)
                {
                    Begin(surface, levelMap, halfWidth);
                    return false;
                }

                return Ready;
            }
            catch (Exception e)
            {
                Fault("bake: " + e.Message);
                return false;
            }
        }

        // what Begin() worked from the last
        private static NavMeshData _madeFrom;
        private static bool _begun;

        // Called whenever the level or the cart size changes, never per frame.
        private static void Begin(Unity.AI.Navigation.NavMeshSurface surface, NavMeshData levelMap, float half)
        {
            // This runs first, so keep outs from an old level never enter the new batch.
            SameLevel(levelMap);
            _madeFrom = levelMap;
            _madeForHalf = half;

            // Example with half 0.4: snug 0.55, roomy 0.55 plus Extra, last resort max(0.25,
            // 0.275) = 0.275. With half 0.2, the last resort is clamped up to 0.25.
            float snug = half + SideRoom;

            Sheets[0].Reach = snug + Extra;
            Sheets[1].Reach = snug;
            Sheets[2].Reach = Mathf.Max(0.25f, snug * 0.5f);

            // Each Map is nulled so Feed creates fresh data; each Agent id is kept.
            foreach (Sheet s in Sheets)
            {
                // the old ones are scrapped before a new set is asked for
                if (s.Map != null)
                    UnityEngine.Object.Destroy(s.Map);
                s.Map = null;
            }

            // Collected once per Begin and reused by every keep-out rebake in Queue.
            _levelParts = surface.CollectSources();

            if (surface.collectObjects == Unity.AI.Navigation.CollectObjects.Volume)
            {
                Vector3 s = surface.size;
                // Absolute values keep the box valid when the surface size has negative
                // components.
                _levelBox = new Bounds(surface.center, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
            else
            {
                _levelBox = surface.CalculateWorldBounds(_levelParts);
            }

            // Set before Queue so Ready can become true once the builds finish.
            _begun = true;
            Queue(surface);

            HostPlugin.Journal.LogInfo("[pilot] making the cart maps: snug " + Sheets[1].Reach.ToString("0.00")
                + " m from the middle, roomy " + Sheets[0].Reach.ToString("0.00") + " m");
        }

        private static List<NavMeshBuildSource> _levelParts;
        private static Bounds _levelBox;

        private static void Queue(Unity.AI.Navigation.NavMeshSurface surface)
        {
            // A copy, so the keep-out boxes added here never pile up in _levelParts across
            // rebakes.
            List<NavMeshBuildSource> takeOut = new List<NavMeshBuildSource>(_levelParts);
            foreach (Keepout k in Keepouts)
                takeOut.Add(Block(k));

            NavMeshBuildSettings settings = surface.GetBuildSettings();
            MonsterAgent = settings.agentTypeID;

            _recipe = settings;
            _batch = takeOut;
            _origin = surface.transform.position;
            _turn = surface.transform.rotation;
            // Restarts feeding at sheet 0 and clears any pending redo, since this batch already
            // holds the current keep outs.
            _queued = 0;
            _redo = false;
        }

        /// <summary>
        /// A circle keep out becomes a square of its radius: radius 1 gives a 2×4×2 box, and a box
        /// with halves 0.6 and 1.5 gives 1.2×4×3. The box is 4 m tall around At, axis aligned, and
        /// uses area 1, Unity's default Not Walkable area.
        /// </summary>
        private static NavMeshBuildSource Block(Keepout k)
        {
            float sizeX = (k.BoxX > 0f ? k.BoxX : k.Round) * 2f;
            float sizeZ = (k.BoxX > 0f ? k.BoxZ : k.Round) * 2f;

            return new NavMeshBuildSource
            {
                shape = NavMeshBuildSourceShape.ModifierBox,
                transform = Matrix4x4.Translate(k.At),
                size = new Vector3(sizeX, 4f, sizeZ),
                area = 1,
            };
        }

        private static List<NavMeshBuildSource> _batch;
        private static NavMeshBuildSettings _recipe;
        private static Vector3 _origin;
        private static Quaternion _turn;

        /// <summary>
        /// Starts at most one build per call, so three Ticks start all three sheets. All of them
        /// share one batch and bounds, and the batch is dropped after the last.
        /// </summary>
        private static void Feed()
        {
            if (_batch == null || _queued >= Sheets.Length)
                return;

            Sheet sheet = Sheets[_queued];
            _queued++;

            // the agent is created once per size and kept
            if (sheet.Agent < 0)
                sheet.Agent = NavMesh.CreateSettings().agentTypeID;

            // The struct is copied, so the level's recipe keeps its own agent and radius for later
            // sheets.
            NavMeshBuildSettings settings = _recipe;
            settings.agentTypeID = sheet.Agent;
            settings.agentRadius = sheet.Reach;

            // After Begin a new map is made; on keep-out rebakes the existing data is updated in
            // place.
            if (sheet.Map == null)
                sheet.Map = new NavMeshData(sheet.Agent) { position = _origin, rotation = _turn };

            sheet.Work = NavMeshBuilder.UpdateNavMeshDataAsync(sheet.Map, settings, _batch, _levelBox);

            if (_queued == Sheets.Length)
                _batch = null;
        }

        internal static bool InKeepout(Vector3 p)
        {
            foreach (Keepout k in Keepouts)
            {
                // Flat distance against Round. For a box, Round is the larger half, so this tests
                // a circle around it.
                if ((Flat(k.At - p)).magnitude < k.Round)
                    return true;
            }

            return false;
        }

        // does any leg of the route cross a keep out stretch
        internal static bool CrossesKeepout(IList<Vector3> pts, float widen = 0f)
        {
            if (pts == null || Keepouts.Count == 0)
                return false;

            for (int i = 1; i < pts.Count; i++)
            {
                foreach (Keepout k in Keepouts)
                {
                    if (FlatGapToLine(pts[i - 1], pts[i], k.At) < k.Round + widen)
                        return true;
                }
            }

            return false;
        }

        internal static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        /// <summary>
        /// Projects p onto the flat segment, clamped to its ends. Example: a (0,0), b (4,0), p
        /// (6,3) gives along 24/16 = 1.5, clamped to 1, so the gap is from (4,0) to (6,3), about
        /// 3.61. A leg under 1 cm counts as its start point.
        /// </summary>
        private static float FlatGapToLine(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 start = Flat(a);
            Vector3 leg = Flat(b) - start;
            Vector3 point = Flat(p);

            float along = 0f;
            if (leg.sqrMagnitude > 0.0001f)
                along = Mathf.Clamp01(Vector3.Dot(point - start, leg) / leg.sqrMagnitude);

            return (start + leg * along - point).magnitude;
        }

        private static NavMeshQueryFilter FilterFor(int agent)
        {
            // -1 admits every area.
            return new NavMeshQueryFilter { agentTypeID = agent, areaMask = -1 };
        }

        /// <summary>
        /// Sums 3D segment lengths; fewer than two points give 0.
        /// </summary>
        internal static float Length(IList<Vector3> pts)
        {
            float total = 0f;
            for (int i = 1; i < pts.Count; i++)
                total += Vector3.Distance(pts[i - 1], pts[i]);

            return total;
        }

        /// <summary>
        /// The start snaps within 3.5 m and the goal within 10 m. Partial paths are kept with Whole
        /// false, and Gap is the flat distance from the last corner to the real goal. Sized agents
        /// only answer while laid, and any failure gives null.
        /// </summary>
        private static Option Try(string map, int agent, Vector3 from, Vector3 goal)
        {
            try
            {
                NavMeshQueryFilter filter = FilterFor(agent);

                NavMeshHit start;
                if (!NavMesh.SamplePosition(from, out start, 3.5f, filter))
                    return null;

                NavMeshHit end;
                if (!NavMesh.SamplePosition(goal, out end, 10f, filter))
                    return null;

                NavMeshPath path = new NavMeshPath();
                if (!NavMesh.CalculatePath(start.position, end.position, filter, path))
                    return null;

                Vector3[] corners = path.corners;
                if (corners == null || corners.Length == 0)
                    return null;

                List<Vector3> pts = new List<Vector3>(corners);
                return new Option
                {
                    Map = map,
                    Points = pts,
                    Whole = path.status == NavMeshPathStatus.PathComplete,
                    Length = Length(pts),
                    Gap = Flat(pts[pts.Count - 1] - goal).magnitude,
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Outside LayAll and LiftAll the sized maps are not in the navigation system, so queries
        /// with their agents find nothing.
        /// </summary>
        private static bool LayAll()
        {
            if (!Ready)
                return false;

            foreach (Sheet s in Sheets)
                s.Shown = NavMesh.AddNavMeshData(s.Map);

            return true;
        }

        /// <summary>
        /// Each removal is guarded on its own, so one failure does not stop the others.
        /// </summary>
        private static void LiftAll()
        {
            foreach (Sheet s in Sheets)
            {
                try
                {
                    s.Shown.Remove();
                }
                catch (Exception) { }
            }
        }

        // is the straight run from one point to the other free of walls, at two
        // heights, along the middle and both sides of the cart
        private static bool StraightFree(Vector3 from, Vector3 to, float half)
        {
            // Casts six rays on the Default layer, at 0.35 m and 0.9 m, along the middle and at
            // ±half sideways. Runs under 5 cm, and any exception, count as free.
            try
            {
                Vector3 line = to - from;
                float length = line.magnitude;
                if (length < 0.05f)
                    return true;

                Vector3 dir = line / length;
                Vector3 side = Vector3.Cross(Vector3.up, dir) * half;
                int mask = LayerMask.GetMask("Default");
                float[] heights = { 0.35f, 0.9f };

                foreach (float h in heights)
                {
                    for (int s = -1; s <= 1; s++)
                    {
                        if (Physics.Raycast(from + Vector3.up * h + side * s, dir, length, mask, QueryTriggerInteraction.Ignore))
                            return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Takes the first match in list order; wholeOnly rejects partial paths.
        /// </summary>
        private static Option First(List<Option> options, string map, bool wholeOnly)
        {
            foreach (Option o in options)
            {
                if (o.Map == map && (o.Whole || !wholeOnly))
                    return o;
            }

            return null;
        }

        internal static Route Plan(Vector3 from, Vector3 goal, float half)
        {
            Route route = new Route();
            List<Option> options = new List<Option>();
            bool laid = false;

            try
            {
                // The sized maps are tried only when laid; the monster map is tried either way.
                laid = LayAll();
                for (int i = 0; laid && i < Sheets.Length; i++)
                {
                    Option sized = Try(Sheets[i].Label, Sheets[i].Agent, from, goal);
                    if (sized != null)
                        options.Add(sized);
                }

                Option monster = Try(Monster, MonsterAgent, from, goal);
                if (monster != null)
                    options.Add(monster);
            }
            catch (Exception e)
            {
                route.Error = e.Message;
            }
            finally
            {
                if (laid)
                    LiftAll();
            }

            // This overwrites any exception text, and Points stays null on this return.
            if (options.Count == 0)
            {
                route.Error = "no walkable floor near the cart or near the goal";
                return route;
            }

            // the roomy map wins unless its route is much longer than the snug one
            Option snug = First(options, Snug, true);
            Option roomy = First(options, Roomy, true);
            Option pick = null;

            // Example: with a 20 m snug route, roomy is taken up to 20 × 1.5 + 6 = 36 m; a 40 m
            // roomy route loses to snug.
            if (roomy != null && (snug == null || roomy.Length <= snug.Length * 1.5f + 6f))
                pick = roomy;
            else if (snug != null)
                pick = snug;

            if (pick == null)
                pick = First(options, LastResort, true);

            if (pick == null)
            {
                pick = First(options, Monster, true);
                if (pick != null && CrossesKeepout(pick.Points))
                    HostPlugin.Journal.LogInfo("[pilot] only the monsters' map reaches the goal, and it runs through a kept-out spot");
            }

            if (pick == null)
            {
                foreach (Option o in options)
                {
                    if (pick == null || o.Gap < pick.Gap)
                        pick = o;
                }
                route.Partial = true;
            }

            List<Vector3> pts = new List<Vector3>(pick.Points);
            route.Map = pick.Map;

            if (!route.Partial)
            {
                // The goal may have been snapped up to 10 m away. An end more than 0.8 m short
                // gets a straight last leg if it is within 14 m and the rays are clear; the height
                // change is capped at ±0.5 m, so an end at y 1 and a goal at y 2 give y 1.5.
                Vector3 end = pts[pts.Count - 1];
                float left = Flat(goal - end).magnitude;
                if (left > 0.8f)
                {
                    float rise = Mathf.Clamp(goal.y - end.y, -0.5f, 0.5f);
                    Vector3 last = new Vector3(goal.x, end.y + rise, goal.z);

                    if (left <= 14f && StraightFree(end, last, half))
                        pts.Add(last);
                    else
                        route.Partial = true;
                }
            }

            // A start snapped over 0.3 m from the cart gets the cart's own spot, at the first
            // corner's height, put in front.
            if (Flat(pts[0] - from).magnitude > 0.3f)
                pts.Insert(0, new Vector3(from.x, pts[0].y, from.z));

            string mapName = route.Map;
            // Example: a clearance of 0.1 gives a push of 0.2, and 0.8 gives 0.5.
            float push = Mathf.Clamp(Extra, 0.2f, 0.5f);

            // The maps are laid so that FilterOf's sized agent answers during smoothing. If
            // WithMaps returns null, the route falls back to points spaced at most 1 m apart.
            List<Vector3> smoothed = WithMaps<List<Vector3>>(delegate
            {
                return Tracer.Smooth(pts, FilterOf(mapName), push);
            });

            route.Points = smoothed ?? Spaced(pts, 1f);
            route.Gap = Flat(route.Points[route.Points.Count - 1] - goal).magnitude;
            return route;
        }

        // a way round a thing in the path, passing it on the right or the left,
        // first on the snug map and then on the roomy one
        internal static List<Vector3> Detour(Vector3 from, Vector3 thing, Vector3 along, Vector3 rejoin, float clear, out string how)
        {
            // how stays empty whenever null is returned.
            how = string.Empty;
            if (!Ready)
                return null;

            List<Vector3> best = null;
            float bestLength = float.MaxValue;
            bool laid = false;

            try
            {
                laid = LayAll();

                // The heading is flattened; a zero heading falls back to +z.
                along = new Vector3(along.x, 0f, along.z);
                if (along.sqrMagnitude < 0.0001f)
                    along = new Vector3(0f, 0f, 1f);

                // Cross(up, forward) points to the right in Unity's left-handed axes, so dir 1 is
                // labelled right.
                Vector3 side = Vector3.Cross(Vector3.up, along.normalized);

                // The snug map comes first. The break below means the roomy map is tried only when
                // the snug one gave no detour.
                foreach (Sheet sheet in new Sheet[] { Sheets[1], Sheets[0] })
                {
                    NavMeshQueryFilter filter = FilterFor(sheet.Agent);

                    NavMeshHit start, end;
                    if (!NavMesh.SamplePosition(from, out start, 3.5f, filter) ||
                        !NavMesh.SamplePosition(rejoin, out end, 2.5f, filter))
                        continue;

                    for (int dir = 1; dir >= -1; dir -= 2)
                    {
                        // Two sideways distances per side: with clear 1, the via points are 1.1 m
                        // and 1.7 m from the thing.
                        foreach (float offset in new float[] { clear + 0.1f, clear + 0.7f })
                        {
                            NavMeshHit via;
                            if (!NavMesh.SamplePosition(thing + side * (dir * offset), out via, 0.5f, filter))
                                continue;

                            // Snapping within 0.5 m can pull the via point back toward the thing;
                            // under 85% of clear it is rejected.
                            if (Flat(via.position - thing).magnitude < clear * 0.85f)
                                continue;

                            NavMeshPath toVia = new NavMeshPath();
                            NavMeshPath fromVia = new NavMeshPath();
                            if (!NavMesh.CalculatePath(start.position, via.position, filter, toVia) ||
                                toVia.status != NavMeshPathStatus.PathComplete ||
                                !NavMesh.CalculatePath(via.position, end.position, filter, fromVia) ||
                                fromVia.status != NavMeshPathStatus.PathComplete)
                                continue;

                            List<Vector3> pts = new List<Vector3>(toVia.corners);
                            Vector3[] rest = fromVia.corners;
                            // The second path's first corner is the via point again, so it is
                            // skipped.
                            for (int i = 1; i < rest.Length; i++)
                                pts.Add(rest[i]);

                            // The whole detour, not only the via point, must stay at least 75% of
                            // clear from the thing.
                            if (pts.Count < 2 || ClosestFlat(pts, thing) < clear * 0.75f)
                                continue;

                            float length = Length(pts);
                            if (length >= bestLength)
                                continue;

                            bestLength = length;
                            best = pts;
                            // Example: "right, 0.1 m extra, snug map".
                            how = (dir > 0 ? "right" : "left") + ", " + (offset - clear).ToString("0.0") + " m extra, " + sheet.Label + " map";
                        }
                    }

                    if (best != null)
                        break;
                }
            }
            catch (Exception)
            {
                // An exception discards any detour already found.
                best = null;
                how = "";
            }
            finally
            {
                if (laid)
                    LiftAll();
            }

            if (best == null)
                return null;

            return Spaced(best, 1f);
        }

        /// <summary>
        /// Gives infinity for fewer than two points.
        /// </summary>
        private static float ClosestFlat(IList<Vector3> pts, Vector3 p)
        {
            float closest = float.PositiveInfinity;
            for (int i = 1; i < pts.Count; i++)
                closest = Mathf.Min(closest, FlatGapToLine(pts[i - 1], pts[i], p));

            return closest;
        }

        // runs work with the sized maps laid into the navigation system
        internal static T WithMaps<T>(Func<T> work) where T : class
        {
            bool laid = false;
            try
            {
                laid = LayAll();
                return work();
            }
            catch (Exception e)
            {
                HostPlugin.Journal.LogWarning("[pilot] route fit: " + e.Message);
                return null;
            }
            finally
            {
                if (laid)
                    LiftAll();
            }
        }

        private static Sheet Named(string map)
        {
            if (!Ready)
                return null;

            // Null when not Ready or for an unknown label such as Monster.
            return Array.Find(Sheets, delegate(Sheet s) { return s.Label == map && s.Agent >= 0; });
        }

        internal static NavMeshQueryFilter FilterOf(string map)
        {
            Sheet sheet = Named(map);
            // Unknown labels and unready maps fall back to the monster agent.
            return FilterFor(sheet != null ? sheet.Agent : MonsterAgent);
        }

        internal static float RadiusOf(string map)
        {
            Sheet sheet = Named(map);
            if (sheet != null)
                return sheet.Reach;

            // Falls back to the monster agent's radius, then to 0.4 when that lookup throws.
            try
            {
                return NavMesh.GetSettingsByID(MonsterAgent).agentRadius;
            }
            catch (Exception)
            {
                return 0.4f;
            }
        }

        /// <summary>
        /// Keeps every original point and fills each leg evenly. Example: a 2.5 m leg with step 1
        /// gives ceil(2.5) = 3 steps, at 1/3, 2/3 and the end. A zero-length leg still adds one
        /// point, and an empty list gives an empty list.
        /// </summary>
        internal static List<Vector3> Spaced(List<Vector3> pts, float step)
        {
            List<Vector3> spaced = new List<Vector3>();
            if (pts.Count == 0)
                return spaced;

            spaced.Add(pts[0]);
            for (int i = 1; i < pts.Count; i++)
            {
                Vector3 a = pts[i - 1];
                Vector3 b = pts[i];
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(a, b) / step));
                for (int k = 1; k <= steps; k++)
                    spaced.Add(Vector3.Lerp(a, b, (float)k / steps));
            }

            return spaced;
        }

        // A rectangle, not a circle.
        internal static void KeepOutBox(Vector3 middle, float halfX, float halfZ, float seconds, bool lasting = false)
        {
            // Only box keep outs whose middle lies within 0.2 m match (squared distance 0.04).
            Keepout held = Keepouts.Find(delegate(Keepout k) { return k.BoxX > 0f && ((k.At - middle)).sqrMagnitude < 0.04f; });
            if (held != null)
            {
                // Refreshing the time or Lasting leaves the baked map unchanged, so no redo is
                // set; Lasting can only be turned on here.
                held.Until = Time.time + seconds;
                held.Lasting |= lasting;

                // Boxes only grow, never shrink, and only growth needs a rebake.
                if (halfX > held.BoxX || halfZ > held.BoxZ)
                {
                    held.BoxX = Mathf.Max(held.BoxX, halfX);
                    held.BoxZ = Mathf.Max(held.BoxZ, halfZ);
                    _redo = true;
                }
                return;
            }

            Keepouts.Add(new Keepout
            {
                At = middle,
                Round = Mathf.Max(halfX, halfZ),
                BoxX = halfX,
                BoxZ = halfZ,
                Until = Time.time + seconds,
                Lasting = lasting,
            });
            _redo = true;
        }

        internal static void KeepOut(Vector3 at, float radius, float seconds, bool lasting = false)
        {
            // Matches any keep out within 1 m, box or circle, and only refreshes it; the radius is
            // not changed.
            Keepout held = Keepouts.Find(delegate(Keepout k) { return ((k.At - at)).sqrMagnitude < 1f; });
            if (held != null)
            {
                held.Until = Time.time + seconds;
                held.Lasting |= lasting;
                return;
            }

            // BoxX stays 0, so Block and InKeepout treat it as a circle.
            Keepouts.Add(new Keepout { At = at, Round = radius, Until = Time.time + seconds, Lasting = lasting });
            _redo = true;
        }

        internal static void ForgetKeepouts()
        {
            if (Keepouts.Count > 0)
            {
                Keepouts.Clear();
                _redo = true;
            }
        }

        internal static void ForgetPassing()
        {
            try
            {
                // A changed level map clears every keep out first, lasting ones included.
                Unity.AI.Navigation.NavMeshSurface s = LevelSurface();
                if (s != null && s.navMeshData != null)
                    SameLevel(s.navMeshData);
            }
            catch (Exception) { }

            // Keep outs that are not lasting go even if their time has not run out.
            if (Keepouts.RemoveAll(delegate(Keepout k) { return !k.Lasting; }) > 0)
                _redo = true;
        }

        internal static void Tick()
        {
            try
            {
                // Feeding comes first, so a set queued by an earlier Tick keeps moving.
                Feed();

                float now = Time.time;
                if (Keepouts.RemoveAll(delegate(Keepout k) { return !k.Lasting && now > k.Until; }) > 0)
                {
                    _redo = true;
                }

                // Changes made during a bake wait in _redo until the whole current set is Ready.
                if (_redo == false || Ready == false)
                    return;

                Unity.AI.Navigation.NavMeshSurface surface = LevelSurface();
                if (surface == null)
                    return;

                _redo = false;
                Queue(surface);
            }
            catch (Exception e)
            {
                // After an error the pending change is dropped until the next keep-out change sets
                // _redo again.
                _redo = false;
                HostPlugin.Journal.LogWarning("[pilot] map rebake: " + e.Message);
            }
        }

        /// <summary>
        /// Shown is only valid between LayAll and LiftAll. Agent is -1 until Feed registers one.
        /// </summary>
        internal sealed class Sheet
        {
            internal string Label;
            internal float Reach;
            internal NavMeshData Map;
            internal AsyncOperation Work;
            internal NavMeshDataInstance Shown;
            internal int Agent = -1;
        }

        /// <summary>
        /// BoxX 0 marks a circle. Until is in Time.time seconds and is ignored for lasting keep
        /// outs, which also survive ForgetPassing.
        /// </summary>
        private sealed class Keepout
        {
            internal Vector3 At;
            internal float Round;
            internal float BoxX;
            internal float BoxZ;
            internal float Until;
            internal bool Lasting;
        }

        /// <summary>
        /// Map is the label of the chosen option. Gap is the flat distance from the last point to
        /// the goal.
        /// </summary>
        internal sealed class Route
        {
            internal List<Vector3> Points;
            internal bool Partial;
            internal string Error;
            internal float Gap;
            internal string Map = "";
        }

        /// <summary>
        /// Whole is true only for a complete path; Gap is measured flat from the last corner to the
        /// unsnapped goal.
        /// </summary>
        private sealed class Option
        {
            internal string Map;
            internal List<Vector3> Points;
            internal bool Whole;
            internal float Length;
            internal float Gap;
        }
    }
}
