// Stand-in for the Unity engine: colliders, rigidbodies and physics queries answered by plain geometry.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Answers physics queries by testing rays, spheres and boxes against each collider's box or
    /// sphere in Collider.All. Rigidbodies move with a simple per-step integrator that stops them
    /// sideways at walls and rests them on what lies below.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public class PhysicsMaterial : Object
    {
        public float bounciness { get; set; }
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; internal set; }
        public Collision() { }
        public Collision(Collider collider, Vector3 relativeVelocity) { this.collider = collider; this.relativeVelocity = relativeVelocity; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        internal override void Attached() => All.Add(this);
        internal override void Detached() => All.Remove(this);
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial material { get; set; }
        /// <summary>
        /// material and sharedMaterial are one field, so writing through material changes every
        /// collider that shares it, unlike Unity, whose material getter hands back a per-collider
        /// copy.
        /// </summary>
        public PhysicsMaterial sharedMaterial { get => material; set => material = value; }
        public Rigidbody attachedRigidbody => _go == null ? null : _go.GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => IsSphere(out Vector3 c, out float r) ? new Bounds(c, Vector3.one * (2f * r)) : Colliders.WorldBox(transform, LocalBox());

        // The shape in the transform's local space; spheres are real spheres, the rest are boxes.
        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.one);
        internal virtual bool IsSphere(out Vector3 worldCenter, out float worldRadius) { worldCenter = default; worldRadius = 0; return false; }

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (IsSphere(out Vector3 c, out float r)) { Vector3 d = position - c; return d.magnitude <= r ? position : c + d.normalized * r; }
            Transform t = transform;
            Vector3 local = t.InverseTransformPoint(position);
            return t.TransformPoint(LocalBox().ClosestPoint(local));
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Colliders.Hit(this, ray.origin, ray.direction, 0f, out float dist, out Vector3 n) || dist > maxDistance) return false;
            hitInfo = new RaycastHit { m_Collider = this, distance = dist, point = ray.origin + ray.direction * dist, normal = n };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * (radius * 2f));
        internal override bool IsSphere(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(center);
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBox()
        {
            float d = radius * 2f, h = Math.Max(height, d);
            return new Bounds(center, direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d));
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        internal override void Attached() => All.Add(this);
        internal override void Detached() => All.Remove(this);
        Vector3 _v, _w;
        bool _sleeping;
        int _still;
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float drag { get => linearDamping; set => linearDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation; set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation; }
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 linearVelocity { get => _sleeping ? Vector3.zero : _v; set { _v = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => _sleeping ? Vector3.zero : _w; set { _w = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The transform moves at once (sideways stopping applies only to a non-kinematic body),
        /// unlike Unity, which applies the move during the next simulation step.
        /// </summary>
        public void MovePosition(Vector3 position)
        {
            Vector3 d = position - transform.position;
            if (!isKinematic && detectCollisions) d = Sideways(d, false);
            transform.position += d;
            WakeUp();
        }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = Math.Max(mass, 1e-4f);
            // Velocity changes at once, so reading it right after AddForce already shows the
            // force, unlike Unity, which gathers forces and applies them at the next simulation
            // step.
            _v += mode switch { ForceMode.Force => force * (dt / m), ForceMode.Acceleration => force * dt, ForceMode.Impulse => force / m, _ => force };
            WakeUp();
        }
        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime, m = Math.Max(mass, 1e-4f);
            // Torque is divided by mass, unlike Unity, which uses the inertia tensor, so two
            // bodies of equal mass but different shape spin up alike here.
            _w += mode switch { ForceMode.Force => torque * (dt / m), ForceMode.Acceleration => torque * dt, ForceMode.Impulse => torque / m, _ => torque };
            WakeUp();
        }
        public void Sleep() { _sleeping = true; _v = Vector3.zero; _w = Vector3.zero; }
        public void WakeUp() { _sleeping = false; _still = 0; }
        public bool IsSleeping() => _sleeping;

        // One fixed step: gravity, damping, constraints, moving the transform (stopped sideways by what is in the way), resting on what is below.
        internal void Step(float dt)
        {
            if (isKinematic || _sleeping || _go == null || !_go.activeInHierarchy) return;
            RigidbodyConstraints k = constraints;
            if (useGravity) _v += Physics.gravity * dt;
            _v *= 1f / (1f + linearDamping * dt);
            _w *= 1f / (1f + angularDamping * dt);
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) _v.x = 0;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) _v.y = 0;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) _v.z = 0;
            if ((k & RigidbodyConstraints.FreezeRotationX) != 0) _w.x = 0;
            if ((k & RigidbodyConstraints.FreezeRotationY) != 0) _w.y = 0;
            if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) _w.z = 0;
            if (_w.magnitude > maxAngularVelocity) _w = _w.normalized * maxAngularVelocity;
            Transform t = transform;
            Vector3 move = _v * dt;
            if (detectCollisions) move = Sideways(move, true);
            if (move.y < 0f && detectCollisions)
            {
                float bottom = Bottom(out Vector3 probe);
                float drop = -move.y;
                // A body whose bottom starts at or above y = 0 lands on an invisible floor at y =
                // 0 even when no collider is there, which Unity does not have. Example: bottom
                // 0.05, move.y -0.1 and no hit give floor 0; bottom + move.y = -0.05 <= 0, so
                // move.y becomes -0.05 and the body sets down at 0.
                float floor = bottom >= 0f ? 0f : float.NegativeInfinity;
                if (Physics.Raycast(probe, Vector3.down, out RaycastHit hit, drop + 0.01f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore, this))
                    floor = Math.Max(floor, hit.point.y);
                if (bottom + move.y <= floor)
                {
                    move.y = floor - bottom;
                    _v.y = 0f;
                    // Each resting step keeps 90% of the sideways speed in place of friction, so
                    // physics materials play no part, unlike in Unity.
                    _v.x *= 0.9f; _v.z *= 0.9f;
                }
            }
            t.position += move;
            if (_w.sqrMagnitude > 1e-10f) t.rotation = Quaternion.AngleAxis(_w.magnitude * dt * Mathf.Rad2Deg, _w) * t.rotation;
            // Sleep is judged on squared linear and angular speed against sleepThreshold, unlike
            // Unity, which uses mass-normalized kinetic energy; it comes on the 26th quiet step in
            // a row.
            if (_v.sqrMagnitude < Physics.sleepThreshold && _w.sqrMagnitude < Physics.sleepThreshold) { if (++_still > 25) Sleep(); }
            else _still = 0;
        }

        // Sideways the body stops at the solid colliders in its way (above a low step) whose layers meet its
        // own, and slides along them; one it already overlaps only keeps it from going deeper.
        Vector3 Sideways(Vector3 move, bool stopVelocity)
        {
            // Unlike Unity, bodies are never pushed apart or bounced: a move is only cut short,
            // along x and then z, and things no higher than StepHeight above the body's bottom are
            // walked over. Example: body max x 1, a wall overlapping it in z with min x 1.5,
            // move.x 1: m becomes 0.5, and Step zeroes the x velocity.
            if (move.x == 0f && move.z == 0f) return move;
            bool any = false;
            Bounds me = default;
            var own = new List<Collider>();
            foreach (Collider c in _go.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                own.Add(c);
                if (!any) { me = c.bounds; any = true; } else me.Encapsulate(c.bounds);
            }
            if (!any) return move;
            var walls = new List<Bounds>();
            foreach (Collider c in Collider.All.ToArray())
            {
                if (!Colliders.Usable(c, Physics.AllLayers, QueryTriggerInteraction.Ignore) || c.attachedRigidbody == this || c.transform.IsChildOf(transform)
                    || Physics.GetIgnoreLayerCollision(_go.layer, c._go.layer) || own.Exists(o => Physics.Ignores(o, c))) continue;
                Bounds b = c.bounds;
                if (b.max.y > me.min.y + Physics.StepHeight && b.min.y < me.max.y) walls.Add(b);
            }
            for (int a = 0; a <= 2; a += 2)
            {
                int o = 2 - a;
                float m = move[a];
                foreach (Bounds b in walls)
                {
                    if (m == 0f || b.max[o] <= me.min[o] + 1e-3f || b.min[o] >= me.max[o] - 1e-3f) continue;
                    bool inside = me.max[a] > b.min[a] + 1e-3f && me.min[a] < b.max[a] - 1e-3f;
                    if (m > 0f && (inside ? me.center[a] < b.center[a] : me.max[a] <= b.min[a] + 1e-3f && me.max[a] + m > b.min[a])) m = inside ? 0f : Math.Max(0f, b.min[a] - me.max[a]);
                    else if (m < 0f && (inside ? me.center[a] > b.center[a] : me.min[a] >= b.max[a] - 1e-3f && me.min[a] + m < b.max[a])) m = inside ? 0f : Math.Min(0f, b.max[a] - me.min[a]);
                }
                if (m != move[a]) { move[a] = m; if (stopVelocity) _v[a] = 0f; }
                me.center += a == 0 ? new Vector3(m, 0f, 0f) : new Vector3(0f, 0f, m);
            }
            return move;
        }

        // Lowest point of the body's own colliders, and a point there to probe from; NaN when no solid collider is on (nothing to rest on anything).
        float Bottom(out Vector3 probe)
        {
            bool any = false;
            Bounds b = default;
            foreach (Collider c in _go.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            Vector3 p = transform.position;
            if (!any) { probe = p; return float.NaN; }
            probe = new Vector3(b.center.x, b.min.y + 0.001f, b.center.z);
            return b.min.y;
        }
    }

    internal static class Colliders
    {
        // Axis-aligned world box around a local box.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }

        internal static bool Usable(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c._dead || !c.enabled || c._go == null || !c._go.activeInHierarchy) return false;
            if ((mask & (1 << c._go.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !Physics.queriesHitTriggers))) return false;
            return true;
        }

        // Ray (dir normalized) against a collider grown by radius; a ray starting inside does not hit.
        internal static bool Hit(Collider c, Vector3 o, Vector3 dir, float radius, out float dist, out Vector3 normal)
        {
            dist = 0; normal = Vector3.up;
            if (c.IsSphere(out Vector3 sc, out float sr))
            {
                float r = sr + radius;
                Vector3 m = o - sc;
                float b = Vector3.Dot(m, dir), cc = m.sqrMagnitude - r * r;
                if (cc <= 0f) return false;
                if (b > 0f) return false;
                float disc = b * b - cc;
                if (disc < 0f) return false;
                dist = -b - (float)Math.Sqrt(disc);
                normal = (o + dir * dist - sc).normalized;
                return true;
            }
            Transform t = c.transform;
            Bounds box = c.LocalBox();
            if (radius > 0f)
            {
                Vector3 s = t.lossyScale;
                box.extents += new Vector3(radius / Math.Max(Math.Abs(s.x), 1e-5f), radius / Math.Max(Math.Abs(s.y), 1e-5f), radius / Math.Max(Math.Abs(s.z), 1e-5f));
            }
            Vector3 lo = t.InverseTransformPoint(o), ld = t.InverseTransformPoint(o + dir) - lo;
            if (box.Contains(lo)) return false;
            float t0 = 0f, t1 = float.MaxValue;
            int axis = 1; float sign = 1f;
            Vector3 mn = box.min, mx = box.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < mn[i] || lo[i] > mx[i]) return false; continue; }
                float n = (mn[i] - lo[i]) / ld[i], f = (mx[i] - lo[i]) / ld[i];
                float sg = -1f;
                if (n > f) { float tmp = n; n = f; f = tmp; sg = 1f; }
                if (n > t0) { t0 = n; axis = i; sign = sg; }
                t1 = Math.Min(t1, f);
                if (t0 > t1) return false;
            }
            dist = t0;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            normal = (t.rotation * ln).normalized;
            return true;
        }

        internal static bool OverlapsSphere(Collider c, Vector3 p, float r) => (c.ClosestPoint(p) - p).sqrMagnitude <= r * r;
        internal static bool OverlapsBox(Collider c, Vector3 center, Vector3 half, Quaternion rot)
        {
            if (c.IsSphere(out Vector3 sc, out float sr))
            {
                Vector3 l = Quaternion.Inverse(rot) * (sc - center);
                Vector3 cp = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                return (cp - l).sqrMagnitude <= sr * sr;
            }
            Transform t = c.transform;
            Bounds box = c.LocalBox();
            Vector3 s = t.lossyScale;
            Vector3 bh = Vector3.Scale(box.extents, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            return BoxesOverlap(center, half, rot, t.TransformPoint(box.center), bh, t.rotation);
        }

        // Separating axis test between two oriented boxes.
        internal static bool BoxesOverlap(Vector3 ca, Vector3 ha, Quaternion ra, Vector3 cb, Vector3 hb, Quaternion rb)
        {
            Vector3[] a = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3[] b = { rb * Vector3.right, rb * Vector3.up, rb * Vector3.forward };
            Vector3 d = cb - ca;
            var axes = new List<Vector3>(15);
            axes.AddRange(a); axes.AddRange(b);
            foreach (Vector3 x in a) foreach (Vector3 y in b) { Vector3 n = Vector3.Cross(x, y); if (n.sqrMagnitude > 1e-8f) axes.Add(n.normalized); }
            foreach (Vector3 n in axes)
            {
                float ea = Math.Abs(Vector3.Dot(a[0], n)) * ha.x + Math.Abs(Vector3.Dot(a[1], n)) * ha.y + Math.Abs(Vector3.Dot(a[2], n)) * ha.z;
                float eb = Math.Abs(Vector3.Dot(b[0], n)) * hb.x + Math.Abs(Vector3.Dot(b[1], n)) * hb.y + Math.Abs(Vector3.Dot(b[2], n)) * hb.z;
                if (Math.Abs(Vector3.Dot(d, n)) > ea + eb + 1e-5f) return false;
            }
            return true;
        }
        internal static Bounds WorldBoxOf(Vector3 center, Vector3 half, Quaternion rot)
        {
            var b = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(center + rot * new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
            return b;
        }
    }

    public class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static bool queriesHitTriggers { get; set; } = true;
        // How high a thing may stand before it stops a body sideways (lower ones are floor and steps).
        internal const float StepHeight = 0.3f;
        static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();
        static readonly bool[,] IgnoredLayers = new bool[32, 32];

        /// <summary>
        /// Other bodies count only as fixed walls and floors, so nothing is pushed; Simulate also
        /// sends no collision or trigger messages, unlike Unity.
        /// </summary>
        public static void Simulate(float step) { foreach (Rigidbody b in Rigidbody.All.ToArray()) if (!b._dead) b.Step(step); }
        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            var key = Pair(collider1, collider2);
            if (ignore) Ignored.Add(key); else Ignored.Remove(key);
        }
        internal static bool Ignores(Collider a, Collider b) => Ignored.Contains(Pair(a, b));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { IgnoredLayers[layer1, layer2] = ignore; IgnoredLayers[layer2, layer1] = ignore; }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => IgnoredLayers[layer1, layer2];
        static (int, int) Pair(Collider a, Collider b) { int x = a.GetInstanceID(), y = b.GetInstanceID(); return x < y ? (x, y) : (y, x); }

        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float radius, float max, int mask, QueryTriggerInteraction q, Rigidbody skip = null)
        {
            var l = new List<RaycastHit>();
            float len = dir.magnitude;
            if (len < 1e-9f) return l;
            dir /= len;
            foreach (Collider c in Collider.All.ToArray())
            {
                if (!Colliders.Usable(c, mask, q)) continue;
                if (skip != null && c.attachedRigidbody == skip) continue;
                if (!Colliders.Hit(c, o, dir, radius, out float d, out Vector3 n) || d > max) continue;
                l.Add(new RaycastHit { m_Collider = c, distance = d, point = o + dir * d - n * radius, normal = n });
            }
            l.Sort((a, b) => a.distance.CompareTo(b.distance));
            return l;
        }
        internal static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q, Rigidbody skip)
        {
            var l = Cast(origin, direction, 0f, maxDistance, layerMask, q, skip);
            hitInfo = l.Count > 0 ? l[0] : default;
            return l.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction, null);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction, null);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Hits are sorted nearest first, while Unity gives RaycastAll no guaranteed order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// The nearest hits fill results and the rest are dropped; Unity gives no order, so the
        /// hits it keeps may differ.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction, null);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = l.Count > 0 ? l[0] : default;
            return l.Count > 0;
        }
        // Box casts sweep the sphere around the box (its largest half extent).
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(center, Math.Max(halfExtents.x, Math.Max(halfExtents.y, halfExtents.z)), direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// orientation is ignored and the box is swept as a sphere of its largest half extent, as
        /// in BoxCast, so half extents of 2 x 0.1 x 2 sweep a sphere of radius 2, far taller than
        /// the box.
        /// </summary>
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(center, direction, Math.Max(halfExtents.x, Math.Max(halfExtents.y, halfExtents.z)), maxDistance, layerMask, queryTriggerInteraction), results);

        static List<Collider> Overlap(Func<Collider, bool> test, int mask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (Collider c in Collider.All.ToArray()) if (Colliders.Usable(c, mask, q) && test(c)) l.Add(c);
            return l;
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(c => Colliders.OverlapsSphere(c, position, radius), layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(c => Colliders.OverlapsBox(c, center, halfExtents, orientation), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlap(c => Colliders.OverlapsBox(c, center, halfExtents, orientation), mask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(c => Colliders.OverlapsSphere(c, position, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            return Overlap(c => Colliders.OverlapsBox(c, center, halfExtents, orientation), layermask, queryTriggerInteraction).Count > 0;
        }
        // The capsule is tested as spheres along its segment.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            float len = (end - start).magnitude;
            // Example: a segment of length 2 with radius 0.5 gives a spacing of 0.25, 8 steps and
            // nine spheres. Between their centres the union of the spheres falls a little short of
            // the exact capsule Unity tests.
            int steps = Math.Max(1, (int)Math.Ceiling(len / Math.Max(radius * 0.5f, 0.01f)));
            return Overlap(c =>
            {
                for (int i = 0; i <= steps; i++) if (Colliders.OverlapsSphere(c, Vector3.Lerp(start, end, (float)i / steps), radius)) return true;
                return false;
            }, layermask, queryTriggerInteraction).Count > 0;
        }
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
        {
            // The collider's closest point as if its transform stood at position/rotation.
            Transform t = collider.transform;
            Vector3 wp = t.position + t.rotation * (Quaternion.Inverse(rotation) * (point - position));
            Vector3 cp = collider.ClosestPoint(wp);
            return position + rotation * (Quaternion.Inverse(t.rotation) * (cp - t.position));
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}

namespace UnityEngine
{
    public struct JointLimits { public float min, max, bounciness, bounceMinVelocity, contactDistance; }
    public struct JointSpring { public float spring, damper, targetPosition; }
    public struct JointMotor { public float targetVelocity, force; public bool freeSpin; }

    // Plain state: joints hold their settings; the hinge angle is read from the rotation about its axis.
    public class Joint : Component
    {
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
    }

    public class HingeJoint : Joint
    {
        Quaternion? _rest;
        internal override void Attached() { _rest = transform != null ? transform.localRotation : Quaternion.identity; }
        /// <summary>
        /// Limits and spring are only stored; Step never reads them, so unlike Unity they neither
        /// hold nor drive the hinge.
        /// </summary>
        public JointLimits limits { get; set; }
        public JointSpring spring { get; set; }
        public float velocity { get { Rigidbody b = GetComponent<Rigidbody>(); return b == null ? 0f : Vector3.Dot(b.angularVelocity, transform.TransformDirection(axis).normalized) * Mathf.Rad2Deg; } }
        public float angle
        {
            get
            {
                Quaternion d = Quaternion.Inverse(_rest ?? Quaternion.identity) * transform.localRotation;
                d.ToAngleAxis(out float a, out Vector3 ax);
                if (a > 180f) a -= 360f;
                return Vector3.Dot(ax, axis.normalized) < 0f ? -a : a;
            }
        }
    }
}
