using UnityEngine;

namespace MannedWeapons
{
    /// <summary>Where one weapon's crew stands and how they move to it.</summary>
    public sealed class OperatorBody
    {
        /// <summary>How far off the stand is still where they wanted.</summary>
        public float Arrive { get; set; } = 0.06f;

        /// <summary>
        /// How far off the stand someone must drift before they step back again.
        /// </summary>
        public float Restart { get; set; } = 0.15f;

        /// <summary>
        /// The distance within which the step slows down.
        /// </summary>
        public float Slow { get; set; } = 0.25f;

        /// <summary>How fast a short step is taken, in metres per second.</summary>
        public float Walking { get; set; } = 0.5f;

        /// <summary>Degrees per second the body turns.</summary>
        public float TurnRate { get; set; } = 720f;

        /// <summary>Most the body's facing may differ from the weapon's, in degrees.</summary>
        public float Facing { get; set; }

        /// <summary>
        /// Seconds before trying to reach the stand is given up.
        /// </summary>
        public float GiveUp { get; set; } = 0.6f;

        /// <summary>
        /// How much movement still counts as standing still.
        /// </summary>
        public float Still { get; set; } = 0.1f;

        /// <summary>Radians to a bearing that counts as reached.</summary>
        public float Reached { get; set; } = 0.2f;

        /// <summary>Radians left to a bearing before reaching stops counting as held still.</summary>
        public float Reaching { get; set; } = 0.6f;

        /// <summary>How steeply looking away catches up.</summary>
        public float Ease { get; set; } = 8f;

        /// <summary>How their arms sit while working it, or null for none.</summary>
        public ElbowHint Elbows { get; set; }
    }
}
