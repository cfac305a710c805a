using Splatform;
using UnityEngine;

namespace MannedWeapons
{
    /// <summary>
    /// Two Inverse-Kinematics arms on the operator.<br/>
    /// Each design says where its hands go; this follows who is on the weapon, fades the arms in and out with the
    /// operator's distance to the stand point, and calls the release hook once they have let go.
    /// </summary>
    internal sealed class OperatorHands
    {
        Player player;
        OperatorRig rig;
        float weight;

        /// <summary>Set this frame's reaches for the operator, or release them when the weapon has let go of them.</summary>
        public void Pose(MannedWeapon weapon, in WeaponState s, float dt)
        {
            if (!Follow(weapon, in s, dt) || rig == null || player == null)
            {
                // Runs on every frame the arms are not held, not just the first.
                weapon.Released(in s);
                return;
            }

            Transform body = player.transform;
            OperatorPose pose = weapon.Pose(in s, rig, body);
            float strength = weight * pose.Hold;
            rig.Lean(pose.Lean * strength, body);
            if (pose.Left is Vector3 left) rig.Left.Reach(left, strength, body);
            if (pose.Right is Vector3 right) rig.Right.Reach(right, strength, body);
            weapon.Gripped(in s, rig, body);
        }

        /// <summary>Track who is on the weapon and how strongly. False means the release hook should run.</summary>
        bool Follow(MannedWeapon weapon, in WeaponState s, float dt)
        {
            // User 0 means nobody is on the weapon.
            Player next = s.User == 0 ? null : Player.GetPlayer(s.User);
            if (next != null && next != player)
            {
                player = next;
                rig = OperatorRig.Of(next, weapon.Design.Body.Elbows);
                // A new operator starts at weight zero, so their arms fade in rather than snap.
                weight = 0f;
            }

            // With Ease 2 and dt 0.02 the weight moves 0.04 a frame, so a full fade takes 25
            // frames.
            weight = Mathf.MoveTowards(weight, next != null ? AtWeapon(weapon, next, in s) : 0f,
                weapon.Design.Body.Ease * dt);
            if (weight > 0.001f) return true;
            // The rig is kept while someone still holds the weapon, even out of reach; it is
            // dropped only once nobody does and the fade is done.
            if (next == null)
            {
                player = null;
                rig = null;
            }

            return false;
        }

        /// <summary>1 by the mount, fading to 0 between <see cref="OperatorBody.Reached"/> and <see cref="OperatorBody.Reaching"/>.</summary>
        static float AtWeapon(MannedWeapon weapon, Player holder, in WeaponState s)
        {
            OperatorBody body = weapon.Design.Body;
            Vector3 off = holder.transform.position - weapon.StandPoint(in s);
            off.y = 0f;
            // With Reached 0.5 and Reaching 1.5, standing 1 away gives InverseLerp 0.5, SmoothStep
            // 0.5, so a strength of 0.5.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(body.Reached, body.Reaching, off.magnitude));
        }
    }
}
