using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
/// <summary>
/// The openings a hole leaves in a slab, read where the hole meets it, as
/// rectangles in the slab's own 2D coordinates about its centre.
/// </summary>
public static class KwHoleGaps
{
    /// <summary>How squarely a hole's normal has to cross the slab's thin axis for the hole to be read against it.</summary>
    private const float Facing = 0.5f;
    /// <summary>How far off the slab's plane, along its thin axis, a hole's centre can sit and still be read against it.</summary>
    private const float Near = 0.25f;
    /// <summary>Gaps narrower or shorter than this are dropped.</summary>
    private const float Least = 0.02f;

    /// <summary>The fractions of the outline's widest half-width that <see cref="Passage"/> tries, one rect each.</summary>
    private static readonly float[] Widths = {0.35f, 0.6f, 0.85f};

    /// <summary>
    /// Rects about the outline's centre that stay inside it: one for each of
    /// <see cref="Widths"/>, each as tall as still fits, searched up to
    /// <paramref name="reach"/>.
    /// </summary>
    public static List<Rect> Passage(List<Vector2> outline, float reach)
    {
        List<Rect> gaps = new List<Rect>();
        float widest = 0f;
        // Measured about the origin, so the outline has to be centred already, as Of does by
        // subtracting mid.
        foreach (Vector2 p in outline) widest = Mathf.Max(widest, Mathf.Abs(p.x));
        foreach (float f in Widths)
        {
            // With the widest half-width 1.0, the half-widths tried are 0.35, 0.6 and 0.85.
            float hw = widest * f;
            float height = Tallest(outline, hw, reach);
            if (hw < Least || height < Least) continue; // too thin to count
            gaps.Add(Rect.MinMaxRect(-hw, -height, hw, height));
        }
        return gaps;
    }

    /// <summary>
    /// The gaps <paramref name="hole"/> leaves in <paramref name="slab"/>, in the
    /// slab's 2D coordinates about its centre: none when the hole is out of reach,
    /// doesn't face across the slab, or sits too far off its plane.
    /// </summary>
    public static List<Rect> Of(KwHoleSlab slab, KwHoleShape hole)
    {
        List<Rect> all = new List<Rect>();
        Vector3 along = slab.Axis(slab.Thin);
        Vector3 to = slab.Centre - hole.Centre;
        // The slab's half-diagonal plus the hole's reach, the farthest they can be apart and still
        // meet.
        float reach = slab.Half.magnitude + hole.Reach;
        // With unit vectors, Facing 0.5 means the hole's normal lies within 60° of the thin axis.
        if (to.sqrMagnitude > reach * reach || Mathf.Abs(Vector3.Dot(hole.Normal, along)) < Facing || Mathf.Abs(Vector3.Dot(to, along)) > Near)
            return all;
        // The outline seen on the slab, about the hole's own centre there.
        Vector2 mid = Seen(slab, hole.Centre);
        // The slab's own extent in the same 2D coordinates: a gap that misses it is dropped.
        Rect box = Rect.MinMaxRect(-slab.Half[slab.A], -slab.Half[slab.B], slab.Half[slab.A], slab.Half[slab.B]);
        // Outline points are laid on the hole's plane, seen on the slab, then recentred on mid so
        // Passage can build rects about the origin.
        foreach (Rect portion in Passage(hole.Outline.ConvertAll(p => Seen(slab, hole.Point(p, 0f))).ConvertAll(p => p - mid), hole.Reach))
        {
            if (!Carried(slab, hole, portion, mid, out Rect gap)) continue;
            // A gap is kept if it overlaps the slab at all. It is not clipped to the slab's
            // extent.
            if (gap.Overlaps(box)) all.Add(gap);
        }
        return all;
    }

    /// <summary>
    /// Where the portion <paramref name="r"/> lands on the slab: each of its corners
    /// is taken back onto the hole, followed along the hole's normal to where it
    /// enters and leaves the slab's thickness (held to a short reach either side),
    /// and the rect around all of that, shifted by <paramref name="mid"/>, is the
    /// gap. False when no corner's path meets the slab within that reach.
    /// </summary>
    private static bool Carried(KwHoleSlab slab, KwHoleShape hole, Rect r, Vector2 mid, out Rect gap)
    {
        Vector3 horizontal = slab.Axis(slab.A);
        Vector3 vertical = slab.Axis(slab.B);
        Vector3 through = slab.Axis(slab.Thin);
        // n is at least 0.5 in size, because Of only calls here after the Facing check. The
        // divisions below therefore never divide by zero.
        float n = Vector3.Dot(hole.Normal, through);
        float half = slab.Half[slab.Thin];
        // The hole's along and up seen on the slab, as a 2x2 inverted below to take
        // a slab point back into the hole's own frame.
        float axA = Vector3.Dot(hole.Along, horizontal), axB = Vector3.Dot(hole.Along, vertical);
        float upA = Vector3.Dot(hole.Up, horizontal), upB = Vector3.Dot(hole.Up, vertical);
        // This inverts corner = via.x·(axA,axB) + via.y·(upA,upB), mapping a slab point back to
        // hole coordinates.
        float det = axA * upB - upA * axB;
        // How far one unit along the hole's normal moves a point across the slab's face.
        Vector2 ray = new Vector2(Vector3.Dot(hole.Normal, horizontal), Vector3.Dot(hole.Normal, vertical));
        Vector2 lo = Vector2.positiveInfinity, hi = Vector2.negativeInfinity;
        bool touches = false; // whether any corner's path meets the slab within the reach allowed.
        foreach (Vector2 corner in new[] { r.min, r.max, new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMin) })
        {
            Vector2 via = Mathf.Abs(det) > 1e-4f
                ? new Vector2(upB * corner.x - upA * corner.y, axA * corner.y - axB * corner.x) / det
                : Vector2.zero; // A hole seen edge-on can't be solved for: its centre stands in rather than a NaN.
            float depth = Vector3.Dot(hole.Point(via, 0f) - slab.Centre, through);
            // The steps along the normal at which the corner reaches the slab's two faces, ±half.
            float at = (half - depth) / n, beyond = (-half - depth) / n;
            // How far along the hole's normal the corner enters and leaves the slab, held to a short reach either side.
            float from = Mathf.Clamp(Mathf.Min(at, beyond), -0.15f, 0.08f), to = Mathf.Clamp(Mathf.Max(at, beyond), -0.15f, 0.08f);
            // True when the corner's crossing of the slab overlaps the allowed reach of -0.15 to
            // 0.08.
            touches |= Mathf.Min(at, beyond) < 0.08f && Mathf.Max(at, beyond) > -0.15f;
            lo = Vector2.Min(lo, Vector2.Min(corner + ray * from, corner + ray * to));
            hi = Vector2.Max(hi, Vector2.Max(corner + ray * from, corner + ray * to));
        }
        gap = Rect.MinMaxRect(lo.x + mid.x, lo.y + mid.y, hi.x + mid.x, hi.y + mid.y);
        return touches;
    }

    /// <summary>The slab's own rect with <paramref name="gaps"/> taken out, in 2D coordinates around its centre.</summary>
    public static List<Rect> Left(KwHoleSlab slab, List<Rect> gaps)
    {
        return KwOpeningBoxes.Apart(Rect.MinMaxRect(-slab.Half[slab.A], -slab.Half[slab.B], slab.Half[slab.A], slab.Half[slab.B]), gaps);
    }

    private static Vector2 Seen(KwHoleSlab slab, Vector3 p)
    {
        return new Vector2(Vector3.Dot(p - slab.Centre, slab.Axis(slab.A)), Vector3.Dot(p - slab.Centre, slab.Axis(slab.B)));
    }

    /// <summary>The tallest half-height, up to <paramref name="reach"/>, at which a rect of half-width <paramref name="w"/> still stays inside the outline — found by twelve halvings.</summary>
    private static float Tallest(List<Vector2> outline, float w, float reach)
    {
        // Twelve halvings narrow the search to reach/4096: about 0.00024 for a reach of 1. Only
        // heights that passed are kept, so the result never overshoots.
        float lo = 0f, hi = reach;
        for (int i = 0; i < 12; i++)
        {
            float h = (lo + hi) / 2f;
            if (Inside(outline, w, h)) lo = h;
            else hi = h;
        }
        return lo;
    }

    /// <summary>Whether the rect ±w × ±h about the centre lies inside the outline: no outline vertex strictly within it, and its corners and mid-edge points all inside the outline.</summary>
    private static bool Inside(List<Vector2> outline, float w, float h)
    {
        // A vertex inside the rect means the outline cuts in, even where all eight sample points
        // below pass.
        foreach (Vector2 p in outline)
            if (Mathf.Abs(p.x) < w && Mathf.Abs(p.y) < h) return false;
        foreach (Vector2 p in new[] { new Vector2(w, h), new Vector2(-w, h), new Vector2(-w, -h), new Vector2(w, -h), new Vector2(w, 0f), new Vector2(-w, 0f), new Vector2(0f, h), new Vector2(0f, -h) })
            if (!Within(outline, p)) return false;
        return true;
    }

    /// <summary>Point-in-polygon, even-odd.</summary>
    public static bool Within(List<Vector2> outline, Vector2 p)
    {
        bool inside = false;
        // b starts at the last point, so the closing edge is counted too. An empty outline gives
        // false.
        for (int a = 0, b = outline.Count - 1; a < outline.Count; b = a++)
        {
            Vector2 pa = outline[a], pb = outline[b];
            // Edges wholly above or below p are skipped. This also skips horizontal edges, which
            // would divide by zero below.
            if (pa.y > p.y == pb.y > p.y) continue; // wasn't going to cross p's own height anyway
            // Flips on each edge crossing p's height to the right of p.
            if (p.x < (pb.x - pa.x) * (p.y - pa.y) / (pb.y - pa.y) + pa.x) inside = !inside;
        }
        return inside;
    }
}
}
