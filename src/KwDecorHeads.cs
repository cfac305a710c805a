using System;
using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// <summary>Things set at the heads and sides of the dock.</summary>
    public static class KwDecorHeads
    {
        /// <summary>What the fishing shape names its gear.</summary>
        public const string PierFishing =
            "fishing gear on the pier";
        /// <summary>The step out from a head into the water.</summary>
        private const float Out = 1.8f;
        /// <summary>How short of the end of a side a pot line may start.</summary>
        private const float PotsFrom = 2.6f;
        /// <summary>The anchor's step beyond a pot line.</summary>
        private const float AnchorOff = 1.55f;
        /// <summary>The net rack's step in from a pot line.</summary>
        private const float RackOff = -2.6f;
        /// <summary>At least this much of a side at either end of a pot line.</summary>
        private const float Least = 0.85f;
        private const float Slide = 1f;
        private const float Wide = 4f;
        private const float Narrow = 1f;

        /// <summary>A beacon at a corner of the outermost wide head.</summary>
        public static void Beacon(KwDecorLayout layout)
        {
            List<KwEdgeRun> heads = Heads(layout);
            if (heads.Count == 0) return;
            (float one, float other) = KwDecorQuay.Corners(heads[0]);
            // The beacon tries the other corner first, the bell the one corner first.
            if (!KwDecorQuay.Against(layout, heads[0], other,
                    "beacon", KwDecorPlace.Deck, 2))
            {
                KwDecorQuay.Against(layout, heads[0], one,
                    "beacon", KwDecorPlace.Deck, 2);
            }
        }

        /// <summary>The bell where there are two, or one that can take it.</summary>
        public static void Bell(KwDecorLayout layout)
        {
            List<KwEdgeRun> heads = Heads(layout);
            // Needs two wide heads, or a single one that passes Wide with true.
            if (heads.Count <= 1 && (heads.Count != 1
                || !KwDecorQuay.Wide(heads[0], true))) return;
            // With two heads the bell goes on the second outermost, leaving the outermost to the
            // beacon.
            KwEdgeRun head = heads[heads.Count > 1 ? 1 : 0];
            (float one, float other) = KwDecorQuay.Corners(head);
            if (!KwDecorQuay.Against(layout, head, one, "bell", KwDecorPlace.Deck, 3))
            {
                KwDecorQuay.Against(layout, head, other, "bell", KwDecorPlace.Deck, 3);
            }
        }

        /// <summary>Where no wide head stands, a lantern on the pilings of
        /// the outermost narrow head.</summary>
        public static void EndLight(KwDecorLayout layout)
        {
            List<KwEdgeRun> runs = layout.Runs.FindAll((KwEdgeRun r) =>
                r.Tip && r.Water && r.Length >= 1f
                && !KwDecorQuay.Wide(r, false));
            // Only when no wide head exists, and only on narrow tip water runs at least 1 long.
            if (Heads(layout).Count > 0 || runs.Count == 0) return;
            runs.Sort((KwEdgeRun a, KwEdgeRun b) =>
                Outer(layout, Middle(layout, b)).CompareTo(
                    Outer(layout, Middle(layout, a))));
            // Tries 0.5 in from the end, then 0.5 in from the start. Both lie inside the 0.3 end
            // limit for runs of length 1 or more.
            if (!KwDecorLights.OnPiling(layout, runs[0], runs[0].Length - 0.5f, 2))
            {
                KwDecorLights.OnPiling(layout, runs[0], 0.5f, 2);
            }
        }

        /// <summary>Pilings standing out at each end of a wide head.</summary>
        public static void Pilings(KwDecorLayout layout)
        {
            List<KwEdgeRun> heads = Heads(layout);
            if (heads.Count == 0) return;
            (float one, float other) = KwDecorQuay.Corners(heads[0]);
            // Each piling stands half a unit past a corner, then Out 1.8 further along the head's
            // outward direction.
            Piling(layout, heads[0], one - 0.5f);
            Piling(layout, heads[0], other + 0.5f);
        }

        private static void Piling(KwDecorLayout layout,
            KwEdgeRun head, float t)
        {
            KwDecorKind kind = KwDecorKind.Find("pilings");
            KwDecorGrid grid = layout.Area.Grid;
            Vector3 at = head.PointAt(grid, t)
                + grid.Dir(head.Out) * Out;
            // Only on a water cell inside the grid, raised to that cell's height.
            if (kind == null || !grid.CellOf(at, out int cell)
                || grid.Cells[cell].Kind != KwCellKind.Water) return;
            at.y = grid.Cells[cell].Y;
            var slot = new KwSlot(KwDecorPlace.Shallows, cell, at,
                Vector3.zero, false, -1);
            // Random yaw from 0 to 360, at level 4.
            layout.TryAdd(new KwDecorPlan(kind, at,
                KwDecorPose.Free((float)layout.Dice
                    .NextDouble() * 360f, layout.Dice), slot, 4));
        }

        // --------------------------------------------------- gear

        /// <summary>Fishing gear on the first long, wide water side that
        /// takes it.</summary>
        public static void Fishing(KwDecorLayout layout)
        {
            // Non-tip water sides at least 4 long and 4 wide.
            List<KwEdgeRun> sides = layout.Runs.FindAll((KwEdgeRun r) =>
                r.Water && !r.Tip && r.Length >= 4f && r.Width >= 4f);
            // The farthest reaching first.
            sides.Sort((KwEdgeRun a, KwEdgeRun b) =>
                Outer(layout, Far(layout, b)).CompareTo(
                Outer(layout, Far(layout, a))));
            // The group is claimed even when no side takes the gear.
            int group = layout.Group(PierFishing);
            foreach (KwEdgeRun side in sides)
            {
                if (Gear(layout, side, group)) return;
            }
        }

        /// <summary>Creels, an anchor and a net rack on one side, stepping in
        /// from its outer end until the creels and the anchor fit.</summary>
        private static bool Gear(KwDecorLayout layout,
            KwEdgeRun side, int group)
        {
            KwDecorGrid grid = layout.Area.Grid;
            // front is true when the end at Length lies farther out, so the pot line starts near
            // the outer end either way.
            bool front = Outer(layout,
                side.PointAt(grid, side.Length))
                >= Outer(layout, side.PointAt(grid, 0f));
            float step = front ? 1f : -1f;
            for (float t = 0f; t < side.Length; t++)
            {
                // Example: length 10 with front gives 7.4, then 6.4, and so on.
                float pots = front ? side.Length - PotsFrom - t : PotsFrom + t;
                // Once the pot point leaves 0.85 to Length minus 0.85 (9.15 at length 10), this
                // side is given up.
                if (pots < Least || pots > side.Length - Least) return false;
                KwDecorPlan crates = KwDecorQuay.Plan(layout,
                    side, pots, "creels", KwDecorPlace.Deck, 3, group);
                // The anchor goes 1.55 farther along the side than the pots, and the rack 2.6 back
                // the other way. With pots 7.4 front, that is 8.95 and 4.8.
                KwDecorPlan anchor = crates == null ? null
                    : KwDecorQuay.Plan(layout, side, pots + AnchorOff * step,
                        "anchor", KwDecorPlace.Shore, 3, group);
                if (crates != null && anchor != null)
                {
                    // Creels and anchor are added only together. A net rack that fails afterwards
                    // leaves them in place.
                    layout.Plans.Add(crates);
                    layout.Plans.Add(anchor);
                    KwDecorQuay.Against(layout, side, pots
                        + RackOff * step,
                        "netrack", KwDecorPlace.Deck, 4, group);
                    return true;
                }
            }
            return false;
        }

        // ----------------------------------------------- reading

        private static List<KwEdgeRun> Heads(KwDecorLayout layout)
        {
            List<KwEdgeRun> heads = layout.Runs.FindAll((KwEdgeRun r) =>
                r.Tip && r.Water && KwDecorQuay.Wide(r, false));
            heads.Sort((KwEdgeRun a, KwEdgeRun b) =>
                Outer(layout, Middle(layout, b)).CompareTo(
                    Outer(layout, Middle(layout, a))));
            return heads;
        }

        private static Vector3 Middle(KwDecorLayout layout,
            KwEdgeRun run) => run.PointAt(layout.Area.Grid, run.Length / 2f);

        private static Vector3 Far(KwDecorLayout layout, KwEdgeRun run)
        {
            KwDecorGrid grid = layout.Area.Grid;
            Vector3 one = run.PointAt(grid, 0f);
            Vector3 other = run.PointAt(grid, run.Length);
            return Outer(layout, one) >= Outer(layout, other) ? one : other;
        }

        /// <summary>How far a point lies from the entries, or from the heart
        /// when there are none.</summary>
        private static float Outer(KwDecorLayout layout, Vector3 at)
        {
            // Distance to the nearest entry, or the flat distance from the heart when there are no
            // entries.
            return layout.Area.Entries.Count > 0
                ? KwDecorLikes.Nearest(layout.Area.Entries, at)
                : KwDecorLikes.Flat(at - layout.Area.Fields.Heart);
        }
    }
}
