using UnityEngine;

namespace Broadside
{
    // KwGearLine tests where a gear line may run over the ship around the bar,
    // and whether the run between two points is clear.
    public sealed class KwGearLine : IKwGearWay
    {
        private const float Step = 0.2f;

        private const float Margin = 0.12f;

        private const float Hole = 0.15f;

        private const float Level = 0.35f;

        private const float Gap = 0.3f;

        private const float Box = 0.2f;

        private const float Narrow = 0.5f;

        private readonly KwGearShip ship;
        private readonly float post;
        private readonly float level;

        /// post is the x the bar's back stands at, level the deck it
        /// stands on, as KwGearFrame holds them.
        public KwGearLine(KwGearShip ship, float post, float level)
        {
            this.ship = ship;
            this.post = post;
            this.level = level;
        }

        /// The ship's top over p, measured above the strand.
        public float? Over(Vector3 p)
        {
            // The strand sits 0.24 above p; the ship's top is sought from just under it to a Gap
            // above it.
            return ship.Top(p.x, p.y, p.z + 0.24f, p.z + 0.24f - 0.04f, p.z + 0.24f + Gap, Hole);
        }

        public float? At(float x, float y)
        {
            float? top = ship.Top(x, y, level, level - Level, level + Level, Hole);
            return top.HasValue ? top.Value - 0.24f : (float?)null;
        }

        public bool Run(Vector3 a, Vector3 b)
        {
            // At least one step, so a zero-length run still tests both ends; a 1 m run takes 5
            // steps of 0.2.
            int n = Mathf.Max(1, Mathf.CeilToInt((b - a).magnitude / Step));
            for (int i = 0; i <= n; i++)
                if (!Clear(Vector3.Lerp(a, b, i / (float)n)))
                    return false;
            // Sampled points can pass while the segment between them still crosses geometry, so
            // the whole run is tested last.
            return !ship.Blocked(a, b);
        }

        public bool Corner(Vector3 p)
        {
            // A corner needs cover over it and clearance one Step each way along x and y.
            return Over(p) != null
                && Clear(p + new Vector3(Step, 0f, 0f)) && Clear(p - new Vector3(Step, 0f, 0f))
                && Clear(p + new Vector3(0f, Step, 0f)) && Clear(p - new Vector3(0f, Step, 0f));
        }

        private bool Clear(Vector3 p)
        {
            // Points forward of the bar's back are never tested.
            if (p.x < post + 0.05f) return true;
            // Close behind the post the margin turns negative, so the line may graze the hull's
            // inside there.
            float margin = p.x < post + 0.5f ? -0.048f : Margin;
            if (Mathf.Abs(p.y) > ship.Inside(p) - margin) return false;
            // Beyond 0.6 aft of the post a point also needs the ship's top over it.
            return !ship.Solid(p, 0.052f)
                && (p.x < post + 0.6f || Over(p) != null);
        }
    }
}
