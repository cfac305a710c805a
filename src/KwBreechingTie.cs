using UnityEngine;

namespace Broadside
{
    /// <summary>Whether a cannon's breeching ropes are tied off, judged by whether
    /// there is something solid under each anchor, and kept in the shared record.</summary>
    public static class KwBreechingTie
    {
        /// <summary>How far around an anchor something solid is looked for.</summary>
        private const float Reach = 0.12f;

        /// <summary>How far below the anchor the search is centred.</summary>
        private const float Ring = 0.045f;

        /// <summary>
        /// Zero means not yet worked out; the layer mask is built on first use.
        /// </summary>
        private static int mask;

        /// <summary>
        /// Shared buffer: hits past sixteen are dropped, and the calls are not safe to make from
        /// several threads at once.
        /// </summary>
        private static readonly Collider[] found = new Collider[16];

        /// <summary>Whether the ropes are drawn: nobody is towing and the record does
        /// not say they are untied.</summary>
        public static bool Shown(KwArm arm)
        {
            // A tower's rope replaces the breeching ropes; with no valid record they are drawn by
            // default.
            return arm.Tower.IsNone() && (arm.Link == null || !arm.Link.Valid || arm.Link.Zdo.GetInt(arm.Link.Untied, 0) == 0);
        }

        /// <summary>Writes whether both anchors are fast, only when that changed.</summary>
        public static void Decide(KwArm arm)
        {
            if (arm.Link == null || !arm.Link.Valid) { return; }

            bool fast = Fast(arm, 1f) && Fast(arm, -1f);
            ZDO zdo = arm.Link.Zdo;
            // Written only when the state changes, so a settle that leaves it unchanged sends
            // nothing to the network.
            if ((zdo.GetInt(arm.Link.Untied, 0) == 0) != fast)
            {
                zdo.Set(arm.Link.Untied, fast ? 0 : 1, false);
            }
        }

        /// <summary>Whether one side's anchor has something solid under it that is not
        /// the cannon itself and, aboard, belongs to the ship. A missing anchor counts
        /// as fast.</summary>
        private static bool Fast(KwArm arm, float side)
        {
            Transform anchor = arm.transform.Find(KwBreeching.Named(KwBreeching.Anchor, side));
            if (anchor == null) { return true; }

            if (mask == 0)
            {
                mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            Transform ship = arm.Aboard ? arm.transform.parent : null;
            // Searched a little below the anchor, at the rigidbody's actual pose, since the drawn
            // ship can trail its physics.
            int count = Physics.OverlapSphereNonAlloc(Physical(ship, anchor.position - arm.transform.up * Ring), Reach, found, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Transform hit = found[i].transform;
                // The cannon's own colliders would always be found, so they are skipped.
                if (hit.IsChildOf(arm.transform)) { continue; }
                // Aboard, only the ship's own parts hold a rope; ashore, any solid thing will do.
                if (ship == null || hit.IsChildOf(ship)) { return true; }
            }
            return false;
        }

        /// <summary>A drawn position moved to where the ship's rigidbody actually is,
        /// or left as it is when there is no ship or no rigidbody.</summary>
        private static Vector3 Physical(Transform ship, Vector3 drawn)
        {
            Rigidbody body = ship != null ? ship.GetComponent<Rigidbody>() : null;
            if (body == null) { return drawn; }
            return body.position + body.rotation * ship.InverseTransformPoint(drawn);
        }
    }
}
