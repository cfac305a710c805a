using UnityEngine;

namespace Broadside
{
    // How far the blade reaches: from its foot by the keel to a tip set by
    // the water's depth over the outline's waterline, never shorter than a
    // least length and never above the fit's height less a margin or the
    // given ceiling. The chord and thickness follow from the length.
    public readonly struct KwRudderSpan
    {
        private const float Least = 0.3f;      // Shortest blade.
        private const float Guess = 0.5f;      // With no water reading, half way up from the foot.
        private const float Growth = 0.8f;     // The chord grows a little slower than the length.
        private const float UnderTop = 0.1f;   // Margin under the fit's height.
        public const float Dry = 0.04f;
        private const int Halvings = 24;

        private readonly Vector2[] edge;

        public KwRudderSpan(KwRudderTier tier, KwRudderFit fit, float ceiling = float.MaxValue)
        {
            edge = tier.Edge;
            float wetHigh = edge[0].x;
            float wetLow = edge[edge.Length - 1].x - wetHigh;
            // A set drop puts the foot that far below; otherwise the outline's lowest station sets
            // it, by the fit's scale.
            Foot = fit.Drop > 0f ? -fit.Drop : wetHigh * fit.Scale;
            // With no water reading, the water is taken as half way from the foot to the fit's
            // height.
            float depth = (float.IsNaN(fit.Water) ? Foot + Guess * (fit.Height - Foot) : fit.Water) - Foot;
            // The depth is stretched by outline length over the outline's wet part. For example
            // stations from 0 to 2 with a waterline at 1.6 make 1 of depth a 1.25 span.
            float span = depth * wetLow / Mathf.Max(tier.Waterline - wetHigh, 0.01f);
            // The ceiling and the height margin cap the tip, but Least wins over both, so the
            // blade can pass the ceiling.
            Tip = Mathf.Max(Foot + Least, Mathf.Min(Foot + span, Mathf.Min(fit.Height - UnderTop * fit.Scale, ceiling)));
            // A blade as long as the outline has a chord of 1; twice as long gives 2^0.8, about
            // 1.74.
            Chord = Mathf.Pow((Tip - Foot) / wetLow, Growth);
            Thick = Mathf.Clamp(Mathf.Sqrt(Chord), 0.35f, 1.5f);
        }

        public float Foot { get; }
        public float Tip { get; }
        public float Chord { get; }
        public float Thick { get; }
        public float Z(float outline) => Mathf.Lerp(Foot, Tip, Mathf.InverseLerp(edge[0].x, edge[edge.Length - 1].x, outline));

        // How far aft the outline reaches at a height, interpolated between stations and scaled by the chord.
        public float AftAt(float z)
        {
            // A height in the blade is mapped back to an outline height before its stations are
            // searched.
            float height = Mathf.Lerp(edge[0].x, edge[edge.Length - 1].x, Mathf.InverseLerp(Foot, Tip, z));
            for (int i = 0; i + 1 < edge.Length; i++)
            {
                if (height <= edge[i + 1].x)
                {
                    return Mathf.Lerp(edge[i].y, edge[i + 1].y, Mathf.InverseLerp(edge[i].x, edge[i + 1].x, height)) * Chord;
                }
            }
            // Heights past the last station keep the last station's reach.
            return edge[edge.Length - 1].y * Chord;
        }

        // The outline height below which the given share of its area lies,
        // found by repeated halving.
        public static float Wet(Vector2[] outline, float share)
        {
            float low = outline[0].x;
            float high = outline[outline.Length - 1].x;
            float want = share * Area(outline, high);
            for (int i = 0; i < Halvings; i++)
            {
                float mid = (low + high) / 2f;
                if (Area(outline, mid) < want)
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }
            return (low + high) / 2f;
        }

        private static float Area(Vector2[] outline, float height)
        {
            float sum = 0f;
            // Trapezoids between stations, the last one cut at the given height.
            for (int i = 0; i + 1 < outline.Length && outline[i].x < height; i++)
            {
                Vector2 a = outline[i];
                Vector2 b = outline[i + 1];
                float top = Mathf.Min(height, b.x);
                float y = Mathf.Lerp(a.y, b.y, Mathf.InverseLerp(a.x, b.x, top));
                sum += (a.y + y) / 2f * (top - a.x);
            }
            return sum;
        }
    }
}
