using UnityEngine;

namespace Broadside;

/// The size of a sail and the shape it wants to be, said once. A square or a fore-and-aft sail fills its
/// aspect; a spanker sets on a gaff whose peak stops short; a jib on a stay at an angle, whose shape is the
/// square the sheet corner and the stay pull out of it.
public readonly struct KwSailFrame {
    /// The aspect ratio snaps to a multiple of this in log space, so two sails cut to nearly the same size
    /// are the same truth and the same bundle and the same cut.
    private const float AspectStep = 0.08f;

    /// A jib's angle steps to a multiple of this, in degrees, and is kept clear of both the head and the beam.
    private const float AngleStep = 3f;

    /// The cut leaves every sheet corner this far from the edge of the square it is cut from; the shape is
    /// drawn that much small, so it never reaches the frame.
    private const float JibSide = 0.03f;
    /// <summary>
    /// The head corner stops this far below the top of its square; the foot lies on the bottom edge
    /// with no margin there.
    /// </summary>
    private const float JibHead = 0.03f;

    /// `shape` is canvas-relative: 0 square, 1 triangular, 2 a spanker's trapezium on a gaff at its top edge.
    /// `scale` is the armed size of a jib; 0 lets a saved jib fill its own square.
    public int Shape { get; }

    public float Aspect { get; }

    /// A jib's angle, in degrees, between its foot and its stay at the corner T0. 90 is
    /// square; any other sail is given 90.
    public float Angle { get; }

    public float Scale { get; }

    private KwSailFrame(int shape, float aspect, float angle, float scale)
    { Shape = shape; Aspect = aspect; Angle = angle; Scale = scale; }

    /// Whatever the canvas shows, so its proportion and its frame need no asking again.
    public static KwSailFrame Of(int shape, float width, float height, float angle = 90f, float metres = 0f)
    {
        // The same test as Jib, so a triangle asked for at 89.5 degrees or more is an ordinary
        // triangle and is given 90.
        bool jib = shape == KwSailState.Triangular && angle < 89.5f;
        // A jib snaps its ratios finer than AspectStep; snapped is the step for the angle.
        float step = jib ? 0.02f : AspectStep;
        float snapped = jib ? 1f : AngleStep;
        // Both sides are floored at 0.1 so the logarithm in Stepped never sees zero. Width 3 and
        // height 2 give 1.5, ln 0.405, 5.07 steps, rounded to 5, so exp(0.4) ≈ 1.492.
        float aspect = Stepped(Mathf.Max(width, .1f) / Mathf.Max(height, .1f), step);
        // 89 rounds to 90 and is clamped back to 88, so a jib stays a jib after the snap.
        float cut = jib ? Mathf.Clamp(Mathf.Round(angle / snapped) * snapped, 15f, 88f) : 90f;
        // Zero unless a length over 0.1 is given, and zero lets the jib fill its square.
        float scale = jib && metres > .1f ? Stepped(Mathf.Max(height, .1f) / metres, step) : 0f;
        return new KwSailFrame(Mathf.Clamp(shape, KwSailState.Square, KwSailState.Spanker), aspect, cut, scale);
    }

    /// <summary>
    /// Rounding in log space makes every step the same proportion, about 8.3% apart at 0.08, and
    /// treats a ratio and its inverse alike. The ratio must be positive.
    /// </summary>
    private static float Stepped(float ratio, float step)
        => Mathf.Exp(Mathf.Round(Mathf.Log(ratio) / step) * step);

    /// What decides whether a sail's cut shape is the one asked for. Only a jib lets its scale in, so a
    /// course or a square sail keeps the key it had before jibs.
    public string Key => Shape + ":" + Aspect.ToString("0.###") + ":" + Angle.ToString("0")
        + (Jib ? ":" + Scale.ToString("0.###") : "");

    /// Whether this is a jib, cut to its own angle, rather than an ordinary sail.
    public bool Jib => Shape == KwSailState.Triangular && Angle < 89.5f;

    /// A draw position made relative to the drawn shape's own square instead of the article's. For a sail
    /// it is scaled by the aspect; a jib's shape is drawn inside that square, and every
    /// other position an eye or an emblem is written at follows it there.
    public Vector2 On(float x, float y)
    {
        if (!Jib) return new Vector2(x * Aspect, y);
        (float scale, float low) = JibFit;
        // Undoes JibFit: T0 goes to (0, 0), T1 to (Aspect, 0) and T2 to (cosθ, sinθ).
        return new Vector2((x - low) / scale, y / scale);
    }

    /// The sail's boundary corner by corner, in order round its outline. A square sail is all four corners
    /// of its square; a triangular one is the two corners of its foot and its single upper corner; a
    /// spanker's top edge runs down from the higher corner to the gaff's peak.
    public Vector2[] Corners => Shape switch
    {
        KwSailState.Square => new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
        KwSailState.Triangular => Jib ? JibCorners : new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f) },
        KwSailState.Spanker => new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, KwSailCanvas.Gaff(0f)) },
        _ => new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
    };

    /// A jib's scale and the left offset of its shape inside its own square, so that its two edges from
    /// the shared corner make the cut angle and no corner reaches the frame.
    (float Scale, float Low) JibFit
    {
        get
        {
            float angle = Angle * Mathf.Deg2Rad;
            // The head leans forward by cosθ, so the wider of the foot and that lean sets the
            // width. Aspect 1 at 60°: across 1, rise 0.866, fit = min(0.94, 1.12) = 0.94, low
            // 0.03.
            float across = Mathf.Max(Aspect, Mathf.Cos(angle));
            float rise = Mathf.Sin(angle);
            float fit = Mathf.Min((1f - 2f * JibSide) / across, (1f - JibHead) / rise);
            // An armed scale can shrink the jib but never push it past the margins.
            float scale = Scale > 0f ? Mathf.Min(Scale, fit) : fit;
            // The shape is centred across its square; low is half the width left over.
            return (scale, (1f - scale * across) / 2f);
        }
    }

    /// T0 at the foot's start, T1 at its end, T2 the head: T1 − T0 = (scale·aspect, 0) and
    /// T2 − T0 = scale·(cosθ, sinθ).
    Vector2[] JibCorners
    {
        get
        {
            (float scale, float low) = JibFit;
            float angle = Angle * Mathf.Deg2Rad;
            return new[]
            {
                new Vector2(low, 0f),
                new Vector2(low + scale * Aspect, 0f),
                new Vector2(low + scale * Mathf.Cos(angle), scale * Mathf.Sin(angle)),
            };
        }
    }

    /// The smallest rectangle the ship must seat the sail on to show it whole: the width and the height of
    /// its own shape, for a jib the square its sheet corner and stay pull out of its own.
    public Rect Box
    {
        get
        {
            Vector2[] edge = Corners;
            Vector2 low = edge[0], high = edge[0];
            // The bounding box of the corners, in the frame's own units.
            foreach (Vector2 c in edge) { Vector2 at = Vector2.Min(low, c); high = Vector2.Max(high, c); low = at; }
            return Rect.MinMaxRect(low.x, low.y, high.x, high.y);
        }
    }

    /// The sail's least extent: for a triangular sail twice the room Middle gives, otherwise the smaller
    /// of its aspect and its height, a spanker's height being its gaff's.
    public float Least
    {
        get
        {
            // Middle's radius is nine tenths of the incircle's, so this is nine tenths of its
            // diameter.
            if (Shape == KwSailState.Triangular) return 2f * Middle.Area;
            return Mathf.Min(Aspect, Shape == KwSailState.Spanker ? KwSailCanvas.Gaff(0f) : 1f);
        }
    }

    /// <summary>
    /// In the frame's own units, not those of On; a triangle balances on its corners' centroid.
    /// </summary>
    public Vector2 Split => Shape switch
    {
        KwSailState.Square => new Vector2(.5f, .5f),
        KwSailState.Triangular => Centroid(Corners),
        KwSailState.Spanker => new Vector2(.5f, .45f),
        _ => new Vector2(.5f, .5f),
    };

    /// <summary>
    /// Reads only the first three corners; only a triangle comes here.
    /// </summary>
    private static Vector2 Centroid(Vector2[] c) => (c[0] + c[1] + c[2]) / 3f;

    /// The triangle's incentre and nine tenths of its incircle radius, in the units of On. Any other
    /// sail gives a point near its middle and three tenths of its least extent.
    public (Vector2 Center, float Area) Middle
    {
        get
        {
            if (Shape != KwSailState.Triangular)
                return (Shape == KwSailState.Square ? On(.5f, .5f) : On(.5f, .44f), .3f * Mathf.Min(Aspect, Shape == KwSailState.Spanker ? KwSailCanvas.Gaff(0f) : 1f));
            Vector2[] c = Corners;
            // Taken into On's units so lengths and area are measured in the sail's true
            // proportions.
            Vector2 a = On(c[0].x, c[0].y), b = On(c[1].x, c[1].y), d = On(c[2].x, c[2].y);
            float ab = (b - a).magnitude, bc = (d - b).magnitude, ca = (a - d).magnitude;
            float per = ab + bc + ca;
            // Half the absolute cross product, which is the triangle's area.
            float twice = .5f * Mathf.Abs((b.x - a.x) * (d.y - a.y) - (d.x - a.x) * (b.y - a.y));
            // The incentre weights each corner by the side facing it, and the inradius is area
            // over half the perimeter. A 3-4-5 triangle has area 6 and perimeter 12, so inradius 1
            // and a returned 0.9.
            return ((a * bc + b * ca + d * ab) / per, 1.8f * twice / per);
        }
    }

    /// How deep a point lies inside a polygon: its least signed distance to the lines of its edges,
    /// positive inside when the outline winds counter-clockwise.
    public static float Inside(Vector2[] edge, Vector2 p)
    {
        float nearest = float.MaxValue;
        for (int i = 0; i < edge.Length; i++)
        {
            Vector2 a = edge[i];
            // Two equal consecutive corners give a zero direction, so that edge reads 0 and caps
            // the depth there.
            Vector2 dir = (edge[(i + 1) % edge.Length] - a).normalized;
            // The left normal points inward on a counter-clockwise outline. Distances are to whole
            // lines, not segments; an empty outline gives float.MaxValue.
            nearest = Mathf.Min(nearest, Vector2.Dot(p - a, new Vector2(-dir.y, dir.x)));
        }
        return nearest;
    }
}
