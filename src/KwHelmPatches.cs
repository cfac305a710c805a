using System;
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside;

/// <summary>When the helm is granted to the local player at a helm the helmsman steers,
/// the helmsman takes it instead of the game.</summary>
[HarmonyPatch(typeof(ShipControlls), "RPC_RequestRespons")]
public static class KwHelmTakePatch
{
    [HarmonyPrefix]
    private static bool Prefix(ShipControlls __instance, bool granted)
    {
        var local = Player.m_localPlayer;

        // Refusals, and grants with no local player, go to the game unchanged.
        if (!granted || local == null)
        {
            return true;
        }

        var own = __instance.GetComponent<KwHelmsman>();

        if (own == null || !own.Steers)
        {
            return true;
        }

        try
        {
            Guard.Run<KwHelmsman, Player>("Broadside helm", static (helm, player) => helm.Take(player), own, local);
            // Skips the game's own grant handling, so the player is not seated at the helm as
            // well.
            return false;
        }
        catch (Exception)
        {
            // If the take throws, the game's handling runs instead so the grant is not lost.
            return true;
        }
    }
}

/// <summary>After the game has set the controls, the helmsman walks the body while it is
/// the one walking.</summary>
[HarmonyPatch(typeof(Player), "SetControls")]
public static class KwHelmWalkPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        var helm = KwHelmsman.Mine;

        if (helm != null && helm.Walking(__instance))
        {
            Guard.Run<KwHelmsman, Player>("Broadside helmsman walk", static (h, player) => h.Steer(player), helm, __instance);
        }
    }
}

/// <summary>While the helmsman walks the body, its turning is done here and the amount
/// turned is returned in place of the game's.</summary>
[HarmonyPatch(typeof(Character), "UpdateRotation")]
public static class KwHelmFacingPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance, ref float __result)
    {
        var helm = KwHelmsman.Mine;

        if (helm == null || !helm.Walking(__instance))
        {
            return true;
        }

        try
        {
            // The turning is done by the helmsman; the game's turn for this body is skipped.
            __result = Guard.Run<KwHelmsman, Character, float>("Broadside helmsman facing", static (h, body) => h.Face((Player)body, Time.fixedDeltaTime), helm, __instance);
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }
}
