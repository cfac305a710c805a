using UnityEngine;

namespace Broadside
{
    // How a carving drawn for the 0.4 by 0.3 placeholder post is fitted to a
    // post: its foot to the post's width and depth, easing above the foot into
    // the cap's own size, and its height past the foot by the length.
    public sealed class KwCapForm
    {
        const float PlaceholderWidth = 0.4f, PlaceholderDepth = 0.3f;

        readonly float across, along, size, length, foot;
        readonly bool flat;

        public KwCapForm(float width, float depth, float length, float foot, bool flat)
        {
            across = width / PlaceholderWidth;
            along = depth / PlaceholderDepth;
            size = Of(width, depth);
            this.length = length;
            this.foot = foot;
            this.flat = flat;
        }

        // A cap's own size: the mean of how much wider and deeper its post is than the placeholder.
        public static float Of(float width, float depth) => Mathf.Sqrt(width / PlaceholderWidth * (depth / PlaceholderDepth));

        // Width is across (y), depth along (x); a flat board keeps its thickness.
        public Vector3 Map(Vector3 p)
        {
            float t = foot > 0f ? Mathf.Clamp01(p.z / foot) : 1f;
            float up = p.z <= foot ? p.z : foot + (p.z - foot) * length * (flat ? 1f : size);
            return new Vector3(p.x * Mathf.Lerp(along, size, t), p.y * Mathf.Lerp(across, size, t), up);
        }
    }
}
