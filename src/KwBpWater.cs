namespace Broadside;

using HarmonyLib;
using UnityEngine;

/// While a ship blueprint's ghost is valid, it is set on the water at the
/// hull's draught, and placement is refused where the ground under any of
/// nine points of the hull's footprint comes near the keel.
[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
public static class KwBpWater
{
    public static string Reason { get; private set; }

    [HarmonyPostfix]
    static void Postfix(Player __instance) =>
        PatchGuard.Guard.Run<Player>("Broadside ship on water", Settle, __instance);

    static void Settle(Player player)
    {
        KwBpGhost.Held(player);
        GameObject ghost = player.m_placementGhost;
        KwBpEntry entry = ghost != null && ghost.activeSelf
            ? KwBpEntries.Of(player.GetSelectedPiece()) : null;
        // Cleared on every update so an old refusal never lingers.
        Reason = null;
        // Only ghosts the game already finds valid are moved or tested.
        if (entry == null || player.m_placementStatus != Player.PlacementStatus.Valid) return;

        float keel = ZoneSystem.instance.m_waterLevel - KwShipTuning.Draught(entry.Hull);
        ghost.transform.position =
            new Vector3(ghost.transform.position.x, keel, ghost.transform.position.z);
        // The height is set first because Deep reads the ghost's transform.
        if (Deep(ghost.transform, entry, keel)) return;

        Reason = "Too shallow here: the hull would sit on the sea floor";
        player.m_placementStatus = Player.PlacementStatus.Invalid;
        player.SetPlacementGhostValid(false);
    }

    static bool Deep(Transform ghost, KwBpEntry entry, float keel)
    {
        KwBpHull hull = entry.Hull;
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
            {
                // The corners, edge midpoints and centre of the beam-by-length footprint, in the
                // ghost's local space, so its turning counts.
                var foot = new Vector3(x * hull.Beam / 2f, 0f, z * hull.Length / 2f);
                // Ground within 5 cm below the keel already counts as touching.
                if (ZoneSystem.instance.GetGroundHeight(ghost.TransformPoint(foot)) > keel - 0.05f)
                    return false;
            }
        return true;
    }
}
