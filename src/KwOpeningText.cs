using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Broadside
{
    /// <summary>The openings a panel or a cabin carries, written into the text a saved piece already keeps.</summary>
    public static class KwOpeningText
    {
        private const string Tag = "open=";
        private static readonly CultureInfo Plain = CultureInfo.InvariantCulture;

        /// <summary>Take the openings out of a saved description, keeping what every reader already sees.</summary>
        public static string Strip(string text, out string openings)
        {
            openings = "";
            // The last "|open=" segment is the one taken, so a later write wins over an older one.
            int start = (text ?? "").LastIndexOf("|" + Tag, StringComparison.Ordinal);
            if (start < 0) return text ?? "";
            int end = text.IndexOf('|', start + 1);
            openings = end < 0 ? text.Substring(start + 1) : text.Substring(start + 1, end - start - 1);
            // The segment goes with the bar before it, leaving any bar that follows, so the rest
            // joins up as it was.
            return end < 0 ? text.Substring(0, start) : text.Substring(0, start) + text.Substring(end);
        }

        /// <summary>Put openings back onto the end of a saved description.</summary>
        public static string Join(string text, string openings)
        {
            // Nothing is appended for no openings, so a piece without them saves exactly the text
            // it had.
            return string.IsNullOrEmpty(openings) ? text : text + "|" + openings;
        }

        /// <summary>Turn openings into the one piece of text a save carries.</summary>
        public static string Write(IReadOnlyList<KwOpening> openings)
        {
            // Empty text here means Join leaves the save untouched.
            if (openings.Count == 0) return "";
            var entries = new List<string>();
            foreach (var o in openings)
                entries.Add(string.Join(",", new[]
                {
                    o.Id.ToString(Plain), o.Wall, o.Shape, F(o.U), F(o.Sill), F(o.Width), F(o.Height), o.Frame, o.Cover,
                }));
            return Tag + string.Join(";", entries);
        }

        /// <summary>The openings a saved segment carries; empty for any other segment, broken entries skipped.</summary>
        public static List<KwOpening> Read(string segment)
        {
            var read = new List<KwOpening>();
            // Any segment not starting with the tag reads as no openings rather than failing.
            if (string.IsNullOrEmpty(segment) || segment.StartsWith(Tag, StringComparison.Ordinal) == false)
                return read;
            foreach (var entry in segment.Substring(Tag.Length).Split(';'))
                if (Entry(entry) is { } o) read.Add(o);
            return read;
        }

        /// <summary>The openings a saved description already names.</summary>
        public static List<KwOpening> Of(string saved)
        {
            Strip(saved, out var segment);
            return Read(segment);
        }

        /// <summary>The same saved description carrying the openings given instead of the ones it named.</summary>
        public static string With(string saved, IReadOnlyList<KwOpening> openings)
        {
            return Join(Strip(saved, out _), Write(openings));
        }

        private static KwOpening Entry(string entry)
        {
            var part = entry.Split(',');
            // An entry needs exactly nine fields, which is why Write puts no commas in fields; a
            // size of a centimetre or less is dropped.
            if (part.Length != 9 || int.TryParse(part[0], NumberStyles.Integer, Plain, out int id) == false
                || Num(part[3], out float u) == false || Num(part[4], out float sill) == false
                || Num(part[5], out float width) == false || Num(part[6], out float height) == false
                || width <= 0.01f || height <= 0.01f) return null;
            if (KwOpeningShape.Known(part[2]) == false || Known(part[7], "plain", "heavy", "iron") == false
                || KwOpeningShape.Covers(part[2], part[8]) == false) return null;
            return new KwOpening(id, part[1], part[2], u, sill, width, height, part[7], part[8]);
        }

        private static bool Known(string value, params string[] names) => Array.IndexOf(names, value) >= 0;
        /// <summary>
        /// At most three decimals, so millimetres survive a save and a reload, e.g. 1.23456 is
        /// written "1.235".
        /// </summary>
        private static string F(float value) => value.ToString("0.###", Plain);

        private static bool Num(string text, out float value)
            => float.TryParse(text, NumberStyles.Float, Plain, out value) && float.IsNaN(value) == false && float.IsInfinity(value) == false;
    }
}
