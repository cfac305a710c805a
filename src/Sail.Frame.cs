using UnityEngine;

namespace Broadside;

// The outline a sail's picture is laid in: its shape, its width over height,
// and for a jib (a triangle whose top leans off the upright) the angle and
// scale it is drawn at.  Values are stepped, so that near sails share a frame.
public readonly struct KwSailFrame
{
    private const float AspectStep = 0.08f;
    private const float AngleStep = 3f;
    private const float JibSide = 0.03f;
    private const float JibHead = 0.03f;

    private KwSailFrame(int shape, float aspect, float angle, float scale)
    {
        Shape = shape; Aspect = aspect; Angle = angle; Scale = scale;
    }

    public int Shape { get; }
    public float Aspect { get; }
    public float Angle { get; }
    public float Scale { get; }

    public static KwSailFrame Of(int shape, float width, float height,
        float angle = 90f, float metres = 0f)
    {
        // Only a triangle leaning at least half a degree off upright counts as a jib and gets the
        // finer steps.
        bool sliding = shape == 1 && angle < 89.5f;
        float step = sliding ? 0.02f : AspectStep;
        float holds = sliding ? 1f : AngleStep;
        // The log grid steps by ratio: with step 0.08, a ratio of 1.5 takes the nearest of e^0.4 ≈
        // 1.49 and e^0.48 ≈ 1.62, so 1.49.
        float aspect = Stepped(Mathf.Max(width, 0.1f) / Mathf.Max(height, 0.1f), step);
        // A jib's angle rounds to whole degrees and stays between 15 and 88; any other shape is
        // 90.
        float aim = sliding ? Mathf.Clamp(Mathf.Round(angle / holds) * holds, 15f, 88f) : 90f;
        float scale = sliding && metres > 0.1f
            ? Stepped(Mathf.Max(height, 0.1f) / metres, step)
            : 0f;
        return new(Mathf.Clamp(shape, 0, 2), aspect, aim, scale);
    }

    // A ratio rounded on a logarithmic grid.
    private static float Stepped(float ratio, float step)
        => Mathf.Exp(Mathf.Round(Mathf.Log(ratio) / step) * step);

    // What tells two frames apart.
    public string Key => $"{Shape}:{Aspect:0.###}:{Angle:0}"
        + (Jib ? $":{Scale:0.###}" : "");

    public bool Jib => Shape == 1 && Angle < 89.5f;

    // A point of the frame's unit box, in the sail's own measure.
    public Vector2 On(float x, float y)
    {
        if (!Jib) return new(x * Aspect, y);
        (float scale, float keel) = JibFit;
        return new((x - keel) / scale, y / scale);
    }

    // The corners in one order whatever the shape.
    public Vector2[] Corners => Shape switch
    {
        0 => [new(0, 0), new(1, 0), new(1, 1), new(0, 1)],
        1 when !Jib => [new(0, 0), new(1, 0), new(0, 1)],
        1 => JibCorners,
        _ => [new(0, 0), new(1, 0), new(1, 1), new(0, KwSailCanvas.Gaff(0))],
    };

    // The scale a jib is drawn at, and how far its foot starts from the left.
    private (float, float) JibFit
    {
        get
        {
            float radians = Angle * Mathf.Deg2Rad;
            // The foot must span both the sail's own width and the lean of its head.
            float keel = Mathf.Max(Aspect, Mathf.Cos(radians));
            float far = Mathf.Sin(radians);
            // Keeps the jib inside 94% of the box across and 97% up.
            float fits = Mathf.Min(0.94f / keel, 0.97f / far);
            float scale = Scale > 0f ? Mathf.Min(Scale, fits) : fits;
            // The leftover width is split evenly, so the foot is centred in the box.
            return (scale, (1 - scale * keel) / 2);
        }
    }

    private Vector2[] JibCorners
    {
        get
        {
            (float scale, float keel) = JibFit;
            float radians = Angle * Mathf.Deg2Rad;
            return [
                new(keel, 0),
                new(keel + scale * Aspect, 0),
                new(keel + scale * Mathf.Cos(radians), scale * Mathf.Sin(radians)),
            ];
        }
    }

    public Rect Box
    {
        get
        {
            Vector2[] pair = Corners;
            Vector2 low = pair[0], high = pair[0];
            foreach (Vector2 point in pair)
            {
                Vector2 least = Vector2.Min(low, point);
                // Low is set only after high, from the same point, so both take every corner.
                high = Vector2.Max(high, point); low = least;
            }
            return Rect.MinMaxRect(low.x, low.y, high.x, high.y);
        }
    }

    // The shape's least extent.
    public float Least
        => Shape == 1
            ? 2f * Middle.Item2
            : Mathf.Min(Aspect, Shape == 2 ? KwSailCanvas.Gaff(0) : 1);

    public Vector2 Split
        => Shape switch
        {
            0 => new(0.5f, 0.5f),
            1 => Centroid(Corners),
            _ => new(0.5f, 0.45f),
        };

    private static Vector2 Centroid(Vector2[] corners)
        => (corners[0] + corners[1] + corners[2]) / 3f;

    // The middle of the sail and the size of what fits there; for a triangle
    // its incentre.
    public (Vector2, float) Middle
    {
        get
        {
            if (Shape == 1)
            {
                Vector2[] pair = Corners;
                Vector2 A = On(pair[0].x, pair[0].y), B = On(pair[1].x, pair[1].y);
                Vector2 C = On(pair[2].x, pair[2].y);
                float a = (B - A).magnitude;
                float b = (C - B).magnitude;
                float c = (A - C).magnitude;
                float sum = a + b + c;
                float area = 0.5f * Mathf.Abs((B.x - A.x) * (C.y - A.y)
                    - (C.x - A.x) * (B.y - A.y));
                // The incentre weighs each corner by the opposite side; 1.8 times area over
                // perimeter is 0.9 of the inradius doubled.
                return ((A * b + B * c + C * a) / sum,
                    1.8f * area / sum);
            }
            return (Shape == 2 ? On(0.5f, 0.44f) : On(0.5f, 0.5f),
                0.3f * Mathf.Min(Aspect, Shape == 2 ? KwSailCanvas.Gaff(0) : 1));
        }
    }

    // How far a point lies inside the outline: the least distance to its
    // edges, negative outside.
    public static float Inside(Vector2[] edge, Vector2 p)
    {
        float least = float.MaxValue;
        for (int at = 0; at < edge.Length; at++)
        {
            Vector2 start = edge[at];
            // The inward normal is the left of each edge, so the edge must run anticlockwise for
            // the sign to hold.
            Vector2 direction = (edge[(at + 1) % edge.Length] - start).normalized;
            least = Mathf.Min(least,
                Vector2.Dot(p - start, new(-direction.y, direction.x)));
        }
        return least;
    }
}
