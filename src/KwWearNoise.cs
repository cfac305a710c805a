using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The wear's randomness, kept out of UnityEngine.Random so the same worn surface comes out the
    /// same every time it is drawn. Every value here is a pure function of its arguments, and a salt
    /// names which draw is being made so no two draws agree.
    /// </summary>
    internal static class KwWearNoise
    {
        private const uint Seed = 19287u;

        /// <summary>A value from 0 to 1, 24 bits of it, so it is exact as a float.</summary>
        public static float Hash(int a, int b)
        {
            unchecked
            {
                // Unchecked so the multiplies wrap instead of throwing; the two inputs are mixed
                // by different odd constants so Hash(a, b) and Hash(b, a) differ.
                uint m = (uint)((a * 0x9E3779B1) ^ (b * unchecked((int)0x85EBCA77)) ^ (int)Seed);
                uint x = (m ^ (m >> 16)) * 0x7FEB352Du;
                x = (x ^ (x >> 15)) * 0x846CA68Bu;
                x = x ^ (x >> 16);
                // The top 24 bits over 2^24 give 0 up to but never reaching 1.
                return (x >> 8) / 16777216f;
            }
        }

        /// <summary>A value from 0 to 1 along a line, noisy, for where the grain wavers.</summary>
        public static float Line(float x, int salt)
        {
            int i = Mathf.FloorToInt(x);
            return Mathf.Lerp(Hash(i, salt), Hash(i + 1, salt), Ease(x - i));
        }

        /// <summary>A smooth value from 0 to 1 over a plane — for stains and their edges.</summary>
        public static float Field(Vector2 p, int salt)
        {
            int i = Mathf.FloorToInt(p.x);
            int j = Mathf.FloorToInt(p.y);
            // Rows are spread 7919 apart in the hash's first argument, so neighbouring rows and
            // salts draw different values.
            int row = j * 7919 + salt;
            int north = row + 7919;
            float sx = Ease(p.x - i);
            float sy = Ease(p.y - j);
            float below = Mathf.Lerp(Hash(i, row), Hash(i + 1, row), sx);
            float above = Mathf.Lerp(Hash(i, north), Hash(i + 1, north), sx);
            return Mathf.Lerp(below, above, sy);
        }

        /// <summary>A smooth 0..1 falloff — how fast a stain softens towards its edge.</summary>
        public static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>Whether a cut opens this texel, from <paramref name="u"/>, the texel's place
        /// across the cut's rim (below 0 open, 1 and above untouched). Within the rim a texel is
        /// opened now and then, more often towards the open side and by the <paramref name="fray"/>
        /// share; otherwise it is darkened towards the open side.</summary>
        public static bool Rim(float u, KwWearTexel t, int salt, float fray, ref float shade)
        {
            if (u < 0f)
                return true;
            if (u >= 1f)
                return false;
            float off = 1f - u;
            // Fray odds grow with the cube of nearness to the open side: at u = 0 and full fray,
            // 40% of texels open.
            if (Hash(t.I, t.J * 977 + salt) < 0.4f * fray * off * off * off)
                return true;
            // Texels left standing are darkened to 62% at the open side, easing to none at u = 1.
            shade *= Mathf.Lerp(0.62f, 1f, u * u);
            return false;
        }

        /// <summary>A texel's own pigment tinted by a colour and brought to an alpha, every channel
        /// by its own measure of the same tone.</summary>
        public static Color32 Shade(Color32 c, Vector3 tone, byte alpha)
        {
            return new Color32(
                Byte(c.r * tone.x), Byte(c.g * tone.y), Byte(c.b * tone.z), alpha);
        }

        /// <summary>A texel shaded a single amount over every channel, alpha kept.</summary>
        public static Color32 Shade(Color32 c, float shade)
        {
            return Shade(c, new Vector3(shade, shade, shade), c.a);
        }

        private static byte Byte(float v)
        {
            return (byte)Mathf.Clamp(Mathf.Round(v), 0f, 255f);
        }
    }
}
