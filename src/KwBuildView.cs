/*
 * Widens camera zoom and adds middle-mouse panning while KwForm is open or a piece whose name
 * starts with KW_ is selected in place mode. A prefix on UpdateCamera scales the maximum distance
 * by Reach, or restores the game's value when inactive; a postfix moves the camera by an
 * accumulated pan offset. Input patches report the player as in a window while panning, and let
 * right-drag in the form drive camera look.
 */
using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    [HarmonyPatch]
    public static class KwBuildView
    {
        private const float Reach = 3f;

        private const float PanSpeed = 0.0025f;

        private const float MaxPan = 40f;

        /// <summary>
        /// -1 means not yet read; the game's value is captured once, so scaling never compounds
        /// across frames. A game value of 6 becomes 18 while active.
        /// </summary>
        private static float gameReach = -1f;

        /// <summary>
        /// World-space offset added after each camera update; reset to zero whenever the view is
        /// inactive or KwBpCamera.Out holds.
        /// </summary>
        private static Vector3 pan;

        public static bool Active
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null)
                    return false;
                // The selected piece only counts in place mode.
                Piece piece = p.InPlaceMode() ?
                    p.GetSelectedPiece() : null;
                return KwForm.IsOpen || (piece != null &&
                    piece.name.StartsWith("KW_"));
            }
        }

        private static bool Panning
        {
            get { return ZInput.GetMouseButton(2) && Active &&
                !KwBpCamera.Out; }
        }

        private static bool Turning
        {
            get { return ZInput.GetMouseButton(1) && KwForm.IsOpen; }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        static void Prefix(GameCamera __instance)
        {
            PatchGuard.Guard.Run(
                "Broadside view reach", Stretch, __instance);
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPostfix]
        static void Postfix(GameCamera __instance)
        {
            PatchGuard.Guard.Run(
                "Broadside view pan", Slide, __instance);
        }

        private static void Stretch(GameCamera camera)
        {
            if (gameReach < 0f)
                gameReach = camera.m_maxDistance;
            camera.m_maxDistance = Active ? gameReach * Reach : gameReach;
        }

        private static void Slide(GameCamera camera)
        {
            if (!Active || KwBpCamera.Out)
            {
                pan = Vector3.zero;
                return;
            }

            if (Panning)
            {
                // Scaling by distance plus 2 moves a farther camera further per pixel: a delta of
                // 100 at distance 8 gives 100 * 0.0025 * 10 = 2.5 units.
                Vector2 delta = ZInput.GetMouseDelta() * PanSpeed *
                    (camera.m_distance + 2f);
                pan -= camera.transform.right * delta.x +
                    camera.transform.up * delta.y;
                // Caps the total offset at 40 units from the camera's normal position.
                pan = Vector3.ClampMagnitude(pan, MaxPan);
            }
            camera.transform.position += pan;
        }

        [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void InWindow(ref bool __result)
        {
            // Runs last, so this overrides other postfixes: panning forces true, and turning
            // inside the form forces false.
            if (Panning)
                __result = true;
            else if (Turning)
                __result = false;
        }

        [HarmonyPatch(typeof(Player), "CanRotatePiece")]
        [HarmonyPostfix]
        static void NoTurnInWindow(ref bool __result)
        {
            // Piece rotation is off while the form is open, since right-drag there turns the
            // camera.
            if (KwForm.IsOpen)
                __result = false;
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void TakeInput(bool look, ref bool __result)
        {
            // Only affects the look query, so right-drag in the form is read as camera look.
            if (look && Turning)
                __result = true;
        }
    }
}
