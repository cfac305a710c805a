using System.Collections.Generic;
using UnityEngine;

namespace Broadside;

/// <summary>
/// The spot the cable is worked to, and the run it takes from there.
///
/// Chocks first, unless the windlass is housed, then hawse pipes; the cheapest that
/// works is taken.
/// </summary>
public static class KwAnchorPlan
{
    public const float TurnCost = 0.6f;
    public const float Aside = 0.3f;
    const float ArmCost = 2f;
    /// <summary>
    /// Arms 8 cm and shorter are left without a brace.
    /// </summary>
    const float KneeFrom = 0.08f;     // an arm shorter than that needs none
    const int Tries = 200;

    /// <summary>The lead for a windlass among these pieces, or a stowed one saying why.</summary>
    public static KwAnchorLead For(List<KwBpPiece> pieces, KwBpPiece windlass)
    {
        var ship = new KwAnchorShip(pieces, windlass);
        if (ship.Hulls.Count == 0) return KwAnchorLead.Stowed("there is no hull round it");

        string first = null;
        // A housed windlass skips chocks and goes straight to pipes; pipes are also tried when no
        // chock works.
        KwAnchorLead lead = ship.Housed ? null : Best(ship, KwAnchorSpots.Chocks(ship), ref first);
        return lead ?? Best(ship, KwAnchorSpots.Pipes(ship), ref first)
            ?? KwAnchorLead.Stowed(first ?? "no side of the ship is within 12 m");
    }

    /// <summary>The cheapest of <paramref name="spots"/> that the cable can run to; the first reason one failed is kept.</summary>
    static KwAnchorLead Best(KwAnchorShip ship, List<KwAnchorSpot> spots, ref string why)
    {
        KwAnchorLead best = null;
        float cost = float.MaxValue;
        // Stops when a spot's least possible cost cannot beat the best found, assuming spots come
        // cheapest-first, and after 200 tries.
        for (int i = 0; i < spots.Count && i < Tries && spots[i].Least < cost; i++)
        {
            KwAnchorLead lead = Try(ship, spots[i], ref why);
            float s = lead != null ? Cost(lead) : float.MaxValue;
            (best, cost) = s < cost ? (lead, s) : (best, cost);
        }
        return best;
    }

    /// <summary>
    /// The measure of a fitting: the length of the deck run, its turns, how far the spot
    /// sits off the middle line, the arm's length, and what the spot itself costs.
    /// </summary>
    public static float Cost(KwAnchorLead lead) =>
        KwAnchorRoute.Length(lead.Deck) + (lead.Deck.Count - 2) * TurnCost
        + Mathf.Abs(lead.Spot.Inner.y) * Aside + lead.Reach * ArmCost + lead.Spot.Penalty;

    /// <summary>The run and the ring for one spot, or null and why there is not one.</summary>
    static KwAnchorLead Try(KwAnchorShip ship, KwAnchorSpot spot, ref string why)
    {
        List<Vector3> deck = KwAnchorRoute.Find(ship, spot.Inner, out string wrong);
        if (deck == null)
        {
            why ??= Words(wrong, false);
            return null;
        }
        var hung = KwAnchorHang.Find(ship, spot, out string can);
        if (hung == null)
        {
            why ??= Words(can, true);
            return null;
        }
        var lead = new KwAnchorLead(spot, deck, hung.Value.Set, hung.Value.Ring,
            hung.Value.Stock, hung.Value.Up);
        if (lead.Reach > KneeFrom) lead.Knee = Knee(ship, lead);
        return lead;
    }

    /// <summary>
    /// Where a brace from under the hawse, running back in under the side, first meets
    /// something solid; null when nothing is met.
    /// </summary>
    static Vector3? Knee(KwAnchorShip ship, KwAnchorLead lead)
    {
        KwAnchorSpot s = lead.Spot;
        var end = lead.Hawse - new Vector3(0f, 0f, 0.1f);
        // The brace aims 10 cm inboard of the spot and TurnCost (0.6 m) below it; this reuses the
        // constant as a depth.
        var bend = s.At - s.Outward * 0.1f
            - new Vector3(0f, 0f, TurnCost);
        const float step = 0.02f;
        // Walked in 2 cm steps from under the hawse, so the first solid hit is the nearest.
        for (float t = 0f; t <= 1f; t += step)
        {
            Vector3 at = Vector3.Lerp(end, bend, t);
            if (ship.Blocker(at, 0f, true, false) != null) return at;
        }
        return null;
    }

    /// <summary>The reason given when a spot fails.</summary>
    static string Words(string what, bool overboard) => overboard
        ? (what ?? "the hull") + " would meet the anchor hung over the side"
        : (what ?? "something") + " is in the way of its cable to the nearest side";
}
