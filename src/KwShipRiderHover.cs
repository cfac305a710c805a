/*
 * Changes what the player hovers when the game picked a ship: a second camera ray on the interact
 * mask finds the nearest collider within 50 m that is not the player's own body, and if it belongs
 * to a riding piece, that collider's object becomes the hover. Errors are reported, not thrown.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    // A piece built on the hull is first found as the hull, so a ray of its own
    // picks the piece out instead.
    [HarmonyPatch(typeof(Player), "FindHoverObject")]
    public static class KwShipRiderHover
    {
        /// <summary>
        /// Fixed buffer of 32 hits; hits past that are not seen.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[32];

        [HarmonyPostfix]
        private static void Postfix(Player __instance, ref GameObject hover)
        {
            KwShipRiders ship;
            // Acts only when ships are loaded and the hovered object is a ship itself.
            if (hover == null || KwShipRiders.Loaded.Count == 0 || !hover.TryGetComponent(out ship)) { return; }
            try
            {
                Collider at = First(__instance);
                if (at != null && at.GetComponentInParent<KwShipRider>() != null) { hover = at.gameObject; }
            }
            catch (System.Exception e)
            {
                PatchGuard.Guard.Report(e, "Broadside ship rider hover");
            }
        }

        private static Collider First(Player player)
        {
            if (GameCamera.instance == null) { return null; }
            Transform cam = GameCamera.instance.transform;
            int count = Physics.RaycastNonAlloc(cam.position, cam.forward, hits, 50f, player.m_interactMask);
            Collider found = null;
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider col = hits[i].collider;
                Rigidbody body = col != null ? col.attachedRigidbody : null;
                // RaycastNonAlloc returns hits in no set order, so the nearest is picked by
                // distance.
                if (col == null || hits[i].distance >= nearest) { continue; }
                if (body != null && body.gameObject == player.gameObject) { continue; }
                found = col;
                nearest = hits[i].distance;
            }
            return found;
        }
    }
}
