using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Questions about the keel *under* a tiller post: how far it may drop below its own base, and what
    // its base is.
    public static class KwRudderDrop
    {
        // Room kept between the keel's base and a point before it counts as dropped.
        public const float Clearance = 0.15f;

        // How near a neighbouring keel has to be to count as its own keel in line, and how far off
        // that line it may stand.
        public const float Reach = 30f;
        public const float Aside = 0.5f;

        // The name of a keel's foot snap point.
        public const string Foot = "Keel foot";

        // How far a point stands below the height a keel's base is held at, past the clearance;
        // never negative.
        public static float Of(float point, float bottom)
        {
            // Example: a point at 1.0 over a base held at 0.5 drops 1.0 - 0.65 = 0.35; anything at
            // or under 0.65 gives 0.
            return Mathf.Max(0f, point - (bottom + Clearance));
        }

        // Whether <paramref name="other"/> stands in a keel's line: the same heading, within reach,
        // and not far off that line to either side.
        public static bool InLine(Vector3 at, Vector3 along, Vector3 other, Vector3 otherAlong)
        {
            var a = Level(along);
            var b = Level(otherAlong);

            var gap = other - at;
            gap.y = 0f;
            // Headings are compared by the absolute dot product, so a keel facing the opposite way
            // still counts as in line; 0.995 allows roughly six degrees between them.
            if (gap.magnitude > Reach || Mathf.Abs(Vector3.Dot(a, b)) < 0.995f)
            {
                return false;
            }

            // The part of the gap square to this keel's heading, its sideways offset from the
            // line.
            var aside = gap - a * Vector3.Dot(gap, a);
            return aside.magnitude < Aside;
        }

        // The height a keel's base is held at under a point: the lowest foot of the keel itself or
        // of any keel in line with it.
        public static float Bottom(Piece keel, Vector3 point)
        {
            // Starting from the point's own height means the result is never above the point, even
            // when no foot is found.
            var bottom = Lowest(keel, point.y);
            Near.Clear();
            // Near is a shared static buffer, so this is not reentrant; it is cleared before each
            // fill.
            Piece.GetAllPiecesInRadius(point, Reach, Near);
            foreach (var piece in Near)
            {
                if (piece != keel && KwKeel.IsKeel(piece) && InLine(keel.transform.position,
                    keel.transform.forward, piece.transform.position, piece.transform.forward))
                {
                    bottom = Lowest(piece, bottom);
                }
            }
            return bottom;
        }

        // The lowest foot of the keel's own snap points.
        private static float Lowest(Piece keel, float bottom)
        {
            foreach (Transform point in keel.transform)
            {
                if (point.name == Foot && point.CompareTag("snappoint"))
                {
                    bottom = Mathf.Min(bottom, point.position.y);
                }
            }
            return bottom;
        }

        private static Vector3 Level(Vector3 along)
        {
            along.y = 0f;
            // A heading that is close to vertical has no level direction, so it falls back to
            // world forward rather than normalising a zero vector.
            return along.sqrMagnitude > 1e-6f ? along.normalized : Vector3.forward;
        }

        private static readonly List<Piece> Near = new List<Piece>();
    }
}
