/*
 * Chooses where along an edge a ladder goes, from the bounds found on it. Bounds closer together
 * than a ladder's reach merge into blocks, and each gap between blocks becomes a span named after
 * its neighbours. Pick first snaps the aim to the nearest span middle within 0.4 m, then to a
 * quarter point within 0.2 m. Failing both, it lays a 0.25 m grid between the ends, after stepping
 * past solids that touch them, and checks that spot against the bounds it overlaps. The answer is
 * a KwLadderPick holding either a place with a note or a refusal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// One stretch you could stand a ladder on, with what bounds it on each side.
    public readonly struct KwLadderSpan
    {
        public KwLadderSpan(float from, float to, string low, string high)
        {
            From = from;
            To = to;
            Low = low;
            High = high;
        }

        public float From { get; }
        public float To { get; }
        public string Low { get; }
        public string High { get; }
        public float Middle => (From + To) / 2f;
        public float Width => To - From;
    }

    /// Either where the ladder goes, or why it cannot.
    public readonly struct KwLadderPick
    {
        /// <summary>
        /// A null At means no place; Why then gives the reason and Note is empty.
        /// </summary>
        public KwLadderPick(float? at, string note, string why, string tell)
        {
            At = at;
            Note = note;
            Why = why;
            Tell = tell;
        }

        public float? At { get; }

        /// Why the spot it took sits where it does.
        public string Note { get; }
        public string Why { get; }

        /// What a refusal is worth telling, said once when it changes.
        public string Tell { get; }
    }

    /// Where along an edge a ladder goes, and what it is placed between.
    public static class KwLadderSpans
    {
        /// <summary>
        /// Margin added on each side of a ladder when deciding whether two bounds leave room
        /// between them.
        /// </summary>
        public const float Clear = 0.05f;
        public const float Centre = 0.4f;
        public const float Quarter = 0.2f;
        public const float QuarterSpan = 2.4f;
        /// <summary>
        /// The two end bounds reach this far beyond the edge, so they sort first and last.
        /// </summary>
        private const float Far = 1000f;
        /// <summary>
        /// Slack within which a bound counts as touching an end or a ladder's footprint.
        /// </summary>
        private const float Touch = 0.005f;

        public static KwLadderPick Pick(KwLadderEdge edge, List<KwLadderBound> bounds, float aim)
        {
            List<KwLadderSpan> spans = Free(edge.Length, edge.StartName, edge.EndName, bounds);
            // Quartered runs only when Centred found nothing, so a span middle within 0.4 m wins
            // over a nearer quarter point.
            KwLadderPick? snapped = Centred(spans, aim) ?? Quartered(spans, aim);
            if (snapped.HasValue)
            {
                return snapped.Value;
            }
            (float a, float b) = Ends(edge.Length, bounds);
            // When the stretch left between the ends is too narrow, the grid covers the whole edge
            // instead. Snapped picks skip Checked, but grid picks do not.
            float? at = KwLadderSpots.Grid(edge.Length, a, b, aim) ?? KwLadderSpots.Grid(edge.Length, 0f, edge.Length, aim);
            return at is { } place
                ? Checked(place, bounds)
                : new KwLadderPick(null, "", "That edge is too short for a ladder", "");
        }

        /// One span for every stretch between a solid and the next, with what bounds it on both sides.
        public static List<KwLadderSpan> Free(float length, string start, string end, List<KwLadderBound> bounds)
        {
            List<Block> blocks = Blocks(length, start, end, bounds);
            List<KwLadderSpan> spans = new List<KwLadderSpan>();
            // Each pair of neighbouring blocks gives one span. An edge under 0.6 m long merges
            // both end bounds into one block and yields no span.
            for (int i = 0; i + 1 < blocks.Count; i++)
            {
                spans.Add(new KwLadderSpan(blocks[i].To, blocks[i + 1].From, Face(blocks[i], blocks[i].High), Face(blocks[i + 1], blocks[i + 1].Low)));
            }
            return spans;
        }

        /// Bounds closer together than a ladder needs merge into one block, so they leave one stretch each side of them.
        private static List<Block> Blocks(float length, string start, string end, List<KwLadderBound> bounds)
        {
            List<KwLadderBound> all = new List<KwLadderBound>(bounds) { new KwLadderBound(-Far, 0f, KwLadderBoundKind.End, start), new KwLadderBound(length, length + Far, KwLadderBoundKind.End, end) };
            all.Sort((a, b) => a.From.CompareTo(b.From));
            // 0.6 m: a ladder's 0.5 m width plus 0.05 m clearance on each side.
            float reach = KwLadderSpots.Half * 2f + Clear * 2f;
            List<Block> blocks = new List<Block>();
            foreach (KwLadderBound e in all)
            {
                Block at = blocks.Count > 0 ? blocks[blocks.Count - 1] : null;
                // A gap smaller than reach joins the block. For example, a solid at 2.0–2.3 and a
                // window at 2.8–3.2, 0.5 m apart, become one block 2.0–3.2 whose high side is the
                // window.
                if (at == null || e.From - at.To >= reach)
                {
                    at = new Block { From = e.From, To = e.To, Low = e, High = e };
                    blocks.Add(at);
                }
                else if (e.To > at.To)
                {
                    at.To = e.To;
                    at.High = e;
                }
                // Recorded whether the end bound started the block or joined one.
                if (e.Kind == KwLadderBoundKind.End)
                {
                    at.End = e.Name;
                }
            }
            return blocks;
        }

        private sealed class Block
        {
            public float From;
            public float To;
            public KwLadderBound Low;
            public KwLadderBound High;
            public string End; // what stood at the deck's end, if anything
        }

        /// A block holding the deck's end is named after that end when its face is a solid, a missing floor or the end itself.
        private static string Face(Block block, KwLadderBound bound) => block.End != null && (bound.Kind == KwLadderBoundKind.Solid || bound.Kind == KwLadderBoundKind.NoFloor || bound.Kind == KwLadderBoundKind.End) ? block.End : bound.Name;

        private static KwLadderPick? Centred(List<KwLadderSpan> spans, float aim)
        {
            KwLadderPick? found = null;
            float gap = Centre;
            // Each match narrows the window to its own distance, so the nearest middle is kept,
            // and at equal distance the later span wins. An aim of 3.1 on a span 2.0–4.0 snaps to
            // 3.0.
            foreach (KwLadderSpan span in spans)
            {
                if (Mathf.Abs(aim - span.Middle) <= gap)
                {
                    found = Snapped(span.Middle, Between(span));
                    gap = Mathf.Abs(aim - span.Middle);
                }
            }
            return found;
        }

        private static KwLadderPick? Quartered(List<KwLadderSpan> spans, float aim)
        {
            KwLadderPick? found = null;
            float gap = Quarter;
            foreach (KwLadderSpan span in spans)
            {
                // Spans narrower than 2.4 m offer no quarter points.
                if (span.Width < QuarterSpan)
                {
                    continue;
                }
                // Each quarter point names the bound it sits near first; a span 0–4 gives points
                // at 1.0 and 3.0.
                foreach ((float at, string from, string to) in new[] { (span.From + span.Width / 4f, span.Low, span.High), (span.To - span.Width / 4f, span.High, span.Low) })
                {
                    if (Mathf.Abs(aim - at) <= gap)
                    {
                        found = Snapped(at, QuarterNote(from, to));
                        gap = Mathf.Abs(aim - at);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Tell carries the note too, so Told shows it when the snap changes.
        /// </summary>
        private static KwLadderPick Snapped(float at, string note) => new KwLadderPick(at, note, "", note);

        private static string QuarterNote(string from, string to) => from == to ? "A quarter of the way between the two " + from + "s" : "A quarter of the way from the " + from + " to the " + to;

        public static string Between(KwLadderSpan span)
        {
            if (span.Low == span.High)
            {
                return "Centred between the two " + span.Low + "s";
            }
            // The lower-ranked name comes first. Names absent from Ranks rank after all of them,
            // and on a tie Low stays first.
            bool lowFirst = Rank(span.Low) <= Rank(span.High);
            return "Centred between the " + (lowFirst ? span.Low : span.High) + " and the " + (lowFirst ? span.High : span.Low);
        }

        private static readonly string[] Ranks = { "hull side", "corner", "deck end", "ladder", "window", "doorway" };

        private static int Rank(string name)
        {
            int at = Array.IndexOf(Ranks, name);
            return at < 0 ? Ranks.Length : at;
        }

        /// Each end walks inward over whatever solid touches it, until nothing does.
        private static (float a, float b) Ends(float length, List<KwLadderBound> bounds)
        {
            float a = 0f;
            float b = length;
            bool again = true;
            // Repeats until a full pass moves neither end, because stepping past one solid can
            // bring the end into touch with another met earlier in the list. With solids at
            // 0.302–0.8 and then 0–0.3, the first pass moves a to 0.3 and the second to 0.8. When
            // solids cover the whole edge, a can pass b, and Grid then finds no room.
            while (again)
            {
                again = false;
                foreach (KwLadderBound x in bounds)
                {
                    if (x.Kind != KwLadderBoundKind.Solid)
                    {
                        continue;
                    }
                    if (x.From <= a + Touch && x.To > a)
                    {
                        a = x.To;
                        again = true;
                    }
                    if (x.To >= b - Touch && x.From < b)
                    {
                        b = x.From;
                        again = true;
                    }
                }
            }
            return (a, b);
        }

        private static KwLadderPick Checked(float at, List<KwLadderBound> bounds)
        {
            float half = KwLadderSpots.Half;
            // A bound counts only if it overlaps the 0.5 m footprint by more than Touch, so
            // neighbours that merely meet it do not refuse.
            List<KwLadderBound> over = bounds.FindAll(x => at - half < x.To - Touch && at + half > x.From + Touch);
            string why = Refusal(over);
            if (why != null)
            {
                return new KwLadderPick(null, "", why, why);
            }
            string note = over.Exists(x => x.Kind == KwLadderBoundKind.Window) ? "In front of a window" : "";
            return new KwLadderPick(at, note, "", note);
        }

        private static string Refusal(List<KwLadderBound> over)
        {
            // Doorways outrank ladders, which outrank solids; among several solids, the first in
            // the list names the refusal. Windows, ends and missing floors never refuse here.
            if (over.Exists(x => x.Kind == KwLadderBoundKind.Doorway))
            {
                return "That would block the doorway";
            }
            if (over.Exists(x => x.Kind == KwLadderBoundKind.Ladder))
            {
                return "Another ladder stands there";
            }
            int solid = over.FindIndex(x => x.Kind == KwLadderBoundKind.Solid);
            if (solid < 0)
            {
                return null;
            }
            switch (over[solid].Name)
            {
                case "corner":
                    return "A corner post is in the way there";
                case "obstacle":
                    return "Something is in the way there";
                default:
                    return "The " + over[solid].Name + " is in the way there";
            }
        }
    }
}
