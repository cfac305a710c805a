using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // The under-deck route: a shaft from the pinion at the rudder's stock to the point under the
    // wheel, straight where the deck allows it and otherwise found on <see cref="KwGearGrid"/>,
    // with hangers spaced along each run.
    public static class KwRudderGearRoute
    {
        /// <summary>
        /// A straight run may drift sideways at most 0.087 m per metre forward, about five degrees.
        /// </summary>
        public const float Skew = 0.087f;
        public const float Spacing = 1.6f;
        public const float Lead = 0.32f;

        public static KwRudderGear Find(KwGearShip ship, Vector3 pinion, float post,
            Vector3 wheel, float level)
        {
            var line = new KwGearLine(ship, post, level);
            var under = line.At(wheel.x, wheel.y);
            if (under == null)
            {
                return null;
            }
            var end = new Vector3(wheel.x, wheel.y, under.Value);
            // The end point under the wheel has to be usable as a corner, or no route is tried.
            if (!line.Corner(end))
            {
                return null;
            }
            var corners = Lay(line, pinion, end, post);
            return corners != null ? KwRudderGear.Shafted(wheel, corners.ToArray(),
                Hangers(line, corners, post)) : null;
        }

        // A straight run tried first, otherwise a search on the grid.
        public static List<Vector3> Lay(KwGearLine line, Vector3 pinion, Vector3 under, float post)
        {
            // The grid search keeps the stem gap aft of the post.
            return Direct(line, pinion, under) ?? KwGearGrid.Search(line, pinion, under, post + KwRudderGearFind.StemGap);
        }

        private static List<Vector3> Direct(KwGearLine line, Vector3 pinion, Vector3 under)
        {
            var run = under.x - pinion.x;
            // A straight run has to head forward (positive x) from the pinion.
            return run > 0f && Mathf.Abs(under.y - pinion.y) <= Skew * run && line.Run(pinion, under)
                ? new List<Vector3> {pinion, under}
                : null;
        }

        // The hangers along every run; those of the first run stay forward of the post.
        public static Vector4[] Hangers(KwGearLine line, List<Vector3> corners, float post)
        {
            var hangers = new List<Vector4>();
            for (var n = 0; n + 1 < corners.Count; n++)
            {
                // Only the first run, the one leaving the post, is held forward of it; later runs
                // have no aft limit.
                Along(line, corners[n], corners[n + 1], n == 0 ? post + KwRudderGearFind.StemGap : float.MinValue, hangers);
            }
            return hangers.ToArray();
        }

        // A run's hangers: evenly spaced at most Spacing apart, keeping Lead clear at both ends and
        // starting no further aft than <paramref name="aftmost"/>; a point with nothing over it
        // is left out.
        public static void Along(IKwGearWay line, Vector3 a, Vector3 b, float aftmost,
            List<Vector4> hangers)
        {
            var length = (b - a).magnitude;
            var step = (b - a) / Mathf.Max(length, 1e-4f);
            // Along a run heading forward, the start is pushed out until it passes aftmost; any
            // other run starts at Lead.
            var start = Mathf.Max(Lead, step.x > 0.01f ? (aftmost - a.x) / step.x : Lead);
            var end = length - Lead;
            if (end < start)
            {
                return;
            }
            // Example: 5 m between start and end makes ceil(3.125) = 4 gaps of 1.25 m and five
            // hangers, both ends included.
            var count = Mathf.Max(1, Mathf.CeilToInt((end - start) / Spacing));
            for (var n = 0; n <= count; n++)
            {
                var point = a + step * Mathf.Lerp(start, end, n / (float)count);
                var height = line.Over(point);
                if (height != null)
                {
                    hangers.Add(new Vector4(point.x, point.y, point.z, height.Value));
                }
            }
        }
    }
}
