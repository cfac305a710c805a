using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>A cabin resting on the one below, re-seated when that one changes:
    /// its walls set off the new footprint and its openings kept in place.</summary>
    public static class KwCabinRebase
    {
        /// <summary>
        /// Wall edges within 0.01 count as flush and as not moved.
        /// </summary>
        private const float Flush = 0.01f;
        /// <summary>
        /// An asked inset below 0.005 counts as zero.
        /// </summary>
        private const float None = 0.005f;

        /// <summary>The upper cabin as it should now stand: a wall that was typed
        /// keeps its value, one flush with the old edge stays flush, the rest keep
        /// where they stood against the new edge.</summary>
        public static KwCabinAt On(KwCabinAt upper, KwCabinSizes asked, ICollection<string> typed, KwCabinAt was, KwCabinAt now, out bool moved)
        {
            KwCabinRange range = KwCabinHull.Over(now.Spec, now.Frame.Origin, now.Frame.Forward);
            KwStackFrame frame = new KwStackFrame(range.Position, now.Frame.Forward);
            KwCabinSizes sizes = Insets(upper, asked, typed, was, frame, range);
            int seed = upper.Spec.Seed;
            // Built first with the old openings only to get the new wall runs; the second spec
            // holds the moved openings.
            KwCabinAt placed = new KwCabinAt(KwCabinSpec.Over(range, sizes, seed, upper.Spec.Openings), frame);
            KwCabinAt seals = new KwCabinAt(KwCabinSpec.Over(range, sizes, seed, Openings(upper, placed)), frame);
            // True when any end or side edge shifted by more than Flush in world terms.
            moved = Walls(upper, seals);
            return seals;
        }

        private static KwCabinSizes Insets(KwCabinAt upper, KwCabinSizes asked, ICollection<string> typed, KwCabinAt was, KwStackFrame frame, KwCabinRange range)
        {
            float prior = upper.Start, priorWas = was.Start;
            // Along-axis position of the new base origin; front is measured from origin plus range
            // length and with way -1, so insets grow inwards from both ends.
            float defined = frame.Along(frame.Origin);
            float back = Wall(typed, "back", asked.Back, prior + asked.Back, priorWas + was.Spec.X0, defined, 1f);
            float front = Wall(typed, "front", asked.Front, prior + upper.Spec.Length - asked.Front, priorWas + was.Spec.X1, defined + range.Length, -1f);
            // Sides are compared as base plus inset against the lower cabin's old side total.
            float left = Wall(typed, "left", asked.Left, upper.Spec.Left.Base + asked.Left, was.Spec.Left.Total, range.LeftBase, 1f);
            float right = Wall(typed, "right", asked.Right, upper.Spec.Right.Base + asked.Right, was.Spec.Right.Total, range.RightBase, 1f);
            return new KwCabinSizes(asked.Height, back, front, left, right);
        }

        /// <summary>The wall as it should now stand: what was typed stays, one with
        /// no inset flush with the edge below keeps none, and any other keeps where it
        /// stood measured from the new edge.</summary>
        private static float Wall(ICollection<string> typed, string key, float asked, float stood, float under, float edge, float way)
        {
            if (typed.Contains(key))
                return asked;
            // A wall flush with the old edge below stays flush, wherever that edge moves.
            if (asked < None && Mathf.Abs(stood - under) < Flush)
                return 0f;
            // Otherwise the wall keeps its absolute spot; a wall past the new edge is clamped to
            // an inset of 0.
            return Mathf.Max(0f, (stood - edge) * way);
        }

        /// <summary>Whether an end or a side wall has moved.</summary>
        private static bool Walls(KwCabinAt a, KwCabinAt b)
        {
            return Mathf.Abs(a.Start + a.Spec.X0 - b.Start - b.Spec.X0) > Flush || Mathf.Abs(a.Start + a.Spec.X1 - b.Start - b.Spec.X1) > Flush || Mathf.Abs(a.Spec.Left.Total - b.Spec.Left.Total) > Flush || Mathf.Abs(a.Spec.Right.Total - b.Spec.Right.Total) > Flush;
        }

        /// <summary>The openings kept in place as the cabin steps by the given run
        /// and rise, each measured along its own wall.</summary>
        private static List<KwOpening> Openings(KwCabinAt was, KwCabinAt now)
        {
            float rise = now.Floor - was.Floor;
            float slide = now.Start - was.Start;
            // No openings returns the same list instead of a copy.
            if (was.Spec.Openings.Count == 0)
                return was.Spec.Openings;
            List<KwCabinWall> before = KwCabinWalls.Of(was.Spec);
            List<KwCabinWall> after = KwCabinWalls.Of(now.Spec);
            return was.Spec.Openings.ConvertAll(delegate (KwOpening o)
            {
                // Openings rise with the floor and slide back by their wall's shift, so they keep
                // their place in the world.
                return o.With(o.Shape, o.U - Slid(o.Wall, before, after, slide), o.Sill + rise, o.Width, o.Height, o.Frame, o.Cover);
            });
        }

        /// <summary>How far a wall's run has moved, measured on the wall's own line.</summary>
        private static float Slid(string wall, List<KwCabinWall> before, List<KwCabinWall> after, float slide)
        {
            // These two walls run along the cabin axis, so their shift equals the cabin's slide.
            if (wall == "hl" || wall == "hr")
                return slide;
            KwCabinWall b = before.Find(delegate (KwCabinWall w) { return w.Name == wall; });
            KwCabinWall c = after.Find(delegate (KwCabinWall w) { return w.Name == wall; });
            // A wall missing from either layout, or with a run under two points, counts as not
            // moved.
            if (b == null || c == null || b.Path.Count < 2)
                return 0f;
            Vector2 along = (b.Path[1] - b.Path[0]).normalized;
            // New start point plus the cabin slide, less the old start, projected on the old wall
            // direction.
            return Vector2.Dot(c.Path[0] + new Vector2(slide, 0f) - b.Path[0], along);
        }
    }
}
