using UnityEngine;

namespace Broadside
{
    /// <summary>
    /// Whether a building piece rests on the deck of a loaded pier.
    /// </summary>
    public static class KwPierRest
    {
        private const float Near = 3f;
        private const float Below = 25f;
        private const float Above = 30f;

        public static bool On(WearNTear wear)
        {
            // With no loaded piers, nothing rests on one.
            if (KwPier.Loaded.Count == 0) return false;
            Vector3 at = wear.transform.position;
            foreach (KwPier pier in KwPier.Loaded)
            {
                KwPierSpec spec = pier != null ? pier.Spec : null;
                if (pier == null || spec == null || !Close(pier, at)) continue;
                // A pier's own piece never counts as resting on itself.
                if (wear.gameObject == pier.gameObject) continue;
                if (Meets(wear, pier, spec)) return true;
            }
            return false;
        }

        private static bool Close(KwPier pier, Vector3 at)
        {
            // A cheap cylinder test first: level distance within the pier's reach plus 3 m, and
            // from 25 m below to 30 m above its middle.
            Vector3 across = at - pier.Middle;
            float reach = pier.Reach + Near;
            return across.x * across.x + across.z * across.z <= reach * reach &&
                   across.y >= -Below && across.y <= Above;
        }

        /// <summary>
        /// The support answer: any of the piece's bounds, taken into the pier's own
        /// space, touches the box from the cap foot up to the curb over the deck.
        /// </summary>
        private static bool Meets(WearNTear wear, KwPier pier, KwPierSpec spec)
        {
            // A piece that is itself a pier never rests on another pier.
            if (wear.GetComponent<KwPier>() != null) return false;
            // The bounds read below are only filled once the colliders are set up.
            if (wear.m_colliders == null) wear.SetupColliders();
            KwPierKind kind = pier.Material;
            Bounds deck = default;
            // The deck box runs across the full width centred on zero, from the cap foot up to the
            // curb top, and from 0 to the length along the deck.
            deck.SetMinMax(new Vector3(-spec.Width * 0.5f, kind.CapFoot, 0f), new Vector3(spec.Width * 0.5f, kind.Curb.y, spec.Length));
            Matrix4x4 toDeck = pier.transform.worldToLocalMatrix;
            foreach (WearNTear.BoundData bound in wear.m_bounds)
                if (deck.Intersects(Local(toDeck, bound))) return true;
            return false;
        }

        /// <summary>The bound's box with its size axes mapped into the deck's own space.</summary>
        private static Bounds Local(Matrix4x4 toDeck, WearNTear.BoundData bound)
        {
            // Combines the pier's inverse transform with the bound's rotation, so the columns are
            // the bound's axes in deck space.
            var axes = toDeck * Matrix4x4.Rotate(bound.m_rot);
            Vector3 size = bound.m_size;
            Vector3 half = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = axes.GetColumn(i);
                // Each deck axis gathers the absolute share of every bound axis times its size,
                // which gives the level box around the turned box.
                half += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)) * size[i];
            }
            // Doubling the half sizes means m_size is taken as half extents here.
            return new Bounds(toDeck.MultiplyPoint3x4(bound.m_pos), half * 2f);
        }
    }
}
