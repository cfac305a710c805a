using System;
using UnityEngine;

namespace Broadside
{
    // A carved head's own mesh, up on y and forward on z: where its neck
    // ends and the head begins, and the middle line its neck bends about.
    public sealed class KwCapHead
    {
        const int Bands = 16;

        readonly float[] middles = new float[Bands];
        readonly float low, high;

        public KwCapHead(Mesh mesh)
        {
            Vertices = mesh.vertices;
            Normals = mesh.normals;
            Tangents = mesh.tangents;
            Triangles = mesh.triangles;
            Uv = mesh.uv;
            low = float.MaxValue;
            high = float.MinValue;
            foreach (Vector3 v in Vertices) { low = Mathf.Min(low, v.y); high = Mathf.Max(high, v.y); }
            // The middle line is the mean forward place of the points in each band of height.
            var counts = new int[Bands];
            foreach (Vector3 v in Vertices) { int k = Band(v.y); middles[k] += v.z; counts[k]++; }
            for (int k = 0; k < Bands; k++) middles[k] = counts[k] > 0 ? middles[k] / counts[k] : k > 0 ? middles[k - 1] : 0f;
            // The neck runs the lower three fifths; the head is the rest.
            Start = Mathf.Lerp(low, high, 0.6f);
            Middle = up => middles[Band(up)];
        }

        public Vector3[] Vertices { get; }
        public Vector3[] Normals { get; }
        public Vector4[] Tangents { get; }
        public int[] Triangles { get; }
        public Vector2[] Uv { get; }
        public float Start { get; }
        public Func<float, float> Middle { get; }

        int Band(float y) => Mathf.Clamp((int)((y - low) / Mathf.Max(high - low, 0.001f) * Bands), 0, Bands - 1);

        // The head warped onto a cap's size, lean and facing.
        public Mesh Made(KwCapSpec spec)
        {
            (Vector3[] points, Vector3[] normals, Vector4[] tangents) = new KwCapWarp(spec, this).Apply(this);
            var mesh = new Mesh { name = KwCapSpec.Made, vertices = points, normals = normals, uv = Uv, triangles = Triangles };
            if (tangents.Length > 0) mesh.tangents = tangents;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
