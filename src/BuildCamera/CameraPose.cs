using UnityEngine;

namespace BuildCamera;

/// <summary>
/// Where the camera is right now, and the way it is facing.
/// </summary>
internal static class CameraPose
{
    /// <summary>
    /// Stopping a degree short keeps the view off straight up or down, where turning round would no
    /// longer change the facing direction.
    /// </summary>
    private const float MaxPitch = 89f;

    /// <summary>Where the camera is standing</summary>
    public static Vector3 Position { get; set; }

    /// <summary>Which way it is turned, round</summary>
    public static float Yaw { get; private set; }

    /// <summary>
    /// How far it is tipped forwards or back, kept short of straight up or down
    /// </summary>
    public static float Pitch { get; private set; }

    /// <summary>The direction those two stand for</summary>
    public static Quaternion Rotation => Quaternion.Euler(Pitch, Yaw, 0f);

    /// <summary>
    /// Hands the camera over from where it was, to stand where it has moved to
    /// </summary>
    /// <param name="from">Where it was</param>
    public static void Start(Transform from)
    {
        // The caller clamps this start position to the trip's bounds afterwards.
        Position = from.position;

        Vector3 angles = from.rotation.eulerAngles;
        Yaw = angles.y;
        // eulerAngles.x is 0..360, so DeltaAngle brings it to -180..180 before clamping: 300
        // becomes -60.
        Pitch = Mathf.Clamp(Mathf.DeltaAngle(0f, angles.x), -MaxPitch, MaxPitch);
    }

    /// <summary>Turns it by what the mouse was moved</summary>
    /// <param name="delta">How far the mouse moved</param>
    public static void Look(Vector2 delta)
    {
        // a mouse moving right is a turn to the right, up is a tip upwards
        Yaw += delta.x;
        // A positive pitch tips the view down in Unity, so moving the mouse up lowers the pitch.
        // Yaw is never wrapped.
        Pitch = Mathf.Clamp(Pitch - delta.y, -MaxPitch, MaxPitch);
    }
}
