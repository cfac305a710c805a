using UnityEngine;

namespace Broadside;

public static class KwCartUnload
{
    // Lift the crate back off the bed and set it down beside the cart. The crate's owner does
    // the move, so this only asks for it.
    public static bool Asked(Container box, Humanoid who, bool hold, bool alt)
    {
        // Anything but a plain alternate use of a crate riding a cart returns false, so the caller
        // treats the use as not handled and the ordinary container use goes ahead.
        if (hold || !alt || !box.transform.TryGetComponent<KwCartRider>(out var rider) || rider.On == null || !box.transform.TryGetComponent<KwCrate>(out var crate))
        {
            return false;
        }
        // The local flag covers only this client; the node's in-use value also catches another
        // player who has the crate open.
        if (box.IsInUse() || box.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
        {
            who.Message(MessageHud.MessageType.Center, "Someone has that crate open");
            // A refusal still returns true, so the use is taken and the crate does not open.
            return true;
        }
        if (Spot(crate, rider.On, who.transform.position) is not KwCrateTarget spot)
        {
            who.Message(MessageHud.MessageType.Center, "No room beside the cart to set the crate down");
            return true;
        }
        // Only the yaw is sent; the owner rebuilds a level rotation from it.
        crate.View.InvokeRPC("KWC_Unload", spot.At, spot.Turn.eulerAngles.y);
        return true;
    }

    // Only the owner of the crate's node makes the change.
    public static void Apply(KwCrate crate, Vector3 at, float yaw)
    {
        var nview = crate.View;
        // Checked again on the owner, since things can change before the request arrives: the
        // crate must still be carted, unopened and off the crane's hook.
        if (nview == null || !nview.IsOwner() || !KwCartRider.Carted(nview.GetZDO()) || (crate.Box != null && crate.Box.IsInUse()) || !crate.Crane.IsNone())
        {
            return;
        }
        KwCartRider.Unload(crate);
        // Settled runs again here, so the water line is sampled on the owner.
        KwCrateRest.Put(crate, Settled(at, Quaternion.Euler(0, yaw, 0)), false);
    }

    /// <summary>
    /// Sides are ranked from the crate's own position; with no spot found the crate simply stays on
    /// the bed.
    /// </summary>
    public static void Off(KwCrate crate, KwCartBed bed)
    {
        if (Spot(crate, bed, crate.transform.position) is not KwCrateTarget target)
        {
            return;
        }
        KwCartRider.Unload(crate);
        KwCrateRest.Put(crate, target, false);
    }

    // Beside the cart on either side or behind it, the nearest place with ground under it and
    // room for the crate.
    public static KwCrateTarget? Spot(KwCrate crate, KwCartBed bed, Vector3 toward)
    {
        var turn = Quaternion.Euler(0, crate.transform.eulerAngles.y, 0);
        foreach (var side in Sides(crate, bed, turn, toward))
        {
            if (Ground(crate, bed, side, turn) is Vector3 at)
            {
                return Settled(at, turn);
            }
        }
        return null;
    }

    // The near side first, by the distance from the point asked toward.
    private static Vector3[] Sides(KwCrate crate, KwCartBed bed, Quaternion turn, Vector3 toward)
    {
        var shape = bed.Shape;
        var t = bed.transform;
        // Example: a crate with half-size x 0.5, z 0.8, turned 90° against the bed, reaches 0.8
        // sideways and 0.5 lengthwise.
        var reach = Reach(Quaternion.Inverse(t.rotation) * turn, crate.Half);
        // Clamped so the side spots stay within the length of the bed.
        var z = Mathf.Clamp(t.InverseTransformPoint(crate.transform.position).z, shape.MinZ, shape.MaxZ);
        // Each spot sits 0.3 clear of the bed's edge plus the crate's reach: right, left, then
        // behind the bed's rear end.
        var sides = new[]
        {
            t.TransformPoint(new Vector3(shape.MaxX + 0.3f + reach.x, shape.Floor, z)),
            t.TransformPoint(new Vector3(shape.MinX - 0.3f - reach.x, shape.Floor, z)),
            t.TransformPoint(new Vector3(0, shape.Floor, shape.MinZ - 0.3f - reach.z))
        };
        // Nearest to the asked point first; Spot takes the first that passes.
        System.Array.Sort(sides, (a, b) => (a - toward).sqrMagnitude.CompareTo((b - toward).sqrMagnitude));
        return sides;
    }

    // The crate's footprint, in the bed's frame.
    private static Vector3 Reach(Quaternion relative, Vector3 half)
    {
        var x = relative * Vector3.right * half.x;
        var z = relative * Vector3.forward * half.z;
        return new Vector3(Mathf.Abs(x.x) + Mathf.Abs(z.x), 0, Mathf.Abs(x.z) + Mathf.Abs(z.z));
    }

    private static Vector3? Ground(KwCrate crate, KwCartBed bed, Vector3 point, Quaternion turn)
    {
        // The cast starts one unit above the bed floor, so ground slightly higher than the floor
        // is still found.
        var top = point + Vector3.up;
        var clear = KwCargoCast.FreeBelow(top + turn * crate.BoxCentre, crate.Half, turn, crate.transform, bed.transform, out var under);
        // If nothing is hit the drop is nearly Far, which the 3-unit test below turns away unless
        // water lifts the spot.
        var at = top + Vector3.down * Mathf.Max(0f, clear);
        // Afloat, the crate sits a little under the water line.
        var water = KwCargoCast.Water(at, 0f);
        // Wet only when the float height is above the ground found, so shallow water leaves the
        // crate on the bottom.
        var wet = water.HasValue && water.Value - 0.35f > at.y;
        if (wet)
        {
            at.y = water.Value - 0.35f;
        }
        // Too far to have been on anything, or on something that moves.
        if (top.y - at.y > 3f || (!wet && under != null && under.attachedRigidbody != null))
        {
            return null;
        }
        return Crowded(crate, bed, at, turn) || Blocked(crate, bed, at + turn * crate.BoxCentre) ? null : at;
    }

    // Nothing already there. Children of the crate itself and of the bed do not count.
    private static bool Crowded(KwCrate crate, KwCartBed bed, Vector3 at, Quaternion turn)
    {
        // Shrunk to 95% and lifted 0.05 so the ground and neighbours merely touching do not count.
        // Only the first 16 overlaps are seen.
        var count = Physics.OverlapBoxNonAlloc(at + turn * crate.BoxCentre + Vector3.up * 0.05f, crate.Half * 0.95f, near, turn, KwCargo.Solid, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            if (near[i] != null && !Own(near[i].transform, crate, bed))
            {
                return true;
            }
        }
        return false;
    }

    // Nothing in the way between the crate and where it goes.
    private static bool Blocked(KwCrate crate, KwCartBed bed, Vector3 to)
    {
        var from = crate.transform.TransformPoint(crate.BoxCentre);
        var path = to - from;
        // From where the crate's centre is now to where it will be.
        var count = Physics.RaycastNonAlloc(from, path.normalized, hits, path.magnitude, KwCargo.Solid, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            if (hits[i].collider != null && !Own(hits[i].collider.transform, crate, bed))
            {
                return true;
            }
        }
        return false;
    }

    private static bool Own(Transform found, KwCrate crate, KwCartBed bed)
    {
        return found.IsChildOf(crate.transform) || found.IsChildOf(bed.transform);
    }

    // Set down in water, the crate floats at the line.
    private static KwCrateTarget Settled(Vector3 at, Quaternion turn)
    {
        var water = KwCargoCast.Water(at, 0f);
        // The 0.01 allowance lets a spot that Ground already put at the float height count as
        // afloat.
        var over = water.HasValue && water.Value - 0.35f > at.y - 0.01f;
        return new KwCrateTarget(over ? new Vector3(at.x, water.Value - 0.35f, at.z) : at, turn, over, null, null, default);
    }

    /// <summary>
    /// Buffers shared by every call.
    /// </summary>
    private static readonly Collider[] near = new Collider[16];
    private static readonly RaycastHit[] hits = new RaycastHit[16];
}
