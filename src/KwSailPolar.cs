using UnityEngine;

namespace Broadside
{
    public enum KwSailKind
    {
        Square,
        Triangle,
        Gaff,
        Jib,
    }

    // What a cut can do with its own area at each bearing off the wind: the share that acts
    // along the hull and the share that acts off it, as fractions of the cloth's own best.
    public static class KwSailPolar
    {
        public const int Kinds = 4;
        /// <summary>
        /// Any shape other than 0 or 1 reads as gaff, so Jib is never returned here.
        /// </summary>
        public static KwSailKind Of(KwSailSpec sail) => sail.Shape switch
        {
            0 => KwSailKind.Square,
            1 => KwSailKind.Triangle,
            _ => KwSailKind.Gaff,
        };

        // how a cut's own area resolves along the hull and off it, at this angle off the bow
        public static float Drive(KwSailKind kind, float angle) => At(Ahead[(int)kind], angle);
        public static float Side(KwSailKind kind, float angle) => At(Aside[(int)kind], angle);

        // the closest bearing at which the cut draws at all
        public static float Closest(KwSailKind kind)
        {
            var row = Ahead[(int)kind];
            for (var i = 0; i < Angles.Length; i++)
            {
                // This is the first listed angle with any drive, not an interpolated one: for a
                // square sail it gives 80.
                if (row[i] > 0f) return Angles[i];
            }
            return 180f;
        }

        /// <summary>
        /// Angles must rise strictly: each row is read in this order, and a repeat would divide by
        /// zero.
        /// </summary>
        static readonly float[] Angles = { 0, 25, 30, 35, 40, 45, 60, 70, 80, 90, 110, 135, 160, 180 };

        static readonly float[][] Ahead =
        {
            new float[] { 0, 0, 0, 0, 0, 0, 0,  0,  0.06f, 0.18f, 0.40f, 0.58f, 0.68f, 0.70f }, // square
            new float[] { 0, 0, 0, 0.10f, 0.30f, 0.45f, 0.62f, 0.67f, 0.70f, 0.72f, 0.70f, 0.60f, 0.48f, 0.42f }, // triangle
            new float[] { 0, 0, 0.04f, 0.18f, 0.36f, 0.48f, 0.63f, 0.67f, 0.69f, 0.70f, 0.66f, 0.55f, 0.42f, 0.35f }, // gaff
            new float[] { 0, 0, 0.12f, 0.30f, 0.42f, 0.50f, 0.62f, 0.64f, 0.66f, 0.66f, 0.60f, 0.48f, 0.36f, 0.30f },
        };

        static readonly float[][] Aside =
        {
            new float[] { 0, 0, 0, 0, 0, 0, 0, 0.10f, 0.30f, 0.45f, 0.45f, 0.35f, 0.15f, 0f }, // square
            new float[] { 0, 0, 0, 0.30f, 0.75f, 0.95f, 0.85f, 0.70f, 0.55f, 0.45f, 0.30f, 0.20f, 0.08f, 0f }, // triangle
            new float[] { 0, 0, 0.10f, 0.45f, 0.80f, 0.95f, 0.85f, 0.70f, 0.55f, 0.45f, 0.30f, 0.20f, 0.08f, 0f }, // gaff
            new float[] { 0, 0, 0.30f, 0.65f, 0.85f, 0.95f, 0.85f, 0.70f, 0.55f, 0.45f, 0.30f, 0.20f, 0.08f, 0f },
        };

        static float At(float[] row, float angle)
        {
            var a = Mathf.Clamp(Mathf.Abs(angle), 0f, 180f);
            for (var i = 1; i < Angles.Length; i++)
            {
                if (a <= Angles[i])
                {
                    // Example: a triangle at 50° lies a third of the way from 45 to 60, so its
                    // drive is 0.45 + (0.62 − 0.45)/3, about 0.507.
                    return Mathf.Lerp(row[i - 1], row[i], (a - Angles[i - 1]) / (Angles[i] - Angles[i - 1]));
                }
            }
            // This is reached only if the last angle is below 180; the clamp means 180 itself is
            // already covered by the loop.
            return row[row.Length - 1];
        }
    }
}
