/*
 * Takes over the game's piece placement for blueprint pieces, whose names start with KW_bp_, and
 * lets every other piece through. A blueprint is built only when the ghost is active and its
 * placement is valid and the player has the materials; the ship is then spawned, and the cost is
 * taken only after the spawn succeeds.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Placement: the blueprint's ghost is built as a ship where it is shown; every material is
/// checked and taken, and an invalid placement is refused.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
public static class KwBpPlace
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        // Returning true runs the game's own placement; returning false skips it and reports
        // __result instead.
        if (piece == null || !piece.name.StartsWith("KW_bp_", StringComparison.Ordinal)) { return true; }
        __result = PatchGuard.Guard.Run("Broadside ship build", Build, __instance, piece);
        return false;
    }

    private static bool Build(Player player, Piece piece)
    {
        player.UpdatePlacementGhost(true);
        GameObject ghost = player.m_placementGhost;
        KwBpEntry entry = KwBpEntries.Of(piece);
        if (entry == null || ghost == null || !ghost.activeSelf || player.m_placementStatus != Player.PlacementStatus.Valid)
        {
            // A water-specific reason, when present, replaces the generic invalid-placement
            // message.
            return Say(player, KwBpWater.Reason ?? "$msg_invalidplacement");
        }

        string missing = player.NoCostCheat() ? null : KwBpCost.Missing(player, entry.Rest);
        if (missing != null) { return Say(player, entry.Blueprint.Name + " also needs " + missing); }

        Quaternion turn = ghost.transform.rotation;
        // The rotated anchor is subtracted so the blueprint's anchor lands where the ghost stands.
        if (KwShipLaunch.Spawn(entry.Blueprint, ghost.transform.position - turn * entry.Anchor, turn) == null) { return Say(player, "The ship could not be made (the log says why)"); }
        // Materials are taken only when the piece's free-build global key is not set.
        if (!ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) { KwBpCost.Take(player, entry.Rest); }
        Say(player, entry.Blueprint.Name + " is on the water");
        return true;
    }

    private static bool Say(Player player, string text)
    {
        player.Message(MessageHud.MessageType.Center, text);
        // Always false, so a refusal can be returned straight from Say.
        return false;
    }
}
