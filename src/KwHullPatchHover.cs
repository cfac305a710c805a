using System;
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// The eye for a patch place: vanilla's hover runs first, and where it
    /// found nothing to hover, the face over our hole finds our spot, while
    /// any is loaded within reach.
    [HarmonyPatch(typeof(Player), "FindHoverObject")]
    public static class KwHullPatchHover
    {
        /// <summary>
        /// Runs after vanilla picks its hover target and only fills in when that found nothing
        /// hoverable.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(200)]
        private static void Postfix(Player __instance, ref GameObject hover)
        {
            if (__instance != Player.m_localPlayer
                || KwHullPatches.Loaded.Count == 0 || GameCamera.instance == null)
            {
                return;
            }
            // Anything vanilla already found to hover wins over a hole behind it.
            if (hover != null && hover.GetComponentInParent<Hoverable>() != null)
            {
                return;
            }
            // A fault here is reported and swallowed so the player's hover search never breaks.
            try
            {
                KwHullPatchSpot spot = KwHullPatchSpot.Aimed(__instance);
                if (spot != null)
                {
                    hover = spot.gameObject;
                }
            }
            catch (Exception e)
            {
                PatchGuard.Guard.Report(e, "Broadside hull patch hover");
            }
        }
    }
}
