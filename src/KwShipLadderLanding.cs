using HarmonyLib;
using UnityEngine;

namespace Broadside;

// `Ladder.Interact` puts the player on the ladder's target. On a ship that spot can be inside the
// hull or the wall of a cabin. When the player ended up exactly there, he is moved to a clear spot
// on the ship's own floor nearby.

[HarmonyPatch(typeof(Ladder), nameof(Ladder.Interact))]
public static class KwShipLadderLanding
{
    // How far inboard the landing spot is searched, in steps of this size, and how far below the
    // target a floor still counts.
    private const float Inward = 2.4f;
    /// <summary>
    /// Each step is 0.15, so about seventeen shifts from 0 to 2.4; the 0.001 in the loop keeps the
    /// last one from being lost to float rounding.
    /// </summary>
    private const float Step = 0.15f;
    private const float Floor = 0.9f;

    [HarmonyPostfix]
    private static void Postfix(Ladder __instance, Humanoid character)
    {
        // Only the local player is moved, and only when the ladder has a target to compare
        // against.
        if (character is not Player player || player != Player.m_localPlayer || __instance.m_targetPos == null) return;
        PatchGuard.Guard.Run("Broadside boarding ladder", () => Land(__instance, player));
    }

    private static void Land(Ladder ladder, Player player)
    {
        KwShipBody ship = ladder.GetComponentInParent<KwShipBody>();
        // The player is moved only when he stands within 0.1 of the target (0.01 squared), so a
        // climb the game already ended elsewhere is left alone.
        if (ship == null || (player.transform.position - ladder.m_targetPos.position).sqrMagnitude > 0.01f) return;
        // When no clear spot is found the player is placed where he already is.
        KwClimbRoom.Place(player, Clear(ship.transform, player, player.transform.position) ?? player.transform.position);
    }

    // Offsets along the ship tried at each step inboard.
    private static readonly float[] Along = { 0f, 0.3f, -0.3f, 0.6f, -0.6f };

    // A spot on this ship's floor near where the ladder put the player, stepping inboard from the
    // side he is on and sliding along the ship, where the player fits. Null when there is none.
    private static Vector3? Clear(Transform ship, Player player, Vector3 at)
    {
        // The sign of the local x gives the side he is on; stepping against it heads inboard. At x
        // of exactly zero the sign is taken as positive.
        Vector3 local = ship.InverseTransformPoint(at);
        Vector3 inboard = ship.TransformDirection(new Vector3(-Mathf.Sign(local.x), 0f, 0f));
        Vector3 along = ship.forward;
        // Every along-ship slide is tried at one inboard shift before moving further in, so the
        // nearest inboard spot wins.
        for (float shift = 0f; shift <= Inward + 0.001f; shift += Step)
        {
            foreach (float slide in Along)
            {
                Vector3? stand = Standing(ship, player, at + inboard * shift + along * slide);
                if (stand.HasValue && KwClimbRoom.Fits(player, stand.Value)) return stand;
            }
        }
        return null;
    }

    // A walkable surface of this ship's own colliders at that spot, a little above or below it,
    // or null when there is none.
    private static Vector3? Standing(Transform ship, Player player, Vector3 at)
    {
        // The ray starts half a metre above the spot and runs 1.4 down, so it reaches 0.9 below,
        // matching `Floor`; trigger colliders are skipped.
        foreach (RaycastHit hit in Physics.RaycastAll(at + Vector3.up * 0.5f, Vector3.down, 1.4f, player.m_placeRayMask, QueryTriggerInteraction.Ignore))
        {
            // Only upward faces (normal over 0.7) on this ship's colliders count, and the point is
            // lifted 3 cm so the player is not placed inside the surface.
            if (hit.normal.y > 0.7f && hit.collider.transform.IsChildOf(ship) && hit.point.y > at.y - Floor && hit.point.y < at.y + 0.3f) return hit.point + Vector3.up * 0.03f;
        }
        return null;
    }
}
