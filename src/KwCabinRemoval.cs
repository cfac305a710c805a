/*
 * Works out what rides on a cabin piece before the player's removal runs and takes it down after a
 * removal that succeeded. The prefix finds the aimed piece, its riders and, for a house part, an
 * undo record of it. The postfix removes each rider and files the cabin and its riders as one undo
 * step. Both halves run through the guard under one label.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Taking a cabin down takes what rides on it with it, as one step to
    /// undo together.</summary>
    [HarmonyPatch(typeof(Player), "RemovePiece")]
    public static class KwCabinRemoval
    {
        /// <summary>
        /// Static state that carries from the prefix to the postfix of the same removal call.
        /// </summary>
        private static readonly List<Piece> Riders = new List<Piece>();
        private static KwUndoPiece aimed;

        [HarmonyPrefix]
        private static void Prefix(Player __instance)
        {
            PatchGuard.Guard.Run("Broadside cabin removal", Remember, __instance);
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, bool __result)
        {
            PatchGuard.Guard.Run("Broadside cabin removal", Follow, __instance, __result);
        }

        private static void Remember(Player player)
        {
            Riders.Clear();
            aimed = null;
            // Only the local player is followed, and a camera is needed for the aim.
            if (player != Player.m_localPlayer || GameCamera.instance == null)
                return;
            Transform cam = GameCamera.instance.transform;
            // The aimed piece is found by casting 50 units along the camera's view with the
            // player's own removal mask.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, player.m_removeRayMask))
                return;
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            Riders.AddRange(KwCabinRiders.On(piece));
            // Holding either Shift on a piece with a ship hash leaves the cabin unrecorded, though
            // its riders are still gathered.
            bool alone = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && KwBpShipRemoval.ShipOf(piece).Length > 0;
            if (piece != null && !alone && KwHouses.IsPart(Utils.GetPrefabName(piece.gameObject)) && piece.m_nview != null && piece.m_nview.IsValid())
                aimed = KwUndoWork.Kept(piece);
        }

        private static void Follow(Player player, bool removed)
        {
            // Both fields are copied and then cleared before the early return, so a failed removal
            // leaves nothing behind for the next call.
            List<Piece> riders = new List<Piece>(Riders);
            KwUndoPiece cabin = aimed;
            Riders.Clear();
            aimed = null;
            if (!removed)
                return;
            List<KwUndoPiece> taken = cabin == null ? new List<KwUndoPiece>() : new List<KwUndoPiece> { cabin };
            foreach (Piece piece in riders)
            {
                if (piece == null || piece.m_nview == null || !piece.m_nview.IsValid())
                    continue;
                KwUndoPiece kept = KwUndoWork.Kept(piece);
                if (KwUndoWork.RemoveOne(piece))
                    taken.Add(kept);
            }
            // A step is filed only when the cabin was recorded; it is labelled "cabin" when
            // nothing rode with it, and unlabelled otherwise.
            if (cabin != null)
                KwUndo.Removed(player, taken.Count == 1 ? "cabin" : "", taken);
        }
    }
}
