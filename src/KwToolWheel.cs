using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// The mouse wheel handed to a tool while it owns it: the turns the game would give the ghost are
/// counted as notches and taken back, so the ghost does not rotate.
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
public static class KwToolWheel
{
    private static bool owned;
    private static int rest, notches, claimed = -2;

    /// Alt held hands the wheel to the tool.
    public static bool Alt => ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);

    /// Every tool says each frame whether it wants the wheel; a tool that lets go does not take it
    /// from one that claimed it this frame or the last.
    public static void Own(bool own)
    {
        Player player = Player.m_localPlayer;
        if (own && !owned && player != null) (rest, notches) = (player.m_placeRotation, 0);
        if (own) claimed = Time.frameCount;
        owned = own || Time.frameCount - claimed <= 1;
    }

    /// The notches turned since the last ask.
    public static int Notches()
    {
        int turned = notches;
        notches = 0;
        return turned;
    }

    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        if (!owned || __instance != Player.m_localPlayer) return;
        notches += __instance.m_placeRotation - rest;
        __instance.m_placeRotation = rest;
    }
}
