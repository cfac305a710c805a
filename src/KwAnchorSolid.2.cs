using UnityEngine;

namespace Broadside
{
    /// <summary>Something in the way of a run of rode, in the windlass's frame.</summary>
    public abstract class KwAnchorSolid
    {
        protected KwAnchorSolid(string what) => What = what;
        public string What { get; }
        public Vector3 Middle { get; private set; }
        /// <summary>
        /// The largest value makes a solid without bounds always count as near.
        /// </summary>
        public float Radius { get; private set; } = float.MaxValue;   // to the farthest point of the solid
        public abstract bool Blocks(Vector3 p, float r, bool outboard);

        protected void Round(Vector3 middle, float radius) { Middle = middle; Radius = radius; }

        protected void Round(KwAnchorPose pose, Vector3 min, Vector3 max)
            => Round(pose.Out((min + max) / 2f), (max - min).magnitude / 2f);
    }

    /// <summary>A solid whose own frame is a box.</summary>
    public sealed class KwAnchorBox : KwAnchorSolid
    {
        private readonly KwAnchorPose pose;
        private readonly Vector3 min, max;

        public KwAnchorBox(string what, KwAnchorPose pose, Vector3 min, Vector3 max) : base(what)
        {
            this.pose = pose;
            this.min = min;
            this.max = max;
            Round(pose, min, max);
        }

        public override bool Blocks(Vector3 p, float r, bool outboard)
        {
            Vector3 k = pose.Local(p);
            // Each face is grown by the ball's radius, so the corners are over-counted as square.
            return k.x > min.x - r && k.x < max.x + r
                && k.y > min.y - r && k.y < max.y + r
                && k.z > min.z - r && k.z < max.z + r;
        }
    }
}
