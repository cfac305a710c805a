using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// One repair laid over the weave: a roughly square piece of cloth with a seam line inside its
    /// edge, a shadow just outside it, and stitching across the edge. The cloth is the surface's own
    /// weave taken from elsewhere and tinted, so the patch's edge shows as a change in grain; the
    /// turn of the square and the offsets are this run's own.
    /// </summary>
    internal sealed class KwWearPatch
    {
        private const float Seam = 0.005f;
        private const float Shadow = 0.004f;
        private const float Stitch = 0.012f;
        private const float Gap = 0.036f;

        private static readonly Vector2[] Square =
        {
            new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f)
        };

        private readonly Vector2[] outline;
        private readonly Vector3 tone;
        private readonly int dx, dy;

        private KwWearPatch(Vector2 centre, Vector2[] outline, Vector3 tone, int dx, int dy, float reach)
        {
            Centre = centre;
            this.outline = outline;
            this.tone = tone;
            this.dx = dx;
            this.dy = dy;
            Reach = reach;
        }

        public Vector2 Centre { get; }

        /// <summary>How far from the centre the patch can reach — bounds the scan over it.</summary>
        public float Reach { get; }

        /// <summary>A patch standing on <paramref name="centre"/> with the square turned
        /// <paramref name="turn"/> degrees; the weave is taken from texels a salted offset away, so
        /// the cloth pasted in is a weave of its own kind and not a new colour.</summary>
        public static KwWearPatch Of(Vector2 centre, Vector2 half, float turn, Vector3 tone, int salt)
        {
            float radians = turn * Mathf.Deg2Rad;
            var along = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
            var across = new Vector2(-along.y, along.x);
            var outline = new Vector2[Square.Length];
            for (int i = 0; i < Square.Length; i++)
            {
                // Each corner is scaled between 0.85 and 1.15 by its own hash, so the square is
                // uneven but always stays round its centre.
                Vector2 p = Vector2.Scale(Square[i], half) * (0.85f + 0.3f * KwWearNoise.Hash(i, salt));
                outline[i] = centre + along * p.x + across * p.y;
            }
            // Weave offsets run 40 to 129 texels across and 30 to 119 down, so the patch cloth
            // never reads the texels it covers.
            int dx = 40 + (int)(90f * KwWearNoise.Hash(salt, 9));
            int dy = 30 + (int)(90f * KwWearNoise.Hash(salt, 10));
            // 1.2 times the half diagonal covers the corners' 1.15 maximum stretch, plus room for
            // stitches outside the edge.
            return new KwWearPatch(centre, outline, tone, dx, dy, 1.2f * half.magnitude + Stitch);
        }

        public Color32 Over(Color32 c, KwWearTexel t)
        {
            // Cheap radius test before the per-edge work.
            if ((t.On - Centre).sqrMagnitude > Reach * Reach)
                return c;
            float inside = Inside(t.On, out float along);
            if (inside < -Stitch)
                return c;
            // Outside the edge the shadow and stitches darken the surface's own colour, not the
            // patch cloth.
            Color32 cloth = inside >= 0f ? KwWearNoise.Shade(t.OwnAt(dx, dy), tone, 255) : c;
            float shade = inside >= 0f ? (inside < Seam ? 0.66f : 1f)
                : inside > -Shadow ? 0.75f : 1f;
            // Stitches cover 32% of each 36 mm interval, within 12 mm either side of the edge.
            if (Mathf.Abs(inside) < Stitch && Mathf.Repeat(along / Gap, 1f) < 0.32f)
                shade = 0.30f;
            return KwWearNoise.Shade(cloth, shade);
        }

        /// <summary>How deep a point sits inside the patch — negative outside; also how far along
        /// the nearest edge it stands, so the stitching falls on fixed intervals.</summary>
        private float Inside(Vector2 p, out float along)
        {
            float depth = float.MaxValue;
            along = 0f;
            for (int i = 0; i < outline.Length; i++)
            {
                Vector2 a = outline[i];
                var towards = (outline[(i + 1) % outline.Length] - a).normalized;
                var normal = new Vector2(-towards.y, towards.x);
                float d = Vector2.Dot(p - a, normal);
                // With a convex outline wound this way, the smallest signed distance to any edge
                // is the depth; a negative value means outside.
                if (d < depth)
                {
                    depth = d;
                    along = Vector2.Dot(p - a, towards);
                }
            }
            return depth;
        }
    }
}
