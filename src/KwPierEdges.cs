/*
 * Builds a built dock's four edges (left, right, start, end) from its corners. An edge is open
 * when no neighbour span lies along it, and an end edge must also not be continued by another
 * dock. An edge counts as over water by comparing the estimated ground under its piles with sea
 * level. A side edge is wet when at least half its piles stand in water. An end edge is wet when
 * either pile at its end station does.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The four edges of a finished dock, in the order the gap lines use. An end that another
    /// dock continues is never open, and no edge with a gap along it is open either.
    /// </summary>
    public static class KwPierEdges
    {
        public static IReadOnlyList<KwPierEdge> Of(KwPierDeck deck, KwPierSpec spec, KwPierGaps gaps)
        {
            // Without a zone system, sea level falls back to 30.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var start = deck.Start;
            var end = deck.End;
            var across = deck.Right * (deck.Width * 0.5f);
            // Depths hold the left pile depth in x and the right in y; the end edges read only the
            // first and last stations.
            var first = spec.Depths[0];
            var last = spec.Depths[spec.Stations - 1];
            var startShared = gaps.On(KwPierGaps.Start);
            var rightShared = gaps.On(KwPierGaps.Right);
            var endShared = gaps.On(KwPierGaps.End);
            var leftShared = gaps.On(KwPierGaps.Left);
            // Dry land cannot make an end closed; only a continuing dock or a shared span can.
            bool endOpen = !deck.ContinuedAtEnd() && endShared.Count == 0;
            bool startOpen = !deck.ContinuedAtStart() && startShared.Count == 0;
            return new[]
            {
                new KwPierEdge("left", start - across, end - across, -deck.Right,
                    Share(spec, deck.Top, sea, false) >= 0.5f, leftShared.Count == 0, leftShared),
                new KwPierEdge("right", start + across, end + across, deck.Right,
                    Share(spec, deck.Top, sea, true) >= 0.5f, rightShared.Count == 0, rightShared),
                new KwPierEdge("start", start - across, start + across, -deck.Forward,
                    startOpen && Wet(first, deck.Top, sea), startOpen, startShared),
                new KwPierEdge("end", end - across, end + across, deck.Forward,
                    endOpen && Wet(last, deck.Top, sea), endOpen, endShared),
            };
        }

        // The share of one side's piles whose ground lies under the water line.
        private static float Share(KwPierSpec spec, float top, float sea, bool right)
        {
            // Piles of depth zero or less are skipped, so a side with no piles gives 0 and counts
            // as dry.
            int total = 0, wet = 0;
            foreach (var d in spec.Depths)
            {
                float depth = right ? d.y : d.x;
                if (depth <= 0f) continue;
                total++;
                if (Ground(depth, top) < sea) wet++;
            }
            // For example, two wet piles out of three give 0.67, which passes the 0.5 test in Of.
            return total > 0 ? wet / (float)total : 0f;
        }

        private static bool Wet(Vector2 depth, float top, float sea)
        {
            return (depth.x > 0f && Ground(depth.x, top) < sea) || (depth.y > 0f && Ground(depth.y, top) < sea);
        }

        private static float Ground(float depth, float top)
        {
            // For example, top 32 and depth 3 give ground at 29.3, below the fallback sea level of
            // 30, so the pile is wet.
            return top - depth + 0.3f;
        }
    }
}
