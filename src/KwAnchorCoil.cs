using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>The rope as it lies coiled on the windlass, as one mesh: a core band round the drum's axis and a tube
/// of yarn wound along a centreline through the knots below.</summary>
public static class KwAnchorCoil
{
    public const float Rope = 0.024f; // the tube's radius
    public const float Reach = 0.305f; // how far along the drum the turns run either way
    private const float Under = 0.119f;
    private const float Full = 0.161f;
    private const float Riding = 0.203f;
    private const float Core = 0.0667f * 2f; // the core band's radius
    private const float CoreEnd = 0.166f * 2f; // how far along the drum the core band runs either way
    private const float Tucked = 0.107f;
    public const float Outer = 0.191f;     // the top of a falls turn
    public const float Ridden = 0.233f;    // the top of a riding turn
    public const float Bed = 0.014f;

    const float Pitch = 0.048f;            // rope diameter + air gap
    const float Riders = 3.6f;
    const float Cross = 0.17f;
    const float Turns = 12.708334f;
    const float Start = 2.2f;              // the angle the first turn starts at
    const float WanderAlong = 0.004f;      // the centreline's drift along the drum
    const float WanderOut = 0.003f;        // the centreline's swell outward
    const int Sides = 6;                  // the cable's cross-section points
    const int PerTurn = 12;               // the centreline's points to a turn
    const int CoreSides = 16;             // the core band's points around
    public const float RidersFrom = 0.1082f; // where along the drum the ride begins

    // The centreline's knots: (turn, along the drum, radius).
    static readonly (float y, float x, float z)[] Knots =
    {
        (0f, -Reach, Tucked),
        (0.3f, -Reach, Full),
        (13.008334f, Reach, Full),
        (13.308334f, Reach, Riding),
        (16.908335f, 0.1322f, Riding),
        (17.408335f, -0.0378f, Riding),
        (17.758333f, -0.0578f, Tucked),
    };

    /// <summary>The height of the coil's upper surface at a point along the drum: the riding turns from
    /// <see cref="RidersFrom"/> on, the falls before it.</summary>
    public static float Surface(float y) => y >= RidersFrom ? Ridden : Outer;

    public static Mesh ToMesh()
    {
        Made made = Make();
        var mesh = new Mesh { name = "KW_anchor_coil" };
        mesh.SetVertices(made.Points.ConvertAll(KwMesh.ToUnity));
        mesh.SetNormals(made.Normals.ConvertAll(KwMesh.ToUnity));
        mesh.SetUVs(0, made.Uvs);
        mesh.SetTriangles(made.Triangles, 0);
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    public static Made Make()
    {
        var made = new Made();
        CoreBand(made);
        Tube(made, Centres());
        return made;
    }

    // The core: a band round the drum's axis, each ring's normal straight outward.
    static void CoreBand(Made made)
    {
        int first = made.Points.Count;
        for (int i = 0; i <= CoreSides; i++)
        {
            float a = i * 2f * Mathf.PI / CoreSides;
            var outward = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            foreach (float y in new[] { -CoreEnd, CoreEnd })
                made.Add(new Vector3(0f, y, 0.52f) + outward * Core, outward, new Vector2(a * Core, y / Pitch));
        }
        // 17 rings is CoreSides + 1: the seam ring repeats at 2π so its UVs do not wrap, and it
        // must follow CoreSides. Each ring has the band's two ends.
        made.Band(first, 17, 2);
    }

    // The centreline, wound round the drum's axis through the knots.
    static List<Vector3> Centres()
    {
        var points = new List<Vector3>();
        float s = Knots[Knots.Length - 1].y;
        // 17.758333 turns at 12 points a turn is 213.1, rounded up to 214 segments and 215 points.
        int total = Mathf.CeilToInt(s * PerTurn);
        for (int i = 0; i <= total; i++)
        {
            float v = s * i / total, a = Start + v * 2f * Mathf.PI;
            (float y, float r) = At(v);
            // The lie drifts along the drum and swells out a little, faded in away from the ends, so the turns
            // are not copies of each other.
            float fade = Mathf.Clamp01(Mathf.Min(v, s - v) / 0.3f);
            // The drift never carries the rope past either end of the drum.
            y = Mathf.Clamp(y + fade * WanderAlong * Mathf.Sin(a + 1.3f * v), -Reach, Reach);
            r += fade * (WanderOut * Mathf.Sin(2f * a + 0.7f * v) + WanderOut * Mathf.Sin(0.9f * v + 0.4f));
            points.Add(new Vector3(r * Mathf.Cos(a), y, 0.52f + r * Mathf.Sin(a)));
        }
        return points;
    }

    // The position along the drum and the radius at a turn: between knots, linearly interpolated.
    static (float y, float r) At(float s)
    {
        int i = 0;
        while (i + 2 < Knots.Length && s > Knots[i + 1].y) i++;
        var (y0, x0, z0) = Knots[i];
        var (y1, x1, z1) = Knots[i + 1];
        float f = Mathf.Clamp01((s - y0) / (y1 - y0));
        return (Mathf.Lerp(x0, x1, f), Mathf.Lerp(z0, z1, f));
    }

    public sealed class Made
    {
        public readonly List<Vector3> Points = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<int> Triangles = new List<int>();

        public void Add(Vector3 point, Vector3 normal, Vector2 uv)
        {
            Points.Add(point);
            Normals.Add(normal);
            Uvs.Add(uv);
        }

        public void Band(int first, int rings, int size)
        {
            for (int r = 0; r + 1 < rings; r++)
                for (int i = 0; i + 1 < size; i++)
                {
                    // Each quad joins point i of one ring to the next ring, as two triangles
                    // sharing the a-q diagonal.
                    int a = first + r * size + i, p = a + size, q = p + 1, b = a + 1;
                    Triangles.AddRange(new[] { a, p, q, a, q, b });
                }
        }
    }

    // A ring of the tube round each centre.
    static void Tube(Made made, List<Vector3> centres)
    {
        int first = made.Points.Count;
        float travelled = 0f;
        for (int i = 0; i < centres.Count; i++)
        {
            travelled += i > 0 ? (centres[i] - centres[i - 1]).magnitude : 0f;
            // The ends take a one-sided difference, since they have no neighbour beyond.
            Vector3 across = centres[i], ahead = (centres[Mathf.Min(i + 1, centres.Count - 1)]
                                                  - centres[Mathf.Max(i - 1, 0)]).normalized;
            // Outward is the centre's offset from the drum's axis, up is square to it and the way ahead, and
            // side is square to both, so the cross-section stays upright along the whole run.
            Vector3 outward = new Vector3(across.x, 0f, across.z - 0.52f).normalized;
            Vector3 up = Vector3.Cross(ahead, outward).normalized;
            Vector3 side = Vector3.Cross(up, ahead);
            // Sides + 1 points: the seam repeats, so v runs 0 to 2 without wrapping.
            for (int j = 0; j <= Sides; j++)
            {
                float a = j * 2f * Mathf.PI / Sides;
                Vector3 normal = side * Mathf.Cos(a) + up * Mathf.Sin(a);
                // u is the distance travelled along the rope, so the texture does not stretch
                // where turns are wider.
                made.Add(across + normal * Rope, normal, new Vector2(travelled, 2f * j / Sides));
            }
        }
        made.Band(first, centres.Count, Sides + 1);
    }
}
