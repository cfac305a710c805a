/*
 * Builds the walkable hold floor for a placed hull span. Height finds the lowest standable level
 * in a frame's section. Def uses that level at both end frames to make a deck definition whose
 * Edge is the run of stations wide enough to stand in. Gaps then finds nearby decks that run along
 * the span and sit within half a metre above that floor, and turns each into a full-width hole;
 * Dress attaches those holes and a board layout to the same definition. Decks gathers a
 * blueprint's deck parts in the position, forward and definition form that Gaps consumes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

public static class KwSole
{
    /// <summary>
    /// Full width, both halves together, that Height needs before it accepts a level.
    /// </summary>
    public const float Walk = 1f;

    /// <summary>
    /// Smallest full width that Width still counts as standable; where it is not met, Edge ends the
    /// floor.
    /// </summary>
    public const float Narrowest = 0.6f;

    public const float Headroom = 0.5f;

    private const float OverTimbers = 0.01f;

    /// <summary>
    /// Height searches up to this share of the frame's height, or to 0.33 where that is higher.
    /// </summary>
    private const float Highest = 0.5f;
    private const float KeelClear = 0.03f;
    private const float Step = 0.01f;
    private const float Aside = 0.3f;
    /// <summary>
    /// Used both as the seed's scale and as the half-width of every gap rectangle, so a gap always
    /// spans the floor's whole width.
    /// </summary>
    private const float Wide = 100f;
    private const float Tiny = 0.001f;

    /// <summary>The lowest level above the keel at which the frame's section is at least
    /// <see cref="Walk"/> wide, searched up to half the frame's height.</summary>
    public static float Height(string family, KwFrame frame)
    {
        // Widths are measured on the section offset by -0.24, not on the bare section.
        UnityEngine.Vector2[] half = KwPlanks.Offset(KwJoints.Section(family, frame), -0.24f);
        float from = 0.32999998f;
        float high = Mathf.Max(from, Highest * frame.Height);
        // Steps of 0.01 from 0.33. For example, a frame 2 high is searched up to 1.0, about 67
        // levels, and 1.0 is returned if no level is wide enough.
        for (int i = 0; from + i * Step < high; i++)
            if (2f * KwShapes.WidthAt(half, from + i * Step) >= Walk) return from + i * Step;
        return high;
    }

    /// <summary>The floor the span walks. Null where its edge holds fewer than two points.</summary>
    public static KwDef Def(KwSpan span, List<Station> stations, int seed)
    {
        // A seat's level is added to both end heights, so a seated span's floor moves with the
        // seat.
        float buried = span.Seat?.Level ?? 0f;
        float deckZ = KwSole.Height(span.Family, span.FrameA) + buried;
        float deckZEnd = span.FrameA.Same(span.FrameB) ? deckZ : KwSole.Height(span.Family, span.FrameB) + buried;
        KwDef sole = new KwDef("KW_gen_sole", "Hold floor", "deck")
        {
            Stations = stations,
            DeckZ = deckZ,
            DeckZEnd = deckZEnd == deckZ ? float.NaN : deckZEnd,
            Seed = seed
        };
        // DeckHeight is built from the finished DeckZ and DeckZEnd, so both must be set before
        // Edge runs.
        sole.Edge = Edge(stations, KwMesh.DeckHeight(sole), span.TwoEnded);
        return sole.Edge.Count >= 2 ? sole : null;
    }

    public static KwDef Dress(KwDef floor, List<Rect> gaps, KwBiomeTier tier)
    {
        // Mutates and returns the same definition; the gaps are appended to any holes it already
        // has.
        floor.Holes.AddRange(gaps);
        floor.Boards = KwDeckLayout.Of(tier);
        return floor;
    }

    public static int Seed(Vector3 position, Vector3 forward)
        => Mathf.RoundToInt(Vector3.Dot(position, forward) * Wide) ^ 0x50AE;

    /// <summary>
    /// Collects one contiguous standable run. It starts at the first station wide enough, or at the
    /// crossing just before it, and stops at the first station that is too narrow, adding the
    /// crossing just before it. Without late, a run must begin at station 0; with late, leading
    /// narrow stations are skipped.
    /// </summary>
    public static List<Vector2> Edge(List<Station> stations, Func<float, float> z, bool late = false)
    {
        List<Vector2> edge = new List<Vector2>();
        for (int i = 0; i < stations.Count; i++)
        {
            Station station = stations[i];
            float half = Width(station.Half, z(station.X));
            // Entering mid-span: the bisected crossing between the previous narrow station and
            // this one comes first, so the floor starts where it becomes standable.
            if (half > 0f && edge.Count == 0 && i > 0) Add(edge, Cross(station, stations[i - 1], z));
            if (half > 0f) edge.Add(new Vector2(station.X, half));
            else
            {
                if (edge.Count > 0) Add(edge, Cross(stations[i - 1], station, z));
                // A run that has already started ends here; if no run has started yet, only late
                // lets the search go on.
                if (edge.Count > 0 || !late) break;
            }
        }
        return edge;
    }

    private static void Add(List<Vector2> edge, Vector2? point)
    {
        if (point.HasValue) edge.Add(point.Value);
    }

    /// <summary>The clear width at a level, 0 where a man cannot stand.</summary>
    private static float Width(Vector2[] half, float z)
    {
        float inside = KwShapes.InsideWidth(half, z);
        // A level counts only where the full width is at least 0.6 and the level is at least 0.11
        // (0.03 + 0.08) above the section's first point.
        return 2f * inside >= Narrowest && half[0].y + KeelClear <= z - 0.08f ? inside : 0f;
    }

    private static Vector2? Cross(Station reach, Station miss, Func<float, float> z)
    {
        // Bisection over the blend fraction between the standable station and the narrow one.
        // After 12 halvings, lo is within 1/4096 of the edge and always stays on the standable
        // side.
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 12; i++)
        {
            float mid = (lo + hi) / 2f;
            if (Width(KwJoints.Blend(reach.Half, miss.Half, mid), z(Mathf.Lerp(reach.X, miss.X, mid))) > 0f) lo = mid;
            else hi = mid;
        }
        float x = Mathf.Lerp(reach.X, miss.X, lo);
        // A crossing within 0.001 of the station itself would repeat that point, so none is added.
        if (Mathf.Abs(x - reach.X) <= Tiny) return null;
        return new Vector2(x, Width(KwJoints.Blend(reach.Half, miss.Half, lo), z(x)));
    }

    public static List<Rect> Gaps(Vector3 part, Vector3 forward, KwDef floor,
        IEnumerable<(Vector3 Position, Vector3 Forward, KwDef Deck)> decks)
    {
        List<Rect> gaps = new List<Rect>();
        List<Vector2> edge = floor.Edge ?? new List<Vector2>();
        // Gaps are tested against the higher of the floor's two end heights.
        float roof = float.IsNaN(floor.DeckZEnd) ? floor.DeckZ : Mathf.Max(floor.DeckZ, floor.DeckZEnd);
        foreach ((Vector3 position, Vector3 spanForward, KwDef deck) in decks)
            if (edge.Count >= 2
                && Over(part, forward, position, spanForward, deck, out float from, out float to, out float low))
            {
                from = Mathf.Max(from, edge[0].x);
                to = Mathf.Min(to, edge[edge.Count - 1].x);
                // The deck's overlap is clipped to the floor's own X range. A gap is cut only
                // where something remains and the deck's lower end is under roof + 0.5.
                if (to - from > Tiny && low < roof + 0.5f)
                    gaps.Add(Rect.MinMaxRect(from, -Wide, to, Wide));
            }
        return gaps;
    }

    private static bool Over(Vector3 part, Vector3 forward, Vector3 at, Vector3 way, KwDef deck,
        out float from, out float to, out float low)
    {
        from = to = low = 0f;
        Vector3 across = at - part;
        Vector3 side = across - forward * Vector3.Dot(across, forward);
        float parallel = Vector3.Dot(forward, way);
        // Only decks within about 11.5 degrees of parallel or anti-parallel, whose horizontal
        // sideways offset is within 0.3, and that have at least two stations.
        if (Mathf.Abs(parallel) < 0.98f || new Vector2(side.x, side.z).magnitude > Aside || deck.Stations.Count < 2)
            return false;
        float fore = deck.Stations[0].X, aft = deck.Stations[deck.Stations.Count - 1].X;
        float ahead = Vector3.Dot(across, forward);
        float sign = Mathf.Sign(parallel);
        Func<float, float> height = KwMesh.DeckHeight(deck);
        // Maps the deck's end stations onto this part's axis and orders them, so a reversed deck
        // still gives from <= to. Example: a deck 2 ahead, reversed, with stations at 0 and 4
        // gives from -2, to 2.
        from = Mathf.Min(ahead + sign * fore, ahead + sign * aft);
        to = Mathf.Max(ahead + sign * fore, ahead + sign * aft);
        // Vertical offset plus the lower of the deck's two end heights.
        low = across.y + Mathf.Min(height(fore), height(aft));
        return true;
    }

    public static List<(Vector3 Position, Vector3 Forward, KwDef Deck)> Decks(KwBlueprint blueprint)
    {
        List<(Vector3 Position, Vector3 Forward, KwDef Deck)> decks = new List<(Vector3, Vector3, KwDef)>();
        foreach ((KwBpPiece piece, string prefab, KwSpan span) in KwBpHull.Parts(blueprint))
            if (prefab == "deck") decks.Add((piece.Position, piece.Rotation * Vector3.forward, span.Def(prefab)));
        return decks;
    }
}
