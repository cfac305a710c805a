/*
 * Collects the pieces around a site once, then sorts through them a batch at a time. Pieces whose
 * names carry the dry-dock prefixes are merged into one margin-padded box. Every other piece goes
 * to the clear rules. Once the last piece has been seen, any merged box is recorded on the area as
 * kept space, as its dry dock, and as a yard centre.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Reads what stands nearby, taken over several frames.</summary>
    public sealed class KwDecorKeepClear
    {
        /// <summary>
        /// Extra radius beyond one and a half grid halves. A half of 20 gives a search radius of
        /// 36.
        /// </summary>
        private const float Reach = 6f;

        private static readonly string[] Dock =
        {
            "KW_dockguide",
            "KW_keelcradle",
        };

        private static readonly string[] Designed =
        {
            "KW_gen_",
            "KW_hatch_",
            "KW_rudder_",
            "KW_cap_",
            "KW_bpstation",
            "KW_helm",
            "KW_anchor",
            "KW_nameboard",
        };

        private Bounds? dock;

        private int next;

        private readonly List<Piece> near = new List<Piece>();

        public KwDecorKeepClear(KwDecorArea area)
        {
            Piece.GetAllPiecesInRadius(area.Grid.Centre,
                area.Grid.Half * 1.5f + Reach, near);
        }

        /// <summary>Is this a piece of the dry dock?</summary>
        public static bool DryDock(string name) =>
            Starts(name, Dock) || Starts(name, Designed);

        private static bool Starts(string name, string[] prefixes) =>
            Array.Exists(prefixes,
                p => name.StartsWith(p, StringComparison.Ordinal));

        // ---------------------------------------------- the passes

        /// <summary>Looks at the answer; says whether it is done.</summary>
        public bool Step(KwDecorArea area, int count)
        {
            // Clamping to the list size lets the last batch be smaller than count. The index
            // carries over between calls, so each piece is read once.
            int end = Mathf.Min(near.Count, next + count);
            while (next < end)
            {
                Piece piece = near[next];
                if (piece == null) { next++; continue; }
                if (DryDock(piece.name))
                {
                    // Guides and cradles get a 4.5 margin and designed parts get 2, so the box
                    // stays wider around the dock frame itself.
                    dock = Grow(dock, piece, Starts(piece.name, Dock)
                        ? 4.5f
                        : 2f);
                }
                else KwDecorClearRules.Add(area, piece);
                next++;
            }
            if (next < near.Count) return false;

            Finish(area);
            return true;
        }

        private void Finish(KwDecorArea area)
        {
            near.Clear();
            if (!dock.HasValue) return;
            KwDecorBox giving = KwDecorBox.Around(dock.Value, 0);
            area.Kept.Add(giving);
            area.DryDock = giving;
            area.Yards.Add(dock.Value.center);
        }

        /// <summary>One box over the lot, with a margin around each piece.</summary>
        private static Bounds Grow(Bounds? dock, Piece piece, float margin)
        {
            // Expanding by twice the margin moves each face out by the margin. A piece 2 wide with
            // margin 2 becomes 6 wide.
            Bounds one = KwDecorClearRules.BoundsOf(piece);
            one.Expand(margin * 2f);     // Expand grows the whole size.
            if (!dock.HasValue) return one;
            Bounds more = dock.Value;
            more.Encapsulate(one);
            return more;
        }
    }
}
