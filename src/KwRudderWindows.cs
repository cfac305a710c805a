using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The texture windows for rudder parts: which rectangle of the texture each look
    /// maps a built mesh onto. Looks without a window keep their mesh's own uvs.
    /// </summary>
    public static class KwRudderWindows
    {
        private static readonly Dictionary<KwLook, Rect> Windows = new Dictionary<KwLook, Rect>
        {
            [KwLook.Bark] = Rect.MinMaxRect(0.02f, 0.08f, 0.55f, 0.9f),
            [KwLook.Yggdrasil] = Rect.MinMaxRect(0.02f, 0.02f, 0.66f, 0.98f),
            [KwLook.Leather] = Rect.MinMaxRect(0.30f, 0.35f, 0.65f, 0.8f),
        };

        /// <summary>Points a built mesh's uvs at one of the windows above; a kind with
        /// none keeps what <see cref="MeshBuilder.ToMesh"/> gave it.</summary>
        public static void Fit(Mesh mesh, KwLook look)
        {
            // Looks with no window keep their mesh's own uvs untouched.
            if (!Windows.TryGetValue(look, out Rect window)) return;

            Vector3[] v = mesh.vertices, n = mesh.normals;
            Bounds box = mesh.bounds;
            Vector2[] map = new Vector2[v.Length];
            // This expects the mesh to carry normals, one for each vertex.
            for (int i = 0; i < v.Length; i++) map[i] = Spot(v[i], n[i], box, window);
            mesh.uv = map;
            // The uvs change here, so the tangents are rebuilt from them.
            mesh.RecalculateTangents();
        }

        private static Vector2 Spot(Vector3 p, Vector3 n, Bounds box, Rect window)
        {
            float along = Mathf.Abs(n.x), across = Mathf.Abs(n.y), round = Mathf.Abs(n.z);
            // Faces pointing mostly along z map x across; all other faces map z across.
            float around = round > along && round >= across
                ? Share(p.x, box.min.x, box.max.x)
                : Share(p.z, box.min.z, box.max.z);
            // Faces pointing mostly along y map x down, so a top face is not flattened to a single
            // row.
            float down = across >= along && across >= round
                ? Share(p.x, box.min.x, box.max.x)
                : Share(p.y, box.min.y, box.max.y);
            return new Vector2(Mathf.Lerp(window.xMin, window.xMax, around),
                Mathf.Lerp(window.yMin, window.yMax, down));
        }

        private static float Share(float value, float min, float max)
        {
            // A flat extent would divide by zero, so it maps to the middle of the window.
            return max - min > 0.0001f ? (value - min) / (max - min) : 0.5f;
        }
    }
}
