using UnityEngine;

namespace Broadside
{
    /// What a prefab needs of its ground: its size and the places it may go.
    public sealed class KwDecorFit
    {
        public KwDecorFit(float width, float depth, float height, KwDecorPlace places)
        {
            Width = width;
            Depth = depth;
            Height = height;
            Places = places;
        }

        public float Width { get; }
        public float Depth { get; }
        public float Height { get; }
        public KwDecorPlace Places { get; }

        /// <summary>
        /// True when any one of the given places is allowed, not only when all of them are.
        /// </summary>
        public bool In(KwDecorPlace place) { return (Places & place) != 0; }
        /// <summary>
        /// True for any fit that allows the edge or a wall, even alongside other places.
        /// </summary>
        public bool Hangs { get { return (Places & (KwDecorPlace.Edge | KwDecorPlace.Wall)) != 0; } }

        /// Metres kept clear of anything already placed here.
        public float Spacing { get; set; } = 0.6f;

        /// How deep into the water a piece in the shallows may stand.
        public float MaxDepth { get; set; } = 1.6f;

        /// How high above the slot's level a blocked cell may still lie under the piece.
        public float Lift { get; set; } = 0.4f;

        /// May stand on a path, lane or access cell.
        public bool InPath { get; set; }

        /// May stand at the waterline on a shore.
        public bool Wet { get; set; }
    }
}
