using System;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    // what is on a sail: which colour, cut which way, in how many stripes, or what emblem it shows.
    //
    // A plain sail is written as nothing at all.
    public readonly struct KwSailPattern : IEquatable<KwSailPattern>
    {
        public const int Plain = 0;
        public const int Upright = 1;
        public const int Across = 2;
        public const int Quarters = 3;
        public const int Border = 4;
        public const int Emblem = 5;

        // the stripe counts on offer
        public const int MinStripes = 1;
        public const int MaxStripes = 6;

        // what a sail with no count recorded is read as
        public const int Stripes = 3;

        public static readonly string[] Kinds = { "plain", "vstripes", "hstripes", "quarters", "border", "emblem" };
        public static readonly string[] Labels = { "Plain", "Vertical stripes", "Horizontal stripes", "Quarters", "Border", "Emblem" };

        private readonly int count;
        private readonly string art;

        public KwSailPattern(int kind, int colour, int stripes, string emblem)
        {
            // Out-of-range kinds and colours are clamped to the nearest valid one, not dropped.
            Kind = Mathf.Clamp(kind, 0, Kinds.Length - 1);
            Colour = Mathf.Clamp(colour, 0, KwSailDye.Count - 1);
            // A count of zero or less means the default of 3, and anything else is held between 1
            // and 6.
            count = Mathf.Clamp(stripes <= 0 ? Stripes : stripes, MinStripes, MaxStripes);
            art = Safe(emblem) ? emblem : "";
        }

        public int Kind { get; }
        public int Colour { get; }
        /// <summary>
        /// A default struct has a count of 0, so it reads as 3 here.
        /// </summary>
        public int Count => count <= 0 ? Stripes : count;
        /// <summary>
        /// A default struct has a null art field, so it reads as "" here.
        /// </summary>
        public string Art => art ?? "";
        public bool IsPlain => Kind == Plain;
        public bool Striped => Kind == Upright || Kind == Across;
        public bool HasEmblem => Kind == Emblem;

        // a border and an emblem both depend on the cloth's shape
        public bool Shaped => Kind == Border || Kind == Emblem;

        // the same colour and emblem, with the cut changed
        public KwSailPattern As(int kind) => new KwSailPattern(kind, Colour, Count, Art);

        public override string ToString()
        {
            // Only a plain sail writes as "", so a saved empty string reads back as plain.
            if (IsPlain) return "";
            var layout = Kinds[Kind] + ":" + KwSailDye.Code(Colour);
            if (Striped) return layout + ":" + Count.ToString(CultureInfo.InvariantCulture);
            return HasEmblem ? layout + ":" + Art : layout;
        }

        // "" or anything that is not a known cut reads as plain
        public static KwSailPattern Read(string text)
        {
            var parts = (text ?? "").Split(':');
            var layout = Array.IndexOf(Kinds, parts[0]);
            // Index 0 is plain, and -1 is unknown; both, and any text without a colour part, give
            // default, which is plain.
            if (layout <= 0 || parts.Length < 2) return default;

            var stripes = layout == Upright || layout == Across ? Number(parts.Length > 2 ? parts[2] : "") : Stripes;
            // Parts after the second are joined again, but an id containing ":" then fails Safe
            // and is dropped to "".
            var emblem = layout == Emblem && parts.Length > 2 ? string.Join(":", parts, 2, parts.Length - 2) : "";
            return new KwSailPattern(layout, KwSailDye.Index(parts[1]), stripes, emblem);
        }

        // An emblem id names a sketch and nothing else: no separators, no control characters,
        // not unbounded.
        public static bool Safe(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 80) return false;
            foreach (var c in id)
            {
                if (c < ' ' || ",|:;\"\\".IndexOf(c) >= 0) return false;
            }
            return true;
        }

        private static int Number(string text) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : Stripes;

        // Two spellings of the one thing are the one value; default is plain.
        public bool Equals(KwSailPattern other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is KwSailPattern other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
