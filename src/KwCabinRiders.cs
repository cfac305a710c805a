/*
 * Removes a cabin piece together with the pieces standing on it, collecting undo records for the
 * riders it takes down. Riders are found through the stack parts near the piece. One instance
 * keeps a set of ids so that across calls a rider is taken only once, and none already held by
 * either of the two given steps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>What stands on a cabin and is taken down with it.</summary>
    public sealed class KwCabinRiders
    {
        private readonly KwUndoStep step, made;
        /// <summary>
        /// Ids of riders already handled by this instance, shared across every Remove call.
        /// </summary>
        private readonly HashSet<ZDOID> done = new HashSet<ZDOID>();

        public List<KwUndoPiece> Taken { get; } = new List<KwUndoPiece>();

        public KwCabinRiders(KwUndoStep step, KwUndoStep made)
        {
            this.step = step;
            this.made = made;
        }

        /// <summary>Remove the piece, taking its riders down with it, each rider once
        /// and none the steps already hold.</summary>
        public bool Remove(Piece piece, KwUndoPiece replacing = null)
        {
            // When replacing a house part the riders are left standing; otherwise they are
            // gathered before the removal, while the piece can still be found among its
            // neighbours.
            List<Piece> riders = replacing != null && KwHouses.IsPart(replacing.Prefab) ? new List<Piece>() : On(piece);
            if (!KwUndoWork.RemoveOne(piece))
                return false;
            foreach (Piece rider in riders)
            {
                ZDOID id = rider != null && rider.m_nview != null && rider.m_nview.IsValid() ? rider.m_nview.GetZDO().m_uid : ZDOID.None;
                // Skipped are riders without a valid network view, ones this instance already saw,
                // and ones either step already holds.
                if (id == ZDOID.None || !done.Add(id) || step.Pieces.Exists(delegate (KwUndoPiece p) { return p.Id == id; }) || made.Pieces.Exists(delegate (KwUndoPiece p) { return p.Id == id; }))
                    continue;
                // The record is taken before removal so it describes the rider as it stood; only
                // riders whose removal succeeds reach Taken.
                KwUndoPiece kept = KwUndoWork.Kept(rider);
                if (KwUndoWork.RemoveOne(rider))
                    Taken.Add(kept);
            }
            return true;
        }

        /// <summary>The pieces that would go with a cabin piece when it is removed.</summary>
        public static List<Piece> On(Piece piece)
        {
            List<Piece> none = new List<Piece>();
            if (piece == null || !KwHouses.IsPart(Utils.GetPrefabName(piece.gameObject)))
                return none;
            List<KwStackPart> near = KwStackPart.Near(piece.transform.position);
            KwStackPart aimed = near.Find(delegate (KwStackPart part) { return part.Piece == piece; });
            // Empty when the piece is not among the near stack parts or is not itself a cabin.
            if (aimed?.Cabin == null)
                return none;
            List<Piece> riders = new List<Piece>();
            // KwCabinLift.Removal chooses the parts, and only those with a valid network view are
            // returned.
            foreach (KwStackPart part in KwCabinLift.Removal(near, aimed))
            {
                if (part.Piece != null && part.Piece.m_nview != null && part.Piece.m_nview.IsValid())
                    riders.Add(part.Piece);
            }
            return riders;
        }
    }
}
