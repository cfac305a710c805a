namespace Broadside
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// A railing around a roof: rods along its railed segments at eave and top height,
    /// with the boarding gaps left open.
    /// </summary>
    public sealed class KwRigRoofRail : KwAnchorSolid
    {
        private readonly KwAnchorPose pose;

        private readonly KwRoofRail rail;

        private readonly List<KwRoofSegment> railed;

        public KwRigRoofRail(KwAnchorPose pose, KwRoofRail rail)
            : base("a roof railing")
        {
            this.pose = pose;
            this.rail = rail;
            this.railed = rail.Railed;
            // lo starts at the largest float and hi at its negation, so the first edge sets both;
            // with no edges the bounds stay inverted.
            Vector2 lo = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 hi = -lo;
            foreach (KwRoofSegment edge in rail.Edges)
            {
                lo = Vector2.Min(lo, Vector2.Min(edge.A, edge.B));
                hi = Vector2.Max(hi, Vector2.Max(edge.A, edge.B));
            }

            // The box runs from roof level at z 0 up to the rail's top at 0.78, the same top the
            // upper rod's band in Blocks uses.
            Round(pose, new Vector3(lo.x, lo.y, 0f), new Vector3(hi.x, hi.y, 0.78f));
        }

        /// <summary>A point on the roof, away from the boarding gaps, that a railed rod runs over.</summary>
        public bool Covers(Vector3 p)
        {
            Vector3 q = this.pose.Local(p);
            Vector2 at = new(q.x, q.y);
            // A point must lie within 10cm of the roof's plane and more than 65cm from every
            // boarding gap.
            if (Mathf.Abs(q.z) > 0.1f || this.rail.Gaps.Exists(gap => (gap - at).magnitude < 0.65f))
            {
                return false;
            }

            // Within 8cm of a railed segment counts as under a rod, tighter than the 12cm rod
            // reach used by Blocks.
            return this.railed.Exists(edge => (edge.Nearest(at) - at).magnitude < 0.08f);
        }

        public override bool Blocks(Vector3 p, float r, bool outboard)
        {
            Vector3 q = this.pose.Local(p);
            // Two height bands, each widened by the probe's radius r: the eave rod from 0 to 0.12
            // and the top rod from 0.7 to 0.78. With r = 0.03 the eave band runs from -0.03 to
            // 0.15.
            bool eave = q.z > -r && q.z < 0.12f + r;
            bool top = q.z > 0.7f - r && q.z < 0.78f + r;
            if (!eave && !top)
            {
                return false;
            }

            Vector2 at = new(q.x, q.y);
            // Only horizontal distance counts here; each rod is taken as 12cm thick plus r.
            return this.railed.Exists(edge => (edge.Nearest(at) - at).magnitude < 0.12f + r);
        }
    }
}
