using UnityEngine;

namespace Broadside
{
    /// <summary>How a decoration is posed at its slot.</summary>
    public static class KwDecorPose
    {
        /// <summary>Off what it is pushed against.</summary>
        private const float Gap = 0.08f;

        /// <summary>The most a pose is turned off square, either way, in degrees.</summary>
        private const float Snug = 1.5f;

        private static float Jitter(System.Random dice, float spread)
        {
            // The result is uniform between −spread and spread.
            return ((float)dice.NextDouble() * 2f - 1f) * spread;
        }

        /// <summary>Resting against something, facing away from it.</summary>
        public static (Vector3 position, Quaternion rotation) Pushed(KwSlot slot, KwDecorFit fit, System.Random dice)
        {
            float turn = KwDecorPose.Facing(-slot.Back) + KwDecorPose.Jitter(dice, KwDecorPose.Snug);
            // The origin is set back half the depth plus Gap from the contact point. For example,
            // depth 1 puts it 0.58 off.
            Vector3 at = slot.At - (slot.Back * ((fit.Depth / 2f) + KwDecorPose.Gap));
            return (at, Quaternion.Euler(0f, turn, 0f));
        }

        /// <summary>Hung off something: raised by the fit's lift on a wall, lowered by its height elsewhere.</summary>
        public static (Vector3 position, Quaternion rotation) Hung(KwSlot slot, KwDecorFit fit)
        {
            Vector3 at = slot.At;
            // Unlike the other poses, a hung pose takes no jitter.
            at.y += slot.Place == KwDecorPlace.Wall ? fit.Lift : -fit.Height;
            return (at, Quaternion.Euler(0f, KwDecorPose.Facing(-slot.Back), 0f));
        }

        /// <summary>Standing on its own, turned by a little jitter.</summary>
        public static Quaternion Free(float yaw, System.Random dice)
        {
            return Quaternion.Euler(0f, yaw + KwDecorPose.Jitter(dice, KwDecorPose.Snug), 0f);
        }

        /// <summary>The yaw that turns forward to <paramref name="front"/>.</summary>
        public static float Facing(Vector3 front)
        {
            // Forward along +z gives 0 and along +x gives 90.
            return Mathf.Atan2(front.x, front.z) * Mathf.Rad2Deg;
        }
    }
}
