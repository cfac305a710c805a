/*
 * Builds the carriage mesh for a ship-style gun mount from a KwShipSpec. Add stores the cheek
 * sizes on the spec, then registers a wood part and a metal part on the arm's yaw joint. The wood
 * part is Timber, which lays the two side pieces slice by slice, then the front and rear transoms,
 * both axletrees and the bed; the metal part comes from KwShipIrons. KwShipRig calls Truck and
 * Quoin on their own for the wheels and the wedge. Inner, Outer and everything derived from them
 * read the cheeks that Add stores.
 */
namespace Broadside;

public static class KwShipCarriage
{
    public static void Add(KwArmDef arm, KwShipSpec ship, KwCheeks cheeks)
    {
        // Set the cheeks first, because every width the part builders use goes through
        // ship.Cheeks.
        ship.Cheeks = cheeks;
        arm.Part(KwJoint.Yaw, ship.Wood, b => Timber(b, ship))
            .Part(KwJoint.Yaw, ship.Metal, b => KwShipIrons.Fittings(b, ship));
    }

    public static void Breeching(KwArmDef arm, KwShipSpec ship)
    {
        // Find yields null when no motion part is named "gun"; the null-conditional then adds no
        // lugs.
        KwArmMotionBuild.Find(arm, "gun")?
            .Part(ship.Metal, b => KwShipIrons.Lugs(b, ship));
    }

    /// <summary>
    /// Only the deck ring bolts, at ship.Anchor on each side.
    /// </summary>
    public static void Model(MeshBuilder b, KwShipSpec ship) =>
        KwShipIrons.Ringbolts(b, ship);

    /// <summary>
    /// The wheel body is centred on the hub origin with its ends on the y axis, so a width of 0.1
    /// runs from y -0.05 to 0.05.
    /// </summary>
    public static void Truck(MeshBuilder b, float radius, float width)
    {
        Solid.Log(b,
            new UnityEngine.Vector3(0, -width / 2, 0),
            new UnityEngine.Vector3(0, width / 2, 0), radius, 14);
    }

    /// <summary>
    /// The thin end sits at x 0 with height Tip, and the thick end at x = -along with height Tip +
    /// Slope*along, so the top climbs at Slope; with Slope 0.6 and along 0.2 the back stands 0.03 +
    /// 0.12 = 0.15 high. Span keeps it 0.04 inside each inner cheek face.
    /// </summary>
    public static void Quoin(MeshBuilder b, KwShipSpec ship)
    {
        float along = ship.QuoinLength;
        float span = ship.Inner - 0.04f;
        float rise = KwShipSpec.Tip + ship.Slope * along;
        Solid.Hexa(b, new[]
        {
            new UnityEngine.Vector3(-along, -span, 0),
            new UnityEngine.Vector3(0, -span, 0),
            new UnityEngine.Vector3(0, span, 0),
            new UnityEngine.Vector3(-along, span, 0),
            new UnityEngine.Vector3(-along, -span, rise),
            new UnityEngine.Vector3(0, -span, KwShipSpec.Tip),
            new UnityEngine.Vector3(0, span, KwShipSpec.Tip),
            new UnityEngine.Vector3(-along, span, rise),
        });
        // A stub runs from 0.01 inside the back face to 0.07 beyond it, at 0.55 of the back
        // height.
        Solid.Log(b,
            new UnityEngine.Vector3(-along + 0.01f, 0, rise * 0.55f),
            new UnityEngine.Vector3(-along - 0.07f, 0, rise * 0.55f), 0.022f, 8);
    }

    private static void Timber(MeshBuilder b, KwShipSpec ship)
    {
        var cuts = ship.Cuts();
        // Each side piece is split at the spec's cuts so every slice can follow the stepped top
        // and arched bottom with straight edges; n cuts give n-1 slices per side.
        foreach (float side in Sides)
            for (int i = 0; i + 1 < cuts.Count; i++)
                Length(b, ship, side, cuts[i], cuts[i + 1]);
        Transoms(b, ship);
        Axletree(b, ship, ship.FrontAxle, ship.Front);
        Axletree(b, ship, ship.RearAxle, ship.Rear);
        Bed(b, ship);
    }

    /// <summary>
    /// Bottom corners follow Bottom at both ends. Top corners come from TopOver, which samples just
    /// inside the slice, so a stair edge lying exactly on x0 or x1 does not take the neighbouring
    /// height.
    /// </summary>
    private static void Length(MeshBuilder b, KwShipSpec ship, float side, float x0, float x1)
    {
        // Min and Max keep the y range ordered on the negative side: side -1 with Inner 0.2 and
        // Outer 0.3 gives low -0.3 and high -0.2.
        float low = UnityEngine.Mathf.Min(side * ship.Inner, side * ship.Outer);
        float high = UnityEngine.Mathf.Max(side * ship.Inner, side * ship.Outer);
        float z0 = ship.Bottom(x0), z1 = ship.Bottom(x1);
        (float top0, float top1) = ship.TopOver(x0, x1);
        Solid.Hexa(b, new[]
        {
            new UnityEngine.Vector3(x0, low, z0), new UnityEngine.Vector3(x1, low, z1),
            new UnityEngine.Vector3(x1, high, z1), new UnityEngine.Vector3(x0, high, z0),
            new UnityEngine.Vector3(x0, low, top0), new UnityEngine.Vector3(x1, low, top1),
            new UnityEngine.Vector3(x1, high, top1), new UnityEngine.Vector3(x0, high, top0),
        });
    }

    private static void Transoms(MeshBuilder b, KwShipSpec ship)
    {
        // The front block ends 0.02 short of BracketFront and is 0.28 Size deep; the rear block
        // starts at BracketRear, is 0.9 of that depth and stops 0.05 below BedTop. Both span the
        // gap between the inner cheek faces.
        float front = ship.BracketFront - 0.02f, rear = ship.BracketRear, sweep = ship.Inner;
        float wide = ship.Size * 0.28f;
        Solid.Box(b, new(front - wide, -sweep, ship.Bottom(front) + 0.01f),
            new(front, sweep, ship.RearTop - 0.02f));
        Solid.Box(b, new(rear, -sweep, ship.Bottom(rear) + 0.01f),
            new(rear + wide * 0.9f, sweep, ship.BedTop - 0.05f));
    }

    /// <summary>
    /// The hub argument is the axle height. The beam spans the outer width plus 0.005 each side and
    /// reaches from TreeBottom below the hub to TreeTop above it. Each axle arm runs from the outer
    /// face to 0.03 past the wheel's outer face.
    /// </summary>
    private static void Axletree(MeshBuilder b, KwShipSpec ship, float x, float hub)
    {
        float half = ship.Outer + 0.005f, away = ship.TreeHalf;
        Solid.Box(b, new(x - away, -half, hub - ship.TreeBottom), new(x + away, half, hub + ship.TreeTop));
        foreach (float side in Sides)
            Solid.Log(b, new(x, side * ship.Outer, hub),
                new(x, side * (ship.TruckOut + 0.03f), hub), KwShipIrons.Arm(ship), 10);
    }

    private static void Bed(MeshBuilder b, KwShipSpec ship)
    {
        float deck = ship.BedTop, sweep = ship.Inner - 0.004f;
        float beam = ship.TreeHalf - 0.01f;
        float rear = ship.Rear + ship.TreeTop;
        Solid.Box(b, new(ship.BracketRear - 0.04f, -sweep, deck - 0.05f),
            new(ship.QuoinIn + 0.04f, sweep, deck));
        // The filler under the bed is built only when the bed underside clears the top of the rear
        // axletree by more than 0.005; otherwise the block would have zero or negative height.
        if (deck - 0.05f > rear + 0.005f)
            Solid.Box(b, new(ship.RearAxle - beam, -(sweep - 0.04f), rear),
                new(ship.RearAxle + beam, sweep - 0.04f, deck - 0.05f));
    }

    /// <summary>
    /// +1 and -1 mirror each side part across y = 0.
    /// </summary>
    private static readonly float[] Sides = { 1f, -1f };
}
