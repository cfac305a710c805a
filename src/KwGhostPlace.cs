/*
 * After the game builds the placement ghost, if any collider sits on an object named kw_place,
 * every other collider on the ghost is disabled, so only those shape placement.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    public static class KwGhostPlace
    {
        [HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            PatchGuard.Guard.Run(
                "Broadside ghost placing box",
                Keep, __instance);
        }

        private static void Keep(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            if (ghost == null)
                return;

            // Inactive children are included, so their colliders are disabled too.
            Collider[] all = ghost.GetComponentsInChildren<Collider>(true);
            // Ghosts without a kw_place collider keep all their colliders.
            if (!System.Array.Exists(all, IsPlace))
                return;

            foreach (Collider collider in all)
            {
                if (!IsPlace(collider))
                    collider.enabled = false;
            }
        }

        private static bool IsPlace(Collider collider)
        {
            return collider.gameObject.name == "kw_place";
        }
    }
}
