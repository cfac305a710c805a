using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a finished dock's edges are taken up: the spans each of its four edges shares with
    /// a neighbouring dock's edge, and the stretches held by ladders and moorings standing on it.
    /// Edges go Left, Right, Start, End.
    /// </summary>
    public sealed class KwPierGaps
    {
        public const int Left = 0;
        public const int Right = 1;
        public const int Start = 2;
        public const int End = 3;

        // Half the stretch of edge a ladder standing on the dock takes up.
        public const float LadderSpan = 0.35f;
        // Half the stretch a mooring takes up, and how far inside the edge it may stand.
        public const float PostSpan = 0.24f;
        /// <summary>
        /// A mooring may stand up to 0.45 m inside a side edge and still take its stretch.
        /// </summary>
        private const float PostInside = 0.45f;

        // Tolerances for two edges to count as the same line.
        const float Near = 0.1f;   // how far apart across the line two edges may lie
        const float Level = 0.05f; // and how close in height they have to be
        /// <summary>
        /// Two outward directions must be nearly opposite, within about 8°.
        /// </summary>
        const float Facing = -0.99f;
        const float Least = 0.05f; // shortest edge or shared stretch that counts
        const float ShortestRun = 0.15f; // shortest run between openings that is kept

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // The spans as offsets along each edge, from its first corner towards its second.
        private readonly List<Vector2>[] spans = { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };
        // The stretches of each edge taken by ladders and moorings.
        private readonly List<Vector2>[] ladders = { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };
        // The spans and those stretches together, sorted and merged, in edge order.
        private readonly List<Vector2>[] openings = { new List<Vector2>(), new List<Vector2>(), new List<Vector2>(), new List<Vector2>() };

        /// <summary>
        /// The spans along an edge that a neighbouring dock's edge shares.
        /// </summary>
        public IReadOnlyList<Vector2> On(int edge)
        {
            return spans[edge];
        }

        /// <summary>The stretches of an edge taken by ladders and moorings.</summary>
        public IReadOnlyList<Vector2> Ladders(int edge)
        {
            return ladders[edge];
        }

        /// <summary>The spans and post slots of an edge together, joined where they run into one another.</summary>
        public IReadOnlyList<Vector2> Openings(int edge)
        {
            return openings[edge];
        }

        /// <summary>
        /// Only Of fills an instance, so this shared one stays empty.
        /// </summary>
        public static readonly KwPierGaps None = new KwPierGaps();

        /// <summary>
        /// Every gap around a dock's edge right now: the edges of neighbouring docks, and the
        /// ladders and moorings standing on it. Rebuilt from scratch each time.
        /// </summary>
        public static KwPierGaps Of(KwPier pier)
        {
            var gaps = new KwPierGaps();
            var mine = Lines(pier);
            // Without a spec, the result is empty with an empty ShapeKey.
            if (mine == null) return gaps;
            foreach (var other in KwPier.Loaded)
            {
                if (other == pier) continue;
                var theirs = Lines(other);
                if (theirs == null) continue;
                gaps.Add(mine, theirs);
            }
            // A ladder standing on the deck takes up its stretch of edge.
            foreach (var ladder in KwPierLadder.Loaded)
                if (ladder != null && ladder.Spec != null && ladder.Spec.OnDock)
                    gaps.AddOpening(mine, ladder.transform.position, Flat(ladder.transform.forward).normalized, 0f, LadderSpan);
            // So does a mooring, which may stand a little inside a side edge.
            foreach (var mooring in KwDockMooring.Loaded)
                if (mooring != null)
                    gaps.AddOpening(mine, mooring.transform.position, mooring.Outward, PostInside, PostSpan);
            // Must run once, after every span and stretch is added, because it appends to openings
            // and builds the key.
            gaps.Close();
            return gaps;
        }

        // Marks the stretch of every edge an item stands on and faces out over.
        private void AddOpening(Line[] mine, Vector3 at, Vector3 outward, float inside, float span)
        {
            for (int edge = 0; edge < mine.Length; ++edge)
            {
                var line = mine[edge];
                var way = Flat(line.B - line.A);
                float length = way.magnitude;
                // A degenerate edge gets an along of -1, which the along check below rejects.
                float along = length > Least ? Vector3.Dot(at - line.A, way / length) : -1f;
                float across = Vector3.Dot(at - line.A, line.Out);
                // Moorings (inside > 0) only mark the two side edges.
                if (inside > 0f && edge >= 2) continue;
                // The item must face the edge's outward direction within about 8°.
                if (Vector3.Dot(outward, line.Out) <= 0.99f) continue;
                // Out points away from the deck. For a mooring, across may run from -0.55 up to
                // 0.1.
                if (across > Near || across < -Near - inside) continue;
                if (Mathf.Abs(at.y - line.A.y) > Level) continue;
                if (along < -Near || along > length + Near) continue;
                // The stretch is clipped to the edge. A ladder 0.2 along gives (0, 0.55).
                ladders[edge].Add(new Vector2(Mathf.Max(0f, along - span), Mathf.Min(length, along + span)));
            }
        }

        /// <summary>Another dock marked its posts against this edge (or let go of them): remeasure ours.</summary>
        public static void Touch(KwPier pier)
        {
            var mine = Lines(pier);
            if (mine == null) return;
            foreach (var other in KwPier.Loaded)
            {
                if (other == pier) continue;
                var theirs = Lines(other);
                if (theirs == null || !Meet(mine, theirs)) continue;
                // The neighbour remeasures, since its shared spans may have changed.
                other.Regap();
            }
        }

        /// <summary>A ladder went up or came down at a point: remeasure the docks it stands on.</summary>
        public static void TouchLadder(Vector3 at)
        {
            foreach (var pier in KwPier.Loaded)
            {
                var spec = pier != null ? pier.Spec : null;
                if (spec == null) continue;
                // Local x is across, z is along and y is height, in the dock's own scale.
                var rel = pier.transform.InverseTransformPoint(at);
                // The same tolerances as the openings, so any ladder an opening could catch
                // triggers a remeasure.
                if (Mathf.Abs(rel.x) > spec.Width * 0.5f + Near || rel.z < -Near || rel.z > spec.Length + Near || Mathf.Abs(rel.y) > Level)
                    continue;
                pier.Regap();
            }
        }

        /// <summary>
        /// The unbroken runs of an edge between its openings; a run shorter than the shortest
        /// kept run is dropped.
        /// </summary>
        public List<Vector2> Runs(int edge, float length)
        {
            var runs = new List<Vector2>();
            float from = 0f;
            foreach (var span in openings[edge])
            {
                // For an edge of length 4 with openings (1, 1.1) and (1.2, 2), the runs are (0, 1)
                // and (2, 4); the 0.1 sliver is dropped.
                if (span.x - from >= ShortestRun)
                    runs.Add(new Vector2(from, span.x));
                from = Mathf.Max(from, span.y);
            }
            if (length - from >= ShortestRun)
                runs.Add(new Vector2(from, length));
            return runs;
        }

        // The side edges' openings written out, so a rebuild can tell whether they changed.
        public string ShapeKey { get; private set; } = "";

        // Every stretch a neighbour covers where edges are collinear, overlapping and facing apart.
        private void Add(Line[] mine, Line[] theirs)
        {
            for (int a = 0; a < mine.Length; ++a)
                foreach (var edge in theirs)
                {
                    var overlap = Overlap(mine[a], edge);
                    if (overlap.HasValue)
                        spans[a].Add(overlap.Value);
                }
        }

        // The shared stretch of two facing edges on the same line, or nothing when they do
        // not line up.
        private static Vector2? Overlap(Line edge, Line other)
        {
            // Only the other edge's first corner is tested for lying on the line and at the same
            // level.
            if (Vector3.Dot(edge.Out, other.Out) > Facing || Mathf.Abs(Vector3.Dot(other.A - edge.A, edge.Out)) > Near || Mathf.Abs(other.A.y - edge.A.y) > Level)
                return null;
            var way = Flat(edge.B - edge.A);
            float length = way.magnitude;
            if (length < Least) return null;
            way /= length;
            float first = Vector3.Dot(other.A - edge.A, way);
            float second = Vector3.Dot(other.B - edge.A, way);
            // The shared stretch is clipped to this edge's own length.
            float a = Mathf.Max(0f, Mathf.Min(first, second));
            float b = Mathf.Min(length, Mathf.Max(first, second));
            // The shared stretch must be longer than Least to count.
            if (b - a <= Least) return null;
            return new Vector2(a, b);
        }

        // One edge of a dock: its two corners and its outward direction.
        private readonly struct Line
        {
            public Line(Vector3 a, Vector3 b, Vector3 outward)
            {
                A = a; B = b; Out = outward;
            }

            public Vector3 A { get; }
            public Vector3 B { get; }
            public Vector3 Out { get; }
        }

        /// <summary>The footprint's four edges, or none without a spec.</summary>
        private static Line[] Lines(KwPier pier)
        {
            var spec = pier != null ? pier.Spec : null;
            if (spec == null) return null;
            var me = pier.transform;
            var origin = me.position;
            // This Flat does not normalize, so the axes are normalized here.
            var fwd = Flat(me.forward).normalized;
            var right = Flat(me.right).normalized;
            var over = right * (spec.Width * 0.5f);
            // The point on the centre line at the far end.
            var center = origin + fwd * spec.Length;
            // The order must match Left, Right, Start, End.
            return new[]
            {
                new Line(origin - over, center - over, -right),
                new Line(origin + over, center + over, right),
                new Line(origin - over, origin + over, -fwd),
                new Line(center - over, center + over, fwd),
            };
        }

        // Joins sorted spans that overlap or lie within the shortest counted stretch of each other.
        private static void Merge(List<Vector2> sorted)
        {
            // Walks backwards so RemoveAt never shifts an unvisited item. The list must already be
            // sorted by x. (0, 1) and (1.03, 2) merge into (0, 2).
            for (int i = sorted.Count - 1; i > 0; --i)
                if (sorted[i].x <= sorted[i - 1].y + Least)
                {
                    sorted[i - 1] = new Vector2(sorted[i - 1].x, Mathf.Max(sorted[i - 1].y, sorted[i].y));
                    sorted.RemoveAt(i);
                }
        }

        private static void Order(List<Vector2> list)
        {
            list.Sort((p, q) => p.x.CompareTo(q.x));
            Merge(list);
        }

        private void Close()
        {
            var key = new System.Text.StringBuilder();
            for (int edge = 0; edge < spans.Length; ++edge)
            {
                Order(spans[edge]);
                Order(ladders[edge]);
                // Spans and stretches are each merged first, then sorted and merged again
                // together.
                openings[edge].AddRange(spans[edge]);
                openings[edge].AddRange(ladders[edge]);
                Order(openings[edge]);
                // Only the side edges' openings go into the shape key.
                if (edge == Left || edge == Right)
                    foreach (var span in openings[edge]) key.Append(edge).Append(':').Append(span.x.ToString("F2", Inv)).Append('-').Append(span.y.ToString("F2", Inv)).Append(';');
            }
            ShapeKey = key.ToString();
        }

        private static bool Meet(Line[] mine, Line[] theirs)
        {
            foreach (var edge in mine)
                foreach (var other in theirs)
                    if (Overlap(edge, other).HasValue) return true;
            return false;
        }

        private static Vector3 Flat(Vector3 v)
        {
            // Unlike KwPierDeck.Flat, this one keeps the length.
            return new Vector3(v.x, 0f, v.z);
        }
    }
}
