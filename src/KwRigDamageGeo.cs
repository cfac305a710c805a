using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>One deck railing span between two posts.</summary>
public readonly struct KwRailStretch(int piece, int run, int index,
    float from, float to, Vector3 a, Vector3 b, Vector3 up)
{
    /// <summary>Index of the plan's railing spec.</summary>
    public int Piece { get; } = piece;

    /// <summary>Running side or roof strip.</summary>
    public int Run { get; } = run;

    /// <summary>Span number within the strip.</summary>
    public int Index { get; } = index;

    /// <summary>Saved part number.</summary>
    public int Part => KwRailStretches.Part(Run, Index);

    /// <summary>Span start along deck or roof.</summary>
    public float From { get; } = from;

    /// <summary>Span end along deck or roof.</summary>
    public float To { get; } = to;

    /// <summary>Span start on timber.</summary>
    public Vector3 A { get; } = a;

    /// <summary>Span end on timber.</summary>
    public Vector3 B { get; } = b;

    /// <summary>Upward direction of the rail.</summary>
    public Vector3 Up { get; } = up;

    /// <summary>Distance from a point to this span, counting the rail's height.</summary>
    public float Distance(Vector3 point)
    {
        // A zero-length span projects to its start point, so a point-like span measures plain
        // distance to A.
        Vector3 span = B - A;
        // Project along the span, then measure what is left after lifting up the rail.
        float along = span.sqrMagnitude > 0.000001f
            ? Mathf.Clamp01(Vector3.Dot(point - A, span) / span.sqrMagnitude) : 0f;
        // The offset from the nearest point on the span's foot line, before the rail's height is
        // taken off.
        Vector3 from = point - (A + span * along);
        // A span reaches no higher than the rail itself.
        float height = Mathf.Clamp(Vector3.Dot(from, Up), 0f, KwRailStretches.Height);
        // Only the part of the offset that stands above the rail top or off to the side counts, so
        // a point on the rail face measures zero.
        return (from - Up * height).magnitude;
    }
}

/// <summary>Side and roof railing spans for hits, placement, and repair events.</summary>
public static class KwRailStretches
{
    /// <summary>How tall a ship railing stands.</summary>
    public const float Height = 0.78f;

    /// <summary>Offsets saved railing parts so sides and roof do not collide.</summary>
    private const int PerRun = 1000;

    /// <summary>Lengthwise give between neighboring boards.</summary>
    private const float Join = 0.05f;

    /// <summary>Combined part number for one run and index.</summary>
    public static int Part(int run, int index)
    {
        // Runs keep apart only while an index stays below 1000; run 2, span 7 saves as part 2007.
        return run * PerRun + index;
    }

    /// <summary>True for sail-less ship railing.</summary>
    public static bool IsRail(string prefab)
    {
        return prefab == "KW_gen_rail";
    }

    /// <summary>Every hittable or repairable railing span in one plan.</summary>
    public static List<KwRailStretch> Of(KwBlueprint blueprint, KwKeelLines keels)
    {
        List<KwRailStretch> all = new List<KwRailStretch>();
        for (int k = 0; k < blueprint.Pieces.Count; k++)
        {
            all.AddRange(For(k, blueprint.Pieces[k], keels));
        }
        return all;
    }

    /// <summary>Every hittable or repairable railing span in one placed piece.</summary>
    public static List<KwRailStretch> For(int index, KwBpPiece piece, KwKeelLines keels)
    {
        List<KwRailStretch> all = new List<KwRailStretch>();
        if (!IsRail(piece.Prefab))
        {
            return all;
        }
        // Roof strips are tried first; a saved text that reads as neither a roof strip nor a hull
        // span gives no spans at all.
        string saved = KwShipParts.Saved(piece);
        if (KwRoofRail.TryParse(saved, out KwRoofRail roof))
        {
            Roof(all, index, piece, roof);
            return all;
        }
        if (KwSpan.TryParse(saved, out KwSpan span))
        {
            Hull(all, index, piece, span, keels);
        }
        return all;
    }

    /// <summary>The timbers a railing spans, seated the way the build put it down.</summary>
    public static List<Station> Stations(KwBpPiece piece, KwSpan span, KwKeelLines keels)
    {
        return new KwSeatAt(keels, piece.Position, piece.Rotation * Vector3.forward)
            .Seated(span).Def("rail").Stations;
    }

    /// <summary>Every span on every side of a hull railing.</summary>
    private static void Hull(List<KwRailStretch> all, int index, KwBpPiece piece, KwSpan span, KwKeelLines keels)
    {
        List<Station> st = Stations(piece, span, keels);
        // Follows the same posts the builder drew, so a hit lands on the board that took it.
        List<float> posts = KwRailing.PostsAlong(st, KwRailText.Spacing(span.Rail));
        List<float> sides = KwRailing.Drawn(KwRailText.Sides(span.Rail));
        for (int side = 0; side < sides.Count; side++)
        {
            for (int i = 0; i + 1 < posts.Count; i++)
            {
                // Where one span ends, the next begins.
                Vector3 a = OnShip(piece, Foot(st, posts[i], sides[side]));
                Vector3 b = OnShip(piece, Foot(st, posts[i + 1], sides[side]));
                // Each side counts as its own run, so the same post pair on two sides saves as two
                // part numbers.
                all.Add(new KwRailStretch(index, side, i, posts[i], posts[i + 1], a, b,
                    piece.Rotation * Vector3.up));
            }
        }
    }

    /// <summary>Where a railing's foot stands at one post on one side.</summary>
    private static Vector3 Foot(List<Station> st, float x, float side)
    {
        Vector2 edge = KwRailing.EdgeAt(st, x);
        // Clamped inside the first and last frame, so a post past the end still has a plank under it.
        return new Vector3(Mathf.Clamp(x, st[0].X + Join, st[st.Count - 1].X - Join),
            side * edge.x, edge.y);
    }

    /// <summary>Every span along a saved roof strip.</summary>
    private static void Roof(List<KwRailStretch> all, int index, KwBpPiece piece, KwRoofRail roof)
    {
        List<KwRoofRun> runs = Runs(roof);
        for (int run = 0; run < runs.Count; run++)
        {
            List<float> posts = Posts(runs[run], roof.Spacing);
            for (int i = 0; i + 1 < posts.Count; i++)
            {
                // Gapped spans are skipped without renumbering, so the indices of later spans stay
                // where they are and saved parts still line up.
                if (Gapped(runs[run], posts[i], posts[i + 1]))
                {
                    continue;
                }
                Vector3 a = OnShip(piece, Middle(runs[run], posts[i]));
                Vector3 b = OnShip(piece, Middle(runs[run], posts[i + 1]));
                all.Add(new KwRailStretch(index, run, i, posts[i], posts[i + 1], a, b, piece.Rotation * Vector3.up));
            }
        }
    }

    /// <summary>A saved roof strip dressed as its runs of rail.</summary>
    public static List<KwRoofRun> Runs(KwRoofRail roof)
    {
        Vector2 sum = Vector2.zero;
        foreach (KwRoofSegment edge in roof.Edges)
        {
            sum += (edge.A + edge.B) / 2f;
        }
        // With no edges the inward reference falls back to the origin instead of dividing by zero.
        Vector2 middle = roof.Edges.Count > 0 ? sum / roof.Edges.Count : Vector2.zero;
        return KwRoofRailShape.Runs(roof.Railed).ConvertAll(points => new KwRoofRun(points, middle, roof.Gaps));
    }

    /// <summary>A run's posts, with one more past the start when the run closes on itself.</summary>
    public static List<float> Posts(KwRoofRun run, float spacing)
    {
        List<float> posts = KwRoofRailShape.Posts(run, spacing);
        // A closed ring wraps back to the start, so the last board reaches on to the first post.
        if (posts.Count > 0
            && (run.Points[0] - run.Points[run.Points.Count - 1]).magnitude < Join)
        {
            posts.Add(run.Length + posts[0]);
        }
        return posts;
    }

    /// <summary>True when an opening is cut across the stretch, so no board ever stood on it.</summary>
    private static bool Gapped(KwRoofRun run, float from, float to)
    {
        // The 0.01 slack lets a gap lying exactly on a post still count as inside the stretch.
        return run.Gaps.Exists(g => g.x > from - 0.01f && g.y < to + 0.01f);
    }

    /// <summary>The point under a posted roof rail, stepped inward off the edge.</summary>
    private static Vector3 Middle(KwRoofRun run, float at)
    {
        // Past the end of a closed ring is back at the start.
        at = run.Length > 0f && at > run.Length ? at - run.Length : at;
        int segment = run.Segment(at);
        // The 0.06 inward step sets the point on the roof rather than its very edge.
        Vector2 point = run.At(segment, at) + run.Inward(segment) * 0.06f;
        return new Vector3(point.x, point.y, 0f);
    }

    /// <summary>Moves one railing point from kit space into the ship's space.</summary>
    private static Vector3 OnShip(KwBpPiece piece, Vector3 kit)
    {
        return piece.Position + piece.Rotation * KwMesh.ToUnity(kit);
    }
}
