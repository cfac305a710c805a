/*
 * Base for anything the anchor line can catch on. It carries a name, a bounding sphere for
 * culling, and a Blocks test that each subclass supplies.
 */
using UnityEngine;

namespace Broadside
{
    /// <summary>One thing there to be caught on, in the ship's axes.</summary>
    public abstract class KwAnchorSolid
    {
        public string What { get; }
        public Vector3 Middle { get; private set; }
        /// <summary>
        /// MaxValue until Round runs, so an unrounded solid passes any distance check against it.
        /// </summary>
        public float Radius { get; private set; } = float.MaxValue;

        protected KwAnchorSolid(string what) { What = what; }

        protected void Round(Vector3 middle, float radius)
        {
            Middle = middle;
            Radius = radius;
        }

        protected void Round(KwAnchorPose pose, Vector3 min, Vector3 max)
        {
            Round(pose.Out((min + max) / 2f), ((max - min).magnitude) / 2f);
        }

        public abstract bool Blocks(Vector3 p, float r, bool outboard);
    }
}
