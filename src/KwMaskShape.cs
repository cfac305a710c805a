using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// The outline the mask is cut from: the hull outline moved inboard by the inset, then cut to a band around the sea
    /// and above the water line inside, and lofted into a closed mesh.
    public static class KwMaskShape
    {
        public const float Inset = 0.12f;            // how far the outline is moved inboard
        public const float Below = 0.2f;             // the band reaches this far below the sea
        public const float Above = 0.25f;            // and this far above it
        // The waterline cut stands this far above the water's level.
        public const float OverWater = 0.03f;
        public const int Round = 32;                // points a section is read at, closed back on the first
        private const float Least = 0.01f;          // below this a section has nothing left in the mask

        private static readonly List<Vector2> Work = new List<Vector2>();
        private static readonly List<Vector2> Cut = new List<Vector2>();
        private static readonly List<Vector2> Path = new List<Vector2>();

        /// The hull outline pushed inward by the inset on every edge; null when too little is left.
        public static Vector2[] Inner(Vector2[] shape)
        {
            List<Vector2> ring = Ordered(shape);
            List<Vector2> inner = new List<Vector2>(ring);
            // Each edge clips the copy by a half-plane Inset inside it, which shrinks a convex
            // outline evenly. Clipping stops once fewer than three points are left.
            for (int i = 0; i < ring.Count && inner.Count >= 3; i++)
            {
                Vector2 a = ring[i], edge = ring[(i + 1) % ring.Count] - a;
                // Edges of almost zero length have no direction to clip by.
                if (edge.sqrMagnitude < 1e-8f) continue;
                // Inward normal of a counter-clockwise edge.
                Vector2 normal = new Vector2(-edge.y, edge.x).normalized;
                Clip(inner, normal, Vector2.Dot(normal, a) + Inset);
            }
            if (inner.Count >= 3 && Area(inner) >= Least)
                return inner.ToArray();
            return null;
        }

        /// One section of the mask: the inset outline cut to the band around the sea, and to the part above the
        /// water line inside when it is wet, then resampled.
        public static bool Band(Vector2[] inner, Vector2 seaUp, float sea, bool wet, Vector2 waterUp, float water, Vector2[] into)
        {
            Work.Clear(); Work.AddRange(inner);
            Clip(Work, seaUp, sea - Below);
            Clip(Work, -seaUp, -(sea + Above));
            // The offset is scaled by the normal's length, so the plane stands OverWater above the
            // water when waterUp is not unit length.
            if (wet) Clip(Work, waterUp, water + OverWater * waterUp.magnitude);
            if (Work.Count < 3 || Area(Work) < Least) return false;
            Resample(Work, into);
            return true;
        }

        public static void Loft(List<Vector2[]> bands, List<float> places, List<Vector3> points, List<int> triangles)
        {
            // A loft needs two bands. Each band must hold Round points, since the indexing below
            // assumes it.
            if (bands.Count < 2) return;
            int first = points.Count;
            for (int b = 0; b < bands.Count; b++)
                foreach (Vector2 p in bands[b])
                    points.Add(new Vector3(p.x, p.y, places[b]));
            for (int b = 0; b + 1 < bands.Count; b++)
                for (int i = 0; i < Round; i++)
                {
                    int a = first + b * Round + i, c = first + b * Round + (i + 1) % Round;
                    // Every triangle is added in both windings, so the mask shows from inside and
                    // out whatever the band's direction.
                    Both(triangles, a, c, c + Round);
                    Both(triangles, a, c + Round, a + Round);
                }
            // The caps close both ends, so the mesh is sealed.
            Cap(points, triangles, first, places[0]);
            Cap(points, triangles, first + (bands.Count - 1) * Round, places[places.Count - 1]);
        }

        /// Keep the side of the plane nothing lies out on, split the edge that properly crosses.
        public static void Clip(List<Vector2> shape, Vector2 n, float c)
        {
            Cut.Clear();
            for (int i = 0; i < shape.Count; i++)
            {
                Vector2 a = shape[i], b = shape[(i + 1) % shape.Count];
                float da = Vector2.Dot(n, a) - c, db = Vector2.Dot(n, b) - c;
                // Points on the plane count as kept. A split point is added only when the edge's
                // ends fall on opposite sides.
                if (da >= 0) Cut.Add(a);
                if (da >= 0 != db >= 0) Cut.Add(Vector2.Lerp(a, b, da / (da - db)));
            }
            // Work lists are static, so these routines are not re-entrant and assume a single
            // thread.
            shape.Clear(); shape.AddRange(Cut);
        }

        public static float Area(List<Vector2> shape)
        {
            float twice = 0f;
            for (int i = 0; i < shape.Count; i++)
            {
                Vector2 a = shape[i], b = shape[(i + 1) % shape.Count];
                // The shoelace sum is positive for a counter-clockwise outline, which Ordered
                // enforces.
                twice += a.x * b.y - b.x * a.y;
            }
            return twice / 2f;
        }

        private static List<Vector2> Ordered(Vector2[] shape)
        {
            List<Vector2> ring = new List<Vector2>();
            foreach (Vector2 p in shape)
                if (ring.Count == 0 || (p - ring[ring.Count - 1]).sqrMagnitude > 1e-8f)
                    ring.Add(p);
            // A closing point that repeats the first is dropped, so no zero-length edge wraps
            // around.
            if (ring.Count > 1 && (ring[0] - ring[ring.Count - 1]).sqrMagnitude <= 1e-8f) ring.RemoveAt(ring.Count - 1);
            if (Area(ring) < 0f) ring.Reverse();
            return ring;
        }

        public static void Resample(List<Vector2> shape, Vector2[] into)
        {
            int first = Start(shape, out Vector2 start);
            Path.Clear(); Path.Add(start);
            for (int k = 1; k <= shape.Count; k++) Path.Add(shape[(first + k) % shape.Count]);
            Path.Add(start);
            float total = 0f;
            for (int i = 0; i + 1 < Path.Count; i++) total += Vector2.Distance(Path[i], Path[i + 1]);
            float walked = 0f;
            int leg = 0;
            for (int k = 0; k < Round; k++)
            {
                float at = total * k / Round;
                // The leg stays at least two short of the end, so Path[leg + 1] always exists.
                while (leg + 2 < Path.Count && walked + Vector2.Distance(Path[leg], Path[leg + 1]) < at)
                    walked += Vector2.Distance(Path[leg], Path[++leg]);
                float run = Vector2.Distance(Path[leg], Path[leg + 1]);
                // A leg of zero length returns its start point rather than dividing by nearly
                // nothing.
                into[k] = run > 1e-6f ? Vector2.Lerp(Path[leg], Path[leg + 1], (at - walked) / run) : Path[leg];
            }
        }

        // Every ring starts where its edges cross the mean level farthest out, so resampled rings line up.
        private static int Start(List<Vector2> shape, out Vector2 at)
        {
            Vector2 mean = Vector2.zero;
            foreach (Vector2 p in shape) mean += p / shape.Count;
            float best = float.MinValue; int first = 0;
            at = shape[0];
            for (int i = 0; i < shape.Count; i++)
            {
                Vector2 a = shape[i], b = shape[(i + 1) % shape.Count];
                // Only edges that cross the mean height are tested. When none cross, the start
                // stays at point 0.
                if (a.y <= mean.y == b.y <= mean.y) continue;
                float x = a.x + (b.x - a.x) * (mean.y - a.y) / (b.y - a.y);
                if (x > best) { best = x; first = i; at = new Vector2(x, mean.y); }
            }
            return first;
        }

        private static void Cap(List<Vector3> points, List<int> triangles, int first, float z)
        {
            Vector3 mean = Vector3.zero;
            for (int i = 0; i < Round; i++) mean += points[first + i] / Round;
            int centre = points.Count;
            points.Add(new Vector3(mean.x, mean.y, z));
            for (int i = 0; i < Round; i++)
                Both(triangles, centre, first + i, first + (i + 1) % Round);
        }

        private static void Both(List<int> triangles, int a, int b, int c)
        {
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
            triangles.Add(a); triangles.Add(c); triangles.Add(b);
        }
    }
}
