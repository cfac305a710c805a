using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// What lies in the ground: ways across, the sea and its edge, the walls.
    public static class KwDecorGround
    {
        public static void Read(KwDecorArea area)
        {
            // The order matters: Walls reads the Shore marks that Water sets.
            Paths(area.Grid);
            Water(area.Grid, area.WaterWay);
            Walls(area.Grid, area.Walls);
        }

        // Painted ground narrow enough along one of the grid's axes is a path.
        private const float PathWidth = 4.5f;

        private static void Paths(KwDecorGrid grid)
        {
            int n = grid.Cells.Length;
            int[] leftG = new int[n];
            int[] rightG = new int[n];
            int[] leftZ = new int[n];
            int[] rightZ = new int[n];
            KwDecorRuns.Along(grid, 0,
                k => grid.Cells[k].Has(KwCellMark.Paint) ? 0 : -1, leftG, rightG);
            KwDecorRuns.Along(grid, 1,
                k => grid.Cells[k].Has(KwCellMark.Paint) ? 0 : -1, leftZ, rightZ);

            // A painted cell becomes path when the smaller of its two Along counts, in metres, is
            // at most 4.5, which is 9 cells.
            for (int k = 0; k < n; k++)
                if (grid.Cells[k].Has(KwCellMark.Paint)
                    && Mathf.Min(leftG[k], leftZ[k]) * KwDecorGrid.Step <= PathWidth)
                    grid.Cells[k].Marks |= KwCellMark.Path;
        }

        // Each cell's distance from the water, spread out from the water's cells; the
        // shore keeps the way toward it.
        private static void Water(KwDecorGrid grid, sbyte[] toward)
        {
            var seeds = new List<int>();
            for (int k = 0; k < grid.Cells.Length; k++)
                if (grid.Cells[k].Kind == KwCellKind.Water)
                    seeds.Add(k);
            // The reach is 32 steps (16 / 0.5).
            int[] steps = KwDecorRuns.Spread(grid, seeds, _ => true,
                Mathf.RoundToInt(Far / Step), toward);

            for (int k = 0; k < steps.Length; k++)
                Shore(grid, k, steps[k], toward[k]);
        }

        // The ground right at the water's edge is the shore, and a piece stands on it.
        private const float ShoreReach = 1.5f;

        // The deepest water still counted as shore, and how far the sea is spread at all.
        private const float Waterline = 0.4f;
        private const float Far = 16f;
        /// <summary>
        /// This must match KwDecorGrid.Step, or distances come out wrong.
        /// </summary>
        private const float Step = 0.5f;

        // Dry ground near the water is shore, facing the water; so is shallow water
        // beside dry ground, facing away from it.
        private static void Shore(KwDecorGrid grid, int k, int steps, sbyte toward)
        {
            ref KwCell cell = ref grid.Cells[k];
            // Cells the spread never reached keep 16, the same as the grid's starting value.
            cell.Water = steps >= 0 ? steps * Step : Far;
            // Ground within 3 steps (1.5 m) of water becomes shore.
            if (cell.Kind == KwCellKind.Ground && steps >= 0 && steps * Step <= ShoreReach)
            {
                cell.Marks |= KwCellMark.Shore;
                // A facing set earlier wins over the way toward the water.
                cell.Out = cell.Out >= 0 ? cell.Out : toward;
            }
            else if (cell.Kind == KwCellKind.Water && cell.Depth <= Waterline
                && BesideDry(grid, k, out int dir))
            {
                cell.Marks |= KwCellMark.Shore;
                // It faces away from the first dry neighbour, checked in the order right, forward,
                // left, back.
                cell.Out = (sbyte)KwDecorGrid.Back(dir);
            }
        }

        private static bool BesideDry(KwDecorGrid grid, int k, out int dir)
        {
            for (dir = 0; dir < 4; dir++)
            {
                int next = grid.Next(k, dir);
                if (next >= 0 && grid.Cells[next].Kind == KwCellKind.Ground)
                    return true;
            }
            return false;
        }

        // A wall's cell faces away from the wall unless it already faces somewhere.
        private static void Walls(KwDecorGrid grid, List<KwWallSpot> walls)
        {
            foreach (KwWallSpot spot in walls)
            {
                ref KwCell cell = ref grid.Cells[spot.Cell];
                // Shore ground keeps its water facing; other ground, or an open or path deck,
                // takes the wall's facing.
                bool beyond = cell.Kind == KwCellKind.Ground
                    ? !cell.Has(KwCellMark.Shore)
                    : cell.Has(KwCellMark.Open) || cell.Has(KwCellMark.Path);
                if (cell.Out < 0 || beyond)
                    cell.Out = (sbyte)grid.DirOf(-spot.Normal);
            }
        }
    }
}
