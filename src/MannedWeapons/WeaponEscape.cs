using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// The escape key and Gamepad B pop the menu before any component sees the key, so the
    /// weapon could never be let go from the keyboard. This hooks the menu's update so the
    /// press lets the weapon go instead of opening the menu.
    /// </summary>
    internal static class WeaponEscape
    {
        private static bool installed;
        private static bool wasFree;

        public static IReadOnlyList<string> Install(Harmony harmony)
        {
            List<string> missing = GameTargets.Missing();
            // This installs only once, and only when every game target and Menu.Update are found;
            // the missing list is returned either way.
            if (installed || missing.Count > 0 || AccessTools.Method(typeof(Menu), "Update") is null)
                return missing;
            installed = true;

            harmony.Patch(AccessTools.Method(typeof(Menu), "Update"),
                prefix: new HarmonyMethod(typeof(WeaponEscape), nameof(Escape)) { priority = Priority.First });
            return missing;
        }

        private static bool Escape()
        {
            Player player = Player.m_localPlayer;
            bool free = player != null && player.GetDoodadController() is MannedWeapon && Free(player);

            // Only a press while the player was already free on the frame before counts.
            bool press = free && wasFree && Pressed();
            // Tracking the previous frame keeps the press that freed the player from a chat or
            // popup from also letting the weapon go.
            wasFree = free;
            if (!press) return true;

            player.StopDoodadControl();
            // Returning false skips Menu.Update for this frame, so the menu does not open.
            return false;
        }

        /// <summary>Gaming input in hand, and nothing else claiming escape first.</summary>
        private static bool Free(Player player) =>
            GameAccess.TakeInput(player) &&
            !Menu.IsVisible() &&
            !Hud.IsPieceSelectionVisible() &&
            !Hud.InRadial() &&
            !UnifiedPopup.IsVisible() &&
            (Chat.instance == null || !Chat.instance.m_wasFocused);

        private static bool Pressed() =>
            ZInput.GetKeyDown(KeyCode.Escape, true) ||
            ZInput.GetButtonDown("JoyMenu") && !ZInput.GetButton("JoyAltKeys");
    }
}
