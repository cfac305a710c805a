using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The wind as a moving hull feels it: the day's wind less the hull's own motion,
    /// measured against the bow on the level.
    /// </summary>
    public readonly struct KwApparentWind
    {
        /// <summary>The strongest a day's wind runs, in m/s.</summary>
        public const float Strongest = 22f;

        /// <summary>The most the apparent wind counts for over the day's wind.</summary>
        public const float MostGain = 1.25f;

        public KwApparentWind(Vector3 windTo, float intensity, Vector3 velocity, Vector3 forward)
        {
            // Weather thins the wind, but only to a quarter.
            float weather = Mathf.Lerp(0.25f, 1f, Mathf.Clamp01(intensity));

            // The speed of the day's blow follows its strength.
            float strength = Strongest * Mathf.Sqrt(weather);
            Vector3 blowing = Level(windTo) * strength;

            // The apparent wind on the level: what blows, less the hull's own motion.
            Vector3 against = blowing - new Vector3(velocity.x, 0f, velocity.z);

            // Measured against the bow and the starboard beam.
            Vector3 ahead = Level(forward);
            // The level forward turned a quarter to starboard: forward (0, 0, 1) gives beam (1, 0,
            // 0).
            Vector3 beam = new Vector3(ahead.z, 0f, -ahead.x);
            // The sign is flipped so that a positive value means the wind comes from ahead, not
            // blows toward it.
            float onBow = -Vector3.Dot(against, ahead);
            float onBeam = -Vector3.Dot(against, beam);

            // With no blow the angle is 0, whatever the hull's own motion.
            Angle = blowing.sqrMagnitude < 1e-6f
                ? 0f
                : Mathf.Atan2(Mathf.Abs(onBeam), onBow) * Mathf.Rad2Deg;

            FromStarboard = onBeam > 0f;

            // The 0.001 floor keeps a hull moving with the wind from dividing by zero.
            Across = strength > 0f ? onBeam / Mathf.Max(against.magnitude, 0.001f) : 0f;
            // The gain never drops below 1, so a running hull keeps the weather's share: 11 m/s
            // apparent against 22 gives ×1.
            Strength = weather * (strength > 0f ? Mathf.Clamp(against.magnitude / strength, 1f, MostGain) : 1f);

            Leeward = FromStarboard ? -beam : beam;
            Ahead = ahead;
        }

        /// <summary>Off the bow, in [0, 180].</summary>
        public float Angle { get; }

        /// <summary>Whether the apparent wind comes from the starboard side.</summary>
        public bool FromStarboard { get; }

        /// <summary>The share of the apparent wind that runs across the beam, signed by
        /// its side.</summary>
        public float Across { get; }

        /// <summary>The wind's strength for the sail: the weather's share, raised by how
        /// much stronger the apparent wind is than the day's, up to <see cref="MostGain"/>.</summary>
        public float Strength { get; }

        /// <summary>The level beam direction on the side away from the wind.</summary>
        public Vector3 Leeward { get; }

        /// <summary>The hull's forward on the level.</summary>
        public Vector3 Ahead { get; }

        private static Vector3 Level(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z).normalized;
        }
    }
}
