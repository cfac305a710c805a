using UnityEngine;

namespace Broadside;

/// <summary>
/// Areas and extents of hull cross-sections given as closed perimeters,
/// x outward, y up.
/// </summary>
public static class KwSectionMath
{
    // Shared working buffer for the clipped ring.
    private static readonly Vector2[] clipped = new Vector2[256];

    /// <summary>
    /// Area and area centroid of the part of the cross-section where
    /// <c>a*x + b*y &lt;= c</c>. The closed perimeter is clipped to that
    /// half-plane, and the area and first moments are read off the clipped
    /// ring. The area is zero when no part of the section lies in the
    /// half-plane.
    /// </summary>
    public static float Wet(Vector2[] shape, float a, float b, float c, out Vector2 centroid)
    {
        var n = Clip(shape, a, b, c);
        var sum = 0f;
        var mx = 0f;
        var my = 0f;

        for (var i = 0; i < n; i++)
        {
            var p = clipped[i];
            // The modulo closes the ring, pairing the last point with the first.
            var q = clipped[(i + 1) % n];
            var cross = p.x * q.y - q.x * p.y;

            sum += cross;
            // The shoelace terms give the first moments; dividing by six times the signed area
            // gives the centroid whichever way the ring winds.
            mx += (p.x + q.x) * cross;
            my += (p.y + q.y) * cross;
        }

        sum *= 0.5f;
        centroid = Mathf.Abs(sum) > 1e-6f ? new Vector2(mx, my) / (6f * sum) : Vector2.zero;
        // The area is reported unsigned, while the centroid keeps the sign from the winding so it
        // stays correct.
        return Mathf.Abs(sum);
    }

    // Sutherland-Hodgman: the half-plane a*x + b*y <= c kept. Writes the
    // clipped ring into clipped and returns its length. The length is zero
    // when the half-plane misses the ring entirely.
    private static int Clip(Vector2[] shape, float a, float b, float c)
    {
        var count = 0;

        // Two slots stay free because one edge can add two points; a ring longer than the buffer
        // is cut short rather than overrun.
        for (var i = 0; i < shape.Length && count < clipped.Length - 2; i++)
        {
            var p = shape[i];
            var q = shape[(i + 1) % shape.Length];
            var pd = c - (a * p.x + b * p.y);
            var qd = c - (a * q.x + b * q.y);

            if (pd >= 0f)
            {
                clipped[count++] = p;
            }

            // Where the edge crosses the boundary line.
            if ((pd >= 0f) != (qd >= 0f))
            {
                // pd and qd have opposite signs here, so pd / (pd - qd) lies between 0 and 1.
                clipped[count++] = Vector2.Lerp(p, q, pd / (pd - qd));
            }
        }

        return count;
    }

    /// <summary>
    /// The horizontal width of the cross-section at the given height: the
    /// distance between the outermost points where its edges cross that
    /// level. Zero when the level misses the section entirely.
    /// </summary>
    public static float Breadth(Vector2[] shape, float level)
    {
        var outer = float.MaxValue;
        var inner = float.MinValue;

        for (var i = 0; i < shape.Length; i++)
        {
            var p = shape[i];
            var q = shape[(i + 1) % shape.Length];

            // Edges wholly on one side of the level are skipped, and so are flat edges, whose
            // crossing point is undefined.
            if ((p.y - level) * (q.y - level) > 0f || Mathf.Approximately(p.y, q.y))
            {
                continue;
            }

            var x = Mathf.Lerp(p.x, q.x, (level - p.y) / (q.y - p.y));

            outer = Mathf.Min(outer, x);
            inner = Mathf.Max(inner, x);
        }

        // With no crossing, outer and inner stay at their starting extremes, so the width is zero;
        // a single crossing also gives zero.
        return inner > outer ? inner - outer : 0f;
    }
}
