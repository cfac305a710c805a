using HarmonyLib;

namespace BuildCamera;

/// <summary>
/// Wraps the game's piece tests in <see cref="CameraReach"/>, so what the camera is on may be
/// built on, taken down or looked at.
/// </summary>
internal static class ReachPatches
{
    public static void Install(Harmony harmony)
    {
        Patch(harmony, "PieceRayTest", nameof(Place));
        Patch(harmony, "RemovePiece", nameof(Remove));
        Patch(harmony, "CopyPiece", nameof(Remove));
        Patch(harmony, "UpdateWearNTearHover", nameof(Remove));
    }

    private static void Patch(Harmony harmony, string method, string prefix) =>
        harmony.Patch(AccessTools.Method(typeof(Player), method),
            prefix: new HarmonyMethod(typeof(ReachPatches), prefix),
            finalizer: new HarmonyMethod(typeof(ReachPatches), nameof(Back)));

    // The place test's last argument says whether it aims at water.
    private static void Place(Player __instance, object[] __args, out float __state) =>
        __state = CameraReach.Open(__instance, GameAccess.PlaceMask(__instance, __args.Length > 0 && __args[__args.Length - 1] is true), 0f);

    private static void Remove(Player __instance, out float __state) =>
        __state = CameraReach.Open(__instance, GameAccess.RemoveMask(__instance), 0f);

    private static void Back(Player __instance, float __state) => CameraReach.Close(__instance, __state);
}
