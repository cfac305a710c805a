using LimbIk;
using UnityEngine;

namespace MannedWeapons
{
    /// <summary>One arm's bones and grip, and how to aim its elbow.</summary>
    public sealed class OperatorArm
    {
        readonly Transform upper;
        readonly Transform lower;
        readonly Transform hand;
        readonly Transform grip;
        readonly float side;
        readonly ElbowHint elbows;

        internal OperatorArm(Transform upper, Transform lower, Transform hand, Transform grip, float side,
            ElbowHint elbows)
        {
            this.upper = upper;
            this.lower = lower;
            this.hand = hand;
            this.grip = grip;
            this.side = side;
            this.elbows = elbows;
        }

        /// <summary>Where this arm's grip is now, before this frame's reach is applied.</summary>
        public Vector3 Grip => grip.position;

        /// <summary>Pull the grip toward a world-space point by a blend weight, the elbow aimed by the arm's hint.</summary>
        public void Reach(Vector3 target, float weight, Transform body)
        {
            // A weight of 0 leaves the goal at the grip's current position, so the arm keeps its
            // pose.
            Vector3 goal = Vector3.Lerp(grip.position, target, weight);
            // The other hint puts the pole by the shoulder: 0.35 out along side, 0.35 down and
            // 0.15 back.
            Vector3 pole = elbows == ElbowHint.Square
                ? Square(goal, body)
                : upper.position + body.right * (side * 0.35f) + Vector3.down * 0.35f - body.forward * 0.15f;

            // Solved twice, so the grip's offset from the hand is measured again after the first pass.
            for (int pass = 0; pass < 2; pass++)
                TwoBoneIk.Solve(upper, lower, hand, goal - (grip.position - hand.position), pole);
        }

        /// <summary>An elbow pole halfway along the reach, pushed out to the side, back and down.</summary>
        Vector3 Square(Vector3 goal, Transform body)
        {
            Vector3 root = upper.position;
            Vector3 reach = goal - root;
            Vector3 along = Vector3.ProjectOnPlane(body.right * (side * 0.7f) - body.forward * 0.5f + Vector3.down * 0.3f,
                reach.normalized);

            // When the preferred offset lies almost along the reach, its projection collapses, so
            // the arm's side is used instead.
            if (along.sqrMagnitude < 0.01f)
                along = body.right * side;

            return root + reach * 0.5f + along.normalized * 0.3f;
        }
    }
}
