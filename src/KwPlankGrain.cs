using UnityEngine;

namespace Broadside
{
    /// <summary>The woodgrain of a plank, in metres across and along the face.</summary>
    public static class KwPlankGrain
    {
        /// <summary>How much of the endless wood tile one metre of face spans.</summary>
        public const float PerMetre = 0.5f;
        public const int Outside = 0;
        public const int Inside = 1;
        public const int Lining = 2;
        public const int Leaf = 3;

        /// <summary>Where in the wood a kind of plank lies: that, not the board number alone, is what
        /// has two boards, laid on top of each other, come out the way two beside each other do.</summary>
        public static Vector2 Shift(int board, int kind)
            => new Vector2(Frac(board * 0.618f + kind * 0.37f) * 7f, Frac(board * 0.414f + kind * 0.73f) * 37f);

        /// <summary>The woodgrain at one metre of the face, across and along.</summary>
        public static Vector2 At(float along, float across, Vector2 shift)
            => new Vector2(along * PerMetre + shift.x, across * PerMetre + shift.y);

        private static float Frac(float x) => x - Mathf.Floor(x);
    }
}
