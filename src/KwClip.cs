using System;
using System.Collections.Generic;

namespace Broadside
{
    // Half-plane clipping of an outline by a caller-supplied measure. Corners the measure keeps are copied. Each edge that crosses
    // the line adds the point where it does, blended by the caller, because a corner may carry a position, a bearing or both.
    public static class KwClip
    {
        /// <summary>
        /// Clips below lo first, then above hi, so a ring wholly outside either bound comes back
        /// empty.
        /// </summary>
        public static List<T> Between<T>(List<T> ring, Func<T, float> measure, Func<T, T, float, T> blend, float lo, float hi)
            => Keep(Keep(ring, p => measure(p) - lo, blend), p => hi - measure(p), blend);

        private static List<T> Keep<T>(List<T> ring, Func<T, float> over, Func<T, T, float, T> blend)
        {
            // The ring is treated as closed: the last corner pairs with the first.
            List<T> kept = new List<T>();
            for (int i = 0; i < ring.Count; i++)
            {
                T a = ring[i];
                T b = ring[(i + 1) % ring.Count];
                float keepA = over(a);
                float keepB = over(b);
                if (keepA >= 0f) kept.Add(a);
                // A corner exactly on the line is kept once and adds no crossing, so no duplicate
                // point is made there.
                if (keepA > 0f && keepB < 0f || keepA < 0f && keepB > 0f)
                    kept.Add(blend(a, b, keepA / (keepA - keepB)));
            }
            return kept;
        }
    }
}
