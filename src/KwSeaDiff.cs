/*
 * Rewrites the live blueprint in place to match the fresh one, index by index, and reports each
 * slot that really changed. A slot the fresh blueprint lacks becomes a tombstone, so later indexes
 * keep their place.
 */
using System;
using System.Collections.Generic;

namespace Broadside
{
    /// The changes between two blueprints.
    public static class KwSeaDiff
    {
        /// Turns the live blueprint into the fresh one, and says what was written into it.
        public static KwSeaChanges Into(KwBlueprint live, KwBlueprint fresh)
        {
            var changes = new List<KwSeaChange>();
            // Walks to the longer list, so pieces added or removed at the end are both reached.
            int most = Math.Max(live.Pieces.Count, fresh.Pieces.Count);
            for (int i = 0; i < most; i++)
            {
                KwBpPiece was = i < live.Pieces.Count ? live.Pieces[i] : null;
                KwBpPiece now = i < fresh.Pieces.Count ? fresh.Pieces[i] : null;
                if (was != null && now != null && KwSeaPiece.Same(was, now)) continue;
                now ??= KwSeaApply.Tombstone(was);
                if (i < live.Pieces.Count) live.Pieces[i] = now; else live.Pieces.Add(now);
                // A tombstone replaced by a tombstone is written but not reported.
                if (!KwSeaApply.IsGone(was) || !KwSeaApply.IsGone(now))
                {
                    // Gone sides become null, so Added and Removed read correctly.
                    changes.Add(new KwSeaChange(i, KwSeaApply.IsGone(was) ? null : was, KwSeaApply.IsGone(now) ? null : now));
                }
            }
            return new KwSeaChanges(changes);
        }
    }
}
