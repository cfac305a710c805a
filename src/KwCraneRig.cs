using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside;

// The moving parts of a cargo crane: the turntable, the sliding boom, the cable drum,
// the hook head hanging under the boom tip, and the line renderer that draws the cable.
public sealed class KwCraneRig : MonoBehaviour
{
    public const string RopeName = "kwc_rope";

    private const string TurnName = "turn";
    private const string BoomName = "boom";
    private const string DrumName = "drum";
    private const string HeadName = "head";
    private const string OperatorName = "operator";
    private const string PulleyName = "mast_pulley";
    private const string TipName = "tip";
    private const string DrumRopeName = "drum_rope";
    private const string HookName = "hook";

    // The drum's radius, and so how many radians of turn wind or pay out a metre of cable.
    private const float DrumRadius = 0.15f;

    private readonly Vector3[] ropePoints = new Vector3[4];

    private Transform turn;
    private Transform boom;
    private Transform drum;
    private Transform head;
    private Transform pulley;
    private Transform drumRope;
    private Vector3 boomRest;
    private Quaternion turnRest;
    private Quaternion drumRest;
    private LineRenderer rope;

    // Distances from the tip to the head, and from the head to the hook, at rest.
    // The fallbacks stand until the model has been measured.
    public float RestDrop { get; private set; } = 2f;

    public float HookDepth { get; private set; } = 0.5f;

    public Transform Operator { get; private set; }
    public Transform Tip { get; private set; }

    // The block the cable runs through, and everything hanging on it.
    public Transform Hook { get; private set; }

    /// <summary>
    /// Only the turntable, boom, head, operator, tip and hook are required; the drum, pulley, drum
    /// rope and cable may be absent, and each use of them checks for that.
    /// </summary>
    public bool Ready => turn != null && boom != null && head != null
        && Operator != null && Tip != null && Hook != null;

    // The turntable's own rotation, or the crane's when there is no turntable.
    public Quaternion Turret => turn != null ? turn.rotation : transform.rotation;

    // The last pose put, so other components can follow the tip around.
    public KwCranePose Posed { get; private set; }

    // The drum's angle in degrees for a pose: paying out cable for both slide and drop.
    public static float DrumAngle(KwCranePose pose)
        => -(pose.Slide + pose.Drop) / DrumRadius * Mathf.Rad2Deg;

    public void Pose(KwCranePose pose)
    {
        if (!Ready)
        {
            return;
        }

        // The rest values are captured in Awake, and the pose is applied on top of them, so Turn 0
        // and Slide 0 give the model exactly as it was built.
        turn.localRotation = turnRest * Quaternion.Euler(0, pose.Turn, 0);

        boom.localPosition = boomRest + Vector3.forward * pose.Slide;

        if (drum != null)
        {
            // Repeat keeps the angle in [0, 360). For example, slide 0.5 and drop 1 give -(1.5 /
            // 0.15) rad, about -573°, which is applied as about 147°.
            drum.localRotation = drumRest * Quaternion.Euler(Mathf.Repeat(DrumAngle(pose), 360f), 0, 0);
        }

        // The hook hangs straight down from the tip, turned with the turntable.
        head.SetPositionAndRotation(Tip.position + Vector3.down * pose.Drop, turn.rotation);
        // This is only reached when every required part exists, so followers never see a pose that
        // was not applied.
        Posed = pose;

        DrawRope();
    }

    // Four points: off the drum, over the pulley, to the tip and down to the head.
    private void DrawRope()
    {
        if (rope == null)
        {
            return;
        }

        // Without a drum rope the cable starts at the turntable. Without a pulley the second point
        // sits on the tip, so one segment has zero length.
        ropePoints[0] = drumRope != null ? drumRope.position : turn.position;
        ropePoints[1] = pulley != null ? pulley.position : Tip.position;
        ropePoints[2] = Tip.position;
        ropePoints[3] = head.position;

        // Setting the count every time keeps exactly four points, whatever the renderer was set up
        // with.
        rope.positionCount = ropePoints.Length;
        rope.SetPositions(ropePoints);
    }

    public static void Arrange(Transform model)
    {
        Transform turn = BundlePrefabs.GameMaterials.Find(model, TurnName);
        Transform boom = BundlePrefabs.GameMaterials.Find(model, BoomName);
        Transform head = BundlePrefabs.GameMaterials.Find(model, HeadName);

        if (turn == null || boom == null || head == null)
        {
            return;
        }

        // The boom, drum, operator, pulley and drum rope go under the turntable so turning carries
        // them. With worldPositionStays true, each keeps the place where it was modelled.
        foreach (string part in new[] { BoomName, DrumName, OperatorName, PulleyName, DrumRopeName })
        {
            BundlePrefabs.GameMaterials.Find(model, part)?.SetParent(turn, true);
        }

        // The tip rides the boom, so sliding the boom also moves where the head hangs from.
        BundlePrefabs.GameMaterials.Find(model, TipName)?.SetParent(boom, true);
        BundlePrefabs.GameMaterials.Find(model, HookName)?.SetParent(head, true);

        // This runs only after the turntable is found, because every working part is moved under
        // it.
        KwCraneWorks.Arrange(model, turn);
    }

    private void Awake()
    {
        Transform turn = Find(TurnName);
        Transform boom = Find(BoomName);
        Transform drum = Find(DrumName);
        Transform head = Find(HeadName);

        this.turn = turn;
        this.boom = boom;
        this.drum = drum;
        this.head = head;

        Operator = Find(OperatorName);
        Tip = Find(TipName);
        Hook = Find(HookName);
        pulley = Find(PulleyName);
        drumRope = Find(DrumRopeName);

        if (!Ready)
        {
            return;
        }

        // These are read before any Pose has run, so the measurements describe the model at rest.
        // For example, a tip at y 5 and a head at y 3 give a RestDrop of 2.
        turnRest = turn.localRotation;
        boomRest = boom.localPosition;
        drumRest = drum != null ? drum.localRotation : Quaternion.identity;
        RestDrop = Tip.position.y - head.position.y;
        HookDepth = head.position.y - Hook.position.y;

        // No cable is drawn without a graphics device.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }

        // Unlike the other lookups, this one only checks direct children.
        Transform rope = transform.Find(RopeName);
        this.rope = rope != null ? rope.GetComponent<LineRenderer>() : null;
    }

    // Lookups go down the whole hierarchy rather than only to immediate children.
    private Transform Find(string name)
        => BundlePrefabs.GameMaterials.Find(transform, name);
}
