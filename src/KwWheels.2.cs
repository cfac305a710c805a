using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Broadside;

/// <summary>The gun carriage's wheels, turning under the piece as it travels,
/// and the hands that meet its tow ropes (see <see cref="KwTowHands"/>).</summary>
public sealed class KwWheels : MonoBehaviour
{
    private sealed class Wheel
    {
        public Transform Node;
        public float Radius;
        public float Turn;
        public Vector3 Last;
    }

    private readonly List<Wheel> wheels = new List<Wheel>();
    private readonly KwTowHands hands = new KwTowHands();
    private Transform gripLeft;
    private Transform gripRight;
    private KwArm arm;
    private bool broken;

    private void Start()
    {
        arm = GetComponent<KwArm>();
        KwShipSpec carriage = arm != null ? KwArmory.Arm(arm.Id)?.Ship : null;

        gripLeft = transform.Find("tow_l");
        gripRight = transform.Find("tow_r");

        var view = GetComponent<ZNetView>();
        bool persisted = view != null && view.GetZDO() != null;

        // Headless runs, unsaved pieces, unknown carriages and incomplete wheel sets turn the
        // wheels off for good.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || !persisted || carriage == null || !Found(carriage))
            enabled = false;
    }

    /// <summary>Every wheel present, or none: a half-wheeled carriage is not one.</summary>
    private bool Found(KwShipSpec carriage)
    {
        foreach (var (name, radius) in carriage.Wheels) {
            Transform node = transform.Find(name);
            if (node == null) return false;
            wheels.Add(new Wheel { Node = node, Radius = radius, Last = node.position });
        }
        return wheels.Count > 0;
    }

    private void Update()
    {
        // Travel is measured in the frame of whatever this piece rests on.
        Transform carriage = transform.parent;
        foreach (Wheel wheel in wheels) Roll(wheel, carriage);
    }

    // The hands are posed after animation. Guarded so that a failure inside the pass
    // skips the hands rather than repeating every frame.
    private void LateUpdate()
    {
        if (broken || arm == null) return;
        // The flag stays set if the guarded pass throws past this point, so the hands are not
        // tried again.
        broken = true;

        PatchGuard.Guard.Run("Broadside cannon hauler's hands", static (KwWheels w) =>
            w.hands.Hold(w.arm, w.gripLeft, w.gripRight),
            this);

        broken = false;
    }

    /// <summary>Turn one wheel by how far it rolled since the last frame, measured in
    /// the carrier's frame.</summary>
    private static void Roll(Wheel wheel, Transform carriage)
    {
        Transform mounting = wheel.Node.parent;

        // Positions and directions are taken in the parent's frame so that a carriage riding a
        // moving ship does not spin its wheels.
        Vector3 axle = Into(carriage, wheel.Node.position, true);
        Vector3 ride = Into(carriage, mounting.right, false);
        Vector3 up = Vector3.up;
        // The rolling direction is level and at right angles to the axle.
        Vector3 level = Vector3.Cross(ride, up).normalized;
        Vector3 facingIn = Into(carriage, mounting.forward, false);

        Vector3 travel = axle - wheel.Last;
        wheel.Last = axle;

        float along = Along(travel, level, up);
        // Steps over 2 m or under 0.00001 m leave the turn unchanged, but the last position is
        // still updated.
        if (Mathf.Abs(along) <= Jump && Mathf.Abs(along) >= 0.00001f)
            wheel.Turn = Mathf.Repeat(wheel.Turn + along / wheel.Radius * Mathf.Rad2Deg, 360f);

        // Removes the mounting's own facing, so the wheel's angle depends only on distance rolled.
        float matching = Mathf.Atan2(-Vector3.Dot(facingIn, Vector3.Cross(level, ride)),
                                      Vector3.Dot(facingIn, level)) * Mathf.Rad2Deg;

        wheel.Node.localRotation = Quaternion.AngleAxis(wheel.Turn - matching, Vector3.right);
    }

    // A larger step in one frame is a jump, not rolling; a tiny one is jitter.
    private const float Jump = 2f;

    /// <summary>How far a wheel rolls for <paramref name="travel"/>: the part along its
    /// rolling direction, plus as much of the climb as the steepest slope allows.</summary>
    private static float Along(Vector3 travel, Vector3 level, Vector3 up)
    {
        float pitched = Vector3.Dot(travel, level);
        float climbed = Mathf.Abs(Vector3.Dot(travel, up));
        float lifted = Mathf.Abs(pitched) * Mathf.Tan(Steepest * Mathf.Deg2Rad);
        // For example, 1 m level with 2 m of climb counts about 1.3 m, since tan 40 caps the climb
        // at about 0.84 m.
        return Mathf.Sign(pitched) * Mathf.Sqrt(pitched * pitched + Mathf.Min(climbed, lifted) * Mathf.Min(climbed, lifted));
    }

    // The steepest slope, in degrees, whose climb still counts as rolling.
    private const float Steepest = 40f;

    private static Vector3 Into(Transform carriage, Vector3 v, bool point)
    {
        if (carriage == null) return v;
        return point ? carriage.InverseTransformPoint(v) : carriage.InverseTransformDirection(v);
    }
}
