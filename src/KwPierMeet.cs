using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a new dock would cross docks already built at about the same height. Each dock is
    /// read with three lines along the new run: one down its middle and one just inside either
    /// rail, so a dock met at a corner is found as surely as one met at the centreline.
    /// </summary>
    public static class KwPierMeet
    {
        /// <summary>How far apart two decks' heights may be for one to count as crossing the other.</summary>
        public const float Reach = 1f;

        private const float Step = 1f;

        /// <summary>How far in from either rail the two side lines run.</summary>
        private const float Inside = 0.05f;

        /// <summary>
        /// The stretches of each dock that the new one from <paramref name="start"/> would lie over,
        /// as the near end and the far end along the run, sorted and without overlaps.
        /// </summary>
        public static List<Vector2> Crossings(KwPierStart start, Vector3 way, float width, float upTo)
        {
            var spans = new List<Vector2>();
            // Sideways offset of the two side lines. A 3 m width gives 1.45 m either side. Widths
            // under 0.1 m clamp to zero and all three lines run down the middle.
            Vector3 lift = Vector3.Cross(Vector3.up, way) * Mathf.Max(0f, width * 0.5f - Inside);
            foreach (KwPier other in KwPier.Loaded)
            {
                // The dock being started from is skipped; otherwise it would always count as
                // crossed at distance zero.
                if (other == null || other == start.Joins) continue;
                KwPierDeck deck = KwPierDeck.Of(other);
                if (deck == null || Mathf.Abs(deck.Start.y - start.At.y) > Reach) continue;

                Vector2? along = Over(Span(start.At, way, deck),
                    Span(start.At - lift, way, deck), Span(start.At + lift, way, deck));
                if (along == null) continue;
                Vector2 span = along.Value;
                // Drops stretches wholly behind the start or beginning at or past the limit. A
                // dock under the start counts from zero.
                if (span.y <= 0f || span.x >= upTo) continue;
                spans.Add(new Vector2(Mathf.Max(0f, span.x), span.y));
            }
            // Merge only compares with the last kept span, so the list must be sorted by near end
            // first.
            spans.Sort((a, b) => a.x.CompareTo(b.x));
            return Merge(spans);
        }

        /// <summary>
        /// Several reads of one line crossing a dock: the stretch covering all that cross it, or
        /// none when no line does.
        /// </summary>
        private static Vector2? Over(params Vector2?[] lines)
        {
            // The result spans from the nearest to the farthest line hit, including any gap
            // between the lines.
            Vector2? cover = null;
            foreach (Vector2? line in lines)
            {
                if (line == null) continue;
                Vector2 span = line.Value;
                cover = cover == null
                    ? span
                    : new Vector2(Mathf.Min(cover.Value.x, span.x), Mathf.Max(cover.Value.y, span.y));
            }
            return cover;
        }

        /// <summary>Joins crossings that overlap, already sorted by their near ends, into one.</summary>
        private static List<Vector2> Merge(List<Vector2> spans)
        {
            var merged = new List<Vector2>();
            foreach (Vector2 span in spans)
            {
                int last = merged.Count - 1;
                // Spans that only touch, where the near end equals the previous far end, are
                // joined as well.
                if (last >= 0 && span.x <= merged[last].y)
                    merged[last] = new Vector2(merged[last].x, Mathf.Max(merged[last].y, span.y));
                else
                    merged.Add(span);
            }
            return merged;
        }

        /// <summary>
        /// The stretch of the line from <paramref name="from"/> along <paramref name="way"/> that
        /// lies over the deck's footprint, as metres from <paramref name="from"/>, or none when the
        /// line misses it.
        /// </summary>
        private static Vector2? Span(Vector3 from, Vector3 way, KwPierDeck deck)
        {
            Vector3 of = from - deck.Start;
            float half = deck.Width * 0.5f;

            Vector2 across = Slab(Vector3.Dot(of, deck.Right), Vector3.Dot(way, deck.Right), -half, half);
            Vector2 along = Slab(Vector3.Dot(of, deck.Forward), Vector3.Dot(way, deck.Forward), 0f, deck.Length);
            // Slab method: the line is over the footprint where the across and along intervals
            // overlap. An empty overlap means a miss.
            float at = Mathf.Max(across.x, along.x);
            float upto = Mathf.Min(across.y, along.y);
            if (at > upto) return null;
            return new Vector2(at, upto);
        }

        /// <summary>Where a line starting at <paramref name="at"/> and moving <paramref name="step"/>
        /// per metre lies between <paramref name="low"/> and <paramref name="high"/>, as the near and
        /// far distance along it.</summary>
        private static Vector2 Slab(float at, float step, float low, float high)
        {
            const float eps = 1E-5f;

            // A line parallel to the slab lies inside it along its whole length or nowhere.
            if (Mathf.Abs(step) < eps)
            {
                return at >= low && at <= high
                    ? new Vector2(float.NegativeInfinity, float.PositiveInfinity)
                    : new Vector2(1f, 0f);
            }

            // Example: at -2, step 1, bounds -1 and 1 give (1, 3). A negative step swaps the two,
            // hence the ordering below.
            float first = (low - at) / step;
            float second = (high - at) / step;
            return first <= second ? new Vector2(first, second) : new Vector2(second, first);
        }
    }
}
