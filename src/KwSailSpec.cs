using System;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    // One sail off the mast: what shape it is, how big it is, and what it is made of.
    public readonly struct KwSailSpec
    {
        public const float MinMast = 2f;
        public const float MaxMast = 20f;
        public const float MinSize = 1f;
        public const float MaxSize = 16f;
        public const float Least = 0.5f;

        private const string Tag = "sail";
        public static readonly string[] Shapes = { "square", "triangle", "gaff" };

        public KwSailSpec(int shape, float mast, float width, float height, string cloth)
            : this(shape, mast, width, Mathf.Min(height, mast - 0.6f), cloth, LoneTop(shape, mast), 0) { }

        public KwSailSpec(int shape, float mast, float width, float height, string cloth,
            float top, int tier, KwSailPattern pattern = default)
        {
            // An out-of-range shape is clamped rather than refused.
            Shape = Mathf.Clamp(shape, 0, Shapes.Length - 1);
            Mast = mast;
            Width = width;
            Height = height;
            // A null cloth is kept as empty so Part and the cloth lookups always have a string.
            Cloth = cloth ?? "";
            Top = top;
            Tier = Mathf.Max(0, tier);
            Pattern = pattern;
        }

        public int Shape { get; }
        public float Mast { get; }
        public float Width { get; }
        public float Height { get; }
        public string Cloth { get; }
        public KwSailPattern Pattern { get; }

        // How far up the mast the top of the sail is, in metres.
        public float Top { get; }

        // Which level of the mast this sits on.
        public int Tier { get; }

        public bool Square => Shape == 0;

        // Roughly what the cloth gathers.
        public float Area => Width * Height * (Shape == 0 ? 1f : Shape == 1 ? 0.5f : 0.875f);

        // What its make says it is worth, before the mast says whether it may have it at all.
        public float Power => Area * KwSailCloth.Drive(Cloth);

        // Where the sail is made fast: a square at its top, the others at their foot.
        public float Fastened => Square ? Top : Top - Height;

        public KwSailSpec With(int shape, float width, float height)
            => new KwSailSpec(shape, Mast, width, height, Cloth, Top, Tier, Pattern);

        public KwSailSpec Placed(float mast, float height, float top, int tier)
            => new KwSailSpec(Shape, mast, Width, height, Cloth, top, tier, Pattern);

        public KwSailSpec Dressed(string cloth) => new KwSailSpec(Shape, Mast, Width, Height, cloth, Top, Tier, Pattern);

        public KwSailSpec Painted(KwSailPattern pattern) => new KwSailSpec(Shape, Mast, Width, Height, Cloth, Top, Tier, pattern);

        // Just below the masthead.
        private static float LoneTop(int shape, float mast) => mast - (shape == 0 ? 0.45f : 0.3f);

        // The sail alone, on the piece's own clipboard.
        public string Part()
            => string.Join(",", Shapes[Shape], F(Width), F(Height), Cloth)
                + (Pattern.IsPlain ? "" : "," + Pattern);

        public static bool TryPart(string text, out KwSailSpec spec)
        {
            spec = default;
            var p = (text ?? "").Split(',');
            // Four fields for a plain sail, five with a pattern; any other count fails here before
            // p[1] is read.
            int shape = p.Length == 4 || p.Length == 5 ? Array.IndexOf(Shapes, p[0]) : -1;
            // Widths and heights allow 0.01 of slack for values rounded by F.
            if (shape < 0 || !Num(p[1], out var w) || !Num(p[2], out var h) || !Sized(w) || h < Least - 0.01f)
                return false;
            var pattern = KwSailPattern.Read(p.Length == 5 ? p[4] : "");
            // No mast yet, so the top is set when it is placed.
            spec = new KwSailSpec(shape, MaxMast, w, Mathf.Min(h, MaxSize), p[3], 0f, 0, pattern);
            return true;
        }

        public static bool TryParse(string text, out KwSailSpec spec)
        {
            spec = default;
            var p = (text ?? "").Split('|');
            int shape = p.Length == 6 ? Array.IndexOf(Shapes, p[1]) : -1;
            if (p.Length != 6 || p[0] != Tag || shape < 0
                || !Num(p[2], out var m) || !Num(p[3], out var w) || !Num(p[4], out var h))
                return false;
            spec = new KwSailSpec(shape, m, w, h, p[5]);
            // The spec is filled in even when false is returned, so callers must heed the result.
            return m >= MinMast - 0.01f && m <= MaxMast + 0.01f && Sized(w) && spec.Height >= Least;
        }

        private static bool Sized(float width) => width >= MinSize - 0.01f && width <= MaxSize + 0.01f;
        /// <summary>
        /// Invariant culture and at most two decimals, so saved text reads back the same on any
        /// locale.
        /// </summary>
        public static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        public static bool Num(string text, out float value)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
