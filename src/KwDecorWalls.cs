using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Walls found from the grid: from every second walkable cell in both directions, a ray is cast
    /// each of the four ways at a fixed height; an upright face of a tall building piece within reach
    /// is kept as a wall spot and the cell is marked.
    /// </summary>
    public static class KwDecorWalls
    {
        private const float Height = 1.2f;
        private const float Reach = 0.9f;
        private const float Upright = 0.3f;   // a wall's face is at most this far from upright
        private const float Tall = 1.4f;      // a wall's collider is at least this tall

        /// <summary>
        /// Only cells from to to-1 are read, so the work can be split over several calls.
        /// </summary>
        public static void Read(KwDecorGrid grid, int from, int to, List<KwWallSpot> spots)
        {
            for (var i = from; i < to; i++)
                if (i % grid.N % 2 == 0 && i / grid.N % 2 == 0 && grid.Cells[i].Walkable)
                    Cast(grid, i, spots);
        }

        private static void Cast(KwDecorGrid grid, int k, List<KwWallSpot> spots)
        {
            // Rays start 1.2 above the cell's middle and reach 0.9.
            var from = grid.On(k) + Vector3.up * Height;
            for (var dir = 0; dir < 4; dir++)
            {
                if (!Physics.Raycast(from, grid.Dir(dir), out var hit, Reach, KwDecorSurface.PieceMask,
                        QueryTriggerInteraction.Ignore)) continue;
                var piece = hit.collider.GetComponentInParent<Piece>();
                // Only faces with a normal's y of at most 0.3 in size count as upright.
                if (Mathf.Abs(hit.normal.y) > Upright || piece == null || !WallLike(piece, hit.collider)) continue;

                // The normal is laid flat, because hung pieces are turned to face straight into
                // the wall.
                var normal = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                spots.Add(new KwWallSpot(k, hit.point, normal));
                // A cell can be marked by up to four walls; each hit adds its own spot.
                grid.Cells[k].Marks |= KwCellMark.Wall;
            }
        }

        private static bool WallLike(Piece piece, Collider collider) =>
            piece.GetComponent<WearNTear>() != null && collider.bounds.size.y >= Tall &&
                !KwDecorSurface.Obstacle(piece) && !KwDecorSurface.Decoration(piece) &&
                !KwDecorKeepClear.DryDock(piece.name);
    }
}
