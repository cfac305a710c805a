/*
 * Builds damaged copies of meshes. Kept filters whole triangles with a predicate on their
 * kit-space corners, then Compact renumbers the surviving vertices into a new 32-bit-index mesh.
 * Compact carries over normals, tangents, first UVs and colours whenever their counts match the
 * vertices. Chipped dents vertices into spherical craters by working in kit space and mapping
 * back. Joined merges meshes under their matrices into one and destroys the inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Broadside
{
    public static class KwRigDamageMesh
    {
        /// <summary>
        /// `kit` is indexed by the whole mesh's vertex indices, so it must have an entry for every
        /// index in whole.triangles.
        /// </summary>
        public static Mesh Kept(Mesh whole, Vector3[] kit,
            Func<Vector3, Vector3, Vector3, bool> keep, string name)
        {
            return Compact(whole, Triangles(whole.triangles, kit, keep), name);
        }

        /// <summary>
        /// Walks the indices in threes, and a trailing one or two indices are dropped. The result
        /// still uses the whole mesh's vertex numbering.
        /// </summary>
        public static List<int> Triangles(int[] triangles, Vector3[] kit,
            Func<Vector3, Vector3, Vector3, bool> keep)
        {
            List<int> kept = new List<int>(triangles.Length);
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                if (keep(kit[triangles[i]], kit[triangles[i + 1]], kit[triangles[i + 2]]))
                {
                    kept.AddRange(new[] { triangles[i], triangles[i + 1], triangles[i + 2] });
                }
            }
            return kept;
        }

        /// <summary>
        /// Renumbers vertices in the order they are first used, rewriting the list in place. For
        /// example, kept [5,9,2, 9,7,5] gives order [5,9,2,7] and triangles [0,1,2, 1,3,0].
        /// </summary>
        private static Mesh Compact(Mesh whole, List<int> triangles, string name)
        {
            Dictionary<int, int> slot = new Dictionary<int, int>();
            List<int> order = new List<int>();
            for (int i = 0; i < triangles.Count; i++)
            {
                if (!slot.TryGetValue(triangles[i], out int made))
                {
                    slot[triangles[i]] = made = order.Count;
                    order.Add(triangles[i]);
                }
                triangles[i] = made;
            }
            // UInt32 indices let the result hold more than 65535 vertices.
            Mesh m = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            Copy(whole, m, order);
            // Triangles go in after Copy sets the vertices, since Unity checks indices against the
            // current vertex count.
            m.SetTriangles(triangles, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Any attribute whose array length differs from the vertex count, including an absent one,
        /// is skipped. Only UV channel 0 is copied.
        /// </summary>
        private static void Copy(Mesh whole, Mesh made, List<int> order)
        {
            Vector3[] v = whole.vertices;
            Vector3[] n = whole.normals;
            Vector4[] t = whole.tangents;
            Vector2[] uv = whole.uv;
            Color[] colours = whole.colors;
            made.SetVertices(order.ConvertAll(i => v[i]));
            if (n.Length == v.Length) made.SetNormals(order.ConvertAll(i => n[i]));
            if (t.Length == v.Length) made.SetTangents(order.ConvertAll(i => t[i]));
            if (uv.Length == v.Length) made.SetUVs(0, order.ConvertAll(i => uv[i]));
            if (colours.Length == v.Length) made.SetColors(order.ConvertAll(i => colours[i]));
        }

        // Push the wood on the chipped side inwards, inside each crater.
        public static void Chipped(Mesh mesh, Matrix4x4 kitToMesh, List<KwRigMark> chips)
        {
            // Each mark gives a crater centre in kit space (A, B, C) and a radius (D). Nothing
            // changes if the mesh lacks matching normals or there are no chips.
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            if (normals.Length != vertices.Length || chips.Count == 0)
            {
                return;
            }
            Matrix4x4 meshToKit = kitToMesh.inverse;
            for (int v = 0; v < vertices.Length; v++)
            {
                Vector3 p = KwMesh.ToKit(meshToKit.MultiplyPoint3x4(vertices[v]));
                Vector3 normal = KwMesh.ToKit(meshToKit.MultiplyVector(normals[v])).normalized;
                // Chips are applied in turn to the moved point, but the original normal is used
                // for each one.
                foreach (KwRigMark chip in chips)
                {
                    p = Crater(p, normal, new Vector3(chip.A, chip.B, chip.C), chip.D);
                }
                vertices[v] = kitToMesh.MultiplyPoint3x4(KwMesh.ToUnity(p));
            }
            mesh.SetVertices(vertices);
            // The moved surface needs fresh normals for lighting.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// A point inside the sphere is pushed along -normal until it reaches the sphere's far
        /// surface. The larger root of |to - t·normal|² = r² gives t. With middle at the origin, r
        /// = 1, p = (0,0,0.5) and normal (0,0,1): across is 0.5 and the root term is 1, so into is
        /// 1.5 and the result is (0,0,-1). `normal` must be unit length.
        /// </summary>
        public static Vector3 Crater(Vector3 p, Vector3 normal, Vector3 middle, float radius)
        {
            Vector3 to = p - middle;
            if (to.sqrMagnitude >= radius * radius)
            {
                return p;
            }
            float across = Vector3.Dot(to, normal);
            // Inside the sphere the root term is positive; Max only guards against rounding.
            float into = across + Mathf.Sqrt(
                Mathf.Max(0f, across * across - to.sqrMagnitude + radius * radius));
            return p - normal * into;
        }

        /// <summary>
        /// Null and empty meshes are left out, the rest go into one submesh with their matrices
        /// applied. Every non-null input is then destroyed, empty ones too, so callers must not
        /// reuse them. An empty list gives an empty mesh.
        /// </summary>
        public static Mesh Joined(List<(Mesh, Matrix4x4)> parts, string name)
        {
            Mesh made = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            List<CombineInstance> wanted = new List<CombineInstance>();
            foreach ((Mesh, Matrix4x4) part in parts.Where((p) =>
                p.Item1 != null && p.Item1.vertexCount > 0))
            {
                wanted.Add(new CombineInstance { mesh = part.Item1, transform = part.Item2 });
            }
            if (wanted.Count > 0)
            {
                made.CombineMeshes(wanted.ToArray(), true, true);
            }
            made.RecalculateBounds();
            foreach ((Mesh, Matrix4x4) part in parts)
            {
                Mesh drop = part.Item1;
                if (drop != null)
                {
                    Object.Destroy(drop);
                }
            }
            return made;
        }
    }
}
