using HarmonyLib;
using UnityEngine;

namespace Broadside {
    // A blueprint ship is placed floating: its ghost is held at the water level less its draught,
    // and refused where the sea floor under it is too shallow.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    public static class KwBpWater {
        // Why the ghost was refused, for the tooltip.
        public static string Reason { get; private set; }

        [HarmonyPostfix]
        private static void Postfix(Player __instance) => PatchGuard.Guard.Run(
            "Broadside ship on water", Settle, __instance
        );

        private static void Settle(Player player) {
            // Held runs before the status check, so it sees the ghost on every update, valid or
            // not.
            KwBpGhost.Held(player);
            GameObject ghost = player.m_placementGhost;
            KwBpEntry entry = ghost != null && ghost.activeSelf ? KwBpEntries.Of(player.GetSelectedPiece()) : null;
            // Cleared on every update, so a refusal never outlives the ghost it was for.
            Reason = null;
            if (entry == null || player.m_placementStatus != Player.PlacementStatus.Valid) { return; }

            // The ghost's height is forced, whatever ground or piece it was snapped to.
            float keel = ZoneSystem.instance.m_waterLevel - KwShipTuning.Draught(entry.Hull);
            ghost.transform.position = new Vector3(ghost.transform.position.x, keel, ghost.transform.position.z);
            if (Deep(ghost.transform, entry, keel)) { return; }

            Reason = "Too shallow here: the hull would sit on the sea floor";
            player.m_placementStatus = Player.PlacementStatus.Invalid;
            player.SetPlacementGhostValid(false);
        }

        // Deep enough when the ground under the corners, the edge midpoints and the centre of the
        // hull is more than five centimetres below the keel.
        private static bool Deep(Transform ghost, KwBpEntry entry, float keel) {
            KwBpHull hull = entry.Hull;
            for (int across = -1; across <= 1; across++) {
                for (int along = -1; along <= 1; along++) {
                    // A 3 by 3 grid in the ghost's own space, so it turns with the ghost: corners,
                    // edge midpoints and centre.
                    Vector3 local = new Vector3(across * hull.Beam / 2f, 0f, along * hull.Length / 2f);
                    // A single point shallower than the keel less five centimetres refuses the
                    // placement.
                    if (ZoneSystem.instance.GetGroundHeight(ghost.TransformPoint(local)) > keel - 0.05f) { return false; }
                }
            }
            return true;
        }
    }
}
