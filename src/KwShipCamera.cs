using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>
/// Aboard a Broadside hull the camera is blocked by the hull while the player
/// is within it. At the helm or out in the open the hull is taken off the
/// camera's mask, and the camera is lifted above any deck that hides it.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
public static class KwShipCamera
{
    private const string Context = "Broadside ship camera";
    /// <summary>
    /// The frame Floor was last worked out in; on any other frame Floor reads as NegativeInfinity.
    /// </summary>
    private static int floorFrame = -1;

    public static float Floor => floorFrame != Time.frameCount ? float.NegativeInfinity : floor;

    private static KwShipBody ship;
    private static bool open;
    private static bool changed;
    private static int mask;
    private static float floor;
    private static Vector3 eyes;

    /// <summary>The Broadside hull the player stands on, or null.</summary>
    public static KwShipBody Aboard(Player player)
    {
        var on = player.GetStandingOnShip();
        if (on == null && player.IsAttached() && player.m_attachPoint != null)
            on = player.m_attachPoint.GetComponentInParent<Ship>();
        return on != null ? on.GetComponent<KwShipBody>() : null;
    }

    [HarmonyPrefix]
    private static void Prefix(GameCamera __instance)
    {
        try { Before(__instance); }
        catch (System.Exception ex) { PatchGuard.Guard.Report(ex, Context); }
    }

    /// <summary>Raised after, so the near plane can be looked up.</summary>
    [HarmonyPostfix]
    private static void Postfix(GameCamera __instance, ref Vector3 pos, ref Quaternion rot)
    {
        try { pos = After(__instance, pos, rot); }
        catch (System.Exception ex) { PatchGuard.Guard.Report(ex, Context); }
    }

    /// <summary>
    /// Put the mask back if the rest of the method threw, so a fault here
    /// cannot leave the camera blind to everything.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer(GameCamera __instance) => Restore(__instance);

    private static void Before(GameCamera camera)
    {
        var player = Player.m_localPlayer;
        // The camera is left alone when another view is out.
        ship = player != null && !KwBpCamera.Out ? Aboard(player) : null;
        if (player == null || ship == null) return;

        var was = camera.m_blockCameraMask.value;
        var eye = player.m_eye.position;
        (mask, changed, eyes) = (was, true, eye);

        // At the helm, or not within the hull: the hull is kept out of the
        // camera's way. Within it, the hull blocks the camera.
        open = player.GetControlledShip() != null || !KwShipCameraCover.Within(ship, eyes);
        if (open)
        {
            KwShipCameraSwap.Off(ship, mask);
        }
        else camera.m_blockCameraMask = was | KwShipCameraCover.Vehicle;
    }

    private static void Restore(GameCamera camera)
    {
        // Restore runs from both the postfix and the finalizer; the flag keeps it to one.
        if (!changed) return;
        changed = false;
        camera.m_blockCameraMask = mask;
        KwShipCameraSwap.On();
    }

    private static Vector3 After(GameCamera camera, Vector3 pos, Quaternion rot)
    {
        // The mask goes back before the lift, so the raycasts below see the hull again.
        Restore(camera);
        if (ship == null) return pos;

        var below = float.NegativeInfinity;
        if (open)
        {
            below = KwShipCameraCover.Lift(ship, ref pos, eyes, camera.m_minWaterDistance);
            NearPlane(camera, pos, rot);
        }

        var water = Floating.GetLiquidLevel(pos, 1f, LiquidType.All) + camera.m_minWaterDistance;
        // The floor is kept at or under the camera height: the highest of the roof lift, the water
        // line and the deck under it.
        floor = Mathf.Min(pos.y, Mathf.Max(below, Mathf.Max(water, KwShipCameraCover.Ground(ship, pos))));
        floorFrame = Time.frameCount;
        return pos;
    }

    /// <summary>Pulls the near plane in when a ship piece is right in front of the camera.</summary>
    private static void NearPlane(GameCamera camera, Vector3 pos, Quaternion rot)
    {
        var max = camera.m_nearClipPlaneMax;
        var point = pos + rot * Vector3.forward * max;
        if (camera.m_camera != null
            && Physics.CheckSphere(point, max, KwShipCameraCover.Mask, QueryTriggerInteraction.Ignore))
            camera.m_camera.nearClipPlane = camera.m_nearClipPlaneMin;
    }
}
