/*
 * Presents a flat cabin wall as an opening surface, 0.06 thick with nothing proud, reaching from 0
 * to the wall's length, with depth negated for wall.At.
 */
using UnityEngine;

namespace Broadside
{
    public sealed class KwWallSurface : KwOpeningSurface
    {
        private readonly KwCabinWall wall;
        public KwWallSurface(KwCabinWall wall) : base(wall.Name) => this.wall = wall;
        public override float Thick => 0.06f;
        public override float Proud => 0f;
        public override (float, float) Reach => (0f, wall.Length);
        public override Vector3 Point(float u, float z, float depth) => wall.At(u, z, -depth);

        public override (float, float) Range(float u)
        {
            float lo = float.MaxValue;
            float hi = float.MinValue;
            var o = wall.Outline;
            for (int i = 0; i < o.Count; i++)
            {
                var a = o[i];
                var b = o[(i + 1) % o.Count];
                // The lowest and highest outline crossings at u are taken. An upright edge counts
                // only when it stands at u, and then it gives both its ends. For a 4 by 2
                // rectangle, u = 1 gives (0, 2); a u that no edge reaches returns (0, 0).
                bool straddles = (a.x - u) * (b.x - u) <= 0f;
                bool upright = Mathf.Abs(b.x - a.x) < 1e-6f && Mathf.Abs(a.x - u) > 1e-4f;
                if (straddles == false || upright) continue;
                float y = Mathf.Abs(b.x - a.x) < 1e-6f
                    ? Mathf.Max(a.y, b.y)
                    : Mathf.Lerp(a.y, b.y, (u - a.x) / (b.x - a.x));
                float low = Mathf.Abs(b.x - a.x) < 1e-6f ? Mathf.Min(a.y, b.y) : y;
                lo = Mathf.Min(lo, low);
                hi = Mathf.Max(hi, y);
            }
            if (lo > hi) return (0f, 0f);
            return (lo, hi);
        }
    }
}
