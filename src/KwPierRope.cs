/*
 * Builds a rope mesh by sweeping a five-sided ring along a path of points and joining neighbouring
 * rings with triangles. Tube measures the path, sets a sideways direction at the first point, then
 * carries that direction from ring to ring so the rope does not twist, and writes each ring's
 * vertices into the shared mesh. Stitch then connects rings that follow one another, starting from
 * the mesh count taken before the first ring. Round supplies a tilted circle of points for a loop,
 * with the closing point left for Tube to add.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Rope: a tube of rings strung along a path, open or closed into a loop.
    /// </summary>
    public static class KwPierRope
    {
        /// <summary>
        /// The rope's radius; each ring has five sides.
        /// </summary>
        public const float Thick = 0.012f;
        private const int Sides = 5;

        public static void Tube(KwPierMesh mesh, List<Vector3> path, bool closed, KwPierUv uv)
        {
            // A closed rope repeats its first point at the end, so the last ring lies on the
            // first; this changes the caller's list.
            if (closed) path.Add(path[0]);
            float length = 0f;
            for (int i = 1; i < path.Count; i++) length += Vector3.Distance(path[i - 1], path[i]);
            Vector3 place = uv.Rope(length);

            Vector3 outward = Perpendicular(Tangent(path, 0, closed));
            int first = mesh.Count;
            float along = 0f;
            for (int ring = 0; ring < path.Count; ring++)
            {
                Vector3 forward = Tangent(path, ring, closed);
                // Removes the part of the previous outward direction that lies along the new
                // tangent, so each ring turns only as much as the path bends.
                outward = (outward - forward * Vector3.Dot(outward, forward)).normalized;
                along += ring > 0 ? Vector3.Distance(path[ring - 1], path[ring]) : 0f;
                Vector3 across = Vector3.Cross(forward, outward);
                Ring(mesh, path[ring], outward, across, along, uv, place);
            }
            Stitch(mesh, first, path.Count);
        }

        private static void Ring(KwPierMesh mesh, Vector3 at, Vector3 n, Vector3 b, float along, KwPierUv uv, Vector3 place)
        {
            // Six vertices for five sides: the last one repeats the first position at angle 2π so
            // the texture can wrap without a seam.
            for (int side = 0; side <= Sides; side++)
            {
                float angle = side * 2f * Mathf.PI / Sides;
                Vector3 normal = n * Mathf.Cos(angle) + b * Mathf.Sin(angle);
                mesh.Vertex(at + normal * Thick, normal, uv.Round(side / (float)Sides, along, place));
            }
        }

        private static void Stitch(KwPierMesh mesh, int first, int rings)
        {
            List<Vector3> raw = mesh.Raw().Item1;
            const int stride = Sides + 1;
            Vector3 axis = Vector3.zero;
            // The mean of the first ring's five distinct vertices is its centre, since they are
            // evenly spaced around it.
            for (int side = 0; side < Sides; side++) axis += raw[first + side] / Sides;
            Vector3 a = raw[first], b = raw[first + stride], c = raw[first + stride + 1];
            // Checks whether the first quad's face points away from the centre; if not, every
            // triangle's winding is swapped so all faces point outward.
            bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), a - axis) < 0f;

            for (int ring = 0; ring + 1 < rings; ring++)
                for (int side = 0; side < Sides; side++)
                {
                    int i = first + ring * stride + side, up = i + stride, right = up + 1, over = i + 1;
                    if (flip) (over, up) = (up, over);
                    mesh.Triangle(i, up, right);
                    mesh.Triangle(i, right, over);
                }
        }

        private static Vector3 Tangent(List<Vector3> path, int i, bool closed)
        {
            int last = path.Count - 1;
            // On a closed path the first point looks back along the last segment, which ends on
            // the start, so the seam's rings line up.
            Vector3 behind = i > 0 ? path[i] - path[i - 1] : closed ? path[last] - path[last - 1] : Vector3.zero;
            Vector3 ahead = i < last ? path[i + 1] - path[i] : closed ? path[1] - path[0] : Vector3.zero;
            Vector3 mid = behind.normalized + ahead.normalized;
            // When the two segments point opposite ways, their sum is near zero and one segment
            // alone is used.
            return mid.sqrMagnitude > 1e-8f ? mid.normalized : (ahead.sqrMagnitude > 0f ? ahead : behind).normalized;
        }

        private static Vector3 Perpendicular(Vector3 t)
        {
            // Crosses with the right axis when the tangent is close to vertical, where a cross
            // with up would be nearly zero.
            Vector3 p = Vector3.Cross(t, Mathf.Abs(t.y) < 0.9f ? Vector3.up : Vector3.right);
            return p.normalized;
        }

        public static List<Vector3> Round(Vector3 centre, float radius, float rise, int points = 9)
        {
            var path = new List<Vector3>(points + 1);
            for (int i = 0; i < points; i++)
            {
                float angle = i * 2f * Mathf.PI / points;
                // Rise tilts the circle: y and z share the sine, so a rise of zero gives a flat
                // ring.
                path.Add(centre + new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * rise, Mathf.Sin(angle) * radius));
            }
            return path;
        }
    }
}
