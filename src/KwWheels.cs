/*
 * Turns the carriage's wheels by the distance each one travels, measured in the parent's space so
 * the carrier's own motion doesn't count as rolling. Each LateUpdate also passes the grips to
 * KwTowHands so it can place a hauler's hands. The wheel list comes from the carriage spec's
 * paths. The component disables itself without a graphics device, a ZDO, a spec, or any one of its
 * wheel nodes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Broadside {
/// <summary>
/// Spins its wheels by how far they travel, and puts the hauler's hands on the grips.
/// </summary>
public sealed class KwWheels : MonoBehaviour {
    /// <summary>
    /// Jump caps one frame's roll so a teleport doesn't spin the wheels, and Steepest caps how much
    /// climb counts as rolling.
    /// </summary>
    const float Jump = 2, Steepest = 40;

    class Wheel {
        public Transform Node;
        public float Radius;
        public float Turn;
        public Vector3 Last;
    }

    readonly List<Wheel> wheels = new List<Wheel>();
    readonly KwTowHands hands = new KwTowHands();
    Transform gripLeft, gripRight;
    KwArm arm;
    bool broken;

    void Start() {
        arm = GetComponent<KwArm>();
        var carriage = arm != null ? KwArmory.Arm(arm.Id)?.Ship : null;
        gripLeft = transform.Find("tow_l");
        gripRight = transform.Find("tow_r");
        var net = GetComponent<ZNetView>();
        bool owned = net != null && net.GetZDO() != null;
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || !owned || carriage == null || !Found(carriage))
            enabled = false;
    }

    bool Found(KwShipSpec carriage) {
        foreach (var (path, radius) in carriage.Wheels) {
            var node = transform.Find(path);
            if (node == null) return false;
            wheels.Add(new Wheel { Node = node, Radius = radius, Last = node.position });
        }
        return wheels.Count > 0;
    }

    void Update() {
        var carrier = transform.parent;
        foreach (var w in wheels) Roll(w, carrier);
    }

    void LateUpdate() {
        if (broken || arm == null) return;
        // If Run throws, broken stays set and the hands are skipped from then on.
        broken = true;
        PatchGuard.Guard.Run("Broadside cannon hauler's hands", w => w.hands.Hold(w.arm, w.gripLeft, w.gripRight), this);
        broken = false;
    }

    static void Roll(Wheel wheel, Transform carrier) {
        var mount = wheel.Node.parent;
        var now = Into(carrier, wheel.Node.position);
        var side = Into(carrier, mount.right, point: false);
        var up = Vector3.up;
        var level = Vector3.Cross(side, up).normalized;
        var turned = Into(carrier, mount.forward, point: false);
        var travel = now - wheel.Last;
        wheel.Last = now;

        float roll = Along(travel, level, up);
        // For example, a .1 roll on a wheel of radius .5 adds .2 radians, about 11.5 degrees, and
        // the total wraps to 0-360.
        if (Mathf.Abs(roll) <= Jump && Mathf.Abs(roll) >= 1e-5f)
            wheel.Turn = Mathf.Repeat(wheel.Turn + roll / wheel.Radius * Mathf.Rad2Deg, 360f);

        // Subtracts the mount's pitch about the axle, so the spin stays true to level ground as
        // the carriage tilts.
        float angle = Mathf.Atan2(-Vector3.Dot(turned, Vector3.Cross(level, side)),
                                  Vector3.Dot(turned, level)) * Mathf.Rad2Deg;
        wheel.Node.localRotation = Quaternion.AngleAxis(wheel.Turn - angle, Vector3.right);
    }

    // How far the wheel rolled: the level travel, plus the climb up to the steepest grade.
    static float Along(Vector3 travel, Vector3 level, Vector3 up) {
        float fore = Vector3.Dot(travel, level);
        float up0 = Mathf.Abs(Vector3.Dot(travel, up));
        // Climb counts only up to the steepest grade for the level travel. With 1 forward and 1
        // up, Off is about .84 and the roll is about 1.31; pure vertical travel rolls nothing.
        float Off = Mathf.Abs(fore) * Mathf.Tan(Steepest * Mathf.Deg2Rad);
        return Mathf.Sign(fore) * Mathf.Sqrt(fore * fore + Mathf.Min(up0, Off) * Mathf.Min(up0, Off));
    }
    static Vector3 Into(Transform carrier, Vector3 v, bool point = true)
        => carrier == null ? v : point ? carrier.InverseTransformPoint(v) : carrier.InverseTransformDirection(v);

}
}
