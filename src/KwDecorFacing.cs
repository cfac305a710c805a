using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A scene's front: seaward, along the path, toward the heart of the area, toward a slip, or the
    /// most open side; one of the four grid directions, or -1 when there is none.
    /// </summary>
    public static class KwDecorFacing
    {
        private const float Out = 4.5f;   // in front of a cell's middle
        private const float Half = 3f;    // half a square scene
        private const float SlipWater = 8f;   // a slip cell deeper than this is out at sea

        /// <summary>
        /// Water: the cell's water way. Path: the cell's path way, else the most open side. Heart:
        /// toward the area's heart. Slip: see <see cref="Slip"/>. Anything else: the most open side.
        /// </summary>
        public static int Of(KwDecorLayout layout, KwFacing facing, int cell)
        {
            var area = layout.Area;
            switch (facing)
            {
                case KwFacing.Water:
                    return area.WaterWay[cell];
                case KwFacing.Path:
                    return area.Fields.PathWay[cell] >= 0 ? area.Fields.PathWay[cell] : Open(area, cell);
                case KwFacing.Heart:
                    return Toward(area.Grid, cell, area.Fields.Heart);
                case KwFacing.Slip:
                    return Slip(area, cell);
                default:
                    return Open(area, cell);
            }
        }

        // The water way when the water is shallow enough, else toward the dry dock if there is one.
        private static int Slip(KwDecorArea area, int cell)
        {
            // Shallow water uses the water way; a cell with no water way, or deeper than 8, falls
            // through to the dry dock.
            if (area.WaterWay[cell] >= 0 && area.Grid.Cells[cell].Water <= SlipWater)
                return area.WaterWay[cell];
            return area.DryDock is { } dock ? Toward(area.Grid, cell, dock.Centre) : -1;
        }

        private static int Toward(KwDecorGrid grid, int cell, Vector3 at)
        {
            var v = at - grid.On(cell);
            // A target less than 1 unit from the cell's middle across the ground gives no
            // direction (-1).
            return v.x * v.x + v.z * v.z < 1f ? -1 : grid.DirOf(v);
        }

        private static int Open(KwDecorArea area, int cell)
        {
            var grid = area.Grid;
            var on = grid.On(cell);
            var inward = area.Fields.Heart - on;
            var best = -1;
            var bestBlocked = float.MaxValue;
            for (var dir = 0; dir < 4; dir++)
            {
                // A hair's bias toward the heart when two sides are equally open.
                var score = Blocked(area, on + grid.Dir(dir) * Out) -
                    0.01f * Vector3.Dot(grid.Dir(dir), inward.normalized);
                if (score < bestBlocked) { bestBlocked = score; best = dir; }
            }
            return best;
        }

        /// <summary>
        /// Not-walkable cells across the square footprint around a spot; cells off the grid count as
        /// blocked.
        /// </summary>
        private static int Blocked(KwDecorArea area, Vector3 middle)
        {
            var grid = area.Grid;
            var c = grid.Coords(middle);
            // pad is 6, so the square is 12 by 12 cells, which is 144 = 4 * pad * pad.
            var pad = Mathf.RoundToInt(Half * 2f);
            var i0 = Mathf.RoundToInt(c.x) - pad;
            var j0 = Mathf.RoundToInt(c.y) - pad;
            var i1 = i0 + 2 * pad;
            var j1 = j0 + 2 * pad;
            // Despite its name, this is the part of the square that lies inside the grid. 144
            // minus it is the number of cells off the grid, and these are counted as blocked.
            // Example: a square from column -3 to 9, fully inside by rows, has 9 * 12 = 108 cells
            // inside, so 36 are added.
            var outside =
                Mathf.Max(0, Mathf.Min(grid.N, i1) - Mathf.Max(0, i0)) *
                Mathf.Max(0, Mathf.Min(grid.N, j1) - Mathf.Max(0, j0));
            // The Walk table flags cells that cannot be walked, so Count gives the blocked cells
            // that lie on the grid.
            return area.Fields.Walk.Count(i0, j0, i1, j1) + 4 * pad * pad - outside;
        }
    }
}
