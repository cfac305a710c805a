/*
 * Builds Unity quaternions directly: Look from a forward and up pair, and About from an angle and
 * an axis.
 */
using UnityEngine;

namespace Broadside
{
    public static class KwTurns
    {
        public static Quaternion Look(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(up, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            // r, u and f are the columns of the rotation matrix, so f becomes the turned z axis
            // and u is the up nearest the one given. The branches convert the matrix by its trace
            // or by its largest diagonal entry, which keeps the divisor away from zero. Forward
            // (0,0,1) with up (0,1,0) gives sum 3, half 4 and the identity.
            float sum = r.x + u.y + f.z;
            if (sum > 0f)
            {
                float half = Mathf.Sqrt(sum + 1f) * 2f;
                return new Quaternion((u.z - f.y) / half, (f.x - r.z) / half, (r.y - u.x) / half, 0.25f * half);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float half = Mathf.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * half, (u.x + r.y) / half, (f.x + r.z) / half, (u.z - f.y) / half);
            }
            if (u.y > f.z)
            {
                float half = Mathf.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / half, 0.25f * half, (f.y + u.z) / half, (f.x - r.z) / half);
            }
            float rest = Mathf.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / rest, (f.y + u.z) / rest, 0.25f * rest, (r.y - u.x) / rest);
        }

        /// <summary>Turn by the given degrees about an axis, built straight from the half angle.</summary>
        public static Quaternion About(float degrees, Vector3 axis)
        {
            // The axis is scaled by the sine of the half angle, so 180 degrees about y gives (0,
            // 1, 0, 0).
            var rotation = axis.normalized * Mathf.Sin(degrees * Mathf.Deg2Rad / 2f);
            return new Quaternion(rotation.x, rotation.y, rotation.z, Mathf.Cos(degrees * Mathf.Deg2Rad / 2f));
        }
    }
}
