using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BuildCamera;

/// <summary>
/// Lets Escape bring the camera back where it would open the menu during the trip.
/// </summary>
internal static class EscapePatch
{
    private static bool wasFree;

    /// <summary>Puts it in, ahead of whatever else patches the menu</summary>
    /// <param name="harmony">The mod's own</param>
    public static void Install(Harmony harmony)
    {
        MethodBase update = AccessTools.Method(typeof(Menu), "Update");
        // Runs ahead of other menu prefixes so they never see an Escape meant for the camera.
        HarmonyMethod escape = new HarmonyMethod(typeof(EscapePatch), nameof(Escape)) { priority = Priority.First };
        harmony.Patch(update, prefix: escape);
    }

    // the press counts only when nothing else had the keys on the frame before as well,
    // otherwise the menu gets it as usual
    private static bool Escape()
    {
        CameraFlight flight = CameraTrip.Current;
        bool free = flight is { EscapeLeaves: true } && Free(Player.m_localPlayer);
        // Free has to hold on this frame and the one before. An Escape that closes a menu or chat
        // on one frame therefore does not also end the trip.
        bool again = free && wasFree && Pressed();
        // Updated every frame, whether the trip ends or not.
        wasFree = free;

        if (!again)
        {
            return true;
        }

        CameraTrip.End(CameraEnd.Escape);
        // Returning false skips Menu.Update, so the same press does not open the menu.
        return false;
    }

    private static bool Free(Player player) =>
        GameAccess.TakeInput(player)
        && !Menu.IsVisible() && !Hud.IsPieceSelectionVisible() && !Hud.InRadial()
        && !UnifiedPopup.IsVisible() && (Chat.instance == null || !Chat.instance.m_wasFocused);

    private static bool Pressed() =>
        ZInput.GetKeyDown(KeyCode.Escape, true)
        || (ZInput.GetButtonDown("JoyMenu") && !ZInput.GetButton("JoyAltKeys"));
}
