using UnityEngine;

namespace Broadside;

/// A roofed run's rail path as a line of arc length: the points it bends
/// at, the distance along it to each, and the gaps cut into it.
public sealed class KwRoofRun
{
    /// How far off the line a point may lie and still be placed on it.
    public const float Reach = 0.25f;
    /// <summary>
    /// The point the inward side is judged against; Inward turns each span's normal toward it.
    /// </summary>
    private readonly Vector2 middle;

    /// Along-ranges cut around each gap point that lies on the line.
    public System.Collections.Generic.List<Vector2> Gaps { get; }
        = new System.Collections.Generic.List<Vector2>();

    public KwRoofRun(
        System.Collections.Generic.List<Vector2> points, Vector2 middle,
        System.Collections.Generic.IEnumerable<Vector2> gaps)
    {
        Points = points;
        this.middle = middle;
        // Along starts at zero and gains one entry per point, so Along[i] is the distance to
        // Points[i] and Length is the last entry.
        Along = new System.Collections.Generic.List<float> { 0f };
        for (int i = 1; i < points.Count; i++)
            Along.Add(Along[i - 1] + (points[i] - points[i - 1]).magnitude);
        // A gap farther than Reach from every span is dropped, not clamped; each kept gap spans
        // 0.6 m either side, clipped to 0..Length.
        foreach (var gap in gaps)
        {
            var at = Place(gap);
            if (at != null)
                Gaps.Add(new Vector2(Mathf.Max(0f, at.Value - 0.6f),
                    Mathf.Min(Length, at.Value + 0.6f)));
        }
    }

    /// The walked path, world x/z.
    public System.Collections.Generic.List<Vector2> Points { get; }

    /// Distance along the line, cumulative per point.
    public System.Collections.Generic.List<float> Along { get; }

    /// The whole length of the line, in metres.
    public float Length => Along[Along.Count - 1];

    /// Where a point lies along the line, measured in metres, on the
    /// nearest span; null if it lies beyond Reach of every span.
    public float? Place(Vector2 point)
    {
        float? best = null;
        // The reach shrinks to each accepted distance, so a later span wins only if strictly no
        // farther; ties keep the earlier span.
        float reach = Reach;
        for (int i = 0; i + 1 < Points.Count; i++)
        {
            // The letter is not read here; the segment is used only for its nearest point.
            var span = new KwRoofSegment('f', Points[i], Points[i + 1]);
            var closest = span.Nearest(point);
            float distance = (closest - point).magnitude;
            if (distance > reach)
                continue;
            reach = distance;
            // Distance to the span's start plus the way along it, e.g. Along[i] = 3 and 0.4 m in
            // gives 3.4.
            best = Along[i] + (closest - Points[i]).magnitude;
        }
        return best;
    }

    /// The points where the line turns by more than the angle, with both
    /// ends always included.
    public System.Collections.Generic.List<int> Corners(float angle)
    {
        // Index 0 and the last index are always corners, so a two-point line gives [0, 1].
        var corners = new System.Collections.Generic.List<int> { 0 };
        for (int i = 1; i + 1 < Points.Count; i++)
            if (Vector2.Angle(Way(i - 1), Way(i)) > angle)
                corners.Add(i);
        corners.Add(Points.Count - 1);
        return corners;
    }

    /// The pieces of span i left after cutting out each of the gaps;
    /// slivers a centimetre long or less are dropped.
    public System.Collections.Generic.List<Vector2> Pieces(int i)
    {
        var pieces = new System.Collections.Generic.List<Vector2>
        {
            new Vector2(Along[i], Along[i + 1])
        };
        foreach (var gap in Gaps)
        {
            var cut = new System.Collections.Generic.List<Vector2>();
            foreach (var span in pieces)
            {
                // A cut leaves the left part when the gap starts more than a centimetre past the
                // piece's start, and the right part when it ends more than a centimetre short of
                // its end.
                if (gap.x > span.x + 0.01f)
                    cut.Add(new Vector2(span.x, Mathf.Min(span.y, gap.x)));
                if (gap.y < span.y - 0.01f)
                    cut.Add(new Vector2(Mathf.Max(span.x, gap.y), span.y));
            }
            // Each gap cuts the pieces the previous gaps left, so overlapping gaps are handled one
            // after another.
            pieces = cut.FindAll(p => p.y - p.x > 0.01f);
        }
        return pieces;
    }

    /// The span a place lies in — the first whose end it reaches.
    public int Segment(float at)
    {
        // The last span is never tested, so any place past the second-to-last point, or beyond
        // Length, falls to it.
        for (int i = 0; i + 2 < Points.Count; i++)
            if (at <= Along[i + 1])
                return i;
        // Clamped to 0 so a line of one point still yields span 0.
        return Mathf.Max(0, Points.Count - 2);
    }

    /// The point that many metres along span i.
    public Vector2 At(int i, float at)
    {
        float span = Along[i + 1] - Along[i];
        // A span under 1e-5 m returns its start rather than dividing by near zero.
        return Vector2.Lerp(Points[i], Points[i + 1],
            span > 1e-5f ? (at - Along[i]) / span : 0f);
    }

    /// The unit facing along span i.
    public Vector2 Way(int i) => (Points[i + 1] - Points[i]).normalized;

    /// The inward side of a span: the one turned toward the middle.
    public Vector2 Inward(int i)
    {
        var along = Way(i);
        var normal = new Vector2(-along.y, along.x);
        var mid = (Points[i] + Points[i + 1]) / 2f;
        // A span whose midpoint sees the middle straight along the span gets the left-hand normal,
        // as the dot is zero.
        return Vector2.Dot(normal, middle - mid) >= 0f ? normal : -normal;
    }
}
