using UnityEngine;

namespace BuildCamera;

/// <summary>
/// Flies the camera by the player's movement keys, once per camera update.
/// </summary>
internal static class CameraMotion
{
    // How far short of what it runs into the camera stops.
    private const float Skin = 0.3f;
    private static readonly string[] Solid = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };
    private static int mask;

    /// <summary>Moves <see cref="CameraPose.Position"/> by this update's keys, inside the trip's rules</summary>
    public static void Step(Player player, CameraFlight flight, float dt)
    {
        // The game's keys are the player's own unless the trip lets them fly with them taken.
        bool keys = GameAccess.TakeInput(player) || (flight.FliesWhile?.Invoke(player) ?? false);
        if (flight.WheelMoves?.Invoke(player) ?? false)
        {
            flight.Speed = Mathf.Max(flight.WheelSpeed, flight.Speed + Input.mouseScrollDelta.y * flight.WheelSpeed);
        }

        Vector3 move = Vector3.zero;
        if (keys)
        {
            move = CameraPose.Rotation * new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"))
                + Vector3.up * Axis("Jump", "Crouch");
        }

        float speed = flight.Speed * (keys && ZInput.GetButton("Run") ? flight.RunMultiplier : 1f);
        Vector3 from = CameraPose.Position;
        Vector3 to = from + Vector3.ClampMagnitude(move, 1f) * (speed * dt);
        if (flight.Collide)
        {
            to = Blocked(from, to);
        }

        CameraPose.Position = CameraGround.Hold(flight.Bounds.Clamp(to), flight);
    }

    private static float Axis(string plus, string minus) =>
        (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f);

    /// <summary>Where the way from <paramref name="from"/> to <paramref name="to"/> first meets something solid, short by <see cref="Skin"/></summary>
    private static Vector3 Blocked(Vector3 from, Vector3 to)
    {
        Vector3 way = to - from;
        float length = way.magnitude;
        if (length < 1e-5f)
        {
            return to;
        }

        mask = mask != 0 ? mask : LayerMask.GetMask(Solid);
        if (!Physics.Raycast(from, way / length, out RaycastHit hit, length + Skin, mask, QueryTriggerInteraction.Ignore))
        {
            return to;
        }

        return from + way / length * Mathf.Max(0f, hit.distance - Skin);
    }
}
