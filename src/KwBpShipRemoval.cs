using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// Holding Alt and removing one of a ship's pieces takes the whole of the ship
/// with it: every piece of the same ship that stands within reach of the aimed
/// one.  Any other removal stays a single piece's.
[HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
public static class KwBpShipRemoval {
    /// How far around the aimed piece the rest of the ship is looked for.
    private const float Reach = 150f;

    /// The ship and the piece the removal aimed at, handed from the prefix to
    /// the postfix.
    private static string ship = "";
    /// <summary>
    /// aimed is kept so the postfix can leave it out: the game has already removed it.
    /// </summary>
    private static Piece aimed;
    private static Vector3 aimedAt;

    [HarmonyPrefix]
    private static void Prefix(Player __instance) =>
        PatchGuard.Guard.Run("Broadside ship removal", Remember, __instance);

    [HarmonyPostfix]
    private static void Postfix(Player __instance, bool __result) =>
        PatchGuard.Guard.Run("Broadside ship removal", Follow, __instance, __result);

    /// The ship a piece belongs to, or "" for anything that is not one of a ship's.
    public static string ShipOf(Piece piece) {
        ZNetView net = piece != null ? piece.m_nview : null;
        // The ship body itself is never counted as a piece of its ship.
        return net != null && net.IsValid() && piece.GetComponent<KwShipBody>() == null
            ? net.GetZDO().GetString(KwBlueprintStation.ShipHash, "")
            : "";
    }

    private static void Remember(Player __instance) {
        // Cleared first so a stale ship from an earlier removal is never followed.
        ship = "";
        aimed = null;
        // Only the local player holding either Alt key triggers whole ship removal.
        if (__instance != Player.m_localPlayer || (!Input.GetKey(KeyCode.LeftAlt) &&
             !Input.GetKey(KeyCode.RightAlt))) return;
        Piece piece = Aim(__instance);
        string name = ShipOf(piece);
        if (piece == null || name.Length == 0) return;
        ship = name;
        aimed = piece;
        aimedAt = piece.transform.position;
    }

    private static void Follow(Player __instance, bool __result) {
        string name = ship;
        // Cleared before any early return, so one Alt removal is followed at most once.
        ship = "";
        // Nothing more is removed when the game refused the aimed piece.
        if (name.Length == 0 || !__result) return;
        List<Piece> around = new List<Piece>();
        List<Piece> others = new List<Piece>();
        // The place is taken in the prefix, as the aimed piece may already be gone.
        Piece.GetAllPiecesInRadius(aimedAt, Reach, around);
        foreach (Piece piece in around) {
            if (piece != aimed && ShipOf(piece) == name) others.Add(piece);
        }
        aimed = null;
        if (others.Count > 0) KwBpJobs.Remove(__instance, others, "Whole ship removed");
    }

    /// The piece the camera aims at within the removal range.
    private static Piece Aim(Player player) {
        Transform eye = GameCamera.instance.transform;
        // The ray reaches 50 m, but a hit farther than the player's place distance from the eye
        // counts as no aim.
        return !Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, player.m_removeRayMask) ||
               Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance ? null :
            hit.collider.GetComponentInParent<Piece>();
    }
}
