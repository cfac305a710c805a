/*
 * Builds the metal fittings for the ship carriage and its gun. Fittings, added as KwShipCarriage's
 * metal part, lays cap squares over the trunnions, axletree bolts, two eyebolts per side,
 * linchpins and a rear ring. Lugs adds lugs and rings under the barrel, Ringbolts adds the deck
 * anchors, and TruckBolts adds bolt heads to one wheel face. Every position is read from
 * KwShipSpec, so the cheeks must already be set on the spec. Per-side parts are mirrored through
 * the Sides array, and Min/Max keep box corners ordered when side is negative.
 */
namespace Broadside;

public static class KwShipIrons
{
    /// <summary>
    /// The axle-arm radius is 0.42 of the wheel width; Linchpin sizes its washer and pin from this
    /// value, so they stay in proportion with the arm.
    /// </summary>
    public static float Arm(KwShipSpec ship) => ship.Width * 0.42f;

    public static void Fittings(MeshBuilder b, KwShipSpec ship)
    {
        CapSquares(b, ship);
        foreach (float side in Sides)
        {
            Bolts(b, ship, side);
            Eyebolt(b, ship.Eye(side), side, ship.Outer, Fore, 0.028f);
            // The second eyebolt sits 0.1 behind the front bracket, 0.03 outside the outer face
            // and 0.05 above twice the front wheel radius, which is Size itself.
            Eyebolt(b, new(ship.BracketFront - 0.1f, side * (ship.Outer + 0.03f), 2 * ship.Front + 0.05f),
                side, ship.Outer, Fore, 0.024f);
            Linchpin(b, ship, ship.FrontAxle, ship.Front, side);
            Linchpin(b, ship, ship.RearAxle, ship.Rear, side);
        }
        float rear = ship.BracketRear;
        // Halfway between the timber bottom at the rear bracket and the bed underside (BedTop -
        // 0.05), the ring sits in the middle of the rear transom.
        float lift = (ship.Bottom(rear) + ship.BedTop - 0.05f) / 2;
        Solid.Log(b, new(rear + 0.03f, 0, lift), new(rear - 0.03f, 0, lift), 0.008f, 6);
        KwRound.Ring(b, new(rear - 0.05f, 0, lift), Across, 0.024f, 0.007f, 10, 4);
    }

    public static void Lugs(MeshBuilder b, KwShipSpec ship)
    {
        // Under is Bears[0]. Each lug runs in y from 0.01 inside that offset to 0.03 beyond it,
        // and is 0.036 long in x and 0.024 thick around z 0.
        var under = ship.Under;
        foreach (float side in Sides)
        {
            float near = side * (under.y - 0.01f), far = side * (under.y + 0.03f);
            Solid.Box(b, new(under.x - 0.018f, UnityEngine.Mathf.Min(near, far), -0.012f),
                new(under.x + 0.018f, UnityEngine.Mathf.Max(near, far), 0.012f));
            KwRound.Ring(b, ship.Ring(side), Fore, 0.024f, 0.007f, 10, 4);
        }
    }

    public static void Ringbolts(MeshBuilder b, KwShipSpec ship)
    {
        foreach (float side in Sides)
        {
            // Each anchor gets a 0.12 by 0.1 plate 0.012 thick, with a ring on top of it.
            var at = ship.Anchor(side);
            Solid.Box(b, new(at.x - 0.06f, at.y - 0.05f, 0), new(at.x + 0.06f, at.y + 0.05f, 0.012f));
            KwRound.Ring(b, at, Fore, 0.032f, 0.009f, 12, 4);
        }
    }

    public static void TruckBolts(MeshBuilder b, float radius, float width, float side)
    {
        float mouth = side * (width / 2), head = side * (width / 2 + 0.008f);
        // Three heads sit 120 degrees apart at 30, 150 and 270 degrees, at 0.55 of the radius in
        // the x-z plane, each standing 0.008 proud of the face on the given side.
        for (int i = 0; i < 3; ++i)
        {
            float around = (i * 120 + 30) * UnityEngine.Mathf.Deg2Rad;
            var at = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(around), 0, UnityEngine.Mathf.Sin(around)) * (radius * 0.55f);
            Solid.Box(b, new(at.x - 0.016f, UnityEngine.Mathf.Min(mouth, head), at.z - 0.016f),
                new(at.x + 0.016f, UnityEngine.Mathf.Max(mouth, head), at.z + 0.016f));
        }
    }

    private static void CapSquares(MeshBuilder b, KwShipSpec ship)
    {
        var cheeks = ship.Cheeks;
        var trunnion = ship.Trunnions;
        // The cap squares are centred midway between the inner and outer cheek faces.
        KwCannonParts.CapSquares(b, trunnion, (cheeks.Inner + cheeks.Outer) / 2,
            cheeks.Strap, cheeks.Tube);
        foreach (float side in Sides)
        {
            // The strap lies across the cheek top, inset 0.006 from each face; Min and Max order
            // the range on both sides.
            float near = UnityEngine.Mathf.Min(side * (cheeks.Inner + 0.006f), side * (cheeks.Outer - 0.006f));
            float far = UnityEngine.Mathf.Max(side * (cheeks.Inner + 0.006f), side * (cheeks.Outer - 0.006f));
            float pin = side * (cheeks.Outer + 0.008f), cheek = side * cheeks.Outer;
            foreach (float fore in Sides)
            {
                // One strap sits fore and one aft of the trunnion, each Strap + 0.03 from its
                // centre. Below each strap, a pin runs 0.13 down the outer face and stands 0.008
                // proud of it.
                float sleeve = trunnion.x + fore * (cheeks.Strap + 0.03f);
                Solid.Box(b, new(sleeve - 0.032f, near, ship.HeadTop - 0.004f),
                    new(sleeve + 0.032f, far, ship.HeadTop + cheeks.Tube));
                Solid.Box(b, new(sleeve - 0.014f, UnityEngine.Mathf.Min(pin, cheek), ship.HeadTop - 0.13f),
                    new(sleeve + 0.014f, UnityEngine.Mathf.Max(pin, cheek), ship.HeadTop + 0.004f));
            }
        }
    }

    private static void Bolts(MeshBuilder b, KwShipSpec ship, float side)
    {
        float mouth = side * (ship.Outer + 0.01f), head = side * ship.Outer;
        // Each axletree gets two bolts, half TreeHalf either side of the axle, at 2*hub + 0.045,
        // which puts the front pair at z 1.045 for Size 1. Each bolt stands 0.01 proud of the
        // outer face.
        foreach ((float axle, float hub) in new[] { (ship.FrontAxle, ship.Front), (ship.RearAxle, ship.Rear) })
            foreach (float fore in Sides)
            {
                float x = axle + fore * ship.TreeHalf * 0.5f;
                float z = 2 * hub + 0.045f;
                Solid.Box(b, new(x - 0.016f, UnityEngine.Mathf.Min(mouth, head), z - 0.016f),
                    new(x + 0.016f, UnityEngine.Mathf.Max(mouth, head), z + 0.016f));
            }
    }

    private static void Eyebolt(MeshBuilder b, UnityEngine.Vector3 ring, float side, float face,
        UnityEngine.Vector3 axis, float radius)
    {
        // The shank starts 0.02 inside the face and stops at ring.y - side*radius, the near edge
        // of the ring.
        Solid.Log(b, new(ring.x, side * (face - 0.02f), ring.z),
            new(ring.x, ring.y - side * radius, ring.z), 0.008f, 6);
        KwRound.Ring(b, ring, axis, radius, 0.007f, 10, 4);
    }

    private static void Linchpin(MeshBuilder b, KwShipSpec ship, float x, float hub, float side)
    {
        float arm = Arm(ship);
        // The washer runs from 0.002 to 0.012 outside the wheel at 1.6 arm radii. The pin head,
        // 0.022 out, reaches 1.7 arm radii above and below the hub.
        float root = side * (ship.TruckOut + 0.002f), tip = side * (ship.TruckOut + 0.012f);
        float head = side * (ship.TruckOut + 0.022f);
        Solid.Log(b, new(x, root, hub), new(x, tip, hub), arm * 1.6f, 10);
        Solid.Box(b, new(x - 0.008f, head - 0.006f, hub - arm * 1.7f),
            new(x + 0.008f, head + 0.006f, hub + arm * 1.7f));
    }

    private static readonly float[] Sides = { 1f, -1f };
    /// <summary>
    /// Fore is the x axis and Across is the y axis, used as ring axes.
    /// </summary>
    private static readonly UnityEngine.Vector3 Fore = new(1, 0, 0);
    private static readonly UnityEngine.Vector3 Across = new(0, 1, 0);
}
