using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

/// <summary>A mesh's corners, attributes and triangles as plain lists, to cut.</summary>
public sealed class KwHoleMesh
{
    public int Count => Points.Count;
    public List<Vector3> Points { get; } = [];
    public List<Vector3> Normals { get; } = [];
    public List<Vector4> Tangents { get; } = [];
    public List<Vector2> Uvs { get; } = [];
    public List<Color> Colours { get; } = [];
    public List<List<int>> Subs { get; } = [];

    /// <summary>A corner and its attributes.</summary>
    public KwHoleVertex Vertex(int i) => new(Points[i],
        i < Normals.Count ? Normals[i] : Vector3.zero,
        i < Tangents.Count ? Tangents[i] : Vector4.zero,
        i < Uvs.Count ? Uvs[i] : Vector2.zero,
        i < Colours.Count ? Colours[i] : Color.white);

    /// <summary>A corner that keeps only the attributes there are.</summary>
    public int Add(KwHoleVertex v)
    {
        int at = Points.Count;
        // An attribute is kept only while its list is still as long as the corners; once one is
        // short it stays short.
        bool n = Normals.Count == at, uv = Uvs.Count == at, t = Tangents.Count == at, col = Colours.Count == at;
        Points.Add(v.P);
        if (n) Normals.Add(v.N);
        if (uv) Uvs.Add(v.Uv);
        if (t) Tangents.Add(v.T);
        if (col) Colours.Add(v.C);
        return Points.Count - 1;
    }

    /// <summary>Corners and triangles of another mesh, shifted to follow these.</summary>
    public void Append(KwHoleMesh more)
    {
        int size = Count;
        // Each attribute is joined only if both meshes have it on every corner; otherwise this
        // list stops growing with the corners and is left out on writing.
        Join(Normals, more.Normals, size, more.Count);
        Join(Tangents, more.Tangents, size, more.Count);
        Join(Uvs, more.Uvs, size, more.Count);
        Join(Colours, more.Colours, size, more.Count);
        Points.AddRange(more.Points);
        // Sub-meshes past the shorter of the two counts are dropped.
        for (int sub = 0; sub < more.Subs.Count && sub < Subs.Count; sub++)
            foreach (int c in more.Subs[sub]) Subs[sub].Add(c + size);
    }

    static void Join<T>(List<T> mine, List<T> more, int count, int moreCount)
    {
        // Leaves this list short when either side lacks it, which drops the attribute when it is
        // written.
        if (mine.Count == count && more.Count == moreCount) mine.AddRange(more);
    }

    /// <summary>A copy with the corners of this mesh and none of its triangles.</summary>
    public KwHoleMesh Vertices()
    {
        KwHoleMesh made = new();
        made.Points.AddRange(Points);
        made.Normals.AddRange(Normals);
        made.Tangents.AddRange(Tangents);
        made.Uvs.AddRange(Uvs);
        made.Colours.AddRange(Colours);
        foreach (var _ in Subs) made.Subs.Add([]);
        return made;
    }
}

/// <summary>One corner's position and the rest that shows light or wraps a texture.</summary>
public readonly struct KwHoleVertex(Vector3 p, Vector3 n, Vector4 t, Vector2 uv, Color c)
{
    public Vector3 P { get; } = p;
    public Vector3 N { get; } = n;
    public Vector4 T { get; } = t;
    public Vector2 Uv { get; } = uv;
    public Color C { get; } = c;

    /// <summary>This corner with another place and direction, keeping the rest.</summary>
    public KwHoleVertex With(Vector3 p, Vector3 n) => new(p, n, T, Uv, C);

    /// <summary>This corner with another picture, keeping the rest.</summary>
    public KwHoleVertex WithUv(Vector2 uv) => new(P, N, T, uv, C);

    /// <summary>A corner between two corners crossing an edge.</summary>
    public static KwHoleVertex Lerp(KwHoleVertex a, KwHoleVertex b, float f)
    {
        Vector3 n = Vector3.Lerp(a.N, b.N, f), t = Vector3.Lerp(a.T, b.T, f);
        // Lerp of a normal or tangent that cancels to zero keeps a's, and the tangent keeps a's w.
        return new(Vector3.LerpUnclamped(a.P, b.P, f),
            n.sqrMagnitude > 1e-12f ? n.normalized : a.N,
            t.sqrMagnitude > 1e-12f ? (Vector4)t.normalized + new Vector4(0, 0, 0, a.T.w) : a.T,
            Vector2.LerpUnclamped(a.Uv, b.Uv, f), Color.Lerp(a.C, b.C, f));
    }
}

/// <summary>Moves a mesh between the game and a <see cref="KwHoleMesh"/>.</summary>
public static class KwHoleMeshes
{
    public static KwHoleMesh Read(Mesh mesh)
    {
        KwHoleMesh made = new();
        mesh.GetVertices(made.Points);
        mesh.GetNormals(made.Normals);
        mesh.GetTangents(made.Tangents);
        mesh.GetUVs(0, made.Uvs);
        mesh.GetColors(made.Colours);
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            List<int> subs = [];
            mesh.GetTriangles(subs, s);
            made.Subs.Add(subs);
        }
        return made;
    }

    public static void Write(KwHoleMesh data, Mesh mesh)
    {
        mesh.Clear();
        // Over 65000 corners needs 32-bit indices; 16-bit ones top out at 65535.
        mesh.indexFormat = data.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(data.Points);
        if (data.Normals.Count == data.Count) mesh.SetNormals(data.Normals);
        if (data.Tangents.Count == data.Count) mesh.SetTangents(data.Tangents);
        if (data.Uvs.Count == data.Count) mesh.SetUVs(0, data.Uvs);
        if (data.Colours.Count == data.Count) mesh.SetColors(data.Colours);
        mesh.subMeshCount = data.Subs.Count;
        // Bounds are worked out once after every sub-mesh, not on each set.
        for (int s = 0; s < data.Subs.Count; s++) mesh.SetTriangles(data.Subs[s], s, false);
        mesh.RecalculateBounds();
    }
}

/// <summary>A copy of a ship's mesh that can be cut instead of bent.</summary>
public sealed class KwHolePart(MeshFilter filter, Mesh whole)
{
    public MeshFilter Filter { get; } = filter;
    public Mesh Whole { get; } = whole;
    /// <summary>
    /// Bounds are taken once from the whole mesh, so Near stays fixed as the mesh is cut.
    /// </summary>
    readonly Vector3 low = whole.bounds.min, high = whole.bounds.max;
    KwHolePatches patches;
    Mesh holed;

    /// <summary>The holes the mesh was last cut for, joined.</summary>
    public string Key { get; private set; } = "";

    /// <summary>Whether a hole comes near enough to this mesh to cut it.</summary>
    public bool Near(KwHoleShape hole)
    {
        float reach = hole.Reach + 0.15f;
        Vector3 c = hole.Centre;
        return c.x > low.x - reach && c.x < high.x + reach
            && c.y > low.y - reach && c.y < high.y + reach
            && c.z > low.z - reach && c.z < high.z + reach;
    }

    /// <summary>Makes the mesh match what its holes leave.</summary>
    public void Cut(List<KwHoleShape> holes, List<string> keys)
    {
        Key = string.Join(";", keys);
        // No holes, or a mesh whose data cannot be read, shows the whole mesh; patches still learn
        // of the empty cut.
        if (holes.Count == 0 || !Whole.isReadable)
        {
            Filter.sharedMesh = Whole;
            patches?.Cut(holes, keys, out _);
            return;
        }
        // The mesh is read and its patches built only on the first real cut.
        patches ??= new(KwHoleMeshes.Read(Whole));
        // False means nothing has changed since the last cut, so the shown mesh stays.
        if (!patches.Cut(holes, keys, out KwHoleMesh result)) return;
        if (result == null) { Filter.sharedMesh = Whole; return; }
        holed ??= new() { name = Whole.name + "_holed" };
        KwHoleMeshes.Write(result, holed);
        Filter.sharedMesh = holed;
    }

    public void Let()
    {
        // Whole is destroyed along with the part, so it must not be shared by anything that
        // outlives it.
        UnityEngine.Object.Destroy(Whole);
        if (holed != null) UnityEngine.Object.Destroy(holed);
    }
}
