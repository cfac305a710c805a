using UnityEngine;

namespace Broadside
{
    /// <summary>The arithmetic of a man hauling a wheeled thing behind him: the
    /// axle's distance constraint, the steering of a man's walk against it, and a
    /// rotation built from its columns.</summary>
    public static class KwCartMath
    {
        /// <summary>How strongly a man's walk is turned for the angle he is off.</summary>
        private const float Steer = 2f;

        /// <summary>The most a walk is turned, in radians (60°).</summary>
        private const float Most = 1.0471976f;

        /// <summary>Below this heading along the cart, a walk is left alone; at the
        /// second it is turned in full.</summary>
        private const float Pushing = 0.2f;
        private const float Pushes = 0.5f;

        /// <summary>Moves the axle so it keeps the reach from the hitch, on the flat,
        /// and turns the cart to face away from it.</summary>
        public static void Follow(ref KwCart cart, UnityEngine.Vector3 hitch, float reach)
        {
            UnityEngine.Vector3 from = new UnityEngine.Vector3(cart.Axle.x, 0f, cart.Axle.z);
            UnityEngine.Vector3 pull = new UnityEngine.Vector3(hitch.x, 0f, hitch.z) - from;
            // With the hitch over the axle there is no direction to pull, so the cart stays where
            // it is.
            if (pull.sqrMagnitude < 1e-8f) { return; }

            UnityEngine.Vector3 bearing = pull.normalized - cart.Ahead;
            // The blend of pull and current heading steers the cart gradually; when they cancel
            // out, the pull alone is used.
            UnityEngine.Vector3 ahead = bearing.sqrMagnitude > 1e-4f ? bearing.normalized : pull.normalized;

            float along = UnityEngine.Vector3.Dot(pull, ahead);
            // Solving |from + ahead·s − hitch| = reach for s; a negative discriminant means the
            // line misses the circle.
            float gap = along * along - pull.sqrMagnitude + reach * reach;
            UnityEngine.Vector3 axle = gap < 0f
                ? from + pull - pull.normalized * reach
                : from + ahead * (along - UnityEngine.Mathf.Sqrt(gap));

            UnityEngine.Vector3 toward = new UnityEngine.Vector3(hitch.x - axle.x, 0f, hitch.z - axle.z);
            cart.Axle = new UnityEngine.Vector3(axle.x, 0f, axle.z);
            // The cart faces away from the hitch; a zero span keeps the old heading.
            cart.Ahead = toward.sqrMagnitude > 1e-8f ? -toward.normalized : cart.Ahead;
        }

        /// <summary>The man's own velocity turned back towards the cart's heading
        /// whenever he is walking into it: the turn is the angle he is off, scaled,
        /// capped, and faded in smoothly as he heads further along it.</summary>
        public static UnityEngine.Vector3 Pushed(UnityEngine.Vector3 walk, UnityEngine.Vector3 ahead)
        {
            UnityEngine.Vector3 flat = new UnityEngine.Vector3(walk.x, 0f, walk.z);
            float speed = flat.magnitude;
            if (speed < 0.001f) { return walk; }

            UnityEngine.Vector3 heading = flat / speed;
            float toward = UnityEngine.Vector3.Dot(heading, ahead);
            // Walks heading sideways or away from the cart are left untouched, such as the plain
            // act of pulling.
            if (toward <= Pushing) { return walk; }

            float wrong = UnityEngine.Mathf.Atan2(UnityEngine.Vector3.Dot(heading, Side(ahead)), toward);
            // The scaled angle is clamped to ±60° and faded in over a heading dot of 0.2 to 0.5.
            float turn = UnityEngine.Mathf.Clamp(Steer * -wrong, -Most, Most)
                       * UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.InverseLerp(Pushing, Pushes, toward));

            UnityEngine.Vector3 turned = heading * UnityEngine.Mathf.Cos(turn) + Side(heading) * UnityEngine.Mathf.Sin(turn);
            // Speed and the vertical component are kept, so only the walk's direction changes.
            return new UnityEngine.Vector3(turned.x * speed, walk.y, turned.z * speed);
        }

        /// <summary>The flat perpendicular of a heading.</summary>
        public static UnityEngine.Vector3 Side(UnityEngine.Vector3 ahead)
        {
            return new UnityEngine.Vector3(-ahead.z, 0f, ahead.x);
        }

        /// <summary>The columns of a rotation matrix as a quaternion.</summary>
        public static UnityEngine.Quaternion Rotation(
            UnityEngine.Vector3 r, UnityEngine.Vector3 u, UnityEngine.Vector3 f)
        {
            // Shoemake's conversion, branching on the largest component so the
            // divisions below never see a near-zero one.
            float trace = r.x + u.y + f.z;
            // Any branch works when the trace is positive; s stays at least 2, so these divisions
            // are well-conditioned.
            if (trace > 0f)
            {
                float s = UnityEngine.Mathf.Sqrt(trace + 1f) * 2f;
                return new UnityEngine.Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = UnityEngine.Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new UnityEngine.Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = UnityEngine.Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new UnityEngine.Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else
            {
                float s = UnityEngine.Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
                return new UnityEngine.Quaternion((f.x + r.z) / s, (f.y + u.z) / s, s / 4f, (r.y - u.x) / s);
            }
        }
    }
}
