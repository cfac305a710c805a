using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// The rough deck: rows of boards across the pier with gaps between the rows,
    /// each row cut into boards of random length, each board slightly lifted,
    /// tilted and turned, plus a few loose patch boards on top.
    /// </summary>
    public static class KwPierRough
    {
        private const float MinWidth = 0.14f, MaxWidth = 0.30f;
        private const float MinLength = 0.45f, MaxLength = 1.7f;
        private const float ShortestEnd = 0.30f;      // the far end of a board left on a walkway
        private const float Joint = 0.004f, Gap = 0.006f, GapMost = 0.02f,
            WideGap = 0.025f, WideGapMost = 0.05f, WideShare = 0.12f; // the walk's shares
        private const float Lift = 0.008f, Tilt = 0.008f, Cup = 0.006f; // of a metre per metre
        private const float Yaw = 0.008f;                              // about the up axis
        private const float Thin = 0.05f, Thick = 0.06f;               // the board's thickness
        private const float OverLeast = -0.03f, OverMost = 0.05f;      // overhang at the sides
        private const float BrokenShare = 0.07f, BrokenLeast = 0.1f, BrokenMost = 0.35f;
        private const float PatchEvery = 9f, PatchIn = 0.45f, PatchThick = 0.025f; // metres of deck
        private const float Flushed = 0.05f;

        public static void Build(KwPierMesh mesh, KwPierSpec spec, KwPierKind kind, KwPierGaps gaps)
        {
            KwPierUv uv = KwPierUv.For(kind, spec.Seed);
            // Rows, boards, patches and frame all draw from this one stream, so the same seed
            // gives the same deck only while the order and number of draws stay unchanged.
            var random = new System.Random(spec.Seed);

            var rows = Rows(spec.Length, random);
            for (int i = 0; i < rows.Count; i++)
                Row(mesh, spec, rows[i], i == 0 || i == rows.Count - 1, random, uv, gaps);

            Patches(mesh, spec, random, uv);

            // the supports, the deck's beams and the walkway's curbs
            // (KwPierRoughFrame)
            KwPierRoughFrame.Build(mesh, spec, kind, uv, random, gaps);
        }

        /// <summary>
        /// The result lies from a up to just under b.
        /// </summary>
        public static float Draw(System.Random random, float a, float b) => a + (b - a) * (float)random.NextDouble();

        /// <summary>
        /// Whether an opening on the given edge lies within 0.05 m of the span
        /// from <paramref name="from"/> to <paramref name="to"/>.
        /// </summary>
        public static bool Flush(KwPierGaps gaps, int edge, float from, float to)
        {
            foreach (var gap in gaps.Openings(edge))
                if (gap.x < to + Flushed && gap.y > from - Flushed) return true;
            return false;
        }

        private static List<Vector2> Rows(float length, System.Random random)
        {
            var sizes = new List<float>();
            float run = 0f;
            // At least one board and gap is drawn, and the list alternates board, gap, board and
            // so on.
            while (run < length)
            {
                float width = Draw(random, MinWidth, MaxWidth);
                float gap = random.NextDouble() < WideShare ? Draw(random, WideGap, WideGapMost) : Draw(random, Gap, GapMost);
                sizes.Add(width);
                sizes.Add(gap);
                run += width + gap;
            }
            // The list now ends on a board.
            sizes.RemoveAt(sizes.Count - 1); // no joint after the last board

            // compare dropping the last board and gap against keeping all, and
            // scale whichever is closer to the length.
            float held = Sum(sizes);
            // With a single board there is nothing to drop, and MaxValue makes keeping it win.
            float dropped = sizes.Count > 2 ? held - sizes[sizes.Count - 1] - sizes[sizes.Count - 2] : float.MaxValue;
            // For example, with a length of 3, all boards at 3.2 are off by 6.25%, and dropping to
            // 2.9 is off by 3.4%, so the last board goes and the rest stretch by 3 / 2.9.
            if (Mathf.Abs(length / dropped - 1f) < Mathf.Abs(length / held - 1f))
            {
                sizes.RemoveRange(sizes.Count - 2, 2);
                held = dropped;
            }
            return Spans(sizes, length / held, length);
        }

        private static float Sum(List<float> sizes)
        {
            float total = 0f;
            foreach (float size in sizes) total += size;
            return total;
        }

        private static List<Vector2> Spans(List<float> sizes, float scale, float length)
        {
            var spans = new List<Vector2>();
            float at = 0f;
            for (int i = 0; i < sizes.Count; i += 2)
            {
                // The last board ends exactly at the length, so rounding leaves no sliver.
                float end = i + 2 >= sizes.Count ? length : at + sizes[i] * scale;
                spans.Add(new Vector2(at, end));
                // Gaps are scaled along with the boards.
                if (i + 1 < sizes.Count) at = end + sizes[i + 1] * scale;
            }
            return spans;
        }

        private static void Row(KwPierMesh mesh, KwPierSpec spec, Vector2 span, bool square, System.Random random, KwPierUv uv, KwPierGaps gaps)
        {
            float half = spec.Width * 0.5f;
            // These are drawn for every row whether used or not.
            bool broken = random.NextDouble() < BrokenShare;
            bool atInside = random.NextDouble() < 0.5;
            float setback = Draw(random, BrokenLeast, BrokenMost);
            float recess = Draw(random, 0.03f, 0.08f);
            float overLeast = Draw(random, OverLeast, OverMost), overMost = Draw(random, OverLeast, OverMost);

            // Beside an opening the row ends flush with the deck's edge.
            bool leftOpen = KwPierRough.Flush(gaps, KwPierGaps.Left, span.x, span.y), rightOpen = KwPierRough.Flush(gaps, KwPierGaps.Right, span.x, span.y);
            // Cuts run past each side by its overhang, which ranges from 3 cm short of the edge to
            // 5 cm beyond it.
            List<float> cuts = Cuts(-half - overLeast, half + overMost, random); // ends at the overlaps
            // No broken end on the first and last rows, nor on an end beside an opening.
            broken &= !square && !(atInside ? leftOpen : rightOpen);

            // Broken ends appear only on inner rows, and not on a side that is beside an opening.
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                // Joints are taken only where boards meet, never at the row's outer ends.
                float from = cuts[i] + (i > 0 ? Joint : 0f);
                float to = cuts[i + 1] - (i + 2 < cuts.Count ? Joint : 0f);
                // This keeps the board's span before any flush or broken trim, so its slopes and
                // yaw centre on the whole board.
                var ends = new Vector2(from, to);
                var notch = Vector2.zero;
                // Beside an opening the board stops at the deck's edge with no overhang.
                if (i == 0 && leftOpen) from = -half;
                if (i + 2 == cuts.Count && rightOpen) to = half;
                if (broken && atInside && i == 0)
                {
                    // A broken end is set back, but at least 0.15 m of the board is always left.
                    from = Mathf.Min(from + setback, to - 0.15f);
                    notch.x = recess;
                }
                if (broken && !atInside && i + 2 == cuts.Count)
                {
                    to = Mathf.Max(to - setback, from + 0.15f);
                    notch.y = recess;
                }
                Board(mesh, new Vector4(from, to, span.x, span.y), ends, notch, square, random, uv);
            }
        }

        /// <summary>
        /// Cut marks from <paramref name="from"/> to <paramref name="to"/>; a piece
        /// shorter than the shortest end is joined to the last board.
        /// </summary>
        private static List<float> Cuts(float from, float to, System.Random random)
        {
            var cuts = new List<float> { from };
            float at = from;
            while (true)
            {
                at += Draw(random, MinLength, MaxLength);
                // A remainder shorter than 0.30 m joins the last board. For example, from -1.0 to
                // 1.0 with draws of 1.2 and 0.7, the cut at 0.9 is skipped and the last board runs
                // from 0.2 to 1.0.
                if (to - at < ShortestEnd) break;
                cuts.Add(at);
            }
            cuts.Add(to);
            return cuts;
        }

        private static void Board(KwPierMesh mesh, Vector4 box, Vector2 frame, Vector2 ends, bool square, System.Random random, KwPierUv uv)
        {
            // the face is the flat plane the numbers draw about the run's middle
            float lift = Draw(random, -Lift, Lift), tilt = Draw(random, -Tilt, Tilt), slope = Draw(random, -Lift, Lift);
            float cup = Draw(random, 0f, Cup), yaw = Draw(random, -Yaw, Yaw);
            float thick = Draw(random, Thin, Thick);

            // the full board's span along the deck, whatever has been cut off it:
            // grain and checks follow the plank, not the odd remainder of it
            float length = box.w - box.z, mid = (frame.x + frame.y) * 0.5f, along = frame.y - frame.x;
            // The first and last rows are not yawed, so they stay square to the deck's ends.
            yaw = square ? 0f : yaw;

            Vector3[] corners = new Vector3[8];
            for (int corner = 0; corner < 4; corner++)
            {
                bool aft = corner == 2 || corner == 3, side = corner == 1 || corner == 2;
                // A notch moves one corner of that end in by the recess, which slants the broken
                // end across the board.
                float x = aft ? box.y - (side ? ends.y : 0f) : box.x + (side ? 0f : ends.x);
                // Yaw shears the board's edges along the deck in proportion to the distance from
                // its middle.
                float z = (side ? box.w : box.z) + (x - mid) * yaw;
                // Lift raises the whole board, tilt tips it across its width, and slope tips it
                // along its length.
                float height = lift + tilt * (side ? 0.5f : -0.5f) + slope * ((x - mid) / along);
                corners[corner] = new Vector3(x, height - thick, z);
                corners[corner + 4] = new Vector3(x, height, z);
            }
            // Only rows wider than 0.2 m along the deck get a cup.
            KwPierBlock.Make(mesh, corners, uv, uv.Board(box.y - box.x, length), length > 0.2f ? cup : 0f);
        }

        /// <summary>A few loose boards lying on the deck, about one per nine square metres.</summary>
        private static void Patches(KwPierMesh mesh, KwPierSpec spec, System.Random random, KwPierUv uv)
        {
            float rows = spec.Width * spec.Length / PatchEvery;
            // The whole part of area / 9 is always placed, and the fraction is the chance of one
            // more. For example, 3 m by 10 m gives 3, plus a fourth one time in three.
            int count = Mathf.FloorToInt(rows) + (random.NextDouble() < rows - Mathf.Floor(rows) ? 1 : 0);
            float inside = spec.Width * 0.5f - PatchIn;
            for (int i = 0; i < count; i++)
            {
                var at = new Vector3(Draw(random, -inside, inside), Draw(random, 0.002f, 0.01f), Draw(random, PatchIn, spec.Length - PatchIn));
                var size = new Vector3(Draw(random, 0.11f, 0.18f), PatchThick, Draw(random, 0.35f, 0.7f));
                float turn = Draw(random, -0.35f, 0.35f);
                // a deck too narrow or too short for an inset board has none
                if (inside > 0f && spec.Length > 1.1f) Patch(mesh, at, size, turn, uv);
            }
        }

        private static void Patch(KwPierMesh mesh, Vector3 at, Vector3 size, float turn, KwPierUv uv)
        {
            // These are level unit vectors at right angles, turned about the up axis by up to 0.35
            // radians.
            var ahead = new Vector3(Mathf.Sin(turn), 0f, Mathf.Cos(turn));
            var across = new Vector3(Mathf.Cos(turn), 0f, -Mathf.Sin(turn));
            Vector3 aft = at - ahead * (size.z * 0.5f), fore = at + ahead * (size.z * 0.5f), side = across * (size.x * 0.5f), up = Vector3.up * size.y;
            // The corners come bottom four, then top four, in the same order the boards use.
            var corners = new[] { aft - side, aft + side, fore + side, fore - side, aft - side + up, aft + side + up, fore + side + up, fore - side + up };
            KwPierBlock.Make(mesh, corners, uv, uv.Board(size.z, size.x), 0f);
        }
    }
}
