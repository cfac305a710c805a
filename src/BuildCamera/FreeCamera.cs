using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BuildCamera;

/// <summary>
/// The camera taken out of its place to look at a point, and put back again.
/// </summary>
internal static class FreeCamera
{
    private static bool installed;

    /// <summary>
    /// Verifies the game, then puts the camera and the ways into it in.
    /// </summary>
    /// <param name="harmony">The mod's own patches</param>
    /// <returns>What does not match the game, which is something to say and not mend</returns>
    public static IReadOnlyList<string> Install(Harmony harmony)
    {
        // Without a graphics device, nothing is patched and an empty list comes back. A second
        // call after a successful one does nothing.
        if (installed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return new List<string>();
        }

        // If any target is missing, nothing is patched and installed stays false, so Enter always
        // returns false and a later call may try again.
        List<string> missing = GameTargets.Missing();
        if (missing.Count > 0)
        {
            return missing;
        }

        // Set before patching, so nothing can install the patches twice.
        installed = true;
        CameraPatches.Install(harmony);
        ReachPatches.Install(harmony);
        EscapePatch.Install(harmony);

        // Empty here, meaning everything was found and installed.
        return missing;
    }

    /// <summary>Whether the camera is standing out away from its player at the moment</summary>
    public static bool IsOut => CameraTrip.Current != null;

    /// <summary>Whether it is standing out away from this player, and not somebody else's camera</summary>
    /// <param name="player">Whoever it may be for</param>
    public static bool IsOutFor(Player player) => CameraTrip.IsOutFor(player);

    /// <summary>The way it is taking them, while it is standing out</summary>
    public static CameraFlight Flight => CameraTrip.Current;

    /// <summary>Where it is standing, while it is out</summary>
    public static Vector3 Position => CameraPose.Position;

    /// <summary>The way it is facing, while it is out</summary>
    public static Quaternion Rotation => CameraPose.Rotation;

    /// <summary>
    /// Stands the camera out from the player, as the trip describes, looking where it already was.
    /// </summary>
    /// <param name="player">Who it is for</param>
    /// <param name="flight">How it moves</param>
    /// <returns>Whether the game could hand it over</returns>
    public static bool Enter(Player player, CameraFlight flight) => installed && CameraTrip.Begin(player, flight);

    /// <summary>Puts it back, whatever the trip was to do</summary>
    public static void Leave()
    {
        // With no trip out, nothing happens and Ended is not called.
        if (CameraTrip.Current != null)
        {
            CameraTrip.End(CameraEnd.Asked);
        }
    }
}
