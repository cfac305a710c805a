/*
 * Maps a square of side 2·Half, turned by Yaw about the vertical, onto an N×N row-major cell
 * array. It converts between world points, fractional cell coordinates and flat indices.
 * Directions 0 to 3 mean right, forward, left and back along the grid's own axes, and Next, Dir,
 * DirOf, YawOf and Back all share that numbering.
 */
using UnityEngine;

namespace Broadside
{
    /// An area's ground, cut into square cells: what stands under each one and how
    /// it is marked.
    public sealed class KwDecorGrid
    {
        public const float Step = 0.5f;

        public KwDecorGrid(Vector3 centre, float yaw, float half)
        {
            Centre = centre;
            Yaw = yaw;
            Half = half;
            // Rounded and kept at least 2. For example, half = 10 gives 2·10/0.5 = 40 cells a
            // side, and a tiny half still yields a 2×2 grid.
            N = Mathf.Max(2, Mathf.RoundToInt(2f * half / Step));
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Right = rot * Vector3.right;
            Forward = rot * Vector3.forward;
            Cells = new KwCell[N * N];
            for (int k = 0; k < Cells.Length; k++)
                Cells[k] = new KwCell { Region = -1, Out = -1, Water = 16f, Up = 1f };
        }

        public Vector3 Centre { get; }
        public float Yaw { get; }
        public float Half { get; }
        public int N { get; }
        public Vector3 Right { get; }
        public Vector3 Forward { get; }
        public KwCell[] Cells { get; }

        public int Index(int i, int j) { return j * N + i; }

        public bool Inside(int i, int j) { return i >= 0 && j >= 0 && i < N && j < N; }

        public Vector3 At(int i, int j)
        {
            // Returns the cell's centre at the grid's base height. Cell (0,0) lies 0.25 in from
            // the corner at -Half on both axes.
            return Centre + Right * ((i + 0.5f) * Step - Half)
                          + Forward * ((j + 0.5f) * Step - Half);
        }

        public Vector3 At(int index) { return At(index % N, index / N); }

        public Vector3 On(int index)
        {
            Vector3 point = At(index);
            point.y = Cells[index].Y;
            return point;
        }

        /// <summary>
        /// Gives continuous cell coordinates. CellOf floors the same values, so a point at (3.7,
        /// 1.2) falls in cell i = 3, j = 1.
        /// </summary>
        public Vector2 Coords(Vector3 point)
        {
            Vector3 d = point - Centre;
            return new Vector2((Vector3.Dot(d, Right) + Half) / Step,
                               (Vector3.Dot(d, Forward) + Half) / Step);
        }

        public bool CellOf(Vector3 point, out int index)
        {
            Vector3 d = point - Centre;
            int i = Mathf.FloorToInt((Vector3.Dot(d, Right) + Half) / Step);
            int j = Mathf.FloorToInt((Vector3.Dot(d, Forward) + Half) / Step);
            // A point exactly on the far border has a coordinate of N, so it is outside here even
            // though Contains accepts it.
            index = Inside(i, j) ? Index(i, j) : -1;
            return index >= 0;
        }

        // The four ways across one grid line: right, forward, left, back.
        private static readonly int[] DI = { 1, 0, -1, 0 };
        private static readonly int[] DJ = { 0, 1, 0, -1 };

        public int Next(int index, int dir)
        {
            int i = index % N + DI[dir];
            int j = index / N + DJ[dir];
            // Returns -1 when the step would leave the grid, for example going left from column 0.
            return Inside(i, j) ? Index(i, j) : -1;
        }

        public Vector3 Dir(int dir)
        {
            switch (dir)
            {
                case 0: return Right;
                case 1: return Forward;
                case 2: return -Right;
                default: return -Forward;
            }
        }

        public int DirOf(Vector3 way)
        {
            float x = Vector3.Dot(way, Right);
            float z = Vector3.Dot(way, Forward);
            // The larger axis component wins, and a tie goes to the right/left axis. A way of (1,
            // 0, 1) in grid axes gives 0.
            if (Mathf.Abs(x) >= Mathf.Abs(z))
                return x >= 0f ? 0 : 2;
            return z >= 0f ? 1 : 3;
        }

        public bool Contains(Vector3 point)
        {
            Vector3 d = point - Centre;
            return Mathf.Abs(Vector3.Dot(d, Right)) <= Half
                && Mathf.Abs(Vector3.Dot(d, Forward)) <= Half;
        }

        public float YawOf(int dir)
        {
            switch (dir)
            {
                // Forward keeps Yaw, and each quarter turn clockwise adds 90. The result is not
                // wrapped, so it can exceed 360.
                case 0: return Yaw + 90f;
                case 1: return Yaw;
                case 2: return Yaw + 270f;
                default: return Yaw + 180f;
            }
        }

        /// <summary>
        /// Reverses a direction by adding two, modulo four; for example, 3 (back) gives 1
        /// (forward).
        /// </summary>
        public static int Back(int dir) { return (dir + 2) & 3; }
    }
}
