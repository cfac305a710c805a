using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Where a piece's feet can be: its box and the spots sampled under it.</summary>
    public static class KwDecorFoot
    {
        /// <summary>Sampling spacing.</summary>
        private const float Every = 0.25f;

        /// <summary>How far in from the piece's own edge the samples reach.</summary>
        private const float Inset = 0.05f;

        /// <summary>How far off the back a hanging piece's samples begin.</summary>
        private const float OffBack = 0.1f;

        /// <summary>
        /// This is where samples start off the back of a backed piece.
        /// </summary>
        private const float Trusted = 0.2f;

        /// <summary>
        /// A standing box is centred on the origin, and a hung box runs from the origin forward.
        /// For example, depth 2 gives −1..1 or 0..2.
        /// </summary>
        public static KwDecorBox Box(KwDecorFit fit, Vector3 origin, Quaternion turn)
        {
            float near;
            float far;
            if (fit.Hangs)
            {
                // hung: the box runs forward from the back
                far = fit.Depth;
                near = 0f;
            }
            else
            {
                near = -fit.Depth / 2f;
                far = fit.Depth / 2f;
            }

            return KwDecorBox.Of(origin, turn, -fit.Width / 2f, fit.Width / 2f, near, far);
        }

        /// <summary>World spots under a piece, starting further from its back when it is <paramref name="backed"/>.</summary>
        public static void Samples(KwDecorFit fit, Vector3 origin, Quaternion turn, bool backed, List<Vector3> points)
        {
            points.Clear();
            float near = fit.Hangs ? 0f : -fit.Depth / 2f;
            float far = (fit.Hangs ? fit.Depth : fit.Depth / 2f) - KwDecorFoot.Inset;
            // The start is capped at far, so a row never runs backward. For example, a standing
            // backed piece of depth 1 samples from −0.3 to 0.45.
            float a = Mathf.Min(far, near + (backed ? KwDecorFoot.Trusted : fit.Hangs ? KwDecorFoot.OffBack : KwDecorFoot.Inset));
            // Clamping at 0 leaves a piece narrower than 0.1 sampled along its centre line only.
            float c = Mathf.Min(0f, (-fit.Width / 2f) + KwDecorFoot.Inset);
            float d = Mathf.Max(0f, (fit.Width / 2f) - KwDecorFoot.Inset);

            Vector3 right = turn * Vector3.right;
            Vector3 fore = turn * Vector3.forward;
            // Steps is at least 1, so each direction has at least two rows even at zero length.
            // For example, 0.9 gives 4 steps and 5 points.
            int across = KwDecorFoot.Steps(d - c);
            int forward = KwDecorFoot.Steps(far - a);

            for (int i = 0; i <= across; i++)
            {
                for (int j = 0; j <= forward; j++)
                {
                    points.Add(origin + (right * Mathf.Lerp(c, d, KwDecorFoot.Share(i, across))) + (fore * Mathf.Lerp(a, far, KwDecorFoot.Share(j, forward))));
                }
            }
        }

        private static int Steps(float length)
        {
            return Mathf.Max(1, Mathf.CeilToInt(length / KwDecorFoot.Every));
        }

        private static float Share(int i, int steps)
        {
            return i / (float)steps;
        }
    }
}
