/*
 * Inserts into each outline every point, from any of the outlines, that lies on one of its edges
 * strictly between the ends and within Near of the line, in order along the edge. Outlines where
 * one's corner touches another's edge then share that vertex.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwRingSeal
    {
        private const float Near = 1e-5f;

        public static List<List<KwRingPoint>> Seal(List<List<KwRingPoint>> parts)
        {
            var all = new List<KwRingPoint>();
            foreach (var part in parts) all.AddRange(part);
            // Sorting by x lets On scan only the points inside each edge's x span, found by the
            // lower-bound search in First.
            all.Sort((p, q) => p.At.x.CompareTo(q.At.x));
            return parts.ConvertAll(part => Sealed(part, all));
        }

        private static List<KwRingPoint> Sealed(List<KwRingPoint> part, List<KwRingPoint> all)
        {
            var ring = new List<KwRingPoint>();
            for (int i = 0; i < part.Count; i++)
            {
                ring.Add(part[i]);
                On(part[i].At, part[(i + 1) % part.Count].At, all, ring);
            }
            return ring;
        }

        private static void On(Vector2 a, Vector2 b, List<KwRingPoint> all, List<KwRingPoint> ring)
        {
            float length = Vector2.Distance(a, b);
            if (length < 2f * Near) return;
            var dir = (b - a) / length;
            List<(float, KwRingPoint)> hits = null;
            for (int i = First(all, Mathf.Min(a.x, b.x) - Near);
                 i < all.Count && all[i].At.x <= Mathf.Max(a.x, b.x) + Near; i++)
            {
                var r = all[i].At - a;
                float t = Vector2.Dot(r, dir);
                if (t <= Near || t >= length - Near) continue;
                // t is the distance along the edge, and the cross product is the distance off it.
                // For example, edge (0,0) to (1,0) takes the point (0.5, 0.000001) at t = 0.5, and
                // the point keeps its own position.
                if (Mathf.Abs(dir.x * r.y - dir.y * r.x) >= Near) continue;
                // Points closer than Near along the edge count once, and the first in x order
                // wins.
                if (hits?.Exists(f => Mathf.Abs(f.Item1 - t) < Near) == true) continue;
                (hits ?? (hits = new List<(float, KwRingPoint)>())).Add((t, all[i]));
            }
            if (hits == null) return;
            hits.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            ring.AddRange(hits.ConvertAll(f => f.Item2));
        }

        private static int First(List<KwRingPoint> all, float x)
        {
            int lo = 0, hi = all.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (all[mid].At.x < x) lo = mid + 1; else hi = mid;
            }
            return lo;
        }
    }
}
