using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>Where the ship's own ladder stands, since a hull's sides do not flare the way the posts' straight shaft does.</summary>
///
/// <remarks>
///     An open deck edge is tried first, then a doorway, then the low edge of
///     a roof that meets the hull, and the widest section last. Among edges,
///     a climb nearest the widest section, on the starboard side, and
///     straight is preferred, since a climb taken there is the nearest way up
///     rather than the biggest of the beam it starts over.
/// </remarks>
public static class KwShipLadderFind
{
    /// <summary>
    ///     How far the water may sit above what the ladder can reach and still not count as reached.
    /// </summary>
    public const float UnderWater = 0.35f;

    /// <summary>The least the climb may run, so the <c>Player</c> is not set climbing the moment he walks up.</summary>
    public const float MinClimb = 0.4f;

    /// <summary>
    ///     Which side of the hull the widest section is taken on if no edge will do.
    /// </summary>
    private const float Starboard = 1f;

    /// <summary>The most the exit may land above the overhead it steps up to.</summary>
    private const float Lift = 0.12f;

    /// <summary>How far above the railing the climb may run past the gunwale on a drawn hull.</summary>
    private const float OverCap = 0.08f;

    /// <summary>
    ///     How far the hull may heave either side of a straight run, along its whole height, and still
    ///     be taken for one.
    /// </summary>
    private const float Straight = 0.06f;

    /// <summary>
    ///     The rank a shape that has to bend is put behind any straight one on the same runs.
    /// </summary>
    private const float Curved = 100f;

    /// <summary>
    ///     How close to a level place the exit is worth looking for, since the hull heaves a couple of
    ///     inches over the deck boards between one point and the next.
    /// </summary>
    private const float Probe = 0.4f;

    /// <summary>Where the ship's ladder belongs, the deck it would lead to, and the shape the climb keeps between them.</summary>
    ///
    /// <param name="blueprint">The decoded blueprint.</param>
    /// <param name="hull">The hull prefab entry being launched, depth and sheer.</param>
    /// <returns>The climb's place, its top and bottom, and the line it follows.</returns>
    public static KwShipLadderPlan For(KwBlueprint blueprint, KwBpHull hull)
    {
        KwShipLadderShip ship = new KwShipLadderShip(blueprint, hull);
        // The foot sits at least 5 cm above the keel and never more than UnderWater below the
        // waterline.
        float foot = Mathf.Max(hull.Keel + 0.05f, ship.Water - UnderWater);
        // The kinds are tried in this order of preference, and Widest never returns null, so For
        // always yields a plan.
        return OnDeck(ship, foot) ?? Doorway(ship, foot) ?? OnRoof(ship, foot) ?? Widest(ship, hull, foot);
    }

    /// <summary>
    ///     The ladder at an open deck edge with no roof over it and no railing in its way, holding the
    ///     straight shaft off the deepest spot its rungs reach so the diagonal between one and the next
    ///     stays out of the hull.
    /// </summary>
    private static KwShipLadderPlan OnDeck(KwShipLadderShip ship, float foot)
    {
        foreach (KwRigEdge edge in Ranked(ship, ship.Rig.Edges.FindAll(e => e.Roof == null), false))
        {
            Vector3 at = edge.At;
            // An edge is skipped if it is too short to climb, if it stands alone, or if a railing
            // stands at it.
            if (at.z - foot < MinClimb || !Run(ship, edge) || KwShipLadderRoom.Railing(ship, at) != null)
            {
                continue;
            }
            KwShipLadderPlan raised = Plan(ship, "deck", at, foot, at.z + (edge.Railed ? OverCap : 0f), null);
            if (raised != null)
            {
                return raised;
            }
        }
        return null;
    }

    /// <summary>
    ///     The climb through a doorway cut down to its floor, ending on the floor just inboard of it.
    /// </summary>
    private static KwShipLadderPlan Doorway(KwShipLadderShip ship, float foot)
    {
        List<KwLadderHole> holes = ship.Holes.FindAll(hole => hole.Door);
        holes.Sort((a, b) => Better(Rank(ship, new Vector3(a.Middle, a.Side, a.Low)),
            Rank(ship, new Vector3(b.Middle, b.Side, b.Low)), new Vector3(a.Middle, a.Side, a.Low),
            new Vector3(b.Middle, b.Side, b.Low)));
        foreach (KwLadderHole hole in holes)
        {
            float x = hole.Middle;
            float side = hole.Side;
            // The hole is sampled 30 cm above its floor; a zero reach means no skin there, so the
            // hole is skipped.
            Vector3 at = new Vector3(x, side * Outside(ship, x, side, hole.Low + 0.3f), hole.Low);
            if (hole.Low - foot < MinClimb || at.y == 0f)
            {
                continue;
            }
            KwShipLadderPlan climb = Plan(ship, "doorway", at, foot, hole.Low,
                c => Opens(c, x, side));
            if (climb != null)
            {
                return climb;
            }
        }
        return null;
    }

    /// <summary>
    ///     A ladder up over a cabin roof instead, for when there is no walkable deck to put it on.
    /// </summary>
    private static KwShipLadderPlan OnRoof(KwShipLadderShip ship, float foot)
    {
        foreach (KwRigEdge edge in Ranked(ship, ship.Rig.Edges.FindAll(e => e.Roof != null && AtHull(e.Roof, e.At)),
            true))
        {
            Vector3 at = edge.At;
            if (at.z - foot < MinClimb || !Run(ship, edge))
            {
                continue;
            }
            KwShipLadderPlan up = Plan(ship, "roof", at, foot, at.z + (edge.Railed ? OverCap : 0f), null);
            if (up != null)
            {
                return up;
            }
        }
        return null;
    }

    /// <summary>Build the climb down from a point, returning them when this is a run the ship can carry.</summary>
    ///
    /// <param name="ship">The laid out hull, mast, and overheads.</param>
    /// <param name="kind">The shape, for where on these edges an exit was found.</param>
    /// <param name="at">The rim point being climbed from.</param>
    /// <param name="foot">The water the bottom rungs stand in, and the lowest a point's floor drops to.</param>
    /// <param name="top">The height of the rim above the deck inboard of it, or of an overhead edge.</param>
    /// <param name="into">Whether a shape followed inboard through cabins is good enough, where there is one.</param>
    /// <returns>The climb's place, tops, and bottoms, else <see langword="null" />.</returns>
    private static KwShipLadderPlan Plan(
        KwShipLadderShip ship, string kind, Vector3 at, float foot, float top, System.Predicate<KwRigCabin> into)
    {
        float side = Mathf.Sign(at.y);
        List<Vector2> profile = Profile(ship, at.x, side, foot, top, out float widest);
        // The clearance is tested out to the widest reach plus the straightness tolerance.
        if (KwShipLadderRoom.Blocked(ship, at.x, side, foot, top, widest + Straight) != null)
        {
            return null;
        }
        Vector3? exit = Inboard(ship, at, kind, into);
        float lean = Slope(ship, at.x, side, foot, top);
        // On a leaning hull the widest reach is narrowed to the profile's own maximum at the
        // climb, dropping the ±0.3 m neighbours.
        if (Mathf.Abs(lean) > Straight)
        {
            widest = Middle(profile);
        }
        return exit == null ? null : new KwShipLadderPlan(kind, at.x, side, foot, top, ship.Water, profile, widest,
            exit.Value, lean);
    }

    /// <summary>
    ///     The fallback climb at the widest section on the starboard side, stepping off inboard of it,
    ///     or failing that anywhere level on the hull, or else just above the deck.
    /// </summary>
    /// <param name="ship">The ship's overheads and rails.</param>
    /// <param name="hull">The hull whose widest section is used.</param>
    /// <param name="foot">The water the rungs' sea function is taken against.</param>
    /// <returns>The fallback climb.</returns>
    private static KwShipLadderPlan Widest(KwShipLadderShip ship, KwBpHull hull, float foot)
    {
        float x = hull.SectionZ;
        float top = hull.Keel + hull.Section[hull.Section.Length - 1].y;
        // The ladder stands at least 0.3 m out, even where the skin reads nothing there.
        Vector3 at = new Vector3(x, Mathf.Max(0.3f, Outside(ship, x, Starboard, top)), top);
        Vector3 exit;
        if (Inboard(ship, at, "widest", null) is { } inboard)
        {
            exit = inboard;
        }
        else if (Anywhere(ship, hull) is { } anywhere)
        {
            exit = anywhere;
        }
        else
        {
            // The last resort steps off 0.6 m in from the ladder and 10 cm above the deck top.
            exit = new Vector3(x, Mathf.Max(0f, at.y - 0.6f), hull.Keel + hull.DeckTop + 0.1f);
        }
        return new KwShipLadderPlan("widest", x, Starboard, foot, top, ship.Water, Profile(ship, x, Starboard, foot,
            top, out float widest), widest, exit, 0f);
    }

    /// <summary>
    ///     A level place somewhere both sides of the widest section, for a hull that has no edge to
    ///     climb from.
    /// </summary>
    private static Vector3? Anywhere(KwShipLadderShip ship, KwBpHull hull)
    {
        const float step = 0.5f;
        for (float along = 0f; along <= hull.Length; along += step)
        {
            foreach (float x in new[] { ship.Widest - along, ship.Widest + along })
            {
                for (int k = 0; k <= hull.Beam / step; k++)
                {
                    // The offsets across the beam go 0, -0.5, +0.5, -1, +1 and so on, so spots
                    // nearer the centreline are tried first.
                    Vector3 spot = new Vector3(x, (k + 1) / 2 * step * (k % 2 == 1 ? 1f : -1f), 0f);
                    if (KwShipLadderRoom.Stand(ship, spot, float.MaxValue, null, true, true) is { } z)
                    {
                        return new Vector3(spot.x, spot.y, z + Lift);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    ///     The level place the climb steps off on — set in from the beam toward the centreline by
    ///     each inset in turn, with three spots along the run tried at each, the highest one found
    ///     taken; first without following into cabins, then following.
    /// </summary>
    /// <param name="ship">The ship's overheads and rails.</param>
    /// <param name="at">The rim point being climbed from.</param>
    /// <param name="kind">The shape, for which right above the point is a seam rather than the overhead.</param>
    /// <param name="into">Whether a shape followed inboard through cabins is good enough, where there is one.</param>
    /// <returns>The place the climb steps off on, or <see langword="null" />.</returns>
    private static Vector3? Inboard(KwShipLadderShip ship, Vector3 at, string kind,
        System.Predicate<KwRigCabin> into)
    {
        bool roof = kind == "roof";
        bool doorway = kind == "doorway";
        // Overheads lower than this above the rim are ignored; the allowance depends on the kind,
        // since the rim itself or the door's lintel sits just there.
        float ignore = at.z + (roof ? 0.1f : doorway ? 0.4f : 0.25f);
        // A roof exit may not land more than Lift below the roof edge, and a doorway exit no more
        // than 0.45 m below its sill; a deck exit has no floor.
        float floor = roof ? at.z - Lift : doorway ? at.z - 0.45f : float.MinValue;
        foreach (bool follow in new[] { false, true })
        {
            Vector3? found = default;
            foreach (Vector3 spot in Spots(at))
            {
                if (KwShipLadderRoom.Stand(ship, spot, ignore, into, follow && !roof, roof) is not { } z || z < floor)
                {
                    continue;
                }
                // A later spot replaces the one kept only if it is more than 5 cm higher, so
                // near-ties keep the earlier, more preferred spot.
                if (found == null || z + Lift > found.Value.z + 0.05f)
                {
                    found = new Vector3(spot.x, spot.y, z + Lift);
                }
            }
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>The places to step off on — each inset from the exact beam by more of the hull, along the run and off it.</summary>
    private static IEnumerable<Vector3> Spots(Vector3 at)
    {
        float side = Mathf.Sign(at.y);
        float across = Mathf.Abs(at.y);
        foreach (float inset in Insets)
        {
            foreach (float shift in Shifts)
            {
                // An inset that would land within 5 cm of the centreline or past it is dropped.
                if (across - inset > 0.05f)
                {
                    yield return new Vector3(at.x + shift, side * (across - inset), 0f);
                }
            }
        }
    }

    /// <summary>Whether enough edges under the same overhead, on the same side and at the same height, lie close to this one to make a run.</summary>
    private static bool Run(KwShipLadderShip ship, KwRigEdge edge)
    {
        int same = 0;
        foreach (KwRigEdge other in ship.Rig.Edges)
        {
            if (ReferenceEquals(other.Roof, edge.Roof) && Mathf.Sign(other.At.y) == Mathf.Sign(edge.At.y) &&
                Mathf.Abs(other.At.x - edge.At.x) <= 0.31f && Mathf.Abs(other.At.z - edge.At.z) < 0.15f)
            {
                same++;
            }
        }
        // Six nearby edges, the edge itself included, are needed to count as a run.
        return same >= 6;
    }

    /// <summary>
    ///     What a spot is worth: closest to the widest section, then on the starboard side, then the
    ///     straightest climb.
    /// </summary>
    private static float Rank(KwShipLadderShip ship, Vector3 at)
    {
        // The ranking is additive: metres from the widest section, plus 1 for the port side, plus
        // Curved for a bending climb, so any straight spot beats any curved one.
        return Mathf.Abs(at.x - ship.Widest) + (at.y < 0f ? 1f : 0f) +
               (Mathf.Abs(Slope(ship, at.x, Mathf.Sign(at.y), at.z - 1.5f, at.z)) > Straight ? Curved : 0f);
    }

    /// <summary>
    ///     How much the hull's skin changes along the hull at a climb, averaged over its height where
    ///     the skin is there on both sides of it.
    /// </summary>
    /// <param name="ship">The laid out hull.</param>
    /// <param name="x">The climb's place along the hull.</param>
    /// <param name="side">Which broadside it is on, and the way it leans.</param>
    /// <param name="foot">The lowest point the climb reaches.</param>
    /// <param name="top">Its top, overhead to drop from or railing to stop at.</param>
    /// <returns>Its lean per metre.</returns>
    public static float Slope(KwShipLadderShip ship, float x, float side, float foot, float top)
    {
        float total = 0f;
        int samples = 0;
        for (int k = 0; k <= 4; k++)
        {
            float z = Mathf.Lerp(foot, top - 0.1f, k / 4f);
            float out0 = Outside(ship, x - 0.4f, side, z);
            float out1 = Outside(ship, x + 0.4f, side, z);
            // A height where either neighbour has no skin adds nothing to the average.
            if (out0 <= 0f || out1 <= 0f)
            {
                continue;
            }
            float lean = total + (out1 - out0) / 0.8f;
            samples++;
            total = lean;
        }
        return samples > 0 ? total / samples : 0f;
    }

    /// <summary>How far the climb's skin reaches out at its widest.</summary>
    private static float Middle(List<Vector2> profile)
    {
        float widest = 0f;
        foreach (Vector2 point in profile)
        {
            widest = Mathf.Max(widest, point.y);
        }
        return widest;
    }

    /// <summary>Which of two spots the climb would rather take, by <paramref name="ra" /> then position.</summary>
    private static int Better(float ra, float rb, Vector3 a, Vector3 b)
    {
        int by = ra.CompareTo(rb);
        if (by != 0)
        {
            return by;
        }
        // On equal rank, the lower x wins, and on equal x the larger y (the port side) wins.
        return a.x == b.x ? b.y.CompareTo(a.y) : a.x.CompareTo(b.x);
    }

    /// <summary>
    ///     Put the candidate edges in the order they win a ladder, so the first one that fits and a
    ///     shape can be found over it is the one taken, ranking each edge once rather than once per
    ///     comparison.
    /// </summary>
    private static List<KwRigEdge> Ranked(KwShipLadderShip ship, List<KwRigEdge> edges, bool roofs)
    {
        Dictionary<KwRigEdge, float> rank = new Dictionary<KwRigEdge, float>();
        foreach (KwRigEdge edge in edges)
        {
            rank[edge] = Rank(ship, edge.At);
        }
        edges.Sort((a, b) =>
        {
            // Roof edges are grouped by height in 10 cm bands, lowest first, before rank is
            // considered.
            int by = roofs ? Mathf.RoundToInt(a.At.z * 10f).CompareTo(Mathf.RoundToInt(b.At.z * 10f)) : 0;
            return by != 0 ? by : Better(rank[a], rank[b], a.At, b.At);
        });
        return edges;
    }

    /// <summary>Whether an edge is met by the planking rather than hanging off a wall the climb would meet anyway.</summary>
    private static bool AtHull(KwRigCabin cabin, Vector3 at)
    {
        return (cabin.Pose.Local(at).y >= 0f ? cabin.Spec.Left : cabin.Spec.Right).AtHull;
    }

    /// <summary>Whether the surface from a doorway's post opens on it rather than standing in its way from the far side.</summary>
    private static bool Opens(KwRigCabin cabin, float x, float side)
    {
        Vector3 local = cabin.Pose.Local(new Vector3(x, side * 0.5f, cabin.Spec.Floor));
        Vector3 mid = cabin.Pose.Local(new Vector3(x, 0f, cabin.Spec.Floor));
        KwCabinSide wall = local.y >= mid.y ? cabin.Spec.Left : cabin.Spec.Right;
        return wall.AtHull && local.x >= cabin.Spec.X0 - 0.05f && local.x <= cabin.Spec.X1 + 0.05f;
    }

    /// <summary>How far out of the planking, raised surfaces and overheads a point is, measured from the ship's beam.</summary>
    public static float Outside(KwShipLadderShip ship, float x, float side, float z)
    {
        float most = 0f;
        foreach (KwAnchorHull hull in ship.Rig.Hull.Hulls)
        {
            most = Mathf.Max(most, KwShipLadderSides.Planking(hull, x, side, z));
        }
        foreach (KwRigCabin cabin in ship.Rig.Cabins)
        {
            most = Mathf.Max(most, KwShipLadderSides.Raised(cabin, x, side, z));
        }
        return most;
    }

    /// <summary>
    ///     The skin of the hull from <paramref name="foot" /> to <paramref name="top" />, as heights
    ///     and how far out the skin reaches there, and the <paramref name="widest" /> the skin reaches
    ///     at the climb or a little either side of it.
    /// </summary>
    private static List<Vector2> Profile(KwShipLadderShip ship, float x, float side, float foot, float top,
        out float widest)
    {
        List<Vector2> profile = new List<Vector2>();
        int steps = Mathf.Max(1, Mathf.CeilToInt((top - foot) / 0.1f));
        widest = 0f;
        for (int k = 0; k <= steps; k++)
        {
            float z = Mathf.Lerp(foot, top, (float)k / steps);
            float mid = Outside(ship, x, side, z);
            foreach (float drift in new[] { -0.3f, 0.3f })
            {
                widest = Mathf.Max(widest, Outside(ship, x + drift, side, z));
            }
            widest = Mathf.Max(widest, mid);
            // A height with no skin carries the previous reach forward, so the profile has no
            // sudden drops to zero.
            profile.Add(new Vector2(z, mid > 0f || profile.Count == 0 ? mid : profile[profile.Count - 1].y));
        }
        return profile;
    }

    private static readonly float[] Insets = { 0.6f, 0.45f, 0.8f, 1f };
    private static readonly float[] Shifts = { 0f, 0.3f, -0.3f };
}
