/*
 * Finds which triangles and thin panels a hole can reach, and the rectangles it opens in a panel.
 * KwHoleIndex keeps a bounding sphere for each triangle, so Near can skip triangles that are far
 * from every hole. KwHoleGaps projects a hole's outline onto a panel's two broad axes and fits
 * origin-centred rectangles inside that outline. It sweeps each rectangle along the hole's normal
 * through the panel's thickness and keeps those that overlap the panel. KwHoleSlab supplies the
 * centre, axes and half sizes these steps work in.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A rough index of a mesh's triangles, to pass over those no hole comes near.
/// </summary>
public sealed class KwHoleIndex
{
    /// <summary>
    /// For each sub-mesh, four floats per triangle: the centroid's x, y and z, then the distance
    /// from the centroid to the farthest corner.
    /// </summary>
    readonly List<float[]> spheres = [];

    public KwHoleIndex(KwHoleMesh mesh)
    {
        for (int sub = 0; sub < mesh.Subs.Count; sub++)
        {
            List<int> subs = mesh.Subs[sub];
            // Integer division drops a trailing partial triangle, matching the loop's tri + 2
            // guard; for example, 7 indices give 2 triangles and 8 floats.
            float[] boxes = new float[subs.Count / 3 * 4];
            for (int tri = 0, box = 0; tri + 2 < subs.Count; tri += 3, box += 4)
            {
                Vector3 a = mesh.Points[subs[tri]], b = mesh.Points[subs[tri + 1]], c = mesh.Points[subs[tri + 2]];
                Vector3 centre = (a + b + c) / 3f;
                (boxes[box], boxes[box + 1], boxes[box + 2]) = (centre.x, centre.y, centre.z);
                boxes[box + 3] = Mathf.Sqrt(Mathf.Max((a - centre).sqrMagnitude,
                    Mathf.Max((b - centre).sqrMagnitude, (c - centre).sqrMagnitude)));
            }
            spheres.Add(boxes);
        }
    }

    /// <summary>Every triangle of one sub-mesh.</summary>
    public static IEnumerable<int> All(KwHoleMesh mesh, int sub)
    {
        // Yields index offsets 0, 3, 6 and so on into the sub-mesh's index list, the same form
        // that Near returns.
        for (int tri = 0; tri + 2 < mesh.Subs[sub].Count; tri += 3)
            yield return tri;
    }

    /// <summary>The triangles one of the holes could reach, and few besides.</summary>
    public List<int> Near(int sub, List<KwHoleShape> holes)
    {
        List<int> found = [];
        float[] boxes = spheres[sub];
        for (int box = 0; box + 3 < boxes.Length; box += 4)
            foreach (KwHoleShape hole in holes)
            {
                float dx = boxes[box] - hole.Centre.x, dy = boxes[box + 1] - hole.Centre.y,
                      dz = boxes[box + 2] - hole.Centre.z;
                float reach = boxes[box + 3] + hole.Reach + 0.15f;
                // Skips the pairing when the centre distance exceeds the triangle radius plus the
                // hole's reach plus a 0.15 margin; squared values avoid a square root.
                if (dx * dx + dy * dy + dz * dz > reach * reach) continue;
                // box / 4 * 3 turns a float offset into the triangle's index offset, so box 8
                // gives 6. The break keeps one entry per triangle, however many holes reach it.
                found.Add(box / 4 * 3);
                break;
            }
        return found;
    }

}

/// <summary>
/// The passage one hole cuts through a panel.
/// </summary>
public static class KwHoleGaps
{
    /// <summary>
    /// Fractions of the outline's widest half-width, tried as rectangle half-widths, so Passage
    /// returns up to three rectangles.
    /// </summary>
    static readonly float[] Widths = [0.35f, 0.6f, 0.85f];

    /// <summary>How squarely a panel must face a hole, and how far off the hole it may sit.</summary>
    const float Facing = 0.5f, Near = 0.25f;

    /// <summary>A gap this small would be cut open to nothing.</summary>
    const float Least = 0.02f;

    /// <summary>What passage a hole could give at all.</summary>
    public static List<Rect> Passage(List<Vector2> outline, float reach)
    {
        List<Rect> found = [];
        float sides = 0;
        foreach (Vector2 point in outline) sides = Mathf.Max(sides, Mathf.Abs(point.x));
        foreach (float fraction in Widths)
        {
            float half = sides * fraction;
            float tall = Tallest(outline, half, reach);
            // For example, a widest corner at x 1.0 and fraction 0.6 give a half-width of 0.6, and
            // Tallest finds the height. A rectangle under 0.02 on either side is dropped.
            if (half >= Least && tall >= Least) found.Add(Rect.MinMaxRect(-half, -tall, half, tall));
        }
        return found;
    }

    /// <summary>The part of a hole that passes through one panel.</summary>
    public static List<Rect> Of(KwHoleSlab slab, KwHoleShape hole)
    {
        List<Rect> gaps = [];
        Vector3 through = slab.Axis(slab.Thin), gap = slab.Centre - hole.Centre;
        float around = slab.Half.magnitude + hole.Reach;
        // Returns no gaps when the panel is out of range, when the hole's normal is more than 60
        // degrees off the thin axis, or when the two centres lie more than 0.25 apart along that
        // axis.
        if (gap.sqrMagnitude > around * around || Mathf.Abs(Vector3.Dot(hole.Normal, through)) < Facing ||
            Mathf.Abs(Vector3.Dot(gap, through)) > Near) return gaps;
        // The outline is taken relative to the hole's centre in panel coordinates, so Passage sees
        // it centred on the origin; Carried adds mid back.
        Vector2 mid = Seen(slab, hole.Centre);
        Rect panel = Rect.MinMaxRect(
            -slab.Half[slab.A], -slab.Half[slab.B], slab.Half[slab.A], slab.Half[slab.B]);
        foreach (Rect want in Passage(hole.Outline.ConvertAll(c => Seen(slab, hole.Point(c)) - mid), hole.Reach))
            if (Carried(slab, hole, want, mid, out Rect found) && found.Overlaps(panel)) gaps.Add(found);
        return gaps;
    }

    /// <summary>The bit of a passage that lies across a panel.</summary>
    static bool Carried(KwHoleSlab slab, KwHoleShape hole, Rect r, Vector2 mid, out Rect gap)
    {
        Vector3 along = slab.Axis(slab.A), up = slab.Axis(slab.B), through = slab.Axis(slab.Thin);
        float depth = Vector3.Dot(hole.Normal, through), half = slab.Half[slab.Thin];
        float p = Vector3.Dot(hole.Along, along), q = Vector3.Dot(hole.Up, along);
        float r1 = Vector3.Dot(hole.Along, up), r2 = Vector3.Dot(hole.Up, up);
        // p, q, r1 and r2 form the 2x2 map from the hole's Along/Up coordinates to the panel's A/B
        // coordinates, and det is its determinant.
        float det = p * r2 - q * r1;
        Vector2 drift = new(Vector3.Dot(hole.Normal, along), Vector3.Dot(hole.Normal, up));
        Vector2 min = Vector2.positiveInfinity, max = Vector2.negativeInfinity;
        bool found = false;
        foreach (Vector2 c in new[] { r.min, r.max, new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMin) })
        {
            // Inverts that map to find the hole coordinates that land on corner c. A near-singular
            // map falls back to zero.
            Vector2 load = Mathf.Abs(det) > 1e-4f ? new Vector2(r2 * c.x - q * c.y, p * c.y - r1 * c.x) / det : Vector2.zero;
            float side = Vector3.Dot(hole.Point(load) - slab.Centre, through);
            // Steps along the hole normal to each face of the slab. Of has already required
            // |depth| >= 0.5, so the division stays bounded.
            float far = (half - side) / depth, near = (-half - side) / depth;
            // Clamps the step to the range from -0.15 to 0.08. found records whether any corner's
            // span meets that range.
            float lo = Mathf.Clamp(Mathf.Min(far, near), -0.15f, 0.08f);
            float hi = Mathf.Clamp(Mathf.Max(far, near), -0.15f, 0.08f);
            found |= Mathf.Min(far, near) < 0.08f && Mathf.Max(far, near) > -0.15f;
            // Slides each corner by the normal's in-panel drift at both ends of its span; the
            // results grow the bounding box.
            Vector2 lowest = Vector2.Min(min, Vector2.Min(c + drift * lo, c + drift * hi));
            max = Vector2.Max(max, Vector2.Max(c + drift * lo, c + drift * hi));
            min = lowest;
        }
        gap = Rect.MinMaxRect(min.x + mid.x, min.y + mid.y, max.x + mid.x, max.y + mid.y);
        return found;
    }

    /// <summary>What is left of a panel once gaps are cut from it.</summary>
    public static List<Rect> Left(KwHoleSlab slab, List<Rect> gaps) => KwOpeningBoxes.Apart(Rect.MinMaxRect(
        -slab.Half[slab.A], -slab.Half[slab.B], slab.Half[slab.A], slab.Half[slab.B]), gaps);

    static Vector2 Seen(KwHoleSlab slab, Vector3 p) => new(
        Vector3.Dot(p - slab.Centre, slab.Axis(slab.A)), Vector3.Dot(p - slab.Centre, slab.Axis(slab.B)));

    static float Tallest(List<Vector2> outline, float w, float reach)
    {
        float have = 0, want = reach;
        // Twelve halvings between 0 and reach give a height within reach / 4096 of the tallest
        // that fits. The result stays 0 if no height fits.
        for (int turn = 0; turn < 12; turn++)
        {
            float h = (have + want) / 2;
            if (Inside(outline, w, h)) have = h; else want = h;
        }
        return have;
    }

    static bool Inside(List<Vector2> outline, float w, float h)
    {
        foreach (Vector2 c in outline)
            if (Mathf.Abs(c.x) < w && Mathf.Abs(c.y) < h) return false;
        foreach (Vector2 p in new[] { new Vector2(w, h), new Vector2(-w, h), new Vector2(-w, -h),
                new Vector2(w, -h), new Vector2(w, 0), new Vector2(-w, 0), new Vector2(0, h), new Vector2(0, -h) })
            if (!Within(outline, p)) return false;
        return true;
    }

    /// <summary>Whether a point falls inside a flat shape.</summary>
    public static bool Within(List<Vector2> outline, Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
        {
            Vector2 a = outline[i], b = outline[j];
            // Even-odd crossing test. The y comparison skips horizontal edges, so the division
            // never has a zero denominator.
            if (a.y > p.y != b.y > p.y && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }
}

/// <summary>A thin box, by its centre, its axes and its half sizes.</summary>
public readonly struct KwHoleSlab
{
    public KwHoleSlab(Vector3 centre, Vector3 x, Vector3 y, Vector3 z, Vector3 half)
    {
        Centre = centre; this.x = x; this.y = y; this.z = z; Half = half;
        // Thin is the axis with the smallest half size, with ties going to x and then y. A and B
        // are the other two axes in ascending order, so half (2, 0.05, 1) gives Thin 1, A 0 and B
        // 2.
        Thin = half.x <= half.y && half.x <= half.z ? 0 : half.y <= half.z ? 1 : 2;
        (A, B) = Thin == 0 ? (1, 2) : Thin == 1 ? (0, 2) : (0, 1);
    }

    public Vector3 Centre { get; }
    public Vector3 Half { get; }
    public int Thin { get; }
    public int A { get; }
    public int B { get; }

    private readonly Vector3 x, y, z;
    /// <summary>
    /// Any index other than 0 or 1 returns z.
    /// </summary>
    public Vector3 Axis(int i) => i == 1 ? y : i == 0 ? x : z;
}
