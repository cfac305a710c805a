using System;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Skips the vanilla sail sizing on a generated ship, which rigs its own
/// sails.
/// </summary>
[HarmonyPatch(typeof(Ship), "UpdateSailSize")]
public static class KwShipSailPatch
{
    [HarmonyPrefix]
    static bool Prefix(Ship __instance)
    {
        // Returning false skips the vanilla method only on generated ships.
        return __instance.GetComponent<KwShipBody>() == null;
    }
}

/// <summary>
/// Refuses the local player's removal of a generated ship while anyone is
/// aboard and shows the reason.
/// </summary>
[HarmonyPatch(typeof(Player), "RemovePiece")]
public static class KwShipBreak
{
    private const string Leave = "Everyone must leave the ship first";

    [HarmonyPrefix]
    [HarmonyPriority(200)]
    static bool Prefix(Player __instance, ref bool __result)
    {
        // Once the sea removal has taken this frame, the vanilla removal goes ahead.
        if (KwSeaRemove.Taken == Time.frameCount
            || !PatchGuard.Guard.Run("Broadside ship break", Refused, __instance))
        {
            return true;
        }

        // With the prefix returning false, __result stands as the outcome: nothing removed.
        __result = false;
        return false;
    }

    private static bool Refused(Player player)
    {
        var aimed = player == Player.m_localPlayer ? Aim(player) : null;
        var body = aimed != null ? aimed.GetComponent<KwShipBody>() : null;
        var ship = body != null ? body.GetComponent<Ship>() : null;

        if (ship == null
            || KwShipBreakRules.Why(player, aimed, ship, body.Hull) != Leave)
        {
            return false;
        }

        player.Message(MessageHud.MessageType.Center, Leave);
        return true;
    }

    // The piece under the camera's ray, within the player's place distance.
    private static Piece Aim(Player player)
    {
        if (GameCamera.instance == null)
        {
            return null;
        }

        var view = GameCamera.instance.transform;

        // Mirrors the removal aim: the ray is cut at 50 m and then at the place distance.
        if (!Physics.Raycast(view.position, view.forward, out var hit, 50f, player.m_removeRayMask)
            || Vector3.Distance(hit.point, player.m_eye.position) >= player.m_maxPlaceDistance)
        {
            return null;
        }

        return hit.collider.GetComponentInParent<Piece>();
    }
}

/// <summary>
/// The gate on the removal itself, on the ship's owner. While anyone is
/// aboard, the removal is refused and the remover is told why. Otherwise the
/// ship's materials are spilled into crates and the breaking effects play.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
public static class KwShipBreakOwner
{
    private const string Leave = "Everyone must leave the ship first";

    [HarmonyPrefix]
    static bool Prefix(WearNTear __instance, long sender, bool blockDrop)
    {
        // With blockDrop set, the ship is removed without crates or effects.
        var body = blockDrop ? null : __instance.GetComponent<KwShipBody>();

        return body == null || PatchGuard.Guard.Run("Broadside ship break", Break, body, sender);
    }

    private static bool Break(KwShipBody body, long sender)
    {
        var view = body.GetComponent<ZNetView>();
        var ship = body.GetComponent<Ship>();

        if (view == null || !view.IsValid() || !view.IsOwner() || ship == null)
        {
            // Only the owner gates and spills; everyone else lets the vanilla removal run.
            return true;
        }

        if (KwShipBreakRules.Aboard(ship, body.Hull))
        {
            // Tell the one who asked why.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ShowMessage", (int)MessageHud.MessageType.Center, Leave);
            // Returning false skips the vanilla removal, so the ship stays.
            return false;
        }

        // Crates are spilled before the ship goes, and a failure there does not stop the removal.
        KwShipBody.Step("Broadside ship crates", () =>
            Log.Info(string.Format("A ship broken up into {0} crates", KwShipBreakSpill.Spill(body))));

        var played = body.Hull;

        if (played != null)
        {
            KwShipBody.Step("Broadside ship breaking", () =>
                KwShipBreakLook.Play(body.transform, played));
        }

        return true;
    }

}

/// <summary>
/// The hover text over a generated ship in build mode when removal is
/// allowed. It says why the ship cannot be broken up, or what breaking it up
/// does.
/// </summary>
[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
public static class KwShipBreakHover
{
    private const string Allowed = "[<color=yellow><b>$KEY_Remove</b></color>] break up the ship (its materials go into floating crates)";
    // Seconds the composed line is reused for the same piece.
    private const float Every = 0.25f;

    private static Piece last;
    private static float madeAt = -99f;
    private static string line = "";
    // The hovered piece and its ship body, looked up only when the piece changes.
    private static Piece seen;
    private static KwShipBody seenBody;

    [HarmonyPostfix]
    private static void Postfix(Hud __instance, Player player)
    {
        if (player != null && player.InPlaceMode() && player.m_buildPieces != null
            && player.m_buildPieces.m_canRemovePieces)
        {
            PatchGuard.Guard.Run("Broadside ship break hover", Show, __instance, player);
        }
    }

    private static void Show(Hud hud, Player player)
    {
        // Only the local player's hover counts.
        var piece = player == Player.m_localPlayer ? player.GetHoveringPiece() : null;

        // The component lookup runs only when the hovered piece changes, not every frame.
        if (piece != seen)
        {
            seen = piece;
            seenBody = piece != null ? piece.GetComponent<KwShipBody>() : null;
        }

        if (piece != null && seenBody != null)
        {
            hud.m_hoverName.text = Line(player, piece, seenBody);
        }
    }

    private static string Line(Player player, Piece piece, KwShipBody body)
    {
        // The composed line is reused for a quarter second for the same piece.
        if (piece == last && Time.time - madeAt < Every)
        {
            return line;
        }

        last = piece;
        madeAt = Time.time;

        var ship = body.GetComponent<Ship>();

        line = ship != null
            ? KwShipBreakRules.Why(player, piece, ship, body.Hull) ?? Localization.instance.Localize(Allowed)
            : "";

        // With a gamepad the key shows as a sprite, without the brackets.
        if (ZInput.IsGamepadActive())
        {
            // Matches the localised key text; the markup must stay in step with Allowed.
            line = line
                .Replace("[<color=yellow><b><sprite=", "<sprite=")
                .Replace("\"></b></color>]", "\">");
        }

        return line;
    }
}
