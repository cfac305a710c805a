using System;

namespace Broadside
{
    /// <summary>
    /// A table of one flag per grid cell, with a running sum under every square: asking how many
    /// cells of a rectangle are flagged is four lookups, whatever its size.
    /// </summary>
    public sealed class KwDecorTable
    {
        private readonly int n;
        private readonly int[] sums;   // sums[j * (n + 1) + i]: the cells with col < i and row < j

        public KwDecorTable(KwDecorGrid grid, Func<int, bool> bad)
        {
            n = grid.N;
            sums = new int[(n + 1) * (n + 1)];
            for (var j = 0; j < n; j++)
            {
                var row = 0;
                for (var i = 0; i < n; i++)
                {
                    row += bad(grid.Index(i, j)) ? 1 : 0;
                    // Running sum of this row plus the total of the rows above. On a 2 by 2 grid
                    // with every cell flagged, the bottom-right entry is 2 + 2 = 4.
                    sums[(j + 1) * (n + 1) + i + 1] = sums[j * (n + 1) + i + 1] + row;
                }
            }
        }

        /// <summary>
        /// The flagged cells with i0 &lt;= col &lt; i1 and j0 &lt;= row &lt; j1, cut to the grid; an
        /// empty rectangle counts none.
        /// </summary>
        public int Count(int i0, int j0, int i1, int j1)
        {
            (i0, j0) = (Math.Max(0, i0), Math.Max(0, j0));
            (i1, j1) = (Math.Min(n, i1), Math.Min(n, j1));
            // The check comes after clipping, so a rectangle wholly off the grid counts 0.
            if (i1 <= i0 || j1 <= j0) return 0;
            var s = n + 1;
            // Inclusion and exclusion of the four corner sums. For the full 2 by 2 grid above:
            // sums[8] - sums[2] - sums[6] + sums[0] = 4 - 0 - 0 + 0 = 4.
            return sums[j1 * s + i1] - sums[j0 * s + i1] - sums[j1 * s + i0] + sums[j0 * s + i0];
        }

        /// <summary>
        /// None of the rectangle is flagged; with <paramref name="inside"/> it must also lie within
        /// the grid.
        /// </summary>
        public bool Clear(int i0, int j0, int i1, int j1, bool inside) =>
            (!inside || (i0 >= 0 && j0 >= 0 && i1 <= n && j1 <= n)) && Count(i0, j0, i1, j1) == 0;
    }
}
