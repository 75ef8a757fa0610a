using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Features
{
    // Keeps a parked thing out of the way: it is moved to its own spot in a far-off yard,
    // hidden, without collision, lights off and with a frozen body. Nothing is destroyed, so
    // releasing it puts back exactly what was there. While its cart stands in an extraction it
    // can be docked over the cart's bed instead, where it follows the cart.
    internal sealed class Stash : MonoBehaviour
    {
        // The distance between the spots in the yard.
        private const float Spacing = 4f;

        // Map markers whose parent lies beyond this x are markers of parked things.
        private const float FarX = -3000f;

        // How often a held thing looks again for new renderers, lights and colliders, in seconds.
        private const float Rescan = 2f;

        // How often the map is swept for stray markers, in seconds.
        private const float SweepWait = 1f;

        // The next free spot in the yard.
        private static int _slot;

        // The moment the next sweep of the map is due.
        private static float _sweepDue;

        /// <summary>
        /// The body frozen while held: the grab object's body, or the object's own.
        /// </summary>
        private Rigidbody _body;
        /// <summary>
        /// The body's state before parking, put back on release.
        /// </summary>
        private bool _bodyKinematic;
        private RigidbodyInterpolation _bodySmooth;
        /// <summary>
        /// True from Put until Release. LateUpdate does nothing while it is false.
        /// </summary>
        private bool _held;
        private bool _docked;
        /// <summary>
        /// The cart bed a docked thing follows, and its point relative to that bed.
        /// </summary>
        private Transform _anchor;
        private Vector3 _local;
        private float _rescanAt;

        // What it keeps, each remembered so release puts back exactly what was there.
        private readonly Dictionary<Renderer, bool> _drawn = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Light, bool> _lit = new Dictionary<Light, bool>();
        private readonly Dictionary<Collider, bool> _solid = new Dictionary<Collider, bool>();

        // The stash on a game object, if it has one.
        private static Stash Of(GameObject go)
        {
            return go != null ? go.GetComponent<Stash>() : null;
        }

        private static Vector3 NextYardSpot()
        {
            // Spots lie 4 apart along x: slot 2 sits at x = -5992. Every spot lies far below FarX,
            // so the sweep treats their markers as strays.
            var at = Yard + Vector3.right * (_slot * Spacing);
            _slot++;
            return at;
        }

        // Whether a thing is held and currently docked over a cart.
        internal static bool IsDocked(GameObject go)
        {
            Stash s = Of(go);
            return s != null && s._held && s._docked;
        }

        // Takes a thing into the yard: remembers what it shows, hides and freezes it, moves it to
        // the next free spot and drops its map marker.
        internal static void Put(GameObject go)
        {
            if (!go)
                return;
            Stash s = Of(go);
            // Added once and reused when the same thing is parked again.
            if (s == null)
                s = go.AddComponent<Stash>();
            // A thing already held is left as it is, so its remembered state is not overwritten
            // with the hidden one.
            if (s._held)
                return;
            s._held = true;
            // Recorded before Clamp, so the states kept are the shown ones.
            s.Remember();
            s._rescanAt = Time.time + Rescan;
            PhysGrabObject grabbed = go.GetComponent<PhysGrabObject>();
            s._body = grabbed != null ? grabbed.rb : go.GetComponent<Rigidbody>();
            if (s._body != null)
            {
                // Saved before Clamp turns the body kinematic.
                s._bodyKinematic = s._body.isKinematic;
                s._bodySmooth = s._body.interpolation;
            }
            s.Clamp();
            Send(go, grabbed, NextYardSpot());
            try
            {
                DropMarker(go);
            }
            catch
            {
                // the marker is swept off the map later
            }
        }

        // Lets a thing go: everything it showed is put back, its body gets its old state, and
        // when a spot is given it is moved there.
        internal static void Release(GameObject go, Vector3? spot)
        {
            if (!go)
                return;
            Stash s = Of(go);
            // A thing this stash does not hold is only reactivated.
            if (s == null || !s._held)
            {
                if (!go.activeSelf)
                    go.SetActive(true);
                return;
            }
            // Cleared first, so LateUpdate stops hiding and pulling the thing.
            s._held = false;
            s._docked = false;
            s._anchor = null;
            foreach (KeyValuePair<Renderer, bool> view in s._drawn)
            {
                if (view.Key != null)
                    view.Key.forceRenderingOff = view.Value;
            }
            foreach (KeyValuePair<Light, bool> lamp in s._lit)
            {
                if (lamp.Key != null)
                    lamp.Key.enabled = lamp.Value;
            }
            foreach (KeyValuePair<Collider, bool> solid in s._solid)
            {
                if (solid.Key != null)
                    solid.Key.enabled = solid.Value;
            }
            // Emptied so the next Put records fresh states.
            s._drawn.Clear();
            s._lit.Clear();
            s._solid.Clear();
            if (s._body != null)
            {
                s._body.isKinematic = s._bodyKinematic;
                s._body.interpolation = s._bodySmooth;
                // Velocities are zeroed and the body woken only when it moves under physics again.
                if (!s._body.isKinematic)
                {
                    s._body.linearVelocity = Vector3.zero;
                    s._body.angularVelocity = Vector3.zero;
                    s._body.WakeUp();
                }
            }
            // Without a spot, the thing is revealed wherever it stands.
            if (spot.HasValue)
                Send(go, go.GetComponent<PhysGrabObject>(), spot.Value);
            if (!go.activeSelf)
                go.SetActive(true);
            // a thing moved back into the level has its room checked at once
            if (spot.HasValue)
                RoomCheckNow(go);
        }

        // Docked: the thing is carried at this point of the anchor every frame, so it rides the
        // cart, still hidden and frozen.
        internal static void Dock(GameObject go, Transform anchor, Vector3 local)
        {
            Stash s = Of(go);
            if (s == null || !s._held || anchor == null)
                return;
            // Anchor and point are updated even for a docked thing, so it moves up when the boxes
            // before it are gone.
            s._anchor = anchor;
            s._local = local;
            if (s._docked)
                return;
            s._docked = true;
            Send(go, go.GetComponent<PhysGrabObject>(), anchor.TransformPoint(local));
            // Clamped after the move, since the teleport may disturb the body.
            s.Clamp();
            // its room is checked at once, so the game sees it in the extraction without delay
            RoomCheckNow(go);
        }

        internal static void Undock(GameObject box)
        {
            Stash s = Of(box);
            if (s == null || !s._docked)
                return;
            s._docked = false;
            s._anchor = null;
            s.Clamp();
            Send(box, box.GetComponent<PhysGrabObject>(), NextYardSpot());
        }

        // Has the thing's room volume check run now instead of on its own next check.
        private static void RoomCheckNow(GameObject go)
        {
            try
            {
                RoomVolumeCheck room = go.GetComponent<RoomVolumeCheck>();
                if (room != null)
                    room.CheckSet();
            }
            catch
            {
                // the volume check's own update catches up later
            }
        }

        // Moves a thing, through the game's own teleport where it is a grabbable object, keeping
        // its rotation.
        private static void Send(GameObject go, PhysGrabObject thing, Vector3 to)
        {
            // The rotation is read first so every path below keeps it.
            Quaternion facing = go.transform.rotation;
            try
            {
                if (thing != null)
                    thing.Teleport(to, facing);
                else
                    go.transform.SetPositionAndRotation(to, facing);
            }
            catch
            {
                // Falls back to a plain move when the teleport throws.
                go.transform.position = to;
            }
        }

        // Remembers the state of every renderer, light and collider not seen before.
        private void Remember()
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Only new parts are recorded, so a rescan never stores a hidden state as the one
                // to restore.
                if (r != null && !_drawn.ContainsKey(r))
                    _drawn[r] = r.forceRenderingOff;
            }
            foreach (Light l in GetComponentsInChildren<Light>(true))
            {
                if (l != null && !_lit.ContainsKey(l))
                    _lit[l] = l.enabled;
            }
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (c != null && !_solid.ContainsKey(c))
                    _solid[c] = c.enabled;
            }
        }

        // Hides it, turns its lights and colliders off and freezes its body.
        private void Clamp()
        {
            foreach (Renderer r in _drawn.Keys)
            {
                if (r != null && !r.forceRenderingOff)
                    r.forceRenderingOff = true;
            }
            foreach (Light l in _lit.Keys)
            {
                if (l != null && l.enabled)
                    l.enabled = false;
            }
            foreach (Collider c in _solid.Keys)
            {
                if (c != null && c.enabled)
                    c.enabled = false;
            }
            if (_body == null)
                return;
            // A body that is already kinematic keeps its velocity values untouched.
            if (!_body.isKinematic)
            {
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
                _body.isKinematic = true;
            }
            _body.interpolation = RigidbodyInterpolation.None;
        }

        /// <summary>
        /// Runs after every Update, so anything other code turned back on during the frame is
        /// hidden again.
        /// </summary>
        private void LateUpdate()
        {
            if (!_held)
                return;
            if (Time.time >= _rescanAt)
            {
                _rescanAt = Time.time + Rescan; // parts added after parking are picked up too
                Remember();
            }
            Clamp();
            if (!_docked || _anchor == null)
                return;
            Vector3 where = _anchor.TransformPoint(_local);
            // Moved only when more than 0.02 units off its point.
            if ((transform.position - where).sqrMagnitude <= 0.0004f)
                return;
            transform.position = where;
            // The body's position is set too, so physics agrees with the transform.
            if (_body != null)
                _body.position = where;
        }

        // Drops the thing's map markers and keeps them from being added again.
        private static void DropMarker(GameObject go)
        {
            foreach (MapCustom marker in go.GetComponentsInChildren<MapCustom>(true))
            {
                // Off first, so the marker is not added again after its entity is destroyed.
                marker.autoAdd = false;
                if (marker.mapCustomEntity != null)
                    Object.Destroy(marker.mapCustomEntity.gameObject);
                marker.mapCustomEntity = null;
            }
        }

        // Once a second, removes any map marker whose parent lies out in the yard.
        internal static void SweepMap()
        {
            // Unscaled time, like the cart pass, so sweeps continue when the time scale changes.
            if (Time.unscaledTime < _sweepDue)
                return;
            _sweepDue = Time.unscaledTime + SweepWait;
            try
            {
                if (Map.Instance == null || !AllInOneHost.Game.World.LevelReady)
                    return;
                // a host with nothing parked has nothing to sweep
                if (AllInOneHost.Game.World.Host && !CartBank.AnyParked)
                    return;
                AllInOneHost.Game.Census.Fill(Marks);
                foreach (MapCustomEntity entity in Marks)
                {
                    if (entity != null && entity.Parent != null
                        && entity.Parent.position.x < FarX)
                        Object.Destroy(entity.gameObject);
                }
            }
            catch
            {
                // the next sweep tries again
            }
        }

        // The far-off place where parked things wait.
        private static readonly Vector3 Yard = new Vector3(-6000f, 2500f, -6000f);

        // The map markers found on a sweep, filled through the census.
        private static readonly List<MapCustomEntity> Marks = new List<MapCustomEntity>();
    }
}
