using UnityEngine;

namespace Broadside
{
    /// <summary>The trawl net's towing speed, measured from how the ship
    /// moves. Ships sit still and teleport, so the reading smooths, and a
    /// frame that could not be a move is measured from there instead and
    /// counts as no way at all.</summary>
    public sealed class KwTrawlSpeed
    {
        /// <summary>Metres a second; zero until there are two frames to say.</summary>
        public float Value { get; private set; }

        /// <summary>Measure this frame: how far the ship has come, smoothed.</summary>
        public void Step(Vector3 at, float dt)
        {
            // The first frame, a zero or negative dt, or a jump over 20 m only re-anchors. Value
            // is left as it was.
            if (!known || dt <= 1e-5f || (at - last).sqrMagnitude > Jump * Jump)
            {
                last = at;
                known = true;
                return;
            }
            Vector3 moved = at - last;
            // Only movement across the water counts, so the ship heaving up and down adds no
            // speed.
            moved.y = 0f;
            last = at;
            // 0.1 m in 0.02 s reads 5 m/s, weighted by about 0.033 that frame.
            Value += (moved.magnitude / dt - Value) *
                (1f - Mathf.Exp(-dt / Smooth));
        }

        /// <summary>
        /// Seconds of the smoothing's time constant.
        /// </summary>
        private const float Smooth = 0.6f;
        //A move longer than this in one frame is a teleport, not way made.
        private const float Jump = 20f;
        private Vector3 last;
        private bool known;
    }
}
