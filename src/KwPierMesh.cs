using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Flat-shaded faces, collected and turned into one mesh. Tangents are worked out from
    /// the texture coordinates, and every vertex is coloured white.
    /// </summary>
    public sealed class KwPierMesh
    {
        private const int Sides = 10;

        /// <summary>
        /// Added to each vertex as it is stored, so changing it only moves vertices added
        /// afterwards.
        /// </summary>
        public Vector3 Offset { get; set; }
        public int Count { get { return points.Count; } }

        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<int> triangles = new List<int>();

        /// <summary>
        /// An axis-aligned box, every side with four vertices of its own.
        /// </summary>
        public void Box(Vector3 min, Vector3 max, int grain, KwPierUv uv, Vector3 shift)
        {
            // Six faces of four vertices each, 24 in all. No vertex is shared, so every face keeps
            // its own flat normal.
            for (int axis = 0; axis < 3; axis++)
            {
                Side(min, max, axis, 1, grain, uv, shift);
                Side(min, max, axis, -1, grain, uv, shift);
            }
        }

        /// <summary>
        /// The four corners of one face of a box, on the side of its axis given by the sign.
        /// </summary>
        private void Side(Vector3 min, Vector3 max, int axis, int sign, int grain, KwPierUv uv, Vector3 shift)
        {
            // The two other axes in cyclic order: axis 0 gives 1 and 2, axis 1 gives 2 and 0, axis
            // 2 gives 0 and 1.
            int first = (axis + 1) % 3;
            int second = (axis + 2) % 3;
            // Corners run round the face in order, (min,min), (max,min), (max,max), (min,max), so
            // the two triangles cover it without crossing.
            float[] side = { min[first], max[first], max[first], min[first] };
            float[] other = { min[second], min[second], max[second], max[second] };

            var corners = new Vector3[4];
            var weave = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                var p = new Vector3 { [axis] = sign > 0 ? max[axis] : min[axis], [first] = side[i], [second] = other[i] };
                corners[i] = p;
                weave[i] = FaceUv(p, min, max, axis, grain, uv, shift);
            }

            var normal = new Vector3 { [axis] = sign };
            Face(corners, weave, normal);
        }

        private static Vector2 FaceUv(Vector3 p, Vector3 min, Vector3 max, int axis, int grain, KwPierUv uv, Vector3 shift)
        {
            if (axis != grain)
            {
                // The remaining axis. Axis 0 with grain 2 gives 1, which needs grain to be 0, 1 or
                // 2. Faces running along the grain measure from min. The two faces across it use
                // End, centred on the box.
                int other = 3 - axis - grain;
                return uv.Side(p[grain] - min[grain], p[other] - min[other], shift);
            }
            int first = (axis + 1) % 3;
            int second = (axis + 2) % 3;
            Vector3 middle = (min + max) * 0.5f;
            return uv.End(p[first] - middle[first], p[second] - middle[second]);
        }

        /// <summary>
        /// One four-cornered face turned to the normal given, whatever order its corners came in.
        /// </summary>
        public void Face(Vector3[] c, Vector2[] t, Vector3 n)
        {
            // When the corners wind against n, they are taken as 0, 3, 2, 1 instead. Only the
            // direction is fixed; the corners must still go round the quad in order.
            bool flip = Vector3.Dot(Vector3.Cross(c[1] - c[0], c[2] - c[0]), n) < 0f;
            int first = points.Count;
            for (int i = 0; i < 4; i++)
            {
                int k = flip ? (4 - i) % 4 : i;
                Add(c[k], n, t[k]);
            }
            triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        /// <summary>A round pole of one radius, ten sides, with optional flat ends.</summary>
        public void Log(Vector3 a, Vector3 b, float radius, KwPierUv uv, bool capA, bool capB)
        {
            Round(a, b, radius, radius, uv.Timber, uv, capA, capB);
        }

        /// <summary>
        /// A round bar from <paramref name="a"/> to <paramref name="b"/>, its radius going from
        /// <paramref name="ra"/> to <paramref name="rb"/>, its length divided into runs of the
        /// texture's, each run's texture place given by <paramref name="pick"/> for its length.
        /// </summary>
        public void Round(Vector3 a, Vector3 b, float ra, float rb,
            System.Func<float, Vector3> pick, KwPierUv uv, bool capA, bool capB)
        {
            Vector3 axis = (b - a).normalized;
            // Up is the reference unless the axis is within about 25° of vertical. There the cross
            // product would shrink toward zero, so right is used instead.
            Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 above = Vector3.Cross(axis, side);
            float length = Vector3.Distance(a, b);

            // Runs of uv.Run with a shorter last one. Length 5 with Run 2 gives 0–2, 2–4, 4–5. The
            // 0.001 tolerance keeps float leftovers from adding a sliver run. Radius is
            // interpolated by distance along.
            for (float start = 0f; start < length - 0.001f; start += uv.Run)
            {
                float stop = Mathf.Min(length, start + uv.Run);
                // Packed as: x from, y to, z radius at from, w radius at to.
                Bark(a, axis, side, above, new Vector4(start, stop,
                    Mathf.Lerp(ra, rb, start / length), Mathf.Lerp(ra, rb, stop / length)),
                    pick.Invoke(stop - start), uv);
            }
            if (capA) Cap(a, -axis, side, above, ra, uv);
            if (capB) Cap(b, axis, side, above, rb, uv);
        }

        /// <summary>
        /// The bark round a <paramref name="span"/> of <paramref name="axis"/> out from its foot
        /// <paramref name="a"/>: from and to along the axis, then the radius at either end, all of
        /// it read at the texture place <paramref name="place"/>.
        /// </summary>
        private void Bark(Vector3 a, Vector3 axis, Vector3 x, Vector3 y, Vector4 span, Vector3 place, KwPierUv uv)
        {
            float length = span.y - span.x;
            for (int slice = 0; slice < Sides; slice++)
            {
                Vector3 out1 = Ring(x, y, slice);
                Vector3 out2 = Ring(x, y, slice + 1);
                int first = points.Count;
                // u goes once round the pole from 0 to 1. v runs from 0 to the run's length.
                float u1 = slice / (float)Sides;
                float u2 = (slice + 1) / (float)Sides;

                Add(a + axis * span.x + out1 * span.z, out1, uv.Round(u1, 0f, place));
                Add(a + axis * span.y + out1 * span.w, out1, uv.Round(u1, length, place));
                Add(a + axis * span.y + out2 * span.w, out2, uv.Round(u2, length, place));
                Add(a + axis * span.x + out2 * span.z, out2, uv.Round(u2, 0f, place));

                // Winding is checked against the outward direction between the slice's two edges,
                // so triangles face out either way the ring turns.
                bool flip = Vector3.Dot(Vector3.Cross(points[first + 1] - points[first], points[first + 2] - points[first]), out1 + out2) < 0f;
                triangles.AddRange(flip
                    ? new[] { first, first + 2, first + 1, first, first + 3, first + 2 }
                    : new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }
        }

        private void Cap(Vector3 at, Vector3 facing, Vector3 x, Vector3 y, float radius, KwPierUv uv)
        {
            int center = points.Count;
            Add(at, facing, uv.End(0f, 0f));
            for (int slice = 0; slice < Sides; slice++)
            {
                Vector3 d = Ring(x, y, slice) * radius;
                Add(at + d, facing, uv.End(Vector3.Dot(d, x), Vector3.Dot(d, y)));
            }
            // The fan is wound to face along facing, whichever way the ring turns. The modulo
            // below closes the last triangle back onto the first rim vertex.
            bool flip = Vector3.Dot(Vector3.Cross(Ring(x, y, 0), Ring(x, y, 1)), facing) < 0f;
            for (int slice = 0; slice < Sides; slice++)
            {
                int first = center + 1 + slice;
                int second = center + 1 + (slice + 1) % Sides;
                triangles.AddRange(flip ? new[] { center, second, first } : new[] { center, first, second });
            }
        }

        private static Vector3 Ring(Vector3 x, Vector3 y, int i)
        {
            float angle = i * 2f * Mathf.PI / Sides;
            return x * Mathf.Cos(angle) + y * Mathf.Sin(angle);
        }

        /// <summary>One loose vertex, for <see cref="Triangle"/>; the caller counts them.</summary>
        public int Vertex(Vector3 point, Vector3 normal, Vector2 uv)
        {
            Add(point, normal, uv);
            return points.Count - 1;
        }
        public void Triangle(int a, int b, int c) { triangles.AddRange(new[] { a, b, c }); }

        private void Add(Vector3 point, Vector3 normal, Vector2 uv)
        {
            points.Add(point + Offset);
            normals.Add(normal.normalized);
            uvs.Add(uv);
        }

        /// <summary>
        /// Returns the builder's own lists, so changes made through them change this mesh.
        /// </summary>
        public (List<Vector3>, List<Vector3>, List<Vector2>, List<int>) Raw() { return (points, normals, uvs, triangles); }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // The default 16-bit index format addresses at most 65535 vertices.
            if (points.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(points);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(new List<Color>(new Color[points.Count]).ConvertAll(_ => Color.white));
            mesh.SetTriangles(triangles, 0);
            // Tangents are derived from the normals, UVs and triangles, so they must all be set
            // before this call.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
