using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The snaps the player can feel: a sill that is level with another
    /// cut, or sits a set height above the deck; a centre slid onto the
    /// middle of a free stretch of wall, or onto an even grid beside the
    /// openings already there.
    public static class KwOpeningSnap
    {
        /// How far a sill may be pulled, how far a centre may be pulled,
        /// and the size of the clicks.
        public const float SillReach = 0.3f;
        public const float CentreReach = 0.4f;
        public const float Step = 0.05f;
        /// Two openings drawn on top of each other are worse than the
        /// centre being a few centimetres out.
        public const float Together = 0.15f;

        /// The sill the aimed-at height turns into, and what the caption
        /// says about it: level with another opening, or the set height
        /// above the deck when the aim is close to that, otherwise the
        /// usual 5 cm clicks.
        public static (float, string) Sill (float aimed, KwOpeningLine line,
                                            float? floor, float above)
        {
            // Starts just past the reach, so only sills strictly within 0.3 m can win.
            float best = SillReach + 0.001f;
            float value = Round (aimed, Step);
            string words = "";
            foreach (var o in line.Openings) {
                // Measured against the raw aim, not the rounded value; the closest existing sill
                // wins.
                if (Mathf.Abs (o.Sill - aimed) >= best) continue;
                best = Mathf.Abs (o.Sill - aimed); words = "level with the others";
                value = o.Sill;
            }
            // The floor plus the set height is the same mark on every
            // floor level.
            if (words.Length == 0 && floor != null &&
                Mathf.Abs (floor.Value + above - aimed) <= SillReach) {
                words = string.Format ("{0:0.0#} m over the deck", above);
                value = floor.Value + above;
            }
            return (value, words);
        }

        /// The centre the aimed-at position turns into, and what the
        /// caption says about it: the nearer of an even grid and the
        /// middle of a free stretch, then plain clicks.
        public static (float, string) Along (float aimed, KwOpeningLine line,
                                             float spacing,
                                             List<KwFreeSpan> spans, float wide)
        {
            float value = Round (aimed, Step);
            float gap = float.MaxValue;
            string words = "";
            var grid = Grid (aimed, line, spacing);
            // The grid is tried first; a span centre must beat it by more than a millimetre to
            // replace it.
            if (grid != null && Mathf.Abs (grid.Value - aimed) <= CentreReach) {
                gap = Mathf.Abs (grid.Value - aimed); words = string.Format (
                    "Equally spaced, {0:0.0#} m apart", spacing);
                value = grid.Value;
            }
            foreach (var span in spans) {
                float off = Mathf.Abs (span.Centre - aimed);
                // A span centre within 0.15 of the grid point would place an opening almost on top
                // of it, so it is dropped.
                bool apart = grid == null ||
                    Mathf.Abs (span.Centre - grid.Value) > Together;
                // The stretch must be wide enough for the opening.
                if (span.Length >= wide - 0.001f && off <= CentreReach &&
                    off < gap - 0.001f && apart) {
                    gap = off; words = KwOpeningSpans.Words (span);
                    value = span.Centre;
                }
            }
            return (value, words);
        }

        /// The even spacing from the nearest opening: the free grid
        /// position nearest the aimed position.
        public static float? Grid (float aimed, KwOpeningLine line,
                                   float spacing)
        {
            var near = line.Nearest (aimed);
            // Spacing under about half a metre turns the grid off.
            if (near == null || spacing < 0.499f) return null;
            // Looks at the nearest grid index and two on each side, so a taken slot can fall back
            // to a neighbour up to two steps away.
            int index = Mathf.RoundToInt ((aimed - near.U) / spacing);
            float? best = null;
            foreach (int step in new[] {index, index - 1, index + 1,
                                        index - 2, index + 2}) {
                float u = near.U + step * spacing;
                if (Taken (line, u)) continue;
                if (best == null ||
                    Mathf.Abs (u - aimed) < Mathf.Abs (best.Value - aimed))
                    best = u;
            }
            return best;
        }

        static bool Taken (KwOpeningLine line, float u)
        {
            // Any opening within one click of the slot counts as occupying it.
            return line.Openings.Exists (o => Mathf.Abs (o.U - u) < Step);
        }

        public static float Round (float value, float step)
        {
            return Mathf.Round (value / step) * step;
        }
    }
}
