using UnityEngine;

namespace Broadside
{
    // A sail's swing in answer to how its hull moves.
    public sealed class KwSailSwing
    {
        // Free swing: period = 2*pi*sqrt(L/g).
        private const float Gravity = 9.81f;

        // Damping ratio.
        private const float Damping = 0.45f;
        private const float Give = 0.5f;    // what the push is scaled to before it counts

        // Most a sail leans, in radians.
        private const float Most = 0.08f;

        // The hull's acceleration is low-passed so small jolts do not shiver the sail, and the
        // spring's step is capped so a long frame does not make it overshoot and grow.
        private Vector3 lastSpeed;
        private Vector3 push;
        private Vector3 angle;
        private Vector3 turn;
        private float lastAt = -1f;

        // The lean of one sail, from gravity and the hull's acceleration seen in the hull's frame.
        public Vector3 Feel(Quaternion facing, Vector3 speed, float now, float length, float slack, bool square, float dt)
        {
            // The push is only updated from samples closer than a quarter second apart, so a gap
            // does not count as a jolt.
            if (lastAt >= 0f && now - lastAt < 0.25f && dt > 0f)
                push = Vector3.Lerp(push, (speed - lastSpeed) / dt, Mathf.Clamp01(dt * 2.5f));
            lastSpeed = speed;
            lastAt = now;
            // Rotates by the inverse of a unit facing, bringing the felt pull into the hull's
            // frame.
            var toward = new Quaternion(-facing.x, -facing.y, -facing.z, facing.w) * (new Vector3(0f, -Gravity, 0f) - push);
            Spring(Lean(toward, square) * (Give * slack), length, dt);
            return angle;
        }

        private static Vector3 Lean(Vector3 down, bool square)
        {
            var dir = down.normalized;
            // The floor of 0.3 stops the lean blowing up when the pull is nearly sideways.
            float drop = Mathf.Max(-dir.y, 0.3f);
            // Only a square sail swings fore and aft.
            return Vector3.ClampMagnitude(new Vector3(dir.x / drop, 0f, square ? dir.z / drop : 0f), 0.3f);
        }

        private void Spring(Vector3 target, float length, float dt)
        {
            // Lengths under a metre count as one so the spring does not grow too stiff.
            float w = Mathf.Sqrt(Gravity / Mathf.Max(length, 1f));
            // Steps are capped at 0.1 seconds.
            float h = Mathf.Min(dt, 0.1f);
            turn += (w * w * (target - angle) - 2f * Damping * w * turn) * h;
            // The swing is clamped each step to the most a sail leans.
            angle = Vector3.ClampMagnitude(angle + turn * h, Most);
        }
    }
}
