/*
 * Models a rectangle turned only about the vertical, so every test drops y and projects offsets
 * onto Right and Forward. It can be built from a turned range of extents, from axis-aligned
 * bounds, or by growing another box. Distance, Contains and Overlaps answer the placement
 * questions on it.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>A flat box turned about the vertical, measured by its half extents along its own right and forward.</summary>
    public readonly struct KwDecorBox
    {
        public KwDecorBox(Vector3 centre, Vector3 right, float halfX, float halfZ)
        {
            Vector3 flat = new Vector3(right.x, 0f, right.z);
            // A right vector that is zero or nearly vertical falls back to world right, so Right
            // is always horizontal and unit length.
            Right = flat.sqrMagnitude > 1e-06f ? flat.normalized : Vector3.right;
            Centre = centre;
            HalfX = halfX;
            HalfZ = halfZ;
        }

        public Vector3 Centre { get; }

        public Vector3 Right { get; }

        public float HalfX { get; }

        public float HalfZ { get; }

        /// <summary>
        /// Right turned a quarter turn about the vertical, so right (1,0,0) gives forward (0,0,1).
        /// </summary>
        public Vector3 Forward => new Vector3(-Right.z, 0f, Right.x);

        public static KwDecorBox Of(Vector3 origin, Quaternion turn, float minX, float maxX, float minZ, float maxZ)
        {
            Vector3 right = turn * Vector3.right;
            Vector3 forward = turn * Vector3.forward;
            // With minX -1 and maxX 3, the centre moves 1 along right and HalfX is 2.
            Vector3 centre = origin + right * ((minX + maxX) / 2f) + forward * ((minZ + maxZ) / 2f);
            return new KwDecorBox(centre, right, (maxX - minX) / 2f, (maxZ - minZ) / 2f);
        }

        public static KwDecorBox Around(Bounds bounds, float grow)
        {
            return new KwDecorBox(bounds.center, Vector3.right, bounds.extents.x + grow, bounds.extents.z + grow);
        }

        public KwDecorBox Grown(float grow)
        {
            return new KwDecorBox(Centre, Right, HalfX + grow, HalfZ + grow);
        }

        public float Distance(Vector3 point)
        {
            Vector3 d = point - Centre;
            Vector3 forward = Forward;
            float outX = Mathf.Max(0f, Mathf.Abs(d.x * Right.x + d.z * Right.z) - HalfX);
            float outZ = Mathf.Max(0f, Mathf.Abs(d.x * forward.x + d.z * forward.z) - HalfZ);
            // Zero inside the box; a point 3 past one side and 4 past the other is 5 away.
            return Mathf.Sqrt(outX * outX + outZ * outZ);
        }

        public bool Contains(Vector3 point)
        {
            Vector3 d = point - Centre;
            return Mathf.Abs(d.x * Right.x + d.z * Right.z) <= HalfX
                && Mathf.Abs(d.x * Forward.x + d.z * Forward.z) <= HalfZ;
        }

        public bool Overlaps(KwDecorBox other, float margin = 0f)
        {
            KwDecorBox grown = Grown(margin);
            // A separating-axis test over the face axes of both boxes; the margin grows only this
            // box.
            return !grown.Apart(other, grown.Right)
                && !grown.Apart(other, grown.Forward)
                && !grown.Apart(other, other.Right)
                && !grown.Apart(other, other.Forward);
        }

        private bool Apart(KwDecorBox other, Vector3 axis)
        {
            Vector3 d = other.Centre - Centre;
            // The boxes are apart on this axis when the gap between their centres exceeds the sum
            // of their projected half-widths.
            return Mathf.Abs(d.x * axis.x + d.z * axis.z) > Reach(axis) + other.Reach(axis);
        }

        private float Reach(Vector3 axis)
        {
            Vector3 forward = Forward;
            // This box's half-width projected onto the axis, from both half extents.
            return HalfX * Mathf.Abs(Right.x * axis.x + Right.z * axis.z)
                + HalfZ * Mathf.Abs(forward.x * axis.x + forward.z * axis.z);
        }
    }
}
