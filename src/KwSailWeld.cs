using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // A sail mesh's corners welded where they stand at the same place, so the
    // cloth dressing moves each place once and its normals are shared across
    // the seams.
    public sealed class KwSailWeld
    {
        private readonly int[] of;
        private readonly int[] triangles;
        private readonly Vector3[] normals;

        public KwSailWeld(Vector3[] vertices, int[] meshTriangles)
        {
            var at = new Dictionary<Vector3Int, int>();
            var first = new List<int>();
            of = new int[vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                // Corners are matched on a millimetre grid, so two within about half a millimetre
                // weld together.
                var key = Vector3Int.RoundToInt(vertices[i] * 1000f);
                // Groups are numbered in the order their first corner appears, and that corner
                // stands for the group.
                if (!at.TryGetValue(key, out var group)) { at[key] = group = first.Count; first.Add(i); }
                of[i] = group;
            }

            Firsts = first.ToArray();
            triangles = new int[meshTriangles.Length];
            // The triangles are rewritten onto groups, so normals add across seams.
            for (var i = 0; i < triangles.Length; i++) { triangles[i] = of[meshTriangles[i]]; }
            normals = new Vector3[Firsts.Length];
        }

        // The corners worth moving: one of each welded group.
        public int[] Firsts { get; }

        public Vector3[] Pick(Vector3[] vertices)
        {
            var picked = new Vector3[Firsts.Length];
            for (var i = 0; i < picked.Length; i++) { picked[i] = vertices[Firsts[i]]; }

            return picked;
        }

        // The sail's normals from moved points, one for each welded group. One
        // with no area around it is given the fallback instead of a wild one.
        public Vector3[] Normals(Vector3[] points, Vector3 fallback)
        {
            // The same buffer is cleared and returned on every call, so a caller keeping the
            // result sees it overwritten next time.
            System.Array.Clear(normals, 0, normals.Length);
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var a = triangles[i];
                var b = triangles[i + 1];
                var c = triangles[i + 2];
                // The cross product is left unnormalised, so larger triangles weigh more in the
                // shared normal.
                var normal = Vector3.Cross(points[b] - points[a], points[c] - points[a]);
                normals[a] += normal;
                normals[b] += normal;
                normals[c] += normal;
            }

            for (var i = 0; i < normals.Length; i++)
            {
                normals[i] = normals[i].sqrMagnitude > 1e-12f ? normals[i].normalized : fallback;
            }

            return normals;
        }

        // One value per group back out over every corner of the mesh it stands at.
        public void Spread(Vector3[] points, Vector3[] into)
        {
            // into must hold at least as many entries as the mesh has corners.
            for (var i = 0; i < of.Length; i++) { into[i] = points[of[i]]; }
        }
    }
}
