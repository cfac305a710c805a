using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // A span's end, as it is now: a keel is sized on its own, so it can end up a different length and
    // shape to the token the span was drawn to.
    public static class KwSpanEnds
    {
        /// <summary>
        /// How far, flat on the ground, a keel's tip may sit from where a span expects it.
        /// </summary>
        private const float Near = 0.3f;

        // The span, ending as its keels now stand: their own ends, their own seats.
        public static KwSpan Live(KwSpan span, Transform part)
        {
            var ended = Ended(span, part);
            // The seat is always worked out afresh from the part's position and facing, even when
            // the end did not change.
            ended.Seat = KwKeelLines.World().Seat(part.position, part.forward, ended);
            return ended;
        }

        private static KwSpan Ended(KwSpan span, Transform part)
        {
            if (span.TwoEnded)
            {
                return KwSpanKeels.Live(span, part);
            }
            // Rib and flat-stern ends are left as drawn.
            if (span.End == "rib" || KwSpan.IsTransom(span.End))
            {
                return span;
            }
            var from = span.EndFrom;
            // A span starting part way along a keel is only its last share; e.g. 3 m starting at
            // 0.25 means a 4 m keel. The floor of 0.05 keeps a from near 1 from dividing by zero.
            var whole = span.Length / Mathf.Max(1f - from, 0.05f);
            var has = Find(part.position + part.forward * span.Length, whole);
            var end = has != null ? has.TokenFrom(from) : span.End;
            // A new span only when the token differs, keeping every other field and the rail,
            // paint and openings.
            return end == span.End ? span : new(span.Family, span.FrameA, span.FrameB, span.Length, end,
                span.DeckA, span.DeckB, span.Seed) { Rail = span.Rail, Paint = span.Paint, Openings = span.Openings };
        }

        /// <summary>
        /// Shared list, cleared per call, so searches allocate nothing; not for concurrent use.
        /// </summary>
        private static readonly List<Piece> Found = new();

        public static KwKeelEnds Find(Vector3 tip, float whole)
        {
            Found.Clear();
            // Searched a metre wider than the keel, so a keel whose tip is near is found even with
            // its origin far off.
            Piece.GetAllPiecesInRadius(tip, whole + 1f, Found);
            foreach (var piece in Found)
            {
                var has = piece != null ? KwKeelEnds.Of(piece) : null;
                // A keel matches only when its length is within 0.05 of the expected whole and its
                // tip is within Near, flat.
                if (has != null && Mathf.Abs(has.Length - whole) <= 0.05f
                                && Flat(has.Tip - tip) <= Near)
                {
                    return has;
                }
            }
            return null;
        }

        private static float Flat(Vector3 v)
        {
            return new Vector2(v.x, v.z).magnitude;
        }
    }
}
