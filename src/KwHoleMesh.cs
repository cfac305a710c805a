using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
/// <summary>
/// A mesh as plain lists — what Cut can read, change, and grow, then written back out.
/// </summary>
public sealed class KwHoleMesh
{
    public List<Vector3> Points { get; } = new List<Vector3>();
    public List<Vector3> Normals { get; } = new List<Vector3>();
    public List<Vector4> Tangents { get; } = new List<Vector4>();
    public List<Vector2> Uvs { get; } = new List<Vector2>();
    public List<Color> Colours { get; } = new List<Color>();
    /// <summary>Subs[s] is sub-mesh s's triangles as a flat list of points into the arrays above — the kind Mesh.SetTriangles takes.</summary>
    public List<List<int>> Subs { get; } = new List<List<int>>();

    public int Count => Points.Count;

    /// <summary>
    /// A point past the end of an array that is short of the points gets a zero normal, tangent and
    /// uv and a white colour. Add never writes these back into a short array.
    /// </summary>
    public KwHoleVertex Vertex(int i) => new KwHoleVertex(
        Points[i],
        i < Normals.Count ? Normals[i] : Vector3.zero,
        i < Tangents.Count ? Tangents[i] : Vector4.zero,
        i < Uvs.Count ? Uvs[i] : Vector2.zero,
        i < Colours.Count ? Colours[i] : Color.white);

    /// <summary>One more vertex, its index returned; an array already short of the points stays short.</summary>
    public int Add(KwHoleVertex v)
    {
        int at = Points.Count;
        // Every array is either untouched or already one long per point: one left short would stay short
        // and shift every point after it onto the wrong normal, tangent, uv, or colour.
        bool normals = Normals.Count == at, uvs = Uvs.Count == at, tangents = Tangents.Count == at, colours = Colours.Count == at;
        // Points always grows; the other arrays grow only when they were exactly one per point
        // before it.
        Points.Add(v.P);
        if (normals) Normals.Add(v.N);
        if (uvs) Uvs.Add(v.Uv);
        if (tangents) Tangents.Add(v.T);
        if (colours) Colours.Add(v.C);
        return Points.Count - 1;
    }

    /// <summary>
    /// More of the same mesh joined on, points and corners indexed to match. An
    /// array is only joined where both meshes have it whole; otherwise it is left
    /// short of the points.
    /// </summary>
    public void Append(KwHoleMesh more)
    {
        int at = Count; // Where more's own points start, once these are in.
        Join(Normals, more.Normals, at, more.Count);
        Join(Tangents, more.Tangents, at, more.Count);
        Join(Uvs, more.Uvs, at, more.Count);
        Join(Colours, more.Colours, at, more.Count);
        Points.AddRange(more.Points);
        // Sub-meshes past the shorter of the two lists are not joined. Corners are shifted by at:
        // with 100 points here, more's corner 5 becomes 105.
        for (int s = 0; s < more.Subs.Count && s < Subs.Count; s++)
            foreach (int t in more.Subs[s])
                Subs[s].Add(t + at);
    }

    /// <summary>Mine's array followed by more's, only when both are whole.</summary>
    private static void Join<T>(List<T> mine, List<T> more, int count, int moreCount)
    {
        // Once mine is short it stays short, because Points keeps growing past it. If more is
        // short, mine becomes short too and stays that way.
        if (mine.Count == count && more.Count == moreCount)
            mine.AddRange(more);
    }

    /// <summary>A copy of this mesh's vertices with the same sub-meshes, but no triangles in them.</summary>
    public KwHoleMesh Vertices()
    {
        KwHoleMesh m = new KwHoleMesh();
        m.Points.AddRange(Points);
        m.Normals.AddRange(Normals);
        m.Tangents.AddRange(Tangents);
        m.Uvs.AddRange(Uvs);
        m.Colours.AddRange(Colours);
        // There is one empty list per sub-mesh, so sub-mesh s still means the same material slot.
        foreach (List<int> sub in Subs) m.Subs.Add(new List<int>());
        return m;
    }
}

/// <summary>One corner's attributes, so everything a Sutherland-Hodgman clip makes (Cut) knows what it came from.</summary>
public readonly struct KwHoleVertex
{
    public KwHoleVertex(Vector3 p, Vector3 n, Vector4 t, Vector2 uv, Color c)
    {
        P = p; N = n; T = t; Uv = uv; C = c;
    }

    public Vector3 P { get; }
    public Vector3 N { get; }
    public Vector4 T { get; }
    public Vector2 Uv { get; }
    public Color C { get; }

    public KwHoleVertex With(Vector3 p, Vector3 n) => new KwHoleVertex(p, n, T, Uv, C);
    public KwHoleVertex WithUv(Vector2 uv) => new KwHoleVertex(P, N, T, uv, C);

    /// <summary>A point f of the way from a to b (outside 0..1 reaches past either one); the normal and tangent are blended and renormalised, falling back to a's where the blend vanishes.</summary>
    public static KwHoleVertex Lerp(KwHoleVertex a, KwHoleVertex b, float f)
    {
        // Vector3.Lerp and Color.Lerp clamp f to 0..1, while the point and uv use the unclamped
        // forms. Past either end the normal, tangent and colour stay at that end's values.
        Vector3 n = Vector3.Lerp(a.N, b.N, f);
        // The tangent is blended as a Vector3 and drops w. The handedness w is then taken from a,
        // not blended.
        Vector3 t = Vector3.Lerp(a.T, b.T, f);
        return new KwHoleVertex(
            Vector3.LerpUnclamped(a.P, b.P, f),
            n.sqrMagnitude > 1e-12f ? n.normalized : a.N,
            t.sqrMagnitude > 1e-12f ? (Vector4)t.normalized + new Vector4(0f, 0f, 0f, a.T.w) : a.T,
            Vector2.LerpUnclamped(a.Uv, b.Uv, f),
            Color.Lerp(a.C, b.C, f));
    }
}

public static class KwHoleMeshes
{
    public static KwHoleMesh Read(Mesh mesh)
    {
        KwHoleMesh data = new KwHoleMesh();
        mesh.GetVertices(data.Points);
        // Left short whenever the source lacks an array: filling it with a guess would
        // vouch for vertices the mesh never had, and a rebuild would then write the
        // guess out as though it were truth.
        mesh.GetNormals(data.Normals);
        mesh.GetTangents(data.Tangents);
        // Only uv channel 0 is read, so any other channel is not carried through a rebuild.
        mesh.GetUVs(0, data.Uvs);
        mesh.GetColors(data.Colours);
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            List<int> tris = new List<int>();
            mesh.GetTriangles(tris, s);
            data.Subs.Add(tris);
        }
        return data;
    }

    /// <summary>
    /// Into a mesh without vouching for anything the data doesn't hold — an array
    /// it lacks comes out empty, not guessed, so a rebuild of what was already
    /// there reads back to the same again.
    /// </summary>
    public static void Write(KwHoleMesh data, Mesh mesh)
    {
        // Cleared first so the old triangles don't point past a shorter vertex list while it is
        // being replaced.
        mesh.Clear();
        // 16-bit indices can't reach past 65535, so meshes over 65000 points switch to 32-bit.
        mesh.indexFormat = data.Count > 65000
            ? UnityEngine.Rendering.IndexFormat.UInt32
            : UnityEngine.Rendering.IndexFormat.UInt16;
        mesh.SetVertices(data.Points);
        // An array short of the points is not written at all, because Unity needs one per vertex.
        if (data.Normals.Count == data.Count) mesh.SetNormals(data.Normals);
        if (data.Tangents.Count == data.Count) mesh.SetTangents(data.Tangents);
        if (data.Uvs.Count == data.Count) mesh.SetUVs(0, data.Uvs);
        if (data.Colours.Count == data.Count) mesh.SetColors(data.Colours);
        // Set before SetTriangles so every index s below exists.
        mesh.subMeshCount = data.Subs.Count;
        for (int s = 0; s < data.Subs.Count; s++)
            mesh.SetTriangles(data.Subs[s], s, false);
        mesh.RecalculateBounds();
    }
}
}
