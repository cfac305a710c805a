using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // Picks how the anchor hangs: a chock by the rail first, unless the windlass is
    // housed; a pipe through the side where no chock will do; then abeam; and stowed
    // where nothing fits. Each spot is judged by the cost of its plan.
    public static class KwAnchorPlan
    {
        // What one more turn of the cable on deck is worth in metres.
        public const float TurnCost = 0.6f;

        // What a metre of the spot's distance from the centreline is worth.
        public const float Aside = 0.3f;

        // What a metre of arm reaching out over the side is worth.
        private const float ArmCost = 2f;

        // The reach past which a knee is sought under the arm.
        private const float KneeFrom = 0.08f;

        // How many spots are tried at most.
        private const int Tries = 200;

        public static KwAnchorLead For(List<KwBpPiece> pieces, KwBpPiece windlass)
        {
            KwAnchorShip ship = new KwAnchorShip(pieces, windlass);
            if (ship.Hulls.Count == 0) return KwAnchorLead.Stowed("there is no hull round it");
            string why = null;
            // A housed windlass skips chocks altogether.
            KwAnchorLead amid = ship.Housed ? null : Best(ship, KwAnchorSpots.Chocks(ship), ref why);
            // Where no chock will do, a pipe is tried.
            if (amid == null) amid = Best(ship, KwAnchorSpots.Pipes(ship), ref why);
            // Used only when no spot left a reason, for instance when both lists were empty.
            why ??= $"no side of the ship is within {12f:0} m";
            // Falls through in order: chock or pipe, then abeam, then stowed.
            return amid ?? KwAnchorAbeam.For(ship, why) ?? KwAnchorLead.Stowed(why);
        }

        // The spot with the cheapest plan. The spots are tried in order of their least
        // possible cost, so once that passes the best cost found, no later spot can win.
        private static KwAnchorLead Best(KwAnchorShip ship, List<KwAnchorSpot> spots, ref string why)
        {
            KwAnchorLead best = null;
            float bestCost = float.MaxValue;
            // The spots must be sorted by Least, ascending. The loop stops at Tries, or once the
            // least possible cost is no better than the best found so far.
            for (int i = 0; i < spots.Count && i < Tries && spots[i].Least < bestCost; i++)
            {
                KwAnchorLead lead = Try(ship, spots[i], ref why);
                // A failed spot costs MaxValue and can never be best.
                float cost = lead != null ? Cost(lead) : float.MaxValue;
                if (cost < bestCost) { best = lead; bestCost = cost; }
            }
            return best;
        }

        // What the length of the cable is really worth, beyond what it measures.
        public static float Cost(KwAnchorLead lead)
            => KwAnchorRoute.Length(lead.Deck) + (lead.Deck.Count - 2) * TurnCost
                + Mathf.Abs(lead.Spot.Inner.y) * Aside + lead.Reach * ArmCost
                + lead.Spot.Penalty;

        private static KwAnchorLead Try(KwAnchorShip ship, KwAnchorSpot spot, ref string why)
        {
            // The deck route is checked before the hang. `why` keeps only the first reason met.
            List<Vector3> deck = KwAnchorRoute.Find(ship, spot.Inner, out string blocked);
            if (deck == null)
            {
                why ??= Words(blocked, false);
                return null;
            }
            (float reach, Vector3 ring, Vector3 stock, Vector3 up)? hang = KwAnchorHang.Find(ship, spot, out string dropped);
            if (hang == null)
            {
                why ??= Words(dropped, true);
                return null;
            }
            return Kneed(ship, new KwAnchorLead(spot, deck, hang.Value.reach, hang.Value.ring,
                hang.Value.stock, hang.Value.up, ""));
        }

        // Where the arm reaches far enough out, a knee is sought under it.
        public static KwAnchorLead Kneed(KwAnchorShip ship, KwAnchorLead lead)
        {
            if (lead.Reach > KneeFrom) lead.Knee = Knee(ship, lead);
            return lead;
        }

        // The first point along the line from under the hawse down to the hull that
        // meets the ship, or none.
        private static Vector3? Knee(KwAnchorShip ship, KwAnchorLead lead)
        {
            KwAnchorSpot spot = lead.Spot;
            Vector3 from = lead.Hawse - new Vector3(0f, 0f, 0.1f);
            // The line ends 0.1 inboard of the spot and 0.6 below it.
            Vector3 to = spot.At - spot.Outward * 0.1f - new Vector3(0f, 0f, TurnCost);
            // Stepping from the hawse end, the hit nearest the hawse is the one returned.
            for (float f = 0f; f <= 1f; f += 0.02f)
            {
                Vector3 k = Vector3.Lerp(from, to, f);
                if (ship.Blocker(k, 0f, true, false) != null) return k;
            }
            return null;
        }

        private static string Words(string what, bool overboard)
            => overboard
                ? $"{what ?? "the hull"} would meet the anchor hung over the side"
                : $"{what ?? "something"} is in the way of its cable to the nearest side";
    }
}
