using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a new dock is aimed: its first end on the shore or a dock, its
    /// second end on the water or the ground beyond it.
    /// </summary>
    public static class KwPierAim
    {
        /// <summary>
        /// The Water layer's index, looked up on first use; -1 until then.
        /// </summary>
        private static int water = -1;

        /// <summary>
        /// The ray length in metres for both the first and the second click.
        /// </summary>
        public const float Reach = 50f;

        /// <summary>How far above the ground a dock started from it begins.</summary>
        public const float Lift = 0.1f;

        /// <summary>How far above the sea a deck started from the ground must be at least.</summary>
        public const float MinOverWater = 0.5f;

        public const float EndZone = 1.5f;

        /// <summary>What the camera's ray hits within <see cref="Reach"/>, or null.</summary>
        public static RaycastHit? Hit(Player player)
        {
            var ray = GameCamera.instance.transform;
            // The player's water ray mask is used so that the sea's surface can be struck too.
            return Physics.Raycast(ray.position, ray.forward, out var hit, Reach, player.m_placeWaterRayMask)
                ? (RaycastHit?)hit : null;
        }

        /// <summary>Whether what was struck is water.</summary>
        public static bool IsWater(Collider collider)
        {
            if (water < 0) water = LayerMask.NameToLayer("Water");
            return collider.gameObject.layer == water;
        }

        /// <summary>Where the first click lands: a point on the ground or on a
        /// dock, or null when nothing is hit; refused with a reason elsewhere.</summary>
        public static KwPierStart Start(Player player)
        {
            var hit = Hit(player);
            if (hit == null) return null;
            var struck = hit.Value;
            // Anything with a rigidbody counts as a ship here, as does being aboard one.
            if (struck.collider.attachedRigidbody != null || KwShipRiderAim.Ship != null)
                return Refused(struck.point, "Docks are built on the shore, not on a ship");
            if (IsWater(struck.collider))
                return Refused(struck.point, "Start the dock on the shore or on a dock, then click the water where it ends");
            var joining = struck.collider.GetComponentInParent<KwPier>();
            // A dock starts from another dock or the ground, not from other built pieces.
            var start = joining != null ? KwPierJoin.Of(joining, struck.point)
                : struck.collider.GetComponentInParent<Piece>() != null
                    ? Refused(struck.point, "Start the dock on the ground, the shore or another dock")
                : Ground(struck.point);
            // The start must be within the player's building range.
            if (start != null && start.Why == null
                && Vector3.Distance(player.m_eye.position, struck.point) > Range(player))
                start.Why = "Too far away to start a dock";
            // The range check only applies to starts not already refused, so the first reason
            // given stands.
            return start;
        }

        /// <summary>A start on the ground, refused where the deck would sit
        /// too low over the sea.</summary>
        private static KwPierStart Ground(Vector3 point)
        {
            var start = new KwPierStart { At = point + Vector3.up * Lift, Says = "from the shore" };
            // For example, a point at y 31.0 gives At 31.1. Over a sea at 30 that is 1.1 m and
            // allowed; a point at 30.3 gives 0.4 m and is refused.
            var over = start.At.y - Sea;
            if (over < MinOverWater)
                start.Why = string.Format("Too low: the deck would be {0:0.0} m over the sea ({1:0.0} m at least)", over, MinOverWater);
            return start;
        }

        private static KwPierStart Refused(Vector3 point, string why) => new KwPierStart { At = point, Why = why };

        /// <summary>The sea's height, or 30 without a zone system.</summary>
        public static float Sea => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        private static float Range(Player player)
        {
            var piece = player.GetSelectedPiece();
            // The selected piece's extra distance adds to the player's own. With no piece
            // selected, only the player's own range counts.
            return player.m_maxPlaceDistance + (piece != null ? piece.m_extraPlacementDistance : 0);
        }

        /// <summary>Where the second click lands: the point aimed at, or where
        /// the aim line comes down to the start's height when nothing is hit.
        /// Null with <paramref name="why"/> when there is none.</summary>
        public static Vector3? End(Player player, KwPierStart start, out string why)
        {
            why = null;
            var hit = Hit(player);
            if (hit != null && (hit.Value.collider.attachedRigidbody != null || KwShipRiderAim.Ship != null))
                why = "Aim at the water or the ground, not a ship";
            // Any hit that is not a ship ends the dock, whether water or ground.
            if (hit != null && why == null) return hit.Value.point;
            // Too far to reach: where the aim line meets the deck's plane.
            var ray = GameCamera.instance.transform;
            // With the camera 10 m above the start and forward.y at -0.5, the end lies 20 m along
            // the ray.
            var drop = ray.position.y - start.At.y;
            // This needs the camera to look down and to sit above the deck. A refused ship hit
            // does not fall back here.
            if (why == null && ray.forward.y < -0.01f && drop > 0f)
                return ray.position + ray.forward * (drop / -ray.forward.y);
            if (why == null) why = "Aim at the water or the ground where the dock should end";
            return null;
        }
    }
}
