using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Broadside
{
    /// The stretches of deck edge a guard rests on: maximal runs of impressed edge cells
    /// with nothing painted beyond them, still and off every path.
    public static class KwDecorEdges
    {
        private const KwCellMark Kept = KwCellMark.Path | KwCellMark.Clear
            | KwCellMark.Lane | KwCellMark.Access;

        // Neighbouring cells further apart in level than this start a new stretch.
        private const float Level = 0.15f;

        /// Every such stretch of one area's grid. An edge cell's beyond lies one grid
        /// line over, so a run is a contiguous line of cells.
        public static List<KwEdgeRun> Runs(KwDecorArea area)
        {
            var grid = area.Grid;
            var lines = new Dictionary<long, List<int>>();
            for (int k = 0; k < grid.Cells.Length; k++)
            {
                KwCell cell = grid.Cells[k];
                if (cell.Kind != KwCellKind.Deck || !cell.Has(KwCellMark.Edge)
                    || !cell.Has(KwCellMark.Band) || cell.Out < 0 || cell.Has(Kept))
                    continue;
                // A line runs across the facing, so facing right or left (even) keys on the column
                // i = k % N, and facing forward or back keys on the row j = k / N.
                int along = cell.Out % 2 == 0 ? k % grid.N : k / grid.N;
                long key = ((long)cell.Region << 24) | ((long)cell.Out << 20) | (uint)along;
                if (!lines.TryGetValue(key, out var line))
                    lines[key] = line = new List<int>();
                // Cells are visited in rising index, so each line's list comes out sorted and
                // Split can test neighbours by difference alone.
                line.Add(k);
            }

            var runs = new List<KwEdgeRun>();
            foreach (var line in lines.Values)
                Split(grid, line, runs);
            return runs;
        }

        // A line broken by a gap or a level step is several stretches.
        private static void Split(KwDecorGrid grid, List<int> line, List<KwEdgeRun> runs)
        {
            int outDir = grid.Cells[line[0]].Out;
            int along = outDir % 2 == 0 ? 1 : 0;
            // Along a column neighbours differ by N, along a row by 1.
            int step = along == 1 ? grid.N : 1;
            var piece = new List<int> { line[0] };
            // The loop runs one past the end so that the else branch flushes the last piece.
            for (int n = 1; n <= line.Count; n++)
            {
                if (n < line.Count && line[n] - line[n - 1] == step
                    && Mathf.Abs(grid.Cells[line[n]].Y - grid.Cells[line[n - 1]].Y) <= Level)
                    piece.Add(line[n]);
                else
                {
                    runs.Add(Make(grid, piece, outDir, along));
                    if (n < line.Count)
                        piece = new List<int> { line[n] };
                }
            }
        }

        // A stretch is at the water, or at a tip, when most of its cells are.
        private static KwEdgeRun Make(KwDecorGrid grid, List<int> cells, int outDir, int along)
        {
            int wet = cells.FindAll(k => grid.Cells[k].Has(KwCellMark.WaterEdge)).Count;
            int tips = cells.FindAll(k => grid.Cells[k].Has(KwCellMark.Tip)).Count;
            // Each flag needs a strict majority: 2 of 4 cells counts as neither wet nor a tip.
            return new KwEdgeRun(grid.Cells[cells[0]].Region, outDir, along,
                wet * 2 > cells.Count, tips * 2 > cells.Count, cells).Measured(grid);
        }
    }
}
