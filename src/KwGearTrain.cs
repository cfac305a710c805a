using UnityEngine;

namespace Broadside
{
    /// <summary>The wheel-to-rudder crown gear, and the geometry every piece of it shares.</summary>
    public static class KwGearTrain
    {
        /// <summary>
        /// The pinion turns Ratio times per rudder turn, so one pinion tooth moves the crown
        /// 360/(8×8) = 5.625 degrees.
        /// </summary>
        public const int PinionTeeth = 8, Ratio = 8, BevelTeeth = 12;
        public const float Pinion = 0.05f, Working = 0.4f, Bevel = 0.075f;
        public const float Shaft = 0.032f, Below = 0.24f, Plate = 0.035f;
        public const float Tooth = 0.018f, Band = 0.045f;
        public const float WheelTurn = 280f, Spare = 9f;

        /// <summary>The kit offset of the quadrant's axis: as near the post, and so the stock, as the crown gear allows.</summary>
        public static float Offset(KwRudderTier tier, KwRudderFit fit)
        {
            float stock = tier.Stock(fit);
            // Kept at least a band plus 0.01 clear of the stock, and within a band of the post's
            // side where that leaves room; the clearance wins if the two conflict.
            return Mathf.Max(stock + Band + 0.01f, Mathf.Min(stock + Bevel, fit.PostHalf - Band));
        }

        /// <summary>Where the small bevel sits below the wheel's shaft, and ahead of it by the working spacing.</summary>
        public static Vector3 PinionAt(KwRudderTier tier, KwRudderFit fit, KwRudderLay lay)
        {
            return new Vector3(tier.Pivot(fit).x - Working, Offset(tier, fit), lay.Deck - Below);
        }
        /// <summary>
        /// The plate sits just beneath the pinion hanging Below under the deck; the ceiling and the
        /// hub top are stacked from it.
        /// </summary>
        public static float PlateTop(KwRudderLay lay) { return lay.Deck - Below - Pinion - 0.009f; }
        public static float Ceiling(KwRudderLay lay) { return PlateTop(lay) - Plate - 0.06f; }
        public static float HubTop(KwRudderLay lay) { return PlateTop(lay) + 0.03f; }

        /// <summary>
        /// Distance from the quadrant axis to the pinion: with offset 0.3 that is √(0.4²+0.3²) =
        /// 0.5.
        /// </summary>
        public static float Radius(float offset) { return Mathf.Sqrt(Working * Working + offset * offset); }
        /// <summary>
        /// The angle at which the pinion meets the crown, measured back from straight ahead: offset
        /// 0.3 gives 180 − asin(0.6) ≈ 143.1 degrees.
        /// </summary>
        public static float Contact(float offset) { return 180f - Mathf.Asin(offset / Radius(offset)) * Mathf.Rad2Deg; }
        public static float Pitch { get { return 360f / (PinionTeeth * Ratio); } }

        public static float Spin(float rudder) { return rudder * Ratio; }

        /// <summary>
        /// Rodrigues' rotation of v about a unit axis; a non-unit axis gives a scaled result.
        /// </summary>
        public static Vector3 Turn(Vector3 v, Vector3 axis, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            float cosine = Mathf.Cos(radians);
            float sine = Mathf.Sin(radians);
            return v * cosine + Vector3.Cross(axis, v) * sine + axis * (Vector3.Dot(axis, v) * (1f - cosine));
        }

        public static Vector3 Square(Vector3 axis)
        {
            // A helper direction far from parallel to the axis, so the perpendicular found is
            // never near zero length.
            Vector3 pick = Mathf.Abs(axis.z) > 0.9f ? Vector3.right : new Vector3(0f, 0f, 1f);
            return (pick - axis * Vector3.Dot(pick, axis)).normalized;
        }
    }
}
