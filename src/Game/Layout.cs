using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Game
{
    // Lay moved things out where there is room.
    //
    // This measures each thing's own bounds and fills rows in front of the
    // player until the room ahead runs out. It then starts a layer on top and
    // asks a short ray where the floor is under each spot.
    internal sealed class Layout
    {
        // Keep out of the player.
        internal const float Close = 1.5f;
        // Air between two things placed there.
        private const float Room = 0.15f;

        private readonly Vector3 _feet;
        private readonly Vector3 _ahead;
        private readonly Vector3 _side;
        private readonly float _start;
        private readonly float _halfWidth;
        private readonly float _depthLimit;
        private readonly float _heightLimit;
        private float _across;
        private float _rowStart;
        private float _rowDeep;
        private float _layerFloor;
        private float _layerTall;

        private Layout(PlayerAvatar who, float near)
        {
            _feet = who.transform.position;
            _ahead = Facing(who);
            _side = Vector3.Cross(Vector3.up, _ahead);

            Vector3 from = _feet + Vector3.up;

            // How far there is room ahead.
            float reach = Clear(from, _ahead, 10f);

            // The first row starts at 'near', but not past the wall.
            float give = Mathf.Min(1.2f, near);

            // A near under 1.2 m is kept as given. A larger one is pulled back to 0.6 m short of
            // the wall, but never closer than 1.2 m. With near 1.5: clear ahead 10 gives 1.5,
            // clear ahead 1.8 gives 1.2.
            _start = Mathf.Clamp(
                near,
                give,
                Mathf.Max(give, reach - 0.6f));

            // Rows go back only as far as the room ahead allows.
            _depthLimit = Mathf.Max(0.8f, reach - _start - 0.3f);

            // And sideways, measured out at the first row; narrower when close.
            Vector3 firstRow = from + _ahead * _start;
            // A ray hit returns a distance below 3; otherwise the full 3 m is taken.
            float left = Clear(firstRow, -_side, 3f);
            float right = Clear(firstRow, _side, 3f);
            float cap = near < 2f ? 1.4f : 2.2f;

            // Both sides are 3 m clear: 3 - 0.25 = 2.75, capped to 2.2 (or 1.4 close in). This is
            // half the row, so the row is twice as wide.
            _halfWidth = Mathf.Clamp(Mathf.Min(left, right) - 0.25f, 0.35f, cap);

            // Only as high as there is room for.
            _heightLimit = Mathf.Max(0.6f, Clear(from, Vector3.up, 5f) - 1.2f);

            HostPlugin.Journal.LogInfo(
                $"[layout] first row {_start:0.0} m out, {_halfWidth * 2f:0.0} m across, " +
                $"room for {_depthLimit:0.0} m of rows " +
                $"(clear ahead {reach:0.0}, left {left:0.0}, right {right:0.0})");
        }

        // One Layout for one call. Null without a player, or if the measuring
        // fails — the callers then fall back to a plain grid.
        internal static Layout Before(PlayerAvatar who, float near = Close)
        {
            if (who == null)
            {
                return null;
            }

            try
            {
                return new Layout(who, near);
            }
            catch (System.Exception e)
            {
                HostPlugin.Journal.LogWarning("[layout] " + e.Message);
                return null;
            }
        }

        private static Vector3 Facing(PlayerAvatar who)
        {
            // The local player: where the camera looks.
            if (World.Mine(who))
            {
                return World.LookFlat();
            }

            // Everyone else: the way their body faces.
            Vector3 f = who.transform.forward;
            f.y = 0f;
            // A body pointing almost straight up or down has no usable flat direction, so the
            // camera look is used instead.
            return f.sqrMagnitude > 0.01f ? f.normalized : World.LookFlat();
        }

        // Where the next thing goes: by its own size, into the gap beside the
        // last, in a new row behind when the row is full, and a layer up when
        // the floor runs out.
        internal Vector3 Take(float width, float height, bool mayStack)
        {
            // The same limits Measure uses, so a raw size and a measured one are treated alike.
            float w = Mathf.Clamp(width, Room, 3.5f);
            float h = Mathf.Clamp(height, 0.1f, 3.5f);

            // How much of the row it takes: wide things overlap a little.
            float across = Mathf.Min(w, Mathf.Max(w * 0.45f, 0.8f));

            float room = _halfWidth * 2f;

            // _across > 0 lets the first thing of a row in even when it is wider than the row.
            // Otherwise it would never fit and rows would be opened forever.
            if (_across > 0f && _across + across > room)
            {
                // The row is full: start another one, back.
                _rowStart += _rowDeep + Room;
                _across = 0f;
                _rowDeep = 0f;
            }

            // The first row never counts as run out. Without mayStack, or with no headroom, rows
            // carry on past _depthLimit.
            bool runOut = _rowStart > 0f && _rowStart + across > _depthLimit;

            // Sizes are only known one at a time, so the layer height is the tallest thing placed
            // so far on it.
            if (mayStack && runOut && _layerFloor + _layerTall + Room + h <= _heightLimit)
            {
                // The floor this far out is full: everything from here is the
                // layer up, and the rows start again from the front of it.
                _layerFloor += _layerTall + Room;
                _layerTall = 0f;
                _rowStart = 0f;
                _across = 0f;
                _rowDeep = 0f;
            }

            // This one's own slot: its middle, however wide it is.
            float sideways = _across + across * 0.5f - _halfWidth;
            // The footprint is treated as square: the share of the row is also its depth.
            float depth = _start + _rowStart + across * 0.5f;

            _across += across + Room;
            _rowDeep = Mathf.Max(_rowDeep, across);
            _layerTall = Mathf.Max(_layerTall, h);

            Vector3 at = _feet + _ahead * depth + _side * sideways;
            // Colliders with a rigidbody are never floor, so things already placed don't raise
            // Ground. The layer height is added instead. h/2 because the point is the middle, and
            // 0.05 m of air underneath.
            float y = Ground(at) + _layerFloor + h * 0.5f + 0.05f;
            return new Vector3(at.x, y, at.z);
        }

        // Where the floor is under that point, or the height of the feet
        // where nothing is found.
        private float Ground(Vector3 at)
        {
            try
            {
                // The MinValue marker means no solid hit yet.
                float floor = float.MinValue;

                // Cast from 1.2 m above the feet, so a surface higher than that is never found.
                foreach (RaycastHit h in Physics.RaycastAll(
                             new Vector3(at.x, _feet.y + 1.2f, at.z),
                             Vector3.down,
                             6f,
                             -1,
                             QueryTriggerInteraction.Ignore))
                {
                    if (!Solid(h.collider))
                    {
                        continue;
                    }

                    // The highest solid hit.
                    if (h.point.y > floor)
                    {
                        floor = h.point.y;
                    }
                }

                // Also reached when every hit was skipped as not solid.
                if (floor > float.MinValue)
                {
                    return floor;
                }
            }
            catch
            {
            }

            return _feet.y;
        }

        // How far until something solid, or the full reach if nothing.
        private static float Clear(Vector3 from, Vector3 way, float reach)
        {
            float hit = reach;

            try
            {
                // RaycastAll returns hits in no set order, so the nearest is looked for among them
                // all.
                foreach (RaycastHit h in Physics.RaycastAll(from, way, reach, -1, QueryTriggerInteraction.Ignore))
                {
                    if (Solid(h.collider) && h.distance < hit)
                    {
                        hit = h.distance;
                    }
                }
            }
            catch
            {
            }

            return hit;
        }

        /// <summary>
        /// Loose bodies and players are not walls or floor: only fixed colliders shape the layout.
        /// </summary>
        private static bool Solid(Collider c)
        {
            return c != null
                && c.attachedRigidbody == null
                && c.GetComponentInParent<PlayerAvatar>() == null;
        }

        // ------------------------------------------------------------------
        // Things: how big, and how far the pivot is from the middle.

        // Off a prefab (its colliders are skipped) or an object in the scene.
        // Enabled, non-trigger colliders count first; renderers otherwise.
        internal static void Measure(GameObject go, bool prefab, out float width, out float height, out Vector3 pivot)
        {
            width = 0.6f;
            height = 0.6f;
            pivot = Vector3.zero;

            if (go == null)
            {
                return;
            }

            try
            {
                // A default Bounds holds the origin. The got flag starts the box at the first real
                // bounds, so the origin is never encapsulated.
                Bounds b = default;
                bool got = false;

                if (!prefab)
                {
                    foreach (Collider c in go.GetComponentsInChildren<Collider>())
                    {
                        if (!c || c.isTrigger || !c.enabled)
                        {
                            continue;
                        }

                        if (got)
                        {
                            b.Encapsulate(c.bounds);
                        }
                        else
                        {
                            b = c.bounds;
                            got = true;
                        }
                    }
                }

                if (!got)
                {
                    // With true, disabled children are listed too. On a prefab they all count; in
                    // the scene only enabled renderers do.
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || (!prefab && !r.enabled))
                        {
                            continue;
                        }

                        // Particles, lines and trails are not part of the
                        // model's own size: a trail grows while the thing moves.
                        if (Effect(r))
                        {
                            continue;
                        }

                        Bounds rb = r.bounds;
                        // Zero-sized bounds would only pull the box toward their position.
                        if (rb.size.sqrMagnitude < 0.000001f)
                        {
                            continue;
                        }

                        if (got)
                        {
                            b.Encapsulate(rb);
                        }
                        else
                        {
                            b = rb;
                            got = true;
                        }
                    }
                }

                if (!got)
                {
                    return;
                }

                // The larger side of the footprint.
                width = Mathf.Clamp(Mathf.Max(b.size.x, b.size.z), Room, 3.5f);

                height = Mathf.Clamp(b.size.y, 0.1f, 3.5f);

                // From the middle of the bounds out to the pivot.
                Vector3 from = go.transform.position - b.center;
                pivot = new Vector3(
                    Mathf.Clamp(from.x, -Layout.Close, Layout.Close),
                    Mathf.Clamp(from.y, -Layout.Close, Layout.Close),
                    Mathf.Clamp(from.z, -Layout.Close, Layout.Close));
            }
            catch
            {
                // The defaults then.
            }
        }

        // What is drawn but is not the thing itself: a particle effect, or a
        // line or trail behind it.
        private static bool Effect(Renderer r)
        {
            string name = r.GetType().Name;
            // Goes by type name only; "Particle" anywhere in the name counts.
            return name.IndexOf("Particle", System.StringComparison.Ordinal) >= 0
                || name == "LineRenderer" || name == "TrailRenderer";
        }

        // ------------------------------------------------------------------
        // Spots handed out recently.

        private static readonly List<Claim> Claimed = new List<Claim>();

        private struct Claim
        {
            internal Bounds Box;
            internal float At;
        }

        // Clear of walls and of every spot handed out in the last few seconds:
        // a spawn lands later than it is asked for, and a physics check alone
        // would hand two things the same spot.
        private static bool Open(Vector3 middle, Vector3 half)
        {
            Bounds box = new Bounds(middle, half * 2f);

            // Walked backwards so RemoveAt doesn't skip the next entry.
            for (int k = Claimed.Count - 1; k >= 0; k--)
            {
                // Long enough for the spawns to be in, not forever.
                if (Time.unscaledTime - Claimed[k].At > 3f)
                {
                    Claimed.RemoveAt(k);
                    continue;
                }

                if (Claimed[k].Box.Intersects(box))
                {
                    return false;
                }
            }

            // All layers, triggers ignored: players and loose things block a spot here too, unlike
            // in Layout.
            return !Physics.CheckBox(middle, half, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
        }

        // A spot with room for a thing that size, near where it was wanted.
        internal static Vector3 Free(Vector3 want, float width, float height)
        {
            try
            {
                float w = Mathf.Clamp(width, Room, 3.5f);
                float h = Mathf.Clamp(height, 0.1f, 3.5f);

                // A little smaller than the thing, so neighbours may just touch.
                Vector3 half = new Vector3(w, h, w) * 0.46f;

                Vector3 at = want;
                bool found = Open(want, half);

                // First try straight up, on top of what is already there.
                for (float rise = 0.35f; !found && rise <= 1.4f; rise += 0.35f)
                {
                    if (Open(want + Vector3.up * rise, half))
                    {
                        at = want + Vector3.up * rise;
                        found = true;
                    }
                }

                // Rings reach 0.5 + 0.6·ring + w/2 out: for w = 1 that is 1.6, 2.2 and 2.8 m. Each
                // ring has 8 points, 45° apart.
                for (int ring = 1; ring < 4 && !found; ring++)
                {
                    float range = 0.5f + ring * 0.6f + w * 0.5f;

                    for (int i = 0; !found && i < 8; i++)
                    {
                        float angle = i * Mathf.PI / 4f;
                        Vector3 probe = new Vector3(
                            want.x + Mathf.Cos(angle) * range,
                            want.y + 1.2f,
                            want.z + Mathf.Sin(angle) * range);

                        // A ray from 1.2 m above the wanted height, reaching 4 m down, finds the
                        // floor at that point.
                        if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit, 4f, -1, QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }

                        Vector3 here = new Vector3(probe.x, hit.point.y + h * 0.5f + 0.05f, probe.z);
                        if (!Open(here, half))
                        {
                            continue;
                        }

                        at = here;
                        found = true;
                    }
                }

                if (!found)
                {
                    HostPlugin.Journal.LogInfo("[layout] nothing free around " + want.ToString("0.0") + "; placed there anyway");
                }
                else if ((at - want).sqrMagnitude > 0.0001f)
                {
                    HostPlugin.Journal.LogInfo("[layout] " + want.ToString("0.0") + " was taken, used " + at.ToString("0.0"));
                }

                // The place gets taken now, since a spawn only lands later
                // and the next call has to get a different one.
                Claimed.Add(new Claim { Box = new Bounds(at, new Vector3(w, h, w)), At = Time.unscaledTime });
                return at;
            }
            catch
            {
                // On an exception the wanted spot is returned and not claimed.
                return want;
            }
        }

        // Where one thing goes: by its size when there is a layout, on the
        // plain grid otherwise.
        internal static Vector3 Spot(Layout lay, PhysGrabObject thing, Vector3 origin, Vector3 ahead, int index, float spacing)
        {
            if (lay != null && thing != null)
            {
                try
                {
                    Measure(thing.gameObject, false, out float w, out float h, out Vector3 pivot);
                    // Take gives the middle of the box, so the pivot offset moves the transform to
                    // match.
                    return lay.Take(w, h, true) + pivot;
                }
                catch
                {
                }
            }

            // Reached without a layout, without a thing, or when measuring throws.
            return Moves.Grid(origin, ahead, index, spacing);
        }
    }
}
