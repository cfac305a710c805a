/*
 * Reads a decorating grid into connected floor regions and marks each floor cell by its role for
 * placing decor. Regions are flood-filled over deck and covered cells of near-equal height, small
 * ones are dissolved, and each remaining one is judged flush with its surroundings or raised.
 * Flush regions get only Path or Open, while raised ones get an outward direction and Lane, Band
 * or Open marks from the runs of region cells through each cell. Edges then tags band cells that
 * face a drop or water, and Access marks walkable cells near where a raised region can be stepped
 * onto and reports each such region's mean step-on point. Beyond is the neighbour test all of
 * these share.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public static class KwDecorDecks
    {
        /// <summary>
        /// Rise is the largest height difference that still joins neighbours into one region;
        /// StepOn the largest that counts as stepping across rather than a drop or a rise.
        /// </summary>
        const float Rise = 0.35f;
        const float StepOn = 0.6f;

        const float LaneHalf = 0.8f;

        const float EdgeRow = 0.5f;

        /// <summary>
        /// Cells whose run end or drop-off tip lies within this distance get Band.
        /// </summary>
        const float Band = 1.75f;

        const float OpenRun = 8f;

        const float TipReach = 1.5f;
        const float AccessReach = 1.5f;

        const float FlushPath = 4.5f;
        const float Step = KwDecorGrid.Step;

        /// <summary>
        /// Regions with fewer deck cells than this are dissolved; covered cells do not count toward
        /// it.
        /// </summary>
        const int MinCells = 12;

        enum Past { Same, Drop, WaterDrop, Step, Neutral, Side }

        public static void Read(KwDecorGrid grid, List<Vector3> entries)
        {
            // Regions must be labelled first, since Flush and the runs both key on Region.
            List<int> sizes = Regions(grid);
            bool[] flush = Flush(grid, sizes.Count);
            int cells = grid.Cells.Length;

            int[] acrossX = new int[cells], alongX = new int[cells];
            int[] acrossZ = new int[cells], alongZ = new int[cells];

            // Shape reads the first array of each pair as the length of the run through the cell
            // and the second as the cell's place in it.
            KwDecorRuns.Along(grid, 0, k => grid.Cells[k].Region, acrossX, alongX);
            KwDecorRuns.Along(grid, 1, k => grid.Cells[k].Region, acrossZ, alongZ);

            for (int k = 0; k < cells; k++)
            {
                short r = grid.Cells[k].Region;

                // Cells with no region get no marks here.
                if (r >= 0 && flush[r])
                {
                    grid.Cells[k].Marks |= Boardwalk(acrossX[k], acrossZ[k]) ? KwCellMark.Path : KwCellMark.Open;
                }
                else if (r >= 0)
                {
                    Shape(grid, k, acrossX[k], alongX[k], acrossZ[k], alongZ[k]);
                }
            }

            // Edges relies on Out and Band from Shape, so it must follow the loop.
            Edges(grid);

            Access(grid, flush, entries);
        }

        /// <summary>
        /// A flush cell is path where its runs are narrow and long: runs of 4 and 12 give a path,
        /// since 4 ≤ 4.5 and 12 ≥ 10, while 4 by 8 is open.
        /// </summary>
        static bool Boardwalk(int rx, int rz)
        {
            return Mathf.Min(rx, rz) * KwDecorGrid.Step <= FlushPath && Mathf.Max(rx, rz) >= 2.5f * Mathf.Min(rx, rz);
        }

        static bool Floored(KwCell cell)
        {
            return cell.Kind == KwCellKind.Deck || cell.Has(KwCellMark.Cover);
        }

        /// <summary>
        /// Regions are numbered in scan order as indexes into sizes; dissolving one clears its
        /// cells but keeps its number, so ids and sizes.Count stay aligned.
        /// </summary>
        static List<int> Regions(KwDecorGrid grid)
        {
            List<int> sizes = new List<int>();

            for (int k = 0; k < grid.Cells.Length; k++)
            {
                if (Floored(grid.Cells[k]) && grid.Cells[k].Region < 0)
                {
                    sizes.Add(Fill(grid, k, (short)sizes.Count));
                }
            }

            for (int k = 0; k < grid.Cells.Length; k++)
            {
                ref KwCell cell = ref grid.Cells[k];

                if (cell.Region >= 0 && sizes[cell.Region] < MinCells)
                {
                    cell.Region = -1;

                    // Deck cells of a dissolved region become Blocked, so later steps treat them
                    // as obstacles; covered cells keep their kind.
                    if (cell.Kind == KwCellKind.Deck)
                    {
                        cell.Kind = KwCellKind.Blocked;
                    }
                }
            }

            return sizes;
        }

        /// <summary>
        /// Labels a cell when it is pushed, not popped, so a cell reachable from several neighbours
        /// is pushed once. The returned size counts only deck cells, which Regions compares with
        /// MinCells.
        /// </summary>
        static int Fill(KwDecorGrid grid, int seed, short id)
        {
            Stack<int> pending = new Stack<int>();

            grid.Cells[seed].Region = id;

            int size = 0;

            pending.Push(seed);

            while (pending.Count > 0)
            {
                int k = pending.Pop();

                size += grid.Cells[k].Kind == KwCellKind.Deck ? 1 : 0;

                for (int dir = 0; dir < 4; dir++)
                {
                    int next = grid.Next(k, dir);

                    if (next >= 0
                        && grid.Cells[next].Region < 0
                        && Floored(grid.Cells[next])
                        && Mathf.Abs(grid.Cells[next].Y - grid.Cells[k].Y) <= Rise)
                    {
                        grid.Cells[next].Region = id;
                        pending.Push(next);
                    }
                }
            }

            return size;
        }

        /// <summary>
        /// Per region, count tallies sides that fall away (Drop or WaterDrop) and drops tallies
        /// Step sides; grid-border sides count for neither. A region is flush with no falling sides
        /// or with more Step sides than falling ones: 14 against 10 is flush, 3 against 20 is
        /// raised.
        /// </summary>
        static bool[] Flush(KwDecorGrid grid, int regions)
        {
            int[] count = new int[regions];
            int[] drops = new int[regions];

            for (int k = 0; k < grid.Cells.Length; k++)
            {
                short r = grid.Cells[k].Region;

                for (int dir = 0; r >= 0 && dir < 4; dir++)
                {
                    Past past = Beyond(grid, k, dir);

                    count[r] += past == Past.Drop || past == Past.WaterDrop ? 1 : 0;
                    drops[r] += past == Past.Step ? 1 : 0;
                }
            }

            bool[] flush = new bool[regions];

            for (int r = 0; r < regions; r++)
            {
                flush[r] = count[r] == 0 || drops[r] > count[r];
            }

            return flush;
        }

        /// <summary>
        /// Works from the narrower of the cell's two runs, X on a tie: depth is the distance from
        /// the cell's centre to that run's nearer end, and tip the distance along the other run,
        /// found by Tip, which counts only when a drop lies past that end. Out takes back when tip
        /// is no more than depth, else away, and Tip marks those cells.
        /// </summary>
        static void Shape(KwDecorGrid grid, int k, int rx, int px, int rz, int pz)
        {
            bool x = rx <= rz;

            int across = x ? rx : rz;
            int spot = x ? px : pz;
            int other = x ? rz : rx;
            int down = x ? pz : px;

            // True when the cell is no farther from the run's first cell than from its last, which
            // picks the nearer end.
            bool drop = spot <= across - 1 - spot;
            bool twice = down <= other - 1 - down;

            int away = x ? (drop ? 2 : 0) : (drop ? 3 : 1);
            int back = x ? (twice ? 3 : 1) : (twice ? 2 : 0);

            // In a 5-cell run at place 1, depth is (min(1, 3) + 0.5) steps = 1.5 steps.
            float depth = (Mathf.Min(spot, across - 1 - spot) + 0.5f) * KwDecorGrid.Step;
            float tip = Tip(grid, k, back, Mathf.Min(down, other - 1 - down));

            ref KwCell cell = ref grid.Cells[k];

            cell.Out = (sbyte)(tip <= depth ? back : away);
            cell.Marks |= tip <= depth ? KwCellMark.Tip : KwCellMark.None;

            // Lane needs depth beyond half, placing the cell near the run's middle: 6 across gives
            // half 3 - 0.8 = 2.2, and narrow runs fall back to one step. Lane beats Band, which
            // beats Open.
            float half = Mathf.Max(across * KwDecorGrid.Step / 2f - LaneHalf, KwDecorGrid.Step);

            if (depth > half && tip > TipReach)
            {
                cell.Marks |= KwCellMark.Lane;
            }
            else if (Mathf.Min(depth, tip) <= KwDecorDecks.Band)
            {
                cell.Marks |= KwCellMark.Band;
            }
            else if (across * KwDecorGrid.Step >= OpenRun && other * KwDecorGrid.Step >= OpenRun)
            {
                cell.Marks |= KwCellMark.Open;
            }
        }

        /// <summary>
        /// Walks the given number of cells in dir; leaving the grid, or ending anywhere but at a
        /// drop, yields float.MaxValue, meaning no tip. Two cells to a drop give 2.5 steps.
        /// </summary>
        static float Tip(KwDecorGrid grid, int k, int dir, int cells)
        {
            int to = k;

            for (int walked = 0; walked < cells && to >= 0; walked++)
            {
                to = grid.Next(to, dir);
            }

            Past past = to >= 0 ? Beyond(grid, to, dir) : Past.Side;

            return past != Past.Drop && past != Past.WaterDrop
                ? float.MaxValue
                : (cells + 0.5f) * KwDecorGrid.Step;
        }

        /// <summary>
        /// Only deck cells with Out set and Band are tested, so covered, lane and open cells never
        /// become edges. Neutral, such as a rise or a low obstacle, counts as an edge too; water
        /// beyond also marks shore.
        /// </summary>
        static void Edges(KwDecorGrid grid)
        {
            for (int k = 0; k < grid.Cells.Length; k++)
            {
                ref KwCell cell = ref grid.Cells[k];

                if (cell.Kind != KwCellKind.Deck || cell.Out < 0 || !cell.Has(KwCellMark.Band))
                {
                    continue;
                }

                Past past = Beyond(grid, k, cell.Out);

                if (past == Past.Drop || past == Past.WaterDrop || past == Past.Neutral)
                {
                    cell.Marks |= KwCellMark.Edge;
                }

                if (past == Past.WaterDrop)
                {
                    cell.Marks |= KwCellMark.WaterEdge | KwCellMark.Shore;
                }
            }
        }

        /// <summary>
        /// Seeds are cells of raised regions with a Step neighbour. Spread grows from them over
        /// walkable cells for round(AccessReach / Step) cells, and each cell it reaches gets
        /// Access. Each raised region with seeds adds one entry: the mean of its seed positions.
        /// </summary>
        static void Access(KwDecorGrid grid, bool[] flush, List<Vector3> entries)
        {
            List<int> seeds = new List<int>();
            Dictionary<short, (Vector3 sum, int count)> ways = new Dictionary<short, (Vector3, int)>();

            for (int k = 0; k < grid.Cells.Length; k++)
            {
                short r = grid.Cells[k].Region;

                if (r < 0 || flush[r] || !SteppedOn(grid, k))
                {
                    continue;
                }

                seeds.Add(k);

                (Vector3 sum, int count) = ways.TryGetValue(r, out (Vector3, int) prior) ? prior : (Vector3.zero, 0);

                ways[r] = (sum + grid.On(k), count + 1);
            }

            int[] spread = KwDecorRuns.Spread(grid, seeds, k => grid.Cells[k].Walkable, Mathf.RoundToInt(AccessReach / KwDecorGrid.Step));

            for (int k = 0; k < spread.Length; k++)
            {
                grid.Cells[k].Marks |= spread[k] >= 0 ? KwCellMark.Access : KwCellMark.None;
            }

            foreach ((Vector3 sum, int count) in ways.Values)
            {
                entries.Add(sum / count);
            }
        }

        static bool SteppedOn(KwDecorGrid grid, int k)
        {
            for (int dir = 0; dir < 4; dir++)
            {
                if (Beyond(grid, k, dir) == Past.Step)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks run in a fixed order: off the grid, same region, water, void, then height. A
        /// Blocked neighbour is a drop only when more than StepOn lower, else Neutral; other cells
        /// within StepOn are Step, so ground 0.4 below is Step and 1 below is Drop. Two unlabelled
        /// cells compare as Same.
        /// </summary>
        static Past Beyond(KwDecorGrid grid, int k, int dir)
        {
            int next = grid.Next(k, dir);

            if (next < 0)
            {
                return Past.Side;
            }

            KwCell here = grid.Cells[k];
            KwCell beyond = grid.Cells[next];

            if (beyond.Region == here.Region)
            {
                return Past.Same;
            }

            if (beyond.Kind == KwCellKind.Water)
            {
                return Past.WaterDrop;
            }

            if (beyond.Kind == KwCellKind.Void)
            {
                return Past.Drop;
            }

            float rise = beyond.Y - here.Y;

            if (beyond.Kind == KwCellKind.Blocked)
            {
                return rise < -KwDecorDecks.StepOn ? Past.Drop : Past.Neutral;
            }

            if (Mathf.Abs(rise) <= KwDecorDecks.StepOn)
            {
                return Past.Step;
            }

            return rise >= 0f ? Past.Neutral : Past.Drop;
        }
    }
}
