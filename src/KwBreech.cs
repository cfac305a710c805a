/*
 * Holds the measurements of a cannon breech and draws its parts. Rear, Block, Thick, Bore and
 * Charge lay the parts out along the x axis; the derived points are recomputed from them on every
 * read, so changing Rear moves every point at once. Moved and Cast produce copies, and the drawing
 * methods each add one part's solids to a MeshBuilder at those points.
 */
using UnityEngine;

namespace Broadside;

public sealed class KwBreech
{
    private const float BossThick = 0.012f;

    private const float TeeHalf = 0.050f;
    private const float TeeRadius = 0.011f;
    private const float Knob = 0.015f;
    private const float Standoff = 0.030f;

    private const float Stem = 0.040f;
    private const float StemRadius = 0.007f;

    public float Rear { get; set; }
    public float Block { get; set; }  // radius at the rear face
    public float Thick { get; set; }  // the assembly's length
    public float Bore { get; set; }
    public float Charge { get; set; }

    public KwLook Metal { get; set; }
    public bool Flametal { get; set; }
    public bool Stone { get; set; }

    public Vector3 Pull { get; set; }

    public float Recoil { get; set; }
    /// <summary>
    /// Flametal wins over Stone when both flags are set; stone and iron balls share one radius.
    /// </summary>
    public float BallRadius => Flametal
        ? KwCannonballs.FlametalRadius
        : Stone ? KwCannonballs.StoneRadius : KwCannonballs.IronRadius;

    public Vector3 Aim { get; set; }

    public float AimLean { get; set; } = 45f;

    public float ReloadLean { get; set; } = 50f;

    public Vector3 Midway { get; set; }

    /// <summary>
    /// The hinge sits under the block halfway along the door, with clearances of 0.002 along and
    /// 0.005 below.
    /// </summary>
    public Vector3 Hinge => new(Rear - Thick / 2f - 0.002f, -Block - 0.005f, 0f);

    /// <summary>
    /// The handle bar stands Standoff behind the door's rear face, at 68% of the block radius up.
    /// </summary>
    public Vector3 Handle => new(Rear - Thick - Standoff, Block * 0.68f, 0f);

    /// <summary>
    /// With Rear 0 and Thick 0.1, CordExit is at x = -0.112, Tee at -0.142, and StemEnd back at
    /// -0.102.
    /// </summary>
    public Vector3 CordExit => new(Rear - Thick - BossThick, 0f, 0f);

    public Vector3 Tee => CordExit - new Vector3(Standoff, 0f, 0f);
    public Vector3 StemEnd => Tee + new Vector3(Stem, 0f, 0f);

    public Vector3 BagFrom => new(Rear + BossThick, 0f, 0f);
    /// <summary>
    /// The ball rests in front of the charge: with Rear 0, Charge 0.1 and an iron ball, its centre
    /// is at 0.017 + 0.1 + 0.065 = 0.182.
    /// </summary>
    public Vector3 BallCentre => new(Rear + 0.017f + Charge + BallRadius, 0f, 0f);

    /// <summary>
    /// Copies every settable property; only Rear and Aim's x shift by the given amount, while
    /// Midway and Pull are copied unchanged. A property added to the class has to be added here
    /// too, or copies lose it.
    /// </summary>
    public KwBreech Moved(float by) => new()
    {
        Rear = Rear + by, Block = Block, Thick = Thick, Bore = Bore, Charge = Charge,
        Metal = Metal, Flametal = Flametal, Stone = Stone, Recoil = Recoil,
        Aim = Aim + new Vector3(by, 0f, 0f),
        AimLean = AimLean, ReloadLean = ReloadLean,
        Midway = Midway, Pull = Pull,
    };

    public KwBreech Cast(KwLook metal, bool stone)
    {
        // A zero move is a plain copy, so the original breech keeps its metal and stone settings.
        KwBreech cast = Moved(0f);
        cast.Metal = metal;
        cast.Stone = stone;
        return cast;
    }

    public void Fixed(MeshBuilder b)
    {
        Vector3 hinge = Hinge;
        // The hinge pin and its bracket scale with the block radius.
        float across = Block * 0.13f, thick = Block * 0.55f;
        Solid.Log(b, new Vector3(hinge.x, hinge.y, -thick), new Vector3(hinge.x, hinge.y, thick), across, 8);
        Solid.Box(b, new Vector3(Rear - BossThick, hinge.y - across, -thick * 0.8f),
                     new Vector3(Rear + Stem, hinge.y + 0.02f, thick * 0.8f));
    }

    public void Mouth(MeshBuilder b)
    {
        Solid.Log(b, new Vector3(Rear - 0.003f, 0f, 0f), new Vector3(Rear + Standoff, 0f, 0f), Bore, 10);
    }

    public void Door(MeshBuilder b)
    {
        float rear = Rear - Thick;
        // The door disc stops 0.004 short of Rear, and a narrower boss at 42% of the block radius
        // stands behind it.
        Solid.Log(b, new Vector3(rear, 0f, 0f), new Vector3(Rear - 0.004f, 0f, 0f), Block, 16);
        Solid.Log(b, new Vector3(rear - BossThick, 0f, 0f), new Vector3(rear, 0f, 0f), Block * 0.42f, 12);

        foreach (float side in new[] { -Block * 0.45f, Block * 0.45f })
        {
            // Two hinge leaves at 45% of the block radius on either side run from the hinge up to
            // 20% of the block radius.
            Solid.Box(b, new Vector3(rear - StemRadius, Hinge.y, side - 0.018f), new Vector3(rear, Block * 0.20f, side + 0.018f));
        }

        Vector3 top = Handle;
        Solid.Log(b, top + new Vector3(0f, 0f, -0.07f), top + new Vector3(0f, 0f, 0.07f), BossThick, 8);
        foreach (float along in new[] { -0.055f, 0.055f })
        {
            // Two arms at 0.055 either side join the door face to the handle bar.
            Solid.Log(b, new Vector3(rear, top.y, top.z + along), new Vector3(top.x, top.y, top.z + along), 0.009f, 6);
        }
    }

    public void Socket(MeshBuilder b)
    {
        Solid.Log(b, CordExit - new Vector3(0.002f, 0f, 0f), CordExit + new Vector3(0.004f, 0f, 0f), 0.013f, 8);
    }

    public void TeeHandle(MeshBuilder b)
    {
        Vector3 tee = Tee;
        Vector3 half = new(0f, 0f, TeeHalf);
        Solid.Log(b, tee - half, tee + half, TeeRadius, 8);
        foreach (float side in new[] { 1f, -1f })
        {
            Solid.Log(b, tee + half * side * 0.72f, tee + half * side * 1.08f, Knob, 8);
        }
        Solid.Log(b, tee, StemEnd, StemRadius, 6);
    }
}
