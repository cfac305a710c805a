using UnityEngine;

namespace MannedWeapons
{
    /// <summary>How an operator's elbows are aimed while they reach.</summary>
    public enum ElbowHint
    {
        /// <summary>Hanging by the shoulders.</summary>
        Low,

        /// <summary>Out to the side, back and down, off the middle of the reach.</summary>
        Square
    }

    /// <summary>Why the operator may not stand at a spot.</summary>
    public enum ReachBlock
    {
        None,
        Water,
        Climb,
        Wall
    }

    /// <summary>The operator's arms and spine, found by bone name under the player's visual.</summary>
    public sealed class OperatorRig
    {
        static readonly string[] Bones =
        {
            "LeftArm", "LeftForeArm", "LeftHand", "LeftHand_Attach",
            "RightArm", "RightForeArm", "RightHand", "RightHand_Attach", "Spine", "Spine1"
        };

        readonly Transform spine;
        readonly Transform chest;
        Quaternion posed;
        bool leaned;

        OperatorRig(Transform[] bones, ElbowHint elbows)
        {
            // Side -1 pushes the left elbow left of the body, +1 the right to the right.
            Left = new OperatorArm(bones[0], bones[1], bones[2], bones[3], -1f, elbows);
            Right = new OperatorArm(bones[4], bones[5], bones[6], bones[7], 1f, elbows);
            spine = bones[8];
            chest = bones[9];
        }

        public OperatorArm Left { get; }
        public OperatorArm Right { get; }

        /// <summary>The player's rig, or null when any bone is missing.</summary>
        public static OperatorRig Of(Player player, ElbowHint elbows)
        {
            Transform visual = player.m_visual != null ? player.m_visual.transform : player.transform;
            var found = new Transform[Bones.Length];
            for (int i = 0; i < Bones.Length; i++)
            {
                found[i] = BundlePrefabs.GameMaterials.Find(visual, Bones[i]);
                if (found[i] == null)
                    return null;
            }

            return new OperatorRig(found, elbows);
        }

        /// <summary>Bends the body forward by degrees, half at the spine and half at the chest.</summary>
        public void Lean(float degrees, Transform body)
        {
            if (Mathf.Abs(degrees) < 0.01f)
            {
                leaned = false;
                return;
            }

            // Still holding last frame's lean means the animation has not rewritten the spine.
            if (leaned && Quaternion.Angle(spine.localRotation, posed) < 0.001f)
                return;
            Quaternion turn = Quaternion.AngleAxis(degrees * 0.5f, body.right);
            spine.rotation = turn * spine.rotation;
            chest.rotation = turn * chest.rotation;
            posed = spine.localRotation;
            leaned = true;
        }
    }
}
