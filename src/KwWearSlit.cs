using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A stitched-up slit: a polyline wandering slightly from side to side, drawn as a dark line
    /// with cross stitches at fixed intervals either side of it.
    /// </summary>
    internal sealed class KwWearSlit
    {
        private const float Line = 0.0035f;
        private const float Cross = 0.011f;
        private const float Gap = 0.022f;

        private readonly Vector2[] points;
        private readonly Vector2 middle;
        private readonly float reach;

        private KwWearSlit(Vector2[] points)
        {
            this.points = points;
            middle = (points[0] + points[points.Length - 1]) / 2f;
            // Half the end-to-end span plus 30 mm, enough for the sway and the 11 mm stitches.
            reach = (points[points.Length - 1] - points[0]).magnitude / 2f + 0.03f;
        }

        /// <summary>A slit running along <paramref name="way"/> (unit) from
        /// <paramref name="from"/>, wandering over four stretches of its length;
        /// <paramref name="length"/> is shortened wherever its end would come too close to the
        /// outline's edge, and no slit is made when too little is left.</summary>
        public static KwWearSlit Of(Vector2 from, Vector2 way, float length, Vector2[] outline, int salt)
        {
            // Each pass trims 15%, keeping the slit's end at least 30 mm inside the outline until
            // it falls to 50 mm or less.
            while (length > 0.05f && KwSailFrame.Inside(outline, from + way * length) < 0.03f)
                length *= 0.85f;
            if (length <= 0.05f)
                return null;
            var across = new Vector2(-way.y, way.x);
            var points = new Vector2[5];
            for (int i = 0; i < points.Length; i++)
            {
                // The first point never sways, so the slit starts exactly at from; the others
                // wander up to 6% of the length either side.
                float sway = i == 0 ? 0f : (KwWearNoise.Hash(i, salt) - 0.5f) * 0.12f * length;
                points[i] = from + way * (length * i / (points.Length - 1)) + across * sway;
            }
            return new KwWearSlit(points);
        }

        public Color32 Over(Color32 c, Vector2 p)
        {
            if ((p - middle).sqrMagnitude > reach * reach)
                return c;
            float d = Distance(p, out float along);
            if (d > Cross)
                return c;
            // The line is 3.5 mm either side, darkest; stitches take 30% of each 22 mm interval
            // out to 11 mm.
            float shade = d < Line ? 0.28f
                : Mathf.Repeat(along / Gap, 1f) < 0.3f ? 0.36f : 1f;
            return KwWearNoise.Shade(c, shade);
        }

        /// <summary>How far a point is from the slit, and how far along it the nearest stretch
        /// runs, so the stitching falls on fixed intervals.</summary>
        private float Distance(Vector2 p, out float along)
        {
            float depth = float.MaxValue;
            float run = 0f;
            along = 0f;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Vector2 a = points[i];
                Vector2 b = points[i + 1];
                Vector2 towards = b - a;
                float length = towards.magnitude;
                // The floor on the squared length keeps a zero-length stretch from dividing by
                // zero.
                float stands = Mathf.Clamp01(Vector2.Dot(p - a, towards) / Mathf.Max(length * length, 1e-8f));
                float d = (p - (a + towards * stands)).magnitude;
                if (d < depth)
                {
                    depth = d;
                    along = run + stands * length;
                }
                run += length;
            }
            return depth;
        }
    }
}
