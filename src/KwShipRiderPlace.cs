/*
 * Lets the local player build on a ship. When the game's own placement ray found nothing and the
 * ghost piece may ride, a second ray looks for a ship's body within reach, returns its adjusted
 * point and normal, and caches the ship with the current frame number. The ghost postfix reads
 * that cache to mark a refused piece invalid, the TryPlacePiece postfix shows the refusal text,
 * and the PlacePiece postfix attaches the new piece to the cached ship.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    // What the cursor is on, when that is a ship and a building on it has been
    // asked for, worked out in the same frame before the ghost is set or placed, so
    // a stale cache can never be the one those two read.
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    public static class KwShipRiderAim
    {
        private static int frame = -1;
        private static KwShipRiders ship;
        private static bool onDeck;
        private static Vector3 hitAt;

        public static KwShipRiders Ship
        {
            // Null in any frame other than the one Aboard wrote.
            get { return frame == Time.frameCount && ship != null ? ship : null; }
        }

        public static bool OnDeck
        {
            get { return Ship != null && onDeck; }
        }

        public static Vector3 HitAt
        {
            get { return hitAt; }
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, ref bool __result, ref Vector3 point, ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface, bool water)
        {
            if (__instance != Player.m_localPlayer) { return; }
            // Cleared on each call, so a miss leaves no ship from before.
            ship = null;
            // A hit the game already found wins; the ship path only fills a miss.
            if (__result) { return; }
            try
            {
                __result = Aboard(__instance, water, ref point, ref normal, ref piece);
            }
            catch (System.Exception e)
            {
                PatchGuard.Guard.Report(e, "Broadside building on a ship");
                return;
            }
            if (__result)
            {
                // A ship hit is neither terrain nor water, so those outputs are cleared.
                heightmap = null;
                waterSurface = null;
            }
        }

        private static bool Aboard(Player player, bool water, ref Vector3 point, ref Vector3 normal, ref Piece piece)
        {
            Piece building = player.m_placementGhost != null ? player.m_placementGhost.GetComponent<Piece>() : null;
            if (building == null || GameCamera.instance == null || KwShipRiders.Loaded.Count == 0 || !KwShipRiderRules.Aimed(building))
            {
                return false;
            }
            Transform cam = GameCamera.instance.transform;
            RaycastHit hit;
            LayerMask mask = water ? player.m_placeWaterRayMask : player.m_placeRayMask;
            if (!Physics.Raycast(cam.position, cam.forward, out hit, 50f, mask))
            {
                return false;
            }
            Rigidbody body = hit.collider != null ? hit.collider.attachedRigidbody : null;
            KwShipRiders deck = body != null ? body.GetComponent<KwShipRiders>() : null;
            // The hit must be on a body with KwShipRiders, closer than the player's place distance
            // plus the piece's extra distance.
            if (deck == null || Vector3.Distance(player.m_eye.position, hit.point) >= player.m_maxPlaceDistance + building.m_extraPlacementDistance)
            {
                return false;
            }
            Piece hull = hit.collider.GetComponentInParent<Piece>();
            // Shown gives the point and normal used in place of the raw hit.
            var shown = deck.Shown(hit.point, hit.normal);
            ship = deck;
            frame = Time.frameCount;
            hitAt = shown.Item1;
            // onDeck holds when the hit was the hull or no piece; a hit on a piece built aboard is
            // passed back as the hit piece.
            onDeck = hull == null || hull.GetComponent<KwShipRiders>() != null;
            point = shown.Item1;
            normal = shown.Item2;
            piece = onDeck ? null : hull;
            return true;
        }
    }

    // Marks the ghost invalid on a ship when the piece may not be built there.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class KwShipRiderGhost
    {
        public static string Refusal { get; private set; }

        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            Refusal = null;
            KwShipRiders deck = KwShipRiderAim.Ship;
            if (deck == null || __instance.m_placementStatus != Player.PlacementStatus.Valid)
            {
                return;
            }
            string why = Why(__instance.m_placementGhost != null ? __instance.m_placementGhost.GetComponent<Piece>() : null, deck);
            if (why == null) { return; }
            // Why returns null to allow, an empty string to refuse with no message, or text to
            // show.
            Refusal = why.Length > 0 ? why : null;
            __instance.m_placementStatus = Player.PlacementStatus.Invalid;
            __instance.SetPlacementGhostValid(false);
        }

        private static string Why(Piece building, KwShipRiders ship)
        {
            if (building != null && KwShipRiderRules.Refused(building))
            {
                return KwShipRiderRules.Refusal;
            }
            // Refused when the ship has no id yet, there is no piece, or a piece marked
            // not-on-wood aims at the deck.
            return ship.Id != 0 && building != null && !(building.m_notOnWood && KwShipRiderAim.OnDeck) ? null : "";
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    public static class KwShipRiderRefused
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, bool __result)
        {
            // The refusal is shown only after a failed place attempt by the local player.
            if (!__result && KwShipRiderGhost.Refusal != null && __instance == Player.m_localPlayer)
            {
                __instance.Message(MessageHud.MessageType.Center, KwShipRiderGhost.Refusal);
            }
        }
    }

    // The piece just placed by the local player is the newest one, so it is
    // attached to the ship the cursor was on.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class KwShipRiderPlaced
    {
        /// <summary>
        /// Largest distance from the aimed point at which the newest piece is taken as the one just
        /// placed.
        /// </summary>
        private const float Reach = 5f;

        [HarmonyPostfix]
        private static void Postfix(Player __instance, Piece piece)
        {
            if (KwShipRiderAim.Ship == null) { return; }
            try
            {
                Placed(__instance, piece);
            }
            catch (System.Exception e)
            {
                PatchGuard.Guard.Report(e, "Broadside building on a ship");
            }
        }

        private static void Placed(Player player, Piece piece)
        {
            KwShipRiders deck = KwShipRiderAim.Ship;
            if (deck == null || player != Player.m_localPlayer || piece == null)
            {
                return;
            }
            if (!KwShipRiderRules.Rides(piece))
            {
                return;
            }
            // Only the last entry of Piece.s_allPieces is checked, and only when its prefab name
            // and creator match the placed piece and the player.
            Piece written = Newest(piece.name, player.GetPlayerID());
            // Example: 3 m from the aim point gives 9, under 25, so it rides; at 6 m, 36 is over
            // 25 and it does not.
            if (written != null && (written.transform.position - KwShipRiderAim.HitAt).sqrMagnitude < Reach * Reach)
            {
                KwShipRider.Place(written.gameObject, deck);
            }
        }

        private static Piece Newest(string prefab, long creator)
        {
            System.Collections.Generic.List<Piece> made = Piece.s_allPieces;
            Piece last = made.Count > 0 ? made[made.Count - 1] : null;
            return last != null && Utils.GetPrefabName(last.gameObject) == prefab && last.GetCreator() == creator ? last : null;
        }
    }
}
