using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    // A roof's rail as a cable sees it: the caps along every drawn run of the rail, from
    // the same KwRoofRailShape that builds what is drawn, so where a gap cuts the rail
    // out there is air. Its posts are found the same way. The caps and posts are set in
    // from the edge by 0.06.
    public sealed class KwAnchorRoofRail : KwAnchorSolid
    {
        private readonly KwAnchorPose pose;
        private readonly List<(Vector2 a, Vector2 b)> caps = new List<(Vector2, Vector2)>();
        private readonly List<(Vector2 post, Vector2 along, Vector2 back)> posts = new List<(Vector2, Vector2, Vector2)>();

        public KwAnchorRoofRail(KwAnchorPose pose, KwRoofRail rail) : base("a roof railing")
        {
            this.pose = pose;
            Vector2 middle = KwRoofRailShape.Middle(rail.Edges);
            // The bounds take every edge, railed or not, and run from z 0 to 0.78.
            Vector2 low = new Vector2(float.MaxValue, float.MaxValue), high = -low;
            foreach (List<Vector2> run in KwRoofRailShape.Runs(rail.Railed))
            {
                Take(new KwRoofRun(run, middle, rail.Gaps), rail.Spacing);
            }

            foreach (KwRoofSegment s in rail.Edges)
            {
                low = Vector2.Min(low, Vector2.Min(s.A, s.B));
                high = Vector2.Max(high, Vector2.Max(s.A, s.B));
            }

            Round(pose, new Vector3(low.x, low.y, 0f), new Vector3(high.x, high.y, 0.78f));
        }

        private void Take(KwRoofRun run, float spacing)
        {
            for (int i = 0; i + 1 < run.Points.Count; i++)
            {
                // Each cap piece is shifted 0.06 inward from the edge. Only the pieces a run
                // yields become caps, so gaps stay open.
                Vector2 out_ = run.Inward(i) * 0.06f;
                foreach (Vector2 piece in run.Pieces(i)) caps.Add((run.At(i, piece.x) + out_, run.At(i, piece.y) + out_));
            }

            foreach (float s in KwRoofRailShape.Posts(run, spacing))
            {
                int i = run.Segment(s);
                posts.Add((run.At(i, s) + run.Inward(i) * 0.06f, run.Way(i), run.Inward(i)));
            }
        }

        public bool Covers(Vector3 edge)
        {
            Vector3 local = pose.Local(edge);
            Vector2 level = new Vector2(local.x, local.y);
            // The point must be within 0.15 of roof level and within 0.09 of some cap, as
            // KwAnchorRod.Near measures.
            return Mathf.Abs(local.z) < 0.15f && caps.Exists(c => KwAnchorRod.Near(level, c.a, c.b) < 0.09f);
        }

        // Whether a point on the edge lies within `gap` of a post along the rail, and
        // close to it across.
        public bool NearPost(Vector3 edge, float gap)
        {
            Vector3 local = pose.Local(edge);
            Vector2 level = new Vector2(local.x, local.y);
            // `gap` applies along the rail, and a fixed 0.3 applies across it.
            return posts.Exists(q => Mathf.Abs(Vector2.Dot(level - q.post, q.along)) < gap
                                     && Mathf.Abs(Vector2.Dot(level - q.post, q.back)) < 0.3f);
        }

        public List<Vector3> Posts()
            => posts.ConvertAll(q => pose.Out(new Vector3(q.post.x - q.back.x * 0.06f, q.post.y - q.back.y * 0.06f, 0f)));

        public override bool Blocks(Vector3 p, float r, bool outboard)
        {
            Vector3 local = pose.Local(p);
            Vector2 level = new Vector2(local.x, local.y);
            // The caps are treated as plinth (0..0.12) and top rail (0.7..0.78). Their reach is
            // 0.06+r in level distance.
            if ((Band(local.z, 0f, 0.12f, r) || Band(local.z, 0.7f, 0.78f, r))
                && caps.Exists(c => KwAnchorRod.Near(level, c.a, c.b) < 0.06f + r))
                return true;
            // Between the bands, each post blocks a square of 0.05+r along and across.
            return Band(local.z, 0.12f, 0.7f, r)
                && posts.Exists(q => Mathf.Abs(Vector2.Dot(level - q.post, q.along)) < 0.05f + r
                                     && Mathf.Abs(Vector2.Dot(level - q.post, q.back)) < 0.05f + r);
        }

        private static bool Band(float z, float low, float high, float r)
            => z > low - r && z < high + r;
    }
}
