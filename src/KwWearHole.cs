using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A torn hole: stretched along one way more than the other, its outline rippled by a few
    /// slow waves and jagged by finer noise, with a frayed, darkened rim round it.
    /// </summary>
    internal sealed class KwWearHole
    {
        private const int Jags = 36;

        private readonly Vector2 centre;
        private readonly Vector2 way;
        private readonly float radius;
        private readonly float stretch;
        private readonly float rim;
        private readonly float reach;
        private readonly Vector3 phase;
        private readonly int salt;

        public KwWearHole(Vector2 centre, float radius, float stretch, float turn, int salt)
        {
            this.centre = centre;
            this.radius = radius;
            this.stretch = stretch;
            this.salt = salt;
            way = new Vector2(Mathf.Cos(turn * Mathf.Deg2Rad), Mathf.Sin(turn * Mathf.Deg2Rad));
            // The rim is 30% of the radius but never under 6 mm, so small holes still fray.
            rim = Mathf.Max(0.006f, 0.3f * radius);
            // The waves and jags can push the edge to 1.37 radii; 1.4 plus the rim, times the
            // stretch, bounds the scan.
            reach = stretch * (1.4f * radius + rim);
            phase = new Vector3(KwWearNoise.Hash(salt, 1), KwWearNoise.Hash(salt, 2),
                KwWearNoise.Hash(salt, 3)) * Mathf.PI * 2f;
        }

        /// <summary>Whether the texel is opened through; <paramref name="shade"/> is what it is left
        /// with when it is not, from <see cref="KwWearNoise.Rim"/>.</summary>
        public bool Cut(KwWearTexel t, ref float shade)
        {
            Vector2 d = t.On - centre;
            if (d.sqrMagnitude > reach * reach)
                return false;
            // Dividing by the stretch squeezes the long way, so the hole comes out that many times
            // longer along way.
            float along = Vector2.Dot(d, way) / stretch;
            float across = Vector2.Dot(d, new Vector2(-way.y, way.x));
            float r = Mathf.Sqrt(along * along + across * across);
            return KwWearNoise.Rim((r - Edge(Mathf.Atan2(across, along))) / rim, t, salt, 1f, ref shade);
        }

        /// <summary>The hole's radius at an angle round it — three waves of their own phase plus
        /// jags interpolated between <see cref="Jags"/> points round the outline.</summary>
        private float Edge(float angle)
        {
            float wave = 0.14f * Mathf.Sin(2f * angle + phase.x) + 0.09f * Mathf.Sin(3f * angle + phase.y)
                          + 0.05f * Mathf.Sin(5f * angle + phase.z);
            // Maps the angle from minus pi to pi onto 0 to 36; the modulo wraps the last point
            // back onto the first so the outline closes.
            float at = (angle / (2f * Mathf.PI) + 0.5f) * Jags;
            int at1 = Mathf.Clamp((int)at, 0, Jags);
            float jag = Mathf.Lerp(KwWearNoise.Hash(at1 % Jags, salt), KwWearNoise.Hash((at1 + 1) % Jags, salt),
                at - at1) - 0.5f;
            return radius * (1f + wave + 0.18f * jag);
        }
    }
}
