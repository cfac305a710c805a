using UnityEngine;

namespace Broadside
{
    // What the sails give the hull: the speed at which their drive balances the hull's drag.
    public static class KwSailSpeeds
    {
        // The speed the rig makes the hull at this course, found by bisection between no speed
        // and one the drive can never reach.
        public static float At(KwSailMix mix, float sailFactor, float drag, float angle, float intensity = 1f)
        {
            var wind = WindTo(angle);
            float lo = 0f;
            // Drive never exceeds 1.25 times sailFactor, so past sqrt(that over drag) the drag
            // always wins; the extra 1 keeps hi above zero.
            float hi = Mathf.Sqrt(sailFactor * 1.25f / Mathf.Max(drag, 1e-9f)) + 1f;
            // Without any gain at a crawl the course makes no way at all.
            if (Excess(mix, sailFactor, drag, wind, intensity, 0.01f) <= 0f)
                return 0f;
            // Forty halvings narrow the bracket far below any speed that shows.
            for (int i = 0; i < 40; i++)
            {
                float mid = (lo + hi) / 2f;
                if (Excess(mix, sailFactor, drag, wind, intensity, mid) > 0f)
                    lo = mid;
                else
                    hi = mid;
            }
            // lo is the last speed still driven forward, so the answer never overstates it.
            return lo;
        }

        public static (float speed, float angle) Best(KwSailMix mix, float sailFactor, float drag)
        {
            var best = (0f, 180f);
            for (int angle = 0; angle <= 180; angle++)
            {
                float s = At(mix, sailFactor, drag, angle);
                // A new course must beat the best by more than 0.0001 so near-equal ties keep the
                // lowest angle.
                if (s > best.Item1 + 1e-4f)
                    best = (s, angle);
            }
            return best;
        }

        // The lowest angle whose speed reaches a third of the best course's.
        public static float Closest(KwSailMix mix, float sailFactor, float drag, float best)
        {
            for (int angle = 0; angle <= 180; angle++)
                if (best > 0f && At(mix, sailFactor, drag, angle) >= best / 3f)
                    return angle;
            return 180f;
        }

        // How far the drive at this course exceeds the resistance at this speed.
        public static float Excess(KwSailMix mix, float sailFactor, float drag, Vector3 windTo, float intensity, float speed)
        {
            var wind = new KwApparentWind(windTo, intensity, Vector3.forward * speed, Vector3.forward);
            return sailFactor * wind.Strength * mix.Drive(wind.Angle, false) - drag * speed * speed;
        }

        // Unit vector the wind is headed along, yawed from straight astern by the angle given.
        public static Vector3 WindTo(float angle)
        {
            float a = angle * Mathf.Deg2Rad;
            // Zero degrees gives a wind headed along minus z; ninety gives one headed along minus
            // x.
            return -new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
        }
    }
}
