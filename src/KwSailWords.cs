using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Broadside
{
    // What a rig's sails amount to in words: the square and fore-and-aft
    // areas, the winds they draw on, and what they draw right now. Reported
    // only.
    public static class KwSailWords
    {
        private static readonly KwSailKind[] Along = { KwSailKind.Gaff, KwSailKind.Triangle, KwSailKind.Jib };

        public static string Areas(KwSailMix mix)
        {
            var parts = new List<string>();
            // An area of 0.05 m² or less is left unmentioned.
            if (mix.SquareArea > 0.05f) { parts.Add($"square {N(mix.SquareArea)} m²"); }
            if (mix.AlongArea > 0.05f) { parts.Add($"fore and aft {N(mix.AlongArea)} m²"); }

            return parts.Count > 0 ? string.Join(", ", parts) : "none";
        }

        // Where the drive carries the ship — abeam to astern for a square,
        // from the sharpest fore and aft sail's closest angle to astern for
        // the others — and how close to the wind the ship sails.
        public static string Winds(KwSailMix mix, float closest)
        {
            var parts = new List<string>();
            if (mix.Has(KwSailKind.Square)) { parts.Add("square abeam to astern"); }

            // 180 means no fore-and-aft sail was found.
            var sharpest = 180f;
            foreach (var kind in Along)
            {
                if (mix.Has(kind)) { sharpest = Mathf.Min(sharpest, KwSailPolar.Closest(kind)); }
            }

            if (sharpest < 180f) { parts.Add($"fore and aft {N(sharpest)}° to astern"); }
            if (parts.Count == 0) { return "no sail pulls it"; }

            return string.Join(", ", parts)
                + (closest < 180f ? $"; sails to {N(closest)}° off the wind" : "");
        }

        // The wind on the bow as it stands: where from, and how much of its
        // best the rigging draws on it.
        public static string Now(KwShipWind wind, Vector3 forward)
        {
            var apparent = wind.Now(forward);
            var mix = wind.Mix;
            var direction = apparent.Angle < 10f ? "right ahead"
                : apparent.Angle > 170f ? "dead astern"
                : $"from {(apparent.FromStarboard ? "starboard" : "port")}, {N(apparent.Angle)}° off the bow";
            var text = $"Wind {direction}: sails drawing {Share(mix.Drive(apparent.Angle, false), mix.Best)}";
            if (!mix.Has(KwSailKind.Square) || mix.AlongArea <= 0.05f) { return text; }

            // A rig with both gives the square and the fore-and-aft shares too.
            return text + $" (square {Share(KwSailPolar.Drive(KwSailKind.Square, apparent.Angle), 0.7f)}, "
                + $"fore and aft {Share(AlongNow(mix, apparent.Angle), AlongBest(mix))})";
        }

        // The fore-and-aft sails' best drive on a wind at this angle, and
        // their best at any.
        private static float AlongNow(KwSailMix mix, float angle)
        {
            var share = 0f;
            foreach (var kind in Along)
            {
                share = mix.Has(kind) ? Mathf.Max(share, KwSailPolar.Drive(kind, angle)) : share;
            }

            return share;
        }

        private static float AlongBest(KwSailMix mix)
        {
            var best = 0f;
            // The best is sampled at every whole degree from 0 to 180.
            for (var degrees = 0; degrees <= 180; degrees++) { best = Mathf.Max(best, AlongNow(mix, degrees)); }

            return best;
        }

        private static string Share(float now, float best)
        {
            // With no best drive the share is given as 0%.
            return best > 0f ? $"{N(100f * now / best)}%" : "0%";
        }

        private static string N(float value)
        {
            // The invariant culture keeps the figures the same whatever the player's locale.
            return value.ToString("F0", CultureInfo.InvariantCulture);
        }
    }
}
