using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Where a dock being aimed starts, and why it may not start there.
    /// </summary>
    public sealed class KwPierStart
    {
        /// <summary>
        /// For a ground start, At is Lift above the struck point. For a refusal, it is the struck
        /// point itself.
        /// </summary>
        public Vector3 At { get; set; }
        public Vector3? Way { get; set; }
        public KwPier Joins { get; set; }
        public bool OnDock { get; set; }

        /// <summary>Why the dock may not start here, or null.</summary>
        public string Why { get; set; }

        /// <summary>What the start is said to be from.</summary>
        public string Says { get; set; } = "";
    }
}
