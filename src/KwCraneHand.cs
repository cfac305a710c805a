using UnityEngine;

namespace Broadside
{
    /// <summary>One hand: eases from grip to grip in the turret's space, with a small hop in between.</summary>
    public sealed class KwCraneHand
    {
        const float Over = 0.2f;    // s to move from one grip to the next
        /// <summary>
        /// Peak of the hop, reached halfway through the move.
        /// </summary>
        const float Lift = 0.06f;   // hop height: the hand lifts off, glides over a little and comes back down
        Transform on;
        Vector3 from;
        Vector3 last;
        /// <summary>
        /// 1 means at rest on the grip. 0 means the move has just begun.
        /// </summary>
        float moved = 1f;           // at rest

        /// <summary>Where the fist sits this frame: on its grip, or on its way there from the last one.</summary>
        public Vector3 Fist(Transform grip, Transform turret, float dt)
        {
            // Interpolated in turret space, so the hand stays on the levers while the turret turns
            // mid-move.
            Vector3 local = turret.InverseTransformPoint(grip.position);
            if (grip != on)
            {
                // First one: no hop, it just comes over. Switching: it starts from where the hand last was.
                (from, moved, on) = on == null ? (local, 1f, grip) : (last, 0f, grip);
            }
            // Goes from 0 to 1 in Over seconds, at 0.2 s for the whole move.
            moved = Mathf.MoveTowards(moved, 1f, dt / Over);
            float t = Mathf.SmoothStep(0f, 1f, moved);
            // The hop is zero at both ends. At t = 0.5 the hand is halfway across and 0.06 m up.
            last = Vector3.Lerp(from, local, t) + Vector3.up * (Lift * Mathf.Sin(Mathf.PI * t));
            return turret.TransformPoint(last);
        }

        /// <summary>
        /// The next grip is then taken as the first one: no hop, no glide.
        /// </summary>
        public void Reset() => on = null;
    }
}
