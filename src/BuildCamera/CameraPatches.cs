using HarmonyLib;
using UnityEngine;

namespace BuildCamera;

/// <summary>
/// Puts the camera where <see cref="CameraTrip"/> says, for the time it is out.
/// </summary>
internal static class CameraPatches
{
    /// <summary>Puts it in, with the game's own camera for the rest</summary>
    /// <param name="harmony">The mod's own</param>
    public static void Install(Harmony harmony)
    {
        Patch(harmony, typeof(GameCamera), "GetCameraPosition", nameof(View), postfix: false);
        Patch(harmony, typeof(GameCamera), "UpdateListner", nameof(Listener), postfix: true);
        Patch(harmony, typeof(LightLod), "GetLightReferencePoint", nameof(LightPoint), postfix: false);
        Patch(harmony, typeof(Player), "SetMouseLook", nameof(Look), postfix: false);
        Patch(harmony, typeof(Player), "SetControls", nameof(AtRest), postfix: false);
        Patch(harmony, typeof(Player), "Update", nameof(AfterUpdate), postfix: true);
    }

    private static void Patch(Harmony harmony, System.Type type, string method, string patch, bool postfix)
    {
        // The target is looked up by name, so this should run only after GameTargets.Missing comes
        // back empty, as FreeCamera.Install ensures.
        HarmonyMethod mine = new HarmonyMethod(typeof(CameraPatches), patch);
        harmony.Patch(
            AccessTools.Method(type, method),
            prefix: postfix ? null : mine,
            postfix: postfix ? mine : null);
    }

    /// <summary>
    /// Returning false skips the game's own placement. The flight steps here once per camera
    /// update, using that update's dt.
    /// </summary>
    private static bool View(GameCamera __instance, float dt, ref Vector3 pos, ref Quaternion rot)
    {
        CameraFlight flight = CameraTrip.Current;
        if (flight == null)
        {
            return true;
        }

        // Current is non-null only while the owner is the local player, so m_localPlayer is set
        // here.
        CameraMotion.Step(Player.m_localPlayer, flight, dt);
        pos = CameraPose.Position;
        rot = CameraPose.Rotation;

        Camera camera = GameAccess.View(__instance);
        if (camera != null)
        {
            // While out, the near plane is held at the game's smallest value.
            camera.nearClipPlane = __instance.m_nearClipPlaneMin;
        }

        return false;
    }

    // the game moves the listener every update, so it is put back on the camera while it is out
    private static void Listener(GameCamera __instance)
    {
        // Runs after the game's own listener update, and only while a trip is out.
        AudioListener listener = CameraTrip.Current != null ? GameAccess.Listener(__instance) : null;
        if (listener != null)
        {
            listener.transform.localPosition = Vector3.zero;
        }
    }

    // lights are judged from this point, so it travels with the camera
    private static bool LightPoint(ref Vector3 __result)
    {
        if (CameraTrip.Current == null)
        {
            return true;
        }

        // Returning false leaves the light reference point at the camera, skipping the game's own.
        __result = CameraPose.Position;
        return false;
    }

    private static void Look(Player __instance, ref Vector2 mouseLook)
    {
        if (CameraTrip.IsOutFor(__instance))
        {
            // The mouse turns the camera, and the delta is zeroed so the player's body does not
            // turn with it.
            CameraPose.Look(mouseLook);
            mouseLook = Vector2.zero;
        }
    }

    /// <summary>
    /// Has no bool return, so the game's method still runs, with every input cleared.
    /// </summary>
    private static void AtRest(
        Player __instance,
        ref Vector3 movedir,
        ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (!CameraTrip.IsOutFor(__instance))
        {
            return;
        }

        // the player stands still while the camera is out
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
        block = blockHold = jump = crouch = run = autoRun = dodge = false;
    }

    private static void AfterUpdate(Player __instance)
    {
        // Runs after Player.Update, so the end checks see this frame's state. Only the local
        // player's update drives it.
        if (__instance == Player.m_localPlayer)
        {
            CameraTrip.Tick(__instance);
        }
    }
}
