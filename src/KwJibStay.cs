/*
 * Finds the mast stay a jib runs to from a bowsprit. Of brings each candidate mast into the
 * bowsprit's frame, keeps those inside a widening cone behind it and picks the nearest. Made then
 * sets the stay's head just under that mast's top, pushed toward the bowsprit by the mast's radius
 * there. InBlueprint gathers masts from saved pieces; OnDock gathers loaded rigs within 30 units
 * and also returns the chosen rig.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    public sealed class KwJibStay
    {
        public const float Reach = 30f;
        public const float UnderHead = 0.35f;

        private KwJibStay(Vector3 head, Vector3 foot, KwMastSpec mast)
        {
            Head = head;
            Foot = foot;
            Mast = mast;
        }

        public Vector3 Head { get; }
        public Vector3 Foot { get; }
        public KwMastSpec Mast { get; }

        /// <summary>
        /// Head to two decimals plus the mast, so stays a hair apart share a key.
        /// </summary>
        public string Key => string.Format("{0:F2},{1:F2},{2:F2}|{3}",
            Head.x, Head.y, Head.z, Mast);

        public static KwJibStay Of(Vector3 at, Quaternion turn,
            List<(Vector3 Pos, KwMastSpec Mast)> masts, out int index)
        {
            index = -1;
            // The conjugate undoes a unit rotation, bringing each mast into the bowsprit's frame.
            Quaternion back = new Quaternion(-turn.x, -turn.y, -turn.z, turn.w);
            var best = float.MinValue;
            for (int i = 0; i < masts.Count; i++)
            {
                var q = KwMesh.ToKit(back * (masts[i].Pos - at));
                // Kept only if it lies 0.5 to 30 back along x, with |y| within 1 plus a sixth of
                // that distance (12 back allows 3 sideways). Of these, the largest x, the nearest,
                // wins.
                if (q.x > -0.5f || q.x < -Reach || Mathf.Abs(q.y) > 1f + Mathf.Abs(q.x) / 6f
                    || q.x <= best)
                    continue;
                best = q.x;
                index = i;
            }

            // No mast qualifies: null, with index left at -1.
            if (index < 0) return null;
            return Made(KwMesh.ToKit(back * (masts[index].Pos - at)), masts[index].Mast);
        }

        private static KwJibStay Made(Vector3 foot, KwMastSpec mast)
        {
            var high = mast.Mast - UnderHead;
            // Horizontal unit direction from the mast's foot back toward the bowsprit.
            var forward = new Vector3(-foot.x, -foot.y, 0f).normalized;
            var reach = KwMastTops.RadiusAt(mast.Mast, high);
            return new KwJibStay(foot + new Vector3(0f, 0f, high) + forward * reach,
                foot, mast);
        }

        public static KwJibStay InBlueprint(KwBlueprint blueprint, KwBpPiece bowsprit)
        {
            var masts = new List<(Vector3, KwMastSpec)>();
            foreach (var piece in blueprint.Pieces)
            {
                if (piece.Prefab != "KW_gen_sail")
                    continue;
                if (KwMastSpec.TryParse(KwShipParts.Saved(piece), out var mast))
                    masts.Add((piece.Position, mast));
            }
            return Of(bowsprit.Position, bowsprit.Rotation, masts, out _);
        }

        /// <summary>
        /// The stay a jib at this spot aims at among the loaded rigs within reach, and that rig
        /// where it names one.
        /// </summary>
        public static KwJibStay OnDock(Vector3 at, Quaternion turn, out KwSailRig rig)
        {
            var loaded = new List<KwSailRig>();
            var masts = new List<(Vector3, KwMastSpec)>();
            foreach (var r in KwSailRig.Loaded)
            {
                if (r == null || r.Spec == null)
                    continue;
                if ((r.transform.position - at).sqrMagnitude > Reach * Reach)
                    continue;
                loaded.Add(r);
                // loaded and masts are filled in step, so Of's index picks the matching rig back
                // out.
                masts.Add((r.transform.position, r.Spec));
            }
            var stay = Of(at, turn, masts, out var index);
            rig = index >= 0 ? loaded[index] : null;
            return stay;
        }
    }
}
