/*
 * Precomputes one area's placement lookups from a grid whose cell kinds and marks are already set.
 * Spreads out from path cells and from wall cells give every cell a step count. Four tables are
 * each built from a per-cell predicate made from Standable and Walks. A heart point, a list of
 * entrances and the walkable height range are also derived. The step arrays, heart, entrances and
 * heights are all computed in the constructor and do not follow later changes to the cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// One area's ground use: where its ways and walls run, where it ends, what it
    /// stands on. Built once; a placement is a lookup.
    public sealed class KwDecorFields
    {
        public KwDecorFields(KwDecorArea area)
        {
            KwDecorGrid grid = area.Grid;
            // PathWay starts at -1 for every cell and is handed to the path spread, which can
            // write into it; cells the spread leaves alone keep -1.
            PathWay = Ways(grid.Cells.Length);
            // Path seeds are the Path-marked cells plus the cells under the area's ways and
            // entries. The spread is capped at PathReach steps and accepts every cell.
            PathSteps = KwDecorRuns.Spread(grid, PathSeeds(area), k => true, PathReach,
                PathWay);
            WallSteps = KwDecorRuns.Spread(grid, Marked(grid, KwCellMark.Wall),
                k => true, WallReach, null);

            // Each predicate is true where a cell is excluded. Land also excludes decks, so it
            // keeps only level ground. WalkWet is Walk with water cells let back in.
            Ground = new KwDecorTable(grid, k => !Standable(grid.Cells[k]));
            Land = new KwDecorTable(grid,
                k => !Standable(grid.Cells[k]) || grid.Cells[k].Kind != KwCellKind.Ground);
            Walk = new KwDecorTable(grid, k => !Walks(grid.Cells[k]));
            WalkWet = new KwDecorTable(grid,
                k => !Walks(grid.Cells[k]) && grid.Cells[k].Kind != KwCellKind.Water);

            // Computed after the tables but reads only the grid and the area, so the order here
            // does not matter.
            Heart = FindHeart(area);
            Entrances = FindEntrances(area);
            (Low, High) = Heights(grid);
        }

        public int[] PathSteps { get; }
        public sbyte[] PathWay { get; }
        public int[] WallSteps { get; }
        public KwDecorTable Ground { get; }
        public KwDecorTable Land { get; }
        public KwDecorTable Walk { get; }
        public KwDecorTable WalkWet { get; }
        public Vector3 Heart { get; }
        public List<Vector3> Entrances { get; }

        /// The area's lowest and highest walkable level.
        public float Low { get; }
        public float High { get; }

        // How level ground must be to stand a piece on.
        private const float Level = 0.94f;

        // How level ground must be to walk on.
        private const float Walkable = 0.8f;

        // Cells kept free: never stood on.
        private const KwCellMark Kept = KwCellMark.Path | KwCellMark.Clear
            | KwCellMark.Lane | KwCellMark.Access;

        /// <summary>
        /// A cell qualifies in one of two ways: it is ground at least as level as 0.94, or it is a
        /// deck marked Open. In either case, a cell carrying any Kept mark is refused.
        /// </summary>
        public static bool Standable(KwCell cell)
        {
            return ((cell.Kind == KwCellKind.Ground && cell.Up >= Level)
                    || (cell.Kind == KwCellKind.Deck && cell.Has(KwCellMark.Open)))
                && !cell.Has(Kept);
        }

        // A place a foot reaches: ground that is not too steep, and decks of every level.
        public static bool Walks(KwCell cell)
        {
            // Unlike Standable, this ignores the Kept marks, so paths and lanes still count as
            // walkable.
            return (cell.Kind == KwCellKind.Ground && cell.Up >= Walkable)
                || cell.Kind == KwCellKind.Deck;
        }

        /// <summary>
        /// Caps on the spreads, counted in steps from the seeds.
        /// </summary>
        private const int PathReach = 24;
        private const int WallReach = 12;

        private static sbyte[] Ways(int count)
        {
            var way = new sbyte[count];
            for (int k = 0; k < count; k++)
                way[k] = -1;
            return way;
        }

        private static List<int> PathSeeds(KwDecorArea area)
        {
            List<int> seeds = Marked(area.Grid, KwCellMark.Path);
            foreach (Vector3 way in area.Ways)
                Seed(area.Grid, way, seeds);
            foreach (Vector3 at in area.Entries)
                Seed(area.Grid, at, seeds);
            return seeds;
        }

        private static void Seed(KwDecorGrid grid, Vector3 at, List<int> seeds)
        {
            // Points outside the grid are skipped. A point landing on a cell already seeded is not
            // added twice.
            if (grid.CellOf(at, out int k) && !seeds.Contains(k))
                seeds.Add(k);
        }

        private static List<int> Marked(KwDecorGrid grid, KwCellMark mark)
        {
            var cells = new List<int>();
            for (int k = 0; k < grid.Cells.Length; k++)
                if (grid.Cells[k].Has(mark))
                    cells.Add(k);
            return cells;
        }

        // The dry dock's centre, the first yard, else the standable middle.
        private static Vector3 FindHeart(KwDecorArea area)
        {
            // The three sources are tried in a fixed order. The standable average is used only
            // when there is neither a dry dock nor a yard.
            if (area.DryDock is KwDecorBox dock)
                return dock.Centre;
            if (area.Yards.Count > 0)
                return area.Yards[0];
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int k = 0; k < area.Grid.Cells.Length; k++)
            {
                if (!Standable(area.Grid.Cells[k]))
                    continue;
                sum += area.Grid.On(k);
                count++;
            }
            // The average includes each cell's level, so for standable cells at (0,1,0) and
            // (2,3,0) the heart is (1,2,0). The grid centre is used only when no cell is
            // standable.
            return count > 0 ? sum / count : area.Grid.Centre;
        }

        private static List<Vector3> FindEntrances(KwDecorArea area)
        {
            var on = new List<Vector3>(area.Entries);
            KwDecorGrid grid = area.Grid;
            // Every fourth cell along each of the four border lines is checked. With N = 10, those
            // are t = 0, 4 and 8, giving twelve border cells.
            for (int t = 0; t < grid.N; t += 4)
            {
                int[] ends =
                {
                    grid.Index(t, 0), grid.Index(t, grid.N - 1),
                    grid.Index(0, t), grid.Index(grid.N - 1, t)
                };
                foreach (int k in ends)
                    if (grid.Cells[k].Has(KwCellMark.Path))
                        on.Add(grid.On(k));
            }
            // When there are neither entries nor path cells on the border, the area's ways are
            // used instead. These may also be empty.
            return on.Count > 0 ? on : new List<Vector3>(area.Ways);
        }

        private static (float Low, float High) Heights(KwDecorGrid grid)
        {
            float low = float.MaxValue;
            float high = float.MinValue;
            foreach (KwCell cell in grid.Cells)
            {
                if (!Walks(cell))
                    continue;
                low = Mathf.Min(low, cell.Y);
                high = Mathf.Max(high, cell.Y);
            }
            // When no cell walks, low stays at MaxValue and high at MinValue, so low > high and
            // both fall back to the grid centre's height.
            return low <= high ? (low, high) : (grid.Centre.y, grid.Centre.y);
        }
    }
}
