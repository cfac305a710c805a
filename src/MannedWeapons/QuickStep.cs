using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// Carries the operator's root to a stand point over a fraction of a second.
    /// <para>The trip is eased, runs in the weapon's own frame so a moving carrier takes the operator along, and
    /// follows an arc around the centre rather than a straight line.</para>
    /// </summary>
    internal sealed class QuickStep
    {
        /// <summary>Long enough to read as the body stepping over, short enough not to keep the operator waiting.</summary>
        public static float Duration(float distance) => Mathf.Clamp(0.12f + distance * 0.06f, 0.15f, 0.45f);

        Transform space;
        Vector3 from;
        Vector3 centre;
        Vector3 lift;
        float took;
        float time;

        public bool Moving => space != null;

        public void Begin(Player player, Vector3 spot, Vector3 centre, Transform weapon)
        {
            space = weapon;
            from = weapon.InverseTransformPoint(player.transform.position);
            this.centre = weapon.InverseTransformPoint(centre);
            // The floor's offset from the spot is taken once and added to the live spot each
            // frame, so the ground height stays fixed while the spot moves.
            lift = weapon.InverseTransformPoint(OperatorReach.Floor(spot, weapon, player)) -
                   weapon.InverseTransformPoint(spot);
            // Longer steps take longer: 2 away gives 0.24 s, 0 is raised to 0.15 s, and 6 away is
            // capped at 0.45 s. The 0.15 floor keeps the division in Step away from zero.
            time = Duration(Vector3.Distance(player.transform.position, spot));
            took = 0f;
        }

        /// <summary>Place the operator this frame; false once there is nothing to carry.</summary>
        public bool Step(Player player, Vector3 spot, float dt)
        {
            if (space == null) return false;

            took += dt;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(took / time));
            // The spot is read again on every frame, so a moving stand point is followed.
            Vector3 aim = space.InverseTransformPoint(spot) + lift;
            Place(player, space.TransformPoint(Along(from, aim, centre, t)));
            // The final frame still returns true after clearing the carry; the next call returns
            // false.
            if (took / time >= 1f) space = null;
            return true;
        }

        public void Stop() => space = null;

        /// <summary>
        /// The point between <paramref name="a"/> and <paramref name="b"/> around <paramref name="centre"/>, bearing and
        /// range eased together and height lerped; a straight lerp when either end is at the centre.
        /// </summary>
        public static Vector3 Along(Vector3 a, Vector3 b, Vector3 centre, float t)
        {
            Vector2 earlier = new Vector2(a.x - centre.x, a.z - centre.z);
            Vector2 later = new Vector2(b.x - centre.x, b.z - centre.z);
            // Close to the centre the bearing is undefined, so the arc gives way to a straight
            // line.
            if (earlier.magnitude < 0.05f || later.magnitude < 0.05f)
                return Vector3.Lerp(a, b, t);

            float first = Mathf.Atan2(earlier.x, earlier.y) * Mathf.Rad2Deg;
            // DeltaAngle takes the shorter way around, so the arc never sweeps more than 180
            // degrees.
            float turn = (first + Mathf.DeltaAngle(first, Mathf.Atan2(later.x, later.y) * Mathf.Rad2Deg) * t) * Mathf.Deg2Rad;
            float range = Mathf.Lerp(earlier.magnitude, later.magnitude, t);
            return new Vector3(centre.x + Mathf.Sin(turn) * range, Mathf.Lerp(a.y, b.y, t), centre.z + Mathf.Cos(turn) * range);
        }

        static void Place(Player player, Vector3 at)
        {
            player.transform.position = at;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                // Zeroing the velocity keeps physics from adding its own motion on top of the
                // placement.
                body.linearVelocity = Vector3.zero;
            }
        }
    }
}
