using System;
using System.Globalization;
using UnityEngine;

namespace Broadside {

    /// One keel as it is saved: its length, its rise, the curve between, whether it carries a post

    /// up to the deck, and the body below it.

    public readonly struct KwKeelSpec {
        public const float MinLength = 1f;
        public const float MaxLength = 50f;
        public const float MaxRise = 8f;
        public const float MinPost = 1f;
        public const float MaxPost = 12f;
        const string Tag = "keel";

        public KwKeelSpec(float length, float rise, KwKeelCurve curve, bool post, float postAbove, KwKeelBody body) {
            Length = length;
            Rise = rise;
            Curve = curve;
            // Forcing Post on for a flat curve keeps the saved flag consistent with Flat, whatever
            // the caller passed.
            Post = post || curve == KwKeelCurve.Flat;
            PostAbove = postAbove;
            Body = body;
        }

        /// The faceted body below the keel: its half-width and depth.

        public KwKeelBody Body { get; }

        /// Along the hull, stem to stern, in metres.

        public float Length { get; }

        /// By how much the middle lifts above its ends, in metres: a crown, 0 for level ground.

        public float Rise { get; }

        public KwKeelCurve Curve { get; }

        /// Whether the keel rises to the deck as a post. A flat keel always does.

        public bool Post { get; }

        /// How far the top of the post rises from the foot.

        public float PostAbove { get; }

        public bool Flat => Curve == KwKeelCurve.Flat;

        /// The rise at x along the length, following Curve.

        public float RiseAt(float x) {
            // Clamping keeps x outside 0..Length at the end values; a Length of 0 would make x /
            // Length infinite or NaN, which is why MinLength is 1.
            float t = Mathf.Clamp01(x / Length);
            return Rise * KwKeel.Curve(Curve, t);
        }

        /// <summary>
        /// Saved as eight fields joined by '|', e.g. "keel|12|1.5|o|1|3|0.3|0.4"; the body is
        /// stored as full width, so Half 0.15 writes 0.3.
        /// </summary>
        public override string ToString()
            => string.Join("|",
                Tag,
                F(Length), F(Rise), Letter(Curve), Post ? "1" : "0", F(PostAbove),
                F(Body.Half * 2f), F(Body.Depth));

        /// <summary>
        /// Invariant culture and at most two decimals, so the text reads back the same on any
        /// locale; 1.256 saves as "1.26".
        /// </summary>
        static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        static string Letter(KwKeelCurve curve) => curve switch {
            KwKeelCurve.Flat => "f",
            KwKeelCurve.Oval => "o",
            _                => "q"
        };

        /// <summary>
        /// Any letter other than "o" or "f" reads as Quick, matching what Letter writes for every
        /// other curve.
        /// </summary>
        static KwKeelCurve Of(string letter) => letter switch {
            "o" => KwKeelCurve.Oval,
            "f" => KwKeelCurve.Flat,
            _   => KwKeelCurve.Quick
        };

        public static bool TryParse(string text, out KwKeelSpec spec) {
            spec = default;
            string[] bits = (text ?? "").Split('|');
            // Six fields are the older form without a body and get KwKeel.Standard; eight carry
            // width and depth.
            if (bits.Length is not (6 or 8)) {
                return false;
            }
            if (bits[0] != Tag || !Num(bits[1], out float length) || !Num(bits[2], out float rise)
                || !Num(bits[5], out float postAbove)) {
                return false;
            }
            KwKeelBody body = KwKeel.Standard;
            if (bits.Length == 8) {
                if (!Num(bits[6], out float width) || !Num(bits[7], out float depth)
                    || !Thickness(width, depth, out body)) {
                    return false;
                }
            }
            // spec is filled before the range check, so a false return can still leave
            // out-of-range values in spec.
            spec = new KwKeelSpec(length, rise, Of(bits[3]), bits[4] == "1", postAbove, body);
            // The 0.01 slack accepts values that two-decimal rounding pushed just past a limit;
            // rise has no slack below 0.
            return length >= MinLength - 0.01f && length <= MaxLength + 0.01f && rise >= 0f && rise <= MaxRise + 0.01f
                && postAbove >= MinPost - 0.01f && postAbove <= MaxPost + 0.01f;
        }

        static bool Thickness(float width, float depth, out KwKeelBody body) {
            // Half is taken before the range test, so body holds the parsed size even when false
            // is returned.
            body = new KwKeelBody(width / 2f, depth);
            return width >= 0.09f && width <= 0.61f
                && depth <= 0.81f && depth >= 0.09f;
        }

        static bool Num(string text, out float value)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
