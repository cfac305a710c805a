using UnityEngine;

namespace Broadside;

// How far out a hull side's planking (`Planking`) or a cabin wall standing at the hull
// (`Raised`) reaches at a spot and height, on the given side.

public static class KwShipLadderSides
{
    // That hull's planking at this spot, or zero outside its length or above its sheer.
    public static float Planking(KwAnchorHull hull, float x, float side, float z)
    {
        Vector3 local = hull.Pose.Local(new Vector3(x, 0f, z));
        if (local.x < hull.From || local.x > hull.To || local.z > hull.Sheer(local.x).y + 0.02f) return 0f;
        float own = Own(hull.Pose, x, side, z, local);
        return Mathf.Abs(hull.Pose.Out(new Vector3(local.x, own * hull.Outside(local.x, local.z), local.z)).y);
    }

    // The outside of a cabin's wall at this spot, or zero outside the cabin, above its top, or
    // on a side whose wall does not stand at the hull.
    public static float Raised(KwRigCabin cabin, float x, float side, float z)
    {
        KwCabinSpec spec = cabin.Spec;
        Vector3 local = cabin.Pose.Local(new Vector3(x, 0f, z));
        float own = Own(cabin.Pose, x, side, z, local);
        if (local.x < spec.X0 || local.x > spec.X1 || local.z > spec.Top || !(own > 0f ? spec.Left : spec.Right).AtHull) return 0f;
        float offset = KwShapes.WidthAt(KwCabinOutline.Up(spec, local.x).Half, local.z) + 0.025f;
        return Mathf.Abs(cabin.Pose.Out(new Vector3(local.x, own * offset, local.z)).y);
    }

    // Which side of the piece's own middle the given side is on.
    private static float Own(KwAnchorPose pose, float x, float side, float z, Vector3 middle)
    {
        if (!(pose.Local(new Vector3(x, side, z)).y >= middle.y)) return -1f;
        return 1f;
    }
}
