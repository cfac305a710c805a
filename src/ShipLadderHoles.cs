using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>Where a climb would go up through one of a ship's openings rather than over the top of the hull.</summary>
///
/// <remarks>
///     Holes are taken both from the hull's planking and from the cabins'
///     raised walls; a doorway is one cut down to its floor.
/// </remarks>
public readonly struct KwLadderHole
{
    public KwLadderHole(float from, float to, float low, float high, float side, bool door, KwRigCabin cabin)
    {
        From = from;
        To = to;
        Low = low;
        High = high;
        Side = side;
        Door = door;
        Cabin = cabin;
    }

    /// <summary>Where it begins, in hull coordinates, from the bow back.</summary>
    public float From { get; }

    /// <summary>Where it ends, from the bow back.</summary>
    public float To { get; }

    /// <summary>The height it opens down to, in the deck frame.</summary>
    public float Low { get; }

    /// <summary>The height it opens up to, in the deck frame.</summary>
    public float High { get; }

    /// <summary>Which broadside it is cut in, the way <see cref="KwRigCabin" /> counts them.</summary>
    public float Side { get; }

    /// <summary>Whether it opens down to the floor rather than onto a ledge.</summary>
    public bool Door { get; }

    /// <summary>The cabin it is cut in, or <see langword="null" /> where it is in the planking itself.</summary>
    public KwRigCabin Cabin { get; }

    /// <summary>Its middle, along the hull.</summary>
    public float Middle => (From + To) / 2f;

    /// <summary>Whether a span along the hull and a height range on the given side overlap this hole.</summary>
    public bool Overlaps(float x, float half, float side, float low, float high)
    {
        // The test is strict on both axes, so spans that only touch do not overlap; the side has
        // to match exactly.
        return side == Side && From < x + half && To > x - half && Low < high && High > low;
    }
}

/// <summary>Finds the ship's waist and deckhouse holes, on the same surfaces the builder marks as doorways.</summary>
public static class KwShipLadderHoles
{
    /// <summary>Every opening a climb could lead up through on this ship, in the deck frame.</summary>
    public static List<KwLadderHole> Of(KwRigShip rig)
    {
        List<KwLadderHole> holes = [];
        foreach (KwAnchorHull hull in rig.Hull.Hulls)
        {
            foreach (KwOpeningWall wall in KwOpeningSurfaces.Of("planking", KwShipParts.Saved(hull.Piece)))
            {
                foreach (KwOpening opening in wall.Openings)
                {
                    // A "p" wall counts as port, +1; every other wall counts as -1. The reach is
                    // floored at 0.1 m off the sheer.
                    holes.Add(Hole(hull.Pose, opening, opening.Wall == "p" ? 1f : -1f,
                        Mathf.Max(0.1f, hull.Sheer(opening.U).x), null));
                }
            }
        }
        foreach (KwRigCabin cabin in rig.Cabins)
        {
            foreach (KwOpening opening in KwOpeningSurfaces.RaisedOpenings(cabin.Spec))
            {
                holes.Add(Hole(cabin.Pose, opening, opening.OnPort ? 1f : -1f, Across(cabin.Spec, opening), cabin));
            }
        }
        return holes;
    }

    /// <summary>Half the width of a cabin at the height of its hole, where its sidewall has tumbled home or foreshortened them.</summary>
    /// <param name="spec">The cabin the hole is cut in.</param>
    /// <param name="opening">The hole.</param>
    private static float Across(KwCabinSpec spec, KwOpening opening)
    {
        return Mathf.Max(0.1f,
            KwShapes.WidthAt(KwCabinOutline.Up(spec, Mathf.Clamp(opening.U, spec.X0, spec.X1)).Half, opening.Sill));
    }

    /// <summary>One hole, from its two corners, since a rake changes both its lengthways ends.</summary>
    private static KwLadderHole Hole(KwAnchorPose pose, KwOpening opening, float side, float across, KwRigCabin cabin)
    {
        Vector3 lower = pose.Out(new Vector3(opening.U0, side * across, opening.Sill));
        Vector3 upper = pose.Out(new Vector3(opening.U1, side * across, opening.Top));
        // The side comes from the sign of both corners' y added together, so a raked hole that
        // crosses the centreline takes the side where it mostly lies.
        return new KwLadderHole(Mathf.Min(lower.x, upper.x), Mathf.Max(lower.x, upper.x),
            Mathf.Min(lower.z, upper.z), Mathf.Max(lower.z, upper.z), Mathf.Sign(lower.y + upper.y),
            opening.IsDoorway, cabin);
    }
}
