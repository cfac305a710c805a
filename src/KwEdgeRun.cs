/*
 * Holds one run of edge cells of a single region, with the direction the edge faces (Out) and the
 * direction the run follows (Along), and turns distances along it into cells and points. Measured
 * sets Width to the median depth of the region behind the run; until then Width is 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwEdgeRun
    {
        public KwEdgeRun(short region, int outDir, int along, bool water, bool tip, List<int> cells)
        {
            Region = region;
            Out = outDir;
            Along = along;
            Water = water;
            Tip = tip;
            Cells = cells;
        }

        public float Width { get; private set; }

        public short Region { get; }
        public int Out { get; }
        public int Along { get; }
        public bool Water { get; }
        public bool Tip { get; }

        public List<int> Cells { get; }

        public float Length => Cells.Count * KwDecorGrid.Step;

        /// <summary>
        /// t counts from the run's start in grid units; values outside the run clamp to the first
        /// or last cell.
        /// </summary>
        public int CellAt(float t)
        {
            return Cells[Mathf.Clamp(Mathf.FloorToInt(t / KwDecorGrid.Step), 0, Cells.Count - 1)];
        }

        public KwEdgeRun Measured(KwDecorGrid grid)
        {
            List<float> widths = Cells.ConvertAll(k => Across(grid, k));
            // With an even count the upper middle is taken: depths 1, 3, 3, 4 give 3.
            widths.Sort();

            // Not the minimum, which a single stepped-down cell would be.
            Width = widths[widths.Count / 2];

            return this;
        }

        public float Across(KwDecorGrid grid, int k)
        {
            int back = KwDecorGrid.Back(Out);

            int cells = 0;

            // Counts k itself and each cell behind it, against Out, until the region or the grid
            // ends.
            for (int to = k; to >= 0 && grid.Cells[to].Region == Region; to = grid.Next(to, back))
            {
                cells++;
            }

            return cells * KwDecorGrid.Step;
        }

        public Vector3 PointAt(KwDecorGrid grid, float t)
        {
            int i = Mathf.Clamp(Mathf.FloorToInt(t / KwDecorGrid.Step), 0, Cells.Count - 1);

            // Offsets from the chosen cell's centre, so t outside the run extends the line: t of
            // minus one step lands 1.5 steps before the first cell's centre.
            return grid.On(Cells[i]) + grid.Dir(Along) * (t - (i + 0.5f) * KwDecorGrid.Step);
        }
    }
}
