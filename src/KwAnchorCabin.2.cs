namespace Broadside
{
    using System;
    using UnityEngine;

    // A sealed deckhouse, measured from the footprint the placer builds it from, so a cabin stops the lead.
    public sealed class KwAnchorCabin : KwAnchorSolid
    {
        /// <summary>
        /// Wall, Roof and Floor are the same margins the shell bounds and Within use; a change here
        /// needs the literals below changed to match.
        /// </summary>
        private const float Wall = 0.1f;
        private const float Roof = 1f;
        private const float Floor = 0.15f;

        private readonly KwAnchorPose pose;

        public KwAnchorCabin(KwAnchorPose pose, KwCabinSpec spec) : base("a cabin")
        {
            this.pose = pose;
            Spec = spec;
            float hull = KwAnchorHull.Widest(spec.Stations);
            // The bounds reach the hull's widest half-beam plus a wall either side, since a side
            // standing on the hull takes the hull's face as its wall.
            Round(pose, new Vector3(spec.X0 - Wall, -(hull + Wall), spec.Floor - 0.15f),
                        new Vector3(spec.X1 + Wall, hull + Wall, spec.Top + 1f));
        }

        public KwCabinSpec Spec { get; }

        // Whether the lead is kept inside the cabin: then every point that leaves the inside blocks it.
        public bool Holds { get; set; }

        // Inside the walls and under the roof, at least r clear of them.
        public bool Inside(Vector3 p, float r)
        {
            var l = pose.Local(p);
            if (l.x < Spec.X0 + Wall + r || l.x > Spec.X1 - Wall - r || l.z < Spec.Floor - 0.05f
                || l.z > Spec.Top - Wall - r) return false;

            var side = l.y >= 0 ? Spec.Left : Spec.Right;
            // A free-standing side is drawn 6 cm in from its outline for the inside; a side on the
            // hull keeps the full reach.
            var reach = KwCabinOutline.Reach(Spec, side, l.x, l.z) - (side.AtHull ? 0 : 0.06f);
            return Mathf.Abs(l.y) < reach - r;
        }

        // Within the cabin's shell, walls and roof included, widened by r. Where a side stands on the
        // hull, the hull's outer face is its wall.
        public bool Within(Vector3 p, float r)
        {
            var l = pose.Local(p);
            if (l.x < Spec.X0 - Wall - r || l.x > Spec.X1 + Wall + r || l.z < Spec.Floor - 0.15f - r
                || l.z > Spec.Top + Roof + r) return false;

            var side = l.y >= 0 ? Spec.Left : Spec.Right;
            // On a hull side the outer face lies 2.5 cm past the hull width, matching the outer
            // face given by Faces.
            var reach = side.AtHull ? KwShapes.WidthAt(KwCabinOutline.Up(Spec, Mathf.Clamp(l.x, Spec.X0, Spec.X1)).Half, l.z) + 0.025f
                      : KwCabinOutline.Reach(Spec, side, Mathf.Clamp(l.x, Spec.X0, Spec.X1), l.z);
            return Mathf.Abs(l.y) < reach + r;
        }

        // The wall itself is the hull, and it only shows that the passage can run outboard.
        public bool Raises(Vector3 sheer)
        {
            var l = pose.Local(sheer);
            var side = l.y >= 0 ? Spec.Left : Spec.Right;
            // True only for a side on the hull, within the cabin's length, where the cabin top
            // stands more than a wall above the point.
            return side.AtHull && l.x > Spec.X0 - Wall && l.x < Spec.X1 + Wall && Spec.Top > l.z + Wall;
        }
        public float Top => Spec.Top;

        // The height of a point in the cabin's own frame.
        public float Height(Vector3 p) => pose.Local(p).z;

        // The two faces, to the world, or null where the point is not in the hull run.
        public (Vector3 In, Vector3 Out)? Faces(Vector3 near)
        {
            var l = pose.Local(near);
            var side = l.y >= 0 ? Spec.Left : Spec.Right;
            // Null off the hull sides and outside the cabin's length and height, where there is no
            // hull wall to pass through.
            if (!side.AtHull || l.x < Spec.X0 || l.x > Spec.X1 || l.z < Spec.Floor || l.z > Spec.Top) return null;
            float sign = l.y >= 0 ? 1f : -1f;
            var half = KwCabinOutline.Up(Spec, l.x).Half;
            var outer = KwShapes.WidthAt(half, l.z) + 0.025f;
            var inner = KwShapes.InsideWidth(half, l.z);
            return (pose.Out(new Vector3(l.x, sign * inner, l.z)), pose.Out(new Vector3(l.x, sign * outer, l.z)));
        }

        /// <summary>
        /// A held lead inboard is blocked by leaving the inside; otherwise, and always outboard,
        /// the whole shell blocks.
        /// </summary>
        public override bool Blocks(Vector3 p, float r, bool outboard)
            => Holds && !outboard ? !Inside(p, r) : Within(p, r);
    }
}
