using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A ripped edge: everything beyond the line from one point to another is cut away, and a
    /// wandering depth eats into the cloth inside it, deeper where a few pointed rips run in. The
    /// cloth near the line is darkened a little, and the rip tapers off towards both ends of the
    /// line.
    /// </summary>
    internal sealed class KwWearEdge
    {
        private const float Grime = 0.06f;

        private readonly Vector2 from;
        private readonly Vector2 along;
        private readonly Vector2 inward;
        private readonly float length;
        private readonly float scale;
        private readonly float ends;
        private readonly Vector4[] rips;
        private readonly int salt;

        public KwWearEdge(Vector2 from, Vector2 to, float scale, int salt)
        {
            this.from = from;
            this.scale = scale;
            this.salt = salt;
            length = (to - from).magnitude;
            along = (to - from) / Mathf.Max(length, 1e-5f);
            inward = new Vector2(-along.y, along.x);
            // Ends taper over 7 cm, or a quarter of a short edge, never zero so Whole does not
            // divide by zero.
            ends = Mathf.Max(Mathf.Min(0.07f, 0.25f * length), 0.0001f);
            rips = Rips(length, scale, salt);
        }

        /// <summary>The pointed rips along the edge — 2.2 per metre, never fewer than one — each as
        /// its place along the edge, its depth, and how far it spreads before and after its
        /// place.</summary>
        private static Vector4[] Rips(float length, float scale, int salt)
        {
            int count = Mathf.Max(1, Mathf.RoundToInt(length * 2.2f));
            var rips = new Vector4[count];
            for (int i = 0; i < count; ++i)
            {
                // Each rip falls in its own equal share of the edge, between 20% and 80% of it, so
                // rips never bunch together.
                float a = (i + 0.2f + 0.6f * KwWearNoise.Hash(i, salt)) / count * length;
                float peak = 0.012f + 0.02f * KwWearNoise.Hash(i, salt + 2);
                // Skew from 0.5 to 1.5 makes a rip spread further on one side than the other.
                float skew = 0.5f + KwWearNoise.Hash(i, salt + 3);
                rips[i] = new Vector4(a, scale * (0.03f + 0.05f * KwWearNoise.Hash(i, salt + 1)),
                    scale * peak * skew, scale * peak / skew);
            }
            return rips;
        }

        public bool Cut(KwWearTexel t, ref float shade)
        {
            Vector2 d = t.On - from;
            float depth = Vector2.Dot(d, inward);
            // Everything on the far side of the line is cut away.
            if (depth < 0f)
                return true;
            // Nothing reaches past 15 cm in, so deeper texels skip the work.
            if (depth > 0.15f)
                return false;
            float s = Mathf.Clamp(Vector2.Dot(d, along), 0f, length);
            float whole = Whole(s);
            // The 6 cm grime band darkens to 86% at the line.
            shade *= Mathf.Lerp(0.86f, 1f, depth / Grime);
            return KwWearNoise.Rim((depth - Depth(s) * whole) / (0.004f + 0.008f * scale), t, salt, whole,
                ref shade);
        }

        /// <summary>How deep the rip eats in at a place along the edge — a noisy wander at two
        /// scales, or the deepest of the pointed rips there, whichever is more.</summary>
        private float Depth(float s)
        {
            // Two noise scales, about 3.6 cm and 1 cm long, give the slow wander and the fine
            // fray.
            float naked = 0.003f + 0.011f * KwWearNoise.Line(s * 28f, salt) + 0.006f * KwWearNoise.Line(s * 105f, salt + 7);
            float rip = 0f;
            foreach (Vector4 rp in rips)
                rip = Mathf.Max(rip, rp.y * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(s - rp.x) / (s < rp.x ? rp.z : rp.w)),
                    1.3f));
            return scale * naked + rip;
        }

        /// <summary>How much of the rip's depth and fray applies at a place along the edge: all of
        /// it away from the ends, easing to none at either end.</summary>
        private float Whole(float s)
        {
            return KwWearNoise.Ease(s / ends) * KwWearNoise.Ease((length - s) / ends);
        }
    }
}
