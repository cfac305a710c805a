using UnityEngine;

namespace Broadside
{
    /// Lines drawn between points: straight through a set of points, or sagging between two ends.
    public static class KwTrawlLines
    {
        /// How many points a sagging line is drawn with.
        public const int Points = 10;

        /// A line straight through the given points.
        public static void Through(LineRenderer line, Vector3[] points)
        {
            line.positionCount = points.Length;
            line.SetPositions(points);
        }

        /// A line between two ends with a parabolic sag at its middle, filled into the buffer passed.
        public static void Sagged(LineRenderer line, Vector3[] buffer, Vector3 from, Vector3 to, float sag)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                // Runs 0 to 1 over the buffer, so the buffer needs at least two points.
                float rise = (float)i / (buffer.Length - 1);
                // 4·rise·(1−rise) is 0 at both ends and 1 at rise 0.5, so sag is the drop at the
                // middle of the line.
                buffer[i] = Vector3.Lerp(from, to, rise) + Vector3.down * (sag * 4f * rise * (1f - rise));
            }
            Through(line, buffer);
        }
    }
}
