using UnityEngine;

namespace Broadside;

// The working parts every crane shares: levers that lean with the controls, gears that
// turn with the pose, and a latch that flicks when a crate is hooked or let go.
public sealed class KwCraneWorks
{
    private const string TurnName = "turn";
    private const string SlewLever = "ctl_slew";
    private const string BoomLever = "ctl_boom";
    private const string HookLatch = "ctl_hook";
    private const string CrankArm = "ctl_hoist";
    private const string DrumGear = "gear_drum";
    private const string CrankGear = "gear_crank";
    private const string SlewGear = "gear_slew";
    private const string BoomGear = "gear_boom";

    /// <summary>
    /// The order must match the index constants below. The names also repeat the lever and gear
    /// constants above.
    /// </summary>
    private static readonly string[] Parts =
    {
        "ctl_slew", "ctl_boom", "ctl_hook", "ctl_hoist",
        "gear_drum", "gear_crank", "gear_slew", "gear_boom",
    };

    // Where a hand grips each lever, and the lever each grip is carried by.
    private static readonly string[] GripNames = { "grip_slew", "grip_boom", "grip_hoist", "grip_hook" };
    /// <summary>
    /// GripOn[i] is the lever that carries GripNames[i]. The constructor reads the grips by
    /// position as slew, boom, hoist, hook, so this order is fixed.
    /// </summary>
    private static readonly string[] GripOn = { "ctl_slew", "ctl_boom", "ctl_hoist", "ctl_hook" };

    // Indices into `Parts`.
    private const int Slew = 0;
    private const int Boom = 1;
    private const int Hook = 2;
    private const int Crank = 3;
    private const int DrumPinion = 4;
    private const int CrankWheel = 5;
    private const int SlewPinion = 6;
    private const int BoomPinion = 7;

    // How each gear turns against the drum, the turntable and the boom's slide.
    private const float CrankRatio = -1f / 3f;
    private const float SlewRatio = 5f;
    private const float BoomPerMetre = -286.4789f;

    // Levers are eased onto the drive rather than set by it.
    private const float LeverMost = 20f;
    private const float LeverEase = 10f;

    // Over this much in one step the move counts as a jump, and the levers do not lean for it.
    private const float JumpTurn = 10f;
    private const float JumpLength = 0.5f;

    // A drop rate above this counts as hoisting, held for a moment after it stops.
    private const float HoistAbove = 0.05f;
    private const float HoistLinger = 0.35f;

    // The latch flick: opens between start and over, holds, and closes between held and end.
    private const float FlickStart = 0.2f;
    private const float FlickOver = 0.35f;
    private const float FlickHeld = 0.5f;
    private const float FlickEnd = 0.65f;
    private const float LatchMost = 25f;

    private readonly UnityEngine.Transform turret;
    private readonly UnityEngine.Transform[] part = new UnityEngine.Transform[Parts.Length];
    private readonly Quaternion[] rest = new Quaternion[Parts.Length];

    // Last frame's pose. What the levers read is how far the mechanism moved,
    // not where it ended.
    private float lastTurn;
    private float lastSlide;
    private float lastDrop;

    /// <summary>
    /// Starting far in the past keeps Hoisting and Latching false until something actually happens.
    /// </summary>
    private float hoistUntil = -99f;
    private float flickAt = -99f;
    private float slewLean;
    private float boomLean;
    private float flickSign;
    private ZDOID lastCrate;
    private bool crateKnown;
    private bool fresh = true;

    /// <summary>
    /// Both arrays must be complete and free of nulls; Of only calls this after checking every
    /// entry.
    /// </summary>
    private KwCraneWorks(UnityEngine.Transform turret, UnityEngine.Transform[] found, UnityEngine.Transform[] grips)
    {
        this.turret = turret;
        for (int i = 0; i < found.Length; i++)
        {
            part[i] = found[i];
            rest[i] = found[i].localRotation;
        }

        GripSlew = grips[0];
        GripBoom = grips[1];
        GripHoist = grips[2];
        GripHook = grips[3];
    }

    public UnityEngine.Transform Turret => turret;
    public UnityEngine.Transform GripSlew { get; }
    public UnityEngine.Transform GripBoom { get; }
    public UnityEngine.Transform GripHoist { get; }
    public UnityEngine.Transform GripHook { get; }

    public bool Hoisting => UnityEngine.Time.time < hoistUntil;
    public bool Latching => UnityEngine.Time.time - flickAt < FlickEnd;

    // Carries the working parts over to the turntable, and each grip onto its lever.
    public static void Arrange(UnityEngine.Transform model, UnityEngine.Transform turret)
    {
        foreach (string name in Parts)
        {
            BundlePrefabs.GameMaterials.Find(model, name)?.SetParent(turret, true);
        }

        for (int i = 0; i < GripNames.Length; i++)
        {
            UnityEngine.Transform on = BundlePrefabs.GameMaterials.Find(model, GripOn[i]);
            if (on != null)
            {
                BundlePrefabs.GameMaterials.Find(model, GripNames[i])?.SetParent(on, true);
            }
        }
    }

    /// <summary>
    /// It is all or nothing: one missing turntable, part or grip gives null, and the crane has no
    /// working parts at all.
    /// </summary>
    public static KwCraneWorks Of(UnityEngine.Transform root)
    {
        UnityEngine.Transform turret = BundlePrefabs.GameMaterials.Find(root, TurnName);
        var found = new UnityEngine.Transform[Parts.Length];
        var grips = new UnityEngine.Transform[GripNames.Length];
        for (int i = 0; i < Parts.Length; i++)
        {
            UnityEngine.Transform found1 = BundlePrefabs.GameMaterials.Find(root, Parts[i]);
            if (found1 == null)
            {
                return null;
            }

            found[i] = found1;
        }

        for (int i = 0; i < GripNames.Length; i++)
        {
            UnityEngine.Transform grip = BundlePrefabs.GameMaterials.Find(root, GripNames[i]);
            if (grip == null)
            {
                return null;
            }

            grips[i] = grip;
        }

        return turret == null ? null : new KwCraneWorks(turret, found, grips);
    }

    public void Pose(KwCranePose pose, ZDOID crate, float dt)
    {
        Gears(pose);
        Levers(pose, dt);
        Latch(crate);
    }

    // The next step is measured against nothing, so it does not lean the levers.
    public void Pause()
    {
        fresh = true;
    }

    private void Gears(KwCranePose pose)
    {
        float drumAngle = KwCraneRig.DrumAngle(pose);
        Turn(DrumPinion, drumAngle, Vector3.right);
        Turn(CrankWheel, CrankRatio * drumAngle, Vector3.right);
        // The crank arm and the crank wheel use the same ratio, so they turn as one.
        Turn(Crank, CrankRatio * drumAngle, Vector3.right);
        Turn(SlewPinion, SlewRatio * pose.Turn, Vector3.up);
        Turn(BoomPinion, BoomPerMetre * pose.Slide, Vector3.right);
    }

    // One part, about one axis, from its rest rotation.
    private void Turn(int i, float degrees, Vector3 axis)
    {
        part[i].localRotation = rest[i] * Quaternion.AngleAxis(Mathf.Repeat(degrees, 360f), axis);
    }

    // A lever is eased onto the drive's rate rather than matched to it, and back to rest
    // with nothing pushing it. A step that jumps too far is not read as a rate.
    private void Levers(KwCranePose pose, float dt)
    {
        // DeltaAngle takes the short way round: going from 359° to 1° is a step of 2°, not -358°.
        float turnStep = Mathf.DeltaAngle(lastTurn, pose.Turn);
        float slideStep = pose.Slide - lastSlide;
        float dropStep = pose.Drop - lastDrop;
        // A jump also covers the first step after a pause and a zero or negative dt, so the rates
        // below never divide by zero.
        bool jump = fresh || dt <= 0 || Mathf.Abs(turnStep) > JumpTurn
            || Mathf.Abs(slideStep) > JumpLength || Mathf.Abs(dropStep) > JumpLength;

        float turnRate = jump ? 0f : turnStep / dt;
        float slideRate = jump ? 0f : slideStep / dt;

        // These are updated even on a jump, so the next step is measured from this pose rather
        // than the old one.
        lastTurn = pose.Turn;
        lastSlide = pose.Slide;
        lastDrop = pose.Drop;
        fresh = false;

        // The drop rate is in metres per second. Above 0.05 it pushes hoistUntil 0.35 s ahead, so
        // short gaps between frames keep Hoisting true.
        if (!jump && Mathf.Abs(dropStep / dt) > HoistAbove)
        {
            hoistUntil = UnityEngine.Time.time + HoistLinger;
        }

        // The easing depends on dt, not on frames. For example, dt 0.02 gives 1 - e^-0.2, about
        // 0.18 of the way per step; Max stops a negative dt from pushing backwards.
        float ease = 1f - Mathf.Exp(-LeverEase * Mathf.Max(0f, dt));

        // The lever leans fully, 20°, at 30° per second of turn or 1.2 m per second of slide. Half
        // of either rate gives 10°, and anything faster is clamped.
        slewLean = Mathf.Lerp(slewLean, LeverMost * Mathf.Clamp(turnRate / 30f, -1f, 1f), ease);
        boomLean = Mathf.Lerp(boomLean, LeverMost * Mathf.Clamp(slideRate / 1.2f, -1f, 1f), ease);

        Turn(Slew, slewLean, Vector3.right);
        Turn(Boom, boomLean, Vector3.right);
    }

    // A crate being hooked flicks the latch one way; letting go flicks it the other.
    private void Latch(ZDOID crate)
    {
        // The first call only records the crate. A crane that starts out already holding one does
        // not flick the latch.
        if (!crateKnown || crate != lastCrate)
        {
            if (crateKnown)
            {
                flickAt = UnityEngine.Time.time;
                // Hooking a crate flicks one way and letting go flicks the other. Going straight
                // from one crate to another counts as hooking.
                flickSign = crate.IsNone() ? -1f : 1f;
            }

            lastCrate = crate;
            crateKnown = true;
        }

        Turn(Hook, LatchAngle(UnityEngine.Time.time - flickAt), Vector3.right);
    }

    // Open, hold, and close again, eased at both ends.
    private float LatchAngle(float t)
    {
        // Between 0.2 and 0.35 s the latch opens, until 0.5 s InverseLerp clamps it at fully open,
        // and by 0.65 s it is shut. At 0.275 s it is halfway, 12.5° with the sign.
        if (t < FlickStart || t > FlickEnd)
        {
            return 0f;
        }

        float p = t < FlickHeld
            ? Mathf.InverseLerp(FlickStart, FlickOver, t)
            : 1f - Mathf.InverseLerp(FlickHeld, FlickEnd, t);

        return flickSign * LatchMost * Mathf.SmoothStep(0f, 1f, p);
    }
}
