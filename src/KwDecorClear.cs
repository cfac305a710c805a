/*
 * Turns the area's ways and entries into walkway strips added to Kept, and stamps boxes onto the
 * grid as cells marked Clear. Ways links each end to up to two nearest neighbours within 18 units.
 * Mark sets the Clear flag on every cell whose grid.At point lies inside a box, scanning only the
 * cell range that box can touch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Keeps walkways between entries and ways free of decoration.</summary>
    public static class KwDecorClear
    {
        private const float WayHalf = 0.8f;
        private const float WayReach = 18f;

        /// <summary>Joins every end to its two nearest neighbours within reach by a kept strip.</summary>
        public static void Ways(KwDecorArea area)
        {
            List<Vector3> ends = new List<Vector3>(area.Ways);
            ends.AddRange(area.Entries);
            // This is a fixed copy to iterate over, because ends is sorted again for each end.
            Vector3[] all = ends.ToArray();

            for (int i = 0; i < all.Length; i++)
            {
                Vector3 end = all[i];
                // Sorting by horizontal distance puts the end itself at index 0, so neighbours
                // start at 1; a duplicate point can take index 0 instead and yield a zero-length
                // strip.
                ends.Sort((a, b) => Flat(a - end).CompareTo(Flat(b - end)));

                // At most two neighbours are taken, and a pair is met from both of its ends, so
                // its strip can be added twice.
                for (int j = 1; j < Mathf.Min(3, ends.Count); j++)
                {
                    if (Flat(ends[j] - end) <= WayReach * WayReach)
                    {
                        area.Kept.Add(Between(end, ends[j]));
                    }
                }
            }
        }

        private static float Flat(Vector3 d)
        {
            return d.x * d.x + d.z * d.z;
        }

        private static KwDecorBox Between(Vector3 a, Vector3 b)
        {
            Vector3 along = new Vector3(b.x - a.x, 0f, b.z - a.z);
            // This is horizontally perpendicular to the line between the ends; when the ends
            // coincide it is zero, and the box falls back to world right.
            Vector3 right = new Vector3(along.z, 0f, -along.x);
            // The strip is 1.6 wide and as long as the gap between the two ends.
            return new KwDecorBox((a + b) / 2f, right, WayHalf, along.magnitude / 2f);
        }

        public static void Mark(KwDecorGrid grid, List<KwDecorBox> boxes)
        {
            foreach (KwDecorBox box in boxes)
            {
                Mark(grid, box);
            }
        }

        private static void Mark(KwDecorGrid grid, KwDecorBox box)
        {
            (int minX, int minZ, int maxX, int maxZ) = Reach(grid, box);

            for (int z = minZ; z < maxZ; z++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    if (box.Contains(grid.At(x, z)))
                    {
                        grid.Cells[grid.Index(x, z)].Marks |= KwCellMark.Clear;
                    }
                }
            }
        }

        /// <summary>The range of grid cells the box can touch, clamped to the grid.</summary>
        private static (int, int, int, int) Reach(KwDecorGrid grid, KwDecorBox box)
        {
            Vector3 offset = box.Centre - grid.Centre;
            // The offset is projected onto the grid's axes, shifted by grid.Half so the corner is
            // zero, and divided by 0.5.
            float x = (Vector3.Dot(offset, grid.Right) + grid.Half) / 0.5f;
            float z = (Vector3.Dot(offset, grid.Forward) + grid.Half) / 0.5f;
            // The radius is the box's half-diagonal in the same units plus one; halves of 0.8 and
            // 3 give 3.10 / 0.5 + 1 ≈ 7.2, which covers any turn of the box.
            float radius = Mathf.Sqrt(box.HalfX * box.HalfX + box.HalfZ * box.HalfZ) / 0.5f + 1f;
            int minX = Mathf.Max(0, Mathf.FloorToInt(x - radius));
            int minZ = Mathf.Max(0, Mathf.FloorToInt(z - radius));
            // The upper bounds are exclusive in the Mark loops and clamped to N, so a box near the
            // edge never indexes past the grid.
            int maxX = Mathf.Min(grid.N, Mathf.CeilToInt(x + radius));
            int maxZ = Mathf.Min(grid.N, Mathf.CeilToInt(z + radius));
            return (minX, minZ, maxX, maxZ);
        }
    }
}
