/*
 * Collects the working data for decorating one grid: wall spots, entry, way and yard points, boxes
 * kept clear, existing boxes with a value each, an optional dry dock and fields, plus one
 * water-way byte per cell.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwDecorArea
    {
        public List<KwWallSpot> Walls { get; } = new List<KwWallSpot>();

        public List<Vector3> Entries { get; } = new List<Vector3>();

        public List<Vector3> Ways { get; } = new List<Vector3>();

        public List<Vector3> Yards { get; } = new List<Vector3>();

        public List<KwDecorBox> Kept { get; } = new List<KwDecorBox>();

        public List<(KwDecorBox, float)> Existing { get; } = new List<(KwDecorBox, float)>();

        public KwDecorArea(KwDecorGrid grid)
        {
            Grid = grid;
            WaterWay = new sbyte[grid.Cells.Length];

            for (int i = 0; i < WaterWay.Length; i++)
            {
                // -1 marks every cell as having no water way until something sets one, and the
                // array length matches the grid's cell count.
                WaterWay[i] = -1;
            }
        }

        public KwDecorGrid Grid { get; }

        public KwDecorBox? DryDock { get; set; }

        public sbyte[] WaterWay { get; }

        public KwDecorFields Fields { get; set; }
    }
}
