namespace Broadside;

using HarmonyLib;
using UnityEngine;

// Removal on a built ship: the nearest part under the aim is asked for its removal edit, which
// is sent to the server in place of the game's own piece removal.
[HarmonyPatch(typeof(Player), "RemovePiece")]
public static class KwSeaRemove
{
    /// <summary>
    /// Aims within Take remove the part; aims between Take and Near only show a near-miss message.
    /// </summary>
    public const float Take = 0.2f;
    public const float Near = 0.75f;
    public static int Taken { get; private set; } = -1;

    [HarmonyPrefix, HarmonyPriority(600)]
    private static bool Prefix(Player __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer)
        {
            return true;
        }

        // 0 lets the game remove as usual, 1 means the edit was sent, 2 means it was handled
        // without removal.
        int decided = PatchGuard.Guard.Run("Broadside sea remove", Decide, __instance);
        if (decided == 0)
        {
            return true;
        }

        // Success is reported only when the edit was sent and the game also sees a hovered piece.
        __result = decided == 1 && __instance.GetHoveringPiece() != null;
        // Records the frame in which this patch took over the removal.
        Taken = Time.frameCount;
        return false;
    }

    private static int Decide(Player player)
    {
        KwSeaAim aim = KwSeaAim.Of(player, player.m_removeRayMask);
        // A miss with no hit is still checked because a rig aim can pick without a hit point.
        if (aim == null || (aim.Hit && Rider(aim)))
        {
            return 0;
        }

        KwSeaPick which = Nearest(aim);
        if (which == null || which.Distance > Near || !aim.Within(player, which.Point))
        {
            return 0;
        }

        if (which.Distance > Take)
        {
            player.Message(MessageHud.MessageType.Center, KwSeaWords.NearMiss(which.What));
            return 2;
        }

        KwSeaEdit edit = which.Kind.Removal(aim.Ship, which);
        if (edit == null || !KwSeaAsk.Send(player, aim.Ship, edit, which.Point))
        {
            return 2;
        }

        return 1;
    }

    // A hit on a separate piece standing on the ship is left to the game's own removal.
    private static bool Rider(KwSeaAim aim)
    {
        Piece piece = aim.Collider != null ? aim.Collider.GetComponentInParent<Piece>() : null;
        return piece != null && piece.gameObject != aim.Ship.gameObject;
    }

    // Every kind is asked; the nearest wins, and an exact tie goes to the first kind.
    public static KwSeaPick Nearest(KwSeaAim aim)
    {
        KwSeaPick nearest = null;
        foreach (KwSeaKind kind in KwSeaKinds.All)
        {
            KwSeaPick pick = null;
            KwShipBody.Step("Broadside sea pick " + kind.Name, () => pick = kind.Pick(aim));
            // Strict less-than keeps the earlier kind on an exact tie.
            if (pick != null && (nearest == null || pick.Distance < nearest.Distance))
            {
                nearest = pick;
            }
        }

        return nearest;
    }
}
