using UnityEngine;

namespace Broadside
{
    /// <summary>A place a decoration can stand.</summary>
    public readonly struct KwSlot
    {
        /// <summary>
        /// reach defaults to 0 for slots that carry no fitting reach.
        /// </summary>
        public KwSlot(KwDecorPlace place, int cell, Vector3 at, Vector3 back, bool pushed, short region, float reach = 0f)
        {
            this.Place = place;
            this.Cell = cell;
            this.At = at;
            this.Back = back;
            this.Pushed = pushed;
            this.Region = region;
            this.Reach = reach;
        }

        /// <summary>How the piece goes.</summary>
        public KwDecorPlace Place { get; }

        /// <summary>The grid cell the spot belongs to.</summary>
        public int Cell { get; }

        /// <summary>Where the piece goes; for a push this is the point on the thing it presses.</summary>
        public Vector3 At { get; }

        /// <summary>The way a pushed piece rests against what is behind it.</summary>
        public Vector3 Back { get; }

        /// <summary>
        /// A pushed mooring post on a deck is tested by its own boxes when it is placed.
        /// </summary>
        public bool Pushed { get; }

        /// <summary>The open ground the spot is in.</summary>
        public short Region { get; }

        /// <summary>How far out from its edge a fitting at this spot may stand.</summary>
        public float Reach { get; }
    }
}
