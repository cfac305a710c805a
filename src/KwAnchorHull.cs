using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside;

/// <summary>
/// A span of hull, as a solid the cable can be kept off.
///
/// Past its ends it only blocks where that end is closed off, and it reaches
/// <see cref="Under"/> below the keel.
/// </summary>
public sealed class KwAnchorHull : KwAnchorSolid
{
    const float Under = 0.4f;
    const float Board = 0.08f;

    public KwBpPiece Piece { get; }
    public float Bottom => Lowest(stations);
    public KwAnchorPose Pose { get; }

    /// <summary>The openings cut in this span.</summary>
    public List<KwOpening> Openings { get; }

    readonly List<Station> stations;
    readonly Vector2[][] inside;
    readonly bool flatFore;
    readonly bool flatAft;

    public KwAnchorHull(KwBpPiece piece, KwAnchorPose pose, KwSpan span) : base("the hull's side")
    {
        Piece = piece;
        Pose = pose;
        stations = span.Stations();
        inside = stations.ConvertAll(s => KwPlanks.Inside(s.Half)).ToArray();
        flatFore = KwSpan.IsTransom(span.End) || KwSpanKeels.Flat(span.End, true);
        flatAft = KwSpanKeels.Flat(span.End, false);
        Openings = KwOpeningText.Read(span.Openings);
        Round(pose,
            new Vector3(From, -Widest(stations), Lowest(stations) - Under),
            new Vector3(To, Widest(stations) + 0.025f, Highest(stations)));
    }

    public static float Widest(List<Station> stations) => stations.Max(s => s.Half.Max(p => p.x));
    public static float Lowest(List<Station> stations) => stations.Min(s => s.Half.Min(p => p.y));
    public static float Highest(List<Station> stations) => stations.Max(s => s.Half.Max(p => p.y));

    /// <summary>Where the first of them stands along the hull.</summary>
    public float From => stations[0].X;
    public float To => stations[^1].X;

    /// <summary>Whether the end that far maps to is closed off.</summary>
    public bool Flat(bool far) => far ? flatFore : flatAft;

    /// <summary>The station at a given end.</summary>
    public Station End(bool far) => stations[far ? stations.Count - 1 : 0];

    /// <summary>The sheer edge at that distance along the hull.</summary>
    public Vector2 Sheer(float x) => KwRailing.EdgeAt(stations, x);

    /// <summary>How fast the sheer's x changes along the ship, there.</summary>
    public float Slope(float x)
    {
        // A central difference 5 cm each way, clamped to the span; at a lone station the gap is
        // zero and the slope reads 0.
        float along = Mathf.Max(From, x - 0.05f), aft = Mathf.Min(To, x + 0.05f);
        return aft - along >= 0.0001f ? (Sheer(aft).x - Sheer(along).x) / (aft - along) : 0f;
    }

    /// <summary>How far the outside of the side sits from the middle line, a board's width off.</summary>
    public float Outside(float x, float z) => Width(x, z, false) + 0.025f;

    /// <summary>And the inside face.</summary>
    public float Inside(float x, float z) => Width(x, z, true);

    float Width(float x, float z, bool inner)
    {
        int i = 0;
        while (i + 2 < stations.Count && x > stations[i + 1].X) i++;
        // With one station there is no pair to blend, and stations[i + 1] would be out of range.
        if (stations.Count == 1)
            return KwShapes.WidthAt(inner ? inside[0] : stations[0].Half, z);
        float span = stations[i + 1].X - stations[i].X;
        float t = span < 0.0001f ? 0f : Mathf.Clamp01((x - stations[i].X) / span);
        float at = KwShapes.WidthAt(inner ? inside[i] : stations[i].Half, z);
        float next = KwShapes.WidthAt(inner ? inside[i + 1] : stations[i + 1].Half, z);
        return Mathf.Lerp(at, next, t);
    }

    float Keel(float x)
    {
        int i = 0;
        while (i + 2 < stations.Count && x > stations[i + 1].X) i++;
        float span = stations.Count > 1 ? stations[i + 1].X - stations[i].X : 0f;
        float t = span < 0.0001f ? 0f : Mathf.Clamp01((x - stations[i].X) / span);
        // Half[0] is taken as the keel point of each station.
        return stations.Count > 1
            ? Mathf.Lerp(stations[i].Half[0].y, stations[i + 1].Half[0].y, t)
            : stations[0].Half[0].y;
    }

    public override bool Blocks(Vector3 p, float r, bool outboard)
    {
        Vector3 local = Pose.Local(p);
        bool past = local.x < From || local.x > To;
        // Past an end, the hull blocks only within r of that end, and only when it is closed off;
        // an open end lets the cable pass.
        if (local.x < From && !(flatAft && local.x >= From - r)) return false;
        if (local.x > To && !(flatFore && local.x <= To + r)) return false;
        float x = Mathf.Clamp(local.x, From, To);
        // The hull reaches Under (40 cm) below the keel, so a cable just under it is still kept
        // off.
        if (local.z > Sheer(x).y + r || local.z < Keel(x) - Under) return false;
        float off = Mathf.Abs(local.y);
        // Outboard or past an end the solid is the whole width out to the outer face; inboard only
        // the plank band between the faces, plus any closed end board, blocks.
        return outboard || past
            ? off < Outside(x, local.z) + r
            : off > Inside(x, local.z) - r || InBoard(local.x, r);
    }

    bool InBoard(float x, float r)
        => flatFore && x > To - Board - r || flatAft && x < From + Board + r;
}
