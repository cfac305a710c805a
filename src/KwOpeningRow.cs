/*
 * Plans a row of identical openings across one free span of a line. At takes the span nearest the
 * aimed U, and Count decides how many openings fit. Lay places them at the centres of equal cells,
 * nudges any that no single part can hold, and hands the positions to KwOpeningFill.Plan.
 * KwOpeningRowPlan keeps the span, count and most that fit, along with the plan, the shown pairs
 * and how many were moved.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwOpeningRowPlan
    {
        public KwOpeningRowPlan(KwOpeningPlacing placing, KwFreeSpan span, int count, int most) { Placing = placing; Span = span; Count = count; Most = most; }
        public KwOpeningPlacing Placing { get; }
        public KwFreeSpan Span { get; }
        public int Count { get; }
        public int Most { get; }
        /// <summary>
        /// Width of each equal cell; Count is at least 1 wherever the row is laid.
        /// </summary>
        public float Spacing { get { return Span.Length / Count; } }
        public KwOpeningPlan Plan { get; set; } = new KwOpeningPlan();
        public List<(KwOpeningSite, KwOpening)> Pair { get; set; } = new List<(KwOpeningSite, KwOpening)>();
        public int Moved { get; set; }
    }

    public static class KwOpeningRow
    {
        public static float Footprint(KwOpeningAsk ask) { return ask.Wide + 2f * KwOpeningFrames.Width(ask.Framed).Width; }
        /// <summary>
        /// How many framed openings fit with 3 cm between them, clamped to 1..60. Length 5 with
        /// footprint 1.0 gives 5.001/1.03 = 4.86, so 4. The 0.001 lets an exact fit count.
        /// </summary>
        public static int Fit(float length, float footprint) { return Mathf.Clamp(Mathf.FloorToInt((length + 0.001f) / (footprint + 0.03f)), 1, 60); }

        public static List<float> Places(KwFreeSpan span, int count)
        {
            List<float> us = new List<float>();
            float step = span.Length / Mathf.Max(1, count);
            // Centres of equal cells: length 4 with count 2 gives Lo+1 and Lo+3.
            for (int i = 0; i < count; i++) us.Add(span.Lo + (i + 0.5f) * step);
            return us;
        }

        public static List<float> Spread(KwOpeningPlacing placing, KwFreeSpan span, int count, out int moved)
        {
            List<float> us = Places(span, count);
            KwOpeningAsk ask = placing.Ask;
            (float Sill, float High) heights = KwOpeningFill.Heights(placing);
            float sill = heights.Sill, high = heights.High;
            float step = span.Length / Mathf.Max(1, count);
            float half = ask.Wide / 2f, frame = KwOpeningFrames.Width(ask.Framed).Width;
            // Shifted openings keep their half width, frame and 1.5 cm clear of their cell's
            // edges.
            float gap = half + frame + 0.015f;
            moved = 0;
            for (int i = 0; i < us.Count; i++)
            {
                // An opening already held by one part stays put.
                if (placing.Line.Holding(us[i], half, frame, sill, high) != null) continue;
                float cell = span.Lo + i * step;
                // Others may move only within their own cell, so the order is kept; moved counts
                // the ones shifted.
                float? shifted = placing.Line.Held(us[i], half, frame, sill, high, cell + gap, cell + step - gap);
                if (shifted != null) { us[i] = shifted.Value; moved++; }
            }
            return us;
        }

        public static List<KwFreeSpan> Spans(KwOpeningPlacing placing, KwOpeningContext ctx)
        {
            // An unsited placing, such as a refused doorway, has no spans.
            if (!placing.Sited) return new List<KwFreeSpan>();
            (float Sill, float High) heights = KwOpeningFill.Heights(placing);
            float sill = heights.Sill, high = heights.High;
            return KwOpeningRun.Of(placing.Line, sill, high, ctx, null);
        }

        public static int Count(KwFreeSpan span, KwOpeningPlacing placing, int? wanted)
        {
            int most = Fit(span.Length, Footprint(placing.Ask));
            // Count by spacing, with at least 0.5 m per opening. A wanted count overrides it, but
            // either is clamped to 1..most: length 6 at spacing 1.5 gives 4, within most 5 for
            // footprint 1.0.
            int fit = Mathf.RoundToInt(span.Length / Mathf.Max(placing.Spacing, 0.5f));
            return Mathf.Clamp(wanted ?? fit, 1, most);
        }

        public static KwOpeningRowPlan Lay(KwOpeningPlacing placing, KwFreeSpan span, int count, KwOpeningContext ctx)
        {
            KwOpeningRowPlan row = new KwOpeningRowPlan(placing, span, count, Fit(span.Length, Footprint(placing.Ask)));
            List<float> us = Spread(placing, span, count, out int moved);
            row.Plan = KwOpeningFill.Plan(placing, us, ctx, out List<(KwOpeningSite, KwOpening)> shown);
            row.Pair = shown;
            row.Moved = moved;
            return row;
        }

        public static KwOpeningRowPlan At(KwOpeningPlacing placing, float aimed, int? wanted, KwOpeningContext ctx)
        {
            // Null when there is no span.
            KwFreeSpan? span = KwOpeningRun.Nearest(Spans(placing, ctx), aimed, placing.Line.Aimed);
            return span == null ? null : Lay(placing, span.Value, Count(span.Value, placing, wanted), ctx);
        }
    }
}
