/*
 * Turns a few settable sizes into the whole geometry of a gun carriage: the bracket's outline, the
 * truck wheels, the quoin, and the points for ropes, grips and handles. Almost every measure
 * scales with Size, so changing Size rescales the carriage, while Cheeks, Height, Width and the
 * first of Bears place parts within it. Positions are carriage-local, with x along the carriage
 * (front positive), y sideways and z up from the ground. Cuts splits the bracket lengthwise
 * wherever its outline changes, and TopOver and Bottom give each slice's upper and lower edges.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside {
public sealed class KwShipSpec {
    public const float Tip = .03f;
    const float RearSize = .92f, Apart = 2.75f, LeadBy = .3f, Nose = .42f, Tail = .6f,
        HeadBy = 1.15f, Seat = .1f, Low = 1.1f, Arched = .13f, Corner = .12f,
        TreeUp = .1f, TreeDown = .16f, TreeDeep = .2f;
    const int ArchCuts = 6;
    const float Hair = .0001f, Ahead = .25f, Wide = .3f, RingHeight = .045f,
        Back = .38f, Right = .14f, Clear = .26f, Hauled = .38f;

    public int Steps { get; set; } = 4;
    public float Slope { get; set; } = .6f;
    /// <summary>
    /// Under reads the first entry, so Bears must hold at least one point: x runs along the
    /// carriage and y is measured downward from the trunnions.
    /// </summary>
    public Vector2[] Bears { get; set; } = { new(-.4f, .16f) };

    public KwShipSpec(KwLook wood, KwLook metal) { Wood = wood; Metal = metal; }

    public KwLook Wood { get; } public KwLook Metal { get; }
    public float Size { get; set; }
    public float Height { get; set; }              // off the ground
    public float Width { get; set; }               // the truck's span
    public float Rope { get; set; }
    public float Recoil { get; set; }
    public Vector2 Under { get => Bears[0]; }
    public float Down { get; set; }
    public float Up { get; set; }
    public KwCheeks Cheeks { get; set; }
    public float Inner { get => Cheeks.Inner; }
    public float Outer { get => Cheeks.Outer; }

    // ------- measures --------------------------------------------------------
    public float Front { get => Size / 2; }
    public float Rear { get => Size * RearSize / 2; }
    public float TreeTop { get => Size * TreeUp; }
    public float TreeBottom { get => Size * TreeDown; }
    public float TreeHalf { get => Size * TreeDeep; }
    public float TrunnionX { get => Size * 1.075f; }
    public Vector3 Trunnions { get => new(TrunnionX, 0, Height); }

    // ------- the truck -------------------------------------------------------
    public float FrontAxle { get => Size * Apart / 2; }
    public float RearAxle { get => -FrontAxle; }
    public float BracketFront { get => FrontAxle + Size * Nose; }
    public float BracketRear { get => RearAxle - Size * Tail; }

    /// <summary>
    /// The truck starts .015 outside the cheek's outer face and spans Width outward from there.
    /// </summary>
    public float TruckIn { get => Outer + .015f; }
    public float TruckOut { get => TruckIn + Width; }
    public float TruckMid { get => TruckIn + Width / 2; }

    // ------- the bracket ------------------------------------------------------
    public float HeadFrom { get => TrunnionX - Size * HeadBy; }
    public float HeadTop { get => Height - Size * TreeUp; }
    /// <summary>
    /// The run from the bracket's rear to the head is split into Steps equal treads, and each tread
    /// falls by Drop toward RearTop.
    /// </summary>
    public float StepLength { get => (HeadFrom - BracketRear) / Steps; }
    public float Drop { get => (HeadTop - RearTop) / Steps; }
    public float RearTop { get => Size * Low; }

    // top of the bracket at `x`
    public float TopAt(float x) {
        float flat = BracketFront - Size * Corner;   // where the top turns down to the front
        if (x > flat) return HeadTop - (x - flat);
        if (x >= HeadFrom) return HeadTop;
        // Counts treads back from HeadFrom, and Hair keeps a point lying exactly on a tread edge
        // on the higher tread. With Size 1 and 4 Steps, HeadFrom is -.075 and StepLength is .475,
        // so x = -.55 gives step 1, one Drop below HeadTop. The clamp holds anything behind the
        // rear at Steps drops.
        int step = Mathf.CeilToInt((HeadFrom - x) / StepLength - Hair);
        return HeadTop - Mathf.Clamp(step, 1, Steps) * Drop;
    }

    public float Bottom(float x) {
        // The underside runs between points TreeHalf inside each axle and blends from the rear
        // height to the front height. A sine arch bows it up by Size * Arched at the midpoint.
        // Outside that span x0 clamps, so the edge stays level.
        float across = RearAxle + TreeHalf, end = FrontAxle - TreeHalf;
        float x0 = Mathf.Clamp01((x - across) / (end - across));
        return Mathf.Lerp(Rear + TreeTop, Front + TreeTop, x0) + Size * Arched * Mathf.Sin(Mathf.PI * x0);
    }

    // -- cuts -> hulls --------------------------------------------------------
    public IReadOnlyList<float> Cuts() {
        // Collects every x where the outline changes: both ends, the head, the corner, each tread
        // edge, and ArchCuts + 1 samples along the arch.
        var cuts = new List<float> { BracketRear, HeadFrom, BracketFront - Size * Corner, BracketFront };
        for (int i = 1; i < Steps; i++) cuts.Add(HeadFrom - i * StepLength);
        for (int i = 0; i <= ArchCuts; i++)
            cuts.Add(Mathf.Lerp(RearAxle + TreeHalf, FrontAxle - TreeHalf, i / (float)ArchCuts));
        cuts.Sort();
        cuts.RemoveAll(x => x < BracketRear || x > BracketFront);
        // Cuts closer than .005 are merged. At the last pair the earlier one goes, so BracketFront
        // survives; elsewhere the later one goes.
        for (int i = cuts.Count - 1; i > 0; i--)
            if (cuts[i] - cuts[i - 1] < .005f) cuts.RemoveAt(i == cuts.Count - 1 ? i - 1 : i);
        return cuts;
    }

    /// <summary>
    /// Samples just inside each end, so a slice that starts or ends on a tread edge reads its own
    /// tread and not its neighbour's.
    /// </summary>
    public (float From, float To) TopOver(float x0, float x1) => (TopAt(x0 + Hair), TopAt(x1 - Hair));

    // -- the tail quoin (carriage-local) --------------------------------------
    public Vector3 Contact(float pitch) {
        // Rotates Under by the pitch in the x-z plane about the trunnions. At pitch 0 with the
        // default Bears, the contact lies .4 behind and .16 below the trunnions.
        float r = pitch * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
        return new(TrunnionX + Under.x * c + Under.y * s, 0f, Height + Under.x * s - Under.y * c);
    }

    public float BedTop => Contact(Up).z - Tip;
    /// <summary>
    /// Run over rise: the height between the Down and Up contacts is divided by Slope, so a .06
    /// rise at Slope .6 needs a quoin .1 long.
    /// </summary>
    public float QuoinLength => (Contact(Down).z - Contact(Up).z) / Slope;
    public float QuoinIn => Contact(Down).x + QuoinLength;
    public float QuoinOut => Contact(Up).x;

    // -- the anchoring post, ahead of the bracket and outside the truck --------
    public Vector3 Anchor(float side) =>
        new(BracketFront + Ahead, side * (TruckOut + Wide), RingHeight);

    // -- the handspike eye beside the trunnions --------------------------------
    public Vector3 Eye(float side) =>
        new(TrunnionX + Under.x + .02f, side * (Outer + .035f), TopAt(TrunnionX + Under.x + .02f) - .05f);

    // -- the recoil rope ring
    public Vector3 Ring(float side) => new(Under.x, side * (Under.y + RingHeight), 0f);

    // -- the hauling rope's point behind the breech ----------------------------
    public Vector3 Behind(KwBreech breech)
        => new(TrunnionX + breech.Tee.x - Back, -Right, 0f);

    // -- the aside stand, outside the truck ------------------------------------
    public Vector3 Aside(Vector3 stand) => new(stand.x + .1f, -(TruckOut + Clear), 0f);

    // -- the hauling handle behind the bracket ----------------------------------
    public Vector3 Handle => new(BracketRear - Back, 0, .35f);

    // -- the tail grips, at the rear of the bracket sides -----------------------
    public Vector3 Grip(float side) => new(BracketRear + Tip, side * (Inner + Outer) / 2, RearTop + .01f);

    // -- the truck wheels: either end of the axles -----------------------------
    public IEnumerable<(string Name, Vector3 Pos, float Radius)> Trucks() {
        // Each wheel's center sits at an axle end on the truck's midline, raised by its own radius
        // so the wheel rests on the ground.
        yield return (Truck("fl"), new(FrontAxle, TruckMid, Front), Front);
        yield return (Truck("fr"), new(FrontAxle, -TruckMid, Front), Front);
        yield return (Truck("rl"), new(RearAxle, TruckMid, Rear), Rear);
        yield return (Truck("rr"), new(RearAxle, -TruckMid, Rear), Rear);
    }

    public static string Truck(string at) => "truck_" + at;

    public float Top => 1.2f;
    public float Spin => 20;

    // -- the carriage travels on all four truck wheels --------------------
    public float Pace => 1;

    /// <summary>
    /// Lists the same four wheels as Trucks, named through Path so they resolve under the yaw node;
    /// KwWheels finds its nodes by these paths.
    /// </summary>
    public IReadOnlyList<(string Name, float Radius)> Wheels => new[] {
        (Path("fl"), Front), (Path("fr"), Front), (Path("rl"), Rear), (Path("rr"), Rear)
    };

    static string Path(string at) => "yaw/" + Truck(at);
}
}
