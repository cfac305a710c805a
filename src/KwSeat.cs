using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// Where a hull sits: a lift of the sheer and a keel line rising along x.
/// At zero it is the old flat keel, so every hull that has no curve laid
/// through it is built as it was.
public sealed class KwSeat
{
    /// Under this the keel is the flat line it has always been.
    const float Bend = 0.0001f;

    public KwSeat(float level, List<Vector2> keel)
    {
        Level = level;
        Keel = keel;
    }

    /// How far every station's sheer is lifted above its own top.
    public float Level { get; }

    /// The keel's rise along x, as (x, rise) points. Null or empty is the
    /// flat keel.
    public List<Vector2> Keel { get; }

    /// Nothing to lay: the keel has neither rise nor bend.
    public bool Plain
        => Mathf.Abs(Level) < Bend
        && (Keel == null || Keel.TrueForAll(p => Mathf.Abs(p.y) < Bend));

    /// The keel's rise at an x, from Keel's own points.
    public float KeelAt(float x)
    {
        if (Keel == null || Keel.Count == 0)
            return 0f;
        // Outside the points the keel holds its end rise flat.
        if (x <= Keel[0].x)
            return Keel[0].y;
        for (int i = 0; i + 1 < Keel.Count; i++)
            if (x <= Keel[i + 1].x)
                return Mathf.Lerp(Keel[i].y, Keel[i + 1].y,
                    (x - Keel[i].x) / Mathf.Max(Keel[i + 1].x - Keel[i].x, 1e-5f));
        return Keel[Keel.Count - 1].y;
    }

    /// The stations a hull lays between two frames, each blended between
    /// them and reseated onto the keel and the lifted sheer. Six steps,
    /// or one where both frames are the same.
    /// <param name="bends">Whether the keel's own points are laid as
    /// stations too.</param>
    public List<Station> Between(string family, KwFrame a, KwFrame b,
        float length, bool bends)
    {
        var ha = KwJoints.Section(family, a);
        var hb = KwJoints.Section(family, b);
        bool same = a.Same(b);
        var list = new List<Station>();
        // Identical frames take one step, giving stations at 0 and length only.
        foreach (float x in Places(same ? 1 : 6, length, bends))
        {
            var section = same ? ha : KwJoints.Blend(ha, hb,
                KwJoints.Smoothstep(x / length));
            list.Add(new Station(x, Reseat(section,
                KeelAt(x), section[section.Length - 1].y + Level)));
        }
        return list;
    }

    /// The run's stations, even apart, plus each keel point not already
    /// within a centimetre of one, in order.
    List<float> Places(int steps, float length, bool bends)
    {
        var places = new List<float>();
        // steps + 1 even places from 0 to length inclusive.
        for (int i = 0; i <= steps; i++)
            places.Add(length * i / steps);
        if (bends && Keel != null)
            foreach (var p in Keel)
                if (places.TrueForAll(x =>
                    Mathf.Abs(x - p.x) > 0.01f))
                    places.Add(p.x);
        places.Sort();
        return places;
    }

    /// A half-section stretched so its foot sits on the keel and its top
    /// on the sheer.
    public static Vector2[] Reseat(Vector2[] half, float keel, float sheer)
    {
        // The last point is taken as the top and the first as the foot.
        float depth = half[half.Length - 1].y;
        float floor = half[0].y;
        var reseated = new Vector2[half.Length];
        for (int i = 0; i < half.Length; i++)
            reseated[i] = new Vector2(half[i].x,
                keel + (half[i].y - floor) * (sheer - keel)
                    / Mathf.Max(depth - floor, Bend));
        return reseated;
    }

    /// A designed keel line thinned to the points the curve needs: those
    /// off the chord between kept points, found recursively, so a
    /// straight run keeps just its two ends.
    public static List<Vector2> Thin(List<Vector2> points)
    {
        // Two points or fewer come back as the same list, not a copy.
        if (points.Count <= 2)
            return points;
        var kept = new List<Vector2> { points[0] };
        Keep(points, 0, points.Count - 1, kept);
        kept.Add(points[points.Count - 1]);
        return kept;
    }

    static void Keep(List<Vector2> points, int first, int last,
        List<Vector2> kept)
    {
        int worst = -1;
        // Only points off the chord by more than Bend are kept.
        float gap = KwSeat.Bend;
        for (int i = first + 1; i < last; i++)
        {
            float t = (points[i].x - points[first].x)
                / Mathf.Max(points[last].x - points[first].x, 1e-5f);
            float miss = Mathf.Abs(points[i].y
                - Mathf.Lerp(points[first].y, points[last].y, t));
            if (miss > gap)
            {
                int at = i;
                gap = miss;
                worst = at;
            }
        }
        if (worst < 0)
            return;
        // The worst point splits the run, and the left half is kept before it and the right after,
        // so points stay in order.
        Keep(points, first, worst, kept);
        kept.Add(points[worst]);
        Keep(points, worst, last, kept);
    }
}
