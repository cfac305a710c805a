using UnityEngine;

namespace BuildCamera;

/// <summary>
/// Keeps the camera above the ground and the water, where the trip asks for it.
/// </summary>
internal static class CameraGround
{
    // How far above the ground or the water the camera stays.
    private const float Clearance = 0.5f;

    /// <summary>The point, raised where it is below what the trip keeps it above</summary>
    public static Vector3 Hold(Vector3 point, CameraFlight flight)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null)
        {
            return point;
        }

        if (flight.AboveGround)
        {
            point.y = Mathf.Max(point.y, zones.GetGroundHeight(point) + Clearance);
        }

        if (flight.AboveWater)
        {
            point.y = Mathf.Max(point.y, zones.m_waterLevel + Clearance);
        }

        return point;
    }
}
