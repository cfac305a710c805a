using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// One family of strips in an atlas: the top of its first row, the height
    /// of each row, how many rows there are, and their width across.
    /// </summary>
    public sealed class KwPierStrips
    {
        /// <summary>
        /// Strip i sits in row i / 2, in the left half when i is even. With top 16 and height 8,
        /// strip 5 has its corner at (512, 32).
        /// </summary>
        public KwPierStrips(int top, int height, int rows, float across)
        {
            Top = top;
            Height = height;
            Rows = rows;
            Across = across;
        }

        public int Top { get; }
        public int Height { get; }
        public int Rows { get; }
        public float Across { get; }

        /// <summary>How many strips the atlas holds: two to a row.</summary>
        public int Count => Rows * 2;

        /// <summary>The corner of strip i: two to a row, each half the atlas wide.</summary>
        public Vector2 Corner(int i) => new Vector2((i % 2) * KwPierAtlas.Length, Top + i / 2 * Height);
    }
}
