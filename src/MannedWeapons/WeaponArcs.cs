using UnityEngine;

namespace MannedWeapons
{
    /// <summary>How one weapon aims: its arcs, rates, and how the view leads it.</summary>
    public sealed class WeaponArcs
    {
        /// <summary>Yaw either side of zero; 180 turns all round.</summary>
        public float YawLimit { get; set; } = 180f;

        /// <summary>Depression from level, in degrees.</summary>
        public float PitchDown { get; set; } = -10f;

        /// <summary>Elevation from level, in degrees.</summary>
        public float PitchUp { get; set; } = 25f;

        /// <summary>Degrees per second in yaw.</summary>
        public float TurnRate { get; set; } = 720f;

        /// <summary>Degrees per second in pitch.</summary>
        public float TiltRate { get; set; } = 200f;

        /// <summary>Rate the view leads the weapon at.</summary>
        public float ViewRate { get; set; }

        /// <summary>Whether the aim stops at the sea.</summary>
        public bool StopAtSea { get; set; }

        /// <summary>
        /// Whether the view's tilt stops where the weapon's pitch stops.
        /// </summary>
        public bool ViewTiltStops { get; set; } = true;

        /// <summary>Most the view may look up, in degrees.</summary>
        public float LookUp { get; set; } = 89f;

        /// <summary>Most the view may look down, in degrees.</summary>
        public float LookDown { get; set; } = 89f;

        /// <summary>
        /// How quickly the view catches up with the weapon's aim.
        /// </summary>
        public float Follow { get; set; } = 12f;

        /// <summary>Coarsest angle change sent for others to see, in degrees.</summary>
        public float WriteStep { get; set; } = 0.1f;

        /// <summary>
        /// How far the sight looks for something to aim at, in metres.
        /// </summary>
        public float Reach { get; set; } = 150f;

        /// <summary>True when the weapon turns all the way round.</summary>
        public bool AllRound => YawLimit >= 180f;

        /// <summary>Keeps a bearing in the arcs.</summary>
        public float ClampYaw(float yaw) => AllRound ? yaw : Mathf.Clamp(yaw, -YawLimit, YawLimit);

        /// <summary>Swings from one bearing toward another by no more than a step.</summary>
        public float Turn(float from, float to, float most) =>
            AllRound ? Mathf.DeltaAngle(0f, Mathf.MoveTowardsAngle(from, to, most)) : Mathf.MoveTowards(from, to, most);
    }
}
