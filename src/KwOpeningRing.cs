using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Cutting one piece of the skin where holes are open on it.
///
/// The piece is cut in flat space, from its points' x and z, and its parts
/// are lifted back onto the frame through a fan pinned to the piece's middle
/// strake. A piece no hole touches is returned untouched.
///
/// Each hole cuts its ring out of the parts it touches and adds its band as
/// quads clipped to those parts. The cut parts are joined up by
/// <i>KwRingSeal</i>.
/// </summary>
public static class KwOpeningRing
{
    /// <summary>
    /// Area below which a clipped band quad is dropped as a sliver rather than kept as a part.
    /// </summary>
    const float Sliver = 1e-10f;

    /// <summary>
    /// This piece of the planking, cut where holes are open on it. A piece
    /// with no holes in it is returned untouched, so the common case costs
    /// nothing.
    /// </summary>
    public static List<List<KwGirthPoint>> Apart(List<KwGirthPoint> piece, List<KwOpening> holes)
    {
        // The uncut piece is the answer whenever nothing is cut, so the caller always gets at
        // least one part.
        var whole = new List<List<KwGirthPoint>> { piece };
        // Fewer than three points make no area to cut, so such a piece is passed through as it is.
        if (holes == null || holes.Count == 0 || piece.Count < 3)
        {
            return whole;
        }

        var ring = new List<KwRingPoint>();
        for (int i = 0; i < piece.Count; i++)
        {
            // Flat space drops the point's y; each point keeps its own index as its corner so it
            // can be lifted back exactly.
            ring.Add(new KwRingPoint(new Vector2(piece[i].At.x, piece[i].At.z), 0f, -1, i));
        }

        var parts = new List<List<KwRingPoint>> { ring };
        bool touched = false;
        for (int h = 0; h < holes.Count; h++)
        {
            // Holes are applied in order, each cutting the parts the earlier ones left; the index
            // h tags the band points with their hole.
            parts = Cut(parts, holes[h], h, ref touched);
        }
        // Holes that came near no part leave the piece as it was, with no fan built and no seal
        // run.
        if (!touched)
        {
            return whole;
        }

        var fan = new KwPieceFan(piece, Strake(piece));
        return KwRingSeal.Seal(parts).ConvertAll(part => part.ConvertAll(p => Lift(fan, p, holes)));
    }

    /// <summary>The strake the middle of the piece's girth falls on.</summary>
    static int Strake(List<KwGirthPoint> piece)
    {
        float low = float.MaxValue, high = float.MinValue;
        foreach (var p in piece)
        {
            low = Mathf.Min(low, p.Girth);
            high = Mathf.Max(high, p.Girth);
        }
        // Dividing the middle girth by 0.5 assumes strakes half a unit apart; a girth running from
        // 1.2 to 2.0 gives a middle of 1.6 and strake 3.
        return Mathf.FloorToInt((low + high) / 2f / 0.5f);
    }

    /// <summary>
    /// What a hole leaves each part: the parts it went nowhere near stand as
    /// they are, the others are cut apart by its ring and get its band's quads
    /// clipped to them.
    /// </summary>
    static List<List<KwRingPoint>> Cut(List<List<KwRingPoint>> parts, KwOpening o, int h, ref bool touched)
    {
        // The cut ring, a bound to test against, and the bands are all taken from the hole alone,
        // so they are the same for every part.
        var (cut, bound, bands) = KwRingBand.Ring(o);
        var next = new List<List<KwRingPoint>>();
        foreach (var part in parts)
        {
            // Only a part the bound touches is cut; the rest carry on unchanged into the next
            // hole's pass.
            if (!KwOpeningCut.Touches(part, p => p.At, bound))
            {
                next.Add(part);
                continue;
            }
            touched = true;
            next.AddRange(KwOpeningCut.Apart(part, p => p.At, KwRingPoint.Lerp, cut));
            foreach (var band in bands)
            {
                for (int i = 0; i < band.Inner.Count; i++)
                {
                    // Quads are clipped against the part as it was before this hole cut it, so a
                    // band reaches across the whole of the part it lies on.
                    Quad(next, part, band, i, h);
                }
            }
        }
        return next;
    }

    /// <summary>One quad of a band, cut to the part, or nothing kept where only a sliver is left.</summary>
    static void Quad(List<List<KwRingPoint>> into, List<KwRingPoint> part, KwRingBand band, int i, int h)
    {
        // The last quad wraps round to the first point, which closes the band into a loop.
        int j = (i + 1) % band.Inner.Count;
        var quad = new List<KwRingPoint>
        {
            new KwRingPoint(band.Inner[i], band.Bend.x, h, on: band.On.x),
            new KwRingPoint(band.Outer[i], band.Bend.y, h, on: band.On.y),
            new KwRingPoint(band.Outer[j], band.Bend.y, h, on: band.On.y),
            new KwRingPoint(band.Inner[j], band.Bend.x, h, on: band.On.x)
        };

        // The clip keeps the left of each edge, so a part turning the other way has its sign
        // flipped and the quad reversed to match.
        float turn = Signed(part) < 0f ? -1f : 1f;
        if (turn < 0f)
        {
            quad.Reverse();
        }
        // Clipping stops early once fewer than three points are left, since nothing can be kept
        // after that.
        for (int e = 0; e < part.Count && quad.Count >= 3; e++)
        {
            var a = part[e].At;
            var b = part[(e + 1) % part.Count].At;
            quad = Keep(quad, p => turn * Cross(b - a, p.At - a));
        }
        if (quad.Count >= 3 && Mathf.Abs(Signed(quad)) > Sliver)
        {
            into.Add(quad);
        }
    }

    /// <summary>
    /// A ring point put back on its frame, drawn onto the hole's face and its
    /// fibre bent where it carries a band; otherwise the frame's own point.
    /// </summary>
    static KwGirthPoint Lift(KwPieceFan fan, KwRingPoint p, List<KwOpening> holes)
    {
        // A point that was one of the piece's own corners goes back to that exact frame point; a
        // new point is found through the fan.
        var on = p.Corner >= 0 ? fan.Corner(p.Corner) : fan.At(p.At);
        // Only a point with a bend or a pull on it, that belongs to a hole cut through a tunnel,
        // is moved off its frame.
        if (p.W <= 0f && p.On <= 0f || p.Hole < 0 || holes[p.Hole].Surface is not KwOpeningTunnel t)
        {
            return on;
        }

        // The point and its fibre are drawn from the frame's towards the face's
        // by the tunnel's strength, then the fibre is bent by the band.
        float pull = p.On * t.Strength;
        var along = t.Face.Point(p.At.x, p.At.y, 0f);
        var at = Vector3.Lerp(on.At, along, pull);
        var fibre = Vector3.Lerp(on.Out, t.Face.Fibre(p.At.x, p.At.y), pull);
        return new KwGirthPoint(at, t.Bend(fibre, t.Face.Out(p.At.x, p.At.y), p.W), on.Girth, on.Along, on.Sheer, on.Keel);
    }

    /// <summary>What of a piece the half plane keeps; every crossing ends up in both.</summary>
    static List<KwRingPoint> Keep(List<KwRingPoint> ring, Func<KwRingPoint, float> over)
    {
        var kept = new List<KwRingPoint>();
        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            float f = over(a);
            float g = over(b);
            // Points lying exactly on the line count as kept and add no crossing, so no point is
            // doubled there.
            if (f >= 0f)
            {
                kept.Add(a);
            }
            if (f > 0f && g < 0f || f < 0f && g > 0f)
            {
                // f / (f - g) is where the sign changes; for f = 2 and g = -1 that is two thirds
                // of the way from a to b.
                kept.Add(KwRingPoint.Lerp(a, b, f / (f - g)));
            }
        }
        return kept;
    }

    static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

    static float Signed(List<KwRingPoint> ring)
    {
        float sum = 0f;
        // A fan from the first point; fewer than three points sum to zero.
        for (int i = 1; i + 1 < ring.Count; i++)
        {
            sum += Cross(ring[i].At - ring[0].At, ring[i + 1].At - ring[0].At);
        }
        return sum / 2f;
    }
}

/// <summary>
/// A point of a cut ring in the piece's flat space: where it stands, how far
/// the band bends the skin there, which hole it belongs to, and which of the
/// piece's own corners it is, if any. Interpolated line by line, so a cut
/// that falls between two points carries what lies between them.
/// </summary>
public readonly struct KwRingPoint
{
    public KwRingPoint(Vector2 at, float w, int hole, int corner = -1, float on = 0f) => (At, W, Hole, Corner, On) = (at, w, hole, corner, on);

    public Vector2 At { get; }
    public float W { get; }
    public int Hole { get; }
    public int Corner { get; }

    /// <summary>
    /// How far the point is drawn from its frame onto the hole's face - zero
    /// being the frame itself.
    /// </summary>
    public float On { get; }
    public static KwRingPoint Lerp(KwRingPoint a, KwRingPoint b, float f)
        => new(Vector2.LerpUnclamped(a.At, b.At, f), a.W + (b.W - a.W) * f, a.W > 0f || a.On > 0f ? a.Hole : b.Hole, on: a.On + (b.On - a.On) * f);
}
