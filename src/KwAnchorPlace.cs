/*
 * After each placement-ghost update, a Harmony postfix narrows an already valid placement of the
 * anchor or helm piece: it stays valid only when the aimed-at piece is a generated deck, or, for
 * the helm, a cabin roof under the ghost; otherwise the ghost is marked invalid.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    // A placed anchor or helm is only valid on a generated deck; a helm may also stand
    // on a cabin roof.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    public static class KwAnchorPlace
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            PatchGuard.Guard.Run("Broadside anchor placement", Fit, __instance);
        }

        private static void Fit(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            Piece selected = ghost != null && ghost.activeSelf ? player.GetSelectedPiece() : null;
            // Only a Valid status is narrowed; every other status stays as the game set it.
            if (selected == null || (selected.name != "KW_anchor" && selected.name != "KW_helm")
                || player.m_placementStatus != Player.PlacementStatus.Valid) return;
            KwClick? click = KwTools.Aim(player);
            Piece on = click?.Piece;
            // Since && binds tighter than ||, the roof case applies only to the helm.
            if (on != null && (Utils.GetPrefabName(on.gameObject) == "KW_gen_deck"
                || selected.name == "KW_helm" && KwCabinRoofs.OnRoof(on, ghost.transform.position))) return;
            // The status and the ghost's look are both set, so the two agree.
            player.m_placementStatus = Player.PlacementStatus.Invalid;
            player.SetPlacementGhostValid(false);
        }
    }
}
