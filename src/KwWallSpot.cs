/*
 * A wall contact found on the grid: the index of its cell, the point on the wall and the wall's
 * surface normal.
 */
using UnityEngine;

namespace Broadside
{
    public readonly struct KwWallSpot
    {
        public KwWallSpot(int cell, Vector3 point, Vector3 normal)
        {
            Cell = cell;
            Point = point;
            Normal = normal;
        }

        public int Cell { get; }

        public Vector3 Point { get; }

        public Vector3 Normal { get; }
    }
}
