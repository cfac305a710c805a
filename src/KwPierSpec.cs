using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Everything that makes one dock's shape, and nothing about what it is made of. Length is measured along the deck and width across it, centred on the centreline; station `i` sits at `z = Length * i / (Stations - 1)`.
    /// Each station has a depth for either side (see <see cref="Depths"/>).
    /// </summary>
    public sealed class KwPierSpec
    {
        public const string Key = "bs_pier";
        public const float Spacing = 2f;       // station spacing used by StationsFor.
        private const string Head = "pier1";

        public KwPierSpec(float length, float width, bool joined, int seed, Vector2[] depths)
        {
            Length = length;
            Width = width;
            Joined = joined;
            Seed = seed;
            Depths = depths;
        }

        public float Length { get; }
        public float Width { get; }
        public bool Joined { get; }                 // continues another dock, so it has no cap of its own at station 0.
        public int Seed { get; }                    // the plank layout depends on it, so it has to travel.
        public Vector2[] Depths { get; }            // one reading per station, the terrain under it on each side.

        public int Stations { get { return Depths.Length; } }
        /// <summary>
        /// Fewer than two stations would divide by zero. For example, Length 6 with 4 stations
        /// gives 0, 2, 4, 6.
        /// </summary>
        public float StationZ(int i) { return Stations < 2 ? 0f : Length * i / (Stations - 1); }

        /// <summary>How many stations a dock of this length is sampled at: one per <see cref="Spacing"/> metres, two at least.</summary>
        public static int StationsFor(float length)
        {
            // The 0.001 keeps an exact multiple from gaining a station: 4 m gives 3 stations and 5
            // m gives 4. Anything up to 2 m gets 2.
            return Mathf.Max(1, Mathf.CeilToInt(length / Spacing - 0.001f)) + 1;
        }

        public override string ToString()
        {
            var feet = new List<string>(Depths.Length);
            foreach (Vector2 f in Depths)
            { feet.Add(f.x.ToString("F2", Inv) + "," + f.y.ToString("F2", Inv)); }
            // Invariant culture keeps decimal commas out of the ',', ';' and '|' separators. F2
            // rounds length, width and depths to the centimetre, so a parsed spec can differ
            // slightly from the one written.
            return string.Join("|", new[] { Head, Length.ToString("F2", Inv), Width.ToString("F2", Inv), Joined ? "1" : "0", Seed.ToString(Inv), string.Join(";", feet) });
        }

        public static bool TryParse(string text, out KwPierSpec spec)
        {
            spec = null;
            string[] part = (text ?? "").Split(new[] { '|' });
            // The fields are head, length, width, joined, seed and depths. Any joined value other
            // than "1" reads as not joined, and a length or width under 0.5 is rejected.
            if (part.Length != 6 || part[0] != Head || !Number(part[1], out float length) || !Number(part[2], out float width) || !int.TryParse(part[4], NumberStyles.Integer, Inv, out int seed) || length < 0.5f || width < 0.5f) { return false; }
            Vector2[] depths = Feet(part[5]);
            if (depths == null || depths.Length < 2) { return false; }                 // one reading cannot be a dock, so neither can its mesh.
            spec = new KwPierSpec(length, width, part[3] == "1", seed, depths);
            return true;
        }

        private static Vector2[] Feet(string text)
        {
            string[] port = text.Split(new[] { ';' });
            var depths = new Vector2[port.Length];
            for (int i = 0; i < port.Length; i++)
            {
                string[] feet = port[i].Split(new[] { ',' });
                // One bad pair rejects the whole list; an empty text fails here too.
                if (feet.Length != 2 || !Number(feet[0], out float a) || !Number(feet[1], out float b)) { return null; }
                depths[i] = new Vector2(a, b);
            }
            return depths;
        }

        private static bool Number(string text, out float value)
        {
            // NaN and infinities are refused, so they never reach mesh positions.
            return float.TryParse(text, NumberStyles.Float, Inv, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }

}
