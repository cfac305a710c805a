using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // What a click aimed at, for building on: the piece on the look ray, the point on it, and a deck
    // height it carries (NaN for none).
    public readonly struct KwClick
    {
        public KwClick(Piece piece, Vector3 point, float deckHeight = float.NaN)
        {
            Piece = piece;
            Point = point;
            DeckHeight = deckHeight;
        }
        public Piece Piece { get; }
        public Vector3 Point { get; }
        public float DeckHeight { get; }
    }

    // One piece of a plan: where it goes, which way its +Z faces, and its raw span.
    public sealed class KwPlan
    {
        public KwPlan(Vector3 position, Vector3 direction, KwSpan span)
        {
            Position = position;
            Direction = direction;
            Span = span;
        }
        public Vector3 Position { get; }
        public Vector3 Direction { get; }
        public KwSpan Span { get; }
    }

    // The spans you draw: from a rib to another rib or to a keel's end, and keel runs.
    public static class KwSpans
    {
        // How far apart two ribs of a span may stand.
        private const float MaxSpan = 12f;
        private const float MinSpan = 0.5f;

        // How far past a keel's length a rib may stand from its tip.
        private const float StartSlack = 0.4f;

        // What a span between those two clicks would be, without building any: a reason it will not be
        // built, or null, and its plans.
        public static string Plans(KwClick a, KwClick b, bool slant, string tool,
            out List<KwPlan> plans, bool preview = false)
        {
            plans = new();
            if (!KwTools.IsRib(a.Piece) && !KwTools.IsRib(b.Piece))
            {
                // With no rib in either click the spans are keel runs.
                return KwKeelRun.Plan(a, b, slant, tool, plans, preview);
            }
            var reason = Plan(a, b, slant, out var plan);
            if (plan != null)
            {
                plans.Add(plan);
            }
            return reason;
        }

        // What a span between those two clicks would be, without building: a reason it cannot be, or
        // null and its plan.
        public static string Plan(KwClick a, KwClick b, bool slant, out KwPlan plan)
        {
            plan = null;
            var aRib = KwTools.IsRib(a.Piece);
            var bRib = KwTools.IsRib(b.Piece);
            if (aRib && bRib)
            {
                return RibToRib(a, b, slant, out plan);
            }
            if (aRib || bRib)
            {
                return RibToEnd(aRib ? a : b, aRib ? b : a, slant, out plan);
            }
            return "Start at a rib: click a rib, then another rib or a keel end";
        }

        // From one rib to another: the span lies along the line between them.
        internal static string RibToRib(KwClick a, KwClick b, bool slant, out KwPlan plan)
        {
            plan = null;
            KwRibs.Of(a.Piece, out var family, out var frame);
            KwRibs.Of(b.Piece, out var otherFamily, out var otherFrame);
            var from = a.Piece.transform.position;
            var offset = b.Piece.transform.position - from;
            if (family != otherFamily)
            {
                return "Planking joins ribs of one shape: " + family + " and " + otherFamily + " differ";
            }
            // Ribs must stand within 0.05 in height.
            if (Mathf.Abs(offset.y) > 0.05f)
            {
                return "Those ribs stand at different heights: put both on one keel";
            }
            // Flattened before measuring, so the span's length and facing are horizontal.
            offset.y = 0f;
            if (offset.magnitude < MinSpan || offset.magnitude > MaxSpan)
            {
                return $"Ribs must be {MinSpan} to {MaxSpan} m apart (these are {offset.magnitude:0.0} m)";
            }
            var (heightA, heightB) = Heights(a, b, from.y, slant);
            // The plan starts at the first rib and faces the second.
            plan = new(from, offset.normalized,
                new KwSpan(family, frame, otherFrame, offset.magnitude, "rib", heightA, heightB));
            return null;
        }

        // From a rib to a keel's end: the span runs from the rib to the keel's tip, starting part way along
        // the keel when the rib stands on it. A flat stern's span must start where its keel starts.
        internal static string RibToEnd(KwClick rib, KwClick keel, bool slant, out KwPlan plan)
        {
            plan = null;
            KwRibs.Of(rib.Piece, out var family, out var frame);
            var ends = KwKeelEnds.Of(keel.Piece);
            if (ends == null)
            {
                return "Start at a rib: click a rib, then another rib or a keel end";
            }
            var from = rib.Piece.transform.position;
            var offset = ends.Tip - from;
            offset.y = 0f;
            var toIt = offset.magnitude;
            // A rib within the slack of the keel's length, or past it, starts the span at the
            // keel's start; else the start share is what is left, e.g. 3 m from an 8 m keel's tip
            // gives 0.625.
            var from0 = toIt >= ends.Length - StartSlack ? 0f : 1f - toIt / ends.Length;
            if (toIt > ends.Length + StartSlack)
            {
                return $"Stand the rib on that keel end or where it starts, within {ends.Length:0} m of its tip (it is {toIt:0.0} m)";
            }
            // A flat stern needs the rib at the keel's start; other ends need at least MinSpan to
            // the tip and the start short of the post's depth.
            if (ends.End == "transom" ? from0 > 0f : toIt < MinSpan || from0 > 1f - ends.PostDepth / ends.Length)
            {
                return ends.End == "transom"
                    ? "Stand the rib where the flat stern's keel starts"
                    : "That rib stands too near the keel's tip";
            }
            var (heightA, heightB) = Heights(rib, keel, from.y, slant);
            plan = new(from, offset.normalized,
                new KwSpan(family, frame, frame, from0 > 0f ? toIt : ends.Length,
                    ends.TokenFrom(from0), heightA, heightB));
            return null;
        }

        // The heights a span's two ends stand at: a deck height either click carries, else the two points'
        // heights above the keel, or their average when not slanted.
        internal static (float A, float B) Heights(KwClick a, KwClick b, float keelY, bool slant)
        {
            // A deck height on either click wins for both ends, the first click's when both carry
            // one.
            if (!float.IsNaN(a.DeckHeight) || !float.IsNaN(b.DeckHeight))
            {
                var at = !float.IsNaN(a.DeckHeight) ? a.DeckHeight : b.DeckHeight;
                return (at, at);
            }
            var heightA = a.Point.y - keelY;
            var heightB = b.Point.y - keelY;
            // Heights are above the first point's keel height; unslanted, both take the mean, e.g.
            // 1 and 2 give 1.5 each.
            return slant ? (heightA, heightB) : ((heightA + heightB) / 2f, (heightA + heightB) / 2f);
        }
    }
}
