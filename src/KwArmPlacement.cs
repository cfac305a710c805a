using System;
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Snaps cannon placement to the nearest gunport facing the right way,
/// while a cannon is chosen and the alternative placement is held.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.PieceRayTest))]
public static class KwArmPortSnap
{
    /// <summary>Set for one placement ray, by the snap below.</summary>
    static bool pending;
    /// <summary>
    /// The snapped pose is held here between the placement ray and the ghost update, which lays it
    /// on the ghost.
    /// </summary>
    static Vector3 at;
    static Quaternion turn;

    /// <summary>
    /// Low priority runs this after higher-priority postfixes, so the snapped point overrides
    /// theirs.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Low)]
    static void Postfix(Player __instance, bool __result, ref Vector3 point)
    {
        if (__instance != Player.m_localPlayer) return;
        // Cleared on every local ray, so a snap is never laid after the ray misses or the snap
        // stops applying.
        pending = false;
        // A false result means the ray found nothing to place on, and the point is left as it is.
        if (!__result) return;

        try
        {
            if (Snap(__instance, point) is { } s)
            {
                point = s.Point;
                at = s.Point;
                turn = s.Turn;
                pending = true;
            }
        }
        catch (Exception e)
        {
            Guard.Report(e, "Broadside cannon gunport placement");
        }
    }

    /// <summary>Lays the ghost over the port, once its transform exists.</summary>
    public static void Place(Player player)
    {
        // The snapped pose is laid once per ray and then consumed.
        if (!pending || player != Player.m_localPlayer) return;
        pending = false;

        GameObject ghost = player.m_placementGhost;
        if (ghost != null && ghost.activeSelf)
            ghost.transform.SetPositionAndRotation(at, turn);
    }

    /// <summary>
    /// Whether the alternative placement is held while the chosen cannon
    /// is being placed.
    /// </summary>
    public static bool Held(Player player)
    {
        if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
            return player.AlternativePlacementActive;
        // && binds tighter than ||, so AltPlace alone is enough, while JoyAltPlace counts only
        // when JoyRotate is not held.
        return ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate");
    }

    static (Vector3 Point, Quaternion Turn)? Snap(Player player, Vector3 point)
    {
        KwShipRiders head = KwShipRiderAim.Ship;
        // The held key is read only while there is a ship.
        Piece selected = head != null && Held(player) ? player.GetSelectedPiece() : null;
        KwShipSpec cannon = selected != null
            ? KwArmory.OfPrefab(selected.name)?.Ship
            : null;

        KwShipOpenings deck = cannon != null ? head.GetComponent<KwShipOpenings>() : null;
        KwShipBody body = deck != null ? head.GetComponent<KwShipBody>() : null;
        if (deck == null || deck.Plan == null || body == null || body.Blueprint == null)
            return null;

        Transform shipFrame = head.transform;
        Transform ghost = player.m_placementGhost != null ? player.m_placementGhost.transform : null;

        (KwGunport Port, float Sink)? to = KwGunports.Nearest(
            KwGunports.Of(deck.Plan, body.Blueprint),
            shipFrame.InverseTransformPoint(point),
            head, cannon, ghost);
        if (to is null) return null;

        Vector3 stand = KwGunports.Stand(to.Value.Port, cannon, to.Value.Sink);
        // The port's facing is local to the ship, so the ship's rotation turns it into a world
        // rotation.
        Quaternion way = shipFrame.rotation * Quaternion.LookRotation(to.Value.Port.Way, Vector3.up);

        return (shipFrame.TransformPoint(stand), way);
    }
}

/// <summary>After the ghost has been made, lay it over its port.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
public static class KwArmPortGhost
{
    [HarmonyPostfix]
    static void Postfix(Player __instance) =>
        Guard.Run("Broadside cannon gunport placement", KwArmPortSnap.Place, __instance);
}
