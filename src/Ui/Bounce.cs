using System.Collections.Generic;
using UnityEngine;

namespace AllInOneHost.Ui
{
    // One moving body. Hand it a target and it follows behind.
    internal sealed class Bounce
    {
        internal Bounce(float start) { Value = start; Goal = start; }

        internal float Value;
        internal float Speed;
        internal float Goal;
        internal bool Held;
        internal int SeenFrame;

        // Real time only. A step longer than a twentieth of a second is cut down to that.
        internal void Advance(float dt)
        {
            if (dt > 0.05f) dt = 0.05f;

            if (Held)
            {
                // Pressed-in moves toward the held value at a rate set by the depth over a fixed time.
                float rate = Mathf.Abs(Goal - HeldAt) / Mathf.Max(0.01f, HeldTime) + 0.01f;
                // Example: goal 1, held at 0.9, time 0.07 gives 0.1 / 0.07 + 0.01 ≈ 1.44 per
                // second, bottoming out in about 0.07 s. The added 0.01 keeps the rate above zero
                // when goal and held value match.
                Value = Mathf.MoveTowards(Value, HeldAt, rate * dt);
                // Zero the speed so releasing carries nothing into the push that follows.
                Speed = 0f;
                return;
            }

            // Semi-implicit, split into slices of at most 1/240 of a second.
            const float Step = 1f / 240f;
            while (dt > 0f)
            {
                float slice = dt < Step ? dt : Step;
                // Speed changes before Value, which keeps the step semi-implicit. With the
                // defaults the damping ratio is 16 / (2 × √520) ≈ 0.35, so the spring overshoots
                // before settling.
                Speed += ((Goal - Value) * Tension - Speed * Friction) * slice;
                Value += Speed * slice;
                dt -= slice;
            }
        }

        internal float Tension = 520f;
        internal float Friction = 16f;
        internal float HeldAt = 1f;
        internal float HeldTime = 0.07f;
    }

    internal static class Motion
    {
        private static readonly Dictionary<string, Bounce> Springs = new Dictionary<string, Bounce>();
        private static readonly Dictionary<string, float> Marks = new Dictionary<string, float>();
        private static readonly List<string> Stale = new List<string>();

        // Unscaled time, so motion keeps going while the game is paused.
        internal static float Now { get { return Time.unscaledTime; } }

        // Returns the spring for a key, creating it at the start value, and marks it as seen this frame.
        internal static Bounce Spring(string key, float start)
        {
            Bounce b;
            // The start value applies only on creation; an existing spring keeps its state.
            if (!Springs.TryGetValue(key, out b)) { b = new Bounce(start); Springs[key] = b; }
            b.SeenFrame = Time.frameCount;
            return b;
        }

        // Looks a spring up without creating it or marking it as seen.
        internal static Bounce Peek(string key)
        {
            Bounce b;
            return Springs.TryGetValue(key, out b) ? b : null;
        }

        // A press has no release event, only a hover one that stays on, so it is decided each pass.
        internal static float Press(string key, bool held, float low)
        {
            Bounce b = Spring(key, 1f);
            // Goal stays 1. While held, Advance pulls Value down to low; on release the spring
            // returns to 1 with overshoot. The value returned is from the last StepAll, not this
            // call.
            b.Goal = 1f;
            b.HeldAt = low;
            b.Held = held;
            return b.Value;
        }

        // One that never overshoots, for colour and for small things, since
        // letting those bounce would read as a rendering fault rather than as good feel.
        internal static float Ease(string key, float target, float seconds)
        {
            Bounce b = Spring(key, target);
            b.Goal = target;
            // Zero tension and friction is the mark StepAll reads as linear, and Speed then holds
            // a rate in units per second, not a velocity. Example: 0.25 s gives 4 per second, so 0
            // to 0.5 takes 0.125 s. Spring never resets these, so the key stays linear.
            b.Tension = 0f;
            b.Friction = 0f;
            b.Speed = seconds <= 0f ? 1000f : 1f / seconds;
            return b.Value;
        }

        internal static void Mark(string key) { Marks[key] = Now; }
        /// <summary>
        /// A key never marked reads as 999 seconds ago. Marks are never removed.
        /// </summary>
        internal static float Since(string key) { float t; return Marks.TryGetValue(key, out t) ? Now - t : 999f; }

        // For two ticks every spring jumps straight to its goal.
        private static int snapTicks;
        internal static void Snap() { snapTicks = 2; }

        // Called once per tick. Springs not asked for in the last 600 frames are dropped.
        internal static void StepAll(float dt)
        {
            int frame = Time.frameCount;
            Stale.Clear();
            foreach (KeyValuePair<string, Bounce> pair in Springs)
            {
                Bounce b = pair.Value;
                if (snapTicks > 0)
                { b.Value = b.Goal; if (b.Tension > 0f || b.Friction > 0f) b.Speed = 0f; }
                else
                {
                    if (b.Tension <= 0f && b.Friction <= 0f)
                        // Linear, so it lands and stops instead of approaching the goal forever.
                        b.Value = Mathf.MoveTowards(b.Value, b.Goal, b.Speed * dt);
                    else b.Advance(dt);
                    // Skipped while snapping, so no spring is dropped during a snap.
                    if (frame - b.SeenFrame > 600) Stale.Add(pair.Key);
                }
            }
            // Removal waits until after the loop, because a Dictionary cannot change while it is
            // being enumerated.
            foreach (string key in Stale) Springs.Remove(key);
            // Decremented after the loop, so Snap covers this tick and the next in full.
            if (snapTicks > 0) snapTicks--;
        }

        // The value of a cubic bezier ease at a point, the vertical axis of it.
        // Finds the curve parameter for the abscissa by bisection, so the easing is a
        // plain function with no state of its own.
        internal static float Curve(float x1, float y1, float x2, float y2, float p)
        {
            if (p <= 0f) return 0f; if (p >= 1f) return 1f;

            // Bisection to find where the curve was at the abscissa asked for.
            float lo = 0f, hi = 1f, u = p;
            // 18 halvings narrow the parameter to 2^-18, about 0.000004. Bisection relies on x
            // rising with u, which holds when x1 and x2 lie in 0..1.
            for (int i = 0; i < 18; i++)
            {
                u = (lo + hi) * 0.5f;
                if (Bezier(x1, x2, u) < p) lo = u; else hi = u;
            }
            return Bezier(y1, y2, (lo + hi) * 0.5f);
        }

        private static float Bezier(float a, float b, float t)
        {
            float s = 1f - t;
            // Endpoints are fixed at 0 and 1. Example: t = 0.5 gives 0.375 × (a + b) + 0.125.
            return 3f * s * s * t * a + 3f * s * t * t * b + t * t * t;
        }

        // A pop scale: 0.4 up to 1.18 over the first 60%, then settling back to 1.
        internal static float Pop(float t, float length)
        {
            // This also handles a zero length before the division below, as long as t is not
            // negative.
            if (t >= length) return 1f;
            float k = Mathf.Clamp01(t / length);
            // Example: k = 0.3 gives q = 0.5, out_ = 0.75, scale 0.4 + 0.78 × 0.75 ≈ 0.985.
            if (k < 0.6f) { float q = k / 0.6f, out_ = 1f - (1f - q) * (1f - q); return Mathf.Lerp(0.4f, 1.18f, out_); }
            { float q = (k - 0.6f) / 0.4f; return Mathf.Lerp(1.18f, 1f, q * q * (3f - 2f * q)); }
        }

        // Smoothstep, so a fade decelerates at the end instead of stopping on a millisecond.
        internal static float Smooth(float k)
        {
            k = Mathf.Clamp01(k);
            return k * k * (3f - 2f * k);
        }
    }
}
