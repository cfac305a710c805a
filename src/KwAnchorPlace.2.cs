using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Refuses the anchor and the helm anywhere but on the generated deck; the helm may
/// also stand on a cabin roof.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
public static class KwAnchorPlace
{
    [HarmonyPostfix]
    static void Postfix(Player __instance) =>
        PatchGuard.Guard.Run("Broadside anchor placement", Fit, __instance);

    static void Fit(Player player)
    {
        // The ghost may be hidden; then nothing is selected and nothing is checked.
        GameObject ghost = player.m_placementGhost;
        Piece piece = ghost != null && ghost.activeSelf ? player.GetSelectedPiece() : null;
        // Only a placement still valid is narrowed; other pieces and already refused spots are
        // left alone.
        if (piece == null || (piece.name != "KW_anchor" && piece.name != "KW_helm")
            || player.m_placementStatus != Player.PlacementStatus.Valid) return;

        KwClick? under = KwTools.Aim(player);
        Piece support = under.HasValue ? under.Value.Piece : null;
        if (support != null)
        {
            if (Utils.GetPrefabName(support.gameObject) == "KW_gen_deck"
                || (piece.name == "KW_helm" && KwCabinRoofs.OnRoof(support, ghost.transform.position))) return;
        }
        // Both the status and the ghost's look are set, so the refusal shows and blocks the build.
        player.m_placementStatus = Player.PlacementStatus.Invalid;
        player.SetPlacementGhostValid(false);
    }
}
