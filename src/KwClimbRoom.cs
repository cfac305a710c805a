using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// What both ways up a ladder need: setting the player down on a surface,
    /// and telling whether the player fits where their feet would be.
    /// </summary>
    public static class KwClimbRoom
    {
        /// <summary>
        /// Puts the player on a surface, with the falling start forgotten and the
        /// physics snapshot up to date, so the first frame there does not read as a
        /// fall of the height crossed.
        /// </summary>
        public static void Place(Player player, Vector3 feet)
        {
            // The position is written straight to the transform, so the rigidbody and colliders
            // lag until the sync below.
            player.transform.position = feet;
            player.m_maxAirAltitude = feet.y;
            player.m_lastAttachBody = null;
            // Without this sync, a placement query made before the next physics step would see the
            // player still at the old spot.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Whether a player standing with their feet at <paramref name="feet"/> fits
        /// there: the capsule, and so the head, must clear everything in the
        /// placement mask, bar the ground just under the feet.
        /// </summary>
        public static bool Fits(Player player, Vector3 feet)
        {
            CapsuleCollider capsule = player.m_collider;
            // Shrunk by two centimetres, so a wall the capsule only touches does not count as in
            // the way.
            float radius = capsule.radius - 0.02f;
            // Never shorter than the capsule's diameter: a squat collider still gives a top end at
            // or above the bottom one.
            float length = Mathf.Max(capsule.height, 2f * capsule.radius);
            // The bottom sphere is lifted five centimetres off the feet, so the floor stood on is
            // not itself a hit.
            Vector3 bottom = feet + Vector3.up * (radius + 0.05f);
            Vector3 top = feet + Vector3.up * (length - radius);
            return !Physics.CheckCapsule(bottom, top, radius, player.m_placeRayMask,
                QueryTriggerInteraction.Ignore);
        }
    }
}
