using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Lets a hatch's ghost be placed only on a generated deck, and aims it at
    /// the deck's own heading: the ghost is turned by whole quarter turns from
    /// the deck it is set over.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class KwHatchPlace
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            PatchGuard.Guard.Run("Broadside hatch placement", Fit, __instance);
        }

        private static void Fit(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            Piece piece = ghost != null && ghost.activeSelf
                ? player.GetSelectedPiece() : null;
            // Only a ghost already valid is checked; anything else is left to the game's own rule.
            if (piece == null || !piece.name.StartsWith(KwHatch.Prefix)
                || player.m_placementStatus != Player.PlacementStatus.Valid)
            {
                return;
            }
            KwClick? click = KwTools.Aim(player);
            Piece under = click.HasValue ? click.Value.Piece : null;
            // Any aim that is not a generated deck, empty aim included, makes the ghost invalid.
            if (under == null || Utils.GetPrefabName(under.gameObject) != "KW_gen_deck")
            {
                player.m_placementStatus = Player.PlacementStatus.Invalid;
                player.SetPlacementGhostValid(false);
                return;
            }

            // The deck's own line under the hatch, snapped to a quarter turn.
            float heading = under.transform.eulerAngles.y;
            // The turn from the deck's heading, from -180 to 180 degrees, rounded to quarter
            // turns: 100 degrees off gives one quarter turn.
            float step = Mathf.Round(Mathf.DeltaAngle(heading,
                ghost.transform.eulerAngles.y) / 90f);
            ghost.transform.rotation = Quaternion.Euler(0f, heading + step * 90f, 0f);
        }
    }
}
