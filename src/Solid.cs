using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Closed shapes in kit space, each face drawn on both sides.
public static class Solid
{
    /// A box between its low and high corners.
    public static void Box(MeshBuilder b, Vector3 min, Vector3 max) => Hexa(b, new[]
    {
        min, new Vector3(max.x, min.y, min.z), new Vector3(max.x, max.y, min.z), new Vector3(min.x, max.y, min.z),
        new Vector3(min.x, min.y, max.z), new Vector3(max.x, min.y, max.z), max, new Vector3(min.x, max.y, max.z),
    });

    /// Six faces on eight corners: 0 to 3 one end, 4 to 7 the other in the same turn. Face 0 is
    /// the first end, 1 the second, and 2 + k the side on corners k and k + 1. The uv is asked
    /// (face, corner, point); without it each face is mapped flat.
    public static void Hexa(MeshBuilder b, Vector3[] c, Func<int, int, Vector3, Vector2> uv = null)
    {
        var faces = new List<int[]> { new[] { 3, 2, 1, 0 }, new[] { 4, 5, 6, 7 } };
        for (int k = 0; k < 4; k++) faces.Add(new[] { k, (k + 1) % 4, (k + 1) % 4 + 4, k + 4 });
        for (int f = 0; f < faces.Count; f++)
        {
            var ring = new List<Vector3>();
            var map = new List<Vector2>();
            foreach (int n in faces[f]) { ring.Add(c[n]); if (uv != null) map.Add(uv(f, n, c[n])); }
            b.Polygon(ring, uv != null ? map : Planar(ring));
        }
    }

    /// A round log from a to c, capped at both ends.
    public static void Log(MeshBuilder b, Vector3 a, Vector3 c, float radius, int sides = 8)
        => KwRound.Taper(b, a, c, radius, radius, sides);

    /// An outline across (y) and up (z), stood from x0 to x1 along x.
    public static void Prism(MeshBuilder b, IList<Vector2> outline, float x0, float x1)
    {
        Vector3 At(int i, float x) => new Vector3(x, outline[i].x, outline[i].y);
        int n = outline.Count;
        for (int i = 0; i < n; i++)
        {
            var side = new List<Vector3> { At(i, x0), At((i + 1) % n, x0), At((i + 1) % n, x1), At(i, x1) };
            b.Polygon(side, Planar(side));
        }
        // The ends are cut into triangles, so a notched outline does not fill its notch.
        var left = new List<int>();
        for (int i = 0; i < n; i++) left.Add(i);
        float turn = 0f;
        for (int i = 0; i < n; i++) turn += Cross(outline[i], outline[(i + 1) % n]);
        while (left.Count >= 3)
        {
            int m = left.Count, ear = 0;
            for (; ear < m && left.Count > 3; ear++)
            {
                int ip = left[(ear + m - 1) % m], ir = left[(ear + 1) % m];
                Vector2 p = outline[ip], q = outline[left[ear]], r = outline[ir];
                if (Cross(q - p, r - q) * turn <= 0f) continue;
                bool empty = true;
                foreach (int o in left)
                    if (o != left[ear] && o != ip && o != ir && Inside(outline[o], p, q, r)) empty = false;
                if (empty) break;
            }
            // With no clean corner left (a twisted outline) the next one is cut all the same.
            ear %= m;
            int[] tri = { left[(ear + m - 1) % m], left[ear], left[(ear + 1) % m] };
            foreach (float x in new[] { x0, x1 })
            {
                var cap = new List<Vector3> { At(tri[0], x), At(tri[1], x), At(tri[2], x) };
                b.Polygon(cap, Planar(cap));
            }
            left.RemoveAt(ear);
        }
    }

    /// A slab over x0..x1 and y0..y1 that follows z along x: its underside at z + bottom, its top at z + top.
    public static void Sloped(MeshBuilder b, float x0, float x1, float y0, float y1, Func<float, float> z,
        float bottom = 0f, float top = 0f) => Hexa(b, new[]
    {
        new Vector3(x0, y0, z(x0) + bottom), new Vector3(x1, y0, z(x1) + bottom), new Vector3(x1, y1, z(x1) + bottom), new Vector3(x0, y1, z(x0) + bottom),
        new Vector3(x0, y0, z(x0) + top), new Vector3(x1, y0, z(x1) + top), new Vector3(x1, y1, z(x1) + top), new Vector3(x0, y1, z(x0) + top),
    });

    /// A flat face's uv in metres, on the two axes it lies most along.
    public static List<Vector2> Planar(List<Vector3> ring)
    {
        var n = Vector3.zero;
        for (int i = 0; i < ring.Count; i++) n += Vector3.Cross(ring[i], ring[(i + 1) % ring.Count]);
        float x = Mathf.Abs(n.x), y = Mathf.Abs(n.y), z = Mathf.Abs(n.z);
        return ring.ConvertAll(p => z >= x && z >= y ? new Vector2(p.x, p.y) : y >= x ? new Vector2(p.x, p.z) : new Vector2(p.y, p.z));
    }

    static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

    static bool Inside(Vector2 o, Vector2 p, Vector2 q, Vector2 r)
    {
        float a = Cross(q - p, o - p), c = Cross(r - q, o - q), d = Cross(p - r, o - r);
        return (a >= 0f && c >= 0f && d >= 0f) || (a <= 0f && c <= 0f && d <= 0f);
    }
}
