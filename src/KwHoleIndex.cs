using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
/// <summary>
/// A bounding sphere around every triangle of a mesh, per sub-mesh, so a cut only
/// looks closely at the triangles that could reach one of its holes. Nothing in
/// this class knows what a hole's shape is beyond its centre and reach.
/// </summary>
public sealed class KwHoleIndex
{
    /// <summary>
    /// Extra distance beyond a hole's reach before a triangle is skipped.
    /// </summary>
    private const float HoleMargin = 0.15f;

    private readonly List<float[]> spheres = new List<float[]>();

    public KwHoleIndex(KwHoleMesh mesh)
    {
        for (int s = 0; s < mesh.Subs.Count; s++)
        {
            List<int> sub = mesh.Subs[s];
            // centre, then radius: four floats a triangle
            float[] balls = new float[sub.Count / 3 * 4];
            for (int t = 0, n = 0; t + 2 < sub.Count; t += 3, n += 4)
            {
                Vector3 a = mesh.Points[sub[t]];
                Vector3 b = mesh.Points[sub[t + 1]];
                Vector3 c = mesh.Points[sub[t + 2]];
                Vector3 centre = (a + b + c) / 3f;
                balls[n] = centre.x;
                balls[n + 1] = centre.y;
                balls[n + 2] = centre.z;
                // The radius is the centroid's farthest corner, so the sphere holds the whole
                // triangle. For (0,0,0), (3,0,0), (0,3,0) the centre is (1,1,0) and the radius is
                // √5 ≈ 2.24.
                balls[n + 3] = Mathf.Sqrt(Mathf.Max((a - centre).sqrMagnitude, Mathf.Max((b - centre).sqrMagnitude, (c - centre).sqrMagnitude)));
            }
            // One array per sub-mesh, as the mesh stood when built. A Near call for a sub-mesh
            // added later would fall outside spheres.
            spheres.Add(balls);
        }
    }

    /// <summary>Every triangle of the submesh, unfiltered. As a routine for Cut, to mirror what <see cref="Near"/> does.</summary>
    public static IEnumerable<int> All(KwHoleMesh mesh, int sub)
    {
        for (int t = 0; t + 2 < mesh.Subs[sub].Count; t += 3) yield return t;
    }

    /// <summary>Triangle base indices of the submesh whose bounding sphere comes within reach of any of the holes.</summary>
    public List<int> Near(int sub, List<KwHoleShape> holes)
    {
        List<int> found = new List<int>();
        float[] balls = spheres[sub];
        for (int b = 0; b + 3 < balls.Length; b += 4)
            foreach (KwHoleShape add in holes)
            {
                float dx = balls[b] - add.Centre.x, dy = balls[b + 1] - add.Centre.y, dz = balls[b + 2] - add.Centre.z;
                float reach = balls[b + 3] + add.Reach + HoleMargin;
                if (dx * dx + dy * dy + dz * dz > reach * reach) continue;
                // Turns a sphere offset back into a triangle base: offset 8 is triangle 2, base 6.
                found.Add(b / 4 * 3);
                break; // There is nothing else about this triangle a second hole could add.
            }
        return found;
    }
}
}
