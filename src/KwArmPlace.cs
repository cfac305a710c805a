using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>Placement rule for ball cannons: they are built only while aboard a ship.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
public static class KwArmPlace
{
    /// <summary>How far above the ghost the ray below it begins.</summary>
    private const float Above = 0.5f;

    /// <summary>How far below the ghost the ray reaches.</summary>
    private const float Below = 3.0f;

    /// <summary>The layers the ray below a ghost is tested against, looked up once.</summary>
    private static int mask;

    /// <summary>Why the last ghost was refused, or null.</summary>
    public static string Refusal { get; private set; }

    /// <summary>
    /// Holds up to 16 hits without allocating; hits past 16 are dropped.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[16];

    /// <summary>Nearest hit first.</summary>
    private static readonly IComparer<RaycastHit> Nearer = Comparer<RaycastHit>
        .Create((a, b) => a.distance.CompareTo(b.distance));

    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        PatchGuard.Guard.Run<Player>("Broadside cannon placement", VetoOnDock, __instance);
    }

    private static void VetoOnDock(Player player)
    {
        // Only the local player's ghost is judged, since Refusal and the message belong to this
        // client.
        if (player != Player.m_localPlayer)
        {
            return;
        }
        // Cleared every update so that a message never reports a refusal that no longer holds.
        KwArmPlace.Refusal = null;
        GameObject ghost = player.m_placementGhost;
        Piece held = ghost != null && ghost.activeSelf ? player.GetSelectedPiece() : null;
        // Only a cannon piece is refused: ordinary pieces stay buildable.
        if (held == null || player.m_placementStatus != Player.PlacementStatus.Valid
                         || KwArmory.OfPrefab(held.name) == null)
        {
            return;
        }
        // Being aboard a ship is the only case that leaves a cannon ghost valid.
        if (KwShipRiderAim.Ship != null)
        {
            return;
        }
        KwArmPlace.Refusal = OnDock(ghost)
            ? "Build cannons on the ship once it is launched"
            : "Ship cannons are built on a launched ship's deck";
        player.m_placementStatus = Player.PlacementStatus.Invalid;
        player.SetPlacementGhostValid(false);
    }

    /// <summary>Whether the nearest piece below the ghost, the ghost's own colliders skipped, is one of the
    /// kit's pieces.</summary>
    private static bool OnDock(GameObject ghost)
    {
        // The mask is looked up once and cached; zero means it has not been looked up yet.
        mask = mask != 0 ? mask : LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
        int found = Physics.RaycastNonAlloc(ghost.transform.position + Vector3.up * KwArmPlace.Above, Vector3.down,
            hits, KwArmPlace.Above + KwArmPlace.Below, mask, QueryTriggerInteraction.Ignore);
        // RaycastNonAlloc returns hits in no set order, so they are sorted to take the nearest.
        Array.Sort(hits, 0, found, KwArmPlace.Nearer);
        for (int i = 0; i < found; i++)
        {
            // The ghost's own colliders are skipped, or the ray would always hit the ghost itself
            // first.
            if (hits[i].collider == null || hits[i].collider.transform.IsChildOf(ghost.transform))
            {
                continue;
            }
            Piece piece = hits[i].collider.GetComponentInParent<Piece>();
            // Only the nearest hit not on the ghost decides the answer; hits further down are not
            // looked at.
            return piece != null && Utils.GetPrefabName(piece.gameObject).StartsWith("KW_", StringComparison.Ordinal);
        }
        return false;
    }
}

/// <summary>Says why the ghost was refused.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
public static class KwArmPlaceMessage
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance, bool __result)
    {
        // The message is shown only for a failed placement while a refusal is set.
        if (!__result && KwArmPlace.Refusal != null && __instance == Player.m_localPlayer)
        {
            __instance.Message(MessageHud.MessageType.Center, KwArmPlace.Refusal);
        }
    }
}
