using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// Where a weapon puts the operator's body for one frame.<br/>
    /// Reaches are world positions; a null reach leaves that arm where the body puts it.
    /// </summary>
    public readonly struct OperatorPose
    {
        /// <summary>How far the body leans with the weapon.</summary>
        public readonly float Lean;

        /// <summary>How strongly the pose is applied, multiplied with the arms' own fade.</summary>
        public readonly float Hold;

        /// <summary>The left reach in world space, null leaving the arm hanging where the body puts it.</summary>
        public readonly Vector3? Left;

        /// <summary>The right reach in world space, null leaving the arm hanging where the body puts it.</summary>
        public readonly Vector3? Right;

        /// <summary>Place the body for this frame.</summary>
        public OperatorPose(float lean, Vector3? left, Vector3? right, float hold = 1f)
        {
            Lean = lean;
            Left = left;
            Right = right;
            // Hold defaults to 1, leaving only the arms' distance fade; a hold of 0.5 with a fade
            // of 0.8 applies 0.4.
            Hold = hold;
        }
    }
}
