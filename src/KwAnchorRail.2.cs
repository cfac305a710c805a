using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// A railing as something in the way: on each drawn side, a bottom bar and a top bar on their posts.
    public sealed class KwAnchorRail : KwAnchorSolid
    {
        private readonly KwAnchorPose pose;
        private readonly List<Station> stations;
        private readonly List<float> sides;          // which sides the rail is drawn to
        private readonly List<float> posts;          // where the posts stand along the rail
        private readonly List<(float x, float side, bool held)> hooks = new List<(float, float, bool)>();

        public KwAnchorRail(KwAnchorPose pose, KwSpan span, ICollection<int> hung)
            : base("the railing")
        {
            this.pose = pose;
            this.stations = span.Stations();
            this.sides = KwRailing.Drawn(KwRailText.Sides(span.Rail));
            this.posts = KwRailing.PostsAlong(stations, KwRailText.Spacing(span.Rail));
            Hooks(hung);
            // The bound reaches 0.06 past the widest edge, the bars' half-thickness, so a ball
            // touching a bar's outer face still falls inside it.
            float out1 = KwAnchorHull.Widest(stations) + 0.06f;
            float foot = stations.Min(st => st.Half[st.Half.Length - 1].y);
            // The top allows for the upper bar at 0.7 to 0.78 above the highest edge; the 0.1
            // under the lowest foot leaves room below the bottom bar.
            Round(pose, new Vector3(From, -out1, foot - 0.1f),
                        new Vector3(To, out1, KwAnchorHull.Highest(stations) + 0.7f + 0.08f));
        }

        /// Hook points spaced evenly along each side, where the edge stands out at least 0.4 from the middle.
        /// Each is flagged by whether something is already hung there.
        private void Hooks(ICollection<int> hung)
        {
            float span = To - From;
            // A rail shorter than 0.6 gets no hooks; longer ones get about one per 1.2, so a span
            // of 3 gives 3 hooks centred at 0.5, 1.5 and 2.5 from the start.
            int count = span < 0.6f ? 0 :
                Mathf.Max(1, Mathf.RoundToInt(span / 1.2f));
            foreach (float side in sides)
                for (int i = 0; i < count; i++)
                {
                    // Each hook sits in the middle of its slot, never at either end of the span.
                    float at = From + (i + 0.5f) * span / count;
                    if (KwRailing.EdgeAt(stations, at).x >= 0.4f)
                        hooks.Add((at, side, hung.Contains(hooks.Count)));
                }
        }

        private float From => stations[0].X;
        private float To => stations[stations.Count - 1].X;

        /// Whether a point lies on the rail's edge: gives its place along the rail and the side it is on.
        public bool Covers(Vector3 sheer, out float x, out float side)
        {
            Vector3 k = pose.Local(sheer);
            x = k.x;
            // A point on the centreline gets side 0, which no drawn side matches.
            side = Mathf.Sign(k.y);
            // The 0.01 slack keeps points right at either end of the rail from falling off it.
            if (k.x < From - 0.01f || k.x > To + 0.01f || !sides.Contains(side)) return false;
            Vector2 rail = KwRailing.EdgeAt(stations, k.x);
            return Mathf.Abs(rail.x - Mathf.Abs(k.y)) < 0.12f && Mathf.Abs(rail.y - k.z) < 0.15f;
        }

        /// Whether a point along the rail is within a gap of a post.
        public bool Near(float x, float gap)
        {
            foreach (float post in posts) if (Mathf.Abs(post - x) < gap) return true;
            return false;
        }

        /// The largest amount of the hooks on this side within a gap of a point: `hung` for a hook
        /// something hangs on, `empty` for a free one. Zero if no hook is near.
        public float Hooked(float x, float side, float gap, float empty, float hung)
        {
            float amount = 0f;
            foreach (var (at, hookSide, beingHeld) in hooks)
                if (hookSide == side && Mathf.Abs(at - x) < gap)
                    amount = Mathf.Max(amount, beingHeld ? hung : empty);
            return amount;
        }

        /// The posts' standing points, in the windlass's frame.
        public List<Vector3> Posts()
        {
            List<Vector3> points = new List<Vector3>();
            foreach (float side in sides)
                foreach (float post in posts)
                {
                    Vector2 rail = KwRailing.EdgeAt(stations, post);
                    points.Add(pose.Out(new Vector3(post, side * rail.x, rail.y)));
                }
            return points;
        }

        public override bool Blocks(Vector3 p, float r, bool outboard)
        {
            Vector3 k = pose.Local(p);
            // Points beyond the ends by more than the radius cannot touch, and the edge is read at
            // the clamped place so the ends behave like the nearest station.
            if (k.x < From - r || k.x > To + r) return false;
            Vector2 rail = KwRailing.EdgeAt(stations, Mathf.Clamp(k.x, From, To));
            foreach (float side in sides)
            {
                // The two bars run the whole span.
                float out0 = Mathf.Abs(k.y - side * rail.x);
                float up = k.z - rail.y;
                if (out0 < 0.06f + r && (Band(up, 0f, 0.12f, r) ||
                    Band(up, 0.7f, 0.78f, r))) return true;
                if (Post(k, side, r)) return true;
            }
            return false;
        }

        private static bool Band(float z, float low, float high, float r)
            => z > low - r && z < high + r;

        private bool Post(Vector3 k, float side, float r)
        {
            foreach (float post in posts)
            {
                // Posts are kept 0.05 inside each end so a post's half-width never hangs past the
                // rail.
                float at = Mathf.Clamp(post, From + 0.05f, To - 0.05f);
                if (Mathf.Abs(k.x - at) >= 0.05f + r) continue;
                Vector2 rail = KwRailing.EdgeAt(stations, post);
                if (Mathf.Abs(k.y - side * rail.x) < 0.05f + r &&
                    Band(k.z - rail.y, 0.12f, 0.7f, r)) return true;
            }
            return false;
        }
    }
}
