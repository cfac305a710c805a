/*
 * Harmony prefix on Bed.CheckFire: a bed whose KwShipRider is on a ship is reported as passing the
 * fire check. Every other bed goes through the game's own check.
 */
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// A bed aboard a ship passes the fire check.
    /// </summary>
    [HarmonyPatch(typeof(Bed), nameof(Bed.CheckFire))]
    public static class KwBedAboard
    {
        [HarmonyPrefix]
        private static bool Prefix(Bed __instance, ref bool __result)
        {
            if (!Aboard(__instance))
            {
                return true;
            }

            __result = true;

            return false;
        }

        public static bool Aboard(Bed bed)
        {
            // A bed with no KwShipRider component, or one whose rider has no ship in On, is never
            // aboard.
            return bed.TryGetComponent(out KwShipRider rider) && rider.On != null;
        }
    }
}
