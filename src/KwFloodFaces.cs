using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

// the shapes the standing water is drawn with: the chord of a hull section at a level, and the section cut between
// two levels, both pulled a little way toward the section's middle
public static class KwFloodFaces
{
    private const float Inset = 0.1f;
    private const float Lift = 0.01f;
    private const float Narrowest = 0.15f;

    // the section's chord at the plane perpendicular to `up` offset by `level` along it, its outermost intersections
    // along the chord's own direction
    public static bool Chord(Vector2[] shape, float z, Vector3 up, float level, out Vector3 port, out Vector3 starboard)
    {
        port = Vector3.zero;
        starboard = Vector3.zero;
        // Turns the three-dimensional plane into a line in this section's plane at position z.
        float value = level - up.z * z;
        float lo = float.MaxValue, hi = float.MinValue;
        Vector2 loPoint = Vector2.zero, hiPoint = Vector2.zero;
        Vector2 axis = new Vector2(up.y, -up.x).normalized;   // the way the chord stretches across the section
        for (int k = 0; k < shape.Length; k++)
        {
            Vector2 a = shape[k], b = shape[(k + 1) % shape.Length];
            float fa = up.x * a.x + up.y * a.y - value, fb = up.x * b.x + up.y * b.y - value;
            // Edges not crossing the plane are skipped; a vertex exactly on it counts as the
            // non-negative side.
            if ((fa < 0) == (fb < 0)) continue;

            Vector2 at = Vector2.Lerp(a, b, fa / (fa - fb));
            float along = Vector2.Dot(at, axis);   // the chord's own sense, not the ship's port (the roll may carry `up` to starboard)
            if (along < lo) { lo = along; loPoint = at; }
            if (along > hi) { hi = along; hiPoint = at; }
        }
        // A chord must leave at least Narrowest after both ends are pulled in by Inset.
        if (hi - lo < 2 * Inset + Narrowest) return false;   // a sliver of section: too narrow to draw

        // shrunk a little way toward the section's middle, lifted along the normal
        Vector3 lifted = up * Lift;
        port = new Vector3(loPoint.x + axis.x * Inset, loPoint.y + axis.y * Inset, z) + lifted;
        starboard = new Vector3(hiPoint.x - axis.x * Inset, hiPoint.y - axis.y * Inset, z) + lifted;
        return true;
    }

    // the section below the plane offset `high` along `up` and, when floored, above the one offset `low`, its
    // corners pulled by Inset toward its middle (halfway for corners nearer than twice that)
    private static readonly List<Vector2> Kept = new(), Cut = new();

    public static void Face(Vector2[] shape, float z, Vector3 up, float high, float low, bool floored,
                            List<Vector3> corners)
    {
        corners.Clear();
        Kept.Clear(); Kept.AddRange(shape);
        // Keeps the part below the water plane: negated, up·p is at most high.
        Clip(Kept, -up.x, -up.y, -(high - up.z * z));
        if (floored) Clip(Kept, up.x, up.y, low - up.z * z);
        // A face clipped to fewer than three corners leaves corners empty.
        if (Kept.Count < 3) return;

        Vector2 middle = Vector2.zero;
        // The vertex average, not the area centroid.
        foreach (var p in Kept) middle += p / Kept.Count;
        foreach (var p in Kept)
        {
            // Small faces are halved toward the middle instead, so corners never cross over it.
            Vector2 moved = Vector2.Distance(p, middle) > 2 * Inset ? Vector2.MoveTowards(p, middle, Inset) : Vector2.Lerp(p, middle, 0.5f);
            corners.Add(new Vector3(moved.x, moved.y, z));
        }
    }

    // intersected with the half plane a*x + b*y >= c (a polygon clip)
    private static void Clip(List<Vector2> polygon, float a, float b, float c)
    {
        Cut.Clear();
        for (int k = 0; k < polygon.Count; k++)
        {
            Vector2 at = polygon[k], nextAt = polygon[(k + 1) % polygon.Count];
            float value = a * at.x + b * at.y - c, nextValue = a * nextAt.x + b * nextAt.y - c;
            if (value >= 0) Cut.Add(at);
            if ((value >= 0) != (nextValue >= 0)) Cut.Add(Vector2.Lerp(at, nextAt, value / (value - nextValue)));
        }
        polygon.Clear();
        polygon.AddRange(Cut);
    }
}
