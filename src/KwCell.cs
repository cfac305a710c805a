/*
 * Holds one grid cell's kind, bit-flag marks, heights, region and floor piece; Walkable is true
 * only for Ground and Deck cells.
 */
using UnityEngine;

namespace Broadside
{
    public struct KwCell
    {
        public KwCellKind Kind;
        public KwCellMark Marks;
        public float Y;
        public float Up;
        public float Depth;
        public short Region;
        public sbyte Out;
        public float Water;
        public Piece Floor;

        public bool Has(KwCellMark mark)
        {
            // Any bit shared with mark counts, so passing several flags at once returns true if
            // any one is set.
            return (Marks & mark) != 0;
        }

        public bool Walkable => Kind == KwCellKind.Ground || Kind == KwCellKind.Deck;
    }
}
