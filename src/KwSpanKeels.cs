using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    // One keel a span's end may be: its curve, its own length, its stem. A span between two keels reads
    // both as one line of stations.
    public readonly struct KwSpanKeel
    {
        public KwSpanKeel(string curve, float length, KwStemEnd stem)
        {
            Curve = curve;
            Length = length;
            Stem = stem;
        }
        public string Curve { get; }
        public float Length { get; }
        public KwStemEnd Stem { get; }
    }

    public static class KwSpanKeels
    {
        private const float Touch = 0.05f;
        public const char Split = '/'; // between the two keels
        public const char Size = '@';  // before a keel's length, ahead of the rest of its token: q@4:...

        public static bool Is(string end)
        {
            // Any split marks a two-keel end; TryRead then needs exactly two halves.
            return end.IndexOf(Split) >= 0;
        }

        // Whether a two-keel end stands flat at the fore (the second keel's) or aft (the first's) end.
        public static bool Flat(string end, bool fore)
        {
            return TryRead(end, out var first, out var second) && (fore ? second : first).Curve == "transom";
        }

        // Both ends, each carrying its own keel's length, joined by the split.
        public static string Token(KwKeelEnds first, KwKeelEnds second)
        {
            return Of(first) + Split + Of(second);
        }

        private static string Of(KwKeelEnds end)
        {
            var token = end.Token;
            // The length goes in invariant form with at most three decimals: 4 becomes "@4", 4.25
            // "@4.25".
            var size = Size + end.Length.ToString("0.###", CultureInfo.InvariantCulture);
            var colon = token.IndexOf(':');
            // The length sits between the curve and the rest: "q:..." becomes "q@4:...".
            return colon < 0 ? token + size : token.Substring(0, colon) + size + token.Substring(colon);
        }

        public static bool TryRead(string end, out KwSpanKeel first, out KwSpanKeel second)
        {
            second = first = default;
            var parts = end.Split(Split);
            return parts.Length == 2 && Read(parts[0], out first) && Read(parts[1], out second);
        }

        // One end's token, its own length first: "q@4" or "q@4:...", the rest read as any other end's
        // token is.
        private static bool Read(string text, out KwSpanKeel end)
        {
            end = default;
            var size = text.IndexOf(Size);
            var seat = text.IndexOf(':');
            var close = seat < 0 ? text.Length : seat;
            // The size mark must follow a non-empty curve and come before any colon.
            if (size <= 0 || size > close)
            {
                return false;
            }
            var token = text.Substring(0, size);
            // Only quick, oval and flat-stern curves are read, with a length of at least 0.5.
            if (token != "q" && token != "o" && token != "transom"
                || !float.TryParse(text.Substring(size + 1, close - size - 1),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var length) || length < 0.5f)
            {
                return false;
            }
            // The rest is read as a normal end with this length; an end shifted along its keel is
            // refused, since two-keel ends always start at their keel's start.
            if (!KwSpan.Ending(token + text.Substring(close), out _, out var rise, out var post, out var depth, out var shift, length)
                || shift > 0f)
            {
                return false;
            }
            // The stem's last two values are always zero here.
            end = new(token, length, new(rise, post, depth, 0f, 0f));
            return true;
        }

        // The stations for a span: the two keels' own, one after the other along the run.
        public static List<Station> Stations(string family, KwFrame frame, float length, string end)
        {
            if (!TryRead(end, out var first, out var second))
            {
                // An end that does not read as two keels gives a plain run over the whole length.
                return KwShapes.Run(family, frame, length);
            }
            var towers = End(family, frame, first, false);
            foreach (var tower in End(family, frame, second, true))
            {
                // The second keel's stations are laid from the span's far end back; e.g. span 10,
                // keel 4, station 1 lands at 7.
                var x = length - second.Length + tower.X;
                // Far stations that do not pass the first keel's last by more than Touch are
                // dropped, so overlap keeps the first's.
                if (x > towers[towers.Count - 1].X + Touch) // past the first keel
                {
                    towers.Add(new(x, tower.Half));
                }
            }
            return towers;
        }

        // One keel's stations, counted from either span end. The far end's transom is the first's mirrored,
        // so the two meet where they overlap.
        private static List<Station> End(string family, KwFrame frame, KwSpanKeel end, bool far)
        {
            if (end.Curve == "transom")
            {
                var transom = KwShapes.Transom(family, frame, end.Length, end.Stem.Rise);
                if (!far)
                {
                    return transom;
                }
                // Mirrored stations run backwards, so they are sorted again to keep X rising.
                var mirrored = transom.ConvertAll(s => new Station(end.Length - s.X, s.Half));
                mirrored.Sort((p, q) => p.X.CompareTo(q.X));
                return mirrored;
            }
            return end.Curve == "o"
                ? KwShapes.OvalStem(family, frame, end.Length, far, end.Stem)
                : KwShapes.Stem(family, frame, end.Length, far, end.Stem);
        }

        // The span, ending as its keels now stand: their own lengths, their own seats.
        public static KwSpan Live(KwSpan span, Transform part)
        {
            var parts = span.End.Split(Split);
            if (!TryRead(span.End, out var first, out var second))
            {
                return span;
            }
            // The first keel is looked for by its tip at the span's start, the second at its far
            // end.
            var has = KwSpanEnds.Find(part.position, first.Length);
            var other = KwSpanEnds.Find(part.position + part.forward * span.Length, second.Length);
            // A half whose keel is not found keeps its old text.
            var end = (has != null ? Of(has) : parts[0]) + Split + (other != null ? Of(other) : parts[1]);
            return end == span.End ? span : new(span.Family, span.FrameA, span.FrameB, span.Length, end,
                span.DeckA, span.DeckB, span.Seed) { Rail = span.Rail, Paint = span.Paint, Openings = span.Openings };
        }
    }
}
