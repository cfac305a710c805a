using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// Cutting, chipping and joining the meshes a damaged rig is drawn with.
public static class KwRigDamageMesh
{
    // A piece's mesh keeping only the triangles `keep` passes, judged on their corners in `kit`, with the
    // vertices no kept triangle uses left out.
    public static Mesh Kept(Mesh whole, Vector3[] kit, Func<Vector3, Vector3, Vector3, bool> keep, string name)
    {
        return Compact(whole, Triangles(whole.triangles, kit, keep), name);
    }

    // The triangles of `triangles` whose corners in `kit` pass `keep`, corner for corner.
    public static List<int> Triangles(int[] triangles, Vector3[] kit, Func<Vector3, Vector3, Vector3, bool> keep)
    {
        var kept = new List<int>(triangles.Length);
        // A trailing set of fewer than three indices is ignored.
        for (int t = 0; t + 2 < triangles.Length; t += 3)
            if (keep(kit[triangles[t]], kit[triangles[t + 1]], kit[triangles[t + 2]]))
            { kept.Add(triangles[t]); kept.Add(triangles[t + 1]); kept.Add(triangles[t + 2]); }
        return kept;
    }

    // A new mesh called `name` keeping only the vertices `triangles` use, numbered from 0, with the triangles
    // renumbered to match.
    static Mesh Compact(Mesh whole, List<int> triangles, string name)
    {
        Dictionary<int, int> made = new Dictionary<int, int>();
        List<int> used = new List<int>();
        for (int t = 0; t < triangles.Count; t++)
        {
            // Each vertex gets the next free number on first use. For example, [5, 9, 5, 2]
            // becomes [0, 1, 0, 2] with `used` = [5, 9, 2]. The list passed in is rewritten.
            if (!made.TryGetValue(triangles[t], out int to)) { made[triangles[t]] = to = used.Count; used.Add(triangles[t]); }
            triangles[t] = to;
        }

        // 32-bit indices let the mesh hold more than 65535 vertices.
        Mesh compact = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        Copy(whole, compact, used);
        compact.SetTriangles(triangles, 0);
        compact.RecalculateBounds();
        return compact;
    }

    // Fill `made` with `whole`'s positions picked in `order`, and its normals, tangents, uvs and colours where
    // the mesh has them for every vertex.
    static void Copy(Mesh whole, Mesh made, List<int> order)
    {
        Vector3[] v = whole.vertices, n = whole.normals;
        Vector4[] t = whole.tangents;
        Vector2[] uv = whole.uv;
        Color[] colours = whole.colors;
        made.SetVertices(order.ConvertAll(i => v[i]));
        // A channel whose length differs from the vertex count, such as an empty one, is left out.
        if (n.Length == v.Length) made.SetNormals(order.ConvertAll(i => n[i]));
        if (t.Length == v.Length) made.SetTangents(order.ConvertAll(i => t[i]));
        if (uv.Length == v.Length) made.SetUVs(0, order.ConvertAll(i => uv[i]));
        if (colours.Length == v.Length) made.SetColors(order.ConvertAll(i => colours[i]));
    }

    // Work `chips` into a mesh in place: each vertex, taken into the kit's room by the inverse of `kitToMesh`,
    // is pushed back along its normal out of every chip's sphere (`Crater`), and the normals and bounds are
    // worked out again.
    public static void Chipped(Mesh mesh, Matrix4x4 kitToMesh, List<KwRigMark> chips)
    {
        Vector3[] vertex = mesh.vertices;
        Vector3[] normal = mesh.normals;
        // A mesh without one normal per vertex, or a list with no chips, is left unchanged.
        if (normal.Length != vertex.Length || chips.Count == 0) return;

        Matrix4x4 fromMesh = kitToMesh.inverse;
        for (int v = 0; v < vertex.Length; v++)
        {
            // Chip centres are in the kit's room. The chips are applied one after another to the
            // moved point, all along the same facing.
            Vector3 point = KwMesh.ToKit(fromMesh.MultiplyPoint3x4(vertex[v]));
            Vector3 facing = KwMesh.ToKit(fromMesh.MultiplyVector(normal[v])).normalized;
            foreach (KwRigMark chip in chips) point = Crater(point, facing, new Vector3(chip.A, chip.B, chip.C), chip.D);
            vertex[v] = kitToMesh.MultiplyPoint3x4(KwMesh.ToUnity(point));
        }
        mesh.SetVertices(vertex);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    // A point inside the sphere of `radius` round `middle` pushed back along `normal` until it lies on the
    // sphere; a point outside it is left where it is.
    public static Vector3 Crater(Vector3 p, Vector3 normal, Vector3 middle, float radius)
    {
        Vector3 to = p - middle;
        if (to.sqrMagnitude >= radius * radius) return p;

        float along = Vector3.Dot(to, normal);
        // This solves |to - t·normal| = radius for `t`. For example, with the middle at the
        // origin, radius 1, p = (0, 0.5, 0) and normal (0, 1, 0), the move is 0.5 + 1 = 1.5,
        // giving (0, -1, 0).
        float move = along + Mathf.Sqrt(Mathf.Max(0f, along * along - to.sqrMagnitude + radius * radius));
        return p - normal * move;
    }

    // The parts' meshes, each moved by its own matrix, combined into one mesh called `name`. Missing or empty
    // meshes are skipped, and the parts' meshes are destroyed once they are combined.
    public static Mesh Joined(List<(Mesh mesh, Matrix4x4 matrix)> parts, string name)
    {
        Mesh made = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        List<CombineInstance> use = parts.FindAll(p => p.mesh != null && p.mesh.vertexCount > 0)
            .ConvertAll(p => new CombineInstance { mesh = p.mesh, transform = p.matrix });
        // With nothing usable, an empty mesh is returned.
        if (use.Count > 0) made.CombineMeshes(use.ToArray(), mergeSubMeshes: true, useMatrices: true);
        made.RecalculateBounds();
        // Every part's mesh is destroyed, including the empty ones that were skipped, so callers
        // must not use them afterwards.
        foreach ((Mesh mesh, Matrix4x4 _) in parts)
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        return made;
    }
}
