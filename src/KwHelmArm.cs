using UnityEngine;
using LimbIk;

namespace Broadside;

/// <summary>One arm reaching for a point: the goal is shifted by the gap between the grip
/// and the hand, the solver runs twice, and the elbow is pushed out to the side, back and
/// down.</summary>
public sealed class KwHelmArm
{
    private readonly Transform upper;
    private readonly Transform lower;
    private readonly Transform hand;
    private readonly Transform grip;
    private readonly float side;

    public KwHelmArm(Transform upper, Transform lower, Transform hand, Transform grip, float side)
    {
        this.upper = upper;
        this.lower = lower;
        this.hand = hand;
        this.grip = grip;
        this.side = side;
    }

    public Vector3 Grip => grip.position;

    public void Reach(Vector3 target, float weight, Transform body)
    {
        // The weight blends from where the grip is now to the target; 0 leaves the hand in place.
        var goal = Vector3.Lerp(grip.position, target, weight);
        var elbow = Elbow(goal, body);

        // Two passes, the second measuring from where the first left the bones.
        for (var pass = 0; pass < 2; ++pass)
        {
            // The goal is moved by the grip to hand gap so the grip, not the wrist, lands on the
            // target.
            TwoBoneIk.Solve(upper, lower, hand, goal - (grip.position - hand.position), elbow);
        }
    }

    /// <summary>A point to push the elbow towards rather than leaving the solver to find
    /// where it sits: out to the side, back and down, off the middle of the reach.</summary>
    private Vector3 Elbow(Vector3 goal, Transform body)
    {
        var start = upper.position;
        var axis = goal - start;

        // Taken off the shoulder to goal line so the hint only bends the elbow sideways, not along
        // the reach.
        var away = Vector3.ProjectOnPlane(body.right * (side * 0.7f) - body.forward * 0.5f + Vector3.down * 0.3f, axis.normalized);

        // When the wanted push lies almost along the reach, plain sideways is used instead.
        if (away.sqrMagnitude < 0.01f)
        {
            away = body.right * side;
        }

        // Half way along the reach and 0.3 out from that line.
        return start + (axis * 0.5f) + (away.normalized * 0.3f);
    }
}

/// <summary>Both arms, found by bone name under the player's visual.</summary>
public sealed class KwHelmArms
{
    public readonly KwHelmArm Left;
    public readonly KwHelmArm Right;

    private KwHelmArms(KwHelmArm left, KwHelmArm right)
    {
        Left = left;
        Right = right;
    }

    private static readonly string[] Bones = { "LeftArm", "LeftForeArm", "LeftHand", "LeftHand_Attach", "RightArm", "RightForeArm", "RightHand", "RightHand_Attach" };

    public static KwHelmArms Of(Player player)
    {
        // Falls back to the player root when there is no visual.
        var visual = player.m_visual != null ? player.m_visual.transform : player.transform;
        var found = new Transform[Bones.Length];

        for (var i = 0; i < Bones.Length; ++i)
        {
            var bone = BundlePrefabs.GameMaterials.Find(visual, Bones[i]);

            if (bone == null)
            {
                // Null if any of the eight bones is missing, so no arm is built half rigged.
                return null;
            }

            found[i] = bone;
        }

        // Side -1 pushes the left elbow left of the body, +1 the right to the right.
        var left = new KwHelmArm(found[0], found[1], found[2], found[3], -1f);
        var right = new KwHelmArm(found[4], found[5], found[6], found[7], 1f);

        return new KwHelmArms(left, right);
    }
}
