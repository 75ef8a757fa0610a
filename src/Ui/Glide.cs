using UnityEngine;

namespace AllInOneHost.Ui;

// Motion between two numbers, any two, seen where it is used, a deck swipe,
// a tap, a button standing in for a switch, a popup, a tooltip screen.
// An exponential approach, so there is nothing to tune per place, and it
// settles exactly on its goal once close. Toward is the whole of it, called
// once a frame.
internal static class Glide
{
    // Time constant in seconds.
    internal const float Ease = 0.08f;

    internal static float Toward(float shown, float goal, float dt)
    {
        // When no time has passed, the value is left where it was.
        if (dt <= 0f)
        {
            return shown;
        }
        if (dt > 0.1f)
        {
            dt = 0.1f;      // a hitch does not fling it past its place
        }
        float gap = goal - shown;
        // Within a quarter unit of the goal it snaps to the goal.
        if (gap > -0.25f && gap < 0.25f)
        {
            return goal;    // at rest, not merely almost
        }
        // At 60 frames a second, exp(-0.016 / 0.08) is about 0.82, so about 18% of the gap closes
        // each frame. The 0.1 s cap allows at most about 71% in one step.
        return goal - gap * Mathf.Exp(-dt / Ease);
    }
}
