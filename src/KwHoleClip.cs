/*
 * Subtracts a hole from convex vertex rings in two stages. Depths splits each ring into the parts
 * outside the band from -KwHoleCut.Inside to KwHoleCut.Outside, which are kept, and the part
 * inside it. Star then removes the hole's outline from the inside part, clipping it into one wedge
 * per outline edge, bounded by the rays from the centre through the edge's ends and lying beyond
 * that edge. Rings below Sliver area are dropped.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Broadside
{
public static class KwHoleClip
{
    private const float Sliver = 1e-7f;
    /// <summary>
    /// This is the hole centre in the flat coordinates that hole.Flat returns.
    /// </summary>
    private static readonly Vector2 Middle = Vector2.zero;
    public static List<List<KwHoleVertex>> Minus(
        List<List<KwHoleVertex>> pieces, KwHoleShape hole)
    {
        var all = new List<List<KwHoleVertex>>();
        var inside = new List<List<KwHoleVertex>>();
        foreach (var piece in pieces) Depths(piece, hole, all, inside);
        foreach (var piece in inside) Star(piece, hole, all);
        return all;
    }
    private static void Depths(List<KwHoleVertex> piece, KwHoleShape hole,
        List<List<KwHoleVertex>> kept, List<List<KwHoleVertex>> within)
    {
        var near = float.MaxValue;
        var far = float.MinValue;
        foreach (var v in piece)
        {
            near = Mathf.Min(near, hole.Depth(v.P));
            far = Mathf.Max(far, hole.Depth(v.P));
        }
        // A whole ring goes into one list or the other unchanged, so callers can detect an
        // untouched ring by reference.
        if (far <= -KwHoleCut.Inside || near >= KwHoleCut.Outside
            || (near >= -KwHoleCut.Inside && far <= KwHoleCut.Outside))
        {
            (far <= -KwHoleCut.Inside || near >= KwHoleCut.Outside
                ? kept : within).Add(piece);
            return;
        }
        var stack = piece;
        // The first pass keeps the part at or beyond Outside, and the second keeps the part at or
        // below -Inside. With 0.08 and 0.15, a ring spanning depths -0.3 to 0.2 yields up to three
        // parts: above 0.08, below -0.15, and the part between them, which goes on to Star.
        foreach (var (level, way) in new[]
        {
            (KwHoleCut.Outside, 1f), (-KwHoleCut.Inside, -1f)
        })
        {
            var kept1 = Deeper(stack, hole, level, way);
            if (kept1.Count >= 3 && Area(kept1) > Sliver) kept.Add(kept1);
            stack = Deeper(stack, hole, level, -way);
        }
        if (stack.Count >= 3 && Area(stack) > Sliver) within.Add(stack);
    }
    private static void Star(List<KwHoleVertex> piece, KwHoleShape hole,
        List<List<KwHoleVertex>> into)
    {
        var (cross, from) = Reach(piece, hole);
        // A ring never nearer the centre than Reach is kept whole, and a ring lying wholly within
        // Inner is dropped as covered.
        if (cross >= hole.Reach || from <= hole.Inner)
        {
            if (cross >= hole.Reach) into.Add(piece);
            return;
        }
        var shape = hole.Outline;
        var vertices = piece.ConvertAll(v => hole.Flat(v.P)).ToArray();
        // An edge's wedge is skipped when the ring lies wholly on the wrong side of one of its
        // three lines.
        for (var i = 0; i < shape.Count; i++)
        {
            var side = shape[i];
            var side1 = shape[(i + 1) % shape.Count];
            if (!Beside(vertices, Middle, side, 1)
                && !Beside(vertices, Middle, side1, -1)
                && !Beside(vertices, side, side1, -1))
                Outside(piece, hole, side, side1, into);
        }
    }
    private static bool Beside(Vector2[] flat, Vector2 from, Vector2 to,
        float way)
    {
        var axis = to - from;
        foreach (var p in flat)
            if (way * (axis.x * (p.y - from.y) - axis.y * (p.x - from.x)) > 0)
                return false;
        return true;
    }
    private static void Outside(List<KwHoleVertex> piece, KwHoleShape hole,
        Vector2 a, Vector2 b, List<List<KwHoleVertex>> into)
    {
        // Keeps the side of the ray to a, then of the ray to b, then the side of edge a-b away
        // from the centre. It stops once fewer than three vertices remain.
        var part = Keep(piece, hole, Middle, a, 1);
        if (part.Count >= 3) part = Keep(part, hole, Middle, b, -1);
        if (part.Count >= 3) part = Keep(part, hole, a, b, -1);
        if (part.Count >= 3 && Area(part) > Sliver) into.Add(part);
    }
    /// <summary>
    /// Returns the nearest distance from the centre to any edge, or 0 when the centre is inside,
    /// together with the farthest vertex distance.
    /// </summary>
    private static (float, float) Reach(List<KwHoleVertex> piece, KwHoleShape hole)
    {
        var cross = float.MaxValue;
        var from = 0f;
        var firstSign = 0f;
        var always = true;
        for (var i = 0; i < piece.Count; i++)
        {
            var p = hole.Flat(piece[i].P);
            var seg = hole.Flat(piece[(i + 1) % piece.Count].P) - p;
            // Projects the centre onto the edge, clamped to the edge's ends, to find its closest
            // point.
            var along = seg.sqrMagnitude > 1e-12f
                ? Mathf.Clamp01(-Vector2.Dot(p, seg) / seg.sqrMagnitude) : 0f;
            cross = Mathf.Min(cross, (p + seg * along).magnitude);
            from = Mathf.Max(from, p.magnitude);
            // This gives the side of the edge the centre lies on. If every non-degenerate edge
            // gives the same sign, the centre is inside the convex ring.
            var sign = seg.x * -p.y - seg.y * -p.x;
            if (Mathf.Abs(sign) > 1e-9f)
            {
                var sameSide = always && (firstSign == 0
                    || Mathf.Sign(sign) == firstSign);
                firstSign = firstSign == 0 ? Mathf.Sign(sign) : firstSign;
                always = sameSide;
            }
        }
        return (always && firstSign != 0 ? 0 : cross, from);
    }
    /// <summary>
    /// Keeps the parts of a ring on one side of a line, in the plane
    /// across the hole's box, ending each side of the cut with a new
    /// vertex where it crosses.
    /// </summary>
    private static List<KwHoleVertex> Keep(List<KwHoleVertex> ring,
        KwHoleShape hole, Vector2 from, Vector2 to, float way)
    {
        var keep = new List<KwHoleVertex>(ring.Count + 2);
        var axis = to - from;
        var last = hole.Flat(ring[ring.Count - 1].P) - from;
        var before = way * (axis.x * last.y - axis.y * last.x);
        for (var i = 0; i < ring.Count; i++)
        {
            var now = hole.Flat(ring[i].P) - from;
            var cut = way * (axis.x * now.y - axis.y * now.x);
            // Opposite signs add the crossing point at t = before / (before - cut). For example, 2
            // and -1 give t = 2/3 from the previous vertex. Vertices exactly on the line are kept
            // and add no crossing.
            if (before > 0 && cut < 0 || before < 0 && cut > 0)
                keep.Add(KwHoleVertex.Lerp(ring[(i + ring.Count - 1) % ring.Count],
                    ring[i], before / (before - cut)));
            if (cut >= 0) keep.Add(ring[i]);
            before = cut;
        }
        return keep;
    }
    private static List<KwHoleVertex> Deeper(List<KwHoleVertex> ring,
        KwHoleShape hole, float level, float way)
    {
        var keep = new List<KwHoleVertex>(ring.Count + 2);
        // Works like Keep, but against the plane where depth equals level; way picks the side
        // kept.
        var last = way * (hole.Depth(ring[ring.Count - 1].P) - level);
        for (var i = 0; i < ring.Count; i++)
        {
            var now = way * (hole.Depth(ring[i].P) - level);
            if (last > 0 && now < 0 || last < 0 && now > 0)
                keep.Add(KwHoleVertex.Lerp(ring[(i + ring.Count - 1)
                    % ring.Count], ring[i], last / (last - now)));
            if (now >= 0) keep.Add(ring[i]);
            last = now;
        }
        return keep;
    }
    public static float Area(List<KwHoleVertex> ring)
    {
        var sum = Vector3.zero;
        var at = ring[0].P;
        // Sums the cross products over a fan from the first vertex, so half the length is the area
        // of a planar ring. Fewer than three vertices give zero.
        for (var i = 1; i + 1 < ring.Count; i++)
            sum += Vector3.Cross(ring[i].P - at, ring[i + 1].P - at);
        return sum.magnitude / 2;
    }
}
}
