using UnityEngine;

namespace Broadside;

/// The barrier that keeps a square sail's cloth clear of the mast.
public sealed class KwSailClear
{
    /// <summary>
    /// How far the barrier stands off the mast's own radius, and the thickness of the last band the
    /// cloth is let into before it is held.
    /// </summary>
    public const float Margin = 0.04f;
    /// <summary>
    /// The length over which a point inside the margin is eased onto the floor; smaller gives a
    /// harder edge.
    /// </summary>
    public const float Feather = 0.04f;

    /// How far past the quarter to go before it is the full width; abaft that it is the parabola.
    private const float Faces = 1.25f;

    private readonly float axis;
    private readonly float clear;
    private readonly float band;
    private readonly float drape;

    private KwSailClear(float axis, float clear, float span)
    {
        this.axis = axis;
        this.clear = clear;
        // Past this sideways distance the floor starts to fall away; with a widest triangle of 0.4
        // and a clear of 0.3 the band is 0.3 + 1.25 × 0.4 = 0.8.
        band = clear + Faces * span;
        // Kept above zero, since Kept divides by twice this.
        drape = Mathf.Max(span, 0.05f);
    }

    public float Axis => axis;
    public float Clear => clear;

    /// The barrier for a square sail, from its slack and full shapes; null for any other sail.
    public static KwSailClear Of(KwSailLayout s, Vector3[] slack, Vector3[] full, int[] triangles)
    {
        // Also null when the two shapes differ in point count, so both can be measured over the
        // same triangles.
        if (!s.Square || slack.Length == 0 || full.Length != slack.Length) return null;
        Vector3 o = s.ClothOrigin;
        // The lower of the two shapes sets where the mast radius is taken, so the barrier holds
        // for either shape.
        float foot = o.z + Mathf.Min(Lowest(slack), Lowest(full));
        float span = Mathf.Max(Span(slack, triangles), Span(full, triangles));
        // The axis is the negated cloth origin x, in the frame Keep compares heights in.
        return new KwSailClear(-o.x, KwMastTops.RadiusAt(s.Mast, foot) + Margin, span);
    }

    /// Push points that come too close to the mast back out past the barrier.
    public void Keep(Vector3[] points)
    {
        // The feather starts outside the clear line: the fabric stops a margin above the mast.
        float line = clear + Margin;
        for (int i = 0; i < points.Length; i++)
        {
            float front = points[i].z - axis;
            // Points already past the feather's start are left exactly where they are.
            if (front >= line) continue;
            points[i].z = axis + Kept(front, Mathf.Abs(points[i].x));
        }
    }

    /// Amidships the height until the sway has paid it; on past it, down under the parabola the deeper the side, and a small margin under that so the rings below can lift off it.
    private float Kept(float front, float side)
    {
        float reach = side - band;
        // Worked example: with clear 0.3, drape 0.4 and a point 0.4 past the band, the floor is
        // 0.3 − 0.16 / 0.8 = 0.1.
        float floor = reach <= 0f ? clear : clear - reach * reach / (2f * drape);
        float gap = front - floor;
        // At a gap equal to the margin both branches give the same height, so the cloth has no
        // step; a point far inside comes to rest just above the floor, never below it.
        return gap >= Margin ? front : floor + Margin * Mathf.Exp((gap - Margin) / Feather);
    }

    /// The lowest height of any of the points.
    private static float Lowest(Vector3[] points)
    {
        float lowest = float.MaxValue;
        // With no points this stays float.MaxValue; Of returns before that can happen.
        foreach (Vector3 p in points) lowest = Mathf.Min(lowest, p.y);
        return lowest;
    }

    /// The widest sideways stretch of any one triangle of the sheet.
    private static float Span(Vector3[] points, int[] triangles)
    {
        float span = 0f;
        // Any trailing indices short of a full triangle are skipped.
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            float a = points[triangles[i]].x, b = points[triangles[i + 1]].x, c = points[triangles[i + 2]].x;
            span = Mathf.Max(span, Mathf.Max(a, Mathf.Max(b, c)) - Mathf.Min(a, Mathf.Min(b, c)));
        }
        return span;
    }
}
