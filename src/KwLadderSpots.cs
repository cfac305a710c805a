using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// A place for a ladder around a hatch, and the way it faces.
    public readonly struct KwLadderSpot
    {
        public KwLadderSpot(Vector2 at, Vector2 facing)
        {
            At = at;
            Facing = facing;
        }

        public Vector2 At { get; }
        public Vector2 Facing { get; }
    }

    /// Where along an edge or around a hatch a ladder can go.
    public static class KwLadderSpots
    {
        public const float Half = 0.25f;
        public const float Room = 0.02f;
        public const float Step = 0.25f;

        /// The positions along an edge, from the middle, by quarters of its length; an edge too short for more is one position, its middle.
        public static float[] Along(float length)
        {
            // The outermost spot keeps the ladder's half width plus 0.02 m from a corner; an
            // opening under 0.54 m gives 0, so all five positions are its middle.
            float edge = Mathf.Max(0f, length / 2f - Half - Room);
            // Quarter points are clamped inside the outer ones; for a 2 m side they are ±0.5 and
            // the ends ±0.73.
            return new[] { -edge, Mathf.Clamp(-length / 4f, -edge, edge), 0f, Mathf.Clamp(length / 4f, -edge, edge), edge };
        }

        /// Each side of a hatch's opening: west and east over its height, north and south over its width, each facing inward.
        public static List<KwLadderSpot> Hatch(Vector2 opening)
        {
            List<KwLadderSpot> spots = new List<KwLadderSpot>();
            float x = opening.x / 2f;
            float y = opening.y / 2f;
            foreach (float side in new[] { 1f, -1f })
            {
                foreach (float at in Along(opening.y))
                {
                    // West and east spots lie along the y side and face back across it, towards −x
                    // on the +x side.
                    spots.Add(new KwLadderSpot(new Vector2(side * x, at), new Vector2(-side, 0f)));
                }
                foreach (float at in Along(opening.x))
                {
                    spots.Add(new KwLadderSpot(new Vector2(at, side * y), new Vector2(0f, -side)));
                }
            }
            return spots;
        }

        public static KwLadderSpot Nearest(List<KwLadderSpot> spots, Vector2 aim)
        {
            // Expects at least one spot; an empty list throws.
            KwLadderSpot best = spots[0];
            foreach (KwLadderSpot spot in spots)
            {
                if ((spot.At - aim).sqrMagnitude < (best.At - aim).sqrMagnitude)
                {
                    best = spot;
                }
            }
            return best;
        }

        /// A grid of steps fixed from the middle of the edge, kept within the stretch.
        /// The nearest to the aim, or nothing when the stretch is too short.
        public static float? Grid(float length, float lo, float hi, float aim)
        {
            float mid = length / 2f;
            // The 0.001 tolerance stops float error from dropping a step that lands exactly on the
            // stretch's limit.
            int first = Mathf.CeilToInt((lo + Half + Room - mid) / Step - 0.001f);
            int last = Mathf.FloorToInt((hi - Half - Room - mid) / Step + 0.001f);
            // Steps count from the edge's middle, so spots line up from one pick to the next; e.g.
            // length 4, aim 2.6 gives 2 + round(2.4) × 0.25 = 2.5.
            return last < first ? (float?)null : mid + Mathf.Clamp(Mathf.Round((aim - mid) / Step), first, last) * Step;
        }
    }
}
