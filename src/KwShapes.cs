using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// The station lists a hull is built from, and the deck edges read off
/// them. Breadth, rake and rise are functions of position along the ship.
public static class KwShapes
{
    /// The transom rise past which the taffrail climbs above its base
    /// sheer.
    public const float TransomRise = 0.5f;

    /// What the inside width keeps clear of the planking.
    const float Clear = 0.015f;

    /// The least the transom's sheer climbs at its end.
    const float TransomSheer = 0.3f;

    /// A quarter of the rise one transom step takes, squared in the
    /// step count.
    const float TransomSag = 0.6f / 172.8f;

    /// A station standing in one shape down the whole run, nothing between.
    public static List<Station> Run(string family, KwFrame frame,
        float length)
    {
        var half = KwJoints.Section(family, frame);
        return new List<Station>
        {
            new Station(0f, half),
            new Station(length, half),
        };
    }

    /// Two frames and a smooth sweep between them, six steps unless told
    /// otherwise.
    public static List<Station> Taper(string family, KwFrame from,
        KwFrame to, float length, int steps = 6)
    {
        var a = KwJoints.Section(family, from);
        var b = KwJoints.Section(family, to);
        var list = new List<Station>();
        for (int i = 0; i <= steps; i++)
        {
            float t = (float)i / steps;
            list.Add(new Station(length * t,
                KwJoints.Blend(a, b, KwJoints.Smoothstep(t))));
        }
        return list;
    }

    /// The shaped ends. Stations run from the end's start to just inside
    /// the post; each narrows toward the tip, rises along the keel's quick
    /// curve and climbs its sheer toward the post's top.
    /// <paramref name="bow"/> counts the run from x = 0, else from the
    /// far end. Stations come back sorted by x.
    public static List<Station> Stem(string family, KwFrame frame,
        float length, bool bow, KwStemEnd end, int steps = 12)
    {
        var list = new List<Station>();
        float whole = end.Whole(length);
        float mark = end.From;
        float tip = Tip(frame);
        // station is where the draft reaches the tip; cut is where the stations stop.
        float station = KwKeel.PostFace(whole, end.PostDepth);
        float cut = Inside(whole, end);
        // The rise at the end's start, taken off every station so the first sits at zero rise.
        float rise = end.Rise * KwKeel.Curve(KwKeelCurve.Quick, mark);
        for (int i = 0; i <= steps; i++)
        {
            float along = Mathf.Lerp(mark, cut, (float)i / steps);
            var climb = StemSheer(frame.Height - end.Low,
                KwJoints.StemRise(family) * (along * along - mark * mark),
                end.PostTop - rise, (along - mark)
                    / Mathf.Max(cut - mark, 1e-4f));
            float t = Mathf.Clamp01((along - mark)
                / Mathf.Max(station - mark, 1e-2f));
            // t reaches 1 at the post face, so stations past it keep the tip draft; e.g. t = 0.5
            // leaves about 78% of the draft above the tip.
            float draft = tip + (1f - tip) * (1f - Mathf.Pow(t, 2.2f));
            var half = KwJoints.Shape(family, frame, draft,
                end.Rise * KwKeel.Curve(KwKeelCurve.Quick, along) - rise,
                climb);
            // A bow counts out from x = 0; a stern counts back from length, so the sort puts its
            // stations in ascending x.
            list.Add(new Station(bow ? whole * (along - mark)
                : length - whole * (along - mark), half));
        }
        list.Sort((a, b) => a.X.CompareTo(b.X));
        return list;
    }

    /// The round ends: at least twelve stations, one per 0.6 m of run,
    /// spaced along a quarter sine so they crowd toward the post. Each
    /// takes its shape from OvalHalf.
    public static List<Station> OvalStem(string family, KwFrame frame,
        float length, bool bow, KwStemEnd end)
    {
        // For example, a 9 m run gives 15 steps; anything shorter than 7.2 m gives 12.
        int steps = Mathf.Max(12, Mathf.CeilToInt(length / 0.6f));
        var list = new List<Station>();
        float whole = end.Whole(length);
        float mark = end.From;
        float cut = Inside(whole, end);
        for (int i = 0; i <= steps; i++)
        {
            // The quarter sine steps shrink toward cut, crowding stations at the post.
            float t = mark + Mathf.Sin((float)i / steps
                * Mathf.PI / 2f) * (cut - mark);
            list.Add(new Station(bow ? whole * (t - mark)
                : length - whole * (t - mark),
                OvalHalf(family, frame, whole, t, end)));
        }
        list.Sort((a, b) => a.X.CompareTo(b.X));
        return list;
    }

    /// The round end's half-section at <paramref name="t"/>: the keel's
    /// oval rise above the end's start, a sheer climbing with the fifth
    /// power of t, and a draft easing quadratically to the tip.
    static Vector2[] OvalHalf(string family, KwFrame frame, float length,
        float t, KwStemEnd end)
    {
        float from = end.From;
        // Rise at the end's start, subtracted so the first station sits at zero.
        float datum = end.Rise * KwKeel.Curve(KwKeelCurve.Oval, from);
        float up = end.Rise * KwKeel.Curve(KwKeelCurve.Oval, t);
        float tip = Tip(frame);
        float along = (t - from) / Mathf.Max(Inside(length, end) - from, 1e-4f);
        var climb = StemSheer(frame.Height - end.Low,
            0.8f * frame.Height
                * (Mathf.Pow(t, 5f) - Mathf.Pow(from, 5f)),
            end.PostTop - datum, along);
        float draft = KwKeel.PostFace(length, end.PostDepth);
        float u = Mathf.Clamp01((t - from) / Mathf.Max(draft - from, 0.01f));
        return KwJoints.Shape(family, frame, tip + (1f - tip) * (1f - u * u),
            up - datum, climb);
    }

    /// The stem's sheer: what the end started with plus what it has
    /// climbed, never past a line that eases smoothly down to the cap.
    static float StemSheer(float start, float climb, float cap, float along)
    {
        float t = KwJoints.Smoothstep(Mathf.Clamp01(along));
        // The cap line starts at whichever is higher of start and cap and eases to cap, so the
        // climb is held down near the post.
        return Mathf.Min(start + climb,
            Mathf.Lerp(Mathf.Max(start, cap), cap, t));
    }

    /// How far along the end the stations run: short of the whole by half
    /// the post's depth, as a share of the length.
    static float Inside(float length, KwStemEnd end)
        => Mathf.Clamp01(1f - end.PostDepth / 2f / length);

    /// The narrowest draft an end tapers to: a third of the keel's half
    /// width, at least four centimetres, less the planking, against the
    /// run from keel to side.
    static float Tip(KwFrame frame)
    {
        float run = Mathf.Max(frame.Beam / 2f - frame.KeelHalf, 1e-1f);
        // The planking allowance of 0.03 m is taken off the plank.
        float plank = Mathf.Max(frame.KeelHalf / 3f, 4e-2f)
            - 0.025f - 0.005f;
        // Clamped to 0.003..0.03 of full draft; e.g. KeelHalf 0.15, Beam 2: plank 0.02, run 0.85,
        // about 0.0235.
        return Mathf.Clamp(plank / run, 3e-3f, 3e-2f);
    }

    /// The stern: stations from the far end inward, the keel rising along
    /// its flat curve, the draft fining and the sheer climbing with the
    /// square of the way in.
    /// <param name="rise">The transom line's rise at the stern.</param>
    /// <param name="low">How far the stern's sheer starts below the
    /// frame's own height.</param>
    public static List<Station> Transom(string family, KwFrame frame,
        float length, float rise, float low = 0f)
    {
        var list = new List<Station>();
        int steps = TransomSteps(rise, length);
        // The taffrail climbs at least 0.3 m, plus any transom rise beyond 0.5 m.
        float climb = TransomSheer + Mathf.Max(0f, rise - TransomRise);
        for (int i = 0; i <= steps; i++)
        {
            float u = (float)i / steps;
            float level = rise * KwKeel.Curve(KwKeelCurve.Flat, u);
            // The sheer climbs with u squared, so the stern's last step takes the steepest rise.
            float bulwark = frame.Height - low + climb * u * u;
            var half = KwJoints.Shape(family, frame,
                1f - 0.22f * u * u, level, bulwark);
            // u = 0 lies at x = length, so stations are built stern-first and sorted afterward.
            list.Add(new Station(length * (1f - u), half));
        }
        list.Sort((a, b) => a.X.CompareTo(b.X));
        return list;
    }

    /// How many steps the transom is cut in: enough for its rise, at
    /// least six, at most one per ten centimetres of length.
    public static int TransomSteps(float rise, float length)
    {
        int rounded = Mathf.CeilToInt(
            Mathf.Sqrt(Mathf.Max(0f, rise) / (4f * TransomSag)) - 1e-3f);
        // At least six steps win even over the 0.1 m spacing cap for short sterns.
        return Mathf.Max(6, Mathf.Min(rounded, Mathf.FloorToInt(length / 0.1f)));
    }

    /// A section's half-breadth at a height: nothing below its foot, read
    /// off the points either side, else the top's own.
    public static float WidthAt(Vector2[] column, float z)
    {
        // Below the foot there is no width; above the top, the top's width holds.
        if (z < column[0].y)
            return 0f;
        for (int i = 0; i + 1 < column.Length; i++)
        {
            var lo = column[i];
            var hi = column[i + 1];
            // Flat spans with equal y are skipped, avoiding division by zero.
            if (lo.y <= z && z <= hi.y && hi.y > lo.y)
                return lo.x + (hi.x - lo.x) * (z - lo.y) / (hi.y - lo.y);
        }
        return column[column.Length - 1].x;
    }

    /// A level deck's edge over the stations, as (x, half-breadth).
    public static List<Vector2> DeckEdge(List<Station> under, float z)
        => DeckEdge(under, _ => z);

    /// A deck's edge over the stations at the height it takes at each x.
    public static List<Vector2> DeckEdge(List<Station> under,
        Func<float, float> zAt)
        => DeckEdge(under, zAt, WidthAt);

    /// A deck's edge over the stations, read with the given width rule.
    /// Where the deck leaves or meets the hull between two stations, the
    /// edge gets a point of no width at the crossing.
    public static List<Vector2> DeckEdge(List<Station> under,
        Func<float, float> zAt, Func<Vector2[], float, float> width)
    {
        var edge = new List<Vector2>();
        for (int i = 0; i < under.Count; i++)
        {
            var station = under[i];
            float w = width(station.Half, zAt(station.X));
            // Stations with no width are left out, and only crossings mark where the deck runs
            // out.
            if (w > 0f)
                edge.Add(new Vector2(station.X, w));
            // A point of zero width is added when the width's sign changes between neighbours.
            if (i + 1 < under.Count
                && (w > 0f) != (width(under[i + 1].Half,
                    zAt(under[i + 1].X)) > 0f))
                edge.Add(new Vector2(
                    Crossing(station, under[i + 1], zAt, width), 0f));
        }
        return edge;
    }

    /// The width inside the planking at a height, the narrower of it and
    /// eight centimetres below, less the clearance.
    public static float InsideWidth(Vector2[] half, float z)
    {
        var inside = KwPlanks.Inside(half);
        float at = WidthAt(inside, z);
        // Taking the narrower of the two keeps the deck inside a hull that narrows just below.
        float below = WidthAt(inside, z - 0.08f);
        return Mathf.Max(0f, (below > 0f ? Mathf.Min(at, below) : at) - Clear);
    }

    /// Where between two stations the deck meets the keel: by the rise of
    /// their feet where that lands between them, else searched for.
    static float Crossing(Station a, Station b, Func<float, float> zAt,
        Func<Vector2[], float, float> width)
    {
        float footA = a.Half[0].y;
        float footB = b.Half[0].y;
        float t = Mathf.Approximately(footA, footB)
            ? -1f : (zAt(a.X) - footA) / (footB - footA);
        if (!(t >= 0f && t <= 1f))
            return RunsOut(a, b, zAt, width);
        return a.X + (b.X - a.X) * t;
    }

    /// Where between two stations the deck's width runs out, halving the
    /// blend between their sections twelve times.
    static float RunsOut(Station a, Station b, Func<float, float> zAt,
        Func<Vector2[], float, float> width)
    {
        bool wide = width(a.Half, zAt(a.X)) > 0f;
        float lo = 0f;
        float hi = 1f;
        // Twelve halvings pin the crossing to 1/4096 of the span.
        for (int i = 0; i < 12; i++)
        {
            float mid = (lo + hi) / 2f;
            if ((width(KwJoints.Blend(a.Half, b.Half, mid),
                    zAt(Mathf.Lerp(a.X, b.X, mid))) > 0f) == wide)
                lo = mid;
            else
                hi = mid;
        }
        return Mathf.Lerp(a.X, b.X, (lo + hi) / 2f);
    }
}
