using System.Globalization;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A bowsprit: a spar thrust out ahead of the stem at a rise, carrying up to two
    /// jibs. Its spec saves as a '|'-separated line: tag, length, rise, jibs, cloth and
    /// an optional pattern. Only the spar itself is built here.
    /// </summary>
    public readonly struct KwBowsprit
    {
        public const string Tool = "bowsprit";
        public const string Made = "KW_gen_bowsprit";
        public const float MinLength = 1.5f;
        public const float MaxLength = 10f;
        public const float MaxRise = 40f;

        public const float Heel = 0.35f;

        /// <summary>The most jibs a bowsprit carries.</summary>
        public const int MostJibs = 2;

        /// <summary>The first field of a saved bowsprit spec.</summary>
        private const string Tag = "bowsprit";

        public KwBowsprit(float length, float rise, int jibs, string cloth, KwSailPattern pattern = default)
        {
            // The constructor clamps, so a struct built by new is always in range.
            Length = Mathf.Clamp(length, MinLength, MaxLength);
            Rise = Mathf.Clamp(rise, 0f, MaxRise);
            Jibs = Mathf.Clamp(jibs, 0, MostJibs);
            Cloth = cloth ?? "";
            Pattern = pattern;
        }

        /// <summary>Metres past the stem its foot rests on.</summary>
        public float Length { get; }

        /// <summary>Degrees above horizontal the spar rises.</summary>
        public float Rise { get; }
        public int Jibs { get; }
        public string Cloth { get; }

        /// <summary>The pattern painted on the jibs.</summary>
        public KwSailPattern Pattern { get; }

        /// <summary>The spar's radius at its base, growing with its length.</summary>
        public float Radius => Mathf.Clamp(0.06f + 0.012f * Length, 0.08f, 0.18f);

        /// <summary>A point on the spar's axis <paramref name="out1"/> metres out along
        /// its direction, raised by its radius.</summary>
        public Vector3 Along(float out1)
        {
            // Lifted by the radius so the spar rests on its base rather than sinking into it.
            return new Vector3(0f, 0f, Radius) + Direction * out1;
        }

        public Vector3 Tip => Along(Length);

        /// <summary>The top of the spar at <paramref name="out1"/>, tapering towards
        /// the tip.</summary>
        public Vector3 Top(float out1)
        {
            // Tapers to 70% at the tip, with 0.02 of clearance on top.
            return Along(out1) + new Vector3(0f, 0f, Radius * Mathf.Lerp(1f, 0.7f, out1 / Length) + 0.02f);
        }

        public override string ToString()
        {
            return string.Join("|", new[]
            {
                Tag,
                KwSailSpec.F(Length),
                KwSailSpec.F(Rise),
                Jibs.ToString(CultureInfo.InvariantCulture),
                Cloth,
            }) + (Pattern.IsPlain ? "" : "|" + Pattern);
        }

        public KwBowsprit With(float length, float rise, int jibs, string cloth)
        {
            return new KwBowsprit(length, rise, jibs, cloth, Pattern);
        }

        /// <summary>The spar's direction, rising by <see cref="Rise"/>.</summary>
        public Vector3 Direction => new Vector3(Mathf.Cos(Rise * Mathf.Deg2Rad), 0f,
            Mathf.Sin(Rise * Mathf.Deg2Rad));

        /// <summary>Reads a saved bowsprit spec.</summary>
        /// <returns>False where the text isn't one, or its length is out of range.</returns>
        public static bool TryParse(string text, out KwBowsprit spec)
        {
            // Leaves spec as the default on any failure before it is built.
            spec = default(KwBowsprit);
            string[] parts = (text ?? "").Split('|');
            if (parts.Length < 5 || parts.Length > 6
                || parts[0] != Tag
                || !KwSailSpec.Num(parts[1], out float length)
                || !KwSailSpec.Num(parts[2], out float rise)
                || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out int jibs))
                return false;

            // The pattern field is read only when a sixth part is present.
            spec = new KwBowsprit(length, rise, jibs, parts[4],
                KwSailPattern.Read(parts.Length == 6 ? parts[5] : ""));
            // The spec is already built and clamped, but a length more than 0.01 outside the range
            // still reports false.
            return length >= MinLength - 0.01f && length <= MaxLength + 0.01f;
        }

        public KwDef Def()
        {
            // Copied into a local, since the lambda cannot capture this from a struct.
            KwBowsprit spec = this;
            return new KwDef(Made, "Bowsprit", Tag) { Wood = true, Shape = b => Shape(b, spec) };
        }

        private static void Shape(MeshBuilder b, KwBowsprit s)
        {
            Vector3 t = s.Direction;
            // Starts Heel behind the stem, so the heel runs inboard.
            KwRound.Taper(b, s.Along(-Heel), s.Tip, s.Radius, s.Radius * 0.7f, 10);
            foreach (float at in new[] { -0.12f, 0.12f })
                KwRound.Ring(b, s.Along(at), t, s.Radius + 0.02f, 0.022f, 10, 4);
            KwRound.Ring(b, s.Along(s.Length - 0.25f), t, s.Radius * 0.72f + 0.012f, 0.02f, 10, 4);
        }
    }
}
