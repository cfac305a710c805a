/*
 * Tracks the ZDO data revision last handled and interpolates a transform's local position and
 * rotation to a target over 0.12 s. Due gates the work, Changed records a new revision, Begin
 * stores the start pose, and Ease moves toward the target until it ends.
 */
using UnityEngine;

namespace Broadside
{
    // Eases a piece from where it was to its new place on the ship over a short span.
    public sealed class KwShipRiderMove
    {
        public const float Span = 0.12f;

        private uint seen;
        /// <summary>
        /// Negative means no ease is running.
        /// </summary>
        private float began = -1f;
        private Vector3 from;
        private Quaternion fromTurn = Quaternion.identity;

        public bool Due(ZDO zdo)
        {
            return began >= 0f || zdo.DataRevision != seen;
        }

        public bool Changed(ZDO zdo)
        {
            if (zdo.DataRevision == seen) { return false; }
            seen = zdo.DataRevision;
            return true;
        }

        public void Begin(Transform piece)
        {
            Vector3 at = piece.localPosition;
            Quaternion turn = piece.localRotation;
            float at0 = Time.time;
            from = at;
            fromTurn = turn;
            began = at0;
        }

        public void Ease(Transform piece, Vector3 to, Quaternion toTurn)
        {
            if (began < 0f) { return; }
            // Example: 0.06 s after Begin the step is 0.5, halfway; at 0.12 s or later it is 1,
            // the target is set exactly, and the ease ends.
            float step = Mathf.Clamp01((Time.time - began) / Span);
            if (step >= 1f) { began = -1f; }
            piece.SetLocalPositionAndRotation(Vector3.Lerp(from, to, step), Quaternion.Slerp(fromTurn, toTurn, step));
        }
    }
}
