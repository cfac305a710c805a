using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwCabinFit
    {
        private const float Step = 0.05f;
        private const int Halvings = 6;
        private const int Tries = 12;

        // Any spec in, a cabin out: what fits is built, and the notes say what was
        // changed, or why nothing fits.
        public static KwCabinSpec Of(KwCabinSpec asked)
        {
            List<string> notes = new List<string>();
            KwCabinSpec spec = Sane(asked, notes);
            // Ends are tried first with the insets as asked; only when they cannot fit are the
            // side insets capped.
            KwCabinSpec held = Ends(spec, notes) ?? Sides(spec, notes);
            // The failed spec is still returned, carrying the reason why nothing fits.
            return held != null ? held.Fit(asked, notes, null) : spec.Fit(asked, notes, Why(spec));
        }

        // Height within its range, no negative insets, and end insets that leave the
        // cabin its least length.
        private static KwCabinSpec Sane(KwCabinSpec a, List<string> notes)
        {
            float floor = a.Height;
            float height = Mathf.Clamp(floor, 1f, 3.5f);
            if (Mathf.Abs(height - floor) > 0.005f)
            {
                notes.Add($"Height {(height > floor ? "raised" : "limited")} to {height:0.##} m.");
            }
            float left = Zero(a.Left.Inset, "left", notes);
            float right = Zero(a.Right.Inset, "right", notes);
            (float back, float front) legs = Length(a, Zero(a.Back.Inset, "back", notes), Zero(a.Front.Inset, "front", notes), notes);
            return a.Made(a.Floor + height, new KwCabinEnd(a.Back.Hull, legs.back), new KwCabinEnd(a.Front.Hull, legs.front),
                new KwCabinSide(Mathf.Max(0f, a.Left.Base), left), new KwCabinSide(Mathf.Max(0f, a.Right.Base), right));
        }

        private static float Zero(float inset, string name, List<string> notes)
        {
            if (inset >= 0)
            {
                return inset;
            }
            notes.Add($"The {name} inset reads as 0: insets are 0 or more.");
            return 0f;
        }

        private static (float back, float front) Length(KwCabinSpec a, float back, float front, List<string> notes)
        {
            // The room the insets may take: a 2 m deck gives 1.5 m for both.
            float room = Mathf.Max(0f, a.Length - KwCabinOutline.MinLength);
            if (back + front <= room + 0.001f)
            {
                return (back, front);
            }
            // Both pulled in up to the midline: the larger leg is never pushed past it.
            float more = Mathf.Min(back, front);
            // Example: room 1, back 0.8, front 0.3: each = 0.7, so back becomes 0.7 and front
            // stays 0.3.
            float each = more * 2f > room ? room / 2f : room - more;
            // Rounding down keeps the sum within the room.
            float corner = Mathf.Floor(Mathf.Min(back, each) * 100f) / 100f;
            float bow = Mathf.Floor(Mathf.Min(front, each) * 100f) / 100f;
            if (corner < back)
            {
                notes.Add($"Back inset limited to {corner:0.##} m: the cabin keeps {KwCabinOutline.MinLength:0.#} m of deck.");
            }
            if (bow < front)
            {
                notes.Add($"Front inset limited to {bow:0.##} m: the cabin keeps {KwCabinOutline.MinLength:0.#} m of deck.");
            }
            return (corner, bow);
        }

        // Each end walks inward in steps until the hull is wide enough there, then the
        // edge is found by halving and rounded up to the centimetre.
        private static KwCabinSpec Ends(KwCabinSpec s, List<string> notes)
        {
            float back = End(s, false), front = End(s, true);
            // After the ends are pulled in, the cabin must still keep its least length.
            if (float.IsNaN(back) || float.IsNaN(front) || s.Length - back - front < KwCabinOutline.MinLength - 0.001f)
            {
                return null;
            }
            KwCabinSpec fit = s.Made(s.Top, new KwCabinEnd(s.Back.Hull, back), new KwCabinEnd(s.Front.Hull, front), s.Left, s.Right);
            // The end fit only checks its two edges; every cut between must also be wide enough.
            if (!Clear(fit))
            {
                return null;
            }
            Moved(notes, "back", s.Back.Inset, back);
            Moved(notes, "front", s.Front.Inset, front);
            return fit;
        }

        // A closed end or one already wide enough stays; otherwise the inset walks in
        // until the hull is wide enough, or NaN when it never is.
        private static float End(KwCabinSpec s, bool front)
        {
            KwCabinEnd end = front ? s.Front : s.Back;
            if (KwCabinOutline.Closed(s, end))
            {
                return end.Inset;
            }
            float away = front ? -1f : 1f;
            float start = front ? s.Length - end.Inset : end.Inset;
            float room = s.Length - s.Back.Inset - s.Front.Inset;
            float walked = start;
            // The walk goes no further than the length between the asked insets; the last step is
            // clamped to it.
            for (int step = 0; step * Step <= room + 0.0001f; step++)
            {
                float z = start + away * Mathf.Min(step * Step, room);
                if (Wide(s, z))
                {
                    if (step == 0)
                    {
                        return end.Inset;
                    }
                    // Round up: the rounding can only widen.
                    return Mathf.Ceil(Mathf.Abs(Edge(s, walked, z) - (front ? s.Length : 0f)) * 100f - 0.001f) / 100f;
                }
                walked = z;
            }
            return float.NaN;
        }

        // Halves the span between a narrow and a wide x; the wide side is kept.
        private static float Edge(KwCabinSpec s, float narrow, float wide)
        {
            // Six halvings narrow a 5 cm step to under a millimetre.
            for (int i = 0; i < Halvings; i++)
            {
                float mid = (narrow + wide) / 2f;
                if (Wide(s, mid))
                {
                    wide = mid;
                }
                else
                {
                    narrow = mid;
                }
            }
            return wide;
        }

        private static bool Wide(KwCabinSpec s, float x)
        {
            return KwCabinOutline.Across(s, x) >= KwCabinOutline.MinWide - 0.001f;
        }

        // Sides both at the hull always clear; otherwise every cut of the ring must be
        // wide enough.
        private static bool Clear(KwCabinSpec s)
        {
            if (s.Left.AtHull && s.Right.AtHull)
            {
                return true;
            }
            // The ring check allows 5 mm, looser than the 1 mm the end walk uses, so rounded edges
            // are not refused.
            return KwCabinOutline.Xs(s).TrueForAll(x => KwCabinOutline.Across(s, x) >= KwCabinOutline.MinWide - 0.005f);
        }

        private static void Moved(List<string> notes, string name, float asked, float now)
        {
            if (now > asked + 0.005f)
            {
                notes?.Add($"The hull is too narrow there: the {name} end is drawn in {now:0.##} m to fit.");
            }
        }

        // Side insets capped together: the largest cap that still lets the ends fit is
        // found by halving, rounded down to the centimetre.
        private static KwCabinSpec Sides(KwCabinSpec s, List<string> notes)
        {
            float asked = Mathf.Max(s.Left.Inset, s.Right.Inset);
            float most = 0f, up = asked;
            // If the ends do not fit even with no side insets, capping cannot help.
            if (asked <= 0f || Ends(Capped(s, 0f), null) == null)
            {
                return null;
            }
            // Twelve halvings reach a cap within about one four-thousandth of the largest asked
            // inset.
            for (int i = 0; i < Tries; i++)
            {
                float mid = (most + up) / 2f;
                if (Ends(Capped(s, mid), null) != null)
                {
                    most = mid;
                }
                else
                {
                    up = mid;
                }
            }
            KwCabinSpec capped = Capped(s, Mathf.Floor(most * 100f) / 100f);
            Limited(notes, "Left", s.Left.Inset, capped.Left.Inset);
            Limited(notes, "Right", s.Right.Inset, capped.Right.Inset);
            // Notes go only on this final pass; the searching passes give none.
            return Ends(capped, notes);
        }

        private static KwCabinSpec Capped(KwCabinSpec s, float most)
        {
            return s.Made(s.Top, s.Back, s.Front, new KwCabinSide(s.Left.Base, Mathf.Min(s.Left.Inset, most)),
                new KwCabinSide(s.Right.Base, Mathf.Min(s.Right.Inset, most)));
        }

        private static void Limited(List<string> notes, string name, float asked, float now)
        {
            if (now < asked - 0.005f)
            {
                notes.Add($"{name} inset limited to {now:0.##} m here: the hull narrows.");
            }
        }

        private static string Why(KwCabinSpec s)
        {
            return s.Length < KwCabinOutline.MinLength
                ? $"The deck here is under {KwCabinOutline.MinLength:0.#} m long: no cabin fits"
                : $"The hull is under {KwCabinOutline.MinWide:0.#} m wide inside here: no cabin fits";
        }
    }
}
