using System.Collections.Generic;
using UnityEngine;

// One finished cabin, as a box in its own frame: its spec read back off its
// blueprint data, placed where the piece stands.
namespace Broadside
{
    public sealed class KwRigCabin : KwAnchorSolid
    {
        // A little over the real walls, slab and floor, so a rope led right
        // down to one still catches.
        private const float Wall = 0.1f;
        private const float Slab = 0.06f;
        private const float Floor = 0.15f;

        public KwRigCabin(KwAnchorPose pose, KwCabinSpec spec, KwBiomeTier tier)
            : base("a cabin")
        {
            Pose = pose;
            Spec = spec;
            Tier = tier;

            Roof = KwCabinOutline.Roof(spec);

            // The widest the walls run anywhere along the cabin, so the box
            // covers all of it.
            float half = KwAnchorHull.Widest(spec.Stations) + Wall;
            Round(
                pose,
                new Vector3(spec.X0 - Wall, -half, spec.Floor - Floor),
                new Vector3(spec.X1 + Wall, half, spec.Top + Slab)
            );
        }

        public KwAnchorPose Pose { get; }
        public KwCabinSpec Spec { get; }
        public KwBiomeTier Tier { get; }

        // Every corner of the cabin's roof in the cabin's own frame, from
        // KwCabinOutline.Roof.
        public List<(float X, float Left, float Right)> Roof { get; }

        // How far out the roof runs to either side at x, read between the
        // two roof corners around it; nothing past either end.
        public (float Left, float Right)? Reach(float x)
        {
            for (int i = 0; i + 1 < Roof.Count; i++)
            {
                var (x0, l0, r0) = Roof[i];
                var (x1, l1, r1) = Roof[i + 1];
                if (x < x0 - 0.0001f || x > x1 + 0.0001f)
                {
                    continue;
                }

                // Corners closer than 0.0001 apart take the first corner's widths, avoiding a
                // divide by zero.
                float t = x1 - x0 < 0.0001f ? 0f : Mathf.Clamp01((x - x0) / (x1 - x0));
                return (Mathf.Lerp(l0, l1, t), Mathf.Lerp(r0, r1, t));
            }

            return null;
        }

        // Whether the point sits on this cabin's roof.
        public bool Carries(Vector3 p)
        {
            Vector3 here = Pose.Local(p);
            // On the roof means within 0.12 of its height and within 0.05 past the eaves.
            return Mathf.Abs(here.z - Spec.Top) < 0.12f && Over(here, 0.05f);
        }

        // The height of the roof straight above or below the point, if the
        // roof reaches there.
        public float? RoofTop(Vector3 p)
        {
            // The point's height is set to 0 before it is brought into the cabin's frame, so only
            // where it lies across the ship is read.
            Vector3 spot = Pose.Local(new Vector3(p.x, p.y, 0f));
            return !Over(spot, 0f) ? (float?)null : Pose.Out(new Vector3(spot.x, spot.y, Spec.Top)).z;
        }

        private bool Over(Vector3 k, float margin)
        {
            (float left, float right)? reach = Reach(k.x);
            // Right widths are measured outward toward negative y.
            return reach != null && k.y < reach.Value.left + margin && k.y > -reach.Value.right - margin;
        }

        public override bool Blocks(Vector3 p, float r, bool outboard)
        {
            Vector3 local = Pose.Local(p);
            if (
                local.x < Spec.X0 - Wall - r ||
                local.x > Spec.X1 + Wall + r ||
                local.z < Spec.Floor - Floor - r ||
                local.z > Spec.Top + Slab + r
            )
            {
                return false;
            }

            // How far out the wall stands is read at the point's own height.
            KwCabinSide side = local.y >= 0f ? Spec.Left : Spec.Right;
            float x = Mathf.Clamp(local.x, Spec.X0, Spec.X1);
            // A wall that comes down from the hull takes its width from the hull's shape at that
            // height; any other wall takes its own reach.
            float wall = side.AtHull
                ? KwShapes.WidthAt(KwCabinOutline.Up(Spec, x).Half, local.z) + 0.025f
                : KwCabinOutline.Reach(Spec, side, x, local.z);
            return Mathf.Abs(local.y) < wall + r;
        }
    }
}
