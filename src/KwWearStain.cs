using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A soiling laid over a stretch of the surface that fades away past a soft, noisy edge: a dark
    /// blotch, a ring darker along its line than across its middle, or a thin pale film of dust.
    /// The dark kinds only darken what the surface shows, a little more in blue than in red.
    /// </summary>
    internal sealed class KwWearStain
    {
        public const int Dark = 0;
        public const int Ring = 1;
        public const int Thin = 2;

        private readonly Vector2 centre;
        private readonly float radius;
        private readonly float strength;
        private readonly int kind;
        private readonly int salt;

        public KwWearStain(Vector2 centre, float radius, float strength, int kind, int salt)
        {
            this.centre = centre;
            this.radius = radius;
            this.strength = strength;
            this.kind = kind;
            this.salt = salt;
        }

        /// <summary>A dark blotch, a ring, or settled dust over the texel's colour.</summary>
        public Color32 Over(Color32 c, Vector2 p)
        {
            Vector2 d = (p - centre) / radius;
            // Anything past about 1.58 radii is untouched, leaving room for the noise to push the
            // edge outward.
            if (d.sqrMagnitude > 2.5f)
                return c;
            // Noise moves the apparent distance by up to 0.275 radii either way, so the rim is
            // ragged.
            float blur = d.magnitude + 0.55f * (KwWearNoise.Field(d * 2.5f, salt) - 0.5f);
            if (kind == Thin)
                return Paler(c, strength * KwWearNoise.Ease((1f - blur) / 0.7f));
            float share = kind == Ring
                ? Mathf.Exp(-Mathf.Pow((blur - 0.8f) / 0.16f, 2f))
                : KwWearNoise.Ease((1f - blur) / 0.6f);
            float lean = strength * share;
            // Blue is darkened 1.2 times and green 1.08 times as much as red, warming the stain.
            return KwWearNoise.Shade(c, new Vector3(1f - lean, 1f - 1.08f * lean, 1f - 1.2f * lean), c.a);
        }

        private static Color32 Paler(Color32 c, float share)
        {
            return new Color32(
                (byte)Mathf.Round(Mathf.Lerp(c.r, Pale.x, share)),
                (byte)Mathf.Round(Mathf.Lerp(c.g, Pale.y, share)),
                (byte)Mathf.Round(Mathf.Lerp(c.b, Pale.z, share)),
                c.a);
        }

        private static readonly Vector3 Pale = new Vector3(232, 214, 184);
    }
}
