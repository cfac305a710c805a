using UnityEngine;

namespace Broadside;

/// <summary>Where a windlass in a housing paints its cable: out past the rail and below it, to where an anchor
/// could really be, not a guess at the topsides. A windlass set inboard of a cabin rides the cabin's roof,
/// because that is where the rope can be led.</summary>
public static class KwAnchorAbeam
{
    /// <summary>
    /// Keeps the chosen station 0.1 in from either end of the span; a hull running from 0 to 4
    /// takes stations 0.1 to 3.9 only.
    /// </summary>
    private const float EndRoom = 0.1f;

    public static KwAnchorLead For(KwAnchorShip ship, string why)
    {
        // With no hulls at all there is nothing to lead along, and no lead is returned.
        KwAnchorHull hull = Nearest(ship.Hulls);
        if (hull == null) return null;

        Vector3 local = hull.Pose.Local(Vector3.zero);
        float side = Side(hull, local);
        Vector3 away = hull.Pose.Way(new Vector3(0f, side, 0f));

        // The cabin roof when the ship has one; otherwise the rail at the windlass's own station.
        KwAnchorSpot over = OnRoof(ship, away);
        KwAnchorSpot spot = over ?? Spot(ship, hull, side, Mathf.Clamp(local.x, hull.From + EndRoom, hull.To - EndRoom));

        // The route starts at the drum end on the same side of x as the spot's inner point. Where
        // no hang is found, the anchor falls 0.32 straight below the outer point, with no reach
        // and its up straight up.
        var route = new System.Collections.Generic.List<Vector3> { KwAnchorRoute.Drum(spot.Inner.x >= 0f ? 1f : -1f, spot.Inner), spot.Inner };
        (float reach, Vector3 ring, Vector3 stock, Vector3 up) = KwAnchorHang.Find(ship, spot, out _)
            ?? (0f, spot.Outer - new Vector3(0f, 0f, 0.32f), spot.Along, new Vector3(0f, 0f, 1f));
        return KwAnchorPlan.Kneed(ship, new KwAnchorLead(spot, route, reach, ring, stock, up, why));
    }

    private static KwAnchorHull Nearest(System.Collections.Generic.List<KwAnchorHull> hulls)
    {
        KwAnchorHull best = null;
        float beat = float.MaxValue;
        foreach (KwAnchorHull h in hulls)
        {
            float x = h.Pose.Local(Vector3.zero).x;
            // Distance from the windlass to this hull's span, 0 anywhere inside it: with From 2,
            // To 5 and x 6.5 it is 1.5. Ties keep the first hull.
            float off = Mathf.Max(0f, h.From - x, x - h.To);
            if (off < beat) { beat = off; best = h; }
        }
        return best;
    }

    private static float Side(KwAnchorHull hull, Vector3 k)
    {
        // A windlass more than 0.05 off the centreline keeps the side it already stands on. Nearer
        // than that, the side follows where the +x direction lands in the hull's frame.
        if (Mathf.Abs(k.y) > 0.05f) return Mathf.Sign(k.y);
        Vector3 a = hull.Pose.Local(new Vector3(1f, 0f, 0f));
        return a.y - k.y < 0f ? -1f : 1f;
    }

    /// <summary>The spot on the cabin roof, on the side facing away from the ship's centre. Null where
    /// the ship has no roof.</summary>
    private static KwAnchorSpot OnRoof(KwAnchorShip ship, Vector3 away)
    {
        KwAnchorCabin roof = ship.Roof;
        if (roof == null) return null;

        Vector3 k = roof.Pose.Local(Vector3.zero);
        // The roof side is whichever way `away` lands in the roof's own frame, so roof and hull
        // can disagree on sign.
        float sign = roof.Pose.Local(away).y - k.y < 0f ? -1f : 1f;
        return KwAnchorRoofSpots.Chock(ship, roof, sign, Mathf.Clamp(k.x, roof.Spec.X0 + EndRoom, roof.Spec.X1 - EndRoom));
    }

    private static KwAnchorSpot Spot(KwAnchorShip ship, KwAnchorHull hull, float side, float x)
    {
        // A housed ship's cable is piped where it can be; where no pipe is found it falls back to the
        // rail like any housing.
        if (ship.Housed)
        {
            KwAnchorSpot piped = KwAnchorSpots.PipeAt(ship, hull, side, x);
            if (piped != null) return piped;
        }
        return KwAnchorSpots.Abeam(ship, hull, side, x);
    }
}
