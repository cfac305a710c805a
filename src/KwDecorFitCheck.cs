using System.Collections.Generic;
using UnityEngine;

namespace Broadside
{
    /// Whether a prefab fits where one offers it, cell by cell: ground of the right kind
    /// and level, a piece on a flat, a float out in the water, nothing on a path it must
    /// not block, nothing too close to what is already placed.
    public static class KwDecorFitCheck
    {
        /// <summary>
        /// This buffer is refilled by every Cells call, so Cells must not run again while its loop
        /// is walking the points.
        /// </summary>
        private static readonly List<Vector3> points = new List<Vector3>();

        public static bool Fits(KwDecorArea area, KwDecorPlan plan,
            List<KwDecorPlan> planned)
        {
            // Cheapest first: the place flag, then every sampled cell, then spacing, and last the
            // world test.
            return plan.Kind.Fit.In(plan.Slot.Place) && Cells(area.Grid, plan)
                && Apart(area, plan, planned)
                && KwDecorWorld.Allows(area.Grid, plan);
        }

        /// Apart from what is already placed, for a sample the shared table keeps.
        public static bool Spaced(KwDecorArea area, KwDecorPlan plan,
            List<KwDecorPlan> planned)
        {
            return Apart(area, plan, planned);
        }

        // How far a deck cell's level may lie from the slot's.
        private const float DeckLevel = 0.15f;

        // And a ground cell's.
        private const float GroundLevel = 0.3f;

        // Ground only counts where it is level: a slope and a bank are left to the walk.
        private const float MinUp = 0.94f;

        // How deep the sea may run under a piece that stands there.
        private const float Waterline = 0.4f;

        private const float Shallowest = 0.15f;

        private const KwCellMark Walked = KwCellMark.Path | KwCellMark.Lane | KwCellMark.Access;

        private static bool Cells(KwDecorGrid grid, KwDecorPlan plan)
        {
            KwDecorFoot.Samples(plan.Kind.Fit, plan.Position, plan.Rotation,
                plan.Slot.Pushed, points);
            foreach (Vector3 point in points)
            {
                // A single sample off the grid fails the whole piece.
                if (!grid.CellOf(point, out int k))
                    return false;
                if (!CellFits(grid.Cells[k], plan, plan.Slot.At.y, Lane(plan.Slot, point)))
                    return false;
            }
            return true;
        }

        private static bool Lane(KwSlot slot, Vector3 point)
        {
            // Only a pushed slot with a positive reach has a lane. A point counts when it lies no
            // more than Reach metres out along -Back: with Reach 1.5, a point 1 m out is on it,
            // and one 2 m out is not.
            return slot.Pushed && slot.Reach > 0f
                && Vector3.Dot(point - slot.At, -slot.Back) <= slot.Reach;
        }

        private static bool CellFits(KwCell cell, KwDecorPlan plan, float level, bool lane)
        {
            KwDecorFit fit = plan.Kind.Fit;
            bool rail = plan.Slot.Place == KwDecorPlace.Wall
                || plan.Slot.Place == KwDecorPlace.Edge;
            // On the lane, Lane cells stop blocking, but Path and Access cells still do.
            KwCellMark kept = lane ? KwCellMark.Path | KwCellMark.Access
                : KwCellMark.Path | KwCellMark.Lane | KwCellMark.Access;

            // Clear blocks every piece, even one that is InPath or on a rail.
            if (cell.Has(KwCellMark.Clear))
                return false;
            // Wall and edge pieces skip the kept test.
            if (!fit.InPath && !rail && cell.Has(kept))
                return false;

            switch (plan.Slot.Place)
            {
                case KwDecorPlace.Deck:
                    return OnDeck(cell, plan.Slot.Region, level, lane);
                case KwDecorPlace.Ground:
                    return OnGround(cell, level);
                case KwDecorPlace.Shore:
                    // Standing at the waterline is allowed only to a Wet fit.
                    return OnGround(cell, level) || OnDeck(cell, plan.Slot.Region, level, lane)
                        || (fit.Wet && AtWaterline(cell, level));
                case KwDecorPlace.Shallows:
                    // With the default MaxDepth, water from 0.15 to 1.6 deep.
                    return cell.Kind == KwCellKind.Water
                        && cell.Depth >= Shallowest && cell.Depth <= fit.MaxDepth;
                case KwDecorPlace.Edge:
                    // The other side of its own line: the sea or the drop, where the
                    // rail is and nothing walks.
                    return cell.Region != plan.Slot.Region
                        && (cell.Kind == KwCellKind.Water || cell.Y < level - fit.Height);
                default:
                    // For example, at level 2 with Lift 0.4, a blocked cell passes only while its
                    // level is below 2.4.
                    return cell.Kind != KwCellKind.Blocked || cell.Y < level + fit.Lift;
            }
        }

        // A deck cell of the slot's own region, on its band or on the lane, at the
        // slot's level.
        private static bool OnDeck(KwCell cell, short region, float level, bool lane)
        {
            // A Lane cell counts only for points inside the slot's reach.
            return cell.Kind == KwCellKind.Deck && cell.Region == region
                && (cell.Has(KwCellMark.Band) || (lane && cell.Has(KwCellMark.Lane)))
                && Mathf.Abs(cell.Y - level) <= DeckLevel;
        }

        private static bool OnGround(KwCell cell, float level)
        {
            // Open decks keep the deck's tighter 0.15 step even here.
            return (cell.Kind == KwCellKind.Ground && cell.Up >= MinUp
                    && Mathf.Abs(cell.Y - level) <= GroundLevel)
                || (cell.Kind == KwCellKind.Deck && cell.Has(KwCellMark.Open)
                    && Mathf.Abs(cell.Y - level) <= DeckLevel);
        }

        private static bool AtWaterline(KwCell cell, float level)
        {
            // The same 0.4 bounds both the water's depth and its height from the slot.
            return cell.Kind == KwCellKind.Water && cell.Depth <= Waterline
                && Mathf.Abs(cell.Y - level) <= Waterline;
        }

        // Pieces of one group may touch; others on the same side, or where either is
        // seated, keep the larger of their spacings, and every piece keeps clear of
        // what already stands.
        private static bool Apart(KwDecorArea area, KwDecorPlan plan,
            List<KwDecorPlan> planned)
        {
            float spacing = plan.Kind.Fit.Spacing;
            foreach (KwDecorPlan other in planned)
                if ((plan.Group < 0 || other.Group != plan.Group)
                    && (SameSide(plan, other) || Seated(plan) || Seated(other))
                    && plan.Box.Overlaps(other.Box, Mathf.Max(spacing, other.Kind.Fit.Spacing)))
                    return false;
            // What already stands is tested whatever the side or group.
            foreach ((KwDecorBox box, float gap) in area.Existing)
                if (plan.Box.Overlaps(box, Mathf.Max(spacing, gap)))
                    return false;
            return true;
        }

        // Both on an edge, or both off one.
        private static bool SameSide(KwDecorPlan a, KwDecorPlan b)
        {
            return (a.Slot.Place == KwDecorPlace.Edge) == (b.Slot.Place == KwDecorPlace.Edge);
        }

        // A pushed piece that stands on a piling.
        private static bool Seated(KwDecorPlan plan)
        {
            return plan.Slot.Pushed && KwDockMooring.OnPiling(plan.Kind.Name);
        }
    }
}
