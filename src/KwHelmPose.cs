/*
 * Finds a player's arm, spine and chest bones under their visual, and gives no pose if any is
 * missing. Each Pose call scales the hold's lean and twist by the weight, turns spine and chest,
 * then sends each requested hand to its point. The fields posed and turned carry between calls.
 */
using UnityEngine;

namespace Broadside;

/// <summary>The body pose: both arms plus the spine and chest, turned whilst steering. The
/// turn is skipped while the spine still holds the rotation it was last given.</summary>
public sealed class KwHelmPose
{
    private readonly KwHelmArms arms;
    private readonly Transform spine;
    private readonly Transform chest;

    private KwHelmPose(Player player, KwHelmArms arms, Transform spine, Transform chest)
    {
        Player = player;
        this.arms = arms;
        this.spine = spine;
        this.chest = chest;
    }

    public Player Player { get; }

    public static KwHelmPose Of(Player player)
    {
        var arms = KwHelmArms.Of(player);
        var visual = player.m_visual != null ? player.m_visual.transform : player.transform;
        var spine = BundlePrefabs.GameMaterials.Find(visual, "Spine");
        var chest = BundlePrefabs.GameMaterials.Find(visual, "Spine1");

        return arms != null && spine != null && chest != null ? new KwHelmPose(player, arms, spine, chest) : null;
    }

    public void Pose(KwHelmHold hold, float weight)
    {
        var body = Player.transform;
        Turn(hold.Lean * weight, hold.Twist * weight, body);

        if (hold.Left.HasValue)
        {
            arms.Left.Reach(hold.Left.Value, weight, body);
        }

        if (hold.Right.HasValue)
        {
            arms.Right.Reach(hold.Right.Value, weight, body);
        }
    }

    private Quaternion posed;
    private bool turned;

    private void Turn(float lean, float twist, Transform body)
    {
        // Near-zero lean and twist turn nothing, and clearing turned makes the next real turn
        // apply whatever the spine holds.
        if (Mathf.Abs(lean) < 0.01f && Mathf.Abs(twist) < 0.01f)
        {
            turned = false;
            return;
        }

        // A spine still at the rotation set last time has not been rewritten since, so turning
        // again would stack.
        if (turned && Quaternion.Angle(spine.localRotation, posed) < 0.001f)
        {
            return;
        }

        // Each bone takes half the angle: lean 20 at weight 1 turns spine and chest by 10 degrees
        // each.
        var turn = Quaternion.AngleAxis(twist * 0.5f, body.up) * Quaternion.AngleAxis(lean * 0.5f, body.right);
        spine.rotation = turn * spine.rotation;
        chest.rotation = turn * chest.rotation;
        posed = spine.localRotation;
        turned = true;
    }
}
