// Stand-in for the Unity engine's mesh: keeps the vertex data and computes bounds, normals and combines.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        List<Vector3> points = new List<Vector3>();
        List<Vector3> norms = new List<Vector3>();
        List<Vector4> tans = new List<Vector4>();
        List<Color> cols = new List<Color>();
        readonly List<Vector4>[] uvs = new List<Vector4>[8];
        List<int[]> subs = new List<int[]> { new int[0] };

        public Mesh() { for (int i = 0; i < uvs.Length; i++) uvs[i] = new List<Vector4>(); }

        /// <summary>
        /// indexFormat is only stored here and never limits vertexCount, whereas Unity rejects more
        /// than 65535 vertices while the format is UInt16.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub, while in Unity a mesh imported with read/write disabled
        /// reports false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => points.Count;

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add(new int[0]);
                if (subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        public Vector3[] vertices { get => points.ToArray(); set { points = new List<Vector3>(value ?? new Vector3[0]); RecalculateBounds(); } }
        public Vector3[] normals { get => norms.ToArray(); set => norms = new List<Vector3>(value ?? new Vector3[0]); }
        public Vector4[] tangents { get => tans.ToArray(); set => tans = new List<Vector4>(value ?? new Vector4[0]); }
        public Color[] colors { get => cols.ToArray(); set => cols = new List<Color>(value ?? new Color[0]); }
        public Vector2[] uv { get => Uv2(0); set => SetUv2(0, value); }
        public Vector2[] uv3 { get => Uv2(2); set => SetUv2(2, value); }

        Vector2[] Uv2(int ch) => uvs[ch].ConvertAll(v => new Vector2(v.x, v.y)).ToArray();
        void SetUv2(int ch, IEnumerable<Vector2> v) => uvs[ch] = new List<Vector2>(v ?? new Vector2[0]).ConvertAll(p => new Vector4(p.x, p.y, 0f, 0f));

        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); }
            set { subs = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; RecalculateBounds(); }
        }

        public void SetVertices(List<Vector3> v) { points = new List<Vector3>(v); RecalculateBounds(); }
        public void SetVertices(Vector3[] v) => SetVertices(new List<Vector3>(v));
        public void SetNormals(List<Vector3> v) => norms = new List<Vector3>(v);
        public void SetNormals(Vector3[] v) => norms = new List<Vector3>(v);
        public void SetTangents(List<Vector4> v) => tans = new List<Vector4>(v);
        public void SetTangents(Vector4[] v) => tans = new List<Vector4>(v);
        public void SetColors(List<Color> v) => cols = new List<Color>(v);
        public void SetColors(Color[] v) => cols = new List<Color>(v);
        public void SetUVs(int channel, List<Vector2> v) => SetUv2(channel, v);
        public void SetUVs(int channel, Vector2[] v) => SetUv2(channel, v);

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(points); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(norms); }
        public void GetTangents(List<Vector4> into) { into.Clear(); into.AddRange(tans); }
        public void GetColors(List<Color> into) { into.Clear(); into.AddRange(cols); }
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(Uv2(channel)); }

        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(t.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = Array.ConvertAll(t, i => i + baseVertex);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public void GetTriangles(List<int> into, int submesh) { into.Clear(); into.AddRange(subs[submesh]); }

        public void Clear(bool keepVertexLayout = true)
        {
            points.Clear(); norms.Clear(); tans.Clear(); cols.Clear();
            foreach (var u in uvs) u.Clear();
            subs = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (points.Count == 0) { bounds = default; return; }
            Vector3 min = points[0], max = points[0];
            foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[points.Count];
            for (int s = 0; s < subs.Count; s++)
            {
                var t = subs[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(points[t[i + 1]] - points[t[i]], points[t[i + 2]] - points[t[i]]);
                    sum[t[i]] += n; sum[t[i + 1]] += n; sum[t[i + 2]] += n;
                }
            }
            norms = new List<Vector3>(Array.ConvertAll(sum, n => n.normalized));
        }

        /// <summary>
        /// Every tangent becomes (1, 0, 0, 1) whatever the UVs or normals are, unlike Unity, which
        /// derives the tangents from the mesh's UVs and normals.
        /// </summary>
        public void RecalculateTangents()
        {
            tans = new List<Vector4>(new Vector4[points.Count]);
            for (int i = 0; i < tans.Count; i++) tans[i] = new Vector4(1f, 0f, 0f, 1f);
        }

        /// <summary>
        /// Does nothing here; in Unity it only hints that the mesh will be updated often.
        /// </summary>
        public void MarkDynamic() { }

        // A normal moves by the inverse's transpose.
        static Vector3 Normal(Matrix4x4 inv, Vector3 v) => new Vector3(
            inv.m00 * v.x + inv.m10 * v.y + inv.m20 * v.z,
            inv.m01 * v.x + inv.m11 * v.y + inv.m21 * v.z,
            inv.m02 * v.x + inv.m12 * v.y + inv.m22 * v.z).normalized;

        /// <summary>Appends each instance's vertices (moved by its matrix) and the triangles of its sub-mesh.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            // hasLightmapData is ignored here, whereas in Unity it makes each instance's
            // lightmapScaleOffset apply to the second UV set; CombineInstance in this stub has no
            // such field.
            var p = new List<Vector3>(); var n = new List<Vector3>(); var tg = new List<Vector4>(); var c = new List<Color>();
            var u = new List<Vector4>[uvs.Length];
            for (int i = 0; i < u.Length; i++) u[i] = new List<Vector4>();
            var s = new List<int[]>(); var merged = new List<int>();
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int start = p.Count, count = m.points.Count;
                Matrix4x4 at = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 inv = at.inverse;
                foreach (var v in m.points) p.Add(at.MultiplyPoint3x4(v));
                for (int i = 0; i < count; i++)
                {
                    n.Add(i < m.norms.Count ? Normal(inv, m.norms[i]) : Vector3.zero);
                    if (i < m.tans.Count) { var t = m.tans[i]; var d = at.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized; tg.Add(new Vector4(d.x, d.y, d.z, t.w)); }
                    else tg.Add(default);
                    c.Add(i < m.cols.Count ? m.cols[i] : Color.white);
                    for (int ch = 0; ch < u.Length; ch++) u[ch].Add(i < m.uvs[ch].Count ? m.uvs[ch][i] : default);
                }
                int sub = ci.subMeshIndex < m.subs.Count ? ci.subMeshIndex : 0;
                var tri = Array.ConvertAll(m.subs[sub], i => i + start);
                if (mergeSubMeshes) merged.AddRange(tri); else s.Add(tri);
            }
            bool Has(Func<Mesh, int> of) => Array.Exists(combine, ci => ci.mesh != null && of(ci.mesh) > 0);
            points = p;
            norms = Has(m => m.norms.Count) ? n : new List<Vector3>();
            tans = Has(m => m.tans.Count) ? tg : new List<Vector4>();
            cols = Has(m => m.cols.Count) ? c : new List<Color>();
            for (int ch = 0; ch < u.Length; ch++) { int k = ch; uvs[ch] = Has(m => m.uvs[k].Count) ? u[ch] : new List<Vector4>(); }
            subs = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (s.Count > 0 ? s : new List<int[]> { new int[0] });
            RecalculateBounds();
        }
    }
}
