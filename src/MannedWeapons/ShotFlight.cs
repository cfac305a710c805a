using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// Where a projectile is released, in the barrel's pitch frame, and the motion it is released with.
    /// </summary>
    public readonly struct ShotFlight
    {
        /// <summary>The release point in the pitch frame, with speed, gravity and whether the shot is carried.</summary>
        public ShotFlight(Vector3 from, float speed = 0f, float gravity = 0f, bool carried = false)
        {
            // With the defaults a shot is released with no ballistic motion: Falls needs a speed
            // over 0.01 and a gravity above zero.
            From = from;
            Speed = speed;
            Gravity = gravity;
            Carried = carried;
        }

        /// <summary>The release point in the pitch frame.</summary>
        public Vector3 From { get; }

        /// <summary>Initial speed along the barrel.</summary>
        public float Speed { get; }

        /// <summary>The motion is ballistic when both speed and gravity are set.</summary>
        public float Gravity { get; }

        /// <summary>Whether the motion is ballistic at all.</summary>
        public bool Falls => Speed > 0.01f && Gravity > 0f;

        /// <summary>Whether it rides the host the way it is when it leaves, instead of flying free in world space.</summary>
        public bool Carried { get; }

        /// <summary>The flight for a world space release point, expressed in the frame's pitch part.</summary>
        public static ShotFlight At(WeaponFrame frame, Vector3 point, float speed = 0f, float gravity = 0f, bool carried = false) =>
            new ShotFlight(Quaternion.Inverse(frame.Pitch.rotation) * (point - frame.Pitch.position),
                speed, gravity, carried);
    }
}
