using UnityEngine;

namespace Broadside
{
    /// <summary>The ladder's climb collider: a box along its length, reaching
    /// a little above its top.</summary>
    public static class KwPierLadderBody
    {
        private const float Over = 0.1f, Wide = 0.62f, Deep = 0.11f;

        public static void Make(Transform piece, float length)
        {
            var climb = new GameObject("bs_pier_ladder_climb") { layer = piece.gameObject.layer };
            climb.transform.SetParent(piece, false);
            var box = climb.AddComponent<BoxCollider>();
            // The box spans from the foot at -length to Over above the top. Example: length 2
            // gives center y -0.95 and height 2.1.
            box.center = new Vector3(0, (Over - length) * 0.5f, KwPierLadderShape.Out);
            box.size = new Vector3(Wide, length + Over, Deep);
        }
    }
}
