using UnityEngine;

namespace Broadside;

/// <summary>
/// Whether a Broadside hull roofs a point, whether it hides a point from the
/// eyes, and the height of its deck under a point.
/// </summary>
public static class KwShipCameraCover
{
    private const float Reach = 30f;
    private const float Slab = 0.1f;
    private const float Facing = 0.7f;
    private const float Drop = 1.5f;
    private const float Above = 0.1f;
    /// <summary>How far beside the eyes the fore, aft, port and starboard points are taken.</summary>
    private const float Probe = 0.9f;
    /// <summary>
    /// Caps the lifting so stacked roofs cannot loop without end.
    /// </summary>
    private const int Most = 8;

    /// <summary>How many of the fore, aft, port and starboard points beside the eyes must be roofed.</summary>
    private const int Round = 3;

    /// <summary>Colliders of this name never count as a roof.</summary>
    private const string MastTop = "top";

    private static int vehicle, mask;

    /// <summary>The vehicle layer.</summary>
    public static int Vehicle => vehicle == 0 ? vehicle = 1 << LayerMask.NameToLayer("vehicle") : vehicle;

    /// <summary>The layers looked at: vehicle and piece.</summary>
    public static int Mask => mask == 0 ? mask = LayerMask.GetMask("vehicle", "piece") : mask;

    /// <summary>
    /// Lifts a point above each roof of the hull over it that also hides it
    /// from the eyes, at most <see cref="Most"/> times. Returns the last height
    /// it was lifted to, or NegativeInfinity.
    /// </summary>
    public static float Lift(KwShipBody ship, ref Vector3 point, Vector3 eyes, float rise)
    {
        var below = float.NegativeInfinity;
        // Each pass lifts the point above one roof and looks again from there.
        for (var i = 0; i < Most && Top(ship, point, out var top); i++)
        {
            // A roof that does not block the eyes is left below the camera.
            if (!Hidden(ship, point, eyes)) break;
            point.y = below = top + rise;
        }
        return below;
    }

    /// <summary>
    /// Whether a Broadside hull roofs this point: a downward-facing piece of it
    /// reached by a ray up from the point.
    /// </summary>
    public static bool Covered(KwShipBody ship, Vector3 point) => Top(ship, point, out _);

    /// <summary>
    /// Whether the eyes are within a Broadside hull: under it, or with it
    /// overhead on at least three of the four sides.
    /// </summary>
    public static bool Within(KwShipBody ship, Vector3 eyes)
    {
        if (Covered(ship, eyes)) return true;
        var side = ship.transform.right * Probe;
        var end = ship.transform.forward * Probe;
        return Count(ship, eyes + side) + Count(ship, eyes - side)
            + Count(ship, eyes + end) + Count(ship, eyes - end) >= Round;
    }

    private static int Count(KwShipBody ship, Vector3 point) => Covered(ship, point) ? 1 : 0;

    /// <summary>Whether a piece of this hull stands between the point and the eyes.</summary>
    public static bool Hidden(KwShipBody ship, Vector3 point, Vector3 eyes)
    {
        return Physics.Linecast(point, eyes, out var hit, Mask, QueryTriggerInteraction.Ignore)
               && Ours(ship, hit);
    }

    /// <summary>
    /// The height of an upward-facing surface of this hull just under the point,
    /// the slab included, or NegativeInfinity if there is not one.
    /// </summary>
    public static float Ground(KwShipBody ship, Vector3 point)
    {
        if (!Physics.Raycast(point, Vector3.down, out var hit, Drop, Mask, QueryTriggerInteraction.Ignore)
            || !Ours(ship, hit) || Vector3.Dot(hit.normal, ship.transform.up) < Facing) return float.NegativeInfinity;
        return hit.point.y + Slab;
    }

    /// <summary>One up-ray: the underside of a piece of this hull overhead, mast tops excepted.</summary>
    private static bool Top(KwShipBody ship, Vector3 point, out float top)
    {
        top = 0f;
        if (!Physics.Raycast(point, Vector3.up, out var hit, Reach, Mask, QueryTriggerInteraction.Ignore)
            || !Ours(ship, hit)) return false;
        top = hit.point.y + Slab;
        // The slab height is set even on a miss, but only a downward face that is not a mast top
        // counts as a roof.
        return hit.collider.name != MastTop && Vector3.Dot(hit.normal, -ship.transform.up) >= Facing;
    }

    private static bool Ours(KwShipBody ship, RaycastHit hit) =>
        hit.collider.transform.IsChildOf(ship.transform);
}
