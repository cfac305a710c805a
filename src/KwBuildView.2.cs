/*
 * Makes the build camera reach farther and lets it pan while a KW piece is held or the form window
 * is open. A prefix on UpdateCamera scales the camera's maximum distance from a base value it
 * reads once. A postfix then adds a stored pan offset on top of the position the game has just
 * set. Input patches hand the middle and right mouse buttons to panning and turning. The offset
 * resets whenever the view stops being active or KwBpCamera.Out is set.
 */
using HarmonyLib;
using PatchGuard;
using UnityEngine;
namespace Broadside {
    [HarmonyPatch]
    public static class KwBuildView {
        private const float Reach = 3f, PanSpeed = 0.0025f, MaxPan = 40f;
        /// <summary>
        /// Base maximum distance, read on the first UpdateCamera call. -1 means it has not been
        /// read yet. Scaling always starts from this base, so the threefold stretch never compounds
        /// from frame to frame.
        /// </summary>
        private static float gameReach = -1f;
        /// <summary>
        /// World-space offset kept across frames and added after the game positions the camera.
        /// </summary>
        private static Vector3 pan = Vector3.zero;
        public static bool Active {
            get {
                Player player = Player.m_localPlayer;
                if (player == null) return false;
                Piece held = player.InPlaceMode() ? player.GetSelectedPiece() : null;
                // Active when the form is open, or when the piece in place mode has a name
                // starting with "KW_".
                return KwForm.IsOpen || (held != null && held.name.StartsWith("KW_"));
            }
        }
        private static bool Panning => ZInput.GetMouseButton(2) && Active && !KwBpCamera.Out;
        private static bool Turning => ZInput.GetMouseButton(1) && KwForm.IsOpen;
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera)), HarmonyPrefix]
        private static void Prefix(GameCamera __instance) => Guard.Run("Broadside view reach", Stretch, __instance);
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera)), HarmonyPostfix]
        private static void Postfix(GameCamera __instance) => Guard.Run("Broadside view pan", Slide, __instance);
        private static void Stretch(GameCamera camera) {
            if (gameReach < 0f) gameReach = camera.m_maxDistance;
            // With a base of 6 the limit is 18 while active, and it returns to 6 afterwards.
            camera.m_maxDistance = Active ? gameReach * Reach : gameReach;
        }
        private static void Slide(GameCamera camera) {
            if (!Active || KwBpCamera.Out) { pan = Vector3.zero; return; }
            if (Panning) {
                // The step grows with camera distance, so a drag moves the view by a similar
                // amount on screen: a 100-pixel drag at distance 8 gives 100 × 0.0025 × 10 = 2.5
                // units.
                Vector2 move = ZInput.GetMouseDelta() * PanSpeed * (camera.m_distance + 2f);
                // Subtracting makes the scene follow the mouse.
                pan -= camera.transform.right * move.x + camera.transform.up * move.y;
                pan = Vector3.ClampMagnitude(pan, MaxPan);
            }
            // The offset is added again every frame, on top of the position UpdateCamera has just
            // computed.
            camera.transform.position += pan;
        }
        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.InInventoryEtc)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void InWindow(ref bool __result) {
            // Runs last so it overrides other postfixes: it reports the player as busy in a window
            // while panning, and not busy while turning.
            if (Panning) { __result = true; return; }
            if (Turning) __result = false;
        }
        [HarmonyPatch(typeof(Player), nameof(Player.CanRotatePiece)), HarmonyPostfix]
        private static void NoTurnInWindow(ref bool __result) { if (KwForm.IsOpen) __result = false; }
        [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void TakeInput(bool look, ref bool __result) { if (look && Turning) __result = true; }
    }
}
