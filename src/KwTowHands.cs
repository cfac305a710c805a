using UnityEngine;

namespace Broadside;

/// <summary>Both of the puller's hands locked to the two ropes while he holds.
///
/// <para>The weight eases in when a puller takes hold and back out to nothing when he
/// lets go. Because the pose is IK, the hands follow the grips wherever the puller
/// stands.</para>
/// </summary>
public sealed class KwTowHands
{
    /// <summary>
    /// The puller whose hands are posed; the rig is rebuilt whenever this changes, and the weight
    /// restarts at zero.
    /// </summary>
    private Player puller;
    private MannedWeapons.OperatorRig body;
    private float weight;

    public void Hold(KwArm arm, Transform left, Transform right)
    {
        Player who = Puller(arm);
        if (who != null && (Object)who != (Object)puller) {
            puller = who;
            body = MannedWeapons.OperatorRig.Of(who, MannedWeapons.ElbowHint.Square);
            weight = 0f;
        }

        bool ready = who != null && left != null && right != null;
        weight = Mathf.MoveTowards(weight, ready ? 1f : 0f, Ease * Time.deltaTime);
        // The hands are released only after the weight has eased fully out, so letting go fades
        // rather than snaps.
        if (weight <= 0.001f && who == null) {
            puller = null;
            body = null;
            return;
        }
        if (puller == null || body == null || left == null || right == null) return;

        Transform to = puller.transform;
        // Whichever grip lies on the puller's left side takes the left hand, so the arms never
        // cross when he faces the other way.
        Vector3 port = Vector3.Dot(left.position - to.position, to.right) < 0f ? left.position : right.position;
        Vector3 starboard = port == left.position ? right.position : left.position;
        body.Left.Reach(port, weight, to);
        body.Right.Reach(starboard, weight, to);
    }

    private Player Puller(KwArm arm)
    {
        var id = arm.Tower;
        if (id.IsNone() || ZNetScene.instance == null) return null;
        // The cached puller is reused while the rope's holder id still names him, which skips a
        // scene lookup every frame.
        if (puller != null && puller.GetZDOID() == id) return puller;
        var found = ZNetScene.instance.FindInstance(id);
        return found != null ? found.GetComponent<Player>() : null;
    }

    private const float Ease = 6f;
}
