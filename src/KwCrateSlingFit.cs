using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The crate's outline as the sling follows it: for each of the four sides, the points of the mesh that reach past
    /// the box, reduced to a hull. Extents are in the crate's local frame around its middle, and measured once per
    /// prefab.
    /// </summary>
    public sealed class KwCrateSlingFit
    {
        /// <summary>How close to the middle plane a triangle has to pass to count as part of the band's cross-section.</summary>
        private const float Strip = 0.06f;

        /// <summary>How far past its face a point is still taken.</summary>
        private const float MostOut = 0.12f;

        /// <summary>
        /// Results are cached by prefab name, so the first crate measured decides the outline for
        /// every later crate of that name.
        /// </summary>
        public static KwCrateSlingFit Of(KwCrate crate)
        {
            string name = Utils.GetPrefabName(crate.gameObject);

            if (made.TryGetValue(name, out KwCrateSlingFit fit))
            {
                return fit;
            }

            // The prefab's mesh is preferred, falling back to this crate's own transform when no
            // scene or prefab is found.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return made[name] = new KwCrateSlingFit(prefab != null ? prefab.transform : crate.transform,
                crate.BoxCentre, crate.Half);
        }

        /// <summary>
        /// Sides are +x, −x, +z, −z. Each point is (height, outward distance from the middle).
        /// </summary>
        public readonly List<Vector2>[] Sides = { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };

        private KwCrateSlingFit(Transform root, Vector3 centre, Vector3 half)
        {
            // Seeding the box edge's bottom and top means a side with nothing sticking out stays
            // the flat face, and Taut always has both ends.
            for (int i = 0; i < Sides.Length; i++)
            {
                float out_ = i < 2 ? half.x : half.z;
                Sides[i].Add(new Vector2(-half.y, out_));
                Sides[i].Add(new Vector2(half.y, out_));
            }

            foreach (MeshFilter part in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = part.sharedMesh;

                // Unreadable meshes add nothing.
                if (mesh != null && mesh.isReadable)
                {
                    Gather(mesh, root.worldToLocalMatrix * part.transform.localToWorldMatrix, centre, half);
                }
            }

            foreach (List<Vector2> points in Sides)
            {
                Taut(points);
            }
        }

        /// <summary>
        /// Every triangle that crosses the middle plane across a band contributes its vertices to the side they stand
        /// out of.
        /// </summary>
        private void Gather(Mesh mesh, Matrix4x4 toCrate, Vector3 centre, Vector3 half)
        {
            Vector3[] vertices = mesh.vertices;

            for (int i = 0; i < vertices.Length; i++)
            {
                // Vertices become relative to the box centre, so Strip and half compare directly.
                vertices[i] = toCrate.MultiplyPoint3x4(vertices[i]) - centre;
            }

            int[] triangles = mesh.triangles;

            // The t + 2 guard skips a trailing incomplete triangle.
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                Vector3 a = vertices[triangles[t]], b = vertices[triangles[t + 1]], c = vertices[triangles[t + 2]];

                // When across is 0, triangles near the z middle plane feed the x sides. When it is
                // 2, triangles near the x middle plane feed the z sides.
                for (int across = 0; across <= 2; across += 2)
                {
                    if (InStrip(2 - across, a, b, c))
                    {
                        Point(across, a, half);
                        Point(across, b, half);
                        Point(across, c, half);
                    }
                }
            }
        }

        /// <summary>Whether a triangle reaches within the strip around the middle plane on the given axis.</summary>
        private static bool InStrip(int across, Vector3 a, Vector3 b, Vector3 c)
        {
            // This is an interval overlap test, so a triangle straddling the strip counts even
            // with no vertex inside it.
            return Mathf.Min(a[across], Mathf.Min(b[across], c[across])) <= Strip
                && Mathf.Max(a[across], Mathf.Max(b[across], c[across])) >= -Strip;
        }

        /// <summary>Files a vertex past the box under its side, clamped in height to the box and in reach to MostOut.</summary>
        private void Point(int axis, Vector3 p, Vector3 half)
        {
            int side = axis == 0 ? 0 : 2;
            float out_ = half[axis];
            float up = Mathf.Clamp(p.y, -half.y, half.y);

            if (p[axis] > out_)
            {
                // Reach is capped at the face plus MostOut. For example, half.x 0.5 and a vertex
                // at 0.8 store 0.62.
                Sides[side].Add(new Vector2(up, Mathf.Min(p[axis], out_ + MostOut)));
                return;
            }

            // Vertices inside the box on this axis are ignored.
            if (-p[axis] > out_)
            {
                Sides[side + 1].Add(new Vector2(up, Mathf.Min(-p[axis], out_ + MostOut)));
            }
        }

        /// <summary>Reduces each side to the hull a band can follow, so an edge runs straight between the points it passes.</summary>
        private static void Taut(List<Vector2> points)
        {
            points.Sort((p, q) => p.x != q.x ? p.x.CompareTo(q.x) : p.y.CompareTo(q.y));

            int kept = 0;

            for (int i = 0; i < points.Count; i++)
            {
                // Dropping collinear and left turns keeps only the outermost chain, so the band
                // spans straight over dents.
                while (kept >= 2 && Cross(points[kept - 2], points[kept - 1], points[i]) >= 0f)
                {
                    kept--;
                }

                points[kept++] = points[i];
            }

            // This trims the slots left over from the in-place compaction.
            points.RemoveRange(kept, points.Count - kept);
        }

        private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        {
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        private static readonly Dictionary<string, KwCrateSlingFit> made = new Dictionary<string, KwCrateSlingFit>();
    }
}
