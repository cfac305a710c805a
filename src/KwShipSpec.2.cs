/*
 * Holds a ship carriage's dimensions and derives every position the builders use from Size,
 * Height, Width and the cheeks, mostly as fixed fractions of Size. The side-piece top is flat at
 * HeadTop from HeadFrom forward, slopes off past the front corner, and drops in Steps equal stairs
 * to RearTop at the rear bracket, while the underside arches between the axletrees. Contact turns
 * a pitch into the point where the first bearing meets the bed, which sets the bed height and the
 * quoin size. Cheeks must be set before Inner, Outer or anything built on them is read.
 */
namespace Broadside;

public sealed class KwShipSpec
{
    public const float Tip = 0.03f;
    private const float RearSize = 0.92f;
    private const float Apart = 2.75f;
    private const float LeadBy = 0.30f;
    private const float Nose = 0.42f;
    private const float Tail = 0.60f;
    private const float HeadBy = 1.15f;
    private const float Seat = 0.10f;
    private const float Low = 1.10f;
    private const float Arched = 0.13f;
    private const float Corner = 0.12f;
    /// <summary>
    /// These are fractions of Size: the axletree top above the hub, its bottom below the hub, and
    /// its half-depth along x.
    /// </summary>
    private const float TreeUp = 0.10f, TreeDown = 0.16f, TreeDeep = 0.20f;
    private const int ArchCuts = 6;
    /// <summary>
    /// This offset puts a point lying exactly on a stair edge into the upper stair.
    /// </summary>
    private const float Hair = 0.0001f;
    private const float Ahead = 0.25f;
    private const float Wide = 0.30f;
    private const float RingHeight = 0.045f, Back = 0.38f, Right = 0.14f;
    private const float Clear = 0.26f;
    private const float Hauled = 0.38f;

    public int Steps { get; set; } = 4;
    public float Slope { get; set; } = 0.60f;
    public UnityEngine.Vector2[] Bears { get; set; } = { new(-0.40f, 0.16f) };

    public KwShipSpec(KwLook wood, KwLook metal) { Wood = wood; Metal = metal; }

    public KwLook Wood { get; }
    public KwLook Metal { get; }
    public float Size { get; set; }
    public float Height { get; set; }
    public float Width { get; set; }
    public float Rope { get; set; }
    public float Recoil { get; set; }
    public UnityEngine.Vector2 Under => Bears[0];
    public float Down { get; set; }
    public float Up { get; set; }
    public KwCheeks Cheeks { get; set; }
    public float Inner => Cheeks.Inner;
    public float Outer => Cheeks.Outer;
    public float Front => Size / 2;
    public float Rear => Size * RearSize / 2;
    public float TreeTop => Size * TreeUp;
    public float TreeBottom => Size * TreeDown;
    public float TreeHalf => Size * TreeDeep;
    /// <summary>
    /// The trunnions sit LeadBy behind the front axle, at 1.375 - 0.30 = 1.075 Size from the
    /// centre.
    /// </summary>
    public float TrunnionX => Size * (Apart / 2 - LeadBy);
    public UnityEngine.Vector3 Trunnions => new(TrunnionX, 0, Height);
    public float FrontAxle => Size * Apart / 2;
    public float RearAxle => -FrontAxle;
    public float BracketFront => FrontAxle + Size * Nose;
    public float BracketRear => RearAxle - Size * Tail;
    /// <summary>
    /// The wheels start 0.015 outside the outer cheek face, and TruckMid is the hub's y.
    /// </summary>
    public float TruckIn => Outer + 0.015f;
    public float TruckOut => TruckIn + Width;
    public float TruckMid => TruckIn + Width / 2;
    public float HeadFrom => TrunnionX - Size * HeadBy;
    public float HeadTop => Height - Size * Seat;
    /// <summary>
    /// The span from HeadFrom back to BracketRear is split into Steps stairs, and Steps*Drop brings
    /// the last stair down to RearTop.
    /// </summary>
    public float StepLength => (HeadFrom - BracketRear) / Steps;
    public float Drop => (HeadTop - RearTop) / Steps;
    public float RearTop => Size * Low;

    /// <summary>
    /// Forward of the corner, the top falls 1:1 with x. With StepLength 0.5, a point 0.2 behind
    /// HeadFrom gives ceil(0.4 - Hair) = 1 stair down, and one exactly 0.5 behind also gives 1, so
    /// the edge stays on the upper stair. The clamp holds points past BracketRear at the last
    /// stair.
    /// </summary>
    public float TopAt(float x)
    {
        float corner = BracketFront - Size * Corner;
        if (x > corner) return HeadTop - (x - corner);
        if (x >= HeadFrom) return HeadTop;
        int stair = UnityEngine.Mathf.CeilToInt((HeadFrom - x) / StepLength - Hair);
        return HeadTop - UnityEngine.Mathf.Clamp(stair, 1, Steps) * Drop;
    }

    public float Bottom(float x)
    {
        // The bottom ramps from Rear+TreeTop to Front+TreeTop between the inner edges of the
        // axletrees, plus an arch that adds its full 0.13 Size at the midpoint t 0.5. The clamp
        // keeps the bottom flat over each tree.
        float low = RearAxle + TreeHalf, high = FrontAxle - TreeHalf;
        float t = UnityEngine.Mathf.Clamp01((x - low) / (high - low));
        return UnityEngine.Mathf.Lerp(Rear + TreeTop, Front + TreeTop, t)
             + Size * Arched * UnityEngine.Mathf.Sin(UnityEngine.Mathf.PI * t);
    }

    public System.Collections.Generic.IReadOnlyList<float> Cuts()
    {
        // The cuts are the bracket ends, the head start, the front corner, each stair edge and
        // seven evenly spaced arch points.
        var cuts = new System.Collections.Generic.List<float>
        {
            BracketRear, HeadFrom, BracketFront - Size * Corner, BracketFront,
        };
        for (int i = 1; i < Steps; ++i)
            cuts.Add(HeadFrom - i * StepLength);
        for (int i = 0; i <= ArchCuts; ++i)
            cuts.Add(UnityEngine.Mathf.Lerp(RearAxle + TreeHalf, FrontAxle - TreeHalf, i / (float)ArchCuts));
        cuts.Sort();
        // After sorting and clipping to the brackets, one of any two cuts under 0.005 apart is
        // dropped, and at the end the last cut is kept so the slices still reach BracketFront.
        cuts.RemoveAll(x => x < BracketRear || x > BracketFront);
        for (int i = cuts.Count - 1; i > 0; --i)
            if (cuts[i] - cuts[i - 1] < 0.005f)
                cuts.RemoveAt(i == cuts.Count - 1 ? i - 1 : i);
        return cuts;
    }

    /// <summary>
    /// Sampling Hair inside each end keeps stair edges from taking the neighbour's height.
    /// </summary>
    public (float a, float b) TopOver(float x0, float x1) =>
        (TopAt(x0 + Hair), TopAt(x1 - Hair));

    public UnityEngine.Vector3 Contact(float pitch)
    {
        float ang = pitch * UnityEngine.Mathf.Deg2Rad;
        float c = UnityEngine.Mathf.Cos(ang), s = UnityEngine.Mathf.Sin(ang);
        // The first bearing offset is rotated by pitch around the trunnions; at pitch 0 the
        // default Bears give TrunnionX - 0.40 and Height - 0.16.
        return new(TrunnionX + Under.x * c + Under.y * s, 0,
            Height + Under.x * s - Under.y * c);
    }

    /// <summary>
    /// The bed sits Tip below the bearing at the Up pitch. The quoin covers the rise between Down
    /// and Up at Slope, so a drop of 0.06 with Slope 0.6 gives a length of 0.1.
    /// </summary>
    public float BedTop => Contact(Up).z - Tip;
    public float QuoinLength => (Contact(Down).z - Contact(Up).z) / Slope;
    public float QuoinIn => Contact(Down).x + QuoinLength;
    public float QuoinOut => Contact(Up).x;

    public UnityEngine.Vector3 Anchor(float side) =>
        new(BracketFront + Ahead, side * (TruckOut + Wide), RingHeight);

    public UnityEngine.Vector3 Eye(float side) =>
        new(TrunnionX + Under.x + 0.02f, side * (Outer + 0.035f),
            TopAt(TrunnionX + Under.x + 0.02f) - 0.05f);

    public UnityEngine.Vector3 Ring(float side) =>
        new(Under.x, side * (Under.y + RingHeight), 0);

    public UnityEngine.Vector3 Behind(KwBreech breech) =>
        new(TrunnionX + breech.Tee.x - Back, -0.14f, 0);

    /// <summary>
    /// The stand point moves 0.1 forward and to the -y side, Clear beyond the wheels' outer face.
    /// </summary>
    public UnityEngine.Vector3 Aside(UnityEngine.Vector3 stand) =>
        new(stand.x + 0.1f, -(TruckOut + Clear), 0);

    public UnityEngine.Vector3 Grip(float side) =>
        new(BracketRear + Tip, side * (Inner + Outer) / 2, RearTop + 0.01f);

    public System.Collections.Generic.IEnumerable<(string at, UnityEngine.Vector3 hub, float radius)> Trucks()
    {
        yield return (Truck("fl"), new(FrontAxle, TruckMid, Front), Front);
        yield return (Truck("fr"), new(FrontAxle, -TruckMid, Front), Front);
        yield return (Truck("rl"), new(RearAxle, TruckMid, Rear), Rear);
        yield return (Truck("rr"), new(RearAxle, -TruckMid, Rear), Rear);
    }

    public UnityEngine.Vector3 Handle => new(BracketRear - Hauled, 0, 0.35f);
    public float Top => 1.2f;
    public float Spin => 20f;
    public float Pace => 1f;

    /// <summary>
    /// These paths under yaw match the truck names that KwShipRig creates from Trucks.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(string node, float radius)> Wheels =>
        new[] { (Path("fl"), Front), (Path("fr"), Front), (Path("rl"), Rear), (Path("rr"), Rear) };

    public static string Truck(string at) => $"truck_{at}";
    private static string Path(string at) => $"yaw/{Truck(at)}";
}

/// <summary>
/// Immutable cheek sizes handed to KwShipCarriage.Add. Inner and Outer give the y of the cheek
/// faces used for all side spacing, and Strap and Tube size the cap squares.
/// </summary>
public readonly struct KwCheeks
{
    public KwCheeks(float inner, float outer, float ahead, float strap, float tube)
    {
        Inner = inner; Outer = outer; Ahead = ahead; Strap = strap; Tube = tube;
    }

    public float Inner { get; }
    public float Outer { get; }
    public float Ahead { get; }
    public float Strap { get; }
    public float Tube { get; }
}
