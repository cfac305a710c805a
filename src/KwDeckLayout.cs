using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The sizes a deck's boards come in, and where on the board texture their ends may fall. The texture is split across into
    // bands of a board's width. Painted rectangles on it mark spots a board must not start or end in. A band holding such a
    // spot takes only the longest boards.
    public sealed class KwDeckLayout
    {
        private const int Size = 128;

        // Layouts by biome tier. The rectangles are areas of the tier's board texture, across (left, right) and along
        // (front, aft) in texels.
        private static readonly KwDeckLayout Boards = new KwDeckLayout(8, 16, 64, 128);
        private static readonly KwDeckLayout Meadows = new KwDeckLayout(8, 16, 64, 128,
            (6, 23, 91, 111),
            (38, 52, 9, 28),
            (59, 77, 46, 64),
            (90, 105, 61, 78));

        private static readonly KwDeckLayout Mountains = new KwDeckLayout(8, 16, 64, 128,
            (12, 55, 1, 59),
            (78, 118, 68, 122));

        private static readonly KwDeckLayout Plains = new KwDeckLayout(32, 32, 32, 32);

        private readonly List<int> edges = new List<int>();
        private readonly List<List<(int A, int C)>> kept = new List<List<(int A, int C)>>();

        private KwDeckLayout(
            int board,
            int step,
            int shortest,
            int longest,
            params (int Left, int Right, int Front, int Aft)[] painted)
        {
            Step = step;
            Shortest = shortest;
            Longest = longest;
            // Band edges every board width across the texture; an edge falling inside a painted
            // spot is dropped so its band widens to hold the spot.
            for (int at = 0; at <= Size; at += board)
            {
                if (!Array.Exists(
                        painted,
                        p => p.Left < at && at <= p.Right))
                {
                    edges.Add(at);
                }
            }
            for (int i = 0; i + 1 < edges.Count; i++)
            {
                kept.Add(KwDeckLayout.Kept(painted, edges[i], edges[i + 1]));
            }
        }

        public int Step { get; }
        public int Shortest { get; }
        public int Longest { get; }
        public int Bands => edges.Count - 1;

        public (int From, int To) Band(int i) => (edges[i], edges[i + 1]);

        public static KwDeckLayout Of(KwBiomeTier tier)
        {
            switch (tier.Id)
            {
                case "meadows":
                    return KwDeckLayout.Meadows;
                case "mountains":
                    return KwDeckLayout.Mountains;
                case "plains":
                    return KwDeckLayout.Plains;
                default:
                    return KwDeckLayout.Boards;
            }
        }

        // Picks a length and texture shift for a board starting at `at`, so that neither of its ends falls in a painted spot.
        // When nothing fits, the longest board without a shift.
        public (int Length, int Shift, bool Flip) Pick(uint hash, int band, int at)
        {
            // A band holding a painted spot takes only the longest boards.
            int shortest = kept[band].Count > 0 ? Longest : Shortest;
            int lengths = (Longest - shortest) / Step + 1;
            int positions = Size / Step;
            bool flip = (hash & 1u) == 1u;
            // Low bit picks the flip, the next bits the length, bits from 9 up the shift, so these
            // choices vary apart.
            int length = (int)((hash >> 1) % (uint)lengths);
            int shift = (int)((hash >> 9) % (uint)positions);
            // Tries every length with every shift, starting from the hashed pair, before falling
            // back.
            for (int n = 0; n < lengths * positions; n++)
            {
                int run = shortest + (length + n / positions) % lengths * Step;
                // A flipped board is shifted one texel back.
                int number = (shift + n) % positions * Step - (flip ? 1 : 0);
                if (Whole(band, KwDeckLayout.Place(at, number, flip))
                    && Whole(band, KwDeckLayout.Place(at + run, number, flip)))
                {
                    return (run, number, flip);
                }
            }
            return (Longest, 0, false);
        }

        // Where along the texture a point of a run falls; the texture runs backwards when flipped.
        public static int Place(int along, int shift, bool flip)
            => flip ? shift - along : shift + along;

        private bool Whole(int band, int place)
        {
            // Wraps a place into 0..127 even when negative.
            int at = (place % Size + Size) % Size;

            // A place on a spot's edge counts as outside it.
            return kept[band].TrueForAll(k => at <= k.A || at >= k.C);
        }

        private static List<(int A, int C)> Kept(
            (int Left, int Right, int Front, int Aft)[] painted,
            int from, int to)
        {
            List<(int, int)> kept = new List<(int, int)>();
            foreach ((int Left, int Right, int Front, int Aft) p in painted)
            {
                // Only spots wholly inside the band are kept for it.
                if (p.Left >= from && p.Right < to)
                {
                    // Spots are stored along the run: front and aft are turned into places counted
                    // from the texture's other end.
                    kept.Add((127 - p.Aft, KwDeckLayout.Size - p.Front));
                }
            }
            return kept;
        }
    }
}
