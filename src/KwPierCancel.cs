using HarmonyLib;
using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Cancelling a dock being aimed: Escape or the build menu button cancels
    /// it, and then does nothing else.
    /// </summary>
    [HarmonyPatch]
    public static class KwPierCancel
    {
        private const string Cancelled = "Dock cancelled";

        [HarmonyPatch(typeof(Menu), "Update")]
        [HarmonyPrefix]
        private static bool Escape(Menu __instance)
        {
            // Returning false from the prefix skips Menu.Update for that frame, so Escape does not
            // also open the menu.
            return !PatchGuard.Guard.Run("Broadside dock cancel", () => Takes(__instance));
        }

        [HarmonyPatch(typeof(Player), "UpdateBuildGuiInput")]
        [HarmonyPrefix]
        private static bool RightClick(Player __instance)
        {
            // Skipping the build input for that frame keeps the same press from opening the piece
            // selection.
            return !PatchGuard.Guard.Run("Broadside dock cancel", () => Clicked(__instance));
        }

        /// <summary>Escape cancels the pending dock while the menu is closed
        /// and no text field holds the keys; the menu does not open then.</summary>
        private static bool Takes(Menu menu)
        {
            if (KwPierTool.Pending == null || menu.m_root == null || menu.m_root.gameObject.activeSelf
                || Hotkeys.Typing.Active || !ZInput.GetKeyDown(KeyCode.Escape, true)) return false;
            KwPierTool.Cancel(Cancelled);
            return true;
        }

        /// <summary>The build menu button cancels the pending dock while the
        /// piece selection is closed; the build input is skipped then.</summary>
        private static bool Clicked(Player player)
        {
            // Only the local player's build input is intercepted; for anyone else it runs as
            // usual.
            if (player != Player.m_localPlayer || KwPierTool.Pending == null || Hud.IsPieceSelectionVisible()
                || Hotkeys.Typing.Active || !ZInput.GetButtonDown("BuildMenu")) return false;
            KwPierTool.Cancel(Cancelled);
            return true;
        }
    }
}
