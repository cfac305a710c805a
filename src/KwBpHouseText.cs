using UnityEngine;

namespace Broadside
{
    // A cabin's saved text, reshaped by the hammer's width and scale hooks. Height is
    // checked against its own limits, then the reshaped cabin must pass the outline check.

    internal static class KwBpHouseText
    {
        private const string Tall = "a cabin would be {0} m high; cabins are {1} to {2} m";

        public static bool Is(string tool) => KwHouses.Owns(tool);

        // The footprint comes from the tool that owns the data, never from the name alone.
        public static float CabinLength(string tool, string saved) =>
            KwHouses.Owns(tool) && KwCabinSpec.TryParse(saved, out KwCabinSpec spec) ? spec.Length : 0f;

        public static string Widened(string tool, string saved, float w, out string error)
        {
            return Reshaped(tool, saved, w, 1f, out error);
        }

        public static string Scaled(string tool, string saved, float s, out string error)
        {
            return Reshaped(tool, saved, 1f, s, out error);
        }

        // A NON-cabin model is passed through untouched.
        private static string Reshaped(string tool, string saved, float w, float s, out string error)
        {
            error = null;
            // Data that does not parse as a cabin is returned as is, with no error.
            if (!KwHouses.Owns(tool) || !KwCabinSpec.TryParse(saved, out KwCabinSpec spec))
            {
                return saved;
            }

            // The height after scaling must stay within 1 to 3.5 m. The width hook passes a scale
            // of 1, so only the current height is checked.
            if (!KwBpPartText.Within(spec.Height * s, 1f, 3.5f, Tall, out error))
            {
                return null;
            }

            KwCabinSpec next = spec.Reshaped(w, s);
            string refused = KwCabinOutline.Refused(next);
            if (refused != null)
            {
                // The first letter is lowercased so the refusal reads on after the colon.
                error = "a cabin would not build: " + char.ToLowerInvariant(refused[0]) + refused.Substring(1);
            }

            // Null means refused, and the error then says why.
            return refused == null ? next.ToString() : null;
        }
    }
}
