using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    // A stretch of railing as a cable sees it: top rail, plinth and posts, read from the
    // stations the rail is built round, in the pose of the hull the rail is on. It also
    // keeps the hooks along the rail, some of them hung.
    public sealed class KwAnchorRail : KwAnchorSolid
    {
        private readonly KwAnchorPose pose;
        private readonly List<Station> stations;
        private readonly List<float> sides;
        private readonly List<float> posts;
        private readonly List<(float x, float side, bool hung)> hooks = new List<(float, float, bool)>();

        public KwAnchorRail(KwAnchorPose pose, KwSpan span, ICollection<int> hung)
            : base("the railing")
        {
           this.pose = pose;
            stations = span.Stations();
            sides = KwRailing.Drawn(KwRailText.Sides(span.Rail));
            posts = KwRailing.PostsAlong(stations, KwRailText.Spacing(span.Rail));
            Hooks(hung);
            // 0.06 is the rail's half-thickness past the widest station. The top adds the top
            // rail's 0.7 to 0.78 above the edge, and the bottom goes 0.1 under the lowest deck.
            float edge = KwAnchorHull.Widest(stations) + 0.06f;
            float deck = stations.Min(st => st.Half[st.Half.Length - 1].y);
            float top = KwAnchorHull.Highest(stations) + 0.7f + 0.08f;
            Round(pose, new Vector3(From, -edge, deck - 0.1f), new Vector3(To, edge, top));
        }

        private void Hooks(ICollection<int> hung)
        {
            float span = To - From;
            // No hooks under 0.6; otherwise about one per 1.2, at least one. A span of 4 gives 3
            // hooks, centred at From+0.67, +2 and +3.33.
            int count = span < 0.6f ? 0 : Mathf.Max(1, Mathf.RoundToInt(span / 1.2f));
            foreach (float side in sides)
            {
                for (int h = 0; h < count; h++)
                {
                    float x = From + (h + 0.5f) * span / count;
                    // Written as a negation so that a NaN width also skips the hook.
                    if (!(KwRailing.EdgeAt(stations, x).x >= 0.4f)) continue;
                    // A hook's index in `hung` is counted over the kept hooks only, side after
                    // side.
                    hooks.Add((x, side, hung.Contains(hooks.Count)));
                }
            }
        }

        private float From => stations[0].X;
        private float To => stations[stations.Count - 1].X;

        // Whether a sheer point lies on this rail, and where along it and on which side.
        // `side` is -1 to port, +1 to starboard.
        public bool Covers(Vector3 sheer, out float x, out float side)
        {
            Vector3 l = pose.Local(sheer);
            x = l.x;
            // Mathf.Sign gives +1 for 0, so a point on the centreline counts as starboard.
            side = Mathf.Sign(l.y);
            if (l.x < From - 0.01f || l.x > To + 0.01f || !sides.Contains(side)) return false;
            Vector2 edge = KwRailing.EdgeAt(stations, l.x);
            // The point must lie within 0.12 across and 0.15 in height of the rail's edge.
            return Mathf.Abs(edge.x - Mathf.Abs(l.y)) < 0.12f && Mathf.Abs(edge.y - l.z) < 0.15f;
        }

        // Whether a post stands closer along than `gap`.
        public bool Near(float x, float gap)
        {
            foreach (float post in posts)
            {
                if (Mathf.Abs(post - x) < gap) return true;
            }
            return false;
        }

        // The highest of `hung` or `empty` over the hooks within `gap` of x on the given
        // side, by whether each hook is hung; none near gives 0.
        public float Hooked(float x, float side, float gap, float empty, float hung)
        {
            float at = 0f;
            foreach ((float x, float side, bool hung) h in hooks)
            {
                // The gap is exclusive, and the higher value wins where hooks of both kinds are
                // near.
                if (h.side != side || Mathf.Abs(h.x - x) >= gap) continue;
                at = Mathf.Max(at, h.hung ? hung : empty);
            }
            return at;
        }

        public List<Vector3> Posts()
        {
            List<Vector3> at = new List<Vector3>();
            foreach (float side in sides)
            {
                foreach (float x in posts)
                {
                    Vector2 e = KwRailing.EdgeAt(stations, x);
                    // One point per post per drawn side, at the edge's height, returned in world
                    // space.
                    at.Add(pose.Out(new Vector3(x, side * e.x, e.y)));
                }
            }
            return at;
        }

        // The plinth and the top rail along the edge, and the posts between them.
        public override bool Blocks(Vector3 p, float r, bool outboard)
        {
            Vector3 l = pose.Local(p);
            // The end stations are clamped, so a point up to r past either end is still tested
            // against the end's edge.
            if (l.x < From - r || l.x > To + r) return false;
            Vector2 edge = KwRailing.EdgeAt(stations, Mathf.Clamp(l.x, From, To));
            foreach (float side in sides)
            {
                float setback = Mathf.Abs(l.y - side * edge.x), height = l.z - edge.y;
                // The plinth spans 0..0.12 and the top rail 0.7..0.78 above the edge. Both are
                // 0.06 deep either side of it, and every band is widened by r.
                if (setback < 0.06f + r
                    && (Band(height, 0f, 0.12f, r) || Band(height, 0.7f, 0.78f, r)))
                    return true;
                if (Post(l, side, r)) return true;
            }
            return false;
        }

        private static bool Band(float z, float low, float high, float r) => z > low - r && z < high + r;

        private bool Post(Vector3 k, float side, float r)
        {
            foreach (float x in posts)
            {
                // Posts are held 0.05 inside the ends, so a post at an end still stands within the
                // span. Posts are 0.05 square halves.
                if (Mathf.Abs(k.x - Mathf.Clamp(x, From + 0.05f, To - 0.05f)) >= 0.05f + r)
                    continue;
                Vector2 edge = KwRailing.EdgeAt(stations, x);
                if (Mathf.Abs(k.y - side * edge.x) < 0.05f + r
                    && Band(k.z - edge.y, 0.12f, 0.7f, r)) return true;
            }
            return false;
        }
    }
}
