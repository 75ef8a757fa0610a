// Stand-in for the Unity engine: navigation (straight paths over the floor, by the rooms' doorways), NavMeshSurface and the profiler recorder.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
    }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Component component { get; set; }
    }

    public class NavMeshData : Object
    {
        public NavMeshData() : this(0) { }
        public NavMeshData(int agentTypeID) { this.agentTypeID = agentTypeID; }
        public int agentTypeID { get; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Bounds sourceBounds { get; internal set; }
        // What the last build was given.
        public List<NavMeshBuildSource> Sources { get; internal set; } = new List<NavMeshBuildSource>();
        public NavMeshBuildSettings Settings { get; internal set; }
        public int Builds { get; internal set; }
    }

    public struct NavMeshDataInstance
    {
        internal NavMeshData _data;
        public bool valid => _data != null && NavMesh.Loaded.Contains(_data);
        public Object owner { get; set; }
        public void Remove() { if (_data is not null) NavMesh.Loaded.Remove(_data); }
    }

    public class NavMeshPath
    {
        internal Vector3[] _corners = new Vector3[0];
        public Vector3[] corners => (Vector3[])_corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { _corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public class NavMeshBuilder
    {
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            Build(data, buildSettings, sources, localBounds);
            return new AsyncOperation();
        }
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation)
        {
            var d = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
            Build(d, buildSettings, sources, localBounds);
            return d;
        }
        /// <summary>
        /// Only records the inputs and counts the builds; no walkable mesh is computed, whereas
        /// Unity bakes one from the sources. Queries in NavMesh never read this data.
        /// </summary>
        static void Build(NavMeshData d, NavMeshBuildSettings s, List<NavMeshBuildSource> sources, Bounds b)
        {
            if (d == null) return;
            d.Sources = new List<NavMeshBuildSource>(sources ?? new List<NavMeshBuildSource>());
            d.Settings = s;
            d.sourceBounds = b;
            d.Builds++;
        }
    }

    // The walkable floor is the top of static (no rigidbody) solid colliders, or y = 0 where there are none.
    public class NavMesh
    {
        public const int AllAreas = -1;
        internal static readonly List<NavMeshData> Loaded = new List<NavMeshData>();
        static int _nextAgent = 1;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData != null && !Loaded.Contains(navMeshData)) Loaded.Add(navMeshData);
            return new NavMeshDataInstance { _data = navMeshData };
        }
        public static NavMeshBuildSettings CreateSettings() => new NavMeshBuildSettings { agentTypeID = _nextAgent++, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f };
        /// <summary>
        /// Any id gives the same fixed agent dimensions here; Unity returns the settings stored for
        /// that agent type.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f };

        internal static bool Floor(Vector3 p, float maxDistance, out Vector3 onFloor)
        {
            float best = float.PositiveInfinity;
            onFloor = p;
            Vector3 from = p + Vector3.up * 0.5f;
            foreach (Collider c in Collider.All.ToArray())
            {
                if (!Colliders.Usable(c, -1, QueryTriggerInteraction.Ignore) || c.attachedRigidbody != null) continue;
                if (!Colliders.Hit(c, from, Vector3.down, 0f, out float d, out Vector3 n) || n.y < 0.5f) continue;
                if (d < best) { best = d; onFloor = from + Vector3.down * d; }
            }
            if (best == float.PositiveInfinity) { onFloor = new Vector3(p.x, 0f, p.z); }
            return Math.Abs(onFloor.y - p.y) <= maxDistance;
        }

        /// <summary>
        /// The area mask is ignored, and maxDistance is compared only with the height difference to
        /// the floor, not the full distance as in Unity.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            if (float.IsNaN(sourcePosition.x) || !Floor(sourcePosition, maxDistance, out Vector3 f)) return false;
            hit = new NavMeshHit { position = f, normal = Vector3.up, distance = Vector3.Distance(f, sourcePosition), mask = 1, hit = true };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
            => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);

        // The level's rooms, each with its way in: a point outside its doorway and one inside. The level is built
        // in code and tells them as it builds them.
        public static readonly List<(Bounds Room, Vector3 Outside, Vector3 Inside)> Doorways = new List<(Bounds, Vector3, Vector3)>();
        static bool In(Bounds room, Vector3 p) => p.x >= room.min.x && p.x <= room.max.x && p.z >= room.min.z && p.z <= room.max.z;

        // Straight, except that a path out of a room or into one goes by its doorway.
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The mask and the loaded data are ignored, so every path is reported complete, even
            // where Unity would give a partial or invalid one.
            path.ClearCorners();
            if (float.IsNaN(sourcePosition.x) || float.IsNaN(targetPosition.x)) return false;
            var corners = new List<Vector3> { sourcePosition };
            foreach (var d in Doorways) if (In(d.Room, sourcePosition) && !In(d.Room, targetPosition)) { corners.Add(d.Inside); corners.Add(d.Outside); }
            foreach (var d in Doorways) if (!In(d.Room, sourcePosition) && In(d.Room, targetPosition)) { corners.Add(d.Outside); corners.Add(d.Inside); }
            corners.Add(targetPosition);
            path._corners = corners.ToArray();
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
            => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);

        // The nearest edge is where the floor ends: it is searched along eight directions.
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!Floor(sourcePosition, 2f, out Vector3 f)) return false;
            hit = new NavMeshHit { position = f, normal = Vector3.up, distance = float.PositiveInfinity, mask = 1, hit = true };
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(i * 45f, Vector3.up) * Vector3.forward;
                if (Raycast(f, f + dir * 50f, out NavMeshHit h, areaMask) && h.distance < hit.distance)
                    hit = new NavMeshHit { position = h.position, normal = -dir, distance = h.distance, mask = 1, hit = true };
            }
            // With no wall within 50 units in the eight directions, the stub reports the floor
            // point itself at distance 50. Unity gives the real nearest navmesh edge.
            if (float.IsPositiveInfinity(hit.distance)) hit = new NavMeshHit { position = f, normal = Vector3.up, distance = 50f, mask = 1, hit = true };
            return true;
        }
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, NavMeshQueryFilter filter) => FindClosestEdge(sourcePosition, out hit, filter.areaMask);

        // Blocked where a solid static collider stands across the line at knee height.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            // The area mask is ignored; only colliders with a mostly horizontal normal count as
            // blocking.
            Vector3 a = sourcePosition + Vector3.up * 0.5f, d = targetPosition - sourcePosition;
            float len = d.magnitude, best = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            if (len > 1e-5f)
                foreach (Collider c in Collider.All.ToArray())
                {
                    if (!Colliders.Usable(c, -1, QueryTriggerInteraction.Ignore) || c.attachedRigidbody != null) continue;
                    if (Colliders.Hit(c, a, d / len, 0f, out float t, out Vector3 n) && t <= len && t < best && Math.Abs(n.y) < 0.5f) { best = t; normal = n; }
                }
            if (best < float.PositiveInfinity)
            {
                hit = new NavMeshHit { position = sourcePosition + d / len * best, normal = normal, distance = best, mask = 1, hit = true };
                return true;
            }
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = len, mask = 1, hit = false };
            return false;
        }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter) => Raycast(sourcePosition, targetPosition, out hit, filter.areaMask);
    }

    // Walks in a straight line toward its destination.
    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> All = new List<NavMeshAgent>();
        internal override void Attached() => All.Add(this);
        internal override void Detached() => All.Remove(this);
        Vector3 _dest;
        bool _hasPath;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool isStopped { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = -1;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 velocity { get; set; }
        public Vector3 nextPosition { get; set; }
        public Vector3 destination { get => _dest; set => SetDestination(value); }
        public NavMeshPath path
        {
            // Always two corners, the current position and the destination, unlike Unity, which
            // gives the full list of path corners.
            get { var p = new NavMeshPath(); if (_hasPath) { p._corners = new[] { transform.position, _dest }; p.status = NavMeshPathStatus.PathComplete; } return p; }
            set { if (value != null && value._corners.Length > 0) { _dest = value._corners[value._corners.Length - 1]; _hasPath = true; } }
        }
        /// <summary>
        /// Always accepted and true, even off the floor; Unity returns false when the agent is not
        /// on a navmesh or no path can be requested.
        /// </summary>
        public bool SetDestination(Vector3 target) { _dest = target; _hasPath = true; return true; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        /// <summary>
        /// Moves by the full offset without keeping the agent on the walkable floor, as Unity
        /// would.
        /// </summary>
        public void Move(Vector3 offset) { if (updatePosition) transform.position += offset; }

        /// <summary>
        /// Full speed at once and an instant turn: acceleration is absent, and angularSpeed, radius
        /// and height have no effect here, unlike Unity.
        /// </summary>
        internal static void StepAll(float dt)
        {
            foreach (NavMeshAgent a in All.ToArray())
            {
                if (a._dead || !a.isActiveAndEnabled) continue;
                Transform t = a.transform;
                if (!a._hasPath || a.isStopped) { a.velocity = Vector3.zero; a.nextPosition = t.position; continue; }
                Vector3 to = a._dest - t.position;
                float left = to.magnitude;
                if (left <= Math.Max(a.stoppingDistance, 1e-3f)) { a.velocity = Vector3.zero; a.nextPosition = t.position; continue; }
                Vector3 step = to / left * Math.Min(a.speed * dt, left - a.stoppingDistance);
                a.velocity = dt > 0f ? step / dt : Vector3.zero;
                a.nextPosition = t.position + step;
                if (a.updatePosition) t.position = a.nextPosition;
                Vector3 flat = new Vector3(step.x, 0f, step.z);
                if (a.updateRotation && flat.sqrMagnitude > 1e-8f) t.rotation = Quaternion.LookRotation(flat);
            }
        }
    }
}

namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;

    public enum CollectObjects { All = 0, Volume = 1, Children = 2, MarkedWithModifier = 3 }

    public class NavMeshSurface : MonoBehaviour
    {
        NavMeshDataInstance _instance;
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; } = CollectObjects.All;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public LayerMask layerMask { get; set; } = -1;
        public int defaultArea { get; set; }
        public NavMeshData navMeshData { get; set; }

        void OnEnable() { if (navMeshData != null) AddData(); }
        void OnDisable() => RemoveData();
        public void AddData() { if (navMeshData != null && !_instance.valid) _instance = NavMesh.AddNavMeshData(navMeshData); }
        public void RemoveData() => _instance.Remove();
        public NavMeshBuildSettings GetBuildSettings() => NavMesh.GetSettingsByID(agentTypeID);

        public void BuildNavMesh()
        {
            var sources = CollectSources();
            var data = NavMeshBuilder.BuildNavMeshData(GetBuildSettings(), sources, Bounds(sources), transform.position, transform.rotation);
            RemoveData();
            navMeshData = data;
            if (isActiveAndEnabled) AddData();
        }
        Bounds Bounds(List<NavMeshBuildSource> sources) => collectObjects == CollectObjects.Volume ? new Bounds(center, size) : CalculateWorldBounds(sources);

        // Every solid static collider in reach (the volume, the children, or all), as boxes.
        public List<NavMeshBuildSource> CollectSources()
        {
            // Only colliders are gathered, as boxes or spheres, never render meshes as Unity's
            // default collection does, and MarkedWithModifier behaves like All because modifiers
            // are not checked.
            var l = new List<NavMeshBuildSource>();
            Bounds volume = new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
            foreach (Collider c in Collider.All.ToArray())
            {
                if (!Colliders.Usable(c, layerMask, QueryTriggerInteraction.Ignore) || c.attachedRigidbody != null) continue;
                if (collectObjects == CollectObjects.Children && !c.transform.IsChildOf(transform)) continue;
                if (collectObjects == CollectObjects.Volume && !volume.Intersects(c.bounds)) continue;
                Bounds box = c.LocalBox();
                l.Add(new NavMeshBuildSource
                {
                    shape = c is SphereCollider ? NavMeshBuildSourceShape.Sphere : NavMeshBuildSourceShape.Box,
                    transform = c.transform.localToWorldMatrix * Matrix4x4.Translate(box.center),
                    size = box.size,
                    area = defaultArea,
                    component = c,
                });
            }
            return l;
        }

        // The sources' boxes in this surface's local space.
        public Bounds CalculateWorldBounds(List<NavMeshBuildSource> sources)
        {
            Matrix4x4 toLocal = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            bool any = false;
            var b = new Bounds();
            foreach (NavMeshBuildSource s in sources)
            {
                Vector3 e = s.size * 0.5f;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = toLocal.MultiplyPoint3x4(s.transform.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            return b;
        }
    }
}

namespace Unity.Profiling
{
    [Flags] public enum ProfilerRecorderOptions { None = 0, StartImmediately = 8, KeepAliveDuringDomainReload = 16, Default = 24 }

    public struct ProfilerCategory
    {
        readonly ushort _id;
        ProfilerCategory(ushort id) { _id = id; }
        public static ProfilerCategory Render => new ProfilerCategory(1);
        public static ProfilerCategory Scripts => new ProfilerCategory(2);
        public static ProfilerCategory Memory => new ProfilerCategory(3);
        public string Name => _id == 1 ? "Render" : _id == 2 ? "Scripts" : "Memory";
    }

    // Nothing is rendered here, so every counter reads zero.
    public struct ProfilerRecorder : IDisposable
    {
        bool _valid;
        /// <summary>
        /// Valid is true for any non-empty stat name, while Unity reports false for a counter it
        /// does not know.
        /// </summary>
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder { _valid = !string.IsNullOrEmpty(statName) };
        public bool Valid => _valid;
        public long LastValue => 0;
        public long CurrentValue => 0;
        public void Start() { }
        public void Stop() { }
        public void Dispose() { _valid = false; }
    }
}
