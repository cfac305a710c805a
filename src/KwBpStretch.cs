namespace Broadside;

using System;
using System.Collections.Generic;
using UnityEngine;

/// Lengthens or shortens a blueprint by a share of its hull's length. Only
/// the straight middle of the hull changes: pieces before it stay, pieces
/// after it move by the added length, and lengthwise pieces inside it are
/// resized. A hull stretched far gets ribs copied between its ribs; a
/// shortened one loses ribs that come too close together.
internal static class KwBpStretch
{
    /// <summary>
    /// Least is in metres. The middle may shrink to no less than a quarter of itself. Ribs are
    /// filled in once the middle grows to one and a half times its length.
    /// </summary>
    const float Least = 0.5f, ShortestShare = 0.25f, FillFrom = 1.5f, Closest = 0.5f;

    public static KwBlueprint Apply(KwBlueprint blueprint, float share, out string error)
    {
        var hull = KwBpHull.Measure(blueprint);
        // Share is of the whole hull, so a share of 0.2 on a 20 m hull adds 4 m; a negative share
        // shortens.
        KwBpAlong? along = Along(blueprint, hull, share * hull.Length, out error);
        if (!along.HasValue) return null;

        var stretched = new KwBlueprint(blueprint.Name);
        foreach (KwBpPiece piece in blueprint.Pieces)
        {
            // A lengthwise piece that cannot be resized fails the whole stretch, with Move's error
            // passed out.
            KwBpPiece moved = Move(piece, along.Value, out error);
            if (moved == null) return null;
            stretched.Pieces.Add(moved);
        }
        // Both run on the moved pieces, and at most one of them acts: Fill needs a factor of at
        // least 1.5, Thin one below 1.
        Fill(stretched, along.Value);
        Thin(stretched, along.Value);
        // Pieces leave ordered by lengthwise position, copied ribs included.
        stretched.Pieces.Sort((a, b) => a.Position.z.CompareTo(b.Position.z));
        return stretched;
    }

    /// The straight middle to stretch, scaled so it takes the added length.
    /// If the middle is too short to stretch, or would shrink below a quarter
    /// of itself, says why and gives none.
    static KwBpAlong? Along(KwBlueprint blueprint, KwBpHull hull, float added, out string error)
    {
        (float From, float To)? zone = KwBpStretchZone.Find(blueprint, hull);
        // With no zone the length is 0, which fails the Least test, so zone.Value is only read
        // when a zone exists.
        float length = zone.HasValue ? zone.Value.To - zone.Value.From : 0f;
        // This is the largest allowed shortening: an 8 m middle can lose at most 6 m, which is 30%
        // of a 20 m hull.
        float filling = length * (1f - ShortestShare);

        error = length < Least
            ? "it has no straight middle to stretch: the hull is all stem and stern"
            : null;
        // With an 8 m middle, adding -6.5 m leaves 1.5 m, under the 2 m floor, so it is refused.
        if (error == null && length + added < length * ShortestShare)
        {
            error = "its straight middle is " + KwBpPartText.Num(length) + " m long, so it can be at most "
                + KwBpPartText.Num(filling) + " m"
                + $" ({filling / hull.Length * 100f:0}%) shorter";
        }
        // An 8 m middle with 4 m added gives a factor of 1.5.
        return error != null ? null
            : new KwBpAlong(zone.Value.From, zone.Value.To, (length + added) / length);
    }

    /// When the middle becomes at least one and a half times as long, copies
    /// of each rib are spread evenly between it and the next matching rib.
    static void Fill(KwBlueprint ship, KwBpAlong along)
    {
        if (along.Factor < FillFrom) return;
        // Positions are already mapped, so the zone is taken to end at Map(To).
        var ribs = ship.Pieces.FindAll(p => KwBpPartText.Tool(p) == "rib" && along.Within(p.Position.z));
        ribs.Sort((a, b) => a.Position.z.CompareTo(b.Position.z));
        // A factor of 1.5 rounds to 2 and gives one copy per gap; a factor of 3 gives two.
        int copies = Mathf.RoundToInt(along.Factor) - 1;
        for (int i = 0; i + 1 < ribs.Count; i++)
        {
            KwBpPiece from = ribs[i];
            // Copies go up to the next rib in lengthwise order that has the same saved string and
            // lies within 1 cm sideways.
            int next = ribs.FindIndex(i + 1, p => KwShipParts.Saved(from) == KwShipParts.Saved(p)
                && Mathf.Abs(from.Position.x - p.Position.x) <= 0.01f);
            if (next < 0) continue;
            KwBpPiece to = ribs[next];
            for (int c = 1; c <= copies; c++)
                ship.Pieces.Add(KwBpPartText.Moved(from,
                    Vector3.Lerp(from.Position, to.Position, c / (copies + 1f))));
        }
    }

    /// When the middle shrinks, ribs within half a metre of the last kept rib
    /// are dropped, unless a lengthwise piece starts or ends there.
    static void Thin(KwBlueprint ship, KwBpAlong along)
    {
        if (along.Factor >= 1f) return;
        var across = new List<float>();
        foreach (KwBpPiece piece in ship.Pieces)
        {
            // Both ends of every lengthwise piece are gathered, after moving and resizing, so a
            // rib at a piece's end survives.
            if (!KwBpStretchZone.Extent(piece, out float length, out float way)) continue;
            across.Add(piece.Position.z);
            across.Add(piece.Position.z + way * length);
        }
        var ribs = ship.Pieces.FindAll(p => KwBpPartText.Tool(p) == "rib" && along.Within(p.Position.z));
        ribs.Sort((a, b) => a.Position.z.CompareTo(b.Position.z));
        // The first rib is therefore always kept.
        float kept = float.MinValue;
        foreach (KwBpPiece rib in ribs)
        {
            float z = rib.Position.z;
            // Distance is measured to the last kept rib, not the last one seen, so a close-packed
            // run thins to one rib per half metre; a rib level with the last kept one, in another
            // row, is kept with it.
            if (z - kept >= 0.5f || Mathf.Abs(z - kept) < 0.01f || across.Exists(e => Mathf.Abs(e - z) < 0.01f)) kept = z;
            else ship.Pieces.Remove(rib);
        }
    }

    /// Moves a piece along the hull; a lengthwise piece whose ends map to a
    /// different length is resized to it.
    static KwBpPiece Move(KwBpPiece piece, KwBpAlong along, out string error)
    {
        error = null;
        Vector3 position = piece.Position;
        var moved = new Vector3(position.x, position.y, along.Map(position.z));
        if (!KwBpStretchZone.Extent(piece, out float length, out float way))
            return KwBpPartText.Moved(piece, moved);

        // The mapped far end minus the mapped near end; the absolute value covers pieces pointing
        // backward (way -1).
        float target = Mathf.Abs(along.Map(position.z + way * length) - moved.z);
        // A piece whose length changes by under 1 mm keeps its saved string untouched, as every
        // piece wholly outside the middle does.
        if (Mathf.Abs(target - length) < 0.001f) return KwBpPartText.Moved(piece, moved);

        string sized = KwBpPartText.Lengthened(
            KwBpPartText.Tool(piece), KwShipParts.Saved(piece), target, out error);
        // A null from Lengthened leaves its error set and fails the piece.
        return sized == null ? null : KwBpPartText.Moved(piece, moved, sized);
    }
}

/// Maps a lengthwise position: unchanged before From, scaled by Factor
/// between From and To, and shifted by the added length after To.
internal readonly struct KwBpAlong
{
    public KwBpAlong(float from, float to, float factor)
    {
        From = from;
        To = to;
        Factor = factor;
    }

    public float From { get; }
    public float To { get; }
    public float Factor { get; }

    /// <summary>
    /// With From 5, To 13 and factor 1.5: z 9 maps to 11, and z 15 maps to 19.
    /// </summary>
    public float Map(float z)
        => z <= From ? z : (z >= To ? z + (To - From) * (Factor - 1f) : From + (z - From) * Factor);

    /// <summary>
    /// The 1 cm margin lets ribs sitting exactly on the ends count.
    /// </summary>
    public bool Within(float z) => z >= From - 0.01f && z <= Map(To) + 0.01f;
}

/// Finds the straight middle of a hull: the longest stretch, nearest the
/// hull's centre when lengths tie, that lengthwise pieces cover as open and
/// that no fixed piece crosses.
internal static class KwBpStretchZone
{
    /// <summary>
    /// Ends closer than 5 mm merge into one cut, and closed pieces only touching a stretch do not
    /// block it.
    /// </summary>
    const float Touch = 0.005f;

    public static bool Extent(KwBpPiece piece, out float length, out float way)
    {
        length = 0f;
        // Only pieces within about 25° of lengthwise count; way then becomes +1 or -1.
        way = (piece.Rotation * Vector3.forward).z;
        if (Mathf.Abs(way) < 0.9f) return false;
        way = Mathf.Sign(way);
        string tool = KwBpPartText.Tool(piece), saved = KwShipParts.Saved(piece);
        KwSpan span;
        if (KwBpPartText.IsSpan(tool) && KwSpan.TryParse(saved, out span))
            length = span.Length;
        else if (tool == "keel" && KwKeelSpec.TryParse(saved, out KwKeelSpec keel))
            length = keel.Length;
        else length = KwBpHouseText.CabinLength(tool, saved);
        return length > 0f;
    }

    public static (float From, float To)? Find(KwBlueprint blueprint, KwBpHull hull)
    {
        var open = new List<(float From, float To)>();
        var closed = new List<(float From, float To)>();
        foreach (KwBpPiece piece in blueprint.Pieces) Sort(piece, open, closed);
        List<float> cuts = Cuts(open, closed);
        (float From, float To)? best = null;

        int mid = -1;
        for (int i = 0; i + 1 < cuts.Count; i++)
        {
            // Each gap between neighbouring cuts is judged by its midpoint.
            bool free = Free((cuts[i] + cuts[i + 1]) / 2f, open, closed);
            if (free && mid < 0) mid = i;
            bool done = i + 2 == cuts.Count;
            // A run ends at the first blocked gap, or at the last gap, whose own end is included
            // only if that gap is free.
            if (mid >= 0 && (!free || done))
            {
                best = Better(best, (cuts[mid], free ? cuts[i + 1] : cuts[i]), hull.Origin.z);
                mid = -1;
            }
        }
        return best;
    }

    /// Files a lengthwise piece's extent as open or closed: cabins are closed,
    /// a keel is open only when it does not rise, a two-ended span closes its
    /// two end caps and leaves the part between them open, and any other span
    /// is open only when its end is straight.
    static void Sort(KwBpPiece piece,
        List<(float From, float To)> open, List<(float From, float To)> closed)
    {
        if (!Extent(piece, out float length, out float way)) return;
        float z = piece.Position.z;
        string saved = KwShipParts.Saved(piece), tool = KwBpPartText.Tool(piece);
        (float, float) along(float a, float b) => (Mathf.Min(z + way * a, z + way * b),
                                                   Mathf.Max(z + way * a, z + way * b));
        if (KwHouses.Owns(tool)) { closed.Add(along(0f, length)); return; }
        if (tool == "keel")
        {
            (KwKeelSpec.TryParse(saved, out KwKeelSpec keel) && keel.Rise <= Touch
                    ? open : closed)
                .Add(along(0f, length));
            return;
        }
        KwSpan.TryParse(saved, out KwSpan span);
        if (!span.TwoEnded || !KwSpanKeels.TryRead(span.End, out KwSpanKeel middle, out KwSpanKeel far))
        {
            (Straight(span) ? open : closed).Add(along(0f, length));
            return;
        }
        // A 10 m span with caps of 2 m and 3 m closes 0–2 and 7–10 and opens 2–7.
        Ends(middle.Length, length - far.Length, length, along, open, closed);
    }

    /// Closes a span's two end caps and opens the part between them, if any.
    static void Ends(float middle, float to, float length,
        Func<float, float, (float, float)> along,
        List<(float From, float To)> open, List<(float From, float To)> closed)
    {
        closed.Add(along(0f, middle));
        closed.Add(along(to, length));
        // Caps that meet or overlap leave no open part.
        if (to > middle) open.Add(along(middle, to));
    }

    static bool Straight(KwSpan span) =>
        !span.TwoEnded && KwSpan.Ending(span.End, out string kind, out float _, out float _,
            out float _, out float _, 0f)
        && kind != "q" && kind != "o" && kind != "transom";

    static List<float> Cuts(List<(float From, float To)> open,
        List<(float From, float To)> closed)
    {
        var raw = new List<float>();
        foreach ((float From, float To) in open) { raw.Add(From); raw.Add(To); }
        foreach ((float From, float To) in closed) { raw.Add(From); raw.Add(To); }
        raw.Sort();
        var cuts = new List<float>();
        foreach (float z in raw)
            if (cuts.Count == 0 || z - cuts[cuts.Count - 1] > Touch) cuts.Add(z);
        return cuts;
    }

    static bool Free(float z, List<(float From, float To)> open,
        List<(float From, float To)> closed)
    {
        foreach ((float From, float To) in closed)
            if (z > From + Touch && z < To - Touch) return false;
        return open.Exists(s => z > s.From && z < s.To);
    }

    /// The longer stretch wins; at the same length, the one nearer the middle.
    static (float From, float To) Better((float From, float To)? best, (float From, float To) found,
        float middle)
    {
        float near((float A, float B) seam) => Mathf.Abs((seam.A + seam.B) / 2f - middle);
        if (!best.HasValue) return found;
        float was = best.Value.To - best.Value.From, now = found.To - found.From;
        // Lengths within 1 cm count as equal.
        if (Mathf.Abs(now - was) > 0.01f) return now > was ? found : best.Value;
        return near(found) < near(best.Value) ? found : best.Value;
    }
}
