using HarmonyLib;
using UnityEngine;

namespace Broadside;

[HarmonyPatch]
public static class KwRigDamageMend
{
    public const float Reach = 12f;
    public const float Step = 1.5f;

    static int mask;

    static int Mask(Player me)
    {
        // The mask is built once, from the first player's removal mask plus the rig boxes' layer,
        // and reused for every player after that.
        if (mask == 0) mask = me.m_removeRayMask | (1 << KwRigDamageBoxes.Layer);
        return mask;
    }

    // While placing, light the ship whose rig is aimed at as the hovered piece, unless something else is
    // already hovered.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateWearNTearHover))]
    [HarmonyPostfix]
    static void Hovered(Player __instance)
    {
        // This runs only for the local player while placing.
        if (__instance != Player.m_localPlayer || !__instance.InPlaceMode() || GameCamera.instance == null) return;
        Collider aimed = Aimed(__instance, out _, out bool rig);
        KwRigDamage damage = rig && aimed != null ? aimed.GetComponentInParent<KwRigDamage>() : null;
        Piece part = damage != null ? damage.GetComponent<Piece>() : null;
        // Anything already hovered keeps the hover.
        if (part == null || __instance.m_hoveringPiece != null) return;

        __instance.m_hoveringPiece = part;
        part.GetComponent<WearNTear>()?.Highlight();
    }

    // What the camera's aiming ray hits within reach of the player's eye, where it hits, and whether it is
    // part of a rig.
    internal static Collider Aimed(Player me, out Vector3 point, out bool rig)
    {
        point = default;
        rig = false;
        Transform look = GameCamera.instance.transform;
        // The ray runs up to 50 from the camera, but a hit counts only within `Reach` of the
        // player's eye.
        if (!Physics.Raycast(look.position, look.forward, out RaycastHit hit, 50f, Mask(me), QueryTriggerInteraction.Ignore) ||
            Vector3.Distance(me.m_eye.position, hit.point) > Reach) return null;

        point = hit.point;
        rig = hit.collider.GetComponentInParent<KwShipHitPart>() != null || KwRigHitFrame.Of(hit.collider) != null;
        return hit.collider;
    }

    // A fallen piece has been put back: take what it costs from the local player and tell them.
    public static void Raised(KwRigDamage damage, int piece)
    {
        Player me = Player.m_localPlayer;
        KwRigPiece rigPiece = damage.Parts.Get(piece);
        // Nothing is taken when there is no local player or the index names no piece.
        if (me == null || rigPiece == null) return;

        KwBpCost.Take(me, rigPiece.Cost);
        me.Message(MessageHud.MessageType.Center, rigPiece.Called + " is put back (" + KwBpCost.Words(rigPiece.Cost) + ")");
    }
}
