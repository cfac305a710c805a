using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Turning a profile into metal.
///
/// A cannon is a revolved section — a profile swung round the bore line —
/// so the metal of it is a lathe.
/// </summary>
public static class KwCannonParts
{
    /// <summary>
    /// Swings the outline round the X axis in the given number of sides,
    /// capping both ends where they stand off the axis.
    /// </summary>
    public static void Lathe(MeshBuilder b, Vector3 at,
        IReadOnlyList<Vector2> outline, int sides)
    {
        // An outline of n points gives n - 1 bands of quads; it needs at least one point or the
        // caps fail.
        for (var i = 0; i + 1 < outline.Count; i++)
        {
            for (var s = 0; s < sides; s++)
            {
                Quad(b, at, outline[i], outline[i + 1],
                    (float)s / sides, (float)(s + 1) / sides);
            }
        }

        Cap(b, at, outline[0], sides);
        Cap(b, at, outline[outline.Count - 1], sides);
    }

    public static void Ball(MeshBuilder b, Vector3 centre, float radius,
        int bands = 6, int sides = 10)
    {
        var profile = new Vector2[bands + 1];

        for (var i = 0; i <= bands; i++)
        {
            // From 0 to π: the profile runs from -radius on the axis, round, to +radius on the
            // axis.
            var ribs = Mathf.PI * i / bands;

            // Turned a half circle about the bore line.
            profile[i] = new Vector2(
                -radius * Mathf.Cos(ribs),
                radius * Mathf.Sin(ribs));
        }

        // Both ends of the ball profile lie on the axis, so Cap draws no lids.
        Lathe(b, centre, profile, sides);
    }

    /// <summary>A short log along the bore at its face.</summary>
    public static void Bore(MeshBuilder b, float face, float radius)
        => Solid.Log(b, new Vector3(face - 0.030f, 0, 0),
            new Vector3(face + 0.003f, 0, 0), radius, 10);

    /// <summary>Running across the gun, along Y: the gun elevates about this.</summary>
    public static void Trunnions(MeshBuilder b, float radius, float half)
        => Solid.Log(b, new Vector3(0, -half, 0), new Vector3(0, half, 0), radius, 10);

    /// <summary>
    /// A ring at each side of the pivot, facing across.
    /// </summary>
    public static void CapSquares(MeshBuilder b, Vector3 pivot, float y, float radius, float tube)
    {
        foreach (var side in Sides)
        {
            KwRound.Ring(b, pivot + new Vector3(0, side * y, 0),
                Across, radius, tube, 10, 4);
        }
    }

    private static readonly float[] Sides = { 1, -1 };
    private static readonly Vector3 Across = new(0, 1, 0);

    private static void Quad(MeshBuilder b, Vector3 at,
        Vector2 p, Vector2 q, float s0, float s1)
    {
        var ring = new List<Vector3>
        {
            Rim(at, p, s0), Rim(at, q, s0), Rim(at, q, s1), Rim(at, p, s1)
        };

        // U coordinate along the profile, from the mean of each point's x and radius.
        var u0 = (p.x + p.y) * 0.5f;
        var u1 = (q.x + q.y) * 0.5f;

        b.Polygon(ring, new List<Vector2>
        {
            new(u0, s0), new(u1, s0), new(u1, s1), new(u0, s1)
        });
    }

    private static void Cap(MeshBuilder b, Vector3 at, Vector2 p, int sides)
    {
        // A point on the axis needs no lid; it would be a polygon of zero size.
        if (p.y < 0.0001f)
        {
            return;
        }

        var ring = new List<Vector3>();

        for (var s = 0; s < sides; s++)
        {
            ring.Add(Rim(at, p, (float)s / sides));
        }

        b.Polygon(ring, Solid.Planar(ring));
    }

    private static Vector3 Rim(Vector3 at, Vector2 p, float share)
    {
        // A share of 0 to 1 is one turn; the seam at 1 coincides with 0.
        var around = share * 2 * Mathf.PI;

        return at + new Vector3(
            p.x,
            p.y * Mathf.Cos(around),
            p.y * Mathf.Sin(around));
    }
}
