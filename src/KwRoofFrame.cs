using UnityEngine;

namespace Broadside;

/// The cabin's roof frame: one fold of a kit point about the cabin's own
/// anchor, and its inverse. Level frames turn about the up axis alone, so
/// what is level in the kit is level under the turn.
public static class KwRoofFrame
{
    /// <summary>
    /// Back is the conjugate, the inverse of a unit rotation, so ToKit undoes ToWorld's turn before
    /// the kit conversion.
    /// </summary>
    public static Vector3 ToKit(Vector3 world, Vector3 origin, Quaternion turn)
        => KwMesh.ToKit(Back(turn) * (world - origin));

    public static Vector3 ToWorld(Vector3 kit, Vector3 origin, Quaternion turn)
        => origin + turn * KwMesh.ToUnity(kit);

    static Quaternion Back(Quaternion q)
        => new Quaternion(-q.x, -q.y, -q.z, q.w);
}
