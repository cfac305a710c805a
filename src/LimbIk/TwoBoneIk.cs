/*
 * Bends a two-bone limb so its end reaches toward a target by rotating the existing transforms in
 * place. Solve first changes the middle joint's angle to match the distance the target needs. It
 * then swings the upper bone to aim the end at the target, and TurnElbow finally rolls the bend
 * plane toward the hint point.
 */
using UnityEngine;
namespace LimbIk
{
    internal static class TwoBoneIk
    {
        private const float Epsilon = 1e-6f;

        public static void Solve(
            Transform upper,
            Transform lower,
            Transform end,
            Vector3 target,
            Vector3 hint)
        {
            Vector3 a = upper.position;
            Vector3 b = lower.position;
            Vector3 c = end.position;

            float upperLength = (b - a).magnitude;
            float lowerLength = (c - b).magnitude;
            // Clamped just inside the lengths a triangle allows, e.g. bones of 1 and 1 with a
            // target 3 away give a reach of 1.999, so the limb stretches toward it without locking
            // straight.
            float reach = Mathf.Clamp(
                (target - a).magnitude,
                Mathf.Abs(upperLength - lowerLength) + 0.001f,
                upperLength + lowerLength - 0.001f);

            // Half the gap between the joint's current interior angle and the one the clamped
            // reach needs; doubled below, it becomes the full change applied at the joint.
            float bend = 0.5f * (
                Angle((c - a).magnitude, upperLength, lowerLength)
                - Angle(reach, upperLength, lowerLength));
            Vector3 bendAxis = Vector3.Cross(b - a, c - b);
            // A straight limb gives no bend plane from its own bones, so the hint chooses the
            // rotation axis.
            if (bendAxis.sqrMagnitude < Epsilon)
                bendAxis = Vector3.Cross(hint - a, c - b);
            lower.rotation = Quaternion.AngleAxis(2f * bend * Mathf.Rad2Deg, bendAxis.normalized)
                             * lower.rotation;

            upper.rotation = Quaternion.FromToRotation(end.position - a, target - a)
                             * upper.rotation;
            TurnElbow(upper, lower, end, hint);
        }

        // Sweeps the bend plane around the hand, so the elbow points toward the hint
        // while the hand stays.
        private static void TurnElbow(
            Transform upper,
            Transform lower,
            Transform end,
            Vector3 hint)
        {
            Vector3 pivot = upper.position;
            Vector3 handDir = (end.position - pivot).normalized;
            Vector3 elbow = Vector3.ProjectOnPlane(lower.position - pivot, handDir);
            Vector3 toHint = Vector3.ProjectOnPlane(hint - pivot, handDir);
            // When the elbow or the hint lies on the shoulder-to-hand line, there is no direction
            // to turn toward, so nothing moves.
            if (elbow.sqrMagnitude <= Epsilon || toHint.sqrMagnitude <= Epsilon)
                return;
            upper.rotation = Quaternion.FromToRotation(elbow, toHint) * upper.rotation;
        }

        /// <summary>
        /// Law of cosines for the angle opposite side a, e.g. sides 1 and 1 with a of 1.4142 give
        /// about 90 degrees; the clamp keeps rounding from pushing Acos out of range.
        /// </summary>
        private static float Angle(float a, float b, float c) =>
            Mathf.Acos(Mathf.Clamp((b * b + c * c - a * a) / (2f * b * c), -1f, 1f));
    }
}
