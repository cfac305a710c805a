using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The boxes a dock's mesh is built of, each from its eight corners,
    /// bottom 0..3 and top 4..7.
    /// </summary>
    public static class KwPierBlock
    {
        /// <summary>
        /// Add a box's six faces to the mesh. With a cup the top face sags
        /// along its middle.
        /// </summary>
        public static void Make(KwPierMesh mesh, Vector3[] c, KwPierUv uv, Vector3 place, float cup = 0f)
        {
            // The box's centre is the average of its corners. Each face's normal is turned to
            // point away from it.
            var centre = Vector3.zero;
            foreach (var corner in c) centre += corner / 8f;
            // Both directions come from the top face: c4 to c7 along the grain, c4 to c5 across
            // it.
            var along = (c[7] - c[4]).normalized;
            var across = (c[5] - c[4]).normalized;
            for (var i = 0; i < Faces.Length; i++)
            {
                var f = Faces[i];
                var q = new[] { c[f[0]], c[f[1]], c[f[2]], c[f[3]] };
                // Only the top face cups, and a cup under 0.0005 counts as flat. Faces 0 to 3 take
                // grain UVs; 4 and 5 are the ends.
                if (i == 0 && cup > 0.0005f) Cupped(mesh, q, centre, uv, place, cup);
                else Face(mesh, q, centre, i < 4 ? Along(q, c[4], along, across, i, uv, place) : Ends(q, uv));
            }
        }

        /// <summary>The six faces as corner indices: top, bottom, the two
        /// sides along the grain, then the two ends.</summary>
        private static readonly int[][] Faces =
        {
            new[] { 4, 5, 6, 7 }, new[] { 0, 3, 2, 1 }, new[] { 0, 4, 7, 3 },
            new[] { 1, 2, 6, 5 }, new[] { 0, 1, 5, 4 }, new[] { 3, 7, 6, 2 },
        };

        /// <summary>The top face split in two along its middle, which drops
        /// by the cup.</summary>
        private static void Cupped(KwPierMesh mesh, Vector3[] q, Vector3 centre, KwPierUv uv, Vector3 place, float cup)
        {
            var across = (q[3] - q[0]).normalized;
            var along = (q[1] - q[0]).normalized;
            // q0 to q1 is c4 to c5, which runs across the plank. The ridge therefore runs along
            // the grain at the middle of the width, lowered by the cup.
            var ridge = (q[0] + q[1]) * 0.5f + Vector3.down * cup;
            var ridge2 = (q[3] + q[2]) * 0.5f + Vector3.down * cup;
            var near = new[] { q[0], ridge, ridge2, q[3] };
            var far = new[] { ridge, q[1], q[2], ridge2 };
            // Both halves measure from q0, so their UVs carry on across the ridge.
            Face(mesh, near, centre, Along(near, q[0], across, along, 0, uv, place));
            Face(mesh, far, centre, Along(far, q[0], across, along, 0, uv, place));
        }

        /// <summary>Corner UVs for the top, the bottom or a side: u along the
        /// grain from the origin, v across the face for the top and bottom and
        /// down from the origin for the sides; neither below zero.</summary>
        private static Vector2[] Along(Vector3[] q, Vector3 origin, Vector3 grain, Vector3 across, int face, KwPierUv uv, Vector3 place)
        {
            var t = new Vector2[4];
            for (var k = 0; k < 4; k++)
            {
                var d = q[k] - origin;
                // Distances are clamped at zero. For a side face, v grows downward from the top
                // corner c4.
                var u = Mathf.Max(0f, Vector3.Dot(d, grain));
                var v = face < 2 ? Mathf.Abs(Vector3.Dot(d, across)) : Mathf.Max(0f, -d.y);
                t[k] = uv.Side(u, v, place);
            }
            return t;
        }

        /// <summary>Corner UVs for an end face: distance across from the end's
        /// middle, and height above it.</summary>
        private static Vector2[] Ends(Vector3[] q, KwPierUv uv)
        {
            var middle = (q[0] + q[1] + q[2] + q[3]) * 0.25f;
            var grain = (q[1] - q[0]).normalized;
            var t = new Vector2[4];
            for (var k = 0; k < 4; k++) t[k] = uv.End(Vector3.Dot(q[k] - middle, grain), q[k].y - middle.y);
            return t;
        }

        private static void Face(KwPierMesh mesh, Vector3[] q, Vector3 centre, Vector2[] t)
        {
            var n = Vector3.Cross(q[1] - q[0], q[3] - q[0]);
            // When the first two edges are parallel or zero-length, the other corner's edges give
            // the normal.
            if (n.sqrMagnitude < 1e-12f) n = Vector3.Cross(q[2] - q[1], q[3] - q[1]);
            n = n.normalized;
            var middle = (q[0] + q[1] + q[2] + q[3]) * 0.25f;
            mesh.Face(q, t, Vector3.Dot(n, middle - centre) < 0f ? -n : n);
        }
    }
}
